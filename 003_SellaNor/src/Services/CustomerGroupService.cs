/*
 * Lists, creates and updates customer groups in the company database opened by
 * Database.OpenCompany. Deleted groups are hidden unless GetAll asks for them. Create normalizes
 * and validates the code and refuses a code already held by a live group before it inserts. Update
 * changes only the name and active flag, never the code.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

public class CustomerGroupService
{
    public List<CustomerGroup> GetAll(bool includeDeleted = false)
    {
        var list = new List<CustomerGroup>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // With @inc = 1 the OR is always true, so deleted rows are returned as well.
        cmd.CommandText = "SELECT Id, Code, Name, IsActive, IsDeleted FROM dbo.CustomerGroups WHERE (@inc = 1 OR IsDeleted = 0) ORDER BY Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new CustomerGroup
            {
                Id = reader.GetInt32(0), Code = reader.GetString(1), Name = reader.GetString(2),
                IsActive = reader.GetBoolean(3), IsDeleted = reader.GetBoolean(4)
            });

        return list;
    }

    public int Create(string code, string name, int? userId)
    {
        // Validation runs on the normalized code, so input that CodeHelper.Normalize reduces to an
        // empty string is rejected.
        code = CodeHelper.Normalize(code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir grup kodu giriniz.");
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Grup adı boş olamaz.");

        using var conn = Database.OpenCompany();
        using (var chk = conn.CreateCommand())
        {
            // Only non-deleted rows count here, so the code of a soft-deleted group can be used
            // again.
            chk.CommandText = "SELECT COUNT(1) FROM dbo.CustomerGroups WHERE Code=@c AND IsDeleted=0;";
            chk.Parameters.AddWithValue("@c", code);
            if ((int)chk.ExecuteScalar()! > 0) throw new InvalidOperationException($"'{code}' kodlu grup zaten var.");
        }

        using var cmd = conn.CreateCommand();
        // OUTPUT INSERTED.Id returns the new identity as the scalar result, so no second query is
        // needed to learn it.
        cmd.CommandText = "INSERT INTO dbo.CustomerGroups (Code, Name, CreatedBy) OUTPUT INSERTED.Id VALUES (@Code, @Name, @By);";
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", name.Trim());
        cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
        return (int)cmd.ExecuteScalar()!;
    }

    public void Update(int id, string name, bool isActive, int? userId)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Grup adı boş olamaz.");
        using var conn = Database.OpenCompany();
        const string sql = "UPDATE dbo.CustomerGroups SET Name=@n, IsActive=@a, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@n", name.Trim());
        cmd.Parameters.AddWithValue("@a", isActive);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", id);
        // The affected-row count is ignored, so an id that matches no group completes without
        // error.
        cmd.ExecuteNonQuery();
    }
}
