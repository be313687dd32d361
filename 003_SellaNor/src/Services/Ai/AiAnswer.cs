using SellaNor.Models;

namespace SellaNor.Services.Ai;

/// <summary>Asistanın yanıtı: metin ve varsa verinin tablosu.</summary>
public class AiAnswer
{
    public string Text { get; set; } = "";
    public ReportTable? Table { get; set; }
}
