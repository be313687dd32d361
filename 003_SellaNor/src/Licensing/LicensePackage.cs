namespace SellaNor.Licensing;

/// <summary>
/// Lisans paketi. Lite/Standart/Enterprise değerleri lisans ekranındaki seçimle (0/1/2) aynıdır;
/// Trial lisans anahtarı olmayan firmanın 7 günlük denemesidir.
/// </summary>
public enum LicensePackage
{
    Lite = 0,
    Standart = 1,
    Enterprise = 2,
    Trial = 3
}
