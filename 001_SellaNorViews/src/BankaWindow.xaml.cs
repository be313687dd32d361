/*
 * Shows bank account balances in one grid and the movements of the selected account in a second
 * grid. Collections, payments, manual inflows and outflows, and same-currency transfers are
 * recorded through BankMovementService. Each operation needs a selected row and gathers its inputs
 * through a BankaIslemWindow dialog. It writes with the current user id and then reloads the
 * balances. Service errors appear in an error dialog and leave the grids as they were.
 */
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>
    /// Banka Modülü Faz 1 — Banka Ekstresi.
    /// Banka bakiyeleri (kasa kartları gibi) + hareketleri; Tahsilat/Ödeme/Giriş/Çıkış/Transfer.
    /// </summary>
    public partial class BankaWindow : Window
    {
        private readonly BankMovementService _bank = new();

        public BankaWindow()
        {
            InitializeComponent();
            BranchText.Text = Session.CurrentBranch?.Name ?? "-";
            Loaded += (_, _) => LoadBalances();
        }

        private BankBalance? Selected => BalancesGrid.SelectedItem as BankBalance;

        private void LoadBalances()
        {
            // The selected account id is read before ItemsSource is replaced and matched by
            // BankAccountId, not by row object; for example, with account 7 selected, 7 is
            // reselected if it is still listed, otherwise the first row is selected, and an empty
            // list selects nothing.
            var keep = Selected?.BankAccountId;
            var list = _bank.GetBalances();
            BalancesGrid.ItemsSource = list;
            var sel = list.FirstOrDefault(x => x.BankAccountId == keep) ?? list.FirstOrDefault();
            if (sel != null) BalancesGrid.SelectedItem = sel;
        }

        private void Balance_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (Selected is null) { MovementsGrid.ItemsSource = null; return; }
            MovTitle.Text = "HAREKETLER · " + Selected.Name;
            // Selecting a row, including the row LoadBalances reselects after each operation,
            // reloads that account's movements, so the movements refresh together with the
            // balances.
            MovementsGrid.ItemsSource = _bank.GetMovements(Selected.BankAccountId, 200);
        }

        /// <summary>
        /// Builds customer choices as Id plus "code · name" labels; the list is fetched again on
        /// every collect or pay rather than cached.
        /// </summary>
        private List<ComboItem> Customers() =>
            new CustomerService().GetAll(false).Select(c => new ComboItem(c.Id, c.Code + " · " + c.Name)).ToList();

        private void Collect_Click(object sender, RoutedEventArgs e) => CariMove(BankMovementType.Tahsilat, "Tahsilat");
        private void Pay_Click(object sender, RoutedEventArgs e) => CariMove(BankMovementType.Odeme, "Ödeme");
        private void In_Click(object sender, RoutedEventArgs e) => Manual(BankMovementType.Giris, "Para Girişi");
        private void Out_Click(object sender, RoutedEventArgs e) => Manual(BankMovementType.Cikis, "Para Çıkışı");

        private void CariMove(BankMovementType type, string title)
        {
            if (Selected is null) { NeedSelect(); return; }
            // Customer movements pass the customer list with true as the second argument, and the
            // dialog's CustomerId is sent with the movement, whereas Manual always sends null.
            var dlg = new BankaIslemWindow(title + " · " + Selected.Name, true, false, null, Customers()) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            try
            {
                _bank.AddManual(Selected.BankAccountId, type, dlg.Amount, dlg.CustomerId,
                                dlg.Note, Session.CurrentUserId);
                LoadBalances();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void Manual(BankMovementType type, string title)
        {
            if (Selected is null) { NeedSelect(); return; }
            var dlg = new BankaIslemWindow(title + " · " + Selected.Name, false, false, null, null) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            try
            {
                _bank.AddManual(Selected.BankAccountId, type, dlg.Amount, null,
                                dlg.Note, Session.CurrentUserId);
                LoadBalances();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void Transfer_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is null) { NeedSelect(); return; }
            var src = Selected;
            // Transfer targets are queried fresh and limited to other accounts with the same
            // CurrencyId as the source; src pins the source row while the dialog is open.
            var targets = _bank.GetBalances()
                .Where(x => x.BankAccountId != src.BankAccountId && x.CurrencyId == src.CurrencyId)
                .Select(x => new ComboItem(x.BankAccountId, x.Name)).ToList();
            if (targets.Count == 0)
            {
                Dialog.Info("Aynı dövizde başka banka hesabı yok.", "Bilgi");
                return;
            }
            var dlg = new BankaIslemWindow("Transfer · " + src.Name + " →", false, true, targets, null) { Owner = this };
            // A missing TargetId is treated like a cancel, so no transfer is sent without a chosen
            // target.
            if (dlg.ShowDialog() != true || dlg.TargetId is null) return;
            try
            {
                _bank.Transfer(src.BankAccountId, dlg.TargetId.Value, dlg.Amount, dlg.Note,
                               Session.CurrentUserId);
                LoadBalances();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadBalances();

        private static void NeedSelect() =>
            Dialog.Info("Önce bir banka hesabı seçin.", "Bilgi");

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
