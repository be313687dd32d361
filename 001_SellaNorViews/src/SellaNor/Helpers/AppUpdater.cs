/*
 * Reads a configured address for a JSON description of the newest version and, on request,
 * downloads and prepares the package. CheckAsync compares the "version" field with the running
 * assembly version after bringing both to four parts. DownloadAndApplyAsync streams the zip into a
 * temp work folder and extracts it. It then starts a cmd script that waits for this process to
 * end, copies the files over the application folder and starts the program again. The caller
 * should close the application after a successful apply, because the script waits for this process
 * to exit.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using SellaNor.Services;

namespace SellaNor.Helpers;

/// <summary>
/// Uygulama güncellemesi. Ayarlardaki "Update:Url" bir JSON belgesini gösterir:
/// {"version":"1.2.0","notes":"...","url":"https://.../SellaNor.zip"}. Paket, uygulama klasörüne
/// açılacak dosyaları içeren bir zip'tir; uygulama kapanınca bir betik dosyaları kopyalayıp
/// programı yeniden başlatır (Windows).
/// </summary>
public static class AppUpdater
{
    /// <summary>
    /// Result of CheckAsync. HasUpdate is true only when the version parses, is newer than the
    /// running one, and a package url is present.
    /// </summary>
    public class UpdateInfo
    {
        public bool HasUpdate { get; set; }
        public string Latest { get; set; } = "";
        public string Notes { get; set; } = "";
        public string Url { get; set; } = "";
    }

    /// <summary>
    /// One shared client with a long timeout for downloads. The check adds its own 15-second limit
    /// through a cancellation token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Falls back to 1.0.0 when the assembly carries no version.
    /// </summary>
    private static Version Current =>
        typeof(AppUpdater).Assembly.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>Çalışan sürüm, ör. "1.0.0".</summary>
    public static string CurrentText => Current.ToString(3);

    /// <summary>Güncelleme bilgisini okur; adres tanımlı değilse ya da sunucuya ulaşılamazsa null.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        var url = AppSettings.UpdateUrl;
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var json = await Http.GetStringAsync(url, cts.Token);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string Str(string name) =>
                root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            // A leading "v" or "V" is removed, so "v1.2.0" parses the same as "1.2.0".
            var latest = Str("version").Trim().TrimStart('v', 'V');
            var info = new UpdateInfo { Latest = latest, Notes = Str("notes"), Url = Str("url") };
            info.HasUpdate = Version.TryParse(latest, out var v) && Normalize(v) > Normalize(Current)
                             && info.Url.Length > 0;
            return info;
        }
        catch { return null; }
    }

    /// <summary>
    /// Paketi indirir, geçici klasöre açar ve uygulama kapandıktan sonra dosyaları kopyalayıp
    /// programı yeniden açan betiği başlatır. Başarılıysa çağıran uygulamayı kapatmalıdır.
    /// </summary>
    public static async Task<(bool ok, string message)> DownloadAndApplyAsync(string url, Action<string>? progress)
    {
        if (string.IsNullOrWhiteSpace(url)) return (false, "Güncelleme paketi adresi yok.");
        try
        {
            var work = Path.Combine(Path.GetTempPath(), "SellaNorUpdate");
            // The work folder is deleted first so files from an earlier attempt do not mix with
            // the new package.
            if (Directory.Exists(work)) Directory.Delete(work, true);
            var extractDir = Path.Combine(work, "files");
            Directory.CreateDirectory(extractDir);
            var zip = Path.Combine(work, "update.zip");

            progress?.Invoke("İndiriliyor…");
            // With ResponseHeadersRead the body is read as a stream in chunks rather than buffered
            // whole, which is what allows progress reporting.
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                var total = resp.Content.Headers.ContentLength;
                await using var src = await resp.Content.ReadAsStreamAsync();
                await using var dst = File.Create(zip);
                var buffer = new byte[81920];
                long done = 0;
                int read, lastPct = -1;
                while ((read = await src.ReadAsync(buffer)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    // Progress percent is reported only when the server sent a length, and only
                    // when the whole-number percent changes. Example: 81920 of 8192000 bytes gives
                    // 1.
                    if (total > 0)
                    {
                        int pct = (int)(done * 100 / total.Value);
                        if (pct != lastPct) { lastPct = pct; progress?.Invoke($"İndiriliyor… %{pct}"); }
                    }
                }
            }

            progress?.Invoke("Paket açılıyor…");
            // The third argument lets entries overwrite files that already exist in the extract
            // folder.
            ZipFile.ExtractToDirectory(zip, extractDir, true);

            // The trailing separator is trimmed so the xcopy target written below ends in exactly
            // one backslash.
            var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var exe = Environment.ProcessPath ?? Path.Combine(appDir, "SellaNor.exe");
            var script = Path.Combine(work, "update.cmd");
            // The script checks tasklist for this process id every second until it is gone. It
            // then copies the extracted tree recursively over the app folder and starts the
            // executable.
            File.WriteAllText(script,
                "@echo off\r\n" +
                $":wait\r\ntasklist /FI \"PID eq {Environment.ProcessId}\" | find \"{Environment.ProcessId}\" >nul && (timeout /t 1 >nul & goto wait)\r\n" +
                $"xcopy /E /Y /I /Q \"{extractDir}\\*\" \"{appDir}\\\" >nul\r\n" +
                $"start \"\" \"{exe}\"\r\n");
            // cmd runs without a window and without the shell, using the work folder as its
            // working directory.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = work
            });
            progress?.Invoke("Güncelleme hazır.");
            return (true, "Güncelleme indirildi. Uygulama kapanıp yeni sürümle yeniden açılacak.");
        }
        catch (Exception ex)
        {
            // Any failure becomes a false result carrying the exception message. Nothing is thrown
            // to the caller.
            return (false, "Güncelleme yapılamadı: " + ex.Message);
        }
    }

    /// <summary>Eksik sürüm parçalarını 0 sayar (1.2 = 1.2.0.0).</summary>
    private static Version Normalize(Version v) =>
        new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
