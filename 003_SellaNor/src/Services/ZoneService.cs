/*
 * Lists and saves in-store locations (zones) in the active company database. The branch name comes
 * from a join into the central database. `GetAll` runs the shared SELECT and turns each row into a
 * `Zone` with `Map`. `Save` normalizes and validates the input and rejects a code already used by
 * another non-deleted zone. It then inserts or updates depending on `Id`, and writes the new Id
 * and the normalized code back into the same object it returns.
 */
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;
using Microsoft.Data.SqlClient;

namespace SellaNor.Services;

/// <summary>
/// Mağaza içi LOKASYON/ZON CRUD. Zone dbo.Zones'ta yaşar (aktif şirket); BranchId,
/// AppConfig.DatabaseName ile verilen merkezi DB'deki dbo.CompanyBranches.Id'ye referanstır — ZoneService query'lerinde
/// o DB'ye açıkça atıfta bulunur (aktif şirket DB'sinden ayrı).
/// </summary>
public class ZoneService
{
    /// <summary>
    /// The database name is interpolated into the SQL text because identifiers can't be parameters.
    /// `LEFT JOIN` keeps zones whose branch row is missing and gives them a null `BranchName`.
    /// </summary>
    private static string SelectBase => $"""
        SELECT z.Id, z.Code, z.Name, z.BranchId, b.Name AS BranchName, z.ReceiptPrinterName,
               z.IsActive, z.IsDeleted
        FROM dbo.Zones z
        LEFT JOIN [{AppConfig.DatabaseName}].dbo.CompanyBranches b ON b.Id = z.BranchId
        """;

    public List<Zone> GetAll(bool includeDeleted = false)
    {
        var list = new List<Zone>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // `@inc=1` turns off the deleted filter, so the list includes soft-deleted zones as well.
        cmd.CommandText = $"{SelectBase} WHERE (@inc=1 OR z.IsDeleted=0) ORDER BY z.Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    public Zone Save(Zone z, int? userId)
    {
        // The code is normalized before the length check, so input that normalizes to nothing is
        // rejected.
        var code = CodeHelper.Normalize(z.Code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir lokasyon kodu giriniz.");
        if (string.IsNullOrWhiteSpace(z.Name)) throw new ArgumentException("Lokasyon adı boş olamaz.");
        // A `BranchId` of 0 means no branch was chosen in the form.
        if (z.BranchId == 0) throw new ArgumentException("Şube seçiniz.");

        using var conn = Database.OpenCompany();
        using (var chk = conn.CreateCommand())
        {
            // `Id<>@id` excludes the zone's own row when it is updated; for a new zone Id is 0.
            // Deleted zones don't block reuse of a code.
            chk.CommandText = "SELECT COUNT(1) FROM dbo.Zones WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            chk.Parameters.AddWithValue("@c", code);
            chk.Parameters.AddWithValue("@id", z.Id);
            if ((int)chk.ExecuteScalar() > 0) throw new InvalidOperationException($"'{code}' kodlu lokasyon zaten var.");
        }
        using var cmd = conn.CreateCommand();
        // An `Id` of 0 marks a new zone.
        if (z.Id == 0)
            cmd.CommandText = """
                INSERT INTO dbo.Zones (Code, Name, BranchId, ReceiptPrinterName, IsActive, CreatedBy)
                OUTPUT INSERTED.Id VALUES (@Code,@Name,@Branch,@Printer,@Active,@By);
                """;
        else
        {
            cmd.CommandText = """
                UPDATE dbo.Zones SET Code=@Code, Name=@Name, BranchId=@Branch,
                    ReceiptPrinterName=@Printer, IsActive=@Active, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME()
                WHERE Id=@Id;
                """;
            // `@Id` is added only on the UPDATE path because the INSERT has no such parameter.
            cmd.Parameters.AddWithValue("@Id", z.Id);
        }
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", z.Name.Trim());
        cmd.Parameters.AddWithValue("@Branch", z.BranchId);
        CompanyService.AddNullable(cmd, "@Printer", z.ReceiptPrinterName);
        cmd.Parameters.AddWithValue("@Active", z.IsActive);
        cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
        // `OUTPUT INSERTED.Id` returns the generated key as a scalar, which becomes the caller's
        // `z.Id`.
        if (z.Id == 0) z.Id = (int)cmd.ExecuteScalar()!;
        else cmd.ExecuteNonQuery();
        // The caller's object now holds the normalized code actually stored, for example after
        // trimming or case changes made by `Normalize`.
        z.Code = code;
        return z;
    }

    /// <summary>
    /// Column ordinals must follow the column order in `SelectBase`. `BranchName` and
    /// `ReceiptPrinterName` may be null, the first because of the `LEFT JOIN`.
    /// </summary>
    private static Zone Map(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Code = r.GetString(1),
        Name = r.GetString(2),
        BranchId = r.GetInt32(3),
        BranchName = r.IsDBNull(4) ? null : r.GetString(4),
        ReceiptPrinterName = r.IsDBNull(5) ? null : r.GetString(5),
        IsActive = r.GetBoolean(6),
        IsDeleted = r.GetBoolean(7)
    };
}
