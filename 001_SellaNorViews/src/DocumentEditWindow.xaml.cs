/*
 * Edits one document of any DocType: the constructor fills the lookup combos and pickers, shows
 * only the panels that type uses, and loads the header and lines of an existing document when an
 * id is given. Lines are built in memory from the product picker and the quantity, price, discount
 * and tax inputs, and every change renumbers them and recomputes the totals. The three save
 * buttons share BuildAndSave, which validates the form, writes the header fields onto the shared
 * _doc and saves it with the lines. Save closes, Save+Post then posts by type, and Save+Print
 * prints. Each of them closes with DialogResult true once the document is stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class DocumentEditWindow : Window
    {
        private readonly DocType _type;
        /// <summary>
        /// Null for a new document until the first successful save; after that it holds the saved
        /// document, so a later save updates the same record.
        /// </summary>
        private Document? _doc;
        private readonly DocumentService _docs = new();
        private readonly ProductService _productService = new();
        private readonly TaxGroupService _taxService = new();
        /// <summary>
        /// Bound to LinesGrid in the constructor. Totals, numbering and saving all read from this
        /// collection.
        /// </summary>
        private readonly ObservableCollection<DocumentLine> _lines = new();
        /// <summary>
        /// Cached active products. The product picker reads this field through a lambda on every
        /// search, so reassigning it after a new product is added makes that product findable
        /// without reconfiguring the picker.
        /// </summary>
        private List<Product> _products = new();

        /// <summary>Başarıyla kaydedilmişse kaydedilen evrağın Id'si (kapatıldıktan sonra yenilemek için).</summary>
        public int? SavedId => _doc?.Id == 0 ? null : _doc?.Id;

        /// <summary>
        /// An existingId opens that document for editing; without one a new draft is started.
        /// </summary>
        public DocumentEditWindow(DocType type, int? existingId = null)
        {
            InitializeComponent();
            _type = type;
            TitleText.Text = type.ToTr();
            LinesGrid.ItemsSource = _lines;
            // Tam ekranda kenar boşluğu ver, taşmayı önle
            StateChanged += (_, _) =>
            {
                RootBorder.Margin = WindowState == System.Windows.WindowState.Maximized ? new Thickness(8) : new Thickness(0);
            };

            // Açılış anında maksimizeyse de margin'i uygula (StateChanged bazen Loaded'dan önce tetiklenir).
            Loaded += (_, _) =>
            {
                if (WindowState == System.Windows.WindowState.Maximized)
                    RootBorder.Margin = new Thickness(8);
            };

            // LoadCombos runs before ApplyTypeVisibility because the target-warehouse reload
            // inside it needs the branch lists to be in place.
            LoadCombos();
            ConfigurePickers();
            ApplyTypeVisibility();
            // Today is the default date; LoadExisting overwrites it with the stored date.
            DateBox.SelectedDate = DateTime.Today;

            if (existingId.HasValue) LoadExisting(existingId.Value);
            // Runs after loading so that an edited document opens with its totals already shown.
            Recalc();
        }

        private void LoadCombos()
        {
            // Şubeler (aktif firmanın)
            var company = Session.CurrentCompany;
            // With no active company the branch list is empty and nothing is selected, so
            // BuildAndSave later stops at the branch check.
            var branches = company == null ? new List<ComboItem>()
                : new BranchService().GetByCompany(company.Id).Select(b => new ComboItem(b.Id, b.Name)).ToList();
            BranchCombo.ItemsSource = branches;
            // The session's branch is preferred; otherwise the first branch is used, or nothing
            // when the list is empty.
            BranchCombo.SelectedValue = Session.CurrentBranch != null ? Session.CurrentBranch.Id : branches.FirstOrDefault()?.Value;
            // A separate copy of the list, so the target combo does not share its source instance
            // with BranchCombo.
            TargetBranchCombo.ItemsSource = branches.ToList();

            // Döviz (varsayılan TL)
            CurrencyCombo.ItemsSource = new CurrencyService().GetAll().Where(c => c.IsActive)
                .Select(c => new ComboItem(c.Id, c.Code)).ToList();
            // The SelectedValue assignments here raise selection events, but those handlers do
            // nothing until IsLoaded is true, so the explicit reloads in this constructor path are
            // what fill the dependent lists.
            CurrencyCombo.SelectedValue = new CurrencyService().GetDefaultId();

            // Projeler (opsiyonel — evrakları proje bazlı raporlamak için)
            var projects = new ProjectService().GetAll().Where(p => p.IsActive)
                .Select(p => new ComboItem(p.Id, p.Code + " · " + p.Name)).ToList();
            ProjectCombo.ItemsSource = projects;
            if (projects.Count > 0) ProjectCombo.SelectedIndex = 0; // varsayılan: ilk proje

            PersonnelPicker.Configure(() => new PersonnelService().GetAll().Where(p => p.IsActive), AddPersonnel);
            ExpenseCombo.ItemsSource = new ExpenseTypeService().GetAll().Where(x => x.IsActive)
                .Select(x => new ComboItem(x.Id, x.Name)).ToList();
            // Id 0 is the "no VAT" entry; EffectiveRate returns 0 for it, and AddLine_Click stores
            // it as a null TaxGroupId.
            var taxItems = new List<ComboItem> { new(0, "(KDV yok)") };
            taxItems.AddRange(_taxService.GetAll().Where(t => t.IsActive).Select(t => new ComboItem(t.Id, t.Display)));
            TaxCombo.ItemsSource = taxItems;
            TaxCombo.SelectedIndex = 0;
            // Reads the BranchCombo selection made above, so it has to stay after that assignment.
            ReloadWarehouses();
        }

        private void ReloadWarehouses()
        {
            // Only warehouses of the selected branch are listed. Switching branch rebuilds the
            // list and selects its first entry, or nothing when it is empty.
            int? branch = BranchCombo.SelectedValue as int?;
            WarehouseCombo.ItemsSource = new WarehouseService().GetAll()
                .Where(w => w.IsActive && w.BranchId == branch)
                .Select(w => new ComboItem(w.Id, w.Name)).ToList();
            if (WarehouseCombo.Items.Count > 0) WarehouseCombo.SelectedIndex = 0;
        }

        private void ReloadTargetWarehouses()
        {
            // Same filtering as ReloadWarehouses, keyed on the target branch used by transfers.
            int? branch = TargetBranchCombo.SelectedValue as int?;
            TargetWarehouseCombo.ItemsSource = new WarehouseService().GetAll()
                .Where(w => w.IsActive && w.BranchId == branch)
                .Select(w => new ComboItem(w.Id, w.Name)).ToList();
            if (TargetWarehouseCombo.Items.Count > 0) TargetWarehouseCombo.SelectedIndex = 0;
        }

        private void ConfigurePickers()
        {
            _products = _productService.GetAll().Where(p => p.IsActive).ToList();
            ProductPicker.Configure(() => _products, AddProduct);
            ProductPicker.PlaceholderText = "Stok ara…";
            ProductPicker.SearchTitle = "Stok Ara (kod/ad/…)";
            // Choosing a product presets the tax combo from that product's tax group before the
            // line is added.
            ProductPicker.SelectionChanged += (_, _) => OnProductSelected();

            CustomerPicker.Configure(() => new CustomerService().GetAll(), AddCustomer);
            CustomerPicker.SearchTitle = "Cari Ara (kod/ad/telefon/vergi…)";
            // A customer change reloads the address list so it always belongs to the selected
            // customer.
            CustomerPicker.SelectionChanged += (_, _) => LoadAddresses();
        }

        /// <summary>
        /// Called by the picker's "add new" action. It returns the new product id only when the
        /// dialog was confirmed and reported an id. The cache is refreshed first so the returned id
        /// can be found in _products.
        /// </summary>
        private int? AddProduct()
        {
            var w = new ProductEditWindow { Owner = this };
            if (w.ShowDialog() == true && w.SavedId.HasValue)
            {
                _products = _productService.GetAll().Where(p => p.IsActive).ToList();
                return w.SavedId.Value;
            }
            return null;
        }

        private int? AddCustomer()
        {
            var w = new CustomerEditWindow { Owner = this };
            return w.ShowDialog() == true ? (int?)w.SavedId : null;
        }

        private int? AddPersonnel()
        {
            var w = new PersonnelEditWindow { Owner = this };
            return w.ShowDialog() == true ? (int?)w.SavedId : null;
        }

        private void LoadAddresses()
        {
            // With no customer selected the address list is cleared rather than left showing the
            // previous customer's addresses.
            if (CustomerPicker.SelectedValue is not int cid) { AddressCombo.ItemsSource = null; return; }
            // Entry 0 is the "no address" placeholder; BuildAndSave stores it as a null AddressId
            // because only ids above 0 are kept.
            var list = new List<ComboItem> { new(0, "(Adres yok)") };
            list.AddRange(new CustomerService().GetAddresses(cid)
                .Select(a => new ComboItem(a.Id, a.Title ?? a.Address ?? $"Adres {a.Id}")));
            AddressCombo.ItemsSource = list;
            AddressCombo.SelectedIndex = 0;
        }

        private void OnProductSelected()
        {
            if (ProductPicker.SelectedValue is not int pid) return;
            var p = _products.FirstOrDefault(x => x.Id == pid);
            if (p == null) return;
            // Purchase-side types use the product's purchase tax group and all other types its
            // sales group. A missing group falls back to 0, the "no VAT" entry.
            int? taxId = IsPurchase(_type) ? p.PurchaseTaxGroupId : p.SalesTaxGroupId;
            TaxCombo.SelectedValue = taxId ?? 0;
        }

        // ===== Evrak tipine göre görünürlük =====
        private void ApplyTypeVisibility()
        {
            bool cust = _type.NeedsCustomer();
            CustomerPanel.Visibility = AddressPanel.Visibility = cust ? Visibility.Visible : Visibility.Collapsed;

            bool transfer = _type == DocType.DepoTransfer;
            TargetBranchPanel.Visibility = TargetWarehousePanel.Visibility = transfer ? Visibility.Visible : Visibility.Collapsed;
            // Loaded right away because TargetBranch_Changed is ignored until the window is
            // loaded.
            if (transfer) ReloadTargetWarehouses();

            ExpensePanel.Visibility = _type == DocType.Gider ? Visibility.Visible : Visibility.Collapsed;
        }

        // ===== Mevcut evrağı yükle (düzenleme) =====
        private void LoadExisting(int id)
        {
            // When the id is not found, _doc stays null and the window behaves like a new
            // document.
            _doc = _docs.GetById(id);
            if (_doc == null) return;
            FisNoText.Text = "Fiş No: " + _doc.FisNo;
            BelgeNoBox.Text = _doc.BelgeNo;
            DateBox.SelectedDate = _doc.DocDate.Date;
            BelgeTarihiBox.SelectedDate = _doc.BelgeTarihi;
            // Branch must be set and the warehouses reloaded before the warehouse is selected,
            // since the warehouse list is filtered by branch; a warehouse id set earlier would not
            // be in the list. The customer/address and target branch/warehouse pairs below follow
            // the same order.
            BranchCombo.SelectedValue = _doc.BranchId;
            ReloadWarehouses();
            WarehouseCombo.SelectedValue = _doc.WarehouseId;
            ProjectCombo.SelectedValue = _doc.ProjectId;
            CurrencyCombo.SelectedValue = _doc.CurrencyId;
            PersonnelPicker.SelectedValue = _doc.PersonnelId;
            if (_doc.CustomerId.HasValue)
            {
                CustomerPicker.SelectedValue = _doc.CustomerId;
                LoadAddresses();
                // A null AddressId selects placeholder 0, "(Adres yok)".
                AddressCombo.SelectedValue = _doc.AddressId ?? 0;
            }
            if (_doc.TargetBranchId.HasValue)
            {
                TargetBranchCombo.SelectedValue = _doc.TargetBranchId;
                ReloadTargetWarehouses();
                TargetWarehouseCombo.SelectedValue = _doc.TargetWarehouseId;
            }
            ExpenseCombo.SelectedValue = _doc.ExpenseTypeId ?? 0;
            // Satırlar
            foreach (var l in _docs.GetLines(id)) _lines.Add(l);
        }

        /// <summary>
        /// The purchase types handled by OnProductSelected; every other type uses sales tax groups.
        /// </summary>
        private static bool IsPurchase(DocType t) => t is DocType.AlisIrsaliye or DocType.AlisFatura
            or DocType.AlisSiparis or DocType.AlisIadeFatura;

        /// <summary>
        /// Picks the rate whose validity window contains the document date; an open EndDate counts
        /// as still valid, and when windows overlap the latest StartDate wins. For example, with a
        /// rate of 18 from an earlier start and 20 from a later start, both open, a document date
        /// after the later start gives 20. The result is 0 when no rate matches.
        /// </summary>
        private decimal EffectiveRate(int taxGroupId)
        {
            if (taxGroupId == 0) return 0m;
            DateTime asOf = (DateBox.SelectedDate ?? DateTime.Today).Date;
            var rate = _taxService.GetRates(taxGroupId)
                .Where(x => x.StartDate.Date <= asOf && (!x.EndDate.HasValue || x.EndDate.Value.Date >= asOf))
                .OrderByDescending(x => x.StartDate).FirstOrDefault();
            return rate?.Rate ?? 0m;
        }

        // ===== Satır yönetimi =====
        private void AddLine_Click(object sender, RoutedEventArgs e)
        {
            // Validation stops at the first problem and leaves the inputs untouched so the user
            // can correct them.
            if (ProductPicker.SelectedValue is not int pid) { Dialog.Info("Önce ürün seçin.", "Satır"); return; }
            var product = _products.FirstOrDefault(x => x.Id == pid);
            // Commas are accepted as decimal separators, so "2,5" becomes 2.5. Quantity must be
            // above zero and price may be zero.
            if (!Dec(QtyBox.Text, out var qty) || qty <= 0) { Dialog.Warn("Geçerli miktar girin.", "Uyarı"); return; }
            if (!Dec(PriceBox.Text, out var price) || price < 0) { Dialog.Warn("Geçerli fiyat girin.", "Uyarı"); return; }
            // The parse result is ignored; unparsable discount text leaves disc at 0.
            Dec(DiscBox.Text, out var disc);
            int tgid = TaxCombo.SelectedValue as int? ?? 0;

            var line = new DocumentLine
            {
                ProductId = pid, ProductName = product?.Name, ProductCode = product?.Code,
                Qty = qty, UnitId = product?.MainUnitId, UnitName = product?.MainUnitName,
                UnitPrice = price, Disc1 = disc,
                TaxGroupId = tgid == 0 ? null : tgid, TaxRate = EffectiveRate(tgid)
            };
            line.Recalc();
            _lines.Add(line);
            // Renumber runs before Recalc so the grid shows contiguous line numbers along with the
            // new totals.
            Renumber();
            Recalc();
            ProductPicker.Clear();
            // The inputs are reset so the next line starts from quantity 1, price 0 and no
            // discount.
            QtyBox.Text = "1"; PriceBox.Text = "0"; DiscBox.Text = "0";
        }

        private void RemoveLine_Click(object sender, RoutedEventArgs e)
        {
            if (LinesGrid.SelectedItem is not DocumentLine l) { Dialog.Info("Silinecek satırı seçin.", "Satır"); return; }
            _lines.Remove(l);
            Renumber();
            Recalc();
        }

        private void EditDiscounts_Click(object sender, RoutedEventArgs e)
        {
            if (LinesGrid.SelectedItem is not DocumentLine l) { Dialog.Info("İskonto için bir satır seçin (ya da satırdaki '% İskonto' düğmesini kullanın).", "Satır"); return; }
            EditDiscountsFor(l);
        }

        private void RowDiscounts_Click(object sender, RoutedEventArgs e)
        {
            // Row buttons carry their DocumentLine in Tag, so this edits that row even when it is
            // not the selected one.
            if (sender is FrameworkElement fe && fe.Tag is DocumentLine l) EditDiscountsFor(l);
        }

        private void EditDiscountsFor(DocumentLine l)
        {
            // The dialog starts from the line's current discounts. Its Values array is then read
            // by index 0 to 9 into Disc1 to Disc10.
            var dlg = new DiscountsDialog(l.Discounts.ToArray()) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            l.Disc1 = dlg.Values[0]; l.Disc2 = dlg.Values[1]; l.Disc3 = dlg.Values[2]; l.Disc4 = dlg.Values[3];
            l.Disc5 = dlg.Values[4]; l.Disc6 = dlg.Values[5]; l.Disc7 = dlg.Values[6]; l.Disc8 = dlg.Values[7];
            l.Disc9 = dlg.Values[8]; l.Disc10 = dlg.Values[9];
            // The line is recalculated before the grid refresh and the totals update, so both show
            // the new discounted values.
            l.Recalc();
            LinesGrid.Items.Refresh();
            Recalc();
        }

        private void Renumber()
        {
            // Numbering follows the collection order and always starts at 1.
            int n = 1;
            foreach (var l in _lines) l.LineNo = n++;
            LinesGrid.Items.Refresh();
        }

        private void Recalc()
        {
            decimal sub = _lines.Sum(l => l.LineNet);
            decimal disc = _lines.Sum(l => l.DiscountAmount);
            decimal tax = _lines.Sum(l => l.LineTax);
            decimal grand = _lines.Sum(l => l.LineTotal);
            // Gross is rebuilt as the sum of LineNet plus the sum of discounts. For example, lines
            // whose nets total 90 with 10 of discounts show 100 gross, 10 discount and 90 base.
            decimal gross = sub + disc;
            GrossText.Text = $"Ara Toplam: {gross:N2}";
            DiscText.Text = $"İskonto: {disc:N2}";
            SubText.Text = $"Matrah: {sub:N2}";
            TaxText.Text = $"KDV: {tax:N2}";
            GrandText.Text = $"GENEL: {grand:N2}";
            UpdateFx(grand);
        }

        /// <summary>
        /// Shows the grand total converted between TRY and USD or EUR, using the rates from
        /// GetUsdEur.
        /// </summary>
        private void UpdateFx(decimal grand)
        {
            try
            {
                // With no currency selected, TRY is assumed.
                string code = (CurrencyCombo.SelectedItem as ComboItem)?.Text ?? "TRY";
                var (usd, eur) = new CurrencyRateService().GetUsdEur();
                var parts = new List<string>();
                if (code.Equals("TRY", StringComparison.OrdinalIgnoreCase))
                {
                    // For TRY documents the total is divided by each rate. For example, 3000 at a
                    // USD rate of 30 shows ≈ 100.00 USD. A missing rate or one of zero or less is
                    // skipped.
                    if (usd is > 0) parts.Add($"≈ {grand / usd.Value:N2} USD");
                    if (eur is > 0) parts.Add($"≈ {grand / eur.Value:N2} EUR");
                }
                else if (code.Equals("USD", StringComparison.OrdinalIgnoreCase) && usd is > 0)
                    parts.Add($"≈ {grand * usd.Value:N2} TRY");
                else if (code.Equals("EUR", StringComparison.OrdinalIgnoreCase) && eur is > 0)
                    parts.Add($"≈ {grand * eur.Value:N2} TRY");
                // Any other currency code, or no usable rate, leaves the line empty. An exception
                // also clears it instead of interrupting the edit.
                FxText.Text = parts.Count > 0 ? "Diğer döviz: " + string.Join("   ", parts) : "";
            }
            catch { FxText.Text = ""; }
        }

        private void AddProject_Click(object sender, RoutedEventArgs e)
        {
            var w = new ProjectEditWindow { Owner = this };
            if (w.ShowDialog() != true) return;
            var list = new ProjectService().GetAll().Where(p => p.IsActive).ToList();
            ProjectCombo.ItemsSource = list.Select(p => new ComboItem(p.Id, p.Code + " · " + p.Name)).ToList();
            // The project with the highest Id is selected as the one just created.
            var newest = list.OrderByDescending(p => p.Id).FirstOrDefault();
            if (newest != null) ProjectCombo.SelectedValue = newest.Id;
        }

        // ===== Kaydet =====
        // Master kaydeder (taslak). Kaydedilen doc'u döndürür; hata varsa null (mesajı bu metot gösterir).
        private Document? BuildAndSave(int? userId)
        {
            // The checks run in a fixed order and the first failure warns and returns null without
            // changing _doc.
            if (string.IsNullOrWhiteSpace(BelgeNoBox.Text))
            { Dialog.Warn("Belge No zorunlu (firmadan gelen ya da resmi belge numarası).", "Uyarı"); return null; }
            if (DateBox.SelectedDate == null) { Dialog.Warn("Tarih zorunlu.", "Uyarı"); return null; }
            if (BelgeTarihiBox.SelectedDate == null) { Dialog.Warn("Belge Tarihi zorunlu.", "Uyarı"); return null; }
            if (CurrencyCombo.SelectedValue is not int) { Dialog.Warn("Döviz zorunlu.", "Uyarı"); return null; }
            if (BranchCombo.SelectedValue is not int branchId) { Dialog.Warn("Şube zorunlu.", "Uyarı"); return null; }
            // The warehouse is required only while its combo is visible.
            if (WarehouseCombo.Visibility == Visibility.Visible && WarehouseCombo.SelectedValue is not int)
            { Dialog.Warn("Depo zorunlu.", "Uyarı"); return null; }
            if (_lines.Count == 0) { Dialog.Warn("En az bir satır ekleyin.", "Uyarı"); return null; }
            int? customerId = null;
            if (_type.NeedsCustomer())
            {
                customerId = CustomerPicker.SelectedValue as int?;
                if (customerId == null) { Dialog.Warn("Cari zorunlu.", "Uyarı"); return null; }
            }
            if (_type == DocType.DepoTransfer && TargetWarehouseCombo.SelectedValue is not int)
            { Dialog.Warn("Hedef depo zorunlu.", "Uyarı"); return null; }
            if (_type == DocType.Gider && (ExpenseCombo.SelectedValue as int? ?? 0) == 0)
            { Dialog.Warn("Gider tipi zorunlu.", "Uyarı"); return null; }
            int? projectId = ProjectCombo.SelectedValue as int?;

            // Reusing _doc keeps the existing Id, so editing saves over the same record.
            var m = _doc ?? new Document { DocType = _type };
            m.BelgeNo = string.IsNullOrWhiteSpace(BelgeNoBox.Text) ? null : BelgeNoBox.Text.Trim();
            var pickedDate = (DateBox.SelectedDate ?? DateTime.Today).Date;
            // Zaten bu gün için seçiliyse mevcut saati koru; farklı güne seçildiyse o güne şu anki saat
            m.DocDate = (m.Id != 0 && m.DocDate.Date == pickedDate)
                ? m.DocDate
                : pickedDate.Add(DateTime.Now.TimeOfDay);
            m.BelgeTarihi = BelgeTarihiBox.SelectedDate;
            m.BranchId = branchId;
            m.WarehouseId = WarehouseCombo.SelectedValue as int?;
            // Project ids of zero or below, and no selection, are stored as null.
            m.ProjectId = projectId == null || projectId <= 0 ? null : projectId;
            m.CurrencyId = CurrencyCombo.SelectedValue as int? ?? 0;
            m.PersonnelId = PersonnelPicker.SelectedValue is int pid && pid > 0 ? pid : null;
            // Customer, target and expense fields are written only for the types that use them and
            // are nulled otherwise, so a hidden combo never leaks a value into the record.
            m.CustomerId = _type.NeedsCustomer() ? CustomerPicker.SelectedValue as int? : null;
            m.AddressId = AddressCombo.SelectedValue is int aid && aid > 0 ? aid : null;
            m.TargetBranchId = _type == DocType.DepoTransfer ? TargetBranchCombo.SelectedValue as int? : null;
            m.TargetWarehouseId = _type == DocType.DepoTransfer ? TargetWarehouseCombo.SelectedValue as int? : null;
            m.ExpenseTypeId = _type == DocType.Gider && ExpenseCombo.SelectedValue is int grpId && grpId > 0 ? grpId : null;

            try
            {
                // The returned document replaces _doc, so SavedId and a later save both use the
                // stored Id.
                _doc = _docs.Save(m, _lines.ToList(), userId);
                return _doc;
            }
            catch (Exception ex)
            {
                Dialog.Error(ex.Message, "Kayıt Hatası");
                return null;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // BuildAndSave has already shown any message, so a null result just keeps the window
            // open.
            var saved = BuildAndSave(Session.CurrentUserId);
            if (saved == null) return;
            Dialog.Success("Evrak kaydedildi.\nFiş No: " + saved.FisNo, "Başarılı");
            // DialogResult true tells the opener to refresh; it can read SavedId.
            DialogResult = true; Close();
        }

        /// <summary>Kaydet + İşle: master taslak kaydedilir, sonra tek transaction'lı işleme geçer (stok + ekstre aynı transaction).</summary>
        private void SavePost_Click(object sender, RoutedEventArgs e)
        {
            var saved = BuildAndSave(Session.CurrentUserId);
            if (saved == null) return;
            try
            {
                var posting = new DocumentPostingService();
                // Transfers and counts each go through their own posting method, and every other
                // type uses the general Post.
                if (saved.DocType == DocType.DepoTransfer)
                    posting.PostTransfer(saved.Id, Session.CurrentUserId);
                else if (saved.DocType == DocType.Sayim)
                    posting.PostCount(saved.Id, Session.CurrentUserId);
                else
                    posting.Post(saved.Id, Session.CurrentUserId);
                Dialog.Success("Evrak kaydedildi ve İŞLENDİ.\nCari/stok güncellendi, ekstrelerde görünür.\nFiş No: " + saved.FisNo, "Başarılı");
                DialogResult = true; Close();
            }
            catch (Exception ex)
            {
                // Kaydedilmiş ama işlenmemiş — evrak taslak olarak kalır, listeden "İşle" ile tekrar dener
                Dialog.Error("Kaydedildi ancak işlenemedi: " + ex.Message
                    + "\n\nEvrak TASLAK olarak duruyor; evrak listesinden 'İşle' ile tekrar deneyebilirsiniz.", "İşleme Hatası");
                // The window still closes with true because the draft was saved and the list
                // should show it.
                DialogResult = true; Close();
            }
        }

        private void SavePrint_Click(object sender, RoutedEventArgs e)
        {
            var saved = BuildAndSave(Session.CurrentUserId);
            if (saved == null) return;
            // kopya+özet için cari adı
            saved.CustomerName = saved.CustomerName ??
                (CustomerPicker.SelectedValue is int cid ? new CustomerService().GetById(cid)?.Name : null);
            try
            {
                // The lines are read back from the service, so the printout uses the stored lines
                // rather than the in-memory ones.
                DocumentReceipt.Print(saved, _docs.GetLines(saved.Id),
                    Session.CurrentCompany?.Name ?? "", Session.CurrentBranch?.Name);
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Yazdırma"); }
            // The window closes even when printing fails, because the document is already saved.
            DialogResult = true; Close();
        }

        private static bool Dec(string s, out decimal v)
        {
            // Commas become dots before an invariant-culture parse, so "1,5" yields 1.5. Null
            // input parses as empty text and fails, leaving v at 0.
            var t = (s ?? "").Replace(',', '.');
            return decimal.TryParse(t, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        private void Currency_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        { if (IsLoaded) Recalc(); }

        private void Branch_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        { if (IsLoaded) ReloadWarehouses(); }

        private void TargetBranch_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        { if (IsLoaded) ReloadTargetWarehouses(); }

        private void Keyboard_Click(object sender, RoutedEventArgs e)
        {
            // Odakta bir metin kutusu varsa ona, yoksa miktar kutusuna sanal klavye aç
            var target = Keyboard.FocusedElement as System.Windows.Controls.Control;
            // PasswordBox also counts as a target, so the keyboard opens for whichever text input
            // has focus.
            if (target is System.Windows.Controls.TextBox or System.Windows.Controls.PasswordBox)
                VirtualKeyboardWindow.ShowFor(target);
            else
            {
                QtyBox.Focus();
                VirtualKeyboardWindow.ShowFor(QtyBox);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is down, because WPF rejects it
            // otherwise.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
