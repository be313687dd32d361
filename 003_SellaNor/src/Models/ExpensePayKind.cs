namespace SellaNor.Models;

// Ödeme Yeri — Gider fişi/satırı nereden ödendi.
public enum ExpensePayKind
{
    /// <summary>
    /// Values are implicit: Kasa is 0, which makes it the default.
    /// </summary>
    Kasa,
    Banka
}
