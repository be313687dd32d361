/*
 * Shows a sales dashboard for one branch, or all branches, over a chosen date range, filling the
 * text blocks and list hosts from the single result that BossDashboardService.Get returns. On the
 * first Loaded, Init fills the branch and interval combos and sets today as the range; only then
 * is _ready set and Refresh run, and later Loaded events only restart the timer. Refresh reads the
 * date pickers and branch combo each time, so the period buttons just set the pickers and call it.
 * A DispatcherTimer repeats Refresh at the chosen minute interval while the view is visible. The
 * file also holds a converter that turns colour strings into brushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class BossDashboardView : UserControl
    {
        /// <summary>
        /// One service instance is reused by every Refresh.
        /// </summary>
        private readonly BossDashboardService _svc = new BossDashboardService();
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so Refresh can set controls directly from the
        /// Tick handler.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _autoTimer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// False until Init has run; Refresh and AutoRefresh_Changed check it so selection events
        /// raised while Init sets the combos do nothing.
        /// </summary>
        private bool _ready;

        public BossDashboardView()
        {
            InitializeComponent();
            // Init and the first Refresh happen once; a reload only restarts the timer, keeping
            // the user's branch, dates and interval.
            Loaded += (_, _) => { if (!_ready) { Init(); _ready = true; Refresh(); } else ApplyAutoRefresh(); };
            // The timer keeps running while the view is hidden; ticks just skip the refresh.
            _autoTimer.Tick += (_, _) => { if (IsVisible) Refresh(); };
            // The timer stops on Unloaded; when the view is loaded again it is restarted from the
            // interval combo's current selection.
            Unloaded += (_, _) => _autoTimer.Stop();
        }

        private void Init()
        {
            var branches = new List<ComboItem>();
            bool sys = Session.IsSysAdmin;
            // Value 0 stands for all branches and is passed unchanged to the service as branchId.
            if (sys) branches.Add(new ComboItem(0, "🏢 Tüm Şubeler"));
            var cmp = Session.CurrentCompany;
            if (cmp != null)
                foreach (var b in new BranchService().GetByCompany(cmp.Id))
                    branches.Add(new ComboItem(b.Id, b.Name));
            BranchCombo.ItemsSource = branches;
            // Example: a non-admin with no current branch and listed branch ids 7 and 9 gets 7;
            // with no branches at all the value is 0.
            BranchCombo.SelectedValue = sys ? 0
                : (Session.CurrentBranch?.Id ?? (branches.FirstOrDefault()?.Value ?? 0));
            FromDate.SelectedDate = DateTime.Today;
            ToDate.SelectedDate = DateTime.Today;
            AutoRefreshCombo.ItemsSource = new List<ComboItem>
            {
                new ComboItem(1, "1 dakika"), new ComboItem(5, "5 dakika"),
                new ComboItem(10, "10 dakika"), new ComboItem(0, "Kapalı"),
            };
            AutoRefreshCombo.SelectedValue = 1; // varsayılan: açık, 1 dk
            ApplyAutoRefresh();
        }

        private void ApplyAutoRefresh()
        {
            // Stopping first means a new interval starts its count from now, and choosing "Kapalı"
            // (value 0) leaves the timer stopped.
            _autoTimer.Stop();
            // With no int selection the interval falls back to 1 minute, so the timer is started
            // rather than left off.
            int m = AutoRefreshCombo.SelectedValue is int i ? i : 1;
            if (m > 0)
            {
                _autoTimer.Interval = TimeSpan.FromMinutes(m);
                _autoTimer.Start();
                AutoRefreshInfo.Text = $"her {m} dk · son: {DateTime.Now:HH:mm:ss}";
            }
            else AutoRefreshInfo.Text = "kapalı";
        }

        private void AutoRefresh_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_ready) ApplyAutoRefresh();
        }

        /// <summary>
        /// Returns early before Init; any exception from the service or bindings is shown in an
        /// error dialog and leaves the earlier values on screen.
        /// </summary>
        public void Refresh()
        {
            if (!_ready) return;
            try
            {
                DateTime from = FromDate.SelectedDate ?? DateTime.Today;
                DateTime to = ToDate.SelectedDate ?? DateTime.Today;
                // A missing or non-int selection is treated as 0, the all-branches value.
                int branchId = BranchCombo.SelectedValue as int? ?? 0;
                var d = _svc.Get(from, to, branchId);

                RevenueText.Text = d.RevenueText;
                FisText.Text = d.FisCount.ToString();
                AvgText.Text = d.AvgText;
                DiscText.Text = d.DiscountText;
                RefundText.Text = d.RefundText;
                CancelText.Text = d.CancelCount.ToString();
                OpenText.Text = d.OpenTables.ToString();

                NakitText.Text = d.NakitText;
                KartText.Text = d.KartText;
                DigerText.Text = d.DigerText;

                // Müşteri bakiyeleri (hediye kartı + sadakat); panele yansır.
                try { GiftLiabText.Text = $"₺{new GiftCardService().GetTotalLiability():N2}"; }
                catch { GiftLiabText.Text = "₺0,00"; }
                // Like the gift card total above, a failure here shows zero instead of aborting
                // the rest of the refresh.
                try { LoyaltyLiabText.Text = $"₺{new LoyaltyService().GetTotalLiability():N2}"; }
                catch { LoyaltyLiabText.Text = "₺0,00"; }

                BranchHost.ItemsSource = d.Branches;
                // The per-branch card appears only when the result has more than one branch row.
                BranchCard.Visibility = d.Branches.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                // Hours with a zero value are dropped, so only hours that had sales are listed.
                HourHost.ItemsSource = d.Hourly.Where(h => h.Value > 0).ToList();
                DailyHost.ItemsSource = d.Daily;
                TopProductsHost.ItemsSource = d.TopProducts;
                TopTablesHost.ItemsSource = d.TopTables;
                TopZonesHost.ItemsSource = d.TopZones;
                CancelledHost.ItemsSource = d.Cancelled;
                RefundedHost.ItemsSource = d.Refunded;
                WaitersHost.ItemsSource = d.Waiters;
                CashiersHost.ItemsSource = d.Cashiers;
                CampaignSalesHost.ItemsSource = d.CampaignSales;
                ActiveCampaignsHost.ItemsSource = d.ActiveCampaigns;
                // Shows the placeholder only when no campaign is active.
                NoCampaignText.Visibility = d.ActiveCampaigns.Count == 0
                    ? Visibility.Visible : Visibility.Collapsed;

                // Otomatik yenileme açıkken 'son' zamanını güncel tut.
                if (AutoRefreshCombo?.SelectedValue is int mm && mm > 0)
                    AutoRefreshInfo.Text = $"her {mm} dk · son: {DateTime.Now:HH:mm:ss}";
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Dashboard"); }
        }

        private void Show_Click(object sender, RoutedEventArgs e) => Refresh();
        private void Today_Click(object sender, RoutedEventArgs e)
        { FromDate.SelectedDate = DateTime.Today; ToDate.SelectedDate = DateTime.Today; Refresh(); }
        /// <summary>
        /// Seven days inclusive: today minus 6 up to today.
        /// </summary>
        private void Week_Click(object sender, RoutedEventArgs e)
        { FromDate.SelectedDate = DateTime.Today.AddDays(-6); ToDate.SelectedDate = DateTime.Today; Refresh(); }
        /// <summary>
        /// Thirty days inclusive: today minus 29 up to today.
        /// </summary>
        private void Month_Click(object sender, RoutedEventArgs e)
        { FromDate.SelectedDate = DateTime.Today.AddDays(-29); ToDate.SelectedDate = DateTime.Today; Refresh(); }
        private void Branch_Changed(object sender, SelectionChangedEventArgs e) => Refresh();
    }

    /// <summary>"#RRGGBB" renk metninden Brush üretir (dashboard şube kartı için).</summary>
    public class StringToBrushConverter : IValueConverter
    {
        /// <summary>
        /// A single shared BrushConverter serves every binding.
        /// </summary>
        private static readonly System.Windows.Media.BrushConverter Bc = new System.Windows.Media.BrushConverter();
        /// <summary>
        /// A non-empty string is parsed as a colour; null, empty, non-string or unparseable input
        /// yields gray instead of an exception.
        /// </summary>
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        {
            try
            {
                return value is string s && s.Length > 0
                    ? (Brush)Bc.ConvertFromString(s)!
                    : System.Windows.Media.Brushes.Gray;
            }
            catch { return System.Windows.Media.Brushes.Gray; }
        }
        /// <summary>
        /// The binding is one-way, so nothing is converted back.
        /// </summary>
        public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
    }
}
