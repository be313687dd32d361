/*
 * Builds the dashboard figures for one branch and one local day. Sales totals, payment splits and
 * top products are queried over one company connection, while cash, customer, bank, expense, gift
 * card and loyalty figures come from other services. The finance, gift card and loyalty calls are
 * wrapped so that a failure there leaves those fields at their defaults instead of failing the
 * whole dashboard.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services;

public class DashboardService
{
    private static readonly string[] Palette = { "#37475A","#E8505B","#C9CDD6","#9AA7B5","#6C7A89","#F0B86E","#7FB069" };

    public DashboardData Get(int branchId, DateTime date)
    {
        var d = date.Date;
        var data = new DashboardData();
        using var conn = Database.OpenCompany();

        using (var sum = conn.CreateCommand())
        {
            // FicheDate is treated as a UTC time and shifted by the server's current
            // local-minus-UTC offset before its date is compared with the requested day. ISNULL
            // makes a day with no fiches return 0 rather than NULL.
            sum.CommandText = "SELECT ISNULL(SUM(Total),0), COUNT(DISTINCT OrderId) FROM dbo.ClFiches WHERE BranchId=@b AND CAST(DATEADD(MINUTE, DATEDIFF(MINUTE, SYSUTCDATETIME(), SYSDATETIME()), FicheDate) AS DATE)=@d;";
            sum.Parameters.AddWithValue("@b", branchId);
            sum.Parameters.AddWithValue("@d", d);
            using var r = sum.ExecuteReader();
            if (r.Read()) { data.SalesTotal = r.GetDecimal(0); data.AdisyonCount = r.GetInt32(1); }
        }

        using (var pay = conn.CreateCommand())
        {
            pay.CommandText = @"
SELECT pl.Kind, SUM(pl.Amount) FROM dbo.PaymentLines pl JOIN dbo.ClFiches cf ON cf.Id=pl.ClFicheId
WHERE cf.BranchId=@b AND CAST(DATEADD(MINUTE, DATEDIFF(MINUTE, SYSUTCDATETIME(), SYSDATETIME()), cf.FicheDate) AS DATE)=@d GROUP BY pl.Kind;";
            pay.Parameters.AddWithValue("@b", branchId);
            pay.Parameters.AddWithValue("@d", d);
            using var r = pay.ExecuteReader();
            while (r.Read())
            {
                // Cash goes to Nakit, any kind for which IsCardType is true goes to Kart, and
                // every other kind goes to Diger.
                var kind = (PaymentKind)r.GetInt32(0);
                var v = r.GetDecimal(1);
                if (kind == PaymentKind.Nakit) data.Nakit += v;
                else if (kind.IsCardType()) data.Kart += v;
                else data.Diger += v;
            }
        }

        // Average per distinct order, rounded to two places, and 0 when there were no orders; for
        // example, 1000 over 3 orders gives 333.33.
        data.Average = data.AdisyonCount > 0 ? Math.Round(data.SalesTotal / data.AdisyonCount, 2) : 0;
        data.KasaTotal = new CashMovementService().GetBalances(branchId).Sum(x => x.Balance);

        // Cari bakiyeleri (varsayılan para birimi) + banka + bugünkü gider.
        try
        {
            int defCur = new CurrencyService().GetDefaultId().GetValueOrDefault();
            var caris = new CariHareketService().GetBalances(null, null).Where(x => x.CurrencyId == defCur).ToList();
            data.Receivable = caris.Where(x => x.Balance > 0).Sum(x => x.Balance);
            data.Payable = Math.Abs(caris.Where(x => x.Balance < 0).Sum(x => x.Balance));
            data.BankTotal = new BankMovementService().GetBalances().Where(x => x.CurrencyId == defCur).Sum(x => x.Balance);
            data.TodayExpense = new ExpenseService().GetList(d, d).Sum(x => x.Amount);
        }
        catch { /* finans modülü henüz hareket üretmediyse kart sıfır kalır */ }

        // Hediye kartlarında kullanılmamış bakiye toplamı.
        try { data.GiftCardLiability = new GiftCardService().GetTotalLiability(); } catch { }
        // Toplam sadakat puan borcu.
        try { data.LoyaltyLiability = new LoyaltyService().GetTotalLiability(); } catch { }

        using (var top = conn.CreateCommand())
        {
            // Ranks up to six products by net line amount for orders closed that day. Net means
            // quantity less refunded quantity, times unit price, less discount; 3 sold and 1
            // refunded at 10 with a discount of 2 counts as 18. Child lines and treat lines are
            // left out, and rows with no product name group together and are shown as "-".
            top.CommandText = @"
SELECT TOP 6 p.Name, SUM((l.Qty - l.RefundedQty)*l.UnitPrice - l.DiscountAmount) AS Tutar
FROM dbo.OrderLines l JOIN dbo.Orders o ON o.Id=l.OrderId LEFT JOIN dbo.Products p ON p.Id=l.ProductId
WHERE o.BranchId=@b AND CAST(DATEADD(MINUTE, DATEDIFF(MINUTE, SYSUTCDATETIME(), SYSDATETIME()), o.ClosedAt) AS DATE)=@d AND l.IsDeleted=0 AND l.LineStatus<>4
  AND l.ParentLineId IS NULL AND l.IsTreat=0
GROUP BY p.Name ORDER BY Tutar DESC;";
            top.Parameters.AddWithValue("@b", branchId);
            top.Parameters.AddWithValue("@d", d);
            using var r = top.ExecuteReader();
            int i = 0;
            while (r.Read())
            {
                data.TopProducts.Add(new TopProduct
                {
                    Name = r.IsDBNull(0) ? "-" : r.GetString(0),
                    Amount = r.GetDecimal(1),
                    Color = Palette[i % Palette.Length],
                });
            }
        }
        var total = data.TopProducts.Sum(t => t.Amount);
        // Colors are set here by rank, and each product's share of the top-six sum is computed.
        // Amounts of 300 and 100 give shares of 75 and 25 percent, and a total of zero or less
        // gives 0 for every product.
        for (int i = 0; i < data.TopProducts.Count; i++)
        {
            data.TopProducts[i].Color = Palette[i % Palette.Length];
            data.TopProducts[i].Percent = total > 0 ? (double)(data.TopProducts[i].Amount / total) * 100.0 : 0;
        }

        return data;
    }
}
