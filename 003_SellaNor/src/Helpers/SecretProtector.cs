using System.Security.Cryptography;
using System.Text;
using SellaNor.Licensing;

namespace SellaNor.Helpers;

/// <summary>
/// Veritabanında saklanan gizli değerleri (platform API anahtarları) bu makineye bağlı bir anahtarla
/// AES-GCM ile şifreler. Windows'a özgü DPAPI yerine her işletim sisteminde çalışır; anahtar
/// <see cref="HardwareId.Current"/>'tan türetilir, dolayısıyla başka makinede çözülemez (DPAPI LocalMachine gibi).
/// Biçim: "enc1:" + base64(nonce | tag | şifreli metin).
/// </summary>
public static class SecretProtector
{
    private const string Prefix = "enc1:";
    private static readonly Lazy<byte[]> Key = new(() =>
        SHA256.HashData(Encoding.UTF8.GetBytes("SellaNor.SecretProtector|" + HardwareId.Current)));

    public static string? Protect(string? plain)
    {
        if (string.IsNullOrEmpty(plain)) return plain;
        byte[] data = Encoding.UTF8.GetBytes(plain);
        byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
        byte[] cipher = new byte[data.Length];
        using (var aes = new AesGcm(Key.Value, tag.Length))
            aes.Encrypt(nonce, data, cipher, tag);
        return Prefix + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    /// <summary>
    /// Şifrelenmemiş (eski/düz) bir değer olduğu gibi döner; bu makinede çözülemeyen bir değer null döner.
    /// </summary>
    public static string? Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, StringComparison.Ordinal)) return stored;
        try
        {
            byte[] all = Convert.FromBase64String(stored[Prefix.Length..]);
            int n = AesGcm.NonceByteSizes.MaxSize, t = AesGcm.TagByteSizes.MaxSize;
            if (all.Length < n + t) return null;
            byte[] plain = new byte[all.Length - n - t];
            using (var aes = new AesGcm(Key.Value, t))
                aes.Decrypt(all.AsSpan(0, n), all.AsSpan(n + t), all.AsSpan(n, t), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return null; }
    }
}
