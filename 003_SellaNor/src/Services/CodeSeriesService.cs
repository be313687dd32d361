/*
 * Reads, edits and hands out document number series stored in dbo.CodeSeries, one row per entity
 * type and optional branch. GetAll, Get and PeekNext only read; Save upserts a row and Advance
 * bumps a company-wide counter. NextDocCode works on the caller's connection and transaction: it
 * picks a series through SeriesExists and EnsureDefault, locks that row, reads the current number
 * and increments it. The issued code and the counter change therefore commit or roll back together
 * with the caller's record. Map is shared by the readers and depends on the column order in Cols.
 */
using Microsoft.Data.SqlClient;

using SellaNor.Data;

using SellaNor.Helpers;

using SellaNor.Models;



namespace SellaNor.Services;



/// <summary>Merkezi belge kod üretici: design-time seri satırından zero-padded kod üretir.

/// <c>NextDocCode</c> tek transaction + tabloyu kilitleyerek numara yarışlarını önler.</summary>

public class CodeSeriesService

{

    /// <summary>
    /// Order must match the ordinals Map reads (0 Id through 7 IsDeleted); GetAll selects the same
    /// eight columns and adds BranchName as ordinal 8.
    /// </summary>
    private static readonly string Cols = "Id, EntityType, BranchId, Prefix, Padding, NextNumber, IsActive, IsDeleted";



    public List<CodeSeries> GetAll(bool includeDeleted = false)

    {

        var list = new List<CodeSeries>();

        using (var conn = Database.OpenCompany())

        using (var cmd = conn.CreateCommand())

        {

            // Branch names come from CompanyBranches in the database named by
            // AppConfig.DatabaseName, and any ']' in that name is doubled so it stays inside the
            // bracketed identifier. The LEFT JOIN keeps company-wide rows (BranchId NULL) with a
            // null BranchName. Passing @inc=1 turns off the deleted filter.
            cmd.CommandText = $@"

SELECT s.Id, s.EntityType, s.BranchId, s.Prefix, s.Padding, s.NextNumber, s.IsActive, s.IsDeleted, b.Name AS BranchName

FROM dbo.CodeSeries s

LEFT JOIN [{AppConfig.DatabaseName?.Replace("]", "]]")}].dbo.CompanyBranches b ON b.Id = s.BranchId

WHERE (@inc=1 OR s.IsDeleted=0) ORDER BY s.EntityType, s.BranchId;";

            cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);

            using var r = cmd.ExecuteReader();

            while (r.Read())

            {

                var row = Map(r);

                // Ordinal 8 is the joined BranchName, which lies outside the eight columns Map
                // reads.
                row.BranchName = r.IsDBNull(8) ? null : r.GetString(8);

                list.Add(row);

            }

        }

        return list;

    }



    public CodeSeries? Get(CodeSeriesType type, int? branchId = null)

    {

        using var conn = Database.OpenCompany();

        using var cmd = conn.CreateCommand();

        // The ISNULL(...,-1) on both sides lets a null branch match the company-wide row, because
        // NULL=NULL is not true in SQL. Inactive rows are still returned, so callers check
        // IsActive themselves.
        cmd.CommandText = $@"SELECT {Cols} FROM dbo.CodeSeries WHERE EntityType=@t AND ISNULL(BranchId,-1)=ISNULL(@b,-1) AND IsDeleted=0;";

        cmd.Parameters.AddWithValue("@t", (int)type);

        cmd.Parameters.AddWithValue("@b", branchId ?? (object)DBNull.Value);

        using var r = cmd.ExecuteReader();

        // Only the first row is read; if several rows match, the one returned depends on the order
        // the database produces.
        return r.Read() ? Map(r) : null;

    }



    /// <summary>Belge formunda otomatik göstermek için bir sonraki kodu peek eder (atanmaz).</summary>

    public string? PeekNext(CodeSeriesType type)

    {

        // Only the company-wide series is consulted. Nothing is locked, so the previewed code can
        // differ from what NextDocCode later assigns if another save runs first.
        var s = Get(type);

        if (s == null || !s.IsActive) return null;

        return s.Format(s.NextNumber);

    }



    /// <summary>Yönetim ekranı: Next'i bir artırır (atlanan kodu doldurmak için).</summary>

    public void Advance(CodeSeriesType type)

    {

        using var conn = Database.OpenCompany();

        using var cmd = conn.CreateCommand();

        // Only the active, undeleted company-wide row is changed; if no row matches, nothing
        // happens and no error is raised.
        cmd.CommandText = @"UPDATE dbo.CodeSeries SET NextNumber = NextNumber + 1, UpdatedAt = SYSUTCDATETIME() WHERE EntityType=@t AND BranchId IS NULL AND IsDeleted=0 AND IsActive=1;";

        cmd.Parameters.AddWithValue("@t", (int)type);

        cmd.ExecuteNonQuery();

    }



    /// <summary>Kaydetme anında atomik kod ataması. Transaction içindende çağrılmalı —

    /// kilit, kaydı tutan transaction'a kadar açık kalır.</summary>

    public static string NextDocCode(SqlConnection c, SqlTransaction? tx, CodeSeriesType type, int? branchId, int? userId)

    {

        // Fallback order: the branch's own active series, then the active company-wide series,
        // then the company-wide row, created as a default only if none exists; EnsureDefault always
        // returns null so that row is found as branch NULL.
        int? seriesBranch = SeriesExists(c, tx, type, branchId) ? branchId

            : SeriesExists(c, tx, type, null) ? null

            : EnsureDefault(c, tx, type, userId);



        // UPDLOCK with HOLDLOCK keeps the row locked until the caller's transaction ends, so two
        // concurrent saves cannot read the same NextNumber. With tx null, each statement commits
        // alone and the lock is released between the read and the update.
        using var cmd = c.CreateCommand();

        cmd.Transaction = tx;

        cmd.CommandText = @"SELECT Prefix, Padding, NextNumber FROM dbo.CodeSeries WITH (UPDLOCK, HOLDLOCK) WHERE EntityType=@t AND ISNULL(BranchId,-1)=ISNULL(@b,-1) AND IsDeleted=0;";

        cmd.Parameters.AddWithValue("@t", (int)type);

        cmd.Parameters.AddWithValue("@b", seriesBranch ?? (object)DBNull.Value);

        string? prefix; int padding, number;

        using (var r = cmd.ExecuteReader())

        {

            // IsActive is not checked here: an inactive company-wide row is reused rather than
            // duplicated, so a row found here is one of the fallback choices.
            if (!r.Read()) throw new InvalidOperationException("Seri bulunamadı.");

            prefix = r.IsDBNull(0) ? null : r.GetString(0);

            padding = r.GetInt32(1);

            number = r.GetInt32(2);

        }

        using (var up = c.CreateCommand())

        {

            up.Transaction = tx;

            // The increment happens in SQL rather than writing number+1 back, and it uses the same
            // type and branch filter as the locked read.
            up.CommandText = @"UPDATE dbo.CodeSeries SET NextNumber=NextNumber+1, UpdatedAt=SYSUTCDATETIME() WHERE EntityType=@t AND ISNULL(BranchId,-1)=ISNULL(@b,-1) AND IsDeleted=0;";

            up.Parameters.AddWithValue("@t", (int)type);

            up.Parameters.AddWithValue("@b", seriesBranch ?? (object)DBNull.Value);

            up.ExecuteNonQuery();

        }

        // Example: prefix "INV", padding 6 and number 42 give "INV000042". Padding below 1 is
        // treated as 1, and longer numbers are not cut (1234567 with padding 6 stays seven
        // digits). A null prefix yields digits only.
        return (prefix ?? "") + number.ToString().PadLeft(Math.Max(1, padding), '0');

    }



    /// <summary>
    /// Only active, undeleted rows are counted, so an inactive branch series falls through to the
    /// company-wide choice.
    /// </summary>
    private static bool SeriesExists(SqlConnection c, SqlTransaction? tx, CodeSeriesType type, int? branchId)

    {

        using var cmd = c.CreateCommand();

        cmd.Transaction = tx;

        cmd.CommandText = @"SELECT COUNT(1) FROM dbo.CodeSeries WHERE EntityType=@t AND ISNULL(BranchId,-1)=ISNULL(@b,-1) AND IsDeleted=0 AND IsActive=1;";

        cmd.Parameters.AddWithValue("@t", (int)type);

        cmd.Parameters.AddWithValue("@b", branchId ?? (object)DBNull.Value);

        return (int)cmd.ExecuteScalar() > 0;

    }



    /// <summary>Hiç seri yoksa (tablo güncellenmemiş bir müşteri) varsayılan Header seri oluştur.</summary>

    private static int? EnsureDefault(SqlConnection c, SqlTransaction? tx, CodeSeriesType type, int? userId)

    {

        using (var cmd = c.CreateCommand())

        {

            cmd.Transaction = tx;

            // The existence check holds UPDLOCK, HOLDLOCK inside the caller's transaction, so two
            // first-time saves cannot both insert a default row. Any undeleted company-wide row,
            // active or not, blocks the insert. A new row starts at number 1 with padding 6 and
            // the type's DefaultPrefix.
            cmd.CommandText = @"

IF NOT EXISTS (SELECT 1 FROM dbo.CodeSeries WITH (UPDLOCK, HOLDLOCK) WHERE EntityType=@t AND BranchId IS NULL AND IsDeleted=0)

INSERT INTO dbo.CodeSeries (EntityType, BranchId, Prefix, Padding, NextNumber, IsActive, CreatedBy)

VALUES (@t, NULL, @p, 6, 1, 1, @by);";

            cmd.Parameters.AddWithValue("@t", (int)type);

            cmd.Parameters.AddWithValue("@p", type.DefaultPrefix());

            cmd.Parameters.AddWithValue("@by", userId ?? (object)DBNull.Value);

            cmd.ExecuteNonQuery();

        }

        return null;

    }



    // ================= Yönetim (upsert) =================



    public void Save(CodeSeries s, int? userId)

    {

        // Values are clamped on the passed object itself, so the caller keeps the corrected
        // Padding and NextNumber.
        if (s.Padding < 1) s.Padding = 1;

        if (s.NextNumber < 1) s.NextNumber = 1;



        using var conn = Database.OpenCompany();

        using var cmd = conn.CreateCommand();

        // Upsert: aynı tür+şube için silinmemiş satır varsa GÜNCELLE, yoksa EKLE.

        cmd.CommandText = @"
IF EXISTS (SELECT 1 FROM dbo.CodeSeries WHERE EntityType=@t AND ISNULL(BranchId,-1)=ISNULL(@b,-1) AND IsDeleted=0)
    UPDATE dbo.CodeSeries SET Prefix=@p, Padding=@pad, NextNumber=@n, IsActive=@a, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME()
        WHERE EntityType=@t AND ISNULL(BranchId,-1)=ISNULL(@b,-1) AND IsDeleted=0;
ELSE
    INSERT INTO dbo.CodeSeries (EntityType, BranchId, Prefix, Padding, NextNumber, IsActive, CreatedBy)
        VALUES (@t, @b, @p, @pad, @n, @a, @by);";

        cmd.Parameters.AddWithValue("@t", (int)s.EntityType);

        cmd.Parameters.AddWithValue("@b", s.BranchId ?? (object)DBNull.Value);

        // A null prefix is stored as NULL, and NextDocCode then formats digits only.
        cmd.Parameters.AddWithValue("@p", s.Prefix ?? (object)DBNull.Value);

        cmd.Parameters.AddWithValue("@pad", s.Padding);

        cmd.Parameters.AddWithValue("@n", s.NextNumber);

        cmd.Parameters.AddWithValue("@a", s.IsActive);

        cmd.Parameters.AddWithValue("@by", userId ?? (object)DBNull.Value);

        cmd.ExecuteNonQuery();

    }



    /// <summary>
    /// GetInt32 and GetBoolean throw on NULL, so Padding, NextNumber, IsActive and IsDeleted must
    /// hold values in every row read.
    /// </summary>
    private static CodeSeries Map(SqlDataReader r) => new()

    {

        Id = r.GetInt32(0),

        EntityType = (CodeSeriesType)r.GetInt32(1),

        BranchId = r.IsDBNull(2) ? null : r.GetInt32(2),

        Prefix = r.IsDBNull(3) ? null : r.GetString(3),

        Padding = r.GetInt32(4),

        NextNumber = r.GetInt32(5),

        IsActive = r.GetBoolean(6),

        IsDeleted = r.GetBoolean(7)

    };

}
