using System.IO;
using System.Text.Json;
using SellaNor.Helpers;

namespace SellaNor.Services;

/// <summary>
/// Masaüstünün appsettings.json'ındaki (AppConfig.FilePath) ek adresler:
/// "Site" {"ApiUrl"} — site sunucusu adresi, "Update" {"Url"} — güncelleme bilgisinin (latest.json) adresi.
/// Boş ya da eksikse null.
/// </summary>
public static class AppSettings
{
    public static string? ApiUrl => Read("Site", "ApiUrl");

    public static string? UpdateUrl => Read("Update", "Url");

    private static string? Read(string section, string key)
    {
        try
        {
            if (!File.Exists(AppConfig.FilePath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(AppConfig.FilePath),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (doc.RootElement.TryGetProperty(section, out var s) && s.ValueKind == JsonValueKind.Object
                && s.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(v.GetString()))
                return v.GetString()!.Trim();
        }
        catch { }
        return null;
    }
}
