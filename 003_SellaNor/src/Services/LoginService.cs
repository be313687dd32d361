/*
 * Runs a login in a fixed order: credentials, then company code, then provisioning the company
 * database, then the branch, then branch access for users who are not SysAdmin. Each check that
 * fails returns at once through Fail with a status and a Turkish message, and last-login is
 * updated only on success. One LoginOutcome object is filled in step by step, so a failed outcome
 * still holds the User and Company that were found before the failure.
 */
using System;
using System.Linq;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Services;

/// <summary>
/// Result of LoginService.Login. Status is Success only when every step passed; otherwise Message
/// holds the text to show the user.
/// </summary>
public class LoginOutcome
{
    public LoginStatus Status { get; set; }
    public string? Message { get; set; }
    public User? User { get; set; }
    public Company? Company { get; set; }
    public CompanyBranch? Branch { get; set; }
    /// <summary>
    /// Set before any check runs, so the caller gets the normalized code back even when a failure
    /// reports it, as with CompanyNeedsSetup.
    /// </summary>
    public string NormalizedCompanyCode { get; set; } = string.Empty;
}

/// <summary>
/// Giris akisi: Kullanici adi + sifre -> sirket kodu -> sube.
/// SysAdmin icin sirket bulunamazsa "kurulum baslat" teklifi doner.
/// Basarili giriste sirket DB'si hazirlanir ve lastLogin guncellenir.
/// </summary>
public class LoginService
{
    readonly AuthService _auth = new();
    readonly CompanyService _companies = new();
    readonly BranchService _branches = new();
    readonly UserAccessService _access = new();

    /// <param name="branchId">Secilen sube; SysAdmin icin verilmezse sirketin ilk subesi alinir.</param>
    public LoginOutcome Login(string companyCode, int? branchId, string username, string password)
    {
        // The code is normalized before authentication, but an empty code is only rejected after
        // the credentials pass. As a result, wrong credentials are reported before a missing
        // company code.
        var outcome = new LoginOutcome { NormalizedCompanyCode = CodeHelper.Normalize(companyCode) };

        // 1) Kullanici dogrula
        var result = _auth.Authenticate(username, password, out var user);
        if (result == AuthService.AuthResult.InvalidCredentials)
            return Fail(outcome, LoginStatus.InvalidCredentials, "Kullanıcı adı veya parola hatalı.");
        if (result == AuthService.AuthResult.UserInactive)
            return Fail(outcome, LoginStatus.UserInactive, "Bu kullanıcı pasif durumda.");
        outcome.User = user;

        // Any result other than the two failures above lets the login continue with the
        // authenticated user. The role name is compared without regard to case.
        var isSysAdmin = user!.RoleName.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase);

        // 2) Sirket — sirket kodu ZORUNLU.
        if (outcome.NormalizedCompanyCode.Length == 0)
            return Fail(outcome, LoginStatus.CompanyRequired, "Lütfen şirket kodunu giriniz.");

        var company = _companies.GetByCode(outcome.NormalizedCompanyCode);
        if (company == null)
        {
            if (!isSysAdmin)
                return Fail(outcome, LoginStatus.CompanyNotFound, "Şirket bulunamadı. Lütfen yöneticinize başvurun.");
            // Only a SysAdmin gets the setup status for an unknown company code; any other user
            // just gets CompanyNotFound.
            return Fail(outcome, LoginStatus.CompanyNeedsSetup,
                $"'{outcome.NormalizedCompanyCode}' şirketi bulunamadı. Kurulum başlatılabilir.");
        }
        outcome.Company = company;

        // Sirket veritabanini hazirla.
        try
        {
            // Runs before the branch checks, so every login that passes the company step prepares
            // the company database, even if the login then fails on the branch. Any exception is
            // turned into an Error status whose message includes the exception text.
            CompanyDatabase.Provision(company);
        }
        catch (Exception ex)
        {
            return Fail(outcome, LoginStatus.Error, "Şirket veritabanı hazırlanamadı: " + ex.Message);
        }

        // 3) Sube
        if (isSysAdmin)
        {
            // SysAdmin: secilen sube, yoksa sirketin ilk subesi.
            var adminBranch = branchId.HasValue ? _branches.GetById(branchId.Value)
                : _branches.GetByCompany(company.Id).FirstOrDefault();
            // A SysAdmin skips the access check and may leave the branch unset. If the company has
            // no branches and none was chosen, Branch stays null and the login still succeeds.
            if (adminBranch != null && adminBranch.CompanyId != company.Id)
                return Fail(outcome, LoginStatus.BranchNotFound, "Seçilen şube geçersiz.");
            outcome.Branch = adminBranch;
        }
        else
        {
            if (!branchId.HasValue)
                return Fail(outcome, LoginStatus.BranchRequired, "Lütfen şube seçiniz.");
            var branch = _branches.GetById(branchId.Value);
            // Rejects a branch id that does not exist and also one that belongs to another
            // company.
            if (branch == null || branch.CompanyId != company.Id)
                return Fail(outcome, LoginStatus.BranchNotFound, "Seçilen şube geçersiz.");

            // 4) Izin
            if (!_access.HasAccess(user.Id, company.Id, branch.Id))
                return Fail(outcome, LoginStatus.AccessDenied, "Bu şirket/şubeye giriş yetkiniz yok. Lütfen yöneticinize başvurun.");

            outcome.Branch = branch;
        }

        // Reached only after every check has passed.
        _auth.UpdateLastLogin(user.Id);
        outcome.Status = LoginStatus.Success;
        return outcome;
    }

    /// <summary>
    /// Changes the given outcome in place and returns it, so fields set earlier in Login stay on
    /// the returned failure.
    /// </summary>
    static LoginOutcome Fail(LoginOutcome o, LoginStatus status, string message)
    {
        o.Status = status;
        o.Message = message;
        return o;
    }
}
