/*
 * Lists POS account balances and the movements of the selected account, and records manual
 * movements and transfers through PosMovementService. Selecting a balance row loads that account's
 * movements. Each successful write reloads the balances and re-selects the same account, which
 * reloads its movements. Amounts, notes, customers and targets are entered in BankaIslemWindow.
 * Service errors are shown in a dialog and nothing is reloaded.
 */
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>
    /// POS (kredi kartı) hesapları: bakiyeler + hareketler; Tahsilat/Ödeme/Giriş/Çıkış/Transfer
    /// (PosMovementService). Banka ekranının POS karşılığı.
    /// </summary>
    public partial class PosWindow : Window
    {
        private readonly PosMovementService _pos = new();

        public PosWindow()
        {
            InitializeComponent();
            BranchText.Text = Session.CurrentBranch?.Name ?? "-";
            Loaded += (_, _) => LoadBalances();
        }

        /// <summary>
        /// Null when nothing is selected. Every action checks this first.
        /// </summary>
        private PosBalance? Selected => BalancesGrid.SelectedItem as PosBalance;

        private void LoadBalances()
        {
            // The selection is kept by Id across reloads, otherwise the first row is chosen.
            var keep = Selected?.PosId;
            var list = _pos.GetBalances();
            BalancesGrid.ItemsSource = list;
            // Example: with PosId 3 selected, the reload returns new row objects, and the one with
            // PosId 3 is selected again. If it is gone, the first row is chosen. An empty list
            // leaves no selection.
            var sel = list.FirstOrDefault(x => x.PosId == keep) ?? list.FirstOrDefault();
            if (sel != null) BalancesGrid.SelectedItem = sel;
        }

        private void Balance_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The movements grid is emptied so that a previous account's movements are not left on
            // screen.
            if (Selected is null) { MovementsGrid.ItemsSource = null; return; }
            MovTitle.Text = "HAREKETLER · " + Selected.Name;
            MovementsGrid.ItemsSource = _pos.GetMovements(Selected.PosId, 200);
        }

        private List<ComboItem> Customers() =>
            new CustomerService().GetAll(false).Select(c => new ComboItem(c.Id, c.Code + " · " + c.Name)).ToList();

        /// <summary>
        /// Bank movement types are reused for POS movements. These four handlers differ only in
        /// type, title and whether a customer is needed.
        /// </summary>
        private void Collect_Click(object sender, RoutedEventArgs e) => Move(BankMovementType.Tahsilat, "Tahsilat", true);
        private void Pay_Click(object sender, RoutedEventArgs e) => Move(BankMovementType.Odeme, "Ödeme", true);
        private void In_Click(object sender, RoutedEventArgs e) => Move(BankMovementType.Giris, "Para Girişi", false);
        private void Out_Click(object sender, RoutedEventArgs e) => Move(BankMovementType.Cikis, "Para Çıkışı", false);

        /// <summary>Tahsilat/ödeme bir cari ister; giriş/çıkış carisizdir.</summary>
        private void Move(BankMovementType type, string title, bool withCustomer)
        {
            if (Selected is null) { NeedSelect(); return; }
            // Arguments: a customer is asked for only in collect and pay, transfer mode is off,
            // and there is no target list.
            var dlg = new BankaIslemWindow(title + " · " + Selected.Name, withCustomer, false, null,
                                           withCustomer ? Customers() : null) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // CustomerId is forwarded only when the dialog asked for a customer; otherwise
                // null is sent.
                _pos.AddManual(Selected.PosId, type, dlg.Amount, withCustomer ? dlg.CustomerId : null,
                               dlg.Note, Session.CurrentUserId);
                LoadBalances();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void Transfer_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is null) { NeedSelect(); return; }
            // The source row is captured now, so the filter and the transfer use this account even
            // after later reloads replace the selection.
            var src = Selected;
            // Only other POS accounts in the same currency can receive a transfer.
            var targets = _pos.GetBalances()
                .Where(x => x.PosId != src.PosId && x.CurrencyId == src.CurrencyId)
                .Select(x => new ComboItem(x.PosId, x.Name)).ToList();
            // With no eligible target, the transfer dialog is not opened at all.
            if (targets.Count == 0)
            {
                Dialog.Info("Aynı dövizde başka POS hesabı yok.", "Bilgi");
                return;
            }
            var dlg = new BankaIslemWindow("Transfer · " + src.Name + " →", false, true, targets, null) { Owner = this };
            // The transfer proceeds only on OK with a target chosen.
            if (dlg.ShowDialog() != true || dlg.TargetId is null) return;
            try
            {
                // After the transfer the balances reload, and the source account stays selected.
                _pos.Transfer(src.PosId, dlg.TargetId.Value, dlg.Amount, dlg.Note, Session.CurrentUserId);
                LoadBalances();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadBalances();

        private static void NeedSelect() =>
            Dialog.Info("Önce bir POS hesabı seçin.", "Bilgi");

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
