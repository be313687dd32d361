/*
 * Dialog that creates or edits a bank account. The bank picker gets a loader for non-deleted banks
 * and a callback that opens the bank dialog, so a bank can be defined on the spot. On save, the
 * fields are checked in order and written onto the account instance, which is then passed to the
 * service with the current user id.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>Banka hesabı ekle / düzenle penceresi. Banka ve döviz tipi <b>seçim kutusudur</b>; banka kutusunun yanında + butonu vardır
/// — Banka listesi girilmemişse de bu pencerede + ile banka tanımlanabilir.</summary>
public partial class BankAccountEditWindow : Window
{
    private readonly BankAccountService _service = new();
    private readonly BankService _bankService = new();
    private readonly BankAccount _account;

    public BankAccountEditWindow(BankAccount? existing = null)
    {
        InitializeComponent();
        // The same instance, new or existing, is filled in and saved, so a caller who passed one
        // sees the changes.
        _account = existing ?? new BankAccount();

        BankPicker.Configure(() => _bankService.GetAll(includeDeleted: false), AddBank, existing?.BankId);
        CurrencyCombo.ItemsSource = new Services.CurrencyService().GetAll().Select(c => new ComboItem(c.Id, c.Code)).ToList();
        // A new account starts with the currency service's default currency selected.
        CurrencyCombo.SelectedValue = existing?.CurrencyId ?? new Services.CurrencyService().GetDefaultId();

        if (existing != null)
        {
            TitleText.Text = "Banka Hesabı · " + existing.Code;
            CodeBox.Text = existing.Code;
            NameBox.Text = existing.Name;
            ActiveCheck.IsChecked = existing.IsActive;
        }

        Loaded += (_, _) => CodeBox.Focus();
    }

    /// <summary>+ butonu: Banka tanımlama penceresini açar; kaydedilen bankanın kimliğini, iptal edilirse null döndürür.</summary>
    private int? AddBank()
    {
        var banka = new BankEditWindow(null) { Owner = this };
        // Returns the new bank's id only when the bank dialog was accepted, otherwise null.
        if (banka.ShowDialog() != true) return null;
        return banka.SavedId;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        // The checks run in order, and the first failure shows its message and stops the save.
        if (CodeHelper.Normalize(CodeBox.Text).Length == 0) { ShowError("Geçerli bir kod giriniz."); return; }
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowError("Hesap adını giriniz."); return; }
        // The pattern binds bankId only when the picker has a non-null value.
        if (BankPicker.SelectedValue is { } bankId) { }
        else { ShowError("Banka seçiniz."); return; }
        // A selection that is not an int is treated the same as no selection.
        if (CurrencyCombo.SelectedValue is { } currencyIdObj && currencyIdObj is int currencyId) { }
        else { ShowError("Döviz tipi seçiniz."); return; }

        // The normalized code is used only for the emptiness check, and the text is stored as
        // typed.
        _account.Code = CodeBox.Text;
        _account.Name = NameBox.Text.Trim();
        _account.BankId = bankId;
        _account.CurrencyId = currencyId;
        _account.IsActive = ActiveCheck.IsChecked == true;

        try
        {
            // Disabling the button blocks repeat clicks while the service call runs, and finally
            // re-enables it even when saving throws.
            SaveButton.IsEnabled = false;
            _service.Save(_account, Session.CurrentUserId);
            DialogResult = true;
            Close();
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { SaveButton.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
