using SellaNor.Models;

namespace SellaNor.Licensing;

/// <summary>Bir firma/terminal için hesaplanan lisans durumu (LicenseService.GetStatus).</summary>
public class LicenseStatus
{
    public LicenseState State { get; set; }
    public LicensePackage Package { get; set; }
    public Feature Features { get; set; }
    public int MaxBranches { get; set; }
    public int MaxUsers { get; set; }
    public int MaxKiosks { get; set; }
    public int ActiveKiosks { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    /// <summary>
    /// Appears only in the Trial text.
    /// </summary>
    public int TrialDaysLeft { get; set; }
    public string? Message { get; set; }

    /// <summary>Yalnızca geçerli lisans ya da süresi dolmamış deneme kullanılabilir.</summary>
    public bool IsUsable => State is LicenseState.Licensed or LicenseState.Trial;

    /// <summary>
    /// An unknown package value shows its enum name.
    /// </summary>
    public string PackageName => PackageMatrix.Name(Package);

    /// <summary>
    /// Dates are converted to local time and shown as dd.MM.yyyy. Licensed and Expired fall back to
    /// "süresiz" or a bare period when ExpiresUtc is null. An unknown state shows its enum name.
    /// </summary>
    public string StateText => State switch
    {
        LicenseState.Licensed => $"Lisanslı — {PackageName}" +
            (ExpiresUtc is DateTime e ? $" (bitiş: {e.ToLocalTime():dd.MM.yyyy})" : " (süresiz)"),
        LicenseState.Trial => $"Deneme sürümü — {TrialDaysLeft} gün kaldı",
        LicenseState.TrialExpired => "Deneme süresi doldu. Lütfen lisansınızı etkinleştirin.",
        LicenseState.Expired => "Lisans süresi doldu" +
            (ExpiresUtc is DateTime x ? $" (bitiş: {x.ToLocalTime():dd.MM.yyyy})." : "."),
        LicenseState.Invalid => "Geçersiz lisans anahtarı.",
        LicenseState.WrongMachine => "Lisans bu makineye (terminale) ait değil.",
        _ => State.ToString()
    };

    /// <summary>Lisans kullanılabilir ve modül pakette var mı.</summary>
    public bool Has(Feature f) => IsUsable && Features.Contains(f);
}
