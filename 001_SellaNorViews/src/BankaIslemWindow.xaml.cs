/*
 * A dialog that collects a positive amount and an optional note and, depending on the constructor
 * flags, a target account and a customer. The constructor shows and fills only the panels its
 * flags enable. Save_Click checks the inputs in order and, only when all pass, copies them to the
 * public properties and closes with DialogResult true, which is when callers should read them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>
/// Banka tutma/çekme/havale penceresi.
/// </summary>
public partial class BankaIslemWindow : Window
{
    private readonly bool _needsCustomer;
    private readonly bool _transfer;

    public decimal Amount { get; private set; }
    public string? Note { get; private set; }
    public int? TargetId { get; private set; }
    public int? CustomerId { get; private set; }

    public BankaIslemWindow(string title, bool needsCustomer, bool transfer,
        IEnumerable<ComboItem>? targets = null, IEnumerable<ComboItem>? customers = null)
    {
        InitializeComponent();
        TitleText.Text = title;
        _needsCustomer = needsCustomer;
        _transfer = transfer;

        if (needsCustomer)
        {
            CustomerPanel.Visibility = Visibility.Visible;
            CustomerPicker.Configure(() => new CustomerService().GetAll(), AddCustomer);
        }
        if (transfer)
        {
            TargetPanel.Visibility = Visibility.Visible;
            var tgt = targets?.ToList() ?? new List<ComboItem>();
            TargetCombo.ItemsSource = tgt;
            // Preselecting the first target lets a transfer pass the target check without a user
            // choice; with an empty list nothing is selected and Save reports an error.
            if (tgt.Count > 0) TargetCombo.SelectedIndex = 0;
        }

        Loaded += (_, _) => AmountBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        // Commas become dots before an invariant-culture parse, so "12,5" and "12.5" both give
        // 12.5; zero and negative amounts are rejected.
        if (!decimal.TryParse(AmountBox.Text.Replace(',', '.'), NumberStyles.Any,
                CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        { ShowError("Geçerli bir tutar girin."); return; }

        if (_transfer && TargetCombo.SelectedValue is not int)
        { ShowError("Hedef hesap seçin."); return; }
        if (_needsCustomer && CustomerPicker.SelectedValue == null)
        { ShowError("Cari seçin."); return; }

        Amount = amount;
        Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
        // Values for panels the flags left hidden are always null.
        TargetId = _transfer ? TargetCombo.SelectedValue as int? : null;
        CustomerId = _needsCustomer ? CustomerPicker.SelectedValue : null;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Used as the picker's add callback; returns the new customer's SavedId only when the editor
    /// closed with a save.
    /// </summary>
    private int? AddCustomer()
    {
        var win = new CustomerEditWindow { Owner = this };
        return win.ShowDialog() == true ? win.SavedId : null;
    }

    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
