/*
 * Manages cash-register shifts per branch and kiosk number: it opens them, finds the current open
 * one, closes them with a counted cash amount, lists them and reports their takings. Status 0
 * means open and 1 means closed. The private Tx helpers take a connection and an optional
 * transaction, so OpenShift, GetOrOpenCurrent and GetOrOpenCurrentTx can run the lookup and the
 * insert inside one transaction. InsertOpenTx refuses to open a second shift while one is open for
 * the same branch and kiosk. GetReport sums the payment lines of non-deleted fiches stamped with
 * the shift Id, grouped by payment kind and by fiche author.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services;

public class ShiftService
{
    /// <summary>
    /// This column order fixes the ordinals Map reads, and the OUTPUT list in InsertOpenTx repeats
    /// the same order, so all three must change together.
    /// </summary>
    private const string SelectCols = "Id, BranchId, KioskNo, OpenedBy, OpenedAt, ClosedBy, ClosedAt, OpeningFloat, ClosingCounted, Status, Note";

    private static Shift Map(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0),
        BranchId = r.GetInt32(1),
        KioskNo = r.GetInt32(2),
        OpenedBy = r.IsDBNull(3) ? null : r.GetInt32(3),
        OpenedAt = r.GetDateTime(4),
        ClosedBy = r.IsDBNull(5) ? null : r.GetInt32(5),
        ClosedAt = r.IsDBNull(6) ? null : r.GetDateTime(6),
        OpeningFloat = r.GetDecimal(7),
        ClosingCounted = r.IsDBNull(8) ? null : r.GetDecimal(8),
        Status = (ShiftStatus)r.GetInt32(9),
        Note = r.IsDBNull(10) ? null : r.GetString(10),
    };

    /// <summary>Latest open shift for the branch+terminal, or null.</summary>
    private static Shift? GetOpenShiftTx(SqlConnection c, SqlTransaction? tx, int branchId, int kioskNo)
    {
        using var cmd = c.CreateCommand();
        // SqlClient rejects a command run on a connection with a pending local transaction unless
        // the command is enlisted in it, so the transaction is attached whenever one is given.
        if (tx != null) cmd.Transaction = tx;
        // ORDER BY Id DESC with a single Read returns the newest open shift if more than one
        // exists.
        cmd.CommandText = $"SELECT {SelectCols} FROM dbo.Shifts WHERE BranchId=@b AND KioskNo=@k AND Status=0 AND IsDeleted=0 ORDER BY Id DESC;";
        cmd.Parameters.AddWithValue("@b", branchId);
        cmd.Parameters.AddWithValue("@k", kioskNo);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    private static Shift InsertOpenTx(SqlConnection c, SqlTransaction? tx, int branchId, int kioskNo, decimal openingFloat, int? userId)
    {
        // Checking first makes opening fail with InvalidOperationException while the terminal
        // already has an open shift.
        if (GetOpenShiftTx(c, tx, branchId, kioskNo) != null)
            throw new InvalidOperationException("Bu terminalde açık vardiya var.");
        using var cmd = c.CreateCommand();
        if (tx != null) cmd.Transaction = tx;
        cmd.CommandText = @"
INSERT INTO dbo.Shifts (BranchId, KioskNo, OpenedBy, OpenedAt, OpeningFloat, Status, CreatedBy)
OUTPUT INSERTED.Id, INSERTED.BranchId, INSERTED.KioskNo, INSERTED.OpenedBy, INSERTED.OpenedAt, INSERTED.ClosedBy, INSERTED.ClosedAt, INSERTED.OpeningFloat, INSERTED.ClosingCounted, INSERTED.Status, INSERTED.Note
VALUES (@b,@k,@by,SYSUTCDATETIME(),@float,0,@by);";
        cmd.Parameters.AddWithValue("@b", branchId);
        cmd.Parameters.AddWithValue("@k", kioskNo);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@float", openingFloat);
        // The OUTPUT clause returns the inserted row in SelectCols order, so Map can build the
        // Shift without a second query. The same user Id fills both OpenedBy and CreatedBy.
        using var r = cmd.ExecuteReader(); r.Read();
        return Map(r);
    }

    public Shift OpenShift(int branchId, int kioskNo, decimal openingFloat, int? userId)
    {
        using var c = Database.OpenCompany();
        using var tx = c.BeginTransaction();
        // Any failure, including the open-shift check, rolls back and rethrows the original
        // exception.
        try { var s = InsertOpenTx(c, tx, branchId, kioskNo, openingFloat, userId); tx.Commit(); return s; }
        catch { tx.Rollback(); throw; }
    }

    // ----- read-only current shift (may be null) -----

    public Shift? GetOpenShift(int branchId, int kioskNo)
    {
        using var c = Database.OpenCompany();
        return GetOpenShiftTx(c, null, branchId, kioskNo);
    }

    // ----- open if not exists (transactional) -----

    public Shift GetOrOpenCurrent(int branchId, int kioskNo, int? userId)
    {
        using var c = Database.OpenCompany();
        using var tx = c.BeginTransaction();
        try
        {
            // A shift opened automatically starts with a zero opening float.
            var s = GetOpenShiftTx(c, tx, branchId, kioskNo) ?? InsertOpenTx(c, tx, branchId, kioskNo, 0m, userId);
            tx.Commit();
            return s;
        }
        catch { tx.Rollback(); throw; }
    }

    // ----- current shift id inside an existing transaction -----

    internal static int GetOrOpenCurrentTx(SqlConnection c, SqlTransaction tx, int branchId, int kioskNo, int? userId)
        => (GetOpenShiftTx(c, tx, branchId, kioskNo) ?? InsertOpenTx(c, tx, branchId, kioskNo, 0m, userId)).Id;

    // ----- close -----

    public void CloseShift(int shiftId, decimal countedCash, string? note, int? userId)
    {
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // Status=0 in the WHERE makes closing one-shot: a second close, or an unknown id, updates
        // zero rows and throws.
        cmd.CommandText = @"
UPDATE dbo.Shifts
SET Status=1, ClosedAt=SYSUTCDATETIME(), ClosedBy=@by, ClosingCounted=@counted, Note=@note,
    UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME()
WHERE Id=@id AND Status=0;";
        cmd.Parameters.AddWithValue("@id", shiftId);
        cmd.Parameters.AddWithValue("@counted", countedCash);
        cmd.Parameters.AddWithValue("@note", (object?)note ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        if (cmd.ExecuteNonQuery() == 0) throw new InvalidOperationException("Vardiya bulunamadı veya zaten kapalı.");
    }

    // ----- report (computed from ClFiches for the shift) -----

    public ShiftReport GetReport(int shiftId)
    {
        var rep = new ShiftReport { ShiftId = shiftId };

        using (var c = Database.OpenCompany())
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = @"SELECT OpenedAt, ClosedAt, OpeningFloat FROM dbo.Shifts WHERE Id=@s;";
                cmd.Parameters.AddWithValue("@s", shiftId);
                using var r = cmd.ExecuteReader();
                // This lookup ignores IsDeleted, so a soft-deleted shift still gets a report, and
                // only an unknown id throws.
                if (!r.Read()) throw new InvalidOperationException("Vardiya bulunamadı.");
                rep.OpenedAt = r.GetDateTime(0);
                rep.ClosedAt = r.IsDBNull(1) ? null : r.GetDateTime(1);
                rep.OpeningFloat = r.GetDecimal(2);
            }

            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = @"
SELECT p.Kind, SUM(p.Amount) FROM dbo.PaymentLines p
JOIN dbo.ClFiches f ON f.Id=p.ClFicheId
WHERE f.IsDeleted=0 AND f.ShiftId=@s
GROUP BY p.Kind;";
                cmd.Parameters.AddWithValue("@s", shiftId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var kind = (PaymentKind)r.GetInt32(0);
                    // SUM yields NULL when every amount in a group is NULL, and that is counted
                    // here as 0.
                    var amt = r.IsDBNull(1) ? 0m : r.GetDecimal(1);
                    rep.Payments.Add(new ReportPay { Kind = kind, Amount = amt });
                    rep.Total += amt;
                    // Total adds every kind while CashCollected adds only Nakit. For example,
                    // Nakit 120 and another kind 80 give Total 200 and CashCollected 120.
                    if (kind == PaymentKind.Nakit) rep.CashCollected += amt;
                }
            }

            // by user (ClFiche author)
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = @"
SELECT f.CreatedBy, SUM(p.Amount) FROM dbo.PaymentLines p
JOIN dbo.ClFiches f ON f.Id=p.ClFicheId
WHERE f.IsDeleted=0 AND f.ShiftId=@s
GROUP BY f.CreatedBy;";
                cmd.Parameters.AddWithValue("@s", shiftId);
                // The name lookup is loaded once for all rows rather than once per row.
                var users = new UserService().GetAll().ToDictionary(u => u.Id, u => u.FullName);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    int? uid = r.IsDBNull(0) ? null : r.GetInt32(0);
                    var amt = r.IsDBNull(1) ? 0m : r.GetDecimal(1);
                    rep.ByUser.Add(new ShiftUserLine
                    {
                        UserId = uid ?? 0,
                        UserName = uid != null && users.TryGetValue(uid.Value, out var n) ? n : "-",
                        Amount = amt
                    });
                }
            }
        }

        return rep;
    }

    public List<Shift> ListShifts(int branchId, DateTime? from = null, DateTime? to = null)
    {
        var list = new List<Shift>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $@"
SELECT {SelectCols} FROM dbo.Shifts
WHERE BranchId=@b AND IsDeleted=0
  AND (@from IS NULL OR OpenedAt >= @from)
  AND (@to   IS NULL OR OpenedAt <  @to)
ORDER BY Id DESC;";
        cmd.Parameters.AddWithValue("@b", branchId);
        // Both bounds drop the time part, and to is moved to the next midnight with a strict
        // less-than. A to value at 15:30 therefore still includes every shift opened on that whole
        // day.
        cmd.Parameters.AddWithValue("@from", (object?)from?.Date ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@to", (object?)to?.Date.AddDays(1) ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }
}
