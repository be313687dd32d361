namespace SellaNor.Services;

/// <summary>
/// Kredi kartı POS cihazı soyutlaması.
/// </summary>
public interface IPosDevice
{
    /// <summary>
    /// Çekilecek tutarı POS cihazına gönderir, kart onayını bekler. currencyId:
    /// seçilen para birimi de cihaza iletilir.
    /// </summary>
    PosResult Charge(decimal amount, int currencyId);
}
