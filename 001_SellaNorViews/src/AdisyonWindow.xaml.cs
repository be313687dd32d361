/*
 * Edits one open order at a table. The Loaded handler loads the category list, active price lists,
 * the product catalog and the active campaigns, then shows the order's non-cancelled lines grouped
 * by seat. Each user action (tapping a product, scanning a barcode, editing a note, treat,
 * discount, cancel, kitchen send, payment, split or move) calls OrderService and then ReloadLines.
 * ReloadLines is the shared refresh: it re-reads the lines and the order, recomputes the seat
 * count, rebuilds the seat buttons, updates the total and the customer display, and ends in
 * RefreshCampaigns. RefreshCampaigns can itself remove or auto-apply campaigns and call
 * ReloadLines again, which is why it is guarded by _campaignsLoaded and _autoApplying.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

public partial class AdisyonWindow : Window
{
    /// <summary>
    /// Each window creates its own service instances, and every handler below calls them directly.
    /// </summary>
    private readonly OrderService _orders    = new();
    private readonly PosCatalogService _catalog = new();
    private readonly TableBoardService _board   = new();

    /// <summary>
    /// Replaced with a fresh copy from GetById after each reload and after payment; the old
    /// instance is kept if GetById returns null.
    /// </summary>
    private Order   _order;
    /// <summary>
    /// Holds the branch's products priced for the current price list. FilterProducts only narrows a
    /// view of this list, and barcode scans search it, so a product missing here cannot be added by
    /// barcode.
    /// </summary>
    private List<PosProduct> _allProducts = new();
    /// <summary>
    /// Bound through its default collection view, which groups by SeatText. ReloadLines clears and
    /// refills this same instance, so the grouping set in the constructor stays in force.
    /// </summary>
    private readonly ObservableCollection<OrderLine> _lines = new();
    private List<PriceList> _priceLists = new();
    /// <summary>
    /// A null value is the "Genel" button. It is passed as is to GetProducts and ResolvePrice.
    /// </summary>
    private int?    _priceListId;
    /// <summary>
    /// Holds the same buttons as PriceListBar so HighlightPriceList can recolour them by their Tag.
    /// </summary>
    private readonly List<Button> _priceListBtns = new();

    // Kampanyalar — sipariş özelinde
    private readonly ObservableCollection<AdCampaignVM> _campaignVMs = new();
    /// <summary>
    /// Stays false until LoadCampaigns has filled _campaignVMs. Until then RefreshCampaigns returns
    /// at once, so an early ReloadLines queries no campaign state.
    /// </summary>
    private bool _campaignsLoaded;
    /// <summary>
    /// Re-entrancy guard for the auto-apply step in RefreshCampaigns, which reaches ReloadLines and
    /// from there RefreshCampaigns again.
    /// </summary>
    private bool _autoApplying;
    /// <summary>
    /// Null while no customer display is open. The display's Closed handler and Customer_Click
    /// reset it.
    /// </summary>
    private CustomerDisplayWindow? _customerDisplay;
    private int _branchId, _zoneId;
    /// <summary>
    /// Seat number given to newly added lines; seat buttons change it.
    /// </summary>
    private int _currentSeat = 1;
    /// <summary>
    /// Number of seat buttons shown, kept at 1 or more by ReloadLines and the minus button.
    /// </summary>
    private int _maxSeat = 1;

    public AdisyonWindow(Order order)
    {
        InitializeComponent();
        _order  = order;
        _branchId = order.BranchId;
        _zoneId = order.ZoneId;
        // Shows the table codes when present, otherwise the order code.
        TableText.Text  = string.IsNullOrWhiteSpace(order.TableCodes) ? order.Code : order.TableCodes;
        ZoneText.Text   = order.ZoneName;
        WaiterText.Text = Session.CurrentUser?.FullName ?? "";

        // Satırlar kişiye göre gruplanır (grup başlığı = "N. Kişi" / "Ortak").
        var view = CollectionViewSource.GetDefaultView(_lines);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(OrderLine.SeatText)));
        LinesList.ItemsSource = view;

        // LoadCatalog runs first because it calls LoadCampaigns, which sets _campaignsLoaded. The
        // ReloadLines that follows then refreshes campaign status together with the current lines.
        Loaded  += (_, _) =>
        {
            LoadCatalog();
            ReloadLines();
            // Payment permission decides up front whether the pay button can be pressed.
            PayButton.IsEnabled = Permissions.Payment; // Kasa/Yönetici
            UpdateFlagVisuals();
        };
        // The customer display is a separate window, so it is closed together with this one.
        Closed  += (_, _) => { _customerDisplay?.Close(); };
    }

    // ── VIP / Öncelik / Alerji ───────────────────────────────────────────────

    private void UpdateFlagVisuals()
    {
        // Each flag is shown by swapping between the accent and subtle brush resources; AllergyBtn
        // gets a check mark when a note is stored.
        VipToggle.Background      = _order.IsVip    ? (Brush)FindResource("PosAccentBrush") : (Brush)FindResource("PosSubtleBrush");
        VipToggle.Foreground      = _order.IsVip    ? Brushes.White : (Brush)FindResource("PosTextBrush");
        PriorityToggle.Background = _order.Priority ? (Brush)FindResource("PosAccentBrush") : (Brush)FindResource("PosSubtleBrush");
        PriorityToggle.Foreground = _order.Priority ? Brushes.White : (Brush)FindResource("PosTextBrush");
        AllergyBtn.Content        = string.IsNullOrWhiteSpace(_order.AllergyNote) ? "⚠ Alerji" : "⚠ Alerji ✓";
    }

    private void Vip_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The in-memory flag is flipped first and then saved. In this call the priority
            // argument is passed as null and only the VIP value is given.
            _order.IsVip = !_order.IsVip;
            _orders.SetOrderFlags(_order.Id, _order.IsVip, null, Session.CurrentUserId);
            UpdateFlagVisuals();
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "VIP"); }
    }

    private void Priority_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _order.Priority = !_order.Priority;
            // Mirror of Vip_Click: here the VIP argument is null and only Priority is given.
            _orders.SetOrderFlags(_order.Id, null, _order.Priority, Session.CurrentUserId);
            UpdateFlagVisuals();
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Öncelik"); }
    }

    private void Allergy_Click(object sender, RoutedEventArgs e)
    {
        // The prompt opens prefilled with the current note and offers the allergy presets.
        var w = new TextPromptWindow("Alerji Notu", "Örn: Fıstık alerjisi", _order.AllergyNote,
            NotePresets.Allergy) { Owner = this };
        if (w.ShowDialog() != true) return;
        try
        {
            // Blank input is stored as null, which UpdateFlagVisuals shows as the plain "⚠ Alerji"
            // label.
            _order.AllergyNote = string.IsNullOrWhiteSpace(w.Value) ? null : w.Value.Trim();
            _orders.SetAllergyNote(_order.Id, _order.AllergyNote, Session.CurrentUserId);
            UpdateFlagVisuals();
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Alerji"); }
    }

    private void LoadCatalog()
    {
        try
        {
            // A made-up category with Id 0 heads the list; FilterProducts treats Id 0 as "no
            // category filter".
            var cats = new List<ProductCategory> { new() { Id = 0, Name = "Tümü" } };
            cats.AddRange(_catalog.GetCategories());
            CategoryList.ItemsSource = cats;

            // Only active price lists get a button.
            _priceLists = new PriceListService().GetAll(false).Where(p => p.IsActive).ToList();
            // Müşteri seçili siparişte, o müşterinin fiyat listesi başlangıç olur.
            var custPl = _order.CustomerId > 0 ? new CustomerService().GetById(_order.CustomerId)?.PriceListId : null;
            // The customer's price list wins when the order has a customer with one set. Otherwise
            // the first active list is used, or null ("Genel") when there is none. If the
            // customer's list id is not among the active lists, no button matches it in
            // HighlightPriceList.
            _priceListId = custPl ?? _priceLists.FirstOrDefault()?.Id;

            BuildPriceListBar();
            // Products are loaded with the chosen list's prices, so the catalog and the
            // highlighted button start out in agreement.
            _allProducts = _catalog.GetProducts(_branchId, _priceListId);
            // Moving the selection from -1 to 0 raises Category_Changed, which fills the product
            // grid for the first time.
            CategoryList.SelectedIndex = 0;
            LoadCampaigns();
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
    }

    /// <summary>Aktif kampanyaları yükler ve sipariş için elverişlilik/uygulanma durumunu hesaplar.</summary>
    private void LoadCampaigns()
    {
        // The same collection is cleared and refilled, so CampaignHost keeps one source.
        _campaignVMs.Clear();
        // Asks for the campaigns active for this branch at the current time.
        foreach (var c in new CampaignService().GetActive(_branchId, DateTime.Now))
            _campaignVMs.Add(new AdCampaignVM(c));
        CampaignHost.ItemsSource = _campaignVMs;
        _campaignsLoaded = true;
        RefreshCampaigns();
    }

    /// <summary>
    /// Kampanya kartlarının durum metinlerini ve ipucunu günceller.
    /// Uygulanmış bir kampanya artık kriterlere uymuyorsa uygulanan kampanyaları KALDIRIR;
    /// zorunlu ve elverişli olanları otomatik uygular.
    /// </summary>
    private void RefreshCampaigns()
    {
        if (!_campaignsLoaded) return;
        // The applied ids are read once and used by both the removal check and the status loop.
        var appliedIds = _orders.GetAppliedCampaignIds(_order.Id);

        // 1) Kriter SONRADAN sağlanmaz hale geldi mi? (örn. satırı siparişten sildiler)
        var noLonger = _campaignVMs.Where(v =>
            appliedIds.Contains(v.Camp.Id) && !_orders.IsCampaignEligible(_order.Id, v.Camp)).ToList();
        // For example, if a campaign needing two desserts was applied and one dessert line is then
        // cancelled, the campaign fails IsCampaignEligible. The warning lists it, the applied
        // campaigns are removed, the lines are reloaded, and this call ends; the nested
        // ReloadLines runs a new RefreshCampaigns.
        if (noLonger.Count > 0)
        {
            Dialog.Warn("'" + string.Join(", ", noLonger.Select(v => v.Camp.Name)) +
                "' kampanya(sı) artık kriterleri karşılamıyor. Uygulanan kampanya(lar) kaldırıldı.", "Kampanya");
            // RemoveCampaign takes only the order id, so all applied campaigns are dropped, not
            // just the ineligible ones. On failure the error is shown and the lines are not
            // reloaded.
            try { _orders.RemoveCampaign(_order.Id, Session.CurrentUserId); }
            catch (Exception ex) { Dialog.Error(ex.Message, "Kampanya"); return; }
            // The nested ReloadLines runs RefreshCampaigns again with the campaign removed, and
            // that pass may auto-apply mandatory campaigns again.
            ReloadLines();   // iskonto kalktı, toplam yeniden hesaplanır
            return;
        }

        // 2) Buton metinlerini güncelle.
        int eligibleAvail = 0;
        // Eligibility is asked from the service once per campaign on each refresh.
        foreach (var vm in _campaignVMs)
        {
            vm.IsApplied  = appliedIds.Contains(vm.Camp.Id);
            vm.IsEligible = _orders.IsCampaignEligible(_order.Id, vm.Camp);
            // Counts campaigns that are eligible but not yet applied; this count drives the hint
            // text.
            if (vm.IsEligible && !vm.IsApplied) eligibleAvail++;
            // Applied comes first, then eligible (mandatory or optional wording), else not
            // eligible.
            vm.StatusText = vm.IsApplied
                ? "✓ Uygulandı"
                : vm.IsEligible ? (vm.Camp.IsMandatory ? "🔒 OTOMATİK (zorunlu)" : "🔴 KULLANILABİLİR!") : "kriter sağlanmıyor";
        }

        // Zorunlu kampanyaları arka planda otomatik uygula. ApplyCampaign → ReloadLines →
        // RefreshCampaigns zinciri tekrar buraya dönerse _autoApplying bayrağı çift uygulamayı engeller.
        if (!_autoApplying)
        {
            // Only mandatory campaigns that are eligible and not yet applied are auto-applied.
            var toAuto = _campaignVMs.Where(v => v.Camp.IsMandatory && v.IsEligible && !v.IsApplied)
                                     .Select(v => v.Camp).ToList();
            if (toAuto.Count > 0)
            {
                // The flag stays set through the ReloadLines below, so the nested RefreshCampaigns
                // updates the status texts but skips this block. It is cleared afterwards.
                _autoApplying = true;
                bool applied = false;
                foreach (var c in toAuto)
                {
                    // Each campaign is tried on its own; a failure is swallowed. applied becomes
                    // true if at least one call succeeds.
                    try { _orders.ApplyCampaign(_order.Id, c.Id, _branchId, Session.CurrentUserId); applied = true; }
                    catch { /* sessiz */ }
                }
                // The nested refresh inside ReloadLines has already set the hint, so this pass
                // stops here.
                if (applied) { ReloadLines(); _autoApplying = false; return; }
                _autoApplying = false;
            }
        }

        // Three hint texts: none active, how many are usable, or just the campaign count.
        CampaignHint.Text = _campaignVMs.Count == 0 ? "Şu an geçerli kampanya yok."
            : eligibleAvail > 0 ? $"🔴 {eligibleAvail} kampanya kullanılabilir!"
            : $"{_campaignVMs.Count} kampanya";
    }

    /// <summary>Bir kampanya kartındaki "Kampanyayı Uygula" — o kampanyayı bu siparişe iskonto olarak bağlar.</summary>
    private void ApplyCampaign_Click(object sender, RoutedEventArgs e)
    {
        // The card button's Tag carries its campaign view model; any other sender is ignored.
        if ((sender as FrameworkElement)?.Tag is not AdCampaignVM vm) return;
        try
        {
            // Lines are reloaded only after a successful apply; a refusal is shown as a warning.
            _orders.ApplyCampaign(_order.Id, vm.Camp.Id, _branchId, Session.CurrentUserId);
            ReloadLines();
        }
        catch (Exception ex) { Dialog.Warn(ex.Message, "Kampanya"); }
    }

    /// <summary>"Kampanya" — kampanya diyaloğunu açar; değişiklik olursa satırlar yenilenir.</summary>
    private void Campaign_Click(object sender, RoutedEventArgs e)
    {
        var w = new CampaignApplyWindow(_order.Id, _branchId) { Owner = this };
        // Lines are reloaded only if the dialog returns true and reports a change.
        if (w.ShowDialog() == true && w.Changed) ReloadLines();
    }

    private void Category_Changed(object sender, SelectionChangedEventArgs e)
    {
        FilterProducts();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        // Filtering is skipped while the product list is empty, for example before LoadCatalog has
        // run.
        if (_allProducts.Count > 0) FilterProducts();
    }

    // ── fiyat listesi seçimi ─────────────────────────────────────────────────

    private void BuildPriceListBar()
    {
        // Both the panel and the button list are cleared so they stay in step.
        PriceListBar.Children.Clear();
        _priceListBtns.Clear();
        // "Genel" her zaman başta
        AddPriceListBtn("Genel", null);
        foreach (var pl in _priceLists) AddPriceListBtn(pl.Name, pl.Id);
        HighlightPriceList();
    }

    private void AddPriceListBtn(string text, int? id)
    {
        var btn = new Button
        {
            Content = text,
            Tag = id,
            Height = 38,
            MinWidth = 90,
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = Cursors.Hand,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 0, 12, 0),
        };
        // Each handler captures its own id parameter, so every button selects its own list.
        btn.Click += (_, _) => SetPriceList(id);
        _priceListBtns.Add(btn);
        PriceListBar.Children.Add(btn);
    }

    private void SetPriceList(int? id)
    {
        // Kaydedilmiş satır fiyatları değişmez; seçilen liste yeni eklenen ürünlerde kullanılır.
        _priceListId = id;
        // Katalogdaki ürün fiyatları seçilen fiyat listesine göre yeniden çözülür.
        var now = DateTime.Now;
        // ResolvePrice changes each product in place, so the catalog is re-priced without being
        // fetched again from the service.
        foreach (var p in _allProducts)
            p.ResolvePrice(_branchId, id, now);
        HighlightPriceList();
        FilterProducts();
    }

    private void HighlightPriceList()
    {
        var accent = (Brush)FindResource("PosAccentBrush");
        var subtle = (Brush)FindResource("PosSubtleBrush");
        foreach (var btn in _priceListBtns)
        {
            // A button with an int Tag is selected when it equals _priceListId; the null-Tag
            // button is selected only when _priceListId is null. For example, with _priceListId 5
            // only the button tagged 5 is accented.
            bool selected = btn.Tag is int tag ? (tag == _priceListId) : (_priceListId is null);
            btn.Background = selected ? accent : subtle;
            btn.Foreground = selected ? Brushes.White : (Brush)FindResource("PosTextBrush");
        }
    }

    private void FilterProducts()
    {
        // With no selection, 0 is used and all categories are shown.
        int catId = (CategoryList.SelectedItem as ProductCategory)?.Id ?? 0;
        string q = SearchBox.Text?.Trim() ?? "";
        IEnumerable<PosProduct> prods = _allProducts;
        // A product can belong to several categories, so the check is against its CategoryIds.
        if (catId != 0) prods = prods.Where(p => p.CategoryIds.Contains(catId));
        // The search matches part of the name or the code, ignoring case; an empty query adds no
        // filter.
        if (q.Length > 0) prods = prods.Where(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                                               || p.Code.Contains(q, StringComparison.OrdinalIgnoreCase));
        // The result is materialised so the grid gets a fixed snapshot of the filter.
        ProductHost.ItemsSource = prods.ToList();
        CrumbText.Text = "Menüler › " + ((CategoryList.SelectedItem as ProductCategory)?.Name ?? "Tümü");
    }

    // ── koltuk sekmeleri ──────────────────────────────────────────────────────

    private void BuildSeats()
    {
        // All buttons are rebuilt each time; a seat click calls BuildSeats again to move the
        // highlight.
        SeatHost.Children.Clear();
        for (int n = 1; n <= _maxSeat; n++)
        {
            // The for-loop variable is shared across iterations, so each click handler captures
            // this copy instead.
            int seat = n;
            var btn = new Button
            {
                Content = $"{n}",
                Width = 44, Height = 40,
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand,
                FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0),
                Foreground = seat == _currentSeat ? Brushes.White : (Brush)FindResource("PosTextBrush"),
                Background = seat == _currentSeat ? (Brush)FindResource("PosAccentBrush") : (Brush)FindResource("PosSubtleBrush"),
            };
            btn.Click += (_, _) => { _currentSeat = seat; BuildSeats(); };
            SeatHost.Children.Add(btn);
        }

        // Kişi sayısı düzenleme — sadece +/−. Azaltma, dolu bir koltuğun altına inmez
        // (mevcut sipariş verilerini kaybetmemek için).
        var subtleBg = (Brush)FindResource("PosSubtleBrush");
        var smallBtn1 = new Button
        {
            Content = "− Kişi",
            Height = 40, Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 0, 6, 6),
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("PosAccentBrush"),
            Background = subtleBg,
            ToolTip = "Kişi sayısını azalt (dolu koltuğun altına inmez)",
        };
        smallBtn1.Click += (_, _) =>
        {
            // The highest seat used by a line is the floor for the seat count; it is 1 with no
            // lines.
            int used = _lines.Count == 0 ? 1 : _lines.Max(l => l.SeatNo);
            // Example: with 4 seats and lines up to seat 3, newMax is max(3, 3) = 3. With 3 seats
            // and lines on seat 3, newMax is max(3, 2) = 3, equal to _maxSeat, so nothing changes.
            int newMax = Math.Max(Math.Max(1, used), _maxSeat - 1);
            if (newMax == _maxSeat) return;
            _maxSeat = newMax;
            // Keeps the active seat within the smaller range.
            if (_currentSeat > _maxSeat) _currentSeat = _maxSeat;
            PersistCover();
            BuildSeats();
        };
        SeatHost.Children.Add(smallBtn1);

        var smallBtn = new Button
        {
            Content = "+ Kişi",
            Height = 40, Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 0, 6, 6),
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("PosAccentBrush"),
            Background = subtleBg,
            ToolTip = "Kişi sayısını artır",
        };
        // Adding a seat also makes the new seat the active one, so the next product goes there.
        smallBtn.Click += (_, _) => { _maxSeat++; _currentSeat = _maxSeat; PersistCover(); BuildSeats(); };
        SeatHost.Children.Add(smallBtn);
    }

    private void PersistCover()
    {
        // If the save throws, nothing is shown: _order.CoverCount keeps its old value while
        // _maxSeat keeps the new one. The next ReloadLines recomputes _maxSeat from CoverCount and
        // the lines.
        try { _orders.SetCoverCount(_order.Id, _maxSeat, Session.CurrentUserId); _order.CoverCount = _maxSeat; }
        catch { /* sessiz */ }
    }

    // ── order lines ──────────────────────────────────────────────────────────

    private void ReloadLines()
    {
        _lines.Clear();
        // Cancelled lines are left out of the list, the seat count, and the customer display.
        var all = _orders.GetLines(_order.Id).Where(l => l.LineStatus != OrderLineStatus.Iptal).ToList();
        foreach (var l in all) _lines.Add(l);
        // The order is re-read so the total, cover count and flags reflect the service's latest
        // state.
        _order = _orders.GetById(_order.Id) ?? _order;

        // Koltuk sayısı = kayıtlı kişi sayısı ile satırlardaki en yüksek koltuk numarasının büyüğü.
        int usedMax = all.Count > 0 ? all.Max(l => l.SeatNo) : 1;
        // Example: CoverCount 2 with a line on seat 4 gives 4 seats; CoverCount 0 with no lines
        // gives 1.
        _maxSeat = Math.Max(Math.Max(1, _order.CoverCount), usedMax);
        if (_currentSeat > _maxSeat) _currentSeat = _maxSeat;
        BuildSeats();

        TotalText.Text = _order.TotalText;
        // The customer display is updated only when it is open.
        _customerDisplay?.Update(all, _order.Total);
        // This call can trigger ReloadLines again, through campaign removal or mandatory
        // auto-apply.
        RefreshCampaigns();   // kriter karşılanma/uygulanma durumları güncellenir
    }

    private void Customer_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles the display: a visible display is closed; otherwise a new one is
        // opened.
        if (_customerDisplay is { IsVisible: true })
        {
            _customerDisplay.Close();
            _customerDisplay = null;
            return;
        }
        _customerDisplay = new CustomerDisplayWindow();
        // Resets the field when the display is closed from its own window.
        _customerDisplay.Closed += (_, _) => _customerDisplay = null;
        _customerDisplay.Show();
        // Fills the new display with the current non-cancelled lines and the total from the last
        // reload.
        _customerDisplay.Update(_orders.GetLines(_order.Id).Where(l => l.LineStatus != OrderLineStatus.Iptal).ToList(), _order.Total);
    }

    private OrderLine? Selected => LinesList.SelectedItem as OrderLine;

    private void Product_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not PosProduct p) return;
        // A stopped product is refused before any option picker or service call.
        if (p.IsSalesStopped) { Dialog.Info($"{p.Name} şu an satışa kapalı.", "Satışta değil"); return; }
        try
        {
            decimal price = p.Price;
            string? note  = null;
            // Seçeneklendirilmiş ürün → varyant/ekstra seç
            if (p.HasOptions)
            {
                var opt = new OptionPickerWindow(p.Name, p.Price, p.Options) { Owner = this };
                if (opt.ShowDialog() != true) return;
                // The option deltas are added to the base price; for example a base of 50 with
                // +7.50 of extras gives 57.50. Cancelling the picker adds nothing.
                price = p.Price + opt.TotalDelta;
                note  = string.IsNullOrWhiteSpace(opt.NoteText) ? null : opt.NoteText;
            }
            // A tap always adds quantity 1 on the active seat.
            _orders.AddLine(_order.Id, _zoneId, p.Id, 1m, price, p.TaxRate,
                            note, seatNo: _currentSeat, userId: Session.CurrentUserId);
            ReloadLines();
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
    }

    // ── sanal klavye (ürün arama) ──

    private void Keyboard_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Focus();
        VirtualKeyboardWindow.ShowFor(SearchBox);
    }

    /// <summary>Ürün kartındaki "i" düğmesi — ürün açıklamasını küçük popup olarak gösterir.</summary>
    private void Info_Click(object sender, RoutedEventArgs e)
    {
        // Marks the routed click as handled before any check, so it stops here even when there is
        // no description.
        e.Handled = true;   // olay üst karta gitmesin
        if ((sender as FrameworkElement)?.Tag is not PosProduct p || !p.HasDescription) return;
        Dialog.Info(p.Description, p.Name);
    }

    // ── barkod okuyucu ───────────────────────────────────────────────────────

    private void Barcode_KeyDown(object sender, KeyEventArgs e)
    {
        // The scan is read only when Enter arrives after the code.
        if (e.Key != Key.Enter) return;
        var code = BarcodeBox.Text.Trim();
        // The box is cleared before the lookup, so the next scan starts empty whatever the
        // outcome.
        BarcodeBox.Clear();
        if (code.Length == 0) return;
        var pid = _orders.ResolveProductIdByBarcode(code);
        if (pid is null) { Dialog.Info("Barkod bulunamadı.", "Barkod"); return; }
        // The product must be in the loaded catalog, so its price follows the currently selected
        // price list.
        var p = _allProducts.FirstOrDefault(x => x.Id == pid.Value);
        if (p is null) { Dialog.Info("Ürün aktif katalogda değil.", "Barkod"); return; }
        if (p.IsSalesStopped) { Dialog.Info($"{p.Name} satışa kapalı.", "Barkod"); return; }
        // Barcode adds use the base price with no option picker and no note.
        _orders.AddLine(_order.Id, _zoneId, p.Id, 1, p.Price, p.TaxRate, null, _currentSeat, userId: Session.CurrentUserId);
        ReloadLines();
    }

    // ── line ops ─────────────────────────────────────────────────────────────
    private void Line_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        var line = Selected; if (line is null) return;
        // A null product name is passed as an empty string.
        var nw = new NoteWindow(line.ProductId, line.KitchenNote, line.ProductName ?? "") { Owner = this };
        if (nw.ShowDialog() == true)
        {
            _orders.UpdateLineNote(line.Id, nw.ResultNote, Session.CurrentUserId);
            ReloadLines();
        }
    }

    private void Treat_Click(object sender, RoutedEventArgs e)
    {
        if (!Permissions.Payment) { Dialog.Warn("İkram (bedelsiz) için yetkiniz yok; kasiyer/yönetici onayı gerekir.", "Uyarı"); return; }
        var line = Selected; if (line is null) { NeedSelect(); return; }
        // Sends the opposite of the line's current treat state, so each click switches it.
        _orders.SetTreat(line.Id, !line.IsTreat, Session.CurrentUserId);
        ReloadLines();
    }

    private void Discount_Click(object sender, RoutedEventArgs e)
    {
        // Ödeme yetkisi gerekir; satır iskontosu ödenecek tutarı düşürür.
        if (!Permissions.Payment) { Dialog.Warn("İskonto için yetkiniz yok; kasiyer/yönetici onayı gerekir.", "Uyarı"); return; }
        var line = Selected; if (line is null) { NeedSelect(); return; }
        var w = new AmountPromptWindow("Satır İskontosu", $"{line.ProductName} — iskonto tutarı (₺)", line.DiscountAmount) { Owner = this };
        if (w.ShowDialog() != true) return;
        // The limit is quantity times unit price; for example 2 × 30 = 60, so 60 is accepted and
        // 70 is refused.
        decimal lineTotal = line.Qty * line.UnitPrice;
        if (w.Amount > lineTotal) { Dialog.Warn($"İskonto satır tutarını ({lineTotal:N2}) aşamaz.", "Uyarı"); return; }
        try { _orders.SetLineDiscount(line.Id, w.Amount, Session.CurrentUserId); ReloadLines(); }
        catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
    }

    /// <summary>
    /// Satır iptali — sebep zorunlu. Hiç gönderilmemiş (Pending) → onaylanınca iptal edilir, stok etkilenmez.
    /// Gönderilmiş (Sent/Preparing/Ready/Served) → "fire mi stoğa iade mi" sorulur:
    /// FIRE (çöp/zayi, malzeme geri gelmez) veya STOĞA İADE.
    /// </summary>
    private void CancelLine_Click(object sender, RoutedEventArgs e)
    {
        var line = Selected; if (line is null) { NeedSelect(); return; }
        // These statuses mean the line has already left for the kitchen, so the user must choose
        // between return to stock and waste.
        bool isPreparedStage = line.LineStatus is OrderLineStatus.MutfagaGonderildi or OrderLineStatus.Hazirlaniyor
                                                or OrderLineStatus.Hazir or OrderLineStatus.Teslim;
        // Lines not yet sent keep the default of true.
        bool stockReturn = true;
        if (isPreparedStage)
        {
            var res = Dialog.YesNoCancel(
                $"'{line.ProductName}' mutfağa gönderilmişti, iptal ediliyor.\n\n" +
                $"Malzemeler ne olsun?\n\n" +
                $"• EVET = STOĞA İADE (kullanılabilir, stoğa geri eklenir)\n" +
                $"• HAYIR = FİRE (çöp/zayi, stoğa dönmez)\n" +
                $"• VAZGEÇ = işlemi iptal et\n\n" +
                $"(Her iki durumda da bu satır hesaba/ödemeye GİRMEZ.)",
                "İptal — Fire mi, Stoğa İade mi?");
            if (res == DialogResultType.Cancel) return;
            // Yes means return to stock; No means waste.
            stockReturn = res == DialogResultType.Yes;
        }
        else if (!Dialog.Confirm($"'{line.ProductName}' iptal edilsin mi?\n(Mutfağa gönderilmediği için stok etkilenmez, hesaba da girmez.)", "İptal"))
            return;

        // Cancelling the reason prompt aborts after the earlier confirmation, and nothing is
        // changed.
        var reasonW = new ReasonPromptWindow("İptal Sebebi", $"'{line.ProductName}' iptal sebebi") { Owner = this };
        if (reasonW.ShowDialog() != true) return;
        _orders.CancelLine(line.Id, Session.CurrentUserId, stockReturn,
                           string.IsNullOrWhiteSpace(reasonW.Reason) ? null : reasonW.Reason);
        ReloadLines();
    }

    private void Reprint_Click(object sender, RoutedEventArgs e)
    {
        // The lines are reloaded after the reprint call before the message is shown.
        _orders.Reprint(_order.Id, Session.CurrentUserId);
        ReloadLines();
        Dialog.Info("Gönderilmiş satırların yazdırma sayısı artırıldı (yeniden baskı).", "Yeniden Yazdır");
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Lines are reloaded right after sending, before any ticket is printed.
            var tickets = _orders.SendToKitchen(_order.Id, Session.CurrentUserId);
            ReloadLines();
            // Yazıcısı olan reyon fişleri basılır; yazıcısız reyonlar sayılıp bilgi verilir.
            int printed = 0, unprinted = 0;
            foreach (var t in tickets)
            {
                if (!t.HasPrinter) { unprinted++; continue; }
                // A ticket with a printer counts as printed only if PrintKitchen returns true; if
                // it returns false it is counted in neither total.
                if (Helpers.ReceiptVisual.PrintKitchen(t)) printed++;
            }
            var msg = "Bekleyen satırlar mutfağa/reyonlara gönderildi.";
            if (printed  > 0) msg += $"\n🖨 {printed} reyon fişi yazıcıdan basıldı.";
            if (unprinted > 0) msg += $"\n{unprinted} reyon yazıcısız (yalnız ekran/KDS'te görünür).";
            Dialog.Info(msg, "Mutfağa Gönder");
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
    }

    private void Pay_Click(object sender, RoutedEventArgs e)
    {
        // Hiç ödenmemiş (non-treat) satır kalmadıysa ödeme açılmasın (tamamı ikramsa bile ödenecek bir şey yok).
        bool anyOpen = _orders.GetLines(_order.Id).Any(l =>
            l.LineStatus != OrderLineStatus.Iptal
            && !l.SettledClFicheId.HasValue
            && !l.IsTreat);
        if (!anyOpen)
        {
            Dialog.Info("Ödenecek açık satır yok.", "Ödeme");
            return;
        }
        // Firma arayüz ayarına göre v2 veya v1 ödeme ekranı açılır.
        var useV2 = new CompanyUiSettingsService().Get().IsAdisyonV2;
        Window win = useV2
            ? new PaymentWindowV2(_order, Session.CurrentKioskId)
            : new PaymentWindow(_order, Session.CurrentKioskId);
        win.Owner = this;
        // The order is re-read only when the payment window returns true.
        if (win.ShowDialog() == true)
        {
            // Adisyon kapandıysa pencere de kapanır.
            _order = _orders.GetById(_order.Id) ?? _order;
            // A closed order also closes this window with a true result.
            if (_order.Status == OrderStatus.Kapandi)
            {
                DialogResult = true;
                Close();
                return;
            }
            ReloadLines();
        }
    }

    private void Receipt_Click(object sender, RoutedEventArgs e)
    {
        new HesapFisiWindow(_order) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Seçili satırın kişisi (yoksa o anki koltuk) başka masaya (doluysa mevcut adisyona) aktarılır;
    /// hedef masa boşsa yeni adisyon açılıp bölünür. (Adisyon bölme.)
    /// </summary>
    private void SplitMove_Click(object sender, RoutedEventArgs e)
    {
        // The selected line's seat is used, else the active seat; seat 0 is labelled "Ortak".
        int seat = Selected?.SeatNo ?? _currentSeat;
        // Only unpaid, non-cancelled top-level lines (no ParentLineId) on that seat are chosen.
        var lineIds = _orders.GetLines(_order.Id)
            .Where(l => l.LineStatus != OrderLineStatus.Iptal && l.ParentLineId == null
                        && l.SettledClFicheId == null && l.SeatNo == seat)
            .Select(l => l.Id)
            .ToList();
        if (lineIds.Count == 0) { Dialog.Info($"Seçili kişide ({(seat > 0 ? seat + ". Kişi" : "Ortak")}) aktarılacak (ödenmemiş) kalem yok.", "Böl/Aktar"); return; }

        // Aynı lokasyondaki diğer masalar (bu masa hariç) — hedef olarak seçilebilir.
        var board = _board.GetBoard(_zoneId);
        // Every table on the zone board except this order's own is offered, labelled empty or
        // occupied.
        var targets = board
            .Where(t => t.OrderId != _order.Id)
            .Select(t => new ComboItem(t.TableId, t.IsEmpty ? $"{t.Display}  (boş → böl)" : $"{t.Display}  (dolu → aktar)"))
            .ToList();
        if (targets.Count == 0) { Dialog.Info("Bu lokasyonda uygun hedef masa yok.", "Böl/Aktar"); return; }

        string srcLabel = seat > 0 ? $"{seat}. Kişi" : "Ortak";
        var pick = new ComboChoiceWindow("Kişiyi Böl / Aktar", $"{srcLabel} → hedef masa", targets) { Owner = this };
        // Nothing happens unless the picker returns true with an int table id.
        if (pick.ShowDialog() != true || pick.SelectedValue is not int targetTableId) return;

        try
        {
            var target = _orders.GetOpenByTable(targetTableId);
            // Whether the target table has an open order decides between SplitOrder and MoveLines.
            if (target == null)
                _orders.SplitOrder(_order.Id, lineIds, targetTableId, Session.CurrentUserId);
            else
                _orders.MoveLines(_order.Id, lineIds, target.Id, Session.CurrentUserId);
            ReloadLines();
            Dialog.Success(target == null ? "Kişi yeni masaya bölündü." : "Kişi/kalemler hedef masaya aktarıldı.", "Başarılı");
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
    }

    private static void NeedSelect() => Dialog.Info("Önce bir satır seçin.", "Uyarı");

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Leaving with Back also returns a true result to the caller.
        DialogResult = true;
        Close();
    }

    /// <summary>Ekranı kilitler — geçici ayrılış için.</summary>
    private void Lock_Click(object sender, RoutedEventArgs e)
    {
        // Locking needs a signed-in user; otherwise the click does nothing.
        if (Session.CurrentUser is not { } user) return;
        new LockScreenWindow(user) { Owner = this }.ShowDialog();
    }
}
