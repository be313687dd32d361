using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SellaNor.Helpers;
using SellaNor.Services;

namespace SellaNor.Api.Controllers;

/// <summary>
/// Rapor uçları. Yetki: SysAdmin ve Kasiyer. Şube seçimi yalnızca SysAdmin'e açık;
/// diğer roller kendi oturum şubesini görür.
/// </summary>
[Authorize(Roles = "SysAdmin,Kasiyer")]
[Route("api/reports")]
public class ReportsController : PosControllerBase
{
    private readonly DashboardService _dashboard = new();
    private readonly ReportService _reports = new();

    /// <summary>"Bugünün işleri" — seçili şube (SysAdmin'e şube seçimi açık).</summary>
    [HttpGet("dashboard")]
    public ActionResult<object> Dashboard([FromQuery] int? branchId, [FromQuery] DateTime? date)
    {
        // Non-admins always get their session branch here; the query branchId is ignored for them.
        int b = ScopedBranch(branchId);
        // Rejects when neither a permitted query value nor a session branch yields a positive id.
        if (b <= 0) return BadRequest("branchId gerekli.");
        return Ok(_dashboard.Get(b, date ?? DateTime.Today));
    }

    /// <summary>Z raporları listesi — tarih aralığı.</summary>
    [HttpGet("z-list")]
    public ActionResult<object> ZList(
        [FromQuery] int? branchId,
        [FromQuery] DateTime from,
        [FromQuery] DateTime to) =>
        Ok(_reports.GetZReportList(ScopedNullableBranch(branchId), null, from, Until(to)));

    /// <summary>Masa canlı bakış — anlık boş/dolu durumu.</summary>
    [HttpGet("tables-live")]
    public ActionResult<object> TablesLive(
        [FromQuery] int? branchId,
        [FromQuery] int? zoneId) =>
        Ok(_reports.GetTableLiveStatus(ScopedNullableBranch(branchId), zoneId));

    /// <summary>Fiş Raporu — tarih aralığı.</summary>
    [HttpGet("fiche")]
    public ActionResult<object> Fiche(
        [FromQuery] int? branchId,
        [FromQuery] DateTime from,
        [FromQuery] DateTime to) =>
        Ok(_reports.GetFicheReport(ScopedBranch(branchId), from, Until(to)));

    /// <summary>İptal raporu.</summary>
    [HttpGet("cancellations")]
    public ActionResult<object> Cancellations(
        [FromQuery] int? branchId,
        [FromQuery] DateTime from,
        [FromQuery] DateTime to) =>
        Ok(_reports.GetCancellationReport(ScopedBranch(branchId), from, Until(to)));

    /// <summary>Kiosk para özeti — tarih aralığı.</summary>
    [HttpGet("kiosk-money")]
    public ActionResult<object> KioskMoney(
        [FromQuery] int? branchId,
        [FromQuery] DateTime from,
        [FromQuery] DateTime to) =>
        Ok(_reports.GetKioskMoney(ScopedNullableBranch(branchId), null, from, Until(to)));

    private bool CanCrossBranch => Session.IsSysAdmin;

    /// <summary>
    /// Only SysAdmin may pick another branch; everyone else is pinned to the session branch,
    /// falling back to 0.
    /// </summary>
    private int ScopedBranch(int? q) =>
        CanCrossBranch ? (q ?? Session.CurrentBranch?.Id ?? 0) : (Session.CurrentBranch?.Id ?? 0);

    /// <summary>
    /// Same rule as ScopedBranch, but yields null instead of 0 when no branch is known.
    /// </summary>
    private int? ScopedNullableBranch(int? q) =>
        CanCrossBranch ? (q ?? Session.CurrentBranch?.Id) : Session.CurrentBranch?.Id;

    // Bitiş tarihi gün-bazlı → gün SONUNA kadar dahil et (23:59:59).
    private static DateTime Until(DateTime to) =>
        to.Date == to ? to.Date.AddDays(1).AddSeconds(-1) : to;
}
