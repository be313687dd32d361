/*
 * Sets new general sale or purchase prices for many products at once. Changing the price type
 * reloads every active product with its current general price of that type. The search box narrows
 * only the grid, while selecting, computing and saving work on the full row list. Compute writes a
 * NewPrice into each selected row from the chosen mode and value. Apply recomputes, confirms and
 * saves each priced row through UpsertGeneralPrice, then closes with true when something was saved
 * and reloads otherwise. BulkPriceRow raises change notifications for selection and new price so
 * the grid shows them.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>
/// Toplu fiyat: seçili ürünlerin genel (kapsamsız) satış/alış fiyatını yüzde, tutar ya da sabit
/// değerle günceller (ProductService.UpsertGeneralPrice).
/// </summary>
public partial class ProductBulkPriceWindow : Window
{
    /// <summary>
    /// Turkish culture parses the comma as the decimal separator.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private readonly ProductService _products = new();
    private List<BulkPriceRow> _rows = new();

    public ProductBulkPriceWindow()
    {
        InitializeComponent();
        TypeCombo.ItemsSource = new[] { new ComboItem((int)PriceType.Satis, "Satış"), new ComboItem((int)PriceType.Alis, "Alış") };
        ModeCombo.ItemsSource = new[]
        {
            new ComboItem(0, "% artır / azalt"),
            new ComboItem(1, "Tutar ekle / çıkar (₺)"),
            new ComboItem(2, "Sabit fiyat (₺)")
        };
        ModeCombo.SelectedValue = 0;
        // No rows are loaded in the constructor; LoadRows runs from Type_Changed.
        TypeCombo.SelectedValue = (int)PriceType.Satis;
    }

    /// <summary>
    /// Falls back to sale when no type is selected.
    /// </summary>
    private PriceType SelectedType => (PriceType)(TypeCombo.SelectedValue as int? ?? (int)PriceType.Satis);

    private void Type_Changed(object sender, SelectionChangedEventArgs e) => LoadRows();

    private void LoadRows()
    {
        try
        {
            var prices = _products.GetGeneralPrices(SelectedType);
            // Reloading replaces all rows, so earlier selections and computed prices are lost. A
            // product with no general price gets its main unit, no currency, tax-included true and
            // a null current price.
            _rows = _products.GetAll().Where(p => p.IsActive).Select(p =>
            {
                prices.TryGetValue(p.Id, out var pr);
                return new BulkPriceRow
                {
                    ProductId = p.Id,
                    Code = p.Code,
                    Name = p.Name,
                    UnitId = pr?.UnitId ?? p.MainUnitId,
                    CurrencyId = pr?.CurrencyId,
                    TaxIncluded = pr?.IsTaxIncluded ?? true,
                    CurrentPrice = pr?.Price
                };
            }).ToList();
            ApplyFilter();
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// The rows the grid currently shows, so Select All marks only matching rows, while Select None
    /// clears hidden rows too.
    /// </summary>
    private IEnumerable<BulkPriceRow> Visible => Grid.ItemsSource as IEnumerable<BulkPriceRow> ?? Enumerable.Empty<BulkPriceRow>();

    private void ApplyFilter()
    {
        var q = SearchBox.Text.Trim();
        Grid.ItemsSource = q.Length == 0 ? _rows
            : _rows.Where(r => r.Code.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                            || r.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // The count covers all rows, including those hidden by the search.
        InfoText.Text = $"{_rows.Count(r => r.IsSelected)} ürün seçili";
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e) { foreach (var r in Visible) r.IsSelected = true; InfoText.Text = $"{_rows.Count(r => r.IsSelected)} ürün seçili"; }
    private void SelectNone_Click(object sender, RoutedEventArgs e) { foreach (var r in _rows) r.IsSelected = false; InfoText.Text = "0 ürün seçili"; }

    /// <summary>Seçili satırların yeni fiyatını hesaplar; geçersiz değerde false.</summary>
    private bool Compute()
    {
        // Dots become commas, so "12.5" and "12,5" both parse as 12.5.
        var text = ValueBox.Text.Trim().Replace('.', ',');
        if (!decimal.TryParse(text, NumberStyles.Number, Tr, out var v)) { Dialog.Warn("Geçerli bir değer giriniz.", "Toplu Fiyat"); return false; }
        int mode = ModeCombo.SelectedValue as int? ?? 0;
        foreach (var r in _rows)
        {
            // Unselected rows lose any earlier NewPrice, so Apply sees only values from this run.
            if (!r.IsSelected) { r.NewPrice = null; continue; }
            // Percentage and amount changes need a current price; a fixed price does not.
            decimal? np = mode switch
            {
                0 => r.CurrentPrice is decimal c0 ? Math.Round(c0 * (1 + v / 100m), 2) : null,
                1 => r.CurrentPrice is decimal c1 ? c1 + v : null,
                _ => v
            };
            // Negative results become 0, and null stays null. Example: mode 0, current 80, value
            // 12.5 gives 80 × 1.125 = 90.00. Mode 1, current 60, value -100 gives -40, which is
            // clamped to 0.
            r.NewPrice = np is < 0 ? 0 : np;
        }
        InfoText.Text = $"{_rows.Count(r => r.IsSelected)} ürün seçili";
        return true;
    }

    private void Preview_Click(object sender, RoutedEventArgs e) => Compute();

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (!_rows.Any(r => r.IsSelected)) { Dialog.Info("Önce ürün seçin.", "Toplu Fiyat"); return; }
        // Compute runs again, so the value typed at apply time is used rather than an earlier
        // preview.
        if (!Compute()) return;
        var todo = _rows.Where(r => r.IsSelected && r.NewPrice is not null).ToList();
        if (todo.Count == 0) { Dialog.Info("Mevcut fiyatı olmayan ürünlere yalnızca sabit fiyat verilebilir.", "Toplu Fiyat"); return; }
        if (!Dialog.Confirm($"{todo.Count} ürünün fiyatı güncellensin mi?", "Toplu Fiyat")) return;

        // The default currency is fetched once and used for rows that have no currency of their
        // own.
        var defCurrency = new CurrencyService().GetDefaultId();
        int done = 0, skipped = 0;
        try
        {
            ApplyButton.IsEnabled = false;
            foreach (var r in todo)
            {
                // A product without a unit or currency cannot carry a price row.
                var cur = r.CurrencyId ?? defCurrency;
                // Example: a row whose unit id is null is skipped and counted in the skip total
                // shown at the end.
                if (r.UnitId is not int unit || cur is not int currency) { skipped++; continue; }
                _products.UpsertGeneralPrice(r.ProductId, unit, SelectedType, r.NewPrice!.Value, r.TaxIncluded, currency, Session.CurrentUserId);
                done++;
            }
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        finally { ApplyButton.IsEnabled = true; }

        // This line is also reached after an exception, so done counts only the rows saved before
        // the failure.
        Dialog.Success($"{done} ürünün fiyatı güncellendi." + (skipped > 0 ? $"\n{skipped} ürün birim/döviz tanımı olmadığı için atlandı." : ""), "Toplu Fiyat");
        // A true dialog result closes the window. With nothing saved, the rows are reloaded and
        // the window stays open.
        if (done > 0) DialogResult = true;
        else LoadRows();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}

/// <summary>Toplu fiyat listesinde bir ürün.</summary>
public class BulkPriceRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public int ProductId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int? UnitId { get; set; }
    public int? CurrencyId { get; set; }
    public bool TaxIncluded { get; set; }
    public decimal? CurrentPrice { get; set; }

    private bool _isSelected;
    /// <summary>
    /// The setter always raises the notification, even when the value is unchanged.
    /// </summary>
    public bool IsSelected { get => _isSelected; set { _isSelected = value; Changed(nameof(IsSelected)); } }

    private decimal? _newPrice;
    public decimal? NewPrice { get => _newPrice; set { _newPrice = value; Changed(nameof(NewPrice)); } }
}
