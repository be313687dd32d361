namespace SellaNor.Models;

// Evrak ekranındaki Ödeme Yeri: Şube = Kasa/Banka, Kiosk = Pos Kasa/Pos Banka.
public enum FinanceScope
{
    /// <summary>
    /// Values are implicit: Sube is 0, which makes it the default scope.
    /// </summary>
    Sube,
    Kiosk
}
