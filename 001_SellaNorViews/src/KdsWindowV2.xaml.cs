/*
 * Shows the kitchen's open orders as cards on a board that refreshes itself, and lets staff move
 * order lines forward through the kitchen stages. On Loaded a DispatcherTimer starts. It calls
 * Load every 15 seconds, or every 7 in rush mode. Load fetches lines from KdsService, groups them
 * by order into cards with BuildCard, and places each card in one of four stage columns with
 * FillColumn. It also rebuilds the tabs, the counters and the delay alert bar. Tab_Click sets
 * _filterReyonId, which Load and BuildTabs both read. The action handlers change line statuses
 * through OrderService and then call Load so the board is redrawn at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SellaNor.Helpers;
using SellaNor.Licensing;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>
/// KDS — Mutfak gösterim sistemi (v2). Reyon/paket/VIP sekmeleri, rush modu, kalem aksiyonu,
/// gecikme alarmı, alerjen/VIP/not göstergeleri, tema değişimi.
/// </summary>
public partial class KdsWindowV2 : Window
{
    /// <summary>
    /// Stays 0 when there is no current branch. It is also 0 when the licence check returns early,
    /// because the assignment is then never reached.
    /// </summary>
    private readonly int _branchId;
    /// <summary>
    /// Null until the window's Loaded handler runs, so Rush_Click checks for null before changing
    /// the interval.
    /// </summary>
    private DispatcherTimer? _timer;
    private int _filterReyonId; // 0=Tümü, >0 reyon, -1=Gecikenler, -2=Paket, -3=VIP

    private readonly KdsService _kds = new();
    private readonly OrderService _orders = new();
    private readonly ZoneService _zoneService = new();
    private readonly ReyonService _reyonService = new();

    /// <summary>
    /// Only switches the refresh interval and the button colours; card contents are unaffected.
    /// </summary>
    private bool _rush;

    // Sütun renkleri (semantik) — KdsCard.ColumnColor ile eşleşir
    private const string ColWait = "#E9A23B";
    private const string ColPrep = "#3B82F6";
    private const string ColReady = "#17B26A";
    private const string ColDone = "#6B7280";

    public KdsWindowV2()
    {
        InitializeComponent();

        // Close is attached to Loaded instead of being called here. The early return skips the
        // timer setup, so an unlicensed window never loads tickets.
        if (!LicenseGuard.Has(Feature.KitchenScreen))
        {
            Dialog.Warn("Mutfak (KDS) modülü lisansınızda yok.", "Lisans");
            Loaded += (_, _) => Close();
            return;
        }

        _branchId = Session.CurrentBranch?.Id ?? 0;
        ServiceText.Text = Session.CurrentBranch?.Name ?? "Servis";

        Loaded += (_, _) =>
        {
            // The clock is set before the first Load so it shows at once; each timer tick then
            // updates the clock and reloads.
            ClockText.Text = DateTime.Now.ToString("HH:mm");
            Load();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _timer.Tick += (_, _) => { ClockText.Text = DateTime.Now.ToString("HH:mm"); Load(); };
            _timer.Start();
        };
        // Stopping the timer here keeps ticks from calling Load after the window has closed.
        Closed += (_, _) => _timer?.Stop();
    }

    /// <summary>
    /// Falls back to gray when the key is missing or the resource is not a Brush. Brushes are
    /// looked up again on every build, so a theme change shows after the next Load.
    /// </summary>
    private Brush Res(string key) => Application.Current.Resources[key] as Brush ?? Brushes.Gray;

    // ── Sekmeler + sayaçlar ────────────────────────────────
    private void BuildTabs(List<KdsLine> allActive)
    {
        // Counts are per order, not per line. For example, 5 lines spread over 2 orders give the
        // "Tümü" tab a count of 2.
        var orders = allActive.GroupBy(l => l.OrderId).Select(g => g.ToList()).ToList();

        var tabs = new List<KdsTab> { new KdsTab(0, "Tümü", orders.Count) };

        // Only stations whose zone belongs to this branch get a tab. An order with lines on
        // several stations is counted in each of those tabs.
        var zoneIds = _zoneService.GetAll().Where(z => z.BranchId == _branchId).Select(z => z.Id).ToHashSet();
        foreach (var r in _reyonService.GetAll().Where(r => zoneIds.Contains(r.ZoneId)))
        {
            int c = orders.Count(o => o.Any(l => l.ReyonId == r.Id));
            tabs.Add(new KdsTab(r.Id, r.Name, c));
        }
        // These tabs use the negative ids that Load switches on when filtering.
        tabs.Add(new KdsTab(-2, "📦 Paket", orders.Count(o => o.Any(l => l.IsNonTable))));
        tabs.Add(new KdsTab(-3, "⭐ VIP", orders.Count(o => o.Any(l => l.IsVip))));
        tabs.Add(new KdsTab(-1, "⏱ Gecikenler", orders.Count(o => o.Any(l => l.IsCritical))));

        foreach (var t in tabs)
        {
            // The tab whose id equals the current filter is drawn with the accent colours.
            bool sel = t.ReyonId == _filterReyonId;
            t.Bg = sel ? Res("AccentBrush") : Res("SurfaceAltBrush");
            t.Fg = sel ? Brushes.White : Res("TextMutedBrush");
        }

        TabHost.ItemsSource = tabs;
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is KdsTab t)
        {
            // Reloading here shows the new filter immediately instead of waiting for the next
            // tick.
            _filterReyonId = t.ReyonId;
            Load();
        }
    }

    private void Load()
    {
        try
        {
            // Negative filter codes are not sent to the service; the service gets 0 (all stations)
            // and those filters are applied locally below.
            int filterReyon = _filterReyonId > 0 ? _filterReyonId : 0;
            // Delivered lines finished within the last 30 minutes are included so the Teslim
            // column has content.
            var lines = _kds.GetTickets(_branchId, filterReyon, includeDone: true, doneWithinMin: 30);

            var orders = lines.GroupBy(l => l.OrderId);
            // Each filter keeps whole orders in which any line matches, so the order's other lines
            // still appear on its card.
            orders = _filterReyonId switch
            {
                -1 => orders.Where(g => g.Any(l => l.IsCritical)),
                -2 => orders.Where(g => g.Any(l => l.IsNonTable)),
                -3 => orders.Where(g => g.Any(l => l.IsVip)),
                _ => orders,
            };
            var cards = orders.Select(g => BuildCard(g)).ToList();

            // Each card goes to exactly one column, chosen by its Stage.
            FillColumn(Col0, cards.Where(c => c.Stage == OrderLineStatus.MutfagaGonderildi), Col0Avg);
            FillColumn(Col1, cards.Where(c => c.Stage == OrderLineStatus.Hazirlaniyor), Col1Avg);
            FillColumn(Col2, cards.Where(c => c.Stage == OrderLineStatus.Hazir), Col2Avg);
            FillColumn(Col3, cards.Where(c => c.Stage == OrderLineStatus.Teslim), Col3Avg);

            // Delivered lines are left out, so the counters below count active lines, not orders.
            var allActive = lines.Where(l => l.LineStatus == OrderLineStatus.MutfagaGonderildi
                                          || l.LineStatus == OrderLineStatus.Hazirlaniyor
                                          || l.LineStatus == OrderLineStatus.Hazir).ToList();
            // With a station tab selected, the tab counters come from an unfiltered fetch of the
            // open lines, so the other tabs keep their own counts.
            var tabActive = filterReyon > 0 ? _kds.GetTickets(_branchId) : allActive;
            BuildTabs(tabActive);
            StatActive.Text = allActive.Count.ToString();
            var critical = allActive.Where(l => l.IsCritical).ToList();
            StatLate.Text = critical.Count.ToString();
            // The average elapsed time is truncated to whole minutes; with no active lines it
            // shows "0 dk".
            StatPrep.Text = allActive.Count > 0 ? $"{(int)allActive.Average(l => l.ElapsedMinutes)} dk" : "0 dk";
            // Counted over every fetched line, delivered ones included, unlike the other counters.
            StatCooling.Text = lines.Count(l => l.IsCooling).ToString();

            // At most 6 orders get a chip, while the header counts every late order. For example,
            // 8 late orders show "8 KRİTİK" with 6 chips.
            var chips = critical.GroupBy(l => l.OrderId).Take(6)
                .Select(g => $"{(string.IsNullOrWhiteSpace(g.First().TableCodes) ? g.First().OrderCode : "Masa " + g.First().TableCodes)} · {g.Max(x => x.ElapsedMinutes)}dk")
                .ToList();
            if (chips.Count > 0)
            {
                AlertText.Text = $"⚠ {critical.GroupBy(l => l.OrderId).Count()} KRİTİK GECİKME";
                AlertChips.ItemsSource = chips;
                AlertBar.Visibility = Visibility.Visible;
            }
            else AlertBar.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Mutfak"); }
    }

    // ── KdsCard oluşturma ──────────────────────────────────
    private KdsCard BuildCard(IGrouping<int, KdsLine> g)
    {
        // Header fields come from the first line of the group, while the time is the maximum over
        // all lines.
        var first = g.First();
        var lines = g.ToList();
        int elapsed = lines.Max(x => x.ElapsedMinutes);
        bool critical = lines.Any(x => x.IsCritical);
        // The card takes the earliest stage any of its lines is in. For example, one Hazir line
        // plus one Hazirlaniyor line puts the card in the Hazirlaniyor column.
        var stage = lines.Any(l => l.LineStatus == OrderLineStatus.MutfagaGonderildi) ? OrderLineStatus.MutfagaGonderildi
            : lines.Any(l => l.LineStatus == OrderLineStatus.Hazirlaniyor) ? OrderLineStatus.Hazirlaniyor
            : lines.Any(l => l.LineStatus == OrderLineStatus.Hazir) ? OrderLineStatus.Hazir
            : OrderLineStatus.Teslim;

        // Delivered cards get the gray colour and no action button.
        var (col, btn, showAction) = stage switch
        {
            OrderLineStatus.MutfagaGonderildi => (ColWait, "Başlat", true),
            OrderLineStatus.Hazirlaniyor => (ColPrep, "Hazır", true),
            OrderLineStatus.Hazir => (ColReady, "Teslim Et", true),
            _ => (ColDone, "", false),
        };

        // Only the first cooling line supplies the banner text.
        var cooling = lines.FirstOrDefault(l => l.IsCooling);

        return new KdsCard
        {
            OrderId = g.Key,
            Stage = stage,
            TableTitle = string.IsNullOrWhiteSpace(first.TableCodes) ? first.OrderCode : "Masa " + first.TableCodes,
            TypeLabel = first.TypeLabel,
            TypeBg = TypeColor(first),
            IsNew = elapsed <= 2 && stage == OrderLineStatus.MutfagaGonderildi,
            WaiterName = first.WaiterName ?? "",
            CoverText = first.CoverCount > 0 ? $"👤 {first.CoverCount} kişi" : "",
            ZoneText = first.ZoneName ?? "",
            TimeText = critical ? $"KRİTİK {elapsed}dk" : $"{elapsed} dk",
            TimeBg = critical ? "#33EF4444" : (Res("SurfaceAltBrush") as SolidColorBrush)?.Color.ToString() ?? "#22808080",
            TimeFg = critical ? "#EF4444" : "#9AA0AB",
            HasAllergy = first.HasAllergy,
            AllergyNote = first.AllergyNote,
            HasSpicy = lines.Any(x => x.IsSpicy),
            IsVip = first.IsVip,
            Priority = first.Priority,
            HasNote = !string.IsNullOrWhiteSpace(first.OrderNote),
            NoteText = "📝 " + first.OrderNote,
            IsCooling = cooling != null,
            CoolingText = cooling != null ? $"🔔 Serviste {cooling.ElapsedText} — alın, soğuyor" : "",
            Lines = lines,
            // UI
            ColumnColor = col,
            ButtonText = btn,
            ActionVisible = showAction,
        };
    }

    /// <summary>
    /// Checks run in a fixed order: online, then kiosk, package, takeaway. A line flagged both
    /// online and package therefore gets the online colour.
    /// </summary>
    private string TypeColor(KdsLine l)
    {
        if (l.IsOnline) return "#8B5CF6";
        if (l.IsKiosk) return "#0EA5E9";
        if (l.IsPackage) return "#F59E0B";
        if (l.IsTakeaway) return "#10B981";
        return (Res("AccentBrush") as SolidColorBrush)?.Color.ToString() ?? ColPrep;
    }

    private void FillColumn(ItemsControl host, IEnumerable<KdsCard> cards, TextBlock avgText)
    {
        // Cards are sorted by their oldest line, so the longest-waiting order is on top.
        var list = cards.OrderByDescending(c => c.Lines.Max(l => l.ElapsedMinutes)).ToList();
        host.ItemsSource = list;
        var all = list.SelectMany(c => c.Lines).ToList();
        // The average covers all lines in the column, not one value per card; an empty column
        // shows blank text.
        avgText.Text = all.Count > 0 ? $"Ort. {(int)all.Average(l => l.ElapsedMinutes)} dk" : "";
    }

    // ── Aksiyonlar ─────────────────────────────────────────
    private void Advance_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not KdsCard card) return;
        // Sadece bu kartın mevcut aşamasındaki kalemleri ilerlet
        var matching = card.Lines.Where(l => l.LineStatus == card.Stage).ToList();
        try
        {
            // If one call throws, the remaining lines are skipped, but lines already advanced keep
            // their new status.
            foreach (var l in matching)
                _orders.SetLineStatus(l.LineId, NextStatus(l.LineStatus), Session.CurrentUserId);
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Mutfak"); }
        // Reloads whether the update succeeded or failed, so the board shows the stored state.
        Load();
    }

    private void Line_Click(object sender, RoutedEventArgs e)
    {
        // Bireysel kalemi ilerlet
        if (sender is not FrameworkElement fe || fe.Tag is not KdsLine line) return;
        // Delivered lines have no next stage, so clicking them does nothing.
        if (line.LineStatus == OrderLineStatus.Teslim) return;
        try { _orders.SetLineStatus(line.LineId, NextStatus(line.LineStatus), Session.CurrentUserId); }
        catch (Exception ex) { Dialog.Error(ex.Message, "Mutfak"); }
        Load();
    }

    /// <summary>
    /// Moves a status one stage forward; Teslim and any other value map to Teslim.
    /// </summary>
    private static OrderLineStatus NextStatus(OrderLineStatus s) => s switch
    {
        OrderLineStatus.MutfagaGonderildi => OrderLineStatus.Hazirlaniyor,
        OrderLineStatus.Hazirlaniyor => OrderLineStatus.Hazir,
        OrderLineStatus.Hazir => OrderLineStatus.Teslim,
        _ => OrderLineStatus.Teslim,
    };

    private void Info_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not KdsCard c) return;
        // Optional fields are added only when they are non-empty or flagged, and child items are
        // indented under their parent line.
        var sb = new StringBuilder();
        sb.AppendLine($"{c.TableTitle}  ·  {c.TypeLabel}");
        if (!string.IsNullOrWhiteSpace(c.WaiterName)) sb.AppendLine($"Garson: {c.WaiterName}");
        if (!string.IsNullOrWhiteSpace(c.ZoneText)) sb.AppendLine($"Bölge: {c.ZoneText}");
        if (!string.IsNullOrWhiteSpace(c.CoverText)) sb.AppendLine(c.CoverText);
        if (c.IsVip) sb.AppendLine("⭐ VIP");
        if (c.Priority) sb.AppendLine("⏫ ÖNCELİK");
        if (c.HasAllergy) sb.AppendLine($"⚠ ALERJİ: {c.AllergyNote}");
        if (c.HasNote) sb.AppendLine(c.NoteText);
        sb.AppendLine();
        sb.AppendLine("— KALEMLER —");
        foreach (var l in c.Lines)
        {
            sb.AppendLine($"{l.QtyText} {l.ProductName}  [{l.StatusText}]");
            if (!string.IsNullOrWhiteSpace(l.ReyonName)) sb.AppendLine($"    Reyon: {l.ReyonName}");
            if (l.HasNote) sb.AppendLine($"    📝 {l.KitchenNote}");
            foreach (var ch in l.Children)
            {
                sb.AppendLine($"    • {ch.QtyText} {ch.ProductName}");
                if (ch.HasNote) sb.AppendLine($"        📝 {ch.KitchenNote}");
            }
        }
        // TrimEnd removes the trailing newline left by the last AppendLine.
        Dialog.Info(sb.ToString().TrimEnd(), "Sipariş Detayı");
    }

    private void Rush_Click(object sender, RoutedEventArgs e)
    {
        _rush = !_rush;
        RushBtn.Background = _rush ? Res("DangerBrush") : (Brush)Res("SurfaceAltBrush");
        RushBtn.Foreground = _rush ? Brushes.White : Res("TextBrush");
        // A running timer takes the new interval at once; before Loaded only the button colours
        // change.
        if (_timer != null) _timer.Interval = TimeSpan.FromSeconds(_rush ? 7 : 15);
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        var themes = ThemeManager.Options;
        // If the current theme is not found, idx is -1 and the next index is 0. Otherwise it wraps
        // around, for example index 2 of 3 themes goes to 0.
        int idx = themes.FindIndex(o => o.Value == ThemeManager.Current);
        var next = themes[(idx + 1) % themes.Count];
        ThemeManager.ChangeAndSave(next.Value);
        // Reloading rebuilds the cards, whose colours were stored as strings from the old theme.
        Load();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Leaves the kitchen screen by logging out to the login screen through the waiter
        // terminal's static helper.
        WaiterTerminalV2Window.LogoutToLogin();
    }
}
