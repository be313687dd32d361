/*
 * Reads, creates and completes service requests for a branch in the company database, and each
 * method opens its own connection. Create first looks for an open request of the same type on the
 * same table and reuses its Id instead of inserting, so repeated calls from one table leave one
 * open row. Status 0 marks an open request and Complete sets it to 1. GetActive lists only status
 * 0 rows, built by Map, whose column ordinals follow SelectBase.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services;

public class ServiceRequestService
{
    /// <summary>
    /// The left joins keep requests that have no table or zone. TableCode and ZoneName then come
    /// back as DBNull, and Map turns them into null.
    /// </summary>
    private const string SelectBase = @"
SELECT s.Id, s.BranchId, s.TableId, t.Code AS TableCode, s.ZoneId, z.Name AS ZoneName,
       s.OrderId, s.Type, s.Status, s.Note, s.KioskNo, s.CompletedAt, s.CreatedAt
FROM dbo.ServiceRequests s
LEFT JOIN dbo.Tables t ON t.Id = s.TableId
LEFT JOIN dbo.Zones z ON z.Id = s.ZoneId";

    public List<ServiceRequest> GetActive(int branchId, ServiceRequestType? type = null)
    {
        var list = new List<ServiceRequest>();
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // A null type makes the @t test true for every row, so all types are returned, oldest
        // first.
        cmd.CommandText = SelectBase + @" WHERE s.IsDeleted=0 AND s.BranchId=@b AND s.Status=0 AND (@t IS NULL OR s.Type=@t) ORDER BY s.CreatedAt;";
        cmd.Parameters.AddWithValue("@b", branchId);
        cmd.Parameters.AddWithValue("@t", type.HasValue ? (int)type.Value : DBNull.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    public ServiceRequest Create(ServiceRequest req, int? userId)
    {
        using var c = Database.OpenCompany();

        // Duplicate-call guard: an open request with the same target/type already exists.
        using (var dup = c.CreateCommand())
        {
            // ISNULL turns a missing table into 0 on both sides, so two requests without a table
            // count as duplicates. Zone, order and note are not compared.
            dup.CommandText = @"SELECT Id FROM dbo.ServiceRequests WHERE IsDeleted=0 AND Status=0 AND BranchId=@b AND Type=@t AND ISNULL(TableId,0)=ISNULL(@tab,0);";
            dup.Parameters.AddWithValue("@b", req.BranchId);
            dup.Parameters.AddWithValue("@t", (int)req.Type);
            dup.Parameters.AddWithValue("@tab", (object?)req.TableId ?? DBNull.Value);
            // ExecuteScalar yields null when no row matches, so the pattern fails and the insert
            // goes ahead. On a match, only the existing Id is copied into req and nothing is
            // written.
            if (dup.ExecuteScalar() is int existing) { req.Id = existing; return req; }
        }

        using var cmd = c.CreateCommand();
        cmd.CommandText = @"
INSERT INTO dbo.ServiceRequests (BranchId, TableId, ZoneId, OrderId, Type, Status, Note, KioskNo, CreatedBy)
OUTPUT INSERTED.Id VALUES (@b,@tab,@z,@o,@t,0,@n,@k,@by);";
        cmd.Parameters.AddWithValue("@b", req.BranchId);
        cmd.Parameters.AddWithValue("@tab", (object?)req.TableId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@z", (object?)req.ZoneId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@o", (object?)req.OrderId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@t", (int)req.Type);
        cmd.Parameters.AddWithValue("@n", (object?)req.Note ?? DBNull.Value);
        // A kiosk number of 0 or below is stored as 1. For example, KioskNo -3 is saved as 1,
        // while the returned req still holds -3.
        cmd.Parameters.AddWithValue("@k", req.KioskNo <= 0 ? 1 : req.KioskNo);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        req.Id = (int)cmd.ExecuteScalar()!;
        return req;
    }

    public int? GetBranch(int id)
    {
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT BranchId FROM dbo.ServiceRequests WHERE Id=@id AND IsDeleted=0;";
        cmd.Parameters.AddWithValue("@id", id);
        var v = cmd.ExecuteScalar();
        // Null comes back both for an unknown Id and for a soft-deleted request.
        return v is null || v is DBNull ? null : Convert.ToInt32(v);
    }

    public void Complete(int id, int? userId)
    {
        using var c = Database.OpenCompany();
        using var cmd = c.CreateCommand();
        // There is no status or IsDeleted filter, so an unknown id changes nothing and raises
        // nothing.
        cmd.CommandText = @"UPDATE dbo.ServiceRequests SET Status=1, CompletedAt=SYSUTCDATETIME(), UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@by", (object?)userId ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    private static ServiceRequest Map(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0), BranchId = r.GetInt32(1),
        TableId = r.IsDBNull(2) ? null : r.GetInt32(2),
        TableCode = r.IsDBNull(3) ? null : r.GetString(3),
        ZoneId = r.IsDBNull(4) ? null : r.GetInt32(4),
        ZoneName = r.IsDBNull(5) ? null : r.GetString(5),
        OrderId = r.IsDBNull(6) ? null : r.GetInt32(6),
        Type = (ServiceRequestType)r.GetInt32(7),
        Status = (ServiceRequestStatus)r.GetInt32(8),
        Note = r.IsDBNull(9) ? null : r.GetString(9),
        KioskNo = r.GetInt32(10),
        CompletedAt = r.IsDBNull(11) ? null : r.GetDateTime(11),
        CreatedAt = r.GetDateTime(12),
    };
}
