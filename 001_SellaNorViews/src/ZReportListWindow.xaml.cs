/*
 * Lists Z (end-of-day) reports filtered by branch, kiosk and date range, with totals, export and
 * drill-down. The constructor fills both filter combos and uses 0 as the "all" entry. Once the
 * window loads, a default range is set and the first query runs. Load keeps its result in _rows,
 * which BuildTable turns into the table for the Excel, CSV and PDF exporters. Exports therefore
 * show the last loaded list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>Z (gün sonu) rapor listesi. Çift tık: o günün/aralığın FİŞ'lerini açar.</summary>
    public partial class ZReportListWindow : Window
    {
        private readonly ReportService _reports = new();
        /// <summary>
        /// Last query result, shared by the grid, the summary line and BuildTable.
        /// </summary>
        private List<ZReportRow> _rows = new();

        public ZReportListWindow()
        {
            InitializeComponent();

            int companyId = Session.CurrentCompany?.Id ?? 0;
            var branches = new List<ComboItem> { new(0, "Tüm Şubeler") };
            branches.AddRange(new BranchService().GetByCompany(companyId).Select(b => new ComboItem(b.Id, b.Name)));
            BranchCombo.ItemsSource = branches;
            BranchCombo.SelectedValue = Session.CurrentBranch?.Id ?? 0;

            var kioskNos = new SellaNor.Services.KioskService().GetAll()
                .Select(k => k.No).Distinct().OrderBy(n => n).ToList();
            // The current kiosk number is added if no kiosk record has it, so it is always
            // offered.
            if (!kioskNos.Contains(Session.CurrentKioskNo)) kioskNos.Add(Session.CurrentKioskNo);
            var kiosks = new List<ComboItem> { new(0, "Tüm KIOSK'lar") };
            kiosks.AddRange(kioskNos.OrderBy(n => n).Select(n => new ComboItem(n, "#" + n)));
            KioskCombo.ItemsSource = kiosks;
            KioskCombo.SelectedValue = 0;

            Loaded += (_, _) =>
            {
                // The default range runs from 30 days before today through today.
                FromBox.SelectedDate = DateTime.Today.AddDays(-30);
                ToBox.SelectedDate = DateTime.Today;
                Load();
            };
        }

        private void Load()
        {
            try
            {
                // Missing dates default to today. A reversed range is swapped, so from is never
                // after to.
                var from = FromBox.SelectedDate ?? DateTime.Today;
                var to = ToBox.SelectedDate ?? DateTime.Today;
                if (to < from) (from, to) = (to, from);
                // The "all" entry (0) or a non-int selection is sent as null instead of an id.
                int? branchId = BranchCombo.SelectedValue is int b && b > 0 ? b : (int?)null;
                int? kioskNo = KioskCombo.SelectedValue is int k && k > 0 ? k : (int?)null;

                _rows = _reports.GetZReportList(branchId, kioskNo, from, to);
                ZGrid.ItemsSource = _rows;

                decimal total = _rows.Sum(z => z.SalesTotal);
                int fis = _rows.Sum(z => z.FisCount);
                SummaryText.Text = $"Z sayısı: {_rows.Count}  ·  Toplam satış: {total:N2} ₺  ·  Toplam fiş: {fis}" +
                                   $"   —   💡 Bir Z satırına ÇİFT TIKLAYIN: o günün tüm fiş/iptal hareketleri açılır.";
            }
            catch (Exception ex) { Dialog.Error(ex.Message); }
        }

        private ReportTable BuildTable()
        {
            string kiosk = (KioskCombo.SelectedItem as ComboItem)?.Text ?? "";
            // Missing combo selections show as empty text in the subtitle.
            string subtitle = $"{((BranchCombo.SelectedItem as ComboItem)?.Text ?? "")} · {kiosk} · {FromBox.SelectedDate:dd.MM.yyyy} - {ToBox.SelectedDate:dd.MM.yyyy}";
            var t = new ReportTable
            {
                Title = "Z (Gün Sonu) Raporları",
                Subtitle = subtitle,
                Columns =
                {
                    new ReportColumn("Tarih", 100, false, null),
                    new ReportColumn("Şube", 150, false, null),
                    new ReportColumn("KIOSK", 70, false, null),
                    new ReportColumn("Fiş Adedi", 90, true, "0"),
                    new ReportColumn("Satış Toplamı", 120, true, null),
                    new ReportColumn("Alınma", 130, false, null),
                    new ReportColumn("Alan", 140, false, null)
                }
            };
            // Each row's values must follow the column order above. The footer puts the fiche and
            // sales sums in the same positions.
            foreach (var z in _rows)
                t.Rows.Add(new object[] { z.DateText, z.BranchName, z.KioskText, z.FisCount, z.SalesTotal, z.TakenAtText, z.TakenByName });
            t.Footer = new object[] { "TOPLAM", "", "", _rows.Sum(x => x.FisCount), _rows.Sum(x => x.SalesTotal), "", "" };
            return t;
        }

        private void ZGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Skips clicks with no selected row. Otherwise it opens the fiche report modally for
            // the row's branch, with from and to both set to its report date.
            if (ZGrid.SelectedItem is not ZReportRow z) return;
            // O günün fiş (ve iptal) hareketleri
            new FicheReportWindow(branchId: z.BranchId, from: z.ReportDate, to: z.ReportDate) { Owner = this }
                .ShowDialog();
        }

        private void Show_Click(object sender, RoutedEventArgs e) => Load();
        private void Excel_Click(object sender, RoutedEventArgs e) => Exporter.SaveExcel(BuildTable());
        private void Csv_Click(object sender, RoutedEventArgs e) => Exporter.SaveCsv(BuildTable());
        private void Pdf_Click(object sender, RoutedEventArgs e) => Exporter.PrintPdf(BuildTable());
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be down, so the drag starts only while it is
            // pressed.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
