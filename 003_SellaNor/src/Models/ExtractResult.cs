namespace SellaNor.Models;

/// <summary>Hesap ekstresi: devir, satırlar, dönem toplamları ve kapanış.</summary>
public class ExtractResult
{
    public decimal Opening { get; set; }
    public List<ExtractRow> Rows { get; set; } = new();
    public decimal TotalIn { get; set; }
    public decimal TotalOut { get; set; }
    public decimal Closing { get; set; }
}

/// <summary>Ekstre satırı; giriş ya da çıkıştan yalnız biri dolu.</summary>
public class ExtractRow
{
    public DateTime Date { get; set; }
    public string TypeText { get; set; } = "";
    public string Note { get; set; } = "";
    public decimal In { get; set; }
    public decimal Out { get; set; }
    public decimal Running { get; set; }

    public string DateText => Date.ToString("dd.MM.yyyy HH:mm");
}
