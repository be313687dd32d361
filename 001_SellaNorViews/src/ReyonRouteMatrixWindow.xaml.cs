/*
 * Edits, per zone, which reyon receives orders for each product category, plus a zone-wide default
 * reyon. Choosing a branch fills the zone list, and choosing a zone runs LoadZone. LoadZone builds
 * one row per active category from the zone's stored routes. Save_Click compares those rows with
 * the routes stored now, saving or deleting one route at a time. Throughout, a reyon value of 0
 * means "none".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
namespace SellaNor.Views;
public partial class ReyonRouteMatrixWindow : Window
{
    private readonly ReyonRouteService _routes = new();
    /// <summary>
    /// One grid row. ReyonId 0 lets the category fall through to the default. ExistingRouteId 0
    /// means no stored route.
    /// </summary>
    public class RouteRowVM
    {
        public int CategoryId { get; set; }
        public string CategoryName { get; set; } = "";
        public int ReyonId { get; set; }
        public int ExistingRouteId { get; set; }
    }
    /// <summary>
    /// Replaced on every LoadZone. The grid edits these objects, and Save_Click reads them.
    /// </summary>
    private List<RouteRowVM> _rows = new();
    public ReyonRouteMatrixWindow()
    {
        InitializeComponent();
        var compId = Session.CurrentCompany?.Id ?? 0;
        var branches = new BranchService().GetByCompany(compId, false).Select(b => new ComboItem(b.Id, b.Name)).ToList();
        BranchCombo.ItemsSource = branches;
        // Without a session branch the first branch is picked; it is null when the company has
        // none.
        BranchCombo.SelectedValue = Session.CurrentBranch?.Id ?? branches.FirstOrDefault()?.Value;
    }
    private void Branch_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (BranchCombo.SelectedValue is not int branchId) return;
        var zones = new ZoneService().GetAll(false).Where(z => z.BranchId == branchId && z.IsActive).Select(z => new ComboItem(z.Id, z.Name)).ToList();
        ZoneCombo.ItemsSource = zones;
        // Selecting index 0 raises Zone_Changed. With no zones, LoadZone is called directly so the
        // grid and hint are cleared either way.
        if (zones.Count > 0) ZoneCombo.SelectedIndex = 0;
        else { ZoneCombo.SelectedIndex = -1; LoadZone(); }
    }
    private void Zone_Changed(object sender, SelectionChangedEventArgs e) => LoadZone();
    private void LoadZone()
    {
        // With no zone selected, the grid and the default combo are emptied and a hint is shown.
        if (ZoneCombo.SelectedValue is not int zoneId)
        {
            MatrixGrid.ItemsSource = null;
            DefaultReyonCombo.ItemsSource = null;
            HintText.Text = "Bu lokasyonda reyon yok — önce 'Reyonlar (Mutfak)' ekranından bu lokasyona reyon ekleyin.";
            return;
        }
        var reyons = new ReyonService().GetAll(false).Where(r => r.ZoneId == zoneId && r.IsActive).ToList();
        // Entry 0 lets a category use the default. Each reyon label shows its printer or a
        // screen-only marker.
        var reyonItems = new List<ComboItem> { new(0, "↳ (varsayılan reyona düşsün)") };
        reyonItems.AddRange(reyons.Select(r => new ComboItem(r.Id,
            r.Name + (string.IsNullOrWhiteSpace(r.PrinterName) ? " (yalnız ekran)" : " 🖨 " + r.PrinterName))));
        ReyonColumn.ItemsSource = reyonItems;
        var defItems = new List<ComboItem> { new(0, "(yok — yazıcısız/ekran)") };
        defItems.AddRange(reyons.Select(r => new ComboItem(r.Id,
            r.Name + (string.IsNullOrWhiteSpace(r.PrinterName) ? " (yalnız ekran)" : " 🖨 " + r.PrinterName))));
        DefaultReyonCombo.ItemsSource = defItems;
        var existing = _routes.GetAll(false).Where(r => r.SourceZoneId == zoneId).ToList();
        // The default route has neither a category nor a product. Routes with a ProductId are
        // never shown or changed here.
        var def = existing.FirstOrDefault(r => r.CategoryId == null && r.ProductId == null);
        DefaultReyonCombo.SelectedValue = def?.ReyonId ?? 0;
        var categories = new ProductCategoryService().GetAll(false).Where(c => c.IsActive).OrderBy(c => c.Name).ToList();
        // Example: an active category with no category-only route gets ReyonId 0 and
        // ExistingRouteId 0.
        _rows = categories.Select(c =>
        {
            var route = existing.FirstOrDefault(r => r.CategoryId == c.Id && r.ProductId == null);
            return new RouteRowVM { CategoryId = c.Id, CategoryName = c.Name, ReyonId = route?.ReyonId ?? 0, ExistingRouteId = route?.Id ?? 0 };
        }).ToList();
        MatrixGrid.ItemsSource = _rows;
        HintText.Text = $"{reyons.Count} reyon · {categories.Count} kategori. Boş bırakılan kategori, lokasyon varsayılan reyonuna düşer.";
    }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (ZoneCombo.SelectedValue is not int zoneId) { Dialog.Warn("Lokasyon seçin."); return; }
        // The first CommitEdit commits the edited cell and the second commits the row, so the last
        // change reaches _rows before it is read.
        MatrixGrid.CommitEdit();
        MatrixGrid.CommitEdit();
        try
        {
            var userId = Session.CurrentUserId;
            // Routes are fetched again so updates use the ids stored now.
            var existing = _routes.GetAll(false).Where(r => r.SourceZoneId == zoneId).ToList();
            foreach (var row in _rows)
            {
                var route = existing.FirstOrDefault(r => r.CategoryId == row.CategoryId && r.ProductId == null);
                // Example: ReyonId 5 with stored route 12 updates route 12. ReyonId 0 with a
                // stored route deletes it. ReyonId 0 with no stored route changes nothing.
                if (row.ReyonId > 0)
                    _routes.Save(new ReyonRoute { Id = route?.Id ?? 0, SourceZoneId = zoneId, CategoryId = row.CategoryId, ProductId = null, ReyonId = row.ReyonId }, userId);
                else if (route != null)
                    _routes.Delete(route.Id, userId);
            }
            var def = existing.FirstOrDefault(r => r.CategoryId == null && r.ProductId == null);
            // An empty selection counts as 0, which means no default route.
            var defVal = DefaultReyonCombo.SelectedValue as int? ?? 0;
            if (defVal > 0)
                _routes.Save(new ReyonRoute { Id = def?.Id ?? 0, SourceZoneId = zoneId, CategoryId = null, ProductId = null, ReyonId = defVal }, userId);
            else if (def != null)
                _routes.Delete(def.Id, userId);
            Dialog.Success("Yönlendirme kuralları kaydedildi. Adisyonda bu lokasyondan verilen siparişler ilgili reyona/yazıcıya düşer.");
            // Reloading refreshes the rows so they match what was stored.
            LoadZone();
        }
        catch (Exception ex) { Dialog.Error(ex.Message); }
    }
    /// <summary>
    /// Closes without saving any edits.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
