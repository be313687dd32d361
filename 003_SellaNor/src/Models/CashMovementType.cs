namespace SellaNor.Models;

/// <summary>
/// Values are implicit, so reordering members changes the number of each one after it.
/// </summary>
public enum CashMovementType
{
    Tahsilat,        // nakit satış tahsilatı
    Giris,           // manuel giriş
    Cikis,           // manuel / tedarikçi ödemesi
    TransferGiris,
    TransferCikis
}
