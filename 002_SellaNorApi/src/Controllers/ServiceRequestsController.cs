/*
 * Lists, creates and completes service requests within the session's branch. Create checks that
 * any given table or order belongs to that branch, and Complete does the same for the request
 * itself; each answers NotFound otherwise. After a successful write, PosNotifier.ServiceChanged is
 * awaited with the company code and branch before the response is sent. The services are created
 * per controller instance, and only the notifier is injected.
 */
using Microsoft.AspNetCore.Mvc;
using SellaNor.Api.Hubs;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Api.Controllers;

/// <summary>
/// Çağrı uçları — şube genelindeki aktif çağrılar buradan okunur, oluşturulur ve tamamlanır.
/// </summary>
[Route("api/service-requests")]
public class ServiceRequestsController : PosControllerBase
{
    private readonly PosNotifier _hub;
    private readonly ServiceRequestService _svc;
    private readonly OrderService _orders;

    public ServiceRequestsController(PosNotifier notifier)
    {
        _hub = notifier;
        _svc = new ServiceRequestService();
        _orders = new OrderService();
    }

    [HttpGet]
    public ActionResult<IEnumerable<object>> Active([FromQuery] int? type = null)
    {
        // A missing query value stays null instead of becoming 0. Any integer is cast to
        // ServiceRequestType unchecked.
        ServiceRequestType? t = type is null ? null : (ServiceRequestType)type;
        return Ok(_svc.GetActive(BranchId(), t).Select(Project));
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateServiceRequestDto dto)
    {
        int br = BranchId();
        // The branch check runs only when the id is supplied. A mismatch answers NotFound, the
        // same as a missing record.
        if (dto.TableId is int tt && _orders.GetTableBranch(tt) != br) return NotFound();
        if (dto.OrderId is int oo && _orders.GetOrderBranch(oo) != br) return NotFound();
        var saved = _svc.Create(new ServiceRequest
        {
            BranchId = BranchId(),
            TableId = dto.TableId,
            ZoneId = dto.ZoneId,
            OrderId = dto.OrderId,
            Type = (ServiceRequestType)dto.Type,
            Note = dto.Note
        }, UserId);
        // The notification follows the save, so listeners that reload see the new row.
        await _hub.ServiceChanged(CompanyCode, BranchId());
        return Ok(new { id = saved.Id });
    }

    [HttpPost("{id:int}/complete")]
    public async Task<IActionResult> Complete(int id)
    {
        // Başka şubenin kaydı sorgu kimliğini bilerek tamamlanamaz.
        if (_svc.GetBranch(id) != BranchId()) return NotFound();
        // Reached only after the branch check above has passed for this id.
        _svc.Complete(id, UserId);
        await _hub.ServiceChanged(CompanyCode, BranchId());
        return Ok();
    }

    /// <summary>
    /// Enums are sent both as integers and as display text.
    /// </summary>
    private static object Project(ServiceRequest s) => new
    {
        id = s.Id,
        tableId = s.TableId,
        tableCode = s.TableCode,
        zoneId = s.ZoneId,
        zoneName = s.ZoneName,
        orderId = s.OrderId,
        type = (int)s.Type,
        typeText = s.TypeText,
        status = (int)s.Status,
        note = s.Note,
        elapsedText = s.ElapsedText,
    };
}

/// <summary>
/// Type arrives as a plain integer and is cast to ServiceRequestType without a range check.
/// </summary>
public class CreateServiceRequestDto
{
    public int? TableId { get; set; }
    public int? ZoneId { get; set; }
    public int? OrderId { get; set; }
    public int Type { get; set; }
    public string? Note { get; set; }
}
