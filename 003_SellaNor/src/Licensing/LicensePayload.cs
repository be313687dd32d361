namespace SellaNor.Licensing;

/// <summary>İmzası doğrulanmış lisans anahtarının içeriği.</summary>
public class LicensePayload
{
    public string LicenseId { get; set; } = "";
    public string CompanyCode { get; set; } = "";
    public string HardwareId { get; set; } = "";
    public LicensePackage Package { get; set; }
    public Feature Features { get; set; }
    public int MaxBranches { get; set; }
    public int MaxUsers { get; set; }
    /// <summary>0 veya daha az: paketin varsayılanı (PackageMatrix).</summary>
    public int MaxKiosks { get; set; }
    /// <summary>Null = süresiz.</summary>
    public DateTime? ExpiresUtc { get; set; }

    public bool IsExpired => ExpiresUtc is DateTime e && e < DateTime.UtcNow;
}

/// <summary>Talep anahtarının içeriği: firmanın bu makine için istediği paket.</summary>
public class RequestPayload
{
    public string CompanyCode { get; set; } = "";
    public string HardwareId { get; set; } = "";
    public LicensePackage RequestedPackage { get; set; }
    public string? DealerCode { get; set; }
    public string AppVersion { get; set; } = "";
}
