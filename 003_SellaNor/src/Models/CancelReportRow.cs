/*
 * Carries one cancelled order line for a cancel report, from the order and table codes to the
 * reason, who cancelled it and what happened to the goods. Every string field starts as an empty
 * string rather than null.
 */
namespace SellaNor.Models;

/// <summary>İptal edilen sipariş satırı.</summary>
public class CancelReportRow
{
    public DateTime Date { get; set; }
    public string OrderCode { get; set; } = "";
    public string TableCodes { get; set; } = "";
    public string ProductName { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal Amount { get; set; }
    public string Reason { get; set; } = "";
    public string CancelledByName { get; set; } = "";
    /// <summary>Fire, Stoğa İade ya da "-".</summary>
    public string Disposition { get; set; } = "";

    /// <summary>
    /// Uses a fixed day-month-year, 24-hour pattern instead of the culture's own date order.
    /// </summary>
    public string DateText => Date.ToString("dd.MM.yyyy HH:mm");
}
