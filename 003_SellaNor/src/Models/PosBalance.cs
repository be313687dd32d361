/*
 * Balance of one POS account with its bank and currency.
 */
namespace SellaNor.Models;

/// <summary>Bir POS hesabının bakiyesi.</summary>
public class PosBalance
{
    public int PosId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? BankName { get; set; }
    public int CurrencyId { get; set; }
    public string? CurrencyCode { get; set; }
    public decimal Balance { get; set; }

    /// <summary>
    /// Prints name, balance to two decimals, then the currency code, which becomes empty text when
    /// null.
    /// </summary>
    public override string ToString() => $"{Name}: {Balance:N2} {CurrencyCode}";
}
