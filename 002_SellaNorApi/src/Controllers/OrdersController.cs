/*
 * ASP.NET Core endpoints for a branch's open orders: reading and opening an order for a table,
 * adding and changing lines, kitchen sending, payment, table moves, split and merge, notes, flags
 * and campaigns. Each action that takes an order, line or table id first checks that the id's
 * branch matches the caller's BranchId() and answers 404 otherwise, so ids from other branches
 * look like missing ones. The work is then handed to OrderService, and an
 * InvalidOperationException it throws becomes a 400 with an error body. Many changes then push a
 * table-changed message through PosNotifier.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SellaNor.Api.Hubs;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Api.Controllers;

[Route("api/orders")]
[Authorize(Roles = "SysAdmin,Kasiyer,Garson")]
public class OrdersController(PosNotifier notifier) : PosControllerBase
{
    /// <summary>
    /// Actions with this extra Authorize attribute must satisfy it as well as the class-level one,
    /// so only SysAdmin and Kasiyer can use them.
    /// </summary>
    private const string PaymentRoles = "SysAdmin,Kasiyer";
    /// <summary>
    /// The services are built with new for each controller instance rather than injected, so each
    /// request works with its own set.
    /// </summary>
    private readonly OrderService _orders = new();
    private readonly CustomerService _customers = new();
    private readonly PosCatalogService _catalog = new();

    // Tenant sınırı: BranchId filtresi olmayan hiçbir sorgu/işlemde bir şube
    // diğerinin verisine dokunamaz; yabancı id'ye dokunan istek 404 alır.
    private bool OwnsOrder(int orderId) => _orders.GetOrderBranch(orderId) == BranchId();
    private bool OwnsLine(int lineId) => _orders.GetLineBranch(lineId) == BranchId();
    private bool OwnsTable(int tableId) => _orders.GetTableBranch(tableId) == BranchId();

    [HttpGet("by-table/{tableId:int}")]
    public ActionResult<object> ByTable(int tableId)
    {
        // The table is checked before the lookup, so a foreign table gets the same 404 as a
        // missing one.
        if (!OwnsTable(tableId)) return NotFound();
        var order = _orders.GetOpenByTable(tableId);
        // With no open order the response is still 200 with the same shape, a null order and an
        // empty line list. The cast gives the anonymous property a type that can hold null.
        return order == null ? Ok(new { order = (object?)null, lines = Array.Empty<object>() })
            : Ok(new { order, lines = _orders.GetLines(order.Id) });
    }

    [HttpGet("{id:int}/lines")]
    public ActionResult<IEnumerable<OrderLine>> Lines(int id)
    {
        return OwnsOrder(id) ? Ok(_orders.GetLines(id)) : NotFound();
    }

    [HttpPost("open")]
    public ActionResult<Order> Open([FromBody] OpenOrderRequest req)
    {
        if (!OwnsTable(req.TableId)) return NotFound();
        var existing = _orders.GetOpenByTable(req.TableId);
        if (existing != null) return Ok(existing); // Idempotent: zaten açık adisyon varsa onu döndür.

        // Adisyon varsayılan perakende ("PA") cari hesaptan açılır.
        var cari = _customers.GetAll().FirstOrDefault(c => c.Code == "PA");
        // The "PA" card is looked up again on every open, and nothing is created when it is
        // missing.
        if (cari == null) return BadRequest("Varsayılan 'PA' (perakende) cari kartı bulunamadı.");
        // The branch comes from the caller, never from the request body, and the order is opened
        // for this single table.
        var order = _orders.CreateOrder(BranchId(), req.ZoneId, cari.Id, new[] { req.TableId }, UserId);
        Notify();
        return Ok(order);
    }

    [HttpPost("{id:int}/lines")]
    public ActionResult<OrderLine> AddLine(int id, [FromBody] AddLineRequest req)
    {
        var order = _orders.GetById(id);
        // The whole order is loaded here instead of calling OwnsOrder, because its ZoneId is
        // needed when the line is added.
        if (order == null || order.BranchId != BranchId()) return NotFound("Adisyon bulunamadı.");
        // Searching only this branch's catalog means a product from another branch is reported as
        // not found.
        var product = _catalog.GetProducts(BranchId()).FirstOrDefault(p => p.Id == req.ProductId);
        if (product == null) return BadRequest("Ürün bulunamadı.");
        if (product.IsSalesStopped) return BadRequest("Ürün satışa kapalı.");
        // The checks run in order. Product problems are reported before quantity problems, so Qty
        // 0 on a closed product returns "Ürün satışa kapalı." This error is an object with an
        // error field, while the two earlier ones are plain strings.
        if (req.Qty <= 0) return BadRequest(new { error = "Miktar 0'dan büyük olmalı." });

        // Birim fiyat sunucudan alınır (istemci manipüle edemez).
        var line = _orders.AddLine(id, order.ZoneId, req.ProductId, req.Qty, product.Price,
            product.TaxRate, req.Note, req.SeatNo, UserId);
        return Ok(line);
    }

    [HttpPatch("lines/{lineId:int}/qty")]
    public IActionResult ChangeQty(int lineId, [FromBody] ChangeQtyRequest req)
    {
        if (!OwnsLine(lineId)) return NotFound();
        try
        {
            // A quantity of zero or less cancels the line with stock returned and no reason. For
            // example, Qty 0 goes to CancelLine, not ChangeQty.
            if (req.Qty <= 0) _orders.CancelLine(lineId, UserId, true);
            else _orders.ChangeQty(lineId, req.Qty, UserId);
            return Ok();
        }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    [HttpDelete("lines/{lineId:int}")]
    public IActionResult CancelLine(int lineId, [FromQuery] string reason, [FromQuery] bool returnToStock = true)
    {
        // reason comes from the query string. returnToStock is true unless the query sets it to
        // false.
        if (!OwnsLine(lineId)) return NotFound();
        try { _orders.CancelLine(lineId, UserId, returnToStock, reason); return Ok(); }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
    }

    // Ürünsüz kalan adisyonu temizler; temizleme hatası asıl HTTP sonucunu bozmaz.
    [HttpPost("{id:int}/delete-if-empty")]
    public async Task<IActionResult> DeleteIfEmpty(int id)
    {
        // The ownership check stays outside the try, so a foreign id still gets 404 even though
        // cleanup errors are ignored.
        if (!OwnsOrder(id)) return NotFound();
        try { _orders.DeleteIfEmpty(id, UserId); } catch { }
        // The notification is sent even when the order was not empty or deletion failed.
        await Notify();
        return Ok();
    }

    [HttpPost("{id:int}/send")]
    public async Task<ActionResult<IEnumerable<KitchenTicket>>> Send(int id)
    {
        if (!OwnsOrder(id)) return NotFound();
        // The resulting kitchen tickets go out as a kitchen-ticket message for this company and
        // branch, not as a table change.
        var tickets = _orders.SendToKitchen(id, UserId);
        await notifier.NewKitchenTicket(CompanyCode, BranchId(), tickets);
        return Ok(tickets);
    }

    [HttpPost("{id:int}/pay")]
    [Authorize(Roles = PaymentRoles)]
    public async Task<ActionResult<ClFiche>> Pay(int id, [FromBody] PayRequest req)
    {
        if (!OwnsOrder(id)) return NotFound();
        // Payment kinds arrive as integers and are cast to PaymentKind. A currency id of zero or
        // less falls back to 1, and every line is stamped with the current UTC time.
        var payments = req.Payments.Select(p => new PaymentLine
        {
            Kind = (PaymentKind)p.Kind,
            Amount = p.Amount,
            InstrumentId = p.InstrumentId,
            CurrencyId = p.CurrencyId <= 0 ? 1 : p.CurrencyId,
            PayDate = DateTime.UtcNow
        }).ToList();
        ClFiche fiche;
        // Passing null for the line ids is the only difference from Settle's call, where the
        // client's chosen top line ids are passed.
        try { fiche = _orders.SettleLines(id, null, payments, req.OverrideCustomerId, UserId); }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
        await Notify();
        return Ok(fiche);
    }

    [HttpPost("{id:int}/settle")]
    [Authorize(Roles = PaymentRoles)]
    public async Task<ActionResult<ClFiche>> Settle(int id, [FromBody] SettleRequest req)
    {
        if (!OwnsOrder(id)) return NotFound();
        // Settle's currency fallback is the configured default rather than a fixed 1. For example,
        // CurrencyId 0 with a default of 3 becomes 3 here but 1 in Pay. If no default exists, 1 is
        // used.
        var defaultCur = new CurrencyService().GetDefaultId() ?? 1;
        var payments = req.Payments.Select(p => new PaymentLine
        {
            Kind = (PaymentKind)p.Kind,
            Amount = p.Amount,
            InstrumentId = p.InstrumentId,
            CurrencyId = p.CurrencyId > 0 ? p.CurrencyId : defaultCur,
            PayDate = DateTime.UtcNow
        }).ToList();
        ClFiche fiche;
        try { fiche = _orders.SettleLines(id, req.TopLineIds, payments, req.OverrideCustomerId, UserId); }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
        await Notify();
        return Ok(fiche);
    }

    [HttpPost("lines/{lineId:int}/treat")]
    [Authorize(Roles = PaymentRoles)]
    public IActionResult Treat(int lineId, [FromBody] TreatRequest req)
    {
        if (!OwnsLine(lineId)) return NotFound();
        // The IsTreat value is passed straight through, so the same endpoint both marks a line as
        // a treat and clears that mark.
        _orders.SetTreat(lineId, req.IsTreat, UserId);
        return Ok();
    }

    [HttpPost("lines/{lineId:int}/discount")]
    [Authorize(Roles = PaymentRoles)]
    public IActionResult Discount(int lineId, [FromBody] DiscountRequest req)
    {
        if (!OwnsLine(lineId)) return NotFound();
        // The discount amount is passed to the service exactly as received.
        _orders.SetLineDiscount(lineId, req.Amount, UserId);
        return Ok();
    }

    [HttpPost("lines/{lineId:int}/note")]
    public IActionResult Note(int lineId, [FromBody] NoteRequest req)
    {
        if (!OwnsLine(lineId)) return NotFound();
        _orders.UpdateLineNote(lineId, req.Note, UserId);
        return Ok();
    }

    [HttpPost("{id:int}/move")]
    public async Task<IActionResult> Move(int id, [FromBody] MoveRequest req)
    {
        // Both the source order and the target table must belong to the caller's branch.
        if (!OwnsOrder(id) || !OwnsTable(req.TargetTableId)) return NotFound();
        try { _orders.MoveOrder(id, req.TargetTableId, UserId); }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
        await Notify();
        return Ok();
    }

    [HttpPost("{id:int}/split")]
    public async Task<ActionResult<Order>> Split(int id, [FromBody] SplitRequest req)
    {
        if (!OwnsOrder(id) || !OwnsTable(req.TargetTableId)) return NotFound();
        Order newOrder;
        // A missing LineIds list is replaced with an empty one, so the service never gets null.
        try { newOrder = _orders.SplitOrder(id, req.LineIds ?? new List<int>(), req.TargetTableId, UserId); }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
        await Notify();
        return Ok(newOrder);
    }

    [HttpPost("{id:int}/merge")]
    public async Task<IActionResult> Merge(int id, [FromBody] MergeRequest req)
    {
        // Both orders must belong to the caller's branch before they are merged.
        if (!OwnsOrder(id) || !OwnsOrder(req.TargetOrderId)) return NotFound();
        try { _orders.MergeOrders(id, req.TargetOrderId, UserId); }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
        await Notify();
        return Ok();
    }

    [HttpPost("{id:int}/transfer-lines")]
    public async Task<IActionResult> TransferLines(int id, [FromBody] TransferLinesRequest req)
    {
        if (!OwnsOrder(id) || !OwnsOrder(req.TargetOrderId)) return NotFound();
        // A null line list becomes empty here too, as in Split.
        try { _orders.MoveLines(id, req.LineIds ?? new List<int>(), req.TargetOrderId, UserId); }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
        await Notify();
        return Ok();
    }

    [HttpPost("{id:int}/cover")]
    public IActionResult Cover(int id, [FromBody] CoverRequest req)
    {
        if (!OwnsOrder(id)) return NotFound();
        // The cover count changes without a notification, like the other line-level edits in this
        // controller.
        _orders.SetCoverCount(id, req.Count, UserId);
        return Ok();
    }

    [HttpPost("{id:int}/order-note")]
    public async Task<IActionResult> OrderNote(int id, [FromBody] NoteRequest req)
    {
        if (!OwnsOrder(id)) return NotFound();
        _orders.SetOrderNote(id, req.Note, UserId);
        await Notify();
        return Ok();
    }

    [HttpPost("{id:int}/allergy")]
    public async Task<IActionResult> Allergy(int id, [FromBody] NoteRequest req)
    {
        if (!OwnsOrder(id)) return NotFound();
        _orders.SetAllergyNote(id, req.Note, UserId);
        await Notify();
        return Ok();
    }

    [HttpPost("{id:int}/flags")]
    public async Task<IActionResult> Flags(int id, [FromBody] OrderFlagsRequest req)
    {
        if (!OwnsOrder(id)) return NotFound();
        _orders.SetOrderFlags(id, req.Vip, req.Priority, UserId);
        await Notify();
        return Ok();
    }

    /// <summary>
    /// The branch filter is applied here from the caller's own branch. No id is taken, so there is
    /// no ownership check.
    /// </summary>
    [HttpGet("unpaid")]
    public ActionResult<IEnumerable<UnpaidTable>> Unpaid() =>
        Ok(_orders.GetUnpaidTables(BranchId()));

    [HttpPost("{id:int}/reprint")]
    public IActionResult Reprint(int id)
    {
        if (!OwnsOrder(id)) return NotFound();
        _orders.Reprint(id, UserId);
        return Ok();
    }

    [HttpGet("{id:int}/campaigns")]
    public ActionResult<IEnumerable<CampaignDto>> Campaigns(int id)
    {
        if (!OwnsOrder(id)) return NotFound();
        // Applied campaign ids go into a set so each active campaign can be marked with a quick
        // lookup. Eligibility is asked of the service once per campaign.
        var applied = _orders.GetAppliedCampaignIds(id).ToHashSet();
        // Active campaigns are chosen by local time (DateTime.Now), while payments use UTC.
        var active = new CampaignService().GetActive(BranchId(), DateTime.Now);
        return Ok(active.Select(c => new CampaignDto(c.Id, c.Name, applied.Contains(c.Id),
            _orders.IsCampaignEligible(id, c))));
    }

    [HttpPost("{id:int}/campaigns/{cid:int}")]
    public async Task<IActionResult> ApplyCampaign(int id, int cid)
    {
        if (!OwnsOrder(id)) return NotFound();
        // The campaign id is passed to the service along with the caller's branch.
        try { _orders.ApplyCampaign(id, cid, BranchId(), UserId); }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
        await Notify();
        return Ok();
    }

    [HttpDelete("{id:int}/campaigns")]
    public async Task<IActionResult> RemoveCampaign(int id)
    {
        if (!OwnsOrder(id)) return NotFound();
        _orders.RemoveCampaign(id, UserId);
        await Notify();
        return Ok();
    }

    /// <summary>
    /// The message is scoped to the company code and branch, and its payload carries only the
    /// branch id. Clients are expected to reload what they need after receiving it.
    /// </summary>
    private Task Notify() => notifier.TableChanged(CompanyCode, BranchId(), new { branchId = BranchId() });
}
