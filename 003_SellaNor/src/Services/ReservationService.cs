/*
 * Reads and writes reservations and the tables assigned to them; every public method opens its own
 * company database connection. GetByDate turns rows of the shared SelectBase query into
 * Reservation objects through Map, then fills each one's table Id list with GetTableIds. Save
 * validates its input and asks GetReservedTableIds which tables are already busy in the time
 * range. Only after that does it insert or update the reservation row, taking a code from NextCode
 * when none is set, and rewrite its ReservationTables rows. SetStatus changes only the status and
 * audit columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SellaNor.Data;
using SellaNor.Models;
using Microsoft.Data.SqlClient;

namespace SellaNor.Services
{
    /// <summary>Rezervasyon işlemleri.</summary>
    public class ReservationService
    {
        /// <summary>
        /// Callers append their own WHERE and ORDER BY to this query. LEFT JOINs keep a reservation
        /// whose zone, customer or tag row is missing, giving null names instead. The subquery
        /// joins the reservation's table codes into one comma-separated string, which is null when
        /// it has no tables. Map reads these columns by position, so their order must match it.
        /// </summary>
        private const string SelectBase = @"
SELECT r.Id, r.Code, r.BranchId, r.ZoneId, z.Name AS ZoneName, r.CustomerId, c.Name AS CustomerName,
       r.TagId, tg.Name AS TagName, tg.Color AS TagColor, r.Note, r.StartTime, r.EndTime, r.PartySize, r.Status, r.IsActive,
       (SELECT STRING_AGG(t.Code, ', ') FROM dbo.ReservationTables rt JOIN dbo.Tables t ON t.Id=rt.TableId WHERE rt.ReservationId=r.Id) AS TableCodes
FROM dbo.Reservations r
LEFT JOIN dbo.Zones z ON z.Id = r.ZoneId
LEFT JOIN dbo.Customers c ON c.Id = r.CustomerId
LEFT JOIN dbo.ReservationTags tg ON tg.Id = r.TagId";

        /// <summary>Belirli lokasyon ve gün için rezervasyonlar (masa listeleriyle birlikte).</summary>
        public List<Reservation> GetByDate(int zoneId, DateTime date)
        {
            var list = new List<Reservation>();
            using (var connection = Database.OpenCompany())
            using (var cmd = connection.CreateCommand())
            {
                // Only the calendar day of StartTime is compared, so a reservation from 23:00
                // until after midnight is listed on its start day alone. Every status is returned;
                // only soft-deleted rows are left out.
                cmd.CommandText = SelectBase + " WHERE r.ZoneId=@z AND r.IsDeleted=0 AND CAST(r.StartTime AS DATE)=@d ORDER BY r.StartTime;";
                cmd.Parameters.AddWithValue("@z", zoneId);
                cmd.Parameters.AddWithValue("@d", date.Date);
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read()) list.Add(Map(r));
                    // This runs after every row has been read. Each GetTableIds call opens a
                    // separate connection, so there is one extra query per reservation.
                    foreach (var res in list) res.TableIds = GetTableIds(res.Id);
                    return list;
                }
            }
        }

        /// <summary>Rezervasyona ayrılmış masaların Id'leri.</summary>
        public List<int> GetTableIds(int reservationId)
        {
            var ids = new List<int>();
            using (var connection = Database.OpenCompany())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT TableId FROM dbo.ReservationTables WHERE ReservationId=@id;";
                cmd.Parameters.AddWithValue("@id", reservationId);
                using (var r = cmd.ExecuteReader()) while (r.Read()) ids.Add(r.GetInt32(0));
                return ids;
            }
        }

        /// <summary>Verilen zaman aralığında, isteğe bağlı olarak belirli bir rezervasyon hariç tutularak dolu masaları döner.</summary>
        public HashSet<int> GetReservedTableIds(int zoneId, DateTime start, DateTime end, int excludeReservationId = 0)
        {
            var set = new HashSet<int>();
            using (var connection = Database.OpenCompany())
            using (var cmd = connection.CreateCommand())
            {
                // Two ranges clash when each starts before the other ends, so ranges that only
                // touch do not clash. An existing 19:00–21:00 booking and a new 21:00–22:00 one
                // give 21:00 < 21:00, which is false, so no table is returned. Rows with status
                // code 4 or 5 and the excluded Id never block a table.
                cmd.CommandText = @"
SELECT DISTINCT rt.TableId
FROM dbo.Reservations r JOIN dbo.ReservationTables rt ON rt.ReservationId = r.Id
WHERE r.ZoneId=@z AND r.IsDeleted=0 AND r.Status NOT IN (4,5) AND r.Id<>@ex
  AND r.StartTime < @end AND @start < r.EndTime;";
                cmd.Parameters.AddWithValue("@z", zoneId);
                cmd.Parameters.AddWithValue("@ex", excludeReservationId);
                cmd.Parameters.AddWithValue("@start", start);
                cmd.Parameters.AddWithValue("@end", end);
                using (var r = cmd.ExecuteReader()) while (r.Read()) set.Add(r.GetInt32(0));
                return set;
            }
        }

        /// <summary>Rezervasyon kaydeder: ekleme veya güncelleme (masa ataması dâhil).</summary>
        public Reservation Save(Reservation r, IEnumerable<int> tableIds, int? userId)
        {
            // Duplicates are removed so that no table is reported or inserted twice.
            var ids = tableIds.Distinct().ToList();
            // All validation happens before any database work. A customer or zone Id of 0 counts
            // as not chosen.
            if (r.CustomerId == 0) throw new ArgumentException("Müşteri seçiniz.");
            if (r.ZoneId == 0) throw new ArgumentException("Lokasyon seçiniz.");
            if (ids.Count == 0) throw new ArgumentException("En az bir masa seçiniz.");
            if (r.EndTime <= r.StartTime) throw new ArgumentException("Bitiş zamanı başlangıçtan sonra olmalı.");

            // Save passes the reservation's own Id, so an edit does not clash with its own stored
            // times. A new reservation passes 0.
            var reserved = GetReservedTableIds(r.ZoneId, r.StartTime, r.EndTime, r.Id);
            var conflict = ids.Where(reserved.Contains).ToList();
            if (conflict.Count > 0)
            {
                using (var connection = Database.OpenCompany())
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT STRING_AGG(Code, ', ') FROM dbo.Tables WHERE Id IN (" + string.Join(",", conflict) + ");";
                    // If the lookup returns no string, for example when none of the Ids exists in
                    // dbo.Tables, the message lists the raw Ids instead, such as "3,7".
                    var codes = cmd.ExecuteScalar() as string ?? string.Join(",", conflict);
                    throw new InvalidOperationException("Seçilen zaman aralığında şu masa(lar) dolu: " + codes);
                }
            }

            using (var connection = Database.OpenCompany())
            {
                // A code supplied by the caller is kept as it is. Otherwise one is generated on
                // this connection before the write.
                if (string.IsNullOrWhiteSpace(r.Code)) r.Code = NextCode(connection);
                using (var cmd = connection.CreateCommand())
                {
                    if (r.Id == 0)
                    {
                        cmd.CommandText = @"
INSERT INTO dbo.Reservations (Code, BranchId, ZoneId, CustomerId, TagId, Note, StartTime, EndTime, PartySize, Status, IsActive, CreatedBy)
OUTPUT INSERTED.Id VALUES (@Code,@Branch,@Zone,@Cust,@Tag,@Note,@Start,@End,@Party,@Status,1,@By);";
                    }
                    else
                    {
                        cmd.CommandText = @"
UPDATE dbo.Reservations SET BranchId=@Branch, ZoneId=@Zone, CustomerId=@Cust, TagId=@Tag, Note=@Note,
    StartTime=@Start, EndTime=@End, PartySize=@Party, Status=@Status, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
                        cmd.Parameters.AddWithValue("@Id", r.Id);
                    }
                    cmd.Parameters.AddWithValue("@Code", r.Code);
                    cmd.Parameters.AddWithValue("@Branch", r.BranchId);
                    cmd.Parameters.AddWithValue("@Zone", r.ZoneId);
                    cmd.Parameters.AddWithValue("@Cust", r.CustomerId);
                    // The cast to object lets ?? replace a null value with DBNull.Value, which is
                    // how a parameter is sent as SQL NULL.
                    cmd.Parameters.AddWithValue("@Tag", (object)r.TagId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Note", (object)r.Note ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@Start", r.StartTime);
                    cmd.Parameters.AddWithValue("@End", r.EndTime);
                    cmd.Parameters.AddWithValue("@Party", r.PartySize);
                    cmd.Parameters.AddWithValue("@Status", (int)r.Status);
                    cmd.Parameters.AddWithValue("@By", (object)userId ?? DBNull.Value);
                    // OUTPUT INSERTED.Id makes the insert return the new key as a scalar. It is
                    // written back to r, so the table rows below and the caller use it.
                    if (r.Id == 0) r.Id = (int)cmd.ExecuteScalar(); else cmd.ExecuteNonQuery();
                }

                // Masa listesini yeniden yaz
                using (var cmd = connection.CreateCommand())
                {
                    // The table assignments are replaced as a whole: all existing rows for this
                    // reservation are deleted, then one row is inserted for each Id in ids. A
                    // table removed during an edit therefore drops out.
                    cmd.CommandText = "DELETE FROM dbo.ReservationTables WHERE ReservationId=@id;";
                    cmd.Parameters.AddWithValue("@id", r.Id);
                    cmd.ExecuteNonQuery();
                }
                foreach (var tid in ids)
                {
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO dbo.ReservationTables (ReservationId, TableId) VALUES (@r,@t);";
                        cmd.Parameters.AddWithValue("@r", r.Id);
                        cmd.Parameters.AddWithValue("@t", tid);
                        cmd.ExecuteNonQuery();
                    }
                }
                return r;
            }
        }

        /// <summary>Rezervasyonun durumunu günceller.</summary>
        public void SetStatus(int reservationId, ReservationStatus status, int? userId)
        {
            using (var connection = Database.OpenCompany())
            using (var cmd = connection.CreateCommand())
            {
                // Times and tables are not re-checked here. An Id that matches no row simply
                // updates nothing and raises no error.
                cmd.CommandText = "UPDATE dbo.Reservations SET Status=@s, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
                cmd.Parameters.AddWithValue("@s", (int)status);
                cmd.Parameters.AddWithValue("@by", (object)userId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", reservationId);
                cmd.ExecuteNonQuery();
            }
        }

        private static string NextCode(SqlConnection connection)
        {
            using (var cmd = connection.CreateCommand())
            {
                // SUBSTRING from position 4 takes the part after the three-letter prefix, and rows
                // whose suffix is not an integer are skipped. With REZ7 and REZ12 stored, the
                // maximum is 12 and the result is REZ13. With no matching row, ISNULL gives 0 and
                // the code is REZ1.
                cmd.CommandText = @"
SELECT ISNULL(MAX(TRY_CONVERT(INT, SUBSTRING(Code, 4, 20))), 0) + 1
FROM dbo.Reservations WHERE Code LIKE 'REZ%' AND TRY_CONVERT(INT, SUBSTRING(Code, 4, 20)) IS NOT NULL;";
                int next = (int)cmd.ExecuteScalar();
                return $"REZ{next}";
            }
        }

        /// <summary>
        /// Columns are read by position in SelectBase order. Code, the Ids, the times, party size,
        /// status and IsActive are read without a null check; the other columns map NULL to null.
        /// Status is cast from its stored integer.
        /// </summary>
        private static Reservation Map(SqlDataReader r)
        {
            return new Reservation
            {
                Id = r.GetInt32(0), Code = r.GetString(1), BranchId = r.GetInt32(2), ZoneId = r.GetInt32(3),
                ZoneName = r.IsDBNull(4) ? null : r.GetString(4),
                CustomerId = r.GetInt32(5),
                CustomerName = r.IsDBNull(6) ? null : r.GetString(6),
                TagId = r.IsDBNull(7) ? (int?)null : r.GetInt32(7),
                TagName = r.IsDBNull(8) ? null : r.GetString(8),
                TagColor = r.IsDBNull(9) ? null : r.GetString(9),
                Note = r.IsDBNull(10) ? null : r.GetString(10),
                StartTime = r.GetDateTime(11), EndTime = r.GetDateTime(12),
                PartySize = r.GetInt32(13), Status = (ReservationStatus)r.GetInt32(14),
                IsActive = r.GetBoolean(15), TableCodes = r.IsDBNull(16) ? null : r.GetString(16)
            };
        }
    }
}
