using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace SellaNor.Helpers;

/// <summary>appsettings.json'daki "Database" bölümü (001 MobileServer aynı alanları API'nin dosyasına yazar).</summary>
public class DatabaseSettings
{
    public string Server { get; set; } = "localhost";
    /// <summary>Boşsa Windows (tümleşik) kimlik doğrulaması kullanılır.</summary>
    public string UserId { get; set; } = "";
    public string Password { get; set; } = "";
    public string DatabaseName { get; set; } = "SellaNor";
    public bool Encrypt { get; set; }
    public bool TrustServerCertificate { get; set; } = true;
    public int ConnectTimeout { get; set; } = 15;
}

/// <summary>
/// Programın yanındaki appsettings.json'dan (AppContext.BaseDirectory) ilk kullanımda okunan ayarlar:
/// "Database" {Server, UserId, Password, DatabaseName, Encrypt, TrustServerCertificate, ConnectTimeout},
/// "Kiosk" {"No"} ve "Licence" {"ApiUrl"} (boş = çevrimdışı), "CurrencyRates" {"Url"} ve
/// "Downloads" {"ApiUrl", "PwaUrl"} (boş = kodun varsayılan adresi).
/// Testler ve betikler Settings / KioskNo / LicenceApiUrl'e doğrudan atayarak başka sunucuya yönlendirebilir.
/// </summary>
public static class AppConfig
{
    private static readonly object Gate = new();
    private static bool _loaded;
    private static DatabaseSettings _settings = new();
    private static int _kioskNo = 1;
    private static string? _licenceApiUrl;
    private static string? _currencyRatesUrl;
    private static string? _apiDownloadUrl;
    private static string? _pwaDownloadUrl;
    private static string? _siteApiUrl;
    private static string? _updateUrl;

    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    public static DatabaseSettings Settings
    {
        get { EnsureLoaded(); return _settings; }
        set { EnsureLoaded(); _settings = value ?? new DatabaseSettings(); }
    }

    public static int KioskNo
    {
        get { EnsureLoaded(); return _kioskNo; }
        set { EnsureLoaded(); _kioskNo = value; }
    }

    public static string? LicenceApiUrl
    {
        get { EnsureLoaded(); return _licenceApiUrl; }
        set { EnsureLoaded(); _licenceApiUrl = value; }
    }

    /// <summary>TCMB kur dosyalarının kök adresi; null ise CurrencyRateService'in varsayılanı.</summary>
    public static string? CurrencyRatesUrl
    {
        get { EnsureLoaded(); return _currencyRatesUrl; }
        set { EnsureLoaded(); _currencyRatesUrl = value; }
    }

    /// <summary>Mobil API kurulum paketinin (API.rar) adresi; null ise MobileServer'ın varsayılanı.</summary>
    public static string? ApiDownloadUrl
    {
        get { EnsureLoaded(); return _apiDownloadUrl; }
        set { EnsureLoaded(); _apiDownloadUrl = value; }
    }

    /// <summary>PWA paketinin (PWA.rar) adresi; null ise MobileServer'ın varsayılanı.</summary>
    public static string? PwaDownloadUrl
    {
        get { EnsureLoaded(); return _pwaDownloadUrl; }
        set { EnsureLoaded(); _pwaDownloadUrl = value; }
    }

    /// <summary>Masaüstünün site sunucusu ("Site" {"ApiUrl"}) ve güncelleme bilgisi ("Update" {"Url"}) adresleri; boşsa null.</summary>
    public static string? SiteApiUrl { get { EnsureLoaded(); return _siteApiUrl; } }

    public static string? UpdateUrl { get { EnsureLoaded(); return _updateUrl; } }

    /// <summary>Merkez veritabanının adı (şirketler, kullanıcılar, para birimleri, lisanslar).</summary>
    public static string DatabaseName => Settings.DatabaseName;

    public static string ConnectionString => GetConnectionString(DatabaseName);

    public static string MasterConnectionString => GetConnectionString("master");

    public static string GetConnectionString(string databaseName)
    {
        var s = Settings;
        var b = new SqlConnectionStringBuilder
        {
            DataSource = s.Server,
            InitialCatalog = databaseName,
            Encrypt = s.Encrypt,
            TrustServerCertificate = s.TrustServerCertificate,
            ConnectTimeout = s.ConnectTimeout > 0 ? s.ConnectTimeout : 15
        };
        if (string.IsNullOrWhiteSpace(s.UserId)) b.IntegratedSecurity = true;
        else { b.UserID = s.UserId; b.Password = s.Password ?? ""; }
        return b.ConnectionString;
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        lock (Gate)
        {
            if (_loaded) return;
            Load(FilePath);
            _loaded = true;
        }
    }

    /// <summary>Dosya yoksa ya da bir bölüm eksikse varsayılanlar kalır.</summary>
    private static void Load(string path)
    {
        if (!File.Exists(path)) return;
        using var doc = JsonDocument.Parse(File.ReadAllText(path),
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var root = doc.RootElement;
        if (root.TryGetProperty("Database", out var db) && db.ValueKind == JsonValueKind.Object)
            _settings = db.Deserialize<DatabaseSettings>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                        ?? new DatabaseSettings();
        if (root.TryGetProperty("Kiosk", out var k) && k.ValueKind == JsonValueKind.Object
            && k.TryGetProperty("No", out var no) && no.TryGetInt32(out var n))
            _kioskNo = n;
        _licenceApiUrl = ReadUrl(root, "Licence", "ApiUrl")?.TrimEnd('/');
        _currencyRatesUrl = ReadUrl(root, "CurrencyRates", "Url")?.TrimEnd('/');
        _apiDownloadUrl = ReadUrl(root, "Downloads", "ApiUrl");
        _pwaDownloadUrl = ReadUrl(root, "Downloads", "PwaUrl");
        _siteApiUrl = ReadUrl(root, "Site", "ApiUrl");
        _updateUrl = ReadUrl(root, "Update", "Url");
    }

    private static string? ReadUrl(JsonElement root, string section, string key) =>
        root.TryGetProperty(section, out var s) && s.ValueKind == JsonValueKind.Object
        && s.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
        && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString()!.Trim() : null;
}
