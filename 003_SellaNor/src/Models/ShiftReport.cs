/*
 * Summarises one shift: open and close times, opening float, cash collected, overall total,
 * payments per kind and amounts per user.
 */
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
    /// <summary>Cash expected in the drawer: the opening float plus the cash taken.</summary>
    public decimal ExpectedCash => OpeningFloat + CashCollected;
    public string TotalText => $"₺{Total:N2}";
    public string CashCollectedText => $"₺{CashCollected:N2}";
    public string ExpectedCashText => $"₺{ExpectedCash:N2}";
}
