/*
 * Lets a system administrator pick the UI version for the Adisyon and Mutfak screens and saves it
 * through CompanyUiSettingsService. Each combo item carries its version in Tag. Loading selects
 * the item whose Tag matches the normalized stored value, and saving reads the selected Tags back
 * through the same normalization. Non-admins get a warning, and the window closes as soon as it
 * loads.
 */
using System;
using System.Windows;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class UiVersionSettingsWindow : Window
    {
        public UiVersionSettingsWindow()
        {
            InitializeComponent();
            if (!Session.IsSysAdmin)
            {
                Dialog.Warn("Ekran sürümü ayarı yalnızca yöneticiler içindir.", "Ekran Sürümü");
                // Closing waits for Loaded because the window has not been shown yet during
                // construction. The return skips loading the settings.
                Loaded += (_, __) => Close();
                return;
            }
            Load();
        }

        private void Load()
        {
            var s = new CompanyUiSettingsService().Get();
            SelectByTag(AdisyonCombo, s.AdisyonVersion);
            SelectByTag(MutfakCombo, s.MutfakVersion);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var s = new CompanyUiSettings
                {
                    AdisyonVersion = TagOf(AdisyonCombo),
                    MutfakVersion = TagOf(MutfakCombo)
                };
                new CompanyUiSettingsService().Save(s, Session.CurrentUserId);
                Dialog.Success("Ekran sürümü kaydedildi. Ekranlar bir sonraki açılışta yeni sürümle gelir.", "Ekran Sürümü");
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                Dialog.Error("Kaydedilemedi: " + ex.Message, "Ekran Sürümü");
            }
        }

        // Tag'e göre kombo seç.
        private static void SelectByTag(System.Windows.Controls.ComboBox combo, string tag)
        {
            // Matching is case-insensitive against the normalized tag. If no item matches, the
            // first item is selected as a fallback.
            string t = UiVersions.Normalize(tag);
            foreach (var obj in combo.Items)
            {
                if (obj is System.Windows.Controls.ComboBoxItem cbi
                    && string.Equals(cbi.Tag as string, t, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = cbi;
                    return;
                }
            }
            combo.SelectedIndex = 0;
        }

        private static string TagOf(System.Windows.Controls.ComboBox combo)
        {
            var cbi = combo.SelectedItem as System.Windows.Controls.ComboBoxItem;
            // With no selection, a null tag goes to Normalize, so the saved value is whatever
            // Normalize returns for null.
            return UiVersions.Normalize(cbi?.Tag as string);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        }
    }
}
