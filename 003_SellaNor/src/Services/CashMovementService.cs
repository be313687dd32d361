/*
 * Records cash register movements in dbo.CashMovements and reports register balances, where a
 * balance is the plain SUM of stored Amounts. Post is the single writer: it stores outgoing types
 * as negative and all others as positive, and must run inside a caller's transaction. AddManual,
 * AddCari and Transfer look up the register's branch and currency with KasaInfo, then post inside
 * one transaction that rolls back on any exception. AddCari also writes the matching customer
 * ledger row through CariHareketService.PostTx in that same transaction, so both rows commit or
 * neither does. GetBalances and GetMovements read the results back.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;
using System.Data;

namespace SellaNor.Services;

/// <summary>Kasa hareketleri — kasa bakiyesi = SUM(Amount). Tahsilat/Ödeme/Virman.</summary>
public class CashMovementService
{
    /** <summary>Hareket posting — tx'e bağlı.</summary> */
    internal static void Post(SqlConnection c, SqlTransaction tx, int branchId, int cashRegisterId, int currencyId, CashMovementType type, decimal amount, int? refClFicheId, int? counterId, string? note, int? userId)
    {
        // Çıkış/TransferÇıkış eksi olarak kaydedilir (bakiye = SUM)
        var sign = (type == CashMovementType.Cikis || type == CashMovementType.TransferCikis) ? -Math.Abs(amount) : Math.Abs(amount);
        using var cmd = c.CreateCommand();
        // The command must be enlisted in the caller's transaction, because SqlClient rejects
        // commands on a connection that has an active transaction.
        cmd.Transaction = tx;
        cmd.CommandText = @"
INSERT INTO dbo.CashMovements (BranchId, CashRegisterId, CurrencyId, Type, Amount, RefClFicheId, CounterCashRegisterId, Note, MoveDate, CreatedBy, KioskNo)
VALUES (@b,@k,@cur,@t,@a,@ref,@cnt,@note,SYSUTCDATETIME(),@by,@kno);";
        // The kiosk number is taken from session state, not from the method's parameters.
        cmd.Parameters.AddWithValue("@kno", SellaNor.Helpers.Session.CurrentKioskNo);
        cmd.Parameters.AddWithValue("@b", branchId);
        cmd.Parameters.AddWithValue("@k", cashRegisterId);
        cmd.Parameters.AddWithValue("@cur", currencyId);
        cmd.Parameters.AddWithValue("@t", (int)type);
        // Math.Abs drops any sign the caller gives; e.g. Cikis with 50 or -50 stores -50, and
        // Tahsilat with -50 stores 50.
        cmd.Parameters.AddWithValue("@a", sign);
        cmd.Parameters.AddWithValue("@ref", (object?)refClFicheId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@cnt", (object?)counterId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@note", (object?)note ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the register's branch and currency and throws if the Id does not exist. tx is null
    /// only when called before a transaction has begun, and it must be passed once one is active on
    /// the connection.
    /// </summary>
    private static (int branchId, int currencyId) KasaInfo(SqlConnection c, SqlTransaction? tx, int cashRegisterId)
    {
        using var cmd = c.CreateCommand();
        if (tx != null) cmd.Transaction = tx;
        cmd.CommandText = "SELECT BranchId, CurrencyId FROM dbo.CashRegisters WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@id", cashRegisterId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("Kasa bulunamadı.");
        return (r.GetInt32(0), r.GetInt32(1));
    }

    /// <summary>Elle hareket (giriş/çıkış).</summary>
    public void AddManual(int cashRegisterId, CashMovementType type, decimal amount, string? note, int? userId)
    {
        // Only positive manual entry and exit amounts are allowed; transfers and collections go
        // through their own methods.
        if (amount <= 0) throw new ArgumentException("Tutar 0'dan büyük olmalı.");
        if (type is not (CashMovementType.Giris or CashMovementType.Cikis)) throw new ArgumentException("Yalnızca giriş/çıkış.");
        using var c = Database.OpenCompany();
        // This lookup runs before BeginTransaction, which is why a null tx is valid here.
        var (branchId, currencyId) = KasaInfo(c, null, cashRegisterId);
        using var tx = c.BeginTransaction();
        try
        {
            Post(c, tx, branchId, cashRegisterId, currencyId, type, amount, null, null, note, userId);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Cari tahsilat/ödeme kasadan — kasa hareketi + cari hareketi birlikte.</summary>
    public void AddCari(int cashRegisterId, bool tahsilat, decimal amount, int customerId, string? note, int? userId)
    {
        if (amount <= 0) throw new ArgumentException("Tutar 0'dan büyük olmalı.");
        if (customerId == 0) throw new ArgumentException("Cari seçilmeli.");
        using var c = Database.OpenCompany();
        // As in AddManual, the register is read before the transaction starts.
        var (branchId, currencyId) = KasaInfo(c, null, cashRegisterId);
        using var tx = c.BeginTransaction();
        // A collection stores a positive Tahsilat cash row and a Credit ledger row. A payment
        // stores a negative Cikis cash row and a Debt ledger row. Both rows use the register's
        // branch and currency.
        try
        {
            // 1) Kasa hareketi
            Post(c, tx, branchId, cashRegisterId, currencyId,
                tahsilat ? CashMovementType.Tahsilat : CashMovementType.Cikis, amount, null, null, note, userId);
            // 2) Cari hareketi: tahsilat = alacak (Credit), ödeme = borç (Debt)
            CariHareketService.PostTx(c, tx, new CariHareket
            {
                BranchId = branchId,
                CustomerId = customerId,
                TxnDate = DateTime.Now,
                DocType = tahsilat ? CariDocType.Tahsilat : CariDocType.Odeme,
                DocRefType = "Kasa",
                Description = "Kasa " + (tahsilat ? "tahsilat" : "ödeme") + (note == null ? "" : " · " + note),
                CurrencyId = currencyId,
                Debt = tahsilat ? 0 : amount,
                Credit = tahsilat ? amount : 0
            }, userId);
            // Commits the cash row and the ledger row together; the catch rolls both back if
            // either insert fails.
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Virman — çift satır (çıkış + giriş), karşı kasa ile eşleştirilir.</summary>
    public void Transfer(int fromCashId, int toCashId, decimal amount, string? note, int? userId)
    {
        // Opens its own connection and transaction and delegates to the overload that accepts
        // them.
        using var c = Database.OpenCompany();
        using var tx = c.BeginTransaction();
        try { Transfer(c, tx, fromCashId, toCashId, amount, note, userId); tx.Commit(); }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Virman (tx'e bağlı).</summary>
    public void Transfer(SqlConnection c, SqlTransaction tx, int fromCashId, int toCashId, decimal amount, string? note, int? userId)
    {
        // Validation runs inside the caller's transaction, so a throw here reaches the caller's
        // rollback.
        if (amount <= 0) throw new ArgumentException("Tutar 0'dan büyük olmalı.");
        if (fromCashId == toCashId) throw new ArgumentException("Kaynak ve hedef kasa aynı olamaz.");
        var from = KasaInfo(c, tx, fromCashId);
        var to = KasaInfo(c, tx, toCashId);
        // The currencies must match because one amount is posted on both sides with no conversion.
        if (from.currencyId != to.currencyId) throw new InvalidOperationException("Transfer için kasaların dövizi aynı olmalı.");
        // Each leg stores the other register as CounterCashRegisterId. E.g. 200 from register 1 to
        // register 2 stores -200 on 1 pointing to 2 and +200 on 2 pointing to 1, so the pair nets
        // to zero across registers.
        Post(c, tx, from.branchId, fromCashId, from.currencyId, CashMovementType.TransferCikis, amount, null, toCashId, note, userId);
        Post(c, tx, to.branchId, toCashId, to.currencyId, CashMovementType.TransferGiris, amount, null, fromCashId, note, userId);
    }

    /// <summary>Kasa bakiye listesi (bakiye = SUM(Amount)).</summary>
    public List<CashBalance> GetBalances(int branchId)
    {
        var list = new List<CashBalance>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // The subquery sums every movement with no date bound, and ISNULL gives 0 for a register
        // with no movements. Only non-deleted registers of the given branch are listed.
        cmd.CommandText = $@"
SELECT k.Id, k.Code, k.Name, k.CurrencyId, cur.Code,
       (SELECT ISNULL(SUM(m.Amount),0) FROM dbo.CashMovements m WHERE m.CashRegisterId=k.Id)
FROM dbo.CashRegisters k
LEFT JOIN [{SellaNor.Helpers.AppConfig.DatabaseName}].dbo.Currencies cur ON cur.Id=k.CurrencyId
WHERE k.BranchId=@b AND k.IsDeleted=0 ORDER BY k.Code;";
        cmd.Parameters.AddWithValue("@b", branchId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new CashBalance
            {
                CashRegisterId = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2),
                CurrencyId = r.GetInt32(3), CurrencyCode = r.IsDBNull(4) ? null : r.GetString(4),
                Balance = r.GetDecimal(5)
            });
        return list;
    }

    /// <summary>Kasa hareketleri (son N).</summary>
    public List<CashMovement> GetMovements(int cashRegisterId, int top = 100)
    {
        var list = new List<CashMovement>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // Newest comes first by Id, not by MoveDate.
        cmd.CommandText = @"
SELECT TOP (@top) Id, BranchId, CashRegisterId, CurrencyId, Type, Amount, RefClFicheId, CounterCashRegisterId, Note, MoveDate
FROM dbo.CashMovements WHERE CashRegisterId=@k ORDER BY Id DESC;";
        cmd.Parameters.AddWithValue("@top", top);
        cmd.Parameters.AddWithValue("@k", cashRegisterId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new CashMovement
            {
                Id = r.GetInt32(0), BranchId = r.GetInt32(1), CashRegisterId = r.GetInt32(2),
                CurrencyId = r.GetInt32(3), Type = (CashMovementType)r.GetInt32(4), Amount = r.GetDecimal(5),
                RefClFicheId = r.IsDBNull(6) ? null : r.GetInt32(6),
                CounterCashRegisterId = r.IsDBNull(7) ? null : r.GetInt32(7),
                Note = r.IsDBNull(8) ? null : r.GetString(8), MoveDate = r.GetDateTime(9)
            });
        return list;
    }
}
