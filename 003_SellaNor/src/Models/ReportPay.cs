/*
 * Holds an amount for one PaymentKind; it is listed in shift and X/Z reports.
 */
namespace SellaNor.Models;

public class ReportPay
{
    public decimal Amount { get; set; }
    public PaymentKind Kind { get; set; }
}
