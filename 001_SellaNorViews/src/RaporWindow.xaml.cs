/*
 * Shows a daily X report for the current session's branch and a chosen date, and lets the user
 * take the end-of-day Z report with a cash and card transfer. Load fetches the report from
 * ReportService, binds its fields to the view, fills the target register and POS combos, and
 * presets the transfer amount from kiosk register balances. TakeZ_Click works on the report kept
 * from the last successful Load. It checks permission, requires today's date, validates the
 * transfer, warns about unpaid tables and asks for confirmation before calling TakeZWithTransfer.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class RaporWindow : Window
    {
        /// <summary>
        /// One service instance serves both report loading and the Z transfer.
        /// </summary>
        private readonly ReportService _reports = new();
        /// <summary>
        /// Read once at construction. It is 0 when there is no current branch and is passed
        /// unchanged to every service query.
        /// </summary>
        private readonly int _branchId;
        /// <summary>
        /// Holds the last loaded report and is null until the first successful Load. The Z is taken
        /// on this object, so it reflects what was last loaded, not the current date box.
        /// </summary>
        private XZReport? _current;
        public RaporWindow()
        {
            InitializeComponent();
            _branchId = Session.CurrentBranch?.Id ?? 0;
            // The date is set and the first load is run only after the window is loaded, when the
            // named controls are ready.
            Loaded += (_, _) => { DateBox.SelectedDate = DateTime.Today; Load(); };
        }

        private void Load()
        {
            try
            {
                // An empty date picker falls back to today.
                var d = DateBox.SelectedDate ?? DateTime.Today;
                var r = _reports.GetDailyReport(_branchId, d);
                // Stored before any binding, so a later binding failure still leaves this report
                // as the Z target.
                _current = r;
                RepTitle.Text = "GÜN RAPORU (X)";
                RepSub.Text = r.BranchName + " · " + r.DateText;
                SalesText.Text = r.SalesText;
                CountText.Text = $"{r.OrderCount} adisyon · {r.FisCount} fiş";
                PayHost.ItemsSource = r.Payments;
                KdvHost.ItemsSource = r.Kdv;
                FireText.Text = $"İkram {r.TreatText} · Fire {r.FireQty:0.##} adet";
                CashHost.ItemsSource = r.CashBalances;
                BankHost.ItemsSource = r.BankBalances;
                PosHost.ItemsSource = r.PosBalances;
                MealHost.ItemsSource = r.MealVoucherBalances;

                // Hedef kasa/POS seçenekleri (bu şube — sadece ana).
                var cashRegs = new CashRegisterService().GetAll()
                    .Where(k => k.BranchId == _branchId && k.IsActive && k.Scope == FinanceScope.Sube)
                    .Select(k => new ComboItem(k.Id, k.Name)).ToList();
                TargetCashCombo.ItemsSource = cashRegs;
                // Preselects the first register only when nothing is selected.
                if (cashRegs.Count > 0 && TargetCashCombo.SelectedValue == null) TargetCashCombo.SelectedIndex = 0;

                var posList = new PosService().GetAll()
                    .Where(p => p.BranchId == _branchId && p.IsActive && p.Scope == FinanceScope.Sube)
                    .Select(p => new ComboItem(p.Id, p.Name)).ToList();
                TargetPosCombo.ItemsSource = posList;
                if (posList.Count > 0 && TargetPosCombo.SelectedValue == null) TargetPosCombo.SelectedIndex = 0;

                // Varsayılan devir: bu şubenin kiosk kasalarındaki nakit bakiyelerinin toplamı.
                var kioskCashIds = new CashRegisterService().GetAll()
                    .Where(k => k.BranchId == _branchId && k.Scope == FinanceScope.Kiosk)
                    .Select(k => k.Id).ToHashSet();
                // Sums balances of every kiosk-scope register of the branch, active or not. For
                // example, kiosk balances of 150 and 250 preset a transfer of 400.
                var periodCash = new CashMovementService().GetBalances(_branchId)
                    .Where(b => kioskCashIds.Contains(b.CashRegisterId)).Sum(b => b.Balance);
                // Formatted in tr-TR with at most two decimals, so 400.5 shows as "400,5".
                // TakeZ_Click parses it back with the same culture.
                CashTransferBox.Text = periodCash.ToString("0.##", CultureInfo.GetCultureInfo("tr-TR"));
            }
            catch (Exception ex) { Dialog.Error(ex.Message); }
        }

        private void Show_Click(object sender, RoutedEventArgs e) => Load();
        /// <summary>
        /// The IsLoaded guard ignores date changes raised before the window has loaded.
        /// </summary>
        private void Date_Changed(object sender, SelectionChangedEventArgs e) { if (IsLoaded) Load(); }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new PrintDialog();
                if (dlg.ShowDialog() != true) return;
                // Lays the panel out at the printer's width with unbounded height, so PrintVisual
                // renders it sized for the page rather than the window.
                ReportPanel.Measure(new Size(dlg.PrintableAreaWidth, double.PositiveInfinity));
                ReportPanel.Arrange(new Rect(new Point(0, 0), ReportPanel.DesiredSize));
                dlg.PrintVisual(ReportPanel, "X/Z Raporu");
            }
            catch (Exception ex) { Dialog.Error(ex.Message); }
        }

        private void TakeZ_Click(object sender, RoutedEventArgs e)
        {
            // Without a loaded report there is nothing to close.
            if (_current == null) return;
            if (!Permissions.ZReport)
            {
                Dialog.Warn("Z (gün sonu) raporu almak için yetkiniz yok. Yalnız yönetici veya 'Z_Rapor' rolü alabilir.");
                return;
            }
            // Z yalnız bugünün tarihi için alınır
            if ((DateBox.SelectedDate ?? DateTime.Today).Date != DateTime.Today)
            { Dialog.Warn("Z raporu yalnız bugünün tarihi için alınabilir. Lütfen tarihi bugüne alın."); return; }
            // Dots become commas so "12.5" reads as 12,5 in tr-TR. If parsing fails, amt stays 0,
            // which means no cash transfer.
            decimal.TryParse((CashTransferBox.Text ?? "").Trim().Replace('.', ','), NumberStyles.Any, CultureInfo.GetCultureInfo("tr-TR"), out var amt);
            // Null when nothing is selected, and also if the selected value is not an int.
            var targetRegId = TargetCashCombo.SelectedValue as int?;
            var targetPosId = TargetPosCombo.SelectedValue as int?;
            // A positive amount needs a target register. A zero amount skips the cash transfer and
            // needs none.
            if (amt > 0 && targetRegId == null)
            { Dialog.Warn("Nakit devri için hedef şube nakit kasası seçin (ya da devir tutarını 0 yapın)."); return; }

            // Açık/ödenmemiş masaları da göster (Z etkilemez, sonraki vardiyaya devreder)
            try
            {
                // Any failure while checking unpaid tables aborts the Z.
                var unpaid = new OrderService().GetUnpaidTables(_branchId);
                if (unpaid.Count > 0)
                {
                    OpenTablesHost.ItemsSource = unpaid;
                    OpenTablesPanel.Visibility = Visibility.Visible;
                    OpenTablesExpander.IsExpanded = true;
                    OpenTablesTitle.Text = $"⚠ AÇIK MASALAR ({unpaid.Count}) — Z'den önce kontrol edin";
                    var sum = unpaid.Sum(t => t.Remaining);
                    // Lists at most 15 tables. For example, 18 unpaid tables give 15 lines plus "…
                    // ve 3 masa daha".
                    var lines = string.Join("\n", unpaid.Take(15)
                        .Select(t => $"• {(string.IsNullOrWhiteSpace(t.TableCodes) ? t.OrderCode : t.TableCodes)} — Kalan {t.Remaining:N2} ₺ ({t.StatusText})"));
                    if (unpaid.Count > 15) lines += $"\n… ve {unpaid.Count - 15} masa daha";
                    var warn = $"Şubede {unpaid.Count} AÇIK masa var (toplam kalan ₺{sum:N2}).\n\n{lines}\n\n" +
                               "Bu masalar henüz kapatılmadı. Ne yapmak istersiniz?\n\n" +
                               "• Evet (Yine de devam et): Z alınır, açık masalar sonraki güne devreder.\n" +
                               "• Hayır (Önce Kapat): Z iptal edilir, masaları kapatmaya dönersiniz.\n" +
                               "• Vazgeç: Hiçbir şey yapılmaz.";
                    var wst = Dialog.YesNoCancel(warn, "Açık Masa Uyarısı");
                    // Only Yes continues. No and Cancel both leave without taking the Z.
                    if (wst != DialogResultType.Yes) return;
                }
                else OpenTablesPanel.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) { Dialog.Error(ex.Message); return; }

            // The transfer wording appears when the amount is positive or a POS is selected.
            // Otherwise the plain confirmation is shown.
            if (!Dialog.Confirm(amt > 0 || targetPosId != null
                    ? $"Gün sonu (Z) raporu alınsın mı?\n\nDevir: Nakit ₺{amt:N2} → şube kasası" +
                      (targetPosId != null ? ", Kart bakiyeleri → şube POS" : "") + ".\nKalan nakit kasada kalır. Açık masalar etkilenmez."
                    : "Gün sonu (Z) raporu alınsın mı? Açık/ödenmemiş masalar etkilenmez; sonraki vardiyaya devreder.",
                    "Z Raporu")) return;
            try
            {
                // The title switches to Z only after the call succeeds.
                _reports.TakeZWithTransfer(_current, _branchId, amt, targetRegId, targetPosId, Session.CurrentUserId);
                RepTitle.Text = "GÜN SONU RAPORU (Z)";
                Dialog.Info("Z raporu alındı, devir yapıldı ve kaydedildi. Açık masalar değişmeden devam eder.");
            }
            catch (Exception ex) { Dialog.Error(ex.Message); }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    }
}
