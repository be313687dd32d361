namespace SellaNor.Models;

/// <summary>
/// Values are implicit; inserting a member renumbers Uretim and Fire.
/// </summary>
public enum StockMovementType
{
    Satis,
    SatisIptal,
    Giris,
    Cikis,
    Sayim,
    Transfer,
    Uretim, // reçete kapatma — hammaddelerden düşer
    Fire
}
