/*
 * Implements the record-list pages of the main window and the menu actions that open other
 * screens. Each record type follows the same pattern: a Load method binds a grid to a service
 * query through Safe, an Edit or Add method opens a modal dialog owned by this window and reloads
 * the grid when the dialog returns true, and a double-click handler passes the selected row to
 * Edit. Shared state comes from Session (current company, branch, kiosk number, user id),
 * CompanyId/CompanyName and _current, which decides whether product-changing tools refresh the
 * products grid. Branch-bound screens and the sales-stop actions check Session.CurrentBranch
 * before doing anything.
 */
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
using SellaNor.Views;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace SellaNor;

public partial class MainWindow : Window
{
    /// <summary>
    /// The company is re-read from the service by CompanyId instead of taken from the grid row, so
    /// the dialog edits a fresh record. If the id no longer resolves, the method returns with no
    /// message. After a confirmed save it reloads the page, replaces Session.CurrentCompany and
    /// rebuilds the context banner.
    /// </summary>
    private void EditCompany()
    {
        var company = _companyService.GetById(CompanyId);
        if (company == null) return;
        var wnd = new CompanyEditWindow(company) { Owner = this };
        if (wnd.ShowDialog() == true)
        {
            LoadCompany();
            // Re-reading here keeps Session.CurrentCompany in step with the saved values for later
            // callers such as EditUser; it takes whatever GetById returns, including null.
            Session.CurrentCompany = _companyService.GetById(CompanyId);
            // The banner shows the company name, then the active branch name or "-" when no branch
            // is set, then the kiosk number after "KIOSK #".
            CompanyContextText.Text = $"{CompanyName} / {Session.CurrentBranch?.Name ?? "-"} · KIOSK #{Session.CurrentKioskNo}";
        }
    }

    /// <summary>
    /// The selected row only gates the call; EditCompany works from CompanyId, not from the row
    /// that was clicked.
    /// </summary>
    private void CompaniesGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (CompaniesGrid.SelectedItem is Company) EditCompany();
    }

    private void LoadBranches()
    {
        // Only branches of the current CompanyId are listed, with deleted ones excluded; any
        // exception becomes an error dialog labelled "Şubeler".
        Safe(() => BranchesGrid.ItemsSource = _branchService.GetByCompany(CompanyId, includeDeleted: false), "Şubeler");
    }

    private void EditBranch(CompanyBranch? existing)
    {
        // Each Edit method in this file opens its dialog modally with this window as owner and
        // reloads its list only when ShowDialog returns true. A cancel or close leaves the grid as
        // it was.
        var wnd = new BranchEditWindow(CompanyId, CompanyName, existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadBranches();
    }

    private void BranchesGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (BranchesGrid.SelectedItem is CompanyBranch b) EditBranch(b);
    }

    private void LoadUsers()
    {
        // Users are scoped to the current CompanyId, with deleted ones excluded.
        Safe(() => UsersGrid.ItemsSource = _userService.GetForCompany(CompanyId, includeDeleted: false), "Kullanıcılar");
    }

    private void EditUser(User? existing)
    {
        // Unlike the other Edit methods, this one needs Session.CurrentCompany. When it is null,
        // nothing opens and no message is shown.
        if (Session.CurrentCompany == null) return;
        var wnd = new UserEditWindow(Session.CurrentCompany, existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadUsers();
    }

    private void UsersGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (UsersGrid.SelectedItem is User u) EditUser(u);
    }

    private void LoadTaxGroups()
    {
        Safe(() => TaxGroupsGrid.ItemsSource = _taxService.GetAll(includeDeleted: false), "Vergi grupları");
    }

    private void EditTaxGroup(TaxGroup? existing)
    {
        var wnd = new TaxGroupEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadTaxGroups();
    }

    private void TaxGroupsGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (TaxGroupsGrid.SelectedItem is TaxGroup t) EditTaxGroup(t);
    }

    private void LoadCategories()
    {
        // Categories are loaded with includeDeleted: true, so deleted rows stay visible here,
        // unlike most lists in this file.
        Safe(() => CategoriesGrid.ItemsSource = _categoryService.GetAll(includeDeleted: true), "Kategoriler");
    }

    private void EditCategory(ProductCategory? existing)
    {
        var wnd = new ProductCategoryEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadCategories();
    }

    private void CategoriesGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (CategoriesGrid.SelectedItem is ProductCategory c) EditCategory(c);
    }

    /// <summary>
    /// Binds products to the grid and sets up the grid's default collection view so rows are
    /// grouped by CategoryNames, groups are ordered alphabetically and products are sorted by Name
    /// within each group.
    /// </summary>
    private void LoadProducts()
    {
        Safe(() =>
        {
            // Deleted products are included, matching the category list.
            var products = _productService.GetAll(includeDeleted: true);
            // Null, empty and whitespace-only category names would otherwise form separate groups.
            // For example, products with null, "" and "  " all end up under the single
            // "(Kategorisiz)" group.
            foreach (var p in products)
                if (string.IsNullOrWhiteSpace(p.CategoryNames)) p.CategoryNames = "(Kategorisiz)";
            ProductsGrid.ItemsSource = products;
            // Grouping and sorting are set on the collection's default view, which is what the
            // grid displays. The null check guards the case where no view is returned.
            var view = CollectionViewSource.GetDefaultView(ProductsGrid.ItemsSource);
            if (view != null) {
                // DeferRefresh holds back regrouping until the using block ends, so the
                // clear-and-add steps cause one refresh instead of one per change.
                using (view.DeferRefresh()) {
                    // Clearing first means descriptions never pile up if the same view is handed
                    // back on a later reload.
                    view.GroupDescriptions.Clear();
                    view.GroupDescriptions.Add(new PropertyGroupDescription("CategoryNames"));
                    view.SortDescriptions.Clear();
                    // The sort order is category then name. Because the group key and the first
                    // sort key are the same property, groups appear alphabetically and each
                    // group's rows are sorted by Name.
                    view.SortDescriptions.Add(new SortDescription("CategoryNames", ListSortDirection.Ascending));
                    view.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
                }
            }
        }, "Ürünler");
    }

    private void EditProduct(Product? existing)
    {
        var wnd = new ProductEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadProducts();
    }

    private void ProductsGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        // The product is fetched again by Id so the dialog gets the stored record. If the lookup
        // returns null, the grid row is used instead.
        if (ProductsGrid.SelectedItem is Product p) EditProduct(_productService.GetById(p.Id) ?? p);
    }

    private void LoadWarehouses()
    {
        Safe(() => WarehousesGrid.ItemsSource = _warehouseService.GetAll(includeDeleted: false), "Depolar");
    }

    private void EditWarehouse(Warehouse? existing)
    {
        var wnd = new WarehouseEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadWarehouses();
    }

    private void WarehousesGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (WarehousesGrid.SelectedItem is Warehouse w) EditWarehouse(w);
    }

    /// <summary>Müşteriler listesi.</summary>
    private void LoadCustomers()
    {
        Safe(() => CustomersGrid.ItemsSource = _customerService.GetAll(includeDeleted: false), "Müşteriler");
    }

    /// <summary>Tek müşteri düzenleme.</summary>
    private void EditCustomer(Customer? existing)
    {
        var wnd = new CustomerEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadCustomers();
    }

    private void CustomersGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        // Same re-fetch-with-fallback as for products: the stored customer if found, otherwise the
        // clicked row.
        if (CustomersGrid.SelectedItem is Customer c) EditCustomer(_customerService.GetById(c.Id) ?? c);
    }

    private void LoadCustomerGroups()
    {
        Safe(() => CustomerGroupsGrid.ItemsSource = _customerGroupService.GetAll(includeDeleted: false), "Müşteri grupları");
    }

    private void AddCustomerGroup()
    {
        // QuickAddWindow receives a title, two field labels and a callback. The callback passes
        // the entered code and name to Create along with Session.CurrentUserId. The grid reloads
        // only on a true dialog result.
        var wnd = new QuickAddWindow("Yeni Müşteri Grubu", "Kod", "Grup Adı",
                                     (code, name) => _customerGroupService.Create(code, name, Session.CurrentUserId), true) { Owner = this };
        if (wnd.ShowDialog() == true) LoadCustomerGroups();
    }

    private void LoadPriceLists()
    {
        Safe(() => PriceListsGrid.ItemsSource = _priceListService.GetAll(includeDeleted: false), "Fiyat listeleri");
    }

    private void AddPriceList()
    {
        // Same quick-add flow as customer groups, creating a price list from the code and name
        // typed in the dialog.
        var wnd = new QuickAddWindow("Yeni Fiyat Listesi", "Kod", "Liste Adı",
                                     (code, name) => _priceListService.Create(code, name, Session.CurrentUserId), true) { Owner = this };
        if (wnd.ShowDialog() == true) LoadPriceLists();
    }

    private void LoadZones()
    {
        Safe(() => ZonesGrid.ItemsSource = _zoneService.GetAll(includeDeleted: false), "Lokasyonlar");
    }

    private void EditZone(Zone? existing)
    {
        var wnd = new ZoneEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadZones();
    }

    private void ZonesGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (ZonesGrid.SelectedItem is Zone z) EditZone(z);
    }

    private void LoadReyons()
    {
        Safe(() => ReyonsGrid.ItemsSource = _reyonService.GetAll(includeDeleted: false), "Reyonlar");
    }

    private void EditReyon(Reyon? existing)
    {
        var wnd = new ReyonEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadReyons();
    }

    private void ReyonsGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (ReyonsGrid.SelectedItem is Reyon r) EditReyon(r);
    }

    private void LoadBanks()
    {
        Safe(() => BanksGrid.ItemsSource = _bankService.GetAll(includeDeleted: false), "Bankalar");
    }

    private void EditBank(Bank? existing)
    {
        var wnd = new BankEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadBanks();
    }

    private void BanksGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (BanksGrid.SelectedItem is Bank b) EditBank(b);
    }

    private void LoadBankAccounts()
    {
        Safe(() => BankAccountsGrid.ItemsSource = _bankAccountService.GetAll(includeDeleted: false), "Banka hesapları");
    }

    private void EditBankAccount(BankAccount? existing)
    {
        var wnd = new BankAccountEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadBankAccounts();
    }

    private void BankAccountsGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (BankAccountsGrid.SelectedItem is BankAccount a) EditBankAccount(a);
    }

    private void LoadPos()
    {
        Safe(() => PosGrid.ItemsSource = _posService.GetAll(includeDeleted: false), "POS cihazları");
    }

    private void EditPos(CreditCardPos? existing)
    {
        var wnd = new PosEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadPos();
    }

    private void PosGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (PosGrid.SelectedItem is CreditCardPos p) EditPos(p);
    }

    private void LoadCashRegisters()
    {
        Safe(() => CashRegistersGrid.ItemsSource = _cashRegisterService.GetAll(includeDeleted: false), "Nakit kasalar");
    }

    private void EditCashRegister(CashRegister? existing)
    {
        var wnd = new CashRegisterEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadCashRegisters();
    }

    private void CashRegistersGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (CashRegistersGrid.SelectedItem is CashRegister c) EditCashRegister(c);
    }

    private void LoadKiosks()
    {
        // Kiosk records are listed here independently of Session.CurrentKioskNo, which only feeds
        // the banner.
        Safe(() => KiosksGrid.ItemsSource = _kioskService.GetAll(includeDeleted: false), "KIOSK'lar");
    }

    private void EditKiosk(Kiosk? existing)
    {
        var wnd = new KioskEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadKiosks();
    }

    private void KiosksGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (KiosksGrid.SelectedItem is Kiosk k) EditKiosk(k);
    }

    private void LoadMealVouchers()
    {
        Safe(() => MealVouchersGrid.ItemsSource = _mealVoucherService.GetAll(includeDeleted: false), "Yemek çekleri");
    }

    /// <summary>Yemek çeki ekleme/düzenleme penceresini açar; kayıt yapılırsa listeyi yeniler.</summary>
    private void EditMealVoucher(MealVoucher? existing)
    {
        var wnd = new MealVoucherEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadMealVouchers();
    }

    private void MealVouchersGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (MealVouchersGrid.SelectedItem is MealVoucher v) EditMealVoucher(v);
    }

    private void LoadMealVoucherAccounts()
    {
        Safe(() => MealVoucherAccountsGrid.ItemsSource = _mealVoucherAccountService.GetAll(includeDeleted: false), "Yemek çek hesapları");
    }

    /// <summary>Yemek çek cari hesabı ekleme/düzenleme penceresini açar; kayıt yapılırsa listeyi yeniler.</summary>
    private void EditMealVoucherAccount(MealVoucherAccount? existing)
    {
        var wnd = new MealVoucherAccountEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadMealVoucherAccounts();
    }

    private void MealVoucherAccountsGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (MealVoucherAccountsGrid.SelectedItem is MealVoucherAccount a) EditMealVoucherAccount(a);
    }

    private void LoadCouriers()
    {
        Safe(() => CouriersGrid.ItemsSource = _courierService.GetAll(includeDeleted: false), "Kuryeler");
    }

    private void EditCourier(Courier? existing)
    {
        var wnd = new CourierEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadCouriers();
    }

    private void CouriersGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (CouriersGrid.SelectedItem is Courier k) EditCourier(k);
    }

    /// <summary>Projeler listesi.</summary>
    private void LoadProjects()
    {
        Safe(() => ProjectsGrid.ItemsSource = _projectService.GetAll(includeDeleted: false), "Projeler");
    }

    private void EditProject(Project? existing)
    {
        var wnd = new ProjectEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadProjects();
    }

    private void ProjectsGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (ProjectsGrid.SelectedItem is Project p) EditProject(p);
    }

    /// <summary>Personel listesi.</summary>
    private void LoadPersonnel()
    {
        Safe(() => PersonnelGrid.ItemsSource = _personnelService.GetAll(includeDeleted: false), "Personel");
    }

    /// <summary>Personel düzenleme: seçili kayda göre personel penceresini açar.</summary>
    private void EditPersonnel(Personnel? existing)
    {
        var wnd = new PersonnelEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadPersonnel();
    }

    private void PersonnelGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (PersonnelGrid.SelectedItem is Personnel p) EditPersonnel(p);
    }

    private void LoadExpenseTypes()
    {
        Safe(() => ExpenseTypesGrid.ItemsSource = _expenseTypeService.GetAll(includeDeleted: false), "Gider tipleri");
    }

    private void EditExpenseType(ExpenseType? existing)
    {
        var wnd = new ExpenseTypeEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadExpenseTypes();
    }

    private void ExpenseTypesGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (ExpenseTypesGrid.SelectedItem is ExpenseType t) EditExpenseType(t);
    }


    /// <summary>Cari hareketleri (son 300) listesini yükler.</summary>
    private void LoadCariHareket()
    {
        // Only the 300 most recent movements returned by GetRecent are shown, so older entries
        // never appear in this grid.
        Safe(() => CariHareketGrid.ItemsSource = _cariService.GetRecent(300), "Cari hareketler");
    }

    /// <summary>Manuel cari hareketi ekleme penceresini açar.</summary>
    private void AddCariHareket()
    {
        // The dialog is always given null here, so this path only adds entries and never edits an
        // existing one.
        var wnd = new CariHareketEditWindow(null) { Owner = this };
        if (wnd.ShowDialog() == true) LoadCariHareket();
    }


    /// <summary>Rezervasyon etiketlerini listeler.</summary>
    private void LoadResTags()
    {
        Safe(() => ResTagsGrid.ItemsSource = _resTagService.GetAll(includeDeleted: false), "Rezervasyon etiketleri");
    }

    private void EditResTag(ReservationTag? existing)
    {
        var wnd = new ReservationTagEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadResTags();
    }

    private void ResTagsGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (ResTagsGrid.SelectedItem is ReservationTag t) EditResTag(t);
    }

    private void LoadCodeSeries()
    {
        Safe(() => CodeSeriesGrid.ItemsSource = _codeSeriesService.GetAll(includeDeleted: false), "Kod serileri");
    }

    private void EditCodeSeries(CodeSeries? existing)
    {
        var wnd = new CodeSeriesEditWindow(existing) { Owner = this };
        if (wnd.ShowDialog() == true) LoadCodeSeries();
    }

    private void CodeSeriesGrid_DoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (CodeSeriesGrid.SelectedItem is CodeSeries cs) EditCodeSeries(cs);
    }

    /// <summary>Aktif şubenin ürün satış durumlarını yükler; aktif şube yoksa liste boş kalır.</summary>
    private void LoadSalesStop()
    {
        Safe(() =>
        {
            // With no active branch, the id becomes 0 and the grid is cleared (ItemsSource null)
            // without querying the service.
            var bid = Session.CurrentBranch?.Id ?? 0;
            SalesStopGrid.ItemsSource = bid == 0 ? null : _branchSettingsService.GetSalesStatus(bid);
        }, "Satış durumu");
    }

    /// <summary>Seçili ürünleri aktif şube için satışa durdurur veya devam ettirir.</summary>
    private void SetSalesStopped(bool stopped)
    {
        // Sales stopping is per branch, so the branch check comes before anything else and ends
        // the call with an info dialog.
        if (Session.CurrentBranch == null) { Dialog.Info("Aktif şube yok. Satış durdurma şube bazlıdır.", "Uyarı"); return; }
        // Only selected rows that are ProductSalesStatus contribute; OfType drops any other
        // selected object. Their ProductId values form the batch, so one service call covers the
        // whole selection.
        var ids = SalesStopGrid.SelectedItems.OfType<ProductSalesStatus>().Select(p => p.ProductId).ToList();
        // An empty selection stops here, before any service call.
        if (ids.Count == 0) { Dialog.Info("Lütfen en az bir ürün seçin.", "Uyarı"); return; }
        Safe(() =>
        {
            // The branch was checked above, so Id is read from a non-null branch. A failure in the
            // update is reported as "Satış durumu güncelleme", while the nested LoadSalesStop has
            // its own Safe and reports a reload failure as "Satış durumu".
            _branchSettingsService.SetSalesStopped(ids, Session.CurrentBranch.Id, stopped, Session.CurrentUserId);
            LoadSalesStop();
        }, "Satış durumu güncelleme");
    }

    private void LoadRoles()
    {
        Safe(() => RolesGrid.ItemsSource = _roleService.GetAll(false), "Roller");
    }

    /// <summary>
    /// Runs the action and catches every exception, showing the label, " yüklenemedi: " and the
    /// exception message in an error dialog. Nothing is rethrown, so the caller carries on and the
    /// grid keeps its previous contents. The text says "could not be loaded" even for update
    /// actions such as SetSalesStopped.
    /// </summary>
    private static void Safe(Action action, string what)
    {
        try { action(); }
        catch (Exception ex) { Dialog.Error(what + " yüklenemedi: " + ex.Message, "Hata"); }
    }

    /// <summary>Sistem Tanımları penceresini açar.</summary>
    private void SystemDefs_Click(object? sender, RoutedEventArgs e)
    {
        // The dialog result is ignored and no list is reloaded afterwards.
        new SystemDefinitionsWindow { Owner = this }.ShowDialog();
    }

    /// <summary>E-Fatura / e-Arşiv ayarları penceresini açar.</summary>
    private void EInvoice_Click(object? sender, RoutedEventArgs e)
    {
        new EInvoiceSettingsWindow { Owner = this }.ShowDialog();
    }

    /// <summary>Adisyon / Mutfak ekran sürümü (V1/V2) ayarını açar.</summary>
    private void UiVersion_Click(object? sender, RoutedEventArgs e)
    {
        new UiVersionSettingsWindow { Owner = this }.ShowDialog();
    }

    /// <summary>CSV İçe Aktar penceresini açar.</summary>
    private void CsvImport_Click(object? sender, RoutedEventArgs e)
    {
        var w = new CsvImportWindow { Owner = this };
        // Products are reloaded only when the import dialog returns true and the products page is
        // the one showing. Other pages are left as they were.
        if (w.ShowDialog() == true && _current == Page.Products) LoadProducts();
    }

    /// <summary>Fiyat Kopyala penceresini açar.</summary>
    private void PriceTransfer_Click(object? sender, RoutedEventArgs e)
    {
        new PriceTransferWindow { Owner = this }.ShowDialog();
    }

    /// <summary>Toplu Ürün Fiyat Güncelleme penceresini açar.</summary>
    private void BulkPrice_Click(object? sender, RoutedEventArgs e)
    {
        var w = new ProductBulkPriceWindow { Owner = this };
        // Same rule as CSV import: reload only on a true result while the products page is
        // current.
        if (w.ShowDialog() == true && _current == Page.Products) LoadProducts();
    }


    /// <summary>Hızlı ürün ekle penceresini açar; kapandıktan sonra ürünler sayfası açıksa ürünleri yeniler.</summary>
    private void QuickProduct_Click(object? sender, RoutedEventArgs e)
    {
        // Here the dialog result is discarded, so the products grid reloads after every close,
        // whether or not anything was saved.
        new QuickProductWindow { Owner = this }.ShowDialog();
        if (_current == Page.Products) LoadProducts();
    }

    /// <summary>Ürün x Fiyat Durumu penceresini açar.</summary>
    private void PriceMatrix_Click(object? sender, RoutedEventArgs e)
    {
        new ProductPriceMatrixWindow { Owner = this }.ShowDialog();
    }

    /// <summary>Satış Kampanyaları penceresini açar.</summary>
    private void Campaign_Click(object? sender, RoutedEventArgs e)
    {
        new CampaignWindow { Owner = this }.ShowDialog();
    }

    /// <summary>Bölge Yerleşim Planı penceresini açar.</summary>
    private void Layout_Click(object? sender, RoutedEventArgs e)
    {
        new ZoneLayoutWindow { Owner = this }.ShowDialog();
    }


    /// <summary>POS ekranını açar.
    /// Company.IsAdisyonV2=true ise V2 ekran, değilse masa panosu açılır.</summary>
    private void Pos_Click(object? sender, RoutedEventArgs e)
    {
        // POS needs an active branch; without one, an info dialog is shown and nothing opens.
        if (Session.CurrentBranch == null) { Dialog.Info("POS için aktif bir şube gerekir.", "Uyarı"); return; }
        // The UI setting is read on each click through a new service instance rather than held in
        // this window, so the choice made in the UI version settings is picked up on the next
        // click.
        var useV2 = new CompanyUiSettingsService().Get().IsAdisyonV2;
        if (useV2)
            new WaiterTerminalV2Window { Owner = this }.ShowDialog();
        else
            new MasaBoardWindow { Owner = this }.ShowDialog();
    }

    /// <summary>Mutfak ekranını açar.
    /// Company.IsMutfakV2=true ise V2 ekran açılır.</summary>
    private void Kds_Click(object? sender, RoutedEventArgs e)
    {
        if (Session.CurrentBranch == null) { Dialog.Info("Mutfak ekranı için aktif bir şube gerekir.", "Uyarı"); return; }
        // Same per-click read as for POS, using the kitchen flag to choose between the V2 and the
        // original kitchen window.
        var useV2 = new CompanyUiSettingsService().Get().IsMutfakV2;
        if (useV2)
            new KdsWindowV2 { Owner = this }.ShowDialog();
        else
            new KdsWindow { Owner = this }.ShowDialog();
    }



    /// <summary>Kasa ekranını açar.</summary>
    private void Kasa_Click(object? sender, RoutedEventArgs e)
    {
        if (Session.CurrentBranch == null) { Dialog.Info("Kasa için aktif bir şube gerekir.", "Uyarı"); return; }
        // Opens only after the branch check above has passed.
        new KasaWindow { Owner = this }.ShowDialog();
    }

    /// <summary>Rapor ekranını açar.</summary>
    private void Rapor_Click(object? sender, RoutedEventArgs e)
    {
        if (Session.CurrentBranch == null) { Dialog.Info("Rapor için aktif bir şube gerekir.", "Uyarı"); return; }
        // As with the cash screen, reports need an active branch and open modally.
        new RaporWindow { Owner = this }.ShowDialog();
    }
}
