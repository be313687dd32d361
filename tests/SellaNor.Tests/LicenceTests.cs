/*
 * Checks licensing as the desktop meets it: a new company's seven-day trial and its package caps,
 * the day count at the trial's edges, and cap enforcement in the branch and user services. It also
 * covers the refusal of malformed and forged keys, an online activation that the licence server
 * rejects, and what a request key contains. Status is read with LicenseService.GetStatus for a
 * company code and HardwareId.Current. SetTrialStart and the direct insert change dbo.Licenses
 * through Database.OpenConnection, and that is the table GetStatus reads.
 */
using System.Buffers.Text;
using System.Text.Json;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Licensing;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Tests;

/// <summary>The 7-day trial, the package caps and the refusals of forged keys, as the desktop's licence screen and editors meet them.</summary>
public class LicenceTests
{
    /// <summary>
    /// The online test needs the test services' address from the environment; a missing variable
    /// fails at once with instructions instead of a connection error.
    /// </summary>
    static string ServicesUrl => Environment.GetEnvironmentVariable("SELLANOR_SERVICES_URL")
                                 ?? throw new InvalidOperationException("SELLANOR_SERVICES_URL is not set: run the tests with tools/test.sh.");

    /// <summary>Moves the company's trial start back, as if the trial had begun that long ago.</summary>
    static void SetTrialStart(string code, DateTime startUtc)
    {
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        // Only the trial start changes; the assertion requires exactly one licence row for the
        // company, so it fails if NewCompany created none.
        cmd.CommandText = "UPDATE dbo.Licenses SET TrialStartUtc=@t WHERE CompanyCode=@c;";
        cmd.Parameters.AddWithValue("@t", startUtc);
        cmd.Parameters.AddWithValue("@c", code);
        Assert.Equal(1, cmd.ExecuteNonQuery());
    }

    /// <summary>A token in the licence format (payload.signature) whose signature is not the publisher's.</summary>
    static string ForgedToken(string code) =>
        Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new LicensePayload
        {
            LicenseId = "FORGED", CompanyCode = code, HardwareId = HardwareId.Current,
            Package = LicensePackage.Enterprise, Features = PackageMatrix.Features(LicensePackage.Enterprise),
            MaxBranches = int.MaxValue, MaxUsers = int.MaxValue, MaxKiosks = 10
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web)))
        + "." + Base64Url.EncodeToString(new byte[64]);

    [Fact]
    public void A_new_company_gets_the_trial_package_for_seven_days()
    {
        var code = TestDb.NewCompany("TRIAL").Company!.Code;
        var s = new LicenseService().GetStatus(code, HardwareId.Current);
        Assert.Equal(LicenseState.Trial, s.State);
        Assert.True(s.IsUsable);
        Assert.Equal(LicensePackage.Trial, s.Package);
        // A brand-new trial reports the full seven days left.
        Assert.Equal(7, s.TrialDaysLeft);
        Assert.Equal(PackageMatrix.Features(LicensePackage.Trial), s.Features);
        Assert.True(s.Has(Feature.AiHub));
        Assert.Equal(1, s.MaxBranches);
        Assert.Equal(10, s.MaxUsers);
        Assert.Equal(1, s.MaxKiosks);

        // One hour short of seven days is the last day; past seven days the trial is over.
        SetTrialStart(code, DateTime.UtcNow.AddDays(-7).AddHours(1));
        s = new LicenseService().GetStatus(code, HardwareId.Current);
        Assert.Equal(LicenseState.Trial, s.State);
        Assert.Equal(1, s.TrialDaysLeft);

        // With the start 7 days and 5 minutes ago, the trial has run out: TrialExpired, not
        // usable, no report feature and zero days left.
        SetTrialStart(code, DateTime.UtcNow.AddDays(-7).AddMinutes(-5));
        s = new LicenseService().GetStatus(code, HardwareId.Current);
        Assert.Equal(LicenseState.TrialExpired, s.State);
        Assert.False(s.IsUsable);
        Assert.False(s.Has(Feature.Report));
        Assert.Equal(0, s.TrialDaysLeft);
    }

    [Fact]
    public void Branch_and_user_editors_are_refused_past_the_trial_caps()
    {
        var o = TestDb.NewCompany("CAPS");
        Assert.Equal(LicenseState.Trial, Session.CurrentLicense!.State);

        // The trial allows one branch and NewCompany already made it, so a second branch is
        // refused and the count stays at one.
        var ex = Assert.Throws<InvalidOperationException>(() => new BranchService().Create(new CompanyBranch
        {
            CompanyId = o.Company!.Id, Code = "SUBE2", Name = "İkinci şube", IsActive = true
        }, Session.CurrentUserId));
        Assert.Contains("en fazla 1 şube", ex.Message);
        Assert.Single(new BranchService().GetByCompany(o.Company.Id));

        // Active users are counted across the main database: add until the trial's cap refuses one.
        var garson = new RoleService().GetAll(false).First(r => r.Name == "Garson");
        var users = new UserService();
        var added = new List<User>();
        InvalidOperationException? refused = null;
        // Up to 20 creates are tried, stopping at the first refusal; active users are counted
        // across the whole main database, so the refusal can come before ten users are added here.
        for (var i = 0; i < 20 && refused == null; i++)
        {
            var username = $"garson{i}{o.Company.Code}".ToLowerInvariant();
            try { added.Add(users.Create(username, "Yeni Garson", new[] { garson.Id }, true, "1234", Session.CurrentUserId)); }
            catch (InvalidOperationException e) { refused = e; Assert.False(users.UsernameExists(username)); }
        }
        Assert.NotNull(refused);
        Assert.Contains("en fazla 10 aktif kullanıcı", refused!.Message);
        // Passive users don't count, so the others' tests get their room back.
        foreach (var u in added) users.Update(u.Id, u.FullName, new[] { garson.Id }, false, Session.CurrentUserId);
    }

    [Fact]
    public void Malformed_and_forged_keys_are_refused_and_grant_nothing()
    {
        var code = TestDb.NewCompany("FORGE").Company!.Code;
        var svc = new LicenseService();

        // A string not in payload.signature form and a well-formed token with a foreign signature
        // are refused with the same message prefix.
        var ex = Assert.Throws<InvalidOperationException>(() => svc.Activate(code, "bu-bir-anahtar-degil", HardwareId.Current));
        Assert.StartsWith("Geçersiz lisans anahtarı", ex.Message);
        ex = Assert.Throws<InvalidOperationException>(() => svc.Activate(code, ForgedToken(code), HardwareId.Current));
        Assert.StartsWith("Geçersiz lisans anahtarı", ex.Message);

        // The failed activations left the trial untouched and registered no kiosks.
        var s = svc.GetStatus(code, HardwareId.Current);
        Assert.Equal(LicenseState.Trial, s.State);
        Assert.Equal(0, svc.CountActiveKiosks(code));

        // A forged key written straight into the table is read as invalid and zeroes every cap.
        using (var c = Database.OpenConnection())
        using (var cmd = c.CreateCommand())
        {
            // This bypasses Activate and stores the forged key as if it had been accepted, showing
            // that GetStatus checks the stored key itself.
            cmd.CommandText = "INSERT INTO dbo.Licenses (CompanyCode, HardwareId, LicenseKey) VALUES (@c, @h, @k);";
            cmd.Parameters.AddWithValue("@c", code);
            cmd.Parameters.AddWithValue("@h", HardwareId.Current);
            cmd.Parameters.AddWithValue("@k", ForgedToken(code));
            cmd.ExecuteNonQuery();
        }
        s = svc.GetStatus(code, HardwareId.Current);
        // The invalid stored key overrides the still-running trial and grants zero branches, zero
        // users and no features.
        Assert.Equal(LicenseState.Invalid, s.State);
        Assert.False(s.IsUsable);
        Assert.Equal(0, s.MaxBranches);
        Assert.Equal(0, s.MaxUsers);
        Assert.Equal(Feature.None, s.Features);
    }

    [Fact]
    public async Task Online_activation_is_refused_by_the_licence_server()
    {
        var code = TestDb.NewCompany("ONLINE").Company!.Code;
        // Points the client at the test services, whose licence endpoint answers with a rejection,
        // a message and no token.
        AppConfig.LicenceApiUrl = ServicesUrl;
        var svc = new LicenseService();
        var request = svc.BuildRequestKey(code, LicensePackage.Standart, "");

        var res = await new LicenceApiClient().ActivateAsync(request);
        Assert.Equal("rejected", res.Status);
        Assert.Null(res.Token);
        Assert.False(string.IsNullOrWhiteSpace(res.Message));
        // A rejected online request leaves the local licence in its trial state.
        Assert.Equal(LicenseState.Trial, svc.GetStatus(code, HardwareId.Current).State);
    }

    [Fact]
    public void The_request_key_carries_the_company_and_this_machine()
    {
        var code = TestDb.NewCompany("REQ").Company!.Code;
        // The dealer code is given with surrounding spaces; the assertion below shows it is
        // trimmed to BAYI7.
        var key = new LicenseService().BuildRequestKey(code, LicensePackage.Enterprise, "  BAYI7 ");

        // The request key is base64url-encoded JSON with no signature part, so it decodes
        // directly.
        using var doc = JsonDocument.Parse(Base64Url.DecodeFromChars(key));
        var root = doc.RootElement;
        Assert.Equal(code, root.GetProperty("companyCode").GetString());
        Assert.Equal(HardwareId.Current, root.GetProperty("hardwareId").GetString());
        // The package travels as its integer enum value.
        Assert.Equal((int)LicensePackage.Enterprise, root.GetProperty("requestedPackage").GetInt32());
        Assert.Equal("BAYI7", root.GetProperty("dealerCode").GetString());
    }
}
