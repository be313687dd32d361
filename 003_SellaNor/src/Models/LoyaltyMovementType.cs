namespace SellaNor.Models;

/// <summary>
/// Only Kazanim and Harcama have a sign documented here; Duzeltme has none given.
/// </summary>
public enum LoyaltyMovementType
{
    Kazanim,     // ödeme tamamlandığında — pozitif puan
    Harcama,     // ödeme satırı olarak — negatif puan
    Duzeltme
}
