/*
 * Lists one branch's closed orders for a chosen day, shows the refundable lines of the selected
 * order, and refunds a line or sends an e-invoice for an order. A date change reloads the orders
 * and an order change reloads the lines. A refund first gets authorisation, then opens
 * RefundDialog, then calls OrderService.RefundLine, and afterwards reloads both grids. The branch
 * id is read from Session once, when the window is built.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class IadeWindow : Window
    {
        private readonly int _branchId;
        private readonly OrderService _orders = new OrderService();

        public IadeWindow()
        {
            InitializeComponent();
            // Falls back to 0 when the session has no branch, and that 0 is still passed to the
            // service calls.
            _branchId = Session.CurrentBranch?.Id ?? 0;
            Loaded += (_, _) => { DateBox.SelectedDate = DateTime.Today; LoadOrders(); };
        }

        private Order? SelOrder => OrdersGrid.SelectedItem as Order;
        private OrderLine? SelLine => LinesGrid.SelectedItem as OrderLine;

        private void LoadOrders()
        {
            OrdersGrid.ItemsSource = _orders.GetClosedOrders(_branchId, DateBox.SelectedDate ?? DateTime.Today);
            // Clearing the lines grid stops lines of an earlier order from showing against a
            // freshly loaded order list.
            LinesGrid.ItemsSource = null;
        }

        private void Date_Changed(object sender, SelectionChangedEventArgs e) { if (IsLoaded) LoadOrders(); }

        private void Order_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (SelOrder == null) { LinesGrid.ItemsSource = null; return; }
            // Only lines with no parent line, a settled fiche id, a status other than Hazir and
            // IsTreat false are listed; an order with none shows an empty grid.
            LinesGrid.ItemsSource = _orders.GetLines(SelOrder.Id)
                .Where(l => l.ParentLineId == null && l.SettledClFicheId != null && l.LineStatus != OrderLineStatus.Hazir && !l.IsTreat)
                .ToList();
        }

        private void Refund_Click(object sender, RoutedEventArgs e)
        {
            if (SelLine == null) { Dialog.Info("İade edilecek satırı seçin.", "Uyarı"); return; }
            if (SelLine.RefundableQty <= 0) { Dialog.Info("Bu satır tamamen iade edilmiş.", "Bilgi"); return; }

            // İade yetkisi yoksa başka bir yetkili kullanıcının onayı gerekir.
            int? authoriser;
            // A user who holds the refund permission authorises their own refund. Otherwise
            // SupervisorAuthWindow must return a user that passes IsRefundAuthorized, and that
            // user's id is recorded instead.
            if (Permissions.Refund) authoriser = Session.CurrentUserId;
            else
            {
                var auth = new SupervisorAuthWindow("İade için 'İade' yetkisine sahip bir kullanıcı (veya yönetici) onayı gerekir. Lütfen yetkili giriş yapsın.", u => IsRefundAuthorized(u)) { Owner = this };
                if (auth.ShowDialog() == true && auth.AuthorizedUser != null) authoriser = auth.AuthorizedUser.Id;
                else { Dialog.Warn("İade için yetki onayı alınamadı.", "İade"); return; }
            }

            var dlg = new RefundDialog(SelLine, _branchId) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            try
            {
                // RefundLine gets the line id, the dialog's quantity, stock, kind and instrument
                // choices and the authoriser id, and returns the fiche whose code and total are
                // shown.
                var fiche = _orders.RefundLine(SelLine.Id, dlg.RefundQty, dlg.ReturnToStock, dlg.Kind, dlg.InstrumentId, authoriser);
                Dialog.Info($"İade fişi: {fiche.Code}\nTutar: {fiche.Total:N2} ₺", "İade Tamam");
                // Order_Changed ignores its arguments, so null is passed to rerun the line query
                // before the order list reloads.
                Order_Changed(this, null!);
                LoadOrders();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        /// <summary>
        /// Accepts a user whose RoleName is SysAdmin; otherwise it looks up the role names and
        /// accepts SysAdmin or İade, each compared case-insensitively.
        /// </summary>
        private static bool IsRefundAuthorized(User u)
        {
            if (string.Equals(u.RoleName, "SysAdmin", StringComparison.OrdinalIgnoreCase)) return true;
            var roles = new UserRoleService().GetRoleNames(u.Id);
            return roles.Any(r => r.Equals("SysAdmin", StringComparison.OrdinalIgnoreCase) || r.Equals("İade", StringComparison.OrdinalIgnoreCase));
        }

        // Seçili sipariş için e-Fatura gönderir
        private void EInvoice_Click(object sender, RoutedEventArgs e)
        {
            var order = SelOrder;
            if (order == null) { Dialog.Info("Sipariş seçin.", "Uyarı"); return; }
            try
            {
                var res = new EInvoiceService().SendForOrder(order, Session.CurrentUserId);
                if (res.Success)
                    Dialog.Info($"e-Fatura gönderildi.\nNo: {res.InvoiceNo}\nETTN: {res.Ettn}\n{res.Message}", "e-Fatura");
                else
                    Dialog.Warn(res.Message, "e-Fatura");
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    }
}
