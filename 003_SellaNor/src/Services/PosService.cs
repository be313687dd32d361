/*
 * Reads and saves card-terminal (POS) definitions. GetAll reads columns by position, so its reader
 * indexes depend on the column order in SelectBase. Save validates the object and checks that the
 * code is unique among non-deleted POS. It then inserts or updates depending on whether Id is 0,
 * and writes the new Id and the normalized code back onto the same object.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

public class PosService
{
    /// <summary>
    /// Branch and currency names are joined from the database named by AppConfig.DatabaseName,
    /// while bank and kiosk names come from the company database. The left joins keep a POS whose
    /// lookup row is missing, with those names set to null.
    /// </summary>
    private static string SelectBase => $@"
SELECT p.Id, p.BranchId, b.Name AS BranchName, p.BankId, bk.Name AS BankName, p.Code, p.Name, p.CurrencyId, cur.Code AS CurrencyCode, p.IsActive, p.IsDeleted,
       p.Scope, p.KioskId, ks.Name AS KioskName
FROM dbo.CreditCardPos p
LEFT JOIN [{AppConfig.DatabaseName}].dbo.CompanyBranches b ON b.Id = p.BranchId
LEFT JOIN dbo.Banks bk ON bk.Id = p.BankId
LEFT JOIN [{AppConfig.DatabaseName}].dbo.Currencies cur ON cur.Id = p.CurrencyId
LEFT JOIN dbo.Kiosks ks ON ks.Id = p.KioskId";

    public List<CreditCardPos> GetAll(bool includeDeleted = false)
    {
        var list = new List<CreditCardPos>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // Passing 1 for @inc returns deleted rows too; otherwise only rows with IsDeleted=0 come
        // back.
        cmd.CommandText = SelectBase + " WHERE (@inc=1 OR p.IsDeleted=0) ORDER BY p.Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new CreditCardPos
            {
                Id = r.GetInt32(0), BranchId = r.GetInt32(1),
                BranchName = r.IsDBNull(2) ? null : r.GetString(2),
                BankId = r.GetInt32(3),
                BankName = r.IsDBNull(4) ? null : r.GetString(4),
                Code = r.GetString(5), Name = r.GetString(6),
                CurrencyId = r.GetInt32(7),
                CurrencyCode = r.IsDBNull(8) ? null : r.GetString(8),
                IsActive = r.GetBoolean(9), IsDeleted = r.GetBoolean(10),
                Scope = (FinanceScope)r.GetInt32(11),
                KioskId = r.IsDBNull(12) ? null : r.GetInt32(12),
                KioskName = r.IsDBNull(13) ? null : r.GetString(13)
            });
        return list;
    }

    public CreditCardPos Save(CreditCardPos p, int? userId)
    {
        // The code is normalized first, and input that normalizes to an empty string is rejected.
        var code = CodeHelper.Normalize(p.Code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir POS kodu giriniz.");
        if (string.IsNullOrWhiteSpace(p.Name)) throw new ArgumentException("POS adı boş olamaz.");
        // A value of zero means nothing was chosen, for branch, bank and currency alike.
        if (p.BranchId == 0) throw new ArgumentException("Şube seçiniz.");
        if (p.BankId == 0) throw new ArgumentException("Banka seçiniz.");
        if (p.CurrencyId == 0) throw new ArgumentException("Döviz tipi seçiniz (zorunlu).");

        using var c = Database.OpenCompany();
        using (var chk = c.CreateCommand())
        {
            // The Id<>@id condition lets an edited POS keep its own code; for a new POS, Id is 0.
            // Deleted POS do not block reuse of a code.
            chk.CommandText = "SELECT COUNT(1) FROM dbo.CreditCardPos WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            chk.Parameters.AddWithValue("@c", code); chk.Parameters.AddWithValue("@id", p.Id);
            if ((int)chk.ExecuteScalar()! > 0) throw new InvalidOperationException($"'{code}' kodlu POS zaten var.");
        }

        using var cmd = c.CreateCommand();
        if (p.Id == 0)
        {
            // OUTPUT INSERTED.Id returns the new identity, so ExecuteScalar can read it below.
            cmd.CommandText = "INSERT INTO dbo.CreditCardPos (BranchId, BankId, Code, Name, CurrencyId, Scope, KioskId, IsActive, CreatedBy) OUTPUT INSERTED.Id VALUES (@Branch,@Bank,@Code,@Name,@Cur,@Scope,@Kiosk,@Active,@By);";
        }
        else
        {
            cmd.CommandText = "UPDATE dbo.CreditCardPos SET BranchId=@Branch, BankId=@Bank, Code=@Code, Name=@Name, CurrencyId=@Cur, Scope=@Scope, KioskId=@Kiosk, IsActive=@Active, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
            cmd.Parameters.AddWithValue("@Id", p.Id);
        }
        cmd.Parameters.AddWithValue("@Branch", p.BranchId);
        cmd.Parameters.AddWithValue("@Bank", p.BankId);
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", p.Name.Trim());
        cmd.Parameters.AddWithValue("@Cur", p.CurrencyId);
        cmd.Parameters.AddWithValue("@Scope", (int)p.Scope);
        // KioskId is stored only for Kiosk scope. Any other scope writes NULL, even if the object
        // carries a kiosk.
        cmd.Parameters.AddWithValue("@Kiosk", p.Scope == FinanceScope.Kiosk ? ((object?)p.KioskId ?? DBNull.Value) : DBNull.Value);
        cmd.Parameters.AddWithValue("@Active", p.IsActive);
        cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);

        // The name is trimmed in the database, but the returned object keeps Name as it was given.
        // Code is replaced by its normalized form.
        if (p.Id == 0) p.Id = (int)cmd.ExecuteScalar()!;
        else cmd.ExecuteNonQuery();
        p.Code = code;
        return p;
    }
}
