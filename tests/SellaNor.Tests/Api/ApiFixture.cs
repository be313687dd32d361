using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using SellaNor.Api;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Tests.Api;

[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<ApiFixture> { }

/// <summary>
/// The API program (its own Main, through WebApplicationFactory) over the stand-in, and one company
/// set up through the core services as the desktop's definition windows make it: a zone and its
/// table plan (ZoneEditWindow, ZoneLayoutWindow), a category (ProductCategoryEditWindow), products
/// with a sale price in the main unit (ProductEditWindow + ProductPriceEditWindow) and a cash
/// register (CashRegisterEditWindow).
/// </summary>
public sealed class ApiFixture : IDisposable
{
    /// <summary>48 characters, so JwtKeyProvider takes it and writes no key file.</summary>
    public const string JwtKey = "sellanor-api-tests-signing-key-0123456789abcdefg";

    public WebApplicationFactory<Program> Factory { get; }
    public string CompanyCode { get; }
    public int BranchId { get; }
    public int ZoneId { get; }
    public List<int> TableIds { get; } = new();
    public List<string> TableCodes { get; } = new();
    public int CategoryId { get; }
    public int TeaId { get; }      // 20.00
    public int ToastId { get; }    // 50.00
    public int CashRegisterId { get; }

    public ApiFixture()
    {
        var o = TestDb.NewCompany("API");
        CompanyCode = o.Company!.Code;
        BranchId = o.Branch!.Id;
        var user = Session.CurrentUserId;

        var zone = new ZoneService().Save(new Zone { Code = "SALON", Name = "Salon", BranchId = BranchId, IsActive = true }, user);
        ZoneId = zone.Id;
        var tables = new TableService();
        int n = tables.NextTableNumberForBranch(BranchId);
        var plan = Enumerable.Range(0, 10).Select(i => new Table
        {
            ZoneId = ZoneId, BranchId = BranchId, Code = $"MASA{n + i}", Shape = TableShape.Kare, Seats = 4,
            X = 40 + i * 30, Y = 40 + i * 20, Width = 80, Height = 80, IsActive = true
        }).ToList();
        tables.SaveLayout(ZoneId, BranchId, plan, new List<int>(), user);
        var saved = tables.GetByZone(ZoneId).OrderBy(t => t.Id).ToList();
        TableIds.AddRange(saved.Select(t => t.Id));
        TableCodes.AddRange(saved.Select(t => t.Code));

        CategoryId = new ProductCategoryService().Save(new ProductCategory { Code = "ICECEK", Name = "İçecek", IsActive = true }, user).Id;
        TeaId = SaveProduct("CAY", "Çay", 20m, null);
        ToastId = SaveProduct("TOST", "Tost", 50m, null);

        CashRegisterId = new CashRegisterService().Save(new CashRegister
        {
            Code = "KASA1", Name = "Ana kasa", BranchId = BranchId, CurrencyId = new CurrencyService().GetDefaultId()!.Value,
            Scope = FinanceScope.Sube, IsActive = true
        }, user).Id;

        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("Jwt:Key", JwtKey));
    }

    /// <summary>ProductEditWindow.Save_Click: the main unit (Adet), one general sale price and optionally an image.</summary>
    public int SaveProduct(string code, string name, decimal price, byte[]? image)
    {
        var adet = new MainUnitService().GetAll().First(u => u.Code == "ADET");
        var p = new Product { Code = code, Name = name, Description = "", MainUnitId = adet.Id, TrackingType = TrackingType.Yok, IsActive = true };
        var units = new List<ProductUnit> { new() { UnitId = adet.Id, UnitName = adet.Name, IsMainUnit = true, ConversionFactor1 = 1, ConversionFactor2 = 1 } };
        var prices = new List<ProductPrice>
        {
            new() { UnitId = adet.Id, PriceType = PriceType.Satis, Price = price, IsTaxIncluded = true,
                    CurrencyId = new CurrencyService().GetDefaultId()!.Value, IsActive = true }
        };
        var images = image == null ? new List<ProductImage>() : new List<ProductImage> { new() { Image = image, IsMain = true } };
        return new ProductService().Save(p, new[] { CategoryId }, images, new List<ProductDescription>(), units,
            new List<ProductBarcode>(), prices, new List<ProductRecipe>(), new List<ProductBranchConsume>(),
            Session.CurrentUserId, new List<ProductOption>()).Id;
    }

    /// <summary>Puts the desktop-side session back on this company (another test may have made its own).</summary>
    public void UseCompany() => TestDb.Login(CompanyCode, BranchId);

    public HttpClient Anonymous() => Factory.CreateClient();

    /// <summary>POST /api/auth/login as the PWA does, then a client that sends the bearer token.</summary>
    public async Task<(HttpClient Client, LoginResponse Login)> LoginAsync(string user = "admin", string password = TestDb.AdminPassword)
    {
        var client = Factory.CreateClient();
        var r = await client.PostAsJsonAsync("/api/auth/login", new LoginRequest(CompanyCode, BranchId, user, password));
        var login = await Read<LoginResponse>(r);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Token);
        return (client, login);
    }

    /// <summary>The body as T; a failed status fails the test with the body (the developer exception page in Development).</summary>
    public static async Task<T> Read<T>(HttpResponseMessage r)
    {
        await Ok(r);
        return (await r.Content.ReadFromJsonAsync<T>())!;
    }

    public static async Task Ok(HttpResponseMessage r)
    {
        if (!r.IsSuccessStatusCode)
            Assert.Fail($"{r.RequestMessage?.Method} {r.RequestMessage?.RequestUri?.PathAndQuery} → {(int)r.StatusCode}: {Cut(await r.Content.ReadAsStringAsync())}");
    }

    static string Cut(string s) => s.Length > 3000 ? s[..3000] : s;

    public static async Task Status(HttpStatusCode expected, Task<HttpResponseMessage> call)
    {
        var r = await call;
        Assert.True(r.StatusCode == expected, $"{r.RequestMessage?.RequestUri?.PathAndQuery}: expected {(int)expected}, got {(int)r.StatusCode}: {Cut(await r.Content.ReadAsStringAsync())}");
    }

    public void Dispose() => Factory.Dispose();
}
