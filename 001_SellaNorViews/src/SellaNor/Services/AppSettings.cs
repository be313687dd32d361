using SellaNor.Helpers;

namespace SellaNor.Services;

/// <summary>
/// Masaüstünün appsettings.json'ındaki ek adresler (AppConfig okur):
/// "Site" {"ApiUrl"} — site sunucusu adresi, "Update" {"Url"} — güncelleme bilgisinin (latest.json) adresi.
/// Boş ya da eksikse null.
/// </summary>
public static class AppSettings
{
    public static string? ApiUrl => AppConfig.SiteApiUrl;

    public static string? UpdateUrl => AppConfig.UpdateUrl;
}
