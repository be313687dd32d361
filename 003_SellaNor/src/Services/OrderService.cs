/*
 * Reads and changes restaurant orders, their lines and the tables they occupy in the company
 * database, and turns payments and refunds into fiche, payment, stock, cash-type and
 * customer-account records. Public methods open their own connection. Multi-step writes run in one
 * SqlTransaction that is rolled back on any exception, and the private helpers that take a
 * connection and transaction write inside the caller's transaction, so everything commits or rolls
 * back together. Menu lines own component lines through ParentLineId: components carry no price,
 * are moved, settled, cancelled and refunded with their menu line, and carry the stock deductions
 * themselves. Most editing methods first call EnsureNotZLocked. Line status moves forward from
 * pending (0) through SendToKitchen, SetLineStatus and SettleLines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>
/// The only instance state is a route resolver, so EnsureNotZLocked can create a fresh OrderService
/// for a single call without losing anything.
/// </summary>
public class OrderService
{
    // Ortak SELECT: masa kodları + ödenmemiş toplam (her masada aynı).
    private const string OrderSelect = @"
SELECT o.Id, o.Code, o.BranchId, o.ZoneId, z.Name AS ZoneName, o.CustomerId, c.Name AS CustomerName,
       o.Status, o.Note, o.OpenedAt, o.ClosedAt,
       (SELECT STRING_AGG(t.Code, ', ') FROM dbo.OrderTables ot JOIN dbo.Tables t ON t.Id=ot.TableId WHERE ot.OrderId=o.Id) AS TableCodes,
       (SELECT ISNULL(SUM(CASE WHEN l.IsTreat=1 OR l.ParentLineId IS NOT NULL THEN 0 ELSE l.Qty*l.UnitPrice - l.DiscountAmount END),0)
        FROM dbo.OrderLines l WHERE l.OrderId=o.Id AND l.IsDeleted=0 AND l.LineStatus<>4) AS Total,
       o.OrderType, o.CoverCount, o.DiscountAmount, o.ReservationId,
       o.Platform, o.DeliveryStatus, o.CourierId, cr.Name AS CourierName, o.DeliveryName, o.DeliveryPhone, o.DeliveryAddress,
       o.AllergyNote, o.Priority, o.IsVip
FROM dbo.Orders o
LEFT JOIN dbo.Zones z ON z.Id=o.ZoneId
LEFT JOIN dbo.Customers c ON c.Id=o.CustomerId
LEFT JOIN dbo.Couriers cr ON cr.Id=o.CourierId";

    /// <summary>
    /// InsertLine uses this to resolve each new line's ReyonId from zone and product. It is the
    /// only user of this field.
    /// </summary>
    private readonly ReyonRouteService _routes = new ReyonRouteService();

    // --- Salon / Satış ---
    public List<Order> GetOpenOrders(int branchId)
    {
        var list = new List<Order>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // Status 0 is the value CreateOrder writes when it opens an order. Soft-deleted orders are
        // skipped, and the oldest opened order comes first.
        cmd.CommandText = OrderSelect + " WHERE o.BranchId=@b AND o.Status=0 AND o.IsDeleted=0 ORDER BY o.OpenedAt;";
        cmd.Parameters.AddWithValue("@b", branchId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(MapOrder(r));
        return list;
    }

    /// <summary>Masa bazlı ödeme listesi: açık adisyonlar + toplam/ödenen tutar + hesap istemi.</summary>
    public List<UnpaidTable> GetUnpaidTables(int branchId)
    {
        var list = new List<UnpaidTable>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // Total and Paid use the same exclusions (deleted, treat, component and status-4 lines),
        // and Paid only adds lines that carry a SettledClFicheId. Example: a paid line of 100 and
        // an unpaid line of 60 give Total 160 and Paid 100. HasBill is 1 when a not-deleted
        // ServiceRequest of type 2 with status 0 exists for the order. The waiter name comes from
        // a Users table in the database named by AppConfig.DatabaseName, bracket-quoted with any
        // ']' doubled.
        cmd.CommandText = @"
SELECT o.Id, o.Code, o.OpenedAt, o.CoverCount, z.Name AS ZoneName, u.FullName AS WaiterName,
       (SELECT STRING_AGG(t.Code, ', ') FROM dbo.OrderTables ot JOIN dbo.Tables t ON t.Id=ot.TableId WHERE ot.OrderId=o.Id) AS TableCodes,
       (SELECT ISNULL(SUM(CASE WHEN l.IsTreat=1 OR l.ParentLineId IS NOT NULL OR l.LineStatus=4 THEN 0 ELSE l.Qty*l.UnitPrice - l.DiscountAmount END),0)
        FROM dbo.OrderLines l WHERE l.OrderId=o.Id AND l.IsDeleted=0) AS Total,
       (SELECT ISNULL(SUM(CASE WHEN l.SettledClFicheId IS NOT NULL AND l.IsTreat=0 AND l.ParentLineId IS NULL AND l.LineStatus<>4 THEN l.Qty*l.UnitPrice - l.DiscountAmount ELSE 0 END),0)
        FROM dbo.OrderLines l WHERE l.OrderId=o.Id AND l.IsDeleted=0) AS Paid,
       (CASE WHEN EXISTS(SELECT 1 FROM dbo.ServiceRequests sr WHERE sr.OrderId=o.Id AND sr.Type=2 AND sr.Status=0 AND sr.IsDeleted=0) THEN 1 ELSE 0 END) AS HasBill
FROM dbo.Orders o
LEFT JOIN dbo.Zones z ON z.Id=o.ZoneId
LEFT JOIN [" + AppConfig.DatabaseName?.Replace("]", "]]") + @"].dbo.Users u ON u.Id=o.CreatedBy
WHERE o.BranchId=@b AND o.Status=0 AND o.IsDeleted=0
ORDER BY o.OpenedAt;";
        cmd.Parameters.AddWithValue("@b", branchId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Ordinals follow the SELECT list above. CoverCount, Total and Paid are read without
            // null checks. The ISNULL around each sum turns an order with no lines into 0 rather
            // than NULL.
            list.Add(new UnpaidTable
            {
                OrderId = r.GetInt32(0),
                OrderCode = r.GetString(1),
                OpenedAt = r.GetDateTime(2),
                CoverCount = r.GetInt32(3),
                ZoneName = r.IsDBNull(4) ? null : r.GetString(4),
                WaiterName = r.IsDBNull(5) ? null : r.GetString(5),
                TableCodes = r.IsDBNull(6) ? null : r.GetString(6),
                Total = r.GetDecimal(7),
                Paid = r.GetDecimal(8),
                HasBillRequest = r.GetInt32(9) == 1,
            });
        }
        return list;
    }

    /// <summary>
    /// Returns null for an unknown or soft-deleted order. The int pattern covers the usual boxed
    /// value, and Convert handles any other numeric type the provider might return.
    /// </summary>
    public int? GetOrderBranch(int orderId)
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT BranchId FROM dbo.Orders WHERE Id=@id AND IsDeleted=0;";
        cmd.Parameters.AddWithValue("@id", orderId);
        var v = cmd.ExecuteScalar();
        return v is int i ? i : (v == null || v == DBNull.Value ? (int?)null : Convert.ToInt32(v));
    }

    /// <summary>
    /// Neither the line nor its order is filtered for IsDeleted, so a deleted line still reports
    /// its order's branch. The result is null only when the line id does not exist.
    /// </summary>
    public int? GetLineBranch(int lineId)
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT o.BranchId FROM dbo.OrderLines l JOIN dbo.Orders o ON o.Id=l.OrderId WHERE l.Id=@id;";
        cmd.Parameters.AddWithValue("@id", lineId);
        var v = cmd.ExecuteScalar();
        return v == null || v == DBNull.Value ? (int?)null : Convert.ToInt32(v);
    }

    /// <summary>
    /// Returns null when the table id does not exist. The table's own branch is read directly, with
    /// no check on orders.
    /// </summary>
    public int? GetTableBranch(int tableId)
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT BranchId FROM dbo.Tables WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@id", tableId);
        var v = cmd.ExecuteScalar();
        return v == null || v == DBNull.Value ? (int?)null : Convert.ToInt32(v);
    }

    /// <summary>Bu masadaki açık adisyon (ödenmemiş tutar dahil) - yok ise null.</summary>
    public Order? GetOpenByTable(int tableId)
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // An order can hold several tables through OrderTables, so the match uses EXISTS rather
        // than a join. If more than one open order links the table, only the first row is read,
        // which is the earliest opened.
        cmd.CommandText = OrderSelect + @"
WHERE o.Status=0 AND o.IsDeleted=0 AND EXISTS (SELECT 1 FROM dbo.OrderTables ot WHERE ot.OrderId=o.Id AND ot.TableId=@t)
ORDER BY o.OpenedAt;";
        cmd.Parameters.AddWithValue("@t", tableId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? MapOrder(r) : null;
    }

    /// <summary>
    /// Two commands share one connection. The first command's reader is disposed at the end of its
    /// block before the OrderTables query starts.
    /// </summary>
    public Order? GetById(int id)
    {
        using var conn = Database.OpenCompany();
        Order? order;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = OrderSelect + " WHERE o.Id=@id;";
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            order = r.Read() ? MapOrder(r) : null;
        }
        if (order != null)
        {
            // TableIds is filled only by this method. Lists built through MapOrder elsewhere leave
            // it empty.
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT TableId FROM dbo.OrderTables WHERE OrderId=@id;";
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            while (r.Read()) order.TableIds.Add(r.GetInt32(0));
        }
        return order;
    }

    public List<OrderLine> GetLines(int orderId)
    {
        var list = new List<OrderLine>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT l.Id, l.OrderId, l.ProductId, p.Name, l.ReyonId, ry.Name, l.Qty, l.UnitPrice, l.TaxRate, l.LineStatus, l.KitchenNote,
       l.SeatNo, l.ParentLineId, l.PrintCount, l.LastPrintedAt, l.IsTreat, l.DiscountAmount, l.SettledClFicheId, l.RefundedQty
FROM dbo.OrderLines l
LEFT JOIN dbo.Products p ON p.Id=l.ProductId
LEFT JOIN dbo.Reyons ry ON ry.Id=l.ReyonId
WHERE l.OrderId=@o AND l.IsDeleted=0
ORDER BY l.SeatNo, ISNULL(l.ParentLineId, l.Id), CASE WHEN l.ParentLineId IS NULL THEN 0 ELSE 1 END, l.Id;";
        cmd.Parameters.AddWithValue("@o", orderId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Ordinals match the SELECT above. LineStatus is cast straight from the stored int,
            // and nullable columns are checked with IsDBNull before reading.
            list.Add(new OrderLine
            {
                Id = r.GetInt32(0),
                OrderId = r.GetInt32(1),
                ProductId = r.GetInt32(2),
                ProductName = r.IsDBNull(3) ? null : r.GetString(3),
                ReyonId = r.IsDBNull(4) ? null : r.GetInt32(4),
                ReyonName = r.IsDBNull(5) ? null : r.GetString(5),
                Qty = r.GetDecimal(6),
                UnitPrice = r.GetDecimal(7),
                TaxRate = r.GetDecimal(8),
                LineStatus = (OrderLineStatus)r.GetInt32(9),
                KitchenNote = r.IsDBNull(10) ? null : r.GetString(10),
                SeatNo = r.GetInt32(11),
                ParentLineId = r.IsDBNull(12) ? null : r.GetInt32(12),
                PrintCount = r.GetInt32(13),
                LastPrintedAt = r.IsDBNull(14) ? null : r.GetDateTime(14),
                IsTreat = r.GetBoolean(15),
                DiscountAmount = r.GetDecimal(16),
                SettledClFicheId = r.IsDBNull(17) ? null : r.GetInt32(17),
                RefundedQty = r.GetDecimal(18),
            });
        }
        return list;
    }

    /// <summary>Adisyon oluşturur; masalar seçiliyse OrderTables'a işler (çoklu masa). Seçili masalarda açık adisyon varsa (yarış dahil) engeller.</summary>
    public Order CreateOrder(int branchId, int zoneId, int customerId, IEnumerable<int> tableIds, int? userId, int? reservationId = null)
    {
        // A customer id of 0 is rejected before any connection is opened.
        if (customerId == 0)
            throw new ArgumentException("Müşteri belirtilmeli (varsayılan PA).");
        // Duplicate table ids are dropped, so the lock check, the IN list and the OrderTables
        // inserts each see a table once.
        var tables = tableIds.Distinct().ToList();
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            if (tables.Count > 0)
            {
                using var chk = conn.CreateCommand();
                chk.Transaction = tx;
                // UPDLOCK with HOLDLOCK keeps the matching OrderTables range locked until commit.
                // A second CreateOrder for the same table therefore waits here and then counts
                // this order. The IN list is built by joining the int ids, so tables [3, 7] read
                // IN (3,7).
                chk.CommandText = @"
SELECT COUNT(1) FROM dbo.OrderTables ot WITH (UPDLOCK, HOLDLOCK)
JOIN dbo.Orders o ON o.Id = ot.OrderId
WHERE o.Status=0 AND o.IsDeleted=0 AND ot.TableId IN (" + string.Join(",", tables) + ");";
                if ((int)chk.ExecuteScalar() > 0)
                    throw new InvalidOperationException("Seçilen masalardan birinde zaten açık adisyon var.");
            }

            // The document code is drawn inside the transaction from the "ADS" counter, the same
            // series SplitOrder uses for its new orders.
            var code = DocCounter.NextCode(conn, tx, branchId, "ADS");
            int orderId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // OUTPUT INSERTED.Id returns the new key as the scalar result. Status 0 opens the
                // order. OpenedAt is stored in UTC, which the date filters in GetOrders and
                // GetPackages convert back to server local time.
                cmd.CommandText = @"
INSERT INTO dbo.Orders (Code, BranchId, ZoneId, CustomerId, ReservationId, Status, OpenedAt, CreatedBy, KioskNo)
OUTPUT INSERTED.Id VALUES (@c,@b,@z,@cust,@res,0,SYSUTCDATETIME(),@by,@kno);";
                // KioskNo is taken from the running session rather than from a parameter, so every
                // order created here records the current kiosk.
                cmd.Parameters.AddWithValue("@kno", Session.CurrentKioskNo);
                cmd.Parameters.AddWithValue("@c", code);
                cmd.Parameters.AddWithValue("@b", branchId);
                cmd.Parameters.AddWithValue("@z", zoneId);
                cmd.Parameters.AddWithValue("@cust", customerId);
                // A null reservation or user id is sent as DBNull, so the column stores NULL
                // rather than 0.
                cmd.Parameters.AddWithValue("@res", (object?)reservationId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                orderId = (int)cmd.ExecuteScalar()!;
            }
            // Each selected table gets one OrderTables row. An empty list gives an order with no
            // table, which is how CreatePackage builds packages.
            foreach (var tableId in tables)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO dbo.OrderTables (OrderId, TableId) VALUES (@o,@t);";
                cmd.Parameters.AddWithValue("@o", orderId);
                cmd.Parameters.AddWithValue("@t", tableId);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return GetById(orderId)!;
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Geçmiş adisyonları şube+tarih aralığına göre getirir (tüm durumlar; İşlemler ekranı).</summary>
    public List<Order> GetOrders(int branchId, DateTime from, DateTime to)
    {
        var list = new List<Order>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // OpenedAt is stored in UTC. Adding the server's current UTC-to-local minute offset turns
        // it into local time before the comparison. The offset in effect now is applied to every
        // row, whatever its date.
        cmd.CommandText = OrderSelect + @" WHERE o.BranchId=@b
  AND DATEADD(MINUTE, DATEDIFF(MINUTE, SYSUTCDATETIME(), SYSDATETIME()), o.OpenedAt) >= @from
  AND DATEADD(MINUTE, DATEDIFF(MINUTE, SYSUTCDATETIME(), SYSDATETIME()), o.OpenedAt) < @to
  ORDER BY o.OpenedAt DESC;";
        cmd.Parameters.AddWithValue("@b", branchId);
        // The window covers whole local days: from day D to day E it is [D 00:00, E+1 00:00). The
        // time-of-day parts of both arguments are ignored, so the last day is always fully
        // included.
        cmd.Parameters.AddWithValue("@from", from.Date);
        cmd.Parameters.AddWithValue("@to", to.Date.AddDays(1));
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(MapOrder(r));
        return list;
    }

    /// <summary>Bir adisyonun TÜM satırları (silinenler dahil) - işlem raporu/döküm için.</summary>
    public List<OrderLine> GetAllLines(int orderId)
    {
        var list = new List<OrderLine>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // Unlike GetLines, this keeps deleted lines and reads IsDeleted and RefundedQty. It skips
        // the reyon, print and settlement columns, so those fields keep their defaults. OrderId is
        // filled from the argument instead of the row.
        cmd.CommandText = @"
SELECT l.Id, l.ProductId, p.Name, l.SeatNo, l.ParentLineId, l.Qty, l.UnitPrice, l.TaxRate, l.LineStatus,
       l.KitchenNote, l.IsTreat, l.DiscountAmount, l.IsDeleted, l.RefundedQty
FROM dbo.OrderLines l LEFT JOIN dbo.Products p ON p.Id=l.ProductId
WHERE l.OrderId=@o ORDER BY l.SeatNo, l.Id;";
        cmd.Parameters.AddWithValue("@o", orderId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new OrderLine
            {
                Id = r.GetInt32(0), OrderId = orderId, ProductId = r.GetInt32(1),
                ProductName = r.IsDBNull(2) ? null : r.GetString(2),
                SeatNo = r.GetInt32(3), ParentLineId = r.IsDBNull(4) ? null : r.GetInt32(4),
                Qty = r.GetDecimal(5), UnitPrice = r.GetDecimal(6), TaxRate = r.GetDecimal(7),
                LineStatus = (OrderLineStatus)r.GetInt32(8),
                KitchenNote = r.IsDBNull(9) ? null : r.GetString(9),
                IsTreat = r.GetBoolean(10), DiscountAmount = r.GetDecimal(11),
                IsDeleted = r.GetBoolean(12), RefundedQty = r.GetDecimal(13),
            });
        return list;
    }

    /// <summary>Bir adisyonun oluşturulmuş fişleri (ClFiches; İşlemler dökümü).</summary>
    public List<ClFiche> GetOrderFiches(int orderId)
    {
        var list = new List<ClFiche>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // Returns every fiche of the order, oldest first. This includes refund fiches, which
        // RefundLine writes with negative Total and Paid.
        cmd.CommandText = @"
SELECT cf.Id, cf.Code, cf.BranchId, cf.OrderId, cf.CustomerId, cu.Name, cf.Total, cf.Paid, cf.FicheDate
FROM dbo.ClFiches cf LEFT JOIN dbo.Customers cu ON cu.Id=cf.CustomerId
WHERE cf.OrderId=@o ORDER BY cf.FicheDate, cf.Id;";
        cmd.Parameters.AddWithValue("@o", orderId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ClFiche
            {
                Id = r.GetInt32(0), Code = r.GetString(1), BranchId = r.GetInt32(2),
                OrderId = r.GetInt32(3), CustomerId = r.GetInt32(4),
                CustomerName = r.IsDBNull(5) ? null : r.GetString(5),
                Total = r.GetDecimal(6), Paid = r.GetDecimal(7), FicheDate = r.GetDateTime(8),
            });
        return list;
    }

    /// <summary>Bir fişin ödeme satırları (ödeme kırılımı).</summary>
    public List<PaymentLine> GetPaymentLines(int clFicheId)
    {
        var list = new List<PaymentLine>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // Rows come back in insert order. Refund payment lines written by RefundLine carry
        // negative amounts.
        cmd.CommandText = "SELECT Id, ClFicheId, Kind, InstrumentId, CurrencyId, Amount, PayDate FROM dbo.PaymentLines WHERE ClFicheId=@f ORDER BY Id;";
        cmd.Parameters.AddWithValue("@f", clFicheId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new PaymentLine
            {
                Id = r.GetInt32(0), ClFicheId = r.GetInt32(1), Kind = (PaymentKind)r.GetInt32(2),
                InstrumentId = r.IsDBNull(3) ? null : r.GetInt32(3),
                CurrencyId = r.GetInt32(4), Amount = r.GetDecimal(5), PayDate = r.GetDateTime(6),
            });
        return list;
    }

    /// <summary>Adisyon notunu günceller.</summary>
    public void SetOrderNote(int orderId, string? note, int? userId)
    {
        // The Z-lock check runs first and throws before anything is written.
        EnsureNotZLocked(orderId);
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE dbo.Orders SET Note=@n, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        // A null note clears the column to NULL.
        cmd.Parameters.AddWithValue("@n", note ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", orderId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Adisyon alerji notu.</summary>
    public void SetAllergyNote(int orderId, string? note, int? userId)
    {
        // Follows the same pattern as SetOrderNote but writes AllergyNote, which MapOrder reads
        // back at ordinal 24.
        EnsureNotZLocked(orderId);
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE dbo.Orders SET AllergyNote=@n, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@n", note ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", orderId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>VIP / Öncelikli bayrakları (null olan bayrak değişmez).</summary>
    public void SetOrderFlags(int orderId, bool? vip, bool? priority, int? userId)
    {
        EnsureNotZLocked(orderId);
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // COALESCE keeps the stored value when a parameter is NULL. So SetOrderFlags(id, true,
        // null, u) sets IsVip and leaves Priority as it was.
        cmd.CommandText = @"UPDATE dbo.Orders SET
            IsVip = COALESCE(@vip, IsVip), Priority = COALESCE(@pri, Priority),
            UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@vip", (object?)vip ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pri", (object?)priority ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", orderId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Kişi sayısını günceller.</summary>
    public void SetCoverCount(int orderId, int count, int? userId)
    {
        // Negative counts are stored as 0: -2 becomes 0, and 5 stays 5.
        if (count < 0) count = 0;
        EnsureNotZLocked(orderId);
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE dbo.Orders SET CoverCount=@n, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@n", count);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", orderId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Aktif satırı kalmamış adisyonu masalardan + sistemden siler.</summary>
    public void DeleteIfEmpty(int orderId, int? userId)
    {
        // Runs without a Z-lock check. It acts only on open orders, which IsZLocked never treats
        // as locked.
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            int status;
            int menuItems, total, settledCount;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // One read returns four values. They are the order status; the number of unpaid,
                // live, paying top lines (not treats, not components, not status 4); the number of
                // all non-deleted lines; and the number of lines ever settled, deleted or not.
                cmd.CommandText = @"
SELECT o.Status,
  (SELECT COUNT(1) FROM dbo.OrderLines l WHERE l.OrderId=o.Id AND l.IsDeleted=0 AND l.LineStatus<>4 AND l.IsTreat=0 AND l.ParentLineId IS NULL AND l.SettledClFicheId IS NULL),
  (SELECT COUNT(1) FROM dbo.OrderLines l WHERE l.OrderId=o.Id AND l.IsDeleted=0),
  (SELECT COUNT(1) FROM dbo.OrderLines l WHERE l.OrderId=o.Id AND l.SettledClFicheId IS NOT NULL)
FROM dbo.Orders o WHERE o.Id=@id;";
                cmd.Parameters.AddWithValue("@id", orderId);
                using var r = cmd.ExecuteReader();
                // An unknown order id ends the call without changes.
                if (!r.Read()) { tx.Rollback(); return; }
                status = r.GetInt32(0);
                menuItems = r.GetInt32(1);
                total = r.GetInt32(2);
                settledCount = r.GetInt32(3);
            }
            // Only an open order with no payable line left continues. Treat, component, status-4
            // and settled lines do not keep it alive.
            if (status != 0 || menuItems > 0) { tx.Rollback(); return; }

            // If any line was settled, the order is closed normally with status 1 and keeps its
            // sales. Otherwise it gets status 2, and it is soft-deleted only when it has no
            // non-deleted line at all. Example: one cancelled but not deleted line gives total 1,
            // so the status-2 order stays visible.
            string finish = settledCount > 0
                ? "UPDATE dbo.Orders SET Status=1, ClosedAt=SYSUTCDATETIME(), UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;"
                : "UPDATE dbo.Orders SET Status=2, ClosedAt=SYSUTCDATETIME(), IsDeleted=@del, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
            // Table links are removed first so the tables free up in the same commit. Each
            // statement gets only the parameters its SQL text names.
            foreach (var sql in new[] { "DELETE FROM dbo.OrderTables WHERE OrderId=@id;", finish })
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("@id", orderId);
                if (sql.Contains("@by")) cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                if (sql.Contains("@del")) cmd.Parameters.AddWithValue("@del", total == 0 ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Adisyonu başka boş bir masaya taşır (eski masa boşalır).</summary>
    public void MoveOrder(int orderId, int targetTableId, int? userId)
    {
        // The Z lock is checked before the transaction opens.
        EnsureNotZLocked(orderId);
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The order itself is excluded, so moving to a table it already holds passes. Any
                // other open order on the target table aborts the move.
                cmd.CommandText = @"SELECT COUNT(1) FROM dbo.OrderTables ot JOIN dbo.Orders o ON o.Id=ot.OrderId
WHERE ot.TableId=@t AND o.Status=0 AND o.Id<>@o;";
                cmd.Parameters.AddWithValue("@t", targetTableId);
                cmd.Parameters.AddWithValue("@o", orderId);
                if ((int)cmd.ExecuteScalar() > 0)
                    throw new InvalidOperationException("Hedef masada açık adisyon var.");
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // All existing table links are dropped, so an order spread over several tables
                // ends up on the target table alone.
                cmd.CommandText = "DELETE FROM dbo.OrderTables WHERE OrderId=@o;";
                cmd.Parameters.AddWithValue("@o", orderId);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO dbo.OrderTables (OrderId, TableId) VALUES (@o,@t);";
                cmd.Parameters.AddWithValue("@o", orderId);
                cmd.Parameters.AddWithValue("@t", targetTableId);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Seçili SATIRLARI (+alt kayıtlarını - menü bileşenleri) başka adisyona taşır.
    /// Ödemesi ALINMIŞ kalemler taşınamaz (tahsilatları ile uyumsuz olur). Aynı şubede şartı (stok/şube).</summary>
    public int MoveLines(int sourceOrderId, IEnumerable<int> topLineIds, int targetOrderId, int? userId)
    {
        // A move within the same order is rejected before any database work.
        if (sourceOrderId == targetOrderId)
            throw new InvalidOperationException("Kaynak ve hedef adisyon aynı olamaz.");
        // A null selection is treated as empty, and duplicates are removed. An empty result
        // throws.
        var ids = topLineIds?.Distinct().ToList() ?? new List<int>();
        if (ids.Count == 0)
            throw new InvalidOperationException("Taşınacak kalem seçilmedi.");
        // Only the source order's Z lock is checked here. MoveLinesTx still requires both orders
        // to be open and in the same branch.
        EnsureNotZLocked(sourceOrderId);
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            // moved counts every updated row, components included. Selecting one menu line with
            // two components returns 3.
            var moved = MoveLinesTx(conn, tx, sourceOrderId, ids, targetOrderId, userId);
            if (moved == 0)
                throw new InvalidOperationException("Taşınacak (ödenmemiş) kalem bulunamadı.");
            tx.Commit();
            return moved;
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Taşıma çekirdeği (transaction içinden çağrılır): seçili üst satırlar + bileşenleri hedefe alır.
    /// Ödenmiş kalem taşınmaz.</summary>
    private int MoveLinesTx(SqlConnection c, SqlTransaction tx, int sourceOrderId, List<int> topIds, int targetOrderId, int? userId)
    {
        // Must be called with an open connection and an active transaction; the checks and the
        // update both run inside it. One query row answers four questions. A missing order gives
        // count 0 and a NULL branch, so not-found, closed, deleted and cross-branch cases all
        // throw before any line moves.
        using (var chk = c.CreateCommand())
        {
            chk.Transaction = tx;
            chk.CommandText = @"SELECT
 (SELECT COUNT(1) FROM dbo.Orders WHERE Id=@s AND Status=0 AND IsDeleted=0),
 (SELECT COUNT(1) FROM dbo.Orders WHERE Id=@t AND Status=0 AND IsDeleted=0),
 (SELECT BranchId FROM dbo.Orders WHERE Id=@s),
 (SELECT BranchId FROM dbo.Orders WHERE Id=@t);";
            chk.Parameters.AddWithValue("@s", sourceOrderId);
            chk.Parameters.AddWithValue("@t", targetOrderId);
            using var r = chk.ExecuteReader();
            // The SELECT has no FROM, so it yields exactly one row and Read needs no check.
            r.Read();
            if (r.GetInt32(0) == 0) throw new InvalidOperationException("Kaynak adisyon açık değil.");
            if (r.GetInt32(1) == 0) throw new InvalidOperationException("Hedef adisyon açık değil.");
            // The branches must match. A NULL branch on either side counts as a mismatch.
            if (r.IsDBNull(2) || r.IsDBNull(3) || r.GetInt32(2) != r.GetInt32(3))
                throw new InvalidOperationException("Adisyonlar farklı şubede; taşınamaz.");
        }
        // Seçili üst satırlar + onların alt (bileşen) kayıtları; ödenmiş (SettledClFicheId dolu) olanlar atlanır.
        string ids = string.Join(",", topIds);
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Any live, unsettled source line whose own id or parent id is in the list moves. A menu
        // line in the list therefore drags its components along. @@ROWCOUNT is read right after
        // the UPDATE, before another statement can reset it.
        cmd.CommandText = $@"
UPDATE dbo.OrderLines SET OrderId=@t, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME()
WHERE OrderId=@s AND IsDeleted=0 AND SettledClFicheId IS NULL
  AND (Id IN ({ids}) OR ParentLineId IN ({ids}));
SELECT @@ROWCOUNT;";
        cmd.Parameters.AddWithValue("@t", targetOrderId);
        cmd.Parameters.AddWithValue("@s", sourceOrderId);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        return (int)cmd.ExecuteScalar()!;
    }

    /// <summary>Hesabı ayır: seçili ÜST SATIRLARI (+menü bileşenleri) BOŞ bir masaya yönlendirip YENİ bir
    /// adisyon açar. Müşteri + şube kaynaktan kopyalanır; stok/fire hareketleri satırla birlikte taşınır.
    /// Menü içindeki tek bir jetonu ayırmak için o menü satırı da seçilmiş olmalı (bileşen tek başına gitmez).</summary>
    public Order SplitOrder(int sourceOrderId, IEnumerable<int> topLineIds, int targetTableId, int? userId)
    {
        // Null and duplicate ids are handled as in MoveLines.
        var ids = topLineIds?.Distinct().ToList() ?? new List<int>();
        if (ids.Count == 0)
            throw new InvalidOperationException("Bölünecek kalem seçilmedi.");
        EnsureNotZLocked(sourceOrderId);
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            int branchId, zoneId, custId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Zone and customer are copied to the new order. Reservation, note and delivery
                // fields are not.
                cmd.CommandText = "SELECT BranchId, ZoneId, CustomerId, Status FROM dbo.Orders WHERE Id=@o AND IsDeleted=0;";
                cmd.Parameters.AddWithValue("@o", sourceOrderId);
                using var r = cmd.ExecuteReader();
                if (!r.Read()) throw new InvalidOperationException("Kaynak adisyon bulunamadı.");
                branchId = r.GetInt32(0); zoneId = r.GetInt32(1); custId = r.GetInt32(2);
                // Status is checked after the row is read, so a closed source gets its own message
                // instead of "not found".
                if (r.GetInt32(3) != 0) throw new InvalidOperationException("Kaynak adisyon açık değil.");
            }
            // Hedef masa boş olmalı (dolu masaya aktarmak için Birleştir/Aktar kullanılır)
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The target table's links are locked as in CreateOrder, so two splits onto the
                // same empty table cannot both pass this check.
                cmd.CommandText = @"SELECT COUNT(1) FROM dbo.OrderTables ot WITH (UPDLOCK, HOLDLOCK)
JOIN dbo.Orders o ON o.Id=ot.OrderId WHERE ot.TableId=@t AND o.Status=0 AND o.IsDeleted=0;";
                cmd.Parameters.AddWithValue("@t", targetTableId);
                if ((int)cmd.ExecuteScalar()! > 0)
                    throw new InvalidOperationException("Hedef masada açık adisyon var. Bölmek için BOŞ masa seçin (dolu masaya aktarmak için 'Birleştir/Aktar' kullanın).");
            }
            // The new order's code comes from the same "ADS" counter CreateOrder uses, inside this
            // transaction.
            var code = DocCounter.NextCode(conn, tx, branchId, "ADS");
            int newOrderId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Unlike CreateOrder, this insert writes no ReservationId.
                cmd.CommandText = @"
INSERT INTO dbo.Orders (Code, BranchId, ZoneId, CustomerId, Status, OpenedAt, CreatedBy, KioskNo)
OUTPUT INSERTED.Id VALUES (@c,@b,@z,@cust,0,SYSUTCDATETIME(),@by,@kno);";
                cmd.Parameters.AddWithValue("@c", code);
                cmd.Parameters.AddWithValue("@b", branchId);
                cmd.Parameters.AddWithValue("@z", zoneId);
                cmd.Parameters.AddWithValue("@cust", custId);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@kno", Session.CurrentKioskNo);
                newOrderId = (int)cmd.ExecuteScalar()!;
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO dbo.OrderTables (OrderId, TableId) VALUES (@o,@t);";
                cmd.Parameters.AddWithValue("@o", newOrderId);
                cmd.Parameters.AddWithValue("@t", targetTableId);
                cmd.ExecuteNonQuery();
            }
            // MoveLinesTx rechecks that both orders are open and share a branch; the new order
            // always meets that test. If no row moves, the throw rolls back the new order and its
            // table link.
            if (MoveLinesTx(conn, tx, sourceOrderId, ids, newOrderId, userId) == 0)
                throw new InvalidOperationException("Bölünecek (ödenmemiş) kalem bulunamadı.");
            tx.Commit();
            // The returned order is read after commit, so it includes its table id and its
            // computed total.
            return GetById(newOrderId)!;
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Ödenmemiş ana (üst) satırları hedef adisyona taşır; kaynakta kalan yoksa masalarını hedefe bağlar ve kaynağı kapatır.</summary>
    public void MergeOrders(int sourceOrderId, int targetOrderId, int? userId)
    {
        // Both orders' Z locks are checked before the transaction opens.
        if (sourceOrderId == targetOrderId)
            throw new InvalidOperationException("Kaynak ve hedef masa aynı olamaz.");
        EnsureNotZLocked(sourceOrderId);
        EnsureNotZLocked(targetOrderId);
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            // Kaynaktaki ödenmemiş ana (üst) satırlar + onların bileşenleri hedefe (yoksa yalnız doğrulama yapılır)
            var top = new List<int>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Gathers unpaid, non-deleted top lines. Treat and status-4 lines are included, so
                // they move along with the rest.
                cmd.CommandText = "SELECT Id FROM dbo.OrderLines WHERE OrderId=@s AND ParentLineId IS NULL AND IsDeleted=0 AND SettledClFicheId IS NULL;";
                cmd.Parameters.AddWithValue("@s", sourceOrderId);
                using var r = cmd.ExecuteReader();
                while (r.Read()) top.Add(r.GetInt32(0));
            }
            // When the source has no unpaid top line, the list {-1} keeps MoveLinesTx's IN clauses
            // valid. Its open-order and same-branch checks still run and can still throw.
            if (top.Count > 0) MoveLinesTx(conn, tx, sourceOrderId, top, targetOrderId, userId);
            else MoveLinesTx(conn, tx, sourceOrderId, new List<int> { -1 }, targetOrderId, userId);
            int kalan;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // kalan counts unpaid, non-deleted lines still on the source, components included.
                // Status-4 lines do not count, so they cannot keep the source open.
                cmd.CommandText = "SELECT COUNT(1) FROM dbo.OrderLines WHERE OrderId=@s AND IsDeleted=0 AND SettledClFicheId IS NULL AND LineStatus<>4;";
                cmd.Parameters.AddWithValue("@s", sourceOrderId);
                kalan = (int)cmd.ExecuteScalar()!;
            }
            string code;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT Code FROM dbo.Orders WHERE Id=@t;";
                cmd.Parameters.AddWithValue("@t", targetOrderId);
                // The target's code is used only in the note text. "?" is used when no code can be
                // read.
                code = (string?)cmd.ExecuteScalar() ?? "?";
            }
            // With nothing payable left, the source's table links are re-pointed to the target, so
            // the target now holds both sets of tables. The source is then closed with status 1.
            // Otherwise both orders stay open and keep their own tables.
            if (kalan == 0)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE dbo.OrderTables SET OrderId=@t WHERE OrderId=@s;";
                cmd.Parameters.AddWithValue("@t", targetOrderId);
                cmd.Parameters.AddWithValue("@s", sourceOrderId);
                cmd.ExecuteNonQuery();
                using var upd = conn.CreateCommand();
                upd.Transaction = tx;
                // ISNULL(Note+' ','') appends to an existing note with a space and gives just the
                // new text when Note is NULL. A note "window" becomes "window → X ile
                // birleştirildi", where X is the target's code.
                upd.CommandText = "UPDATE dbo.Orders SET Status=1, ClosedAt=SYSUTCDATETIME(), Note=ISNULL(Note+N' ',N'')+@n, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@s;";
                upd.Parameters.AddWithValue("@n", "→ " + code + " ile birleştirildi");
                upd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                upd.Parameters.AddWithValue("@s", sourceOrderId);
                upd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Belirli gün için KAPANMIŞ (Status=1) adisyonlar.</summary>
    public List<Order> GetClosedOrders(int branchId, DateTime date)
    {
        // Matches on the local calendar day of ClosedAt, using the same UTC-to-local offset as
        // GetOrders. Orders with status 2 are not included.
        var list = new List<Order>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = OrderSelect + @" WHERE o.BranchId=@b AND o.IsDeleted=0 AND o.Status=1
  AND CAST(DATEADD(MINUTE, DATEDIFF(MINUTE, SYSUTCDATETIME(), SYSDATETIME()), o.ClosedAt) AS DATE)=@d ORDER BY o.ClosedAt DESC;";
        cmd.Parameters.AddWithValue("@b", branchId);
        cmd.Parameters.AddWithValue("@d", date.Date);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(MapOrder(r));
        return list;
    }

    // refundQty = iade ADEDİ (0 veya altı ise kalan tamamı); refundKind = hangi kanaldan iade (Nakit/Kart/Puan...)
    public ClFiche RefundLine(int lineId, decimal refundQty, bool returnToStock, PaymentKind refundKind, int? instrumentId, int? userId)
    {
        // Everything from the checks to the account postings runs in one transaction. If any
        // posting fails, no refund fiche, stock movement or RefundedQty change is kept.
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            int branchId, orderId, custId, status;
            decimal taxRate, qty, gross, refunded;
            bool isChild, settled, isParent;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // gross is the full line amount after discount, not only the unrefunded part, and
                // it is 0 for treats and components. The last three columns flag a component line,
                // a settled line, and a line that still has live components.
                cmd.CommandText = @"
SELECT o.BranchId, o.Id, o.CustomerId, l.LineStatus, l.TaxRate, l.Qty,
       CASE WHEN l.IsTreat=1 OR l.ParentLineId IS NOT NULL THEN 0 ELSE l.Qty*l.UnitPrice - l.DiscountAmount END,
       l.RefundedQty,
       CASE WHEN l.ParentLineId IS NOT NULL THEN 1 ELSE 0 END,
       CASE WHEN l.SettledClFicheId IS NULL THEN 0 ELSE 1 END,
       CASE WHEN EXISTS (SELECT 1 FROM dbo.OrderLines ch WHERE ch.ParentLineId=l.Id AND ch.IsDeleted=0) THEN 1 ELSE 0 END
FROM dbo.OrderLines l JOIN dbo.Orders o ON o.Id=l.OrderId WHERE l.Id=@id;";
                cmd.Parameters.AddWithValue("@id", lineId);
                using var r = cmd.ExecuteReader();
                if (!r.Read()) throw new InvalidOperationException("Satır bulunamadı.");
                branchId = r.GetInt32(0); orderId = r.GetInt32(1); custId = r.GetInt32(2);
                status = r.GetInt32(3); taxRate = r.GetDecimal(4); qty = r.GetDecimal(5); gross = r.GetDecimal(6);
                refunded = r.GetDecimal(7); isChild = r.GetInt32(8) == 1; settled = r.GetInt32(9) == 1; isParent = r.GetInt32(10) == 1;
            }
            // Refunds apply only to settled, top-level lines that are not yet Iptal. Open lines go
            // through CancelLine instead.
            if (isChild) throw new InvalidOperationException("Menü alt satırı tek başına iade edilemez; ana satırı iade edin.");
            if (!settled) throw new InvalidOperationException("Bu satır ödenmemiş; açık adisyonda normal iptal/iade kullanın.");
            if (status == (int)OrderLineStatus.Iptal) throw new InvalidOperationException("Satır zaten iptal/iade edilmiş.");

            // KISMİ İADE: iade edilebilir kalan; miktar belirtilmezse KALAN tamamı
            var remaining = qty - refunded;
            // Worked case: Qty 3, RefundedQty 1 and refundQty 0 give remaining 2, so refundQty
            // becomes 2. Asking for 2.5 throws because it exceeds remaining.
            if (refundQty <= 0) refundQty = remaining;
            if (refundQty > remaining)
                throw new InvalidOperationException($"En fazla {remaining:0.##} adet iade edilebilir.");
            // A line with components may only be refunded for its whole remaining quantity. The
            // components are reversed by the same ratio.
            if (isParent && refundQty != remaining)
                throw new InvalidOperationException("Menü kısmi iade edilemez; tam iade edin.");
            // ratio is measured against the original Qty, not the remaining quantity, because
            // gross and the stock rows also cover the whole line. With Qty 3, refundQty 2 and
            // gross 135, the ratio is 0.6667 and refundGross is 90.00. A Qty of 0 gives ratio 1.
            var ratio = qty == 0 ? 1m : refundQty / qty;
            var refundGross = Math.Round(gross * ratio, 2);   // geri verilen kısım (KDV dahil)
            // Continuing the example: with RefundedQty 1 and refundQty 2 on Qty 3, 1 + 2 ≥ 3 makes
            // fullyRefunded true.
            bool fullyRefunded = refunded + refundQty >= qty;

            // Satır + ALT SATIRLAR (menü bileşenleri): oran kadar stok geri alınır; depoya dön seçili değilse
            // ayrıca FİRE (Fire & Zayiat) yazılır.
            var childIds = new List<int>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Collects the line itself and its live components. Each gets a ratio share of its
                // own consumption rows reversed.
                cmd.CommandText = "SELECT Id FROM dbo.OrderLines WHERE (Id=@id OR ParentLineId=@id) AND IsDeleted=0;";
                cmd.Parameters.AddWithValue("@id", lineId);
                using var r = cmd.ExecuteReader();
                while (r.Read()) childIds.Add(r.GetInt32(0));
            }
            // fire is true when the goods are not going back to stock. ReversePartial then also
            // writes a waste movement for the same quantity.
            foreach (var ch in childIds)
                ReversePartial(conn, tx, ch, branchId, ratio, fire: !returnToStock, userId);

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // RefundedQty grows by the refunded amount on the top line only. Components keep
                // their own value.
                cmd.CommandText = "UPDATE dbo.OrderLines SET RefundedQty = RefundedQty + @rq, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
                cmd.Parameters.AddWithValue("@rq", refundQty);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", lineId);
                cmd.ExecuteNonQuery();
            }
            // Only a complete refund sets the line and its components to Iptal. That status then
            // blocks any further refund of the line.
            if (fullyRefunded)
            {
                foreach (var ch in childIds)
                    SetLineStatusTx(conn, tx, ch, OrderLineStatus.Iptal, userId);
            }

            // İade brüt (KDV dahil) -> matrah + KDV.
            var total = Math.Round(refundGross / (1 + taxRate / 100m), 2);
            // Splits the tax-inclusive amount. With refundGross 90 and TaxRate 10, total =
            // round(90 / 1.10, 2) = 81.82 and tax = 8.18. Because tax is the remainder, total +
            // tax equals refundGross.
            var tax = refundGross - total;
            // Falls back to currency id 0 when no default currency is returned.
            var currencyId = new CurrencyService().GetDefaultId() ?? 0;
            // Refund fiches take their code from the "IADE" counter, which is separate from the
            // "CL" series sales fiches use.
            var fiche = DocCounter.NextCode(conn, tx, branchId, "IADE");

            int ficheId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Total and Paid are stored negative, so sums over ClFiches net refunds against
                // sales. The ClFiche returned at the end mirrors these values.
                cmd.CommandText = @"
INSERT INTO dbo.ClFiches (Code, BranchId, OrderId, CustomerId, Total, Paid, FicheDate, CreatedBy, KioskNo)
OUTPUT INSERTED.Id VALUES (@c,@b,@o,@cust,@total,@paid,SYSUTCDATETIME(),@by,@kno);";
                cmd.Parameters.AddWithValue("@kno", Session.CurrentKioskNo);
                cmd.Parameters.AddWithValue("@c", fiche);
                cmd.Parameters.AddWithValue("@b", branchId);
                cmd.Parameters.AddWithValue("@o", orderId);
                cmd.Parameters.AddWithValue("@cust", custId);
                cmd.Parameters.AddWithValue("@total", -refundGross);
                cmd.Parameters.AddWithValue("@paid", -refundGross);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                ficheId = (int)cmd.ExecuteScalar()!;
            }
            // Ters kayıtlar eksi (negatif) yazılır: matrah / KDV / toplam.
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // One fiche line is written per refund, at the line's own tax rate, with matrah,
                // tax and gross all negated.
                cmd.CommandText = "INSERT INTO dbo.ClFicheLines (ClFicheId, TaxRate, Matrah, TaxAmount, LineTotal, CreatedBy) VALUES (@cl,@r,@m,@t,@g,@by);";
                cmd.Parameters.AddWithValue("@cl", ficheId);
                cmd.Parameters.AddWithValue("@r", taxRate);
                cmd.Parameters.AddWithValue("@m", -total);
                cmd.Parameters.AddWithValue("@t", -tax);
                cmd.Parameters.AddWithValue("@g", -refundGross);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            // İade ödeme satırı (eksi)
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The payment line records the channel chosen by refundKind with a negative
                // amount. InstrumentId may be NULL.
                cmd.CommandText = @"
INSERT INTO dbo.PaymentLines (ClFicheId, Kind, InstrumentId, CurrencyId, Amount, PayDate, CreatedBy)
VALUES (@cl,@k,@inst,@cur,@amt,SYSUTCDATETIME(),@by);";
                cmd.Parameters.AddWithValue("@cl", ficheId);
                cmd.Parameters.AddWithValue("@k", (int)refundKind);
                cmd.Parameters.AddWithValue("@inst", (object?)instrumentId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@cur", currencyId);
                cmd.Parameters.AddWithValue("@amt", -refundGross);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            // Nakit iadesi kasadan düşer (çıkış)
            if (refundKind == PaymentKind.Nakit && instrumentId.HasValue)
                CashMovementService.Post(conn, tx, branchId, instrumentId.Value, currencyId, CashMovementType.Cikis, refundGross,
                    ficheId, null, "İade", userId);
            else if (refundKind.IsCardType() && instrumentId.HasValue)
            {
                // Kart iadesi POS'tan çıkış
                PosMovementService.Post(conn, tx, branchId, instrumentId.Value, currencyId, BankMovementType.Cikis, refundGross,
                    custId, null, "Kart iade", userId);
            }
            else if (refundKind == PaymentKind.YemekCeki && instrumentId.HasValue)
            {
                // Meal-voucher refunds are posted as type Iade against the fiche id. Card and
                // transfer refunds reference the customer id instead.
                MealVoucherMovementService.Post(conn, tx, branchId, instrumentId.Value, currencyId, MealVoucherMovementType.Iade,
                    refundGross, ficheId, "Yemek çeki iade", userId);
            }
            else if (refundKind == PaymentKind.HavaleEft && instrumentId.HasValue)
            {
                BankMovementService.Post(conn, tx, branchId, instrumentId.Value, currencyId, BankMovementType.Cikis, refundGross,
                    custId, null, "Havale/EFT iade", userId);
            }
            else if (refundKind == PaymentKind.HediyeCeki && instrumentId.HasValue)
            {
                // Gift-card refunds return the amount to the given card, and loyalty refunds
                // return it to the customer's balance without needing an instrument. Every other
                // channel here is skipped when InstrumentId is null, as is AcikHesap.
                GiftCardService.RefundTx(conn, tx, instrumentId.Value, refundGross, orderId, ficheId, userId);
            }
            else if (refundKind == PaymentKind.PuanSadakat)
            {
                LoyaltyService.RefundTx(conn, tx, custId, refundGross, orderId, ficheId, userId);
            }
            // CARİ HAREKET - SATIŞ İADE FATURASI (ADİSYON'dan)
            CariHareketService.PostTx(conn, tx, new CariHareket
            {
                BranchId = branchId, CustomerId = custId, TxnDate = DateTime.Now,
                DocType = CariDocType.SatisIadeFaturasi, DocRefType = "ClFiche", DocRefId = ficheId,
                DocNo = fiche, Description = "Satış iadesi " + fiche,
                CurrencyId = currencyId, Debt = 0, Credit = refundGross,
            }, userId);
            // Açık hesap dışı iadeler ödeme olarak da defterlenir
            if (refundKind != PaymentKind.AcikHesap)
                CariHareketService.PostTx(conn, tx, new CariHareket
                {
                    BranchId = branchId, CustomerId = custId, TxnDate = DateTime.Now,
                    DocType = CariDocType.Odeme, DocRefType = "ClFiche", DocRefId = ficheId,
                    DocNo = fiche, Description = $"İade ödemesi ({refundKind.ToTr()}) " + fiche,
                    CurrencyId = currencyId, Debt = refundGross, Credit = 0,
                }, userId);
            // The account postings above always credit refundGross, and for every kind except
            // AcikHesap they also debit the same amount. A cash-type refund therefore nets to zero
            // on the customer's balance, while an AcikHesap refund leaves a pure credit. Their
            // TxnDate is local DateTime.Now, unlike the UTC timestamps in the tables.
            tx.Commit();
            // The returned fiche is built in memory from the written values. FicheDate and
            // CustomerName are left unfilled.
            return new ClFiche { Id = ficheId, Code = fiche, OrderId = orderId, BranchId = branchId, CustomerId = custId, Total = -refundGross, Paid = -refundGross };
        }
        catch { tx.Rollback(); throw; }
    }

    // --- Paket / Getir / Yemeksepeti / Trendyol ---
    public Order CreatePackage(int branchId, int zoneId, int customerId, DeliveryPlatform platform, OrderType type,
        string? name, string? phone, string? address, int? userId)
    {
        // A package starts as a table-less order that CreateOrder creates and commits. The
        // delivery fields are then written by a separate command on a new connection.
        var order = CreateOrder(branchId, zoneId, customerId, Array.Empty<int>(), userId);
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // DeliveryStatus starts at 0, one of the active values (0, 1, 2) that GetPackages lists.
        cmd.CommandText = @"UPDATE dbo.Orders SET OrderType=@t, Platform=@p, DeliveryStatus=0,
            DeliveryName=@n, DeliveryPhone=@ph, DeliveryAddress=@a, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@t", (int)type);
        cmd.Parameters.AddWithValue("@p", (int)platform);
        cmd.Parameters.AddWithValue("@n", name ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@ph", phone ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@a", address ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", order.Id);
        cmd.ExecuteNonQuery();
        return GetById(order.Id)!;
    }

    /// <summary>Paketler: delivered=false ise aktif olanlar, delivered=true ise bugün teslim edilen/kapanan olanlar.</summary>
    public List<Order> GetPackages(int branchId, bool delivered)
    {
        var list = new List<Order>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // Both lists are limited to OrderType 1 and 2. Active packages have DeliveryStatus 0 to 2
        // and may be from any day. Finished ones have status 3 or 4 and must have been opened on
        // today's local date, comparing the converted OpenedAt with the server's local date.
        cmd.CommandText = OrderSelect + (delivered
            ? " WHERE o.BranchId=@b AND o.IsDeleted=0 AND o.OrderType IN (1,2) AND o.DeliveryStatus IN (3,4) AND CAST(DATEADD(MINUTE, DATEDIFF(MINUTE, SYSUTCDATETIME(), SYSDATETIME()), o.OpenedAt) AS DATE)=CAST(SYSDATETIME() AS DATE) ORDER BY o.OpenedAt DESC;"
            : " WHERE o.BranchId=@b AND o.IsDeleted=0 AND o.OrderType IN (1,2) AND o.DeliveryStatus IN (0,1,2) ORDER BY o.OpenedAt DESC;");
        cmd.Parameters.AddWithValue("@b", branchId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(MapOrder(r));
        return list;
    }

    public void SetDeliveryStatus(int orderId, DeliveryStatus status, int? userId)
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // Writes any status directly, with no Z-lock check and no ordering rule. Within this file,
        // AssignCourier is the only other method that changes the status.
        cmd.CommandText = "UPDATE dbo.Orders SET DeliveryStatus=@s, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@s", (int)status);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", orderId);
        cmd.ExecuteNonQuery();
    }

    public void AssignCourier(int orderId, int courierId, int? userId)
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // Assigning a courier raises DeliveryStatus to 2 only from 0 or 1 and never lowers it: 0
        // and 1 become 2, while 3 stays 3.
        cmd.CommandText = "UPDATE dbo.Orders SET CourierId=@c, DeliveryStatus=CASE WHEN DeliveryStatus<2 THEN 2 ELSE DeliveryStatus END, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@c", courierId);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", orderId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Siparişe ürün satırı ekler; varsa Reyon-Rota'dan mutfağı çözer.
    /// MENÜ ise bileşenleri (ProductRecipes) otomatik "ALT SATIR" olarak açılır.
    /// materializeMenu=false: menü bileşenleri AÇILMAZ (kampanya ikram ekleme şişmesin diye).</summary>
    public OrderLine AddLine(int orderId, int zoneId, int productId, decimal qty, decimal unitPrice, decimal taxRate, string? kitchenNote, int seatNo = 0, int? userId = null, bool materializeMenu = true)
    {
        // Zero and negative quantities are rejected, and the Z lock is checked next.
        if (qty <= 0) throw new ArgumentException("Miktar 0'dan büyük olmalı.");
        EnsureNotZLocked(orderId);
        using var conn = Database.OpenCompany();
        // The menu line and its components are inserted without a transaction, so each insert
        // commits on its own.
        var parentId = InsertLine(conn, null, orderId, zoneId, productId, null, qty, unitPrice, taxRate, kitchenNote, seatNo, userId);
        if (materializeMenu)
        {
            // Menü mi? -> bileşenleri alt satır olarak ekle
            var comps = new List<(int Id, decimal Qty)>();
            using (var cmd = conn.CreateCommand())
            {
                // A product with recipe rows becomes a menu line. Each component gets its own line
                // with Qty equal to the menu quantity times the recipe quantity, UnitPrice 0,
                // TaxRate 0, the same seat and the new line as parent. Example: 2 menus with a
                // recipe of 1 drink and 0.5 dessert give component lines of 2 and 1.
                cmd.CommandText = "SELECT ComponentProductId, Quantity FROM dbo.ProductRecipes WHERE MenuProductId=@m AND IsDeleted=0;";
                cmd.Parameters.AddWithValue("@m", productId);
                using var r = cmd.ExecuteReader();
                while (r.Read()) comps.Add((r.GetInt32(0), r.GetDecimal(1)));
            }
            foreach (var comp in comps)
                InsertLine(conn, null, orderId, zoneId, comp.Id, parentId, qty * comp.Qty, 0, 0, null, seatNo, userId);
        }
        // The new line is read back through GetLines to fill in the product and reyon names. First
        // throws if the line cannot be found.
        return GetLines(orderId).First(l => l.Id == parentId);
    }

    private int InsertLine(SqlConnection connection, SqlTransaction? tx, int orderId, int zoneId, int productId,
        int? parentLineId, decimal qty, decimal unitPrice, decimal taxRate, string? kitchenNote, int seatNo, int? userId)
    {
        // The reyon is resolved per product, so the components of one menu can land on different
        // reyons and end up on different kitchen tickets.
        var reyonId = _routes.Resolve(zoneId, productId);
        using var cmd = connection.CreateCommand();
        if (tx != null) cmd.Transaction = tx;
        // New lines start with status 0. Columns not listed here keep their database defaults.
        cmd.CommandText = @"
INSERT INTO dbo.OrderLines (OrderId, ProductId, ReyonId, SeatNo, ParentLineId, Qty, UnitPrice, TaxRate, LineStatus, KitchenNote, CreatedBy)
OUTPUT INSERTED.Id VALUES (@o,@p,@r,@seat,@parent,@q,@u,@t,0,@note,@by);";
        cmd.Parameters.AddWithValue("@o", orderId);
        cmd.Parameters.AddWithValue("@p", productId);
        cmd.Parameters.AddWithValue("@r", (object?)reyonId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@seat", seatNo);
        cmd.Parameters.AddWithValue("@parent", (object?)parentLineId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@q", qty);
        cmd.Parameters.AddWithValue("@u", unitPrice);
        cmd.Parameters.AddWithValue("@t", taxRate);
        cmd.Parameters.AddWithValue("@note", kitchenNote ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        return (int)cmd.ExecuteScalar()!;
    }

    /// <summary>Barkoddan ürün ID'si; yoksa null.</summary>
    public int? ResolveProductIdByBarcode(string barcode)
    {
        // Blank or whitespace input returns null without a query. Other input is trimmed before
        // the lookup.
        if (string.IsNullOrWhiteSpace(barcode)) return null;
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT TOP 1 ProductId FROM dbo.ProductBarcodes WHERE Barcode=@b AND IsDeleted=0;";
        cmd.Parameters.AddWithValue("@b", barcode.Trim());
        var v = cmd.ExecuteScalar();
        // Any non-int result, including no row at all, yields null.
        return v is int i ? i : null;
    }

    /// <summary>
    /// Only bumps the print counters. It builds no tickets, changes no status and runs no Z-lock
    /// check.
    /// </summary>
    public void Reprint(int orderId, int? userId)
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // Counts a reprint only for sent lines (statuses 1, 2, 3 and 5); pending and cancelled
        // lines are left as they are.
        cmd.CommandText = "UPDATE dbo.OrderLines SET PrintCount=PrintCount+1, LastPrintedAt=SYSUTCDATETIME() WHERE OrderId=@o AND IsDeleted=0 AND LineStatus IN (1,2,3,5);";
        cmd.Parameters.AddWithValue("@o", orderId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Adisyonun kapanış GÜNÜ için Z raporu alınmış mı? (geriye dönük değişiklik engeli)</summary>
    public bool IsZLocked(int orderId)
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // An order is locked when it is closed or cancelled (status 1 or 2) with a ClosedAt, and
        // its branch has any Z report dated on or after the local date of ClosedAt. Open orders
        // are never locked. A report taken for a later day also locks an order closed on an
        // earlier day.
        cmd.CommandText = @"
SELECT CASE WHEN EXISTS (
    SELECT 1 FROM dbo.Orders o JOIN dbo.ZReports z ON z.BranchId=o.BranchId
        AND z.ReportDate >= CAST(DATEADD(MINUTE, DATEDIFF(MINUTE, SYSUTCDATETIME(), SYSDATETIME()), o.ClosedAt) AS DATE)
    WHERE o.Id=@o AND o.Status IN (1,2) AND o.ClosedAt IS NOT NULL) THEN 1 ELSE 0 END;";
        cmd.Parameters.AddWithValue("@o", orderId);
        return (int)cmd.ExecuteScalar()! == 1;
    }

    /// <summary>
    /// Being static, it creates a throwaway OrderService to reach IsZLocked, which opens its own
    /// connection. Callers in this file run it before opening their own transaction.
    /// </summary>
    private static void EnsureNotZLocked(int orderId)
    {
        if (new OrderService().IsZLocked(orderId))
            throw new InvalidOperationException("Bu adisyon kapanmış ve kapanış günü için Z raporu alınmış; geriye dönük değiştirilemez. Düzeltme için ayrı tarihli iade/düzeltme fişi kullanın.");
    }

    /// <summary>Sipariş satırındaki orderId üzerinden kilit kontrolü.</summary>
    private static void EnsureNotZLockedLine(int lineId)
    {
        // An unknown line id skips the check, and the write that follows then matches no row.
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT OrderId FROM dbo.OrderLines WHERE Id=@l;";
        cmd.Parameters.AddWithValue("@l", lineId);
        if (cmd.ExecuteScalar() is int o) EnsureNotZLocked(o);
    }

    /// <summary>
    /// Not transactional: the current status is read and then written by two separate commands.
    /// Rank gives the forward order, and any status not listed ranks 9. Example: a line at Hazir
    /// (3) receiving Hazirlaniyor (2) is skipped, while Teslim (4) is written.
    /// </summary>
    public void SetLineStatus(int lineId, OrderLineStatus status, int? userId)
    {
        // GERİ ÇEKİLME YOK: rütbe küçükse yazma atlanır (Iptal her zaman geçer).
        // Böylece geç gelen olay satırı önceki bir duruma geri almaz.
        int Rank(OrderLineStatus s) => s switch {
            OrderLineStatus.Beklemede => 0, OrderLineStatus.MutfagaGonderildi => 1,
            OrderLineStatus.Hazirlaniyor => 2, OrderLineStatus.Hazir => 3,
            OrderLineStatus.Teslim => 4, _ => 9 };
        using var conn = Database.OpenCompany();
        using (var chk = conn.CreateCommand())
        {
            chk.CommandText = "SELECT LineStatus FROM dbo.OrderLines WHERE Id=@id;";
            chk.Parameters.AddWithValue("@id", lineId);
            // A missing line (null scalar) skips both checks. The update then matches nothing.
            if (chk.ExecuteScalar() is int curI)
            {
                var cur = (OrderLineStatus)curI;
                if (cur == OrderLineStatus.Iptal) return;                        // iptal kalıcı
                if (status != OrderLineStatus.Iptal && Rank(status) < Rank(cur)) return; // geri çekilme yok
            }
        }
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE dbo.OrderLines SET LineStatus=@s, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@s", (int)status);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", lineId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Goes through ExecLine, so it checks the Z lock of the line's order. A null note clears the
    /// column.
    /// </summary>
    public void UpdateLineNote(int lineId, string? note, int? userId) =>
        ExecLine("UPDATE dbo.OrderLines SET KitchenNote=@v, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;", lineId, (object?)note ?? DBNull.Value, userId);

    /// <summary>
    /// A treat line counts as 0 in the order totals and in the settlement gross. Campaign selection
    /// and the closing test also skip it.
    /// </summary>
    public void SetTreat(int lineId, bool isTreat, int? userId) =>
        ExecLine("UPDATE dbo.OrderLines SET IsTreat=@v, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;", lineId, isTreat, userId);

    public void SetLineDiscount(int lineId, decimal amount, int? userId)
    {
        // Negative amounts become 0, and the SQL caps the discount at the line's gross: Qty 2 × 30
        // with 80 requested stores 60. The new value replaces the current discount rather than
        // adding to it.
        if (amount < 0) amount = 0;
        ExecLine("UPDATE dbo.OrderLines SET DiscountAmount = CASE WHEN @v > (Qty*UnitPrice) THEN (Qty*UnitPrice) ELSE @v END, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;", lineId, amount, userId);
    }

    /// <summary>Kampanyayı adisyona uygular: uygun satırlara bölüştürülmüş iskonto yazar,
    /// Hediye kampanyasında ikram satırları ekler.
    /// Aynı adisyona tekrar uygulanamaz (yeniden hesap iskonto yığılmasın diye).</summary>
    public void ApplyCampaign(int orderId, int campaignId, int branchId, int? userId)
    {
        // The checks run in order: the campaign exists, it is valid now for the branch, the order
        // is eligible, there are lines, and stacking allows it. Any failure throws before anything
        // is written.
        var camp = new CampaignService().GetById(campaignId)
                   ?? throw new InvalidOperationException("Kampanya bulunamadı.");
        if (!camp.IsValidNow(branchId, DateTime.Now))
            throw new InvalidOperationException("Kampanya şu an bu şubede geçerli değil (tarih/gün/saat/şube).");
        if (!IsCampaignEligible(orderId, camp))
            throw new InvalidOperationException("Adisyon, bu kampanyanın kriterlerini karşılamıyor. (Kriter, ödenmemiş/açık kalemler üzerinden değerlendirilir; kısmi ödeme yapıldıysa kalan tutar/adet kriteri düşürmüş olabilir.)");
        // Only unpaid, non-cancelled, non-treat top-level lines take part, which is the same set
        // IsCampaignEligible uses.
        var lines = GetLines(orderId)
            .Where(l => !l.ParentLineId.HasValue && l.LineStatus != OrderLineStatus.Iptal
                        && !l.IsTreat && !l.SettledClFicheId.HasValue)
            .ToList();
        if (lines.Count == 0)
            throw new InvalidOperationException("Kampanya uygulanacak satır yok.");
        // YIĞILMA ENGELİ: aynı kampanya 2 kez; Stackable=false olan ile yeni kampanya aynı adisyona gelmez.
        var appliedIds = GetAppliedCampaignIds(orderId);
        // Applied campaigns are read from OrderCampaigns, so applying the same id again fails.
        // Once any campaign is applied, the new one and every earlier one must be Stackable. Ids
        // that no longer resolve to a campaign are ignored.
        if (appliedIds.Contains(campaignId))
            throw new InvalidOperationException("Bu kampanya bu adisyona zaten uygulanmış.");
        if (appliedIds.Count > 0)
        {
            if (!camp.Stackable)
                throw new InvalidOperationException("Bu kampanya başka kampanyayla birleştirilemez. Önce uygulanan kampanyaları kaldırın.");
            if (appliedIds.Select(id => new CampaignService().GetById(id)).Where(c => c != null)
                         .Any(a => !a!.Stackable))
                throw new InvalidOperationException("Uygulanan kampanyalardan biri birleştirilemez. Önce onu kaldırın.");
        }
        // gross ignores existing discounts: lines of 2×40 and 1×20 give 100 even if 10 is already
        // discounted.
        var gross = lines.Sum(l => l.Qty * l.UnitPrice);

        // Gift campaigns add lines instead of discounts. They repeat the minimum-amount and
        // per-product quantity checks with detailed messages, then add each gift.
        if (camp.Type == CampaignType.Hediye)
        {
            if (camp.MinAmount > 0 && gross < camp.MinAmount)
                throw new InvalidOperationException($"Hediye için min. tutar {camp.MinAmount:N2} ₺ gerekiyor (şu an {gross:N2} ₺).");
            foreach (var cond in camp.Conditions)
            {
                var have = lines.Where(l => l.ProductId == cond.ProductId).Sum(l => l.Qty);
                if (have < cond.MinQty)
                    throw new InvalidOperationException($"Hediye koşulu sağlanmadı: '{cond.ProductName}' en az {cond.MinQty:0.##} adet olmalı (şu an {have:0.##}).");
            }
            if (camp.Gifts.Count == 0)
                throw new InvalidOperationException("Kampanyada ikram ürün tanımlı değil.");
            // Gift lines use the order's zone to resolve their reyon, or zone 0 if the order
            // cannot be read.
            var zoneId = GetById(orderId)?.ZoneId ?? 0;
            foreach (var gift in camp.Gifts)
            {
                // Each gift is added by a separate AddLine call with price and tax 0, quantity 1
                // when the stored quantity is not positive, and no menu expansion. Its kitchen
                // note starts with the gift marker that RemoveCampaign searches for, and SetTreat
                // then zeroes it in totals. These writes are not wrapped in one transaction.
                var line = AddLine(orderId, zoneId, gift.ProductId,
                    gift.Qty <= 0 ? 1 : gift.Qty, 0, 0, "🎁 " + camp.Name, 0, userId, materializeMenu: false);
                SetTreat(line.Id, true, userId);
            }
            // Records the campaign on the order and in OrderCampaigns, as the discount path does
            // inside its transaction.
            MarkCampaignApplied(orderId, campaignId, userId);
            return;
        }

        // Every candidate line starts with a discount of 0, and only positive entries are written
        // later.
        var disc = lines.ToDictionary(l => l.Id, _ => 0m);

        // Satır bazında yüzde iskonto
        void SpreadPercent(IEnumerable<OrderLine> subset, decimal pct)
        {
            // Computed per line and rounded to 2 decimals: 10% of 3 × 12.50 = 37.50 gives 3.75.
            foreach (var l in subset)
                disc[l.Id] = Math.Round(l.Qty * l.UnitPrice * pct / 100m, 2);
        }

        // Tutar iskontosu satırlara brüt oranında bölüştürülür (toplamı aşamaz)
        void SpreadAmount(IEnumerable<OrderLine> subset, decimal amount)
        {
            // The amount is capped at the subset's gross and split by each line's share of it: 30
            // over lines of 100 and 50 gives 20 and 10. A subset with no positive gross gets
            // nothing. Each share is rounded on its own, so the parts can differ from the amount
            // by a cent.
            var list = subset.ToList();
            var baseTotal = list.Sum(l => l.Qty * l.UnitPrice);
            if (baseTotal <= 0) return;
            amount = Math.Min(amount, baseTotal);
            foreach (var l in list)
                disc[l.Id] = Math.Round(amount * (l.Qty * l.UnitPrice) / baseTotal, 2);
        }

        HashSet<int>? catProducts = null;
        if (camp.Type == CampaignType.KategoriYuzde)
        {
            // Category campaigns load the category's product ids here. Without a TargetCategoryId
            // the set stays null and no line is discounted.
            if (camp.TargetCategoryId is int catId)
                using (var conn = Database.OpenCompany())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT ProductId FROM dbo.ProductCategoryLinks WHERE CategoryId=@c;";
                    cmd.Parameters.AddWithValue("@c", catId);
                    using var r = cmd.ExecuteReader();
                    catProducts = new HashSet<int>();
                    while (r.Read()) catProducts.Add(r.GetInt32(0));
                }
        }
        switch (camp.Type)
        {
            case CampaignType.TumSiparisYuzde:
                SpreadPercent(lines, camp.Value); break;
            case CampaignType.TumSiparisTutar:
                SpreadAmount(lines, camp.Value); break;
            case CampaignType.KategoriYuzde:
                SpreadPercent(lines.Where(l => catProducts != null && catProducts.Contains(l.ProductId)), camp.Value); break;
            case CampaignType.UrunYuzde:
                SpreadPercent(lines.Where(l => l.ProductId == camp.TargetProductId), camp.Value); break;
            // The minimum-amount types discount only when the undiscounted gross reaches
            // MinAmount. Below that, every entry stays 0.
            case CampaignType.MinTutarYuzde:
                if (gross >= camp.MinAmount) SpreadPercent(lines, camp.Value); break;
            case CampaignType.MinTutarTutar:
                if (gross >= camp.MinAmount) SpreadAmount(lines, camp.Value); break;
            case CampaignType.XAlYOde:
            {
                var target = lines.Where(l => l.ProductId == camp.TargetProductId).ToList();
                if (target.Count > 0 && camp.BuyQty > 0 && camp.PayQty < camp.BuyQty)
                {
                    var totalQty = target.Sum(l => l.Qty);
                    var freeQty = Math.Floor(totalQty / camp.BuyQty) * (camp.BuyQty - camp.PayQty);
                    var prices = target.SelectMany(l => Enumerable.Repeat(l.UnitPrice, (int)l.Qty)).OrderBy(p => p).ToList();
                    var freeAmount = prices.Take((int)freeQty).Sum();
                    SpreadAmount(target, Math.Round(freeAmount, 2));
                }
                break;
            }
        }

        // The discounts, AppliedCampaignId and the OrderCampaigns row are written in one
        // transaction on a new connection.
        using var c = Database.OpenCompany();
        using var tx = c.BeginTransaction();
        try
        {
            foreach (var kv in disc)
            {
                if (kv.Value <= 0) continue;
                using var cmd = c.CreateCommand();
                cmd.Transaction = tx;
                // Adds to the existing discount and caps the sum at the line's gross: an existing
                // 5 plus 10 on a gross of 12 stores 12.
                cmd.CommandText = "UPDATE dbo.OrderLines SET DiscountAmount = CASE WHEN (Qty*UnitPrice) < (DiscountAmount+@v) THEN (Qty*UnitPrice) ELSE DiscountAmount+@v END, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
                cmd.Parameters.AddWithValue("@v", kv.Value);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", kv.Key);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // AppliedCampaignId keeps only the latest campaign; the full list lives in
                // OrderCampaigns.
                cmd.CommandText = "UPDATE dbo.Orders SET AppliedCampaignId=@c, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@o;";
                cmd.Parameters.AddWithValue("@c", campaignId);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@o", orderId);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = c.CreateCommand()) // yığılma: uygulanan kampanya listesi
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO dbo.OrderCampaigns (OrderId, CampaignId, CreatedBy) VALUES (@o,@c,@by);";
                cmd.Parameters.AddWithValue("@o", orderId);
                cmd.Parameters.AddWithValue("@c", campaignId);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Returns null when no campaign is recorded or when the order id is unknown.
    /// </summary>
    public int? GetAppliedCampaignId(int orderId)
    {
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT AppliedCampaignId FROM dbo.Orders WHERE Id=@o;";
        cmd.Parameters.AddWithValue("@o", orderId);
        var v = cmd.ExecuteScalar();
        return v != null && v != DBNull.Value ? Convert.ToInt32(v) : (int?)null;
    }

    /// <summary>Adisyona uygulanmış TÜM kampanyalar (uygulama sırasıyla).</summary>
    public List<int> GetAppliedCampaignIds(int orderId)
    {
        var list = new List<int>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // Sorting by Id returns campaigns in the order their rows were inserted. RemoveCampaign
        // empties this list.
        cmd.CommandText = "SELECT CampaignId FROM dbo.OrderCampaigns WHERE OrderId=@o ORDER BY Id;";
        cmd.Parameters.AddWithValue("@o", orderId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetInt32(0));
        return list;
    }

    /// <summary>Kampanya kriteri adisyonda karşılanıyor mu? (ödenmemiş/açık kalemlere göre - iptal/ikram/alt hariç).</summary>
    public bool IsCampaignEligible(int orderId, Campaign camp)
    {
        // Reads the lines fresh and returns false when there is no candidate line. The whole-order
        // types are always eligible. Category and product types need at least one matching line,
        // and the minimum-amount types compare gross with MinAmount. XAlYOde needs at least BuyQty
        // units and a positive BuyQty. Hediye needs the minimum, every condition and at least one
        // gift. Unknown types are never eligible.
        var lines = GetLines(orderId)
            .Where(l => !l.ParentLineId.HasValue && l.LineStatus != OrderLineStatus.Iptal
                        && !l.IsTreat && !l.SettledClFicheId.HasValue)
            .ToList();
        decimal Gross(OrderLine l) => l.Qty * l.UnitPrice;
        if (lines.Count == 0)
            return false;
        var gross = lines.Sum(Gross);
        switch (camp.Type)
        {
            case CampaignType.TumSiparisYuzde:
            case CampaignType.TumSiparisTutar:
                return true;
            case CampaignType.KategoriYuzde:
                if (camp.TargetCategoryId is not int catId) return false;
                // The category set is loaded here on its own connection, separate from the query
                // ApplyCampaign runs for the same category.
                var prods = CategoryProductIds(catId);
                return lines.Any(l => prods.Contains(l.ProductId));
            case CampaignType.UrunYuzde:
                return lines.Any(l => l.ProductId == camp.TargetProductId);
            case CampaignType.MinTutarYuzde:
            case CampaignType.MinTutarTutar:
                return gross >= camp.MinAmount;
            case CampaignType.XAlYOde:
                return lines.Where(l => l.ProductId == camp.TargetProductId).Sum(l => l.Qty) >= camp.BuyQty
                       && camp.BuyQty > 0;
            case CampaignType.Hediye: // hediye = tüm koşulları sağlama + ikram ürünü tanımlı
                if (camp.MinAmount > 0 && gross < camp.MinAmount) return false;
                foreach (var cond in camp.Conditions)
                    if (lines.Where(l => l.ProductId == cond.ProductId).Sum(l => l.Qty) < cond.MinQty)
                        return false;
                return camp.Gifts.Count > 0;
            default:
                return false;
        }
    }

    private static HashSet<int> CategoryProductIds(int categoryId)
    {
        var set = new HashSet<int>();
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT ProductId FROM dbo.ProductCategoryLinks WHERE CategoryId=@c;";
        cmd.Parameters.AddWithValue("@c", categoryId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) set.Add(r.GetInt32(0));
        return set;
    }

    /// <summary>
    /// Two separately committed commands, used by the gift path. They mirror the last two writes of
    /// ApplyCampaign's discount transaction.
    /// </summary>
    private void MarkCampaignApplied(int orderId, int campaignId, int? userId)
    {
        using var conn = Database.OpenCompany();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "UPDATE dbo.Orders SET AppliedCampaignId=@c, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@o;";
            cmd.Parameters.AddWithValue("@c", campaignId);
            cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@o", orderId);
            cmd.ExecuteNonQuery();
        }
        // yığılma: uygulanan kampanya listesine eklenir
        using (var cmd2 = conn.CreateCommand())
        {
            cmd2.CommandText = "INSERT INTO dbo.OrderCampaigns (OrderId, CampaignId, CreatedBy) VALUES (@o,@c,@by);";
            cmd2.Parameters.AddWithValue("@o", orderId);
            cmd2.Parameters.AddWithValue("@c", campaignId);
            cmd2.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
            cmd2.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Undoes all campaigns together; when several are stacked, one cannot be removed on its own.
    /// </summary>
    public void RemoveCampaign(int orderId, int? userId)
    {
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            using (var cmd = conn.CreateCommand()) // ödenmemiş satırların iskontoları sıfırlanır
            {
                cmd.Transaction = tx;
                // This clears every discount on those lines, including one set through
                // SetLineDiscount. Settled lines keep theirs.
                cmd.CommandText = "UPDATE dbo.OrderLines SET DiscountAmount=0, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE OrderId=@o AND IsDeleted=0 AND LineStatus<>4 AND SettledClFicheId IS NULL AND IsTreat=0;";
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@o", orderId);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand()) // eklenen hediye kalemlerini kaldır
            {
                cmd.Transaction = tx;
                // Gift lines are recognised only by the note prefix ApplyCampaign writes. They are
                // soft-deleted and given status 4. A line whose note no longer starts with the
                // marker is not matched.
                cmd.CommandText = "UPDATE dbo.OrderLines SET IsDeleted=1, LineStatus=4, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE OrderId=@o AND IsDeleted=0 AND SettledClFicheId IS NULL AND KitchenNote LIKE N'🎁%';";
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@o", orderId);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE dbo.Orders SET AppliedCampaignId=NULL, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@o;";
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@o", orderId);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand()) // uygulanan kampanya listesi de temizlenir
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM dbo.OrderCampaigns WHERE OrderId=@o;";
                cmd.Parameters.AddWithValue("@o", orderId);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Quantities must be positive, and the Z lock is checked through the line's order.
    /// </summary>
    public void ChangeQty(int lineId, decimal qty, int? userId)
    {
        if (qty <= 0) throw new ArgumentException("Miktar 0'dan büyük olmalı.");
        EnsureNotZLockedLine(lineId);
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        // Only pending lines can change. Pending component lines of a menu are scaled by the same
        // ratio as the menu line.
        cmd.CommandText = @"UPDATE l SET Qty = CASE WHEN l.Id=@id THEN @v ELSE l.Qty * @v / p.Qty END, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME()
FROM dbo.OrderLines l JOIN dbo.OrderLines p ON p.Id=@id
WHERE p.LineStatus=0 AND (l.Id=@id OR (l.ParentLineId=@id AND l.IsDeleted=0 AND l.LineStatus=0));";
        // Components are scaled by new quantity over old, using the menu line's value from before
        // the update: a menu going from 2 to 3 turns a component of 4 into 6. If the menu line is
        // not pending, no row is updated.
        cmd.Parameters.AddWithValue("@v", qty);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", lineId);
        // Zero affected rows covers both a missing line and a line that is no longer pending.
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException("Kalem mutfağa gönderilmiş veya iptal edilmiş; miktar değiştirilemez. Düzeltme için iptal/iade kullanın.");
    }

    private static void ExecLine(string sql, int lineId, object value, int? userId)
    {
        EnsureNotZLockedLine(lineId);
        using var conn = Database.OpenCompany();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@v", value);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", lineId);
        cmd.ExecuteNonQuery();
    }

    // --- Mutfağa Gönder ---
    /// <summary>Bekleyen (Beklemede) satırları Mutfağa Gönderildi yapar, stoğu düşer (menü ana satırı hariç;
    /// bileşenler kendi satırlarında düşer) ve reyon bazında mutfak fişlerini üretir.</summary>
    public List<KitchenTicket> SendToKitchen(int orderId, int? userId)
    {
        // The whole send, status changes and stock deductions, runs in one transaction. Tickets
        // are built only after it commits.
        EnsureNotZLocked(orderId);
        List<int> sentTopIds;
        using (var conn = Database.OpenCompany())
        using (var tx = conn.BeginTransaction())
        {
            try
            {
                var branchId = GetOrderBranch(conn, tx, orderId);
                // GetPendingLines holds update locks on the pending rows, and MarkSentTx only
                // updates rows still at 0. Two terminals sending the same order therefore cannot
                // both send or deduct the same line.
                var pending = GetPendingLines(conn, tx, orderId);
                // With nothing pending, the empty transaction is committed and an empty list is
                // returned.
                if (pending.Count == 0) { tx.Commit(); return new List<KitchenTicket>(); }
                // Menu parents are skipped for stock because each component line is itself pending
                // and posts its own deduction in the same loop.
                var menuParentIds = GetMenuParentIds(conn, tx, orderId);
                // The stock fiche is created lazily, at most once per send, and only if some line
                // needs stock.
                int? stFicheId = null;
                sentTopIds = new List<int>();
                foreach (var (id, productId, qty) in pending)
                {
                    if (MarkSentTx(conn, tx, id, userId) == 0) continue; // başka gönderim önce aldı
                    if (!menuParentIds.Contains(id))
                    {
                        // Menü ana satırı değilse stok burada düşer (çifte düşüm olmaz)
                        stFicheId ??= CreateStFiche(conn, tx, branchId, orderId, userId);
                        PostLineStock(conn, tx, stFicheId.Value, id, productId, qty, branchId, userId);
                    }
                    // sentTopIds also receives component ids, since components are pending lines
                    // too. BuildKitchenTickets matches each row only once either way.
                    sentTopIds.Add(id);
                }
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }
        return BuildKitchenTickets(orderId, sentTopIds); // yalnız gerçekten gönderilen (yarış-güvenli) satırlar
    }

    /// <summary>Gönderilen satırları (+ alt satırları) reyon bazında mutfak fişlerine gruplar;
    /// reyon adı + yazıcı bilgisi taşınır.</summary>
    private List<KitchenTicket> BuildKitchenTickets(int orderId, List<int> sentTopIds)
    {
        var byReyon = new Dictionary<int, KitchenTicket>();
        // No sent ids means no ticket and no query.
        if (sentTopIds.Count == 0) return new List<KitchenTicket>();
        string ids = string.Join(",", sentTopIds);
        using var conn = Database.OpenCompany();
        string code = "", tables = "";
        using (var hc = conn.CreateCommand())
        {
            // Reads the order code and the joined table codes once, for every ticket header.
            hc.CommandText = @"SELECT o.Code, (SELECT STRING_AGG(t.Code, ', ') FROM dbo.OrderTables ot JOIN dbo.Tables t ON t.Id=ot.TableId WHERE ot.OrderId=o.Id) FROM dbo.Orders o WHERE o.Id=@o;";
            hc.Parameters.AddWithValue("@o", orderId);
            using var hr = hc.ExecuteReader();
            if (hr.Read()) { code = hr.GetString(0); tables = hr.IsDBNull(1) ? "" : hr.GetString(1); }
        }
        using var cmd = conn.CreateCommand();
        // Reads the sent lines and their components, excluding deleted lines. The inner JOIN on
        // Products drops any line whose product row is missing.
        cmd.CommandText = $@"
SELECT l.Id, p.Name, l.Qty, l.KitchenNote, l.SeatNo, l.ParentLineId, l.ReyonId, ry.Name AS ReyonName, ry.PrinterName
FROM dbo.OrderLines l
JOIN dbo.Products p ON p.Id = l.ProductId
LEFT JOIN dbo.Reyons ry ON ry.Id = l.ReyonId
WHERE l.IsDeleted=0 AND (l.Id IN ({ids}) OR l.ParentLineId IN ({ids}))
ORDER BY l.ReyonId, l.ParentLineId, l.Id;";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var reyonId = r.IsDBNull(6) ? null : (int?)r.GetInt32(6);
            // Lines without a reyon share one ticket keyed 0 and named "(reyon atanmamış)". Every
            // other reyon gets one ticket carrying its printer name.
            int key = reyonId ?? 0;
            if (!byReyon.TryGetValue(key, out var kt))
            {
                kt = new KitchenTicket
                {
                    ReyonId = key,
                    ReyonName = r.IsDBNull(7) ? "(reyon atanmamış)" : r.GetString(7),
                    PrinterName = r.IsDBNull(8) ? null : r.GetString(8),
                    OrderCode = code, TableCodes = tables,
                };
                byReyon[key] = kt;
            }
            // IsComponent marks rows that have a parent. SeatNo falls back to 0 when it is NULL.
            kt.Lines.Add(new KitchenTicketLine
            {
                Name = r.GetString(1),
                Qty = r.GetDecimal(2),
                Note = r.IsDBNull(3) ? null : r.GetString(3),
                SeatNo = r.IsDBNull(4) ? 0 : r.GetInt32(4),
                IsComponent = !r.IsDBNull(5),
            });
        }
        return byReyon.Values.ToList();
    }

    /// <summary>
    /// İptal. Gönderildi+ satırların stoğu ilk gönderimdeki depoya geri verilir;
    /// returnToStock=false ise ayrıca FİRE satırı (Fire & Zayiat) yazılır.
    /// Menü satırı iptalinde alt satırları da iptal edilir (aynı iade/fire kuralıyla).
    /// reason iptal nedenini kaydeder.
    /// </summary>
    public void CancelLine(int lineId, int? userId, bool returnToStock = true, string? reason = null)
    {
        // The Z lock is checked through the line before the transaction opens.
        EnsureNotZLockedLine(lineId);
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            int branchId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT o.BranchId FROM dbo.OrderLines l JOIN dbo.Orders o ON o.Id=l.OrderId WHERE l.Id=@id;";
                cmd.Parameters.AddWithValue("@id", lineId);
                var res = cmd.ExecuteScalar();
                // An unknown line ends the call quietly, committing the empty transaction.
                if (res == null) { tx.Commit(); return; }
                branchId = (int)res;
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT COUNT(1) FROM dbo.OrderLines WHERE Id=@id AND SettledClFicheId IS NOT NULL;";
                cmd.Parameters.AddWithValue("@id", lineId);
                // A settled line cannot be cancelled here; RefundLine handles settled lines.
                if ((int)cmd.ExecuteScalar()! > 0)
                    throw new InvalidOperationException("Bu satırın ödemesi alınmış; iptal yerine iade kullanın.");
            }
            // hedef satır + menü ise altındaki tüm aktif satırlar
            var cancelIds = new List<(int Id, int Status)>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Cancelling a menu line also cancels its live components, while cancelling a
                // component touches only that component. Lines already at status 4 are left out.
                cmd.CommandText = "SELECT Id, LineStatus FROM dbo.OrderLines WHERE (Id=@id OR ParentLineId=@id) AND IsDeleted=0 AND LineStatus<>4;";
                cmd.Parameters.AddWithValue("@id", lineId);
                using var r = cmd.ExecuteReader();
                while (r.Read()) cancelIds.Add((r.GetInt32(0), r.GetInt32(1)));
            }
            foreach (var ci in cancelIds)
            {
                // Only statuses 1, 2, 3 and 5 reverse stock; pending lines have no kitchen
                // deduction to undo.
                var st = ci.Status is 1 or 2 or 3 or 5;
                if (st)
                {
                    // ReverseLineStock books back what the line consumed. With returnToStock
                    // false, PostFireForLine then writes the same quantity out as waste, so the
                    // net stock change equals the original deduction.
                    ReverseLineStock(conn, tx, ci.Id, branchId, userId);
                    if (!returnToStock)
                        PostFireForLine(conn, tx, ci.Id, branchId, userId);
                }
                SetLineStatusTx(conn, tx, ci.Id, OrderLineStatus.Iptal, userId);
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // The reason, canceller, time and returnToStock choice are recorded on every
                // cancelled row, components included.
                cmd.CommandText = "UPDATE dbo.OrderLines SET CancelReason=@r, CancelledBy=@by, CancelledAt=SYSUTCDATETIME(), ReturnedToStock=@rs WHERE Id=@id;";
                cmd.Parameters.AddWithValue("@r", reason ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@rs", returnToStock);
                cmd.Parameters.AddWithValue("@id", ci.Id);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>Stoktan düşmüş satırın hareket miktarı kadar FİRE hareketi (Fire & Zayiat).</summary>
    private static void PostFireForLine(SqlConnection c, SqlTransaction tx, int lineId, int branchId, int? userId)
    {
        // Copies each consumption row (type 0) of the line into a type-7 row with the same
        // product, warehouse and negative quantity. A line with no consumption rows writes
        // nothing.
        var rows = new List<(int P, int W, decimal Q)>();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT ProductId, WarehouseId, Qty FROM dbo.StockMovements WHERE OrderLineId=@l AND MovementType=0;";
            cmd.Parameters.AddWithValue("@l", lineId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) rows.Add((r.GetInt32(0), r.GetInt32(1), r.GetDecimal(2)));
        }
        foreach (var (p, w, q) in rows)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO dbo.StockMovements (OrderLineId, ProductId, WarehouseId, Qty, MovementType, BranchId, MoveDate, CreatedBy)
VALUES (@line,@p,@w,@qty,7,@b,SYSUTCDATETIME(),@by);";
            cmd.Parameters.AddWithValue("@line", lineId);
            cmd.Parameters.AddWithValue("@p", p);
            cmd.Parameters.AddWithValue("@w", w);
            cmd.Parameters.AddWithValue("@qty", q);       // satıştaki düşüm kadar fire çıkışı
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// KISMİ İADE: satırın tüketilen stoğunu orana göre depoya geri alır (Giris);
    /// fire=true ise aynı miktar ayrıca FİRE olarak çıkılır.
    /// </summary>
    private static void ReversePartial(SqlConnection c, SqlTransaction tx, int lineId, int branchId, decimal ratio, bool fire, int? userId)
    {
        // A non-positive ratio writes nothing.
        if (ratio <= 0) return;
        var rows = new List<(int P, int W, decimal Q)>();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT ProductId, WarehouseId, Qty FROM dbo.StockMovements WHERE OrderLineId=@l AND MovementType=0;";
            cmd.Parameters.AddWithValue("@l", lineId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) rows.Add((r.GetInt32(0), r.GetInt32(1), r.GetDecimal(2)));
        }
        foreach (var (p, w, q) in rows)
        {
            // Consumption rows are negative, so back is negative too: q = -2.5 with ratio 2/3
            // gives back = -1.667, rounded to 3 decimals. The type-1 row gets +1.667, and with
            // fire the type-7 row gets -1.667.
            var back = Math.Round(q * ratio, 3);
            InsertStock(c, tx, lineId, p, w, -back, 1, branchId, userId); // her durumda depoya iade
            if (fire) InsertStock(c, tx, lineId, p, w, back, 7, branchId, userId); // fire çıkışı
        }
    }

    /// <summary>
    /// A generic movement insert with no StFicheId. The caller chooses both the sign and the
    /// movement type.
    /// </summary>
    private static void InsertStock(SqlConnection c, SqlTransaction tx, int lineId, int pid, int wh, decimal qty, int type, int branchId, int? userId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
INSERT INTO dbo.StockMovements (OrderLineId, ProductId, WarehouseId, Qty, MovementType, BranchId, MoveDate, CreatedBy)
VALUES (@line,@p,@w,@qty,@t,@b,SYSUTCDATETIME(),@by);";
        cmd.Parameters.AddWithValue("@line", lineId);
        cmd.Parameters.AddWithValue("@p", pid);
        cmd.Parameters.AddWithValue("@w", wh);
        cmd.Parameters.AddWithValue("@qty", qty);
        cmd.Parameters.AddWithValue("@t", type);
        cmd.Parameters.AddWithValue("@b", branchId);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    // --- Hesap Kapat ---
    /// <summary>Tüm adisyonu verilen ödemelerle tahsil eder (tüm ödenmemiş satırlar).</summary>
    public ClFiche CloseOrder(int orderId, IEnumerable<PaymentLine> payments, int? userId)
        => SettleLines(orderId, null, payments, null, userId);

    /// <summary>Seçili üst satırları (topLineIds + menü bileşenleri) tahsil eder; kalanlar açık kalır.
    /// topLineIds=null → tüm adisyon. Ödenmemiş satır kalmadıysa adisyon kapanır.</summary>
    /// <param name="overrideCustomerId">Alıcı müşteri; null=adisyondaki müşteri.</param>
    public ClFiche SettleLines(int orderId, IEnumerable<int>? topLineIds, IEnumerable<PaymentLine> payments,
        int? overrideCustomerId, int? userId)
    {
        // The Z lock is checked and the payments are materialised once, before the transaction, so
        // the enumerable is read only once.
        EnsureNotZLocked(orderId);
        var payList = payments.ToList();
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            var branchId = GetOrderBranch(conn, tx, orderId);
            var custId = GetOrderCustomer(conn, tx, orderId);
            // alici is the paying customer: the override if one is given, otherwise the order's
            // customer. All fiche, account and loyalty postings below use it.
            var alici = overrideCustomerId ?? custId;
            // Open-account and loyalty payments need a customer whose Code is not 'PA', as
            // IsPaCustomer tests.
            if (payList.Any(p => p.Kind == PaymentKind.AcikHesap) && IsPaCustomer(conn, tx, alici))
                throw new InvalidOperationException("Açık hesap PA (Müşterilerimiz) üzerine bırakılamaz; gerçek bir müşteri seçin.");
            // Puan/Sadakat: yalnız gerçek müşteriye (PA'da bakiye tutulmaz)
            if (payList.Any(p => p.Kind == PaymentKind.PuanSadakat) && IsPaCustomer(conn, tx, alici))
                throw new InvalidOperationException("Puan/Sadakat ile ödeme için gerçek bir müşteri seçin (PA olamaz).");
            // Araç gerektiren tahsilat türlerinde (kasa/POS/banka/yemek çeki/hediye çeki) araç zorunlu; her ödeme izlenebilir.
            foreach (var p in payList)
            {
                // Each payment kind that RequiresInstrument must carry an InstrumentId. This runs
                // before any write.
                if (p.Kind.RequiresInstrument() && p.InstrumentId == null)
                    throw new InvalidOperationException($"'{p.Kind.ToTr()}' için araç/hesap seçilmeli (kasa/POS/banka/yemek çeki/hediye çeki). Tahsilat alınmadı.");
            }
            // Farklı alıcı seçildiyse adisyonun müşterisi güncellenir
            if (overrideCustomerId is int oc && oc != custId)
            {
                // A different payer is written back as the order's customer inside the same
                // transaction.
                using var upd = conn.CreateCommand();
                upd.Transaction = tx;
                upd.CommandText = "UPDATE dbo.Orders SET CustomerId=@c, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@o;";
                upd.Parameters.AddWithValue("@c", oc);
                upd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                upd.Parameters.AddWithValue("@o", orderId);
                upd.ExecuteNonQuery();
            }
            // GetUnsettledLines locks the unpaid rows, so a parallel settlement of the same order
            // waits here.
            var lines = GetUnsettledLines(conn, tx, orderId);
            var topSet = topLineIds == null ? null : topLineIds.ToHashSet();
            // tops are the selected unpaid top lines, or all of them when topLineIds is null. Ids
            // that are not unpaid top lines are ignored, and an empty result throws.
            var tops = lines.Where(l => l.ParentId == null && (topSet == null || topSet.Contains(l.Id))).ToList();
            if (tops.Count == 0)
                throw new InvalidOperationException("Ödenecek satır bulunamadı.");
            var topIds = tops.Select(t => t.Id).ToHashSet();
            // tahsilat adds the unpaid components of those tops. Only the tops carry Gross;
            // components contribute 0.
            var tahsilat = lines.Where(l => topIds.Contains(l.Id)
                || (l.ParentId.HasValue && topIds.Contains(l.ParentId.Value))).ToList();
            var menuParentIds = GetMenuParentIds(conn, tx, orderId);
            int? stFicheId = null;
            foreach (var l in tahsilat)
            {
                // A line still pending (status 0) is deducted here because it never went through
                // SendToKitchen. Menu parents are skipped because their components are in tahsilat
                // too.
                if (l.LineStatus == 0)
                {
                    // Mutfağa gönderilmemiş satır: stok burada düşer (menü ana satırı hariç; bileşenler kendi satırlarında)
                    stFicheId ??= CreateStFiche(conn, tx, branchId, orderId, userId);
                    if (!menuParentIds.Contains(l.Id))
                        PostLineStock(conn, tx, stFicheId.Value, l.Id, l.ProductId, l.Qty, branchId, userId);
                }
                // Her tahsil edilen satır (alt/üst) Teslim olur.
                SetLineStatusTx(conn, tx, l.Id, OrderLineStatus.Teslim, userId);
            }

            // Brüt toplam ve KDV (KDV oranı bazında)
            var groups = tops.GroupBy(x => x.Tax).Select(g =>
            {
                // Grouping by tax rate: tops of gross 100 at 10% and 50 at 20% give matrah 90.91
                // with tax 9.09, then matrah 41.67 with tax 8.33, for a total of 150. Tax is the
                // remainder, so matrah plus tax equals gross in each group.
                var gross = g.Sum(t => t.Gross);                           // KDV DAHİL brüt toplam
                var matrah = Math.Round(gross / (1 + g.Key / 100m), 2);   // KDV DAHİL üzerinden MATRAHI çözer
                return (Tax: g.Key, Gross: gross, Matrah: matrah, TaxAmt: gross - matrah);
            }).ToList();
            var total = groups.Sum(x => x.Gross);
            // paidInfo is the money tendered outside the open account; paidNow is what this fiche
            // counts as collected, which is the total minus the AcikHesap part. Example with total
            // 150 and payments of cash 100, card 40 and AcikHesap 20: paidInfo is 140 and paidNow
            // is 130.
            var paidInfo = payList.Where(p => p.Kind != PaymentKind.AcikHesap).Sum(p => p.Amount);
            var paidNow = total - payList.Where(p => p.Kind == PaymentKind.AcikHesap).Sum(p => p.Amount);
            // Underpayment test with a 0.01 tolerance: 140 + 20 = 160 ≥ 149.99 passes. Cash 100
            // alone gives 100 < 149.99 and throws, showing 50.00 still due.
            if (paidInfo + payList.Where(p => p.Kind == PaymentKind.AcikHesap).Sum(p => p.Amount) < total - 0.01m)
                throw new InvalidOperationException($"Eksik ödeme: kalan {total - paidInfo - payList.Where(p => p.Kind == PaymentKind.AcikHesap).Sum(p => p.Amount):N2} ya tahsil edilmeli ya da 'Açık Hesap' ile müşteriye işlenmeli.");
            // Ödeme tutarı negatif / sıfır olamaz
            if (payList.Any(p => p.Amount <= 0))
                throw new InvalidOperationException("Geçersiz ödeme tutarı: sıfır/negatif tutar alınamaz.");
            // Tek adisyon ödemesinde farklı döviz karıştırılamaz.
            if (payList.Select(p => p.CurrencyId).Distinct().Count() > 1)
                throw new InvalidOperationException("Tek adisyon ödemesinde farklı dövizler karıştırılamaz.");
            // Para üstü KURALLARI: yalnız NAKİT fazlası verilebilir; kart fazlası asla geri verilmez.
            var nakitToplam = payList.Where(p => p.Kind == PaymentKind.Nakit).Sum(p => p.Amount);
            // change = paidInfo − paidNow, never negative, and it must be covered by cash. In the
            // example, change 10 against cash 100 passes. A single card payment of 160 on a total
            // of 150 gives change 10 against cash 0 and throws.
            var change = Math.Round(paidInfo - paidNow, 2);
            if (change < 0) change = 0;
            if (change > nakitToplam + 0.01m)
                throw new InvalidOperationException(
                    $"Fazla ödeme alınamaz: yalnız nakit para üstü verilebilir. Fazla {change:N2}, nakit {nakitToplam:N2}. " +
                    "(Kart/çek tutarını kalan kadar girin.)");

            // The fiche code comes from the "CL" counter, and the kiosk's shift is fetched or
            // opened, both inside the transaction.
            var ficheCode = DocCounter.NextCode(conn, tx, branchId, "CL");
            // Vardiya: bu kasanın güncel vardiyası (yoksa açılır)
            var shiftId = ShiftService.GetOrOpenCurrentTx(conn, tx, branchId, Session.CurrentKioskNo, userId);
            int ficheId;
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Total is the gross of the settled tops and Paid is paidNow, so Total − Paid is
                // the amount left on the customer's open account.
                cmd.CommandText = @"
INSERT INTO dbo.ClFiches (Code, BranchId, OrderId, CustomerId, Total, Paid, FicheDate, CreatedBy, KioskNo, ShiftId)
OUTPUT INSERTED.Id VALUES (@c,@b,@o,@cust,@total,@paid,SYSUTCDATETIME(),@by,@kno,@shift);";
                cmd.Parameters.AddWithValue("@shift", shiftId);
                cmd.Parameters.AddWithValue("@kno", Session.CurrentKioskNo);
                cmd.Parameters.AddWithValue("@c", ficheCode);
                cmd.Parameters.AddWithValue("@b", branchId);
                cmd.Parameters.AddWithValue("@o", orderId);
                cmd.Parameters.AddWithValue("@cust", alici);
                cmd.Parameters.AddWithValue("@total", total);
                cmd.Parameters.AddWithValue("@paid", paidNow);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                ficheId = (int)cmd.ExecuteScalar()!;
            }
            // One ClFicheLines row is written per tax-rate group.
            foreach (var g in groups)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO dbo.ClFicheLines (ClFicheId, TaxRate, Matrah, TaxAmount, LineTotal, CreatedBy) VALUES (@cl,@r,@m,@t,@g,@by);";
                cmd.Parameters.AddWithValue("@cl", ficheId);
                cmd.Parameters.AddWithValue("@r", g.Tax);
                cmd.Parameters.AddWithValue("@m", g.Matrah);
                cmd.Parameters.AddWithValue("@t", g.TaxAmt);
                cmd.Parameters.AddWithValue("@g", g.Gross);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            // Ödeme satırları + kasa/POS/banka/yemek çeki/hediye çeki/puan hareketleri
            foreach (var p in payList)
            {
                // Each payment is stored with its full tendered amount, change included. The
                // change is booked separately below.
                using (var cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = @"
INSERT INTO dbo.PaymentLines (ClFicheId, Kind, InstrumentId, CurrencyId, Amount, PayDate, CreatedBy)
VALUES (@cl,@k,@inst,@cur,@amt,SYSUTCDATETIME(),@by);";
                    cmd.Parameters.AddWithValue("@cl", ficheId);
                    cmd.Parameters.AddWithValue("@k", (int)p.Kind);
                    cmd.Parameters.AddWithValue("@inst", (object?)p.InstrumentId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@cur", p.CurrencyId);
                    cmd.Parameters.AddWithValue("@amt", p.Amount);
                    cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
                // Cash goes into the given till as Giris. Card, meal voucher, transfer, gift card
                // and loyalty go to their own services. AcikHesap, and other kinds without an
                // instrument, write only the payment line.
                if (p.Kind == PaymentKind.Nakit && p.InstrumentId != null)
                    CashMovementService.Post(conn, tx, branchId, p.InstrumentId.Value, p.CurrencyId,
                        CashMovementType.Giris, p.Amount, ficheId, null, "Adisyon tahsilatı", userId);
                else if (p.Kind.IsCardType() && p.InstrumentId != null)
                {
                    // Kart tahsilatı POS'a gider
                    PosMovementService.Post(conn, tx, branchId, p.InstrumentId.Value, p.CurrencyId, BankMovementType.Giris,
                        p.Amount, alici, null, "Adisyon kart tahsilatı " + ficheCode, userId);
                }
                else if (p.Kind == PaymentKind.YemekCeki && p.InstrumentId != null)
                {
                    MealVoucherMovementService.Post(conn, tx, branchId, p.InstrumentId.Value, p.CurrencyId, MealVoucherMovementType.Tahsilat,
                        p.Amount, ficheId, "Adisyon yemek çeki tahsilatı " + ficheCode, userId);
                }
                else if (p.Kind == PaymentKind.HavaleEft && p.InstrumentId != null)
                {
                    BankMovementService.Post(conn, tx, branchId, p.InstrumentId.Value, p.CurrencyId, BankMovementType.Giris,
                        p.Amount, alici, null, "Adisyon havale/EFT tahsilatı " + ficheCode, userId);
                }
                else if (p.Kind == PaymentKind.HediyeCeki && p.InstrumentId != null)
                {
                    GiftCardService.RedeemTx(conn, tx, p.InstrumentId.Value, p.Amount, p.CurrencyId, orderId, ficheId, userId);
                }
                // Puan/Sadakat: ödenen tutar müşterinin puan bakiyesinden düşülür
                else if (p.Kind == PaymentKind.PuanSadakat)
                    LoyaltyService.RedeemTx(conn, tx, alici, p.Amount, orderId, ficheId, userId);
            }

            // PARA ÜSTÜ: nakit fazlası, ilk nakit ödemenin kasasından çıkış olarak yazılır.
            if (change > 0.01m)
            {
                // Change comes out of the first cash payment's till, in that payment's currency.
                // In the example this is one Cikis of 10.
                var firstCash = payList.FirstOrDefault(p => p.Kind == PaymentKind.Nakit && p.InstrumentId is int);
                if (firstCash?.InstrumentId is int cashId)
                    CashMovementService.Post(conn, tx, branchId, cashId, firstCash.CurrencyId, CashMovementType.Cikis,
                        change, ficheId, null, "Para üstü " + ficheCode, userId);
            }
            // CARİ HAREKET: satış faturası (borç) + tahsil edilen kısım için tahsilat (alacak); açık hesap kısmı açık kalır.
            var headCurrency = payList.FirstOrDefault()?.CurrencyId ?? new CurrencyService().GetDefaultId() ?? 0;
            // The sale is posted as a debit of the full total in the first payment's currency. It
            // falls back to the default currency, or 0, when there is no payment.
            CariHareketService.PostTx(conn, tx, new CariHareket
            {
                BranchId = branchId, CustomerId = alici, TxnDate = DateTime.Now,
                DocType = CariDocType.SatisFaturasi, DocRefType = "ClFiche", DocRefId = ficheId,
                DocNo = ficheCode, Description = "Adisyon satış " + ficheCode,
                CurrencyId = headCurrency, Debt = total, Credit = 0,
            }, userId);
            // Tahsil edilen tutar ödeme satırlarına sırayla dağıtılır (para üstü hariç). Açık Hesap atlanır.
            var kalanTah = paidNow;
            // Credits are spread over the payments in order until paidNow is used up, so change is
            // never credited. In the example, cash gets 100 and card gets 30.
            foreach (var p in payList)
            {
                if (p.Kind == PaymentKind.AcikHesap) continue;
                var pay = Math.Min(p.Amount, kalanTah);
                if (pay <= 0) continue;
                kalanTah -= pay;
                CariHareketService.PostTx(conn, tx, new CariHareket
                {
                    BranchId = branchId, CustomerId = alici, TxnDate = DateTime.Now,
                    DocType = CariDocType.Tahsilat, DocRefType = "ClFiche", DocRefId = ficheId,
                    DocNo = ficheCode, Description = $"Adisyon tahsilat ({p.Kind.ToTr()}) " + ficheCode,
                    CurrencyId = p.CurrencyId, Debt = 0, Credit = pay,
                }, userId);
            }
            var settledIds = tops.Select(t => t.Id).ToList();
            int affected;
            // The UPDATE stamps only rows still unsettled, then counts how many selected tops now
            // carry this fiche.
            using (var cmd = conn.CreateCommand()) // aynı kalemi çift tahsil engeli (çift tıklama/2 terminal yarışı)
            {
                cmd.Transaction = tx;
                string idList = string.Join(",", tahsilat.Select(t => t.Id)); // tops + bileşenleri
                string topIdList = string.Join(",", settledIds);
                cmd.CommandText = $@"
UPDATE dbo.OrderLines SET SettledClFicheId=@cl, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME()
WHERE (Id IN ({idList}) OR ParentLineId IN ({idList})) AND SettledClFicheId IS NULL;
SELECT COUNT(1) FROM dbo.OrderLines WHERE Id IN ({topIdList}) AND SettledClFicheId=@cl;";
                cmd.Parameters.AddWithValue("@cl", ficheId);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                affected = (int)cmd.ExecuteScalar()!;
            }
            // A count lower than the selection means another settlement took a row first, and the
            // throw rolls back everything written above.
            if (affected != settledIds.Count)
                throw new InvalidOperationException("Seçilen kalemlerden biri bu sırada başka bir ödemeyle tahsil edildi; ödeme alınmadı. Adisyonu yenileyip tekrar deneyin.");
            // Ödenmemiş aktif üst satır (iptal/ikram hariç) kalmadıysa adisyon kapanır
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The closing test counts unpaid, live top lines that are not treats. Components
                // and treats never keep an order open.
                cmd.CommandText = "SELECT COUNT(1) FROM dbo.OrderLines WHERE OrderId=@o AND IsDeleted=0 AND LineStatus<>4 AND ParentLineId IS NULL AND IsTreat=0 AND SettledClFicheId IS NULL;";
                cmd.Parameters.AddWithValue("@o", orderId);
                var remaining = (int)cmd.ExecuteScalar()!;
                if (remaining == 0)
                {
                    using var upd = conn.CreateCommand();
                    upd.Transaction = tx;
                    upd.CommandText = "UPDATE dbo.Orders SET Status=1, ClosedAt=SYSUTCDATETIME(), UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@o;";
                    upd.Parameters.AddWithValue("@o", orderId);
                    upd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                    upd.ExecuteNonQuery();
                }
            }
            // PUAN / SADAKAT: kazanım, puanla ödenen kısım hariç tahsil edilen tutar üzerinden verilir (PA hariç).
            var earnBase = paidNow - payList.Where(p => p.Kind == PaymentKind.PuanSadakat).Sum(p => p.Amount);
            // Loyalty is earned on paidNow minus any loyalty payment, and only for a non-'PA'
            // customer; in the example that base is 130.
            if (earnBase > 0 && !IsPaCustomer(conn, tx, alici))
                LoyaltyService.EarnTx(conn, tx, alici, earnBase, orderId, ficheId, userId);
            tx.Commit();
            // The returned fiche is built from the written values without being read back.
            return new ClFiche { Id = ficheId, Code = ficheCode, OrderId = orderId, BranchId = branchId, CustomerId = alici, Total = total, Paid = paidNow };
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// True when the customer's Code is exactly 'PA'. An unknown id gives false.
    /// </summary>
    private static bool IsPaCustomer(SqlConnection c, SqlTransaction tx, int customerId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COUNT(1) FROM dbo.Customers WHERE Id=@id AND Code='PA';";
        cmd.Parameters.AddWithValue("@id", customerId);
        return (int)cmd.ExecuteScalar()! > 0;
    }

    /// <summary>Siparişteki ödenmemiş satırları + bileşenlerini okur (iptal hariç).</summary>
    private static List<(int Id, int? ParentId, decimal Tax, decimal Gross, int LineStatus, int ProductId, decimal Qty)> GetUnsettledLines(SqlConnection c, SqlTransaction tx, int orderId)
    {
        // Must run inside the caller's transaction, because UPDLOCK with HOLDLOCK keeps the unpaid
        // lines locked until commit or rollback. Gross is 0 for treats and components, so only
        // paying top lines add to the fiche.
        var list = new List<(int, int?, decimal, decimal, int, int, decimal)>();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
SELECT Id, ParentLineId, TaxRate,
       CASE WHEN IsTreat=1 OR ParentLineId IS NOT NULL THEN 0 ELSE Qty*UnitPrice - DiscountAmount END AS Gross,
       LineStatus, ProductId, Qty
FROM dbo.OrderLines WITH (UPDLOCK, HOLDLOCK)
WHERE OrderId=@o AND IsDeleted=0 AND LineStatus<>4 AND SettledClFicheId IS NULL;";
        cmd.Parameters.AddWithValue("@o", orderId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt32(0), r.IsDBNull(1) ? null : r.GetInt32(1), r.GetDecimal(2), r.GetDecimal(3), r.GetInt32(4), r.GetInt32(5), r.GetDecimal(6)));
        return list;
    }

    /// <summary>Siparişi iptal eder, gönderilmiş satırların stoklarını geri alır (fiş/ödeme olmadan).</summary>
    public void CancelOrder(int orderId, int? userId)
    {
        EnsureNotZLocked(orderId);
        using var conn = Database.OpenCompany();
        using var tx = conn.BeginTransaction();
        try
        {
            var branchId = GetOrderBranch(conn, tx, orderId);
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Closed orders (status 1) and orders with any settled line are refused. Status 2
                // orders are not refused by this check.
                cmd.CommandText = @"SELECT CASE WHEN o.Status=1 OR EXISTS (SELECT 1 FROM dbo.OrderLines l WHERE l.OrderId=o.Id AND l.SettledClFicheId IS NOT NULL) THEN 1 ELSE 0 END
FROM dbo.Orders o WHERE o.Id=@o;";
                cmd.Parameters.AddWithValue("@o", orderId);
                if ((int)cmd.ExecuteScalar()! == 1)
                    throw new InvalidOperationException("Adisyon kapanmış veya ödemesi alınmış kalem içeriyor; iptal edilemez. İade kullanın.");
            }
            var lines = new List<(int Id, int LineStatus)>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT Id, LineStatus FROM dbo.OrderLines WHERE OrderId=@o AND IsDeleted=0 AND LineStatus<>4;";
                cmd.Parameters.AddWithValue("@o", orderId);
                using var r = cmd.ExecuteReader();
                while (r.Read()) lines.Add((r.GetInt32(0), r.GetInt32(1)));
            }
            foreach (var l in lines)
            {
                // Stock is reversed only for lines past the pending stage. Every live line,
                // pending or not, becomes Iptal.
                if (l.LineStatus is 1 or 2 or 3 or 5)
                    ReverseLineStock(conn, tx, l.Id, branchId, userId);
                SetLineStatusTx(conn, tx, l.Id, OrderLineStatus.Iptal, userId);
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The order gets status 2 and a ClosedAt, and no fiche or payment is written.
                cmd.CommandText = "UPDATE dbo.Orders SET Status=2, ClosedAt=SYSUTCDATETIME(), UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@o;";
                cmd.Parameters.AddWithValue("@o", orderId);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    // --- helpers ---
    private static int GetOrderBranch(SqlConnection c, SqlTransaction tx, int orderId) => ScalarInt(c, tx, "SELECT BranchId FROM dbo.Orders WHERE Id=@o;", orderId);
    private static int GetOrderCustomer(SqlConnection c, SqlTransaction tx, int orderId) => ScalarInt(c, tx, "SELECT CustomerId FROM dbo.Orders WHERE Id=@o;", orderId);
    private static int ScalarInt(SqlConnection c, SqlTransaction tx, string sql, int p)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@o", p);
        return (int)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Locks each pending row for the caller's transaction. The quantity returned is the line's own
    /// Qty.
    /// </summary>
    private static List<(int Id, int ProductId, decimal Qty)> GetPendingLines(SqlConnection c, SqlTransaction tx, int orderId)
    {
        var list = new List<(int, int, decimal)>();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT Id, ProductId, Qty FROM dbo.OrderLines WITH (UPDLOCK, HOLDLOCK) WHERE OrderId=@o AND IsDeleted=0 AND LineStatus=0;";
        cmd.Parameters.AddWithValue("@o", orderId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt32(0), r.GetInt32(1), r.GetDecimal(2)));
        return list;
    }

    /// <summary>
    /// Unlike SetLineStatus, this writes unconditionally, with no rank check and no Iptal guard.
    /// Callers decide whether the transition is allowed.
    /// </summary>
    private static void SetLineStatusTx(SqlConnection c, SqlTransaction tx, int lineId, OrderLineStatus status, int? userId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE dbo.OrderLines SET LineStatus=@s, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@s", (int)status);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", lineId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Beklemede satırı atomik olarak Mutfağa Gönderildi yapar; başka bir gönderim önce alırsa 0 döner (çift sayım/stok olmaz).</summary>
    private static int MarkSentTx(SqlConnection c, SqlTransaction tx, int lineId, int? userId)
    {
        // WHERE LineStatus=0 lets the update act only once per line. PrintCount is raised to at
        // least 1, so a first send counts as one print without adding to any earlier count.
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"UPDATE dbo.OrderLines SET LineStatus=1,
    PrintCount = CASE WHEN PrintCount < 1 THEN 1 ELSE PrintCount END,
    LastPrintedAt = SYSUTCDATETIME(), UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id AND LineStatus=0;";
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@id", lineId);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A line counts as a menu parent only while it has at least one non-deleted child. A line
    /// whose components were all deleted is deducted through PostLineStock's recipe lookup instead.
    /// </summary>
    private static HashSet<int> GetMenuParentIds(SqlConnection c, SqlTransaction tx, int orderId)
    {
        var set = new HashSet<int>();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT DISTINCT ParentLineId FROM dbo.OrderLines WHERE OrderId=@o AND ParentLineId IS NOT NULL AND IsDeleted=0;";
        cmd.Parameters.AddWithValue("@o", orderId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) set.Add(r.GetInt32(0));
        return set;
    }

    /// <summary>
    /// One stock fiche is created per send or settlement, with FicheType 0 and a code from the "ST"
    /// counter. The movements PostLineStock writes point to it.
    /// </summary>
    private static int CreateStFiche(SqlConnection c, SqlTransaction tx, int branchId, int orderId, int? userId)
    {
        var code = DocCounter.NextCode(c, tx, branchId, "ST");
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO dbo.StFiches (Code, BranchId, OrderId, FicheType, FicheDate, CreatedBy)
OUTPUT INSERTED.Id VALUES (@c,@b,@o,0,SYSUTCDATETIME(),@by);";
        cmd.Parameters.AddWithValue("@c", code);
        cmd.Parameters.AddWithValue("@b", branchId);
        cmd.Parameters.AddWithValue("@o", orderId);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        return (int)cmd.ExecuteScalar()!;
    }

    private static void PostLineStock(SqlConnection c, SqlTransaction tx, int stId, int lineId, int productId, decimal qty, int branchId, int? userId)
    {
        // Reçetesi olan ürün: bileşenleri stoktan düş (miktar çarpanı dahil). Normal ürün: kendi kodunu.
        var comps = new List<(int P, decimal Q)>();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT ComponentProductId, Quantity FROM dbo.ProductRecipes WHERE MenuProductId=@m AND IsDeleted=0;";
            cmd.Parameters.AddWithValue("@m", productId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) comps.Add((r.GetInt32(0), qty * r.GetDecimal(1)));
        }
        // A product without recipe rows consumes itself. With a recipe, qty 2 and a component
        // quantity of 0.5 deduct 1 of that component.
        if (comps.Count == 0) comps.Add((productId, qty));
        foreach (var (p, q) in comps)
        {
            // Products with no consumption warehouse for the branch are skipped, so nothing is
            // deducted for them.
            var wh = ConsumeWarehouse(c, tx, p, branchId); // bileşenin kendi deposu
            if (wh == null) continue;
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO dbo.StockMovements (StFicheId, OrderLineId, ProductId, WarehouseId, Qty, MovementType, BranchId, MoveDate, CreatedBy)
VALUES (@st,@line,@p,@w,@qty,0,@b,SYSUTCDATETIME(),@by);";
            cmd.Parameters.AddWithValue("@st", stId);
            cmd.Parameters.AddWithValue("@line", lineId);
            cmd.Parameters.AddWithValue("@p", p);
            cmd.Parameters.AddWithValue("@w", wh.Value);
            // Consumption (type 0) is stored negative. ReverseLineStock, ReversePartial and
            // PostFireForLine all rely on this sign.
            cmd.Parameters.AddWithValue("@qty", -q);
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    // YALNIZ GERÇEKTEN DÜŞÜLMÜŞ satırın stoğu geri verilir (çift sayım yok).
    // ReverseLineStock: o satırın TÜM stok hareketi kadar ters giriş. Idempotent (zaten ters varsa atlar).
    private static void ReverseLineStock(SqlConnection c, SqlTransaction tx, int lineId, int branchId, int? userId)
    {
        using (var chk = c.CreateCommand())
        {
            chk.Transaction = tx;
            chk.CommandText = "SELECT COUNT(1) FROM dbo.StockMovements WHERE OrderLineId=@l AND MovementType=1;";
            chk.Parameters.AddWithValue("@l", lineId);
            if ((int)chk.ExecuteScalar()! > 0) return; // zaten ters verilmiş
        }
        var rows = new List<(int P, int W, decimal Q)>();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT ProductId, WarehouseId, Qty FROM dbo.StockMovements WHERE OrderLineId=@l AND MovementType=0;";
            cmd.Parameters.AddWithValue("@l", lineId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) rows.Add((r.GetInt32(0), r.GetInt32(1), r.GetDecimal(2)));
        }
        foreach (var (p, w, q) in rows)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO dbo.StockMovements (OrderLineId, ProductId, WarehouseId, Qty, MovementType, BranchId, MoveDate, CreatedBy)
VALUES (@line,@p,@w,@qty,1,@b,SYSUTCDATETIME(),@by);";
            cmd.Parameters.AddWithValue("@line", lineId);
            cmd.Parameters.AddWithValue("@p", p);
            cmd.Parameters.AddWithValue("@w", w);
            cmd.Parameters.AddWithValue("@qty", -q); // stoktan düşülmüş kadar artı
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Stok düşülecek depo: ürünün şubedeki tüketim deposu (ProductBranchSettings.ConsumeWarehouseId);
    /// tanımlı değilse null (stok düşülmez).</summary>
    private static int? ConsumeWarehouse(SqlConnection c, SqlTransaction tx, int productId, int branchId)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT TOP 1 ConsumeWarehouseId FROM dbo.ProductBranchSettings WHERE ProductId=@p AND BranchId=@b AND IsDeleted=0 AND ConsumeWarehouseId IS NOT NULL;";
        cmd.Parameters.AddWithValue("@p", productId);
        cmd.Parameters.AddWithValue("@b", branchId);
        var v = cmd.ExecuteScalar();
        return v is int i ? i : null;
    }

    /// <summary>
    /// Reads by ordinal in OrderSelect's column order. OrderType, Platform, DeliveryStatus,
    /// CoverCount and DiscountAmount are read without null checks, while Priority and IsVip treat
    /// NULL as false.
    /// </summary>
    private static Order MapOrder(SqlDataReader r)
    {
        var o = new Order
        {
            Id = r.GetInt32(0),
            Code = r.GetString(1),
            BranchId = r.GetInt32(2),
            ZoneId = r.GetInt32(3),
            ZoneName = r.IsDBNull(4) ? null : r.GetString(4),
            CustomerId = r.GetInt32(5),
            CustomerName = r.IsDBNull(6) ? null : r.GetString(6),
            Status = (OrderStatus)r.GetInt32(7),
            Note = r.IsDBNull(8) ? null : r.GetString(8),
            OpenedAt = r.GetDateTime(9),
            ClosedAt = r.IsDBNull(10) ? null : r.GetDateTime(10),
            TableCodes = r.IsDBNull(11) ? null : r.GetString(11),
            Total = r.GetDecimal(12),
            OrderType = (OrderType)r.GetInt32(13),
            CoverCount = r.GetInt32(14),
            DiscountAmount = r.GetDecimal(15),
            ReservationId = r.IsDBNull(16) ? null : r.GetInt32(16),
            Platform = (DeliveryPlatform)r.GetInt32(17),
            DeliveryStatus = (DeliveryStatus)r.GetInt32(18),
            CourierId = r.IsDBNull(19) ? null : r.GetInt32(19),
            CourierName = r.IsDBNull(20) ? null : r.GetString(20),
            DeliveryName = r.IsDBNull(21) ? null : r.GetString(21),
            DeliveryPhone = r.IsDBNull(22) ? null : r.GetString(22),
            DeliveryAddress = r.IsDBNull(23) ? null : r.GetString(23),
            AllergyNote = r.IsDBNull(24) ? null : r.GetString(24),
            Priority = !r.IsDBNull(25) && r.GetBoolean(25),
            IsVip = !r.IsDBNull(26) && r.GetBoolean(26),
        };
        return o;
    }
}
