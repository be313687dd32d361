/*
 * Edits the loyalty program's active flag, earn rate and redeem rate in a modal window. Current
 * settings are loaded when the window is shown and formatted in Turkish culture. Save checks both
 * rates, stores them with the current user's id, and closes with DialogResult true. Validation and
 * service errors appear in the window's inline error text, not in a popup.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class LoyaltySettingsWindow : Window
    {
        /// <summary>
        /// tr-TR uses a comma as its decimal separator, so display and parsing both follow it.
        /// </summary>
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
        private readonly LoyaltyService _service = new();
        public LoyaltySettingsWindow()
        {
            InitializeComponent();
            Loaded += (_, _) => Load();
        }

        private void Load()
        {
            try
            {
                var s = _service.GetSettings();
                ActiveBox.IsChecked = s.IsActive;
                // The "0.####" format drops trailing zeros and keeps at most four decimals, so
                // 1.5000 displays as "1,5".
                EarnBox.Text = s.EarnRate.ToString("0.####", Tr);
                RedeemBox.Text = s.RedeemRate.ToString("0.####", Tr);
            }
            catch (Exception ex) { ShowError(ex.Message); }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            // Dots become commas so "0.5" parses like "0,5" under tr-TR; an earn rate of zero is
            // allowed, but the redeem rate below must be greater than zero.
            if (!decimal.TryParse((EarnBox.Text ?? "").Trim().Replace('.', ','), System.Globalization.NumberStyles.Any, Tr, out decimal earn) || earn < 0) { ShowError("Kazanım oranı geçersiz (negatif olamaz)."); return; }
            if (!decimal.TryParse((RedeemBox.Text ?? "").Trim().Replace('.', ','), System.Globalization.NumberStyles.Any, Tr, out decimal redeem) || redeem <= 0) { ShowError("Harcama oranı (1 puanın ₺ karşılığı) 0'dan büyük olmalı."); return; }
            try            {
                // Disabling the button blocks repeat clicks while saving; the finally block turns
                // it back on even when the save throws.
                SaveButton.IsEnabled = false;
                _service.SaveSettings(new LoyaltySettings { IsActive = ActiveBox.IsChecked == true, EarnRate = earn, RedeemRate = redeem }, Session.CurrentUserId);
                Dialog.Success("Sadakat ayarları kaydedildi.", "Sadakat");
                DialogResult = true; Close();
            }
            catch (Exception ex) { ShowError(ex.Message); }
            finally { SaveButton.IsEnabled = true; }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
        private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    }
}
