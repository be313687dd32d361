/*
 * Tests reservations with tags, gift cards, loyalty settings and campaigns, each on a fresh
 * SalesSetup company, calling the services directly and reading results back as the windows do.
 * The reservation test follows one booking from holding tables on the board, to an order opened on
 * them, to its cancellation. The gift card test checks that issuing posts money to the paying
 * instrument, and that redemption, exhaustion, cancellation and expiry change balance, status and
 * total liability. The loyalty test traces points earned and spent under saved rates. The campaign
 * test covers saving, duplicate codes, validity by date and branch, a 3-for-2 discount and soft
 * deletion.
 */
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Tests.Sales;

/// <summary>ReservationWindow/ReservationEditWindow, GiftCardWindow, LoyaltySettings/ReportWindow, CampaignWindow.</summary>
public class ReservationsGiftCardsLoyaltyCampaignsTests
{
    [Fact]
    public void A_tagged_reservation_holds_its_tables_on_the_board_until_the_guests_arrive()
    {
        var s = SalesSetup.Create("REZ");
        var tags = new ReservationTagService();
        // The code is saved in lower case and read back as "TERAS".
        var tag = tags.Save(new ReservationTag { Code = "teras", Name = "Teras", Color = "#00AA00", IsActive = true }, s.UserId);
        Assert.Contains(tags.GetAll(), t => t.Code == "TERAS");
        Assert.Contains(tags.GetAll(), t => t.Code == "VIP");   // seeded with the company

        var svc = new ReservationService();
        var start = DateTime.Today.AddHours(20);
        // Books 20:00–22:00 today on tables 0 and 1 for the real customer.
        var rez = svc.Save(new Reservation { BranchId = s.BranchId, ZoneId = s.Zone.Id, CustomerId = s.Customer.Id, TagId = tag.Id,
            Note = "Doğum günü", StartTime = start, EndTime = start.AddHours(2), PartySize = 6, Status = ReservationStatus.Onaylandi },
            new[] { s.Table(0).Id, s.Table(1).Id }, s.UserId);
        Assert.StartsWith("REZ", rez.Code);
        // An overlapping booking on a held table is refused; a back-to-back one is not.
        Assert.Throws<InvalidOperationException>(() => svc.Save(new Reservation { BranchId = s.BranchId, ZoneId = s.Zone.Id,
            CustomerId = s.Pa.Id, StartTime = start.AddHours(1), EndTime = start.AddHours(3), Status = ReservationStatus.Onaylandi },
            new[] { s.Table(1).Id }, s.UserId));
        // The window 20:30–21:00 lies inside the booking, so both tables are held; 22:00–23:00
        // starts exactly at its end and holds none, so a back-to-back booking does not clash.
        Assert.Equal(new[] { s.Table(0).Id, s.Table(1).Id }.OrderBy(x => x),
            svc.GetReservedTableIds(s.Zone.Id, start.AddMinutes(30), start.AddHours(1)).OrderBy(x => x));
        Assert.Empty(svc.GetReservedTableIds(s.Zone.Id, start.AddHours(2), start.AddHours(3)));

        // GetByDate brings in the tag's name and color, the customer's name and the booked tables.
        var day = Assert.Single(svc.GetByDate(s.Zone.Id, DateTime.Today));
        Assert.Equal(("Teras", "#00AA00", "Ayşe Yılmaz", 6), (day.TagName, day.TagColor, day.CustomerName, day.PartySize));
        Assert.Equal(2, day.TableIds.Count);
        // The board marks a held free table as Reserved, in the tag color and with the customer's
        // name, and the live status report shows "Rezerve".
        var cell = new TableBoardService().GetBoard(s.Zone.Id).Single(t => t.TableId == s.Table(0).Id);
        Assert.Equal((TableBoardStatus.Reserved, "#00AA00", "Ayşe Yılmaz"), (cell.Status, cell.TagColor, cell.ReservationCustomer));
        Assert.Equal("Rezerve", new ReportService().GetTableLiveStatus(s.BranchId, s.Zone.Id).Single(r => r.TableCode == s.Table(0).Code).State);

        // ReservationWindow.OpenOrder_Click: the bill opens on the booked tables, the booking is marked.
        var order = new OrderService().CreateOrder(s.BranchId, rez.ZoneId, rez.CustomerId, svc.GetTableIds(rez.Id), s.UserId, rez.Id);
        svc.SetStatus(rez.Id, ReservationStatus.Geldi, s.UserId);
        Assert.Equal(rez.Id, order.ReservationId);
        Assert.Equal(ReservationStatus.Geldi, svc.GetByDate(s.Zone.Id, DateTime.Today).Single().Status);
        // With an order open, the booked tables show Occupied rather than Reserved.
        Assert.All(new TableBoardService().GetBoard(s.Zone.Id).Where(t => t.TableId == s.Table(0).Id || t.TableId == s.Table(1).Id),
            t => Assert.Equal(TableBoardStatus.Occupied, t.Status));
        // A cancelled booking holds no tables over its own time window.
        svc.SetStatus(rez.Id, ReservationStatus.Iptal, s.UserId);
        Assert.Empty(svc.GetReservedTableIds(s.Zone.Id, start, start.AddHours(2)));
    }

    [Fact]
    public void Gift_cards_are_sold_redeemed_cancelled_and_counted_as_liability()
    {
        var s = SalesSetup.Create("GIFT");
        var gifts = new GiftCardService();
        // A gift card cannot be paid for with a meal voucher.
        Assert.Throws<ArgumentException>(() => gifts.Issue(50m, null, null, null, null, null, PaymentKind.YemekCeki, s.Voucher.Id, s.UserId));
        // A null code lets the service generate one, and the two cards get different codes.
        var a = gifts.Issue(100m, null, s.Customer.Id, DateTime.UtcNow.AddYears(1), null, "Doğum günü", PaymentKind.Nakit, s.Cash.Id, s.UserId);
        var b = gifts.Issue(60m, null, null, null, null, null, PaymentKind.KrediKarti, s.Pos.Id, s.UserId);
        Assert.NotEqual(a.Code, b.Code);
        Assert.Equal((100m, 100m, GiftCardStatus.Aktif, "Ayşe Yılmaz"), (a.InitialAmount, a.Balance, a.Status, a.CustomerName));
        // Sale money goes to the chosen instrument, 100 to the till and 60 to the POS, and both
        // card balances together (160) count as liability.
        Assert.Equal(100m, new CashMovementService().GetBalances(s.BranchId).Single(x => x.CashRegisterId == s.Cash.Id).Balance);
        Assert.Equal(60m, new PosMovementService().GetBalances().Single(x => x.PosId == s.Pos.Id).Balance);
        Assert.Equal(160m, gifts.GetTotalLiability());

        var o = s.OpenTable(0);
        s.Add(o, s.Kofte);
        // Köfte 150 is paid with the card's whole 100 plus 50 cash; at zero balance the card
        // becomes Bitti.
        new OrderService().SettleLines(o.Id, null, new[] { s.Pay(PaymentKind.HediyeCeki, a.Id, 100m), s.Pay(PaymentKind.Nakit, s.Cash.Id, 50m) }, null, s.UserId);
        var used = gifts.GetByCode(a.Code)!;
        Assert.Equal((0m, GiftCardStatus.Bitti), (used.Balance, used.Status));
        // A card that has been used cannot be cancelled.
        Assert.Throws<InvalidOperationException>(() => gifts.Cancel(a.Id, s.UserId));

        // Cancelling the unused 60 card removes it from liability, so 0 remains.
        gifts.Cancel(b.Id, s.UserId);
        Assert.Equal(GiftCardStatus.Iptal, gifts.GetById(b.Id)!.Status);
        Assert.Equal(0m, gifts.GetTotalLiability());
        // With false, only usable cards are listed and neither the Bitti nor the Iptal card
        // qualifies; the call without an argument returns both.
        Assert.Empty(gifts.GetAll(false));
        Assert.Equal(2, gifts.GetAll().Count);
        // Movements are newest first: the spending comes before the loading and records the order.
        Assert.Equal(new[] { GiftCardMovementType.Kullanim, GiftCardMovementType.Yukleme }, gifts.GetMovements(a.Id).Select(m => m.Type));
        Assert.Equal(o.Id, gifts.GetMovements(a.Id).First().OrderId);
        Assert.Equal((GiftCardMovementType.Iptal, 60m), (gifts.GetMovements(b.Id).First().Type, gifts.GetMovements(b.Id).First().Amount));

        // A card past its expiry date pays nothing.
        var expired = gifts.Issue(30m, null, null, DateTime.UtcNow.AddDays(-1), null, null, PaymentKind.Nakit, s.Cash.Id, s.UserId);
        var o2 = s.OpenTable(1);
        s.Add(o2, s.Ayran);
        Assert.Throws<InvalidOperationException>(() => new OrderService().SettleLines(o2.Id, null,
            new[] { s.Pay(PaymentKind.HediyeCeki, expired.Id, 25m) }, null, s.UserId));
        Assert.Equal(30m, gifts.GetById(expired.Id)!.Balance);
    }

    [Fact]
    public void Loyalty_settings_drive_earning_spending_balance_and_liability()
    {
        var s = SalesSetup.Create("LOY");
        var loyalty = new LoyaltyService();
        var initial = loyalty.GetSettings();
        Assert.False(initial.IsActive);
        // A zero RedeemRate is rejected on save.
        Assert.Throws<ArgumentException>(() => loyalty.SaveSettings(new LoyaltySettings { IsActive = true, EarnRate = 0.1m, RedeemRate = 0 }, s.UserId));
        loyalty.SaveSettings(new LoyaltySettings { IsActive = true, EarnRate = 0.05m, RedeemRate = 0.5m }, s.UserId);
        var set = loyalty.GetSettings();
        Assert.Equal((true, 0.05m, 0.5m), (set.IsActive, set.EarnRate, set.RedeemRate));

        // Earned through an open-account sale to the customer: 200 collected × 0.05 = 10 points.
        var orders = new OrderService();
        var o = s.OpenTable(0);
        s.Add(o, s.Kofte);
        s.Add(o, s.Kola);
        s.Add(o, s.Kola);
        // The bill is 150 + 45 + 45 = 240, paid as 200 cash and 40 open account; only the 200
        // earns, and 200 × 0.05 = 10 points.
        orders.SettleLines(o.Id, null, new[] { s.Pay(PaymentKind.Nakit, s.Cash.Id, 200m), s.Pay(PaymentKind.AcikHesap, null, 40m) }, s.Customer.Id, s.UserId);
        Assert.Equal(10m, loyalty.GetBalance(s.Customer.Id));
        // Liability is the lira value of the points: 10 × 0.5 = 5.
        Assert.Equal(5m, loyalty.GetTotalLiability());

        // Spent: PaymentWindow caps the amount at balance × RedeemRate = 5.00 TL.
        var o2 = s.OpenTable(1);
        s.Add(o2, s.Ayran);
        // This is the cap PaymentWindow applies, here 10 × 0.5 = 5.
        var max = Math.Round(loyalty.GetBalance(s.Customer.Id) * loyalty.GetSettings().RedeemRate, 2);
        Assert.Equal(5m, max);
        // 6 is more than the 5 that 10 points are worth.
        Assert.Throws<InvalidOperationException>(() => orders.SettleLines(o2.Id, null,
            new[] { s.Pay(PaymentKind.PuanSadakat, null, 6m), s.Pay(PaymentKind.Nakit, s.Cash.Id, 19m) }, s.Customer.Id, s.UserId));
        // Paying 5 lira uses 5 / 0.5 = 10 points, and the 20 cash then earns 20 × 0.05 = 1.
        orders.SettleLines(o2.Id, null, new[] { s.Pay(PaymentKind.PuanSadakat, null, max), s.Pay(PaymentKind.Nakit, s.Cash.Id, 20m) }, s.Customer.Id, s.UserId);
        Assert.Equal(1m, loyalty.GetBalance(s.Customer.Id));   // 10 − 10 + 20 × 0.05
        var moves = loyalty.GetMovements(s.Customer.Id);
        // Newest first: the last earning, then the spending, then the first earning.
        Assert.Equal(new[] { (LoyaltyMovementType.Kazanim, 1m), (LoyaltyMovementType.Harcama, 10m), (LoyaltyMovementType.Kazanim, 10m) },
            moves.Select(m => (m.Type, m.Points)));

        // A switched-off programme refuses spending.
        loyalty.SaveSettings(new LoyaltySettings { IsActive = false, EarnRate = 0.05m, RedeemRate = 0.5m }, s.UserId);
        var o3 = s.OpenTable(2);
        s.Add(o3, s.Ayran);
        // With the programme inactive, spending even the 1 point's worth (1 × 0.5 = 0.5) is
        // refused.
        Assert.Throws<InvalidOperationException>(() => orders.SettleLines(o3.Id, null,
            new[] { s.Pay(PaymentKind.PuanSadakat, null, 0.5m), s.Pay(PaymentKind.Nakit, s.Cash.Id, 24.5m) }, s.Customer.Id, s.UserId));
    }

    [Fact]
    public void Campaigns_are_saved_switched_off_and_deleted_and_only_valid_ones_are_offered()
    {
        var s = SalesSetup.Create("KMP");
        var camps = new CampaignService();
        // A category percentage campaign limited to this branch, valid from yesterday to a week
        // ahead.
        var cat = camps.Save(new Campaign { Code = "icecek20", Name = "İçecek %20", Type = CampaignType.KategoriYuzde, Value = 20,
            TargetCategoryId = s.Drinks.Id, StartDateTime = DateTime.Now.AddDays(-1), EndDateTime = DateTime.Now.AddDays(7),
            AllBranches = false, BranchIds = new List<int> { s.BranchId }, IsActive = true }, s.UserId);
        var x = camps.Save(new Campaign { Code = "kola3", Name = "3 al 2 öde", Type = CampaignType.XAlYOde, TargetProductId = s.Kola.Id,
            BuyQty = 3, PayQty = 2, StartDateTime = DateTime.Now.AddDays(-1), EndDateTime = DateTime.Now.AddDays(7),
            AllBranches = true, IsActive = true }, s.UserId);
        // Active, but its window ended five days ago.
        var expired = camps.Save(new Campaign { Code = "eski", Name = "Eski", Type = CampaignType.TumSiparisYuzde, Value = 50,
            StartDateTime = DateTime.Now.AddDays(-10), EndDateTime = DateTime.Now.AddDays(-5), AllBranches = true, IsActive = true }, s.UserId);
        // "KOLA3" clashes with the saved "kola3", which is read back in upper case, so the copy is
        // refused.
        Assert.Throws<InvalidOperationException>(() => camps.Save(new Campaign { Code = "KOLA3", Name = "Kopya", Type = CampaignType.TumSiparisYuzde,
            StartDateTime = DateTime.Now, EndDateTime = DateTime.Now.AddDays(1), AllBranches = true, IsActive = true }, s.UserId));

        var read = camps.GetById(cat.Id)!;
        Assert.Equal(("ICECEK20", "İçecek", s.BranchId), (read.Code, read.TargetCategoryName, Assert.Single(read.BranchIds)));
        Assert.Equal(("Kola", 3m, 2m), (camps.GetById(x.Id)!.TargetProductName, camps.GetById(x.Id)!.BuyQty, camps.GetById(x.Id)!.PayQty));
        // Only campaigns valid now for this branch are offered, so the expired one is left out.
        Assert.Equal(new[] { cat.Id, x.Id }.OrderBy(i => i), camps.GetActive(s.BranchId, DateTime.Now).Select(c => c.Id).OrderBy(i => i));
        // The branch-limited campaign is not offered to another branch id.
        Assert.Empty(camps.GetActive(s.BranchId + 1000, DateTime.Now).Where(c => c.Id == cat.Id));

        // Eligibility on a bill, then the 3-for-2 applied: one kola free.
        var orders = new OrderService();
        var o = s.OpenTable(0);
        // One line of three Kola at 45 meets the 3-for-2 rule.
        var kola = orders.AddLine(o.Id, s.Zone.Id, s.Kola.Id, 3m, s.Kola.Price, s.Kola.TaxRate, null, userId: s.UserId);
        s.Add(o, s.Kofte);
        Assert.True(orders.IsCampaignEligible(o.Id, camps.GetById(x.Id)!));
        Assert.True(orders.IsCampaignEligible(o.Id, camps.GetById(cat.Id)!));
        orders.ApplyCampaign(o.Id, x.Id, s.BranchId, s.UserId);
        // Paying for 2 of 3 makes one 45 Kola the line's discount.
        Assert.Equal(45m, orders.GetLines(o.Id).Single(l => l.Id == kola.Id).DiscountAmount);
        // An expired campaign cannot be applied, even though its IsActive is true.
        Assert.Throws<InvalidOperationException>(() => orders.ApplyCampaign(o.Id, expired.Id, s.BranchId, s.UserId));

        camps.SetActive(x.Id, false, s.UserId);
        Assert.False(camps.GetById(x.Id)!.IsActive);
        Assert.DoesNotContain(camps.GetActive(s.BranchId, DateTime.Now), c => c.Id == x.Id);
        // Delete hides the campaign from GetAll(), while GetAll(true) still returns it.
        camps.Delete(cat.Id, s.UserId);
        Assert.DoesNotContain(camps.GetAll(), c => c.Id == cat.Id);
        Assert.Contains(camps.GetAll(true), c => c.Id == cat.Id);
    }
}
