/*
 * Shows the money collected for a chosen branch, kiosk and time scope, split by payment type, and
 * refreshes it by itself. The constructor fills the filter combos and date pickers. Load does
 * nothing until the Loaded event sets _ready, and that event also starts a one-second clock, a
 * one-minute refresh timer and the pulsing live dot. Filter changes, the refresh button and each
 * refresh tick all call Load. Load turns the selections into nullable filters plus either a date
 * range or a last-Z time, makes one ReportService query and writes the totals out. Closing the
 * window stops both timers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>KIOSK günlük ödeme ekranı (nakit/kart/yemek çeki/açık hesap kırılımı).</summary>
    public partial class KioskDashboardWindow : Window
    {
        private readonly ReportService _reports = new();
        private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
        private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromMinutes(1) };
        /// <summary>
        /// Load returns at once while this is false, so selection changes raised while the
        /// constructor fills the combos run no query.
        /// </summary>
        private bool _ready;

        public KioskDashboardWindow()
        {
            InitializeComponent();

            int companyId = Session.CurrentCompany?.Id ?? 0;
            // Id 0 means all branches, and Load turns any id of 0 or less into a null filter.
            var branches = new List<ComboItem> { new(0, "Tüm Şubeler") };
            branches.AddRange(new BranchService().GetByCompany(companyId).Select(b => new ComboItem(b.Id, b.Name)));
            BranchCombo.ItemsSource = branches;
            BranchCombo.SelectedValue = Session.CurrentBranch?.Id ?? 0;

            var kioskNos = new KioskService().GetAll().Select(k => k.No).Distinct().ToList();
            // The session's kiosk number is added when no stored kiosk has it, so it can always be
            // picked. Distinct keeps one entry per number.
            if (!kioskNos.Contains(Session.CurrentKioskNo)) kioskNos.Add(Session.CurrentKioskNo);
            var kiosks = new List<ComboItem> { new(0, "Tüm KIOSK'lar") };
            // Stored numbers 3 and 1 give the items "Tüm KIOSK'lar", "#1", "#3".
            kiosks.AddRange(kioskNos.OrderBy(n => n).Select(n => new ComboItem(n, $"#{n}")));
            KioskCombo.ItemsSource = kiosks;
            KioskCombo.SelectedValue = 0;

            // Values 0, 1 and 2 are the scope codes that Load branches on.
            ScopeCombo.ItemsSource = new[]
            {
                new ComboItem(0, "Bugün (anlık)"),
                new ComboItem(1, "Son Z'den beri"),
                new ComboItem(2, "Tarih aralığı")
            };
            ScopeCombo.SelectedValue = 0;

            // The default range runs from yesterday to today, and it is read only when scope 2 is
            // selected.
            FromBox.SelectedDate = DateTime.Today.AddDays(-1);
            ToBox.SelectedDate = DateTime.Today;

            _clock.Tick += (_, _) => ClockText.Text = DateTime.Now.ToString("dddd, dd MMMM yyyy  HH:mm:ss");
            _refresh.Tick += (_, _) => Load();
            // _ready is set first so that the Load call at the end of this handler is not skipped.
            Loaded += (_, _) =>
            {
                _ready = true;
                _clock.Start();
                _refresh.Start();
                ClockText.Text = DateTime.Now.ToString("dddd, dd MMMM yyyy  HH:mm:ss");
                StartPulse();
                Load();
            };
            // Stopping the timers means no clock or refresh tick reaches the window after it has
            // closed.
            Closed += (_, _) => { _clock.Stop(); _refresh.Stop(); };
        }

        private void StartPulse()
        {
            // Opacity fades from 1 to 0.25 over 0.9 s and back, which is a 1.8 s cycle repeated
            // without end.
            var pulse = new DoubleAnimation(1, 0.25, TimeSpan.FromSeconds(0.9))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            LiveDot.BeginAnimation(OpacityProperty, pulse);
        }

        private void Load()
        {
            if (!_ready) return;
            try
            {
                // A missing or non-positive selection becomes null, which means no filter.
                int? branchId = (BranchCombo.SelectedValue is int b && b > 0) ? b : null;
                int? kioskNo = (KioskCombo.SelectedValue is int k && k > 0) ? k : null;
                int scope = (ScopeCombo.SelectedValue is int s) ? s : 0;

                DateTime from = DateTime.Today, to = DateTime.Today;
                DateTime? since = null;
                string scopeLabel;

                if (scope == 1)
                {
                    // When no Z has been taken, the else branch falls back to today's range and
                    // since stays null.
                    var last = _reports.GetLastZTakenAt(branchId, kioskNo);
                    if (last != null)
                    {
                        since = last;
                        scopeLabel = $"Kapsam: Son Z'den beri ({last.Value.ToLocalTime():dd.MM.yyyy HH:mm} sonrası)";
                    }
                    else
                    {
                        from = to = DateTime.Today;
                        scopeLabel = "Kapsam: Henüz Z alınmamış → bugünün tahsilatı gösteriliyor.";
                    }
                }
                else if (scope == 2)
                {
                    from = FromBox.SelectedDate ?? DateTime.Today;
                    to = ToBox.SelectedDate ?? DateTime.Today;
                    // A From date later than To is swapped, so the range always runs forwards.
                    if (to < from) (from, to) = (to, from);
                    scopeLabel = $"Kapsam: {from:dd.MM.yyyy} - {to:dd.MM.yyyy}";
                }
                else
                {
                    from = to = DateTime.Today;
                    scopeLabel = "Kapsam: Bugün (anlık)";
                }

                // A missing selected item adds empty text to the label rather than throwing.
                string scopeName = (BranchCombo.SelectedItem as ComboItem)?.Text + " · " + (KioskCombo.SelectedItem as ComboItem)?.Text;
                ScopeInfoText.Text = scopeName + "  ·  " + scopeLabel;

                var m = _reports.GetKioskMoney(branchId, kioskNo, from, to, since);
                NakitText.Text = $"{m.Nakit:N2} ₺";
                KartText.Text = $"{m.KrediKarti:N2} ₺";
                CekText.Text = $"{m.YemekCeki:N2} ₺";
                AcikText.Text = $"{m.AcikHesap:N2} ₺";
                TahsilatText.Text = $"{m.Tahsilat:N2} ₺";
                FisCountText.Text = $"{m.FisCount} fiş";
                // The grand total line is cleared unless the open-account amount is non-zero.
                GenelToplamText.Text = m.AcikHesap != 0
                    ? $"Açık hesap dahil genel: {m.Total:N2} ₺"
                    : "";

                // The card is grey at or below 0, green at 1000 or more and blue in between. For
                // example, 999.99 shows blue.
                TotalCard.Background = new SolidColorBrush(
                    m.Tahsilat <= 0 ? Color.FromRgb(107, 114, 128)
                    : m.Tahsilat >= 1000 ? Color.FromRgb(22, 163, 74)
                    : Color.FromRgb(14, 165, 233));

                LastRefreshText.Text = $"Son yenileme: {DateTime.Now:HH:mm:ss}";
            }
            catch (Exception ex)
            {
                // On failure only the error message changes, and the figures from the last
                // successful load stay on screen.
                LastRefreshText.Text = "Hata: " + ex.Message;
            }
        }

        private void Scope_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The null check covers this handler running before RangePanel has been assigned.
            if (RangePanel != null)
                RangePanel.Visibility = (ScopeCombo.SelectedValue is int n && n == 2) ? Visibility.Visible : Visibility.Collapsed;
            Load();
        }

        private void Filter_Changed(object sender, SelectionChangedEventArgs e) => Load();

        private void Refresh_Click(object sender, RoutedEventArgs e) => Load();

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is down, as WPF requires.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
