/*
 * Exercises the sign-in endpoints the way the PWA calls them, against the shared ApiFixture host
 * and company of the "api" collection. The first test walks the anonymous lookups (companies,
 * branches, users), logs admin in and checks a protected endpoint with and without the bearer
 * token. The second backdates another company's trial straight in the database so that a valid
 * login is refused. The third creates a Garson-role user through the core services and checks
 * which endpoints answer 403. Read, Ok and Status come from ApiFixture through the static using.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SellaNor.Api;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Services;
using static SellaNor.Tests.Api.ApiFixture;

namespace SellaNor.Tests.Api;

/// <summary>The PWA's sign-in: companies → branches → users → login, and the refusals.</summary>
[Collection("api")]
public class AuthApiTests(ApiFixture fx)
{
    [Fact]
    public async Task Login_screen_lists_and_signs_in_admin_and_refuses_a_wrong_password()
    {
        var anon = fx.Anonymous();
        // Read fails the test with the response body on any non-success status, so each lookup
        // here also asserts a 2xx answer.
        var companies = await Read<List<CompanyDto>>(await anon.GetAsync("/api/auth/companies"));
        Assert.Contains(companies, c => c.Code == fx.CompanyCode);
        var branches = await Read<List<BranchDto>>(await anon.GetAsync($"/api/auth/companies/{fx.CompanyCode}/branches"));
        Assert.Contains(branches, b => b.Id == fx.BranchId);
        var users = await Read<List<LoginUserDto>>(await anon.GetAsync($"/api/auth/companies/{fx.CompanyCode}/users?branchId={fx.BranchId}"));
        Assert.Contains(users, u => u.Username == "admin");
        // An unknown company code must give 404 rather than an empty branch list.
        await Status(HttpStatusCode.NotFound, anon.GetAsync("/api/auth/companies/NOSUCHCO/branches"));

        // With no arguments LoginAsync uses admin and TestDb.AdminPassword, and returns a client
        // that already carries the bearer token.
        var (client, login) = await fx.LoginAsync();
        Assert.Equal("patron", login.LandingScreen);
        Assert.Equal(fx.BranchId, login.BranchId);
        Assert.Contains("SysAdmin", login.Roles);
        await Ok(await client.GetAsync("/api/tables/zones"));
        // The same endpoint without a token must answer 401, which shows that the 200 above came
        // from the token.
        await Status(HttpStatusCode.Unauthorized, anon.GetAsync("/api/tables/zones"));

        var bad = await anon.PostAsJsonAsync("/api/auth/login", new LoginRequest(fx.CompanyCode, fx.BranchId, "admin", "wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);
        // The error body is read as raw JSON because only its "code" property is checked.
        Assert.Equal("InvalidCredentials", (await bad.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
    }

    [Fact]
    public async Task Login_is_refused_with_403_once_the_trial_has_run_out()
    {
        // Another company, whose 7-day trial (the empty-HardwareId row LicenseService writes) began 8 days ago.
        var o = TestDb.NewCompany("EXP");
        // TrialStartUtc is set 8 days back, one day past the 7-day trial named above, for every
        // license row of the new company.
        using (var c = Database.OpenConnection())
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "UPDATE dbo.Licenses SET TrialStartUtc=@t WHERE CompanyCode=@c;";
            cmd.Parameters.AddWithValue("@t", DateTime.UtcNow.AddDays(-8));
            cmd.Parameters.AddWithValue("@c", o.Company!.Code);
            // At least one row must match, so the update really took effect before login is tried.
            Assert.True(cmd.ExecuteNonQuery() > 0);
        }
        var r = await fx.Anonymous().PostAsJsonAsync("/api/auth/login",
            new LoginRequest(o.Company.Code, o.Branch!.Id, "admin", TestDb.AdminPassword));
        // The credentials are valid, so the refusal is 403 and not the 401 given for a wrong
        // password.
        Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode);
    }

    [Fact]
    public async Task A_waiter_lands_on_the_waiter_screen_takes_orders_but_may_not_take_payment_or_see_reports()
    {
        // UserEditWindow.Save_Click: a user with the Garson role, allowed in every branch.
        fx.UseCompany();
        // The username is built from the fixture's company code, lower-cased, so it belongs to
        // this fixture's company.
        var name = "garson" + fx.CompanyCode.ToLowerInvariant();
        var garson = new RoleService().GetAll().Single(r => r.Name == "Garson");
        var u = new UserService().Create(name, "Ali Garson", new List<int> { garson.Id }, true, "1234", Session.CurrentUserId);
        new UserAccessService().SetBranchAccess(u.Id, Session.CurrentCompany!.Id, true, new List<int>(), Session.CurrentUserId);

        var (c, login) = await fx.LoginAsync(name, "1234");
        Assert.Equal("waiter", login.LandingScreen);
        // Table index 8 is used only here among the tests shown (orders use 0 to 5, the hub test
        // 6, the waiter call 7), so this bill does not meet another test's bill.
        var order = await OrdersApiTests.Open(c, fx, fx.TableIds[8]);
        await OrdersApiTests.Add(c, order.Id, fx.TeaId, 1);
        await Ok(await c.GetAsync("/api/kitchen/tickets"));
        // The 20 paid equals the single tea at 20.00, so the 403 comes from the role and not from
        // the amount.
        await Status(HttpStatusCode.Forbidden, c.PostAsJsonAsync($"/api/orders/{order.Id}/pay",
            new PayRequest(new List<PaymentLineDto> { new(0, 20, fx.CashRegisterId, 0) }, null)));
        // Reports and the current shift are refused with 403 too, while the kitchen ticket list
        // above answered.
        await Status(HttpStatusCode.Forbidden, c.GetAsync("/api/reports/dashboard"));
        await Status(HttpStatusCode.Forbidden, c.GetAsync("/api/shifts/current"));
    }
}
