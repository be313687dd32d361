/*
 * Lists and saves warehouses held in the database opened by Database.OpenCompany, each shown with
 * the name of its branch. Branch names come from CompanyBranches in the database named by
 * AppConfig.DatabaseName, reached through a three-part name on the same connection. Save
 * normalizes the code and rejects a clash with another live warehouse before inserting or
 * updating.
 */
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;
using CompanyDb = SellaNor.Helpers.AppConfig;

namespace SellaNor.Services;

public class WarehouseService
{
    /// <summary>
    /// SelectBase is a property, so the database name is read each time the query is built. The
    /// LEFT JOIN keeps a warehouse whose branch row is missing, with BranchName null.
    /// </summary>
    private static string SelectBase =>
        @"
SELECT w.Id, w.Code, w.Name, w.BranchId, w.IsActive, b.Name AS BranchName, w.IsDeleted
FROM dbo.Warehouses w
LEFT JOIN [" + CompanyDb.DatabaseName + @"].dbo.CompanyBranches b ON b.Id = w.BranchId";

    public List<Warehouse> GetAll(bool includeDeleted = false)
    {
        var list = new List<Warehouse>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        cmd.CommandText = SelectBase + " WHERE (@inc = 1 OR w.IsDeleted = 0) ORDER BY w.Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// <summary>Yeni ya da düzenleme. Kod tekil (ham Text), kayıttan önce normalize edilir.</summary>
    public Warehouse Save(Warehouse w, int? userId)
    {
        // Codes are compared and stored only in normalized form, and a code that normalizes to
        // empty is rejected.
        var code = CodeHelper.Normalize(w.Code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir depo kodu giriniz.");
        if (string.IsNullOrWhiteSpace(w.Name)) throw new ArgumentException("Depo adı boş olamaz.");
        if (w.BranchId == 0) throw new ArgumentException("Şube seçiniz.");
        using var c = Database.OpenCompany();

        // Excluding w.Id lets an edit keep its own code. For a new warehouse, Id is 0.
        using (var dup = c.CreateCommand())
        {
            dup.CommandText = "SELECT COUNT(1) FROM dbo.Warehouses WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            dup.Parameters.AddWithValue("@c", code);
            dup.Parameters.AddWithValue("@id", w.Id);
            if ((int)dup.ExecuteScalar()! > 0)
                throw new InvalidOperationException($"'{code}' kodlu depo zaten var (kod firma genelinde tekildir).");
        }

        using var cmd = c.CreateCommand();
        if (w.Id == 0)
        {
            cmd.CommandText = @"
INSERT INTO dbo.Warehouses (Code, Name, BranchId, IsActive, CreatedBy)
OUTPUT INSERTED.Id VALUES (@Code, @Name, @Branch, @Active, @By);";
        }
        else
        {
            cmd.CommandText = @"
UPDATE dbo.Warehouses SET Code=@Code, Name=@Name, BranchId=@Branch, IsActive=@Active,
    UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
            cmd.Parameters.AddWithValue("@Id", w.Id);
        }
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", w.Name.Trim());
        cmd.Parameters.AddWithValue("@Branch", w.BranchId);
        cmd.Parameters.AddWithValue("@Active", w.IsActive);
        cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
        // Id 0 means a new row: ExecuteScalar reads the identity from OUTPUT and writes it back
        // into w. The same instance is returned, carrying its normalized code.
        if (w.Id == 0) { w.Id = (int)cmd.ExecuteScalar()!; }
        else cmd.ExecuteNonQuery();
        w.Code = code;
        return w;
    }

    private static Warehouse Map(Microsoft.Data.SqlClient.SqlDataReader r) => new()
    {
        Id = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2), BranchId = r.GetInt32(3),
        IsActive = r.GetBoolean(4), BranchName = r.IsDBNull(5) ? null : r.GetString(5), IsDeleted = r.GetBoolean(6)
    };
}
