/*
 * Adds a new courier or edits an existing one in a modal. A null argument starts from a fresh
 * Courier; otherwise the given object is filled into the form. Save writes the fields back onto
 * that object before passing it to CourierService.Save.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>Kurye ekle/düzenle.</summary>
public partial class CourierEditWindow : Window
{
    private readonly Courier _courier;
    private readonly CourierService _service = new();

    public CourierEditWindow(Courier? existing = null)
    {
        InitializeComponent();
        _courier = existing ?? new Courier();

        if (existing != null)
        {
            TitleText.Text = "Kurye · " + existing.Code;
            CodeBox.Text = existing.Code;
            NameBox.Text  = existing.Name;
            PhoneBox.Text = existing.Phone;
            ActiveCheck.IsChecked = existing.IsActive;
        }

        Loaded += (_, _) => CodeBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        // The code must still contain something after normalization; the value stored below is the
        // raw box text.
        if (CodeHelper.Normalize(CodeBox.Text).Length == 0) { ShowError("Geçerli bir kod giriniz."); return; }
        if (string.IsNullOrWhiteSpace(NameBox.Text))       { ShowError("Kurye adını giriniz.");    return; }

        // Fields are copied onto the courier before the save attempt, so a failed save leaves the
        // object holding the edited values.
        _courier.Code = CodeBox.Text;
        _courier.Name  = NameBox.Text.Trim();
        _courier.Phone = PhoneBox.Text;
        _courier.IsActive = ActiveCheck.IsChecked == true;

        try
        {
            SaveButton.IsEnabled = false;
            // On an exception the dialog stays open with the message shown, and finally re-enables
            // the button.
            _service.Save(_courier, Session.CurrentUserId);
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
