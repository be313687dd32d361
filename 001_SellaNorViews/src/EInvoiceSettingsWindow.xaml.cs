/*
 * Admin-only editor for the e-invoice operator connection: it loads the stored settings into the
 * form and writes them back through EInvoiceService on Save. A non-admin gets a warning, and the
 * window closes as soon as it loads, before any settings are read.
 */
using System;
using System.Linq;
using System.Windows;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>e-Fatura operatör bağlantı ayarları. Yalnız admin.</summary>
    public partial class EInvoiceSettingsWindow : Window
    {
        private readonly EInvoiceService _service = new EInvoiceService();
        private readonly EInvoiceSettings _settings;

        public EInvoiceSettingsWindow()
        {
            InitializeComponent();

            // The early return skips loading, so for non-admins _settings is never assigned and
            // the fields stay empty.
            if (!Session.IsSysAdmin)
            {
                Dialog.Warn("e-Fatura ayarları yalnızca yöneticiler içindir.", "Yetki");
                Loaded += (_, __) => Close();
                return;
            }

            // Each combo item pairs the enum's int value with its Turkish label, which is why
            // SelectedValue is read and set as an int.
            ProviderCombo.ItemsSource = Enum.GetValues<EInvoiceProvider>()
                .Select(p => new ComboItem((int)p, p.ToTr())).ToList();

            _settings = _service.GetSettings();
            ProviderCombo.SelectedValue = (int)_settings.Provider;
            UserBox.Text = _settings.Username;
            PassBox.Text = _settings.Password;
            TestCheck.IsChecked = _settings.IsTest;
            EnabledCheck.IsChecked = _settings.IsEnabled;

            Loaded += (_, _) => ProviderCombo.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, the provider falls back to the enum member whose value is 0.
            _settings.Provider = (EInvoiceProvider)((int?)ProviderCombo.SelectedValue ?? 0);
            _settings.Username = UserBox.Text;
            _settings.Password = PassBox.Text;
            // An unchecked or indeterminate box is stored as false.
            _settings.IsTest = TestCheck.IsChecked == true;
            _settings.IsEnabled = EnabledCheck.IsChecked == true;
            try
            {
                // The settings object is already changed in memory before saving; on failure the
                // window stays open with the message.
                _service.SaveSettings(_settings, Session.CurrentUserId);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                Dialog.Error(ex.Message);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        }
    }
}
