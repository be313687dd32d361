/*
 * Returns the payment instruments for a requested payment kind, limited to the session's branch
 * and, where one resolves, the current kiosk. The integer kind is cast to PaymentKind and routed
 * to a service. Active cash registers, card POS accounts and meal voucher accounts pass through a
 * local helper that keeps rows matching the kiosk or branch scope. If that scope filter leaves
 * nothing, the helper falls back to every active row of the branch. Bank accounts skip branch and
 * scope filtering and carry the fixed label "Banka". Unmatched kinds return an empty list.
 */
using SellaNor.Api.Controllers;
using Microsoft.AspNetCore.Mvc;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Api.Controllers;

/// <summary>
/// POS tarafı yardımcı uçlar (tahsilat listeleri).
/// </summary>
[Route("api/pos")]
public class PosController : PosControllerBase
{
    /// <summary>
    /// Kart/havale/nakit kasa-POS hesaplarını döner.
    /// kind: 0=Nakit, 1=Kart, 2=Yemek kartı, 8=Havale/EFT(banka).
    /// Şube + şu anki kiosk bazlı kapsam filtresi uygulanır.
    /// </summary>
    [HttpGet("instruments")]
    public ActionResult<IEnumerable<InstrumentDto>> Instruments([FromQuery] int kind)
    {
        // With no session branch this is 0, so only rows whose BranchId is 0 pass the branch
        // filters below.
        int branchId = BranchId();
        // Önce şu anki kiosk numarasından kioskId'yi çöz (Kiosk scope'larında
        // hangi kioskun hesapları geleceği için).
        var curKiosk = new KioskService().GetByNo(branchId, Session.CurrentKioskNo);
        // Null when no kiosk has the current number, which switches the helper's Match from kiosk
        // scope to branch scope.
        int? kioskId = curKiosk?.Id;
        // The cast does not validate, so undefined numbers reach the default arm. Arms are tried
        // in order, so the card check only sees values other than Nakit.
        return (PaymentKind)kind switch
        {
            PaymentKind.Nakit => Ok(FilterAndProject(
                new CashRegisterService().GetAll().Where(x => x.IsActive && x.BranchId == branchId),
                x => x.Id, x => x.Name, x => x.Scope, x => x.KioskId)),
            var k when k.IsCardType() => Ok(FilterAndProject(
                new PosService().GetAll().Where(x => x.IsActive && x.BranchId == branchId),
                x => x.Id, x => x.Name, x => x.Scope, x => x.KioskId)),
            PaymentKind.YemekCeki => Ok(FilterAndProject(
                new MealVoucherAccountService().GetAll().Where(x => x.IsActive && x.BranchId == branchId),
                x => x.Id, x => x.Name, x => x.Scope, x => x.KioskId)),
            PaymentKind.HavaleEft => Ok(new BankAccountService().GetAll().Where(x => x.IsActive)
                .Select(x => new InstrumentDto(x.Id, x.Name, "Banka")).ToList()),
            _ => Ok(new List<InstrumentDto>()),
        };

        List<InstrumentDto> FilterAndProject<T>(IEnumerable<T> all,
            Func<T, int> id, Func<T, string> name, Func<T, FinanceScope> sc, Func<T, int?> kid)
        {
            // Example: with kioskId 5, only FinanceScope.Kiosk rows whose KioskId is 5 match. With
            // no kiosk, only FinanceScope.Sube rows match, whatever their KioskId.
            bool Match(FinanceScope s, int? kidCol) =>
                kioskId is not null ? s == FinanceScope.Kiosk && kidCol == kioskId : s == FinanceScope.Sube;

            // Önce filtreli liste — boşsa filtreyi gevşet.
            var list = all.ToList();
            var filtered = list.Where(x => Match(sc(x), kid(x)))
                .Select(x => new InstrumentDto(id(x), name(x), sc(x).ToTr())).ToList();
            // Fallback example: if kiosk 5 has no register of its own, all active branch registers
            // are returned, including other kiosks'.
            var rows = filtered.Count > 0
                ? filtered
                : list.Select(x => new InstrumentDto(id(x), name(x), sc(x).ToTr())).ToList();
            return rows;
        }
    }
}
