using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;

namespace SellaNor.Api.Auth
{
    /// <summary>
    /// Tek bir JWT anahtarı çözer. Birden fazla bölüm artık AYNI anahtarı
    /// kullanıyor — aksi hâlde servis yeniden başladığında bütün oturumlar
    /// sessizce düşüyordu.
    ///
    /// Öncelik: config (Jwt:Key) → ProgramData dosyası → ilk çalışma. Yapılandırma
    /// değişmeden tekrar kurulum, mevcut kurulumdaki anahtarı DEĞİŞTİRMEZ.
    /// </summary>
    public static class JwtKeyProvider
    {
        /// <summary>
        /// A configured key containing this text is treated as unset and ignored.
        /// </summary>
        private const string PlaceholderMarker = "degistir-bu-anahtari";
        private static string _cached;
        private static readonly object _lock = new object();

        public static string Resolve(IConfiguration config)
        {
            // This check runs without the lock; the second check inside the lock keeps two first
            // callers from producing two different keys.
            if (_cached != null) return _cached;
            lock (_lock)
            {
                if (_cached != null) return _cached;

                // 1) Açık yapılandırma (örn. Jwt:Key) — placeholder ise yok say.
                var fromConfig = config["Jwt:Key"];
                // The config key is used only if it is non-blank, at least 32 characters long and
                // not the placeholder; otherwise lookup falls through to the file.
                if (!string.IsNullOrWhiteSpace(fromConfig) &&
                    fromConfig.Length >= 32 &&
                    !fromConfig.Contains(PlaceholderMarker, StringComparison.OrdinalIgnoreCase))
                    return _cached = fromConfig;

                // 2) Kalıcı dosya (ProgramData) — servis güncellenirse korunur.
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "LandeRio", "keys");
                // Failures are ignored here, and a read or write failure below is also swallowed,
                // so startup never fails for lack of a writable folder.
                try { Directory.CreateDirectory(dir); } catch { /* best-effort */ }
                var path = Path.Combine(dir, "api-jwt.key");
                try
                {
                    if (File.Exists(path))
                    {
                        var fromFile = File.ReadAllText(path).Trim();
                        // A file holding fewer than 32 characters after trimming is ignored and a
                        // new key is generated in its place.
                        if (fromFile.Length >= 32) return _cached = fromFile;
                    }
                }
                catch { /* dosya okunamıyorsa üret */ }

                // 3) İlk çalışma — üret & kalıcı dosyaya yaz (bütün bölümler okur).
                var generated = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
                // If the write fails, the key lives only in this process, and tokens it signed
                // stop validating after a restart.
                try { File.WriteAllText(path, generated); } catch { /* read-only FS olabilir */ }
                return _cached = generated;
            }
        }
    }
}
