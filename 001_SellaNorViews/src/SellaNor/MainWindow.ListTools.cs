/*
 * Handles the list-page tools of the main window: opening the shift-close and kiosk dialogs,
 * expanding sidebar groups, live text search, export, theme switching, soft delete or restore, and
 * logout. The value of _current drives CurrentGrid and PageTable, so search, export and delete all
 * work on the grid and table of the page currently shown. The search filter is set on the grid's
 * default collection view, and export enumerates that same view, so exported rows follow the
 * active filter and sort. Theme change and logout both put a new window in place before closing
 * this one.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Views;

namespace SellaNor;

public partial class MainWindow : Window
{
    private void ShiftClose_Click(object sender, RoutedEventArgs e)
    {
        // The branch check runs before the permission check, so a user lacking both sees only the
        // branch message.
        if (Session.CurrentBranch == null) { Dialog.Info("Vardiya kapanışı için aktif bir şube gerekir."); return; }
        if (!Permissions.Payment) { Dialog.Warn("Vardiya kapanışı için yetkiniz yok. Yalnız kasiyer veya yönetici yapabilir."); return; }
        new ShiftCloseWindow { Owner = this }.ShowDialog();
    }

    private void Kiosk_Click(object sender, RoutedEventArgs e)
    {
        // Only an active branch is required here; unlike shift close, no permission is checked.
        if (Session.CurrentBranch == null) { Dialog.Info("KIOSK için aktif bir şube gerekir."); return; }
        new KioskWindow { Owner = this }.ShowDialog();
    }

    private void Group_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so both false and the indeterminate null collapse the
        // group.
        Visibility Vis(bool? open) => open == true ? Visibility.Visible : Visibility.Collapsed;
        // Each header toggles only its own items panel; a sender not in this chain changes
        // nothing.
        if (sender == GrpProduct) GrpProductItems.Visibility = Vis(GrpProduct.IsChecked);
        else if (sender == GrpCustomer) GrpCustomerItems.Visibility = Vis(GrpCustomer.IsChecked);
        else if (sender == GrpLocation) GrpLocationItems.Visibility = Vis(GrpLocation.IsChecked);
        else if (sender == GrpFinance) GrpFinanceItems.Visibility = Vis(GrpFinance.IsChecked);
        else if (sender == GrpReservation) GrpReservationItems.Visibility = Vis(GrpReservation.IsChecked);
        else if (sender == GrpPaket) GrpPaketItems.Visibility = Vis(GrpPaket.IsChecked);
        else if (sender == GrpCompany) GrpCompanyItems.Visibility = Vis(GrpCompany.IsChecked);
        else if (sender == GrpUsers) GrpUsersItems.Visibility = Vis(GrpUsers.IsChecked);
        else if (sender == GrpErp) GrpErpItems.Visibility = Vis(GrpErp.IsChecked);
        else if (sender == GrpAccounting) GrpAccountingItems.Visibility = Vis(GrpAccounting.IsChecked);
        else if (sender == GrpOrders) GrpOrdersItems.Visibility = Vis(GrpOrders.IsChecked);
        else if (sender == GrpWaybills) GrpWaybillsItems.Visibility = Vis(GrpWaybills.IsChecked);
        else if (sender == GrpDepot) GrpDepotItems.Visibility = Vis(GrpDepot.IsChecked);
        else if (sender == GrpInvoices) GrpInvoicesItems.Visibility = Vis(GrpInvoices.IsChecked);
        else if (sender == GrpReports) GrpReportsItems.Visibility = Vis(GrpReports.IsChecked);
    }

    private void ListSearch_Changed(object sender, TextChangedEventArgs e)
    {
        // Pages without a grid, or whose grid has no ItemsSource yet, are ignored.
        var grid = CurrentGrid();
        if (grid?.ItemsSource == null) return;
        var view = CollectionViewSource.GetDefaultView(grid.ItemsSource);
        if (view == null) return;
        var q = ListSearchBox.Text?.Trim() ?? "";
        // Empty or whitespace-only text sets the filter to null, which removes filtering rather
        // than matching everything; e.g. " ank " is trimmed to "ank" and keeps a row whose Name is
        // "Bank".
        view.Filter = string.IsNullOrEmpty(q) ? null : new System.Predicate<object>(o => ItemMatches(o, q));
    }

    /// <summary>
    /// A row matches when any readable, non-indexed public property, turned into text, contains q
    /// case-insensitively; this reflection runs for every row on each text change.
    /// </summary>
    private static bool ItemMatches(object o, string q)
    {
        foreach (var p in o.GetType().GetProperties())
        {
            // Indexers would need arguments for GetValue, and write-only properties cannot be
            // read, so both are skipped.
            if (p.GetIndexParameters().Length != 0 || !p.CanRead) continue;
            object? v;
            // A getter that throws only skips that property instead of breaking the whole filter.
            try { v = p.GetValue(o); } catch { continue; }
            // Non-string values use ToString, so a decimal 12.5 matches "12"; null values give no
            // text and never match.
            var s = v as string ?? v?.ToString();
            if (!string.IsNullOrEmpty(s) && s.Contains(q, System.StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // ---------------- DIŞA AKTARMA ----------------
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // The export choices live in the button's context menu, opened here on a normal click and
        // anchored to the button; without a menu nothing happens.
        if (ExportButton.ContextMenu is { } cm) { cm.PlacementTarget = ExportButton; cm.IsOpen = true; }
    }

    private ReportTable? BuildTableFromGrid()
    {
        var grid = CurrentGrid();
        if (grid?.ItemsSource == null) return null;
        var tbl = new ReportTable { Title = PageTitle.Text, Subtitle = PageSubtitle.Text };
        var props = new System.Collections.Generic.List<string>();
        // Only bound columns with a non-empty binding path are exported, and props stays
        // index-aligned with tbl.Columns; widths are at least 60, so a 45-pixel column is exported
        // as 60.
        foreach (var col in grid.Columns)
            if (col is DataGridBoundColumn bound && bound.Binding is Binding b && !string.IsNullOrEmpty(b.Path?.Path))
            { tbl.Columns.Add(new ReportColumn(col.Header?.ToString() ?? "", System.Math.Max(60, col.ActualWidth))); props.Add(b.Path.Path); }
        // The binding path is looked up as a single property name, so a nested path such as "A.B"
        // finds no property and yields a null cell.
        foreach (var item in CollectionViewSource.GetDefaultView(grid.ItemsSource))
            tbl.Rows.Add(props.Select(p => item.GetType().GetProperty(p)?.GetValue(item)).ToArray());
        return tbl;
    }

    /// <summary>
    /// Each export rebuilds the table; when no grid applies, BuildTableFromGrid returns null and
    /// nothing is saved.
    /// </summary>
    private void ExportExcel_Click(object sender, RoutedEventArgs e) { if (BuildTableFromGrid() is { } t) Exporter.SaveExcel(t); }
    private void ExportCsv_Click(object sender, RoutedEventArgs e) { if (BuildTableFromGrid() is { } t) Exporter.SaveCsv(t); }
    private void ExportPdf_Click(object sender, RoutedEventArgs e) { if (BuildTableFromGrid() is { } t) Exporter.PrintPdf(t); }

    private void Theme_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes are ignored while _themeReady is false, and choosing the theme already
        // in use does nothing.
        if (!_themeReady) return;
        if (ThemeCombo.SelectedValue is AppTheme t && t != ThemeManager.Current)
        {
            ThemeManager.ChangeAndSave(t);
            // The new window is built after the theme is saved and becomes Application.MainWindow
            // before this one closes, so a window stays open through the swap.
            var win = new MainWindow(); Application.Current.MainWindow = win; win.Show(); Close();
        }
    }

    /// <summary>Aktif sayfanın kayıtlarını tutan tablo. Bool = kiracının kendi (CompanyDb) tablosu mu.</summary>
    private (string Table, bool TenantDb)? PageTable() => _current switch
    {
        Page.Branches => ("CompanyBranches", false),
        Page.Users => ("Users", false),
        Page.Roles => ("Roles", false),
        Page.TaxGroups => ("TaxGroups", true),
        Page.Categories => ("ProductCategories", true),
        Page.Products => ("Products", true),
        Page.Warehouses => ("Warehouses", true),
        Page.Customers => ("Customers", true),
        Page.CustomerGroups => ("CustomerGroups", true),
        Page.PriceLists => ("PriceLists", true),
        Page.CodeSeries => ("CodeSeries", true),
        Page.Zones => ("Zones", true),
        Page.Reyons => ("Reyons", true),
        Page.Banks => ("Banks", true),
        Page.BankAccounts => ("BankAccounts", true),
        Page.Pos => ("CreditCardPos", true),
        Page.CashRegisters => ("CashRegisters", true),
        Page.Kiosks => ("Kiosks", true),
        Page.MealVouchers => ("MealVouchers", true),
        Page.MealVoucherAccounts => ("MealVoucherAccounts", true),
        Page.ResTags => ("ReservationTags", true),
        Page.Couriers => ("Couriers", true),
        Page.Projects => ("Projects", true),
        Page.Personnel => ("Personnel", true),
        Page.ExpenseTypes => ("ExpenseTypes", true),
        _ => null
    };

    /// <summary>
    /// Covers exactly the pages mapped in PageTable; any other page yields null, which turns off
    /// search, export and delete.
    /// </summary>
    private DataGrid? CurrentGrid() => _current switch
    {
        Page.CodeSeries => CodeSeriesGrid,
        Page.Zones => ZonesGrid,
        Page.Reyons => ReyonsGrid,
        Page.Banks => BanksGrid,
        Page.BankAccounts => BankAccountsGrid,
        Page.Pos => PosGrid,
        Page.CashRegisters => CashRegistersGrid,
        Page.Kiosks => KiosksGrid,
        Page.MealVouchers => MealVouchersGrid,
        Page.MealVoucherAccounts => MealVoucherAccountsGrid,
        Page.ResTags => ResTagsGrid,
        Page.Couriers => CouriersGrid,
        Page.Projects => ProjectsGrid,
        Page.Personnel => PersonnelGrid,
        Page.ExpenseTypes => ExpenseTypesGrid,
        Page.Branches => BranchesGrid,
        Page.Users => UsersGrid,
        Page.Roles => RolesGrid,
        Page.TaxGroups => TaxGroupsGrid,
        Page.Categories => CategoriesGrid,
        Page.Products => ProductsGrid,
        Page.Warehouses => WarehousesGrid,
        Page.Customers => CustomersGrid,
        Page.CustomerGroups => CustomerGroupsGrid,
        Page.PriceLists => PriceListsGrid,
        _ => null
    };

    /// <summary>
    /// One button both soft-deletes and restores: it flips the selected record's IsDeleted flag
    /// after confirmation.
    /// </summary>
    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (!Session.IsSysAdmin) return; // yalnız sysadmin
        if (PageTable() is not { } map) return;
        // Rows that are not AuditableEntity are treated as no selection, since Id and IsDeleted
        // come from that type.
        var sel = CurrentGrid()?.SelectedItem as AuditableEntity;
        if (sel == null) { Dialog.Info("Önce bir kayıt seçin."); return; }

        bool newDeleted = !sel.IsDeleted;
        var word = newDeleted ? "silinsin (pasifleştirilsin)" : "geri alınsın";
        if (!Dialog.Confirm($"Seçili kayıt {word} mı?")) return;
        Safe(() =>
        {
            // TenantDb chooses the company database or the main connection; the connection is
            // disposed when the lambda ends, and ShowPage reloads the page so the grid shows the
            // new state.
            using var conn = map.TenantDb ? Database.OpenCompany() : Database.OpenConnection();
            Schema.SetDeleted(conn, map.Table, sel.Id, newDeleted, Session.CurrentUserId);
            ShowPage(_current);
        }, "Silme/geri alma");
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        // The session is cleared before the login window opens, so it starts without the previous
        // user's state.
        Session.Clear();
        var login = new LoginWindow(); Application.Current.MainWindow = login; login.Show();
        Close();
    }
}
