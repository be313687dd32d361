/*
 * Records one money movement against a cash register, bank account or POS device, with the account
 * family and direction chosen by the DekontKind passed in. The constructor maps the kind to header
 * texts and a badge colour, and loads active accounts from one of three services. It also wires
 * the customer picker. Save_Click validates the account, amount and customer, then sends the
 * movement to the cash, bank or POS movement service. If a customer is chosen, the customer-linked
 * call or movement type is used. On success the window closes with DialogResult true; a service
 * exception is shown inline and the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SellaNor.Helpers;
using SellaNor.Services;
using WpfWindow = System.Windows.Window;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;
using WpfSize = System.Windows.Size;
using SellaNor.Models;
using System.Windows.Media;

namespace SellaNor.Views
{
    /// <summary>
    /// Tüm dekont türleri için ORTAK pencere. (Kasa / Banka / POS · Giriş / Çıkış / Ödeme / Tahsilat)
    /// Kullanıcı hesabı seçer, tutarı girer; cari seçilirse atomik olarak hem hesaba hem de
    /// cariye hareket düşer (CashMovementService.AddCari / BankMovementService.AddManual /
    /// PosMovementService.AddManual).
    /// </summary>
    public partial class DekontWindow : WpfWindow
    {
        private readonly DekontKind _kind;
        private readonly int _branchId;

        /// <summary>Giriş/tahsilat yönlü mü yoksa çıkış/ödeme mi.</summary>
        private bool IsIn => _kind is DekontKind.KasaGiris or DekontKind.BankaGiris or DekontKind.KartTahsilat;
        /// <summary>Kredi kartı evrağı — cari ZORUNLU.</summary>
        private bool IsCard => _kind is DekontKind.KartTahsilat or DekontKind.KartOdeme;
        /// <summary>Hangi hesap tipi.</summary>
        private bool IsCash => _kind is DekontKind.KasaGiris or DekontKind.KasaCikis;
        /// <summary>
        /// Card kinds are neither cash nor bank, so they fall to the POS branches in the
        /// constructor and in Save_Click.
        /// </summary>
        private bool IsBank => _kind is DekontKind.BankaGiris or DekontKind.BankaCikis;

        public DekontWindow(DekontKind kind)
        {
            InitializeComponent();
            _kind = kind;
            // With no current branch this is 0, and the cash and POS lists then keep only items
            // whose BranchId is 0.
            _branchId = Session.CurrentBranch?.Id ?? 0;

            // The discard arm gives neutral gray texts for any kind not listed.
            var (title, sub, acctLabel, kindText, badgeColor) = kind switch
            {
                DekontKind.KasaGiris    => ("Nakit Kasa — Giriş Dekontu",     "Kasaya para girişi. Cari seçilirse müşteriden TAHSİLAT olarak işlenir (cari alacak).", "NAKİT KASA", "GİRİŞ ▲", WpfColor.FromRgb(0x16,0xA3,0x4A)),
                DekontKind.KasaCikis    => ("Nakit Kasa — Çıkış Dekontu",    "Kasadan para çıkışı. Cari seçilirse tedarikçiye ÖDEME olarak işlenir (cari borç).",  "NAKİT KASA", "ÇIKIŞ ▼", WpfColor.FromRgb(0xEF,0x44,0x44)),
                DekontKind.BankaGiris   => ("Banka — Giriş Dekontu",          "Banka hesabına para girişi. Cari seçilirse müşteriden TAHSİLAT olarak işlenir (cari alacak).", "BANKA HESABI", "GİRİŞ ▲", WpfColor.FromRgb(0x16,0xA3,0x4A)),
                DekontKind.BankaCikis   => ("Banka — Çıkış Dekontu",         "Banka hesabından para çıkışı. Cari seçilirse tedarikçiye ÖDEME olarak işlenir (cari borç).",  "BANKA HESABI", "ÇIKIŞ ▼", WpfColor.FromRgb(0xEF,0x44,0x44)),
                DekontKind.KartTahsilat => ("Kredi Kartı — Tahsilat Evrağı",  "POS üzerinden müşteriden tahsilat. Cari ZORUNLU (cari alacak oluşur).",               "KREDİ KARTI / POS", "TAHSİLAT ▲", WpfColor.FromRgb(0x16,0xA3,0x4A)),
                DekontKind.KartOdeme    => ("Kredi Kartı — Ödeme Evrağı",     "POS üzerinden ödeme/iade. Cari ZORUNLU (cari borç oluşur).",                          "KREDİ KARTI / POS", "ÖDEME ▼", WpfColor.FromRgb(0xEF,0x44,0x44)),
                _ => ("Dekont", "", "HESAP", "DEKONT", System.Windows.Media.Colors.Gray)
            };
            TitleText.Text = title;
            SubText.Text = sub;
            AccountLabel.Text = acctLabel;
            KindText.Text = kindText;
            KindBadge.Background = new SolidColorBrush(badgeColor);

            if (IsCard)
                CustomerLabel.Text = "CARİ (MÜŞTERİ) *";

            // Hesap listesi: kasa/banka/POS ayrı kalem türleri; aynı arayüz.
            AccountCombo.ItemsSource = IsCash
                ? new CashRegisterService().GetAll().Where(x => x.IsActive && x.BranchId == _branchId).Select(x => new ComboItem(x.Id, x.Name)).ToList()
                : IsBank
                    ? new BankAccountService().GetAll().Where(x => x.IsActive).Select(x => new ComboItem(x.Id, x.Display)).ToList()
                    : new PosService().GetAll().Where(x => x.IsActive && x.BranchId == _branchId).Select(x => new ComboItem(x.Id, x.Name)).ToList();
            // Preselects the first account; if the list is empty nothing is selected and
            // Save_Click stops at the account check.
            if (AccountCombo.Items.Count > 0) AccountCombo.SelectedIndex = 0;

            // The picker gets a loader over all customers plus AddCustomer, so a new customer can
            // be created from within the picker.
            CustomerPicker.Configure(() => new CustomerService().GetAll(), AddCustomer);
            DateBox.SelectedDate = DateTime.Today;

            // Focus is set once the window has loaded, so typing starts in the amount field.
            Loaded += (_, _) => AmountBox.Focus();
        }

        /// <summary>
        /// Opens a modal customer editor owned by this window and returns the new id only when the
        /// dialog reports a save; otherwise it returns null.
        /// </summary>
        private int? AddCustomer()
        {
            var s = new CustomerEditWindow(null) { Owner = this };
            return s.ShowDialog() == true ? s.SavedId : (int?)null;
        }

        private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            HideError();
            if (AccountCombo.SelectedValue is not int accountId) { ShowError("Hesap seçiniz."); return; }
            // Dots become commas before a tr-TR parse, so "12.5" becomes "12,5" and parses to
            // 12.5; zero, negative or unparsable input is rejected.
            if (!decimal.TryParse((AmountBox.Text ?? "").Trim().Replace('.', ','), NumberStyles.Any, CultureInfo.GetCultureInfo("tr-TR"), out var amt) || amt <= 0)
            { ShowError("Geçerli bir tutar giriniz (0'dan büyük)."); return; }
            int? custId = CustomerPicker.SelectedValue;
            // For card kinds a null id and an id of 0 both count as no customer.
            if (IsCard && (custId == null || custId.GetValueOrDefault() == 0)) { ShowError("Kredi kartı tahsilat/ödeme için cari (müşteri) seçiniz."); return; }
            // A blank or whitespace note is stored as null instead of an empty string.
            var note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();

            try
            {
                // Disabling the button blocks a second click while the service call runs; the
                // finally block turns it back on on every path.
                SaveButton.IsEnabled = false;
                if (IsCash)
                {
                    // A positive customer id routes through AddCari with the direction as the
                    // tahsilat flag; otherwise a plain Giris or Cikis cash movement is written.
                    if (custId != null && custId.GetValueOrDefault() > 0)
                        new CashMovementService().AddCari(accountId, tahsilat: IsIn, amount: amt, customerId: custId.Value, note: note, userId: Session.CurrentUserId);
                    else
                        new CashMovementService().AddManual(accountId, IsIn ? CashMovementType.Giris : SellaNor.Models.CashMovementType.Cikis, amt, note, Session.CurrentUserId);
                }
                else if (IsBank)
                {
                    // Cari'ye tahsilat (müşteri): TahsilatCari. Cari'ye ödeme (tedarikçi): OdemeCari.
                    // Cari YOK: sade Giris / Cikis.
                    var type = custId != null && custId.GetValueOrDefault() > 0
                        ? (IsIn ? BankMovementType.Tahsilat : BankMovementType.Odeme)
                        : (IsIn ? BankMovementType.Giris : BankMovementType.Cikis);
                    // The customer id is passed through unchanged, so the bank service receives
                    // null when no customer was picked.
                    new BankMovementService().AddManual(accountId, type, amt, custId, note, Session.CurrentUserId);
                }
                else
                {
                    // POS / kredi kartı — cari zorunlu olduğundan cari hareket tipiyle.
                    var type = IsIn ? BankMovementType.Tahsilat : BankMovementType.Odeme;
                    // POS always uses the customer-linked types, because Save_Click has already
                    // required a customer for card kinds.
                    new PosMovementService().AddManual(accountId, type, amt, custId, note, Session.CurrentUserId);
                }
                // The suffix about a customer movement is added whenever custId holds a value.
                Dialog.Success($"Dekont kaydedildi: {amt:N2} ₺{(custId is int ? " · cari hareketi de oluştu." : ".")}", "Başarılı");
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { ShowError(ex.Message); }
            finally { SaveButton.IsEnabled = true; }
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) { DialogResult = false; Close(); }
        private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = System.Windows.Visibility.Visible; }
        private void HideError() => ErrorText.Visibility = System.Windows.Visibility.Collapsed;

        /// <summary>
        /// Pressing the left button on the header drags the borderless window.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
    }
}
