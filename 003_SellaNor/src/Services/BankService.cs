/*
 * Lists and saves banks in the company database. GetAll can leave out soft-deleted rows, and Save
 * normalizes the code, requires a name, and rejects a code already used by another non-deleted
 * bank before it inserts or updates.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>Banka (master) — CRUD, kod benzersiz.</summary>
public class BankService
{
    public List<Bank> GetAll(bool includeDeleted = false)
    {
        var list = new List<Bank>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // @inc=1 returns deleted rows as well; with 0 only rows where IsDeleted=0 are returned.
        // The list is sorted by code.
        cmd.CommandText = "SELECT Id, Code, Name, IsActive, IsDeleted FROM dbo.Banks WHERE (@inc=1 OR IsDeleted=0) ORDER BY Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new Bank
            {
                Id = r.GetInt32(0),
                Code = r.GetString(1),
                Name = r.GetString(2),
                IsActive = r.GetBoolean(3),
                IsDeleted = r.GetBoolean(4),
            });
        }
        return list;
    }

    public Bank Save(Bank b, int? userId)
    {
        // Empty and duplicate checks use the normalized code, and the normalized value is what
        // gets stored.
        var code = CodeHelper.Normalize(b.Code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir banka kodu giriniz.");
        if (string.IsNullOrWhiteSpace(b.Name)) throw new ArgumentException("Banka adı boş olamaz.");

        using var c = Database.OpenCompany();
        using (var chk = c.CreateCommand())
        {
            // The row being edited is excluded through Id<>@id; a new bank has Id 0, so it is
            // compared against every non-deleted bank. Soft-deleted banks do not reserve their
            // codes.
            chk.CommandText = "SELECT COUNT(1) FROM dbo.Banks WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            chk.Parameters.AddWithValue("@c", code);
            chk.Parameters.AddWithValue("@id", b.Id);
            if ((int)chk.ExecuteScalar()! > 0)
                throw new InvalidOperationException($"'{code}' kodlu banka zaten var.");
        }
        using var cmd = c.CreateCommand();
        // Id 0 means a new bank and triggers an insert; any other value updates that row and
        // stamps UpdatedAt with the server's UTC time.
        if (b.Id == 0)
            cmd.CommandText = @"INSERT INTO dbo.Banks (Code, Name, IsActive, CreatedBy) OUTPUT INSERTED.Id VALUES (@Code,@Name,@Active,@By);";
        else
        {
            cmd.CommandText = @"UPDATE dbo.Banks SET Code=@Code, Name=@Name, IsActive=@Active, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
            cmd.Parameters.AddWithValue("@Id", b.Id);
        }
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", b.Name.Trim());
        cmd.Parameters.AddWithValue("@Active", b.IsActive);
        // A null user Id is stored as database NULL.
        cmd.Parameters.AddWithValue("@By", userId ?? (object)DBNull.Value);
        // The insert's OUTPUT INSERTED.Id is read back into the object; an update returns no
        // value.
        if (b.Id == 0) b.Id = (int)cmd.ExecuteScalar()!; else cmd.ExecuteNonQuery();
        b.Code = code;
        return b;
    }
}
