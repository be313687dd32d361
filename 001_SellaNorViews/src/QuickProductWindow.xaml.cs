/*
 * Creates a product card in one step from a small form. It checks code, name, unit and an optional
 * price, then builds a product with one main unit, an optional barcode and an optional general
 * sales price. It passes all of this to ProductService.Save with empty image, description, recipe
 * and branch lists. The combos are filled once from active rows. After each save only the text
 * boxes are cleared, so several products can be entered in a row, and _created counts the saves
 * for the status line.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>
/// Hızlı ürün ekleme: kod, ad, kategori, birim, KDV grubu, genel satış fiyatı ve isteğe bağlı
/// barkod ile tek adımda ürün kartı oluşturur (ProductService.Save).
/// </summary>
public partial class QuickProductWindow : Window
{
    /// <summary>
    /// Turkish culture makes the comma the decimal separator when the price is parsed.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private readonly ProductService _products = new();
    private int _created;

    public QuickProductWindow()
    {
        InitializeComponent();
        // Each lookup keeps only active rows. SelectedIndex 0 then picks the first row, or nothing
        // if the list is empty.
        CategoryCombo.ItemsSource = new ProductCategoryService().GetAll().Where(c => c.IsActive).ToList();
        UnitCombo.ItemsSource = new MainUnitService().GetAll().Where(u => u.IsActive).ToList();
        TaxCombo.ItemsSource = new TaxGroupService().GetAll().Where(t => t.IsActive).ToList();
        CategoryCombo.SelectedIndex = 0;
        UnitCombo.SelectedIndex = 0;
        TaxCombo.SelectedIndex = 0;
        Loaded += (_, _) => CodeBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        var code = CodeBox.Text.Trim();
        var name = NameBox.Text.Trim();
        if (code.Length == 0) { ShowError("Ürün kodunu giriniz."); return; }
        if (name.Length == 0) { ShowError("Ürün adını giriniz."); return; }
        // The unit is the only required selection. Category and tax may stay empty.
        if (UnitCombo.SelectedValue is not int unitId) { ShowError("Birim seçiniz."); return; }
        decimal? price = null;
        // Dots are turned into commas before parsing under tr-TR, so "12.50" and "12,50" both read
        // as 12.50.
        var priceText = PriceBox.Text.Trim().Replace('.', ',');
        if (priceText.Length > 0)
        {
            // Text that does not parse, or a negative value, is rejected. Zero is accepted.
            if (!decimal.TryParse(priceText, NumberStyles.Number, Tr, out var p) || p < 0) { ShowError("Geçerli bir fiyat giriniz."); return; }
            price = p;
        }
        // The default currency is looked up even when no price was entered. It only blocks the
        // save when a price is present.
        var currencyId = new CurrencyService().GetDefaultId();
        if (price is not null && currencyId is null) { ShowError("Varsayılan döviz tanımlı değil; fiyat kaydedilemez."); return; }

        // One tax group is used for sales, purchase and return alike. Null is kept if nothing is
        // selected.
        var taxId = TaxCombo.SelectedValue as int?;
        var product = new Product
        {
            Code = code,
            Name = name,
            IsActive = true,
            MainUnitId = unitId,
            SalesTaxGroupId = taxId,
            PurchaseTaxGroupId = taxId,
            ReturnTaxGroupId = taxId,
            TrackingType = TrackingType.Yok
        };
        var categories = CategoryCombo.SelectedValue is int cat ? new[] { cat } : Array.Empty<int>();
        // The single unit is the main unit, with both conversion factors at 1.
        var units = new[] { new ProductUnit { UnitId = unitId, IsMainUnit = true, ConversionFactor1 = 1, ConversionFactor2 = 1 } };
        var barcodes = BarcodeBox.Text.Trim() is { Length: > 0 } bc
            ? new[] { new ProductBarcode { Barcode = bc, UnitId = unitId } }
            : Array.Empty<ProductBarcode>();
        // The optional price is a tax-included sales price in the default currency. No price list
        // or branch is set on it here.
        var prices = price is decimal pr
            ? new[] { new ProductPrice { UnitId = unitId, PriceType = PriceType.Satis, Price = pr, IsTaxIncluded = true, CurrencyId = currencyId, IsActive = true } }
            : Array.Empty<ProductPrice>();

        try
        {
            // The button is off while saving and is turned back on in finally, whether or not Save
            // throws.
            SaveButton.IsEnabled = false;
            var saved = _products.Save(product, categories, Array.Empty<ProductImage>(), Array.Empty<ProductDescription>(),
                units, barcodes, prices, Array.Empty<ProductRecipe>(), Array.Empty<ProductBranchConsume>(), Session.CurrentUserId);
            _created++;
            InfoText.Text = $"✓ {saved.Code} · {saved.Name} kaydedildi ({_created} ürün eklendi).";
            // The category, unit and tax choices stay for the next product.
            CodeBox.Clear(); NameBox.Clear(); PriceBox.Clear(); BarcodeBox.Clear();
            CodeBox.Focus();
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { SaveButton.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
