/*
 * Copies identity data from an authenticated request's claims into the static Session fields that
 * later services read. For authenticated users Invoke opens a Session scope, fills it through
 * ApplySession and awaits the rest of the pipeline inside it, so the values last until the
 * downstream work ends. Other requests go straight to the next delegate without Session being
 * written here.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Licensing;

namespace SellaNor.Api.Auth
{
    /// <summary>
    /// JWT'deki claim'leri, mevcut uygulamanın kullandığı
    /// <see cref="Session"/> statik alanlarına işler.
    /// Bundan SONRA çalışan servisler ve repository'ler değişiklik
    /// olmadan doğru Company/Branch/User'ı kullanır — tenant izolasyonu
    /// token'dan, ekstra veritabanı sorgusu olmadan gelir.
    /// </summary>
    public class TenantMiddleware
    {
        private readonly RequestDelegate _next;
        public TenantMiddleware(RequestDelegate next) { _next = next; }

        public async Task Invoke(HttpContext ctx)
        {
            // İstek kapsamlı scope: paralel isteklerde kiracı sızıntısını önler.
            var user = ctx.User;
            if (user?.Identity?.IsAuthenticated == true)
            {
                using (Session.BeginScope())
                {
                    ApplySession(user);
                    await _next(ctx);
                }
                // Return so the next delegate is not invoked a second time.
                return;
            }
            await _next(ctx);
        }

        private static void ApplySession(System.Security.Claims.ClaimsPrincipal p)
        {
            // Failed parses leave 0, so a missing sub, kiosk or features claim gives 0 instead of
            // an error.
            int.TryParse(p.FindFirst("sub")?.Value, out int userId);
            var codeStr = p.FindFirst("company_code")?.Value ?? "";
            var dbName  = p.FindFirst("db")?.Value ?? "";
            var name    = p.FindFirst("name")?.Value ?? "";
            var roles   = p.FindAll(System.Security.Claims.ClaimTypes.Role)
                           .Select(c => c.Value).ToList();
            int.TryParse(p.FindFirst("kiosk")?.Value, out int kiosk);
            long.TryParse(p.FindFirst("features")?.Value, out long features);
            var pkgStr  = p.FindFirst("package")?.Value ?? "Lite";

            Session.CurrentUser = new User
            {
                Id = userId,
                FullName = name,
                RoleName = roles.FirstOrDefault() ?? ""
            };
            // No name claim is read, so the code doubles as the name, and the company id falls
            // back to 0 when company_id is absent or not a number.
            Session.CurrentCompany = new Company
            {
                Id = int.TryParse(p.FindFirst("company_id")?.Value, out int cId) ? cId : 0,
                Code = codeStr,
                Name = codeStr,
                DatabaseName = dbName
            };
            Session.CurrentRoles  = roles;
            // A missing or non-positive kiosk maps to 1: "0" gives 1, "3" gives 3.
            Session.CurrentKioskNo = kiosk <= 0 ? 1 : kiosk;

            // CurrentBranch is assigned only when the branch claim parses; otherwise this method
            // leaves it untouched.
            if (int.TryParse(p.FindFirst("branch")?.Value, out int bId))
                Session.CurrentBranch = new CompanyBranch { Id = bId, Name = p.FindFirst("branch_name")?.Value ?? "" };

            // Lisans durumu token'daki bilgiden kurulur — token giriş anındaki
            // durumu temsil eder.
            Enum.TryParse<LicensePackage>(pkgStr, out var pkg);
            // State is always Licensed; the limits come from PackageMatrix for the parsed package,
            // and an unknown package string leaves pkg at the enum's default value.
            Session.CurrentLicense = new LicenseStatus
            {
                State = LicenseState.Licensed,
                Package = pkg,
                Features = (Feature)features,
                MaxBranches = PackageMatrix.MaxBranches(pkg),
                MaxUsers = PackageMatrix.MaxUsers(pkg),
            };
        }
    }
}
