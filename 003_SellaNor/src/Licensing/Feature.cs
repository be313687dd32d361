namespace SellaNor.Licensing;

/// <summary>Lisansla açılan modüller; LicenseStatus.Features ve JWT "features" claim'inde long olarak taşınır.</summary>
[Flags]
public enum Feature : long
{
    None = 0,
    Kitchen = 1L << 0,            // mutfak ekranı + reyon yönlendirme
    KitchenDisplay = 1L << 1,     // KDS penceresi
    KitchenScreen = 1L << 2,      // KDS V2
    Paket = 1L << 3,              // paket servis
    Report = 1L << 4,             // raporlar
    Reservation = 1L << 5,        // rezervasyon
    Coupon = 1L << 6,             // kampanya / kupon
    Loyalty = 1L << 7,            // sadakat puanı
    Accounts = 1L << 8,           // muhasebe: cari, banka, POS, çek/senet, evrak
    KioskWeb = 1L << 9,           // kiosk
    SelfOrder = 1L << 10,         // self servis sipariş (kiosk)
    DeliveryCourier = 1L << 11,   // kurye / teslimat
    Announcements = 1L << 12,     // duyurular
    AdvancedReporting = 1L << 13, // gelişmiş raporlama
    Ai = 1L << 14,                // yapay zeka
    AiHub = 1L << 15              // AI Hub penceresi
}

public static class FeatureExtensions
{
    /// <summary>Kümede istenen bitlerin tümü var mı.</summary>
    public static bool Contains(this Feature set, Feature f) => (set & f) == f;
}
