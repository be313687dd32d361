namespace SellaNor.Models;

/// <summary>Sadakat puanı ayarları: kazanım oranı ve 1 puanın ₺ karşılığı.</summary>
public class LoyaltySettings
{
    public bool IsActive { get; set; }
    public decimal EarnRate { get; set; }
    public decimal RedeemRate { get; set; }
}
