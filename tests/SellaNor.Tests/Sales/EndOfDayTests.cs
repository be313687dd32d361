/*
 * Covers end-of-day money handling on data built by SalesSetup.Create. It opens and closes a
 * shift, takes the X report and then Z with a transfer out of kiosk cash, and checks the fiche,
 * cancellation, table and dashboard reports. Each test creates its own sales company, rings up
 * bills through OrderService, then reads the same day back through ShiftService, ReportService,
 * CashMovementService and the dashboard services. The amounts follow from the setup prices these
 * tests rely on: Köfte 150, Kola 45 and Ayran 25.
 */
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Tests.Sales;

/// <summary>Shifts (ShiftCloseWindow), X/Z (RaporWindow), the report windows and the dashboards.</summary>
public class EndOfDayTests
{
    [Fact]
    public void A_shift_collects_the_day_s_payments_and_closes_with_the_counted_cash()
    {
        var s = SalesSetup.Create("SHIFT");
        var shifts = new ShiftService();
        // Shifts are looked up by branch and kiosk number.
        var kno = Session.CurrentKioskNo;
        Assert.Null(shifts.GetOpenShift(s.BranchId, kno));
        var shift = shifts.OpenShift(s.BranchId, kno, 500m, s.UserId);
        // Only one shift may be open per branch and kiosk, so a second open is refused.
        Assert.Throws<InvalidOperationException>(() => shifts.OpenShift(s.BranchId, kno, 0m, s.UserId));

        var orders = new OrderService();
        var o = s.OpenTable(0);
        s.Add(o, s.Kofte);
        s.Add(o, s.Kola);
        // Köfte 150 plus Kola 45 is 195, paid as 150 in cash and 45 by card.
        orders.SettleLines(o.Id, null, new[] { s.Pay(PaymentKind.Nakit, s.Cash.Id, 150m), s.Pay(PaymentKind.KrediKarti, s.Pos.Id, 45m) }, null, s.UserId);

        Assert.Equal(shift.Id, shifts.GetOpenShift(s.BranchId, kno)!.Id);
        var rep = shifts.GetReport(shift.Id);
        // Expected cash is the 500 opening float plus the 150 cash taken, which is 650; the 195
        // total also includes the card payment.
        Assert.Equal((500m, 150m, 650m, 195m), (rep.OpeningFloat, rep.CashCollected, rep.ExpectedCash, rep.Total));
        var byUser = Assert.Single(rep.ByUser);
        // All 195 is credited to the one user who settled the bill, and a real name replaces the
        // dash.
        Assert.Equal((s.UserId, 195m), (byUser.UserId, byUser.Amount));
        Assert.NotEqual("-", byUser.UserName);

        // The 640 counted against 650 expected is the 10 short that the note records.
        shifts.CloseShift(shift.Id, 640m, "10 TL eksik", s.UserId);
        Assert.Null(shifts.GetOpenShift(s.BranchId, kno));
        var closed = shifts.ListShifts(s.BranchId, DateTime.Today, DateTime.Today).Single(x => x.Id == shift.Id);
        Assert.Equal((ShiftStatus.Kapali, 640m, "10 TL eksik"), (closed.Status, closed.ClosingCounted!.Value, closed.Note));
        // A closed shift cannot be closed again.
        Assert.Throws<InvalidOperationException>(() => shifts.CloseShift(shift.Id, 640m, null, s.UserId));
    }

    [Fact]
    public void The_daily_report_is_taken_as_z_with_the_kiosk_cash_moved_to_the_branch_till()
    {
        var s = SalesSetup.Create("ZREP");
        var orders = new OrderService();
        var kiosk = new KioskService().EnsureForBranch(s.BranchId, 1, s.UserId);
        // A kiosk-scoped register; cash paid into it is what the Z transfer moves to the branch
        // till.
        var kioskCash = new CashRegisterService().Save(new CashRegister { Code = "KKASA", Name = "Kiosk Kasa", BranchId = s.BranchId,
            CurrencyId = s.CurrencyId, Scope = FinanceScope.Kiosk, KioskId = kiosk.Id, IsActive = true }, s.UserId);

        var o1 = s.OpenTable(0);
        s.Add(o1, s.Kofte);
        var ayran = s.Add(o1, s.Ayran);
        // Ayran becomes a treat and adds nothing to the bill; Kola becomes a treat and is then
        // cancelled, so it leaves both the bill and the treat total.
        orders.SetTreat(ayran.Id, true, s.UserId);
        var kola = s.Add(o1, s.Kola);
        orders.SetTreat(kola.Id, true, s.UserId);
        orders.CancelLine(kola.Id, s.UserId, true, "Yanlış sipariş");
        orders.SetCoverCount(o1.Id, 3, s.UserId);
        // The bill is the Köfte's 150 alone, paid in cash into the kiosk register.
        orders.SettleLines(o1.Id, null, new[] { s.Pay(PaymentKind.Nakit, kioskCash.Id, 150m) }, null, s.UserId);
        var o2 = s.OpenTable(1);
        s.Add(o2, s.Kola);
        orders.SettleLines(o2.Id, null, new[] { s.Pay(PaymentKind.KrediKarti, s.Pos.Id, 45m) }, null, s.UserId);
        var open = s.OpenTable(2);
        // This third table stays open and is left out of the X figures.
        s.Add(open, s.Ayran);

        // X report (RaporWindow.Load).
        var x = new ReportService().GetDailyReport(s.BranchId, DateTime.Today);
        // Sales are 150 plus the 45 card bill, 195 over two fiches from two orders.
        Assert.Equal((195m, 2, 2), (x.SalesTotal, x.FisCount, x.OrderCount));
        Assert.Equal(150m, x.Payments.Single(p => p.Kind == PaymentKind.Nakit).Amount);
        Assert.Equal(45m, x.Payments.Single(p => p.Kind == PaymentKind.KrediKarti).Amount);
        var kdv = Assert.Single(x.Kdv);
        // A single rate of 10 covers the whole 195 once net and tax are added together.
        Assert.Equal((10m, 195m), (kdv.Rate, kdv.Matrah + kdv.Tax));
        // Only the Ayran's 25 counts as a treat.
        Assert.Equal(25m, x.TreatTotal);
        Assert.Equal(150m, x.CashBalances.Single(b => b.CashRegisterId == kioskCash.Id).Balance);
        Assert.Single(new OrderService().GetUnpaidTables(s.BranchId));

        // Z with transfer: the window's default is the kiosk registers' cash.
        var kioskIds = new CashRegisterService().GetAll().Where(k => k.BranchId == s.BranchId && k.Scope == FinanceScope.Kiosk).Select(k => k.Id).ToHashSet();
        var periodCash = new CashMovementService().GetBalances(s.BranchId).Where(b => kioskIds.Contains(b.CashRegisterId)).Sum(b => b.Balance);
        Assert.Equal(150m, periodCash);
        var rs = new ReportService();
        // Transferring 151 exceeds the 150 of kiosk cash and is refused.
        Assert.Throws<InvalidOperationException>(() => rs.TakeZWithTransfer(x, s.BranchId, 151m, s.Cash.Id, s.Pos.Id, s.UserId));
        // Moving exactly the kiosk balance empties the kiosk register into the branch till.
        rs.TakeZWithTransfer(x, s.BranchId, periodCash, s.Cash.Id, s.Pos.Id, s.UserId);
        var bal = new CashMovementService().GetBalances(s.BranchId);
        Assert.Equal(0m, bal.Single(b => b.CashRegisterId == kioskCash.Id).Balance);
        Assert.Equal(150m, bal.Single(b => b.CashRegisterId == s.Cash.Id).Balance);
        // A further Z call after this one is refused.
        Assert.Throws<InvalidOperationException>(() => rs.TakeZWithTransfer(x, s.BranchId, 0m, s.Cash.Id, null, s.UserId));

        var z = Assert.Single(rs.GetZReportList(s.BranchId, null, DateTime.Today, DateTime.Today));
        // The Z row keeps the X figures and the session's kiosk number.
        Assert.Equal((195m, 2, Session.CurrentKioskNo), (z.SalesTotal, z.FisCount, z.KioskNo));
        Assert.NotNull(rs.GetLastZTakenAt(s.BranchId, null));
        // After Z the day's closed bills are locked; the open one still takes changes.
        Assert.True(orders.IsZLocked(o1.Id));
        Assert.Throws<InvalidOperationException>(() => orders.SetOrderNote(o1.Id, "geç not", s.UserId));
        orders.SetOrderNote(open.Id, "devreden masa", s.UserId);
    }

    [Fact]
    public void Report_windows_and_dashboards_show_the_day_s_fiches_cancellations_tables_and_money()
    {
        var s = SalesSetup.Create("REPS");
        var orders = new OrderService();
        var o1 = s.OpenTable(0);
        var kofte = s.Add(o1, s.Kofte);
        // Taking 10 off the 150 Köfte leaves 140, which the 100 cash and 40 card settle.
        orders.SetLineDiscount(kofte.Id, 10m, s.UserId);
        var kola = s.Add(o1, s.Kola);
        orders.SendToKitchen(o1.Id, s.UserId);
        // The Kola was already sent; cancelling it with the flag false records it as Fire, sets
        // the fire quantity to 1 and takes its stock to -1.
        orders.CancelLine(kola.Id, s.UserId, false, "Döküldü");
        orders.SetCoverCount(o1.Id, 2, s.UserId);
        orders.SettleLines(o1.Id, null, new[] { s.Pay(PaymentKind.Nakit, s.Cash.Id, 100m), s.Pay(PaymentKind.KrediKarti, s.Pos.Id, 40m) }, null, s.UserId);
        var open = s.OpenTable(1);
        s.Add(open, s.Ayran);
        orders.SetCoverCount(open.Id, 4, s.UserId);
        var today = DateTime.Today;
        var rs = new ReportService();

        var fiche = Assert.Single(rs.GetFicheReport(s.BranchId, today, today));
        // The fiche shows the discounted 140, the zone, the table and the 10 discount.
        Assert.Equal((140m, o1.Code, "Salon", s.Table(0).Code, 10m), (fiche.Total, fiche.OrderCode, fiche.ZoneName, fiche.TableCodes, fiche.Discount));
        Assert.Contains("Nakit", fiche.Payments);
        Assert.NotEqual("", fiche.CashierName);
        Assert.Equal(1m, rs.GetDailyReport(s.BranchId, today).FireQty);
        Assert.Equal(-1m, new StockService().GetBalances(s.BranchId, s.Warehouse.Id).Single(b => b.ProductId == s.Kola.Id).Qty);
        var cancel = Assert.Single(rs.GetCancellationReport(s.BranchId, today, today));
        Assert.Equal(("Kola", 45m, "Döküldü", "Fire"), (cancel.ProductName, cancel.Amount, cancel.Reason, cancel.Disposition));

        var live = rs.GetTableLiveStatus(s.BranchId, s.Zone.Id);
        // The zone has four tables; the open one shows its 25 Ayran and 4 covers, and the paid one
        // is free again.
        Assert.Equal(4, live.Count);
        var busy = live.Single(r => r.TableCode == s.Table(1).Code);
        Assert.Equal(("Dolu", open.Code, 4, 25m), (busy.State, busy.OrderCode, busy.Covers, busy.Total));
        Assert.Equal("Boş", live.Single(r => r.TableCode == s.Table(0).Code).State);
        var hist = rs.GetTableHistory(s.BranchId, s.Zone.Id, today, today).Single(r => r.TableCode == s.Table(0).Code);
        // The paid table's history holds one bill of 140 with 2 covers.
        Assert.Equal((1, 140m, 2), (hist.AdisyonCount, hist.Revenue, hist.Covers));

        var money = rs.GetKioskMoney(s.BranchId, Session.CurrentKioskNo, today, today);
        Assert.Equal((100m, 40m, 1), (money.Nakit, money.KrediKarti, money.FisCount));

        var boss = new BossDashboardService().Get(today, today, s.BranchId);
        // The average ticket is 140 revenue over one fiche; the one cancellation and the one open
        // table are counted too.
        Assert.Equal((140m, 1, 140m, 1, 1), (boss.Revenue, boss.FisCount, boss.AvgTicket, boss.CancelCount, boss.OpenTables));
        Assert.Equal((100m, 40m, 10m), (boss.Nakit, boss.Kart, boss.Discount));
        var dash = new DashboardService().Get(s.BranchId, today);
        Assert.Equal((140m, 1, 100m, 40m), (dash.SalesTotal, dash.AdisyonCount, dash.Nakit, dash.Kart));
        // The till total is the 100 cash alone, without the card money.
        Assert.Equal(100m, dash.KasaTotal);
        // Köfte leads the top-product list.
        Assert.Equal("Köfte", dash.TopProducts.First().Name);
    }
}
