/*
 * Tests drive OrderService, TableBoardService and CampaignService the way the table board and bill
 * window do, on a zone, tables and products built by SalesSetup.Create under a distinct code per
 * test. Each test opens bills on the setup's tables, adds lines directly or through the setup's
 * Add helper, then reads lines, bills and board cells back to check totals and state. The asserted
 * totals fix the unit prices the tests rely on: köfte 150, cola 45 and ayran 25.
 */
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Tests.Sales;

/// <summary>The table board and the bill window (MasaBoardWindow, AdisyonWindow).</summary>
public class TablesAndBillsTests
{
    [Fact]
    public void A_bill_opened_on_the_board_takes_lines_notes_flags_treat_discount_and_cancel()
    {
        // Every cell starts Empty, so the occupancy checked further down comes only from the bill
        // opened here.
        var s = SalesSetup.Create("BILL");
        var orders = new OrderService();
        var board = new TableBoardService();
        Assert.All(board.GetBoard(s.Zone.Id), t => Assert.Equal(TableBoardStatus.Empty, t.Status));

        // Opening a bill occupies table 0, which is why a second OpenTable(0) on the same table
        // throws.
        var o = s.OpenTable(0);
        // A second bill on the same table is refused.
        Assert.Throws<InvalidOperationException>(() => s.OpenTable(0));

        // Product tap with options: the picker's delta is added to the catalogue price, its text is the note.
        Assert.True(s.Kofte.HasOptions);
        Assert.Equal(150m, s.Kofte.Price);
        var extra = s.Kofte.Options.Single(x => x.Name == "Ekstra peynir");
        // The unit price passed in is 150 plus the option's delta; the line later reads back as
        // 170, so the delta is 20.
        var kofte = orders.AddLine(o.Id, s.Zone.Id, s.Kofte.Id, 1m, s.Kofte.Price + extra.PriceDelta, s.Kofte.TaxRate,
            "Ekstra peynir", seatNo: 1, userId: s.UserId);
        // Barcode scan: resolves the product and adds it at the plain catalogue price.
        Assert.Equal(s.Kola.Id, orders.ResolveProductIdByBarcode(" " + SalesSetup.ColaBarcode + " "));
        // A barcode that matches no product gives null instead of throwing.
        Assert.Null(orders.ResolveProductIdByBarcode("0000"));
        var kola = orders.AddLine(o.Id, s.Zone.Id, s.Kola.Id, 1, s.Kola.Price, s.Kola.TaxRate, null, 2, userId: s.UserId);
        // Third argument is the seat number; the split test later selects this same kind of line
        // by seat 2.
        var ayran = s.Add(o, s.Ayran, 2);

        orders.ChangeQty(kola.Id, 2m, s.UserId);
        orders.UpdateLineNote(kola.Id, "Buzsuz", s.UserId);
        // A null flag argument leaves that flag as it was, so these two calls together set both
        // VIP and priority.
        orders.SetOrderFlags(o.Id, true, null, s.UserId);
        orders.SetOrderFlags(o.Id, null, true, s.UserId);
        orders.SetAllergyNote(o.Id, "Fıstık", s.UserId);
        orders.SetOrderNote(o.Id, "Pencere kenarı", s.UserId);
        orders.SetCoverCount(o.Id, 2, s.UserId);
        orders.SetTreat(ayran.Id, true, s.UserId);
        orders.SetLineDiscount(kofte.Id, 500m, s.UserId);   // capped at the line gross
        // The later read shows 20, not 520, so each call replaces the line discount rather than
        // adding to it.
        orders.SetLineDiscount(kofte.Id, 20m, s.UserId);

        var lines = orders.GetLines(o.Id);
        Assert.Equal(170m, lines.Single(l => l.Id == kofte.Id).UnitPrice);
        Assert.Equal("Ekstra peynir", lines.Single(l => l.Id == kofte.Id).KitchenNote);
        Assert.Equal(20m, lines.Single(l => l.Id == kofte.Id).DiscountAmount);
        Assert.Equal(2m, lines.Single(l => l.Id == kola.Id).Qty);
        Assert.Equal("Buzsuz", lines.Single(l => l.Id == kola.Id).KitchenNote);
        Assert.True(lines.Single(l => l.Id == ayran.Id).IsTreat);
        Assert.Equal(s.Bar.Id, lines.Single(l => l.Id == kola.Id).ReyonId);
        Assert.Equal(s.Kitchen.Id, lines.Single(l => l.Id == kofte.Id).ReyonId);

        var read = orders.GetById(o.Id)!;
        Assert.True(read.IsVip);
        Assert.True(read.Priority);
        Assert.Equal("Fıstık", read.AllergyNote);
        Assert.Equal("Pencere kenarı", read.Note);
        Assert.Equal(2, read.CoverCount);
        // 170 minus the 20 discount, plus two colas at 45; the ayran is a treat and adds nothing.
        Assert.Equal(170m - 20m + 90m, read.Total);
        Assert.Equal(new[] { s.Table(0).Id }, read.TableIds);

        // Cancel with a reason: the line leaves the bill.
        orders.CancelLine(kola.Id, s.UserId, true, "Müşteri vazgeçti");
        Assert.Equal(OrderLineStatus.Iptal, orders.GetLines(o.Id).Single(l => l.Id == kola.Id).LineStatus);
        // With the cola cancelled only the discounted köfte remains: 170 - 20 = 150.
        Assert.Equal(150m, orders.GetById(o.Id)!.Total);
        // A cancelled line no longer accepts quantity changes.
        Assert.Throws<InvalidOperationException>(() => orders.ChangeQty(kola.Id, 3m, s.UserId));

        var cell = board.GetBoard(s.Zone.Id).Single(t => t.TableId == s.Table(0).Id);
        Assert.Equal(TableBoardStatus.Occupied, cell.Status);
        Assert.Equal(o.Id, cell.OrderId);
        // Exactly one table is unpaid in the branch, because the bill on table 1 is not opened
        // until afterwards.
        var unpaid = Assert.Single(orders.GetUnpaidTables(s.BranchId));
        Assert.Equal(150m, unpaid.Total);
        Assert.Equal(0m, unpaid.Paid);

        // A bill left without lines is removed when the window closes (DeleteIfEmpty).
        var empty = s.OpenTable(1);
        orders.DeleteIfEmpty(empty.Id, s.UserId);
        // On a bill that still has lines this does nothing, as the read below shows.
        orders.DeleteIfEmpty(o.Id, s.UserId);
        Assert.Null(orders.GetOpenByTable(s.Table(1).Id));
        Assert.Equal(o.Id, orders.GetOpenByTable(s.Table(0).Id)!.Id);
    }

    [Fact]
    public void A_menu_line_carries_its_quantity_to_its_component_lines()
    {
        var s = SalesSetup.Create("MENU");
        var orders = new OrderService();
        var products = new ProductService();
        var kola = products.GetById(s.Kola.Id)!;
        var menu = new Product { Code = "MENU1", Name = "Kola Ayran Menü", MainUnitId = kola.MainUnitId, SalesTaxGroupId = kola.SalesTaxGroupId, IsActive = true };
        products.Save(menu, [s.Drinks.Id], [], [], products.GetUnits(kola.Id), [], [],
            [new ProductRecipe { ComponentProductId = s.Kola.Id, Quantity = 1m }, new ProductRecipe { ComponentProductId = s.Ayran.Id, Quantity = 2m }], [], s.UserId);

        var o = s.OpenTable(0);
        // The menu is added with the plain parameters; its component lines appear under it with
        // ParentLineId set to this line.
        var line = orders.AddLine(o.Id, s.Zone.Id, menu.Id, 1m, 60m, 10m, null, userId: s.UserId);
        orders.ChangeQty(line.Id, 2m, s.UserId);
        // Component quantity is the recipe quantity times the menu quantity: kola 1 × 2 = 2, ayran
        // 2 × 2 = 4.
        Assert.Equal(new[] { 2m, 4m }, orders.GetLines(o.Id).Where(l => l.ParentLineId == line.Id).Select(l => l.Qty).Order());
    }

    [Fact]
    public void Split_move_and_merge_carry_the_unpaid_lines_between_tables()
    {
        var s = SalesSetup.Create("SPLIT");
        var orders = new OrderService();
        var o = s.OpenTable(0);
        s.Add(o, s.Kofte, 1);
        s.Add(o, s.Kola, 1);
        var seat2 = s.Add(o, s.Ayran, 2);

        // MasaBoardWindow.Bol_Click: every remaining line of the chosen seat goes to an empty table.
        var seat2Ids = orders.GetLines(o.Id).Where(l => l.LineStatus != OrderLineStatus.Iptal && l.ParentLineId == null
                                                        && l.SettledClFicheId == null && l.SeatNo == 2).Select(l => l.Id).ToList();
        // Only the ayran moves: the new bill's total is 25 and the source drops from 220 to 195.
        var split = orders.SplitOrder(o.Id, seat2Ids, s.Table(1).Id, s.UserId);
        Assert.Equal(new[] { seat2.Id }, orders.GetLines(split.Id).Select(l => l.Id));
        Assert.Equal(25m, split.Total);
        Assert.Equal(195m, orders.GetById(o.Id)!.Total);
        // Repeating the same split is refused.
        Assert.Throws<InvalidOperationException>(() => orders.SplitOrder(o.Id, new[] { seat2.Id }, s.Table(1).Id, s.UserId));

        // AdisyonWindow.SplitMove_Click onto an occupied table: MoveLines.
        var kola = orders.GetLines(o.Id).Single(l => l.ProductId == s.Kola.Id);
        // The return value is the number of lines moved; the target grows from 25 to 70 by the
        // cola's 45.
        Assert.Equal(1, orders.MoveLines(o.Id, new[] { kola.Id }, split.Id, s.UserId));
        Assert.Equal(70m, orders.GetById(split.Id)!.Total);

        // Taşı: the whole bill to an empty table.
        orders.MoveOrder(split.Id, s.Table(2).Id, s.UserId);
        Assert.Null(orders.GetOpenByTable(s.Table(1).Id));
        Assert.Equal(split.Id, orders.GetOpenByTable(s.Table(2).Id)!.Id);
        // A whole bill cannot be moved onto an occupied table.
        Assert.Throws<InvalidOperationException>(() => orders.MoveOrder(split.Id, s.Table(0).Id, s.UserId));

        // Birleştir: the source closes and hands its table to the target.
        var target = orders.GetOpenByTable(s.Table(0).Id)!.Id;
        orders.MergeOrders(split.Id, target, s.UserId);
        var merged = orders.GetById(target)!;
        // The source's 70 plus the target's 150 köfte = 220, and the target now holds both tables.
        Assert.Equal(220m, merged.Total);
        Assert.Equal(new[] { s.Table(0).Id, s.Table(2).Id }.OrderBy(x => x), merged.TableIds.OrderBy(x => x));
        Assert.Equal(OrderStatus.Kapandi, orders.GetById(split.Id)!.Status);
        Assert.Single(orders.GetOpenOrders(s.BranchId));
    }

    [Fact]
    public void A_campaign_applies_once_as_line_discounts_and_is_removed()
    {
        var s = SalesSetup.Create("CAMP");
        var orders = new OrderService();
        var camps = new CampaignService();
        var pct = camps.Save(new Campaign
        {
            Code = "YUZDE10", Name = "%10 indirim", Type = CampaignType.TumSiparisYuzde, Value = 10,
            StartDateTime = DateTime.Now.AddDays(-1), EndDateTime = DateTime.Now.AddDays(1),
            AllBranches = true, IsActive = true, Stackable = false,
        }, s.UserId);
        var gift = camps.Save(new Campaign
        {
            Code = "HEDIYE", Name = "2 köfteye ayran", Type = CampaignType.Hediye,
            StartDateTime = DateTime.Now.AddDays(-1), EndDateTime = DateTime.Now.AddDays(1),
            BranchIds = new List<int> { s.BranchId }, IsActive = true, Stackable = true,
            Conditions = { new CampaignCondition { ProductId = s.Kofte.Id, MinQty = 2 } },
            Gifts = { new CampaignGift { ProductId = s.Ayran.Id, Qty = 1 } },
        }, s.UserId);

        var o = s.OpenTable(0);
        var kofte = s.Add(o, s.Kofte);
        s.Add(o, s.Kola);
        var active = camps.GetActive(s.BranchId, DateTime.Now);
        // Both campaigns are active: one through AllBranches and the other through its branch
        // list.
        Assert.Equal(new[] { gift.Id, pct.Id }.OrderBy(x => x), active.Select(c => c.Id).OrderBy(x => x));
        Assert.True(orders.IsCampaignEligible(o.Id, active.Single(c => c.Id == pct.Id)));
        // The gift needs at least two köfte and the bill has one, so it is not eligible and
        // applying it throws.
        Assert.False(orders.IsCampaignEligible(o.Id, active.Single(c => c.Id == gift.Id)));
        Assert.Throws<InvalidOperationException>(() => orders.ApplyCampaign(o.Id, gift.Id, s.BranchId, s.UserId));

        orders.ApplyCampaign(o.Id, pct.Id, s.BranchId, s.UserId);
        Assert.Equal(new[] { pct.Id }, orders.GetAppliedCampaignIds(o.Id));
        Assert.Equal(pct.Id, orders.GetAppliedCampaignId(o.Id));
        // Ten percent of each line: 15 on the 150 köfte and 4.5 on the 45 cola, giving 195 - 19.5
        // = 175.5.
        Assert.Equal(15m, orders.GetLines(o.Id).Single(l => l.Id == kofte.Id).DiscountAmount);
        Assert.Equal(175.5m, orders.GetById(o.Id)!.Total);
        // The same campaign cannot be applied twice to one bill.
        Assert.Throws<InvalidOperationException>(() => orders.ApplyCampaign(o.Id, pct.Id, s.BranchId, s.UserId));

        orders.RemoveCampaign(o.Id, s.UserId);
        Assert.Empty(orders.GetAppliedCampaignIds(o.Id));
        Assert.Equal(195m, orders.GetById(o.Id)!.Total);

        // The gift campaign adds a treat line once its condition holds.
        orders.ChangeQty(kofte.Id, 2m, s.UserId);
        orders.ApplyCampaign(o.Id, gift.Id, s.BranchId, s.UserId);
        var giftLine = Assert.Single(orders.GetLines(o.Id), l => l.ProductId == s.Ayran.Id);
        Assert.True(giftLine.IsTreat);
        // Two köfte at 150 plus a cola at 45; the gift ayran is a treat and adds nothing.
        Assert.Equal(345m, orders.GetById(o.Id)!.Total);
        orders.RemoveCampaign(o.Id, s.UserId);
        // Removing the campaign leaves no ayran line that is still active.
        Assert.DoesNotContain(orders.GetLines(o.Id), l => l.ProductId == s.Ayran.Id && l.LineStatus != OrderLineStatus.Iptal);
    }
}
