/*
 * Records card-terminal (POS) money movements and reads them back as balances and history. Every
 * write goes through Post, which stores the amount signed by direction, so a POS balance is just
 * the sum of its rows. AddManual and the Transfer overload without a connection each open a
 * company connection and transaction, validate, post, and then commit or roll back. The Transfer
 * overload that takes a connection and transaction does the same work inside a caller's
 * transaction and leaves the commit to that caller. The read methods open their own connection on
 * each call.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

public class PosMovementService
{
    /// <summary>
    /// Looks up a POS's currency and name, and throws for an unknown id rather than returning
    /// defaults. The optional transaction must be passed whenever the connection already has one
    /// open, as in Transfer, because SqlClient rejects a command that lacks it.
    /// </summary>
    private static (int CurId, string Name) PosInfo(SqlConnection c, int posId, SqlTransaction? tx = null)
    {
        using var cmd = c.CreateCommand(); if (tx != null) cmd.Transaction = tx;
        cmd.CommandText = "SELECT CurrencyId, Name FROM dbo.CreditCardPos WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@id", posId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("POS bulunamadı.");
        return (r.GetInt32(0), r.GetString(1));
    }

    internal static void Post(SqlConnection c, SqlTransaction tx, int branchId, int posId, int currencyId,
        BankMovementType type, decimal amount, int? customerId, int? counterId, string? note, int? userId)
    {
        // The direction comes from the type, not from the caller's sign. When IsInflow is true,
        // amounts of 100 and -100 are both stored as 100; otherwise both are stored as -100.
        var signed = BankMovementTypeExtensions.IsInflow(type) ? Math.Abs(amount) : -Math.Abs(amount);
        using var cmd = c.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = @"
INSERT INTO dbo.PosMovements (BranchId, PosId, CurrencyId, Type, Amount, CustomerId, CounterPosId, Note, MoveDate, CreatedBy, KioskNo)
VALUES (@b,@pos,@cur,@t,@a,@cust,@cnt,@note,SYSUTCDATETIME(),@by,@kno);";
        // The kiosk number comes from the current session, not from the arguments.
        cmd.Parameters.AddWithValue("@kno", Session.CurrentKioskNo);
        cmd.Parameters.AddWithValue("@b", branchId);
        cmd.Parameters.AddWithValue("@pos", posId);
        cmd.Parameters.AddWithValue("@cur", currencyId);
        cmd.Parameters.AddWithValue("@t", (int)type);
        cmd.Parameters.AddWithValue("@a", signed);
        // Absent optional ids and an absent note are stored as SQL NULL.
        cmd.Parameters.AddWithValue("@cust", (object?)customerId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cnt", (object?)counterId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@note", (object?)note ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public void AddManual(int posId, BankMovementType type, decimal amount, int? customerId, string? note, int? userId)
    {
        // The caller always gives a positive amount here, because Post applies the sign.
        if (amount <= 0) throw new ArgumentException("Tutar 0'dan büyük olmalı.");
        // Transfer types are refused here, so a transfer's two legs are only ever written together
        // by Transfer.
        if (type == BankMovementType.TransferCikis || type == BankMovementType.TransferGiris)
            throw new ArgumentException("Transfer için Transfer fonksiyonunu kullanın.");
        // Collections and payments need a customer, because they also write a customer ledger
        // entry below.
        if ((type == BankMovementType.Tahsilat || type == BankMovementType.Odeme) && (customerId == null || customerId == 0))
            throw new ArgumentException("Tahsilat/Ödeme için cari seçilmeli.");
        // With no current branch, the movement is stored under branch 0.
        var branchId = Session.CurrentBranch?.Id ?? 0;

        using var c = Database.OpenCompany();
        // The POS is read before the transaction starts. Its currency is used for both the
        // movement and the ledger entry.
        var (curId, name) = PosInfo(c, posId);
        using var tx = c.BeginTransaction();
        try
        {
            Post(c, tx, branchId, posId, curId, type, amount, customerId, null, note, userId);
            // The ledger row is passed the same connection and transaction as the POS row. A
            // collection credits the customer and a payment debits them: a collection of 250 gives
            // Debt 0 and Credit 250.
            if (customerId is int cid && cid > 0 && (type == BankMovementType.Tahsilat || type == BankMovementType.Odeme))
            {
                CariHareketService.PostTx(c, tx, new CariHareket
                {
                    BranchId = branchId, CustomerId = cid, TxnDate = DateTime.Now,
                    DocType = type == BankMovementType.Tahsilat ? CariDocType.Tahsilat : CariDocType.Odeme,
                    DocRefType = "POS",
                    Description = "Kart " + type.ToTr() + " · " + name + (note == null ? "" : " · " + note),
                    CurrencyId = curId,
                    Debt = type == BankMovementType.Tahsilat ? 0m : amount,
                    Credit = type == BankMovementType.Tahsilat ? amount : 0m
                }, userId);
            }
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Owns its connection and transaction, so any exception from the overload rolls back both
    /// legs.
    /// </summary>
    public void Transfer(int fromId, int toId, decimal amount, string? note, int? userId)
    {
        using var c = Database.OpenCompany();
        using var tx = c.BeginTransaction();
        try { Transfer(c, tx, fromId, toId, amount, note, userId); tx.Commit(); }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Neither commits nor rolls back, so the caller must handle a failure that happens after the
    /// first leg is written.
    /// </summary>
    public void Transfer(SqlConnection c, SqlTransaction tx, int fromId, int toId, decimal amount, string? note, int? userId)
    {
        if (amount <= 0) throw new ArgumentException("Tutar 0'dan büyük olmalı.");
        if (fromId == toId) throw new ArgumentException("Kaynak ve hedef POS aynı olamaz.");
        var branchId = Session.CurrentBranch?.Id ?? 0;
        var f = PosInfo(c, fromId, tx); var t = PosInfo(c, toId, tx);
        // Both POS must share a currency, because each leg is posted in its own POS currency with
        // the same amount and no conversion.
        if (f.CurId != t.CurId) throw new InvalidOperationException("Transfer için POS'ların dövizi aynı olmalı.");
        // Writes two rows, each naming the other POS as its counterpart. Moving 100 writes a
        // source row and a target row of 100 each, and Post signs each one from its type.
        Post(c, tx, branchId, fromId, f.CurId, BankMovementType.TransferCikis, amount, null, toId, note, userId);
        Post(c, tx, branchId, toId, t.CurId, BankMovementType.TransferGiris, amount, null, fromId, note, userId);
    }

    public List<PosBalance> GetBalances()
    {
        var list = new List<PosBalance>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // Each balance is a correlated sum of all movement rows for that POS, or 0 when it has
        // none; rows of 500, -200 and -100 give 200. Currencies come from the database named by
        // AppConfig.DatabaseName. Bank and currency may be null through the left joins, and
        // deleted POS are left out.
        cmd.CommandText = $@"
SELECT p.Id, p.Code, p.Name, bk.Name, p.CurrencyId, cur.Code,
       (SELECT ISNULL(SUM(m.Amount),0) FROM dbo.PosMovements m WHERE m.PosId=p.Id)
FROM dbo.CreditCardPos p
LEFT JOIN dbo.Banks bk ON bk.Id=p.BankId
LEFT JOIN [{AppConfig.DatabaseName}].dbo.Currencies cur ON cur.Id=p.CurrencyId
WHERE p.IsDeleted=0 ORDER BY p.Code;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new PosBalance
        {
            PosId = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2),
            BankName = r.IsDBNull(3) ? null : r.GetString(3),
            CurrencyId = r.GetInt32(4), CurrencyCode = r.IsDBNull(5) ? null : r.GetString(5),
            Balance = r.GetDecimal(6)
        });
        return list;
    }

    /// <summary>
    /// Returns the newest movements first, ordered by Id, up to top rows, with the customer name
    /// when a customer is linked.
    /// </summary>
    public List<PosMovement> GetMovements(int posId, int top = 200)
    {
        var list = new List<PosMovement>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $@"
SELECT TOP {top} m.Id, m.BranchId, m.PosId, m.CurrencyId, m.Type, m.Amount, m.CustomerId, m.CounterPosId, m.Note, m.MoveDate, cu.Name
FROM dbo.PosMovements m
LEFT JOIN dbo.Customers cu ON cu.Id=m.CustomerId
WHERE m.PosId=@p ORDER BY m.Id DESC;";
        cmd.Parameters.AddWithValue("@p", posId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(new PosMovement
        {
            Id = r.GetInt32(0), BranchId = r.GetInt32(1), PosId = r.GetInt32(2), CurrencyId = r.GetInt32(3),
            Type = (BankMovementType)r.GetInt32(4), Amount = r.GetDecimal(5),
            CustomerId = r.IsDBNull(6) ? null : r.GetInt32(6),
            CounterPosId = r.IsDBNull(7) ? null : r.GetInt32(7),
            Note = r.IsDBNull(8) ? null : r.GetString(8),
            MoveDate = r.GetDateTime(9),
            CustomerName = r.IsDBNull(10) ? null : r.GetString(10)
        });
        return list;
    }
}
