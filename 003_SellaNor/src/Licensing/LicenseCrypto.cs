using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SellaNor.Licensing;

/// <summary>
/// Lisans anahtarı: base64url(JSON LicensePayload) + "." + base64url(ECDSA P-256 / SHA-256 imza).
/// Program yalnızca yayıncının AÇIK anahtarını taşır; imzalama anahtarı programda yoktur.
/// Talep anahtarı: base64url(JSON RequestPayload) — imzasızdır, yayıncıya iletilir.
/// </summary>
public static class LicenseCrypto
{
    /// <summary>Yayıncının lisans imza doğrulama anahtarı (SubjectPublicKeyInfo, DER, base64).</summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE5S2rwLRC/z4XrE8/HXj4XwoyGlvPuA+mHlRVPL3CjIdUoV/RXvOBWKTkATj60Jonu54Dc5P1dKxa4iBLKifb4A==";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>İmza doğrulanamazsa ya da içerik okunamazsa null döner.</summary>
    public static LicensePayload? VerifyLicense(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) return null;
        // Yapıştırırken araya giren satır sonları/boşluklar anahtarın parçası değildir.
        var key = string.Concat(licenseKey.Where(c => !char.IsWhiteSpace(c)));
        var parts = key.Split('.');
        if (parts.Length != 2) return null;
        try
        {
            byte[] body = Base64Url.DecodeFromChars(parts[0]);
            byte[] signature = Base64Url.DecodeFromChars(parts[1]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!ecdsa.VerifyData(body, signature, HashAlgorithmName.SHA256)) return null;
            var payload = JsonSerializer.Deserialize<LicensePayload>(body, Json);
            if (payload is null || string.IsNullOrWhiteSpace(payload.CompanyCode)) return null;
            return payload;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }

    public static string EncodeRequest(RequestPayload request) =>
        Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(request, Json));
}
