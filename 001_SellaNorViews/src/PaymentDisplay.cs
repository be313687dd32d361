/*
 * Holds one payment's kind, instrument and amount, plus text forms for display.
 */
using System.Runtime.CompilerServices;
using SellaNor.Models;

namespace SellaNor.Views;

public class PaymentDisplay
{
    public PaymentKind Kind { get; set; }
    public int? InstrumentId { get; set; }
    public string InstrumentName { get; set; } = "";
    public decimal Amount { get; set; }

    public string KindText => Kind.ToTr();
    /// <summary>
    /// Formats with two decimals and current-culture separators, for example ₺1,234.50.
    /// </summary>
    public string AmountText => $"₺{Amount:N2}";
}
