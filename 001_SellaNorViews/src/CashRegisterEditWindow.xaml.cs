/*
 * Creates or edits a cash register. A register passed in is edited in place, while a new one
 * starts out active. The form shows its fields, and Save checks them and writes them back before
 * calling CashRegisterService.Save. The kiosk list depends on the chosen branch and is shown only
 * for kiosk scope, so branch changes and scope changes both feed LoadKiosks.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

public partial class CashRegisterEditWindow : Window
{
    private readonly CashRegisterService _service;
    private readonly BranchService _branchService;
    private readonly CashRegister _kasa;

    public CashRegisterEditWindow(CashRegister? existing = null)
    {
        InitializeComponent();
        _service = new CashRegisterService();
        _branchService = new BranchService();
        _kasa = existing ?? new CashRegister { IsActive = true };

        var company = Session.CurrentCompany;
        // The loader returns null when no company is in the session. The branch selected at start
        // is the register's own branch, or else the session branch.
        BranchPicker.Configure(() => company == null ? null : _branchService.GetByCompany(company.Id), AddBranch,
            existing?.BranchId ?? Session.CurrentBranch?.Id);
        BranchPicker.SelectionChanged += (_, _) => LoadKiosks();

        CurrencyCombo.ItemsSource = new CurrencyService().GetAll().Select(c => new ComboItem(c.Id, c.Code)).ToList();
        CurrencyCombo.SelectedValue = existing?.CurrencyId ?? new CurrencyService().GetDefaultId();

        ScopeCombo.ItemsSource = new List<ComboItem>
        {
            new((int)FinanceScope.Sube, "Şube"),
            new((int)FinanceScope.Kiosk, "KIOSK")
        };
        // Raises Scope_Changed, which loads the kiosks for a kiosk-scoped register.
        ScopeCombo.SelectedValue = (int)_kasa.Scope;

        CodeBox.Text = _kasa.Code;
        NameBox.Text = _kasa.Name;
        ActiveCheck.IsChecked = _kasa.IsActive;
        // Runs after the scope assignment above has filled KioskCombo, so the stored kiosk can be
        // matched among its items.
        if (_kasa.KioskId is int kid) KioskCombo.SelectedValue = kid;

        Loaded += (_, _) => CodeBox.Focus();
    }

    private void LoadKiosks()
    {
        // With no branch selected, the kiosk list is cleared instead of keeping the previous
        // branch's kiosks.
        if (BranchPicker.SelectedValue is int branchId)
            KioskCombo.ItemsSource = new KioskService().GetByBranch(branchId)
                .Select(k => new ComboItem(k.Id, k.Name)).ToList();
        else
            KioskCombo.ItemsSource = null;
    }

    private void Scope_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The handler can fire while InitializeComponent is still building the window, before
        // KioskPanel is assigned.
        if (KioskPanel == null) return;
        var isKiosk = ScopeCombo.SelectedValue is int s && (FinanceScope)s == FinanceScope.Kiosk;
        KioskPanel.Visibility = isKiosk ? Visibility.Visible : Visibility.Collapsed;
        if (isKiosk) LoadKiosks();
    }

    private int? AddBranch()
    {
        if (Session.CurrentCompany == null) return null;
        var w = new BranchEditWindow(Session.CurrentCompany.Id, Session.CurrentCompany.Name, null) { Owner = this };
        return w.ShowDialog() == true ? w.SavedBranch?.Id : null;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        // Only the normalized code has to be non-empty, and the code is stored below exactly as
        // typed.
        if (CodeHelper.Normalize(CodeBox.Text).Length == 0) { ShowError("Geçerli bir kod giriniz."); return; }
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowError("Kasa adını giriniz."); return; }
        if (BranchPicker.SelectedValue is not int branchId) { ShowError("Şube seçiniz."); return; }
        if (CurrencyCombo.SelectedValue is not int cur) { ShowError("Döviz tipi seçiniz."); return; }
        _kasa.Code = CodeBox.Text; _kasa.Name = NameBox.Text.Trim();
        _kasa.BranchId = branchId;
        _kasa.CurrencyId = cur;
        // Falls back to branch scope when no scope is selected.
        _kasa.Scope = ScopeCombo.SelectedValue is int s ? (FinanceScope)s : FinanceScope.Sube;
        if (_kasa.Scope == FinanceScope.Kiosk)
        {
            if (KioskCombo.SelectedValue is not int kid) { ShowError("KIOSK kasası için KIOSK seçiniz."); return; }
            _kasa.KioskId = kid;
        }
        else _kasa.KioskId = null;
        // An indeterminate checkbox counts as inactive.
        _kasa.IsActive = ActiveCheck.IsChecked ?? false;
        try
        {
            SaveButton.IsEnabled = false;
            // On failure the message is shown, and the window stays open with the button
            // re-enabled.
            _service.Save(_kasa, Session.CurrentUserId);
            DialogResult = true; Close();
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { SaveButton.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
