/*
 * Wraps the four calls to the licence HTTP API: ping, activate, validate and usage report. Every
 * method first checks IsConfigured and, if no base URL is set, returns false, an "error" result or
 * nothing without sending a request. Network failures, timeouts and non-success HTTP codes become
 * "error" results instead of exceptions. Only ReportUsageAsync lets nothing at all reach the
 * caller. All instances share one static HttpClient and one set of web-style JSON options.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SellaNor.Helpers;

namespace SellaNor.Services;

/// <summary>
/// Lisans API istemcisi (aktivasyon, doğrulama, kullanım bildirimi).
/// HTTP tabanı <see cref="AppConfig.LicenceApiUrl"/>; tanımlı değilse hiçbir istek yapılmaz.
/// Doğrulama lisans kodu ile hardware ID'yi birlikte gönderir.
/// </summary>
public class LicenceApiClient
{
    /// <summary>
    /// One client is shared by every instance. After 20 seconds without an answer, the request
    /// throws; each method's catch turns that into its failure result.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. So anonymous bodies go out
    /// as e.g. "requestToken", and response fields map onto the records whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static bool IsConfigured => !string.IsNullOrWhiteSpace(AppConfig.LicenceApiUrl);

    /// <summary>
    /// Request paths start with "/" and are appended to this value as they are.
    /// </summary>
    private static string Base => AppConfig.LicenceApiUrl;

    public async Task<bool> PingAsync()
    {
        if (!IsConfigured) return false;
        // Any non-2xx status, or any exception such as a timeout, yields false.
        try { return (await _http.GetAsync(Base + "/api/ping")).IsSuccessStatusCode; }
        catch { return false; }
    }

    public record ActivateResult(string Status, string? Token, string? Message);

    public async Task<ActivateResult> ActivateAsync(string requestToken)
    {
        if (!IsConfigured) return new ActivateResult("error", null, "Lisans API adresi tanımlı değil.");
        try
        {
            using HttpResponseMessage resp = await _http.PostAsJsonAsync(Base + "/api/v1/licenses/activate",
                new { requestToken }, Json);
            // The body is not read on failure. For example, a 503 becomes the message "Sunucu
            // hatası (503).".
            if (!resp.IsSuccessStatusCode)
                return new ActivateResult("error", null, $"Sunucu hatası ({(int)resp.StatusCode}).");
            // A body of JSON null falls back to the "error" result. Malformed JSON throws and is
            // reported by the catch below with the exception text.
            return await resp.Content.ReadFromJsonAsync<ActivateResult>(Json)
                ?? new ActivateResult("error", null, "Yanıt çözülemedi.");
        }
        catch (Exception ex) { return new ActivateResult("error", null, "Sunucuya ulaşılamadı: " + ex.Message); }
    }

    /// <summary>
    /// Status is whatever string the server sends, and callers compare it literally. Every local
    /// failure uses "error" with no expiry.
    /// </summary>
    public record ValidateResult(string Status, DateTime? ExpiresUtc);

    public async Task<ValidateResult> ValidateAsync(string licenseCode, string hardwareId)
    {
        if (!IsConfigured) return new ValidateResult("error", null);
        try
        {
            using HttpResponseMessage resp = await _http.PostAsJsonAsync(Base + "/api/v1/licenses/validate",
                new { licenseCode, hardwareId }, Json);
            // A failed status, a null body and an exception all give the same result, so callers
            // cannot tell them apart.
            if (!resp.IsSuccessStatusCode) return new ValidateResult("error", null);
            return await resp.Content.ReadFromJsonAsync<ValidateResult>(Json) ?? new ValidateResult("error", null);
        }
        catch { return new ValidateResult("error", null); }
    }

    /// <summary>Kullanım bildirimi (şube/kullanıcı/terminal sayısı, ciro, dönem).</summary>
    public async Task ReportUsageAsync(string companyCode, string hardwareId,
        int branchCount, int userCount, int kioskCount, decimal revenue, string period)
    {
        if (!IsConfigured) return;
        try
        {
            // The response status is not inspected. Only thrown exceptions are caught.
            await _http.PostAsJsonAsync(Base + "/api/v1/usage", new
            {
                companyCode, hardwareId, branchCount, userCount, kioskCount, revenue, period
            }, Json);
        }
        catch { /* sessiz yut — kullanım bildirimi best-effort */ }
    }
}
