/*
 * Maintains expense types and records expenses. Each recorded expense posts a matching cash or
 * bank outflow in the same transaction, and expenses can be listed by date range.
 * ExpenseService.Save reads active types through ExpenseTypeService.GetAll to apply the salary
 * rule. It then takes a document code from CodeSeriesService, inserts the expense, and posts the
 * movement before committing. Every method opens its own company connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services;

public class ExpenseTypeService
{
    public List<ExpenseType> GetAll(bool includeDeleted = false)
    {
        var list = new List<ExpenseType>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // @inc = 1 returns soft-deleted types too; otherwise only rows with IsDeleted = 0 come
        // back, sorted by code.
        cmd.CommandText = "SELECT Id, Code, Name, IsSalary, IsActive, IsDeleted FROM dbo.ExpenseTypes WHERE (@inc=1 OR IsDeleted=0) ORDER BY Code;";
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ExpenseType { Id = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2), IsSalary = r.GetBoolean(3), IsActive = r.GetBoolean(4), IsDeleted = r.GetBoolean(5) });
        return list;
    }

    public ExpenseType Save(ExpenseType x, int? userId)
    {
        // The code is normalized before any check, and the normalized form is written back to
        // x.Code only after the save succeeds.
        var code = SellaNor.Helpers.CodeHelper.Normalize(x.Code);
        if (code.Length == 0) throw new ArgumentException("Geçerli bir gider tipi kodu giriniz.");
        if (string.IsNullOrWhiteSpace(x.Name)) throw new ArgumentException("Gider tipi adı boş olamaz.");

        using var conn = Database.OpenCompany();
        using (var c0 = conn.CreateCommand())
        {
            // Uniqueness counts only non-deleted rows and excludes the record itself, so a
            // soft-deleted type's code can be reused.
            c0.CommandText = "SELECT COUNT(1) FROM dbo.ExpenseTypes WHERE Code=@c AND IsDeleted=0 AND Id<>@id;";
            c0.Parameters.AddWithValue("@c", code);
            c0.Parameters.AddWithValue("@id", x.Id);
            if ((int)c0.ExecuteScalar()! > 0)
                throw new InvalidOperationException($"'{code}' kodlu gider tipi zaten var.");
        }

        using var cmd = conn.CreateCommand();
        // Id 0 means a new type; OUTPUT INSERTED.Id lets ExecuteScalar below return the new key.
        if (x.Id == 0)
            cmd.CommandText = "INSERT INTO dbo.ExpenseTypes (Code, Name, IsSalary, IsActive, CreatedBy) OUTPUT INSERTED.Id VALUES (@Code,@Name,@Sal,@Active,@By);";
        else
        {
            cmd.CommandText = "UPDATE dbo.ExpenseTypes SET Code=@Code, Name=@Name, IsSalary=@Sal, IsActive=@Active, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
            cmd.Parameters.AddWithValue("@Id", x.Id);
        }
        cmd.Parameters.AddWithValue("@Code", code);
        cmd.Parameters.AddWithValue("@Name", x.Name.Trim());
        cmd.Parameters.AddWithValue("@Sal", x.IsSalary);
        cmd.Parameters.AddWithValue("@Active", x.IsActive);
        cmd.Parameters.AddWithValue("@By", (object?)userId ?? System.DBNull.Value);
        // x.Id is still 0 here for a new type because it is assigned only in this branch.
        if (x.Id == 0)
            x.Id = (int)cmd.ExecuteScalar()!;
        else
            cmd.ExecuteNonQuery();
        x.Code = code;
        return x;
    }
}

public class ExpenseService
{
    /// <summary>Gider kaydı. Cari altyapısı YOK — gider kasa/banka çıkışını doğrudan doğurur (Cari Gider kararı).
    /// PayKind=Cash→CashMovement(+out), PayKind=Bank→BankMovement(Cikis). Gider tipi maaş ise PersonnelId zorunlu.</summary>
    public int Save(Expense x, int? userId)
    {
        // A zero id means nothing was chosen, and the amount must be strictly positive.
        if (x.ExpenseTypeId == 0) throw new ArgumentException("Gider tipi seçiniz.");
        if (x.Amount <= 0) throw new ArgumentException("Tutar 0'dan büyük olmalı.");
        if (x.InstrumentId == 0) throw new ArgumentException("Ödeme aracı (kasa/banka) seçiniz.");
        // A missing currency falls back to the default one; if there is no default, CurrencyId
        // stays 0.
        if (x.CurrencyId == 0) x.CurrencyId = new CurrencyService().GetDefaultId() ?? 0;
        if (x.ExpenseDate == default) x.ExpenseDate = System.DateTime.Now;

        // GetAll leaves out deleted types, so a deleted type yields null here, which skips the
        // salary check and leaves the type name out of the description.
        var types = new ExpenseTypeService().GetAll();
        var type = types.FirstOrDefault(e => e.Id == x.ExpenseTypeId);
        // A salary type needs a personnel id, and both null and 0 count as missing.
        if (type is not null && type.IsSalary && (x.PersonnelId is null || x.PersonnelId == 0))
            throw new InvalidOperationException("Maaş gideri için personel seçilmeli.");

        var desc = "Gider " + x.Code + (type is null ? "" : " · " + type.Name) + (x.Description is null ? "" : " · " + x.Description);

        using var conn = Database.OpenCompany();
        // The document code, the expense row and the cash or bank movement all use this
        // transaction. Any exception rolls them back together and is rethrown to the caller.
        using var tx = conn.BeginTransaction();
        try
        {
            x.Code = CodeSeriesService.NextDocCode(conn, tx, CodeSeriesType.Gider, x.BranchId, userId);
            // The description is rebuilt now that the series code is known. Example: code X, type
            // "Rent" and no description give "Gider X · Rent".
            desc = "Gider " + x.Code + (type is null ? "" : " · " + type.Name) + (x.Description is null ? "" : " · " + x.Description);

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
INSERT INTO dbo.Expenses (Code, BranchId, ExpenseTypeId, PersonnelId, ProjectId, Amount, CurrencyId, PayKind, InstrumentId, ExpenseDate, Description, CreatedBy)
OUTPUT INSERTED.Id
VALUES (@code,@br,@et,@per,@prj,@amt,@cur,@pk,@inst,@date,@desc,@by);";
                cmd.Parameters.AddWithValue("@code", x.Code);
                cmd.Parameters.AddWithValue("@br", x.BranchId);
                cmd.Parameters.AddWithValue("@et", x.ExpenseTypeId);
                cmd.Parameters.AddWithValue("@per", (object?)x.PersonnelId ?? System.DBNull.Value);
                cmd.Parameters.AddWithValue("@prj", (object?)x.ProjectId ?? System.DBNull.Value);
                cmd.Parameters.AddWithValue("@amt", x.Amount);
                cmd.Parameters.AddWithValue("@cur", x.CurrencyId);
                cmd.Parameters.AddWithValue("@pk", (int)x.PayKind);
                cmd.Parameters.AddWithValue("@inst", x.InstrumentId);
                cmd.Parameters.AddWithValue("@date", x.ExpenseDate);
                cmd.Parameters.AddWithValue("@desc", (object?)x.Description ?? System.DBNull.Value);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? System.DBNull.Value);
                x.Id = (int)cmd.ExecuteScalar()!;
            }

            // Kasa posts a cash outflow and any other PayKind posts a bank outflow, both with the
            // positive expense amount.
            if (x.PayKind == ExpensePayKind.Kasa)
                CashMovementService.Post(conn, tx, x.BranchId, x.InstrumentId, x.CurrencyId,
                    CashMovementType.Cikis, x.Amount, null, null, desc, userId);
            else
                BankMovementService.Post(conn, tx, x.BranchId, x.InstrumentId, x.CurrencyId,
                    BankMovementType.Cikis, x.Amount, null, null, desc, userId);

            tx.Commit();
            return x.Id;
        }
        catch { tx.Rollback(); throw; }
    }

    public List<Expense> GetList(DateTime? from = null, DateTime? to = null)
    {
        var list = new List<Expense>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT e.Id, e.Code, e.BranchId, e.ExpenseTypeId, e.PersonnelId, e.ProjectId, e.Amount, e.CurrencyId, e.PayKind, e.InstrumentId,
       e.ExpenseDate, e.Description, et.Name, pe.FullName
FROM dbo.Expenses e
LEFT JOIN dbo.ExpenseTypes et ON et.Id=e.ExpenseTypeId
LEFT JOIN dbo.Personnel pe ON pe.Id=e.PersonnelId
WHERE (@from IS NULL OR e.ExpenseDate >= @from) AND (@to IS NULL OR e.ExpenseDate < @to)
ORDER BY e.ExpenseDate DESC, e.Id DESC;";
        // from is cut to midnight and is inclusive.
        cmd.Parameters.AddWithValue("@from", (object?)from?.Date ?? System.DBNull.Value);
        // to becomes midnight of the following day and is exclusive, so the whole end day is
        // included. Example: to on a day at 15:30 becomes < next day 00:00.
        cmd.Parameters.AddWithValue("@to", (object?)to?.Date.AddDays(1) ?? System.DBNull.Value);
        using var r = cmd.ExecuteReader();
        // Rows come newest first, and type or personnel names are null when the joined row is
        // missing.
        while (r.Read())
            list.Add(new Expense
            {
                Id = r.GetInt32(0), Code = r.GetString(1), BranchId = r.GetInt32(2), ExpenseTypeId = r.GetInt32(3),
                PersonnelId = r.IsDBNull(4) ? null : r.GetInt32(4), ProjectId = r.IsDBNull(5) ? null : r.GetInt32(5),
                Amount = r.GetDecimal(6), CurrencyId = r.GetInt32(7), PayKind = (ExpensePayKind)r.GetInt32(8),
                InstrumentId = r.GetInt32(9), ExpenseDate = r.GetDateTime(10),
                Description = r.IsDBNull(11) ? null : r.GetString(11),
                ExpenseTypeName = r.IsDBNull(12) ? null : r.GetString(12), PersonnelName = r.IsDBNull(13) ? null : r.GetString(13)
            });
        return list;
    }
}
