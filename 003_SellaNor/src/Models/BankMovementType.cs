namespace SellaNor.Models;

/// <summary>
/// Members have no explicit values, so each number follows declaration order, and inserting a
/// member shifts every later one.
/// </summary>
public enum BankMovementType
{
    Tahsilat,  // satış kredi kartı — fiziksel girdi
    Odeme,     // alış kredi kartı — fiziksel çıktı
    Giris,
    Cikis,
    TransferGiris,
    TransferCikis
}
