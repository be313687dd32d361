/*
 * Checks for a newer application version, shows its notes, installs it, and opens the mobile
 * server window modally. Check_Click stores AppUpdater's answer in _info, and Update_Click acts
 * only on that stored answer, so a check that reports an update must come first. Each handler
 * disables its buttons while awaiting and restores them in a finally block.
 */
using System.IO.Compression;
using System.Media;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

using SellaNor.Helpers;

namespace SellaNor.Views;

/// <summary>
/// Sistem Yönetimi — mobil sunucu, uygulama güncelleme.
/// </summary>
public partial class SystemManagementWindow : Window
{
    // Son kontrolün sonucu (sürüm, notlar, indirme adresi)
    private Helpers.AppUpdater.UpdateInfo? _info;

    public SystemManagementWindow()
    {
        InitializeComponent();
        CurrentVersionText.Text = "Mevcut sürüm: v" + Helpers.AppUpdater.CurrentText;
    }

    // ---- Uygulama güncelleme ----

    /// <summary>Sunucudaki en son sürümü denetler ve durumu/sürüm notlarını gösterir.</summary>
    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        // Hides the update button and notes before awaiting, so a result from an earlier check
        // can't be installed while this one runs.
        CheckBtn.IsEnabled = false;
        UpdateBtn.Visibility = Visibility.Collapsed;
        UpdateBtn.IsEnabled = false;
        NotesBox.Visibility = Visibility.Collapsed;
        UpdateStatusText.Text = "Güncellemeler kontrol ediliyor…";

        try
        {
            _info = await Helpers.AppUpdater.CheckAsync();

            // A null answer is reported as an unreachable server and leaves _info null, which
            // makes Update_Click do nothing.
            if (_info is null)
            {
                UpdateStatusText.Text = "Güncelleme sunucusuna ulaşılamadı.";
                Dialog.Warn(
                    "Güncelleme sunucusuna ulaşılamadı.\nİnternet bağlantınızı kontrol edip tekrar deneyin.",
                    "Uygulama Güncelleme");
                return;
            }

            if (!_info.HasUpdate)
            {
                UpdateStatusText.Text = "En güncel sürümü kullanıyorsunuz (v" + _info.Latest + ").";
                Dialog.Info("En güncel sürümü kullanıyorsunuz (v" + _info.Latest + ").", "Uygulama Güncelleme");
                return;
            }

            UpdateStatusText.Text = "Yeni sürüm mevcut: v" + _info.Latest;
            LatestVersionText.Text = $"Yeni sürüm: v{_info.Latest}  (şu an v{Helpers.AppUpdater.CurrentText})";
            // Blank or whitespace-only notes are replaced by a placeholder.
            NotesText.Text = string.IsNullOrWhiteSpace(_info.Notes) ? "(Sürüm notu yok)" : _info.Notes;
            NotesBox.Visibility = Visibility.Visible;
            UpdateBtn.Visibility = Visibility.Visible;
            UpdateBtn.IsEnabled = true;
        }
        finally
        {
            // Runs on the early returns and on exceptions too, so the check button never stays
            // disabled.
            CheckBtn.IsEnabled = true;
        }
    }

    /// <summary>Yeni sürümü indirip kurar; başarılıysa uygulama kapatılıp açılır.</summary>
    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a click that comes without a check that found an update.
        if (_info is null || !_info.HasUpdate) return;

        if (!Dialog.Confirm(
            $"v{_info.Latest} sürümüne güncellensin mi?\n\n" +
            "Uygulama kapanıp yeni sürümle yeniden başlatılacak. Açık ekranlardaki " +
            "kaydedilmemiş veriler kaybolabilir.",
            "Uygulama Güncelleme")) return;

        // Both buttons stay disabled during the download, so a new check can't replace _info
        // mid-install.
        CheckBtn.IsEnabled = false;
        UpdateBtn.IsEnabled = false;

        try
        {
            // Dispatcher.Invoke puts each progress string onto the window's UI thread, whatever
            // thread reports it. The returned message is shown on success and on failure alike.
            var (ok, message) = await Helpers.AppUpdater.DownloadAndApplyAsync(
                _info.Url,
                p => Dispatcher.Invoke(() => UpdateStatusText.Text = p));

            if (ok)
            {
                Dialog.Info(message, "Uygulama Güncelleme");
                // Güncelleyici birazdan uygulamayı yeniden açar — buradan kapat
                Application.Current.Shutdown();
            }
            else
            {
                UpdateStatusText.Text = "Güncelleme başarısız.";
                Dialog.Warn(message, "Uygulama Güncelleme");
            }
        }
        finally
        {
            CheckBtn.IsEnabled = true;
            UpdateBtn.IsEnabled = true;
        }
    }

    private void OpenMobileServer_Click(object sender, RoutedEventArgs e)
    {
        new MobileServerWindow { Owner = this }.ShowDialog();
    }

    private void Header_Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
