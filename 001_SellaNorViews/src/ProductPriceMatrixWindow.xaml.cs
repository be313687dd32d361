/*
 * Lists the price records returned by the product service in one grid and filters them in memory
 * by price type and search text. It also changes or deletes the selected record. Reload fetches
 * the full list into _all and then calls ApplyFilter, which is the only place that sets the grid
 * source and the count line. Edits and deletions are sent to the service by record id and then
 * call Reload, so the grid shows the stored state again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>
/// Ürünlerin fiyat kayıtları tek listede (ProductService.GetScopedPrices): arama, fiyat tipi
/// süzgeci, fiyat değiştirme ve silme.
/// </summary>
public partial class ProductPriceMatrixWindow : Window
{
    private readonly ProductService _products = new();
    /// <summary>
    /// Unfiltered copy of the last fetch. Filtering works only on this list and never calls the
    /// service.
    /// </summary>
    private List<ProductPrice> _all = new();

    public ProductPriceMatrixWindow()
    {
        InitializeComponent();
        // Value 0 means "all". The other two values are the PriceType numbers, which ApplyFilter
        // compares against each record's type.
        TypeCombo.ItemsSource = new[]
        {
            new ComboItem(0, "Tümü"), new ComboItem((int)PriceType.Satis, "Satış"), new ComboItem((int)PriceType.Alis, "Alış")
        };
        TypeCombo.SelectedValue = 0;
        // The first load waits for Loaded because ApplyFilter does nothing until the window is
        // loaded.
        Loaded += (_, _) => Reload();
    }

    private ProductPrice? Selected => Grid.SelectedItem as ProductPrice;

    private void Reload()
    {
        // If the fetch fails, the list is emptied so the grid shows no rows instead of old data.
        try { _all = _products.GetScopedPrices(); }
        catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); _all = new(); }
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Change events raised before the window has loaded are ignored. The Reload from the
        // Loaded handler applies the filter once the controls are ready.
        if (!IsLoaded) return;
        var q = SearchBox.Text.Trim();
        // A missing or non-int selection counts as 0, so every type is shown.
        int type = TypeCombo.SelectedValue as int? ?? 0;
        var list = _all.Where(p => type == 0 || (int)p.PriceType == type);
        // Matching ignores case under the current culture and checks code, name, branch and
        // price-list name. A null branch or list name never matches.
        if (q.Length > 0)
            list = list.Where(p => p.ProductCode.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                                || p.ProductName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                                || (p.BranchName?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)
                                || (p.PriceListName?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false));
        var shown = list.ToList();
        Grid.ItemsSource = shown;
        // Example: three records belonging to two products gives "3 fiyat kaydı · 2 ürün".
        InfoText.Text = $"{shown.Count} fiyat kaydı · {shown.Select(p => p.ProductId).Distinct().Count()} ürün";
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilter();
    private void Filter_Changed(object sender, SelectionChangedEventArgs e) => ApplyFilter();

    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e) => Edit_Click(sender, e);

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        var p = Selected;
        if (p == null) { Dialog.Info("Önce bir fiyat satırı seçin.", "Bilgi"); return; }
        var dlg = new AmountPromptWindow("Fiyatı Değiştir", $"{p.ProductName} · {p.UnitName} · {p.BranchName ?? "Tüm şubeler"}", p.Price) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Only the amount comes from the dialog. The record's tax-included flag is passed back
            // unchanged.
            _products.UpdatePriceById(p.Id, dlg.Amount, p.IsTaxIncluded, Session.CurrentUserId);
            Reload();
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var p = Selected;
        if (p == null) { Dialog.Info("Önce bir fiyat satırı seçin.", "Bilgi"); return; }
        if (!Dialog.Confirm($"{p.ProductName} için {p.Price:N2} fiyat kaydı silinsin mi?", "Sil")) return;
        try
        {
            _products.DeletePriceById(p.Id, Session.CurrentUserId);
            Reload();
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
