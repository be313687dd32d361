/*
 * Follows order lines from pending to delivered. SendToKitchen groups pending lines into one
 * ticket per reyon with that reyon's printer, Reprint raises print counts, and KdsService lists
 * sent lines per branch or reyon as SetLineStatus moves them on. The test walks one table's Köfte
 * (kitchen) and Kola (bar) through the steps in sequence, because each assertion depends on the
 * state the earlier calls left behind.
 */
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Tests.Sales;

/// <summary>Send to kitchen (AdisyonWindow.Send_Click) and the kitchen display (KdsWindow, KdsWindowV2).</summary>
public class KitchenTests
{
    [Fact]
    public void Sent_lines_make_one_ticket_per_reyon_and_walk_through_the_kds()
    {
        var s = SalesSetup.Create("KDS");
        var orders = new OrderService();
        var kds = new KdsService();
        var o = s.OpenTable(0);
        // Seat 1 and the cooking note are carried onto the kitchen ticket line.
        var kofte = orders.AddLine(o.Id, s.Zone.Id, s.Kofte.Id, 2m, s.Kofte.Price, s.Kofte.TaxRate, "Az pişmiş", seatNo: 1, userId: s.UserId);
        var kola = s.Add(o, s.Kola, 1);
        orders.SetAllergyNote(o.Id, "Gluten", s.UserId);
        Assert.Empty(kds.GetTickets(s.BranchId));   // pending lines are not on the screen

        var tickets = orders.SendToKitchen(o.Id, s.UserId);
        Assert.Equal(2, tickets.Count);
        var kitchen = tickets.Single(t => t.ReyonId == s.Kitchen.Id);
        Assert.Equal("Mutfak", kitchen.ReyonName);
        // The kitchen reyon has no printer, unlike the bar.
        Assert.False(kitchen.HasPrinter);
        Assert.Equal(o.Code, kitchen.OrderCode);
        Assert.Equal(s.Table(0).Code, kitchen.TableCodes);
        var kl = Assert.Single(kitchen.Lines);
        Assert.Equal(("Köfte", 2m, "Az pişmiş", 1), (kl.Name, kl.Qty, kl.Note, kl.SeatNo));
        var bar = tickets.Single(t => t.ReyonId == s.Bar.Id);
        Assert.Equal("BarYazici", bar.PrinterName);
        Assert.Equal("Kola", Assert.Single(bar.Lines).Name);
        // A second send finds nothing pending.
        Assert.Empty(orders.SendToKitchen(o.Id, s.UserId));
        Assert.All(orders.GetLines(o.Id), l => Assert.Equal(OrderLineStatus.MutfagaGonderildi, l.LineStatus));

        // KDS filtered per reyon, as KdsWindow's reyon list does.
        var k = Assert.Single(kds.GetTickets(s.BranchId, s.Kitchen.Id));
        Assert.Equal(kofte.Id, k.LineId);
        Assert.Equal(("Köfte", 2m, "Mutfak", "Gluten"), (k.ProductName, k.Qty, k.ReyonName, k.AllergyNote));
        Assert.Equal(s.Table(0).Code, k.TableCodes);
        Assert.Equal(StationType.Mutfak, k.StationType);
        Assert.NotNull(k.SentAt);
        Assert.Equal(StationType.Bar, Assert.Single(kds.GetTickets(s.BranchId, s.Bar.Id)).StationType);
        Assert.Equal(2, kds.GetTickets(s.BranchId).Count);

        orders.SetLineStatus(kofte.Id, OrderLineStatus.Hazirlaniyor, s.UserId);
        Assert.Equal(OrderLineStatus.Hazirlaniyor, kds.GetTickets(s.BranchId, s.Kitchen.Id).Single().LineStatus);
        // Reprint (AdisyonWindow.Reprint_Click) counts every line already sent, the one in preparation too.
        orders.Reprint(o.Id, s.UserId);
        // The send counted one print, so the reprint brings each line to 2.
        Assert.All(orders.GetLines(o.Id), l => Assert.Equal(2, l.PrintCount));
        orders.SetLineStatus(kofte.Id, OrderLineStatus.Hazir, s.UserId);
        // A late "preparing" never moves a ready line back.
        orders.SetLineStatus(kofte.Id, OrderLineStatus.Hazirlaniyor, s.UserId);
        // The ready line stays ready and is flagged as cooling.
        Assert.True(kds.GetTickets(s.BranchId, s.Kitchen.Id).Single().IsCooling);
        orders.SetLineStatus(kofte.Id, OrderLineStatus.Teslim, s.UserId);
        // Delivered lines drop out of the default listing but come back when includeDone is set.
        Assert.Empty(kds.GetTickets(s.BranchId, s.Kitchen.Id));
        Assert.Equal(OrderLineStatus.Teslim, Assert.Single(kds.GetTickets(s.BranchId, s.Kitchen.Id, includeDone: true)).LineStatus);

        // A cancelled line is not reprinted.
        orders.CancelLine(kola.Id, s.UserId, true, "İade");
        orders.Reprint(o.Id, s.UserId);
        // The cancelled Kola stays at 2 prints while the Köfte reaches 3.
        Assert.Equal(2, orders.GetLines(o.Id).Single(l => l.Id == kola.Id).PrintCount);
        Assert.Equal(3, orders.GetLines(o.Id).Single(l => l.Id == kofte.Id).PrintCount);
    }
}
