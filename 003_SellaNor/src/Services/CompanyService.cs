/*
 * Manages company records in dbo.Companies through Database.OpenConnection. Reads join in country,
 * city, district and currency names, and the class also creates, updates and stores logos for
 * companies. Create works in a fixed order: it normalizes and validates the code, rejects
 * duplicates, picks a default currency and inserts the row. It then calls
 * CompanyDatabase.Provision, sets the UI versions to V2 and ensures a default branch through the
 * shared BranchService. Reads skip soft-deleted rows, while Update and the logo methods match rows
 * by Id alone. Map depends on the column order of SelectBase.
 */
using System.Data;

using Microsoft.Data.SqlClient;

using SellaNor.Data;

using SellaNor.Helpers;

using SellaNor.Models;



namespace SellaNor.Services;



/// <summary>

/// Şirket havuzu + yönetim.

/// </summary>

public class CompanyService

{

    // Şirket + ülke/şehir/ilçe/doviz bağlı adları tek sorguda

    private const string SelectBase = @"

SELECT c.Id, c.Code, c.Name, c.DatabaseName, c.IsActive,

       c.Address, c.CountryId, c.CityId, c.DistrictId, c.TaxOffice, c.TaxNumber, c.Phone, c.CurrencyId,

       co.Name AS CountryName, ci.Name AS CityName, di.Name AS DistrictName,

       cur.Code AS CurrencyCode, cur.Name AS CurrencyName, c.CreatedAt

FROM dbo.Companies c

LEFT JOIN dbo.Countries  co  ON co.Id  = c.CountryId

LEFT JOIN dbo.Cities     ci  ON ci.Id  = c.CityId

LEFT JOIN dbo.Districts  di  ON di.Id  = c.DistrictId

LEFT JOIN dbo.Currencies cur ON cur.Id = c.CurrencyId";



    /// <summary>
    /// One instance lives with each CompanyService, and only Create uses it, after the company
    /// database has been provisioned.
    /// </summary>
    private readonly BranchService _branchService = new BranchService();



    public List<Company> GetAll()

    {

        var list = new List<Company>();

        using var conn = Database.OpenConnection();

        using var cmd = conn.CreateCommand();

        // Soft-deleted companies are left out, but inactive ones (IsActive=0) are still listed.
        cmd.CommandText = SelectBase + " WHERE c.IsDeleted = 0 ORDER BY c.Code;";

        using var r = cmd.ExecuteReader();

        while (r.Read()) list.Add(Map(r));

        return list;

    }



    public Company? GetById(int id)

    {

        using var conn = Database.OpenConnection();

        using var cmd = conn.CreateCommand();

        cmd.CommandText = SelectBase + " WHERE c.Id = @Id AND c.IsDeleted = 0;";

        cmd.Parameters.AddWithValue("@Id", id);

        using var r = cmd.ExecuteReader();

        return r.Read() ? Map(r) : null;

    }



    public Company? GetByCode(string? code)

    {

        // The code is normalized the same way Create normalizes it before storing, so raw user
        // input matches stored codes. A code that normalizes to empty returns null without
        // querying.
        var c = CodeHelper.Normalize(code);

        if (c.Length == 0) return null;

        using var conn = Database.OpenConnection();

        using var cmd = conn.CreateCommand();

        cmd.CommandText = SelectBase + " WHERE c.Code = @Code AND c.IsDeleted = 0;";

        cmd.Parameters.AddWithValue("@Code", c);

        using var r = cmd.ExecuteReader();

        return r.Read() ? Map(r) : null;

    }



    public bool CodeExists(string? code)

    {

        var c = CodeHelper.Normalize(code);

        using var conn = Database.OpenConnection();

        using var cmd = conn.CreateCommand();

        // Only undeleted rows count, so the code of a soft-deleted company is not reported as
        // existing and Create will accept it.
        cmd.CommandText = "SELECT COUNT(1) FROM dbo.Companies WHERE Code = @Code AND IsDeleted = 0;";

        cmd.Parameters.AddWithValue("@Code", c);

        return (int)cmd.ExecuteScalar() > 0;

    }



    /// <summary>

    /// Yeni şirketi + veritabanını oluşturur (Şirket Yönetimi'nde).

    /// Kod normalize edilir ve benzersizliği denetlenir; <b>Şirket Adı zorunludur</b>.

    /// </summary>

    public Company Create(string? code, string? name, int? currencyId, int? createdByUserId)

    {

        // The checks run in order (code, name, duplicate), and each one throws before anything is
        // written to the database.
        var c = CodeHelper.Normalize(code);

        if (c.Length == 0) throw new ArgumentException("Geçerli bir şirket kodu giriniz (yalnızca harf/rakam).");

        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Şirket adı boş olamaz.");

        if (CodeExists(c)) throw new InvalidOperationException($"'{c}' kodlu bir şirket zaten mevcut.");

        // Varsayılan para birimi: formdan gelmediyse Döviz havuzundaki varsayılan kayıt

        if (!currencyId.HasValue) currencyId = new CurrencyService().GetDefaultId();

        // The database name is derived from the normalized code and stored in DatabaseName; Update
        // never changes it.
        var dbName = CompanyDatabase.NameFor(c);



        Company company;

        using (var conn = Database.OpenConnection())

        using (var cmd = conn.CreateCommand())

        {

            // OUTPUT returns the generated Id and the CreatedAt filled in by the database, so no
            // second query is needed.
            cmd.CommandText = @"

INSERT INTO dbo.Companies (Code, Name, DatabaseName, CurrencyId, CreatedBy)

OUTPUT INSERTED.Id, INSERTED.CreatedAt

VALUES (@Code, @Name, @DatabaseName, @CurrencyId, @CreatedBy);";

            cmd.Parameters.AddWithValue("@Code", c);

            cmd.Parameters.AddWithValue("@Name", name.Trim());

            cmd.Parameters.AddWithValue("@DatabaseName", dbName);

            cmd.Parameters.AddWithValue("@CurrencyId", currencyId ?? (object)DBNull.Value);

            cmd.Parameters.AddWithValue("@CreatedBy", createdByUserId ?? (object)DBNull.Value);

            using var r = cmd.ExecuteReader();

            r.Read();

            // The returned object is built from the inputs plus the two output columns. Joined
            // names such as CurrencyCode or CountryName stay null until the company is reloaded
            // with GetById.
            company = new Company { Id = r.GetInt32(0), Code = c, Name = name.Trim(), DatabaseName = dbName, IsActive = true, CurrencyId = currencyId, CreatedAt = r.GetDateTime(1), CreatedBy = createdByUserId };

        }

        // Şirket veritabanı oluşturulur (katmanlar, ayar özetleri, varsayılan şube)

        CompanyDatabase.Provision(company);

        // Yeni şirketin arayüz sürümleri V2 olarak ayarlanır

        try { CompanyUiSettingsService.SetVersions(dbName, "V2", "V2", createdByUserId); } catch { }

        // This runs after Provision so the branch lands in the new company's database. Any
        // exception from SetVersions above is swallowed, unlike failures from Provision or from
        // this call. The Companies row inserted earlier stays in place if a later step throws.
        _branchService.EnsureDefaultBranch(company.Id, createdByUserId); // kendi şirket DB'sine

        return company;

    }



    /// <summary>Şirket bilgilerini günceller (Kod ve veritabanı adı değiştirilemez).</summary>

    public void Update(Company c, int? updatedByUserId)

    {

        // Code and DatabaseName are not in the SET list. The row is matched by Id only, so a
        // soft-deleted company is still updated, and an unknown Id changes nothing without raising
        // an error.
        if (string.IsNullOrWhiteSpace(c.Name)) throw new ArgumentException("Şirket adı boş olamaz.");

        using var conn = Database.OpenConnection();

        using var cmd = conn.CreateCommand();

        cmd.CommandText = @"

UPDATE dbo.Companies SET

    Name=@Name, IsActive=@IsActive, Address=@Address,

    CountryId=@CountryId, CityId=@CityId, DistrictId=@DistrictId,

    TaxOffice=@TaxOffice, TaxNumber=@TaxNumber, Phone=@Phone, CurrencyId=@CurrencyId,

    UpdatedBy=@UpdatedBy, UpdatedAt=SYSUTCDATETIME()

WHERE Id=@Id;";

        cmd.Parameters.AddWithValue("@Name", c.Name.Trim());

        cmd.Parameters.AddWithValue("@IsActive", c.IsActive);

        // AddNullable stores blank or whitespace-only text as NULL and trims the rest. For
        // example, "  " becomes NULL and " Main St " becomes "Main St".
        AddNullable(cmd, "@Address", c.Address);

        cmd.Parameters.AddWithValue("@CountryId", c.CountryId ?? (object)DBNull.Value);

        cmd.Parameters.AddWithValue("@CityId", c.CityId ?? (object)DBNull.Value);

        cmd.Parameters.AddWithValue("@DistrictId", c.DistrictId ?? (object)DBNull.Value);

        AddNullable(cmd, "@TaxOffice", c.TaxOffice);

        AddNullable(cmd, "@TaxNumber", c.TaxNumber);

        AddNullable(cmd, "@Phone", c.Phone);

        cmd.Parameters.AddWithValue("@CurrencyId", c.CurrencyId ?? (object)DBNull.Value);

        cmd.Parameters.AddWithValue("@UpdatedBy", updatedByUserId ?? (object)DBNull.Value);

        cmd.Parameters.AddWithValue("@Id", c.Id);

        cmd.ExecuteNonQuery();

    }

    /// <summary>Şirketin baskı/brochure logolarını güncelleme ekranı içindir. Tam şirket kaydı

    /// tasımadan yalnızca logoyu yönetir.</summary>

    public (byte[]? Color, byte[]? Mono) GetLogos(int companyId)

    {

        using var c = Database.OpenConnection();

        using var cmd = c.CreateCommand();

        cmd.CommandText = "SELECT LogoColor, LogoMono FROM dbo.Companies WHERE Id=@Id;";

        cmd.Parameters.AddWithValue("@Id", companyId);

        using var r = cmd.ExecuteReader();

        // A missing company yields (null, null), which is the same result as a company with no
        // logos.
        if (!r.Read()) return (null, null);

        // The indexer value is cast straight to byte[] because the logo columns hold binary data;
        // each logo is null-checked separately.
        var color = r.IsDBNull(0) ? null : (byte[])r[0];

        var mono = r.IsDBNull(1) ? null : (byte[])r[1];

        return (color, mono);

    }



    public void SaveLogos(int companyId, byte[]? color, byte[]? mono, int? userId)

    {

        using var c = Database.OpenConnection();

        using var cmd = c.CreateCommand();

        cmd.CommandText =

            "UPDATE dbo.Companies SET LogoColor=@Color, LogoMono=@Mono, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";

        // The parameter is typed explicitly as VarBinary with size -1 (MAX), so a null logo is
        // sent as a binary NULL and large images are not limited by an inferred length. Passing
        // null for either logo clears it.
        cmd.Parameters.Add(new SqlParameter("@Color", SqlDbType.VarBinary, -1) { Value = (object?)color ?? DBNull.Value });

        cmd.Parameters.Add(new SqlParameter("@Mono", SqlDbType.VarBinary, -1) { Value = (object?)mono ?? DBNull.Value });

        cmd.Parameters.AddWithValue("@By", userId ?? (object)DBNull.Value);

        cmd.Parameters.AddWithValue("@Id", companyId);

        cmd.ExecuteNonQuery();

    }



    /// <summary>
    /// Both null and whitespace-only strings become DBNull, and any other value is trimmed. The
    /// method is internal, so code elsewhere in the assembly can call it.
    /// </summary>
    internal static void AddNullable(SqlCommand cmd, string name, string? value)

        => cmd.Parameters.AddWithValue(name,

            string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim());



    /// <summary>
    /// Ordinals 0 to 18 follow SelectBase's column list. Code, Name, DatabaseName, IsActive and
    /// CreatedAt are read without null checks, so they must hold values in every row.
    /// </summary>
    private static Company Map(SqlDataReader r) => new()

    {

        Id = r.GetInt32(0),

        Code = r.GetString(1),

        Name = r.GetString(2),

        DatabaseName = r.GetString(3),

        IsActive = r.GetBoolean(4),

        Address = r.IsDBNull(5) ? null : r.GetString(5),

        CountryId = r.IsDBNull(6) ? null : r.GetInt32(6),

        CityId = r.IsDBNull(7) ? null : r.GetInt32(7),

        DistrictId = r.IsDBNull(8) ? null : r.GetInt32(8),

        TaxOffice = r.IsDBNull(9) ? null : r.GetString(9),

        TaxNumber = r.IsDBNull(10) ? null : r.GetString(10),

        Phone = r.IsDBNull(11) ? null : r.GetString(11),

        CurrencyId = r.IsDBNull(12) ? null : r.GetInt32(12),

        CountryName = r.IsDBNull(13) ? null : r.GetString(13),

        CityName = r.IsDBNull(14) ? null : r.GetString(14),

        DistrictName = r.IsDBNull(15) ? null : r.GetString(15),

        CurrencyCode = r.IsDBNull(16) ? null : r.GetString(16),

        CurrencyName = r.IsDBNull(17) ? null : r.GetString(17),

        CreatedAt = r.GetDateTime(18)

    };

}
