/*
 * Flat row with one account's debt and credit totals in one currency, with its code, name and type
 * text for display.
 */
namespace SellaNor.Models;

/// <summary>Bir carinin bir dövizdeki borç/alacak toplamı.</summary>
public class CariBalance
{
    public int CustomerId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string TypeText { get; set; } = "";
    public int CurrencyId { get; set; }
    public string? CurrencyCode { get; set; }
    public decimal Debt { get; set; }
    public decimal Credit { get; set; }

    /// <summary>
    /// Positive when debt is larger. For example, Debt 500 and Credit 200 give 300, while Debt 100
    /// and Credit 250 give -150.
    /// </summary>
    public decimal Balance => Debt - Credit;
}
