/*
 * Lets an administrator pick a CSV file, preview its rows as validated against chosen defaults,
 * and import the valid ones. The constructor fills each combo with a leading 0 entry, which Val
 * turns into null. Picking a file runs Validate, which parses it through the service with the
 * options from BuildOptions. Validate keeps the rows in _rows, fills the grid and summary, and
 * enables Import. Import_Click sends those same rows to the service, so importing depends on a
 * prior successful Validate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

public partial class CsvImportWindow
{
    /// <summary>
    /// Set only by PickFile_Click; Validate refuses to run while this is null or empty.
    /// </summary>
    private string? _filePath;
    private readonly CsvImportService _service = new();
    /// <summary>
    /// Holds the rows from the last Validate. Import_Click passes them on without calling
    /// BuildOptions again, so combo changes made after validating reach the import only through a
    /// new Validate.
    /// </summary>
    private List<CsvProductRow> _rows = new();

    public CsvImportWindow()
    {
        InitializeComponent();
        // For non-admins the warning shows and the close waits for Loaded. The early return leaves
        // every combo unfilled.
        if (!Session.IsSysAdmin) { Dialog.Warn("Toplu içe aktarım yalnızca yöneticiler içindir.", "Yetki"); Loaded += (_, __) => Close(); return; }

        // WithNone puts a 0 "(yok)" item first, and that is the item selected at the end of the
        // constructor.
        UnitCombo.ItemsSource = WithNone(new MainUnitService().GetAll(false).Select(u => new ComboItem(u.Id, u.Display)));
        SalesTaxCombo.ItemsSource = WithNone(new TaxGroupService().GetAll(false).Select(t => new ComboItem(t.Id, t.Display)));
        CurrencyCombo.ItemsSource = WithNone(new CurrencyService().GetAll().Select(c => new ComboItem(c.Id, c.Code)));
        var scopes = new List<ComboItem> { new(0, "Genel (tüm şubeler)") };
        scopes.AddRange(new BranchService().GetByCompany(Session.CurrentCompany?.Id ?? 0, false).Select(b => new ComboItem(b.Id, b.Display)));
        ScopeCombo.ItemsSource = scopes;

        // Selecting 0 everywhere makes every default start as none. For ScopeCombo, 0 is the
        // all-branches entry, so TargetBranchId starts as null.
        UnitCombo.SelectedValue = 0; SalesTaxCombo.SelectedValue = 0; CurrencyCombo.SelectedValue = 0; ScopeCombo.SelectedValue = 0;
    }

    private static List<ComboItem> WithNone(IEnumerable<ComboItem> items)
    {
        var list = new List<ComboItem> { new(0, "(yok)") }; list.AddRange(items); return list;
    }

    private CsvImportOptions BuildOptions() => new()
    {
        DefaultUnitId = Val(UnitCombo),
        DefaultSalesTaxId = Val(SalesTaxCombo),
        DefaultPurchaseTaxId = Val(SalesTaxCombo),
        DefaultReturnTaxId = Val(SalesTaxCombo),
        DefaultCurrencyId = Val(CurrencyCombo),
        TargetBranchId = Val(ScopeCombo),
        UpdateExisting = UpdateExistingCheck.IsChecked == true
    };
    /// <summary>
    /// Returns the selected id only when it is a positive int. The 0 placeholder or an empty
    /// selection gives null, for example scope 0 gives TargetBranchId = null.
    /// </summary>
    private static int? Val(System.Windows.Controls.ComboBox c) => c.SelectedValue is int i && i > 0 ? i : null;

    private void PickFile_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "CSV Dosyası Seç", Filter = "CSV Dosyaları|*.csv|Tüm Dosyalar|*.*" };
        // A chosen file is validated at once, so the preview fills without pressing the Validate
        // button.
        if (dlg.ShowDialog() == true) { _filePath = dlg.FileName; FileText.Text = _filePath; Validate(); }
    }

    private void DownloadSample_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Title = "Örnek CSV", Filter = "CSV|*.csv", FileName = "stok_ornek.csv" };
        if (dlg.ShowDialog() == true)
        {
            // UTF8Encoding(true) writes a byte order mark before the sample text. Any write error
            // is shown in a dialog instead of being thrown.
            try { System.IO.File.WriteAllText(dlg.FileName, _service.BuildSample(), new System.Text.UTF8Encoding(true)); Dialog.Info("Örnek CSV kaydedildi.", "Bilgi"); }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }
    }

    private void Validate_Click(object sender, System.Windows.RoutedEventArgs e) => Validate();

    private void Validate()
    {
        if (string.IsNullOrEmpty(_filePath)) { Dialog.Info("Önce bir CSV dosyası seçin.", "Uyarı"); return; }
        try
        {
            _rows = _service.ParseAndValidate(_filePath, BuildOptions());
            // Clearing ItemsSource first makes the grid drop its previous binding before it shows
            // the new rows.
            PreviewGrid.ItemsSource = null;
            PreviewGrid.ItemsSource = _rows;
            var valid = _rows.Count(r => r.IsValid);
            // Example: 10 rows, 7 of them valid and 2 of those already in the database, give 5 to
            // add, 2 to update and 3 with errors.
            var newCount = _rows.Count(r => r.IsValid && !r.ExistsInDb);
            var exist = _rows.Count(r => r.IsValid && r.ExistsInDb);
            var invalid = _rows.Count - valid;
            SummaryText.Text = $"Toplam {_rows.Count} · {newCount} eklenecek · {exist} güncellenecek · {invalid} hatalı";
            // Import stays disabled unless at least one row is valid. A parse exception clears the
            // previous rows and disables Import.
            ImportButton.IsEnabled = valid > 0;
        }
        catch (Exception ex)
        {
            _rows = new(); PreviewGrid.ItemsSource = null; SummaryText.Text = string.Empty; ImportButton.IsEnabled = false;
            Dialog.Error("CSV okunamadı: " + ex.Message, "Hata");
        }
    }

    private void Import_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var valid = _rows.Count(r => r.IsValid);
        // Nothing happens when no row is valid, for example if the handler fires after a failed
        // parse emptied _rows.
        if (valid == 0) return;
        if (!Dialog.Confirm($"{valid} geçerli satır aktarılsın mı? (Hatalı satırlar atlanır)", "Onay")) return;

        try
        {
            // Disabled for the duration of the import. It is turned back on only when an exception
            // occurs; on success the window closes instead.
            ImportButton.IsEnabled = false;
            var result = _service.Import(_rows, Session.CurrentUserId);
            var msg = $"Aktarım tamamlandı.\n\nEklenen: {result.Created}\nGüncellenen: {result.Updated}\nBaşarısız: {result.Failed}";
            // The message lists at most the first 15 errors.
            if (result.Errors.Count > 0) msg += "\n\nHatalar:\n" + string.Join("\n", result.Errors.Take(15));
            if (result.Failed > 0) Dialog.Warn(msg, "Sonuç"); else Dialog.Info(msg, "Sonuç");
            // DialogResult true tells the caller that an import ran, even when some rows failed.
            DialogResult = true; Close();
        }
        catch (Exception ex) { Dialog.Error("Aktarım hatası: " + ex.Message, "Hata"); ImportButton.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) { DialogResult = false; Close(); }
    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
}
