/*
 * Reads and rewrites the many-to-many link between users and roles in UserRoles. It also checks
 * that a chosen set of role names respects the roles that must stand alone. The two readers open
 * their own connections. SetRoles runs on the connection and transaction its caller passes in, so
 * role changes commit or roll back together with the caller's user row.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;

namespace SellaNor.Services;

// Kullanıcı ↔ Rol (çok-çok). Aynı kişi hem sistem yöneticisi hem şube rolü olabilir.
public class UserRoleService
{
    public List<int> GetRoleIds(int userId)
    {
        var list = new List<int>();
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        // Ids are returned as stored, without leaving out roles marked deleted, unlike
        // GetRoleNames.
        cmd.CommandText = "SELECT RoleId FROM dbo.UserRoles WHERE UserId=@u;";
        cmd.Parameters.AddWithValue("@u", userId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetInt32(0));
        return list;
    }

    public List<string> GetRoleNames(int userId)
    {
        var list = new List<string>();
        using var c = Database.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT r.Name FROM dbo.UserRoles ur JOIN dbo.Roles r ON r.Id=ur.RoleId WHERE ur.UserId=@u AND r.IsDeleted=0 ORDER BY r.Name;";
        cmd.Parameters.AddWithValue("@u", userId);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    // Transaction içinden cağrı (UserService.Save kendi tx'ini açıp buraya geçirir)
    public void SetRoles(int userId, IEnumerable<int> roleIds, SqlConnection c, SqlTransaction tx)
    {
        // Every existing link is hard-deleted, then one row is inserted per distinct id. An empty
        // roleIds leaves the user with no roles.
        using (var del = c.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM dbo.UserRoles WHERE UserId=@u;";
            del.Parameters.AddWithValue("@u", userId);
            del.ExecuteNonQuery();
        }
        foreach (var rid in roleIds.Distinct())
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "INSERT INTO dbo.UserRoles (UserId, RoleId) VALUES (@u,@r);";
            cmd.Parameters.AddWithValue("@u", userId);
            cmd.Parameters.AddWithValue("@r", rid);
            cmd.ExecuteNonQuery();
        }
    }

    // Bu roller tek başına atanır; başka rolle birleştirilemez.
    public static readonly string[] ExclusiveRoles = ["SysAdmin", "Mutfak"];

    /// <summary>
    /// Returns null when the set is valid, otherwise a user-facing message. Example:
    /// {"Mutfak","Garson"} has Count 2 and contains an exclusive role, so it fails, while
    /// {"Mutfak"} alone passes. Names are compared with plain string equality.
    /// </summary>
    public static string? ValidateRoleSet(IReadOnlyCollection<string> roleNames)
    {
        if (roleNames.Count == 0)
            return "En az bir rol seçiniz.";
        foreach (var ex in ExclusiveRoles)
            if (roleNames.Contains(ex) && roleNames.Count > 1)
                return $"'{ex}' rolü tek başına atanır; başka rolle birleştirilemez. (Örn. Mutfak hem Garson olamaz, Admin başka rol alamaz.)";
        return null;
    }
}
