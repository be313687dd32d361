/*
 * Loyalty points endpoints: any allowed role reads a customer's balance and up to 200 movements,
 * while reading and saving the program settings is limited to SysAdmin by the method attribute.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SellaNor.Models;
using SellaNor.Services;
namespace SellaNor.Api.Controllers;
[Route("api/loyalty")]
[Authorize(Roles = "SysAdmin,Kasiyer,Garson")]
public class LoyaltyController : PosControllerBase
{
    private readonly LoyaltyService _svc = new();
    [HttpGet("balance/{customerId:int}")]
    public ActionResult<object> Balance(int customerId)
    {
        var s = _svc.GetSettings();
        // The balance is returned with the current settings, so the client can show in one call
        // whether the program is active and what its earn and redeem rates are.
        return Ok(new { customerId, balance = _svc.GetBalance(customerId), isActive = s.IsActive, redeemRate = s.RedeemRate, earnRate = s.EarnRate });
    }
    [HttpGet("movements/{customerId:int}")]
    public ActionResult<IEnumerable<LoyaltyMovement>> Movements(int customerId)
        => Ok(_svc.GetMovements(customerId, 200));
    [HttpGet("settings")]
    [Authorize(Roles = "SysAdmin")]
    public ActionResult<LoyaltySettings> GetSettings() => Ok(_svc.GetSettings());
    [HttpPost("settings")]
    [Authorize(Roles = "SysAdmin")]
    public IActionResult SaveSettings([FromBody] LoyaltySettingsDto req)
    {
        try { _svc.SaveSettings(new LoyaltySettings { IsActive = req.IsActive, EarnRate = req.EarnRate, RedeemRate = req.RedeemRate }, UserId); return Ok(); }
        catch (ArgumentException ex) { return BadRequest(new { message = ex.Message }); }
    }
}
