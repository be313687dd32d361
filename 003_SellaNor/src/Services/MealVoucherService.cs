/*
 * Lists and saves meal voucher definitions in dbo.MealVouchers, and each method opens its own
 * connection. Save normalizes and checks the code, rejects a code used by another non-deleted
 * voucher, then inserts when Id is 0 or updates otherwise. It returns the same object with the
 * normalized code and, after an insert, the new Id.
 */
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

public class MealVoucherService
{
    public List<Models.MealVoucher> GetAll(bool includeDeleted = false)
    {
        var list = new List<Models.MealVoucher>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // @inc=1 includes soft-deleted vouchers, and results are ordered by Code.
        cmd.CommandText = "SELECT Id, Code, Name, IsActive, IsDeleted FROM dbo.MealVouchers WHERE (@inc=1 OR IsDeleted=0) ORDER BY Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Models.MealVoucher { Id = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2), IsActive = r.GetBoolean(3), IsDeleted = r.GetBoolean(4) });
        return list;
    }

    public Models.MealVoucher Save(Models.MealVoucher v, int? userId)
    {
        var code = CodeHelper.Normalize(v.Code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir yemek çeki kodu giriniz.");
        if (string.IsNullOrWhiteSpace(v.Name)) throw new ArgumentException("Yemek çeki adı boş olamaz.");
        using var conn = Database.OpenCompany();
        using (var chk = conn.CreateCommand())
        {
            // The voucher's own Id is excluded, so resaving it with an unchanged code passes.
            // Soft-deleted vouchers are ignored, so their codes can be reused.
            chk.CommandText = "SELECT COUNT(1) FROM dbo.MealVouchers WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            chk.Parameters.AddWithValue("@c", code);
            chk.Parameters.AddWithValue("@id", v.Id);
            if ((int)chk.ExecuteScalar()! > 0) throw new InvalidOperationException($"'{code}' kodlu yemek çeki zaten var.");
        }
        using var cmd = conn.CreateCommand();
        if (v.Id == 0)
        {
            cmd.CommandText = "INSERT INTO dbo.MealVouchers (Code, Name, IsActive, CreatedBy) OUTPUT INSERTED.Id VALUES (@Code,@Name,@Active,@By);";
        }
        else
        {
            // Unlike MainUnitService.Update, this update also rewrites Code, which is why the
            // duplicate check above excludes this voucher's Id.
            cmd.CommandText = "UPDATE dbo.MealVouchers SET Code=@Code, Name=@Name, IsActive=@Active, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
            cmd.Parameters.AddWithValue("@Id", v.Id);
        }
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", v.Name.Trim());
        cmd.Parameters.AddWithValue("@Active", v.IsActive);
        cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
        // An insert reads the new Id from OUTPUT INSERTED.Id into the caller's object. An update
        // has no result to read.
        if (v.Id == 0) v.Id = (int)cmd.ExecuteScalar()!;
        else cmd.ExecuteNonQuery();
        // Callers get back the normalized code, which can differ from the text they passed in.
        v.Code = code;
        return v;
    }
}
