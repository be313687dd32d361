/*
 * Shows a zone's tables as a board for a chosen date and time window, marks those already reserved
 * in that window, and lets the user pick free tables to reserve or open an existing reservation.
 * Refresh is the central step: it reloads the selected zone's tables, recomputes each table's
 * BoardState (0 free, 1 reserved, 2 selected), reloads the day's reservation list and updates the
 * selection summary. Filter changes, the refresh button and any dialog that returns true all call
 * it. A reservation can also be turned into an order, after which its status is set and the order
 * window is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
    public partial class ReservationWindow : Window
    {
        private readonly ZoneService _zoneService = new();
        private readonly TableService _tableService = new();
        private readonly ReservationService _reservationService = new();
        /// <summary>
        /// Bound to the table board and rebuilt on every Refresh, so any user selection (state 2)
        /// is lost when the board reloads.
        /// </summary>
        private readonly ObservableCollection<TableItemVM> _items = new();
        private readonly Dictionary<int, int> _zoneBranch = new();          // alan id → şube
        /// <summary>
        /// Maps table id to the loaded Table for the current zone only; used for seat totals and to
        /// turn selected or reserved ids back into Table objects.
        /// </summary>
        private readonly Dictionary<int, Table> _tablesById = new();

        private int _zoneId;
        private int _branchId;
        /// <summary>
        /// Keeps Filter_Changed from calling Refresh while the constructor is still setting up
        /// sources and defaults.
        /// </summary>
        private bool _ready;

        public ReservationWindow()
        {
            InitializeComponent();

            TableHost.ItemsSource = _items;

            var zones = _zoneService.GetAll(false);
            foreach (var z in zones) _zoneBranch[z.Id] = z.BranchId;
            ZoneCombo.ItemsSource = zones.Select(z => new ComboItem(z.Id, z.Display)).ToList();

            DateBox.SelectedDate = DateTime.Today;
            StartBox.Text = "19:00";
            EndBox.Text = "21:00";

            // Set before choosing the first zone so that this selection fires Filter_Changed and
            // performs the first load; with no zones the board stays empty.
            _ready = true;
            if (ZoneCombo.Items.Count > 0) ZoneCombo.SelectedIndex = 0;
        }

        private void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_ready) Refresh();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

        private bool ParseWindow(out DateTime start, out DateTime end)
        {
            // Adds the invariant-culture times to the chosen date, e.g. 19:00 and 21:00 give a
            // two-hour window. Returns false for no date, an unparsable time, or an end not after
            // start, so 23:00 to 01:00 is rejected.
            start = end = DateTime.MinValue;
            if (DateBox.SelectedDate == null || !TimeSpan.TryParse(StartBox.Text, CultureInfo.InvariantCulture, out var st)
                || !TimeSpan.TryParse(EndBox.Text, CultureInfo.InvariantCulture, out var et))
                return false;
            start = DateBox.SelectedDate.Value.Date + st;
            end = DateBox.SelectedDate.Value.Date + et;
            return end > start;
        }

        // --- yükleme ---

        private void Refresh()
        {
            if (ZoneCombo.SelectedValue is not int zid) return;
            _zoneId = zid;
            // A zone missing from the map gives branch 0.
            _branchId = _zoneBranch.TryGetValue(zid, out var b) ? b : 0;

            try
            {
                _items.Clear();
                _tablesById.Clear();
                foreach (var t in _tableService.GetByZone(zid, false))
                {
                    _tablesById[t.Id] = t;
                    _items.Add(TableItemVM.From(t));
                }

                if (ParseWindow(out var ws, out var we))
                {
                    var reserved = _reservationService.GetReservedTableIds(zid, ws, we, 0);
                    foreach (var vm in _items)
                        vm.BoardState = reserved.Contains(vm.Id) ? 1 : 0;
                }
                else
                {
                    // With an invalid window no table is marked reserved.
                    foreach (var vm in _items) vm.BoardState = 0;
                }

                // The day list depends only on the date, falling back to today, not on the time
                // window.
                var day = DateBox.SelectedDate ?? DateTime.Today;
                DayList.ItemsSource = _reservationService.GetByDate(zid, day);
                UpdateSelection();
            }
            catch (Exception ex)
            {
                Dialog.Error(ex.Message, "Hata");
            }
        }

        // --- masa seçimi (yalnız boş/seçili masa) ---

        private void Table_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not TableItemVM vm) return;

            if (vm.BoardState == 1)
            {
                // Dolu masa → ait rezervasyonu aç.
                var res = (DayList.ItemsSource as IEnumerable<Reservation>)?
                    .FirstOrDefault(r => r.TableIds.Contains(vm.Id));
                if (res != null) OpenReservation(res);
                return;
            }
            // Free tables toggle between free and selected.
            vm.BoardState = vm.BoardState == 2 ? 0 : 2;
            UpdateSelection();
        }

        private void UpdateSelection()
        {
            var selected = _items.Where(i => i.BoardState == 2).ToList();
            ReserveButton.IsEnabled = selected.Count > 0;
            // E.g. two selected tables with 4 and 2 seats give "2 masa: A, B · 6 kişilik"; a table
            // missing from the lookup counts as zero seats.
            SelectedText.Text = selected.Count == 0
                ? "Boş masalara tıklayarak seçin."
                : $"{selected.Count} masa: {string.Join(", ", selected.Select(s => s.Code))} · {selected.Sum(s => _tablesById.TryGetValue(s.Id, out var t) ? t.Seats : 0)} kişilik";
        }

        private void Reserve_Click(object sender, RoutedEventArgs e)
        {
            // Maps selected items back to their tables, dropping ids not in the lookup.
            var ids = _items.Where(i => i.BoardState == 2)
                .Select(i => _tablesById.GetValueOrDefault(i.Id)).Where(t => t != null).Cast<Table>().ToList();
            if (ids.Count == 0) return;

            // The window is parsed again here because the boxes may have changed since the last
            // Refresh.
            if (!ParseWindow(out var start, out var end))
            {
                Dialog.Info("Geçerli bir tarih/saat aralığı girin.", "Uyarı");
                return;
            }

            var zoneName = (ZoneCombo.SelectedItem as ComboItem)?.Text ?? "";
            var win = new ReservationEditWindow(_zoneId, _branchId, zoneName, ids, start, end);
            win.Owner = this;
            if (win.ShowDialog() == true) Refresh();
        }

        // --- sağ panel ---

        private void DayList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DayList.SelectedItem is Reservation r) OpenReservation(r);
        }

        private void OpenReservation(Reservation res)
        {
            // Only tables of the currently loaded zone are passed on; other ids of the reservation
            // are dropped.
            var ids = res.TableIds.Select(id => _tablesById.GetValueOrDefault(id)).Where(t => t != null).Cast<Table>().ToList();
            var zoneName = (ZoneCombo.SelectedItem as ComboItem)?.Text ?? res.ZoneName ?? "";
            var win = new ReservationEditWindow(res.ZoneId, res.BranchId, zoneName, ids, res.StartTime, res.EndTime, res);
            win.Owner = this;
            if (win.ShowDialog() == true) Refresh();
        }

        private void OpenOrder_Click(object sender, RoutedEventArgs e)
        {
            if (DayList.SelectedItem is not Reservation res)
            {
                Dialog.Info("Önce listeden bir rezervasyon seçin.", "Bilgi");
                return;
            }

            var orders = new OrderService();
            try
            {
                // Table ids come from the service, not from res.TableIds.
                var ids = _reservationService.GetTableIds(res.Id);
                // Branch falls back from the zone map to the session's current branch, then to 0.
                var branch = _zoneBranch.TryGetValue(res.ZoneId, out var b) ? b : Session.CurrentBranch?.Id ?? 0;
                // With no customer (0) the customer coded "PA" is used; if none exists, First
                // throws and the catch shows the message.
                var customerId = res.CustomerId != 0 ? res.CustomerId : (new CustomerService().GetAll(false).First(c => c.Code == "PA").Id);

                var order = orders.CreateOrder(branch, res.ZoneId, customerId, ids, Session.CurrentUserId, res.Id);
                // Runs only after CreateOrder succeeds, so a failed order leaves the status
                // unchanged.
                _reservationService.SetStatus(res.Id, ReservationStatus.Geldi, Session.CurrentUserId);

                var win = new AdisyonWindow(order) { Owner = this };
                win.ShowDialog();
                // Reloads once the order window closes, whatever its result.
                Refresh();
            }
            catch (Exception ex)
            {
                Dialog.Error(ex.Message, "Hata");
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging the header moves the window while the left button is held.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
