/*
 * One payment on a fiche: amount, currency, payment kind, date and optional instrument Id.
 */
namespace SellaNor.Models;

public class PaymentLine
{
    public int Id { get; set; }
    public decimal Amount { get; set; }
    public int ClFicheId { get; set; }
    public int CurrencyId { get; set; }
    public int? InstrumentId { get; set; }
    public PaymentKind Kind { get; set; }
    public DateTime PayDate { get; set; }
}
