/*
 * Edits a tax group's code, name, active flag and its dated rates, then hands all of it to
 * TaxGroupService in one Save call. Rates live in the _rates collection bound to RatesGrid. Adding
 * them through TaxRateEditWindow or deleting them changes only that collection until Save.
 * Validation errors and service exceptions appear in ErrorText and keep the window open.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>Vergi grubu ekle/düzenle: tarihli oranlarıyla birlikte.</summary>
public partial class TaxGroupEditWindow : Window
{
    private readonly TaxGroupService _service = new();
    private readonly TaxGroup _group;
    private readonly ObservableCollection<TaxGroupRate> _rates = new();

    /// <summary>Grubun ID'si (henüz kaydedilmemişse null).</summary>
    public int? SavedGroupId => _group.Id != 0 ? _group.Id : null;

    public TaxGroupEditWindow(TaxGroup? existing = null)
    {
        InitializeComponent();
        // When an existing group is given, that same object is the one edited and saved. Otherwise
        // a new TaxGroup is created.
        _group = existing ?? new TaxGroup();
        RatesGrid.ItemsSource = _rates;

        if (existing is not null)
        {
            TitleText.Text = "Vergi Grubu · " + existing.Code;
            CodeBox.Text = existing.Code;
            NameBox.Text = existing.Name;
            ActiveCheck.IsChecked = existing.IsActive;
            foreach (var r in _service.GetRates(existing.Id)) _rates.Add(r);
        }

        Loaded += (_, _) => CodeBox.Focus();
    }

    private void AddRate_Click(object sender, RoutedEventArgs e)
    {
        var win = new TaxRateEditWindow { Owner = this };
        if (win.ShowDialog() == true && win.Result is not null)
        {
            // A row is added only when the rate dialog closed with true and produced a rate.
            // Cancelling adds nothing.
            _rates.Add(win.Result);
        }
    }

    private void DeleteRate_Click(object sender, RoutedEventArgs e)
    {
        if (RatesGrid.SelectedItem is TaxGroupRate r) _rates.Remove(r);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();

        // The code must keep at least one character after normalisation. Input that normalises
        // away entirely is rejected.
        if (CodeHelper.Normalize(CodeBox.Text).Length == 0)
        {
            ShowError("Geçerli bir kod giriniz.");
            return;
        }
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ShowError("Grup adını giriniz.");
            return;
        }

        // The box text is handed on as typed; TaxGroupService.Save stores the normalised form used
        // in the check above.
        _group.Code = CodeBox.Text;
        _group.Name = NameBox.Text.Trim();
        _group.IsActive = ActiveCheck.IsChecked == true;

        try
        {
            SaveButton.IsEnabled = false;
            // The button is disabled during the call to block a double save. The rates go to the
            // service as a snapshot list together with the current user's Id.
            _service.Save(_group, _rates.ToList(), Session.CurrentUserId);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // The service exception's message is shown, and the window stays open for correction
            // and retry.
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

    private void HideError()
    {
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
