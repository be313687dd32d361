namespace SellaNor.Models;

public class ShiftReport
{
    public List<ShiftUserLine> ByUser { get; set; } = new();
    public decimal CashCollected { get; set; }
    public DateTime? ClosedAt { get; set; }
    public DateTime OpenedAt { get; set; }
    public decimal OpeningFloat { get; set; }
    public List<ReportPay> Payments { get; set; } = new();
    public int ShiftId { get; set; }
    public decimal Total { get; set; }
}
