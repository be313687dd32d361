/*
 * Lists check and note records with in-memory filters and totals, and runs status and bank actions
 * on the selected record. Load fetches every record into _all, and Apply filters and sorts that
 * list into _view without querying again. _view feeds the grid, the summary line and the Excel
 * export, so all three always agree. Each action calls the service and then Load, which refetches
 * and reapplies the current filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class CekVadeWindow : Window
    {
        private readonly CheckNoteService _svc = new();
        /// <summary>
        /// Full result of the last successful Load; filter changes only re-run Apply over this
        /// list.
        /// </summary>
        private List<CheckNote> _all = new();
        /// <summary>
        /// Filtered and sorted copy bound to the grid; the export reads it so the file matches what
        /// is on screen.
        /// </summary>
        private List<CheckNote> _view = new();

        public CekVadeWindow()
        {
            InitializeComponent();
            // In every combo -1 means no filter; Apply skips any negative value.
            KindCombo.ItemsSource = new[] { new ComboItem(-1, "Tümü"), new ComboItem(0, "Çek"), new ComboItem(1, "Senet") };
            DirCombo.ItemsSource = new[] { new ComboItem(-1, "Tümü"), new ComboItem(0, "Alınan"), new ComboItem(1, "Verilen") };
            // Due values: 0 is overdue, a positive N is a window of N days, and 999 is open only.
            // Every value except -1 also hides closed records.
            DueCombo.ItemsSource = new[]
            {
                new ComboItem(-1, "Tümü"), new ComboItem(0, "Vadesi geçmiş"),
                new ComboItem(7, "7 gün içinde"), new ComboItem(15, "15 gün içinde"), new ComboItem(30, "30 gün içinde"),
                new ComboItem(999, "Açık (kapanmamış)")
            };
            // Values are the enum cast to int so Apply can compare them with (int)x.Status.
            StatusCombo.ItemsSource = new[]
            {
                new ComboItem(-1, "Tümü"), new ComboItem((int)CheckStatus.Portfoyde, "Portföyde"),
                new ComboItem((int)CheckStatus.Tahsilde, "Tahsilde"), new ComboItem((int)CheckStatus.Tahsil, "Tahsil Edildi"),
                new ComboItem((int)CheckStatus.Ciro, "Ciro Edildi"), new ComboItem((int)CheckStatus.Karsiliksiz, "Karşılıksız"),
                new ComboItem((int)CheckStatus.Odendi, "Ödendi")
            };
            KindCombo.SelectedIndex = 0;
            DirCombo.SelectedIndex = 0;
            DueCombo.SelectedValue = 999; // varsayılan: açık kayıtlar
            StatusCombo.SelectedIndex = 0;
            // Loading waits for Loaded, and Filter_Changed ignores changes until IsLoaded, so the
            // initial selections above do not filter an empty list.
            Loaded += (_, _) => Load();
        }

        /// <summary>Filtreyi 7 gün içinde + durum Tümü yapar.</summary>
        public void FocusUpcoming()
        {
            // Apply is called directly because selection changes made before the window loads are
            // ignored by Filter_Changed.
            DueCombo.SelectedValue = 7;
            StatusCombo.SelectedValue = -1;
            Apply();
        }

        private void Load()
        {
            try
            {
                // If GetAll throws, _all and the grid keep their previous contents.
                _all = _svc.GetAll();
                Apply();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void Apply()
        {
            IEnumerable<CheckNote> q = _all;
            // A null SelectedValue fails the pattern, so an empty combo also means no filter.
            if (KindCombo.SelectedValue is int kd && kd >= 0) q = q.Where(x => (int)x.Kind == kd);
            if (DirCombo.SelectedValue is int di && di >= 0) q = q.Where(x => (int)x.Direction == di);
            if (StatusCombo.SelectedValue is int st && st >= 0) q = q.Where(x => (int)x.Status == st);
            if (DueCombo.SelectedValue is int due)
            {
                // Windows are not bounded below. With due 7, a record at -3 days passes too, so
                // overdue records appear in every day window.
                if (due == 0) q = q.Where(x => !x.IsClosed && x.DaysToDue < 0);
                else if (due == 999) q = q.Where(x => !x.IsClosed);
                else if (due > 0) q = q.Where(x => !x.IsClosed && x.DaysToDue <= due);
            }
            // false sorts before true, so open records come first, each group by ascending due
            // date.
            _view = q.OrderBy(x => x.IsClosed).ThenBy(x => x.DueDate).ToList();
            VadeGrid.ItemsSource = _view;

            // Özet — açık kayıtlar üzerinden
            var open = _view.Where(x => !x.IsClosed).ToList();
            decimal openSum = open.Sum(x => x.Amount);
            // Overdue (days < 0) and soon (0 to 7 inclusive) do not overlap; both are parts of
            // openSum and exclude closed rows.
            decimal overdue = open.Where(x => x.DaysToDue < 0).Sum(x => x.Amount);
            decimal soon = open.Where(x => x.DaysToDue >= 0 && x.DaysToDue <= 7).Sum(x => x.Amount);
            SummaryText.Text = $"Kayıt: {_view.Count}  ·  Açık portföy: {openSum:N2} ₺  ·  ⚠ Vadesi geçmiş: {overdue:N2} ₺  ·  🟠 7 gün içinde: {soon:N2} ₺";
        }

        /// <summary>
        /// Null when no row is selected.
        /// </summary>
        private CheckNote? Selected => VadeGrid.SelectedItem as CheckNote;

        // ── Bankaya tahsil / öde ──
        private void ToBank_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not CheckNote n) { Dialog.Info("Bir çek/senet seçin.", "Bilgi"); return; }
            if (n.IsClosed) { Dialog.Warn("Bu kayıt zaten kapanmış.", "Uyarı"); return; }
            // Only active accounts are offered as the target.
            var accounts = new BankAccountService().GetAll(false).Where(a => a.IsActive).Select(a => new ComboItem(a.Id, a.Display)).ToList();
            if (accounts.Count == 0) { Dialog.Warn("Önce bir banka hesabı tanımlayın.", "Uyarı"); return; }
            // Direction only changes the texts; CollectToBank is called the same way for both.
            bool inward = n.Direction == CheckDirection.Alinan;
            var pick = new ComboChoiceWindow(
                $"{n.KindText} Bankaya {(inward ? "Tahsil" : "Ödeme")}",
                n.AmountText + " ₺ · " + n.CustomerName + "\nHedef banka hesabı:", accounts) { Owner = this };
            // Stops if the dialog is cancelled or gives no integer account id.
            if (pick.ShowDialog() != true || pick.SelectedValue is not int accId) return;
            try
            {
                _svc.CollectToBank(n.Id, accId, Session.CurrentUserId);
                Dialog.Success(n.KindText + " bankaya " + (inward ? "tahsil edildi" : "ödendi") + ". Banka hesabına işlendi.", "Başarılı");
                Load();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void ToCollection_Click(object sender, RoutedEventArgs e) => SetStatus(CheckStatus.Tahsilde, "tahsile verildi");
        private void Endorse_Click(object sender, RoutedEventArgs e) => SetStatus(CheckStatus.Ciro, "ciro edildi");
        private void Bounce_Click(object sender, RoutedEventArgs e)
        {
            // Confirmation is asked only when a row is selected; with no selection SetStatus shows
            // the select message.
            if (Selected is CheckNote n && !Dialog.Confirm($"{n.KindText} KARŞILIKSIZ olarak işaretlensin mi? Cari hareketi ters çevrilir.", "Karşılıksız")) return;
            SetStatus(CheckStatus.Karsiliksiz, "karşılıksız işaretlendi");
        }

        private void SetStatus(CheckStatus st, string msg)
        {
            if (Selected is not CheckNote n) { Dialog.Info("Bir çek/senet seçin.", "Bilgi"); return; }
            // Closed records can still be marked Karsiliksiz; every other status change is refused
            // for them.
            if (n.IsClosed && st != CheckStatus.Karsiliksiz) { Dialog.Warn("Bu kayıt zaten kapanmış.", "Uyarı"); return; }
            try
            {
                _svc.ChangeStatus(n.Id, st, Session.CurrentUserId);
                Dialog.Success(n.KindText + " " + msg + ".", "Başarılı");
                Load();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void Excel_Click(object sender, RoutedEventArgs e)
        {
            // The subtitle is today's date.
            var t = new ReportTable { Title = "Çek / Senet Vade Takibi", Subtitle = $"{DateTime.Today:dd.MM.yyyy}" };
            t.Columns.AddRange(new[]
            {
                new ReportColumn("Tip", 60), new ReportColumn("Yön", 70), new ReportColumn("Cari", 160),
                new ReportColumn("Seri", 100), new ReportColumn("Banka", 110), new ReportColumn("Tutar", 100, true),
                new ReportColumn("Vade", 90), new ReportColumn("Kalan Gün", 90, true, "0"), new ReportColumn("Durum", 100)
            });
            foreach (var x in _view)
                t.Rows.Add(new object[] { x.KindText, x.DirectionText, x.CustomerName, x.Serial, x.BankName, x.Amount, x.DueText, x.IsClosed ? null : x.DaysToDue, x.StatusText });
            // The footer has one cell per column (nine); the amount cell totals only open rows of
            // _view.
            t.Footer = new object[] { "TOPLAM (açık)", "", "", "", "", _view.Where(x => !x.IsClosed).Sum(x => x.Amount), "", null, "" };
            Exporter.SaveExcel(t);
        }

        private void Filter_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (IsLoaded) Apply(); }
        private void Refresh_Click(object sender, RoutedEventArgs e) => Load();
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// Drags the window while the header is held with the left button.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
    }
}
