/*
 * Runs a modal dialog that edits one unit of a product: a unit from UnitPicker, a main-unit flag,
 * two conversion factors, and optional width, length, height and weight. On save the dialog
 * returns these as a ProductUnit in Result. The unit service feeds the picker's list, creates
 * units through AddUnit, and supplies the display name when saving. Every number box goes through
 * TryDec, which accepts a dot or a comma as the decimal mark. A blank conversion factor defaults
 * to 1, while a blank measurement becomes null.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

public partial class ProductUnitEditWindow : Window
{
    private static readonly CultureInfo Tr = new("tr-TR");
    private readonly MainUnitService _unitService = new();

    public ProductUnit? Result { get; private set; }

    public ProductUnitEditWindow(ProductUnit? existing = null)
    {
        InitializeComponent();
        // Pencere ekran alanından taşmasın.
        Height = System.Math.Min(Height, SystemParameters.WorkArea.Height - 40);
        // Passes the unit loader and the AddUnit callback, plus the existing unit id when editing
        // or null when adding.
        UnitPicker.Configure(() => _unitService.GetAll(false), AddUnit, existing?.UnitId);

        if (existing != null)
        {
            MainCheck.IsChecked = existing.IsMainUnit;
            // The "0.####" format shows up to four decimals and drops trailing zeros, so 12.5000
            // appears as "12,5".
            Conv1Box.Text = existing.ConversionFactor1.ToString("0.####", Tr);
            Conv2Box.Text = existing.ConversionFactor2.ToString("0.####", Tr);
            WidthBox.Text = Num(existing.Width);
            LengthBox.Text = Num(existing.Length);
            HeightBox.Text = Num(existing.Height);
            WeightBox.Text = Num(existing.Weight);
        }
        Loaded += (_, _) => UnitPicker.Focus();
    }

    /// <summary>
    /// A null value becomes an empty box, and NullDec turns that back into null on save.
    /// </summary>
    private static string Num(decimal? d) => d?.ToString("0.###", Tr) ?? string.Empty;

    private int? AddUnit()
    {
        var win = new QuickAddWindow("Yeni Birim", "Kod", "Birim Adı",
            (code, name) => _unitService.Create(code, name, Session.CurrentUserId),
            field1Upper: true) { Owner = this };
        // Returns the new unit's id only when the quick-add dialog is confirmed, otherwise null.
        return win.ShowDialog() == true ? win.CreatedId : null;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        if (UnitPicker.SelectedValue is not int unitId)
        {
            ShowError("Birim seçiniz."); return;
        }
        // A blank box falls back to 1, so an empty factor is saved as 1; zero and negative values
        // are rejected.
        if (!TryDec(Conv1Box.Text, out var c1, 1m) || c1 <= 0)
        {
            ShowError("Çevrim katsayısı 1 geçersiz."); return;
        }
        if (!TryDec(Conv2Box.Text, out var c2, 1m) || c2 <= 0)
        {
            ShowError("Çevrim katsayısı 2 geçersiz."); return;
        }
        // The display name is read again from the service; if the id is not found, UnitName stays
        // null.
        var unitName = _unitService.GetAll(false).FirstOrDefault(u => u.Id == unitId)?.Display;

        Result = new ProductUnit
        {
            UnitId = unitId,
            UnitName = unitName,
            IsMainUnit = MainCheck.IsChecked == true,
            ConversionFactor1 = c1,
            ConversionFactor2 = c2,
            Width = NullDec(WidthBox.Text),
            Length = NullDec(LengthBox.Text),
            Height = NullDec(HeightBox.Text),
            Weight = NullDec(WeightBox.Text)
        };
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Blank or whitespace text returns the fallback and true; otherwise "12.5" becomes "12,5" and
    /// parses as 12.5 under tr-TR.
    /// </summary>
    private static bool TryDec(string? text, out decimal value, decimal fallback)
    {
        text = (text ?? string.Empty).Trim().Replace('.', ',');
        if (string.IsNullOrEmpty(text)) { value = fallback; return true; }
        return decimal.TryParse(text, NumberStyles.Any, Tr, out value);
    }

    private static decimal? NullDec(string? text)
        => TryDec(text, out var v, 0m) && !string.IsNullOrWhiteSpace(text) ? v : null;

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string m)
    {
        ErrorText.Text = m;
        ErrorText.Visibility = Visibility.Visible;
        // Along with the inline text, the message is passed to Dialog.Warn with the dialog title.
        Dialog.Warn(m, "Ürün Birimi");
    }

    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
