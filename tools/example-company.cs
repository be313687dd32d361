// README example: makes a company the way the desktop program does (company set-up, then a zone
// with its table plan, a category, two products with a sale price and a cash register), so that
// the API started by tools/run-api.sh has something to serve.
// Usage: SELLANOR_SQL_SERVER=127.0.0.1,PORT dotnet run tools/example-company.cs [CODE]
#:project ../003_SellaNor/SellaNor.Core.csproj
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

// The first argument sets the company code, and "DEMO" is used when none is given.
var code = args.Length > 0 ? args[0] : "DEMO";
// Without SELLANOR_SQL_SERVER the script connects to a local server on the default port.
AppConfig.Settings = new DatabaseSettings
{
    Server = Environment.GetEnvironmentVariable("SELLANOR_SQL_SERVER") ?? "127.0.0.1,1433",
    UserId = "sa", Password = "stand-in", DatabaseName = "SellaNor", Encrypt = false, TrustServerCertificate = true
};
// Runs before any service call, which all go through the database configured above.
DatabaseInitializer.Initialize();
new CompanyService().Create(code, code + " Restoran", null, null);

// These are the same admin user and password that TestDb uses to log in after creating a company.
var login = new LoginService().Login(code, null, "admin", "Admin123!");
// The session is filled the way the desktop login fills it, before the save calls below take
// place.
Session.CurrentUser = login.User;
Session.CurrentCompany = login.Company;
Session.CurrentBranch = login.Branch;
int branchId = login.Branch!.Id, user = login.User!.Id;

var zone = new ZoneService().Save(new Zone { Code = "SALON", Name = "Salon", BranchId = branchId, IsActive = true }, user);
var tables = new TableService();
// Table codes continue from the branch's next table number, e.g. if n = 5 the codes run from MASA5
// to MASA8.
int n = tables.NextTableNumberForBranch(branchId);
// The four square four-seat 80×80 tables sit in one row at y = 40, with x = 40, 140, 240 and 340.
tables.SaveLayout(zone.Id, branchId, Enumerable.Range(0, 4).Select(i => new Table
{
    ZoneId = zone.Id, BranchId = branchId, Code = $"MASA{n + i}", Shape = TableShape.Kare, Seats = 4,
    X = 40 + i * 100, Y = 40, Width = 80, Height = 80, IsActive = true
}).ToList(), new List<int>(), user);

var category = new ProductCategoryService().Save(new ProductCategory { Code = "MENU", Name = "Menü", IsActive = true }, user);
// First throws if no main unit with code ADET exists.
var adet = new MainUnitService().GetAll().First(u => u.Code == "ADET");
// The ! and .Value throw if no default currency is set.
var currency = new CurrencyService().GetDefaultId()!.Value;
// Each product gets a single main unit with conversion factor 1 and a tax-included sale price in
// the default currency, 20 for CAY and 50 for TOST.
foreach (var (pc, name, price) in new[] { ("CAY", "Çay", 20m), ("TOST", "Tost", 50m) })
    new ProductService().Save(
        new Product { Code = pc, Name = name, Description = "", MainUnitId = adet.Id, TrackingType = TrackingType.Yok, IsActive = true },
        new[] { category.Id }, new List<ProductImage>(), new List<ProductDescription>(),
        new List<ProductUnit> { new() { UnitId = adet.Id, UnitName = adet.Name, IsMainUnit = true, ConversionFactor1 = 1, ConversionFactor2 = 1 } },
        new List<ProductBarcode>(),
        new List<ProductPrice> { new() { UnitId = adet.Id, PriceType = PriceType.Satis, Price = price, IsTaxIncluded = true, CurrencyId = currency, IsActive = true } },
        new List<ProductRecipe>(), new List<ProductBranchConsume>(), user, new List<ProductOption>());

// A branch-scoped register in the default currency, so the company can take payments.
new CashRegisterService().Save(new CashRegister
{
    Code = "KASA1", Name = "Ana kasa", BranchId = branchId, CurrencyId = currency, Scope = FinanceScope.Sube, IsActive = true
}, user);
Console.WriteLine($"Company {code}: branch {branchId}, zone {zone.Id}, tables MASA{n}..MASA{n + 3}, products CAY and TOST.");
