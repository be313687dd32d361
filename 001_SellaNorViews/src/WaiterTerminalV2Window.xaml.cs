/*
 * Runs a waiter terminal window that switches between four tab lists and a menu view for one open
 * order held in _order. The four tabs are tables, ready kitchen lines, ready bar lines and service
 * requests. Load decides what to show: with _order null it shows the active tab's list, and with
 * an order set it shows the menu, so each path that leaves an order clears _order before calling
 * BuildTabs and Load. Every query is scoped by the branch id read from Session at construction,
 * and each change to an order goes through OrderService and is followed by ReloadOrderLines, which
 * re-reads the order and its lines and then re-evaluates campaigns. A 15-second DispatcherTimer
 * refreshes the clock and tab counters, and reloads the list only while no order is open. Note,
 * table-operation and line-pick overlays are toggled by Visibility on this window, while pickers
 * and prompts open as modal child windows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
using SellaNor.Views;

namespace SellaNor.Views
{
    public partial class WaiterTerminalV2Window : Window
    {
        /// <summary>
        /// Each service is constructed with the window and used by all handlers below for the
        /// window's lifetime.
        /// </summary>
        private readonly ZoneService _zones = new();
        private readonly TableBoardService _board = new();
        private readonly OrderService _orders = new();
        private readonly PosCatalogService _catalog = new();
        private readonly KdsService _kds = new();
        private readonly ServiceRequestService _requests = new();
        private readonly CustomerService _customers = new();
        private readonly CampaignService _campaigns = new();
        /// <summary>
        /// Branch id taken from Session once at construction, 0 when no branch is set; every list
        /// query and every new order uses it, so a later change of Session.CurrentBranch is not
        /// followed by this window.
        /// </summary>
        private readonly int _branchId;
        /// <summary>
        /// Created in the Loaded handler, so it is still null if the window closes before loading;
        /// the Closed handler uses a null-conditional stop for that case.
        /// </summary>
        private DispatcherTimer _timer;

        // Aktif ekran
        private string _tab = "tables";          // tables | deliver | beverage | service
        /// <summary>
        /// Filter key for the table cards; zone filters carry the zone id after the five-character
        /// prefix, which LoadTables parses back out.
        /// </summary>
        private string _tableFilter = "all";     // all | zone:{id} | full | order | reserve | empty | late
        /// <summary>
        /// Besides marking the open order, this is the switch Load reads to pick between the menu
        /// and the tab views; every order handler returns early when it is null.
        /// </summary>
        private Order _order;                     // açık adisyon (null = masa listesi/sekme ekranı)
        /// <summary>
        /// Zone of the open order, copied in EnterOrder; used as the zone when adding lines and as
        /// the board to search in CurrentTableId.
        /// </summary>
        private int _zoneId;
        /// <summary>
        /// Full branch catalogue loaded in EnterOrder; FilterProducts narrows it by _categoryFilter
        /// and the search text, and a category filter of 0 matches the synthetic all-products
        /// category inserted first into _categories.
        /// </summary>
        private List<PosProduct> _allProducts = new();
        private List<ProductCategory> _categories = new();
        private int _categoryFilter; // 0 = Tümü
        /// <summary>
        /// Table ids whose cards are expanded; kept across LoadTables calls so a timer rebuild does
        /// not collapse a card the waiter opened.
        /// </summary>
        private readonly HashSet<int> _expandedTables = new();
        /// <summary>
        /// Bound once through a grouped collection view in EnterOrder; ReloadOrderLines clears and
        /// refills this same instance, so the binding set up there stays valid.
        /// </summary>
        private readonly ObservableCollection<LiveLineVM> _liveLines = new();
        /// <summary>
        /// Guards the one-time grouping setup; without it each EnterOrder would add another
        /// SeatText group description to the same default view.
        /// </summary>
        private bool _liveGrouped;
        /// <summary>
        /// Id of the line most recently added by Product_Click; ReloadOrderLines passes a match
        /// flag to that line's view model, and EnterOrder resets it to 0 for each newly opened
        /// order.
        /// </summary>
        private int _lastAddedLineId;
        private List<Campaign> _activeCampaigns = new();
        private readonly ObservableCollection<AdCampaignVM> _campaignVMs = new();
        /// <summary>
        /// Keeps RefreshCampaigns idle until LoadCampaigns has built the view models for the
        /// current order.
        /// </summary>
        private bool _campaignsLoaded;
        /// <summary>
        /// Re-entrancy guard: auto-applying a campaign calls ReloadOrderLines, which calls
        /// RefreshCampaigns again, and this flag stops that inner call from starting another
        /// auto-apply pass.
        /// </summary>
        private bool _autoApplying;
        /// <summary>
        /// Chooses the action in LinePickConfirm_Click; any value other than "split" goes to
        /// DoMoveLines.
        /// </summary>
        private string _linePickMode = "";       // split | movelines
        /// <summary>
        /// Minutes after opening at which an occupied table counts as late for the card flag and
        /// the late filter.
        /// </summary>
        private const int LateMinutes = 90;

        /// <summary>
        /// Only reads Session and fills the header texts here; chip sources, the first data load
        /// and the timer start in the Loaded handler.
        /// </summary>
        public WaiterTerminalV2Window()
        {
            InitializeComponent();
            _branchId = Session.CurrentBranch?.Id ?? 0;
            CompanyText.Text = Session.CurrentCompany?.Name ?? "SellaNor";
            BranchText.Text = Session.CurrentBranch?.Name ?? "Şube";
            UserText.Text = Session.CurrentUser?.FullName ?? "";
            RoleText.Text = Session.CurrentUser?.RoleName ?? "";

            Loaded += (_, _) =>
            {
                ClockText.Text = DateTime.Now.ToString("HH:mm");
                NoteChipHost.ItemsSource = NotePresets.General;
                AllergyChipHost.ItemsSource = NotePresets.Allergy;
                BuildTabs();
                Load();
                // The tick runs on the UI thread, as DispatcherTimer ticks do, so it updates
                // controls directly; RefreshCounters swallows its own errors, so a failed counter
                // query does not escape from the tick.
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
                _timer.Tick += (_, _) =>
                {
                    ClockText.Text = DateTime.Now.ToString("HH:mm");
                    RefreshCounters();
                    if (_order == null) Load(); // adisyon açık değilken listeleri/süreleri tazele
                };
                _timer.Start();
            };
            // Stops the timer on close so it no longer queries services for a closed window.
            Closed += (_, _) => _timer?.Stop();
        }

        /// <summary>
        /// Looks a brush up in the application resources by key on every call and falls back to
        /// gray when the key is missing or not a Brush; because nothing is cached, visuals built
        /// after a theme change use whatever the resources hold at that moment.
        /// </summary>
        private Brush Res(string key) => Application.Current.Resources[key] as Brush ?? Brushes.Gray;

        // ==================== SEKMELER ====================

        private void BuildTabs()
        {
            // Rebuilds all four tab items from fresh counts and assigns a new list to ItemsSource,
            // so nothing has to be updated in place.
            var (tableCount, orderCount, bevCount, serviceCount) = Counts();

            var tabs = new List<WtTab>
            {
                new("tables", $"🍽 Masalar ({tableCount})"),
                new("deliver", $"📦 Sipariş Teslim ({orderCount})"),
                new("beverage", $"🥤 Meşrubatlar ({bevCount})"),
                new("service", $"🔔 Yeni Servis ({serviceCount})")
            };
            foreach (var t in tabs)
            {
                // The active tab is the one whose key equals _tab; it gets the accent background
                // and white text, the rest the muted pair.
                bool active = t.Key == _tab;
                t.Bg = active ? Res("AccentBrush") : Res("SurfaceAltBrush");
                t.Fg = active ? Brushes.White : Res("TextMutedBrush");
            }
            TabHost.ItemsSource = tabs;
        }

        /// <summary>
        /// The kitchen and bar counts are numbers of distinct orders that have at least one ready
        /// line, not numbers of lines. For example, three ready Mutfak lines on orders 7, 7 and 9
        /// group into two orders, so the deliver tab shows 2. Any exception turns all four counts
        /// into zero.
        /// </summary>
        private (int tableCount, int orderCount, int bevCount, int serviceCount) Counts()
        {
            try
            {
                int tables = _orders.GetUnpaidTables(_branchId).Count;
                // Same ticket query arguments as in LoadTables and LoadDeliver, so the tab counts
                // describe the same ticket set the lists are built from.
                var tickets = _kds.GetTickets(_branchId, 0, false, 30);
                int orders = tickets.Where(l => l.StationType == StationType.Mutfak && l.LineStatus == OrderLineStatus.Hazir)
                                    .GroupBy(l => l.OrderId).Count();
                int bev = tickets.Where(l => l.StationType == StationType.Bar && l.LineStatus == OrderLineStatus.Hazir)
                                 .GroupBy(l => l.OrderId).Count();
                int services = _requests.GetActive(_branchId).Count;
                return (tables, orders, bev, services);
            }
            catch { return (0, 0, 0, 0); }
        }

        private void RefreshCounters()
        {
            // Errors are swallowed because this runs from the timer; Counts already returns zeros
            // on failure, so this catch covers failures while building the tab items.
            try { BuildTabs(); } catch { }
        }

        private void Tab_Click(object sender, RoutedEventArgs e)
        {
            // Works only for elements whose Tag is a tab item; other senders are ignored.
            if ((sender as FrameworkElement)?.Tag is not WtTab t) return;
            _tab = t.Key;
            // Runs while _order still points to the open order, so the cleanup has an id to work
            // with before the next line clears it.
            CleanupEmptyOrder();   // içinde hiçbir şey yoksa masanın siparişi var diye gösterilmesin
            _order = null;
            BuildTabs();
            Load();
        }

        /// <summary>Açık ama içi boş kalmış adisyonu siler (başka sekmeye geçerken ve pencere kapanırken).</summary>
        private void CleanupEmptyOrder()
        {
            // Nothing to clean when no order is open; any failure of DeleteIfEmpty is ignored so
            // leaving the order never blocks.
            if (_order is null) return;
            try { _orders.DeleteIfEmpty(_order.Id, Session.CurrentUserId); } catch { }
        }

        /// <summary>
        /// The cleanup runs before the base handler, so an order left open in the menu view is also
        /// handed to DeleteIfEmpty when the window closes.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            CleanupEmptyOrder();
            base.OnClosing(e);
        }

        /// <summary>
        /// Sets panel visibility from _order and _tab first, then fills only the visible tab's
        /// list. The deliver and beverage tabs share DeliverView and differ only in the station
        /// passed to LoadDeliver.
        /// </summary>
        private void Load()
        {
            bool orderOpen = _order != null;
            MenuView.Visibility = orderOpen ? Visibility.Visible : Visibility.Collapsed;
            TablesView.Visibility = !orderOpen && _tab == "tables" ? Visibility.Visible : Visibility.Collapsed;
            DeliverView.Visibility = !orderOpen && (_tab == "deliver" || _tab == "beverage") ? Visibility.Visible : Visibility.Collapsed;
            ServiceView.Visibility = !orderOpen && _tab == "service" ? Visibility.Visible : Visibility.Collapsed;
            // Hidden up front; each loader shows it again with its own text when its list comes
            // out empty.
            EmptyHint.Visibility = Visibility.Collapsed;
            // With an order open the menu is filled by EnterOrder and ReloadOrderLines, so no tab
            // list is loaded.
            if (orderOpen) return;

            try
            {
                switch (_tab)
                {
                    case "tables": LoadTables(); break;
                    case "deliver": LoadDeliver(StationType.Mutfak); break;
                    case "beverage": LoadDeliver(StationType.Bar); break;
                    case "service": LoadServices(); break;
                }
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Garson Terminali"); }
        }

        /// <summary>
        /// Builds one card per board item across all zones of the branch and joins four lookups
        /// into each card: unpaid totals and KDS lines by order id, service requests by table id,
        /// and the order's own lines. Chips are built before filtering, so their counts describe
        /// all cards.
        /// </summary>
        private void LoadTables()
        {
            // Zones are filtered by branch here, and each board item is paired with its zone so
            // every card carries the zone id the zone chips and filter use.
            var allZones = _zones.GetAll().Where(z => z.BranchId == _branchId).ToList();
            var boards = new List<(Zone zone, TableBoardItem item)>();
            foreach (var z in allZones)
                foreach (var it in _board.GetBoard(z.Id))
                    boards.Add((z, it));

            // Keyed by order id; ToDictionary throws on a repeated key, which Load then reports in
            // an error dialog.
            var unpaid = _orders.GetUnpaidTables(_branchId).ToDictionary(u => u.OrderId, u => u);
            var kds = _kds.GetTickets(_branchId, 0, false, 30).GroupBy(l => l.OrderId).ToDictionary(g => g.Key, g => g.ToList());
            var buf = _requests.GetActive(_branchId);

            // Requests without a table id are left out of both the calling set and the per-table
            // groups, so they appear only on the service tab.
            var callingTableIds = buf.Where(r => r.Type == ServiceRequestType.CagriGarson && r.TableId is int)
                                     .Select(r => r.TableId!.Value).ToHashSet();
            var requestsByTableId = buf.Where(r => r.TableId is int)
                                       .GroupBy(r => r.TableId!.Value)
                                       .ToDictionary(g => g.Key, g => g.ToList());

            var cards = new List<TableCard>();
            foreach (var (zone, it) in boards)
            {
                // Whole minutes since opening, compared with UtcNow and clamped at 0 for
                // timestamps in the future. For example, an occupied table opened 95 minutes ago
                // gives 95 ≥ 90, so IsLate becomes true, while 60 minutes does not.
                int elapsedMin = it.OpenedAt.HasValue ? Math.Max(0, (int)(DateTime.UtcNow - it.OpenedAt.Value).TotalMinutes) : 0;
                // The card holds callbacks: its open action calls OpenTable with this board item
                // and zone, and its pay action calls PayTable with the item's order id, which can
                // be null for a free table.
                var card = new TableCard(() => OpenTable(it, zone), () => PayTable(it.OrderId), Res)
                {
                    TableId = it.TableId,
                    ZoneId = zone.Id,
                    ZoneText = zone.Name,
                    TableName = it.Display,
                    Status = it.Status,
                    StatusColor = it.StatusColor,
                    StatusText = it.StatusText,
                    StatusBg = it.Status == TableBoardStatus.Occupied ? "#E91E63" : it.Status == TableBoardStatus.Reserved ? "#E9A23B" : "#6B7280",
                    BorderCol = it.Status == TableBoardStatus.Occupied ? "#E91E63" : it.Status == TableBoardStatus.Reserved ? "#E9A23B" : "#22808080",
                    IsLate = it.Status == TableBoardStatus.Occupied && elapsedMin >= LateMinutes,
                    ElapsedText = it.Status == TableBoardStatus.Occupied ? it.ElapsedText
                                 : it.Status == TableBoardStatus.Reserved ? it.TimeText : ""
                };

                // Order details are attached only to occupied tables that have an order id;
                // reserved and empty cards keep their default values.
                if (it.Status == TableBoardStatus.Occupied && it.OrderId is int oid)
                {
                    card.OrderId = oid;
                    if (unpaid.TryGetValue(oid, out var ut))
                    {
                        card.CoverText = ut.CoverCount > 0 ? $"👤 {ut.CoverCount}" : "";
                        card.AmountText = ut.Total > 0 ? $"₺{ut.Total:N2}" : "";
                        card.Amount = ut.Total;
                    }

                    var tasks = new List<TableTask>();
                    if (kds.TryGetValue(oid, out var lines))
                    {
                        // OrderWaiting looks at lines of any station that are sent or in
                        // preparation, while BeverageWaiting looks only at ready bar lines;
                        // together they drive the order-waiting filter and chip.
                        card.OrderWaiting = lines.Any(l => l.LineStatus is OrderLineStatus.MutfagaGonderildi or OrderLineStatus.Hazirlaniyor);
                        card.BeverageWaiting = lines.Any(l => l.StationType == StationType.Bar && l.LineStatus == OrderLineStatus.Hazir);
                        var bev = lines.Where(l => l.StationType == StationType.Bar && l.LineStatus == OrderLineStatus.Hazir).ToList();
                        // The bar task sums ready bar quantities cast to int per line and shows
                        // the longest wait. For example, ready lines of 2 and 1 with 4 and 9
                        // minutes give a count of 3 and "9 dk".
                        if (bev.Count > 0)
                            tasks.Add(new TableTask("#E91E63", $"Meşrubat Bekliyor ({bev.Sum(l => (int)l.Qty)})",
                                $"{bev.Max(l => l.ElapsedMinutes)} dk"));
                        // The food task counts kitchen lines that are still sent or in
                        // preparation; ready kitchen lines show up on the deliver tab instead.
                        var food = lines.Where(l => l.StationType == StationType.Mutfak
                            && l.LineStatus is OrderLineStatus.MutfagaGonderildi or OrderLineStatus.Hazirlaniyor).ToList();
                        if (food.Count > 0)
                            tasks.Add(new TableTask("#E9A23B", $"Sipariş Bekliyor ({food.Sum(l => (int)l.Qty)})",
                                $"{food.Max(l => l.ElapsedMinutes)} dk"));
                    }
                    // Every active request of the table becomes a task: waiter calls and the Diger
                    // type are red, and all other types are blue.
                    foreach (var r in requestsByTableId.TryGetValue(it.TableId, out var sl) ? sl : Enumerable.Empty<ServiceRequest>())
                    {
                        string col = r.Type switch
                        {
                            ServiceRequestType.CagriGarson => "#EF4444",
                            ServiceRequestType.Diger => "#EF4444",
                            _ => "#3B82F6"
                        };
                        tasks.Add(new TableTask(col, r.TypeText, r.ElapsedText));
                    }
                    card.Tasks = tasks;

                    // İçerik özeti + kart üzerinde tıklanınca açılacak detay + not/alerji
                    try
                    {
                        // Per-card lookups sit in their own catch, so a failure on one table
                        // leaves that card without summary and notes instead of aborting the whole
                        // list.
                        var order = _orders.GetById(oid);
                        if (order is not null)
                        {
                            // Only top-level, non-cancelled lines are summarised; component lines
                            // with a ParentLineId are skipped.
                            var parentLines = _orders.GetLines(oid).Where(l => l.ParentLineId == null && l.LineStatus != OrderLineStatus.Iptal).ToList();
                            if (parentLines.Count > 0)
                            {
                                var first = parentLines[0];
                                // The format drops trailing zeros from the quantity. For example,
                                // a first line of 2 Çay followed by two more lines gives "2x Çay
                                // ·  +2 ürün", and a single line shows no suffix.
                                card.SummaryText = $"{first.Qty:0.##}x {first.ProductName}" + (parentLines.Count > 1 ? $"  ·  +{parentLines.Count - 1} ürün" : "");
                                card.Lines = parentLines.Select(l => new TableLineRow(l)).ToList();
                                // Son sipariş → öncelik: son gönderim/yazdırma zamanı
                                // (LastPrintedAt), o yoksa kaydedilme zamanı (CreatedAt)
                                var last = parentLines.Max(l => l.LastPrintedAt ?? l.CreatedAt);
                                // The default check skips the text when neither timestamp is set;
                                // ToLocalTime converts a value whose Kind is Utc or Unspecified as
                                // if it were UTC.
                                if (last != default) card.LastOrderText = $"Son sipariş: {last.ToLocalTime():HH:mm}";
                            }
                            // The allergy note takes precedence; only one of the two notes is
                            // shown on the card, and only an allergy note marks it.
                            if (!string.IsNullOrWhiteSpace(order.AllergyNote)) { card.NoteText = "⚠ " + order.AllergyNote; card.NoteIsAllergy = true; }
                            else if (!string.IsNullOrWhiteSpace(order.Note)) { card.NoteText = "📝 " + order.Note; }
                        }
                    }
                    catch { }
                }

                // Uses the set built only from waiter-call requests; a table id of 0 or below
                // never counts as calling.
                card.IsCalling = it.TableId > 0 && callingTableIds.Contains(it.TableId);
                // Re-applies expansion remembered from earlier loads, but only to cards that have
                // lines to show.
                if (card.HasLines && _expandedTables.Contains(it.TableId)) card.IsExpanded = true;
                // Keeps _expandedTables in step with the card's own toggle, so the expansion
                // survives the next timer rebuild.
                card.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName != nameof(TableCard.IsExpanded)) return;
                    if (card.IsExpanded) _expandedTables.Add(card.TableId);
                    else _expandedTables.Remove(card.TableId);
                };
                cards.Add(card);
            }

            // Chips are built from the unfiltered list, so every chip count stays correct while
            // another filter is active.
            BuildTableFilters(allZones, cards);

            IEnumerable<TableCard> view = cards;
            // Zone keys look like "zone:12", and slicing from index 5 yields "12". A key that
            // fails to parse drops into the switch, where no case matches and all cards stay in
            // view, as they do for "all".
            if (_tableFilter.StartsWith("zone:") && int.TryParse(_tableFilter[5..], out int zid))
                view = cards.Where(c => c.ZoneId == zid);
            else switch (_tableFilter)
            {
                case "full": view = cards.Where(c => c.Status == TableBoardStatus.Occupied); break;
                case "order": view = cards.Where(c => c.OrderWaiting || c.BeverageWaiting); break;
                case "reserve": view = cards.Where(c => c.Status == TableBoardStatus.Reserved); break;
                case "empty": view = cards.Where(c => c.Status == TableBoardStatus.Empty); break;
                case "late": view = cards.Where(c => c.IsLate); break;
            }

            // Materialised once, so the binding and the empty check see the same list.
            var finalCards = view.ToList();
            TableHost.ItemsSource = finalCards;
            if (finalCards.Count == 0)
            {
                EmptyHint.Text = "Bu filtre için masa yok.";
                EmptyHint.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Chip order is fixed: all, then one chip per zone in the given zone order, then the
        /// status chips. The chip whose key equals _tableFilter is highlighted.
        /// </summary>
        private void BuildTableFilters(List<Zone> zones, List<TableCard> cards)
        {
            var chips = new List<WtChip> { new("all", $"Tümü ({cards.Count})") };
            foreach (var z in zones)
                chips.Add(new WtChip($"zone:{z.Id}", $"{z.Name} ({cards.Count(c => c.ZoneId == z.Id)})"));
            chips.Add(new WtChip("full", $"Dolu ({cards.Count(c => c.Status == TableBoardStatus.Occupied)})"));
            chips.Add(new WtChip("order", $"Sipariş Bekleyen ({cards.Count(c => c.OrderWaiting || c.BeverageWaiting)})"));
            chips.Add(new WtChip("reserve", $"Rezerve ({cards.Count(c => c.Status == TableBoardStatus.Reserved)})"));
            chips.Add(new WtChip("empty", $"Boş ({cards.Count(c => c.Status == TableBoardStatus.Empty)})"));
            chips.Add(new WtChip("late", $"Geciken ({cards.Count(c => c.IsLate)})"));
            foreach (var c in chips)
            {
                bool active = c.Key == _tableFilter;
                c.Bg = active ? Res("AccentBrush") : Res("SurfaceAltBrush");
                c.Fg = active ? Brushes.White : Res("TextMutedBrush");
            }
            TableFilterHost.ItemsSource = chips;
        }

        private void TableFilter_Click(object sender, RoutedEventArgs e)
        {
            // Only the table list is rebuilt; tab counters and panel visibility stay as they are.
            if ((sender as FrameworkElement)?.Tag is not WtChip c) return;
            _tableFilter = c.Key;
            LoadTables();
        }

        /// <summary>Masaya tıklayınca: sipariş varsa onu aç, yoksa yeni adisyon oluştur.</summary>
        private void OpenTable(TableBoardItem item, Zone zone)
        {
            try
            {
                Order order;
                // An occupied table reopens its order after reading it again by id; when the
                // lookup returns null, the waiter is told the table is no longer open and the list
                // is reloaded.
                if (item.Status == TableBoardStatus.Occupied && item.OrderId is int oid)
                {
                    var existing = _orders.GetById(oid);
                    if (existing is null) { Dialog.Info("Bu masa artık açık değil.", "Masa"); Load(); return; }
                    order = existing;
                }
                else
                {
                    // A free or reserved table gets a new order for the customer with code "PA".
                    // When no such customer exists, the exception's message reaches the catch
                    // below and no order is created.
                    var cari = _customers.GetAll().FirstOrDefault(c => c.Code == "PA")
                               ?? throw new InvalidOperationException("Varsayılan 'PA' (perakende) cari kartı bulunamadı. Cari Kartlar'dan oluşturun.");
                    // The order is created on this one table in the card's zone under the current
                    // user; EnterOrder then opens it like an existing one.
                    order = _orders.CreateOrder(_branchId, zone.Id, cari.Id, new[] { item.TableId }, Session.CurrentUserId);
                }
                EnterOrder(order);
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Masa"); }
        }

        /// <summary>Listeden "Ödeme" — masa ekranına/siparişe gerek kalmadan hesabı al.</summary>
        private void PayTable(int? orderId)
        {
            // A null order id, as on a free table, does nothing; the permission check comes before
            // any lookup.
            if (orderId is not int oid) return;
            if (!Permissions.Payment) { Dialog.Warn("Ödeme alma yetkiniz yok.", "Uyarı"); return; }
            try
            {
                var order = _orders.GetById(oid);
                if (order is null) { Dialog.Info("Bu masa artık açık değil.", "Hesap"); Load(); return; }
                // Payment is modal; once it returns, the counters and list are rebuilt to reflect
                // whatever the payment window changed.
                new PaymentWindowV2(order, Session.CurrentKioskId) { Owner = this }.ShowDialog();
                BuildTabs();
                Load();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hesap"); }
        }

        /// <summary>
        /// Opens an order in the menu view. It re-reads the order by id, keeping the passed object
        /// if the lookup returns null, resets the added-line marker, loads catalogue and campaigns,
        /// and refreshes every order panel. The final Load hides the tab views because _order is
        /// now set.
        /// </summary>
        private void EnterOrder(Order order)
        {
            _order = _orders.GetById(order.Id) ?? order;
            _zoneId = _order.ZoneId;
            SelTableText.Text = string.IsNullOrWhiteSpace(_order.TableCodes) ? _order.Code : "Masa " + _order.TableCodes;
            SelZoneText.Text = _order.ZoneName ?? "";

            _lastAddedLineId = 0;
            if (!_liveGrouped)
            {
                // The default view of _liveLines is grouped by seat text only once; later orders
                // reuse the same view because only the collection's contents change.
                var cv = CollectionViewSource.GetDefaultView(_liveLines);
                cv.GroupDescriptions.Add(new PropertyGroupDescription(nameof(LiveLineVM.SeatText)));
                LinesList.ItemsSource = cv;
                _liveGrouped = true;
            }

            // Catalogue failures are reported but do not stop the order from opening; the steps
            // below still run with whatever the fields held when the failing call threw.
            try
            {
                // The synthetic category with id 0 stands for no category filter, and
                // FilterProducts treats 0 as all products.
                _categories = new List<ProductCategory> { new() { Id = 0, Name = "Tümü" } };
                _categories.AddRange(_catalog.GetCategories());
                _categoryFilter = 0;
                _allProducts = _catalog.GetProducts(_branchId);
                // Campaigns active at the local current time are fetched once per opened order,
                // not on timer ticks.
                _activeCampaigns = _campaigns.GetActive(_branchId, DateTime.Now);
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Katalog"); }

            // LoadCampaigns evaluates campaigns against the order as it was re-read above, and
            // ReloadOrderLines evaluates them again after refreshing the lines.
            BuildCategories();
            FilterProducts();
            LoadCampaigns();
            UpdateCoverText();
            UpdateFlagVisuals();
            ReloadOrderLines();

            // The button follows the payment permission; Pay_Click and PayTable still check the
            // permission themselves.
            PayBtn.IsEnabled = Permissions.Payment;
            Load(); // sekmeyi gizle, menü göster
        }

        private void BackToTables_Click(object sender, RoutedEventArgs e)
        {
            // Same empty-order cleanup as CleanupEmptyOrder, written inline; afterwards the tables
            // tab is always shown, whatever tab was active before.
            if (_order != null) { try { _orders.DeleteIfEmpty(_order.Id, Session.CurrentUserId); } catch { } }
            _order = null;
            _tab = "tables";
            BuildTabs();
            Load();
        }

        // ==================== KATEGORİ + ÜRÜN ====================

        private void BuildCategories()
        {
            // Chip keys are category ids as strings, so the active chip is found by comparing
            // against _categoryFilter in text form.
            var chips = _categories.Select(c => new WtChip(c.Id.ToString(), c.Name)).ToList();
            foreach (var c in chips)
            {
                bool active = c.Key == _categoryFilter.ToString();
                c.Bg = active ? Res("AccentBrush") : Res("SurfaceAltBrush");
                c.Fg = active ? Brushes.White : Res("TextMutedBrush");
            }
            CategoryHost.ItemsSource = chips;
        }

        private void Category_Click(object sender, RoutedEventArgs e)
        {
            var chip = (sender as FrameworkElement)?.Tag as WtChip;
            // A chip with a non-numeric key is ignored; otherwise the filter, the chip highlight
            // and the product grid update together.
            if (chip != null && int.TryParse(chip.Key, out int id)) { _categoryFilter = id; BuildCategories(); FilterProducts(); }
        }

        private void LoadCampaigns()
        {
            // Refills the same observable collection, hides the section when no campaign is
            // active, and sets _campaignsLoaded before the first evaluation so RefreshCampaigns
            // does not return early.
            _campaignVMs.Clear();
            foreach (var c in _activeCampaigns) _campaignVMs.Add(new AdCampaignVM(c));
            CampaignHost.ItemsSource = _campaignVMs;
            CampaignSection.Visibility = _campaignVMs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            _campaignsLoaded = true;
            RefreshCampaigns();
        }

        /// <summary>Kampanya durumlarını günceller. Uygulanmış ama artık kriteri karşılamayan kampanya varsa
        /// kampanyayı kaldırıp kullanıcıyı uyarır; zorunlu ve uygun olup henüz uygulanmamış kampanyaları
        /// otomatik uygular.</summary>
        private void RefreshCampaigns()
        {
            // Works in two phases. If any applied campaign has become ineligible, the order's
            // campaign is removed, the lines are reloaded, and the method returns, because the
            // reload re-enters this method with fresh data. Otherwise it updates the statuses and
            // auto-applies mandatory eligible campaigns.
            if (!_campaignsLoaded || _order is null) return;

            var applied = _orders.GetAppliedCampaignIds(_order.Id);

            // Eligibility is asked of the service per campaign; the status loop below asks again
            // for every campaign.
            var notEligibleApplied = _campaignVMs
                .Where(v => applied.Contains(v.Camp.Id) && !_orders.IsCampaignEligible(_order.Id, v.Camp))
                .ToList();
            if (notEligibleApplied.Count > 0)
            {
                Dialog.Warn("'" + string.Join(", ", notEligibleApplied.Select(v => v.Camp.Name))
                    + "' kampanya(sı) artık kriterleri karşılamıyor; kaldırıldı.", "Kampanya");
                // Called with the order and user only; if it throws, the error is shown and the
                // lines are not reloaded.
                try { _orders.RemoveCampaign(_order.Id, Session.CurrentUserId); }
                catch (Exception ex) { Dialog.Error(ex.Message, "Kampanya"); return; }
                // The reload re-enters RefreshCampaigns, which now sees the updated applied set;
                // the return stops this call from continuing with stale data.
                ReloadOrderLines();
                return;
            }

            // Counts campaigns that are usable but not yet applied; it drives the red hint text.
            int eligibleCount = 0;
            foreach (var vm in _campaignVMs)
            {
                vm.IsApplied = applied.Contains(vm.Camp.Id);
                vm.IsEligible = _orders.IsCampaignEligible(_order.Id, vm.Camp);
                if (vm.IsEligible && !vm.IsApplied) eligibleCount++;
                // Status precedence: applied first, then eligible (mandatory ones shown as
                // automatic), then not eligible.
                vm.StatusText = vm.IsApplied ? "✓ Uygulandı"
                                : vm.IsEligible ? (vm.Camp.IsMandatory ? "🔒 OTOMATİK (zorunlu)" : "🔴 KULLANILABİLİR!")
                                : "kriter sağlanmıyor";
            }

            if (!_autoApplying)
            {
                // Zorunlu, uygun ve henüz uygulanmamış kampanyaları otomatik uygula
                var autoApply = _campaignVMs.Where(v => v.Camp.IsMandatory && v.IsEligible && !v.IsApplied).Select(v => v.Camp).ToList();
                if (autoApply.Count > 0)
                {
                    _autoApplying = true;
                    bool changed = false;
                    foreach (var camp in autoApply)
                    {
                        // changed becomes true only when at least one apply call succeeds.
                        try { _orders.ApplyCampaign(_order.Id, camp.Id, _branchId, Session.CurrentUserId); changed = true; }
                        catch { /* sessizce atla — bir sonraki RefreshCampaigns'ta tekrar denenir */ }
                    }
                    // On success, ReloadOrderLines runs while _autoApplying is still true, so the
                    // nested RefreshCampaigns updates statuses and the hint without starting
                    // another pass. The flag is cleared afterwards, and this outer call returns
                    // without writing the hint itself.
                    if (changed) { ReloadOrderLines(); _autoApplying = false; return; }
                    _autoApplying = false;
                }
            }

            // The hint reports that no campaign exists when the list is empty, a red count when
            // any is usable, and otherwise the total number of campaigns.
            CampaignHint.Text = _campaignVMs.Count == 0 ? "Şu an geçerli kampanya yok."
                                : eligibleCount > 0 ? $"🔴 {eligibleCount} kampanya kullanılabilir!"
                                : $"{_campaignVMs.Count} kampanya";
        }

        private void ApplyCampaign_Click(object sender, RoutedEventArgs e)
        {
            // Manual apply from a campaign chip; service errors show as warnings, and a successful
            // apply is followed by a reload that re-evaluates all statuses.
            if (_order is null || (sender as FrameworkElement)?.Tag is not AdCampaignVM vm) return;
            try
            {
                _orders.ApplyCampaign(_order.Id, vm.Camp.Id, _branchId, Session.CurrentUserId);
                ReloadOrderLines();
            }
            catch (Exception ex) { Dialog.Warn(ex.Message, "Kampanya"); }
        }

        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            // Skips filtering until a catalogue has been loaded, which also covers typing before
            // any order has been opened.
            if (_allProducts.Count > 0) FilterProducts();
        }

        /// <summary>
        /// The category filter checks the product's CategoryIds, so one product can appear under
        /// several categories; the search is trimmed first and matches name or code
        /// case-insensitively.
        /// </summary>
        private void FilterProducts()
        {
            string q = SearchBox.Text?.Trim() ?? "";

            IEnumerable<PosProduct> filtered = _allProducts;
            if (_categoryFilter != 0) filtered = filtered.Where(p => p.CategoryIds.Contains(_categoryFilter));
            if (q.Length > 0) filtered = filtered.Where(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || p.Code.Contains(q, StringComparison.OrdinalIgnoreCase));

            ProductHost.ItemsSource = filtered.ToList();
        }

        private void Product_Click(object sender, RoutedEventArgs e)
        {
            if (_order is null || (sender as FrameworkElement)?.Tag is not PosProduct p) return;
            // Products stopped for sale are refused before any service call.
            if (p.IsSalesStopped) { Dialog.Info($"{p.Name} şu an satışa kapalı.", "Satışta değil"); return; }
            try
            {
                // Each tap adds a line with quantity 1 at the product's price and tax rate; the
                // remaining arguments are passed as null and 0.
                var line = _orders.AddLine(_order.Id, _zoneId, p.Id, 1, p.Price, p.TaxRate, null, 0, Session.CurrentUserId);
                // The new line's id is stored before reloading, so its row view model is created
                // with the marker set.
                _lastAddedLineId = line.Id;
                ReloadOrderLines();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        // ==================== ADİSYON ====================

        private void UpdateCoverText() => CoverText.Text = $"{Math.Max(1, _order?.CoverCount ?? 1)} kişi";

        private void CoverMinus_Click(object sender, RoutedEventArgs e) => ChangeCover(-1);
        private void CoverPlus_Click(object sender, RoutedEventArgs e) => ChangeCover(1);

        private void ChangeCover(int delta)
        {
            if (_order is null) return;
            // The count never goes below 1; for example, Math.Max(1, 1 - 1) stays 1. The local
            // order and its text are updated only after the service call succeeds.
            int next = Math.Max(1, _order.CoverCount + delta);
            try
            {
                _orders.SetCoverCount(_order.Id, next, Session.CurrentUserId);
                _order.CoverCount = next;
                UpdateCoverText();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Kişi"); }
        }

        /// <summary>
        /// Central refresh after every order change: it re-reads the order (keeping the old object
        /// if the lookup returns null), rebuilds the visible lines without cancelled ones, and
        /// updates the total and cover text.
        /// </summary>
        private void ReloadOrderLines()
        {
            if (_order is null) return;
            _order = _orders.GetById(_order.Id) ?? _order;
            var lines = _orders.GetLines(_order.Id).Where(l => l.LineStatus != OrderLineStatus.Iptal).ToList();
            _liveLines.Clear();
            foreach (var l in lines)
                _liveLines.Add(new LiveLineVM(l, l.Id == _lastAddedLineId));
            TotalText.Text = _order.TotalText;
            UpdateCoverText();
            // Campaign re-evaluation can itself call back into this method after removing or
            // applying campaigns.
            RefreshCampaigns(); // satırlar değişti → kampanya uygunluğu yeniden değerlendir
        }

        /// <summary>
        /// Component rows count as no selection, so line actions only act on top-level rows.
        /// </summary>
        private LiveLineVM? Selected => LinesList.SelectedItem is LiveLineVM vm && !vm.IsComponent ? vm : null;

        /// <summary>İkram — satır fiyata dahil edilmez.</summary>
        private void Treat_Click(object sender, RoutedEventArgs e)
        {
            // Needs the payment permission; the action toggles the treat flag of the selected
            // line, and Pay_Click counts treated lines as having nothing to pay.
            if (!Permissions.Payment)
            { Dialog.Warn("İkram (bedelsiz) için yetkiniz yok; kasiyer/yönetici onayı gerekir.", "Uyarı"); return; }
            var vm = Selected; if (vm is null) { NeedSelect(); return; }
            try { _orders.SetTreat(vm.LineId, !vm.IsTreat, Session.CurrentUserId); ReloadOrderLines(); }
            catch (Exception ex) { Dialog.Error(ex.Message, "İkram"); }
        }

        private void Discount_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissions.Payment)
            { Dialog.Warn("İskonto için yetkiniz yok; kasiyer/yönetici onayı gerekir.", "Uyarı"); return; }
            var vm = Selected; if (vm is null) { NeedSelect(); return; }
            // The prompt starts from the line's current discount amount, and the entered amount is
            // sent as the line's discount.
            var win = new AmountPromptWindow("Satır İskontosu", $"{vm.ProductName} — iskonto tutarı (₺)", vm.DiscountAmount) { Owner = this };
            if (win.ShowDialog() != true) return;
            decimal sub = vm.Qty * vm.UnitPrice;
            // The discount may not exceed quantity times unit price. For example, 2 × 50 gives
            // 100, so 120 is refused and 100 is accepted.
            if (win.Amount > sub) { Dialog.Warn($"İskonto satır tutarını ({sub:N2}) aşamaz.", "Uyarı"); return; }
            try { _orders.SetLineDiscount(vm.LineId, win.Amount, Session.CurrentUserId); ReloadOrderLines(); }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        /// <summary>İptal — mutfağa gönderilmiş bir satır iptal edilince stok: Fire mi, Stoğa İade mi?
        /// sorusu sorulur (henüz gönderilmemişse yalnızca onay istenir). Ardından iptal sebebi sorulur.</summary>
        private void CancelLine_Click(object sender, RoutedEventArgs e)
        {
            var vm = Selected; if (vm is null) { NeedSelect(); return; }

            // The flag passed to CancelLine stays true for unsent lines and for a Yes answer, and
            // becomes false for No; Cancel aborts before anything is sent.
            var writeOff = true;
            if (vm.Sent)
            {
                var choice = Dialog.YesNoCancel(
                    $"'{vm.ProductName}' mutfağa gönderilmişti, iptal ediliyor.\n\nMalzemeler ne olsun?\n\n"
                    + "• EVET = STOĞA İADE\n• HAYIR = FİRE\n• VAZGEÇ = işlemi iptal et",
                    "İptal — Fire mi, Stoğa İade mi?");
                if (choice == DialogResultType.Cancel) return;
                writeOff = choice == DialogResultType.Yes;
            }
            else if (!Dialog.Confirm($"'{vm.ProductName}' iptal edilsin mi?\n(Mutfağa gönderilmediği için stok etkilenmez, hesaba da girmez.)", "İptal"))
                return;

            // The reason prompt comes after the stock choice; closing it aborts the whole
            // cancellation, and a blank reason is passed as null.
            var reasonWin = new ReasonPromptWindow("İptal Sebebi", $"'{vm.ProductName}' iptal sebebi") { Owner = this };
            if (reasonWin.ShowDialog() != true) return;
            try { _orders.CancelLine(vm.LineId, Session.CurrentUserId, writeOff, string.IsNullOrWhiteSpace(reasonWin.Reason) ? null : reasonWin.Reason); ReloadOrderLines(); }
            catch (Exception ex) { Dialog.Error(ex.Message, "İptal"); }
        }

        private void Note_Click(object sender, RoutedEventArgs e)
        {
            var vm = Selected; if (vm is null) { NeedSelect(); return; }
            // The prompt starts from the line's current kitchen note; a blank result clears the
            // note, and any other text is trimmed before saving.
            var win = new TextPromptWindow("Ürün Açıklaması", "Örn: az pişmiş, sossuz...", vm.KitchenNote, NotePresets.General) { Owner = this };
            if (win.ShowDialog() != true) return;
            try { _orders.UpdateLineNote(vm.LineId, string.IsNullOrWhiteSpace(win.Value) ? null : win.Value.Trim(), Session.CurrentUserId); ReloadOrderLines(); }
            catch (Exception ex) { Dialog.Error(ex.Message, "Açıklama"); }
        }

        /// <summary>Gönderilmiş satırları yeniden yazdırır; yazdırma sayısını artırır.</summary>
        private void Reprint_Click(object sender, RoutedEventArgs e)
        {
            if (_order is null) return;
            try
            {
                // Lines are reloaded after the call so the view reflects whatever the reprint
                // changed on them.
                _orders.Reprint(_order.Id, Session.CurrentUserId);
                ReloadOrderLines();
                Dialog.Info("Gönderilmiş satırların yazdırma sayısı artırıldı.", "Yeniden Yazdır");
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Yazdır"); }
        }

        private static void NeedSelect() => Dialog.Info("Önce soldan bir satır seçin.", "Uyarı");

        /// <summary>Hesap/sipariş fişi — siparişin durumundan bağımsız her zaman açılabilir.</summary>
        private void Receipt_Click(object sender, RoutedEventArgs e)
        {
            if (_order is null) return;
            // Opens regardless of the order's status; only a missing order or an exception from
            // the window stops it.
            try { new HesapFisiWindow(_order) { Owner = this }.ShowDialog(); }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hesap"); }
        }

        /// <summary>
        /// Mirrors the local order's VIP and priority flags on the menu buttons and marks the
        /// allergy button when an allergy note is present.
        /// </summary>
        private void UpdateFlagVisuals()
        {
            if (_order is null) return;
            StyleSwitch(VipBtn, _order.IsVip);
            StyleSwitch(PriorityBtn, _order.Priority);
            AllergyBtn.Content = string.IsNullOrWhiteSpace(_order.AllergyNote) ? "⚠ Alerji" : "⚠ Alerji ✓";
        }

        private void Vip_Click(object sender, RoutedEventArgs e)
        {
            if (_order is null) return;
            // Flips the local flag first, then passes null for priority so the call sends only the
            // VIP flag.
            try { _order.IsVip = !_order.IsVip; _orders.SetOrderFlags(_order.Id, _order.IsVip, null, Session.CurrentUserId); UpdateFlagVisuals(); }
            catch (Exception ex) { Dialog.Error(ex.Message, "VIP"); }
        }

        private void Priority_Click(object sender, RoutedEventArgs e)
        {
            if (_order is null) return;
            // Mirror of the VIP handler: null for VIP, so only the priority flag is sent.
            try { _order.Priority = !_order.Priority; _orders.SetOrderFlags(_order.Id, null, _order.Priority, Session.CurrentUserId); UpdateFlagVisuals(); }
            catch (Exception ex) { Dialog.Error(ex.Message, "Öncelik"); }
        }

        private void Allergy_Click(object sender, RoutedEventArgs e)
        {
            if (_order is null) return;
            var win = new TextPromptWindow("Alerji Notu", "Örn: Fıstık alerjisi", _order.AllergyNote, NotePresets.Allergy) { Owner = this };
            if (win.ShowDialog() != true) return;
            try
            {
                // A blank entry is stored as null, which clears the note; other text is trimmed
                // before it goes to the service.
                _order.AllergyNote = string.IsNullOrWhiteSpace(win.Value) ? null : win.Value.Trim();
                _orders.SetAllergyNote(_order.Id, _order.AllergyNote, Session.CurrentUserId);
                UpdateFlagVisuals();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Alerji"); }
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            if (_order is null) return;
            try
            {
                // Sends the pending lines and receives tickets; the lines are reloaded first, so
                // the view shows their new state before printing starts.
                var tickets = _orders.SendToKitchen(_order.Id, Session.CurrentUserId);
                ReloadOrderLines();

                // Tickets with a printer are printed locally and counted only when the print
                // returns true; tickets without one are counted separately, and a failed print is
                // counted in neither.
                int autoPrinted = 0, noPrinter = 0;
                foreach (var ticket in tickets)
                {
                    if (ticket.HasPrinter)
                    {
                        if (ReceiptVisual.PrintKitchen(ticket)) autoPrinted++;
                    }
                    else noPrinter++;
                }

                string msg = "Bekleyen satırlar mutfağa/reyonlara gönderildi.";
                if (autoPrinted > 0) msg += $"\n🖨 {autoPrinted} reyon fişi yazıcıdan basıldı.";
                if (noPrinter > 0) msg += $"\n{noPrinter} reyon yazıcısız (yalnız ekran/KDS'te görünür).";
                Dialog.Info(msg, "Mutfağa Gönder");
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void Pay_Click(object sender, RoutedEventArgs e)
        {
            if (_order is null) return;
            // The permission check comes before reading lines, so a user without permission never
            // reaches the line query.
            if (!Permissions.Payment) { Dialog.Warn("Ödeme alma yetkiniz yok.", "Uyarı"); return; }
            // Refuses when every line is cancelled, settled or a treat; All returns true for an
            // order with no lines, so an empty order also counts as nothing to pay.
            if (_orders.GetLines(_order.Id).All(l => l.LineStatus == OrderLineStatus.Iptal || l.SettledClFicheId is not null || l.IsTreat))
            { Dialog.Info("Ödenecek açık satır yok.", "Ödeme"); return; }

            new PaymentWindowV2(_order, Session.CurrentKioskId) { Owner = this }.ShowDialog();
            // Re-reads the order after the modal closes: a null result or a closed status returns
            // to the tables tab, and otherwise the menu stays with reloaded lines.
            _order = _orders.GetById(_order.Id);
            if (_order is null || _order.Status == OrderStatus.Kapandi)
            {
                _order = null; _tab = "tables"; BuildTabs(); Load();
            }
            else ReloadOrderLines();
        }

        // ==================== MASA NOTU (overlay) ====================

        private void TableNote_Click(object sender, RoutedEventArgs e)
        {
            if (_order is null) return;
            // Copies the order's current notes and flags into the overlay controls; nothing is
            // stored until NoteSave_Click.
            NoteBox.Text = _order.Note ?? "";
            AllergyBox.Text = _order.AllergyNote ?? "";
            StyleSwitch(VipSwitch, _order.IsVip);
            StyleSwitch(PrioritySwitch, _order.Priority);
            NoteOverlay.Visibility = Visibility.Visible;
        }

        private void NoteChip_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not string txt) return;
            // Sets the chip text when the box is blank, and otherwise appends it after a comma.
            // For example, "az pişmiş" followed by "sossuz" gives "az pişmiş, sossuz".
            NoteBox.Text = string.IsNullOrWhiteSpace(NoteBox.Text) ? txt : NoteBox.Text.TrimEnd() + ", " + txt;
        }

        private void AllergyChip_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not string txt) return;
            AllergyBox.Text = string.IsNullOrWhiteSpace(AllergyBox.Text) ? txt : AllergyBox.Text.TrimEnd() + ", " + txt;
        }

        private void VipSwitch_Click(object sender, RoutedEventArgs e) => StyleSwitch(VipSwitch, !SwitchOn(VipSwitch));
        private void PrioritySwitch_Click(object sender, RoutedEventArgs e) => StyleSwitch(PrioritySwitch, !SwitchOn(PrioritySwitch));
        /// <summary>
        /// Switch state lives in the button's Tag as a boxed bool; any other Tag value reads as
        /// off.
        /// </summary>
        private static bool SwitchOn(Button b) => b.Tag is true;

        /// <summary>
        /// Sets the state and the colours together, so SwitchOn always matches what the button
        /// shows.
        /// </summary>
        private void StyleSwitch(Button b, bool on)
        {
            b.Tag = on;
            b.Background = on ? Res("AccentBrush") : Res("SurfaceAltBrush");
            b.Foreground = on ? Brushes.White : Res("TextBrush");
        }

        private void NoteCancel_Click(object sender, RoutedEventArgs e) => NoteOverlay.Visibility = Visibility.Collapsed;

        private void NoteSave_Click(object sender, RoutedEventArgs e)
        {
            // With no order there is nothing to save, so the overlay simply closes.
            if (_order is null) { NoteOverlay.Visibility = Visibility.Collapsed; return; }
            try
            {
                string? note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
                string? allergy = string.IsNullOrWhiteSpace(AllergyBox.Text) ? null : AllergyBox.Text.Trim();
                bool vip = SwitchOn(VipSwitch), priority = SwitchOn(PrioritySwitch);
                // Three separate service calls; if one throws, the calls before it have already
                // run, the local order keeps its old values, and the overlay stays open behind the
                // error dialog.
                _orders.SetOrderNote(_order.Id, note, Session.CurrentUserId);
                _orders.SetAllergyNote(_order.Id, allergy, Session.CurrentUserId);
                _orders.SetOrderFlags(_order.Id, vip, priority, Session.CurrentUserId);
                _order.Note = note; _order.AllergyNote = allergy; _order.IsVip = vip; _order.Priority = priority;
                UpdateFlagVisuals();
                NoteOverlay.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Masa Notu"); }
        }

        // ==================== TESLİM SEKMELERİ (mutfaktan hazır olanlar) ====================

        private void LoadDeliver(StationType station)
        {
            // Builds one card per order that has ready lines for the given station; table title,
            // zone, waiter, VIP and allergy data come from the group's first line, and the card
            // keeps all its lines for Deliver_Click.
            var deliver = _kds.GetTickets(_branchId, 0, false, 30).Where(l => l.StationType == station && l.LineStatus == OrderLineStatus.Hazir)
                .GroupBy(l => l.OrderId)
                .Select(g =>
                {
                    var first = g.First();
                    return new DeliverCard
                    {
                        OrderId = g.Key,
                        TableTitle = string.IsNullOrWhiteSpace(first.TableCodes) ? first.OrderCode : "Masa " + first.TableCodes,
                        ZoneText = first.ZoneName ?? "",
                        WaiterName = first.WaiterName ?? "",
                        IsVip = first.IsVip,
                        HasAllergy = first.HasAllergy,
                        AllergyNote = first.AllergyNote,
                        Lines = g.ToList()
                    };
                })
                .ToList();
            DeliverHost.ItemsSource = deliver;
            if (deliver.Count == 0)
            {
                EmptyHint.Text = station == StationType.Bar ? "Teslim bekleyen meşrubat yok." : "Teslim bekleyen sipariş yok.";
                EmptyHint.Visibility = Visibility.Visible;
            }
        }

        /// <summary>Teslim edildi → ilgili istasyonun hazır satırlarını servis edildi işaretle.</summary>
        private void Deliver_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not DeliverCard card) return;
            try
            {
                // Marks each line on the card as delivered, one call at a time; if a call throws,
                // the lines before it stay marked and the tab is not rebuilt until the next load.
                foreach (var l in card.Lines)
                    _orders.SetLineStatus(l.LineId, OrderLineStatus.Teslim, Session.CurrentUserId);
                BuildTabs();
                Load();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Teslim"); }
        }

        // ==================== YENİ SERVİS ====================

        private void LoadServices()
        {
            // One card per active request of the branch, including requests without a table.
            var cards = _requests.GetActive(_branchId).Select(r => new ServiceCard(r)).ToList();
            ServiceHost.ItemsSource = cards;
            if (cards.Count == 0)
            {
                EmptyHint.Text = "Bekleyen servis isteği yok.";
                EmptyHint.Visibility = Visibility.Visible;
            }
        }

        private void ServiceComplete_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not ServiceCard card) return;
            try
            {
                // The counters are rebuilt after completion so the service tab count drops without
                // waiting for the timer.
                _requests.Complete(card.Id, Session.CurrentUserId);
                BuildTabs();
                Load();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Servis"); }
        }

        // ==================== MASA İŞLEMLERİ (taşı / böl / birleştir / kişi aktar) ====================

        private void TableOps_Click(object sender, RoutedEventArgs e)
        {
            if (_order is null) return;
            // Titles the overlay with the order's table codes, or with the order code when it has
            // none.
            TableOpsSubText.Text = string.IsNullOrWhiteSpace(_order.TableCodes) ? _order.Code : "Masa " + _order.TableCodes;
            TableOpsOverlay.Visibility = Visibility.Visible;
        }

        private void TableOpsClose_Click(object sender, RoutedEventArgs e) => TableOpsOverlay.Visibility = Visibility.Collapsed;

        /// <summary>Masa seçici listesi: wantEmpty ise boş/rezerve masalar, değilse açık adisyonu olan dolu masalar.</summary>
        private List<TablePickItem> BuildTablePicks(bool wantEmpty, int? excludeTableId)
        {
            // Walks every board of the branch, as LoadTables does. With wantEmpty, every table
            // without an open order is offered (empty, reserved, or occupied without an order id);
            // otherwise only occupied tables with an order id are offered, labelled with their
            // unpaid total when it is above zero.
            var picks = new List<TablePickItem>();
            var unpaid = _orders.GetUnpaidTables(_branchId).ToDictionary(u => u.OrderId, u => u);
            foreach (var z in _zones.GetAll().Where(z => z.BranchId == _branchId).ToList())
            {
                foreach (var it in _board.GetBoard(z.Id))
                {
                    // Keeps the current table out of the list, so merging or moving lines into the
                    // order's own table cannot be picked.
                    if (excludeTableId is int excluded && it.TableId == excluded) continue;
                    bool full = it.Status == TableBoardStatus.Occupied && it.OrderId is int;
                    if (wantEmpty)
                    {
                        if (full) continue;
                        picks.Add(new TablePickItem
                        {
                            TableId = it.TableId,
                            OrderId = null,
                            ZoneText = z.Name,
                            TableName = it.Display,
                            SubText = it.Status == TableBoardStatus.Reserved ? "Rezerve" : "Boş",
                            BorderCol = it.Status == TableBoardStatus.Reserved ? "#E9A23B" : "#22808080"
                        });
                    }
                    else if (full)
                    {
                        int oid = it.OrderId!.Value;
                        // Falls back to the plain occupied label when the order has no unpaid
                        // entry or its total is zero.
                        string amount = unpaid.TryGetValue(oid, out var ut) && ut.Total > 0 ? $"₺{ut.Total:N2}" : "";
                        picks.Add(new TablePickItem
                        {
                            TableId = it.TableId,
                            OrderId = oid,
                            ZoneText = z.Name,
                            TableName = it.Display,
                            SubText = string.IsNullOrEmpty(amount) ? "Dolu" : amount,
                            BorderCol = "#E91E63"
                        });
                    }
                }
            }
            return picks;
        }

        /// <summary>
        /// Searches only the board of the order's zone and returns the first table carrying this
        /// order id, or null when none does.
        /// </summary>
        private int? CurrentTableId() =>
            _order is null ? null : _board.GetBoard(_zoneId).FirstOrDefault(b => b.OrderId == _order.Id)?.TableId;

        private void OpMove_Click(object sender, RoutedEventArgs e)
        {
            if (_order is null) return;
            TableOpsOverlay.Visibility = Visibility.Collapsed;
            // Only free tables are offered; after the move the window leaves the order and shows
            // the table list.
            var picks = BuildTablePicks(true, null);
            var win = new TablePickerWindow("➡ Taşı", "Adisyonun taşınacağı BOŞ masayı seçin.", picks, "Taşınacak boş masa yok.") { Owner = this };
            if (win.ShowDialog() != true || win.Selected is not { } target) return;
            try
            {
                _orders.MoveOrder(_order.Id, target.TableId, Session.CurrentUserId);
                Dialog.Info($"Adisyon '{target.TableName}' masasına taşındı.", "Taşı");
                ReturnToTablesAfterOp();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Taşı"); }
        }

        private void OpMerge_Click(object sender, RoutedEventArgs e)
        {
            if (_order is null) return;
            TableOpsOverlay.Visibility = Visibility.Collapsed;
            // Offers occupied tables other than the current one; the chosen pick must carry an
            // order id, and the merge asks for confirmation first.
            var picks = BuildTablePicks(false, CurrentTableId());
            var win = new TablePickerWindow("🔗 Birleştir", "Bu adisyon, seçtiğiniz DOLU masanın açık adisyonuna aktarılıp kapanır.", picks, "Birleştirilecek dolu masa yok.") { Owner = this };
            if (win.ShowDialog() != true || win.Selected is not { } target || target.OrderId is not int targetOrderId) return;
            if (!Dialog.Confirm($"Bu adisyon '{target.TableName}' masasıyla birleştirilsin mi?", "Birleştir")) return;
            try
            {
                _orders.MergeOrders(_order.Id, targetOrderId, Session.CurrentUserId);
                Dialog.Info($"Adisyon '{target.TableName}' masasıyla birleştirildi.", "Birleştir");
                ReturnToTablesAfterOp();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Birleştir"); }
        }

        private void OpSplit_Click(object sender, RoutedEventArgs e)
        {
            if (_order is null) return;
            TableOpsOverlay.Visibility = Visibility.Collapsed;
            OpenLinePick("split", "✂ Böl — Bölünecek kalemleri/kişiyi seçin");
        }

        private void OpMoveLines_Click(object sender, RoutedEventArgs e)
        {
            if (_order is null) return;
            TableOpsOverlay.Visibility = Visibility.Collapsed;
            OpenLinePick("movelines", "👤 Kişi Aktar — Aktarılacak kalemleri/kişiyi seçin");
        }

        private void OpenLinePick(string mode, string title)
        {
            if (_order is null) return;
            _linePickMode = mode;
            LinePickTitle.Text = title;
            // Only top-level lines that are neither cancelled nor settled can be picked; an empty
            // result shows a message and leaves the overlay closed.
            var rows = _orders.GetLines(_order.Id)
                .Where(l => l.ParentLineId == null && l.LineStatus != OrderLineStatus.Iptal && l.SettledClFicheId == null)
                .Select(l => new LinePickVM(l))
                .ToList();
            if (rows.Count == 0) { Dialog.Info("Taşınacak (ödenmemiş) kalem yok.", "Masa İşlemleri"); return; }
            LinePickHost.ItemsSource = rows;

            // The first chip uses seat -1 to mean all rows, followed by one chip per distinct seat
            // number in ascending order, labelled with that seat's text.
            var seats = new List<SeatChip> { new(-1, "Tümü") };
            foreach (var g in rows.GroupBy(r => r.SeatNo).OrderBy(g => g.Key))
                seats.Add(new SeatChip(g.Key, g.First().SeatText));
            SeatChipHost.ItemsSource = seats;
            LinePickOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Reads the rows back from ItemsSource; when nothing is bound, an empty list is returned
        /// instead.
        /// </summary>
        private List<LinePickVM> LinePickRows => LinePickHost.ItemsSource as List<LinePickVM> ?? new List<LinePickVM>();

        private void SeatChip_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not SeatChip chip) return;
            foreach (var r in LinePickRows)
                r.IsChecked = chip.SeatNo == -1 || r.SeatNo == chip.SeatNo;
            LinePickHost.Items.Refresh();
        }

        private void LinePickCancel_Click(object sender, RoutedEventArgs e) => LinePickOverlay.Visibility = Visibility.Collapsed;

        private void LinePickConfirm_Click(object sender, RoutedEventArgs e)
        {
            if (_order is null) { LinePickOverlay.Visibility = Visibility.Collapsed; return; }
            // At least one checked row is required; the overlay closes before the follow-up picker
            // opens, and the mode saved by OpenLinePick chooses between split and move.
            var ids = LinePickRows.Where(r => r.IsChecked).Select(r => r.LineId).ToList();
            if (ids.Count == 0) { Dialog.Warn("En az bir kalem seçin.", "Masa İşlemleri"); return; }
            LinePickOverlay.Visibility = Visibility.Collapsed;
            if (_linePickMode == "split") DoSplit(ids);
            else DoMoveLines(ids);
        }

        private void DoSplit(List<int> ids)
        {
            if (_order is null) return;
            // Only free tables are offered as split targets; the current order stays open and is
            // reloaded without the moved lines.
            var picks = BuildTablePicks(true, null);
            var win = new TablePickerWindow("✂ Böl", "Seçili kalemlerin taşınacağı BOŞ masayı seçin.", picks, "Bölünecek boş masa yok.") { Owner = this };
            if (win.ShowDialog() != true || win.Selected is not { } target) return;
            try
            {
                // The service returns the new order, whose table codes or code form the
                // confirmation title.
                var newOrder = _orders.SplitOrder(_order.Id, ids, target.TableId, Session.CurrentUserId);
                string title = string.IsNullOrWhiteSpace(newOrder.TableCodes) ? newOrder.Code : "Masa " + newOrder.TableCodes;
                Dialog.Info($"{ids.Count} kalem yeni adisyona bölündü: {title}", "Böl");
                ReloadOrderLines();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Böl"); }
        }

        private void DoMoveLines(List<int> ids)
        {
            if (_order is null) return;
            // Offers occupied tables other than the current one; the service returns how many
            // lines moved, which the message reports.
            var picks = BuildTablePicks(false, CurrentTableId());
            var win = new TablePickerWindow("👤 Kişi Aktar", "Seçili kalemlerin aktarılacağı DOLU masayı seçin.", picks, "Aktarılacak dolu masa yok.") { Owner = this };
            if (win.ShowDialog() != true || win.Selected is not { } target || target.OrderId is not int targetOrderId) return;
            try
            {
                int moved = _orders.MoveLines(_order.Id, ids, targetOrderId, Session.CurrentUserId);
                Dialog.Info($"{moved} kalem '{target.TableName}' masasına aktarıldı.", "Kişi Aktar");
                ReloadOrderLines();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Kişi Aktar"); }
        }

        private void ReturnToTablesAfterOp()
        {
            // Clears the open order and shows the tables tab with fresh counters.
            _order = null;
            _tab = "tables";
            BuildTabs();
            Load();
        }

        // ==================== TEMA + ÇIKIŞ ====================

        private void Theme_Click(object sender, RoutedEventArgs e)
        {
            var options = ThemeManager.Options;
            // Cycles to the next theme option and wraps around. With three options and the current
            // at index 2, (2 + 1) % 3 selects index 0; a current theme missing from the list gives
            // -1, so the first option is chosen.
            int index = options.FindIndex(o => o.Value == ThemeManager.Current);
            ThemeManager.ChangeAndSave(options[(index + 1) % options.Count].Value);
            BuildTabs();
            // Brushes are picked when chips and buttons are built, so they are rebuilt here. With
            // no order open the list reloads; otherwise only the category chips and flag buttons
            // are restyled.
            if (_order is null) { Load(); return; }
            BuildCategories();
            UpdateFlagVisuals();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => LogoutToLogin();

        /// <summary>Oturumu kapatır, giriş ekranını açar ve diğer tüm pencereleri kapatır.</summary>
        internal static void LogoutToLogin()
        {
            // Session is cleared first, and the new login window becomes MainWindow and is shown
            // before the other windows close.
            Session.Clear();
            var login = new LoginWindow();
            Application.Current.MainWindow = login;
            login.Show();
            // Windows are copied to an array because closing one changes
            // Application.Current.Windows during the loop. Every window except the new login
            // closes, this one included, and its OnClosing still runs the empty-order cleanup.
            var windows = new Window[Application.Current.Windows.Count];
            Application.Current.Windows.CopyTo(windows, 0);
            foreach (var w in windows)
                if (!ReferenceEquals(w, login)) w.Close();
        }
    }
}
