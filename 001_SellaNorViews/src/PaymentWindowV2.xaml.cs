/*
 * Runs a point-of-sale payment screen. It lists the branch's unpaid orders, lets the cashier open
 * one, and shows its billable lines. One or more payments, possibly of different kinds, are
 * collected against the open order and then settled through OrderService. On Loaded the list is
 * filled and an order passed to the constructor is opened. SelectOrder sets _orderTotal and
 * _orderPaid, draft payments collect in _payments, and Remaining is derived from all three.
 * Complete_Click settles the still-unsettled lines, clears the screen, and keeps the settled order
 * and fiche for receipt printing. Paid is returned as DialogResult when the window is closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>Ödeme Ekranı v2 — açık masalardan seçim, bölünmüş/kısmi ödeme, çoklu ödeme yöntemi ve hesap kapanışı.</summary>
public partial class PaymentWindowV2 : Window
{
    private readonly OrderService _orders = new();
    private readonly CustomerService _customers = new();
    private readonly int _branchId;
    /// <summary>
    /// Id of the default currency, or 0 when none is defined. It is used for every POS charge and
    /// every PaymentLine sent to settlement.
    /// </summary>
    private readonly int _cur;
    /// <summary>
    /// When null, ScopeOk accepts only branch-scoped instruments. When set, it accepts only
    /// kiosk-scoped instruments belonging to this kiosk.
    /// </summary>
    private readonly int? _kioskId;
    /// <summary>
    /// Becomes true after any successful settlement and stays true even if later orders are only
    /// held or cleared. Close_Click hands it back as DialogResult.
    /// </summary>
    public bool Paid { get; private set; }
    private DispatcherTimer? _clock;

    private readonly ObservableCollection<PaymentDisplay> _payments = new();
    private int? _selectedOrderId;
    private Order? _order;
    /// <summary>
    /// These survive the reset after settlement so the Receipt button can still print the closed
    /// bill. SelectOrder clears them when another order is opened.
    /// </summary>
    private Order? _lastSettledOrder;
    private ClFiche? _lastFiche;
    /// <summary>
    /// _orderTotal sums all billable lines of the open order; _orderPaid sums those lines already
    /// settled to a fiche.
    /// </summary>
    private decimal _orderTotal, _orderPaid;
    private int _coverCount = 1;
    /// <summary>
    /// Keypad text, always kept with '.' as the decimal separator so it parses with the invariant
    /// culture. The value "0" means nothing has been entered.
    /// </summary>
    private string _entered = "0";
    private PaymentKind _kind = PaymentKind.Nakit;
    /// <summary>
    /// Customer passed to SettleLines. It is set when a Cari Hesap or loyalty payment row is added.
    /// </summary>
    private int? _overrideCustomer;
    /// <summary>
    /// Holds "all", "open" or "pay", taken from the Tag of the filter buttons.
    /// </summary>
    private string _filter = "all";
    /// <summary>
    /// Set only by a successful gift card query. Every SelectMethod call clears it, so the card
    /// must be queried again after switching method.
    /// </summary>
    private GiftCard? _giftCard;
    private LoyaltySettings? _loyalty;
    private decimal _loyaltyMaxAmount; // müşterinin harcanabilir puan bakiyesi (₺ karşılığı)

    public PaymentWindowV2(Order? order = null, int? kioskId = null)
    {
        InitializeComponent();
        // The branch comes from the session if there is one, otherwise from the passed order,
        // otherwise 0.
        _branchId = Session.CurrentBranch?.Id ?? order?.BranchId ?? 0;
        _kioskId = kioskId;
        _cur = new CurrencyService().GetDefaultId() ?? 0;
        ShopText.Text = $"{Session.CurrentCompany?.Name} · {Session.CurrentBranch?.Name}";
        CashierText.Text = $"Kasa {Session.CurrentKioskNo} · {Session.CurrentUser?.FullName}";
        AddedHost.ItemsSource = _payments;

        BuildSteps(2);
        BuildMethods();
        BuildNumpad();

        // Loading waits for Loaded. The unpaid list is filled before the passed order is selected.
        // SelectMethod(Nakit) then fills the instrument combo for the default method. The clock
        // label refreshes every 20 seconds.
        Loaded += (_, _) =>
        {
            ClockText.Text = DateTime.Now.ToString("HH:mm");
            _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            _clock.Tick += (_, _) => ClockText.Text = DateTime.Now.ToString("HH:mm");
            _clock.Start();
            LoadUnpaid();
            if (order is not null) SelectOrder(order.Id);
            SelectMethod(PaymentKind.Nakit);
            UpdateActionButtons();
        };
        // Stops the clock timer so it does not keep ticking after the window closes.
        Closed += (_, _) => _clock?.Stop();
    }

    // ---------- Şerit ----------

    private Brush Res(string key) => Application.Current.Resources[key] as Brush ?? Brushes.Gray;

    /// <summary>
    /// Here active is a 1-based count of highlighted chips. For example, active 3 colors "Masa
    /// Seç", "Adisyon Kontrol" and "Ödeme Al", and the remaining two stay muted.
    /// </summary>
    private void BuildSteps(int active)
    {
        string[] names = { "Masa Seç", "Adisyon Kontrol", "Ödeme Al", "Fiş / Fatura", "Kapat" };
        StepsHost.Children.Clear();
        for (int i = 0; i < names.Length; i++)
        {
            bool on = i + 1 <= active;
            var chip = new Border
            {
                CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(3, 0, 3, 0),
                Background = on ? Res("AccentBrush") : Res("SurfaceAltBrush")
            };
            chip.Child = new TextBlock
            {
                Text = $"{i + 1}  {names[i]}", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = on ? Brushes.White : Res("TextMutedBrush")
            };
            StepsHost.Children.Add(chip);
        }
    }

    // ---------- Açık hesaplar ----------

    private void LoadUnpaid()
    {
        try
        {
            // openTotal is added up inside the Where predicate before any filter test can return
            // false. The revenue figure therefore covers every unpaid table, whatever the filter
            // or search. ToList runs the predicate once before CiroText is written.
            decimal openTotal = 0;
            var tables = _orders.GetUnpaidTables(_branchId);
            string q = (SearchBox.Text ?? "").Trim().ToLowerInvariant();
            var rows = tables
                .Where(r =>
                {
                    openTotal += r.Remaining;
                    if (_filter == "open" && !IsOpen(r)) return false;
                    if (_filter == "pay" && !WantsPay(r)) return false;
                    // Search is case-insensitive and matches anywhere in the joined table codes,
                    // order code, waiter name and zone name.
                    if (q.Length > 0 && !$"{r.TableCodes} {r.OrderCode} {r.WaiterName} {r.ZoneName}".ToLowerInvariant().Contains(q)) return false;
                    return true;
                })
                .Select(r => new UnpaidVM(r, () => SelectOrder(r.OrderId), Res))
                .ToList();
            UnpaidHost.ItemsSource = rows;
            // Shows visible rows over all unpaid orders, plus how many want payment regardless of
            // filter, for example "3/8 sipariş · 2 ödeme bekliyor".
            UnpaidCount.Text = $"{rows.Count}/{tables.Count} sipariş · {tables.Count(WantsPay)} ödeme bekliyor";
            CiroText.Text = $"₺{openTotal:N2}";
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Ödeme"); }
    }

    /// <summary>
    /// WantsPay means a bill was requested or the order is partly paid. IsOpen means nothing is
    /// paid beyond a half-kuruş tolerance and no bill was requested. A partly paid order without a
    /// bill request matches only "pay".
    /// </summary>
    private static bool WantsPay(UnpaidTable r) => r.HasBillRequest || r.IsPartial;
    private static bool IsOpen(UnpaidTable r) => r.Paid <= 0.005m && !r.HasBillRequest;

    private void Search_Changed(object sender, TextChangedEventArgs e) => LoadUnpaid();

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag chooses the filter. All three buttons are then restyled so that
        // exactly the matching one looks active.
        _filter = (sender as FrameworkElement)?.Tag?.ToString() ?? "all";
        (Button, string)[] btns = { (FltAll, "all"), (FltOpen, "open"), (FltPay, "pay") };
        foreach (var (b, f) in btns)
        {
            bool on = f == _filter;
            b.Background = Res(on ? "AccentBrush" : "SurfaceAltBrush");
            b.Foreground = on ? Brushes.White : Res("TextMutedBrush");
        }
        LoadUnpaid();
    }

    private void SelectOrder(int orderId)
    {
        // If the order cannot be loaded the method returns quietly, leaving the previous selection
        // and drafts untouched.
        _order = _orders.GetById(orderId);
        if (_order is null) return;
        _selectedOrderId = orderId;
        // Clamped to at least 1, so the per-cover split in Split_Click never divides by zero.
        _coverCount = Math.Max(1, _order.CoverCount);
        OrderTitle.Text = (string.IsNullOrWhiteSpace(_order.TableCodes) ? _order.Code ?? "" : "Masa " + _order.TableCodes)
                          + (_order.IsVip ? "  ⭐VIP" : "") + (_order.Priority ? "  ⏫ÖNCELİK" : "");
        OrderSub.Text = $"{_order.ZoneName} · {_coverCount} kişi · {_order.CustomerName}";
        OrderOpened.Text = $"Açılış {_order.OpenedAt:HH:mm}";
        AllergyBanner.Visibility = string.IsNullOrWhiteSpace(_order.AllergyNote) ? Visibility.Collapsed : Visibility.Visible;
        AllergyText.Text = "⚠ " + _order.AllergyNote;

        // Billable lines are the top-level ones that are neither cancelled nor treats. The same
        // rule, plus "not yet settled", picks the lines that Complete_Click settles.
        var lines = _orders.GetLines(orderId).Where(l => l.ParentLineId is null && l.LineStatus != OrderLineStatus.Iptal && !l.IsTreat).ToList();
        LineHost.ItemsSource = lines.Select(l => new PayLineRow(l, Res)).ToList();
        // Quantities are summed as decimals and then cast to int, so a fractional total is
        // truncated.
        int qtyTotal = (int)lines.Sum(l => l.Qty);
        LinesHeader.Text = $"ADİSYON · {lines.Count} KALEM";
        LinesCount.Text = $"{qtyTotal} adet ürün";
        _orderTotal = lines.Sum(l => l.LineTotal);
        // Lines already settled on a fiche count as paid. For example, a total of 500 with a
        // settled 120 line and a 100 draft payment leaves Remaining at 280.
        _orderPaid = lines.Where(l => l.SettledClFicheId.HasValue).Sum(l => l.LineTotal);
        // Opening a different order discards its predecessor's draft payments, keypad entry,
        // customer override and last-receipt references.
        _payments.Clear();
        _entered = "0";
        _overrideCustomer = null;
        _lastSettledOrder = null;
        _lastFiche = null;
        Recalc();
        UpdateActionButtons();
        BuildSteps(3);
    }

    /// <summary>Düğmelerin etkinliği: masa seçili değilken Tamamla, Beklet ve İptal pasif; Fiş düğmesi
    /// son kapatılan hesabı yazdırmak için açık kalır.</summary>
    private void UpdateActionButtons()
    {
        bool selected = _order is not null;
        bool canReceipt = selected || _lastSettledOrder is not null;
        CompleteBtn.IsEnabled = selected;
        ReceiptBtn.IsEnabled = canReceipt;
        HoldBtn.IsEnabled = selected;
        CancelBtn.IsEnabled = selected;
        HoldBtn.Opacity = HoldBtn.IsEnabled ? 1 : 0.45;
        CancelBtn.Opacity = CancelBtn.IsEnabled ? 1 : 0.45;
        CompleteBtn.Opacity = CompleteBtn.IsEnabled ? 1 : 0.45;
        ReceiptBtn.Opacity = ReceiptBtn.IsEnabled ? 1 : 0.45;
    }

    /// <summary>
    /// AddPayment_Internal caps each row at this value, so it normally stays at or above zero.
    /// Recalc still clamps the displayed figure at zero.
    /// </summary>
    private decimal Remaining => _orderTotal - _orderPaid - _payments.Sum(p => p.Amount);

    private void Recalc()
    {
        RemainingBig.Text = $"₺{Math.Max(0, Remaining):N2}";
        TotalSmall.Text = $"Toplam ₺{_orderTotal:N2}";
        PaidSmall.Text = $"Ödenen ₺{_orderPaid + _payments.Sum(p => p.Amount):N2}";
        AmountText.Text = "₺" + _entered;
        UpdateActionButtons();
    }

    // ---------- Yöntem & araç ----------

    private void BuildMethods()
    {
        var defs = new[]
        {
            (PaymentKind.Nakit, "💵 Nakit"), (PaymentKind.KrediKarti, "💳 Kredi Kartı"), (PaymentKind.BankaKarti, "🏦 Banka Kartı"),
            (PaymentKind.Temassiz, "📶 Temassız"), (PaymentKind.QrOdeme, "🔳 QR Ödeme"), (PaymentKind.MobilOdeme, "📱 Mobil Ödeme"),
            (PaymentKind.HavaleEft, "🏛 Havale/EFT"), (PaymentKind.AcikHesap, "🧾 Cari Hesap"), (PaymentKind.YemekCeki, "🍽 Yemek Kartı"),
            (PaymentKind.OnlineOdeme, "🌐 Online"), (PaymentKind.HediyeCeki, "🎁 Hediye Çeki"), (PaymentKind.PuanSadakat, "⭐ Puan/Sadakat")
        };
        MethodHost.ItemsSource = defs.Select(d => new PayMethodVM(d.Item1, d.Item2, Res)).ToList();
    }

    private void Method_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is PayMethodVM vm) SelectMethod(vm.Kind);
    }

    private void SelectMethod(PaymentKind kind)
    {
        _kind = kind;
        // Marks only the chosen method as active, then Items.Refresh redraws the tiles with their
        // new state.
        foreach (PayMethodVM m in MethodHost.ItemsSource as IEnumerable<PayMethodVM> ?? Enumerable.Empty<PayMethodVM>()) m.SetActive(m.Kind == kind);
        MethodHost.Items.Refresh();

        bool customerKind = kind is PaymentKind.AcikHesap or PaymentKind.PuanSadakat;
        // The customer override is kept when moving to another method if a Cari Hesap or loyalty
        // row is already in the draft, because settlement still needs that customer.
        if (!customerKind && !_payments.Any(p => p.Kind is PaymentKind.AcikHesap or PaymentKind.PuanSadakat)) _overrideCustomer = null;
        // These kinds require an instrument chosen in InstrumentCombo. Card kinds are included
        // through IsCardType.
        bool isCashReg = kind == PaymentKind.Nakit || kind.IsCardType() || kind == PaymentKind.YemekCeki || kind == PaymentKind.HavaleEft;
        bool isGift = kind == PaymentKind.HediyeCeki;
        bool isLoyalty = kind == PaymentKind.PuanSadakat;

        CustomerPicker.Visibility = customerKind ? Visibility.Visible : Visibility.Collapsed;
        InstrumentCombo.Visibility = isCashReg ? Visibility.Visible : Visibility.Collapsed;
        GiftPanel.Visibility = isGift ? Visibility.Visible : Visibility.Collapsed;
        LoyaltyText.Visibility = isLoyalty ? Visibility.Visible : Visibility.Collapsed;
        // Switching method always drops the queried gift card and the loyalty cap. A card must be
        // re-queried, or the customer re-picked, before adding such a payment.
        _giftCard = null;
        GiftBalanceText.Text = "";
        _loyaltyMaxAmount = 0;

        // The handler is detached first so that repeated SelectMethod calls attach it at most
        // once, and only while loyalty is chosen.
        CustomerPicker.SelectionChanged -= Loyalty_CustomerChanged;
        if (customerKind)
        {
            CustomerPicker.Configure(
                () => _customers.GetAll().Where(c => c.Code != "PA"),
                AddCustomer);
            if (isLoyalty)
            {
                CustomerPicker.SelectionChanged += Loyalty_CustomerChanged;
                _loyalty = new LoyaltyService().GetSettings();
                if (!_loyalty.IsActive) LoyaltyText.Text = "⚠ Sadakat programı aktif değil. Puanla ödeme alınamaz.";
                else LoyaltyText.Text = "Puan/sadakat ödemesi için müşteri seçin (PA olamaz).";
            }
        }
        else if (isCashReg)
        {
            // Cash uses cash registers, meal vouchers use voucher accounts, and card kinds use POS
            // terminals, each limited to the branch and to the current scope. Bank transfer lists
            // all active bank accounts with their currency, without branch or scope filtering.
            List<ComboItem> items = kind switch
            {
                PaymentKind.Nakit => Scoped(new CashRegisterService().GetAll().Where(x => x.IsActive && x.BranchId == _branchId).ToList(),
                    x => ScopeOk(x.Scope, x.KioskId), x => new ComboItem(x.Id, x.Name)),
                PaymentKind.YemekCeki => Scoped(new MealVoucherAccountService().GetAll().Where(x => x.IsActive && x.BranchId == _branchId).ToList(),
                    x => ScopeOk(x.Scope, x.KioskId), x => new ComboItem(x.Id, x.Name)),
                PaymentKind.HavaleEft => new BankAccountService().GetAll().Where(x => x.IsActive)
                    .Select(x => new ComboItem(x.Id, x.Name + " (" + x.CurrencyCode + ")")).ToList(),
                _ => Scoped(new PosService().GetAll().Where(x => x.IsActive && x.BranchId == _branchId).ToList(),
                    x => ScopeOk(x.Scope, x.KioskId), x => new ComboItem(x.Id, x.Name))
            };
            InstrumentCombo.ItemsSource = items;
            // The first instrument is preselected so a payment can be added without touching the
            // combo.
            if (items.Count > 0) InstrumentCombo.SelectedIndex = 0;
        }
    }

    /// <summary>Puan/Sadakat seçildiğinde seçili müşterinin harcanabilir puan bakiyesini ve ₺ karşılığını gösterir.</summary>
    private void Loyalty_CustomerChanged(object sender, SelectionChangedEventArgs e)
    {
        // The cap is reset first, so an inactive program, a missing customer or a failed lookup
        // leaves it at zero. AddPayment_Internal then refuses loyalty rows.
        _loyaltyMaxAmount = 0;
        _loyalty ??= new LoyaltyService().GetSettings();
        if (!_loyalty.IsActive) { LoyaltyText.Text = "⚠ Sadakat programı aktif değil. Puanla ödeme alınamaz."; return; }
        if (CustomerPicker.SelectedValue is not int customerId)
        {
            LoyaltyText.Text = "Puan/sadakat ödemesi için müşteri seçin (PA olamaz).";
            return;
        }
        try
        {
            decimal points = new LoyaltyService().GetBalance(customerId);
            // The spendable amount is points times RedeemRate, rounded to kuruş. For example, 1250
            // points at 0.02 gives ₺25.00.
            _loyaltyMaxAmount = Math.Round(points * _loyalty.RedeemRate, 2);
            LoyaltyText.Text = $"Puan bakiyesi: {points:N0} puan · ₺ karşılığı: ₺{_loyaltyMaxAmount:N2} (1 puan = ₺{_loyalty.RedeemRate:N2})";
        }
        catch (Exception ex) { LoyaltyText.Text = ex.Message; }
    }

    private void GiftQuery_Click(object sender, RoutedEventArgs e)
    {
        // The card is cleared before the lookup, so any failed or rejected query leaves no usable
        // card.
        _giftCard = null;
        string code = (GiftCodeBox.Text ?? "").Trim();
        if (code.Length == 0) { GiftBalanceText.Text = "Hediye çeki kodu girin."; return; }
        try
        {
            var card = new GiftCardService().GetByCode(code);
            if (card is null) { GiftBalanceText.Text = "⚠ Hediye çeki bulunamadı."; return; }
            // Only an active card with a positive balance is accepted. Every other outcome leaves
            // _giftCard null and shows the reason.
            if (card.Status != GiftCardStatus.Aktif) { GiftBalanceText.Text = "⚠ Hediye çeki aktif değil (" + card.StatusText + ")."; return; }
            if (card.Balance <= 0) { GiftBalanceText.Text = "⚠ Hediye çeki bakiyesi yok."; return; }
            _giftCard = card;
            GiftBalanceText.Text = "✓ Bakiye: " + card.BalanceText + (card.CustomerName is null ? "" : " · " + card.CustomerName);
        }
        catch (Exception ex) { GiftBalanceText.Text = ex.Message; }
    }

    /// <summary>
    /// If the scope filter leaves nothing, every item is returned instead. The combo is therefore
    /// never empty while any active instrument exists.
    /// </summary>
    private static List<ComboItem> Scoped<T>(List<T> all, Func<T, bool> scope, Func<T, ComboItem> sel)
    {
        var r = all.Where(scope).Select(sel).ToList();
        return r.Count > 0 ? r : all.Select(sel).ToList();
    }

    /// <summary>
    /// Without a kiosk, only Sube-scoped items pass. With a kiosk, only Kiosk-scoped items of that
    /// same kiosk pass, so branch-wide items are excluded there unless Scoped falls back.
    /// </summary>
    private bool ScopeOk(FinanceScope scope, int? kioskId)
    {
        if (_kioskId is not int kiosk) return scope == FinanceScope.Sube;
        if (scope == FinanceScope.Kiosk) return kioskId == kiosk;
        return false;
    }

    private int? AddCustomer()
    {
        var win = new CustomerEditWindow(null) { Owner = this };
        // Returns the new customer's id when the edit dialog is saved, or null when it is
        // cancelled.
        return win.ShowDialog() == true ? win.SavedId : null;
    }

    // ---------- Tuş takımı & bölmeler ----------

    private void BuildNumpad()
    {
        foreach (string key in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", ".", "0", "C" })
        {
            var b = new Button
            {
                Content = key, Margin = new Thickness(3), Height = 46, Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 17, FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(0),
                Background = Res("SurfaceAltBrush"), Foreground = Res("TextBrush"),
                Tag = key
            };
            b.Click += Key_Click;
            Numpad.Children.Add(b);
        }
    }

    private void Key_Click(object sender, RoutedEventArgs e)
    {
        string k = (sender as Button)?.Tag?.ToString() ?? "";
        // "C" resets to "0" and "." is appended only once. A digit replaces a lone "0", otherwise
        // it is appended. For example, the keys 5, ., 2 turn "0" into "5", "5." and then "5.2".
        if (k == "C") _entered = "0";
        else if (k == ".") { if (!_entered.Contains('.')) _entered += "."; }
        else _entered = _entered == "0" ? k : _entered + k;
        AmountText.Text = "₺" + _entered;
    }

    private void Split_Click(object sender, RoutedEventArgs e)
    {
        // The Tag "all" takes the whole remainder and "cover" divides it by the cover count. A
        // numeric Tag divides it into that many parts, and any other Tag falls back to the whole.
        // For example, 100 split in 3 gives 33.33.
        string what = (sender as FrameworkElement)?.Tag?.ToString() ?? "all";
        decimal rem = Remaining;
        decimal amount = what switch
        {
            "all" => rem,
            "cover" => _coverCount > 0 ? Math.Round(rem / _coverCount, 2) : rem,
            _ => int.TryParse(what, out int parts) && parts > 0 ? Math.Round(rem / parts, 2) : rem
        };
        // The result is written invariantly with at most two decimals so AddPayment_Internal can
        // parse it back. A zero or negative remainder becomes 0.
        _entered = (amount > 0 ? amount : 0m).ToString("0.##", CultureInfo.InvariantCulture);
        AmountText.Text = "₺" + _entered;
    }

    // ---------- Ödeme dağıtımı ----------

    private void AddPayment_Internal()
    {
        // Commas are turned into dots so either separator parses. Unparseable or non-positive
        // entries are ignored without a message.
        if (!decimal.TryParse(_entered.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal amount) || amount <= 0) return;
        decimal rem = Remaining;
        if (rem <= 0.005m) { Dialog.Warn("Bu hesap zaten ödendi.", "Ödeme"); return; }
        // An amount above the remainder, beyond a half-kuruş tolerance, is cut down to the
        // remainder. For example, 100 entered against 80 remaining adds an 80 row.
        if (amount > rem + 0.005m) amount = rem;

        int? instrument = null;
        const decimal epsilon = 0.005m;
        // Each method-specific check returns before any row is added. On such a failure the keypad
        // entry is kept so the cashier can correct the method and retry.
        if (_kind == PaymentKind.AcikHesap)
        {
            if (CustomerPicker.SelectedValue is not int c)
            { Dialog.Info("Cari hesap için müşteri seçin (PA olamaz).", "Ödeme"); return; }
            _overrideCustomer = c;
        }
        else if (_kind == PaymentKind.PuanSadakat)
        {
            _loyalty ??= new LoyaltyService().GetSettings();
            if (!_loyalty.IsActive) { Dialog.Warn("Sadakat programı aktif değil. Puanla ödeme alınamaz.", "Puan/Sadakat"); return; }
            if (CustomerPicker.SelectedValue is not int c)
            { Dialog.Info("Puan/sadakat için müşteri seçin (PA olamaz).", "Ödeme"); return; }
            if (_loyaltyMaxAmount <= 0) { Dialog.Warn("Bu müşterinin harcanabilir puanı yok.", "Puan/Sadakat"); return; }
            // Loyalty payments are capped at the spendable point value computed when the customer
            // was picked, less what loyalty rows already in the list use.
            decimal loyaltyLeft = _loyaltyMaxAmount - _payments.Where(p => p.Kind == PaymentKind.PuanSadakat).Sum(p => p.Amount);
            if (loyaltyLeft <= epsilon) { Dialog.Warn("Bu müşterinin harcanabilir puanı yok.", "Puan/Sadakat"); return; }
            if (amount > loyaltyLeft + epsilon) amount = loyaltyLeft;
            _overrideCustomer = c;
        }
        else if (_kind == PaymentKind.HediyeCeki)
        {
            // Several gift rows may draw on the same card. Their sum is checked against the
            // balance queried earlier, and the card id is stored as the instrument.
            if (_giftCard is null) { Dialog.Info("Önce hediye çeki kodunu 'Sorgula' ile doğrulayın.", "Hediye Çeki"); return; }
            if (_giftCard.Status != GiftCardStatus.Aktif || _giftCard.Balance <= 0) { Dialog.Warn("Hediye çeki aktif değil ya da bakiyesi yok.", "Hediye Çeki"); return; }
            decimal giftLeft = _giftCard.Balance - _payments.Where(p => p.Kind == PaymentKind.HediyeCeki && p.InstrumentId == _giftCard.Id).Sum(p => p.Amount);
            if (giftLeft <= epsilon) { Dialog.Warn("Hediye çeki aktif değil ya da bakiyesi yok.", "Hediye Çeki"); return; }
            if (amount > giftLeft + epsilon) amount = giftLeft;
            instrument = _giftCard.Id;
        }
        else if (_kind == PaymentKind.Nakit || _kind.IsCardType() || _kind == PaymentKind.YemekCeki || _kind == PaymentKind.HavaleEft)
        {
            // A cash, card, voucher or transfer row must name the register, terminal or account it
            // goes to.
            if (InstrumentCombo.SelectedValue is not int c)
            { Dialog.Info("Araç (kasa/POS/banka/hesap) seçin.", "Ödeme"); return; }
            instrument = c;
            if (_kind.IsCardType())
            {
                // Card kinds charge the POS device with the already capped amount before the row
                // is added. A declined charge adds nothing.
                PosResult r = PosDeviceFactory.Current.Charge(amount, _cur);
                if (!r.Approved) { Dialog.Warn("POS onayı alınamadı: " + r.Message, "POS"); return; }
            }
        }

        // The row is added and the keypad resets. Recalc updates Remaining and the paid total.
        var row = new PaymentDisplay { Kind = _kind, InstrumentId = instrument, Amount = amount };
        _payments.Add(row);
        _entered = "0";
        Recalc();
    }

    private void AddPayment_Click(object sender, RoutedEventArgs e)
    {
        if (_order is null) { Dialog.Info("Önce masa seçin.", "Ödeme"); return; }
        if (!Permissions.Payment) { Dialog.Warn("Ödeme alma yetkiniz yok.", "Uyarı"); return; }
        AddPayment_Internal();
    }

    // ---------- Tamamla / kapat ----------

    private void Complete_Click(object sender, RoutedEventArgs e)
    {
        if (_order is null) { Dialog.Info("Önce masa seçin.", "Ödeme"); return; }
        if (!Permissions.Payment) { Dialog.Warn("Ödeme alma yetkiniz yok.", "Uyarı"); return; }

        // A pending keypad amount is first added as a payment, so the cashier can type an amount
        // and press Complete directly. If that add is rejected, the existing rows are still
        // checked below.
        if (decimal.TryParse(_entered.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal pending) && pending > 0)
            AddPayment_Internal();
        if (_payments.Count == 0) { Dialog.Info("En az bir ödeme ekleyin.", "Ödeme"); return; }

        // Only billable lines not yet on a fiche are sent for settlement.
        var lineIds = _orders.GetLines(_order.Id).Where(l => l.ParentLineId is null && l.LineStatus != OrderLineStatus.Iptal && !l.IsTreat && l.SettledClFicheId is null)
            .Select(l => l.Id).ToList();
        decimal paidSum = _payments.Sum(p => p.Amount);
        bool hasCari = _payments.Any(p => p.Kind == PaymentKind.AcikHesap);
        decimal remainingAmount = _orderTotal - _orderPaid;
        // A shortfall beyond half a kuruş blocks settlement unless a Cari Hesap row exists, which
        // lets the rest go on account. For example, 250 cash against 300 remaining shows the
        // warning.
        if (paidSum + 0.005m < remainingAmount && !hasCari)
        {
            Dialog.Warn($"Kalan ₺{remainingAmount:N2}, toplanan ₺{paidSum:N2}.\nKalanı tahsil edin ya da 'Cari Hesap' ile işleyin.", "Eksik Ödeme");
            return;
        }

        var lines = _payments.Select(p => new PaymentLine { Kind = p.Kind, InstrumentId = p.InstrumentId, CurrencyId = _cur, Amount = p.Amount }).ToList();
        try
        {
            // The order is captured here because _order is cleared right after a successful
            // settlement.
            Order settledOrder = _order;
            ClFiche? fiche = _orders.SettleLines(_order.Id, lineIds, lines, _overrideCustomer, Session.CurrentUserId);
            Paid = true;
            _lastSettledOrder = settledOrder;
            // When SettleLines returns no fiche, the order's last fiche is looked up so its number
            // can still be shown.
            _lastFiche = fiche ?? _orders.GetOrderFiches(settledOrder.Id).LastOrDefault();
            // The screen returns to the no-selection state at step 4 and the unpaid list is
            // reloaded. Only the last settled order and fiche are kept.
            _order = null;
            _selectedOrderId = null;
            LineHost.ItemsSource = null;
            OrderTitle.Text = "Masa seçin";
            OrderSub.Text = "";
            OrderOpened.Text = "";
            AllergyBanner.Visibility = Visibility.Collapsed;
            LinesHeader.Text = "ADİSYON";
            LinesCount.Text = "";
            _payments.Clear();
            _orderTotal = 0;
            _orderPaid = 0;
            _entered = "0";
            Recalc();
            LoadUnpaid();
            BuildSteps(4);
            UpdateActionButtons();
            string ficheNote = _lastFiche is null ? "" : " (Fiş No: " + _lastFiche.Code + ")";
            if (Dialog.Confirm("Ödeme alındı" + ficheNote + ". Fiş yazdırmak ister misiniz?", "Ödeme"))
                PrintReceiptFor(_lastSettledOrder!, includeSettled: true);
        }
        catch (Exception ex)
        {
            Dialog.Error(ex.Message, "Ödeme");
        }
    }

    private void Receipt_Click(object sender, RoutedEventArgs e)
    {
        // An open order prints without its settled lines. With no open order, the last settled
        // order prints with them.
        if (_order is not null) PrintReceiptFor(_order, includeSettled: false);
        else if (_lastSettledOrder is not null) PrintReceiptFor(_lastSettledOrder, includeSettled: true);
        else Dialog.Info("Önce masa seçin ya da ödeme alın.", "Fiş");
    }

    private void PrintReceiptFor(Order order, bool includeSettled)
    {
        try
        {
            // The order is re-read so the receipt shows its current state. The passed object is
            // used if it can no longer be found.
            var full = _orders.GetById(order.Id) ?? order;
            var win = new HesapFisiWindow(full, includeSettled) { Owner = this };
            win.ShowDialog();
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Fiş"); }
    }

    /// <summary>Masayı kapatmadan bırakır — ödeme taslağı temizlenir, masa açık kalır.</summary>
    private void Hold_Click(object sender, RoutedEventArgs e)
    {
        if (_order is null) { Dialog.Info("Bekletilecek açık masa yok.", "Beklet"); return; }
        // Confirmation is asked only when there is draft work that would be lost.
        if (_payments.Count > 0 || _entered != "0")
        {
            if (!Dialog.Confirm("Girilen ödemeler temizlenip masa açık bırakılacak. Devam edilsin mi?", "Beklet")) return;
        }
        // The label is built before _order is cleared so the final message can still name the
        // table.
        string label = string.IsNullOrWhiteSpace(_order.TableCodes) ? _order.Code ?? "" : "Masa " + _order.TableCodes;
        _payments.Clear();
        _entered = "0";
        _overrideCustomer = null;
        _order = null;
        _selectedOrderId = null;
        LineHost.ItemsSource = null;
        OrderTitle.Text = "Masa seçin";
        OrderSub.Text = "";
        OrderOpened.Text = "";
        AllergyBanner.Visibility = Visibility.Collapsed;
        LinesHeader.Text = "ADİSYON";
        LinesCount.Text = "";
        _orderTotal = 0;
        _orderPaid = 0;
        Recalc();
        LoadUnpaid();
        // Returns the step strip to 2, the same state as when the screen first opens.
        BuildSteps(2);
        Dialog.Info(label + " açık bırakıldı, ödeme taslağı temizlendi.", "Beklet");
    }

    /// <summary>Ödeme işlemini iptal et — masa açık kalır; sadece eklenen ödemeler + tuş girişi temizlenir.</summary>
    private void ClearPay_Click(object sender, RoutedEventArgs e)
    {
        if (_order is null) { Dialog.Info("İptal edilecek açık ödeme yok.", "İptal"); return; }
        if (_payments.Count > 0 || _entered != "0")
        {
            if (!Dialog.Confirm("Bu ödeme işlemi iptal edilecek; eklenen ödemeler silinecek (masa açık kalır). Devam edilsin mi?", "İptal")) return;
        }
        // Unlike Hold_Click, the order stays selected and its totals are kept; only the drafts and
        // the customer override are dropped.
        _payments.Clear();
        _entered = "0";
        _overrideCustomer = null;
        Recalc();
        Dialog.Info("Ödeme işlemi iptal edildi. Masa açık ve seçili kaldı.", "İptal");
    }

    private void RemovePayment_Click(object sender, RoutedEventArgs e)
    {
        // The remove button's Tag carries its payment row. Recalc then gives that amount back to
        // Remaining.
        if ((sender as FrameworkElement)?.Tag is PaymentDisplay row)
        {
            _payments.Remove(row);
            Recalc();
        }
    }

    // ---------- Tema / kapanış ----------

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        var opts = ThemeManager.Options;
        int i = opts.FindIndex(o => o.Value == ThemeManager.Current);
        // Cycles to the next theme and wraps at the end. If the current theme is not found,
        // FindIndex gives -1 and the first option is chosen.
        ThemeManager.ChangeAndSave(opts[(i + 1) % opts.Count].Value);
        // Controls built in code read their brushes once at creation, so they are rebuilt here.
        // SelectMethod also clears any queried gift card and loyalty cap as a side effect.
        BuildSteps(_order is null ? 2 : 3);
        BuildMethods();
        SelectMethod(_kind);
        // Replays the current filter through its own button to restyle the filter buttons and
        // reload the list.
        Filter_Click(_filter == "open" ? FltOpen : _filter == "pay" ? FltPay : FltAll, new RoutedEventArgs());
        foreach (Button b in Numpad.Children)
        {
            b.Background = Res("SurfaceAltBrush");
            b.Foreground = Res("TextBrush");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Reports whether at least one settlement succeeded while the window was open.
        DialogResult = Paid;
        Close();
    }
}
