/*
 * Two modal WPF dialogs collect input, check it in their Save handlers and pass the result to a
 * service. On success they close with DialogResult true so the opener can react. The warehouse
 * editor fills a Warehouse with a code, name, branch and active flag and saves it for the current
 * user. The meal voucher dialog uses the selected voucher account of the current branch to suggest
 * an amount, then records a manual customer ledger entry with that amount as debt. Both dialogs
 * show errors inline and disable Save while the service call runs.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QRCoder;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>Depo ekle/düzenle.</summary>
    public partial class WarehouseEditWindow : Window
    {
        /// <summary>
        /// Each window creates its own service instances and shares nothing with other windows.
        /// </summary>
        private readonly WarehouseService _service = new WarehouseService();
        private readonly BranchService _branchService = new BranchService();
        /// <summary>
        /// This is either the caller's instance or a fresh one. Save writes the form values into it
        /// before calling the service, so an edited caller instance keeps the typed values even
        /// when saving throws.
        /// </summary>
        private readonly Warehouse _warehouse;

        public WarehouseEditWindow(Warehouse? existing = null)
        {
            InitializeComponent();

            _warehouse = existing ?? new Warehouse();
            // Falls back to 0 when no company is active. The value is captured once, so the branch
            // loader keeps using the company that was current when the window opened.
            int companyId = Session.CurrentCompany?.Id ?? 0;
            // The third argument preselects the edited warehouse's branch; for a new warehouse it
            // is null.
            BranchPicker.Configure(
                () => _branchService.GetByCompany(companyId),
                AddBranch,
                existing?.BranchId);

            // Fields are filled only when editing; a new warehouse keeps the values set up in
            // XAML.
            if (existing != null)
            {
                TitleText.Text = "Depo · " + existing.Code;
                CodeBox.Text = existing.Code;
                NameBox.Text = existing.Name;
                ActiveCheck.IsChecked = existing.IsActive;
            }

            Loaded += (_, _) => CodeBox.Focus();
        }

        /// <summary>
        /// Returns the id of a branch created in the nested dialog. Returns null when no company is
        /// active, the dialog is cancelled or it produced no saved branch.
        /// </summary>
        private int? AddBranch()
        {
            if (Session.CurrentCompany == null) return null;
            var w = new BranchEditWindow(Session.CurrentCompany.Id, Session.CurrentCompany.Name) { Owner = this };
            return w.ShowDialog() == true ? w.SavedBranch?.Id : null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            // Validation stops at the first failure, so only one message shows at a time. The code
            // check measures the normalized text, so input that normalizes to nothing is rejected.
            if (CodeHelper.Normalize(CodeBox.Text).Length == 0) { ShowError("Geçerli bir kod giriniz."); return; }
            if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowError("Depo adını giriniz."); return; }
            // The pattern match both checks that a branch is chosen and unboxes its id.
            if (BranchPicker.SelectedValue is not int branchId) { ShowError("Şube seçiniz."); return; }

            _warehouse.Code = CodeBox.Text;
            _warehouse.Name = NameBox.Text.Trim();
            _warehouse.BranchId = branchId;
            _warehouse.IsActive = ActiveCheck.IsChecked == true;

            try
            {
                // Stops a second click from saving twice during the service call. The finally
                // block re-enables the button whether saving succeeded or threw.
                SaveButton.IsEnabled = false;
                _service.Save(_warehouse, Session.CurrentUserId);
                // Reached only after a successful save; on an exception the window stays open and
                // shows the message.
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { ShowError(ex.Message); }
            finally { SaveButton.IsEnabled = true; }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
        private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
        private void Header_MouseLeftButtonDown(object s, MouseButtonEventArgs e)
        {
            // Lets the custom header drag the window; DragMove is only valid while the left button
            // is down.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }

    /// <summary>Yemek çeki çıkışı: seçilen yemek çeki şirketinin cari hesabına satış faturası (borç) yazar.</summary>
    public partial class YemekCekiCikisWindow : Window
    {
        /// <summary>
        /// This is 0 when no branch is active. The account filter then matches only accounts with
        /// branch id 0, and 0 is written into the ledger entry as is.
        /// </summary>
        private readonly int _branchId;
        private readonly int _currencyId;

        public YemekCekiCikisWindow()
        {
            InitializeComponent();
            _branchId = Session.CurrentBranch?.Id ?? 0;
            // Holds the default currency id, or 0 when none is returned.
            _currencyId = new CurrencyService().GetDefaultId() ?? 0;

            // Only active voucher accounts of the current branch are offered.
            var accounts = new MealVoucherAccountService().GetAll().Where(a => a.IsActive && a.BranchId == _branchId).ToList();
            AccountCombo.ItemsSource = accounts.Select(a => new ComboItem(a.Id, a.Name)).ToList();
            // Preselects the first account when the list has any.
            if (AccountCombo.Items.Count > 0) AccountCombo.SelectedIndex = 0;

            CustomerPicker.Configure(() => new CustomerService().GetAll(), AddCustomer);

            DateBox.SelectedDate = DateTime.Today;

            Loaded += (_, _) => CustomerPicker.Focus();
        }

        private int? AddCustomer()
        {
            var w = new CustomerEditWindow() { Owner = this };
            return w.ShowDialog() == true ? w.SavedId : null;
        }

        private void Account_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection empties the hint and leaves the amount untouched.
            if (AccountCombo.SelectedValue is not int accountId) { BalanceHint.Text = ""; return; }
            try
            {
                // The closing balance over the last five years up to today is taken as the voucher
                // total collected on this account. Any failure just clears the hint.
                var extract = new ExtractService().GetVoucherExtract(accountId, DateTime.Today.AddYears(-5), DateTime.Today);
                BalanceHint.Text = $"Bu hesapta toplanan yemek çeki: {extract.Closing:N2} ₺ (varsayılan tutar)";
                // The amount is prefilled only when it is empty or exactly "0", so a typed amount
                // survives an account change. For example, a closing of 1250.5 becomes "1250,5" in
                // tr-TR.
                if (string.IsNullOrWhiteSpace(AmountBox.Text) || AmountBox.Text == "0")
                    AmountBox.Text = extract.Closing.ToString("0.##", CultureInfo.GetCultureInfo("tr-TR"));
            }
            catch { BalanceHint.Text = ""; }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            if (CustomerPicker.SelectedValue is not int customerId) { ShowError("Yemek Çeki Şirketi (cari) seçiniz."); return; }
            // Dots become commas before parsing with tr-TR, so "12.5" and "12,5" both give 12.5.
            // Zero, negative and unparseable amounts are rejected.
            if (!decimal.TryParse((AmountBox.Text ?? "").Trim().Replace('.', ','), NumberStyles.Any, CultureInfo.GetCultureInfo("tr-TR"), out decimal amount) || amount <= 0)
            { ShowError("Geçerli bir tutar giriniz (0'dan büyük)."); return; }

            // Blank note and document number become null, so the description gets no " · "
            // separator.
            string? description = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
            string? docNo = string.IsNullOrWhiteSpace(DocNoBox.Text) ? null : DocNoBox.Text.Trim();
            try
            {
                SaveButton.IsEnabled = false;
                var svc = new CariHareketService();
                // The entry is debt only: Debt is the amount and Credit is 0. It is dated from the
                // picker, or from now if no date is picked.
                var h = new CariHareket
                {
                    BranchId = _branchId,
                    CustomerId = customerId,
                    TxnDate = DateBox.SelectedDate ?? DateTime.Now,
                    DocType = CariDocType.SatisFaturasi,
                    DocRefType = "YemekÇekiÇıkış",
                    DocNo = docNo,
                    Description = "Yemek çeki satış faturası" + (description == null ? "" : " · " + description),
                    CurrencyId = _currencyId,
                    Debt = amount,
                    Credit = 0,
                };
                svc.AddManual(h, Session.CurrentUserId);
                Dialog.Success(
                    $"Yemek çeki satış faturası oluşturuldu: {amount:N2} ₺\nYemek Çeki Şirketi cari hesabına BORÇ yazıldı. Tahsilatı banka girişiyle yapabilirsiniz.",
                    "Başarılı");
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { ShowError(ex.Message); }
            finally { SaveButton.IsEnabled = true; }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
        private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
        private void Header_MouseLeftButtonDown(object s, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
