/*
 * Records bank movements as signed amounts in dbo.BankMovements and derives each account's balance
 * by summing them. Every write goes through Post, which uses the caller's connection and
 * transaction. AddManual writes one movement and, for a collection or payment linked to a
 * customer, a matching customer ledger entry in the same transaction. Transfer writes a paired
 * outflow and inflow between two accounts with the same currency. The branch comes from the
 * current session, or 0 when none is set.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>
/// Banka hareketi — tahsilat/ödeme/transfer/manuel. Tahsilat/Ödeme cari bağlıysa
/// otomatik cari hareketi de yazılır.
/// </summary>
public class BankMovementService
{
    /// <summary>
    /// Returns the account's currency and name, and throws if the Id does not exist. The
    /// transaction is attached only when one is given.
    /// </summary>
    private static (int currencyId, string name) AccountInfo(SqlConnection c, SqlTransaction? tx, int bankAccountId)
    {
        using var cmd = c.CreateCommand();
        if (tx != null) cmd.Transaction = tx;
        cmd.CommandText = "SELECT CurrencyId, Name FROM dbo.BankAccounts WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@id", bankAccountId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("Banka hesabı bulunamadı.");
        return (r.GetInt32(0), r.GetString(1));
    }

    internal static void Post(SqlConnection c, SqlTransaction? tx, int branchId, int bankAccountId, int currencyId,
        BankMovementType type, decimal amount, int? customerId, int? counterId, string? note, int? userId)
    {
        // The sign depends only on the type, not on the caller's sign. With amount -50, an inflow
        // type stores +50 and an outflow type stores -50, so balances are plain sums.
        var signed = type.IsInflow() ? Math.Abs(amount) : -Math.Abs(amount);
        using var cmd = c.CreateCommand();
        // Setting the caller's transaction makes the insert part of its commit or rollback.
        cmd.Transaction = tx;
        cmd.CommandText = @"
INSERT INTO dbo.BankMovements (BranchId, BankAccountId, CurrencyId, Type, Amount, CustomerId, CounterBankAccountId, Note, MoveDate, CreatedBy)
VALUES (@b,@acc,@cur,@t,@a,@cust,@cnt,@note,SYSUTCDATETIME(),@by);";
        cmd.Parameters.AddWithValue("@b", branchId);
        cmd.Parameters.AddWithValue("@acc", bankAccountId);
        cmd.Parameters.AddWithValue("@cur", currencyId);
        cmd.Parameters.AddWithValue("@t", (int)type);
        cmd.Parameters.AddWithValue("@a", signed);
        cmd.Parameters.AddWithValue("@cust", customerId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@cnt", counterId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@note", note ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@by", userId ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Manuel hareket: Tahsilat/Ödeme/Diğer. Cari bağlıysa cariye de yansıtır (tek işlemde).</summary>
    public void AddManual(int bankAccountId, BankMovementType type, decimal amount, int? customerId, string? note, int? userId)
    {
        if (amount <= 0) throw new ArgumentException("Tutar 0'dan büyük olmalı.");
        if (type is BankMovementType.TransferGiris or BankMovementType.TransferCikis)
            throw new ArgumentException("Transfer için Transfer fonksiyonunu kullanın.");
        // A zero customer Id counts as none here, so collections and payments need a real
        // customer.
        if ((type is BankMovementType.Tahsilat or BankMovementType.Odeme) && (customerId == null || customerId == 0))
            throw new ArgumentException("Tahsilat/Ödeme için cari seçilmeli.");

        var b = Session_BranchId();
        using var c = Database.OpenCompany();
        // The account's currency is stamped on the movement and on any ledger entry, and its name
        // goes into the ledger description.
        var (cur, accName) = AccountInfo(c, null, bankAccountId);
        using var tx = c.BeginTransaction();
        try
        {
            Post(c, tx, b, bankAccountId, cur, type, amount, customerId, null, note, userId);
            // An "other" movement that carries a customer still records the customer Id on the
            // bank row but writes no ledger entry.
            if (customerId is > 0 && (type == BankMovementType.Tahsilat || type == BankMovementType.Odeme))
            {
                // A collection credits the customer and a payment debits them. Collecting 100
                // gives Credit=100, Debt=0; paying 100 gives Debt=100, Credit=0.
                bool isTahsilat = type == BankMovementType.Tahsilat;
                var h = new CariHareket
                {
                    BranchId = b,
                    CustomerId = customerId.Value,
                    TxnDate = DateTime.Now,
                    DocType = isTahsilat ? CariDocType.Tahsilat : CariDocType.Odeme,
                    DocRefType = "Banka",
                    Description = $"Banka {type.ToTr()} · {accName}" + (note == null ? "" : " · " + note),
                    CurrencyId = cur,
                    Debt = isTahsilat ? 0 : amount,
                    Credit = isTahsilat ? amount : 0,
                };
                CariHareketService.PostTx(c, tx, h, userId);
            }
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Hesaplar arası transfer. Aynı döviz zorunlu.</summary>
    public void Transfer(int fromId, int toId, decimal amount, string? note, int? userId)
    {
        if (amount <= 0) throw new ArgumentException("Tutar 0'dan büyük olmalı.");
        if (fromId == toId) throw new ArgumentException("Kaynak ve hedef hesap aynı olamaz.");
        var b = Session_BranchId();
        using var c = Database.OpenCompany();
        var (curA, _) = AccountInfo(c, null, fromId);
        var (curB, _) = AccountInfo(c, null, toId);
        // Both accounts' currencies are read before the transaction opens, so a mismatch throws
        // before anything is written.
        if (curA != curB) throw new InvalidOperationException("Transfer için hesapların dövizi aynı olmalı.");

        using var tx = c.BeginTransaction();
        try
        {
            // Each side stores the other account as CounterBankAccountId. With amount 100 the
            // source gets an outflow row and the target an inflow row, with signs set by Post.
            Post(c, tx, b, fromId, curA, BankMovementType.TransferCikis, amount, null, toId, note, userId);
            Post(c, tx, b, toId, curB, BankMovementType.TransferGiris, amount, null, fromId, note, userId);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Bütün banka hesaplarının bakiyesi (toplu).</summary>
    public List<BankBalance> GetBalances()
    {
        var list = new List<BankBalance>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"
SELECT a.Id, a.Code, a.Name, bk.Name AS BankName, a.CurrencyId, cur.Code,
       (SELECT ISNULL(SUM(m.Amount),0) FROM dbo.BankMovements m WHERE m.BankAccountId=a.Id)
FROM dbo.BankAccounts a
LEFT JOIN dbo.Banks bk ON bk.Id=a.BankId
LEFT JOIN [" + Helpers.AppConfig.DatabaseName?.Replace("]", "]]") + @"].dbo.Currencies cur ON cur.Id=a.CurrencyId
WHERE a.IsDeleted=0 ORDER BY a.Code;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new BankBalance
            {
                BankAccountId = r.GetInt32(0),
                Code = r.GetString(1),
                Name = r.GetString(2),
                BankName = r.IsDBNull(3) ? null : r.GetString(3),
                CurrencyId = r.GetInt32(4),
                CurrencyCode = r.IsDBNull(5) ? null : r.GetString(5),
                Balance = r.GetDecimal(6),
            });
        return list;
    }

    public List<BankMovement> GetMovements(int bankAccountId, int top = 200)
    {
        var list = new List<BankMovement>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $@"
SELECT TOP {top} m.Id, m.BranchId, m.BankAccountId, m.CurrencyId, m.Type, m.Amount, m.CustomerId, m.CounterBankAccountId, m.Note, m.MoveDate, cu.Name
FROM dbo.BankMovements m
LEFT JOIN dbo.Customers cu ON cu.Id=m.CustomerId
WHERE m.BankAccountId=@a ORDER BY m.Id DESC;";
        cmd.Parameters.AddWithValue("@a", bankAccountId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new BankMovement
            {
                Id = r.GetInt32(0),
                BranchId = r.GetInt32(1),
                BankAccountId = r.GetInt32(2),
                CurrencyId = r.GetInt32(3),
                Type = (BankMovementType)r.GetInt32(4),
                Amount = r.GetDecimal(5),
                CustomerId = r.IsDBNull(6) ? null : r.GetInt32(6),
                CounterBankAccountId = r.IsDBNull(7) ? null : r.GetInt32(7),
                Note = r.IsDBNull(8) ? null : r.GetString(8),
                MoveDate = r.GetDateTime(9),
                CustomerName = r.IsDBNull(10) ? null : r.GetString(10)
            });
        return list;
    }

    /// <summary>
    /// Falls back to 0 when no branch is selected, and that 0 is written as the movement's
    /// BranchId.
    /// </summary>
    private static int Session_BranchId() => Session.CurrentBranch?.Id ?? 0;
}
