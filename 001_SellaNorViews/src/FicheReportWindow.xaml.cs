/*
 * Shows one branch's receipt rows and cancellation rows for a date range, with a text filter, a
 * summary line and export, in two grids that share one window. The constructor fills the branch
 * list. Once the window has loaded, it sets default dates and calls Load, which fetches both lists
 * from ReportService, filters them in memory and stores them in _fiches and _cancels.
 * UpdateSummary, Tab_Changed and BuildTable read those stored lists and never query again, so
 * totals and exported rows reflect the last Load. BuildTable picks its layout from whichever tab
 * is checked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>Fiş / Adisyon ve iptal raporu.</summary>
public partial class FicheReportWindow : Window
{
    /// <summary>
    /// Each Load replaces these lists whole; the summary and export paths only read them.
    /// </summary>
    private readonly ReportService _reports = new();
    private List<FicheReportRow> _fiches = new();
    private List<CancelReportRow> _cancels = new();

    public FicheReportWindow() : this(null) { }

    public FicheReportWindow(int? branchId, DateTime? from = null, DateTime? to = null)
    {
        InitializeComponent();
        var companyId = Session.CurrentCompany?.Id ?? 0;
        var branches = new BranchService().GetByCompany(companyId)
            .Select(b => new ComboItem(b.Id, b.Name)).ToList();
        BranchCombo.ItemsSource = branches;
        // Branch choice falls back from the argument to the session branch to the first listed
        // branch; if all are absent nothing is selected and Load warns.
        BranchCombo.SelectedValue = branchId ?? Session.CurrentBranch?.Id ?? branches.FirstOrDefault()?.Value;
        Loaded += (_, _) =>
        {
            // With no arguments the range defaults to the week ending today.
            FromBox.SelectedDate = from ?? DateTime.Today.AddDays(-7);
            ToBox.SelectedDate = to ?? DateTime.Today;
            Load();
        };
    }

    private void Load()
    {
        try
        {
            int branchId;
            // Only an int selected value passes; otherwise the method returns before querying and
            // leaves the grids showing their previous rows.
            if (BranchCombo.SelectedValue is int b) branchId = b;
            else { Dialog.Warn("Şube seçin."); return; }
            var from = FromBox.SelectedDate ?? DateTime.Today;
            var to = ToBox.SelectedDate ?? DateTime.Today;
            // A reversed range is swapped, so picking the 10th as start and the 3rd as end queries
            // the 3rd through the 10th.
            if (to < from) (from, to) = (to, from);
            var q = (SearchBox.Text ?? "").Trim();
            _fiches = _reports.GetFicheReport(branchId, from, to);
            _cancels = _reports.GetCancellationReport(branchId, from, to);
            // Filtering runs after both fetches, so a blank or whitespace-only search keeps every
            // row.
            if (q.Length > 0)
            {
                _fiches = _fiches.Where(f => Match(q, f.FicheCode, f.OrderCode, f.WaiterName, f.CashierName, f.CustomerName, f.TableCodes)).ToList();
                _cancels = _cancels.Where(c => Match(q, c.OrderCode, c.ProductName, c.Reason, c.CancelledByName, c.TableCodes)).ToList();
            }
            FichesGrid.ItemsSource = _fiches;
            CancelsGrid.ItemsSource = _cancels;
            UpdateSummary();
        }
        catch (Exception ex)
        {
            Dialog.Error(ex.Message);
        }
    }

    /// <summary>
    /// Null or empty fields are skipped; a row matches when any remaining field contains the query,
    /// ignoring case under ordinal comparison.
    /// </summary>
    private static bool Match(string q, params string?[] fields)
        => fields.Any(f => !string.IsNullOrEmpty(f) && f.Contains(q, StringComparison.OrdinalIgnoreCase));

    private void UpdateSummary()
    {
        if (TabCancels.IsChecked == true)
        {
            var tot = _cancels.Sum(c => c.Amount);
            // Dispositions are compared as exact strings, so a row with any other value is counted
            // in neither the fire nor the return-to-stock figure.
            var fire = _cancels.Count(c => c.Disposition == "Fire");
            SummaryText.Text = $"İptal satırı: {_cancels.Count}  ·  Toplam iptal tutarı: {tot:N2} ₺  ·  Fire: {fire}  ·  Stoğa iade: {_cancels.Count(c => c.Disposition == "Stoğa İade")}";
        }
        else
        {
            var ciro = _fiches.Sum(f => f.Total);
            var ind = _fiches.Sum(f => f.Discount);
            var ikram = _fiches.Sum(f => f.Treat);
            SummaryText.Text = $"Fiş: {_fiches.Count}  ·  Ciro: {ciro:N2} ₺  ·  İndirim: {ind:N2} ₺  ·  İkram: {ikram:N2} ₺";
        }
    }

    private void Tab_Changed(object sender, RoutedEventArgs e)
    {
        // Returns while the grid field is still null, as when the event fires before the grids
        // exist.
        if (FichesGrid == null) return;
        var cancels = TabCancels.IsChecked == true;
        FichesGrid.Visibility = cancels ? Visibility.Collapsed : Visibility.Visible;
        CancelsGrid.Visibility = cancels ? Visibility.Visible : Visibility.Collapsed;
        UpdateSummary();
    }

    private ReportTable BuildTable()
    {
        // The subtitle reads the controls' current values, so it can differ from the rows if the
        // filters changed without pressing Show.
        var subtitle = $"{(BranchCombo.SelectedItem as ComboItem)?.Text} · {FromBox.SelectedDate:dd.MM.yyyy} - {ToBox.SelectedDate:dd.MM.yyyy}";
        if (TabCancels.IsChecked == true)
        {
            var t = new ReportTable
            {
                Title = "İptal Raporu",
                Subtitle = subtitle,
                Columns =
                {
                    new("Tarih", 120), new("Adisyon", 90), new("Masa", 80), new("Ürün", 180),
                    new("Miktar", 70, right: true, format: "0.##"), new("Tutar", 90, right: true),
                    new("Sebep", 160), new("İptal Eden", 120), new("Akıbet", 100)
                }
            };
            foreach (var c in _cancels)
                t.Rows.Add(new object?[] { c.DateText, c.OrderCode, c.TableCodes, c.ProductName, c.Qty, c.Amount, c.Reason, c.CancelledByName, c.Disposition });
            // Footer cells line up with the columns by position; null leaves the quantity column
            // untotalled and only the amount is summed.
            t.Footer = new object?[] { "TOPLAM", "", "", "", null, _cancels.Sum(x => x.Amount), "", "", "" };
            return t;
        }
        else
        {
            var t = new ReportTable
            {
                Title = "Fiş / Adisyon Raporu",
                Subtitle = subtitle,
                Columns =
                {
                    new("Fiş No", 90), new("Adisyon", 90), new("Tarih", 120), new("Şube", 100), new("Lokasyon", 100), new("Masa", 80),
                    new("Garson", 110), new("Kasiyer", 110), new("Müşteri", 110), new("İndirim", 80, right: true), new("İkram", 80, right: true),
                    new("Ödeme", 150), new("Tutar", 90, right: true), new("Durum", 70)
                }
            };
            foreach (var f in _fiches)
                t.Rows.Add(new object?[] { f.FicheCode, f.OrderCode, f.DateText, f.BranchName, f.ZoneName, f.TableCodes, f.WaiterName, f.CashierName, f.CustomerName, f.Discount, f.Treat, f.Payments, f.Total, f.StatusText });
            // The discount, treat and total sums sit at positions 10, 11 and 13 to match their
            // columns.
            t.Footer = new object?[] { "TOPLAM", "", "", "", "", "", "", "", "", _fiches.Sum(x => x.Discount), _fiches.Sum(x => x.Treat), "", _fiches.Sum(x => x.Total), "" };
            return t;
        }
    }

    private void Show_Click(object sender, RoutedEventArgs e) => Load();
    private void Excel_Click(object sender, RoutedEventArgs e) => Exporter.SaveExcel(BuildTable());
    private void Csv_Click(object sender, RoutedEventArgs e) => Exporter.SaveCsv(BuildTable());
    private void Pdf_Click(object sender, RoutedEventArgs e) => Exporter.PrintPdf(BuildTable());
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the button is still pressed, since it works only with the
        // left button held down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
