/*
 * Runs a self-service sales screen for the session's branch. On load it picks the branch's first
 * zone, the customer whose code is "PA", the default currency and the branch's first active POS
 * device, shows the company logo, and loads categories and branch products. Tile clicks and
 * barcode scans fill an observable cart bound to CartList, and each cart change updates the total.
 * Completing creates an order, adds each cart line, sends it to the kitchen and settles the whole
 * total by card on that POS. This relies on the fields Init sets, so Init must have run first.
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
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media.Imaging;

namespace SellaNor.Views;

/// <summary>KIOSK satış ekranı — şubenin lokasyonunda sepet, mutfağa gönderim ve kart ile ödeme.</summary>
public partial class KioskWindow : Window
{
    /// <summary>
    /// Falls back to 0 when the session has no current branch.
    /// </summary>
    private readonly int _branchId;
    private int _zoneId;
    /// <summary>
    /// _pa is the Id of the customer whose Code is "PA"; _cur is the default currency Id, or 0 when
    /// there is none.
    /// </summary>
    private int _pa, _cur;
    private int? _posId;                              // POS cihazı yoksa null → KIOSK siparişi alınamaz
    private readonly PosCatalogService _catalog = new();
    private readonly OrderService _orders = new();
    private readonly ObservableCollection<KioskCartItem> _cart = new();
    private List<PosProduct> _all = new();

    public KioskWindow()
    {
        InitializeComponent();
        _branchId = Session.CurrentBranch?.Id ?? 0;
        CartList.ItemsSource = _cart;
        // Init is deferred to Loaded, so its early Close() acts on a window that is already shown.
        Loaded += (_, _) => Init();
    }

    private void Init()
    {
        try
        {
            // KIOSK, şubenin ilk lokasyonundan satar; lokasyonu olmayan şubede satış yapılamaz.
            var zone = new ZoneService().GetAll().FirstOrDefault(z => z.BranchId == _branchId);
            // Returning here leaves the remaining fields at their defaults.
            if (zone == null) { Dialog.Info("KIOSK için şubede en az bir lokasyon tanımlı olmalı.", "Uyarı"); Close(); return; }
            _zoneId = zone.Id;    // şubenin ilk lokasyonu

            // Ödeme = şubenin ilk aktif POS'u; hesap = PA.
            _pa = new CustomerService().GetAll().First(c => c.Code == "PA").Id;
            _cur = new CurrencyService().GetDefaultId() ?? 0;
            _posId = new PosService().GetAll().FirstOrDefault(p => p.IsActive && p.BranchId == _branchId)?.Id;
            if (_posId is null)
            {
                // Ödeme cihazı yoksa KIOSK siparişi alınmasın
                CompleteButton.IsEnabled = false;
                CompleteButton.ToolTip = "Bu şubede aktif bir POS (kredi kartı) cihazı tanımlı değil; KIOSK siparişi alınamaz.";
                Dialog.Info("Bu şubede aktif bir POS (kredi kartı) cihazı tanımlı değil. KIOSK sipariş alamaz; lütfen yöneticinizle iletişime geçin.", "Uyarı");
            }

            // Şirket logosu
            var logos = Session.CurrentCompany != null ? new CompanyService().GetLogos(Session.CurrentCompany.Id).Item1 : null;
            if (logos != null && logos.Length > 0)
            {
                var bi = new BitmapImage();
                // With OnLoad caching, EndInit reads the whole stream, so the bitmap stays usable
                // after the using declaration disposes ms. Freeze makes the bitmap immutable.
                using var ms = new MemoryStream(logos);
                bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = ms; bi.EndInit(); bi.Freeze();
                LogoImg.Source = bi;
            }

            // The pseudo category with Id 0 means "no filter" in Category_Changed.
            var cats = new List<ProductCategory> { new() { Id = 0, Name = "Tümü" } };
            cats.AddRange(_catalog.GetCategories());
            CategoryList.ItemsSource = cats;
            _all = _catalog.GetProducts(_branchId);
            // Selecting index 0 raises Category_Changed, which fills ProductHost from _all, so
            // _all must be loaded before this line.
            CategoryList.SelectedIndex = 0;
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
    }

    private void Category_Changed(object sender, SelectionChangedEventArgs e)
    {
        var catId = (CategoryList.SelectedItem as ProductCategory)?.Id ?? 0;
        IEnumerable<PosProduct> list = _all;
        // For example, catId 3 keeps only products whose CategoryIds contain 3, and a product can
        // appear under several categories.
        if (catId != 0) list = list.Where(p => p.CategoryIds.Contains(catId));
        ProductHost.ItemsSource = list.ToList();
    }

    private void Product_Click(object sender, RoutedEventArgs e)
    {
        var p = ((FrameworkElement)sender).Tag as PosProduct;
        if (p == null) return;
        if (p.IsSalesStopped) { Dialog.Info($"{p.Name} satışa kapalı.", "Bilgi"); return; }
        // Only a line without a note is merged, so noted lines stay separate. Two clicks give
        // quantity 2, but once that line has a note, the next click adds a new line.
        var existing = _cart.FirstOrDefault(x => x.ProductId == p.Id && string.IsNullOrEmpty(x.Note));
        if (existing != null) existing.Qty += 1;
        else _cart.Add(new KioskCartItem(p));
        Recalc();
    }

    private void Barcode_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // The box is cleared before the lookup, so the next scan starts empty even when the lookup
        // fails.
        var bc = BarcodeBox.Text.Trim(); BarcodeBox.Clear();
        if (bc.Length == 0) return;
        var productId = _orders.ResolveProductIdByBarcode(bc);
        // The barcode must resolve to an Id that is also in this branch's _all list; otherwise it
        // counts as not found.
        var p = productId.HasValue ? _all.FirstOrDefault(x => x.Id == productId.Value) : null;
        if (p is null) { Dialog.Info("Barkod bulunamadı.", "Barkod"); return; }
        if (p.IsSalesStopped) { Dialog.Info($"{p.Name} satışa kapalı.", "Bilgi"); return; }
        var existing = _cart.FirstOrDefault(x => x.ProductId == p.Id && string.IsNullOrEmpty(x.Note));
        if (existing != null) existing.Qty += 1;
        else _cart.Add(new KioskCartItem(p));
        Recalc();
    }

    private void Inc_Click(object sender, RoutedEventArgs e) { if (((FrameworkElement)sender).Tag is KioskCartItem it) { it.Qty += 1; Recalc(); } }
    private void Dec_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is not KioskCartItem it) return;
        it.Qty -= 1;
        // A line whose quantity drops from 1 to 0 is removed from the cart.
        if (it.Qty <= 0) _cart.Remove(it);
        Recalc();
    }

    private void Note_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is not KioskCartItem it) return;
        var dlg = new NoteWindow(it.ProductId, it.Note, it.Name) { Owner = this };
        // A cancelled dialog keeps the old note. A null result is stored as "", which still counts
        // as noteless for merging.
        if (dlg.ShowDialog() == true) it.Note = dlg.ResultNote ?? "";
    }

    /// <summary>
    /// For example, 2 × 45.50 plus 1 × 30 gives 121, shown as ₺121.00 with current-culture
    /// separators.
    /// </summary>
    private void Recalc() => TotalText.Text = $"₺{_cart.Sum(x => x.Qty * x.Price):N2}";

    private void Complete_Click(object sender, RoutedEventArgs e)
    {
        if (_cart.Count == 0) { Dialog.Info("Sepetiniz boş.", "Bilgi"); return; }
        int posId;
        // This is re-checked because the button stays enabled if Init threw before it could
        // disable it.
        if (_posId is int p) posId = p;
        else { Dialog.Warn("Bu şubede aktif bir POS (kredi kartı) cihazı tanımlı olmadığından ödeme alınamaz; sipariş tamamlanamadı.", "Ödeme alınamadı"); return; }
        try
        {
            var order = _orders.CreateOrder(_branchId, _zoneId, _pa, Array.Empty<int>(), Session.CurrentUserId);
            foreach (var it in _cart)
                _orders.AddLine(order.Id, _zoneId, it.ProductId, it.Qty, it.Price, it.TaxRate,
                                string.IsNullOrWhiteSpace(it.Note) ? null : it.Note, 0, Session.CurrentUserId);
            // Lines must be added before the order goes to the kitchen and is settled.
            _orders.SendToKitchen(order.Id, Session.CurrentUserId);        // mutfağa
            // The same formula as Recalc is used, so the card charge equals the total shown on
            // screen.
            var total = _cart.Sum(x => x.Qty * x.Price);
            // Kart ödemesi
            _orders.SettleLines(order.Id, null, new[] {
                new PaymentLine { Kind = PaymentKind.KrediKarti, InstrumentId = posId, CurrencyId = _cur, Amount = total }
            }, null, Session.CurrentUserId);
            // The cart stays filled until NewOrder_Click clears it.
            OrderNoText.Text = order.Code;
            SuccessOverlay.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
    }

    private void NewOrder_Click(object sender, RoutedEventArgs e)
    {
        // Clears the cart, resets the total to ₺0.00, hides the success overlay and returns to the
        // "Tümü" category.
        _cart.Clear(); Recalc(); SuccessOverlay.Visibility = Visibility.Collapsed;
        if (CategoryList.Items.Count > 0) CategoryList.SelectedIndex = 0;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
