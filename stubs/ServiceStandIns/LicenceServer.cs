// Stand-in for the SellaNor licence server that LicenceApiClient (003_SellaNor/src/Services/LicenceApiClient.cs)
// calls at AppConfig.LicenceApiUrl. It exists so the online licence paths can be run here without the
// maker's server. It ALWAYS REFUSES: it issues no licence, makes no key and holds no private key.
//   GET  /api/ping                    -> 200 (a live server)
//   POST /api/v1/licenses/activate    -> 200 {status:"rejected", token:null, message:"..."}
//   POST /api/v1/licenses/validate    -> 200 {status:"Rejected", expiresUtc:null}
//   POST /api/v1/usage                -> 403
// Validate answers "Rejected", not "Revoked": the client treats only "Revoked" as a withdrawal and then
// deletes the stored key (LicenseService.OnlineHeartbeatAsync); a server that issued nothing has nothing
// to withdraw, it only refuses to confirm. The offline checks and the trial stay as they are either way.
namespace ServiceStandIns;

public static class LicenceServer
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/ping", () => Results.Ok(new { status = "ok" }));

        app.MapPost("/api/v1/licenses/activate", () => Results.Ok(new
        {
            status = "rejected",
            token = (string?)null,
            message = "Lisans sunucusu bu talebi reddetti: bu sunucu lisans vermez."
        }));

        app.MapPost("/api/v1/licenses/validate", () => Results.Ok(new
        {
            status = "Rejected",
            expiresUtc = (DateTime?)null
        }));

        app.MapPost("/api/v1/usage", () => Results.Json(new
        {
            status = "rejected",
            message = "Kullanım bildirimi kabul edilmedi: bu sunucu lisans kaydı tutmaz."
        }, statusCode: StatusCodes.Status403Forbidden));
    }
}
