/*
 * Shows a company's license state and activates a license for this machine. The screen builds a
 * request key from the company code, the selected package and the dealer text. The user can copy
 * that key, activate online through LicenceApiClient, or paste or load a token for offline
 * activation. Successful activation replaces Status, publishes it to Session.CurrentLicense,
 * updates Usable and closes with DialogResult true. The caller reads Usable and Status afterwards.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using SellaNor.Helpers;
using SellaNor.Licensing;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>Lisans ekranı: talep anahtarı üret, online ya da lisans anahtarı/dosyasıyla etkinleştir.</summary>
public partial class LicenseWindow : Window
{
    private readonly string _companyCode;
    /// <summary>
    /// The hardware ID is read once and used for every Activate call.
    /// </summary>
    private readonly string _hwId;
    private readonly LicenseService _svc = new();

    /// <summary>
    /// Mirrors Status.IsUsable and is updated after each activation.
    /// </summary>
    public bool Usable { get; private set; }
    public LicenseStatus Status { get; private set; }

    /// <summary>Oturumdaki şirket için (menü aramasından açılış).</summary>
    public LicenseWindow() : this(Session.CurrentCompany?.Code ?? "", Session.CurrentCompany?.Name ?? "",
        new LicenseService().GetStatus(Session.CurrentCompany?.Code ?? "", HardwareId.Current)) { }

    public LicenseWindow(string companyCode, string companyName, LicenseStatus status)
    {
        InitializeComponent();
        _companyCode = companyCode;
        _hwId = HardwareId.Current;
        Status = status;
        Usable = status.IsUsable;

        CompanyText.Text = companyName + " (" + companyCode + ")";
        HwBox.Text = _hwId;

        PkgCombo.ItemsSource = new[]
        {
            new ComboItem(0, "Lite"), new ComboItem(1, "Standart"), new ComboItem(2, "Enterprise")
        };
        // A trial preselects value 1 (Standart); otherwise the current package's numeric value is
        // selected.
        PkgCombo.SelectedValue = status.State == LicenseState.Trial ? 1 : (int)status.Package;
        ShowStatus();
    }

    private void ShowStatus()
    {
        StatusText.Text = Status.StateText;
        TrialButton.Visibility = Status.State == LicenseState.Trial ? Visibility.Visible : Visibility.Collapsed;
        RebuildRequest();
    }

    private void RebuildRequest()
    {
        // Falls back to 1 when the selection is not an int.
        var pkg = (LicensePackage)(PkgCombo.SelectedValue is int v ? v : 1);
        RequestBox.Text = _svc.BuildRequestKey(_companyCode, pkg, DealerBox?.Text);
    }

    /// <summary>
    /// Changes raised before the window loads, such as setting SelectedValue in the constructor,
    /// are ignored; ShowStatus builds the key once at that point.
    /// </summary>
    private void Pkg_Changed(object sender, SelectionChangedEventArgs e) { if (IsLoaded) RebuildRequest(); }
    private void Dealer_Changed(object sender, TextChangedEventArgs e) { if (IsLoaded) RebuildRequest(); }

    private void CopyRequest_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard failures are swallowed, and no message is shown.
        try { Clipboard.SetText(RequestBox.Text); Dialog.Info("Talep anahtarı panoya kopyalandı. Bize iletin.", "Lisans"); }
        catch { }
    }

    private async void OnlineActivate_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        // The button stays disabled during the await so only one request runs; finally restores it
        // and its caption.
        OnlineBtn.IsEnabled = false;
        var old = OnlineBtn.Content; OnlineBtn.Content = "Bağlanılıyor…";
        try
        {
            var res = await new LicenceApiClient().ActivateAsync(RequestBox.Text);
            // Only "issued" with a non-blank token activates the license. "pending" only informs
            // the user, and any other status shows an error.
            if (res.Status == "issued" && !string.IsNullOrWhiteSpace(res.Token))
            {
                // If Activate throws, the catch below shows it as an online error and the window
                // stays open.
                Status = _svc.Activate(_companyCode, res.Token, _hwId);
                Session.CurrentLicense = Status;        // hot-swap
                Usable = Status.IsUsable;
                Dialog.Success("Lisans online etkinleştirildi.\n" + Status.StateText, "Lisans");
                DialogResult = true; Close();
            }
            else if (res.Status == "pending")
            {
                Dialog.Info(res.Message ?? "Lisans talebiniz alındı. Onaylandığında tekrar 'Online Etkinleştir' deyin.", "Lisans");
            }
            else
            {
                Err(res.Message ?? "Online aktivasyon başarısız. Offline (kopyala-yapıştır) yöntemini kullanabilirsiniz.");
            }
        }
        catch (Exception ex) { Err("Online hata: " + ex.Message); }
        finally { OnlineBtn.IsEnabled = true; OnlineBtn.Content = old; }
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        // The token is trimmed; an empty token is rejected before calling the service.
        var token = (LicenseBox.Text ?? "").Trim();
        if (token.Length == 0) { Err("Lisans anahtarını yapıştırın."); return; }
        try
        {
            Status = _svc.Activate(_companyCode, token, _hwId);
            Session.CurrentLicense = Status;                      // hot-swap
            Usable = Status.IsUsable;
            Dialog.Success("Lisans etkinleştirildi.\n" + Status.StateText, "Lisans");
            DialogResult = true; Close();
        }
        catch (Exception ex) { Err(ex.Message); }
    }

    private void LoadFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Lisans dosyası seç", Filter = "Lisans dosyası|*.lic;*.txt|Tümü|*.*" };
        if (dlg.ShowDialog() == true)
        {
            // Loading a file only fills the box; activation still needs the Activate button.
            try { LicenseBox.Text = File.ReadAllText(dlg.FileName).Trim(); ErrorText.Visibility = Visibility.Collapsed; }
            catch (Exception ex) { Err("Dosya okunamadı: " + ex.Message); }
        }
    }

    // Mevcut lisans durumuyla devam edilir.
    private void Trial_Click(object sender, RoutedEventArgs e)
    {
        // The current Status is kept without activating anything.
        Session.CurrentLicense = Status;
        Usable = Status.IsUsable;
        DialogResult = true; Close();
    }

    private void Err(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }

    /// <summary>
    /// Closing without activation returns whether the existing license is usable.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) { DialogResult = Usable; Close(); }
    /// <summary>
    /// DragMove is called only while the left button is pressed.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
