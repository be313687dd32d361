/*
 * Current balance of one cash register in its currency, with its code and name for display.
 */
namespace SellaNor.Models;

/// <summary>Bir kasanın bakiyesi.</summary>
public class CashBalance
{
    public int CashRegisterId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int CurrencyId { get; set; }
    public string? CurrencyCode { get; set; }
    public decimal Balance { get; set; }

    /// <summary>
    /// The N2 format gives two decimals with the current culture's separators, so 1234.5 shows as
    /// 1,234.50 under an English culture.
    /// </summary>
    public override string ToString() => $"{Name}: {Balance:N2} {CurrencyCode}";
}
