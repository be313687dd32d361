/*
 * Dialog for entering a manual current-account movement. It fills the customer picker, a list of
 * four document types, an optional project list and the date. On save it checks the amounts,
 * builds a CariHareket and passes it to CariHareketService.AddManual. A true DialogResult tells
 * the caller the entry was stored, while a service error is shown in the window and the window
 * stays open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

public partial class CariHareketEditWindow : Window
{
    private readonly CariHareketService _service = new();

    public CariHareketEditWindow(int? presetCustomerId = null)
    {
        InitializeComponent();
        CustomerPicker.Configure(() => new CustomerService().GetAll(),
            AddCustomer, presetCustomerId);

        TypeCombo.ItemsSource = new List<ComboItem>
        {
            new((int)CariDocType.Acilis, CariDocType.Acilis.ToTr()),
            new((int)CariDocType.Tahsilat, CariDocType.Tahsilat.ToTr()),
            new((int)CariDocType.Odeme, CariDocType.Odeme.ToTr()),
            new((int)CariDocType.SatisIadeFaturasi, CariDocType.SatisIadeFaturasi.ToTr())
        };
        // Index 1 is the second entry in the list built above, so the dialog opens with that type
        // selected.
        TypeCombo.SelectedIndex = 1; // Tahsilat

        // Id 0 stands for no project, and Save turns it into a null ProjectId.
        var projs = new List<ComboItem> { new(0, "(Yok)") };
        projs.AddRange(new ProjectService().GetAll().Where(p => p.IsActive)
            .Select(p => new ComboItem(p.Id, $"{p.Code} · {p.Name}")));
        ProjectCombo.ItemsSource = projs;
        ProjectCombo.SelectedIndex = 0;

        DateBox.SelectedDate = DateTime.Today;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        if (CustomerPicker.SelectedValue is not int customerId || customerId == 0) { ShowError("Cari seçiniz."); return; }
        // A comma is turned into a dot before invariant parsing, so "12,5" becomes 12.5. An empty
        // box fails to parse, so both boxes need a number, and the check below allows zero on one
        // side only.
        if (!decimal.TryParse(DebtBox.Text.Replace(',', '.'), NumberStyles.Any,
                CultureInfo.InvariantCulture, out var debt) || debt < 0) { ShowError("Borç geçersiz."); return; }
        if (!decimal.TryParse(CreditBox.Text.Replace(',', '.'), NumberStyles.Any,
                CultureInfo.InvariantCulture, out var credit) || credit < 0) { ShowError("Alacak geçersiz."); return; }
        if (debt == 0 && credit == 0) { ShowError("Borç veya Alacak giriniz."); return; }

        var h = new CariHareket
        {
            BranchId = Session.CurrentBranch?.Id ?? 0,
            CustomerId = customerId,
            TxnDate = (DateBox.SelectedDate ?? DateTime.Today).Date.Add(DateTime.Now.TimeOfDay),
            DocType = (CariDocType)(TypeCombo.SelectedValue ?? 9),
            Debt = debt,
            Credit = credit,
            CurrencyId = new CurrencyService().GetDefaultId() ?? 0,
            ProjectId = (ProjectCombo.SelectedValue is int pid && pid > 0) ? pid : (int?)null,
            Description = string.IsNullOrWhiteSpace(DescBox.Text) ? null : DescBox.Text.Trim()
        };

        try
        {
            // The button is re-enabled in finally, so the user can try again after a service
            // error.
            SaveButton.IsEnabled = false;
            _service.AddManual(h, Session.CurrentUserId);
            DialogResult = true;
            Close();
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { SaveButton.IsEnabled = true; }
    }

    /// <summary>
    /// Callback for the picker's add action. It returns the new customer's Id only when the editor
    /// reports success, and null otherwise.
    /// </summary>
    private int? AddCustomer()
    {
        var w = new CustomerEditWindow(null) { Owner = this };
        return w.ShowDialog() == true ? w.SavedId : null;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
