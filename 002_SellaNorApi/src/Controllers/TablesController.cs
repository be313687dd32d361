/*
 * Serves the table plan for the caller's branch: its zones, and per-zone table boards flattened
 * into anonymous objects for the client. Both actions load all zones and filter them by BranchId()
 * in memory.
 */
using System.Collections.Generic;
using System.Linq;
using SellaNor.Services;
using Microsoft.AspNetCore.Mvc;

namespace SellaNor.Api.Controllers
{
    [Route("api/tables")]
    public class TablesController : PosControllerBase
    {
        private readonly ZoneService _zones = new ZoneService();
        private readonly TableBoardService _board = new TableBoardService();

        [HttpGet("zones")]
        public ActionResult<IEnumerable<object>> Zones()
        {
            int b = BranchId();
            return Ok(_zones.GetAll().Where(z => z.BranchId == b)
                .Select(z => new { id = z.Id, name = z.Name, branchId = z.BranchId }));
        }

        [HttpGet("board")]
        public ActionResult<IEnumerable<object>> Board([FromQuery] int zoneId)
        {
            int b = BranchId();
            // A zone id that is unknown or belongs to another branch returns 404 before the board
            // is loaded.
            if (!_zones.GetAll().Any(z => z.Id == zoneId && z.BranchId == b)) return NotFound();
            var items = _board.GetBoard(zoneId);
            // The status is sent as its integer value.
            return Ok(items.Select(t => new
            {
                tableId = t.TableId, code = t.Code, name = t.Name, display = t.Display,
                seats = t.Seats, status = (int)t.Status, orderId = t.OrderId,
                amount = t.Amount, waiterName = t.WaiterName, openedAt = t.OpenedAt
            }));
        }
    }
}
