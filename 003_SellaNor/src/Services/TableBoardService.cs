using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services
{
    /// <summary>
    /// Masa yerleşik planı + canlı durum (boş / dolu / rezerve).
    /// - Dolu (Occupied): bu masada kendi siparişi olan açık adisyon (Orders.Status=0).
    /// - Rezerve (Reserved): o günün iptal edilmemiş / tamamlanmamış bir rezervasyonuna denk geliyor.
    /// - Boş (Empty): ikisi de değil.
    /// </summary>
    public class TableBoardService
    {
        private readonly TableService _tables = new TableService();
        private readonly ReservationService _reservations = new ReservationService();

        /// <summary>Bir bölgenin planı + verilen gün için masaların durumu.</summary>
        /// <param name="day">Hangi gün incelenecek (null → bugün). Rezerve etiketleri
        /// bu güne göre hesaplanır.</param>
        public List<TableBoardItem> GetBoard(int zoneId, DateTime? day = null)
        {
            // Only the calendar date is used, so any time part of the passed day is ignored when
            // matching reservations.
            var date = (day ?? DateTime.Today).Date;

            var items = _tables.GetByZone(zoneId)
                .Select(t => new TableBoardItem
                {
                    TableId = t.Id, Code = t.Code, Name = t.Name,
                    Shape = t.Shape, Seats = t.Seats,
                    X = t.X, Y = t.Y, Width = t.Width, Height = t.Height,
                    Status = TableBoardStatus.Empty
                })
                .ToList();

            // Throws if the zone returned the same table Id twice; lookups below need one item per
            // table.
            var byTable = items.ToDictionary(i => i.TableId);

            // 1) Dolu masalar — ham ADO.NET, Companies DB'den
            using (var conn = Database.OpenCompany())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
SELECT ot.TableId, o.Id, o.OpenedAt, u.FullName,
       (SELECT ISNULL(SUM(l.Qty*l.UnitPrice),0) FROM dbo.OrderLines l WHERE l.OrderId=o.Id AND l.IsDeleted=0 AND l.LineStatus<>4) AS Total
FROM dbo.Orders o
JOIN dbo.OrderTables ot ON ot.OrderId=o.Id
LEFT JOIN [" + Helpers.AppConfig.DatabaseName + @"].dbo.Users u ON u.Id=o.CreatedBy
WHERE o.ZoneId=@z AND o.Status=0 AND o.IsDeleted=0;";
                cmd.Parameters.AddWithValue("@z", zoneId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    int tableId = r.GetInt32(0);
                    // Orders whose table is no longer in the zone plan (deleted or moved) are
                    // silently skipped.
                    if (byTable.TryGetValue(tableId, out var item))
                    {
                        item.Status = TableBoardStatus.Occupied;
                        item.OrderId = r.GetInt32(1);
                        item.OpenedAt = r.GetDateTime(2);
                        item.WaiterName = r.IsDBNull(3) ? null : r.GetString(3);
                        // Total leaves out deleted lines and lines with LineStatus 4, and is 0
                        // when no line remains.
                        item.Amount = r.GetDecimal(4);
                    }
                }
            }

            // 2) Rezerve olanlar (dolu olmayanlar) — rezervasyonun etiket rengi de taşınır.
            foreach (var rz in _reservations.GetByDate(zoneId, date))
            {
                // Occupied is set before this loop so an open order always outranks a reservation
                // on the same table.
                if (rz.Status == ReservationStatus.Iptal || rz.Status == ReservationStatus.Tamamlandi) continue;
                foreach (var tableId in rz.TableIds)
                {
                    if (!byTable.TryGetValue(tableId, out var item)) continue;
                    if (item.Status == TableBoardStatus.Occupied) continue;
                    // Aynı masada birden fazla rezervasyon varsa en erken saatli olan masada gösterilir.
                    if (item.Status == TableBoardStatus.Reserved
                        && item.ReservationStart.HasValue && item.ReservationStart.Value <= rz.StartTime)
                        continue;
                    // Reaching here means the table is empty or holds a later reservation, so the
                    // earlier one replaces it along with its customer and tag colour.
                    item.Status = TableBoardStatus.Reserved;
                    item.ReservationCustomer = rz.CustomerName;
                    item.ReservationStart = rz.StartTime;
                    item.TagColor = rz.TagColor;
                }
            }

            return items;
        }
    }
}
