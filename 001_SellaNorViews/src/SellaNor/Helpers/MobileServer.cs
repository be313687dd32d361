/*
 * Manages a companion API server executable for the desktop app. It locates the executable from a
 * saved path file, from beside the app, or from a sibling build folder, and checks liveness by
 * process name or by an HTTP ping on the port. It starts and kills the server and registers it as
 * a Windows service through elevated cmd commands. Installing downloads a RAR archive to temp,
 * extracts it with SharpCompress, writes this machine's Database and Kiosk sections into the
 * extracted appsettings.json, and records the exe path in mobileapi.path, which FindExe checks
 * first from then on. Updating stops the server, waits, reinstalls with the old settings merged
 * back in, and restarts it the same way it was running. The PWA install extracts to a scratch
 * folder and replaces the wwwroot folder beside whichever exe FindExe returns.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using SharpCompress.Archives;

namespace SellaNor.Helpers;

/// <summary>
/// Mobil API sunucusunu (SellaNor.Api.exe) masaüstüyle birlikte yönetir.
/// Masaüstü açıldığında sunucu da otomatik açılır. Exe bulunamazsa "İndir & Kur" ile hazır
/// kurulum paketi sunucudan iner ve bu PC için ayarlar (DB, KIOSK_No) otomatik yazılarak kurulur.
/// </summary>
public static class MobileServer
{
    /// <summary>
    /// Used by the ping URL, Url and the firewall success message, but FirewallCmd carries its own
    /// literal 5000, so changing Port alone leaves the firewall rule on 5000.
    /// </summary>
    public const int Port = 5000;
    /// <summary>
    /// Used for file lookups; the process-name checks use "SellaNor.Api" without the extension,
    /// because GetProcessesByName expects the name without ".exe".
    /// </summary>
    private const string ExeName = "SellaNor.Api.exe";

    // Hazır API kurulum paketi (appsettings.json "Downloads":{"ApiUrl"} ile değiştirilebilir)
    public static string DownloadUrl => AppConfig.ApiDownloadUrl ?? "https://downloads.example/SellaNor/API.rar";
    /// <summary>Hazır PWA paketi (garson/mutfak tarayıcı istemcisi); "Downloads":{"PwaUrl"} ile değiştirilebilir.</summary>
    public static string PwaDownloadUrl => AppConfig.PwaDownloadUrl ?? "https://downloads.example/SellaNor/PWA.rar";

    // Windows Hizmeti olarak kurulacak hizmetin adı.
    public const string ServiceName = "SellaNorApi";

    // Windows güvenlik duvarında TÜM ağ profilleri (Ev/İş/Genel) için gelen 5000
    // portu açık gelen kural. 'profile=any' ile profil uyuşmazlığı engellenir.
    private const string FirewallCmd = "netsh advfirewall firewall delete rule name=\"SellaNor.Api\" >nul 2>&1 & netsh advfirewall firewall delete rule name=\"SellaNor Mobil API\" >nul 2>&1 & netsh advfirewall firewall add rule name=\"SellaNor Mobil API\" dir=in action=allow protocol=TCP localport=5000 profile=any";

    /// <summary>
    /// Sits beside the desktop executable and holds one full exe path, written after a successful
    /// download install.
    /// </summary>
    private static string PathFile =>
        Path.Combine(AppContext.BaseDirectory, "mobileapi.path");

    public static string? CustomExePath
    {
        get
        {
            // Returns the trimmed file text, or null when the file is missing or unreadable; it
            // does not check that the stored path exists, which FindExe does.
            try { return File.Exists(PathFile) ? File.ReadAllText(PathFile).Trim() : null; }
            catch { return null; }
        }
        set
        {
            try
            {
                // A blank value deletes the file, so lookup falls back to the beside-app and
                // build-folder locations; I/O errors are swallowed, so a failed write silently
                // keeps the previous value.
                if (string.IsNullOrWhiteSpace(value)) { if (File.Exists(PathFile)) File.Delete(PathFile); }
                else File.WriteAllText(PathFile, value);
            }
            catch { }
        }
    }

    /// <summary>Kurulu API exe: 1) Özel yol (mobileapi.path — paketli kurulum), 2) masaüstü yanına
    /// dağıtılmış (SellaNor.Api.exe), 3) repo yapısı (../SellaNor.Api/bin/…Api.exe).</summary>
    public static string? FindExe()
    {
        var custom = CustomExePath;
        // A stale saved path whose file is gone is skipped, not cleared, and the search continues.
        if (!string.IsNullOrWhiteSpace(custom) && File.Exists(custom)) return custom;
        var beside = Path.Combine(AppContext.BaseDirectory, ExeName);
        if (File.Exists(beside)) return beside;
        try
        {
            // Example: if the base directory is src/SellaNor/bin/Release/net9.0-windows, tfm is
            // net9.0-windows, conf is Release and root is src, so the candidate becomes
            // src/SellaNor.Api/bin/Release/net9.0-windows/SellaNor.Api.exe.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            var tfm = dir.Name;                                    // ör. net9.0-windows
            var root = dir.Parent?.Parent?.Parent?.Parent?.FullName;
            var conf = dir.Parent?.Name;                           // Debug/Release
            if (root != null && conf != null)
            {
                var candidate = Path.Combine(root, "SellaNor.Api", "bin", conf, tfm, ExeName);
                if (File.Exists(candidate)) return candidate;
            }
        }
        catch { }
        // Null here makes Start, InstallService, IsInstalled and InstalledVersion report that no
        // server exists, and makes PwaTargetDir fall back to InstallDir.
        return null;
    }

    /// <summary>Sunucu HTTP yanıt veriyor mu (zaten çalışıyor mu)?</summary>
    public static async Task<bool> IsRunningAsync()
    {
        // Uses the shared 2-second client, so a slow, refused or timed-out request counts as not
        // running; only a success status code returns true.
        try { return (await _http.GetAsync($"http://localhost:{Port}/api/ping")).IsSuccessStatusCode; }
        catch { return false; }
    }

    /// <summary>Sunucu süreci (SellaNor.Api.exe) çalışıyor mu?</summary>
    public static bool ProcessExists() => Process.GetProcessesByName("SellaNor.Api").Length > 0;

    /// <summary>Sunucu süreci yoksa exe'yi kendi klasöründe başlatır.
    /// Sonuç: (başlatıldı mı, açıklama).</summary>
    public static (bool ok, string msg) Start()
    {
        // Any process with this name counts, including one started by the service, so no second
        // copy is launched.
        if (ProcessExists()) return (true, "Zaten çalışıyor.");
        var exe = FindExe();
        if (exe == null)
            return (false, $"{ExeName} bulunamadı. API projesini derleyin veya exe yanına koyun.");
        try
        {
            // Shell execution gives the server its own window, and the working directory is the
            // exe's folder, so relative paths there resolve beside the server.
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            Process.Start(psi);
            // Reports success as soon as the process launches; it does not wait for the HTTP
            // endpoint to answer.
            return (true, "Başlatıldı.");
        }
        catch (Exception ex) { return (false, "Başlatılamadı: " + ex.Message); }
    }

    public static void Stop()
    {
        foreach (var p in Process.GetProcessesByName("SellaNor.Api"))
        {
            // Kills each matching process along with its child processes; processes that already
            // exited or cannot be killed are ignored.
            try { p.Kill(entireProcessTree: true); } catch { }
        }
    }

    // ───────── Hazır kurulum paketi ─────────

    /// <summary>Kurulum kökü: masaüstü klasöründeki MobilSunucu\.</summary>
    public static string InstallDir => Path.Combine(AppContext.BaseDirectory, "MobilSunucu");

    /// <summary>
    /// True for any of FindExe's three locations, including a development build folder.
    /// </summary>
    public static bool IsInstalled() => FindExe() != null;

    /// <summary>Kurulu sunucunun sürümü (exe dosya sürümü); yoksa null.</summary>
    public static string? InstalledVersion()
    {
        try
        {
            var exe = FindExe();
            // Split on '+' drops build metadata from the version, e.g. "1.2.0+abc" becomes
            // "1.2.0".
            return exe == null ? null : FileVersionInfo.GetVersionInfo(exe).ProductVersion?.Split('+')[0];
        }
        catch { return null; }
    }

    /// <summary>Hazır kurulum paketini sunucudan indirir, <see cref="InstallDir"/>'e açar ve bu PC
    /// için ayarları (DB + KIOSK_No) yazar. <paramref name="preserveSettings"/> verilirse mevcut
    /// appsettings korunur, yalnız DB ve Kiosk bölümleri güncellenir.</summary>
    public static async Task<(bool ok, string msg)> DownloadAndInstallAsync(
        Action<string>? progress = null, bool preserveSettings = false)
    {
        try
        {
            // The current settings are read before extraction, because extracting over the same
            // folder overwrites appsettings.json with the packaged copy.
            JsonObject? preserved = null;
            if (preserveSettings)
            {
                try
                {
                    var curExe = FindExe();
                    var curSettings = curExe == null ? null : Path.Combine(Path.GetDirectoryName(curExe)!, "appsettings.json");
                    if (curSettings != null && File.Exists(curSettings))
                        preserved = JsonNode.Parse(File.ReadAllText(curSettings)) as JsonObject;
                }
                catch { /* mevcut ayarlar okunamazsa: her şeyi yeniden kur */ }
            }
            progress?.Invoke("API indiriliyor…");
            // The temp file name is fixed, so each run overwrites the previous download.
            var tmp = Path.Combine(Path.GetTempPath(), "SellaNor.Api.rar");
            // A separate client with a 5-minute timeout is used because the shared one gives up
            // after 2 seconds; ResponseHeadersRead streams the body straight to disk.
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            using (var resp = await http.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                // A non-success status throws here and ends in the outer catch as an install
                // error.
                resp.EnsureSuccessStatusCode();
                await using var fs = File.Create(tmp);
                await resp.Content.CopyToAsync(fs);
            }

            progress?.Invoke("Arşiv açılıyor…");
            // Directory entries are skipped, ExtractFullPath keeps the archive's folder layout,
            // and Overwrite lets an update replace the files of an existing install.
            Directory.CreateDirectory(InstallDir);
            using (var archive = ArchiveFactory.Open(tmp))
            {
                var extractOpts = new SharpCompress.Common.ExtractionOptions { ExtractFullPath = true, Overwrite = true };
                foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
                    entry.WriteToDirectory(InstallDir, extractOpts);
            }
            try { File.Delete(tmp); } catch { }

            // Searched recursively because the archive may nest the exe in a subfolder; the first
            // match decides where appsettings.json is written.
            var exe = Directory.GetFiles(InstallDir, ExeName, SearchOption.AllDirectories).FirstOrDefault();
            if (exe == null)
                return (false, $"Arşiv açıldı ama {ExeName} bulunamadı.");

            progress?.Invoke("Ayarlar yapılandırılıyor…");
            ConfigureAppSettings(Path.Combine(Path.GetDirectoryName(exe)!, "appsettings.json"), preserved);

            // Saving the path makes FindExe prefer this install on later calls.
            CustomExePath = exe;
            return (true, preserveSettings ? "API yeni sürüme güncellendi; mevcut ayarlar korundu." : "API indirildi, bu PC'ye göre yapılandırıldı ve kuruldu.");
        }
        catch (Exception ex)
        {
            return (false, "Kurulum hatası: " + ex.Message);
        }
    }

    /// <summary>Çalışan API'yi yeni sürüme günceller: sunucuyu (hizmet veya süreç) durdurur,
    /// yeni arşivi mevcut kurulumun üzerine yazar (ayarlar korunur), sunucuyu yeniden başlatır.</summary>
    public static async Task<(bool ok, string msg)> UpdateApiAsync(Action<string>? progress = null)
    {
        if (!IsInstalled())
            return (false, "Güncellenecek bir API kurulumu bulunamadı. Önce 'İndir & Kur' yapın.");

        // Captured before stopping so that the restart, on success or failure, uses the same mode.
        var svc = IsServiceInstalled();
        progress?.Invoke("Sunucu durduruluyor…");
        if (svc) RunElevated("/c sc stop " + ServiceName, "");
        // Runs after the service stop as well, killing any process still holding the exe or the
        // port.
        Stop();

        await Task.Delay(1500); // port/dosya kilidi otursun

        // On failure, the server is restarted the previous way so a failed update does not leave
        // it stopped.
        var (ok, msg) = await DownloadAndInstallAsync(progress, true);
        if (!ok)
        {
            if (svc) RunElevated("/c sc start " + ServiceName, "");
            else Start();
            return (false, msg);
        }

        progress?.Invoke("Sunucu yeniden başlatılıyor…");
        if (svc)
        {
            // The okMsg passed here is not shown; the returned text is built from msg, with serr
            // explaining a failed restart.
            var (sok, serr) = RunElevated("/c sc start " + ServiceName, "Hizmet yeniden başlatıldı.");
            return (true, msg + (sok ? " Hizmet yeniden başlatıldı." : $" (Hizmeti elle başlatın: {serr})"));
        }
        Start();
        return (true, msg + " Sunucu yeniden başlatıldı.");
    }

    /// <summary>appsettings.json'a bu PC'nin veritabanı ayarlarını ve KIOSK_No'yu yazar;
    /// <paramref name="preserve"/> verilirse önce mevcut ayarlar üzerine birleştirilir.</summary>
    private static void ConfigureAppSettings(string path, JsonObject? preserve = null)
    {
        // Reads the freshly extracted file; a missing file or a non-object root gives an empty
        // object, and invalid JSON throws to the caller's catch.
        var root = (File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null) as JsonObject ?? new JsonObject();
        // Merging the old settings over the packaged defaults keeps old values while keeping keys
        // that are new in the package.
        if (preserve != null) DeepMerge(root, preserve);

        var db = AppConfig.Settings;
        // Database is always rewritten from the desktop's own settings, so a preserved Database
        // section is replaced either way.
        root["Database"] = new JsonObject
        {
            ["Server"] = db.Server,
            ["UserId"] = db.UserId,
            ["Password"] = db.Password,
            ["DatabaseName"] = db.DatabaseName,
            ["Encrypt"] = db.Encrypt,
            ["TrustServerCertificate"] = db.TrustServerCertificate,
            ["ConnectTimeout"] = db.ConnectTimeout
        };
        // Kiosk is replaced as a whole object, so any other keys under Kiosk are dropped.
        root["Kiosk"] = new JsonObject { ["No"] = AppConfig.KioskNo };
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void DeepMerge(JsonObject target, JsonObject overlay)
    {
        foreach (var kv in overlay)
        {
            // Objects present on both sides merge recursively; arrays and scalars are replaced.
            // Example: target {"A":{"x":1,"y":2}} with overlay {"A":{"x":5},"B":3} becomes
            // {"A":{"x":5,"y":2},"B":3}.
            if (kv.Value is JsonObject src && target[kv.Key] is JsonObject dst)
            {
                DeepMerge(dst, src);
                continue;
            }
            // DeepClone is needed because a JsonNode can belong to only one parent, and the
            // original still belongs to overlay.
            target[kv.Key] = kv.Value?.DeepClone();
        }
    }

    // ───────── PWA (garson/mutfak/patron tarayıcı istemcisi) kurulumu ─────────

    /// <summary>PWA, sunucu exe'sinin yanındaki SellaNor.Pwa\wwwroot'a kurulur;
    /// sunucu yoksa kurulum kökü esas alınır.</summary>
    public static string PwaTargetDir
    {
        get
        {
            var exe = FindExe();
            // The folder follows whichever exe FindExe picks, so a build-folder or custom-path
            // server gets its own wwwroot.
            return Path.Combine(exe != null ? Path.GetDirectoryName(exe)! : InstallDir, "SellaNor.Pwa", "wwwroot");
        }
    }

    /// <summary>PWA dağıtıldı mı (index.html var mı)?</summary>
    public static bool IsPwaInstalled() { var t = PwaTargetDir; return t != null && File.Exists(Path.Combine(t, "index.html")); }

    /// <summary>PWA adresi (garson/mutfak tarayıcıdan açar).</summary>
    public static string PwaUrl => Url + "/app";

    /// <summary>Hazır PWA paketini sunucudan indirip <see cref="PwaTargetDir"/>'e yerleştirir —
    /// tabletler sunucunun kendi adresinden açar.</summary>
    public static async Task<(bool ok, string msg)> DownloadAndInstallPwaAsync(Action<string>? progress = null)
    {
        try
        {
            var target = PwaTargetDir;
            if (target == null) return (false, "Önce Mobil API'yi kurun (PWA, API'nin yanına kurulur).");

            progress?.Invoke("PWA indiriliyor…");
            var tmpRar = Path.Combine(Path.GetTempPath(), "SellaNor.Pwa.rar");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            using (var resp = await http.GetAsync(PwaDownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                await using var fs = File.Create(tmpRar);
                await resp.Content.CopyToAsync(fs);
            }

            progress?.Invoke("PWA açılıyor…");
            // The scratch folder is cleared first so files from an earlier run cannot be picked up
            // as the package source.
            var tmpExtract = Path.Combine(Path.GetTempPath(), "SellaNor.Pwa.extract");
            try
            {
                if (Directory.Exists(tmpExtract)) Directory.Delete(tmpExtract, true);
            }
            catch { }
            Directory.CreateDirectory(tmpExtract);

            using (var archive = ArchiveFactory.Open(tmpRar))
            {
                var extractOpts = new SharpCompress.Common.ExtractionOptions { ExtractFullPath = true, Overwrite = true };
                foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
                    entry.WriteToDirectory(tmpExtract, extractOpts);
            }
            try { File.Delete(tmpRar); } catch { }

            // index.html arşivin kökünde veya bir alt klasörde olabilir.
            var source = File.Exists(Path.Combine(tmpExtract, "index.html"))
                ? tmpExtract
                : Directory.GetFiles(tmpExtract, "index.html", SearchOption.AllDirectories)
                    .Select(Path.GetDirectoryName)
                    .FirstOrDefault();
            // Failing here leaves the existing wwwroot untouched, because deletion happens only
            // after a source is found.
            if (source == null)
                return (false, "Arşiv açıldı ama index.html bulunamadı (geçersiz PWA paketi).");

            progress?.Invoke("PWA yerleştiriliyor…");
            try
            {
                // The old wwwroot is removed whole so files missing from the new package do not
                // linger; if deletion fails, CopyDirectory still overwrites matching files.
                if (Directory.Exists(target)) Directory.Delete(target, true);
            }
            catch { }
            CopyDirectory(source, target);
            try { Directory.Delete(tmpExtract, true); } catch { }

            return (true, "PWA indirildi ve kuruldu. Tabletlerden " + PwaUrl + " adresinden açılır.");
        }
        catch (Exception ex)
        {
            return (false, "PWA kurulum hatası: " + ex.Message);
        }
    }

    /// <summary>
    /// Recursively recreates the folder tree under dst, overwriting files that have the same name.
    /// </summary>
    private static void CopyDirectory(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src))
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(src))
            CopyDirectory(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    // ───────── Windows Hizmeti ─────────

    /// <summary>Hizmet kayıtlı mı (sc query)?</summary>
    public static bool IsServiceInstalled()
    {
        try
        {
            // sc query exits with 0 when the service exists.
            var psi = new ProcessStartInfo("sc.exe", "query " + ServiceName)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi)!;
            // If sc is still running after 4 seconds, reading ExitCode throws, and the catch
            // reports the service as not installed.
            p.WaitForExit(4000);
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>Mobil API'yi UAC onayıyla Windows Hizmeti olarak kurar, başlatır ve güvenlik duvarını açar.</summary>
    public static (bool ok, string msg) InstallService()
    {
        var exe = FindExe();
        if (exe == null)
            return (false, $"{ExeName} bulunamadı. Önce API'yi derleyin/dağıtın.");
        // Joined with single '&', so each command runs whether or not the previous one succeeded;
        // sc requires the space after "binPath=", "start=" and "DisplayName=".
        return RunElevated($"/c {FirewallCmd} & " +
                           $"sc create {ServiceName} binPath= \"{exe}\" start= auto DisplayName= \"SellaNor Mobil API\" & " +
                           $"sc description {ServiceName} \"SellaNor mobil uygulama (garson/mutfak/patron) API sunucusu\" & " +
                           $"sc start {ServiceName}",
            "Hizmet kuruldu, başlatıldı ve güvenlik duvarı açıldı.");
    }

    /// <summary>Mobil API hizmetini UAC onayıyla durdurur ve kaldırır; dosyalar yerinde kalır.</summary>
    public static (bool ok, string msg) UninstallService()
        => RunElevated($"/c sc stop {ServiceName} & sc delete {ServiceName}", "Hizmet kaldırıldı.");

    /// <summary>Güvenlik duvarında 5000 portunu açar.</summary>
    public static (bool ok, string msg) OpenFirewall()
        => RunElevated("/c " + FirewallCmd, $"Güvenlik duvarında {Port} portu (tüm ağlar) açıldı.");

    /// <summary>Yönetici yetkisiyle kısa bir komut çalıştırır (UAC onayı). (başarı, hata metni)</summary>
    private static (bool ok, string msg) RunElevated(string cmdArgs, string okMsg)
    {
        try
        {
            // The runas verb needs shell execution and raises the UAC prompt; declining it throws,
            // and the catch returns false.
            var psi = new ProcessStartInfo("cmd.exe", cmdArgs) { UseShellExecute = true, Verb = "runas", CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi)!;
            // Waits without a timeout, so the caller blocks until the elevated command finishes or
            // the prompt is answered.
            p.WaitForExit();
            return p.ExitCode == 0 ? (true, okMsg) : (false, $"İşlem tamamlanamadı (kod {p.ExitCode}). Yönetici onayı verildiğinden emin olun.");
        }
        catch (Exception ex)
        {
            return (false, "İşlem iptal edildi ya da başarısız: " + ex.Message);
        }
    }

    /// <summary>Masaüstü açılınca: masaüstü yanına dağıtılmış SellaNor.Api.exe varsa ve sunucu
    /// çalışmıyorsa başlatır. Exe yoksa hiçbir şey yapmaz.</summary>
    public static async Task EnsureStartedAsync()
    {
        // Only the exe beside the app is auto-started; a custom-path or build-folder install is
        // not started here.
        var bundled = Path.Combine(AppContext.BaseDirectory, ExeName);
        if (!File.Exists(bundled)) return; // henüz kurulmadı

        // The process check runs first, and the 2-second ping only runs when no process is found.
        if (ProcessExists() || await IsRunningAsync()) return;
        try
        {
            var psi = new ProcessStartInfo(bundled)
            {
                UseShellExecute = true,
                WorkingDirectory = AppContext.BaseDirectory
            };
            Process.Start(psi);
        }
        catch { }
    }

    /// <summary>Makinenin ethernet IPv4 adresi (sanal adaptörler hariç). Bulunamazsa 127.0.0.1.
    /// Öncelik: 192.168.x → 10.x → 172.x → diğerleri.</summary>
    public static string LocalIPv4()
    {
        try
        {
            // Hints are matched as lower-case substrings of either the adapter name or its
            // description.
            string[] virtualHints = { "virtual", "vmware", "hyper-v", "wsl", "docker", "loopback", "vethernet", "tap" };
            var candidates = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                            && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                            && !virtualHints.Any(h => n.Description.ToLowerInvariant().Contains(h)
                                                      || n.Name.ToLowerInvariant().Contains(h)))
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                            && !System.Net.IPAddress.IsLoopback(a.Address))
                .Select(a => a.Address.ToString())
                .ToList()
                .OrderBy(ip => Rank(ip));
            // OrderBy is stable, so addresses with the same rank keep the adapter enumeration
            // order; with no candidate, loopback is returned.
            return candidates.FirstOrDefault() ?? "127.0.0.1";
        }
        catch { return "127.0.0.1"; }

        static int Rank(string ip) => ip.StartsWith("192.168.") ? 0 : ip.StartsWith("10.") ? 1 : ip.StartsWith("172.") ? 2 : 3;
    }

    /// <summary>Tabletlerin bağlanacağı adres (ör. http://192.168.1.20:5000).</summary>
    public static string Url => $"http://{LocalIPv4()}:{Port}";

    /// <summary>
    /// Shared by IsRunningAsync only; the short timeout keeps the ping from delaying desktop
    /// startup.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(2) };
}
