/*
 * Lets staff issue and cancel gift cards and view each card's movements. The constructor sets up
 * the customer picker, the cash/card method list and the current branch's registers and POS
 * devices, then waits for the Loaded event to fill the grid. Selecting a card loads its movements.
 * Issuing checks the amount, picks the money source that matches the method, calls the service,
 * clears the form and reloads. Load clears the movement grid and recalculates the total
 * outstanding liability, so every successful change goes through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class GiftCardWindow : Window
    {
        /// <summary>
        /// One service instance handles every operation this window makes.
        /// </summary>
        private readonly GiftCardService _service = new GiftCardService();

        public GiftCardWindow()
        {
            InitializeComponent();

            // The picker lists all customers except those with code "PA". Its add action opens a
            // new-customer dialog through AddCustomer.
            CustomerPicker.Configure(
                () => new CustomerService().GetAll(false).Where(c => c.Code != "PA"),
                AddCustomer);

            // Value 0 means cash and 1 means card. Method_Changed and Issue_Click both test for 0.
            MethodCombo.ItemsSource = new List<ComboItem>
            {
                new ComboItem(0, "Nakit"),
                new ComboItem(1, "Kart"),
            };
            MethodCombo.SelectedValue = 0;

            LoadInstruments();

            // The grid loads only after the window is shown, and the ShowInactive checkbox is read
            // at that point.
            Loaded += (_, _) => Load();
        }

        // Şube filtresi + varsayılan ilk kayıt: aktif şubenin ilk kasası ve POS'u önceden seçili gelir.
        private void LoadInstruments()
        {
            // With no current branch, the filter uses branch 0. If no register or POS matches,
            // FirstOrDefault returns null and the combo starts with nothing selected, which
            // Issue_Click later rejects.
            var branch = Session.CurrentBranch?.Id ?? 0;
            var registers = new CashRegisterService().GetAll(false)
                .Where(k => k.IsActive && k.BranchId == branch)
                .Select(k => new ComboItem(k.Id, $"{k.Code} · {k.Name}"))
                .ToList();
            CashCombo.ItemsSource = registers;
            CashCombo.SelectedValue = registers.FirstOrDefault()?.Value;

            var posList = new PosService().GetAll(false)
                .Where(p => p.IsActive && p.BranchId == branch)
                .Select(p => new ComboItem(p.Id, $"{p.Code} · {p.Name}"))
                .ToList();
            PosCombo.ItemsSource = posList;
            PosCombo.SelectedValue = posList.FirstOrDefault()?.Value;
        }

        private void Method_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The cast with as gives null for a missing selection, so anything other than 0 counts
            // as card.
            bool cash = (MethodCombo.SelectedValue as int?) == 0;
            if (CashLabel == null) return; // ilk yükleme anında bloklar henüz kurulmamış, sessizce geç
            CashLabel.Visibility = CashCombo.Visibility = cash ? Visibility.Visible : Visibility.Collapsed;
            PosLabel.Visibility = PosCombo.Visibility = cash ? Visibility.Collapsed : Visibility.Visible;
        }

        private int? AddCustomer()
        {
            var win = new CustomerEditWindow(null) { Owner = this };
            // Returns the new customer's id only when the dialog reports success. Otherwise it
            // returns null.
            return win.ShowDialog() == true ? win.SavedId : (int?)null;
        }

        private void Load()
        {
            try
            {
                // The movement grid is cleared because the previous selection may no longer be in
                // the refreshed list.
                Grid.ItemsSource = _service.GetAll(ShowInactive.IsChecked == true);
                MovGrid.ItemsSource = null;
                RefreshLiability();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hediye Çekleri"); }
        }

        private void RefreshLiability()
        {
            // If the liability query fails, the label shows zero and no error dialog appears.
            try { LiabilityText.Text = $"₺{_service.GetTotalLiability():N2}"; }
            catch { LiabilityText.Text = "₺0,00"; }
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(Grid.SelectedItem is SellaNor.Models.GiftCard g)) { MovGrid.ItemsSource = null; return; }
            // At most 200 movements are requested for the selected card.
            try { MovGrid.ItemsSource = _service.GetMovements(g.Id, 200); }
            catch (Exception ex) { Dialog.Error(ex.Message, "Ekstre"); }
        }

        private void Issue_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            var culture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
            // A dot is turned into the Turkish decimal comma, so "12.5" parses as 12.5. Zero,
            // negative or unparseable amounts stop the issue.
            if (!decimal.TryParse((AmountBox.Text ?? "").Trim().Replace('.', ','),
                System.Globalization.NumberStyles.Any, culture, out var amount) || amount <= 0)
            { ShowError("Geçerli bir tutar girin (0'dan büyük)."); return; }

            int? customerId = CustomerPicker.SelectedValue;
            string code = string.IsNullOrWhiteSpace(CodeBox.Text) ? null : CodeBox.Text.Trim();
            string note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
            // The chosen day is pushed to its last second, so 31 March becomes 31 March 23:59:59
            // and the card is valid for that whole day.
            DateTime? expires = ExpiresBox.SelectedDate?.Date.AddDays(1).AddSeconds(-1);
            bool cash = (MethodCombo.SelectedValue as int?) == 0;
            var method = cash ? PaymentKind.Nakit : PaymentKind.KrediKarti;
            // Cash takes the register id and card takes the POS id. An empty combo gives null and
            // blocks the sale.
            int? sourceId = cash ? CashCombo.SelectedValue as int? : PosCombo.SelectedValue as int?;
            if (sourceId == null)
            { ShowError(cash ? "Satış için bir kasa seçin (aktif şube kasası tanımlı değilse Kasalar'dan ekleyin)." : "Satış için bir POS cihazı seçin (aktif şube POS'u tanımlı değilse POS'lardan ekleyin)."); return; }

            try
            {
                // The button stays disabled during the call to prevent double issuing. The finally
                // block re-enables it even after a failure.
                IssueButton.IsEnabled = false;
                var card = _service.Issue(amount, null, customerId, expires, code, note, method, sourceId, Session.CurrentUserId);
                Dialog.Success(
                    $"Hediye çeki oluşturuldu.\n\nKod: {card.Code}\nBakiye: {card.BalanceText}\n\n" +
                    $"Çek bedeli {(cash ? "kasaya" : "POS'a")} tahsilat olarak yazıldı.",
                    "Hediye Çeki");
                // Inputs are cleared only after success. On failure they are kept and the message
                // appears inline.
                AmountBox.Text = "";
                CodeBox.Text = "";
                NoteBox.Text = "";
                ExpiresBox.SelectedDate = null;
                CustomerPicker.SelectedValue = null;
                Load();
            }
            catch (Exception ex) { ShowError(ex.Message); }
            finally { IssueButton.IsEnabled = true; }
        }

        private void CancelCard_Click(object sender, RoutedEventArgs e)
        {
            if (!(Grid.SelectedItem is SellaNor.Models.GiftCard g))
            { Dialog.Info("İptal edilecek çeki listeden seçin.", "Hediye Çeki"); return; }
            // Only active cards can be cancelled. Any other status is echoed back in the warning.
            if (g.Status != SellaNor.Models.GiftCardStatus.Aktif)
            { Dialog.Warn("Bu çek zaten " + g.StatusText.ToLowerInvariant() + ".", "Hediye Çeki"); return; }
            if (!Dialog.Confirm($"'{g.Code}' kodlu hediye çeki iptal edilecek (kalan bakiye {g.BalanceText} silinir). Devam edilsin mi?", "Hediye Çeki İptal"))
                return;
            try { _service.Cancel(g.Id, Session.CurrentUserId); Dialog.Success("Hediye çeki iptal edildi.", "Hediye Çeki"); Load(); }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hediye Çeki"); }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => Load();
        /// <summary>
        /// Closes the window with a false dialog result.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
        private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
        /// <summary>
        /// Lets the header drag the window while the left button is held down.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    }
}
