/*
 * Shows a table report in one of two views. The live view gives each table's current state and
 * open-ticket amount. The history view gives per-table figures over a date range. The constructor
 * fills the branch list. On Loaded the window sets the default range, fills the zones for the
 * selected branch and calls Load. Load reads the branch, zone and tab, fetches rows from the
 * report service into `_live` or `_hist`, binds the matching grid and writes a summary line. The
 * export buttons build a `ReportTable` from the list the last Load filled, but take the scope and
 * date subtitle from the current controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>
    /// Masa rapor penceresi:
    ///   A) Anlık Durum – Lokasyon / Masa / Kişilik / Durum / Açık Adisyon / Açılış /
    ///      Süre / Kişi / Tutar / Garson
    ///   B) Geçmiş Performans – Lokasyon / Masa / Kişilik / Adisyon Sayısı / Ciro /
    ///      Ortalama Fiş / Kişi / İptal / Koltuk Başı Ciro / Son Kullanım
    /// Hazırlanan rapor Excel'e veya PDF'e aktarılabilir.
    /// </summary>
    public partial class MasaRaporWindow : Window
    {
        private readonly ReportService _reports = new();
        /// <summary>
        /// Rows from the last live load; `BuildTable` exports from this list, not from the grid.
        /// </summary>
        private List<TableLiveRow> _live = new();
        /// <summary>
        /// Rows from the last history load, read the same way by `BuildTable`.
        /// </summary>
        private List<TableHistoryRow> _hist = new();

        public MasaRaporWindow()
        {
            InitializeComponent();

            // With no current company, id 0 is passed to `GetByCompany`.
            int companyId = Session.CurrentCompany?.Id ?? 0;
            // Id 0 is the all-branches entry; `Load` and `ReloadZones` turn any non-positive
            // selection into a null branch filter.
            var branches = new List<ComboItem> { new(0, "Tüm Şubeler") };
            branches.AddRange(new BranchService().GetByCompany(companyId).Select(b => new ComboItem(b.Id, b.Name)));
            BranchCombo.ItemsSource = branches;
            // Falls back to 0 (all branches) when the session has no current branch;
            // `Branch_Changed` raised here skips `ReloadZones` because the window is not yet
            // loaded.
            BranchCombo.SelectedValue = Session.CurrentBranch?.Id ?? 0;

            // Geçmiş aralığı varsayılan olarak son 7 gün – bugün.
            Loaded += (_, _) =>
            {
                FromBox.SelectedDate = DateTime.Today.AddDays(-7);
                ToBox.SelectedDate = DateTime.Today;
                // Zones are filled here because `Branch_Changed` ignores changes until the window
                // is loaded.
                ReloadZones();
                Load();
            };
        }

        private void ReloadZones()
        {
            int? branchId = BranchCombo.SelectedValue is int b && b > 0 ? b : null;
            var zones = new List<ComboItem> { new(0, "Tüm Lokasyonlar") };
            // Offers only active zones, and only those of the chosen branch unless all branches is
            // selected.
            zones.AddRange(new ZoneService().GetAll()
                .Where(z => z.IsActive && (branchId == null || z.BranchId == branchId))
                .Select(z => new ComboItem(z.Id, z.Name)));
            ZoneCombo.ItemsSource = zones;
            // Resets to all zones after every rebuild, so a zone from the previous branch is never
            // left selected.
            ZoneCombo.SelectedValue = 0;
        }

        private void Load()
        {
            try
            {
                int? branchId = BranchCombo.SelectedValue is int b && b > 0 ? b : null;
                int? zoneId = ZoneCombo.SelectedValue is int z && z > 0 ? z : null;

                // `IsChecked` is a nullable bool; only true selects the history view, while false
                // or null falls to the live view.
                if (TabHistory.IsChecked == true)
                {
                    // Geçmiş Performans – seçilen aralıkta her masanın kullanım sayısı,
                    // ciro, ortalama fiş, kişi, iptal, koltuk başı ciro, son kullanım.
                    var from = FromBox.SelectedDate ?? DateTime.Today;
                    var to = ToBox.SelectedDate ?? DateTime.Today;
                    // A reversed range is swapped rather than rejected, so a From date five days
                    // after To yields the same five-day span in order.
                    if (to < from) (from, to) = (to, from);
                    _hist = _reports.GetTableHistory(branchId, zoneId, from, to);
                    HistoryGrid.ItemsSource = _hist;
                    decimal rev = _hist.Sum(x => x.Revenue);
                    int cnt = _hist.Sum(x => x.AdisyonCount);
                    // The average ticket is total revenue divided by total ticket count, or 0 when
                    // there are no tickets; for example, 1500 over 6 tickets shows 250.00.
                    SummaryText.Text =
                        $"Masa: {_hist.Count}  ·  Toplam adisyon (devir): {cnt}  ·  Toplam ciro: {rev:N2} ₺  ·  Ort. fiş: {(cnt > 0 ? rev / cnt : 0):N2} ₺";
                }
                else
                {
                    // Anlık Durum – masaların o anki doluluk durumu ve açık adisyon tutarı.
                    _live = _reports.GetTableLiveStatus(branchId, zoneId);
                    LiveGrid.ItemsSource = _live;

                    // States are matched as exact strings; a row with any other `State` is counted
                    // in the table total but in none of the three counts.
                    int dolu = _live.Count(x => x.State == "Dolu");
                    int bos = _live.Count(x => x.State == "Boş");
                    int rezerve = _live.Count(x => x.State == "Rezerve");
                    // Only occupied tables add to the open-ticket amount, matching the Tutar
                    // column in the export.
                    decimal tutar = _live.Where(x => x.State == "Dolu").Sum(x => x.Total);
                    SummaryText.Text =
                        $"Masa: {_live.Count}  ·  🔴 Dolu: {dolu}  ·  🟢 Boş: {bos}  ·  🟠 Rezerve: {rezerve}  ·  Açık adisyon tutarı: {tutar:N2} ₺";
                }
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void Tab_Changed(object sender, RoutedEventArgs e)
        {
            // Returns early while `LiveGrid` is still null, as when a tab is checked during
            // `InitializeComponent`.
            if (LiveGrid == null) return;

            var isHistory = TabHistory.IsChecked == true;

            LiveGrid.Visibility = isHistory ? Visibility.Collapsed : Visibility.Visible;
            HistoryGrid.Visibility = isHistory ? Visibility.Visible : Visibility.Collapsed;
            // The date range panel is visible only in the history view.
            RangePanel.Visibility = isHistory ? Visibility.Visible : Visibility.Collapsed;

            // Each tab switch reloads, so the grid being shown always holds data for the current
            // tab.
            Load();
        }

        private ReportTable BuildTable()
        {
            bool isHistory = TabHistory.IsChecked == true;
            // The scope is built from the current selections, for example "Tüm Şubeler · Tüm
            // Lokasyonlar"; a missing selection leaves its part empty.
            string scope = (BranchCombo.SelectedItem as ComboItem)?.Text + " · " + (ZoneCombo.SelectedItem as ComboItem)?.Text;

            if (isHistory)
            {
                // The subtitle dates come from the date boxes at export time and appear empty when
                // a box has no date; unlike `Load`, a reversed range is not swapped here.
                var table = new ReportTable
                {
                    Title = "Masa Geçmiş Performans Raporu",
                    Subtitle = $"{scope} · {FromBox.SelectedDate:dd.MM.yyyy} - {ToBox.SelectedDate:dd.MM.yyyy}",
                    Columns =
                    {
                        new ReportColumn("Lokasyon", 120, false, null),
                        new ReportColumn("Masa", 80, false, null),
                        new ReportColumn("Kişilik", 60, true, "0"),
                        new ReportColumn("Adisyon", 80, true, "0"),
                        new ReportColumn("Ciro", 100, true, null),
                        new ReportColumn("Ort. Fiş", 90, true, null),
                        new ReportColumn("Kişi", 60, true, "0"),
                        new ReportColumn("İptal", 60, true, "0"),
                        new ReportColumn("Koltuk Başı", 100, true, null),
                        new ReportColumn("Son Kullanım", 130, false, null)
                    }
                };
                foreach (var r in _hist)
                    table.Rows.Add(new object[]
                    {
                        r.ZoneName, r.TableCode, r.Seats, r.AdisyonCount, r.Revenue,
                        r.AvgTicket, r.Covers, r.CancelCount, r.RevenuePerSeat, r.LastUsedText
                    });
                // The footer lines up with the ten columns; seat count, average ticket and
                // per-seat revenue get null instead of a sum.
                table.Footer = new object[]
                {
                    "TOPLAM", "", null,
                    _hist.Sum(x => x.AdisyonCount),
                    _hist.Sum(x => x.Revenue),
                    null,
                    _hist.Sum(x => x.Covers),
                    _hist.Sum(x => x.CancelCount),
                    null, ""
                };
                return table;
            }

            // The live table has no footer row.
            var live = new ReportTable
            {
                Title = "Masa Anlık Durum Raporu",
                Subtitle = $"{scope} · {DateTime.Now:dd.MM.yyyy HH:mm}",
                Columns =
                {
                    new ReportColumn("Lokasyon", 110, false, null),
                    new ReportColumn("Masa", 80, false, null),
                    new ReportColumn("Kişilik", 60, true, "0"),
                    new ReportColumn("Durum", 80, false, null),
                    new ReportColumn("Açık Adisyon", 100, false, null),
                    new ReportColumn("Açılış", 90, false, null),
                    new ReportColumn("Süre", 80, false, null),
                    new ReportColumn("Kişi", 50, true, "0"),
                    new ReportColumn("Tutar", 100, true, null),
                    new ReportColumn("Garson", 110, false, null)
                }
            };
            foreach (var r in _live)
                live.Rows.Add(new object[]
                {
                    r.ZoneName, r.TableCode, r.Seats, r.State, r.OrderCode, r.OpenedText, r.DurationText,
                    r.Covers == 0 ? null : (object)r.Covers,
                    r.State == "Dolu" ? (object)r.Total : null,
                    r.WaiterName
                });
            return live;
        }

        private void Branch_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Refreshes only the zone list; the report itself is reloaded by Show or a tab switch.
            if (IsLoaded) ReloadZones();
        }

        private void Show_Click(object sender, RoutedEventArgs e) => Load();

        /// <summary>
        /// Exports the rows from the last Load, even if the filters changed since then.
        /// </summary>
        private void Excel_Click(object sender, RoutedEventArgs e) => Exporter.SaveExcel(BuildTable());

        private void Pdf_Click(object sender, RoutedEventArgs e) => Exporter.PrintPdf(BuildTable());

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Lets the custom header drag the window while the left button is held.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        }
    }
}
