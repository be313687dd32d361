/*
 * Runs the core's outside-service paths against local test services: the AI hub, the currency-rate
 * fetch, delivery-platform credentials, and e-invoice sending in test and live mode. The service
 * URLs come from SELLANOR_SERVICES_URL and are written into AppConfig or into saved settings
 * before the service is called. ClosedOrder builds a paid sale in the current company for both
 * e-invoice tests. SaveEInvoiceSettings does the read, change and save round trip for the provider
 * settings.
 */
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
using SellaNor.Services.Ai;

namespace SellaNor.Tests;

/// <summary>The outside services (AI chat, TCMB rates, delivery platforms, e-invoice) through the core, against the stand-ins.</summary>
public class OutsideServiceTests
{
    /// <summary>
    /// A missing variable fails with instructions instead of a connection error.
    /// </summary>
    static string ServicesUrl => Environment.GetEnvironmentVariable("SELLANOR_SERVICES_URL")
                                 ?? throw new InvalidOperationException("SELLANOR_SERVICES_URL is not set: run the tests with tools/test.sh.");

    [Fact]
    public void Ai_assistant_answers_through_the_chosen_provider_and_refuses_without_a_key()
    {
        TestDb.NewCompany("AI");
        var hub = new AiHubService();

        // No settings saved yet: the local assistant lists what it can answer.
        Assert.StartsWith("Yerel asistan", hub.Ask("merhaba").Text);

        // A custom provider pointed at the test services; the answer checks show the question is
        // passed on together with a named block of business data.
        new AiSettingsService().Save(new AiSettings
        {
            Provider = AiProviderType.Custom, BaseUrl = ServicesUrl, Model = "yerel-model", Temperature = 0.3
        }, Session.CurrentUserId);
        var ans = hub.Ask("Bugünün özeti nedir?");
        Assert.Contains("Soru: Bugünün özeti nedir?", ans.Text);
        Assert.Contains("İşletme verisi (bugunun_ozeti)", ans.Text);

        // Switching to a provider that needs an API key while none is stored makes Ask throw
        // instead of falling back to the local assistant.
        new AiSettingsService().Save(new AiSettings { Provider = AiProviderType.OpenAI, ApiKey = null }, Session.CurrentUserId);
        var ex = Assert.Throws<InvalidOperationException>(() => hub.Ask("Bugünün özeti nedir?"));
        Assert.Contains("API anahtarı tanımlı değil", ex.Message);
    }

    [Fact]
    public void Currency_rates_are_fetched_and_read_back()
    {
        TestDb.EnsureMain();
        // The rates URL is set before the service fetches; EnsureUpToDate then loads and stores
        // the rates.
        AppConfig.CurrencyRatesUrl = ServicesUrl + "/kurlar";
        var svc = new CurrencyRateService();
        svc.EnsureUpToDate();

        var (usd, eur) = svc.GetUsdEur();
        // These exact values are the ones the test endpoint serves, so any parsing or rounding
        // change shows here.
        Assert.Equal(42.5277m, usd);
        Assert.Equal(49.8206m, eur);
        var latest = svc.GetLatestRates();
        // Only EUR and USD come back, in that order, each with TCMB as source.
        Assert.Equal(new[] { "EUR", "USD" }, latest.Select(r => r.CurrencyCode));
        Assert.All(latest, r => Assert.Equal("TCMB", r.Source));
        Assert.True(svc.GetLatestDate() <= DateTime.Today);
    }

    [Fact]
    public void Delivery_platform_keys_are_saved_protected_and_read_back()
    {
        var branchId = TestDb.NewCompany("DLV").Branch!.Id;
        var svc = new DeliveryPlatformService();
        var rows = svc.GetByBranch(branchId);
        // GetByBranch returns one row per online platform even before any has been saved.
        Assert.Equal(DeliveryPlatformService.OnlinePlatforms, rows.Select(r => r.Platform));

        var ty = rows.Single(r => r.Platform == DeliveryPlatform.Trendyol);
        ty.StoreId = "MAGAZA-1"; ty.ApiKey = "api-anahtari"; ty.SecretKey = "gizli-anahtar"; ty.IsEnabled = true;
        // Every row is saved, including untouched ones, as the editor saves them.
        foreach (var r in rows) svc.Save(r, Session.CurrentUserId);

        using (var c = Database.OpenCompany())
        using (var cmd = c.CreateCommand())
        {
            // Reads the raw columns to show that both keys are stored with the enc1: prefix and
            // not as plain text.
            cmd.CommandText = "SELECT ApiKey, SecretKey FROM dbo.DeliveryPlatformSettings WHERE BranchId=@b AND Platform=@p;";
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@p", (int)DeliveryPlatform.Trendyol);
            using var rd = cmd.ExecuteReader();
            Assert.True(rd.Read());
            Assert.StartsWith("enc1:", rd.GetString(0));
            Assert.DoesNotContain("api-anahtari", rd.GetString(0));
            Assert.StartsWith("enc1:", rd.GetString(1));
        }

        // Saved again (the update path) with a changed key.
        rows = svc.GetByBranch(branchId);
        ty = rows.Single(r => r.Platform == DeliveryPlatform.Trendyol);
        // Reading back returns the decrypted key.
        Assert.Equal("api-anahtari", ty.ApiKey);
        ty.ApiKey = "yeni-anahtar";
        foreach (var r in rows) svc.Save(r, Session.CurrentUserId);

        rows = svc.GetByBranch(branchId);
        ty = rows.Single(r => r.Platform == DeliveryPlatform.Trendyol);
        // The second save changed only the API key; the store id, secret key and enabled flag
        // survive the update path.
        Assert.Equal(("MAGAZA-1", "yeni-anahtar", "gizli-anahtar", true), (ty.StoreId, ty.ApiKey, ty.SecretKey, ty.IsEnabled));
        Assert.True(DeliveryPlatformService.IsConfigured(ty));
        // A platform row with no keys filled in does not count as configured.
        Assert.False(DeliveryPlatformService.IsConfigured(rows.Single(r => r.Platform == DeliveryPlatform.Getir)));
        // After both saves, four of this branch's platform rows carry database ids.
        Assert.Equal(4, rows.Count(r => r.Id > 0));
    }

    /// <summary>A kiosk-style sale: order, one line, paid in cash; returned as the refund screen lists it.</summary>
    static Order ClosedOrder()
    {
        var branchId = Session.CurrentBranch!.Id;
        var uid = Session.CurrentUserId;
        var zone = new ZoneService().Save(new Zone { Code = "SALON", Name = "Salon", BranchId = branchId, IsActive = true }, uid);
        var product = new ProductService().Save(new Product { Code = "CAY", Name = "Çay", IsActive = true },
            [], [], [], [], [], [], [], [], uid);
        var currencyId = new CurrencyService().GetDefaultId()!.Value;
        var till = new CashRegisterService().Save(new CashRegister
        {
            Code = "K1", Name = "Ana kasa", BranchId = branchId, CurrencyId = currencyId, IsActive = true
        }, uid);
        // PA is looked up by code among the seeded customers.
        var pa = new CustomerService().GetAll().Single(c => c.Code == "PA");

        var orders = new OrderService();
        // No table ids are passed, as for a kiosk order.
        var order = orders.CreateOrder(branchId, zone.Id, pa.Id, Array.Empty<int>(), uid);
        // Two at 50 with a tax rate of 10 make a 100 total, which the 100 cash payment below
        // settles exactly.
        orders.AddLine(order.Id, zone.Id, product.Id, 2, 50m, 10m, null, 0, uid);
        orders.SettleLines(order.Id, null, new[]
        {
            new PaymentLine { Kind = PaymentKind.Nakit, InstrumentId = till.Id, CurrencyId = currencyId, Amount = 100m }
        }, null, uid);
        // The order is read back from today's closed-order list, so the e-invoice code gets it in
        // the same form the refund screen does.
        return Assert.Single(orders.GetClosedOrders(branchId, DateTime.Today), o => o.Id == order.Id);
    }

    /// <summary>Settings as EInvoiceSettingsWindow saves them: read, change, save.</summary>
    static void SaveEInvoiceSettings(bool isTest)
    {
        var svc = new EInvoiceService();
        var s = svc.GetSettings();
        s.Provider = EInvoiceProvider.EDM;
        s.Username = "edm-kullanici";
        s.Password = "edm-parola";
        s.IsTest = isTest;
        s.IsEnabled = true;
        svc.SaveSettings(s, Session.CurrentUserId);
    }

    [Fact]
    public void E_invoice_in_test_mode_returns_the_simulation()
    {
        TestDb.NewCompany("EFT");
        var order = ClosedOrder();
        SaveEInvoiceSettings(isTest: true);

        var res = new EInvoiceService().SendForOrder(order, Session.CurrentUserId);
        Assert.True(res.Success, res.Message);
        // Test mode gives a simulated ETTN and a test invoice number instead of a real submission.
        Assert.StartsWith("SIMULASYON-", res.Ettn);
        Assert.StartsWith("EDMTEST", res.InvoiceNo);

        var req = new EInvoiceService().BuildRequest(order);
        Assert.True(req.IsEArsiv);
        Assert.Equal(100m, req.GrandTotal);
        // The 100 includes tax: 100 / 1.10 = 90.909, rounded to 90.91 net, which leaves 9.09 tax.
        Assert.Equal(90.91m, req.MatrahTotal);
        Assert.Equal(9.09m, req.TaxTotal);
    }

    [Fact]
    public void E_invoice_outside_test_mode_is_not_sent()
    {
        TestDb.NewCompany("EFL");
        var order = ClosedOrder();
        SaveEInvoiceSettings(isTest: false);

        // With test mode off, SendForOrder reports failure with a not-sent message and an empty
        // ETTN.
        var res = new EInvoiceService().SendForOrder(order, Session.CurrentUserId);
        Assert.False(res.Success);
        Assert.Contains("GERÇEK GÖNDERİM YAPILMADI", res.Message);
        Assert.Equal("", res.Ettn);
    }
}
