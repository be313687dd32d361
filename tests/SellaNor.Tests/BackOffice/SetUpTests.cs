/*
 * Drives the set-up services the way the back-office set-up windows do. It covers company details
 * and logos, licence caps on branches and users, user roles and branch access, zones, reyons and
 * ticket routing, table layouts, ERP and system definitions, code series, e-invoice sending and
 * delivery platform settings. Each test opens a fresh company through TestDb.NewCompany, makes
 * changes through a service and reads them back, often through a new instance, so the assertions
 * check what was stored. Changes to shared roles, and users made against the licence cap, are
 * undone in finally blocks so later tests see the original state.
 */
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
using static SellaNor.Tests.BackOffice.BackOfficeSetup;

namespace SellaNor.Tests.BackOffice;

/// <summary>Company, users, restaurant layout and system definitions as the set-up windows drive them.</summary>
public class SetUpTests
{
    [Fact]
    public void Company_details_and_logos_are_updated()
    {
        TestDb.NewCompany("FIRMA");
        var svc = new CompanyService();
        // NewCompany sets Session.CurrentCompany. The ! asserts that it and the fetched row are
        // present.
        var co = svc.GetById(Session.CurrentCompany!.Id)!;
        co.Name = "Yeni Ünvan A.Ş.";
        co.TaxNumber = "1234567890";
        co.Phone = "0212";
        svc.Update(co, UserId);
        var got = svc.GetById(co.Id)!;
        Assert.Equal(("Yeni Ünvan A.Ş.", "1234567890", "0212"), (got.Name, got.TaxNumber, got.Phone));

        // Saving a colour logo with a null monochrome logo leaves Mono null. The second save fills
        // Mono and keeps the colour bytes.
        svc.SaveLogos(co.Id, [1, 2, 3], null, UserId);
        var (color, mono) = svc.GetLogos(co.Id);
        Assert.Equal(new byte[] { 1, 2, 3 }, color);
        Assert.Null(mono);
        svc.SaveLogos(co.Id, [1, 2, 3], [4], UserId);
        Assert.Equal(new byte[] { 4 }, svc.GetLogos(co.Id).Mono);
    }

    [Fact]
    public void Licence_caps_branches_and_users_and_roles_branch_access_and_ai_permission_are_kept()
    {
        var login = TestDb.NewCompany("KULL");
        var lic = Session.CurrentLicense!;
        // The test licence allows one branch and the company already has it, so a second Create is
        // refused with the cap in its message and the list stays single.
        Assert.Equal(1, lic.MaxBranches);
        var branches = new BranchService();
        var companyId = Session.CurrentCompany!.Id;
        var ex = Assert.Throws<InvalidOperationException>(() =>
            branches.Create(new CompanyBranch { CompanyId = companyId, Code = "S2", Name = "Şube 2", IsActive = true }, UserId));
        Assert.Contains(lic.MaxBranches.ToString(), ex.Message);
        Assert.Single(branches.GetByCompany(companyId));

        // UserEditWindow: users up to the licence's cap, then refused; deactivating frees the slots again.
        var roles = new RoleService().GetAll();
        var garson = roles.Single(r => r.Name == "Garson");
        var kasiyer = roles.Single(r => r.Name == "Kasiyer");
        var users = new UserService();
        var made = new List<User>();
        try
        {
            // Creates users until the active count reaches MaxUsers, however many active users the
            // company already had.
            while (users.GetAll().Count(u => u.IsActive) < lic.MaxUsers)
                made.Add(users.Create(TestDb.NewCode("u"), "Test Kullanıcı", [garson.Id, kasiyer.Id], true, "Parola1!", UserId));
            // At the cap, further creates are refused with InvalidOperationException, including
            // one with the username ADMIN.
            Assert.Throws<InvalidOperationException>(() => users.Create(TestDb.NewCode("u"), "Fazla", [garson.Id], true, "Parola1!", UserId));
            Assert.Throws<InvalidOperationException>(() => users.Create("ADMIN", "x", [garson.Id], true, "p", UserId));
        }
        finally
        {
            // Deactivates every user made here, even if an assertion above failed, so their
            // licence slots are released.
            foreach (var u in made) users.Update(u.Id, u.FullName, [garson.Id], false, UserId);
        }
        // Falls back to creating a new user when the loop made none.
        var first = made.Count > 0 ? made[0] : users.Create(TestDb.NewCode("u"), "Test", [garson.Id], true, "Parola1!", UserId);
        // This Update passes true, which reactivates the user, and gives two roles with kasiyer
        // listed first.
        users.Update(first.Id, "Garson Kasiyer", [kasiyer.Id, garson.Id], true, UserId);
        // Both roles are kept. The names are sorted before comparing, so the order they are stored
        // in does not matter.
        Assert.Equal(new[] { "Garson", "Kasiyer" }, new UserRoleService().GetRoleNames(first.Id).Order());
        // RoleId follows the first id passed, kasiyer, even though Garson sorts first by name.
        Assert.Equal(kasiyer.Id, users.GetAll().Single(u => u.Id == first.Id).RoleId);

        // Branch access: one branch, then all; the login checks the same rows.
        var access = new UserAccessService();
        // Passing false with one branch id restricts the user to that branch.
        access.SetBranchAccess(first.Id, companyId, false, [Branch], UserId);
        var one = access.GetAccess(first.Id, companyId);
        Assert.False(one.AllBranches);
        Assert.Equal([Branch], one.BranchIds);
        Assert.True(access.HasAccess(first.Id, companyId, Branch));
        // Access is checked per company: the same user and branch under a different company id is
        // denied.
        Assert.False(access.HasAccess(first.Id, companyId + 100000, Branch));
        // Passing true with an empty branch list grants every branch.
        access.SetBranchAccess(first.Id, companyId, true, [], UserId);
        Assert.True(access.GetAccess(first.Id, companyId).AllBranches);
        // Deactivates the user again once the access checks are done.
        users.Update(first.Id, "Garson Kasiyer", [kasiyer.Id], false, UserId);

        // Roles page: AI permission per role (roles are shared, so it is put back).
        var rs = new RoleService();
        var before = garson.CanUseAi;
        try
        {
            // Flips the role's AI permission and reads it back both by role name and through
            // GetAll.
            rs.SetAiPermission(garson.Id, !before, UserId);
            Assert.Equal(!before, rs.CanUseAi("Garson"));
            Assert.Equal(!before, rs.GetAll().Single(r => r.Id == garson.Id).CanUseAi);
        }
        finally { rs.SetAiPermission(garson.Id, before, UserId); }
        // An empty role name yields no AI permission.
        Assert.False(rs.CanUseAi(""));
        // The login returned by NewCompany is the admin user.
        Assert.Equal("admin", login.User!.Username);
    }

    [Fact]
    public void Zones_reyons_routing_matrix_and_table_layout()
    {
        TestDb.NewCompany("SALON");
        var salon = Zone("SALON");
        var bahce = Zone("BAHCE");
        var reyons = new ReyonService();
        // GenerateCode is called for each reyon before it is saved, and the two codes must differ.
        var mutfak = reyons.Save(new Reyon { Code = reyons.GenerateCode(), Name = "Mutfak", StationType = StationType.Mutfak, ZoneId = salon.Id, BranchId = Branch, IsActive = true }, UserId);
        var bar = reyons.Save(new Reyon { Code = reyons.GenerateCode(), Name = "Bar", StationType = StationType.Bar, ZoneId = salon.Id, BranchId = Branch, IsActive = true, PrinterName = "BarYazici" }, UserId);
        Assert.NotEqual(mutfak.Code, bar.Code);
        Assert.Equal("BarYazici", reyons.GetAll().Single(r => r.Id == bar.Id).PrinterName);
        // Only zones of the test branch are counted, so the two created here make 2.
        Assert.Equal(2, new ZoneService().GetAll().Count(z => z.BranchId == Branch));

        var cats = new ProductCategoryService();
        var yemek = cats.Save(new ProductCategory { Code = "YEMEK", Name = "Yemek", IsActive = true }, UserId);
        var icecek = cats.Save(new ProductCategory { Code = "ICECEK", Name = "İçecek", IsActive = true }, UserId);
        var ps = new ProductService();
        // Saves the product through the full Save overload with only the yemek category. The other
        // lists are empty.
        var kola = ps.Save(new Product { Code = "KOLA", Name = "Kola", MainUnitId = Unit(), IsActive = true },
            [yemek.Id], [], [], [], [], [], [], [], UserId, []);
        var ayran = Product("AYRAN");

        // ReyonRouteMatrixWindow: default → kitchen, drinks → bar, one product in the garden → kitchen.
        var routes = new ReyonRouteService();
        // A route with neither a category nor a product is the fallback for any product.
        routes.Save(new ReyonRoute { ReyonId = mutfak.Id }, UserId);
        routes.Save(new ReyonRoute { CategoryId = yemek.Id, ReyonId = mutfak.Id }, UserId);
        routes.Save(new ReyonRoute { CategoryId = icecek.Id, ReyonId = bar.Id }, UserId);
        // The narrowest route names one product coming from one source zone.
        var special = routes.Save(new ReyonRoute { ProductId = ayran.Id, SourceZoneId = bahce.Id, ReyonId = bar.Id }, UserId);
        // Kola matches the yemek category route to the kitchen. Ayran from the salon also resolves
        // to the kitchen; only from the garden does the product-and-zone route send it to the bar.
        Assert.Equal(mutfak.Id, routes.Resolve(salon.Id, kola.Id));
        Assert.Equal(mutfak.Id, routes.Resolve(salon.Id, ayran.Id));
        Assert.Equal(bar.Id, routes.Resolve(bahce.Id, ayran.Id));
        // Deleting the special route leaves three routes, and ayran from the garden falls back to
        // the kitchen.
        routes.Delete(special.Id, UserId);
        Assert.Equal(mutfak.Id, routes.Resolve(bahce.Id, ayran.Id));
        Assert.Equal(3, routes.GetAll().Count);

        // The product moves to the drinks category and its tickets follow it to the bar.
        var k = ps.GetById(kola.Id)!;
        // Resaves kola with the units read back from GetUnits and only the drinks category. Kola
        // now resolves to the bar.
        ps.Save(k, [icecek.Id], [], [], ps.GetUnits(k.Id), [], [], [], [], UserId, []);
        Assert.Equal(bar.Id, routes.Resolve(salon.Id, kola.Id));

        // ZoneLayoutWindow: place tables, move one, delete one; duplicate codes are refused.
        var tables = new TableService();
        // The lowercase codes m1 and m2 come back upper-cased.
        tables.SaveLayout(salon.Id, Branch, new[]
        {
            new Table { Code = "m1", Name = "Masa 1", Seats = 4, X = 10, Y = 10, Width = 80, Height = 80, IsActive = true },
            new Table { Code = "m2", Name = "Masa 2", Seats = 2, X = 100, Y = 10, Width = 80, Height = 80, Shape = TableShape.Yuvarlak, IsActive = true }
        }, [], UserId);
        var placed = tables.GetByZone(salon.Id);
        Assert.Equal(new[] { "M1", "M2" }, placed.Select(t => t.Code).Order());
        var m1 = placed.Single(t => t.Code == "M1");
        m1.X = 300;
        // Saves the moved M1 and deletes M2 by id in one call, which leaves a single table at X
        // 300.
        tables.SaveLayout(salon.Id, Branch, [m1], [placed.Single(t => t.Code == "M2").Id], UserId);
        Assert.Equal(300, Assert.Single(tables.GetByZone(salon.Id)).X);
        // X and x count as duplicates, so the code comparison ignores case.
        Assert.Throws<InvalidOperationException>(() => tables.SaveLayout(salon.Id, Branch,
            [new Table { Code = "X" }, new Table { Code = "x" }], [], UserId));

        // Two tables swap codes in one save; a plan that meets another table's code saves nothing.
        tables.SaveLayout(salon.Id, Branch, [new Table { Code = "M3", Name = "Masa 3", Seats = 2, Width = 80, Height = 80, IsActive = true }], [], UserId);
        var a = tables.GetByZone(salon.Id).Single(t => t.Code == "M1");
        var b = tables.GetByZone(salon.Id).Single(t => t.Code == "M3");
        (a.Code, b.Code) = ("M3", "M1");
        // Swapping M1 and M3 within one save succeeds, so uniqueness is judged on the final plan
        // rather than table by table.
        tables.SaveLayout(salon.Id, Branch, [a, b], [], UserId);
        Assert.Equal(new[] { (a.Id, "M3"), (b.Id, "M1") }.OrderBy(x => x.Id), tables.GetByZone(salon.Id).Select(t => (t.Id, t.Code)).OrderBy(x => x.Id));
        a.X = 500;
        // The new table's M1 clashes with b. The whole save is refused, and a keeps X 300 in
        // storage rather than the 500 set in memory.
        Assert.Throws<InvalidOperationException>(() => tables.SaveLayout(salon.Id, Branch, [a, new Table { Code = "M1" }], [], UserId));
        Assert.Equal(300, tables.GetByZone(salon.Id).Single(t => t.Id == a.Id).X);
    }

    [Fact]
    public void Erp_and_system_definitions_are_saved_and_read_back()
    {
        TestDb.NewCompany("TANIM");
        var prj = new ProjectService().Save(new Project { Code = "prj1", Name = "Proje 1", IsActive = true }, UserId);
        // The project code prj1 reads back upper-cased.
        Assert.Contains(new ProjectService().GetAll(), p => p.Id == prj.Id && p.Code == "PRJ1");

        var people = new PersonnelService();
        var per = people.Save(new Personnel { Code = "P1", FullName = "Ali Veli", BranchId = Branch, Salary = 30000m, IsActive = true }, UserId);
        var leave = people.SaveLeave(new PersonnelLeave { PersonnelId = per.Id, LeaveType = LeaveType.Yillik, StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(4) }, UserId);
        // Leave days count both ends: today through today + 4 is 5 days.
        Assert.Equal(5, leave.Days);
        // A leave whose end date is before its start date is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => people.SaveLeave(new PersonnelLeave { PersonnelId = per.Id, StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(-1) }, UserId));
        Assert.Equal(5, Assert.Single(people.GetLeaves(per.Id)).Days);
        people.DeleteLeave(leave.Id, UserId);
        Assert.Empty(people.GetLeaves(per.Id));
        Assert.Equal(30000m, people.GetAll().Single(p => p.Id == per.Id).Salary);

        var courier = new CourierService().Save(new Courier { Code = "K1", Name = "Kurye", Phone = "555", IsActive = true }, UserId);
        Assert.Contains(new CourierService().GetAll(), c => c.Id == courier.Id);

        // Code series: the product series suggests the next code and advances only when asked.
        var series = new CodeSeriesService();
        series.Save(new CodeSeries { EntityType = CodeSeriesType.Product, Prefix = "UR", Padding = 4, NextNumber = 7, IsActive = true }, UserId);
        // PeekNext gives the prefix plus NextNumber padded to four digits, UR0007, without moving
        // the series. Advance then moves it to UR0008.
        Assert.Equal("UR0007", series.PeekNext(CodeSeriesType.Product));
        series.Advance(CodeSeriesType.Product);
        Assert.Equal("UR0008", series.PeekNext(CodeSeriesType.Product));

        // Countries / cities / districts and units.
        var loc = new LocationService();
        // A random two-digit code with a Z prefix and a NewCode name make it unlikely that the
        // country matches an existing one.
        var co = loc.CreateCountry("Z" + Random.Shared.Next(10, 99), "Ülke " + TestDb.NewCode("C"), UserId);
        var city = loc.CreateCity(co, "Şehir", "99", UserId);
        var dist = loc.CreateDistrict(city, "İlçe", UserId);
        Assert.Equal(dist, Assert.Single(loc.GetDistricts(city)).Id);
        Assert.Equal(city, Assert.Single(loc.GetCities(co)).Id);
        var units = new MainUnitService();
        var code = TestDb.NewCode("B");
        var unitId = units.Create(code, "Birim", UserId);
        units.Update(unitId, "Birim 2", true, UserId);
        Assert.Equal("Birim 2", units.GetAll().Single(u => u.Id == unitId).Name);
        // Creating a unit with a code already in use throws. Any exception type is accepted.
        Assert.ThrowsAny<Exception>(() => units.Create(code, "Tekrar", UserId));

        // UiVersionSettingsWindow.
        CompanyUiSettingsService.SetVersions(Session.CurrentCompany!.DatabaseName, UiVersions.V2, UiVersions.V1, UserId);
        var ui = new CompanyUiSettingsService().Get();
        Assert.Equal((UiVersions.V2, UiVersions.V1), (ui.AdisyonVersion, ui.MutfakVersion));
    }

    [Fact]
    public void E_invoice_settings_and_sending_in_test_mode_and_outside_it()
    {
        TestDb.NewCompany("EFAT");
        var svc = new EInvoiceService();
        var zone = Zone("S1");
        var p = Product("PIDE");
        var cust = Customer("M1");
        var orders = new OrderService();
        var order = orders.CreateOrder(Branch, zone.Id, cust.Id, Array.Empty<int>(), UserId);
        orders.AddLine(order.Id, zone.Id, p.Id, 2m, 50m, 10m, null, 0, UserId);
        orders.SettleLines(order.Id, null, new[] { new PaymentLine { Kind = PaymentKind.Nakit, InstrumentId = CashRegister("K1").Id, CurrencyId = DefaultCurrency, Amount = 100m } }, null, UserId);
        // IadeWindow: the closed order of the day is picked and sent.
        var closed = orders.GetClosedOrders(Branch, DateTime.Today).Single(o => o.Id == order.Id);

        // Without saved settings, sending fails.
        Assert.False(svc.SendForOrder(closed, UserId).Success);
        svc.SaveSettings(new EInvoiceSettings { Provider = EInvoiceProvider.EDM, Username = "u", Password = "p", IsTest = true, IsEnabled = true }, UserId);
        Assert.Equal((EInvoiceProvider.EDM, "u", true), (svc.GetSettings().Provider, svc.GetSettings().Username, svc.GetSettings().IsTest));
        // In test mode the send succeeds with a simulated ETTN that begins with SIMULASYON-.
        var sim = svc.SendForOrder(closed, UserId);
        Assert.True(sim.Success, sim.Message);
        Assert.StartsWith("SIMULASYON-", sim.Ettn);
        // The request total is 2 × 50 = 100, the amount paid in cash.
        Assert.Equal(100m, svc.BuildRequest(closed).GrandTotal);

        var s = svc.GetSettings();
        s.IsTest = false;
        svc.SaveSettings(s, UserId);
        // With IsTest turned off the send fails, and its message carries the text checked below.
        var real = svc.SendForOrder(closed, UserId);
        Assert.False(real.Success);
        Assert.Contains("GERÇEK GÖNDERİM YAPILMADI", real.Message);
    }

    [Fact]
    public void Delivery_platform_settings_are_saved_protected_and_read_back()
    {
        TestDb.NewCompany("PAKET");
        var svc = new DeliveryPlatformService();
        var all = svc.GetByBranch(Branch);
        // GetByBranch returns one row for each online platform, even before anything has been
        // saved.
        Assert.Equal(DeliveryPlatformService.OnlinePlatforms.Length, all.Count);
        var ty = all.Single(x => x.Platform == DeliveryPlatform.Trendyol);
        ty.StoreId = "123"; ty.ApiKey = "api-key"; ty.SecretKey = "gizli"; ty.IsEnabled = true;
        svc.Save(ty, UserId);
        ty.StoreId = "456";
        // The second save updates the same row, so StoreId reads back as 456.
        svc.Save(ty, UserId);

        var back = svc.GetByBranch(Branch).Single(x => x.Platform == DeliveryPlatform.Trendyol);
        Assert.Equal(("456", "api-key", "gizli", true), (back.StoreId, back.ApiKey, back.SecretKey, back.IsEnabled));
        Assert.True(back.Id > 0);
        // IsConfigured is true for the filled Trendyol row and false for the untouched Getir row.
        Assert.True(DeliveryPlatformService.IsConfigured(back));
        Assert.False(DeliveryPlatformService.IsConfigured(svc.GetByBranch(Branch).Single(x => x.Platform == DeliveryPlatform.Getir)));
        using (var c = SellaNor.Data.Database.OpenCompany())
        using (var cmd = c.CreateCommand())
        {
            // Reads the raw column. The stored ApiKey differs from the plain text the service
            // returns, so the service transforms the key on save and reverses it on read.
            cmd.CommandText = "SELECT ApiKey FROM dbo.DeliveryPlatformSettings WHERE Id=" + back.Id;
            Assert.NotEqual("api-key", (string)cmd.ExecuteScalar()!);
        }
        // EnsureConfiguredForSend throws InvalidOperationException for this row.
        Assert.Throws<InvalidOperationException>(() => DeliveryPlatformService.EnsureConfiguredForSend(back));
    }
}
