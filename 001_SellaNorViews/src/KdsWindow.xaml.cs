/*
 * A kitchen display window that lists a branch's sent order lines as one ticket per order and lets
 * staff move those lines through their preparation statuses. After a license check, loading the
 * window fills the reyon list and starts a 15-second timer that updates the clock and reloads
 * tickets. Every status change writes through OrderService and then calls LoadTickets, so the
 * board always shows what KdsService returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SellaNor.Helpers;
using SellaNor.Licensing;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>Mutfak ekranı (KDS). Reyon bazlı bilet listesi; 15 sn'de bir yenilenir.</summary>
    public partial class KdsWindow : Window
    {
        private readonly KdsService _kds = new KdsService();
        private readonly OrderService _orders = new OrderService();
        private readonly ZoneService _zoneService = new ZoneService();
        private readonly ReyonService _reyonService = new ReyonService();
        private readonly int _branchId;
        private System.Windows.Threading.DispatcherTimer? _timer;

        public KdsWindow()
        {
            InitializeComponent();
            if (!LicenseGuard.Has(Feature.KitchenDisplay))
            {
                Dialog.Warn("Mutfak (KDS) modülü lisansınızda yok.", "Lisans");
                // Closing is deferred to Loaded, and the early return leaves _branchId at 0 and no
                // timer created.
                Loaded += (_, _) => Close();
                return;
            }

            // Without a current branch the id is 0, so only zones whose BranchId is 0 are used
            // later.
            _branchId = Session.CurrentBranch?.Id ?? 0;
            BranchText.Text = Session.CurrentBranch?.Name ?? "-";

            Loaded += (_, _) =>
            {
                ClockText.Text = DateTime.Now.ToString("HH:mm");
                // The ticket list is rebuilt on each tick, which also refreshes each ticket's
                // ElapsedText.
                _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
                _timer.Tick += (_, _) =>
                {
                    ClockText.Text = DateTime.Now.ToString("HH:mm");
                    LoadTickets();
                };
                _timer.Start();
                LoadReyons();
            };
            // Stops the timer so ticks do not run against a closed window.
            Closed += (_, _) => _timer?.Stop();
        }

        private void LoadReyons()
        {
            // Only reyons whose ZoneId belongs to one of this branch's zones are listed.
            var zoneIds = _zoneService.GetAll().Where(z => z.BranchId == _branchId).Select(z => z.Id).ToHashSet();
            var list = new List<Reyon>
            {
                new Reyon { Id = 0, Name = "Tümü" }
            };
            list.AddRange(_reyonService.GetAll().Where(r => zoneIds.Contains(r.ZoneId)));
            ReyonList.ItemsSource = list;
            // Selects the synthetic "Tümü" entry, whose Id of 0 is what CurrentReyonId passes to
            // GetTickets.
            ReyonList.SelectedIndex = 0;
        }

        /// <summary>
        /// Gives 0 when nothing is selected or "Tümü" is selected.
        /// </summary>
        private int CurrentReyonId => (ReyonList.SelectedItem as Reyon)?.Id ?? 0;

        private void Reyon_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ReyonTitle.Text = (ReyonList.SelectedItem as Reyon)?.Name ?? "";
            LoadTickets();
        }

        private void LoadTickets()
        {
            try
            {
                var lines = _kds.GetTickets(_branchId, CurrentReyonId);
                // Groups lines by OrderId and takes the header fields from the group's first line.
                // For example, two lines of order 7 sent at 12:00 and 12:05 become one ticket with
                // EarliestSent 12:00.
                var tickets = lines
                    .GroupBy(l => l.OrderId)
                    .Select(g => new KdsTicket
                    {
                        OrderId = g.Key,
                        OrderCode = g.First().OrderCode,
                        TableCodes = g.First().TableCodes,
                        WaiterName = g.First().WaiterName,
                        EarliestSent = g.Min(x => x.SentAt),
                        Lines = g.ToList()
                    })
                    .ToList();
                TicketHost.ItemsSource = tickets;
                EmptyHint.Visibility = tickets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) { Dialog.Error(ex.Message); }
        }

        private void Ready_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not KdsLine ln) return;
            // Moves a line one step, from MutfagaGonderildi to Hazirlaniyor to Hazir. Any other
            // status gives null, and the click is ignored.
            var nextStatus = ln.LineStatus switch
            {
                OrderLineStatus.MutfagaGonderildi => OrderLineStatus.Hazirlaniyor,
                OrderLineStatus.Hazirlaniyor => OrderLineStatus.Hazir,
                _ => (OrderLineStatus?)null
            };
            if (nextStatus == null) return;
            try
            {
                _orders.SetLineStatus(ln.LineId, nextStatus.Value, Session.CurrentUserId);
                LoadTickets();
            }
            catch (Exception ex) { Dialog.Error(ex.Message); }
        }

        private void StartTicket_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not KdsTicket tk) return;
            try
            {
                // Every line is set regardless of its current status. If a call throws partway
                // through, the lines already updated keep their new status and the reload is
                // skipped.
                foreach (var l in tk.Lines)
                    _orders.SetLineStatus(l.LineId, OrderLineStatus.Hazirlaniyor, Session.CurrentUserId);
                LoadTickets();
            }
            catch (Exception ex) { Dialog.Error(ex.Message); }
        }

        private void ReadyTicket_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not KdsTicket tk) return;
            try
            {
                // Like StartTicket_Click, this marks all lines Hazir one by one, with the same
                // partial result if a call fails.
                foreach (var l in tk.Lines)
                    _orders.SetLineStatus(l.LineId, OrderLineStatus.Hazir, Session.CurrentUserId);
                LoadTickets();
            }
            catch (Exception ex) { Dialog.Error(ex.Message); }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadTickets();

        private void Back_Click(object sender, RoutedEventArgs e) => Close();
    }

    public class KdsTicket
    {
        public int OrderId { get; set; }
        public string OrderCode { get; set; } = string.Empty;
        public string? TableCodes { get; set; }
        public string? WaiterName { get; set; }
        public DateTime? EarliestSent { get; set; }
        public List<KdsLine> Lines { get; set; } = new();

        // Siparişteki herhangi bir satırdan gösterilecek alerji / VIP / öncelik
        public bool HasAllergy => Lines.Any(l => l.HasAllergy);
        /// <summary>
        /// The note comes from the first allergy line only, so notes on other lines are not shown.
        /// </summary>
        public string? AllergyNote => Lines.FirstOrDefault(l => l.HasAllergy)?.AllergyNote;
        public bool IsVip => Lines.Any(l => l.IsVip);
        public bool Priority => Lines.Any(l => l.Priority);
        public bool HasSpicy => Lines.Any(l => l.IsSpicy);
        /// <summary>
        /// A ticket is highlighted if any of its lines has an allergy, is VIP or has priority.
        /// </summary>
        public bool IsHighlighted => HasAllergy || IsVip || Priority;

        /// <summary>Yalnız görünüm: geçen süre metni (gecikmiş bilet belirginleştirme için).</summary>
        public string ElapsedText
        {
            get
            {
                if (EarliestSent == null) return "";
                // The difference is taken from DateTime.UtcNow, so SentAt is treated as a UTC
                // time. A negative span is shown as zero.
                var span = DateTime.UtcNow - EarliestSent.Value;
                if (span.TotalMinutes < 0) span = TimeSpan.Zero;
                // For example, 75 minutes gives "1sa 15dk" and 40 minutes gives "40 dk".
                return span.TotalHours >= 1
                    ? $"{(int)span.TotalHours}sa {span.Minutes}dk"
                    : $"{span.Minutes} dk";
            }
        }
    }
}
