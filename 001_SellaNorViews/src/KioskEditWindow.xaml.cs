/*
 * Creates or edits a kiosk by copying the form into one Kiosk object and saving it through
 * KioskService. The constructor loads the company's branches, the installed printers with a "no
 * printer" placeholder, and the existing values. Save_Click checks the code, name, branch and
 * number in that order, stops at the first failure with an inline message, and closes with
 * DialogResult true only after a successful save.
 */
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>KIOSK ekle/düzelt.</summary>
    public partial class KioskEditWindow : Window
    {
        private readonly KioskService _service = new();
        private readonly BranchService _branchService = new();
        /// <summary>
        /// The caller's instance when editing, otherwise a new one. Form values are copied into it
        /// before Save runs, so it holds them whether or not the save succeeds.
        /// </summary>
        private readonly Kiosk _kiosk;

        /// <summary>
        /// Placeholder list entry that Save_Click turns back into a null printer name.
        /// </summary>
        private const string NoPrinter = "(yazıcı yok)";

        public KioskEditWindow(Kiosk? existing = null)
        {
            InitializeComponent();

            _kiosk = existing ?? new Kiosk();

            int companyId = Session.CurrentCompany?.Id ?? 0;
            BranchPicker.Configure(() => _branchService.GetByCompany(companyId), null, existing?.BranchId);
            // A new kiosk starts with number 1.
            NoBox.Text = (existing?.No ?? 1).ToString();

            var printers = new List<string> { NoPrinter };
            printers.AddRange(PrinterHelper.GetInstalled());
            // A stored printer that is not installed on this machine is added, so the current
            // value stays selected and is not lost on save.
            if (!string.IsNullOrWhiteSpace(existing?.ReceiptPrinterName) && !printers.Contains(existing.ReceiptPrinterName))
                printers.Add(existing.ReceiptPrinterName);
            PrinterCombo.ItemsSource = printers;
            PrinterCombo.SelectedItem = string.IsNullOrWhiteSpace(existing?.ReceiptPrinterName) ? NoPrinter : existing.ReceiptPrinterName!;

            if (existing != null)
            {
                TitleText.Text = $"KIOSK · #{existing.No} {existing.Code}";
                CodeBox.Text = existing.Code;
                NameBox.Text = existing.Name;
                ActiveCheck.IsChecked = existing.IsActive;
            }

            Loaded += (_, _) => CodeBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            // An empty code is rejected after normalising. The box text is handed on as typed and
            // KioskService.Save stores its normalised form.
            if (CodeHelper.Normalize(CodeBox.Text).Length == 0) { ShowError("Geçerli bir kod giriniz."); return; }
            if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowError("KIOSK adını giriniz."); return; }
            if (BranchPicker.SelectedValue is not int branchId) { ShowError("Şube seçiniz."); return; }
            // Text such as "0", "-2" or "abc" is rejected, and surrounding spaces are trimmed
            // before parsing.
            if (!int.TryParse(NoBox.Text.Trim(), out int kioskNo) || kioskNo <= 0)
            {
                ShowError("Geçerli bir KIOSK numarası giriniz (1, 2, ...).");
                return;
            }

            string? printer = PrinterCombo.SelectedItem as string;
            // Choosing the placeholder saves the kiosk with no receipt printer.
            if (printer == NoPrinter) printer = null;

            _kiosk.ReceiptPrinterName = printer;
            _kiosk.No = kioskNo;
            _kiosk.Code = CodeBox.Text;
            _kiosk.Name = NameBox.Text.Trim();
            _kiosk.BranchId = branchId;
            _kiosk.IsActive = ActiveCheck.IsChecked == true;

            try
            {
                // The button is disabled so a second click cannot start another save, and finally
                // turns it back on after an error.
                SaveButton.IsEnabled = false;
                _service.Save(_kiosk, Session.CurrentUserId);
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { ShowError(ex.Message); }
            finally { SaveButton.IsEnabled = true; }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
        private void HideError() { ErrorText.Visibility = Visibility.Collapsed; }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
