/*
 * Edits an existing meal voucher or creates a new one in a dialog. The constructor fills the
 * inputs from the given record. Save checks the code and name, copies the inputs onto that same
 * object and passes it to the service with the current session user. On success it closes with a
 * true dialog result; on failure it shows the exception message.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    // Yemek çeki kaydı ekleme/düzenleme penceresi.
    public partial class MealVoucherEditWindow : Window
    {
        private readonly MealVoucherService _service = new MealVoucherService();
        private readonly MealVoucher _voucher;

        /// <summary>
        /// An Id of 0 counts as not yet saved, so the caller gets null.
        /// </summary>
        public int? SavedId => _voucher.Id != 0 ? _voucher.Id : null;

        public MealVoucherEditWindow(MealVoucher? existing = null)
        {
            InitializeComponent();
            // The caller's own instance is edited, so a successful Save changes the object that
            // was passed in.
            _voucher = existing ?? new MealVoucher();

            if (existing != null)
            {
                TitleText.Text = "Yemek Çeki · " + existing.Code;
                CodeBox.Text = existing.Code;
                NameBox.Text = existing.Name;
                ActiveCheck.IsChecked = existing.IsActive;
            }

            Loaded += (_, _) => CodeBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();

            if (CodeHelper.Normalize(CodeBox.Text).Length == 0)
            {
                ShowError("Geçerli bir kod giriniz.");
                return;
            }

            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                ShowError("Yemek çeki adını giriniz.");
                return;
            }

            _voucher.Code = CodeBox.Text;
            _voucher.Name = NameBox.Text.Trim();
            _voucher.IsActive = ActiveCheck.IsChecked == true;

            try
            {
                // Disabled so repeated clicks cannot start a second save; the finally block
                // re-enables it after an error.
                SaveButton.IsEnabled = false;
                _service.Save(_voucher, Session.CurrentUserId);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                SaveButton.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
        private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, so other states are ignored.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
