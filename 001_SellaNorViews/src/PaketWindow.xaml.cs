/*
 * Lists package orders for the current branch in one of two directions, chosen by _outgoing, and
 * shows the selected order's delivery details, lines and courier choice in a detail panel. Each
 * action that changes an order (status, courier, edit, payment, new package) calls the services
 * and then reloads the list through LoadList. LoadList tries to reselect the same order by Id, and
 * the resulting selection change fires Order_Changed, which refreshes the detail panel through
 * ShowDetail.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SellaNor.Models;
using SellaNor.Services;
using SellaNor.Helpers;

namespace SellaNor.Views
{
    public partial class PaketWindow : Window
    {
        private readonly OrderService _orders = new();
        private readonly CourierService _couriers = new();
        /// <summary>
        /// Fixed at construction from the session; it is 0 when the session has no branch, and that
        /// 0 is passed as-is to the package query and the zone lookup.
        /// </summary>
        private readonly int _branchId;
        private bool _outgoing; // false = Gelen (aktif), true = Giden

        public PaketWindow()
        {
            InitializeComponent();
            _branchId = Session.CurrentBranch?.Id ?? 0;
            BranchText.Text = Session.CurrentBranch?.Name ?? "-";
            // The first load waits for Loaded and always starts in the incoming direction.
            Loaded += (_, _) => { ShowIncoming(); };
        }

        /// <summary>
        /// Null when nothing is selected or the item is not an Order; every action handler checks
        /// it before acting.
        /// </summary>
        private Order? Selected => OrderList.SelectedItem as Order;

        private void LoadList()
        {
            // The Id is remembered before ItemsSource is replaced, because the reloaded list holds
            // new objects and only the Id can find the same order again; if it is gone the first
            // row is selected, and an empty list hides the detail panel.
            var keep = Selected?.Id;
            var list = _orders.GetPackages(_branchId, _outgoing);
            OrderList.ItemsSource = list;
            // The active direction's button is drawn at full opacity and the other at half.
            IncomingBtn.Opacity = _outgoing ? .5 : 1;
            OutgoingBtn.Opacity = _outgoing ? 1 : .5;
            var again = list.FirstOrDefault(o => o.Id == keep);
            if (again != null) OrderList.SelectedItem = again;
            else if (list.Count > 0) OrderList.SelectedIndex = 0;
            else ShowDetail(null);
        }

        private void Order_Changed(object sender, SelectionChangedEventArgs e) => ShowDetail(Selected);

        private void ShowDetail(Order? o)
        {
            if (o == null) { DetailRoot.Visibility = Visibility.Collapsed; return; }
            DetailRoot.Visibility = Visibility.Visible;
            // Falls back to the customer name when the delivery name is empty or whitespace.
            DName.Text   = string.IsNullOrWhiteSpace(o.DeliveryName) ? o.CustomerName : o.DeliveryName;
            DInfo.Text   = $"{o.PlatformText} · {o.Code} · {o.DeliveryPhone}";
            DAddr.Text   = o.DeliveryAddress;
            DNote.Text   = o.Note;
            DStatus.Text = o.DeliveryStatusText;
            // TeslimEdildi, YolaCikti and Iptal each get their own badge colour; every other
            // status, Hazirlaniyor included, uses the default arm.
            DStatusBadge.Background = new System.Windows.Media.SolidColorBrush(o.DeliveryStatus switch
            {
                DeliveryStatus.TeslimEdildi => System.Windows.Media.Color.FromRgb(0x17, 0xB2, 0x6A),
                DeliveryStatus.YolaCikti => System.Windows.Media.Color.FromRgb(0x3F, 0x51, 0xB5),
                DeliveryStatus.Iptal => System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36),
                _ => System.Windows.Media.Color.FromRgb(0xE9, 0xA2, 0x3B)
            });

            // Only top-level lines (no ParentLineId) that are not Iptal are listed, so child lines
            // never appear on their own.
            ItemsHost.ItemsSource = _orders.GetLines(o.Id)
                .Where(l => l.ParentLineId == null && l.LineStatus != OrderLineStatus.Iptal)
                .ToList();

            // The courier list is rebuilt on every detail refresh and holds only active couriers,
            // so an order whose courier is inactive has no entry to match.
            CourierCombo.ItemsSource = _couriers.GetAll().Where(k => k.IsActive)
                .Select(k => new ComboItem(k.Id, k.Name)).ToList();
            CourierCombo.SelectedValue = o.CourierId;
        }

        private void ShowIncoming() { _outgoing = false; LoadList(); }
        private void ShowOutgoing() { _outgoing = true; LoadList(); }
        private void ShowIncoming_Click(object sender, RoutedEventArgs e) => ShowIncoming();
        private void ShowOutgoing_Click(object sender, RoutedEventArgs e) => ShowOutgoing();
        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadList();

        // ==== YENİ PAKET ====
        private void New_Click(object sender, RoutedEventArgs e)
        {
            // A new package needs a zone that belongs to this branch; the first one found is used.
            var zone = new ZoneService().GetAll().FirstOrDefault(z => z.BranchId == _branchId);
            if (zone == null) { Dialog.Info("Şubede lokasyon tanımlı olmalı.", "Uyarı"); return; }
            var pw = new PaketNewWindow { Owner = this };
            // Closing the input dialog without confirming stops here, before any order is created.
            if (pw.ShowDialog() != true) return;
            var pkg = new CustomerService().GetAll().First(c => c.Code == "PA");

            try
            {
                // The created order opens in AdisyonWindow, and the list is then switched to the
                // incoming view; a failure in either step is shown as an error dialog.
                var order = _orders.CreatePackage(_branchId, zone.Id, pkg.Id, pw.Platform, pw.OrderType,
                                                  pw.CustomerName, pw.Phone, pw.Address, Session.CurrentUserId);
                new AdisyonWindow(order) { Owner = this }.ShowDialog();
                ShowIncoming();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        // ==== DURUM / KURYE ====
        private void SetStatus(DeliveryStatus s)
        {
            if (Selected == null) return;
            // Because LoadList reselects by Id, the same order stays selected and its badge shows
            // the new status.
            _orders.SetDeliveryStatus(Selected.Id, s, Session.CurrentUserId);
            LoadList();
        }
        private void StHazir_Click(object sender, RoutedEventArgs e) => SetStatus(DeliveryStatus.Hazirlaniyor);
        private void StYola_Click(object sender, RoutedEventArgs e) => SetStatus(DeliveryStatus.YolaCikti);
        private void StTeslim_Click(object sender, RoutedEventArgs e) => SetStatus(DeliveryStatus.TeslimEdildi);
        private void StIptal_Click(object sender, RoutedEventArgs e)
        {
            if (Selected == null) return;
            // Iptal is the only status change that asks for confirmation.
            if (!Dialog.Confirm("Sipariş iptal edilsin mi?", "İptal")) return;
            SetStatus(DeliveryStatus.Iptal);
        }
        private void AssignCourier_Click(object sender, RoutedEventArgs e)
        {
            if (Selected == null) return;
            // A null or non-int selected value shows a prompt instead of assigning.
            if (CourierCombo.SelectedValue is not int cid) { Dialog.Info("Kurye seçin.", "Uyarı"); return; }
            _orders.AssignCourier(Selected.Id, cid, Session.CurrentUserId);
            LoadList();
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (Selected == null) return;
            // The list is reloaded whatever the dialog returns, so saved edits appear.
            new AdisyonWindow(Selected) { Owner = this }.ShowDialog();
            LoadList();
        }
        private void Receipt_Click(object sender, RoutedEventArgs e)
        {
            if (Selected != null) new HesapFisiWindow(Selected) { Owner = this }.ShowDialog();
        }
        private void Pay_Click(object sender, RoutedEventArgs e)
        {
            // The permission check comes before the selection check, so the warning appears even
            // when no order is selected.
            if (!Permissions.Payment)
            {
                Dialog.Warn("Ödeme alma yetkiniz yok (yalnızca Kasiyer/Yönetici).", "Uyarı");
                return;
            }
            if (Selected == null) return;
            // The list is reloaded only when the payment window returns true.
            if (new PaymentWindow(Selected) { Owner = this }.ShowDialog() == true) LoadList();
        }
        private void Back_Click(object sender, RoutedEventArgs e) => Close();
    }
}
