/*
 * Exposes shift operations for the caller's branch and kiosk, open only to the SysAdmin and
 * Kasiyer roles. Each action delegates to ShiftService, taking the branch from BranchId() and the
 * kiosk from Session.CurrentKioskNo. Close and Report first look the id up in the branch's shift
 * list, so a shift from another branch returns 404. An InvalidOperationException from the service
 * becomes 400 when opening or closing, and 404 for reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace SellaNor.Api.Controllers
{
    [Route("api/shifts")]
    [Authorize(Roles = "SysAdmin,Kasiyer")]
    public class ShiftsController : PosControllerBase
    {
        /// <summary>
        /// Created with each controller instance rather than injected.
        /// </summary>
        private readonly ShiftService _svc = new ShiftService();

        [HttpGet("current")]
        public ActionResult<Shift> Current() =>
            Ok(_svc.GetOpenShift(BranchId(), Session.CurrentKioskNo));

        [HttpPost("open")]
        public ActionResult<Shift> Open([FromBody] OpenShiftRequest req)
        {
            try
            {
                return Ok(_svc.OpenShift(BranchId(), Session.CurrentKioskNo, req.OpeningFloat, UserId));
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        [HttpPost("{id:int}/close")]
        public ActionResult Close(int id, [FromBody] CloseShiftRequest req)
        {
            var s = _svc.ListShifts(BranchId()).FirstOrDefault(x => x.Id == id);
            // A null match means the id is not in this branch's list; the BranchId comparison also
            // rejects any listed shift that belongs to another branch.
            if (s is null || s.BranchId != BranchId()) return NotFound(new { error = "Vardiya bulunamadı." });
            try
            {
                _svc.CloseShift(id, req.CountedCash, req.Note, UserId);
                return Ok();
            }
            catch (InvalidOperationException ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        [HttpGet("{id:int}/report")]
        public ActionResult<ShiftReport> Report(int id)
        {
            var s = _svc.ListShifts(BranchId()).FirstOrDefault(x => x.Id == id);
            if (s is null || s.BranchId != BranchId()) return NotFound(new { error = "Vardiya bulunamadı." });
            try { return Ok(_svc.GetReport(id)); }
            catch (InvalidOperationException ex) { return NotFound(new { error = ex.Message }); }
        }

        /// <summary>
        /// from and to are optional, and null values are passed through to ListShifts unchanged.
        /// </summary>
        [HttpGet("list")]
        public ActionResult<IEnumerable<Shift>> List([FromQuery] DateTime? from, [FromQuery] DateTime? to) =>
            Ok(_svc.ListShifts(BranchId(), from, to));
    }
}
