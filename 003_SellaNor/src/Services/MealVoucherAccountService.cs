/*
 * Reads and saves meal voucher accounts, each tied to a branch, a meal voucher, a currency and a
 * FinanceScope, with a kiosk only when the scope is Kiosk. SelectBase joins branch and currency
 * names from the database named by AppConfig.DatabaseName and voucher and kiosk names from the
 * connection's own database. GetAll reads those joined columns by position. Save validates the
 * account and rejects a code held by another non-deleted account. It then inserts when Id is 0 or
 * updates otherwise, and writes the new Id and the normalized code back into the object it
 * returns.
 */
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

public class MealVoucherAccountService
{
    /// <summary>
    /// Expression-bodied, so the query text and AppConfig.DatabaseName are read anew on each
    /// access. GetAll reads columns by ordinal 0 to 13, so reordering or adding columns here must
    /// be matched there. The LEFT JOINs keep accounts whose branch, voucher, currency or kiosk row
    /// is missing, and those names then come back NULL.
    /// </summary>
    private static string SelectBase => $@"
SELECT a.Id, a.BranchId, b.Name AS BranchName, a.MealVoucherId, mv.Name AS VoucherName, a.Code, a.Name, a.CurrencyId, cur.Code AS CurrencyCode, a.IsActive, a.IsDeleted,
       a.Scope, a.KioskId, ks.Name AS KioskName
FROM dbo.MealVoucherAccounts a
LEFT JOIN [{AppConfig.DatabaseName}].dbo.CompanyBranches b ON b.Id = a.BranchId
LEFT JOIN dbo.MealVouchers mv ON mv.Id = a.MealVoucherId
LEFT JOIN [{AppConfig.DatabaseName}].dbo.Currencies cur ON cur.Id = a.CurrencyId
LEFT JOIN dbo.Kiosks ks ON ks.Id = a.KioskId";

    public List<MealVoucherAccount> GetAll(bool includeDeleted = false)
    {
        var list = new List<MealVoucherAccount>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // The filter and ORDER BY are appended after the last join of SelectBase.
        cmd.CommandText = SelectBase + " WHERE (@inc=1 OR a.IsDeleted=0) ORDER BY a.Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        // Only the joined names and KioskId are checked for NULL. BranchId, MealVoucherId and
        // CurrencyId are read as non-null integers.
        while (r.Read())
            list.Add(new MealVoucherAccount
            {
                Id = r.GetInt32(0), BranchId = r.GetInt32(1),
                BranchName = r.IsDBNull(2) ? null : r.GetString(2),
                MealVoucherId = r.GetInt32(3),
                MealVoucherName = r.IsDBNull(4) ? null : r.GetString(4),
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

    public MealVoucherAccount Save(MealVoucherAccount a, int? userId)
    {
        var code = CodeHelper.Normalize(a.Code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir hesap kodu giriniz.");
        if (string.IsNullOrWhiteSpace(a.Name)) throw new ArgumentException("Hesap adı boş olamaz.");
        // An id of 0 means nothing was selected, so each reference is required before saving.
        if (a.BranchId == 0) throw new ArgumentException("Şube seçiniz.");
        if (a.MealVoucherId == 0) throw new ArgumentException("Yemek çeki seçiniz.");
        if (a.CurrencyId == 0) throw new ArgumentException("Döviz tipi seçiniz (zorunlu).");

        using var conn = Database.OpenCompany();
        using (var chk = conn.CreateCommand())
        {
            // Id<>@id leaves the account itself out of the check. Saving account 5 with its own
            // unchanged code finds no conflict, and a new account with Id 0 is compared against
            // every non-deleted row.
            chk.CommandText = "SELECT COUNT(1) FROM dbo.MealVoucherAccounts WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            chk.Parameters.AddWithValue("@c", code);
            chk.Parameters.AddWithValue("@id", a.Id);
            if ((int)chk.ExecuteScalar()! > 0) throw new InvalidOperationException($"'{code}' kodlu yemek çek hesabı zaten var.");
        }

        using var cmd = conn.CreateCommand();
        // Id 0 marks a new account and selects the INSERT path.
        if (a.Id == 0)
        {
            cmd.CommandText = @"
INSERT INTO dbo.MealVoucherAccounts (BranchId, MealVoucherId, Code, Name, CurrencyId, Scope, KioskId, IsActive, CreatedBy)
OUTPUT INSERTED.Id VALUES (@Branch,@Voucher,@Code,@Name,@Cur,@Scope,@Kiosk,@Active,@By);";
        }
        else
        {
            cmd.CommandText = @"
UPDATE dbo.MealVoucherAccounts SET BranchId=@Branch, MealVoucherId=@Voucher, Code=@Code, Name=@Name, CurrencyId=@Cur,
 Scope=@Scope, KioskId=@Kiosk, IsActive=@Active, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
            // @Id is added only here, because the INSERT text has no @Id parameter.
            cmd.Parameters.AddWithValue("@Id", a.Id);
        }
        cmd.Parameters.AddWithValue("@Branch", a.BranchId);
        cmd.Parameters.AddWithValue("@Voucher", a.MealVoucherId);
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", a.Name.Trim());
        cmd.Parameters.AddWithValue("@Cur", a.CurrencyId);
        cmd.Parameters.AddWithValue("@Scope", (int)a.Scope);
        // KioskId is stored only for the Kiosk scope, and any other scope writes NULL even when
        // KioskId is set. Under Kiosk scope a null KioskId is also written as NULL.
        cmd.Parameters.AddWithValue("@Kiosk", a.Scope == FinanceScope.Kiosk ? (object?)a.KioskId ?? DBNull.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@Active", a.IsActive);
        cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
        // The insert returns the new Id through OUTPUT INSERTED.Id. The update returns nothing, so
        // it uses ExecuteNonQuery.
        if (a.Id == 0) a.Id = (int)cmd.ExecuteScalar()!;
        else cmd.ExecuteNonQuery();
        // The caller's object is changed in place, so it now holds the stored code and, for a new
        // account, the new Id.
        a.Code = code;
        return a;
    }
}
