/*
 * Adds one check or promissory note record through a modal dialog. The constructor fills the kind
 * and direction lists, wires the customer picker to the customer list and to an inline
 * add-customer dialog, and presets the issue date to today and the due date to 30 days ahead. On
 * save it checks the customer, then the amount, then both dates, stopping at the first failure and
 * showing the message inline. A valid entry is built with status Portfoyde and passed to the
 * service with the current user. On success DialogResult becomes true, so the opener can tell the
 * save went through.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>
/// Çek/Senet kaydı ekleme.
/// </summary>
public partial class CekSenetEditWindow : Window
{
    private readonly CheckNoteService _service = new();

    public CekSenetEditWindow()
    {
        InitializeComponent();

        KindCombo.ItemsSource = new List<ComboItem>
        {
            new((int)CheckNoteKind.Cek, "Çek"),
            new((int)CheckNoteKind.Senet, "Senet")
        };
        KindCombo.SelectedIndex = 0;

        DirCombo.ItemsSource = new List<ComboItem>
        {
            new((int)CheckDirection.Alinan, "Alınan (müşteriden)"),
            new((int)CheckDirection.Verilen, "Verilen (tedarikçiye)")
        };
        DirCombo.SelectedIndex = 0;

        CustomerPicker.Configure(() => new CustomerService().GetAll(), AddCustomer);

        IssueBox.SelectedDate = DateTime.Today;
        DueBox.SelectedDate = DateTime.Today.AddDays(30);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();

        // A value of 0 counts as no customer, just like null. This check is what makes the int
        // cast further down safe to run.
        if (CustomerPicker.SelectedValue is null or 0)
        {
            ShowError("Cari seçiniz.");
            return;
        }

        // Commas become dots before an invariant-culture parse, so "1250,50" reads as 1250.50. A
        // zero or negative amount is rejected.
        if (!decimal.TryParse(AmountBox.Text.Replace(',', '.'),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            ShowError("Tutar geçersiz.");
            return;
        }

        if (IssueBox.SelectedDate is null || DueBox.SelectedDate is null)
        {
            ShowError("Düzenleme ve vade tarihi seçiniz.");
            return;
        }

        // With no current branch, BranchId falls back to 0. With no default currency, CurrencyId
        // also falls back to 0.
        var note = new CheckNote
        {
            BranchId = Session.CurrentBranch?.Id ?? 0,
            Kind = (CheckNoteKind)(KindCombo.SelectedValue ?? 0),
            Direction = (CheckDirection)(DirCombo.SelectedValue ?? 0),
            CustomerId = (int)CustomerPicker.SelectedValue,
            Serial = Empty(SerialBox.Text),
            BankName = Empty(BankBox.Text),
            Amount = amount,
            CurrencyId = new CurrencyService().GetDefaultId() ?? 0,
            IssueDate = IssueBox.SelectedDate.Value,
            DueDate = DueBox.SelectedDate.Value,
            Status = CheckStatus.Portfoyde,
            Note = Empty(NoteBox.Text)
        };

        try
        {
            // Disabling the button blocks a second click while the save runs. The finally block
            // turns it back on, whether the save failed or succeeded.
            SaveButton.IsEnabled = false;
            _service.Add(note, Session.CurrentUserId);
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

    /// <summary>
    /// Blank or whitespace-only input becomes null, and other input is trimmed, so "  A12 " is
    /// stored as "A12".
    /// </summary>
    private static string? Empty(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>Cari seçeçte listede yoksa inline ekleme alır.</summary>
    private int? AddCustomer()
    {
        var wnd = new CustomerEditWindow { Owner = this };
        // Returns null if the customer dialog is cancelled. Otherwise the picker receives the new
        // customer's SavedId.
        if (wnd.ShowDialog() != true) return null;
        return wnd.SavedId;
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
        // DragMove is called only while the left button is held down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
