/*
 * Dialog for adding or editing a credit card POS record: the constructor fills the branch, bank,
 * currency and scope pickers and, for an existing record, copies its values into them. The kiosk
 * list depends on the selected branch and is reloaded whenever the branch or scope changes. Save
 * validates the inputs in order, writes them back onto the same CreditCardPos instance and hands
 * it to PosService; the window stays open on any error.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>Kredi kartı POS'u ekleme/düzenleme.</summary>
public partial class PosEditWindow : Window
{
    private readonly PosService _service = new();
    private readonly BranchService _branchService = new();
    private readonly BankService _bankService = new();
    /// <summary>
    /// Either the record passed in or a fresh one; Save writes the edited values onto this same
    /// instance.
    /// </summary>
    private readonly CreditCardPos _pos;

    public PosEditWindow(CreditCardPos? pos)
    {
        InitializeComponent();
        _pos = pos ?? new CreditCardPos();
        // An Id of zero marks an unsaved record, which switches the title and skips copying values
        // into the fields.
        var isNew = _pos.Id == 0;
        TitleText.Text = isNew ? "Yeni POS" : $"Düzenle — {_pos.Name}";
        Loaded += (_, _) => CodeBox.Focus();

        // The branch picker is configured only when a company is in session, so without one it
        // stays empty and Save stops at the branch check.
        if (SellaNor.Helpers.Session.CurrentCompany != null)
        {
            int companyId = SellaNor.Helpers.Session.CurrentCompany!.Id;
            BranchPicker.Configure(() => _branchService.GetByCompany(companyId, false), null);
        }
        BranchPicker.SelectionChanged += (_, _) => LoadKiosks();

        BankPicker.Configure(() => _bankService.GetAll(false), null);

        CurrencyCombo.ItemsSource = new DefinitionService().GetActive<Currency>().Select(c => new ComboItem(c.Id, c.Code)).ToList();
        if (!isNew)
        {
            CodeBox.Text = _pos.Code;
            NameBox.Text = _pos.Name;
            BranchPicker.SelectedValue = _pos.BranchId;
            BankPicker.SelectedValue = _pos.BankId;
            CurrencyCombo.SelectedValue = _pos.CurrencyId;
            // The scope combo holds int values, so the enum is cast to match them.
            ScopeCombo.SelectedValue = (int)_pos.Scope;
            ActiveCheck.IsChecked = _pos.IsActive;
        }
        else
        {
            ScopeCombo.SelectedValue = (int)FinanceScope.Sube;
        }

        LoadKiosks();
    }

    private void LoadKiosks()
    {
        if (BranchPicker.SelectedValue is int bid)
        {
            // Keeps the current kiosk choice; on the first load nothing is selected yet, so the
            // stored KioskId is used instead.
            var keep = KioskCombo.SelectedValue ?? _pos.KioskId;
            KioskCombo.ItemsSource = new KioskService().GetByBranch(bid).Select(k => new ComboItem(k.Id, k.Name)).ToList();
            KioskCombo.SelectedValue = keep;
            // If the kept kiosk is not in the new branch's list, for example kiosk 12 after
            // switching to a branch without it, no item matches and the selection is cleared.
            if (KioskCombo.SelectedItem == null) KioskCombo.SelectedValue = null;
        }
        else
            KioskCombo.ItemsSource = null;
    }

    private void Scope_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Selection changes can fire while the XAML is still loading, before KioskPanel exists;
        // returning avoids a null dereference.
        if (KioskPanel == null) return;
        bool isKiosk = ScopeCombo.SelectedValue is int s && s == (int)FinanceScope.Kiosk;
        KioskPanel.Visibility = isKiosk ? Visibility.Visible : Visibility.Collapsed;
        if (isKiosk) LoadKiosks();
    }

    /// <summary>Bu şirkete yeni şube ekleme penceresini açar; eklenen şubenin id'sini döner.</summary>
    private int? AddBranch()
    {
        if (Session.CurrentCompany == null) return null;
        // Returns null when there is no company, the dialog is cancelled, or it gives back no
        // saved branch.
        var isNew = new BranchEditWindow(Session.CurrentCompany.Id, Session.CurrentCompany.Name, null) { Owner = this };
        if (isNew.ShowDialog() != true) return null;
        return isNew.SavedBranch?.Id;
    }

    /// <summary>Yeni banka ekleme penceresini açar; eklenenin id'sini döner.</summary>
    private int? AddBank()
    {
        var vm = new BankEditWindow(null) { Owner = this };
        if (vm.ShowDialog() != true) return null;
        return vm.SavedId;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        // The check runs on the normalized code, so input that normalizes to nothing is rejected.
        if (CodeHelper.Normalize(CodeBox.Text).Length == 0) { ShowError("Geçerli bir kod giriniz."); return; }
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowError("POS adını giriniz."); return; }
        if (BranchPicker.SelectedValue is not int branchId) { ShowError("Şube seçiniz."); return; }
        if (BankPicker.SelectedValue is not int bankId) { ShowError("Banka seçiniz."); return; }
        if (CurrencyCombo.SelectedValue is not int currencyId) { ShowError("Döviz tipi seçiniz."); return; }

        _pos.Code = CodeBox.Text;
        _pos.Name = NameBox.Text.Trim();
        _pos.BranchId = branchId;
        _pos.BankId = bankId;
        _pos.CurrencyId = currencyId;
        // Falls back to branch scope when no scope is selected.
        _pos.Scope = ScopeCombo.SelectedValue is int sc ? (FinanceScope)sc : FinanceScope.Sube;
        if (_pos.Scope == FinanceScope.Kiosk)
        {
            if (KioskCombo.SelectedValue is not int kioskId) { ShowError("KIOSK POS için KIOSK seçiniz."); return; }
            // Kiosk scope requires a kiosk; any other scope clears KioskId.
            _pos.KioskId = kioskId;
        }
        else _pos.KioskId = null;
        _pos.IsActive = ActiveCheck.IsChecked == true;

        try
        {
            // Disabled during the save to prevent a second click; finally re-enables it whether
            // the save succeeds or fails.
            SaveButton.IsEnabled = false;
            _service.Save(_pos, Session.CurrentUserId);
            DialogResult = true;
            Close();
        }
        catch (System.Exception ex)
        {
            // The service error is shown in the dialog and the window stays open so the user can
            // correct the input.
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
        // Allows the window to be dragged by its header.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
