/*
 * Drives the table board for the session's branch: on load it starts a clock and fills the zone
 * list, the open-order list and the unpaid-table list, then sets up the left panel. Choosing a
 * zone reloads its table layout and limits the open-order list to that zone. Clicking a table
 * reopens its order or creates a new one for the "PA" customer. Every order dialog goes through
 * OpenAdisyon, which blocks re-entry, deletes the order if it was left empty and refreshes all
 * lists. The move, split and merge toolbar actions gather source and target through choice
 * dialogs, call the order service and then Refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>
/// Masa panosu: üst araç çubuğu, sol adisyon/ödenmemiş paneli, masa yerleşimi
/// ve alt lokasyon seçimi.
/// </summary>
public partial class MasaBoardWindow : Window
{
    /// <summary>
    /// Read once in the constructor; it is 0 when the session has no branch, so only zones and
    /// orders stored under branch 0 would match.
    /// </summary>
    private readonly int _branchId;
    private readonly ZoneService _zoneService = new();
    private readonly TableBoardService _boardService = new();
    private readonly OrderService _orderService = new();
    private readonly CustomerService _customerService = new();

    public MasaBoardWindow()
    {
        InitializeComponent();
        _branchId = Session.CurrentBranch?.Id ?? 0;

        BranchText.Text = Session.CurrentBranch?.Name ?? "-";
        UserText.Text = Session.CurrentUser?.FullName ?? "";

        // ApplyLeftPanelView runs after both list loads because it sums the ItemsSource those
        // loads set.
        Loaded += (_, _) =>
        {
            StartClock();
            LoadSalons();
            LoadAdisyonList();
            LoadUnpaidList();
            ApplyLeftPanelView();
            // İade aracı yalnızca ödeme yetkisi olanlara.
            RefundToolButton.Visibility = Permissions.Payment ? Visibility.Visible : Visibility.Collapsed;
        };
        // The null-conditional covers a window closed before Loaded ran StartClock; stopping the
        // timer ends ticks that write to a closed window.
        Closed += (_, _) => _clock?.Stop();
    }

    private void Refund_Click(object sender, RoutedEventArgs e)
    {
        // Modal refund dialog; the board is not refreshed after it closes.
        new IadeWindow { Owner = this }.ShowDialog();
    }

    // ------------------------------------------------------------ saat ---

    private DispatcherTimer? _clock;

    private void StartClock()
    {
        ClockText.Text = DateTime.Now.ToString("HH:mm");
        // Because the display only shows HH:mm, a 20-second tick means the shown minute can lag by
        // up to 20 seconds.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _clock.Tick += (_, _) => ClockText.Text = DateTime.Now.ToString("HH:mm");
        _clock.Start();
    }

    // ------------------------------------------------------- salon/masa ---

    private void LoadSalons()
    {
        // All zones are fetched and filtered to the branch in memory.
        var zones = _zoneService.GetAll()
            .Where(z => z.BranchId == _branchId)
            .ToList();
        SalonList.ItemsSource = zones;
        if (zones.Count > 0)
        {
            // Selecting the first zone hands loading of the board and the zone-filtered order list
            // to Salon_Changed.
            SalonList.SelectedIndex = 0;
        }
        else
        {
            // With no zones, the board is cleared and a hint is shown. Because no zone is
            // selected, LoadAdisyonList then lists every open order of the branch.
            BoardHost.ItemsSource = null;
            BreadcrumbText.Text = "Bu şubede lokasyon tanımlı değil";
            EmptyHint.Text = "Bu şubede lokasyon/masa yok. Yönetim → Lokasyonlar ve Masa Planı'ndan ekleyin.";
            EmptyHint.Visibility = Visibility.Visible;
            LoadAdisyonList();
        }
    }

    private void Salon_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A null or non-Zone selection, such as one left by a cleared list, is ignored.
        if (SalonList.SelectedItem is not Zone salon)
        {
            return;
        }
        BreadcrumbText.Text = "Katlar › " + salon.Name;
        LoadBoard(salon.Id);
        // Re-filters the left list to the newly chosen zone.
        LoadAdisyonList();
    }

    private void LoadBoard(int zoneId)
    {
        try
        {
            var items = _boardService.GetBoard(zoneId);
            BoardHost.ItemsSource = items;
            // The hint shows only when the zone has no tables. On an exception the previous board
            // stays bound and the message is shown.
            EmptyHint.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Dialog.Error(ex.Message, "Hata");
        }
    }

    private void LoadAdisyonList()
    {
        try
        {
            var orders = _orderService.GetOpenOrders(_branchId);
            // With a zone selected, only its orders are listed; otherwise all open orders of the
            // branch are shown.
            if (SalonList.SelectedItem is Zone z)
            {
                orders = orders.Where(o => o.ZoneId == z.Id).ToList();
            }
            AdisyonList.ItemsSource = orders;
            AdisyonCountText.Text = $"{orders.Count} ADİSYON";
            // N2 follows the current culture. For example, totals of 120.50 and 79.50 give "2
            // ADİSYON" and ₺200.00. ApplyLeftPanelView rewrites this text when the unpaid tab is
            // active.
            AdisyonTotalText.Text = $"₺{orders.Sum(o => o.Total):N2}";
        }
        catch (Exception ex)
        {
            Dialog.Error(ex.Message, "Hata");
        }
    }

    private void LoadUnpaidList()
    {
        // Guards against a call made before the named element exists.
        if (UnpaidList == null)
        {
            return;
        }
        try
        {
            var rows = _orderService.GetUnpaidTables(_branchId);
            UnpaidList.ItemsSource = rows;
            // A row counts as waiting when it is partly paid or has a bill request. For example, 5
            // rows with 2 flagged give "5 masa · 2 ödeme bekliyor". This list is not filtered by
            // zone.
            var partial = rows.Count(r => r.IsPartial || r.HasBillRequest);
            UnpaidCountText.Text = $"{rows.Count} masa · {partial} ödeme bekliyor";
        }
        catch (Exception ex)
        {
            Dialog.Error(ex.Message, "Hata");
        }
    }

    private void LeftTab_Changed(object sender, RoutedEventArgs e) => ApplyLeftPanelView();

    private void ApplyLeftPanelView()
    {
        // Tab check events can fire while XAML is still loading, before these lists exist.
        if (UnpaidList == null || AdisyonList == null)
        {
            return;
        }

        // IsChecked is bool?, so a null state counts as the open-orders tab.
        var unpaid = TabUnpaid.IsChecked == true;
        UnpaidList.Visibility = unpaid ? Visibility.Visible : Visibility.Collapsed;
        UnpaidCountText.Visibility = unpaid ? Visibility.Visible : Visibility.Collapsed;
        AdisyonList.Visibility = unpaid ? Visibility.Collapsed : Visibility.Visible;
        AdisyonCountText.Visibility = unpaid ? Visibility.Collapsed : Visibility.Visible;

        if (unpaid)
        {
            // The footer is recomputed from the already-bound rows without a reload; a null
            // ItemsSource sums to ₺0.00.
            var rows = UnpaidList.ItemsSource as IEnumerable<UnpaidTable> ?? Enumerable.Empty<UnpaidTable>();
            LeftFooterLabel.Text = "KALAN";
            AdisyonTotalText.Text = $"₺{rows.Sum(r => r.Remaining):N2}";
        }
        else
        {
            LeftFooterLabel.Text = "TOPLAM";
            var orders = AdisyonList.ItemsSource as IEnumerable<Order> ?? Enumerable.Empty<Order>();
            AdisyonTotalText.Text = $"₺{orders.Sum(o => o.Total):N2}";
        }
    }

    private void Unpaid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (UnpaidList.SelectedItem is not UnpaidTable row)
        {
            return;
        }
        // The order is reloaded by id; if it no longer exists, nothing opens and no refresh
        // happens.
        var order = _orderService.GetById(row.OrderId);
        if (order != null)
        {
            OpenAdisyon(order);
        }
    }

    /// <summary>
    /// Reloads the board, both lists and then the footer. The footer must come last because it
    /// reads the lists' ItemsSource.
    /// </summary>
    private void Refresh()
    {
        if (SalonList.SelectedItem is Zone z)
        {
            LoadBoard(z.Id);
        }
        LoadAdisyonList();
        LoadUnpaidList();
        ApplyLeftPanelView();
    }

    // ------------------------------------------------- masa tıklama ---

    private void Table_Click(object sender, RoutedEventArgs e)
    {
        // Each table button carries its TableBoardItem as DataContext.
        if (sender is not FrameworkElement fe || fe.DataContext is not TableBoardItem item)
        {
            return;
        }
        if (SalonList.SelectedItem is not Zone salon)
        {
            return;
        }

        try
        {
            Order? order;
            // Only an occupied table with an order id reopens that order; any other table gets a
            // new order.
            if (item.Status == TableBoardStatus.Occupied && item.OrderId is int orderId)
            {
                var existing = _orderService.GetById(orderId);
                // The order closed after the board was loaded, so the board is refreshed instead
                // of opening a stale order.
                if (existing == null)
                {
                    Dialog.Info("Bu masa artık açık değil, liste yenileniyor.", "Masa");
                    Refresh();
                    return;
                }
                order = existing;
            }
            else
            {
                // Boş masa: perakende (varsayılan) cari ile yeni adisyon.
                var pa = _customerService.GetAll().FirstOrDefault(c => c.Code == "PA")
                         ?? throw new InvalidOperationException(
                             "Varsayılan 'PA' (perakende) cari kartı bulunamadı. Cari Kartlar'dan oluşturun.");
                // The new order is created for this branch, zone and default customer, with this
                // single table and the current user. A missing "PA" card throws, and the catch
                // below shows the message.
                order = _orderService.CreateOrder(_branchId, salon.Id, pa.Id, new[] { item.TableId },
                    Session.CurrentUserId);
            }

            OpenAdisyon(order);
        }
        catch (Exception ex)
        {
            Dialog.Error(ex.Message, "Hata");
        }
    }

    private void Adisyon_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (AdisyonList.SelectedItem is not Order o)
        {
            return;
        }
        // Reloaded by id because the list item may be stale.
        var order = _orderService.GetById(o.Id);
        if (order != null)
        {
            OpenAdisyon(order);
        }
    }

    /// <summary>
    /// Re-entry flag: ShowDialog keeps processing input, so a second click or double-click while a
    /// dialog is open would otherwise open another.
    /// </summary>
    private bool _adisyonOpen;

    private void OpenAdisyon(Order order)
    {
        if (_adisyonOpen)
        {
            return;
        }
        _adisyonOpen = true;
        try
        {
            // The finally block resets the flag even if the dialog throws. In that case
            // DeleteIfEmpty and Refresh are skipped, and the caller's catch, where one exists,
            // shows the error.
            new AdisyonWindow(order) { Owner = this }.ShowDialog();
        }
        finally
        {
            _adisyonOpen = false;
        }

        try
        {
            // Runs for every order opened here, so an order never filled, or emptied in the
            // dialog, is removed. Refresh runs either way.
            _orderService.DeleteIfEmpty(order.Id, Session.CurrentUserId);
        }
        catch
        {
            // Silinemezse boş adisyon olarak kalır; kritik değil.
        }
        Refresh();
    }

    // --------------------------------------------------------- toolbar ---

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>
    /// Closing triggers the Closed handler, which stops the clock.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) => Close();

    private void Lock_Click(object sender, RoutedEventArgs e)
    {
        // Without a logged-in user, locking does nothing.
        var user = Session.CurrentUser;
        if (user == null)
        {
            return;
        }
        new LockScreenWindow(user) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Reads the open-order list's selection even while that list is hidden behind the unpaid tab.
    /// </summary>
    private Order? SelectedAdisyon => AdisyonList.SelectedItem as Order;

    // "Düzenle → Adisyon" — seçili adisyonu aç.
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        var o = SelectedAdisyon;
        if (o == null)
        {
            Dialog.Info("Önce soldaki listeden bir adisyon seçin.", "Bilgi");
            return;
        }
        // Reloaded by id; a missing order is silently skipped.
        var order = _orderService.GetById(o.Id);
        if (order != null)
        {
            OpenAdisyon(order);
        }
    }

    private void Paket_Click(object sender, RoutedEventArgs e)
    {
        // Refresh runs whatever the dialog result.
        new PaketWindow { Owner = this }.ShowDialog();
        Refresh();
    }

    private void Notlar_Click(object sender, RoutedEventArgs e)
    {
        var o = SelectedAdisyon;
        if (o == null)
        {
            Dialog.Info("Önce bir adisyon seçin.", "Bilgi");
            return;
        }

        // The current note is taken from the list item, which may be older than the stored order.
        var dlg = new NoteWindow(0, o.Note, "Adisyon " + o.Code) { Owner = this };
        // Cancelling leaves the note unchanged.
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Saves the dialog's edited note and then refreshes the lists.
            _orderService.SetOrderNote(o.Id, dlg.ResultNote, Session.CurrentUserId);
            Refresh();
        }
        catch (Exception ex)
        {
            Dialog.Error(ex.Message, "Hata");
        }
    }

    private void Tasi_Click(object sender, RoutedEventArgs e)
    {
        if (SalonList.SelectedItem is not Zone salon)
        {
            Dialog.Info("Önce bir lokasyon seçin.", "Bilgi");
            return;
        }
        // The board is fetched fresh so the choice lists match current table states.
        var board = _boardService.GetBoard(salon.Id);
        int sourceOrderId;
        if (SelectedAdisyon is Order sel)
        {
            sourceOrderId = sel.Id;
        }
        else
        {
            // Source choices are non-empty tables with an order; the combo value is the order id.
            var items = board.Where(t => !t.IsEmpty && t.OrderId is int)
                .Select(t => new ComboItem(t.OrderId!.Value, t.Display)).ToList();
            if (items.Count == 0)
            {
                Dialog.Info("Bu lokasyonda dolu masa yok.", "Bilgi");
                return;
            }
            var srcDlg = new ComboChoiceWindow("Adisyonu Taşı", "Taşınacak (dolu) masa", items) { Owner = this };
            // Cancelling, or a selected value that is not an int, aborts the move.
            if (srcDlg.ShowDialog() != true || srcDlg.SelectedValue is not int oid)
            {
                return;
            }
            sourceOrderId = oid;
        }

        // Target choices are empty tables; here the combo value is the table id, not an order id.
        var target = board.Where(t => t.IsEmpty).Select(t => new ComboItem(t.TableId, t.Display)).ToList();
        if (target.Count == 0)
        {
            Dialog.Info("Bu lokasyonda boş masa yok.", "Bilgi");
            return;
        }
        var dlg = new ComboChoiceWindow("Adisyonu Taşı", "Hedef (boş) masa", target) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.SelectedValue is not int tableId)
        {
            return;
        }
        try
        {
            // Moves the order to the chosen empty table. Refresh and the success message follow
            // only if no exception occurs.
            _orderService.MoveOrder(sourceOrderId, tableId, Session.CurrentUserId);
            Refresh();
            Dialog.Success("Masa taşındı.", "Başarılı");
        }
        catch (Exception ex)
        {
            Dialog.Error(ex.Message, "Hata");
        }
    }

    /// <summary>
    /// Returns the selected open order's id, or asks for an occupied table. Null means there is
    /// none or the user cancelled; `as int?` also yields null for a non-int value.
    /// </summary>
    private int? PickSourceOrderId(IReadOnlyList<TableBoardItem> board, string title)
    {
        if (SelectedAdisyon is Order sel)
        {
            return sel.Id;
        }
        var items = board.Where(t => !t.IsEmpty && t.OrderId is int)
            .Select(t => new ComboItem(t.OrderId!.Value, t.Display)).ToList();
        if (items.Count == 0)
        {
            Dialog.Info("Bu lokasyonda dolu masa yok.", "Bilgi");
            return null;
        }
        var dlg = new ComboChoiceWindow(title, "Kaynak (dolu) masa", items) { Owner = this };
        return dlg.ShowDialog() == true ? dlg.SelectedValue as int? : null;
    }

    private void Bol_Click(object sender, RoutedEventArgs e)
    {
        if (SalonList.SelectedItem is not Zone salon)
        {
            Dialog.Info("Önce bir lokasyon seçin.", "Bilgi");
            return;
        }
        var board = _boardService.GetBoard(salon.Id);
        var sourceId = PickSourceOrderId(board, "Masayı Böl");
        if (sourceId is not int fromId)
        {
            return;
        }

        // Only lines that are not cancelled, top-level (no ParentLineId) and not yet settled by a
        // fiche can be split.
        var lines = _orderService.GetLines(fromId)
            .Where(l => l.LineStatus != OrderLineStatus.Iptal && l.ParentLineId == null
                        && l.SettledClFicheId == null)
            .ToList();
        if (lines.Count == 0)
        {
            Dialog.Info("Bu adisyonda bölünebilecek (ödenmemiş) kalem yok.", "Bilgi");
            return;
        }

        // Koltuk bütün hareket eder: dağınık kalemleri seçtirmek yerine seçilen koltuğun tamamı taşınır.
        var seats = lines.Select(l => l.SeatNo).Distinct().OrderBy(s => s)
            .Select(s => new ComboItem(s, s > 0 ? $"{s}. Kişi" : "Ortak")).ToList();
        // With one seat, splitting would move everything, so the message points to the move action
        // instead.
        if (seats.Count < 2)
        {
            Dialog.Info("Bölmek için adisyonda en az iki kişi/koltuk olmalı. Tek koltuk için 'Taşı' kullanın.", "Bilgi");
            return;
        }
        var seatDlg = new ComboChoiceWindow("Masayı Böl", "Bölünecek kişi (koltuk)", seats) { Owner = this };
        if (seatDlg.ShowDialog() != true || seatDlg.SelectedValue is not int seat)
        {
            return;
        }
        // Every splittable line of the chosen seat moves together.
        var lineIds = lines.Where(l => l.SeatNo == seat).Select(l => l.Id).ToList();
        if (lineIds.Count == 0)
        {
            Dialog.Info("Seçilen kişide bölünecek kalem yok.", "Bilgi");
            return;
        }

        // A split always lands on an empty table in the same zone.
        var free = board.Where(t => t.IsEmpty).Select(t => new ComboItem(t.TableId, t.Display)).ToList();
        if (free.Count == 0)
        {
            Dialog.Info("Bu lokasyonda boş masa yok.", "Bilgi");
            return;
        }
        var dlg = new ComboChoiceWindow("Masayı Böl", "Hedef (boş) masa", free) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.SelectedValue is not int tableId)
        {
            return;
        }
        try
        {
            // The chosen lines move from the source order to the target table.
            _orderService.SplitOrder(fromId, lineIds, tableId, Session.CurrentUserId);
            Refresh();
            Dialog.Success("Masa bölündü.", "Başarılı");
        }
        catch (Exception ex)
        {
            Dialog.Error(ex.Message, "Hata");
        }
    }

    private void Birlestir_Click(object sender, RoutedEventArgs e)
    {
        if (SalonList.SelectedItem is not Zone salon)
        {
            Dialog.Info("Önce bir lokasyon seçin.", "Bilgi");
            return;
        }
        var board = _boardService.GetBoard(salon.Id);
        var sourcePick = PickSourceOrderId(board, "Masaları Birleştir");
        if (sourcePick is not int sourceOrderId)
        {
            return;
        }

        // Targets are occupied tables whose order differs from the source; the combo value is the
        // table id.
        var target = board.Where(t => !t.IsEmpty && t.OrderId is int oid && oid != sourceOrderId)
            .Select(t => new ComboItem(t.TableId, t.Display)).ToList();
        if (target.Count == 0)
        {
            Dialog.Info("Birleştirilecek başka dolu masa yok.", "Bilgi");
            return;
        }
        var dlg = new ComboChoiceWindow("Masaları Birleştir", "Hedef (dolu) masa", target) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.SelectedValue is not int tableId)
        {
            return;
        }
        // The table is resolved to its current open order; null means it was freed after the board
        // was loaded.
        var targetOrderId = _orderService.GetOpenByTable(tableId)?.Id;
        if (targetOrderId == null)
        {
            Dialog.Info("Hedef masada açık adisyon bulunamadı, liste yenileniyor.", "Bilgi");
            Refresh();
            return;
        }
        // Catches a table whose open order now turns out to be the source itself.
        if (targetOrderId == sourceOrderId)
        {
            Dialog.Info("Kaynak ve hedef adisyon aynı.", "Bilgi");
            return;
        }
        // Cancelling the confirmation leaves both orders untouched.
        if (!Dialog.Confirm("Kaynak adisyonun tüm kalemleri hedef masaya aktarılacak ve kaynak adisyon kapanacak. Devam edilsin mi?",
                "Masaları Birleştir"))
        {
            return;
        }
        try
        {
            // Moves all lines of the source order into the target order; the service call is
            // expected to close the source.
            _orderService.MergeOrders(sourceOrderId, targetOrderId.Value, Session.CurrentUserId);
            Refresh();
            Dialog.Success("Masalar birleştirildi.", "Başarılı");
        }
        catch (Exception ex)
        {
            Dialog.Error(ex.Message, "Hata");
        }
    }
}
