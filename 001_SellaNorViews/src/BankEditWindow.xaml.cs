/*
 * Edits one bank record in a small dialog. The constructor fills the inputs from an existing bank,
 * or starts a blank one. Save validates the code and name, copies the inputs back onto that same
 * object, and passes it to BankService with the current user id. A true DialogResult tells the
 * opener it can read SavedId.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>
    /// Banka Modülü Faz 1 — Banka satırı (kısa form).
    /// </summary>
    public partial class BankEditWindow : Window
    {
        private readonly BankService _service = new();
        private readonly Bank _bank;

        /// <summary>Kaydedilen banka Id'si (DialogResult true ise dolu).</summary>
        public int? SavedId => _bank.Id == 0 ? null : _bank.Id;

        public BankEditWindow(Bank? existing = null)
        {
            InitializeComponent();

            // When editing, the caller's instance is kept, so the values written in Save land on
            // the object that was passed in; a new Bank is created only when none is given.
            _bank = existing ?? new Bank();
            if (existing != null)
            {
                TitleText.Text = "Banka · " + existing.Code;
                CodeBox.Text = existing.Code;
                NameBox.Text = existing.Name;
                ActiveCheck.IsChecked = existing.IsActive;
            }

            Loaded += (_, _) => CodeBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();

            // The code is checked in its normalized form, so text that normalizes to nothing is
            // rejected, while the unnormalized box text is what gets assigned below.
            if (CodeHelper.Normalize(CodeBox.Text).Length == 0)
            {
                ShowError("Geçerli bir kod giriniz.");
                return;
            }
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            {
                ShowError("Banka adını giriniz.");
                return;
            }

            _bank.Code = CodeBox.Text;
            _bank.Name = NameBox.Text.Trim();
            _bank.IsActive = ActiveCheck.IsChecked == true;

            try
            {
                // The button is disabled during the service call and re-enabled in finally, so a
                // failed save leaves the dialog open with the error text shown and the button
                // usable again.
                SaveButton.IsEnabled = false;
                _service.Save(_bank, Session.CurrentUserId);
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

        private void ShowError(string m)
        {
            ErrorText.Text = m;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

        /// <summary>
        /// DragMove is called only while the left button is still pressed, because WPF raises an
        /// InvalidOperationException when it runs without one.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
