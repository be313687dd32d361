/*
 * Gift card endpoints scoped to the caller's branch. Listing, lookup by code, movement history and
 * cancellation hide cards of other branches unless the caller is SysAdmin, answering 404 rather
 * than revealing them. Issue and Cancel add a SysAdmin/Kasiyer requirement on top of the class
 * roles, and service errors come back as 400 with the exception message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SellaNor.Models;
using SellaNor.Services;
namespace SellaNor.Api.Controllers;
[Route("api/giftcards")]
[Authorize(Roles = "SysAdmin,Kasiyer,Garson")]
public class GiftCardsController : PosControllerBase
{
    private readonly GiftCardService _svc = new();
    [HttpGet]
    public ActionResult<IEnumerable<GiftCard>> List() => Ok(_svc.GetAll(true)
        .Where(c => c.BranchId == BranchId() || User.IsInRole("SysAdmin")).ToList());
    [HttpGet("by-code/{code}")]
    public ActionResult<GiftCard> ByCode(string code)
    {
        var c = _svc.GetByCode(code);
        if (c == null || (c.BranchId != BranchId() && !User.IsInRole("SysAdmin")))
            return NotFound(new { message = "Hediye çeki bulunamadı." });
        return Ok(c);
    }
    [HttpPost]
    [Authorize(Roles = "SysAdmin,Kasiyer")]
    public ActionResult<GiftCard> Issue([FromBody] GiftCardIssueRequest req)
    {
        // SaleKind arrives as a number and is cast to PaymentKind; the current user id is passed
        // along as the acting user.
        try { return Ok(_svc.Issue(req.Amount, req.CurrencyId, req.CustomerId, req.ExpiresUtc,
            req.Code, req.Note, (PaymentKind)req.SaleKind, req.SaleInstrumentId, UserId)); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        { return BadRequest(new { message = ex.Message }); }
    }
    [HttpGet("{id:int}/movements")]
    public ActionResult<IEnumerable<GiftCardMovement>> Movements(int id)
    {
        var c = _svc.GetById(id);
        if (c == null || (c.BranchId != BranchId() && !User.IsInRole("SysAdmin"))) return NotFound();
        // History is capped at 200 movements.
        return Ok(_svc.GetMovements(id, 200));
    }
    [HttpDelete("{id:int}")]
    [Authorize(Roles = "SysAdmin,Kasiyer")]
    public IActionResult Cancel(int id)
    {
        var c = _svc.GetById(id);
        if (c == null || (c.BranchId != BranchId() && !User.IsInRole("SysAdmin"))) return NotFound();
        try { _svc.Cancel(id, UserId); return Ok(); }
        catch (InvalidOperationException ex) { return BadRequest(new { message = ex.Message }); }
    }
}
