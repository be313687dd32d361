using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Licensing;
using SellaNor.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SellaNor.Tests;

/// <summary>
/// Points the core at the SQL Server stand-in that tools/test.sh starts (SELLANOR_SQL_SERVER),
/// creates the main database once, and gives a test a company of its own, logged in as the seeded
/// admin the way the desktop's login fills the session.
/// </summary>
public static class TestDb
{
    public const string AdminPassword = "Admin123!";

    static readonly Lazy<bool> Main = new(() =>
    {
        var server = Environment.GetEnvironmentVariable("SELLANOR_SQL_SERVER")
                     ?? throw new InvalidOperationException("SELLANOR_SQL_SERVER is not set: run the tests with tools/test.sh.");
        AppConfig.Settings = new DatabaseSettings
        {
            Server = server, UserId = "sa", Password = "stand-in", DatabaseName = "SellaNor",
            Encrypt = false, TrustServerCertificate = true
        };
        DatabaseInitializer.Initialize();
        return true;
    });

    public static void EnsureMain() => _ = Main.Value;

    static int _seq;

    /// <summary>A company code no other test uses in this run.</summary>
    public static string NewCode(string prefix) =>
        $"{prefix}{DateTime.UtcNow:HHmmss}{Interlocked.Increment(ref _seq)}".ToUpperInvariant();

    /// <summary>Creates a company through CompanyService and logs into it as admin.</summary>
    public static LoginOutcome NewCompany(string prefix = "T")
    {
        EnsureMain();
        Session.Clear();
        var code = NewCode(prefix);
        new CompanyService().Create(code, "Test " + code, null, null);
        return Login(code);
    }

    /// <summary>LoginService.Login, then the session filled as the desktop's login does.</summary>
    public static LoginOutcome Login(string code, int? branchId = null, string user = "admin", string password = AdminPassword)
    {
        EnsureMain();
        var o = new LoginService().Login(code, branchId, user, password);
        if (o.Status != LoginStatus.Success) throw new InvalidOperationException(o.Status + ": " + o.Message);
        Session.CurrentUser = o.User;
        Session.CurrentCompany = o.Company;
        Session.CurrentBranch = o.Branch;
        Session.CurrentRoles = new UserRoleService().GetRoleNames(o.User!.Id);
        Session.CurrentLicense = new LicenseService().GetStatus(o.Company!.Code, HardwareId.Current);
        return o;
    }
}
