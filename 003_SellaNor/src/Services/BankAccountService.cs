/*
 * Reads and saves bank accounts in the company database, each tied to a bank and a currency.
 * Currency codes come from a Currencies table in the database named by AppConfig.DatabaseName,
 * joined across databases. Save normalizes and validates the input, rejects a code already used by
 * another non-deleted account, then inserts or updates depending on whether Id is 0.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>Banka hesabı — döviz zorunlu, kod benzersiz.</summary>
public class BankAccountService
{
    /// <summary>
    /// The database name goes into square brackets with every ']' doubled so it reads as a single
    /// identifier. Both joins are LEFT, so an account whose bank or currency row is missing still
    /// appears with a null BankName or CurrencyCode.
    /// </summary>
    private static string SelectBase => @"
SELECT a.Id, a.BankId, bk.Name AS BankName, a.Code, a.Name, a.CurrencyId, cur.Code AS CurrencyCode, a.IsActive, a.IsDeleted
FROM dbo.BankAccounts a
LEFT JOIN dbo.Banks bk ON bk.Id = a.BankId
LEFT JOIN [" + Helpers.AppConfig.DatabaseName?.Replace("]", "]]") + "].dbo.Currencies cur ON cur.Id = a.CurrencyId";

    public List<BankAccount> GetAll(bool includeDeleted = false)
    {
        var list = new List<BankAccount>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // When @inc is 1 the filter is always true and deleted rows come back too; otherwise only
        // rows with IsDeleted=0 are returned.
        cmd.CommandText = SelectBase + " WHERE (@inc=1 OR a.IsDeleted=0) ORDER BY a.Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new BankAccount
            {
                Id = r.GetInt32(0),
                BankId = r.GetInt32(1),
                BankName = r.IsDBNull(2) ? null : r.GetString(2),
                Code = r.GetString(3),
                Name = r.GetString(4),
                CurrencyId = r.GetInt32(5),
                CurrencyCode = r.IsDBNull(6) ? null : r.GetString(6),
                IsActive = r.GetBoolean(7),
                IsDeleted = r.GetBoolean(8),
            });
        }
        return list;
    }

    public BankAccount Save(BankAccount a, int? userId)
    {
        // Validation runs on the normalized code, so input that normalizes to empty is rejected
        // even if the raw text was not.
        var code = CodeHelper.Normalize(a.Code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir hesap kodu giriniz.");
        if (string.IsNullOrWhiteSpace(a.Name)) throw new ArgumentException("Hesap adı boş olamaz.");
        if (a.BankId == 0) throw new ArgumentException("Banka seçiniz.");
        if (a.CurrencyId == 0) throw new ArgumentException("Döviz tipi seçiniz (zorunlu).");

        using var c = Database.OpenCompany();
        using (var chk = c.CreateCommand())
        {
            // Id<>@id leaves the account's own row out when editing; for a new account Id is 0, so
            // every non-deleted row counts. Deleted accounts do not block reuse of a code.
            chk.CommandText = "SELECT COUNT(1) FROM dbo.BankAccounts WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            chk.Parameters.AddWithValue("@c", code);
            chk.Parameters.AddWithValue("@id", a.Id);
            if ((int)chk.ExecuteScalar()! > 0)
                throw new InvalidOperationException($"'{code}' kodlu banka hesabı zaten var.");
        }
        using var cmd = c.CreateCommand();
        if (a.Id == 0)
            cmd.CommandText = @"INSERT INTO dbo.BankAccounts (BankId, Code, Name, CurrencyId, IsActive, CreatedBy) OUTPUT INSERTED.Id VALUES (@Bank,@Code,@Name,@Cur,@Active,@By);";
        else
        {
            cmd.CommandText = @"UPDATE dbo.BankAccounts SET BankId=@Bank, Code=@Code, Name=@Name, CurrencyId=@Cur, IsActive=@Active, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
            cmd.Parameters.AddWithValue("@Id", a.Id);
        }
        cmd.Parameters.AddWithValue("@Bank", a.BankId);
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", a.Name.Trim());
        cmd.Parameters.AddWithValue("@Cur", a.CurrencyId);
        cmd.Parameters.AddWithValue("@Active", a.IsActive);
        cmd.Parameters.AddWithValue("@By", userId ?? (object)DBNull.Value);
        // An insert reads the new Id from OUTPUT INSERTED.Id and writes it back onto the object.
        if (a.Id == 0) a.Id = (int)cmd.ExecuteScalar()!; else cmd.ExecuteNonQuery();
        // The same instance comes back with the normalized code and, for a new row, its new Id.
        a.Code = code;
        return a;
    }
}
