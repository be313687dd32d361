/*
 * Decides the licence state of a company on one terminal and stores licence keys in dbo.Licenses.
 * That table has one row per company and hardware ID, plus a row with an empty hardware ID that
 * holds the company's trial start and possibly an older key. GetStatus reads the key, verifies it
 * through LicenseCrypto, and checks company and machine; with no key it falls back to a
 * company-wide trial. Activate checks a pasted key and the terminal cap, stores the key, then
 * returns GetStatus. OnlineHeartbeatAsync clears a key the API reports as revoked. Each database
 * helper opens its own connection, and no transaction spans calls.
 */
namespace SellaNor.Services;

using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Licensing;
using SellaNor.Models;

/// <summary>Lisans durumu + lisans anahtarı kurulumu (firma kodu, SQL'de saklanır).</summary>
public class LicenseService
{
    /// <summary>
    /// Trial length in days, used by GetStatus.
    /// </summary>
    public const int TrialDays = 7;
    /// <summary>
    /// Company codes and hardware IDs are always compared case-insensitively.
    /// </summary>
    private const StringComparison OIC = StringComparison.OrdinalIgnoreCase;

    // ------------------ durum ------------------
    public LicenseStatus GetStatus(string companyCode, string hardwareId)
    {
        // Builds a failure status with zero features and limits, using the Trial package only as a
        // placeholder.
        LicenseStatus Bad(LicenseState s)
        {
            var bad = new LicenseStatus
            {
                State = s, Package = LicensePackage.Trial, Features = 0,
                MaxBranches = 0, MaxUsers = 0, MaxKiosks = 0
            };
            bad.Message = bad.StateText;
            return bad;
        }

        // Returns null when there is no row or when LicenseKey is NULL.
        string? key = ReadKey(companyCode, hardwareId);

        // Bu terminal için kayıt yoksa: terminalsiz (eski) satırdaki anahtar bu makineye aitse
        // satır bu makineye taşınır ve o anahtar kullanılır.
        if (string.IsNullOrWhiteSpace(key))
        {
            // The empty-hardware row is both the old machine-independent key row and the row that
            // carries the trial start.
            var legacy = ReadKey(companyCode, "");
            if (!string.IsNullOrWhiteSpace(legacy))
            {
                var lic = LicenseCrypto.VerifyLicense(legacy);
                // The row is moved only when the old key verifies and is bound to this machine;
                // otherwise it stays and the trial path runs. Any TrialStartUtc moves with the
                // row, and ReadCompanyTrialStart still finds it because it reads every row of the
                // company.
                if (lic is not null && lic.HardwareId.Equals(hardwareId, OIC))
                { MoveLegacyRow(companyCode, hardwareId); key = legacy; }
            }
        }

        // Checks run in the order signature, company, machine, and the first failure returns. A
        // company mismatch reports Invalid, not WrongMachine.
        if (!string.IsNullOrWhiteSpace(key))
        {
            LicensePayload? lic = LicenseCrypto.VerifyLicense(key);
            if (lic is null) return Bad(LicenseState.Invalid);
            if (!lic.CompanyCode.Equals(companyCode, OIC)) return Bad(LicenseState.Invalid);
            if (!lic.HardwareId.Equals(hardwareId, OIC)) return Bad(LicenseState.WrongMachine);

            int kioskCap = EffectiveMaxKiosks(lic);

            // An expired key still reports its package and limits; only State changes.
            // ActiveKiosks counts every keyed terminal, including this one.
            var active = new LicenseStatus
            {
                State = lic.IsExpired ? LicenseState.Expired : LicenseState.Licensed,
                Package = lic.Package,
                Features = lic.Features,
                MaxBranches = lic.MaxBranches,
                MaxUsers = lic.MaxUsers,
                MaxKiosks = kioskCap,
                ActiveKiosks = CountActiveKiosks(companyCode),
                ExpiresUtc = lic.ExpiresUtc,
            };
            active.Message = active.StateText;
            return active;
        }

        // Lisans yok → firma için 7 günlük deneme (terminal ne olursa olsun, her biri DENEME)
        DateTime? trialStart = ReadCompanyTrialStart(companyCode);
        // On the first call with no key and no recorded start, now is stored; later calls reuse
        // that start.
        if (trialStart is null)
        {
            trialStart = DateTime.UtcNow;
            StartCompanyTrial(companyCode, trialStart.Value);
        }
        // TotalDays is truncated. For a start 2.5 days ago this gives 7 − 2 = 5, so the state is
        // Trial; at 7.0 days it gives 0, so the state is TrialExpired.
        int daysLeft = TrialDays - (int)(DateTime.UtcNow - trialStart.Value).TotalDays;
        var trial = new LicenseStatus
        {
            State = daysLeft > 0 ? LicenseState.Trial : LicenseState.TrialExpired,
            Package = LicensePackage.Trial,
            Features = PackageMatrix.Features(LicensePackage.Trial),
            MaxBranches = PackageMatrix.MaxBranches(LicensePackage.Trial),
            MaxUsers = PackageMatrix.MaxUsers(LicensePackage.Trial),
            MaxKiosks = PackageMatrix.MaxKiosks(LicensePackage.Trial),
            ActiveKiosks = CountActiveKiosks(companyCode),
            TrialDaysLeft = Math.Max(0, daysLeft),
        };
        trial.Message = trial.StateText;
        return trial;
    }

    public string BuildRequestKey(string companyCode, LicensePackage requestedPackage,
        string? dealerCode = null)
    {
        // The request always carries this machine's hardware ID, so it must be built on the
        // terminal that will be licensed. A blank dealer code is sent as null, otherwise trimmed.
        return LicenseCrypto.EncodeRequest(new RequestPayload
        {
            CompanyCode = companyCode,
            HardwareId = HardwareId.Current,
            RequestedPackage = requestedPackage,
            DealerCode = string.IsNullOrWhiteSpace(dealerCode) ? null : dealerCode.Trim(),
            AppVersion = "7.0",
        });
    }

    public LicenseStatus Activate(string companyCode, string licenseKey, string hardwareId)
    {
        // Each failed check throws InvalidOperationException with a user-facing message, and
        // nothing is written until all checks pass.
        LicensePayload? lic = LicenseCrypto.VerifyLicense(licenseKey ?? "");
        if (lic is null) throw new InvalidOperationException("Geçersiz lisans anahtarı. Lütfen tam metni yapıştırın.");
        if (!lic.CompanyCode.Equals(companyCode, OIC))
            throw new InvalidOperationException($"Bu lisans bu şirkete ait değil (lisans şirket kodu: {lic.CompanyCode}).");
        if (!lic.HardwareId.Equals(hardwareId, OIC))
            throw new InvalidOperationException(
                "Bu lisans bu makineye (terminale) ait değil. Talep anahtarını BU makinede üretip bize iletin.");
        // Expired keys are refused here, while GetStatus accepts a stored expired key and reports
        // Expired.
        if (lic.IsExpired)
            throw new InvalidOperationException($"Lisansın süresi dolmuş (bitiş: {lic.ExpiresUtc:dd.MM.yyyy}).");

        // terminal ücreti: bu makine henüz lisanslı değilse ve kapasite doluysa reddet (yeni terminal başı ek ücret)
        int cap = EffectiveMaxKiosks(lic);
        // A machine that already holds a key skips the cap check, so a replacement key for a
        // licensed terminal is accepted.
        bool machineAlreadyLicensed = !string.IsNullOrWhiteSpace(ReadKey(companyCode, hardwareId));
        // This machine is excluded from the count. With a cap of 2, two other keyed terminals give
        // 2 >= 2, which is rejected; one other is allowed.
        int activeKiosks = CountActiveKiosks(companyCode, hardwareId);
        if (!machineAlreadyLicensed && activeKiosks >= cap)
            throw new InvalidOperationException(
                $"Bu paket en fazla {cap} terminal (KIOSK) içindir. Şu an {activeKiosks} terminal kayıtlı. " +
                "Yeni terminal eklemek için birini kaldırın ya da paketi yükseltin.");

        // The pasted text is stored, and the returned status is read back from the database
        // through GetStatus.
        UpsertKey(companyCode, hardwareId, licenseKey!);
        return GetStatus(companyCode, hardwareId);
    }

    /// <summary>Online lisansta açılışta canlılık kontrolü: lisans API'si "Revoked" derse anahtar temizlenir → deneme akışına düşer.</summary>
    public async Task OnlineHeartbeatAsync(string companyCode, string hardwareId)
    {
        // Nothing happens when the API is not configured, no key is stored, or the key does not
        // verify locally.
        if (!LicenceApiClient.IsConfigured) return;
        string? key = ReadKey(companyCode, hardwareId);
        if (string.IsNullOrWhiteSpace(key)) return;
        LicensePayload? lic = LicenseCrypto.VerifyLicense(key);
        if (lic is null) return;

        // Only the payload's LicenseId is sent, not the whole key.
        LicenceApiClient.ValidateResult v = await new LicenceApiClient().ValidateAsync(lic.LicenseId, hardwareId);
        // Any other status, including "error" from a network failure, keeps the key. Clearing it
        // makes GetStatus fall to the trial path.
        if (v.Status == "Revoked") ClearKey(companyCode, hardwareId);
    }

    /// <summary>Dükkandaki terminaller (her hardware için kayıt) — yönetici ekranı için.</summary>
    public List<KioskLicenseInfo> ListKiosks(string companyCode)
    {
        var list = new List<KioskLicenseInfo>();
        using SqlConnection cn = Database.OpenConnection();
        using SqlCommand cmd = cn.CreateCommand();
        // Skips the empty-hardware row and rows whose key was cleared. Because UpsertKey updates
        // UpdatedUtc, the order is by last key change.
        cmd.CommandText = "SELECT HardwareId, LicenseKey, UpdatedUtc FROM dbo.Licenses " +
                          "WHERE CompanyCode=@c AND HardwareId<>'' AND LicenseKey IS NOT NULL ORDER BY UpdatedUtc;";
        cmd.Parameters.AddWithValue("@c", companyCode);
        using SqlDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Rows whose key does not verify are still listed, with the Trial package and Valid
            // false.
            LicensePayload? lic = LicenseCrypto.VerifyLicense(r.GetString(1));
            list.Add(new KioskLicenseInfo
            {
                HardwareId = r.GetString(0),
                Package = lic?.Package ?? LicensePackage.Trial,
                ExpiresUtc = lic?.ExpiresUtc,
                ActivatedUtc = r.IsDBNull(2) ? null : r.GetDateTime(2),
                Valid = lic is not null && !lic.IsExpired && lic.HardwareId.Equals(r.GetString(0), OIC),
            });
        }
        return list;
    }

    /// <summary>Bir terminali (registered kiosk satırı) kaldırır — yönetici ekranı / maliyet kontrolü için.</summary>
    public void DeactivateKiosk(string companyCode, string hardwareId)
    {
        // The blank guard and the HardwareId<>'' filter keep the company row holding the trial
        // start from being deleted.
        if (string.IsNullOrWhiteSpace(hardwareId)) return;
        using SqlConnection cn = Database.OpenConnection();
        using SqlCommand cmd = cn.CreateCommand();
        cmd.CommandText = "DELETE FROM dbo.Licenses WHERE CompanyCode=@c AND HardwareId=@h AND HardwareId<>'';";
        cmd.Parameters.AddWithValue("@c", companyCode);
        cmd.Parameters.AddWithValue("@h", hardwareId);
        cmd.ExecuteNonQuery();
    }

    public int CountActiveKiosks(string companyCode, string? exclude = null)
    {
        using SqlConnection cn = Database.OpenConnection();
        using SqlCommand cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM dbo.Licenses WHERE CompanyCode=@c AND HardwareId<>'' " +
                          "AND LicenseKey IS NOT NULL AND (@x IS NULL OR HardwareId<>@x);";
        cmd.Parameters.AddWithValue("@c", companyCode);
        // A null exclude is sent as DBNull, so "@x IS NULL" holds and no terminal is excluded.
        cmd.Parameters.AddWithValue("@x", (object?)exclude ?? DBNull.Value);
        return (int)cmd.ExecuteScalar();
    }

    /// <summary>
    /// A licence MaxKiosks of zero or less means the package default applies.
    /// </summary>
    private static int EffectiveMaxKiosks(LicensePayload lic) =>
        lic.MaxKiosks > 0 ? lic.MaxKiosks : PackageMatrix.MaxKiosks(lic.Package);

    private static string? ReadKey(string companyCode, string hardwareId)
    {
        using SqlConnection cn = Database.OpenConnection();
        using SqlCommand cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT LicenseKey FROM dbo.Licenses WHERE CompanyCode=@c AND HardwareId=@h;";
        cmd.Parameters.AddWithValue("@c", companyCode);
        cmd.Parameters.AddWithValue("@h", hardwareId);
        // "as string" gives null both when no row exists and when the value is DBNull.
        return cmd.ExecuteScalar() as string;
    }

    private static DateTime? ReadCompanyTrialStart(string companyCode)
    {
        using SqlConnection cn = Database.OpenConnection();
        using SqlCommand cmd = cn.CreateCommand();
        // The earliest start across all of the company's rows applies to every terminal. With no
        // rows MIN gives NULL, which is not a DateTime, so the result is null.
        cmd.CommandText = "SELECT MIN(TrialStartUtc) FROM dbo.Licenses WHERE CompanyCode=@c AND TrialStartUtc IS NOT NULL;";
        cmd.Parameters.AddWithValue("@c", companyCode);
        return cmd.ExecuteScalar() is DateTime dt ? dt : (DateTime?)null;
    }

    private static void StartCompanyTrial(string companyCode, DateTime startUtc)
    {
        using SqlConnection cn = Database.OpenConnection();
        using SqlCommand cmd = cn.CreateCommand();
        // Writes the start onto the company's empty-hardware row, creating that row without a key
        // if it is missing.
        cmd.CommandText = @"
IF EXISTS (SELECT 1 FROM dbo.Licenses WHERE CompanyCode=@c AND HardwareId='')
    UPDATE dbo.Licenses SET TrialStartUtc=@t, UpdatedUtc=SYSUTCDATETIME() WHERE CompanyCode=@c AND HardwareId='';
ELSE
    INSERT INTO dbo.Licenses (CompanyCode, HardwareId, TrialStartUtc) VALUES (@c, '', @t);";
        cmd.Parameters.AddWithValue("@c", companyCode);
        cmd.Parameters.AddWithValue("@t", startUtc);
        cmd.ExecuteNonQuery();
    }

    private static void UpsertKey(string companyCode, string hardwareId, string licenseKey)
    {
        using SqlConnection cn = Database.OpenConnection();
        using SqlCommand cmd = cn.CreateCommand();
        // The same update-or-insert pattern keyed by company and hardware ID, touching only
        // LicenseKey.
        cmd.CommandText = @"
IF EXISTS (SELECT 1 FROM dbo.Licenses WHERE CompanyCode=@c AND HardwareId=@h)
    UPDATE dbo.Licenses SET LicenseKey=@k, UpdatedUtc=SYSUTCDATETIME() WHERE CompanyCode=@c AND HardwareId=@h;
ELSE
    INSERT INTO dbo.Licenses (CompanyCode, HardwareId, LicenseKey) VALUES (@c, @h, @k);";
        cmd.Parameters.AddWithValue("@c", companyCode);
        cmd.Parameters.AddWithValue("@h", hardwareId);
        cmd.Parameters.AddWithValue("@k", licenseKey);
        cmd.ExecuteNonQuery();
    }

    private static void ClearKey(string companyCode, string hardwareId)
    {
        using SqlConnection cn = Database.OpenConnection();
        using SqlCommand cmd = cn.CreateCommand();
        // The row and its TrialStartUtc are kept; only the key becomes NULL, so CountActiveKiosks
        // no longer counts it.
        cmd.CommandText = "UPDATE dbo.Licenses SET LicenseKey=NULL, UpdatedUtc=SYSUTCDATETIME() WHERE CompanyCode=@c AND HardwareId=@h;";
        cmd.Parameters.AddWithValue("@c", companyCode);
        cmd.Parameters.AddWithValue("@h", hardwareId);
        cmd.ExecuteNonQuery();
    }

    private static void MoveLegacyRow(string companyCode, string hardwareId)
    {
        using SqlConnection cn = Database.OpenConnection();
        using SqlCommand cmd = cn.CreateCommand();
        // Renames the empty-hardware row to this hardware ID, carrying its key and any trial
        // start.
        cmd.CommandText = "UPDATE dbo.Licenses SET HardwareId=@h, UpdatedUtc=SYSUTCDATETIME() WHERE CompanyCode=@c AND HardwareId='';";
        cmd.Parameters.AddWithValue("@c", companyCode);
        cmd.Parameters.AddWithValue("@h", hardwareId);
        cmd.ExecuteNonQuery();
    }
}

/// <summary>Yönetici → Lisans ekranında bir terminal satırı.</summary>
public class KioskLicenseInfo
{
    /// <summary>Terminalin hardware ID'si.</summary>
    public string HardwareId { get; set; } = "";
    public LicensePackage Package { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    /// <summary>
    /// Filled from UpdatedUtc, which changes on every later key update.
    /// </summary>
    public DateTime? ActivatedUtc { get; set; }
    public bool Valid { get; set; }
    public string PackageName => PackageMatrix.Name(Package);
    /// <summary>
    /// With no expiry the text is "süresiz"; otherwise it is the local date.
    /// </summary>
    public string ExpiresText => ExpiresUtc?.ToLocalTime().ToString("dd.MM.yyyy") ?? "süresiz";
    public string StatusText => Valid ? "Aktif" : "Geçersiz/Süresi dolmuş";
}
