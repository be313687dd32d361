/*
 * Shows the state of the mobile API server and offers start, stop, install, update, PWA install,
 * Windows service and firewall actions, all through the MobileServer helper. RefreshAsync rereads
 * every status and enables or disables buttons to match. Each action goes through Run, which uses
 * a shared busy flag so only one action runs at a time, and refreshes the status before and after.
 * Progress messages from long downloads are passed back to the UI thread through Progress.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using QRCoder;
using SellaNor.Helpers;

namespace SellaNor.Views;

/// <summary>
/// Mobil API sunucusunun (SellaNor.Api) durumu, adresleri ve QR kodları; başlat/durdur,
/// indir-kur, güncelle, PWA kurulumu, Windows hizmeti ve güvenlik duvarı (MobileServer).
/// </summary>
public partial class MobileServerWindow : Window
{
    /// <summary>
    /// True while Run executes an action. RefreshAsync reads it to disable buttons, and Run reads
    /// it to drop a second request.
    /// </summary>
    private bool _busy;

    public MobileServerWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        var running = await MobileServer.IsRunningAsync();
        // There are three states. A true IsRunningAsync means running. A process with no positive
        // check means starting or not responding. Anything else means closed.
        StatusText.Text = running ? "● Sunucu çalışıyor" : (MobileServer.ProcessExists() ? "● Sunucu başlıyor / yanıt vermiyor" : "○ Sunucu kapalı");
        var installed = MobileServer.IsInstalled();
        InstallText.Text = installed
            ? "Kurulu sürüm: " + (MobileServer.InstalledVersion() ?? "?") + "  ·  " + MobileServer.FindExe()
            : "API kurulu değil ('İndir & Kur').";
        var svc = MobileServer.IsServiceInstalled();
        ServiceText.Text = svc ? "Windows hizmeti: kurulu (" + MobileServer.ServiceName + ")" : "Windows hizmeti: kurulu değil";
        PwaText.Text = MobileServer.IsPwaInstalled() ? "PWA: kurulu" : "PWA: kurulu değil";

        UrlBox.Text = MobileServer.Url;
        PwaUrlBox.Text = MobileServer.PwaUrl;
        UrlQr.Source = Qr(MobileServer.Url);
        PwaQr.Source = Qr(MobileServer.PwaUrl);

        // Start needs an installed API that is not running. Stop is also allowed when only a
        // process exists, so an unresponsive server can still be stopped. Update and service
        // install need an installed API. All of these buttons are off while busy.
        StartBtn.IsEnabled = installed && !running && !_busy;
        StopBtn.IsEnabled = (running || MobileServer.ProcessExists()) && !_busy;
        InstallBtn.IsEnabled = !_busy;
        UpdateBtn.IsEnabled = installed && !_busy;
        PwaBtn.IsEnabled = !_busy;
        ServiceBtn.IsEnabled = installed && !svc && !_busy;
        UninstallServiceBtn.IsEnabled = svc && !_busy;
    }

    /// <summary>
    /// Renders the text as a PNG QR code at error level Q with 8 as the size argument. OnLoad reads
    /// the stream fully during EndInit, before the using disposes the MemoryStream, and Freeze
    /// makes the image usable across threads.
    /// </summary>
    private static BitmapImage Qr(string text)
    {
        var png = PngByteQRCodeHelper.GetQRCode(text, QRCodeGenerator.ECCLevel.Q, 8);
        var img = new BitmapImage();
        using var ms = new MemoryStream(png);
        img.BeginInit();
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = ms;
        img.EndInit();
        img.Freeze();
        return img;
    }

    /// <summary>
    /// Dispatcher.Invoke lets the download helpers report progress from any thread.
    /// </summary>
    private void Progress(string m) => Dispatcher.Invoke(() => ProgressText.Text = m);

    /// <summary>Uzun işlemleri sırayla çalıştırır; sonuç iletisi gösterilir ve durum yenilenir.</summary>
    private async Task Run(Func<Task<(bool ok, string msg)>> work, string title)
    {
        if (_busy) return;
        _busy = true;
        // Refreshing right after setting the flag greys out the buttons while the work runs.
        await RefreshAsync();
        try
        {
            var (ok, msg) = await work();
            // The result message goes to both the progress line and a dialog. A thrown exception
            // shows only an error dialog and leaves the progress text unchanged.
            ProgressText.Text = msg;
            if (ok) Dialog.Success(msg, title); else Dialog.Warn(msg, title);
        }
        catch (Exception ex) { Dialog.Error(ex.Message, title); }
        finally
        {
            _busy = false;
            await RefreshAsync();
        }
    }

    private async void Start_Click(object sender, RoutedEventArgs e) =>
        await Run(async () =>
        {
            // Start returns its own (ok, message) pair, which Run then displays.
            var r = MobileServer.Start();
            // The process needs a moment before it answers the ping.
            if (r.ok) await Task.Delay(1500);
            return r;
        }, "Mobil Sunucu");

    private async void Stop_Click(object sender, RoutedEventArgs e) =>
        await Run(() => { MobileServer.Stop(); return Task.FromResult((true, "Sunucu durduruldu.")); }, "Mobil Sunucu");

    private async void Install_Click(object sender, RoutedEventArgs e) =>
        await Run(() => MobileServer.DownloadAndInstallAsync(Progress, MobileServer.IsInstalled()), "İndir & Kur");

    private async void Update_Click(object sender, RoutedEventArgs e) =>
        await Run(() => MobileServer.UpdateApiAsync(Progress), "API Güncelle");

    private async void Pwa_Click(object sender, RoutedEventArgs e) =>
        await Run(() => MobileServer.DownloadAndInstallPwaAsync(Progress), "PWA Kur");

    private async void Service_Click(object sender, RoutedEventArgs e) =>
        await Run(() => Task.FromResult(MobileServer.InstallService()), "Windows Hizmeti");

    private async void UninstallService_Click(object sender, RoutedEventArgs e) =>
        await Run(() => Task.FromResult(MobileServer.UninstallService()), "Windows Hizmeti");

    private async void Firewall_Click(object sender, RoutedEventArgs e) =>
        await Run(() => Task.FromResult(MobileServer.OpenFirewall()), "Güvenlik Duvarı");

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
