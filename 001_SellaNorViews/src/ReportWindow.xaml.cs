/*
 * Shows a general report. The caller chooses which filter panels appear through option flags and
 * supplies a builder that turns a ReportFilter into a ReportTable. When the window loads, and on
 * each Show click, ReadFilter collects the visible filters, Build runs the builder, and Render
 * rebuilds the grid columns, formatted rows, record count and footer. The last rendered table is
 * kept for CSV, Excel and PDF export, so an export reflects the last shown result, not filter
 * edits made after it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>
/// Genel rapor penceresi: üstte esnek filtreler, göstergeyi doldur, satırları listele,
/// altta CSV / Excel / PDF dışa aktarma, en altta toplam.
/// </summary>
public partial class ReportWindow : Window
{
    private readonly ReportFilterOptions _opts;
    private readonly Func<ReportFilter, ReportTable> _builder;
    /// <summary>
    /// Stays null until the first render; the export handlers do nothing while it is null.
    /// </summary>
    private ReportTable? _table;

    public ReportWindow(string title, ReportFilterOptions opts, Func<ReportFilter, ReportTable> builder)
    {
        InitializeComponent();
        _opts = opts;
        _builder = builder;
        TitleText.Text = title;
        SetupFilters();
        Loaded += (_, _) => Render(Build());
    }

    /// <summary>
    /// Each flag is tested on its own, so any mix of filter panels can be shown.
    /// </summary>
    private bool Has(ReportFilterOptions o) => _opts.HasFlag(o);

    private void SetupFilters()
    {
        DateFromPanel.Visibility = DateToPanel.Visibility = Has(ReportFilterOptions.DateRange) ? Visibility.Visible : Visibility.Collapsed;
        CustomerPanel.Visibility = Has(ReportFilterOptions.Customer) ? Visibility.Visible : Visibility.Collapsed;
        BranchPanel.Visibility = Has(ReportFilterOptions.Branch) ? Visibility.Visible : Visibility.Collapsed;
        WarehousePanel.Visibility = Has(ReportFilterOptions.Warehouse) ? Visibility.Visible : Visibility.Collapsed;
        SearchPanel.Visibility = Has(ReportFilterOptions.Search) ? Visibility.Visible : Visibility.Collapsed;

        if (Has(ReportFilterOptions.DateRange))
        {
            // The date range defaults to the last 30 days up to today.
            DateFrom.SelectedDate = DateTime.Today.AddDays(-30);
            DateTo.SelectedDate = DateTime.Today;
        }
        if (Has(ReportFilterOptions.Customer))
        {
            // Id 0 stands for "all"; ReadFilter turns any id of 0 or below into null.
            var items = new List<ComboItem> { new(0, "(Tümü)") };
            items.AddRange(new CustomerService().GetAll().Select(c => new ComboItem(c.Id, c.Name)));
            CustomerCombo.ItemsSource = items;
            CustomerCombo.SelectedIndex = 0;
        }
        if (Has(ReportFilterOptions.Branch))
        {
            var items = new List<ComboItem> { new(0, "(Tümü)") };
            var co = Session.CurrentCompany;
            // Without a current company, only the "all" entry is offered.
            if (co != null) items.AddRange(new BranchService().GetByCompany(co.Id).Select(b => new ComboItem(b.Id, b.Name)));
            BranchCombo.ItemsSource = items;
            // Preselects the session's branch, or "all" when no branch is set.
            BranchCombo.SelectedValue = Session.CurrentBranch?.Id ?? 0;
        }
        if (Has(ReportFilterOptions.Warehouse))
        {
            var items = new List<ComboItem> { new(0, "(Tümü)") };
            items.AddRange(new WarehouseService().GetAll().Select(w => new ComboItem(w.Id, w.Name)));
            WarehouseCombo.ItemsSource = items;
            WarehouseCombo.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Hidden filters always give null, so the builder only sees constraints the user could
    /// actually set; search text is trimmed.
    /// </summary>
    private ReportFilter ReadFilter() => new()
    {
        From = Has(ReportFilterOptions.DateRange) ? DateFrom.SelectedDate : null,
        To = Has(ReportFilterOptions.DateRange) ? DateTo.SelectedDate : null,
        CustomerId = Has(ReportFilterOptions.Customer) && CustomerCombo.SelectedValue is int c && c > 0 ? c : null,
        BranchId = Has(ReportFilterOptions.Branch) && BranchCombo.SelectedValue is int b && b > 0 ? b : null,
        WarehouseId = Has(ReportFilterOptions.Warehouse) && WarehouseCombo.SelectedValue is int w && w > 0 ? w : null,
        Search = Has(ReportFilterOptions.Search) ? SearchBox.Text?.Trim() : null,
    };

    private ReportTable Build()
    {
        // A builder exception is shown in an error dialog, and an empty table carrying the window
        // title is rendered instead, which clears the grid rather than leaving old rows on screen.
        try { return _builder(ReadFilter()); }
        catch (Exception ex) { Dialog.Error(ex.Message, "Rapor Hatası"); return new ReportTable { Title = TitleText.Text }; }
    }

    private void Render(ReportTable table)
    {
        _table = table;
        SubText.Text = table.Subtitle ?? "";

        // Columns are rebuilt on every render because each table brings its own column set.
        Grid.Columns.Clear();
        for (int i = 0; i < table.Columns.Count; i++)
        {
            var col = table.Columns[i];
            var c = new DataGridTextColumn
            {
                Header = col.Header,
                Binding = new System.Windows.Data.Binding($"[{i}]"),
                Width = new DataGridLength(col.Width),
            };
            if (col.Numeric)
            {
                var style = new Style(typeof(TextBlock));
                style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                c.ElementStyle = style;
            }
            Grid.Columns.Add(c);
        }

        // Every row is padded or cut to the column count: with 3 columns, a 2-value row gets its
        // third cell from Exporter.Format(null, column), and extra values are dropped.
        var rows = table.Rows.Select(r => table.Columns
            .Select((c, i) => Exporter.Format(i < r.Length ? r[i] : null, c)).ToArray()).ToList();
        Grid.ItemsSource = rows;
        CountText.Text = $"{table.Rows.Count} kayıt";

        FooterPanel.Children.Clear();
        if (table.Footer != null)
        {
            FooterBar.Visibility = Visibility.Visible;
            for (int i = 0; i < table.Columns.Count; i++)
            {
                // Footer cells that are null or past the end of the footer array are skipped, so
                // only the columns that carry totals show up.
                if (i >= table.Footer.Length || table.Footer[i] == null) continue;
                var col = table.Columns[i];
                var val = Exporter.Format(table.Footer[i], col);
                // Numeric totals are labelled with their column header, as "Header: value"; other
                // cells show the value alone.
                string text = col.Numeric ? $"{col.Header}: {val}" : val;
                FooterPanel.Children.Add(new TextBlock
                {
                    Text = text,
                    FontWeight = FontWeights.Bold,
                    FontSize = 14,
                    Margin = new Thickness(0, 0, 22, 0),
                    Foreground = (Brush)FindResource("TextBrush"),
                });
            }
        }
        else FooterBar.Visibility = Visibility.Collapsed;
    }

    private void Show_Click(object sender, RoutedEventArgs e) => Render(Build());
    /// <summary>
    /// Exports use the stored table rather than re-running the builder.
    /// </summary>
    private void Csv_Click(object sender, RoutedEventArgs e) { if (_table != null) Exporter.SaveCsv(_table); }
    private void Excel_Click(object sender, RoutedEventArgs e) { if (_table != null) Exporter.SaveExcel(_table); }
    private void Pdf_Click(object sender, RoutedEventArgs e) { if (_table != null) Exporter.PrintPdf(_table); }
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
}
