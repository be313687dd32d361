/*
 * Covers the document lifecycle: drafts saved with computed totals, posting that moves stock and
 * writes customer-account entries, order-to-waybill-to-invoice conversion, transfers received in
 * parts, counts, waste and cancellation. The local helpers build recalculated lines, save drafts
 * dated now in the session branch, and sum stock or account balances back out of the services.
 * Posting is always a separate DocumentPostingService call after Save, with dedicated methods for
 * invoices built from waybills, transfers and counts besides Post. The assertions fix which
 * documents move stock, which touch the account and on which side.
 */
using SellaNor.Models;
using SellaNor.Services;
using static SellaNor.Tests.BackOffice.BackOfficeSetup;

namespace SellaNor.Tests.BackOffice;

/// <summary>Commercial and stock documents as DocumentEditWindow saves them and DocumentListWindow posts them.</summary>
public class DocumentTests
{
    /// <summary>
    /// Recalc is called so the line's derived values are set before saving. For 10 × 50 with Disc1
    /// 10 and rate 20, the order totals are 450 subtotal, 50 discount, 90 tax and 540 grand, so
    /// Disc1 acts as a percentage.
    /// </summary>
    static DocumentLine Line(Product p, decimal qty, decimal price, decimal disc = 0m, int? taxGroupId = null, decimal rate = 0m)
    {
        var l = new DocumentLine
        {
            ProductId = p.Id, ProductName = p.Name, ProductCode = p.Code, Qty = qty, UnitId = p.MainUnitId,
            UnitPrice = price, Disc1 = disc, TaxGroupId = taxGroupId, TaxRate = rate
        };
        l.Recalc();
        return l;
    }

    /// <summary>
    /// DocDate carries the current time while BelgeTarihi is just the date, and every draft uses
    /// the session branch and the default currency.
    /// </summary>
    static Document Draft(DocType type, int? warehouseId, int? customerId, params DocumentLine[] lines) =>
        new DocumentService().Save(new Document
        {
            DocType = type, DocDate = DateTime.Today.Add(DateTime.Now.TimeOfDay), BelgeTarihi = DateTime.Today,
            BranchId = Branch, WarehouseId = warehouseId, CustomerId = customerId, CurrencyId = DefaultCurrency
        }, lines.ToList(), UserId);

    /// <summary>
    /// Sums every balance row of the product in one warehouse, so a product with no rows gives 0.
    /// </summary>
    static decimal Stock(int productId, int warehouseId) =>
        new StockService().GetBalances(warehouseId: warehouseId).Where(b => b.ProductId == productId).Sum(b => b.Qty);

    /// <summary>
    /// Debt minus credit: a sales invoice raises it and a purchase invoice lowers it.
    /// </summary>
    static decimal CariNet(int customerId) =>
        new CariHareketService().GetBalances().Where(b => b.CustomerId == customerId).Sum(b => b.Debt - b.Credit);

    [Fact]
    public void Purchase_order_becomes_waybill_then_invoice_and_stock_moves_once()
    {
        TestDb.NewCompany("DOC");
        var wh = Warehouse("D1");
        var supplier = Customer("T1", CustomerType.Tedarikci);
        var tg = TaxGroup("KDV20", 20m);
        var p = Product("UN", tg.Id);
        var docs = new DocumentService();
        var posting = new DocumentPostingService();

        var order = Draft(DocType.AlisSiparis, wh.Id, supplier.Id, Line(p, 10m, 50m, 10m, tg.Id, 20m));
        Assert.Equal(DocStatus.Taslak, order.Status);
        Assert.False(string.IsNullOrEmpty(order.FisNo));
        Assert.Equal((450m, 50m, 90m, 540m), (order.SubTotal, order.DiscountTotal, order.TaxTotal, order.GrandTotal));
        var listed = Assert.Single(docs.GetList(DocType.AlisSiparis, DateTime.Today, DateTime.Today, supplier.Name));
        Assert.Equal(order.Id, listed.Id);
        Assert.Equal(supplier.Name, docs.GetById(order.Id)!.CustomerName);
        var ol = Assert.Single(docs.GetLines(order.Id));
        Assert.Equal(("UN", "Adet", 1), (ol.ProductCode, ol.UnitName, ol.LineNo));
        // Posting an order moves no stock.
        posting.Post(order.Id, UserId);
        Assert.Equal(0m, Stock(p.Id, wh.Id));

        // DocumentConvertWindow: order → waybill, shown as converted; converting again is refused.
        var waybillId = docs.CreateDraftFromSources(DocType.AlisIrsaliye, [order.Id], UserId);
        Assert.Contains(order.Id, docs.GetConvertedSourceIds(DocType.AlisIrsaliye));
        Assert.Throws<InvalidOperationException>(() => docs.CreateDraftFromSources(DocType.AlisIrsaliye, [order.Id], UserId));
        Assert.Equal(540m, docs.GetById(waybillId)!.GrandTotal);
        // Stock rises to 10 only when the waybill is posted.
        posting.Post(waybillId, UserId);
        Assert.Equal(10m, Stock(p.Id, wh.Id));
        Assert.Contains(docs.GetUnbilledWaybills(null, null), d => d.Id == waybillId);
        // With an empty filter, the unbilled-waybill report lists exactly this waybill.
        Assert.Single(ReportBuilders.FaturalanmamisIrsaliye(new ReportFilter()).Rows);

        // Waybill → invoice: the supplier is credited, stock is not moved a second time.
        var invoiceId = docs.CreateDraftFromSources(DocType.AlisFatura, [waybillId], UserId);
        // PostInvoice credits the supplier 540 but leaves stock at 10, because the waybill already
        // moved it. A later Post on the same invoice throws.
        posting.PostInvoice(invoiceId, UserId);
        Assert.Equal(10m, Stock(p.Id, wh.Id));
        Assert.Equal(-540m, CariNet(supplier.Id));
        Assert.DoesNotContain(docs.GetUnbilledWaybills(null, null), d => d.Id == waybillId);
        Assert.Throws<InvalidOperationException>(() => posting.Post(invoiceId, UserId));

        // Cancelling the invoice takes its account entry back and the waybill is unbilled again.
        posting.Cancel(invoiceId, UserId);
        Assert.Equal(DocStatus.Iptal, docs.GetById(invoiceId)!.Status);
        Assert.Equal(0m, CariNet(supplier.Id));
        Assert.Contains(docs.GetUnbilledWaybills(null, null), d => d.Id == waybillId);
    }

    [Fact]
    public void Invoices_and_return_invoices_post_stock_and_the_customer_account_on_their_sides()
    {
        TestDb.NewCompany("FAT");
        var wh = Warehouse("D1");
        var cust = Customer("M1");
        var supplier = Customer("T1", CustomerType.Tedarikci);
        var p = Product("SU");
        var docs = new DocumentService();
        var posting = new DocumentPostingService();

        var buy = Draft(DocType.AlisFatura, wh.Id, supplier.Id, Line(p, 20m, 5m));
        var sale = Draft(DocType.SatisFatura, wh.Id, cust.Id, Line(p, 8m, 10m));
        var saleReturn = Draft(DocType.SatisIadeFatura, wh.Id, cust.Id, Line(p, 2m, 10m));
        var buyReturn = Draft(DocType.AlisIadeFatura, wh.Id, supplier.Id, Line(p, 3m, 5m));
        // Each invoice here is posted with Post and has no waybill behind it, so each moves stock
        // itself.
        foreach (var d in new[] { buy, sale, saleReturn, buyReturn }) posting.Post(d.Id, UserId);

        // Stock: 20 bought in, 8 sold out, 2 returned in, 3 returned out, leaving 11.
        Assert.Equal(20m - 8m + 2m - 3m, Stock(p.Id, wh.Id));
        // Customer: 8 × 10 = 80 debit less the 2 × 10 = 20 return credit gives 60. Supplier: 20 ×
        // 5 = 100 credit less the 3 × 5 = 15 return gives -85.
        Assert.Equal(80m - 20m, CariNet(cust.Id));
        Assert.Equal(-100m + 15m, CariNet(supplier.Id));

        // A posted document can't be edited; a cancelled sale gives its stock and account entry back.
        sale.Note = "değişti";
        // Save refuses a posted document even though only the note changed.
        Assert.Throws<InvalidOperationException>(() => docs.Save(sale, docs.GetLines(sale.Id), UserId));
        posting.Cancel(sale.Id, UserId);
        // Cancelling restores the sale's 8 units (11 + 8 = 19) and removes its 80, leaving the
        // return's -20.
        Assert.Equal(19m, Stock(p.Id, wh.Id));
        Assert.Equal(-20m, CariNet(cust.Id));

        // An invoice without a customer is refused and stays a draft.
        var noCust = Draft(DocType.SatisFatura, wh.Id, null, Line(p, 1m, 10m));
        Assert.Throws<InvalidOperationException>(() => posting.Post(noCust.Id, UserId));
        Assert.Equal(DocStatus.Taslak, docs.GetById(noCust.Id)!.Status);
    }

    [Fact]
    public void Transfer_receive_count_and_waste_move_stock_between_warehouses()
    {
        TestDb.NewCompany("DEPO");
        // The second branch is created first so that warehouse B can be placed in it.
        var second = SecondBranch();
        var a = Warehouse("A");
        var b = Warehouse("B", second.Id);
        var supplier = Customer("T1", CustomerType.Tedarikci);
        var p = Product("ET");
        var docs = new DocumentService();
        var posting = new DocumentPostingService();
        // A posted waybill from the supplier puts 10 into A.
        posting.Post(Draft(DocType.AlisIrsaliye, a.Id, supplier.Id, Line(p, 10m, 1m)).Id, UserId);

        // Transfer 6 from A to B in SUBE2; B receives 4, then too much (refused), then the last 2.
        var tr = new DocumentService().Save(new Document
        {
            DocType = DocType.DepoTransfer, DocDate = DateTime.Now, BranchId = Branch, WarehouseId = a.Id,
            TargetBranchId = second.Id, TargetWarehouseId = b.Id, CurrencyId = DefaultCurrency
        }, [Line(p, 6m, 0m)], UserId);
        // PostTransfer takes all 6 out of A at once; B receives nothing until receipts are posted.
        posting.PostTransfer(tr.Id, UserId);
        Assert.Equal((4m, 0m), (Stock(p.Id, a.Id), Stock(p.Id, b.Id)));
        // Receipt quantities are keyed by document line id.
        var lineId = docs.GetLines(tr.Id).Single().Id;
        posting.ReceiveTransfer(tr.Id, new Dictionary<int, decimal> { [lineId] = 4m }, UserId);
        Assert.Equal(DocStatus.KismenKapandi, docs.GetById(tr.Id)!.Status);
        Assert.Equal(4m, docs.GetLines(tr.Id).Single().ReceivedQty);
        // Receiving 3 would exceed the 2 still open (6 sent, 4 received), so the call throws.
        Assert.Throws<InvalidOperationException>(() => posting.ReceiveTransfer(tr.Id, new Dictionary<int, decimal> { [lineId] = 3m }, UserId));
        posting.ReceiveTransfer(tr.Id, new Dictionary<int, decimal> { [lineId] = 2m }, UserId);
        Assert.Equal(DocStatus.Kapandi, docs.GetById(tr.Id)!.Status);
        Assert.Equal((4m, 6m), (Stock(p.Id, a.Id), Stock(p.Id, b.Id)));
        // The receipts belong to the target branch.
        static decimal BranchStock(int productId, int branchId) =>
            new StockService().GetBalances(branchId: branchId).Where(x => x.ProductId == productId).Sum(x => x.Qty);
        // The exit stays with the source branch while the receipts count for the second branch.
        Assert.Equal((4m, 6m), (BranchStock(p.Id, Branch), BranchStock(p.Id, second.Id)));

        // Count A at 3 (system 4) and write off 1 as waste.
        posting.PostCount(Draft(DocType.Sayim, a.Id, null, Line(p, 3m, 0m)).Id, UserId);
        posting.Post(Draft(DocType.Fire, a.Id, null, Line(p, 1m, 0m)).Id, UserId);
        Assert.Equal(2m, Stock(p.Id, a.Id));
        Assert.Single(docs.GetList(DocType.Sayim));

        // Stock report windows.
        var qty = ReportBuilders.StokMiktar(new ReportFilter { WarehouseId = b.Id });
        // Only B's row is returned, with 6 at index 3.
        Assert.Equal(6m, (decimal)Assert.Single(qty.Rows)[3]!);
        var moves = ReportBuilders.StokHareket(new ReportFilter { From = DateTime.Today, To = DateTime.Today });
        // Today's six movements are the purchase, the transfer exit, two receipts, the count
        // adjustment and the waste. The footer's 8 equals the outgoing 6 + 1 + 1.
        Assert.Equal(6, moves.Rows.Count);
        Assert.Equal(8m, (decimal)moves.Footer![4]!);

        // Cancelling the transfer removes its exit and receipts.
        posting.Cancel(tr.Id, UserId);
        // Cancelling after full receipt puts the 6 back into A (2 + 6 = 8) and takes them out of
        // B.
        Assert.Equal((8m, 0m), (Stock(p.Id, a.Id), Stock(p.Id, b.Id)));
    }
}
