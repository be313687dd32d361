namespace SellaNor.Models;

/// <summary>Bir banka hesabının bakiyesi (hareketlerin toplamı).</summary>
public class BankBalance
{
    public int BankAccountId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? BankName { get; set; }
    public int CurrencyId { get; set; }
    public string? CurrencyCode { get; set; }
    public decimal Balance { get; set; }

    /// <summary>
    /// Balance uses N2; a null CurrencyCode leaves the suffix empty.
    /// </summary>
    public override string ToString() => $"{Name}: {Balance:N2} {CurrencyCode}";
}
