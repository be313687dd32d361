/*
 * Kitchen display endpoints for the caller's branch: Tickets lists up to 30 lines filtered by
 * reyonId and includeDone, and three line actions move one order line to a new status. Each action
 * first confirms the line belongs to the caller's branch, then stores the status with the acting
 * user id, then notifies the branch's devices. Clients are therefore told only after the change is
 * saved. Start and Delivered raise TableChanged, and Ready raises KitchenTicketReady with the line
 * id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SellaNor.Services;
using SellaNor.Api.Hubs;
using SellaNor.Models;
namespace SellaNor.Api.Controllers;
/// <summary>Mutfak/bar ekranı (KDS): şubenin fişlerini listeler ve kalemleri
/// HAZIRLANIYOR → HAZIR → TESLİM EDİLDİ adımlarından geçirir; her adımda
/// şubedeki cihazlara bildirim gider.</summary>
[Route("api/kitchen")]
[Authorize(Roles = "SysAdmin,Mutfak,Garson,Kasiyer")]
public class KitchenController : PosControllerBase
{
    private readonly PosNotifier _notifier;
    private readonly KdsService _kds = new();
    private readonly OrderService _orders = new();
    public KitchenController(PosNotifier notifier) => _notifier = notifier;
    [HttpGet("tickets")]
    public ActionResult<IEnumerable<KdsLine>> Tickets([FromQuery] int reyonId = 0, [FromQuery] bool includeDone = false)
        => Ok(_kds.GetTickets(BranchId(), reyonId, includeDone, 30));
    private bool OwnsLine(int lineId)
    {
        // A missing line has no branch, so it fails the check just like a foreign line, and the
        // caller gets 404 either way.
        var b = _orders.GetLineBranch(lineId);
        return b.HasValue && b.Value == BranchId();   // başka şubenin kalemi gizlenir
    }
    [HttpPost("lines/{lineId:int}/start")]
    public async Task<IActionResult> Start(int lineId)
    {
        if (!OwnsLine(lineId)) return NotFound();
        _orders.SetLineStatus(lineId, OrderLineStatus.Hazirlaniyor, UserId);
        await _notifier.TableChanged(CompanyCode, BranchId(), new { lineId });
        return Ok();
    }
    [HttpPost("lines/{lineId:int}/ready")]
    public async Task<IActionResult> Ready(int lineId)
    {
        if (!OwnsLine(lineId)) return NotFound();
        _orders.SetLineStatus(lineId, OrderLineStatus.Hazir, UserId);
        await _notifier.KitchenTicketReady(CompanyCode, BranchId(), new { lineId });
        return Ok();
    }
    [HttpPost("lines/{lineId:int}/delivered")]
    public async Task<IActionResult> Delivered(int lineId)
    {
        if (!OwnsLine(lineId)) return NotFound();
        _orders.SetLineStatus(lineId, OrderLineStatus.Teslim, UserId);
        await _notifier.TableChanged(CompanyCode, BranchId(), new { lineId });
        return Ok();
    }
}
