/*
 * Reads roles, and reads or sets each role's AI permission flag, using connections from
 * Database.OpenConnection. GetAll lists roles by name. SetAiPermission writes the flag by id, and
 * CanUseAi checks it by name among live roles only.
 */
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Models;

namespace SellaNor.Services;

public class RoleService
{
    public List<Role> GetAll(bool includeDeleted = false)
    {
        var list = new List<Role>();
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT Id, Name, Description, IsActive, CreatedAt, IsDeleted, CanUseAi
FROM dbo.Roles
WHERE (@inc = 1 OR IsDeleted = 0)
ORDER BY Name;";
        // @inc=1 also returns deleted roles.
        cmd.Parameters.AddWithValue("@inc", includeDeleted ? 1 : 0);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Role
            {
                Id = r.GetInt32(0),
                Name = r.GetString(1),
                Description = r.IsDBNull(2) ? null : r.GetString(2),
                IsActive = r.GetBoolean(3),
                CreatedAt = r.GetDateTime(4),
                IsDeleted = r.GetBoolean(5),
                CanUseAi = r.GetBoolean(6)
            });
        return list;
    }

    /// <summary>
    /// Bu rolün "RestoMind AI" (bulut asistanı) özelliğini kullanmasına izin verilip verilmeyeceğini kaydeder.
    /// </summary>
    public void SetAiPermission(int roleId, bool canUseAi, int? userId)
    {
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The flag is written whether or not the role is deleted. An unknown id changes no row and
        // raises no error.
        cmd.CommandText = "UPDATE dbo.Roles SET CanUseAi=@a, UpdatedBy=@by, UpdatedAt=SYSUTCDATETIME() WHERE Id=@id;";
        cmd.Parameters.AddWithValue("@a", canUseAi);
        cmd.Parameters.AddWithValue("@by", userId ?? (object)System.DBNull.Value);
        cmd.Parameters.AddWithValue("@id", roleId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Verilen adlı (silinmemiş) rol bu özelliği kullanabilir mi.</summary>
    public bool CanUseAi(string roleName)
    {
        // A blank name returns false without a query.
        if (string.IsNullOrWhiteSpace(roleName)) return false;
        using var conn = Database.OpenConnection();
        using var cmd = conn.CreateCommand();
        // MAX turns several live roles with the same name into one answer, which is true if any of
        // them allows it. With no matching row, MAX is null and ISNULL makes it 0, so the result
        // is false.
        cmd.CommandText = "SELECT ISNULL(MAX(CASE WHEN CanUseAi=1 THEN 1 ELSE 0 END),0) FROM dbo.Roles WHERE Name=@n AND IsDeleted=0;";
        cmd.Parameters.AddWithValue("@n", roleName);
        return (int)cmd.ExecuteScalar()! == 1;
    }
}
