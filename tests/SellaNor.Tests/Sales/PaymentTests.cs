/*
 * Runs OrderService.SettleLines through split and mixed payments on a SalesSetup restaurant. It
 * checks the receipt, fiches, payment lines and the balances that settlement feeds: till, POS,
 * voucher, gift card and loyalty. The first test settles a 220 bill in two fiches and checks that
 * the bill closes only once every top line is settled. The second settles three separate tables to
 * follow a gift card balance and a customer's points as they are earned and spent. Each test
 * builds its own company through SalesSetup.Create.
 */
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Tests.Sales;

/// <summary>PaymentWindow.Complete_Click (SettleLines), its breakdown, and HesapFisiWindow's receipt.</summary>
public class PaymentTests
{
    [Fact]
    public void A_bill_is_settled_seat_by_seat_in_cash_card_and_meal_voucher_and_then_closes()
    {
        var s = SalesSetup.Create("PAY");
        var orders = new OrderService();
        var o = s.OpenTable(0);
        // The third argument of s.Add is the seat, not a quantity, so every line here has quantity
        // 1 and the bill is Köfte 150 + Kola 45 + Ayran 25 = 220.
        var kofte = s.Add(o, s.Kofte, 1);
        s.Add(o, s.Kola, 2);
        s.Add(o, s.Ayran, 2);
        orders.SendToKitchen(o.Id, s.UserId);

        // HesapFisiWindow before any payment: every open line, VAT backed out of the gross.
        var bill = new ReceiptService().BuildAccountReceipt(orders.GetById(o.Id)!);
        Assert.Equal(220m, bill.Total);
        Assert.Equal(o.Code, bill.OrderCode);
        Assert.Equal(3, bill.Items.Count);
        var kdv = Assert.Single(bill.Kdv);
        // Prices include 10 % VAT, so 220 splits as 220 / 1.10 = 200 base and 20 tax, all in one
        // rate group.
        Assert.Equal((10m, 200m, 20m), (kdv.Rate, kdv.Matrah, kdv.Tax));

        // Seat 1 in cash: only its line is settled, the bill stays open.
        Assert.Throws<InvalidOperationException>(() => orders.SettleLines(o.Id, new[] { kofte.Id },
            new[] { s.Pay(PaymentKind.Nakit, s.Cash.Id, 100m) }, null, s.UserId));        // short payment
        // A card payment with a null instrument is refused, just as the 100 cash against the 150
        // Köfte line was above; neither call leaves a fiche, since the order ends with exactly
        // two.
        Assert.Throws<InvalidOperationException>(() => orders.SettleLines(o.Id, new[] { kofte.Id },
            new[] { s.Pay(PaymentKind.KrediKarti, null, 150m) }, null, s.UserId));        // card without a POS
        var f1 = orders.SettleLines(o.Id, new[] { kofte.Id }, new[] { s.Pay(PaymentKind.Nakit, s.Cash.Id, 150m) }, null, s.UserId);
        Assert.Equal((150m, 150m), (f1.Total, f1.Paid));
        Assert.Equal(OrderStatus.Acik, orders.GetById(o.Id)!.Status);
        // A paid line is refunded, not cancelled.
        Assert.Throws<InvalidOperationException>(() => orders.CancelLine(kofte.Id, s.UserId, true, "Vazgeçti"));
        // Without the flag the receipt lists only unsettled lines (220 − 150 = 70); passing true
        // brings the settled line back for the full 220.
        Assert.Equal(70m, new ReceiptService().BuildAccountReceipt(orders.GetById(o.Id)!).Total);
        Assert.Equal(220m, new ReceiptService().BuildAccountReceipt(orders.GetById(o.Id)!, true).Total);
        // The order stays in the unpaid list while it is open, reporting the whole 220 against the
        // 150 already paid.
        var unpaid = Assert.Single(orders.GetUnpaidTables(s.BranchId));
        Assert.Equal((220m, 150m), (unpaid.Total, unpaid.Paid));

        // The rest: card and meal voucher together.
        var rest = orders.GetLines(o.Id).Where(l => l.ParentLineId == null && l.SettledClFicheId == null).Select(l => l.Id).ToList();
        // 30 by card plus 40 by voucher covers exactly 70; settling the last open lines moves the
        // order to Kapandi and every line to Teslim.
        var f2 = orders.SettleLines(o.Id, rest, new[]
        {
            s.Pay(PaymentKind.KrediKarti, s.Pos.Id, 30m), s.Pay(PaymentKind.YemekCeki, s.Voucher.Id, 40m)
        }, null, s.UserId);
        Assert.Equal(70m, f2.Total);
        Assert.All(orders.GetLines(o.Id), l => Assert.Equal(10m, l.TaxRate));
        var closed = orders.GetById(o.Id)!;
        Assert.Equal(OrderStatus.Kapandi, closed.Status);
        Assert.All(orders.GetLines(o.Id), l => Assert.Equal(OrderLineStatus.Teslim, l.LineStatus));
        // Once the order is closed, even a null line list is refused.
        Assert.Throws<InvalidOperationException>(() => orders.SettleLines(o.Id, null,
            new[] { s.Pay(PaymentKind.Nakit, s.Cash.Id, 10m) }, null, s.UserId));

        // PaymentWindow.BuildPaymentBreakdown: fiches of the order and their payment lines.
        var fiches = orders.GetOrderFiches(o.Id);
        // Fiches come back in settlement order, and their totals add back up to the 220 bill.
        Assert.Equal(new[] { f1.Id, f2.Id }, fiches.Select(f => f.Id));
        Assert.Equal(220m, fiches.Sum(f => f.Total));
        var pay = fiches.SelectMany(f => orders.GetPaymentLines(f.Id)).ToList();
        Assert.Equal(150m, pay.Single(p => p.Kind == PaymentKind.Nakit).Amount);
        Assert.Equal((s.Pos.Id, 30m), (pay.Single(p => p.Kind == PaymentKind.KrediKarti).InstrumentId!.Value, pay.Single(p => p.Kind == PaymentKind.KrediKarti).Amount));
        Assert.Equal(40m, pay.Single(p => p.Kind == PaymentKind.YemekCeki).Amount);

        // The money reached the till, the POS and the voucher account.
        Assert.Equal(150m, new CashMovementService().GetBalances(s.BranchId).Single(b => b.CashRegisterId == s.Cash.Id).Balance);
        Assert.Equal(30m, new PosMovementService().GetBalances().Single(b => b.PosId == s.Pos.Id).Balance);
        Assert.Equal(40m, new MealVoucherMovementService().GetBalanceList(s.BranchId).Single(b => b.AccountId == s.Voucher.Id).Balance);
    }

    [Fact]
    public void Gift_card_and_loyalty_points_pay_bills_and_points_are_earned_on_the_rest()
    {
        var s = SalesSetup.Create("GIFTPAY");
        var orders = new OrderService();
        var loyalty = new LoyaltyService();
        // Each lira collected earns 0.1 point, and each point redeems for 0.5 lira.
        loyalty.SaveSettings(new LoyaltySettings { IsActive = true, EarnRate = 0.1m, RedeemRate = 0.5m }, s.UserId);
        // The card is sold for cash with 100 on it; its code is given in lower case here and found
        // by its upper-case form below.
        var card = new GiftCardService().Issue(100m, null, null, null, "hc-test", null, PaymentKind.Nakit, s.Cash.Id, s.UserId);

        // Gift card: PaymentWindow.GiftQuery_Click looks the code up, then pays up to its balance.
        var o1 = s.OpenTable(0);
        s.Add(o1, s.Kola);
        s.Add(o1, s.Ayran);
        var gc = new GiftCardService().GetByCode("HC-TEST")!;
        // Kola 45 + Ayran 25 = 70 is paid from the card, which leaves 30; the bill is on PA, so
        // nothing is earned.
        orders.SettleLines(o1.Id, null, new[] { s.Pay(PaymentKind.HediyeCeki, gc.Id, 70m) }, null, s.UserId);
        Assert.Equal(30m, new GiftCardService().GetById(card.Id)!.Balance);
        Assert.Equal(0m, loyalty.GetBalance(s.Pa.Id));   // PA never earns
        var o2 = s.OpenTable(1);
        s.Add(o2, s.Kola);
        // Kola costs 45, which is more than the card's remaining 30, so the payment is refused.
        Assert.Throws<InvalidOperationException>(() => orders.SettleLines(o2.Id, null,
            new[] { s.Pay(PaymentKind.HediyeCeki, gc.Id, 45m) }, null, s.UserId));   // balance 30

        // Open account for a real customer: points are earned on what was collected now.
        orders.SettleLines(o2.Id, null, new[]
        {
            s.Pay(PaymentKind.KrediKarti, s.Pos.Id, 25m), s.Pay(PaymentKind.AcikHesap, null, 20m)
        }, s.Customer.Id, s.UserId);
        Assert.Equal(s.Customer.Id, orders.GetById(o2.Id)!.CustomerId);
        // Only the 25 taken by card earns points: 25 × 0.1 = 2.5; the 20 put on open account earns
        // nothing.
        Assert.Equal(2.5m, loyalty.GetBalance(s.Customer.Id));

        // Points pay part of the next bill (2.5 points × 0.5 = 1.25 TL), cash the rest.
        var o3 = s.OpenTable(2);
        s.Add(o3, s.Ayran);
        // Points are refused when no customer id is given and the bill stays on PA.
        Assert.Throws<InvalidOperationException>(() => orders.SettleLines(o3.Id, null,
            new[] { s.Pay(PaymentKind.PuanSadakat, null, 25m) }, null, s.UserId));     // not on PA
        orders.SettleLines(o3.Id, null, new[]
        {
            s.Pay(PaymentKind.PuanSadakat, null, 1.25m), s.Pay(PaymentKind.Nakit, s.Cash.Id, 23.75m)
        }, s.Customer.Id, s.UserId);
        // 2.5 points × 0.5 = 1.25 lira uses the whole balance; the 23.75 cash then earns 2.375
        // points, which Math.Round (to even) makes 2.38.
        Assert.Equal(Math.Round(23.75m * 0.1m, 2), loyalty.GetBalance(s.Customer.Id));
        var moves = loyalty.GetMovements(s.Customer.Id);
        // Movements are read newest first, as the loyalty test shows with distinct values;
        // moves[1] is the spending of all 2.5 points.
        Assert.Equal(new[] { LoyaltyMovementType.Kazanim, LoyaltyMovementType.Harcama, LoyaltyMovementType.Kazanim }, moves.Select(m => m.Type));
        Assert.Equal(2.5m, moves[1].Points);
    }
}
