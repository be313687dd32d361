/*
 * Builds the kitchen display ticket list for a branch using two queries on one company connection.
 * The first reads top-level order lines together with their order, product, station, zone, table
 * and waiter details. The second attaches each line's non-deleted child lines, and the result is
 * returned as KdsLine objects with Children filled in.
 */
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;
using Microsoft.Data.SqlClient;

namespace SellaNor.Services;

public class KdsService
{
    /// <summary>
    /// A reyonId of 0 means every station. With includeDone true, lines in status 3 also appear if
    /// their UpdatedAt falls within the last doneWithinMin minutes of UTC time; for example, 30
    /// keeps a line finished 20 minutes ago and drops one finished 40 minutes ago.
    /// </summary>
    public List<KdsLine> GetTickets(int branchId, int reyonId = 0, bool includeDone = false, int doneWithinMin = 30)
    {
        var list = new List<KdsLine>();
        using var con = Database.OpenCompany();
        using (var cmd = con.CreateCommand())
        {
            // Only lines of orders with Status 0 and no parent line are read here, since child
            // lines come from the second query. Waiter names come from the Users table in the
            // database named by AppConfig.DatabaseName, and an order's table codes are joined with
            // ", " into one string. Rows are sorted by LastPrintedAt, then by order id and line
            // id.
            cmd.CommandText = $@"
SELECT l.Id, l.OrderId, o.Code, p.Name, l.Qty, l.SeatNo, l.KitchenNote, l.ReyonId, ry.Name,
       l.LineStatus, l.LastPrintedAt, l.PrintCount, u.FullName,
       (SELECT STRING_AGG(t.Code, ', ') FROM dbo.OrderTables ot JOIN dbo.Tables t ON t.Id=ot.TableId WHERE ot.OrderId=o.Id) AS TableCodes,
       ISNULL(ry.StationType,0), z.Name AS ZoneName, o.CoverCount, o.Note, o.AllergyNote,
       ISNULL(p.IsSpicy,0), ISNULL(o.Priority,0), ISNULL(o.IsVip,0),
       ISNULL(o.OrderType,0), ISNULL(o.Platform,0)
FROM dbo.OrderLines l
JOIN dbo.Orders o ON o.Id = l.OrderId
LEFT JOIN dbo.Products p ON p.Id = l.ProductId
LEFT JOIN dbo.Reyons ry ON ry.Id = l.ReyonId
LEFT JOIN dbo.Zones z ON z.Id = o.ZoneId
LEFT JOIN [{AppConfig.DatabaseName}].dbo.Users u ON u.Id = o.CreatedBy
WHERE o.BranchId=@b AND o.Status=0 AND l.IsDeleted=0 AND l.ParentLineId IS NULL
  AND (l.LineStatus IN (1,2,5) OR (@done=1 AND l.LineStatus=3 AND l.UpdatedAt >= DATEADD(MINUTE,-@win,SYSUTCDATETIME())))
  AND (@r=0 OR l.ReyonId=@r)
ORDER BY l.LastPrintedAt, l.OrderId, l.Id;";
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@r", reyonId);
            cmd.Parameters.AddWithValue("@done", includeDone ? 1 : 0);
            cmd.Parameters.AddWithValue("@win", doneWithinMin);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new KdsLine
                {
                    LineId = r.GetInt32(0), OrderId = r.GetInt32(1), OrderCode = r.GetString(2),
                    ProductName = r.IsDBNull(3) ? null : r.GetString(3),
                    Qty = r.GetDecimal(4), SeatNo = r.GetInt32(5),
                    KitchenNote = r.IsDBNull(6) ? null : r.GetString(6),
                    ReyonId = r.IsDBNull(7) ? null : r.GetInt32(7),
                    ReyonName = r.IsDBNull(8) ? null : r.GetString(8),
                    LineStatus = (OrderLineStatus)r.GetInt32(9),
                    SentAt = r.IsDBNull(10) ? null : r.GetDateTime(10),
                    PrintCount = r.GetInt32(11),
                    WaiterName = r.IsDBNull(12) ? null : r.GetString(12),
                    TableCodes = r.IsDBNull(13) ? null : r.GetString(13),
                    StationType = (StationType)r.GetInt32(14),
                    ZoneName = r.IsDBNull(15) ? null : r.GetString(15),
                    CoverCount = r.IsDBNull(16) ? 0 : r.GetInt32(16),
                    OrderNote = r.IsDBNull(17) ? null : r.GetString(17),
                    AllergyNote = r.IsDBNull(18) ? null : r.GetString(18),
                    IsSpicy = !r.IsDBNull(19) && r.GetBoolean(19),
                    Priority = !r.IsDBNull(20) && r.GetBoolean(20),
                    IsVip = !r.IsDBNull(21) && r.GetBoolean(21),
                    OrderType = (OrderType)r.GetInt32(22),
                    Platform = (DeliveryPlatform)r.GetInt32(23)
                });
        }
        // Returning here also keeps the second query from being built with an empty IN list.
        if (list.Count == 0) return list;

        // Child rows are matched only against these top-level ids, so a child's own children are
        // not loaded.
        var ids = list.Select(l => l.LineId).ToList();
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = $@"
SELECT l.ParentLineId, p.Name, l.Qty, l.KitchenNote
FROM dbo.OrderLines l LEFT JOIN dbo.Products p ON p.Id=l.ProductId
WHERE l.IsDeleted=0 AND l.ParentLineId IN ({string.Join(",", ids)});";
            using var r = cmd.ExecuteReader();
            // Indexes the loaded lines by id so each child row can be appended to its parent's
            // Children in the order the rows arrive.
            var by = list.ToDictionary(l => l.LineId);
            while (r.Read())
            {
                var pid = r.GetInt32(0);
                if (by.TryGetValue(pid, out var ln))
                    ln.Children.Add(new KdsChild { ProductName = r.IsDBNull(1) ? null : r.GetString(1), Qty = r.GetDecimal(2), KitchenNote = r.IsDBNull(3) ? null : r.GetString(3) });
            }
        }
        return list;
    }
}
