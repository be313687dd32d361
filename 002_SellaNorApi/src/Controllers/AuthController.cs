/*
 * Serves the login screen's chain of lookups: companies, then a company's active branches and
 * login users found by company code, then a credential login that returns a JWT. Login passes the
 * credentials to LoginService and resolves the user's role names. It then checks the license for
 * the company on the current hardware, and only after that creates the token. The same roles,
 * package and feature bits go both into the token and into the response body, along with a landing
 * screen chosen from the roles.
 */
using Microsoft.AspNetCore.Mvc;
using SellaNor.Api.Auth;
using SellaNor.Helpers;
using SellaNor.Licensing;
using SellaNor.Models;
using SellaNor.Services;
namespace SellaNor.Api.Controllers;
/// <summary>
/// Giriş ekranı (anonim): şirketler -> şubeler -> kullanıcılar -> JWT.
/// </summary>
[ApiController]
[Route("api/auth")]
public class AuthController : ControllerBase
{
    /// <summary>
    /// Only the token service comes from dependency injection; the data services are created
    /// together with each controller instance.
    /// </summary>
    private readonly JwtTokenService jwt;
    private readonly CompanyService _companies = new();
    private readonly BranchService _branches = new();
    private readonly UserService _users = new();
    private readonly UserRoleService _roles = new();
    private readonly LoginService _login = new();
    private readonly LicenseService _license = new();
    public AuthController(JwtTokenService jwt) => this.jwt = jwt;
    [HttpGet("companies")]
    public ActionResult<IEnumerable<CompanyDto>> Companies() =>
        Ok(_companies.GetAll().Select(c => new CompanyDto(c.Id, c.Code, c.Name)));
    [HttpGet("companies/{code}/branches")]
    public ActionResult<IEnumerable<BranchDto>> Branches(string code)
    {
        // An unknown company code yields 404 with a message instead of an empty list.
        var c = _companies.GetByCode(code);
        if (c == null) return NotFound("Şirket bulunamadı.");
        return Ok(_branches.GetActiveByCompany(c.Id).Select(b => new BranchDto(b.Id, b.Name)));
    }
    /// <summary>Giriş ekranında seçilen şirketin (ve şubenin) kullanıcı listesi.</summary>
    [HttpGet("companies/{code}/users")]
    public ActionResult<IEnumerable<LoginUserDto>> Users(string code, [FromQuery] int? branchId)
    {
        var c = _companies.GetByCode(code);
        if (c == null) return NotFound("Şirket bulunamadı.");
        return Ok(_users.GetForLogin(c.Id, branchId)
            .Select(u => new LoginUserDto(u.Id, u.Username, u.FullName, u.RoleName)));
    }
    /// <summary>Kullanıcı adı + şifre. Başarılıysa JWT döner; başarısızsa
    /// giriş sonucunun mesajı ve durumu 401 ile Code olarak döner.
    /// Lisans kullanılamıyorsa 403 döner.</summary>
    [HttpPost("login")]
    public ActionResult<LoginResponse> Login([FromBody] LoginRequest req)
    {
        var outcome = _login.Login(req.CompanyCode, req.BranchId, req.Username, req.Password);
        if (outcome.Status != LoginStatus.Success || outcome.User == null || outcome.Company == null)
            return Unauthorized(new { message = outcome.Message ?? "Giriş başarısız.", code = outcome.Status.ToString() });
        var user = outcome.User; var company = outcome.Company; var branch = outcome.Branch;
        // Birden fazla rolü varsa hepsi (UserRole); hiçbiri yoksa eski tek
        // alan (Users.Role) geriye düşer — eski/mevcut kurulumlar korunur.
        var roles = _roles.GetRoleNames(user.Id);
        // Guarantees the token and Landing always receive at least one role.
        if (roles.Count == 0) roles = new List<string> { user.RoleName };
        // The license is checked only after the credentials succeed. A wrong password therefore
        // still answers 401, while a valid login on an unusable license answers 403.
        var lic = _license.GetStatus(company.Code, HardwareId.Current);
        if (!lic.IsUsable)
            return StatusCode(403, new { message = "Lisans geçersiz veya süresi dolmuş: " + lic.StateText });
        var (token, expires) = jwt.Create(user, company, branch, roles, AppConfig.KioskNo, (long)lic.Features, lic.Package.ToString());
        return Ok(new LoginResponse(token, expires, user.Id, user.FullName, company.Code, company.Name,
            branch?.Id, branch?.Name, roles, Landing(roles), lic.Package.ToString(), (long)lic.Features));
    }
    /// <summary>
    /// Picks the client's start screen by a fixed priority, matching role names case-insensitively:
    /// roles ["mutfak","SysAdmin"] give "patron", ["Garson","MUTFAK"] give "kitchen", and any set
    /// with neither role gives "waiter".
    /// </summary>
    private static string Landing(IReadOnlyList<string> roles)
    {
        bool Has(string r) => roles.Any(x => x.Equals(r, StringComparison.OrdinalIgnoreCase));
        if (Has("SysAdmin")) return "patron";
        if (Has("Mutfak")) return "kitchen";
        return "waiter";
    }
}
