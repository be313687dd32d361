/*
 * Reads and writes the customer account ledger in dbo.CariHareketler. PostTx and AddManual insert
 * one row with the same INSERT and the shared Bind parameter mapping. PostTx runs on a caller's
 * open connection and transaction, so the row commits or rolls back with the caller's other
 * writes; AddManual validates the row and opens its own connection. GetExtract builds a statement
 * for one customer over a date range: per-currency balances before the range, then detail rows
 * that each carry a running balance in their own currency. GetBalances totals rows per customer
 * and currency, and GetRecent lists the latest rows across all customers.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;
using System.Data;

namespace SellaNor.Services;

/// <summary>CariHareketler hesap defteri — posting + ekstre/bakiye.</summary>
public class CariHareketService
{
    /// <summary>Cari hareket satırı kaydeder ve Id döner — açık tx içinde çağrılır.</summary>
    public static int PostTx(SqlConnection c, SqlTransaction tx, CariHareket h, int? userId)
    {
        using var cmd = c.CreateCommand();
        // SqlClient requires a command on a connection with an active transaction to be enlisted
        // in it; without this line ExecuteScalar throws instead of joining the caller's
        // transaction.
        cmd.Transaction = tx;
        cmd.CommandText = @"
INSERT INTO dbo.CariHareketler (BranchId, CustomerId, TxnDate, DocType, DocRefType, DocRefId, DocNo, Description, CurrencyId, Debt, Credit, ProjectId, CreatedBy)
OUTPUT INSERTED.Id
VALUES (@Br,@Cust,@Date,@Type,@RefT,@RefId,@No,@Desc,@Cur,@Debt,@Credit,@Prj,@By);";
        Bind(cmd, h, userId);
        // OUTPUT INSERTED.Id returns the new identity as the single scalar, and the cast expects
        // that column to be int.
        return (int)cmd.ExecuteScalar()!;
    }

    /// <summary>Elle cari hareketi (açılış bakiyesi, düzeltme vb.).</summary>
    public int AddManual(CariHareket h, int? userId)
    {
        // A CustomerId of 0 counts as no customer chosen.
        if (h.CustomerId == 0) throw new ArgumentException("Cari seçiniz.");
        if (h.Debt < 0 || h.Credit < 0) throw new ArgumentException("Borç/Alacak negatif olamaz.");
        // Both amounts must be non-negative and at least one must be positive, so Debt 0 with
        // Credit 0 is rejected, while a row with both positive still passes.
        if (h.Debt == 0 && h.Credit == 0) throw new ArgumentException("Borç veya Alacak giriniz.");
        // An unset date (the DateTime default) becomes the current local time, not UTC.
        if (h.TxnDate == default) h.TxnDate = DateTime.Now;
        // Runs on its own connection with no transaction, as a single autocommitted insert.
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"
INSERT INTO dbo.CariHareketler (BranchId, CustomerId, TxnDate, DocType, DocRefType, DocRefId, DocNo, Description, CurrencyId, Debt, Credit, ProjectId, CreatedBy)
OUTPUT INSERTED.Id
VALUES (@Br,@Cust,@Date,@Type,@RefT,@RefId,@No,@Desc,@Cur,@Debt,@Credit,@Prj,@By);";
        Bind(cmd, h, userId);
        return (int)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Maps the CariHareket fields onto the INSERT parameters shared by PostTx and AddManual.
    /// Nullable fields become DBNull so SQL stores NULL, and DocType is sent as its integer value.
    /// </summary>
    private static void Bind(SqlCommand cmd, CariHareket h, int? userId)
    {
        cmd.Parameters.AddWithValue("@Br", h.BranchId);
        cmd.Parameters.AddWithValue("@Cust", h.CustomerId);
        cmd.Parameters.AddWithValue("@Date", h.TxnDate);
        cmd.Parameters.AddWithValue("@Type", (int)h.DocType);
        cmd.Parameters.AddWithValue("@RefT", (object?)h.DocRefType ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@RefId", (object?)h.DocRefId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@No", (object?)h.DocNo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Desc", (object?)h.Description ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Cur", h.CurrencyId);
        cmd.Parameters.AddWithValue("@Debt", h.Debt);
        cmd.Parameters.AddWithValue("@Credit", h.Credit);
        cmd.Parameters.AddWithValue("@Prj", (object?)h.ProjectId ?? DBNull.Value);
        // A null userId stores no creator.
        cmd.Parameters.AddWithValue("@By", (object?)userId ?? DBNull.Value);
    }

    /// <summary>Cari ekstre: dönem başı devir (tüm dövizlerin net toplamı) + detay satırları.</summary>
    public (decimal opening, List<CariHareket> rows) GetExtract(int customerId, DateTime from, DateTime to)
    {
        var rows = new List<CariHareket>();
        // Exclusive upper bound at the midnight after to's date, so the whole last day is
        // included; e.g. to = 15 Mar 14:30 gives TxnDate < 16 Mar 00:00.
        var toEx = to.Date.AddDays(1);
        using var c = Database.OpenCompany();
        // Devir döviz bazında hesaplanır (runningBalance de dövize göre ayrı akar)
        var openings = new Dictionary<int, decimal>(); // dövizId → önceki bakiye
        using (var d = c.CreateCommand())
        {
            // Opening per currency is Debt minus Credit over every row strictly before from's
            // date; a currency with no earlier rows gets no entry.
            d.CommandText = "SELECT CurrencyId, ISNULL(SUM(Debt-Credit),0) FROM dbo.CariHareketler WHERE CustomerId=@c AND TxnDate < @from GROUP BY CurrencyId;";
            d.Parameters.AddWithValue("@c", customerId);
            d.Parameters.AddWithValue("@from", from.Date);
            using var dr = d.ExecuteReader();
            while (dr.Read()) openings[dr.GetInt32(0)] = dr.GetDecimal(1);
        }
        // The single opening figure adds the per-currency balances without any conversion; e.g.
        // 100 in one currency and -40 in another gives 60.
        decimal opening = openings.Values.Sum();
        // Copied so the running totals start from each currency's opening without changing
        // openings.
        var run = new Dictionary<int, decimal>(openings); // runningBalance per currency (starts at its opening)

        using (var cmd = c.CreateCommand())
        {
            // The configured database name is interpolated for the currency lookup. The LEFT JOINs
            // keep rows whose project or currency is missing, with null codes.
            cmd.CommandText = $@"
SELECT h.Id, h.TxnDate, h.DocType, h.DocNo, h.Description, h.Debt, h.Credit,
       p.Code AS PrjCode, h.CurrencyId, cur.Code AS CurCode
FROM dbo.CariHareketler h
LEFT JOIN dbo.Projects p ON p.Id = h.ProjectId
LEFT JOIN [{SellaNor.Helpers.AppConfig.DatabaseName}].dbo.Currencies cur ON cur.Id = h.CurrencyId
WHERE h.CustomerId=@c AND h.TxnDate >= @from AND h.TxnDate < @to
ORDER BY h.TxnDate, h.Id;";
            cmd.Parameters.AddWithValue("@c", customerId);
            cmd.Parameters.AddWithValue("@from", from.Date);
            cmd.Parameters.AddWithValue("@to", toEx);
            using var r = cmd.ExecuteReader();
            // Rows arrive ordered by date and then Id, which fixes the order in which running
            // balances build up.
            while (r.Read())
            {
                var x = new CariHareket
                {
                    Id = r.GetInt32(0),
                    TxnDate = r.GetDateTime(1),
                    DocType = (CariDocType)r.GetInt32(2),
                    DocNo = r.IsDBNull(3) ? null : r.GetString(3),
                    Description = r.IsDBNull(4) ? null : r.GetString(4),
                    Debt = r.GetDecimal(5),
                    Credit = r.GetDecimal(6),
                    ProjectCode = r.IsDBNull(7) ? null : r.GetString(7),
                    CurrencyId = r.GetInt32(8),
                    CurrencyCode = r.IsDBNull(9) ? null : r.GetString(9)
                };
                // A currency with no earlier history starts at 0, and the row's Net is added to
                // its own currency's total only; e.g. opening 100 in currency 1, then rows with
                // Net 30 and Net -50 give 130 and then 80, while a currency 2 row in between
                // leaves currency 1 untouched.
                var cur = run.TryGetValue(x.CurrencyId, out var rv) ? rv : 0m;
                cur += x.Net;
                run[x.CurrencyId] = cur;
                x.RunningBalance = cur; // döviz bazında yürüyen bakiye
                rows.Add(x);
            }
        }
        // An empty range returns an empty list, but opening is still computed.
        return (opening, rows);
    }

    /// <summary>Cari listesi (bakiye filtreli) — borçlu/alacaklı/sıfır.</summary>
    public List<CariBalance> GetBalances(DateTime? from = null, DateTime? to = null)
    {
        var list = new List<CariBalance>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // The inner join keeps only customers with ledger rows in the window, and a null from or
        // to disables that bound through the IS NULL checks. There is one row per customer and
        // currency. HAVING drops groups whose debt and credit sums are both zero, but keeps a
        // group where they are equal and nonzero.
        cmd.CommandText = $@"
SELECT c.Id, c.Code, c.Name, c.CustomerType, h.CurrencyId, cur.Code AS CurCode,
       SUM(h.Debt), SUM(h.Credit)
FROM dbo.Customers c
JOIN dbo.CariHareketler h ON h.CustomerId = c.Id
    AND (@from IS NULL OR h.TxnDate >= @from) AND (@to IS NULL OR h.TxnDate < @to)
LEFT JOIN [{SellaNor.Helpers.AppConfig.DatabaseName}].dbo.Currencies cur ON cur.Id = h.CurrencyId
WHERE c.IsDeleted = 0
GROUP BY c.Id, c.Code, c.Name, c.CustomerType, h.CurrencyId, cur.Code
HAVING SUM(h.Debt) <> 0 OR SUM(h.Credit) <> 0
ORDER BY c.Code, h.CurrencyId;";
        cmd.Parameters.AddWithValue("@from", (object?)from?.Date ?? DBNull.Value);
        // to becomes the exclusive next midnight, as in GetExtract.
        cmd.Parameters.AddWithValue("@to", (object?)to?.Date.AddDays(1) ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new CariBalance
            {
                CustomerId = r.GetInt32(0),
                Code = r.GetString(1),
                Name = r.GetString(2),
                TypeText = ((CustomerType)r.GetInt32(3)).ToTr(),
                CurrencyId = r.GetInt32(4),
                CurrencyCode = r.IsDBNull(5) ? null : r.GetString(5),
                Debt = r.GetDecimal(6),
                Credit = r.GetDecimal(7)
            });
        }
        return list;
    }

    /// <summary>Son girilen cari hareketler.</summary>
    public List<CariHareket> GetRecent(int take = 200)
    {
        var list = new List<CariHareket>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // TOP takes the row count as a parameter; newest date comes first, with Id breaking ties.
        // The inner join to Customers leaves out rows with no matching customer row.
        cmd.CommandText = @"
SELECT TOP (@n) h.Id, h.TxnDate, h.DocType, h.DocNo, h.Description, h.Debt, h.Credit, cu.Name, p.Code
FROM dbo.CariHareketler h
JOIN dbo.Customers cu ON cu.Id = h.CustomerId
LEFT JOIN dbo.Projects p ON p.Id = h.ProjectId
ORDER BY h.TxnDate DESC, h.Id DESC;";
        cmd.Parameters.AddWithValue("@n", take);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new CariHareket
            {
                Id = r.GetInt32(0),
                TxnDate = r.GetDateTime(1),
                DocType = (CariDocType)r.GetInt32(2),
                DocNo = r.IsDBNull(3) ? null : r.GetString(3),
                Description = r.IsDBNull(4) ? null : r.GetString(4),
                Debt = r.GetDecimal(5),
                Credit = r.GetDecimal(6),
                CustomerName = r.GetString(7),
                ProjectCode = r.IsDBNull(8) ? null : r.GetString(8)
            });
        }
        return list;
    }
}
