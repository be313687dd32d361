/*
 * Checks a user's login against dbo.Users joined to dbo.Roles and reports one of three outcomes.
 * Authenticate loads the single non-deleted row for the username, checks the password with
 * PasswordHasher.Verify, and only then looks at the active flag. LastLoginAt is written only by
 * the separate UpdateLastLogin call.
 */
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;
using Microsoft.Data.SqlClient;

namespace SellaNor.Services;

/// <summary>
/// Kullanıcı girişi ve parola doğrulaması.
/// </summary>
public class AuthService
{
    public enum AuthResult { Success, InvalidCredentials, UserInactive }

    /// <summary>
    /// Kullanıcı adı/parola/aktiflik denetimi.
    /// </summary>
    public AuthResult Authenticate(string username, string password, out User? user)
    {
        // Cleared first so every non-success return leaves the out value null.
        user = null;
        const string sql = @"
SELECT u.Id, u.Username, u.PasswordHash, u.FullName, u.RoleId, r.Name AS RoleName,
       u.IsActive, u.CreatedAt, u.LastLoginAt,
       ISNULL(u.MustChangePassword, 0) AS MustChangePassword
FROM dbo.Users u
INNER JOIN dbo.Roles r ON r.Id = u.RoleId
WHERE u.Username = @Username AND u.IsDeleted = 0;";

        using var connection = Database.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@Username", username);
        using var reader = cmd.ExecuteReader();

        // No matching row and a wrong password give the same result, so callers cannot tell which
        // one failed.
        if (!reader.Read())
            return AuthResult.InvalidCredentials;

        var candidate = new User
        {
            Id = reader.GetInt32(0),
            Username = reader.GetString(1),
            PasswordHash = reader.GetString(2),
            FullName = reader.GetString(3),
            RoleId = reader.GetInt32(4),
            RoleName = reader.GetString(5),
            IsActive = reader.GetBoolean(6),
            CreatedAt = reader.GetDateTime(7),
            LastLoginAt = reader.IsDBNull(8) ? null : reader.GetDateTime(8),
            MustChangePassword = !reader.IsDBNull(9) && reader.GetBoolean(9)
        };

        // The password is checked before IsActive, so an inactive account with a wrong password
        // reports InvalidCredentials; UserInactive appears only after a correct password.
        if (!PasswordHasher.Verify(password, candidate.PasswordHash))
            return AuthResult.InvalidCredentials;

        if (!candidate.IsActive)
            return AuthResult.UserInactive;

        user = candidate;
        return AuthResult.Success;
    }

    /// <summary>Son giriş tarihini günceller.</summary>
    public void UpdateLastLogin(int userId)
    {
        using var connection = Database.OpenConnection();
        UpdateLastLogin(connection, userId);
    }

    /// <summary>
    /// Takes an open connection; the public overload opens one and passes it here. The timestamp is
    /// the database server's UTC clock.
    /// </summary>
    private static void UpdateLastLogin(SqlConnection connection, int userId)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE dbo.Users SET LastLoginAt = SYSUTCDATETIME() WHERE Id = @Id;";
        cmd.Parameters.AddWithValue("@Id", userId);
        cmd.ExecuteNonQuery();
    }
}
