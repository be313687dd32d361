/*
 * Follows one settled Köfte line of quantity 3 (450, paid as 300 cash and 150 card) through two
 * partial refunds. It checks the refundable quantity, the till, POS and stock balances, and the
 * fiches produced. It also checks that refunds are refused for unsettled lines and for quantities
 * above what remains.
 */
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Tests.Sales;

/// <summary>Refunds of settled lines (IadeWindow, RefundDialog).</summary>
public class RefundTests
{
    [Fact]
    public void A_settled_line_is_refunded_in_parts_through_the_chosen_channel()
    {
        var s = SalesSetup.Create("IADE");
        var orders = new OrderService();
        var o = s.OpenTable(0);
        // AddLine with quantity 3 makes one 450 line, unlike s.Add, which always adds 1.
        var kofte = orders.AddLine(o.Id, s.Zone.Id, s.Kofte.Id, 3m, s.Kofte.Price, s.Kofte.TaxRate, null, userId: s.UserId);
        var open = s.OpenTable(1);
        var unpaid = s.Add(open, s.Kola);
        // A line that has not been settled has nothing to refund.
        Assert.Throws<InvalidOperationException>(() => orders.RefundLine(unpaid.Id, 1, true, PaymentKind.Nakit, s.Cash.Id, s.UserId));
        orders.SettleLines(o.Id, null, new[]
        {
            s.Pay(PaymentKind.Nakit, s.Cash.Id, 300m), s.Pay(PaymentKind.KrediKarti, s.Pos.Id, 150m)
        }, null, s.UserId);

        // IadeWindow: today's closed orders and their settled top lines.
        var closed = Assert.Single(orders.GetClosedOrders(s.BranchId, DateTime.Today));
        Assert.Equal(o.Id, closed.Id);
        // This is the filter the refund list applies: settled top lines that are neither Hazir nor
        // treats.
        var line = Assert.Single(orders.GetLines(closed.Id), l => l.ParentLineId == null && l.SettledClFicheId != null
                                                                  && l.LineStatus != OrderLineStatus.Hazir && !l.IsTreat);
        Assert.Equal(3m, line.RefundableQty);

        // One unit goes back in cash as a −150 fiche, so the till drops from 300 to 150 and 2
        // units stay refundable.
        var r1 = orders.RefundLine(line.Id, 1m, true, PaymentKind.Nakit, s.Cash.Id, s.UserId);
        Assert.Equal(-150m, r1.Total);
        Assert.Equal(150m, new CashMovementService().GetBalances(s.BranchId).Single(b => b.CashRegisterId == s.Cash.Id).Balance);
        Assert.Equal(2m, orders.GetLines(o.Id).Single(l => l.Id == kofte.Id).RefundableQty);
        // 3 is more than the 2 still refundable.
        Assert.Throws<InvalidOperationException>(() => orders.RefundLine(line.Id, 3m, true, PaymentKind.Nakit, s.Cash.Id, s.UserId));

        // The rest (qty 0 = all that remains) back to the card.
        var r2 = orders.RefundLine(line.Id, 0m, false, PaymentKind.KrediKarti, s.Pos.Id, s.UserId);
        // Quantity 0 takes the remaining 2 (2 × 150 = 300) back to the card, so the POS goes to
        // 150 − 300 = −150; the fully refunded line turns Iptal.
        Assert.Equal(-300m, r2.Total);
        Assert.Equal(OrderLineStatus.Iptal, orders.GetLines(o.Id).Single(l => l.Id == kofte.Id).LineStatus);
        Assert.Equal(-150m, new PosMovementService().GetBalances().Single(b => b.PosId == s.Pos.Id).Balance);
        // Stock: 3 out at settlement, 1 back, then 2 back and 2 written off as waste.
        Assert.Equal(-2m, new StockService().GetBalances(s.BranchId, s.Warehouse.Id).Single(b => b.ProductId == s.Kofte.Id).Qty);
        // Nothing is left to refund on the line.
        Assert.Throws<InvalidOperationException>(() => orders.RefundLine(line.Id, 1m, true, PaymentKind.Nakit, s.Cash.Id, s.UserId));

        var fiches = orders.GetOrderFiches(o.Id);
        // The sale of 450 and the refunds of −150 and −300 give three fiches summing to 0; each
        // refund fiche carries its own negative payment line.
        Assert.Equal(3, fiches.Count);
        Assert.Equal(0m, fiches.Sum(f => f.Total));
        Assert.Equal(-150m, Assert.Single(orders.GetPaymentLines(r1.Id)).Amount);
    }
}
