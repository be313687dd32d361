/*
 * Reads and writes the dining tables of a zone. GetByZone loads a zone's plan, SaveLayout stores a
 * whole edited plan in one transaction, and NextTableNumberForBranch suggests the next number for
 * a MASA-prefixed code. Codes are kept unique per branch among undeleted rows, so SaveLayout
 * checks them across the whole branch and not just the zone being saved.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services
{
    public class TableService
    {
        public List<Table> GetByZone(int zoneId, bool includeDeleted = false)
        {
            var list = new List<Table>();
            using var conn = Database.OpenCompany();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
SELECT Id, ZoneId, BranchId, Code, Name, Shape, Seats, X, Y, Width, Height, IsActive
FROM dbo.Tables WHERE ZoneId=@z AND (@inc=1 OR IsDeleted=0) ORDER BY Id;";
            cmd.Parameters.AddWithValue("@z", zoneId);
            // The flag goes in as 1 or 0 because the query compares it with 1. A value of 0 keeps
            // the IsDeleted=0 filter, and 1 also returns soft-deleted tables.
            cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(new Table
                {
                    Id = r.GetInt32(0), ZoneId = r.GetInt32(1), BranchId = r.GetInt32(2),
                    Code = r.GetString(3), Name = r.IsDBNull(4) ? null : r.GetString(4),
                    Shape = (TableShape)r.GetInt32(5), Seats = r.GetInt32(6),
                    X = r.GetDouble(7), Y = r.GetDouble(8), Width = r.GetDouble(9), Height = r.GetDouble(10),
                    IsActive = r.GetBoolean(11)
                });
            return list;
        }

        /// <summary>Bir salonun tüm planını tek seferde kaydeder: yeni masalar eklenir,
        /// pozisyon/boyut güncellenir, silinenler soft-delete edilir.</summary>
        public void SaveLayout(int zoneId, int branchId, IEnumerable<Table> tables, IEnumerable<int> deletedIds, int? userId)
        {
            // The input is materialized once, so the codes normalized here are the same ones used
            // for the duplicate test and for every later write.
            var list = tables.ToList();
            foreach (var t in list)
            {
                t.Code = Helpers.CodeHelper.Normalize(t.Code);
                if (t.Code.Length == 0) throw new ArgumentException("Her masanın bir kodu olmalı.");
            }
            // Duplicates are judged after normalization, so two codes that normalize alike count
            // as a repeat even if they were typed differently. This check fails before any
            // connection is opened.
            if (list.Select(t => t.Code).Distinct().Count() != list.Count)
                throw new InvalidOperationException("Plan içinde tekrar eden masa kodu var.");

            using var conn = Database.OpenCompany();
            using var tx = conn.BeginTransaction();

            // Runs each statement on the shared connection inside one transaction, so a failure
            // midway leaves no earlier deletes or writes in place.
            void Exec(SqlConnection c, string sql, Action<SqlCommand> bind)
            {
                using var cmd = c.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                bind(cmd);
                cmd.ExecuteNonQuery();
            }

            // Deletions run first, so their codes no longer count in the IsDeleted=0 check below
            // and can be reused by a table in the plan. Repeated ids are collapsed so that each
            // row is updated once.
            foreach (var id in deletedIds.Distinct())
                Exec(conn, "UPDATE dbo.Tables SET IsDeleted=1, DeletedBy=@by, DeletedAt=SYSUTCDATETIME(), UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;",
                    c =>
                    {
                        c.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                        c.Parameters.AddWithValue("@id", id);
                    });

            // Stored tables of the plan first take a unique placeholder code, so codes that move
            // between them (a swap, or a new table taking a code another one gives up) meet
            // neither the check below nor the (BranchId, Code) constraint.
            foreach (var t in list.Where(x => x.Id != 0))
                Exec(conn, "UPDATE dbo.Tables SET Code=@c WHERE Id=@id;",
                    c =>
                    {
                        c.Parameters.AddWithValue("@c", Guid.NewGuid().ToString("N"));
                        c.Parameters.AddWithValue("@id", t.Id);
                    });

            // The check runs in the same transaction, so it sees the deletes, the placeholders and
            // the rows written earlier in this save. What can still clash is an undeleted table of
            // the branch that is not in the plan, including one in another zone. For a new table
            // the Id is 0, so Id<>@id excludes no row.
            foreach (var t in list)
            {
                // Şube içinde tekil kod: aktif başka bir kayıtla çakışıyorsa engelle
                using (var chk = conn.CreateCommand())
                {
                    chk.Transaction = tx;
                    chk.CommandText = "SELECT COUNT(1) FROM dbo.Tables WHERE BranchId=@b AND Code=@c AND IsDeleted=0 AND Id<>@id;";
                    chk.Parameters.AddWithValue("@b", branchId);
                    chk.Parameters.AddWithValue("@c", t.Code);
                    chk.Parameters.AddWithValue("@id", t.Id);
                    if ((int)(chk.ExecuteScalar() ?? 0) > 0)
                        throw new InvalidOperationException($"'{t.Code}' kodlu masa bu şubede zaten var.");
                }

                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // An Id of 0 marks a table not yet stored. Any other Id updates that row, which
                // also moves it into this zone and branch and writes its real code over the
                // placeholder.
                if (t.Id == 0)
                {
                    cmd.CommandText = @"
INSERT INTO dbo.Tables (ZoneId, BranchId, Code, Name, Shape, Seats, X, Y, Width, Height, IsActive, CreatedBy)
VALUES (@z,@b,@code,@name,@shape,@seats,@x,@y,@w,@h,@active,@by);";
                }
                else
                {
                    cmd.CommandText = @"
UPDATE dbo.Tables SET ZoneId=@z, BranchId=@b, Code=@code, Name=@name, Shape=@shape, Seats=@seats, X=@x, Y=@y, Width=@w, Height=@h, IsActive=@active,
    UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
                    cmd.Parameters.AddWithValue("@id", t.Id);
                }
                cmd.Parameters.AddWithValue("@z", zoneId);
                cmd.Parameters.AddWithValue("@b", branchId);
                cmd.Parameters.AddWithValue("@code", t.Code);
                CompanyService.AddNullable(cmd, "@name", t.Name);
                cmd.Parameters.AddWithValue("@shape", (int)t.Shape);
                cmd.Parameters.AddWithValue("@seats", t.Seats);
                cmd.Parameters.AddWithValue("@x", t.X);
                cmd.Parameters.AddWithValue("@y", t.Y);
                cmd.Parameters.AddWithValue("@w", t.Width);
                cmd.Parameters.AddWithValue("@h", t.Height);
                cmd.Parameters.AddWithValue("@active", t.IsActive);
                cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            // Nothing is kept unless this line is reached. A throw anywhere above, including the
            // code check, leaves the transaction uncommitted, and it is rolled back when disposed.
            tx.Commit();
        }

        /// <summary>Şubede aktif "MASA{n}" kodlu masalardaki en yüksek numaranın bir üstü —
        /// yeni masa için önerilen numara. Sırayla (1, 2, 3...) artan numara;
        /// ör. zaten MASA4 varsa önerilen 5.</summary>
        public int NextTableNumberForBranch(int branchId)
        {
            using var conn = Database.OpenCompany();
            using var cmd = conn.CreateCommand();
            // Yalnızca "MASA" ön ekinden sonraki (5. karakterden itibaren) sayısal kısım hesaba katılır.
            cmd.CommandText = @"
SELECT ISNULL(MAX(TRY_CONVERT(INT, SUBSTRING(Code, 5, 20))), 0)
FROM dbo.Tables
WHERE BranchId=@b AND IsDeleted=0 AND Code LIKE 'MASA%' AND TRY_CONVERT(INT, SUBSTRING(Code, 5, 20)) IS NOT NULL;";
            cmd.Parameters.AddWithValue("@b", branchId);
            // Example: codes MASA2, MASA9 and MASAX give a MAX of 9 and a result of 10, because
            // MASAX fails TRY_CONVERT. Gaps such as 3 to 8 are not refilled. With no matching
            // code, ISNULL yields 0 and the result is 1.
            return (int)(cmd.ExecuteScalar() ?? 0) + 1;
        }
    }
}
