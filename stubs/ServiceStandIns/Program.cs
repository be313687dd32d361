// Stand-ins for the outside services SellaNor talks to, so runs and tests need no internet and no
// outside account: the licence server (LicenceServer.cs), an AI chat endpoint (ChatStandIn.cs) and
// the TCMB daily currency-rate source (CurrencyRates.cs). The project's clients reach them through
// their settings (appsettings.json: Licence:ApiUrl, CurrencyRates:Url; AI base URL in AI Ayarları).
// Usage: ServiceStandIns [--urls http://127.0.0.1:5310]
using ServiceStandIns;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrWhiteSpace(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5310");
builder.Logging.SetMinimumLevel(LogLevel.Warning);

var app = builder.Build();
LicenceServer.Map(app);
ChatStandIn.Map(app);
CurrencyRates.Map(app);

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("listening on " + string.Join(" ", app.Urls)));
app.Run();
