/*
 * Exercises the core's own database work end to end: running schema setup a second time, login
 * outcomes, a forced password change, a transaction rollback and a company-database query that
 * reads main-database data. Tests get their databases from TestDb. EnsureMain sets up only the
 * main database. NewCompany also creates a company with an admin user and one branch, and the
 * later tests read Session.CurrentUserId and Session.CurrentBranch after it. Each NewCompany call
 * uses its own company code, so the tests do not depend on one another's rows.
 */
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Tests;

/// <summary>The core's own database work through the SQL Server stand-in.</summary>
public class DatabaseTests
{
    [Fact]
    public void Initialize_runs_again_on_an_existing_database()
    {
        TestDb.EnsureMain();
        // Initialize runs after EnsureMain has already built the database, so it must cope with
        // objects that already exist instead of failing on them.
        DatabaseInitializer.Initialize();
        Assert.True(Database.TestConnection().ok);
        Assert.True(Schema.DatabaseExists(AppConfig.DatabaseName));
        Assert.False(Schema.DatabaseExists("SellaNor_NOSUCHDB"));
    }

    [Fact]
    public void Admin_logs_in_and_a_wrong_password_is_refused()
    {
        var o = TestDb.NewCompany("LOGIN");
        Assert.Equal("admin", o.User!.Username);
        Assert.NotNull(o.Branch);
        Assert.True(Schema.DatabaseExists(o.Company!.DatabaseName));

        // A wrong password yields InvalidCredentials, while an unknown company code yields
        // CompanyNeedsSetup instead of a credentials error.
        var bad = new LoginService().Login(o.Company.Code, null, "ADMIN", "wrong");
        Assert.Equal(LoginStatus.InvalidCredentials, bad.Status);
        var unknown = new LoginService().Login("NOSUCHCO", null, "admin", TestDb.AdminPassword);
        Assert.Equal(LoginStatus.CompanyNeedsSetup, unknown.Status);

        // A branch of another company is refused, for the admin too.
        var other = TestDb.NewCompany("LOGIN2");
        // The branch id belongs to LOGIN2 but the company code is LOGIN's, so the login fails with
        // BranchNotFound.
        Assert.Equal(LoginStatus.BranchNotFound, new LoginService().Login(o.Company.Code, other.Branch!.Id, "admin", TestDb.AdminPassword).Status);
    }

    [Fact]
    public void A_seeded_user_must_change_the_password_and_then_logs_in_with_the_new_one()
    {
        var o = TestDb.NewCompany("PWD");
        // UserEditWindow: the seeded cashier is given this company's branches.
        var users = new UserService();
        var kasiyer = users.GetAll().Single(u => u.Username == "kasiyer1");
        // Access is granted before the first login so that the branch id passed to Login is one
        // this user may use.
        new UserAccessService().SetBranchAccess(kasiyer.Id, o.Company!.Id, true, [], Session.CurrentUserId);
        var first = new LoginService().Login(o.Company.Code, o.Branch!.Id, "kasiyer1", "User123!");
        Assert.Equal(LoginStatus.Success, first.Status);
        // The first login succeeds but flags MustChangePassword, which the login window then acts
        // on.
        Assert.True(first.User!.MustChangePassword);

        // LoginWindow: the new password is saved before the main window opens.
        Assert.Throws<ArgumentException>(() => users.SetPassword(kasiyer.Id, "", kasiyer.Id));
        users.SetPassword(kasiyer.Id, "Kasa2026!", kasiyer.Id);
        // Once the password is changed, the seeded password no longer works and a login with the
        // new one clears MustChangePassword.
        Assert.Equal(LoginStatus.InvalidCredentials, new LoginService().Login(o.Company.Code, o.Branch.Id, "kasiyer1", "User123!").Status);
        var again = new LoginService().Login(o.Company.Code, o.Branch.Id, "kasiyer1", "Kasa2026!");
        Assert.Equal(LoginStatus.Success, again.Status);
        Assert.False(again.User!.MustChangePassword);
    }

    [Fact]
    public void A_rolled_back_transaction_leaves_nothing_behind()
    {
        TestDb.NewCompany("TX");
        // UserService.Create writes the user, then its role links, in one transaction: a role that
        // does not exist fails the second insert, and the user row goes with it.
        var garson = new RoleService().GetAll(false).First(r => r.Name == "Garson");
        // An eight-hex-character random suffix keeps the username unique across runs against the
        // same main database.
        var username = "tx" + Guid.NewGuid().ToString("N")[..8];
        var ex = Assert.Throws<SqlException>(() =>
            new UserService().Create(username, "Geri alınan", new[] { garson.Id, -1 }, true, "1234", Session.CurrentUserId));
        // Error 547 comes from role id -1 having no matching role row; the check below shows the
        // user insert was undone with it.
        Assert.Equal(547, ex.Number); // foreign key violation
        Assert.False(new UserService().UsernameExists(username));
    }

    [Fact]
    public void A_company_query_joins_the_main_database()
    {
        TestDb.NewCompany("XDB");
        var saved = new CashRegisterService().Save(new CashRegister
        {
            Code = "K1", Name = "Ana kasa", BranchId = Session.CurrentBranch!.Id,
            CurrencyId = new CurrencyService().GetDefaultId()!.Value, IsActive = true
        }, Session.CurrentUserId);
        var row = Assert.Single(new CashRegisterService().GetAll(), r => r.Id == saved.Id);
        // A non-empty CurrencyCode on the listed register shows that the company query reached the
        // currency data in the main database.
        Assert.False(string.IsNullOrEmpty(row.CurrencyCode));
    }
}
