/*
 * Builds one dashboard snapshot for a date range and branch by running a chain of SQL queries over
 * a single company connection and filling a BossDashboard. Sales totals, the payment split, the
 * branch comparison, the hourly and daily trends and the waiter, cashier and campaign rankings
 * come from fiches. Discounts and the product, table and zone rankings come from lines of closed
 * orders, dated by their closing day. Every dated filter converts stored timestamps with L before
 * casting to a date, and most commands get the same three parameters through the local P. Rank and
 * Bars then turn raw rows into bar widths relative to the largest value.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>
/// Boss sunumu: seçilen tarih aralığı + şube için KPI'lar, saat/gün trendi ve sıralamalar.
/// Satış = kapanmış adisyon fişlerinden (ClFiches); iade = negatif fişler.
/// </summary>
public class BossDashboardService
{
    /// <summary>
    /// Rank gives colours by row position, wrapping around, so the eighth row reuses the first
    /// colour.
    /// </summary>
    private static readonly string[] Palette =
        ["#E8505B", "#F0B86E", "#7FB069", "#37475A", "#6C7A89", "#9AA7B5", "#C9CDD6"];

    // SQL DATETIME sunucu zamanında (UTC); metin sorgularıyla (CAST/DATEPART) karşılaştırmadan
    // önce yerel saate çevrilmeli — yoksa saat/gün kırılımları 3 saat kayıyor.
    private static string L(string col) => "DATEADD(MINUTE, DATEDIFF(MINUTE, SYSUTCDATETIME(), SYSDATETIME()), " + col + ")";

    /// <summary>
    /// Both ends of the range are whole, inclusive days, and a branchId of 0 means all branches.
    /// </summary>
    public BossDashboard Get(DateTime from, DateTime to, int branchId)
    {
        // Dropping the time part lets BETWEEN on the date-cast columns include the whole last day.
        var f = from.Date; var t = to.Date;
        // The company database name is placed inside square brackets for cross-database joins, so
        // any closing bracket is doubled, and a null name becomes empty.
        string dbName = (AppConfig.DatabaseName ?? "").Replace("]", "]]");
        var d = new BossDashboard();

        using var c = Database.OpenCompany();

        // Each call adds fresh parameters to the given command, so every query gets its own @f, @t
        // and @b.
        void P(SqlCommand cmd)
        {
            cmd.Parameters.AddWithValue("@f", f);
            cmd.Parameters.AddWithValue("@t", t);
            cmd.Parameters.AddWithValue("@b", branchId);
        }

        string day = "CAST(" + L("cf.FicheDate") + " AS DATE)";

        using (var cmd = c.CreateCommand())
        {
            // Revenue sums only positive fiches, the count is distinct orders with a positive
            // fiche, and refunds are negative fiches made positive. Fiches +100 and +50 on one
            // order plus −20 give Revenue 150, FisCount 1 and RefundTotal 20.
            cmd.CommandText = $@"
SELECT ISNULL(SUM(CASE WHEN cf.Total>0 THEN cf.Total ELSE 0 END),0),
       COUNT(DISTINCT CASE WHEN cf.Total>0 THEN cf.OrderId END),
       ISNULL(SUM(CASE WHEN cf.Total<0 THEN -cf.Total ELSE 0 END),0)
FROM dbo.ClFiches cf
WHERE (@b=0 OR cf.BranchId=@b) AND {day} BETWEEN @f AND @t;";
            P(cmd);
            using var r = cmd.ExecuteReader();
            if (r.Read()) { d.Revenue = r.GetDecimal(0); d.FisCount = r.GetInt32(1); d.RefundTotal = r.GetDecimal(2); }
        }
        // The zero check avoids dividing by zero when no order had a positive fiche.
        d.AvgTicket = d.FisCount > 0 ? Math.Round(d.Revenue / d.FisCount, 2) : 0;

        using (var cmd = c.CreateCommand())                      // ödeme dağılımı
        {
            // Only positive payment lines are counted, and they are dated by their fiche's day.
            cmd.CommandText = $@"
SELECT pl.Kind, SUM(pl.Amount) FROM dbo.PaymentLines pl JOIN dbo.ClFiches cf ON cf.Id=pl.ClFicheId
WHERE (@b=0 OR cf.BranchId=@b) AND {day} BETWEEN @f AND @t AND pl.Amount>0 GROUP BY pl.Kind;";
            P(cmd);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var kind = (PaymentKind)r.GetInt32(0);
                decimal amt = r.GetDecimal(1);
                // Several kinds can land in the same bucket, so amounts are added rather than
                // assigned.
                if (kind == PaymentKind.Nakit) d.Nakit += amt;
                else if (kind.IsCardType()) d.Kart += amt;
                else d.Diger += amt;
            }
        }

        string closeDay = "CAST(" + L("o.ClosedAt") + " AS DATE)";
        // This is the net line value after refunded quantity and discount. Qty 3, RefundedQty 1,
        // UnitPrice 50 and Discount 10 give 2*50-10 = 90.
        string amount = "((l.Qty - l.RefundedQty)*l.UnitPrice - l.DiscountAmount)";
        // This is the shared filter for closed orders, taking only live, non-cancelled, top-level,
        // non-treat lines. Rank inserts joins just before the text "WHERE (@b=0", so that prefix
        // must stay exactly as written.
        string cond = $"FROM dbo.OrderLines l JOIN dbo.Orders o ON o.Id=l.OrderId\n" +
                      $"WHERE (@b=0 OR o.BranchId=@b) AND o.Status=1 AND {closeDay} BETWEEN @f AND @t\n" +
                      $"  AND l.IsDeleted=0 AND l.LineStatus<>{(int)OrderLineStatus.Iptal} AND l.ParentLineId IS NULL AND l.IsTreat=0";
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT ISNULL(SUM(l.DiscountAmount),0) " + cond + ";";
            P(cmd);
            d.Discount = (decimal)cmd.ExecuteScalar()!;
        }
        using (var cmd = c.CreateCommand())
        {
            // Cancelled top-level lines are dated by the order's opening day, and orders of any
            // status count.
            cmd.CommandText = "SELECT COUNT(1) FROM dbo.OrderLines l JOIN dbo.Orders o ON o.Id=l.OrderId\n" +
                              $"WHERE (@b=0 OR o.BranchId=@b) AND l.LineStatus={(int)OrderLineStatus.Iptal} AND {("CAST(" + L("o.OpenedAt") + " AS DATE)")} BETWEEN @f AND @t AND l.ParentLineId IS NULL;";
            P(cmd);
            d.CancelCount = (int)cmd.ExecuteScalar()!;
        }
        using (var cmd = c.CreateCommand())                      // aktif masa (şu an)
        {
            // This shows the current state, not the selected range, so only @b is bound.
            cmd.CommandText = "SELECT COUNT(DISTINCT ot.TableId) FROM dbo.OrderTables ot JOIN dbo.Orders o ON o.Id=ot.OrderId WHERE o.Status=0 AND o.IsDeleted=0 AND (@b=0 OR o.BranchId=@b);";
            cmd.Parameters.AddWithValue("@b", branchId);
            d.OpenTables = (int)cmd.ExecuteScalar()!;
        }

        using (var cmd = c.CreateCommand())                      // şube karşılaştırma
        {
            // ORDER BY 3 sorts branches by revenue, highest first. When the branch has no name in
            // the company database, the row shows the fallback label.
            cmd.CommandText = $@"
SELECT cf.BranchId, br.Name, ISNULL(SUM(CASE WHEN cf.Total>0 THEN cf.Total ELSE 0 END),0), COUNT(DISTINCT CASE WHEN cf.Total>0 THEN cf.OrderId END)
FROM dbo.ClFiches cf LEFT JOIN [{dbName}].dbo.CompanyBranches br ON br.Id=cf.BranchId
WHERE (@b=0 OR cf.BranchId=@b) AND {day} BETWEEN @f AND @t
GROUP BY cf.BranchId, br.Name ORDER BY 3 DESC;";
            P(cmd);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                d.Branches.Add(new BranchStat
                {
                    BranchId = r.GetInt32(0),
                    Name = r.IsDBNull(1) ? $"Şube {r.GetInt32(0)}" : r.GetString(1),
                    Revenue = r.GetDecimal(2),
                    FisCount = r.GetInt32(3)
                });
        }
        // dolu masayı şube başına ekle (şu an)
        using (var cmd = c.CreateCommand())
        {
            // This query has no branch or date filter, and counts are attached only to branches
            // already listed. A branch without fiches in the range keeps no open-table figure.
            cmd.CommandText = "SELECT o.BranchId, COUNT(DISTINCT ot.TableId) FROM dbo.OrderTables ot JOIN dbo.Orders o ON o.Id=ot.OrderId WHERE o.Status=0 AND o.IsDeleted=0 GROUP BY o.BranchId;";
            using var r = cmd.ExecuteReader();
            while (r.Read()) { var bs = d.Branches.FirstOrDefault(x => x.BranchId == r.GetInt32(0)); if (bs != null) bs.OpenTables = r.GetInt32(1); }
        }

        // Saatlik trend — verisi olmayan saatler 0 ile doldurulur
        string hour = $"DATEPART(HOUR, {L("cf.FicheDate")})";
        using (var cmd = c.CreateCommand())
        {
            // The hours are local and are summed across every day in the range. The count here
            // includes orders whose fiches are negative, unlike FisCount.
            cmd.CommandText = $@"
SELECT {hour}, ISNULL(SUM(CASE WHEN cf.Total>0 THEN cf.Total ELSE 0 END),0), COUNT(DISTINCT cf.OrderId)
FROM dbo.ClFiches cf WHERE (@b=0 OR cf.BranchId=@b) AND {day} BETWEEN @f AND @t
GROUP BY {hour};";
            P(cmd);
            var map = new Dictionary<int, (decimal, int)>();
            using (var r = cmd.ExecuteReader())
                while (r.Read()) map[r.GetInt32(0)] = (r.GetDecimal(1), r.GetInt32(2));
            // Hours with no rows get the default pair (0, 0), so the chart always has 24 points.
            for (int h = 0; h < 24; h++)
            {
                map.TryGetValue(h, out var v);
                d.Hourly.Add(new TrendPoint { Label = h.ToString("00"), Value = v.Item1, Count = v.Item2 });
            }
            Bars(d.Hourly);
        }
        using (var cmd = c.CreateCommand())
        {
            // Only days that have fiches appear. Empty days are not filled in, unlike the hourly
            // series.
            cmd.CommandText = $@"
SELECT {day}, ISNULL(SUM(CASE WHEN cf.Total>0 THEN cf.Total ELSE 0 END),0), COUNT(DISTINCT cf.OrderId)
FROM dbo.ClFiches cf WHERE (@b=0 OR cf.BranchId=@b) AND {day} BETWEEN @f AND @t
GROUP BY {day} ORDER BY 1;";
            P(cmd);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                d.Daily.Add(new TrendPoint { Label = r.GetDateTime(0).ToString("dd.MM"), Value = r.GetDecimal(1), Count = r.GetInt32(2) });
            Bars(d.Daily);
        }

        d.TopProducts = Rank(c, P, $@"
SELECT TOP 10 pr.Name, ISNULL(SUM({amount}),0) amt, ISNULL(SUM(l.Qty - l.RefundedQty),0) qty
{cond} GROUP BY pr.Name", joinProduct: true);
        // Only orders with a table count. The OUTER APPLY that Rank adds credits each order to its
        // table with the lowest Id, and tables without a code are dropped.
        d.TopTables = Rank(c, P, $@"
SELECT TOP 10 ISNULL(tb.Name, tb.Code) nm, ISNULL(SUM({amount}),0) amt, COUNT(DISTINCT o.Id) qty
{cond} AND EXISTS (SELECT 1 FROM dbo.OrderTables ot WHERE ot.OrderId=o.Id)
  AND tb.Code IS NOT NULL GROUP BY ISNULL(tb.Name, tb.Code)", joinTable: true);
        d.TopZones = Rank(c, P, $@"
SELECT TOP 10 z.Name, ISNULL(SUM({amount}),0) amt, COUNT(DISTINCT o.Id) qty
{cond} GROUP BY z.Name", joinZone: true);

        // The amount is fixed at 0, so the ranking and bar widths use the line count.
        d.Cancelled = Rank(c, P, $@"
SELECT TOP 10 pr.Name, 0 amt, COUNT(1) qty
FROM dbo.OrderLines l JOIN dbo.Orders o ON o.Id=l.OrderId LEFT JOIN dbo.Products pr ON pr.Id=l.ProductId
WHERE (@b=0 OR o.BranchId=@b) AND l.LineStatus={(int)OrderLineStatus.Iptal} AND l.ParentLineId IS NULL
  AND CAST({L("o.OpenedAt")} AS DATE) BETWEEN @f AND @t
GROUP BY pr.Name", byAmount: false);
        // The value is refunded quantity times unit price, before any discount, for orders of any
        // status. The query already joins Products, so no extra join is asked for.
        d.Refunded = Rank(c, P, $@"
SELECT TOP 10 pr.Name, ISNULL(SUM(l.RefundedQty*l.UnitPrice),0) amt, ISNULL(SUM(l.RefundedQty),0) qty
FROM dbo.OrderLines l JOIN dbo.Orders o ON o.Id=l.OrderId LEFT JOIN dbo.Products pr ON pr.Id=l.ProductId
WHERE (@b=0 OR o.BranchId=@b) AND l.RefundedQty>0 AND l.ParentLineId IS NULL
  AND CAST({L("o.ClosedAt")} AS DATE) BETWEEN @f AND @t
GROUP BY pr.Name", joinProduct: false);
        // Sales are credited to the user who created the order. Grouping by full name merges users
        // who share a name, and orders with no matching user fall under 'Bilinmeyen'.
        d.Waiters = Rank(c, P, $@"
SELECT TOP 10 ISNULL(u.FullName, 'Bilinmeyen'), ISNULL(SUM(CASE WHEN cf.Total>0 THEN cf.Total ELSE 0 END),0) amt, COUNT(DISTINCT cf.OrderId) qty
FROM dbo.ClFiches cf JOIN dbo.Orders o ON o.Id=cf.OrderId LEFT JOIN [{dbName}].dbo.Users u ON u.Id=o.CreatedBy
WHERE (@b=0 OR cf.BranchId=@b) AND {day} BETWEEN @f AND @t
GROUP BY u.FullName");
        // Sales are credited to the user who created each fiche, and the count is fiches, not
        // orders.
        d.Cashiers = Rank(c, P, $@"
SELECT TOP 10 ISNULL(u.FullName, 'Bilinmeyen'), ISNULL(SUM(CASE WHEN cf.Total>0 THEN cf.Total ELSE 0 END),0) amt, COUNT(DISTINCT cf.Id) qty
FROM dbo.ClFiches cf LEFT JOIN [{dbName}].dbo.Users u ON u.Id=cf.CreatedBy
WHERE (@b=0 OR cf.BranchId=@b) AND {day} BETWEEN @f AND @t
GROUP BY u.FullName");
        // An order linked to several campaigns adds its fiche totals to each of them.
        d.CampaignSales = Rank(c, P, $@"
SELECT TOP 20 cmp.Name, ISNULL(SUM(CASE WHEN cf.Total>0 THEN cf.Total ELSE 0 END),0) amt, COUNT(DISTINCT cf.OrderId) qty
FROM dbo.OrderCampaigns oc
JOIN dbo.Campaigns cmp ON cmp.Id=oc.CampaignId
JOIN dbo.ClFiches cf ON cf.OrderId=oc.OrderId
WHERE (@b=0 OR cf.BranchId=@b) AND {day} BETWEEN @f AND @t
GROUP BY cmp.Name", byAmount: true);

        // Active campaigns are checked against the current time, not the selected range. With all
        // branches chosen, only the active flag and the start and end window are checked.
        var now = DateTime.Now;
        var camps = new CampaignService().GetAll(false);
        d.ActiveCampaigns = branchId > 0
            ? camps.Where(x => x.IsValidNow(branchId, now)).ToList()
            : camps.Where(x => x.IsActive && now >= x.StartDateTime && now <= x.EndDateTime).ToList();
        return d;
    }

    private static List<RankRow> Rank(SqlConnection c, Action<SqlCommand> p, string sql,
                                      bool joinProduct = false, bool joinTable = false, bool joinZone = false,
                                      bool byAmount = true)
    {
        if (joinProduct) sql = sql.Replace("WHERE (@b=0", "LEFT JOIN dbo.Products pr ON pr.Id=l.ProductId WHERE (@b=0");
        if (joinTable) sql = sql.Replace("WHERE (@b=0", "OUTER APPLY (SELECT TOP 1 t2.Name, t2.Code FROM dbo.OrderTables ot2 JOIN dbo.Tables t2 ON t2.Id=ot2.TableId WHERE ot2.OrderId=o.Id ORDER BY t2.Id) tb WHERE (@b=0");
        if (joinZone) sql = sql.Replace("WHERE (@b=0", "LEFT JOIN dbo.Zones z ON z.Id=o.ZoneId WHERE (@b=0");
        // TOP is applied after this ordering, so the rows kept are the ten with the highest amount
        // or count.
        sql += byAmount ? " ORDER BY amt DESC;" : " ORDER BY qty DESC;";

        var list = new List<RankRow>();
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = sql; p(cmd);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new RankRow
                {
                    Name = r.IsDBNull(0) ? "-" : r.GetString(0),
                    Amount = r.IsDBNull(1) ? 0 : Convert.ToDecimal(r.GetValue(1)),
                    Count = r.IsDBNull(2) ? 0 : Convert.ToInt32(r.GetValue(2)),
                });
        }
        decimal max = list.Count > 0 ? list.Max(x => x.Amount) : 0;
        int maxCount = list.Count > 0 ? list.Max(x => x.Count) : 0;
        for (int i = 0; i < list.Count; i++)
        {
            list[i].Color = Palette[i % Palette.Length];
            // Amounts 200, 150 and 50 give widths 100, 75 and 25. When the largest value is 0 or
            // lower, every width is 0.
            list[i].BarWidth = byAmount
                ? (max > 0 ? (double)(list[i].Amount / max) * 100 : 0)
                : (maxCount > 0 ? (double)list[i].Count / maxCount * 100 : 0);
        }
        return list;
    }

    private static void Bars(List<TrendPoint> pts)
    {
        // Each point's width is its value as a percentage of the largest value in the series, and
        // an empty or all-zero series gives widths of 0.
        decimal max = pts.Count > 0 ? pts.Max(x => x.Value) : 0;
        foreach (var pt in pts) pt.BarWidth = max > 0 ? (double)(pt.Value / max) * 100 : 0;
    }
}
