/*
 * Collects the order kind, the delivery platform and optional customer details in a modal dialog.
 * Save_Click validates the input, copies the trimmed values into the public properties and closes
 * with DialogResult true. Callers should read the properties only after ShowDialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Models;

namespace SellaNor.Views;

/// <summary>Paket / Gel-Al sipariş türü ve platform seçimi.</summary>
public partial class PaketNewWindow : Window
{
    public OrderType OrderType { get; private set; }
    public DeliveryPlatform Platform { get; private set; }
    public string? CustomerName { get; private set; }
    public string? Phone { get; private set; }
    public string? Address { get; private set; }

    public PaketNewWindow()
    {
        InitializeComponent();
        TypeCombo.ItemsSource = new List<ComboItem>
        {
            new(1, "Paket Servis"), new(2, "Gel-Al (Take Away)"),
        };
        TypeCombo.SelectedIndex = 0;
        // Every DeliveryPlatform value becomes an item, keyed by its integer value and labelled
        // with ToTr.
        PlatformCombo.ItemsSource = Enum.GetValues<DeliveryPlatform>()
            .Select(p => new ComboItem((int)p, p.ToTr())).ToList();
        PlatformCombo.SelectedIndex = 0;
        Loaded += (_, _) => NameBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        // If no value is selected, the type falls back to 1 and the platform to 0.
        OrderType = (OrderType)(TypeCombo.SelectedValue as int? ?? 1);
        Platform = (DeliveryPlatform)(PlatformCombo.SelectedValue as int? ?? 0);

        // On this early return, OrderType and Platform are already updated, but the dialog stays
        // open with the error shown.
        if (OrderType == OrderType.Paket && string.IsNullOrWhiteSpace(AddressBox.Text))
        {
            ErrorText.Text = "Paket servis için adres giriniz.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // Blank inputs become null rather than empty strings.
        CustomerName = string.IsNullOrWhiteSpace(NameBox.Text) ? null : NameBox.Text.Trim();
        Phone = string.IsNullOrWhiteSpace(PhoneBox.Text) ? null : PhoneBox.Text.Trim();
        Address = string.IsNullOrWhiteSpace(AddressBox.Text) ? null : AddressBox.Text.Trim();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
