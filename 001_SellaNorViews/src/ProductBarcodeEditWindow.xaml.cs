/*
 * Builds one ProductBarcode from a chosen unit and a typed code and hands it back through Result
 * with a true dialog result. Nothing is stored here; the caller receives the object.
 */
using System.Windows;
using System.Windows.Input;
using SellaNor.Models;

namespace SellaNor.Views;

/// <summary>Ürüne, seçilen birimi için bir barkod ekler; sonuç <see cref="Result"/>.</summary>
public partial class ProductBarcodeEditWindow : Window
{
    public ProductBarcode? Result { get; private set; }

    public ProductBarcodeEditWindow(IEnumerable<ProductUnit> units)
    {
        InitializeComponent();
        var list = units.ToList();
        UnitCombo.ItemsSource = list;
        // The main unit is offered first when there is one.
        UnitCombo.SelectedItem = list.FirstOrDefault(u => u.IsMainUnit) ?? list.FirstOrDefault();
        Loaded += (_, _) => BarcodeBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var code = BarcodeBox.Text.Trim();
        // The unit is checked before the code. An empty units list leaves nothing selected and
        // always stops here.
        if (UnitCombo.SelectedItem is not ProductUnit unit) { ShowError("Birim seçiniz."); return; }
        if (code.Length == 0) { ShowError("Barkod giriniz."); return; }
        // The unit id and name are copied from the chosen ProductUnit, and the code is trimmed of
        // surrounding spaces.
        Result = new ProductBarcode { Barcode = code, UnitId = unit.UnitId, UnitName = unit.UnitName };
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
