/*
 * Records and reads signed amounts on meal voucher accounts, where an account's balance is the
 * plain sum of its movement rows. Post is the only method here that inserts a movement, and it
 * runs on a connection and transaction owned by the caller. AddManual looks up the account's
 * branch and currency, then posts a Giris or Cikis movement inside its own transaction.
 * GetBalances sums movements per non-deleted account of a branch, and GetBalanceList wraps those
 * tuples in MealVoucherBalance objects. GetMovements returns the latest rows of one account.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services;

public class MealVoucherMovementService
{
    internal static void Post(SqlConnection c, SqlTransaction tx, int branchId, int accountId, int currencyId,
        MealVoucherMovementType type, decimal amount, int? refClFicheId, string? note, int? userId)
    {
        // The stored sign depends only on the type, and the input sign is ignored. With Cikis, 50
        // or -50 is stored as -50. With Giris, -50 is stored as 50. Iade is negative as well,
        // which lets SUM(Amount) give the balance directly.
        var signed = (type == MealVoucherMovementType.Iade || type == MealVoucherMovementType.Cikis)
            ? -Math.Abs(amount) : Math.Abs(amount);
        using var cmd = c.CreateCommand();
        // SqlClient requires a command on a connection with a pending local transaction to be
        // enlisted in that transaction, otherwise it throws.
        cmd.Transaction = tx;
        // MoveDate comes from the server's UTC clock, not from the caller.
        cmd.CommandText = @"
INSERT INTO dbo.MealVoucherMovements (BranchId, MealVoucherAccountId, CurrencyId, Type, Amount, RefClFicheId, Note, MoveDate, CreatedBy)
VALUES (@b,@acc,@cur,@t,@a,@ref,@note,SYSUTCDATETIME(),@by);";
        cmd.Parameters.AddWithValue("@b", branchId);
        cmd.Parameters.AddWithValue("@acc", accountId);
        cmd.Parameters.AddWithValue("@cur", currencyId);
        cmd.Parameters.AddWithValue("@t", (int)type);
        cmd.Parameters.AddWithValue("@a", signed);
        cmd.Parameters.AddWithValue("@ref", (object?)refClFicheId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@note", (object?)note ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The account row is looked up by Id alone, so inactive or soft-deleted accounts are still
    /// found. A missing Id throws. The reader is disposed when the method returns, which frees the
    /// connection for the next command.
    /// </summary>
    private static (int branchId, int currencyId) AccInfo(SqlConnection c, int accountId)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT BranchId, CurrencyId FROM dbo.MealVoucherAccounts WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@id", accountId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("Yemek çek hesabı bulunamadı.");
        return (r.GetInt32(0), r.GetInt32(1));
    }

    public void AddManual(int accountId, MealVoucherMovementType type, decimal amount, string? note, int? userId)
    {
        // Only a positive amount is accepted here, because Post derives the sign from the type.
        if (amount <= 0) throw new ArgumentException("Tutar 0'dan büyük olmalı.");
        // Manual entries are limited to Giris and Cikis.
        if (type != MealVoucherMovementType.Giris && type != MealVoucherMovementType.Cikis)
            throw new ArgumentException("Yalnızca giriş/çıkış.");
        using var c = Database.OpenCompany();
        // AccInfo runs before the transaction begins, so this lookup needs no Transaction on its
        // command.
        var (b, cur) = AccInfo(c, accountId);
        using var tx = c.BeginTransaction();
        // Any failure rolls the insert back, and the bare throw rethrows the original exception to
        // the caller.
        try { Post(c, tx, b, accountId, cur, type, amount, null, note, userId); tx.Commit(); }
        catch { tx.Rollback(); throw; }
    }

    public List<(int id, string name, decimal balance)> GetBalances(int branchId)
    {
        var list = new List<(int, string, decimal)>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // The correlated subquery sums every movement of the account without filtering by branch
        // or currency. ISNULL turns an account with no movements into 0 instead of NULL. Inactive
        // accounts are included, and only soft-deleted ones are excluded.
        cmd.CommandText = @"
SELECT a.Id, a.Name, (SELECT ISNULL(SUM(m.Amount),0) FROM dbo.MealVoucherMovements m WHERE m.MealVoucherAccountId=a.Id)
FROM dbo.MealVoucherAccounts a WHERE a.BranchId=@b AND a.IsDeleted=0 ORDER BY a.Code;";
        cmd.Parameters.AddWithValue("@b", branchId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt32(0), r.GetString(1), r.GetDecimal(2)));
        return list;
    }

    public List<MealVoucherBalance> GetBalanceList(int branchId)
    {
        return GetBalances(branchId).Select(t => new MealVoucherBalance
        {
            AccountId = t.id, Name = t.name, Balance = t.balance
        }).ToList();
    }

    /// <summary>
    /// Rows are ordered by Id descending, so "latest" means most recently inserted, not latest
    /// MoveDate. With the default top, at most 200 rows are returned.
    /// </summary>
    public List<MealVoucherMovement> GetMovements(int accountId, int top = 200)
    {
        var list = new List<MealVoucherMovement>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT TOP (@n) Id, BranchId, MealVoucherAccountId, CurrencyId, Type, Amount, RefClFicheId, Note, MoveDate
FROM dbo.MealVoucherMovements WHERE MealVoucherAccountId=@a ORDER BY Id DESC;";
        cmd.Parameters.AddWithValue("@n", top);
        cmd.Parameters.AddWithValue("@a", accountId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new MealVoucherMovement
            {
                Id = r.GetInt32(0), BranchId = r.GetInt32(1), MealVoucherAccountId = r.GetInt32(2),
                CurrencyId = r.GetInt32(3), Type = (MealVoucherMovementType)r.GetInt32(4), Amount = r.GetDecimal(5),
                RefClFicheId = r.IsDBNull(6) ? null : r.GetInt32(6),
                Note = r.IsDBNull(7) ? null : r.GetString(7), MoveDate = r.GetDateTime(8)
            });
        return list;
    }
}
