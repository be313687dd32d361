/*
 * A dialog that creates or edits a customer address. When the user saves, it hands back a newly
 * built CustomerAddress through Result.
 */
using System.Windows;
using System.Windows.Input;
using SellaNor.Models;

namespace SellaNor.Views;

public partial class CustomerAddressEditWindow
{
    /// <summary>
    /// Stays null unless Save_Click ran, so read it only after the dialog returned true.
    /// </summary>
    public CustomerAddress? Result { get; private set; }

    public CustomerAddressEditWindow(CustomerAddress? existing = null)
    {
        InitializeComponent();
        if (existing != null)
        {
            TitleBox.Text = existing.Title;
            PhoneBox.Text = existing.Phone;
            AddressBox.Text = existing.Address;
            DefaultCheck.IsChecked = existing.IsDefault;
            Location.Initialize(existing.CountryId, existing.CityId, existing.DistrictId);
        }
        else
        {
            // A new address starts with country, city and district all unset.
            Location.Initialize(null, null, null);
        }
        Loaded += (_, _) => TitleBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Always a fresh object, even when editing. Fields of existing that are not set here are
        // not carried over, so the caller has to merge them. Texts are trimmed, and nothing is
        // rejected for being empty.
        Result = new CustomerAddress
        {
            Title = TitleBox.Text.Trim(),
            Phone = PhoneBox.Text.Trim(),
            Address = AddressBox.Text.Trim(),
            IsDefault = DefaultCheck.IsChecked == true,
            CountryId = Location.CountryId,
            CityId = Location.CityId,
            DistrictId = Location.DistrictId
        };
        DialogResult = true; Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
