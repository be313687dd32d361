/*
 * Builds signed login JWTs. Create puts the user, company, optional branch, kiosk number, feature
 * bits, package and one role claim per role into a token signed with HMAC-SHA256, and returns it
 * with its UTC expiry. Startup's bearer setup calls the same SigningKey, so signing and validation
 * derive the key from configuration in the same way.
 */
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using SellaNor.Models;

namespace SellaNor.Api.Auth;

/// <summary>
/// Girişte JWT üretir. Claim adları TenantMiddleware ve PosHub'ın okuduklarıdır:
/// sub, name, company_id, company_code, db, branch, branch_name, kiosk, features, package
/// ve her rol için bir <see cref="ClaimTypes.Role"/> claim'i.
/// </summary>
public class JwtTokenService
{
    /// <summary>
    /// These must match the ValidIssuer and ValidAudience that the bearer handler checks.
    /// </summary>
    public const string Issuer = "SellaNor.Api";
    public const string Audience = "SellaNor.Mobile";
    /// <summary>
    /// Every token expires twelve hours after creation.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromHours(12);

    private readonly SymmetricSecurityKey _key;

    /// <summary>
    /// The key is resolved once here. Because the service is registered as a singleton, it stays
    /// fixed for the life of the process.
    /// </summary>
    public JwtTokenService(IConfiguration config) => _key = SigningKey(config);

    /// <summary>The same key signs tokens here and validates them in the bearer handler.</summary>
    public static SymmetricSecurityKey SigningKey(IConfiguration config) =>
        new(Encoding.UTF8.GetBytes(JwtKeyProvider.Resolve(config)));

    public (string Token, DateTime ExpiresUtc) Create(User user, Company company, CompanyBranch? branch,
        IReadOnlyList<string> roles, int kioskNo, long features, string package)
    {
        var expires = DateTime.UtcNow.Add(Lifetime);
        // Null texts become empty strings so each fixed claim is always present. Numbers are
        // written with ToString, e.g. features 5 becomes "5".
        var claims = new List<Claim>
        {
            new("sub", user.Id.ToString()),
            new("name", user.FullName ?? ""),
            new("company_id", company.Id.ToString()),
            new("company_code", company.Code ?? ""),
            new("db", company.DatabaseName ?? ""),
            new("kiosk", kioskNo.ToString()),
            new("features", features.ToString()),
            new("package", package ?? ""),
        };
        // Without a branch the two branch claims are left out entirely, not written as empty
        // values.
        if (branch != null)
        {
            claims.Add(new("branch", branch.Id.ToString()));
            claims.Add(new("branch_name", branch.Name ?? ""));
        }
        // An empty role list adds no role claims.
        claims.AddRange(roles.Select(r => new Claim(ClaimTypes.Role, r)));

        var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claims),
            Issuer = Issuer,
            Audience = Audience,
            Expires = expires,
            SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.HmacSha256),
        });
        return (token, expires);
    }
}
