/*
 * A gift card with initial amount, current balance, currency, status, optional customer, issue
 * time and optional expiry, plus display texts for balance and status.
 */
namespace SellaNor.Models;

/// <summary>Hediye çeki; bakiyesi harcandıkça düşer.</summary>
public class GiftCard
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public int BranchId { get; set; }
    public decimal InitialAmount { get; set; }
    public decimal Balance { get; set; }
    public int CurrencyId { get; set; }
    public string? CurrencyCode { get; set; }
    public GiftCardStatus Status { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public DateTime IssuedUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// A null CurrencyCode falls back to the ₺ sign; N2 prints two decimals with group separators.
    /// </summary>
    public string BalanceText => $"{Balance:N2} {CurrencyCode ?? "₺"}";
    /// <summary>
    /// A status outside the three listed values shows its enum name.
    /// </summary>
    public string StatusText => Status switch
    {
        GiftCardStatus.Aktif => "Aktif",
        GiftCardStatus.Bitti => "Bitti",
        GiftCardStatus.Iptal => "İptal",
        _ => Status.ToString()
    };
}
