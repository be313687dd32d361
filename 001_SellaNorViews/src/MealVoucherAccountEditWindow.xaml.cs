/*
 * Edits a meal voucher account. It either changes a passed-in account in place or creates a new
 * active one. The constructor sets up the branch and voucher pickers, whose add callbacks open
 * child dialogs and return the new id. It also fills the currency and scope lists and copies the
 * account into the controls. Kiosk scope shows the kiosk panel, and the kiosk list is reloaded for
 * the picked branch whenever scope or branch changes. Save checks the inputs, writes them into
 * `_account` and hands it to the service with the current user id. On success the dialog closes
 * with true; on failure the error stays visible in the window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class MealVoucherAccountEditWindow : Window
    {
        private readonly MealVoucherAccountService _service = new();
        private readonly BranchService _branchService = new();
        private readonly MealVoucherService _voucherService = new();
        /// <summary>
        /// When editing, this is the caller's own object, so `Save_Click` changes it in place
        /// before the service call, even if that call then fails.
        /// </summary>
        private readonly MealVoucherAccount _account;

        public MealVoucherAccountEditWindow(MealVoucherAccount? existing = null)
        {
            InitializeComponent();
            // New accounts start active and keep the model's default scope and null ids.
            _account = existing ?? new MealVoucherAccount { IsActive = true };
            if (existing != null) TitleText.Text = "Yemek Çeki Hesabı · " + existing.Code;

            var company = Session.CurrentCompany;
            // With no current company, the branch loader returns null; the initial branch is the
            // account's branch or else the session branch.
            BranchPicker.Configure(() => company == null ? null : _branchService.GetByCompany(company.Id), AddBranch,
                existing?.BranchId ?? Session.CurrentBranch?.Id);
            // Kiosks are reloaded on every branch change, so the kiosk list always belongs to the
            // picked branch.
            BranchPicker.SelectionChanged += (_, _) => LoadKiosks();
            VoucherPicker.Configure(() => _voucherService.GetAll(), AddVoucher, existing?.MealVoucherId);

            CurrencyCombo.ItemsSource = new CurrencyService().GetAll().Select(c => new ComboItem(c.Id, c.Code)).ToList();
            // An existing account keeps its currency; a new one gets the service's default
            // currency id.
            CurrencyCombo.SelectedValue = existing?.CurrencyId ?? new CurrencyService().GetDefaultId();

            ScopeCombo.ItemsSource = new System.Collections.Generic.List<ComboItem>
            {
                new((int)FinanceScope.Sube, "Şube"),
                new((int)FinanceScope.Kiosk, "KIOSK")
            };
            // Raises Scope_Changed, which loads the kiosks for a kiosk-scoped account.
            ScopeCombo.SelectedValue = (int)_account.Scope;

            CodeBox.Text = _account.Code;
            NameBox.Text = _account.Name;
            ActiveCheck.IsChecked = _account.IsActive;
            // Set after the scope assignment, which for a kiosk-scoped account has already loaded
            // that branch's kiosks to match against.
            if (_account.KioskId is int kid) KioskCombo.SelectedValue = kid;

            Loaded += (_, _) => CodeBox.Focus();
        }

        private void LoadKiosks()
        {
            // With no branch picked, the kiosk list is cleared, and `Save_Click` then rejects
            // kiosk scope.
            if (BranchPicker.SelectedValue is int branchId)
                KioskCombo.ItemsSource = new KioskService().GetByBranch(branchId).Select(k => new ComboItem(k.Id, k.Name)).ToList();
            else
                KioskCombo.ItemsSource = null;
        }

        private void Scope_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Skips calls raised before `KioskPanel` exists during `InitializeComponent`.
            if (KioskPanel == null) return;
            bool kiosk = ScopeCombo.SelectedValue is int v && v == 1;
            KioskPanel.Visibility = kiosk ? Visibility.Visible : Visibility.Collapsed;
            // Switching away from kiosk only hides the panel; `Save_Click` then sets `KioskId` to
            // null.
            if (kiosk) LoadKiosks();
        }

        private int? AddBranch()
        {
            if (Session.CurrentCompany == null) return null;
            var w = new BranchEditWindow(Session.CurrentCompany.Id, Session.CurrentCompany.Name) { Owner = this };
            // Returns the new branch id when the child dialog saves, otherwise null, which tells
            // the picker that nothing was added.
            return w.ShowDialog() == true ? w.SavedBranch?.Id : null;
        }

        private int? AddVoucher()
        {
            var w = new MealVoucherEditWindow { Owner = this };
            return w.ShowDialog() == true ? w.SavedId : null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            // Checks run in field order and stop at the first failure; the code must be non-empty
            // after `CodeHelper.Normalize`, but the raw text is what gets stored.
            if (CodeHelper.Normalize(CodeBox.Text).Length == 0) { ShowError("Geçerli bir kod giriniz."); return; }
            if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowError("Hesap adını giriniz."); return; }
            if (BranchPicker.SelectedValue is not int branchId) { ShowError("Şube seçiniz."); return; }
            if (VoucherPicker.SelectedValue is not int voucherId) { ShowError("Yemek çeki seçiniz."); return; }
            if (CurrencyCombo.SelectedValue is not int currencyId) { ShowError("Döviz tipi seçiniz."); return; }

            _account.Code = CodeBox.Text;
            _account.Name = NameBox.Text.Trim();
            _account.BranchId = branchId;
            _account.MealVoucherId = voucherId;
            _account.CurrencyId = currencyId;
            // An unselected scope falls back to 0.
            _account.Scope = (FinanceScope)(ScopeCombo.SelectedValue is int s ? s : 0);
            // The kiosk check runs after the earlier fields are already written to `_account`, so
            // failing here leaves those changes on the object.
            if (_account.Scope == FinanceScope.Kiosk)
            {
                if (KioskCombo.SelectedValue is not int kioskId)
                {
                    ShowError("KIOSK hesabı için KIOSK seçiniz.");
                    return;
                }
                _account.KioskId = kioskId;
            }
            else _account.KioskId = null;
            _account.IsActive = ActiveCheck.IsChecked == true;

            try
            {
                // Disabled so that a second click cannot start another save during the service
                // call; `finally` re-enables it after either outcome.
                SaveButton.IsEnabled = false;
                _service.Save(_account, Session.CurrentUserId);
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { ShowError(ex.Message); }
            finally { SaveButton.IsEnabled = true; }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Errors appear inline in the window instead of in a message box.
        /// </summary>
        private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
        private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        }
    }
}
