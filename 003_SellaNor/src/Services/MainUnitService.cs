/*
 * Reads, creates and updates rows of dbo.MainUnits, and each method opens and disposes its own
 * connection. Create normalizes and checks the code, rejects a code already held by a non-deleted
 * unit, then inserts the row and returns the new Id from the OUTPUT clause. Update changes only
 * the name and the active flag, so a unit's code stays as it was at creation.
 */
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

public class MainUnitService
{
    public List<MainUnit> GetAll(bool includeDeleted = false)
    {
        var list = new List<MainUnit>();
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        // When @inc is 1 the IsDeleted filter is bypassed and soft-deleted rows are returned as
        // well, sorted by Name.
        cmd.CommandText = "SELECT Id, Code, Name, IsActive, IsDeleted FROM dbo.MainUnits WHERE (@inc = 1 OR IsDeleted = 0) ORDER BY Name;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new MainUnit
            {
                Id = r.GetInt32(0),
                Code = r.GetString(1),
                Name = r.GetString(2),
                IsActive = r.GetBoolean(3),
                IsDeleted = r.GetBoolean(4)
            });
        return list;
    }

    public int Create(string code, string name, int? createdByUserId)
    {
        code = CodeHelper.Normalize(code);
        // These checks run before any connection is opened, so invalid input never reaches the
        // database.
        if (code.Length == 0) throw new ArgumentException("Geçerli bir birim kodu giriniz.");
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Birim adı boş olamaz.");

        using var conn = Database.OpenConnection();
        using (var chk = conn.CreateCommand())
        {
            // Only non-deleted rows count as duplicates, so the code of a soft-deleted unit can be
            // used again.
            chk.CommandText = "SELECT COUNT(1) FROM dbo.MainUnits WHERE Code=@c AND IsDeleted=0;";
            chk.Parameters.AddWithValue("@c", code);
            if ((int)chk.ExecuteScalar()! > 0)
                throw new InvalidOperationException($"'{code}' kodlu birim zaten var.");
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO dbo.MainUnits (Code, Name, CreatedBy) OUTPUT INSERTED.Id VALUES (@Code, @Name, @By);";
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", name.Trim());
        // A null user id is sent as DBNull.Value so the column gets SQL NULL.
        cmd.Parameters.AddWithValue("@By", (object?)createdByUserId ?? DBNull.Value);
        return (int)cmd.ExecuteScalar()!;
    }

    public void Update(int id, string name, bool isActive, int? updatedByUserId)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Birim adı boş olamaz.");
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Code is not in the SET list. An id with no matching row updates nothing and raises no
        // error.
        cmd.CommandText = "UPDATE dbo.MainUnits SET Name=@n, IsActive=@a, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@n", name.Trim());
        cmd.Parameters.AddWithValue("@a", isActive);
        cmd.Parameters.AddWithValue("@by", (object?)updatedByUserId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }
}
