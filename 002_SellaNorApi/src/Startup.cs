using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.FileProviders;
using Microsoft.IdentityModel.Tokens;
using SellaNor.Api.Auth;
using SellaNor.Api.Hubs;
using SellaNor.Data;

namespace SellaNor.Api;

/// <summary>
/// Mobil API sunucusunun başlangıcı. Masaüstündeki MobileServer bu programı exe klasöründe
/// (veya "SellaNorApi" Windows hizmeti olarak) başlatır ve GET /api/ping ile yoklar.
/// Ayarlar (Database, Kiosk, Jwt, Urls) exe'nin yanındaki appsettings.json'dan okunur.
/// </summary>
public partial class Program
{
    public const string HubPath = "/hubs/pos";
    public const string DefaultUrl = "http://0.0.0.0:5000";

    public static void Main(string[] args)
    {
        // İçerik kökü exe klasörüdür (Windows hizmeti System32'de başlar). The working directory is
        // moved rather than ContentRootPath set, so a test host may still choose its own root.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        var builder = WebApplication.CreateBuilder(args);
        builder.Host.UseWindowsService();
        // Tabletler LAN'dan bağlanır: --urls / "Urls" ayarı yoksa tüm arayüzlerde 5000.
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);

        // System.Text.Json writes enums as numbers by default, which is what the clients expect.
        builder.Services.AddControllers();
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<PosNotifier>();
        builder.Services.AddSingleton<JwtTokenService>();
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(o =>
            {
                // TenantMiddleware reads the raw claim names (sub, company_code, ...).
                o.MapInboundClaims = false;
                o.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidIssuer = JwtTokenService.Issuer,
                    ValidAudience = JwtTokenService.Audience,
                    IssuerSigningKey = JwtTokenService.SigningKey(builder.Configuration),
                    NameClaimType = "name",
                    RoleClaimType = ClaimTypes.Role,
                    ClockSkew = TimeSpan.FromMinutes(1),
                };
                // SignalR (WebSocket) istemcileri token'ı sorgu dizesinde gönderir.
                o.Events = new JwtBearerEvents
                {
                    OnMessageReceived = ctx =>
                    {
                        var token = ctx.Request.Query["access_token"].ToString();
                        if (!string.IsNullOrEmpty(token) && ctx.HttpContext.Request.Path.StartsWithSegments(HubPath))
                            ctx.Token = token;
                        return Task.CompletedTask;
                    }
                };
            });
        builder.Services.AddAuthorization();

        var app = builder.Build();

        // Merkez veritabanı (tablolar, roller, seed kullanıcılar, Licenses) masaüstündeki gibi
        // hazırlanır; veritabanına ulaşılamazsa sunucu yine açılır ve ping'e cevap verir.
        try { DatabaseInitializer.Initialize(); }
        catch (Exception ex) { app.Logger.LogError("Veritabanı hazırlanamadı: {Message}", ex.Message); }

        // PWA (garson/mutfak/patron istemcisi) exe yanındaki SellaNor.Pwa\wwwroot'tan /app altında sunulur.
        var pwaDir = Path.Combine(AppContext.BaseDirectory, "SellaNor.Pwa", "wwwroot");
        PhysicalFileProvider? pwa = Directory.Exists(pwaDir) ? new PhysicalFileProvider(pwaDir) : null;
        if (pwa != null)
        {
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = pwa, RequestPath = "/app" });
            app.UseStaticFiles(new StaticFileOptions { FileProvider = pwa, RequestPath = "/app" });
        }

        app.UseAuthentication();
        app.UseMiddleware<TenantMiddleware>();
        app.UseAuthorization();

        app.MapControllers();
        app.MapHub<PosHub>(HubPath);
        app.MapGet("/api/ping", () => Results.Ok(new { status = "ok", time = DateTime.UtcNow })).AllowAnonymous();
        if (pwa != null)
            app.MapFallbackToFile("/app/{*path:nonfile}", "index.html", new StaticFileOptions { FileProvider = pwa });

        app.Run();
    }
}
