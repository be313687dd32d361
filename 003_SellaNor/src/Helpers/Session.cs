using SellaNor.Licensing;
using SellaNor.Models;

namespace SellaNor.Helpers;

/// <summary>
/// Oturumdaki kullanıcı, şirket, şube, kiosk ve lisans. Masaüstünde düz statik alanlar gibi davranır;
/// API'de TenantMiddleware her istek için <see cref="BeginScope"/> açar ve değerler o istek
/// (AsyncLocal) kapsamında kalır, böylece paralel istekler birbirinin kiracısını görmez.
/// </summary>
public static class Session
{
    private sealed class State
    {
        public User? User;
        public Company? Company;
        public CompanyBranch? Branch;
        public List<string> Roles = new();
        public int? KioskNo;
        public int? KioskId;
        public LicenseStatus? License;
    }

    private static State _global = new();
    private static readonly AsyncLocal<State?> Scoped = new();
    private static State Current => Scoped.Value ?? _global;

    public static User? CurrentUser { get => Current.User; set => Current.User = value; }
    public static int? CurrentUserId => Current.User?.Id;
    public static Company? CurrentCompany { get => Current.Company; set => Current.Company = value; }
    public static CompanyBranch? CurrentBranch { get => Current.Branch; set => Current.Branch = value; }
    public static List<string> CurrentRoles { get => Current.Roles; set => Current.Roles = value ?? new List<string>(); }

    /// <summary>Atanmadıysa bu makinenin appsettings.json'daki Kiosk:No değeri.</summary>
    public static int CurrentKioskNo { get => Current.KioskNo ?? AppConfig.KioskNo; set => Current.KioskNo = value; }
    public static int? CurrentKioskId { get => Current.KioskId; set => Current.KioskId = value; }
    public static LicenseStatus? CurrentLicense { get => Current.License; set => Current.License = value; }

    public static bool IsSysAdmin =>
        Current.Roles.Any(r => string.Equals(r, "SysAdmin", StringComparison.OrdinalIgnoreCase))
        || string.Equals(Current.User?.RoleName, "SysAdmin", StringComparison.OrdinalIgnoreCase);

    /// <summary>Yeni, boş bir kapsam açar; Dispose önceki kapsamı geri getirir.</summary>
    public static IDisposable BeginScope()
    {
        var previous = Scoped.Value;
        Scoped.Value = new State();
        return new ScopeHandle(previous);
    }

    /// <summary>Çıkışta (oturum kapatma) tüm değerleri sıfırlar.</summary>
    public static void Clear()
    {
        if (Scoped.Value != null) Scoped.Value = new State();
        else _global = new State();
    }

    private sealed class ScopeHandle : IDisposable
    {
        private readonly State? _previous;
        private bool _disposed;
        public ScopeHandle(State? previous) { _previous = previous; }
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Scoped.Value = _previous;
        }
    }
}
