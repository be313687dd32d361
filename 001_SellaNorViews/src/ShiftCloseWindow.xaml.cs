/*
 * Opens or closes the cash shift for the current branch and kiosk through ShiftService. Load
 * decides which panel to show from whether an open shift exists. For an open shift, Load fetches
 * its report and prefills the counted cash with the expected amount. The difference then updates
 * as the user types. The open and close handlers both require the Payment permission. Closing asks
 * for confirmation with expected, counted and difference, records the counted cash and an optional
 * note, and ends the dialog with a true result. _open and _report are set by Load and read by the
 * handlers.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>
    /// Vardiya aç/kapat penceresi.
    /// </summary>
    public partial class ShiftCloseWindow : Window
    {
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
        private readonly ShiftService _shifts = new ShiftService();
        private readonly int _branchId;
        private readonly int _kioskNo;
        private Shift? _open;
        private ShiftReport? _report;

        public ShiftCloseWindow()
        {
            InitializeComponent();
            // 0 when no branch is selected; OpenShift_Click refuses to open a shift in that case.
            _branchId = Session.CurrentBranch?.Id ?? 0;
            _kioskNo  = Session.CurrentKioskNo;
            Loaded += (_, _) => Load();
        }

        private void Load()
        {
            try
            {
                ContextText.Text = $"{Session.CurrentBranch?.Name ?? "-"} · KIOSK {_kioskNo}";
                _open = _shifts.GetOpenShift(_branchId, _kioskNo);

                if (_open == null)
                {
                    StatusText.Text = "Vardiya yok";
                    OpenPanel.Visibility = Visibility.Visible;
                    ClosePanel.Visibility = Visibility.Collapsed;
                    OpenShiftButton.Visibility = Visibility.Visible;
                    CloseShiftButton.Visibility = Visibility.Collapsed;
                    return;
                }

                // From here on an open shift exists, so the close panel and its report are filled.
                StatusText.Text = "Açık · " + _open.OpenedAtText;
                OpenPanel.Visibility = Visibility.Collapsed;
                ClosePanel.Visibility = Visibility.Visible;
                OpenShiftButton.Visibility = Visibility.Collapsed;
                CloseShiftButton.Visibility = Visibility.Visible;

                _report = _shifts.GetReport(_open.Id);
                ShiftSub.Text = "Açılış: " + _open.OpenedAtText;
                TotalText.Text = _report.TotalText;
                PayHost.ItemsSource = _report.Payments;
                UserHost.ItemsSource = _report.ByUser;
                OpeningText.Text = _open.OpeningFloatText;
                CashCollectedText.Text = _report.CashCollectedText;
                ExpectedCashText.Text = _report.ExpectedCashText;
                // Written in the "0.##" Turkish format, e.g. 150.5 becomes "150,5". ParseAmount
                // reads that back as 150.5, so the difference starts at 0.
                CountedCashBox.Text = _report.ExpectedCash.ToString("0.##", Tr);
                UpdateDiff();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        /// <summary>
        /// Accepts either '.' or ',' as the decimal mark by turning dots into commas before parsing
        /// as tr-TR, e.g. "12.50" becomes 12.50. Text that cannot be parsed, or null, yields 0
        /// because TryParse leaves the default value.
        /// </summary>
        private static decimal ParseAmount(string? raw)
        {
            decimal.TryParse((raw ?? "").Trim().Replace('.', ','),
                System.Globalization.NumberStyles.Any, Tr, out var v);
            return v;
        }

        private void Counted_Changed(object sender, TextChangedEventArgs e) => UpdateDiff();
        private void UpdateDiff()
        {
            // No report exists until Load finds an open shift, so typing before then changes
            // nothing.
            if (_report == null) return;
            decimal diff = ParseAmount(CountedCashBox.Text) - _report.ExpectedCash;
            // Counted minus expected, e.g. 480 counted against 500 expected shows ₺-20,00 in the
            // current culture's N2 format.
            DiffText.Text = $"₺{diff:N2}";
        }

        private void OpenShift_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissions.Payment)
            { Dialog.Warn("Vardiya açmak için yetkiniz yok. Yalnız kasiyer veya yönetici yapabilir.", "Uyarı"); return; }
            if (_branchId == 0) { Dialog.Warn("Vardiya için aktif bir şube gerekir.", "Uyarı"); return; }

            decimal float0 = ParseAmount(OpeningFloatBox.Text);
            try
            {
                _shifts.OpenShift(_branchId, _kioskNo, float0, Session.CurrentUserId);
                Dialog.Info("Vardiya açıldı.", "Bilgi");
                // Reloading switches the window to the close panel for the new shift.
                Load();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void CloseShift_Click(object sender, RoutedEventArgs e)
        {
            if (_open == null) return;
            if (!Permissions.Payment)
            { Dialog.Warn("Vardiya kapatmak için yetkiniz yok. Yalnız kasiyer veya yönetici yapabilir.", "Uyarı"); return; }

            decimal counted = ParseAmount(CountedCashBox.Text);
            // Falls back to 0 if no report was loaded, so the difference equals the counted
            // amount.
            decimal expected = _report?.ExpectedCash ?? 0m;
            decimal diff = counted - expected;
            var note = (NoteBox.Text ?? "").Trim();

            if (!Dialog.Confirm($"Vardiya kapatılsın mı?\n\nBeklenen nakit: ₺{expected:N2}\nSayılan nakit: ₺{counted:N2}\nFark: ₺{diff:N2}", "Vardiya Kapat"))
                return;

            try
            {
                // A blank or whitespace-only note is sent as null rather than an empty string.
                _shifts.CloseShift(_open.Id, counted, string.IsNullOrEmpty(note) ? null : note, Session.CurrentUserId);
                Dialog.Info("Vardiya kapatıldı. (Nakit terminalde kalır; gün sonu Z devri ayrıdır.)", "Bilgi");
                // A true result tells the caller the shift was closed; Cancel returns false.
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    }
}
