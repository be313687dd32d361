namespace SellaNor.Licensing;

/// <summary>Paket başına modüller ve varsayılan sınırlar. int.MaxValue = sınırsız.</summary>
public static class PackageMatrix
{
    /// <summary>
    /// Each tier contains every module of the tier below it: Standart includes Lite, and Enterprise
    /// includes Standart.
    /// </summary>
    private const Feature LiteFeatures =
        Feature.Kitchen | Feature.KitchenDisplay | Feature.KitchenScreen | Feature.Paket | Feature.Report;

    private const Feature StandartFeatures = LiteFeatures |
        Feature.Reservation | Feature.Coupon | Feature.Loyalty | Feature.Accounts |
        Feature.KioskWeb | Feature.SelfOrder | Feature.DeliveryCourier | Feature.Announcements;

    private const Feature AllFeatures = StandartFeatures |
        Feature.AdvancedReporting | Feature.Ai | Feature.AiHub;

    /// <summary>
    /// An unknown package value gets no modules.
    /// </summary>
    public static Feature Features(LicensePackage p) => p switch
    {
        LicensePackage.Lite => LiteFeatures,
        LicensePackage.Standart => StandartFeatures,
        LicensePackage.Enterprise => AllFeatures,
        // Deneme her modülü gösterir; sınırları ise en küçük pakettir.
        LicensePackage.Trial => AllFeatures,
        _ => Feature.None
    };

    /// <summary>
    /// Only Enterprise is unlimited. Every other value, Trial and unknown ones included, gets one
    /// branch.
    /// </summary>
    public static int MaxBranches(LicensePackage p) => p switch
    {
        LicensePackage.Enterprise => int.MaxValue,
        _ => 1
    };

    public static int MaxUsers(LicensePackage p) => p switch
    {
        // The first start seeds seven users (admin and one per role), so every cap leaves room above them.
        LicensePackage.Lite => 10,
        LicensePackage.Standart => 25,
        LicensePackage.Enterprise => int.MaxValue,
        LicensePackage.Trial => 10,
        _ => 0
    };

    /// <summary>
    /// These are the defaults that apply when LicensePayload.MaxKiosks is 0 or less. An unknown
    /// package gets 0.
    /// </summary>
    public static int MaxKiosks(LicensePackage p) => p switch
    {
        LicensePackage.Lite => 1,
        LicensePackage.Standart => 3,
        LicensePackage.Enterprise => 10,
        LicensePackage.Trial => 1,
        _ => 0
    };

    /// <summary>
    /// Trial is labelled "Deneme"; unknown values fall back to the enum name.
    /// </summary>
    public static string Name(LicensePackage p) => p switch
    {
        LicensePackage.Lite => "Lite",
        LicensePackage.Standart => "Standart",
        LicensePackage.Enterprise => "Enterprise",
        LicensePackage.Trial => "Deneme",
        _ => p.ToString()
    };
}
