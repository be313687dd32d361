/*
 * Lists couriers and inserts or updates them, keeping each code unique among non-deleted couriers.
 * Save normalizes and validates the input, checks for a duplicate code on the same connection, and
 * then inserts when Id is 0 or updates by Id otherwise. The passed courier is updated with its new
 * Id and normalized code and then returned.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

public class CourierService
{
    public List<Courier> GetAll(bool includeDeleted = false)
    {
        var list = new List<Courier>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // When @inc is 1, the first condition matches every row, so deleted couriers are included.
        // Results are always sorted by name.
        cmd.CommandText = "SELECT Id, Code, Name, Phone, IsActive, IsDeleted FROM dbo.Couriers WHERE (@inc=1 OR IsDeleted=0) ORDER BY Name;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new Courier
        {
            Id = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2),
            Phone = r.IsDBNull(3) ? null : r.GetString(3), IsActive = r.GetBoolean(4), IsDeleted = r.GetBoolean(5)
        });
        return list;
    }

    public Courier Save(Courier k, int? userId)
    {
        var code = CodeHelper.Normalize(k.Code);
        // Validation fails if normalization leaves an empty code.
        if (code.Length == 0) throw new ArgumentException("Geçerli bir kurye kodu giriniz.");
        if (string.IsNullOrWhiteSpace(k.Name)) throw new ArgumentException("Kurye adı boş olamaz.");
        using var conn = Database.OpenCompany();
        using (var dup = conn.CreateCommand())
        {
            // The row being edited is excluded so that saving it unchanged doesn't count as its
            // own duplicate. Codes of deleted couriers can be reused.
            dup.CommandText = "SELECT COUNT(1) FROM dbo.Couriers WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            dup.Parameters.AddWithValue("@c", code);
            dup.Parameters.AddWithValue("@id", k.Id);
            if ((int)dup.ExecuteScalar()! > 0) throw new InvalidOperationException($"'{code}' kodlu kurye zaten var.");
        }
        using var cmd = conn.CreateCommand();
        if (k.Id == 0)
        {
            // OUTPUT INSERTED.Id returns the new identity, which is read with ExecuteScalar below.
            cmd.CommandText = "INSERT INTO dbo.Couriers (Code, Name, Phone, IsActive, CreatedBy) OUTPUT INSERTED.Id VALUES (@Code,@Name,@Phone,@Active,@By);";
        }
        else
        {
            cmd.CommandText = "UPDATE dbo.Couriers SET Code=@Code, Name=@Name, Phone=@Phone, IsActive=@Active, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
            cmd.Parameters.AddWithValue("@Id", k.Id);
        }
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", k.Name.Trim());
        CompanyService.AddNullable(cmd, "@Phone", k.Phone);
        cmd.Parameters.AddWithValue("@Active", k.IsActive);
        cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
        if (k.Id == 0) k.Id = (int)cmd.ExecuteScalar()!;
        else cmd.ExecuteNonQuery();
        // The caller's object gets the normalized code, matching what was stored.
        k.Code = code;
        return k;
    }
}
