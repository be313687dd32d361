/*
 * Shows the cash register balances of the session's branch and the movements of the selected
 * register. It also records manual in and out entries, customer collections and payments, and
 * transfers between registers. Each action checks Permissions.Cash and requires a selected
 * register, collects input in a modal dialog, calls CashMovementService, then reloads the
 * balances. The reload reselects a register, which refreshes the movements grid through
 * Balance_Changed.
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
    public partial class KasaWindow : Window
    {
        private readonly int _branchId;
        private readonly CashMovementService _cash = new CashMovementService();

        public KasaWindow()
        {
            InitializeComponent();
            // Branch id 0 and name "-" are used when the session has no branch.
            _branchId = Session.CurrentBranch?.Id ?? 0;
            BranchText.Text = Session.CurrentBranch?.Name ?? "-";
            Loaded += (_, _) => LoadBalances();
        }

        private CashBalance? Selected => BalancesGrid.SelectedItem as CashBalance;

        private void LoadBalances()
        {
            // The selected register id is saved before the grid is filled again, so the same
            // register stays selected after a save. If that register is gone, or nothing was
            // selected, the first one is picked, and an empty list leaves no selection.
            int? keep = Selected?.CashRegisterId;
            var list = _cash.GetBalances(_branchId);
            BalancesGrid.ItemsSource = list;
            var pick = list.FirstOrDefault(x => x.CashRegisterId == keep) ?? list.FirstOrDefault();
            if (pick != null) BalancesGrid.SelectedItem = pick;
        }

        private void Balance_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (Selected == null) { MovementsGrid.ItemsSource = null; return; }
            MovTitle.Text = "HAREKETLER · " + Selected.Name;
            // Movements are fetched for the selected register, with 100 as the second argument.
            MovementsGrid.ItemsSource = _cash.GetMovements(Selected.CashRegisterId, 100);
        }

        private void In_Click(object sender, RoutedEventArgs e) => Manual(CashMovementType.Giris, "Para Girişi");
        private void Out_Click(object sender, RoutedEventArgs e) => Manual(CashMovementType.Cikis, "Para Çıkışı");

        private void Collect_Click(object sender, RoutedEventArgs e) => Cari(true, "Tahsilat");
        private void Pay_Click(object sender, RoutedEventArgs e) => Cari(false, "Ödeme");

        /// <summary>
        /// Collect passes true and Pay passes false as tahsilat, which goes to AddCari unchanged.
        /// Customers are offered as "code · name" items, and nothing is saved unless the dialog
        /// returns true with a CustomerId.
        /// </summary>
        private void Cari(bool tahsilat, string title)
        {
            if (!Permissions.Cash) { Dialog.Warn("Kasa işlemi için yetkiniz yok (yalnızca Kasiyer/Yönetici).", "Uyarı"); return; }
            if (Selected == null) { NeedSelect(); return; }
            var customers = new CustomerService().GetAll(false).Select(x => new ComboItem(x.Id, x.Code + " · " + x.Name)).ToList();
            var dlg = new BankaIslemWindow(title + " · " + Selected.Name, true, false, null, customers) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.CustomerId == null) return;
            try
            {
                _cash.AddCari(Selected.CashRegisterId, tahsilat, dlg.Amount, dlg.CustomerId.Value, dlg.Note, Session.CurrentUserId);
                LoadBalances();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        /// <summary>
        /// Shared by In and Out; only the movement type and the title differ.
        /// </summary>
        private void Manual(CashMovementType type, string title)
        {
            if (!Permissions.Cash) { Dialog.Warn("Kasa işlemi için yetkiniz yok (yalnızca Kasiyer/Yönetici).", "Uyarı"); return; }
            if (Selected == null) { NeedSelect(); return; }
            var dlg = new KasaIslemWindow(title + " · " + Selected.Name, false) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            try
            {
                _cash.AddManual(Selected.CashRegisterId, type, dlg.Amount, dlg.Note, Session.CurrentUserId);
                LoadBalances();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void Transfer_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissions.Cash) { Dialog.Warn("Kasa transferi için yetkiniz yok (yalnızca Kasiyer/Yönetici).", "Uyarı"); return; }
            if (Selected == null) { NeedSelect(); return; }
            // The source is captured once, so the target filter and the transfer both use the same
            // register.
            var src = Selected;
            // Targets are read again from the service and leave out the source and any register in
            // another currency, so a transfer only moves money between registers of one currency.
            var targets = _cash.GetBalances(_branchId)
                .Where(x => x.CashRegisterId != src.CashRegisterId && x.CurrencyId == src.CurrencyId)
                .Select(x => new ComboItem(x.CashRegisterId, x.Name)).ToList();
            if (targets.Count == 0) { Dialog.Info("Aynı dövizde başka kasa yok.", "Uyarı"); return; }

            var dlg = new KasaIslemWindow("Transfer · " + src.Name + " →", true, targets) { Owner = this };
            if (dlg.ShowDialog() != true || dlg.TargetId == null) return;
            try
            {
                _cash.Transfer(src.CashRegisterId, dlg.TargetId.Value, dlg.Amount, dlg.Note, Session.CurrentUserId);
                LoadBalances();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadBalances();

        private static void NeedSelect() => Dialog.Info("Önce bir kasa seçin.", "Uyarı");

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    }
}
