/*
 * Loads and saves user accounts in dbo.Users, joined to each user's primary role through
 * Users.RoleId. Readers build User objects through Map, which relies on the first nine columns
 * keeping the order of SelectBase; GetForCompany appends its extra columns after those nine.
 * Create and Update write the user row and then call UserRoleService.SetRoles on the same
 * connection and transaction, so the primary role and the full role list change together or not at
 * all. Branch access is read from UserCompanyAccess.
 */
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

public class UserService
{
    /// <summary>
    /// Map reads this column order by ordinals 0 to 8. Any query that reuses Map must select the
    /// same columns in the same order.
    /// </summary>
    private const string SelectBase = @"
SELECT u.Id, u.Username, u.PasswordHash, u.FullName, u.RoleId, r.Name AS RoleName,
       u.IsActive, u.CreatedAt, u.LastLoginAt
FROM dbo.Users u
INNER JOIN dbo.Roles r ON r.Id = u.RoleId";

    // Tüm kullanıcılar (login ekranı — şubesiz; rol→şube ataması login sonrası)
    public List<User> GetAll()
    {
        var list = new List<User>();
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        // Deleted users are left out, but inactive users are still returned.
        cmd.CommandText = SelectBase + " WHERE u.IsDeleted = 0 ORDER BY r.Name, u.Username;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    // Firmadaki kullanıcılar (erişim özeti ve rollerle)
    public List<User> GetForCompany(int companyId, bool includeDeleted = false)
    {
        var list = new List<User>();
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        // The CASE picks one summary per user, in this order: a SysAdmin primary role, then no
        // live access row in this company, then any all-branches (NULL) row, otherwise the joined
        // branch names. For example, rows for branches named A and B give 'A, B'. The correlated
        // subquery collects non-deleted role names separately, so the access join does not repeat
        // them.
        cmd.CommandText = @"
SELECT u.Id, u.Username, u.PasswordHash, u.FullName, u.RoleId, r.Name AS RoleName,
       u.IsActive, u.CreatedAt, u.LastLoginAt,
       CASE WHEN r.Name = N'SysAdmin' THEN N'SysAdmin · Tüm şubeler'
            WHEN COUNT(a.Id) = 0 THEN N'Erişim yok'
            WHEN MAX(CASE WHEN a.BranchId IS NULL THEN 1 ELSE 0 END) = 1 THEN N'Tüm Şubeler'
            ELSE STRING_AGG(b.Name, N', ') END AS AccessSummary,
       u.IsDeleted,
       (SELECT STRING_AGG(r2.Name, N', ') FROM dbo.UserRoles ur JOIN dbo.Roles r2 ON r2.Id=ur.RoleId
        WHERE ur.UserId=u.Id AND r2.IsDeleted=0) AS RolesAgg
FROM dbo.Users u
INNER JOIN dbo.Roles r ON r.Id = u.RoleId
LEFT JOIN dbo.UserCompanyAccess a ON a.UserId = u.Id AND a.CompanyId = @CompanyId AND a.IsDeleted = 0
LEFT JOIN dbo.CompanyBranches b ON b.Id = a.BranchId
WHERE (@inc = 1 OR u.IsDeleted = 0)
GROUP BY u.Id, u.Username, u.PasswordHash, u.FullName, u.RoleId, r.Name, u.IsActive, u.CreatedAt, u.LastLoginAt, u.IsDeleted
ORDER BY r.Name, u.Username;";
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        // With @inc = 1, soft-deleted users are listed too. IsDeleted is returned at ordinal 10 so
        // callers can tell them apart.
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var u = Map(r);
            u.AccessSummary = r.IsDBNull(9) ? null : r.GetString(9);
            u.IsDeleted = r.GetBoolean(10);
            // The role list is rebuilt by splitting on the same ', ' separator that STRING_AGG
            // used. When the user has no live roles the subquery is NULL and Roles keeps its
            // default.
            if (!r.IsDBNull(11))
                u.Roles = r.GetString(11).Split(", ", StringSplitOptions.RemoveEmptyEntries).ToList();
            list.Add(u);
        }
        return list;
    }

    // Login: kim orada çalışabilir — firma erişimi var VEYA sistem yöneticisi
    public List<User> GetForLogin(int companyId, int? branchId)
    {
        var list = new List<User>();
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        // The access join keeps only rows for the whole company or for the given branch. When
        // branchId is null, a.BranchId = NULL matches nothing, so only all-branches rows count. A
        // SysAdmin primary role passes without any access row. DISTINCT collapses users who match
        // through both an all-branches row and a branch row.
        cmd.CommandText = @"
SELECT DISTINCT u.Id, u.Username, u.PasswordHash, u.FullName, u.RoleId, r.Name AS RoleName,
       u.IsActive, u.CreatedAt, u.LastLoginAt
FROM dbo.Users u
INNER JOIN dbo.Roles r ON r.Id = u.RoleId
LEFT JOIN dbo.UserCompanyAccess a
       ON a.UserId = u.Id AND a.CompanyId = @CompanyId AND a.IsDeleted = 0
      AND (a.BranchId IS NULL OR a.BranchId = @BranchId)
WHERE u.IsDeleted = 0 AND u.IsActive = 1
      AND (r.Name = N'SysAdmin' OR a.Id IS NOT NULL)
ORDER BY u.FullName;";
        cmd.Parameters.AddWithValue("@CompanyId", companyId);
        cmd.Parameters.AddWithValue("@BranchId", (object?)branchId ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    public bool UsernameExists(string username, int excludeId = 0)
    {
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        // The name is trimmed to match how Create stores it. Pass the edited user's own Id as
        // excludeId so that user's row does not count as a clash.
        cmd.CommandText = "SELECT COUNT(1) FROM dbo.Users WHERE Username=@u AND IsDeleted=0 AND Id<>@ex;";
        cmd.Parameters.AddWithValue("@u", username.Trim());
        cmd.Parameters.AddWithValue("@ex", excludeId);
        return (int)cmd.ExecuteScalar()! > 0;
    }

    private static void EnforceUserLimit()
    {
        var lic = Session.CurrentLicense;
        // The check is skipped when there is no license in the session or MaxUsers is
        // int.MaxValue. Otherwise rows with IsActive set, deleted or not, must number fewer than
        // the limit. With MaxUsers 5 and five such rows, the call throws.
        if (lic == null || lic.MaxUsers == int.MaxValue) return;
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM dbo.Users WHERE IsActive=1;";
        var n = Convert.ToInt32(cmd.ExecuteScalar());
        if (n >= lic.MaxUsers)
            throw new InvalidOperationException(
                $"Lisans paketiniz ({lic.PackageName}) en fazla {lic.MaxUsers} aktif kullanıcıya izin veriyor. " +
                $"Yeni kullanıcı eklemek için paketi yükseltin ya da bir kullanıcıyı pasife alın.");
    }

    // Rol seçimiyle (ana rol = ilk seçilen)
    public User Create(string username, string fullName, IReadOnlyList<int> roleIds, bool isActive, string password, int? createdByUserId)
    {
        username = username.Trim();
        if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("Kullanıcı adı boş olamaz.");
        if (string.IsNullOrWhiteSpace(fullName)) throw new ArgumentException("Ad soyad boş olamaz.");
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("Parola boş olamaz.");
        if (roleIds.Count == 0) throw new ArgumentException("En az bir rol seçiniz.");
        if (UsernameExists(username)) throw new InvalidOperationException($"'{username}' kullanıcı adı zaten kullanılıyor.");
        // Both checks run on their own connections before the transaction opens.
        EnforceUserLimit();
        // The first selected role becomes the primary RoleId on the user row, while all selected
        // roles go to UserRoles.
        var primary = roleIds[0];

        using var c = Database.OpenConnection();
        using var tx = c.BeginTransaction();
        try
        {
            int id; DateTime createdAt;
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
INSERT INTO dbo.Users (Username, PasswordHash, FullName, RoleId, IsActive, CreatedBy)
OUTPUT INSERTED.Id, INSERTED.CreatedAt
VALUES (@Username, @PasswordHash, @FullName, @RoleId, @IsActive, @CreatedBy);";
                cmd.Parameters.AddWithValue("@Username", username);
                cmd.Parameters.AddWithValue("@PasswordHash", PasswordHasher.Hash(password));
                cmd.Parameters.AddWithValue("@FullName", fullName.Trim());
                cmd.Parameters.AddWithValue("@RoleId", primary);
                cmd.Parameters.AddWithValue("@IsActive", isActive);
                cmd.Parameters.AddWithValue("@CreatedBy", (object?)createdByUserId ?? DBNull.Value);
                // OUTPUT returns the new identity and the server-set CreatedAt from the single
                // inserted row.
                using var r = cmd.ExecuteReader(); r.Read();
                id = r.GetInt32(0); createdAt = r.GetDateTime(1);
            }
            new UserRoleService().SetRoles(id, roleIds, c, tx);
            tx.Commit();
            // The returned object has no PasswordHash or RoleName set.
            return new User { Id = id, Username = username, FullName = fullName.Trim(), RoleId = primary, IsActive = isActive, CreatedAt = createdAt };
        }
        catch { tx.Rollback(); throw; }
    }

    /// <summary>
    /// Username and password are left unchanged. The user row and the role set are replaced in one
    /// transaction, and any failure rolls both back.
    /// </summary>
    public void Update(int id, string fullName, IReadOnlyList<int> roleIds, bool isActive, int? updatedByUserId)
    {
        if (string.IsNullOrWhiteSpace(fullName)) throw new ArgumentException("Ad soyad boş olamaz.");
        if (roleIds.Count == 0) throw new ArgumentException("En az bir rol seçiniz.");
        var primary = roleIds[0];
        using var c = Database.OpenConnection();
        using var tx = c.BeginTransaction();
        try
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
UPDATE dbo.Users SET FullName=@FullName, RoleId=@RoleId, IsActive=@IsActive,
    UpdatedBy=@UpdatedBy, UpdatedAt=SYSUTCDATETIME()
WHERE Id=@Id;";
                cmd.Parameters.AddWithValue("@FullName", fullName.Trim());
                cmd.Parameters.AddWithValue("@RoleId", primary);
                cmd.Parameters.AddWithValue("@IsActive", isActive);
                cmd.Parameters.AddWithValue("@UpdatedBy", (object?)updatedByUserId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Id", id);
                cmd.ExecuteNonQuery();
            }
            new UserRoleService().SetRoles(id, roleIds, c, tx);
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }
    }

    public void SetPassword(int id, string password, int? updatedByUserId)
    {
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("Parola boş olamaz.");
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        // Storing a new hash also clears MustChangePassword.
        cmd.CommandText = @"
UPDATE dbo.Users SET PasswordHash=@Hash, MustChangePassword=0, UpdatedBy=@UpdatedBy, UpdatedAt=SYSUTCDATETIME() WHERE Id=@Id;";
        cmd.Parameters.AddWithValue("@Hash", PasswordHasher.Hash(password));
        cmd.Parameters.AddWithValue("@UpdatedBy", (object?)updatedByUserId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// LastLoginAt is the only column checked for NULL here; the other columns are read with
    /// non-null getters.
    /// </summary>
    private static User Map(Microsoft.Data.SqlClient.SqlDataReader r) => new()
    {
        Id = r.GetInt32(0), Username = r.GetString(1), PasswordHash = r.GetString(2), FullName = r.GetString(3),
        RoleId = r.GetInt32(4), RoleName = r.GetString(5), IsActive = r.GetBoolean(6),
        CreatedAt = r.GetDateTime(7), LastLoginAt = r.IsDBNull(8) ? null : r.GetDateTime(8)
    };
}
