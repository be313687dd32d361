/*
 * Collects one or more payments against the open lines of an order and settles the selected lines
 * in one call. The constructor keeps only top-level lines that are not cancelled, not treats and
 * not yet settled, wraps each in a PayLineVM grouped by seat, and attaches Recalc to each one's
 * change notification. Seat chips and the select-all button change which lines are selected, and
 * Recalc redraws the totals and the remaining amount. SelectMethod sets the current payment kind,
 * shows the panels that kind needs and fills the instrument list. AddPayment_Click validates and
 * clamps the typed amount into a PaymentDisplay row, and Complete_Click checks the rows against
 * the selected total before passing everything to OrderService.SettleLines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class PaymentWindow : Window
    {
        private readonly Order _order;
        /// <summary>
        /// _cur is the default currency id, or 0 when the service returns none. It is sent to the
        /// POS charge and stamped on every PaymentLine.
        /// </summary>
        private readonly int _branchId, _cur;
        public bool Paid { get; private set; }
        private PaymentKind _kind = PaymentKind.Nakit;
        /// <summary>
        /// Set by AddPayment_Click for account and loyalty rows. Cleared by RemovePayment_Click
        /// once no such row is left. Passed as-is to SettleLines.
        /// </summary>
        private int? _overrideCustomer;          // account payment attaches the fiche to THIS customer (e.g. "PA")
        private readonly OrderService _orders = new OrderService();
        private readonly CustomerService _customers = new CustomerService();
        private readonly int? _kioskId;
        /// <summary>
        /// Reset on every method switch and at the start of each query. A card is only ever kept
        /// after it passes the status and balance checks.
        /// </summary>
        private GiftCard _giftCard;               // set after the kasiyer queries the gift-card code
        private LoyaltySettings _loyalty;
        /// <summary>
        /// Reset to 0 on each method switch and each customer change. It caps the total of all
        /// loyalty rows in AddPayment_Click.
        /// </summary>
        private decimal _loyaltyMaxAmount;         // hesabın ödenebilir puan tutarı (müşteri seçilince dolar)
        /// <summary>
        /// Both are fixed in the constructor from lines already settled before this window opened.
        /// Payments added here do not change them.
        /// </summary>
        private readonly decimal _orderTotal, _orderPaid;   // order summary fields (OrderTotalText / OrderPaidText / OrderRemainingText)

        /// <summary>
        /// Holds one entry per unsettled line. Their IsSelected flags define SelectedTotal and the
        /// line ids sent on completion.
        /// </summary>
        private readonly ObservableCollection<PayLineVM> _payLines = new();
        /// <summary>
        /// Rows exist only in memory until Complete_Click turns them into PaymentLine objects.
        /// </summary>
        private readonly ObservableCollection<PaymentDisplay> _payments = new();

        public PaymentWindow(Order order, int? kioskId = null)
        {
            InitializeComponent();
            _order = order;
            _kioskId = kioskId;
            _branchId = order.BranchId;
            _cur = new CurrencyService().GetDefaultId() ?? 0;
            TableText.Text = string.IsNullOrWhiteSpace(order.TableCodes) ? order.Code : order.TableCodes;

            // Child lines, cancelled lines and treats are left out entirely. They appear in
            // neither the order totals nor the selectable lines.
            var lines = _orders.GetLines(order.Id).Where(l => !l.ParentLineId.HasValue
                                                              && l.LineStatus != OrderLineStatus.Iptal && !l.IsTreat).ToList();  // tadımlık = bedava, tahsil edilmez
            // Example: kept lines of 100, 50 and 30, with the 50 already settled, give a total of
            // 180 and paid 50, so 130 is shown as remaining. Only the 100 and 30 lines become
            // selectable below.
            _orderTotal = lines.Sum(l => l.LineTotal);
            _orderPaid = lines.Where(l => l.SettledClFicheId.HasValue).Sum(l => l.LineTotal);
            foreach (var l in lines.Where(l => !l.SettledClFicheId.HasValue))
            { var vm = new PayLineVM(l); vm.PropertyChanged += (_, _) => Recalc(); _payLines.Add(vm); }

            var view = new ListCollectionView(_payLines);
            // Groups the list by the line's SeatText, matching the seat chips built below.
            view.GroupDescriptions.Add(new PropertyGroupDescription("Line.SeatText"));
            LinesList.ItemsSource = view;
            PaymentsList.ItemsSource = _payments;

            // The picker never offers the customer coded "PA". AddCustomer is its callback for
            // creating a customer inline.
            CustomerPicker.Configure(() => _customers.GetAll().Where(c => c.Code != "PA"), AddCustomer);

            BuildSeatChips();
            BuildPaymentBreakdown(order.Id);
            // The default cash method and the first totals are applied once the window has loaded.
            Loaded += (_, _) => { SelectMethod(PaymentKind.Nakit); Recalc(); };
        }

        // ------------------------------------------------------------------ SEAT CARDS
        private readonly List<Button> _seatChips = new();
        /// <summary>
        /// Builds the "Tümü" chip with seat -1, then one chip per distinct seat. Seat 0 is labelled
        /// "Ortak" and sorted last by mapping it to int.MaxValue; for example, seats {2, 0, 1} give
        /// chips in the order 1, 2, Ortak. A chip's amount sums all that seat's lines, whether
        /// selected or not.
        /// </summary>
        private void BuildSeatChips()
        {
            SeatChips.Children.Clear(); _seatChips.Clear();
            AddChip("Tümü", -1);
            foreach (var seat in _payLines.Select(v => v.Line.SeatNo).Distinct().OrderBy(s => s == 0 ? int.MaxValue : s))
            {
                var amt = _payLines.Where(v => v.Line.SeatNo == seat).Sum(v => v.Line.LineTotal);
                var label = seat == 0 ? "Ortak" : $"{seat}. Kişi";
                AddChip($"{label}\n₺{amt:N2}", seat);
            }
            HighlightChip(-1);
        }
        private void AddChip(string text, int seat)
        {
            // The chip's Tag holds the seat number, which HighlightChip compares against.
            var b = new Button { Content = text, Tag = seat, Margin = new Thickness(0, 0, 6, 6), MinWidth = 84, Height = 46, Cursor = Cursors.Hand, FontSize = 12, FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(0), Foreground = (Brush)FindResource("PosTextBrush"), Background = (Brush)FindResource("PosSubtleBrush") };
            b.Click += (_, _) => SelectSeat(seat);
            _seatChips.Add(b); SeatChips.Children.Add(b);
        }
        private void SelectSeat(int seat)
        {
            // Seat -1 selects every line. Any other seat selects only its own lines and deselects
            // all the rest.
            foreach (var vm in _payLines) vm.IsSelected = seat == -1 || vm.Line.SeatNo == seat;
            HighlightChip(seat);
            Recalc();
        }
        /// <summary>
        /// Only a chip whose Tag equals the given seat gets the accent. A value no chip carries,
        /// such as -2, leaves every chip unhighlighted.
        /// </summary>
        private void HighlightChip(int seat)
        {
            var accent = (Brush)FindResource("PosAccentBrush");
            var subtle = (Brush)FindResource("PosSubtleBrush");
            foreach (var b in _seatChips)
            {
                var active = b.Tag is int t && t == seat;
                b.Background = active ? accent : subtle;
                b.Foreground = active ? Brushes.White : (Brush)FindResource("PosTextBrush");
            }
        }

        /// <summary>
        /// Sums payment amounts per kind across every fiche already recorded for the order. For
        /// example, cash lines of 40 and 60 on two fiches appear as a single cash entry of 100.
        /// With no payment lines at all, the first-payment text is shown instead.
        /// </summary>
        private void BuildPaymentBreakdown(int orderId)
        {
            // all payment lines of all existing pre-payment fiches for this order, grouped by kind
            var dict = new Dictionary<PaymentKind, decimal>();
            foreach (var fiche in _orders.GetOrderFiches(orderId))
                foreach (var pl in _orders.GetPaymentLines(fiche.Id))
                    dict[pl.Kind] = (dict.TryGetValue(pl.Kind, out var cur) ? cur : 0m) + pl.Amount;
            BreakdownText.Text = dict.Count == 0 ? "Yapılan ödeme: yok (ilk ödeme)"
                : "Yapılan ödemeler: " + string.Join("  ·  ", dict.Select(kv => $"{kv.Key.ToTr()} ₺{kv.Value:N2}"));
        }

        // ------------------------------------------------------------------ INSTRUMENT PICKER (scope-aware)
        /// <summary>Kiosk fields must (by default) use their own kiosk records; restriction-free fall back to the full list
        /// so a freshly-created account is still selectable.</summary>
        private static List<ComboItem> Scoped<T>(List<T> all, Func<T, bool> scope, Func<T, ComboItem> sel)
        {
            // Example: in kiosk mode, if no record belongs to this kiosk, the filtered list is
            // empty and the whole unfiltered list is returned instead.
            var scoped = all.Where(scope).Select(sel).ToList();
            return scoped.Count > 0 ? scoped : all.Select(sel).ToList();
        }

        /// <summary>Pops the inline customer insert and returns the new id (null if cancelled).</summary>
        private int? AddCustomer()
        {
            var w = new CustomerEditWindow(null) { Owner = this };
            // SavedId is returned only when the dialog ends with true; closing it any other way
            // gives null.
            return w.ShowDialog() == true ? w.SavedId : null;
        }

        // ------------------------------------------------------------------ COMPUTE
        private decimal SelectedTotal => _payLines.Where(v => v.IsSelected).Sum(v => v.Line.LineTotal);
        private decimal PaidSoFar => _payments.Sum(p => p.Amount);
        /// <summary>
        /// Payments already added are subtracted from the selected total. The result goes negative
        /// if lines are deselected after payments exist.
        /// </summary>
        private decimal Remaining => SelectedTotal - PaidSoFar;

        private void Amount_Changed(object sender, TextChangedEventArgs e) => Recalc();

        /// <summary>
        /// Redraws the order summary and the live remaining amount, including whatever is currently
        /// typed but not yet added.
        /// </summary>
        private void Recalc()
        {
            SelectedTotalText.Text = $"₺{SelectedTotal:N2}";
            OrderTotalText.Text = $"₺{_orderTotal:N2}";
            OrderPaidText.Text = $"₺{_orderPaid:N2}";
            OrderRemainingText.Text = $"₺{_orderTotal - _orderPaid:N2}";

            decimal entered = 0;
            // AmountBox can be null when Recalc runs; a missing box or an unparsable text leaves
            // entered at 0. A comma is read as a decimal point under the invariant culture.
            if (AmountBox != null)
                decimal.TryParse(AmountBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out entered);
            // Example: selected 130, payments 100 and typed 40 give rem = -10, shown as "-₺10.00"
            // in red. Within half a cent of zero the text turns green; above that it uses the
            // normal text colour.
            var rem = Remaining - entered;
            RemainingText.Text = rem >= 0 ? $"₺{rem:N2}" : $"-₺{Math.Abs(rem):N2}";
            RemainingText.Foreground = rem < -0.005m
                ? new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35))
                : rem > 0.005m
                    ? (Brush)FindResource("PosTextBrush")
                    : (Brush)FindResource("PosGreenBrush");
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // If every line is already selected, all are cleared and -2 removes every chip
            // highlight. Otherwise all lines are selected and "Tümü" is highlighted. Recalc is not
            // called directly here.
            var all = _payLines.All(v => v.IsSelected);
            foreach (var vm in _payLines) vm.IsSelected = !all;
            HighlightChip(all ? -2 : -1);
        }

        private void Method_Click(object sender, RoutedEventArgs e)
        {
            // Method buttons carry the integer value of a PaymentKind in their Tag. A Tag that is
            // not an integer is ignored.
            if (sender is FrameworkElement fe && int.TryParse(fe.Tag?.ToString(), out var k))
                SelectMethod((PaymentKind)k);
        }

        // every method button — used to reset/highlight in SelectMethod below
        private List<Button> MethodButtons => new()
        {
            MNakit, MKart, MBanka, MTemassiz, MQr, MMobil, MOnline, MCek, MHavale, MHediye, MPuan, MAcik,
        };

        /// <summary>
        /// The kind set here decides which branch AddPayment_Click takes, so the customer, gift and
        /// instrument inputs shown must match it.
        /// </summary>
        private void SelectMethod(PaymentKind kind)
        {
            _kind = kind;

            var accent = (Brush)FindResource("PosAccentBrush");
            var subtle = (Brush)FindResource("PosSubtleBrush");
            var white = Brushes.White;
            var text = (Brush)FindResource("PosTextBrush");

            foreach (var b in MethodButtons)
            {
                var active = int.TryParse(b.Tag?.ToString(), out var k) && k == (int)kind;
                b.Background = active ? accent : subtle;
                b.Foreground = active ? white : text;
            }

            // Loyalty counts as an account kind because it too needs a customer.
            var openAcc = kind == PaymentKind.AcikHesap || kind == PaymentKind.PuanSadakat;
            var isLoyalty = kind == PaymentKind.PuanSadakat;
            var isGift = kind == PaymentKind.HediyeCeki;
            var needInstr = kind == PaymentKind.Nakit || kind == PaymentKind.YemekCeki
                                    || kind.IsCardType() || kind == PaymentKind.HavaleEft;
            CustomerPanel.Visibility = openAcc ? Visibility.Visible : Visibility.Collapsed;
            GiftPanel.Visibility = isGift ? Visibility.Visible : Visibility.Collapsed;
            InstrumentCombo.Visibility = needInstr ? Visibility.Visible : Visibility.Collapsed;
            InstrLabel.Visibility = needInstr ? Visibility.Visible : Visibility.Collapsed;
            LoyaltyText.Visibility = isLoyalty ? Visibility.Visible : Visibility.Collapsed;
            CustomerLabel.Text = isLoyalty ? "MÜŞTERİ (puan/sadakat için zorunlu, PA olamaz)" : "MÜŞTERİ (açık hesap için zorunlu)";
            // Switching methods discards a queried gift card and the loyalty cap. The card must be
            // queried again, or a customer picked again, before such a payment is accepted.
            _giftCard = null; GiftBalanceText.Text = ""; _loyaltyMaxAmount = 0;
            // The handler is always detached first, so it is never attached twice. It is
            // reattached only for loyalty.
            CustomerPicker.SelectionChanged -= Loyalty_CustomerChanged;
            if (isLoyalty)
            {
                CustomerPicker.SelectionChanged += Loyalty_CustomerChanged;
                _loyalty = new LoyaltyService().GetSettings();
                LoyaltyText.Text = _loyalty.IsActive
                    ? "Puan/sadakat ödemesi için müşteri seçin (PA olamaz)."
                    : "⚠ Sadakat programı aktif değil. Puanla ödeme alınamaz.";
            }

            // Cash uses cash registers, card kinds use POS devices, and HavaleEft uses bank
            // accounts with no branch filter; the remaining kind, YemekCeki, uses meal voucher
            // accounts. Scoped lists keep, in kiosk mode, only this kiosk's Kiosk-scope records,
            // otherwise Sube-scope ones, and fall back to the full list when nothing matches.
            if (needInstr)
            {
                List<ComboItem> items;
                if (kind == PaymentKind.Nakit)
                    items = Scoped(new CashRegisterService().GetAll().Where(x => x.IsActive && x.BranchId == _branchId).ToList(),
                        x => InScope(x.Scope, x.KioskId), x => new ComboItem(x.Id, x.Name));
                else if (kind.IsCardType())
                    items = Scoped(new PosService().GetAll().Where(x => x.IsActive && x.BranchId == _branchId).ToList(),
                        x => InScope(x.Scope, x.KioskId), x => new ComboItem(x.Id, x.Name));
                else if (kind == PaymentKind.HavaleEft)
                    items = new BankAccountService().GetAll().Where(x => x.IsActive)
                              .Select(x => new ComboItem(x.Id, x.Name + " (" + x.CurrencyCode + ")")).ToList();  // master list: no branch/kiosk scope column
                else
                    items = Scoped(new MealVoucherAccountService().GetAll().Where(x => x.IsActive && x.BranchId == _branchId).ToList(),
                        x => InScope(x.Scope, x.KioskId), x => new ComboItem(x.Id, x.Name));
                InstrumentCombo.ItemsSource = items;
                // An empty list leaves nothing selected, so AddPayment_Click asks for an
                // instrument.
                if (items.Count > 0) InstrumentCombo.SelectedIndex = 0;
            }
            else InstrumentCombo.ItemsSource = null;
        }

        /// <summary>
        /// Recomputes the loyalty cap for the newly picked customer. Example: a balance of 250
        /// points at a RedeemRate of 0.10 gives a cap of 25.00.
        /// </summary>
        private void Loyalty_CustomerChanged(object sender, SelectionChangedEventArgs e)
        {
            _loyaltyMaxAmount = 0;
            _loyalty = _loyalty ?? new LoyaltyService().GetSettings();
            // With the programme inactive or no customer picked, the cap stays 0, so loyalty
            // payments are refused.
            if (!_loyalty.IsActive) { LoyaltyText.Text = "⚠ Sadakat programı aktif değil. Puanla ödeme alınamaz."; return; }
            if (CustomerPicker.SelectedValue is not int cid) { LoyaltyText.Text = "Puan/sadakat ödemesi için müşteri seçin (PA olamaz)."; return; }
            try
            {
                var balance = new LoyaltyService().GetBalance(cid);
                _loyaltyMaxAmount = Math.Round(balance * _loyalty.RedeemRate, 2);
                LoyaltyText.Text = $"Puan bakiyesi: {balance:N0} puan · ₺ karşılığı: ₺{_loyaltyMaxAmount:N2} (1 puan = ₺{_loyalty.RedeemRate:N2})";
            }
            catch (Exception ex) { LoyaltyText.Text = ex.Message; }
        }

        /// <summary>
        /// Accepts a card only if it is found, has Aktif status and a positive balance. Every
        /// failing path leaves _giftCard null.
        /// </summary>
        private void GiftQuery_Click(object sender, RoutedEventArgs e)
        {
            _giftCard = null;
            var code = (GiftCodeBox.Text ?? "").Trim();
            if (code.Length == 0) { GiftBalanceText.Text = "Hediye çeki kodu girin."; return; }
            try
            {
                var gc = new GiftCardService().GetByCode(code);
                if (gc == null) { GiftBalanceText.Text = "⚠ Hediye çeki bulunamadı."; return; }
                if (gc.Status != GiftCardStatus.Aktif) { GiftBalanceText.Text = "⚠ Hediye çeki aktif değil (" + gc.StatusText + ")."; return; }
                if (gc.Balance <= 0) { GiftBalanceText.Text = "⚠ Hediye çeki bakiyesi yok."; return; }
                _giftCard = gc;
                GiftBalanceText.Text = "✓ Bakiye: " + gc.BalanceText + (gc.CustomerName == null ? "" : " · " + gc.CustomerName);
            }
            catch (Exception ex) { GiftBalanceText.Text = ex.Message; }
        }

        private void Key_Click(object sender, RoutedEventArgs e)
        {
            var key = (sender as Button)?.Content?.ToString() ?? "";
            // "C" resets the amount to "0" rather than to empty text.
            if (key == "C") { AmountBox.Text = "0"; return; }
            // A lone "0" is dropped before appending. For example, pressing "5" then "0" from "0"
            // gives "50", not "050".
            var cur = AmountBox.Text == "0" ? "" : AmountBox.Text;
            AmountBox.Text = cur + key;
        }

        private void FillRemaining_Click(object sender, RoutedEventArgs e)
        {
            // Fills in Remaining, which ignores the typed amount, with at most two decimals and a
            // dot separator. For example, 130.5 becomes "130.5". A negative remaining amount gives
            // 0.
            var r = Remaining;
            AmountBox.Text = (r > 0 ? r : 0).ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks run in this order: permission, amount, nothing left to pay, over-remaining clamp,
        /// then kind-specific checks. Any failed check returns before a row is added.
        /// </summary>
        private void AddPayment_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissions.Payment) { Dialog.Warn("Ödeme alma yetkiniz yok (yalnızca Kasiyer/Yönetici)."); return; }
            if (!decimal.TryParse(AmountBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var amt) || amt <= 0)
            { Dialog.Info("Geçerli bir tutar girin."); return; }

            // Çoklu ödeme: SADECE kalan tutar kadar ödeme alınabilir — KALANI GEÇEN EKLENEMEZ.
            var remaining = Remaining;
            // Half a cent is the tolerance used throughout for comparing amounts.
            if (remaining <= 0.005m)
            {
                Dialog.Warn("Bu hesap zaten tamamen ödendi. Daha fazla ödeme alınamaz.", "Fazla Ödeme");
                return;
            }
            if (amt > remaining + 0.005m)
            {
                Dialog.Warn($"Fazla ödeme alınamaz!\n\nKalan tutar: ₺{remaining:N2}\nGirdiğiniz: ₺{amt:N2}\n\nTutar kalan kadar (₺{remaining:N2}) olarak ayarlandı. (Nakit para üstünü fişe yansıtmadan elden veriniz.)",
                    "Fazla Ödeme");
                // Example: remaining 80 and typed 100 gives a warning, and the amount is set to
                // 80.
                amt = remaining;
                AmountBox.Text = amt.ToString("0.##", CultureInfo.InvariantCulture);
            }

            int? instrId = null;
            string instrName = "";
            if (_kind == PaymentKind.AcikHesap)
            {
                if (CustomerPicker.SelectedValue is not int cid)
                { Dialog.Info("Açık hesap için müşteri seçin (PA olamaz)."); return; }
                // The fiche customer is recorded only once a customer is confirmed. It is cleared
                // again on removal in RemovePayment_Click.
                _overrideCustomer = cid;
                instrName = "Cari"; // no instrument binding
            }
            else if (_kind == PaymentKind.PuanSadakat)
            {
                _loyalty = _loyalty ?? new LoyaltyService().GetSettings();
                if (!_loyalty.IsActive) { Dialog.Warn("Sadakat programı aktif değil. Puanla ödeme alınamaz.", "Puan/Sadakat"); return; }
                if (CustomerPicker.SelectedValue is not int lcid)
                { Dialog.Info("Puan/sadakat için müşteri seçin (PA olamaz)."); return; }
                if (_loyaltyMaxAmount <= 0) { Dialog.Warn("Bu müşterinin harcanabilir puanı yok.", "Puan/Sadakat"); return; }
                // Loyalty can never pay more than the customer's redeemable value computed in
                // Loyalty_CustomerChanged, less what loyalty rows already in the list use. Because
                // it runs after the remaining-amount clamp, the smaller of the two wins.
                decimal loyaltyLeft = _loyaltyMaxAmount - _payments.Where(p => p.Kind == PaymentKind.PuanSadakat).Sum(p => p.Amount);
                if (loyaltyLeft <= 0.005m) { Dialog.Warn("Bu müşterinin harcanabilir puanı yok.", "Puan/Sadakat"); return; }
                // Example: a cap of 25 with 10 already in loyalty rows and 20 typed gives 15.
                if (amt > loyaltyLeft + 0.005m) { amt = loyaltyLeft; AmountBox.Text = amt.ToString("0.##", CultureInfo.InvariantCulture); }
                _overrideCustomer = lcid;
                instrName = "Puan";
            }
            else if (_kind == PaymentKind.HediyeCeki)
            {
                if (_giftCard == null) { Dialog.Info("Önce hediye çeki kodunu 'Sorgula' ile doğrulayın.", "Hediye Çeki"); return; }
                if (_giftCard.Status != GiftCardStatus.Aktif || _giftCard.Balance <= 0)
                { Dialog.Warn("Hediye çeki aktif değil ya da bakiyesi yok.", "Hediye Çeki"); return; }
                // The gift card clamp uses the balance captured when the code was queried, less
                // what rows for the same card already in the list use; it is not re-read here.
                decimal giftLeft = _giftCard.Balance - _payments.Where(p => p.Kind == PaymentKind.HediyeCeki && p.InstrumentId == _giftCard.Id).Sum(p => p.Amount);
                if (giftLeft <= 0.005m) { Dialog.Warn("Hediye çeki aktif değil ya da bakiyesi yok.", "Hediye Çeki"); return; }
                // Example: a queried balance of 50 with 30 already used by this card's rows and 40
                // typed gives 20.
                if (amt > giftLeft + 0.005m) { amt = giftLeft; AmountBox.Text = amt.ToString("0.##", CultureInfo.InvariantCulture); }
                instrId = _giftCard.Id;
                instrName = _giftCard.Code;
            }
            else if (_kind == PaymentKind.Nakit || _kind == PaymentKind.YemekCeki
                      || _kind.IsCardType() || _kind == PaymentKind.HavaleEft)
            {
                if (InstrumentCombo.SelectedValue is not int id)
                { Dialog.Info("Araç (kasa/POS/banka/hesap) seçin."); return; }
                instrId = id;
                instrName = (InstrumentCombo.SelectedItem as ComboItem)?.Text ?? "";

                if (_kind.IsCardType())
                {
                    // Card kinds are charged on the device before the row is added. A declined
                    // charge adds no row.
                    var pos = PosDeviceFactory.Current.Charge(amt, _cur);
                    if (!pos.Approved) { Dialog.Warn("POS onayı alınamadı: " + pos.Message, "POS"); return; }
                }
            }

            // The typed amount returns to "0" so the next entry starts fresh.
            _payments.Add(new PaymentDisplay { Kind = _kind, InstrumentId = instrId, InstrumentName = instrName, Amount = amt });
            AmountBox.Text = "0";
            Recalc();
        }

        private void RemovePayment_Click(object sender, RoutedEventArgs e)
        {
            // The remove button's Tag carries the PaymentDisplay row it belongs to.
            if ((sender as FrameworkElement)?.Tag is PaymentDisplay p)
            {
                _payments.Remove(p);
                // With no account or loyalty payment left, the customer chosen for it no longer
                // receives the fiche.
                if (!_payments.Any(x => x.Kind is PaymentKind.AcikHesap or PaymentKind.PuanSadakat)) _overrideCustomer = null;
                Recalc();
            }
        }

        /// <summary>
        /// Any error from the receipt window is shown, and this window stays open.
        /// </summary>
        private void PrintAccount_Click(object sender, RoutedEventArgs e)
        {
            // opens the hesap-fişi dialog; payment can still be completed normally afterwards
            try { new HesapFisiWindow(_order) { Owner = this }.ShowDialog(); }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hesap Fişi"); }
        }

        private void Complete_Click(object sender, RoutedEventArgs e)
        {
            if (!Permissions.Payment) { Dialog.Warn("Ödeme alma yetkiniz yok (yalnızca Kasiyer/Yönetici)."); return; }
            // Only the ids of selected lines are settled; unselected lines remain open on the
            // order.
            var sel = _payLines.Where(v => v.IsSelected).Select(v => v.Line.Id).ToList();
            if (sel.Count == 0) { Dialog.Info("Ödenecek satır seçin."); return; }
            if (_payments.Count == 0) { Dialog.Info("En az bir ödeme ekleyin."); return; }
            var selTotal = _payLines.Where(v => v.IsSelected).Sum(v => v.Line.LineTotal);
            var paymentsTotal = _payments.Sum(p => p.Amount);
            // A shortfall is allowed only when an account row exists. No other payment kind lets
            // the lines be settled without being fully covered.
            var hasAccount = _payments.Any(p => p.Kind == PaymentKind.AcikHesap);
            // Hesap tek seferde TAMAMEN kapatılmalı. < selTotal ve cari yoksa masa ASLA kapatılamaz.
            if (paymentsTotal + 0.005m < selTotal && !hasAccount)
            {
                Dialog.Warn($"Seçili tutar ₺{selTotal:N2}, toplanan ₺{paymentsTotal:N2}. Kalan ₺{selTotal - paymentsTotal:N2} var.\n\n" +
                    "Masayı kapatmak için ya kalanı tahsil edin ya da kalanı 'Açık Hesap' ile bir müşteriye işleyin.",
                    "Eksik Ödeme");
                return;
            }
            // Lines deselected after payments were added must not leave more collected than the
            // selected lines, as AddPayment never takes more than the remaining amount.
            if (paymentsTotal > selTotal + 0.005m)
            {
                Dialog.Warn($"Seçili tutar ₺{selTotal:N2}, toplanan ₺{paymentsTotal:N2}. Fazla ödeme alınamaz; ödemeleri ya da seçili satırları düzeltin.", "Fazla Ödeme");
                return;
            }

            // Each row becomes a PaymentLine in the default currency. InstrumentId is null for
            // account and loyalty rows.
            var pls = _payments.Select(p => new PaymentLine { Kind = p.Kind, InstrumentId = p.InstrumentId, CurrencyId = _cur, Amount = p.Amount }).ToList();
            try
            {
                // Receives the order, the selected line ids, the payment lines, the optional fiche
                // customer and the current user. If it throws, the error is shown, Paid stays
                // false and the rows are kept for another try.
                _orders.SettleLines(_order.Id, sel, pls, _overrideCustomer, Session.CurrentUserId);
                Paid = true;
                DialogResult = true;
                Close();   // masa ödendiyse ekranı KAPAT
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        /// <summary>
        /// Returns Paid as the dialog result, so the caller can tell whether a settlement happened.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e) { DialogResult = Paid; Close(); }

        /// <summary>Kiosk scoping: a kiosk operator sees its own records by default; outside kiosk mode
        /// only the global records are in scope.</summary>
        private bool InScope(FinanceScope sc, int? kid) =>
        _kioskId is int k ? (sc == FinanceScope.Kiosk && kid == k) : sc == FinanceScope.Sube;
    }
}
