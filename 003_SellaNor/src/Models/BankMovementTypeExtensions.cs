namespace SellaNor.Models;

/// <summary>
/// Any type not listed in IsInflow counts as an outflow, unknown values included.
/// </summary>
public static class BankMovementTypeExtensions
{
    /// <summary>Hesaba/POS'a para girişi mi (Tahsilat, Giriş, Transfer Giriş); değilse çıkış.</summary>
    public static bool IsInflow(this BankMovementType t) =>
        t is BankMovementType.Tahsilat or BankMovementType.Giris or BankMovementType.TransferGiris;

    /// <summary>
    /// An unknown value falls back to its enum name.
    /// </summary>
    public static string ToTr(this BankMovementType t) => t switch
    {
        BankMovementType.Tahsilat => "Tahsilat",
        BankMovementType.Odeme => "Ödeme",
        BankMovementType.Giris => "Giriş",
        BankMovementType.Cikis => "Çıkış",
        BankMovementType.TransferGiris => "Transfer Giriş",
        BankMovementType.TransferCikis => "Transfer Çıkış",
        _ => t.ToString()
    };
}
