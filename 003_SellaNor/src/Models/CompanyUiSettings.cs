namespace SellaNor.Models;

/// <summary>Şirket geneli ekran sürümleri (adisyon ve mutfak ekranı).</summary>
public class CompanyUiSettings
{
    public string AdisyonVersion { get; set; } = UiVersions.V1;
    public string MutfakVersion { get; set; } = UiVersions.V1;
    public bool IsAdisyonV2 => UiVersions.Normalize(AdisyonVersion) == UiVersions.V2;
    public bool IsMutfakV2 => UiVersions.Normalize(MutfakVersion) == UiVersions.V2;
}
