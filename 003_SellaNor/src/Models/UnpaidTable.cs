/*
 * An open order still awaiting payment, listed with its tables, zone, waiter and covers. Status
 * and remaining amount are derived from Total and Paid.
 */
namespace SellaNor.Models;

public class UnpaidTable
{
    public int CoverCount { get; set; }
    public bool HasBillRequest { get; set; }
    public DateTime OpenedAt { get; set; }
    public string OrderCode { get; set; } = "";
    public int OrderId { get; set; }
    public decimal Paid { get; set; }
    public string? TableCodes { get; set; }
    public decimal Total { get; set; }
    public string? WaiterName { get; set; }
    public string? ZoneName { get; set; }
    /// <summary>
    /// This is plain subtraction, so it turns negative if Paid exceeds Total.
    /// </summary>
    public decimal Remaining => Total - Paid;
    /// <summary>
    /// Paid of 0, or Paid equal to or above Total, is not partial.
    /// </summary>
    public bool IsPartial => Paid > 0 && Paid < Total;
    /// <summary>
    /// Partial payment is checked first. An order that is part-paid and also has a bill request
    /// shows "Kısmi ödendi".
    /// </summary>
    public string StatusText => IsPartial ? "Kısmi ödendi" : HasBillRequest ? "Hesap istendi" : "Açık";
    public string TotalText => $"₺{Total:N2}";
    public string ElapsedText => ElapsedFormat.Text(OpenedAt);
}
