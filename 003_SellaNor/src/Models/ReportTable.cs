namespace SellaNor.Models;

/// <summary>Rapor ekranının ve dışa aktarmanın ortak tablo modeli.</summary>
public class ReportTable
{
    public string Title { get; set; } = "";
    public string? Subtitle { get; set; }
    public List<ReportColumn> Columns { get; set; } = new();
    public List<object?[]> Rows { get; set; } = new();
    /// <summary>Toplam satırı; kolonlarla aynı sırada, null hücreler boş kalır.</summary>
    public object?[]? Footer { get; set; }
}
