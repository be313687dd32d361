/*
 * Records which branches of a company a user may enter, as rows in UserCompanyAccess where a NULL
 * BranchId grants every branch of that company. HasAccess answers one company-and-branch check.
 * GetAccess reads the same rows back as an all-branches flag plus explicit branch ids, and
 * SetBranchAccess replaces the whole set. Replaced rows are marked IsDeleted=1 rather than
 * removed, and both readers skip them.
 */
using SellaNor.Data;

namespace SellaNor.Services;

// Kullanıcı → Firma/Şube erişimi (rol bağımsız). BranchId NULL = tüm şubeler satırı.
public class UserAccessService
{
    public bool HasAccess(int userId, int companyId, int branchId)
    {
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        // A row matches either as an all-branches row (BranchId NULL) or as an exact branch row.
        // For example, rows {NULL} or {7} let branch 7 through, while {5} alone does not.
        cmd.CommandText = @"
SELECT COUNT(1) FROM dbo.UserCompanyAccess
WHERE IsDeleted = 0 AND UserId = @UserId AND CompanyId = @CompanyId
      AND (BranchId IS NULL OR BranchId = @BranchId);";
        cmd.Parameters.AddWithValue("@UserId", userId);
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        cmd.Parameters.AddWithValue("@BranchId", branchId);
        return (int)cmd.ExecuteScalar()! > 0;
    }

    // Kullanıcının bir firmadaki erişimi: tüm şubeler mi, yoksa hangi şubeler (login hangi şubelere girebilir)
    public (bool AllBranches, List<int> BranchIds) GetAccess(int userId, int companyId)
    {
        var allBranches = false;
        List<int> ids = [];
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"
SELECT BranchId FROM dbo.UserCompanyAccess
WHERE IsDeleted = 0 AND UserId = @UserId AND CompanyId = @CompanyId;";
        cmd.Parameters.AddWithValue("@UserId", userId);
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A NULL row sets the flag but reading continues, so the list still holds any explicit
            // ids that are also live. Callers should check AllBranches first.
            if (r.IsDBNull(0)) allBranches = true;
            else ids.Add(r.GetInt32(0));
        }
        return (allBranches, ids);
    }

    // AllBranches => (BranchId NULL) tek satır; değilse seçili şubeler
    public void SetBranchAccess(int userId, int companyId, bool allBranches, IEnumerable<int> branchIds, int? updatedByUserId)
    {
        using var c = Database.OpenConnection();
        using var tx = c.BeginTransaction();

        // Every live row for this user and company is soft-deleted first, so the inserts below
        // become the complete new set. Passing allBranches false with no ids leaves the user with
        // no access to the company.
        using (var del = c.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = @"
UPDATE dbo.UserCompanyAccess SET IsDeleted=1, UpdatedBy=@By, UpdatedAt=SYSUTCDATETIME()
WHERE IsDeleted=0 AND UserId=@UserId AND CompanyId=@CompanyId;";
            del.Parameters.AddWithValue("@By", (object?)updatedByUserId ?? DBNull.Value);
            del.Parameters.AddWithValue("@UserId", userId);
            del.Parameters.AddWithValue("@CompanyId", companyId);
            del.ExecuteNonQuery();
        }

        void Insert(int? branchId)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
INSERT INTO dbo.UserCompanyAccess (UserId, CompanyId, BranchId, CreatedBy)
VALUES (@UserId, @CompanyId, @BranchId, @By);";
            cmd.Parameters.AddWithValue("@UserId", userId);
            cmd.Parameters.AddWithValue("@CompanyId", companyId);
            cmd.Parameters.AddWithValue("@BranchId", (object?)branchId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@By", (object?)updatedByUserId ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        // Distinct keeps a repeated id from producing duplicate rows. Nothing is kept until
        // Commit, and disposing the uncommitted transaction after an exception also undoes the
        // soft-delete.
        if (allBranches)
            Insert(null);
        else
            foreach (var b in branchIds.Distinct())
                Insert(b);
        tx.Commit();
    }
}
