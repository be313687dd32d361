/*
 * Reads stock figures from the company database. GetBalances sums movement quantities per product
 * and warehouse, and through GetAltUnitMap it adds each product's quantity in one secondary unit.
 * GetMovements lists single movements, newest first, under optional date, warehouse and branch
 * filters. Each query opens and disposes its own connection.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services
{
    public class StockService
    {
        public List<StockBalance> GetBalances(int? branchId = null, int? warehouseId = null)
        {
            // The map is built first, on a connection that is closed again before the balance
            // query opens its own.
            var alt = GetAltUnitMap();
            var list = new List<StockBalance>();
            using var conn = Database.OpenCompany();
            using var cmd = conn.CreateCommand();
            // Rows are grouped per product and warehouse, so a product stocked in two warehouses
            // gives two rows. HAVING drops pairs whose movements cancel out to zero.
            cmd.CommandText = @"
SELECT p.Id, p.Code, p.Name, sm.WarehouseId, w.Name AS WhName, SUM(sm.Qty) AS Qty, mu.Name AS MainUnit
FROM dbo.StockMovements sm
JOIN dbo.Products p ON p.Id = sm.ProductId
LEFT JOIN dbo.Warehouses w ON w.Id = sm.WarehouseId
LEFT JOIN [" + Helpers.AppConfig.DatabaseName + @"].dbo.MainUnits mu ON mu.Id = p.MainUnitId
WHERE (@br IS NULL OR sm.BranchId=@br) AND (@wh IS NULL OR sm.WarehouseId=@wh)
GROUP BY p.Id, p.Code, p.Name, sm.WarehouseId, w.Name, mu.Name
HAVING SUM(sm.Qty) <> 0
ORDER BY p.Code, w.Name;";
            // A null filter goes in as DBNull, which makes its '@x IS NULL' test true and so
            // switches that filter off.
            cmd.Parameters.AddWithValue("@br", (object?)branchId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@wh", (object?)warehouseId ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var b = new StockBalance
                {
                    ProductId = r.GetInt32(0), Code = r.GetString(1), Name = r.GetString(2),
                    WarehouseId = r.GetInt32(3), WarehouseName = r.IsDBNull(4) ? null : r.GetString(4),
                    Qty = r.GetDecimal(5), MainUnit = r.IsDBNull(6) ? null : r.GetString(6)
                };
                // Factor1 is the divisor, so a zero factor leaves AltUnit and AltQty unset rather
                // than dividing by zero. Example: Qty 24 with Factor1 12 and Factor2 1 gives 24 ×
                // 1 / 12 = 2, rounded to three decimals.
                if (alt.TryGetValue(b.ProductId, out var a) && a.Factor1 != 0)
                {
                    b.AltUnit = a.Name;
                    b.AltQty = Math.Round(b.Qty * a.Factor2 / a.Factor1, 3);
                }
                list.Add(b);
            }
            return list;
        }

        // ürün -> ürünün ana birimi olmayan ilk (ve genelde tek) alt birim
        private Dictionary<int, (string Name, decimal Factor1, decimal Factor2)> GetAltUnitMap()
        {
            var map = new Dictionary<int, (string, decimal, decimal)>();
            using var conn = Database.OpenCompany();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
SELECT pu.ProductId, mu.Name, pu.ConversionFactor1, pu.ConversionFactor2
FROM dbo.ProductUnits pu
JOIN [" + Helpers.AppConfig.DatabaseName + @"].dbo.MainUnits mu ON mu.Id = pu.UnitId
WHERE pu.IsMainUnit = 0 AND pu.IsDeleted = 0
ORDER BY pu.ProductId, pu.Id;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                int pid = r.GetInt32(0);
                // Rows arrive ordered by product and then by ProductUnits Id, so keeping only the
                // first key makes the lowest-Id unit win for each product.
                if (!map.ContainsKey(pid))
                    map[pid] = (r.GetString(1), r.GetDecimal(2), r.GetDecimal(3));
            }
            return map;
        }

        public List<StockMovement> GetMovements(DateTime? from, DateTime? to, int? warehouseId = null, int? branchId = null)
        {
            var list = new List<StockMovement>();
            using var conn = Database.OpenCompany();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
SELECT sm.Id, sm.ProductId, p.Name, sm.WarehouseId, w.Name, sm.Qty, sm.MovementType, sm.BranchId, sm.MoveDate
FROM dbo.StockMovements sm
JOIN dbo.Products p ON p.Id = sm.ProductId
LEFT JOIN dbo.Warehouses w ON w.Id = sm.WarehouseId
WHERE (@from IS NULL OR sm.MoveDate >= @from) AND (@to IS NULL OR sm.MoveDate < @to)
  AND (@wh IS NULL OR sm.WarehouseId=@wh) AND (@br IS NULL OR sm.BranchId=@br)
ORDER BY sm.MoveDate DESC, sm.Id DESC;";
            // From is cut to midnight and To is moved to midnight of the next day, and the query
            // uses >= and <. A To with any time of day therefore still admits movements made late
            // on that day.
            cmd.Parameters.AddWithValue("@from", (object?)from?.Date ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@to",   (object?)to?.Date.AddDays(1) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@wh",   (object?)warehouseId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@br",   (object?)branchId ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new StockMovement
                {
                    Id = r.GetInt32(0), ProductId = r.GetInt32(1), ProductName = r.GetString(2),
                    WarehouseId = r.GetInt32(3), WarehouseName = r.IsDBNull(4) ? null : r.GetString(4),
                    Qty = r.GetDecimal(5), MovementType = (StockMovementType)r.GetInt32(6),
                    BranchId = r.GetInt32(7), MoveDate = r.GetDateTime(8)
                });
            return list;
        }
    }
}
