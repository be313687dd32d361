/*
 * Builds the daily X/Z figures, records Z reports and answers the report tab's queries, all with
 * parameterised SQL against the company database. Each date filter turns stored UTC columns into
 * local time in SQL through the shared LocalDateExpr template. The result is then compared as a
 * DATE with the single day or the inclusive from–to range passed in, so times of day are ignored.
 * GetDailyReport fills an XZReport that SaveZ stores. TakeZWithTransfer plans kiosk cash and POS
 * transfers, then runs them and the transaction-aware SaveZ overload on one transaction, so they
 * commit or roll back together. Each query method opens its own connection and resolves user and
 * branch names from in-memory dictionaries rather than SQL joins.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>XZ / gün sonu raporu ve rapor sekmesi sorguları.
/// Tarih filtreleri UTC kolonlar yerel tarihe çevrilerek uygulanır.</summary>
public class ReportService
{
    /// <summary>UTC kolondan şubenin YEREL tarihini çeşitli sorgularda kullanmak için tek kaynak.</summary>
    private const string LocalDateExpr = "DATEADD(MINUTE, DATEDIFF(MINUTE, SYSUTCDATETIME(), SYSDATETIME()), {0})";

    /// <summary>
    /// Created with each ReportService instance and used only by GetDailyReport for the balance
    /// lists; TakeZWithTransfer makes its own service instances.
    /// </summary>
    private readonly CashMovementService _cash = new CashMovementService();
    private readonly BankMovementService _bank = new BankMovementService();
    private readonly PosMovementService _pos = new PosMovementService();
    private readonly MealVoucherMovementService _meal = new MealVoucherMovementService();

    /// <summary>
    /// Runs five queries on one connection, then appends balances from the movement services.
    /// Fiche, payment and VAT figures select by the fiche's local FicheDate. Waste selects by
    /// MoveDate and treats by the order's local ClosedAt, so each section picks its day from a
    /// different column.
    /// </summary>
    public XZReport GetDailyReport(int branchId, DateTime date)
    {
        var d = date.Date;
        // BranchName comes from the session's current branch, not from branchId, and is empty when
        // no branch is set.
        var r = new XZReport { Date = d, BranchName = Session.CurrentBranch?.Name ?? "" };
        using var c = Database.OpenCompany();

        using (var cmd = c.CreateCommand())
        {
            // The template's {0} is replaced with the column. DATEDIFF of SYSUTCDATETIME and
            // SYSDATETIME gives the server's current offset in minutes, for example 180 at UTC+3,
            // so a FicheDate of 22:30 UTC counts as 01:30 on the next local day. COUNT(1) counts
            // fiche rows while COUNT(DISTINCT OrderId) counts orders, so one order billed on two
            // fiches gives FisCount 2 and OrderCount 1. ISNULL keeps SalesTotal at 0 on an empty
            // day.
            cmd.CommandText = $"SELECT ISNULL(SUM(Total),0), COUNT(1), COUNT(DISTINCT OrderId) FROM dbo.ClFiches WHERE BranchId=@b AND IsDeleted=0 AND CAST({LocalDateExpr.Replace("{0}", "FicheDate")} AS DATE)=@d;";
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@d", d);
            using var rd = cmd.ExecuteReader();
            if (rd.Read()) { r.SalesTotal = rd.GetDecimal(0); r.FisCount = rd.GetInt32(1); r.OrderCount = rd.GetInt32(2); }
        }

        using (var cmd = c.CreateCommand())
        {
            // Sums payment amounts per PaymentKind over the day's non-deleted fiches. Kinds with
            // no payments return no row, so r.Payments only holds kinds that were used.
            cmd.CommandText = $"""
SELECT pl.Kind, SUM(pl.Amount) FROM dbo.PaymentLines pl JOIN dbo.ClFiches cf ON cf.Id=pl.ClFicheId
WHERE cf.BranchId=@b AND cf.IsDeleted=0 AND CAST({LocalDateExpr.Replace("{0}", "cf.FicheDate")} AS DATE)=@d GROUP BY pl.Kind;
""";
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@d", d);
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) r.Payments.Add(new ReportPay { Kind = (PaymentKind)rd.GetInt32(0), Amount = rd.GetDecimal(1) });
        }

        using (var cmd = c.CreateCommand())
        {
            // KDV kırılımı — satır bazlı TaxRate gruplaması.
            cmd.CommandText = $"""
SELECT cl.TaxRate, SUM(cl.Matrah), SUM(cl.TaxAmount) FROM dbo.ClFicheLines cl JOIN dbo.ClFiches cf ON cf.Id=cl.ClFicheId
WHERE cf.BranchId=@b AND cf.IsDeleted=0 AND CAST({LocalDateExpr.Replace("{0}", "cf.FicheDate")} AS DATE)=@d GROUP BY cl.TaxRate ORDER BY cl.TaxRate;
""";
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@d", d);
            // Each row is one tax rate with its summed base and tax. Rows come in ascending rate
            // order because of the ORDER BY.
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) r.Kdv.Add(new ReportKdv { Rate = rd.GetDecimal(0), Matrah = rd.GetDecimal(1), Tax = rd.GetDecimal(2) });
        }

        using (var cmd = c.CreateCommand())
        {
            // Fire = MovementType=7 stok hareketlerinin miktarı.
            cmd.CommandText = $"SELECT ISNULL(SUM(-Qty),0) FROM dbo.StockMovements WHERE BranchId=@b AND MovementType=7 AND CAST({LocalDateExpr.Replace("{0}", "MoveDate")} AS DATE)=@d;";
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@d", d);
            // SUM(-Qty) negates every quantity, so a movement with Qty -2 adds 2. ISNULL returns 0
            // when there are no such movements, which keeps the scalar non-null for the cast.
            r.FireQty = (decimal)cmd.ExecuteScalar()!;
        }

        using (var cmd = c.CreateCommand())
        {
            // İkram = ikram olarak işaretlenmiş silinmemiş satırların toplamı.
            cmd.CommandText = $"""
SELECT ISNULL(SUM(l.Qty*l.UnitPrice - l.DiscountAmount),0) FROM dbo.OrderLines l JOIN dbo.Orders o ON o.Id=l.OrderId
WHERE o.BranchId=@b AND l.IsTreat=1 AND l.IsDeleted=0 AND l.LineStatus<>4 AND CAST({LocalDateExpr.Replace("{0}", "o.ClosedAt")} AS DATE)=@d;
""";
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@d", d);
            // Each line adds Qty × UnitPrice minus its DiscountAmount, for example 3 × 40 − 20 =
            // 100. Lines with LineStatus 4 are excluded, and the day is the order's local ClosedAt
            // rather than a fiche date.
            r.TreatTotal = (decimal)cmd.ExecuteScalar()!;
        }

        // Kasa/banka/pos bakiyeleri (Z raporu aynı ekranda gösterir).
        r.CashBalances = _cash.GetBalances(branchId);
        // Bank and POS balances are requested with no branch argument, while cash and meal voucher
        // balances are requested for branchId.
        r.BankBalances = _bank.GetBalances();
        r.PosBalances = _pos.GetBalances();
        r.MealVoucherBalances = _meal.GetBalanceList(branchId);

        return r;
    }

    /// <summary>Z kaydını tek transaction içinde yazar; aynı gün aynı şube için ikinci Z denemesinde hata verir.</summary>
    public void SaveZ(XZReport rep, int branchId, int? userId)
    {
        // Opens its own connection and transaction, delegates to the overload, then commits. Any
        // exception rolls back and is rethrown, so a duplicate Z or a failed insert leaves no row
        // behind.
        using var c = Database.OpenCompany();
        using var tx = c.BeginTransaction();
        try { SaveZ(c, tx, rep, branchId, userId); tx.Commit(); }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Var olan bir transaction içinde Z yazar — test ve diğer tx-aware çağrılar için.</summary>
    public void SaveZ(SqlConnection c, SqlTransaction tx, XZReport rep, int branchId, int? userId)
    {
        // Counts existing Z rows for the branch and the report's date part on the caller's
        // transaction. If one exists, it throws InvalidOperationException before the insert runs.
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT COUNT(1) FROM dbo.ZReports WHERE BranchId=@b AND ReportDate=@d;";
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@d", rep.Date.Date);
            if ((int)cmd.ExecuteScalar()! > 0) throw new InvalidOperationException("Bu gün için Z raporu zaten alınmış.");
        }
        // Only SalesTotal and FisCount are stored from the report; payments, VAT and balances are
        // not saved. TakenAt is the server's UTC time, which GetLastZTakenAt and GetZReportList
        // read back later.
        using var save = c.CreateCommand();
        save.Transaction = tx;
        // KioskNo = bu cihaz.
        save.CommandText = "INSERT INTO dbo.ZReports (BranchId, ReportDate, SalesTotal, FisCount, TakenAt, CreatedBy, KioskNo) VALUES (@b,@d,@s,@f,SYSUTCDATETIME(),@by,@kno);";
        // Session.CurrentKioskNo is read at save time rather than taken from the report, so the
        // row records whichever kiosk the session is set to.
        save.Parameters.AddWithValue("@kno", Session.CurrentKioskNo);
        save.Parameters.AddWithValue("@b", branchId);
        save.Parameters.AddWithValue("@d", rep.Date.Date);
        save.Parameters.AddWithValue("@s", rep.SalesTotal);
        save.Parameters.AddWithValue("@f", rep.FisCount);
        // A null userId is written as DBNull, so CreatedBy stays NULL.
        save.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        save.ExecuteNonQuery();
    }

    /// <summary>Şubenin KIOSK kapsamlı kasa/POS bakiyelerini verilen hedef kasa/POS'a aktarır,
    /// ardından Z kaydını atar. Tek transaction: aktarım başarısızsa Z da yazılmaz,
    /// Z yazılamazsa aktarım geri alınır — tam/sıfır.
    /// Mevcut kayıtlara dokunulmaz, yalnız aktarım hareketleri yazılır.</summary>
    public void TakeZWithTransfer(XZReport rep, int branchId,
        decimal cashTransfer, int? targetCashId, int? targetPosId, int? userId)
    {
        // Checks for an existing Z on a separate short-lived connection before any balances are
        // read, so a second Z fails before transfers are planned. SaveZ repeats the same check
        // inside the transaction.
        using (var preCheck = Database.OpenCompany())
        using (var cmd = preCheck.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(1) FROM dbo.ZReports WHERE BranchId=@b AND ReportDate=@d;";
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@d", rep.Date.Date);
            if ((int)cmd.ExecuteScalar()! > 0)
                throw new InvalidOperationException("Bu gün için Z raporu zaten alınmış.");
        }

        // Transfers are first planned into two lists from balances read outside the transaction.
        // They are only executed once the transaction further down is open.
        var cashSvc = new CashMovementService();
        var posSvc = new PosMovementService();
        var cashTransfers = new List<(int from, int to, decimal amt)>();
        if (targetCashId != null)
        {
            int tc = targetCashId.Value;
            // A requested amount of 0.005 or less counts as zero, so no cash moves. The same
            // half-cent tolerance is used in the checks that follow.
            if (cashTransfer > 0.005m)
            {
                // Yalnız aynı şubedeki KIOSK kapsamlı kasalardan (hedef hariç) devret.
                var kioskCashIds = new CashRegisterService().GetAll(false)
                    .Where(k => k.BranchId == branchId && k.Scope == FinanceScope.Kiosk && k.Id != tc)
                    .Select(k => k.Id).ToHashSet();
                // Sources are this branch's kiosk-scoped registers other than the target, with a
                // positive balance. They are ordered largest first, so bigger balances are drawn
                // before smaller ones.
                var cashSrc = cashSvc.GetBalances(branchId)
                    .Where(b => kioskCashIds.Contains(b.CashRegisterId) && b.Balance > 0)
                    .OrderByDescending(b => b.Balance).ToList();
                // İstenen devir, KIOSK kasalarındaki devredilebilir nakitten fazla olamaz.
                decimal avail = cashSrc.Sum(b => b.Balance);
                // A request above the summed positive balances plus the tolerance throws before
                // anything is written. For example, balances 100 and 80 give avail 180, so 180.004
                // passes and 181 throws.
                if (cashTransfer > avail + 0.005m)
                    throw new InvalidOperationException(
                        $"Devredilecek nakit ({cashTransfer:N2}), KIOSK kasalarındaki devredilebilir nakitten ({avail:N2}) fazla olamaz.");
                // Each source gives the smaller of its balance and what is still needed. With
                // balances 100 and 80 and a request of 150, the first register sends 100, the
                // second 50, and the loop stops once left is 0.005 or less.
                decimal left = cashTransfer;
                foreach (var b in cashSrc)
                {
                    if (left <= 0.005m) break;
                    var amt = Math.Min(b.Balance, left);
                    cashTransfers.Add((b.CashRegisterId, tc, amt));
                    left -= amt;
                }
            }
        }
        var posTransfers = new List<(int from, int to, decimal amt)>();
        if (targetPosId != null)
        {
            int tp = targetPosId.Value;
            // Yalnız KIOSK kapsamlı POS'lardan devret (nakitle simetrik kapsam).
            var kioskPosIds = new PosService().GetAll(false)
                .Where(p => p.BranchId == branchId && p.Scope == FinanceScope.Kiosk && p.Id != tp)
                .Select(p => p.Id).ToHashSet();
            // POS has no requested amount. Every kiosk-scoped POS of the branch except the target
            // sends its whole positive balance. GetBalances is called unfiltered, so kioskPosIds
            // is what limits it to this branch.
            foreach (var b in posSvc.GetBalances().Where(b => kioskPosIds.Contains(b.PosId) && b.Balance > 0).ToList())
                posTransfers.Add((b.PosId, tp, b.Balance));
        }

        // Cash transfers run first, then POS transfers, then the Z insert, all on this connection
        // and transaction. A failure at any step rolls back every earlier transfer, and the
        // exception is rethrown.
        using var c = Database.OpenCompany();
        using var tx = c.BeginTransaction();
        try
        {
            foreach (var t in cashTransfers) cashSvc.Transfer(c, tx, t.from, t.to, t.amt, "Z gün sonu nakit devri (KIOSK→Şube)", userId);
            foreach (var t in posTransfers) posSvc.Transfer(c, tx, t.from, t.to, t.amt, "Z gün sonu kart devri (KIOSK→Şube)", userId);
            // Because the Z row is written last, a duplicate found by SaveZ's own check still
            // undoes the transfers made above.
            SaveZ(c, tx, rep, branchId, userId);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Raporlar sekmesi — Fiş Raporu.
    /// Seçili şube+tarih aralığındaki fişler + her fişin ödeme tipleri tek satırda özet.</summary>
    public List<FicheReportRow> GetFicheReport(int branchId, DateTime from, DateTime to)
    {
        // Rows are built in two passes, each on its own connection. Payments are first grouped per
        // fiche, then fiches are read and matched to them by Id. The user dictionary maps Id to
        // full name for waiter and cashier lookup, and LINQ ToDictionary throws if two users share
        // an Id.
        var rows = new List<FicheReportRow>();
        // Kullanıcılar genel havuz (UserService.GetAll — tüm şirkette ortak, şube filtresi yok).
        var userNames = new UserService().GetAll().ToDictionary(u => u.Id, u => u.FullName);
        // Looks the branch up among the current company's branches, falling back to the session
        // branch name and then to empty. Company Id 0 is used when no company is set.
        var branchName = new BranchService().GetByCompany(Session.CurrentCompany?.Id ?? 0, false).FirstOrDefault(b => b.Id == branchId)?.Name ?? (Session.CurrentBranch?.Name ?? "");
        // Both queries use localFiche, so fiches and their payments are selected with the same
        // local-date window.
        var localFiche = string.Format(LocalDateExpr, "f.FicheDate");
        // Ödeme tiplerini tek seferde toplu çek (N+1 önlemi).
        var payByFiche = new Dictionary<int, List<string>>();
        using (var c = Database.OpenCompany())
        using (var cmd = c.CreateCommand())
        {
            // from and to are reduced to dates and BETWEEN is inclusive, so passing the same day
            // for both selects that whole local day.
            cmd.CommandText = $"""
SELECT p.ClFicheId, p.Kind, SUM(p.Amount) AS Amt
FROM dbo.PaymentLines p JOIN dbo.ClFiches f ON f.Id=p.ClFicheId
WHERE f.BranchId=@b AND f.IsDeleted=0 AND CAST({localFiche} AS DATE) BETWEEN @from AND @to
GROUP BY p.ClFicheId, p.Kind;
""";
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@from", from.Date);
            cmd.Parameters.AddWithValue("@to", to.Date);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int fid = rd.GetInt32(0);
                var kind = (PaymentKind)rd.GetInt32(1);
                var amt = rd.GetDecimal(2);
                if (!payByFiche.TryGetValue(fid, out var lst)) payByFiche[fid] = lst = new List<string>();
                // Each fiche gets one entry per payment kind: the kind's ToTr label followed by
                // the amount. N0 rounds to whole units with current-culture grouping, for example
                // 1250.60 shows as 1,251 under en-US. The entries are joined later with " + ".
                lst.Add($"{kind.ToTr()} {amt:N0}");
            }
        }
        using (var c = Database.OpenCompany())
        using (var cmd = c.CreateCommand())
        {
            // Fiches are inner-joined to orders, so a fiche with no matching order is not listed;
            // zone and customer are optional. Per-order subqueries supply table codes joined by ",
            // ", the summed line discounts, and the gross value of treat lines. Both sums skip
            // deleted lines and lines with LineStatus 4.
            cmd.CommandText = $"""
SELECT f.Id, f.Code, f.Total, cu.Name AS CustomerName, f.CreatedBy AS CashierId, {localFiche} AS LocalDate,
       o.Code AS OrderCode, z.Name AS ZoneName, o.CreatedBy AS WaiterId, o.DiscountAmount AS OrderDiscount,
       (SELECT STRING_AGG(t.Code, ', ') FROM dbo.OrderTables ot JOIN dbo.Tables t ON t.Id=ot.TableId WHERE ot.OrderId=o.Id) AS TableCodes,
       (SELECT ISNULL(SUM(l.DiscountAmount),0) FROM dbo.OrderLines l WHERE l.OrderId=o.Id AND l.IsDeleted=0 AND l.LineStatus<>4) AS LineDiscount,
       (SELECT ISNULL(SUM(CASE WHEN l.IsTreat=1 THEN l.Qty*l.UnitPrice ELSE 0 END),0) FROM dbo.OrderLines l WHERE l.OrderId=o.Id AND l.IsDeleted=0 AND l.LineStatus<>4) AS TreatTotal
FROM dbo.ClFiches f
JOIN dbo.Orders o ON o.Id=f.OrderId
LEFT JOIN dbo.Zones z ON z.Id=o.ZoneId
LEFT JOIN dbo.Customers cu ON cu.Id=f.CustomerId
WHERE f.BranchId=@b AND f.IsDeleted=0 AND CAST({localFiche} AS DATE) BETWEEN @from AND @to
ORDER BY f.FicheDate DESC;
""";
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@from", from.Date);
            cmd.Parameters.AddWithValue("@to", to.Date);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int fid = rd.GetInt32(0);
                // The waiter is the order's creator and the cashier is the fiche's creator. A NULL
                // id, or one missing from the dictionary, gives an empty name.
                var waiterId = rd["WaiterId"] as int?;
                var cashierId = rd["CashierId"] as int?;
                // Discount adds the order-level discount to the summed line discounts, for example
                // 15 + 10 = 25. Treat is gross Qty × UnitPrice with no line discount subtracted,
                // unlike the treat total in GetDailyReport. Payments is empty when the fiche has
                // no payment lines.
                rows.Add(new FicheReportRow
                {
                    FicheCode = rd.GetString(1),
                    Total = rd.GetDecimal(2),
                    CustomerName = rd["CustomerName"] as string ?? "",
                    Date = rd.GetDateTime(5),
                    OrderCode = rd["OrderCode"] as string ?? "",
                    ZoneName = rd["ZoneName"] as string ?? "",
                    TableCodes = rd["TableCodes"] as string ?? "",
                    Discount = (rd["OrderDiscount"] as decimal? ?? 0) + (rd["LineDiscount"] as decimal? ?? 0),
                    Treat = rd["TreatTotal"] as decimal? ?? 0,
                    BranchName = branchName,
                    WaiterName = waiterId != null && userNames.TryGetValue(waiterId.Value, out var wn) ? wn : "",
                    CashierName = cashierId != null && userNames.TryGetValue(cashierId.Value, out var cn) ? cn : "",
                    Payments = payByFiche.TryGetValue(fid, out var pays) ? string.Join(" + ", pays) : "",
                });
            }
        }
        return rows;
    }

    /// <summary>Raporlar sekmesi — İptaller.
    /// İptal edilen (LineStatus=4) kalemler: orijinal satır + modelden eklenen varyantlar (ParentLineId dolu) ayrı satırdır,
    /// yalnız orijinal (ParentLineId IS NULL) rapora girer.</summary>
    public List<CancelReportRow> GetCancellationReport(int branchId, DateTime from, DateTime to)
    {
        var rows = new List<CancelReportRow>();
        var userNames = new UserService().GetAll().ToDictionary(u => u.Id, u => u.FullName);
        // The cancel time is CancelledAt, or UpdatedAt when that is NULL. The same expression
        // drives the selected column, the date filter and the ordering.
        var localCancel = string.Format(LocalDateExpr, "ISNULL(l.CancelledAt, l.UpdatedAt)");
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // Products is left-joined, so a cancelled line with no matching product still appears with
        // an empty product name.
        cmd.CommandText = $"""
SELECT {localCancel} AS LocalDate, o.Code AS OrderCode, p.Name AS ProductName, l.Qty, l.UnitPrice, l.DiscountAmount,
       l.CancelReason, l.CancelledBy, l.ReturnedToStock,
       (SELECT STRING_AGG(t.Code, ', ') FROM dbo.OrderTables ot JOIN dbo.Tables t ON t.Id=ot.TableId WHERE ot.OrderId=o.Id) AS TableCodes
FROM dbo.OrderLines l
JOIN dbo.Orders o ON o.Id=l.OrderId
LEFT JOIN dbo.Products p ON p.Id=l.ProductId
WHERE o.BranchId=@b AND l.LineStatus=4 AND l.ParentLineId IS NULL
  AND CAST({localCancel} AS DATE) BETWEEN @from AND @to
ORDER BY ISNULL(l.CancelledAt, l.UpdatedAt) DESC;
""";
        cmd.Parameters.AddWithValue("@b", branchId);
        cmd.Parameters.AddWithValue("@from", from.Date);
        cmd.Parameters.AddWithValue("@to", to.Date);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var cancelledBy = rd["CancelledBy"] as int?;
            var returned = rd["ReturnedToStock"] as bool?;
            // Qty and UnitPrice go through Convert.ToDecimal, so those columns need not be
            // decimal. Amount is net of the line discount, for example 2 × 45 − 10 = 80.
            decimal q = Convert.ToDecimal(rd["Qty"]), up = Convert.ToDecimal(rd["UnitPrice"]);
            // Reason falls back to "Belirtilmedi" for NULL or blank text. Disposition maps
            // ReturnedToStock false to "Fire", true to "Stoğa İade" and NULL to "-".
            rows.Add(new CancelReportRow
            {
                Date = rd.GetDateTime(0),
                OrderCode = rd["OrderCode"] as string ?? "",
                ProductName = rd["ProductName"] as string ?? "",
                Qty = q,
                Amount = q * up - (rd["DiscountAmount"] as decimal? ?? 0),
                Reason = string.IsNullOrWhiteSpace(rd["CancelReason"] as string) ? "Belirtilmedi" : (string)rd["CancelReason"],
                CancelledByName = cancelledBy != null && userNames.TryGetValue(cancelledBy.Value, out var n) ? n : "",
                Disposition = returned == false ? "Fire" : (returned == true ? "Stoğa İade" : "-"),
                TableCodes = rd["TableCodes"] as string ?? "",
            });
        }
        return rows;
    }

    #region KioskRaporu

    /// <summary>Son Z alım zamanı — "son Z'den beri" penceresinin temeli.
    /// branchId=null tüm şirketin son Z'sine bakar; kioskNo verilirse yalnız o cihazın Z'leri,
    /// null ise tüm istasyonlarınki dikkate alınır.</summary>
    public DateTime? GetLastZTakenAt(int? branchId, int? kioskNo)
    {
        // Each null argument disables its filter through the "@x IS NULL OR" pattern. MAX over no
        // rows returns NULL, which arrives as DBNull, fails the DateTime pattern and yields null.
        // The value is the raw TakenAt, which SaveZ writes in UTC.
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT MAX(TakenAt) FROM dbo.ZReports WHERE (@b IS NULL OR BranchId=@b) AND (@kno IS NULL OR KioskNo=@kno);";
        cmd.Parameters.AddWithValue("@b", (object?)branchId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kno", (object?)kioskNo ?? DBNull.Value);
        var v = cmd.ExecuteScalar();
        return v is DateTime dt ? dt : null;
    }

    /// <summary>Bir kioska/şubeye ait fiş ödemelerinin (ClFiches+PaymentLines) ödeme tipine göre toplamları.
    /// sinceUtc verilirse o andan sonraki ödemeler, verilmezse yerel tarih aralığı esas alınır.</summary>
    public KioskMoneySnapshot GetKioskMoney(int? branchId, int? kioskNo, DateTime from, DateTime to, DateTime? sinceUtc = null)
    {
        // LastZAt is looked up with the same branch and kiosk filters, on a separate connection,
        // before the money query runs.
        var snap = new KioskMoneySnapshot { LastZAt = GetLastZTakenAt(branchId, kioskNo) };
        var localPay = string.Format(LocalDateExpr, "p.PayDate");
        // With sinceUtc, the raw UTC PayDate must be strictly later than that instant and the date
        // range is not used. Otherwise PayDate is converted to local time and its date must fall
        // within from–to inclusive. All five parameters are always bound, whichever condition ends
        // up in the text.
        var dateCond = sinceUtc != null ? "p.PayDate > @since" : "CAST(" + localPay + " AS DATE) BETWEEN @from AND @to";
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // ClFiches.KioskNo'ya göre filtrele (fişin yazıldığı cihaz).
        cmd.CommandText = $"""
SELECT p.Kind, SUM(p.Amount) AS Amt, COUNT(DISTINCT f.Id) AS Fis
FROM dbo.PaymentLines p
JOIN dbo.ClFiches f ON f.Id = p.ClFicheId
WHERE f.IsDeleted=0 AND (@b IS NULL OR f.BranchId=@b) AND (@kno IS NULL OR f.KioskNo=@kno) AND {dateCond}
GROUP BY p.Kind;
""";
        cmd.Parameters.AddWithValue("@b", (object?)branchId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kno", (object?)kioskNo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@from", from.Date);
        cmd.Parameters.AddWithValue("@to", to.Date);
        cmd.Parameters.AddWithValue("@since", (object?)sinceUtc ?? DBNull.Value);
        // FisCount becomes the largest per-kind distinct fiche count, not a sum across kinds. For
        // example, 3 cash fiches and 5 card fiches give 5, and a fiche paid partly by cash and
        // partly by card appears in both groups.
        int maxPerKind = 0;
        using (var rd = cmd.ExecuteReader())
            while (rd.Read())
            {
                var kind = (PaymentKind)rd.GetInt32(0);
                // A NULL sum reads as 0 and a NULL count as 0, so one odd group cannot stop the
                // read.
                var amt = rd.IsDBNull(1) ? 0m : rd.GetDecimal(1);
                var n = rd.IsDBNull(2) ? 0 : rd.GetInt32(2);
                maxPerKind = Math.Max(maxPerKind, n);
                // Nakit is tested before IsCardType, and every card-type kind is added into
                // KrediKarti. A kind that matches none of these branches is left out of the
                // snapshot.
                if (kind == PaymentKind.Nakit) snap.Nakit += amt;
                else if (kind.IsCardType()) snap.KrediKarti += amt;
                else if (kind == PaymentKind.YemekCeki) snap.YemekCeki += amt;
                else if (kind == PaymentKind.HavaleEft) snap.Havale += amt;
                else if (kind == PaymentKind.HediyeCeki) snap.HediyeCeki += amt;
                else if (kind == PaymentKind.PuanSadakat) snap.PuanSadakat += amt;
                else if (kind == PaymentKind.AcikHesap) snap.AcikHesap += amt;
            }
        snap.FisCount = maxPerKind;
        return snap;
    }
    #endregion

    /// <summary>Canlı masa durumu — aktif order'ı olanlar (Status=0) dolu, değilse bugün
    /// aktif rezervasyonu olanlar rezerve, hiçbiri değilse boş. Açılış zamanı yerel saate çevrilir.</summary>
    public List<TableLiveRow> GetTableLiveStatus(int? branchId, int? zoneId)
    {
        // Only active, non-deleted tables that join to a zone are listed. Waiter and branch names
        // are resolved from in-memory dictionaries keyed by Id.
        var rows = new List<TableLiveRow>();
        var userNames = new UserService().GetAll().ToDictionary(u => u.Id, u => u.FullName);
        var branchNames = new BranchService().GetByCompany(Session.CurrentCompany?.Id ?? 0, false)
            .ToDictionary(b => b.Id, b => b.Name);
        var localOpened = string.Format(LocalDateExpr, "oo.OpenedAt");
        var localResStart = string.Format(LocalDateExpr, "rv.StartTime");
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // OUTER APPLY picks at most one order per table, the most recently opened non-deleted one
        // with Status 0; tables without one get NULL order columns. Total skips treat lines, lines
        // with a ParentLineId, deleted lines and LineStatus 4 lines, and subtracts line discounts.
        // The reservation count compares the local start date with the server's local today and
        // excludes deleted reservations and statuses 4 and 5.
        cmd.CommandText = $"""
SELECT t.Code, t.Name AS TableName, z.Name AS ZoneName, t.BranchId, t.Seats,
       oo.OrderCode, {localOpened} AS OpenedLocal, oo.CoverCount, oo.WaiterId,
       (SELECT ISNULL(SUM(CASE WHEN l.IsTreat=1 OR l.ParentLineId IS NOT NULL THEN 0 ELSE l.Qty*l.UnitPrice - l.DiscountAmount END),0)
        FROM dbo.OrderLines l WHERE l.OrderId=oo.OrderId AND l.IsDeleted=0 AND l.LineStatus<>4) AS Total,
       (SELECT COUNT(1) FROM dbo.ReservationTables rt JOIN dbo.Reservations rv ON rv.Id=rt.ReservationId
          WHERE rt.TableId=t.Id AND rv.IsDeleted=0 AND rv.Status NOT IN (4,5)
            AND CAST({localResStart} AS DATE)=CAST(SYSDATETIME() AS DATE)) AS HasRes
FROM dbo.Tables t
JOIN dbo.Zones z ON z.Id=t.ZoneId
OUTER APPLY (
    SELECT TOP 1 o.Id AS OrderId, o.Code AS OrderCode, o.OpenedAt, o.CoverCount, o.CreatedBy AS WaiterId
    FROM dbo.OrderTables ot JOIN dbo.Orders o ON o.Id=ot.OrderId
    WHERE ot.TableId=t.Id AND o.Status=0 AND o.IsDeleted=0
    ORDER BY o.OpenedAt DESC
) oo
WHERE t.IsDeleted=0 AND t.IsActive=1 AND (@b IS NULL OR t.BranchId=@b) AND (@z IS NULL OR t.ZoneId=@z)
ORDER BY z.Name, t.Code;
""";
        cmd.Parameters.AddWithValue("@b", (object?)branchId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@z", (object?)zoneId ?? DBNull.Value);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // Columns are read by position: 5 is OrderCode, 6 the local opening time, 7
            // CoverCount, 9 Total and 10 HasRes. A non-NULL OrderCode is what marks the table
            // occupied, and each order field is only filled when occ is true.
            bool occ = !rd.IsDBNull(5);
            bool res = !rd.IsDBNull(10) && rd.GetInt32(10) > 0;
            var waiterId = rd["WaiterId"] as int?;
            // State gives an open order precedence over a reservation. Info is set only for
            // reserved tables that have no open order.
            rows.Add(new TableLiveRow
            {
                TableCode = rd.GetString(0),
                TableName = rd["TableName"] as string ?? "",
                ZoneName = rd["ZoneName"] as string ?? "",
                BranchName = branchNames.TryGetValue(rd.GetInt32(3), out var bn) ? bn : "",
                Seats = rd.IsDBNull(4) ? 0 : rd.GetInt32(4),
                State = occ ? "Dolu" : res ? "Rezerve" : "Boş",
                OrderCode = occ ? rd.GetString(5) : null,
                OpenedAt = occ && !rd.IsDBNull(6) ? rd.GetDateTime(6) : null,
                Covers = occ && !rd.IsDBNull(7) ? rd.GetInt32(7) : 0,
                Total = occ && !rd.IsDBNull(9) ? rd.GetDecimal(9) : 0m,
                WaiterName = occ && waiterId != null && userNames.TryGetValue(waiterId.Value, out var wn) ? wn : null,
                Info = res && !occ ? "Bugün rezervasyon var" : null,
            });
        }
        return rows;
    }

    /// <summary>Masa geçmişi — tarih aralığında kapanan adisyon sayısı/ciro/kişi sayısı + iptal sayısı + son kullanılma zamanı.</summary>
    public List<TableHistoryRow> GetTableHistory(int? branchId, int? zoneId, DateTime from, DateTime to)
    {
        var rows = new List<TableHistoryRow>();
        var branchNames = new BranchService().GetByCompany(Session.CurrentCompany?.Id ?? 0, false)
            .ToDictionary(b => b.Id, b => b.Name);
        // Adisyon, Revenue, Covers and LastUsed take non-deleted Status 1 orders whose local
        // ClosedAt date is in range. Revenue sums every non-deleted fiche of those orders, so an
        // order billed on two fiches adds both totals. Cancels count Status 2 orders by local
        // OpenedAt, with no IsDeleted filter.
        var localClosed = string.Format(LocalDateExpr, "o.ClosedAt");
        var localOpenedH = string.Format(LocalDateExpr, "o.OpenedAt");
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // Tables are filtered only on IsDeleted, so inactive tables are listed too. A table with
        // no use in the range shows zero counts and a NULL LastUsed. Rows sort by revenue, highest
        // first, then by zone and code.
        cmd.CommandText = $"""
SELECT t.Code, t.Name AS TableName, z.Name AS ZoneName, t.BranchId, t.Seats,
  (SELECT COUNT(1) FROM dbo.OrderTables ot JOIN dbo.Orders o ON o.Id=ot.OrderId
     WHERE ot.TableId=t.Id AND o.Status=1 AND o.IsDeleted=0 AND CAST({localClosed} AS DATE) BETWEEN @from AND @to) AS Adisyon,
  (SELECT ISNULL(SUM(f.Total),0) FROM dbo.OrderTables ot JOIN dbo.Orders o ON o.Id=ot.OrderId
     JOIN dbo.ClFiches f ON f.OrderId=o.Id AND f.IsDeleted=0
     WHERE ot.TableId=t.Id AND o.Status=1 AND o.IsDeleted=0 AND CAST({localClosed} AS DATE) BETWEEN @from AND @to) AS Revenue,
  (SELECT ISNULL(SUM(o.CoverCount),0) FROM dbo.OrderTables ot JOIN dbo.Orders o ON o.Id=ot.OrderId
     WHERE ot.TableId=t.Id AND o.Status=1 AND o.IsDeleted=0 AND CAST({localClosed} AS DATE) BETWEEN @from AND @to) AS Covers,
  (SELECT COUNT(1) FROM dbo.OrderTables ot JOIN dbo.Orders o ON o.Id=ot.OrderId
     WHERE ot.TableId=t.Id AND o.Status=2 AND CAST({localOpenedH} AS DATE) BETWEEN @from AND @to) AS Cancels,
  (SELECT MAX({localClosed}) FROM dbo.OrderTables ot JOIN dbo.Orders o ON o.Id=ot.OrderId
     WHERE ot.TableId=t.Id AND o.Status=1 AND o.IsDeleted=0 AND CAST({localClosed} AS DATE) BETWEEN @from AND @to) AS LastUsed
FROM dbo.Tables t
JOIN dbo.Zones z ON z.Id=t.ZoneId
WHERE t.IsDeleted=0 AND (@b IS NULL OR t.BranchId=@b) AND (@z IS NULL OR t.ZoneId=@z)
ORDER BY Revenue DESC, z.Name, t.Code;
""";
        cmd.Parameters.AddWithValue("@b", (object?)branchId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@z", (object?)zoneId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@from", from.Date);
        cmd.Parameters.AddWithValue("@to", to.Date);
        using var rd = cmd.ExecuteReader();
        // LastUsed is already local time, because MAX is taken over the converted expression.
        while (rd.Read())
            rows.Add(new TableHistoryRow
            {
                TableCode = rd.GetString(0),
                TableName = rd["TableName"] as string ?? "",
                ZoneName = rd["ZoneName"] as string ?? "",
                BranchName = branchNames.TryGetValue(rd.GetInt32(3), out var bn) ? bn : "",
                Seats = rd.IsDBNull(4) ? 0 : rd.GetInt32(4),
                AdisyonCount = rd.GetInt32(5),
                Revenue = rd.GetDecimal(6),
                Covers = rd.GetInt32(7),
                CancelCount = rd.GetInt32(8),
                LastUsed = rd.IsDBNull(9) ? null : rd.GetDateTime(9),
            });
        return rows;
    }

    /// <summary>Yalnızca geçmiş Z raporu kayıtları (ciro/fiş adedi gerçek, Gün Sonu'nda alındıysa).</summary>
    public List<ZReportRow> GetZReportList(int? branchId, int? kioskNo, DateTime from, DateTime to)
    {
        var rows = new List<ZReportRow>();
        var userNames = new UserService().GetAll().ToDictionary(u => u.Id, u => u.FullName);
        var branchNames = new BranchService().GetByCompany(Session.CurrentCompany?.Id ?? 0, false)
            .ToDictionary(b => b.Id, b => b.Name);
        // ReportDate is compared as stored, since SaveZ writes the report's date part. TakenAt is
        // converted from UTC to local time for display.
        var localTaken = string.Format(LocalDateExpr, "TakenAt");
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"""
SELECT Id, ReportDate, {localTaken} AS LocalTaken, BranchId, KioskNo, SalesTotal, FisCount, CreatedBy
FROM dbo.ZReports
WHERE ReportDate BETWEEN @from AND @to
  AND (@b IS NULL OR BranchId=@b)
  AND (@kno IS NULL OR KioskNo=@kno)
ORDER BY ReportDate DESC, BranchId, KioskNo;
""";
        cmd.Parameters.AddWithValue("@from", from.Date);
        cmd.Parameters.AddWithValue("@to", to.Date);
        cmd.Parameters.AddWithValue("@b", (object?)branchId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@kno", (object?)kioskNo ?? DBNull.Value);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var bid = rd.GetInt32(3);
            var createdBy = rd["CreatedBy"] as int?;
            // A branch missing from the current company's list is shown as "Şube" followed by its
            // Id. A NULL KioskNo is read as 1, and a NULL or unknown creator gives an empty name.
            rows.Add(new ZReportRow
            {
                Id = rd.GetInt32(0),
                BranchId = bid,
                BranchName = branchNames.TryGetValue(bid, out var bn) ? bn : $"Şube {bid}",
                ReportDate = rd.GetDateTime(1),
                TakenAt = rd.GetDateTime(2),
                KioskNo = rd.IsDBNull(4) ? 1 : rd.GetInt32(4),
                SalesTotal = rd.GetDecimal(5),
                FisCount = rd.GetInt32(6),
                TakenByName = createdBy != null && userNames.TryGetValue(createdBy.Value, out var n) ? n : "",
            });
        }
        return rows;
    }
}
