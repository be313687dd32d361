using SellaNor.Models;

namespace SellaNor.Views;

/// <summary>AI Hub sohbetinde bir mesaj.</summary>
public class AiMessage
{
    public bool IsUser { get; set; }
    public string Text { get; set; } = "";
    /// <summary>Yanıtla gelen tablo (varsa).</summary>
    public ReportTable? Table { get; set; }
}
