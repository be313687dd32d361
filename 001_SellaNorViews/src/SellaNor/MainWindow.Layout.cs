/*
 * Builds the main window's whole visual tree in code. The left sidebar has company text docked at
 * the top, a user panel docked at the bottom, and a scrolling navigation stack between them. The
 * main area has a top bar above a content host, where the dashboard and many data grids overlap in
 * one cell. InitializeComponent creates every control, stores most of them in internal fields and
 * wires handlers from the rest of the partial class through small factory helpers. NavGroup
 * appends to NavRoot, so NavRoot must exist before the first group is built, and the order of the
 * calls sets the sidebar order.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SellaNor.Views;

namespace SellaNor;

public partial class MainWindow : Window
{
    internal TextBlock CompanyContextText;
    /// <summary>
    /// Holds, in order, the search box, its popup, the top-level buttons, and then a toggle plus an
    /// item panel for each group.
    /// </summary>
    internal StackPanel NavRoot;
    internal TextBox NavSearchBox;
    /// <summary>
    /// Its only child is NavSearchList, and it is added to NavRoot right after NavSearchBox.
    /// </summary>
    internal Popup NavSearchPopup;
    internal ListBox NavSearchList;

    /// <summary>
    /// These fields stay null until InitializeComponent runs. Some buttons, such as the receipt
    /// buttons, are never stored in a field and can only be reached through their parent panel.
    /// </summary>
    internal Button PosButton, KdsButton, KioskButton, PaketButton, KasaButton, IadeButton, RaporButton,
                    ShiftCloseButton, OrderHistoryButton;
    internal RadioButton NavDashboard;
    internal Button RestaurantWizardButton, SetupWizardButton, LicenseButton, MobileServerButton, SystemMgmtButton;

    internal ToggleButton GrpProduct;
    internal StackPanel GrpProductItems;
    internal RadioButton NavProducts, NavCategories, NavTax, NavWarehouses, NavPriceLists, NavSalesStop, NavCodeSeries;
    internal Button CsvImportButton, PriceTransferButton, BulkPriceButton, QuickProductButton, PriceMatrixButton, CampaignButton;

    internal ToggleButton GrpCustomer;
    internal StackPanel GrpCustomerItems;
    internal RadioButton NavCustomers, NavCustomerGroups;

    internal ToggleButton GrpLocation;
    internal StackPanel GrpLocationItems;
    internal RadioButton NavZones, NavReyons;
    internal Button LayoutButton, ReyonRouteButton;

    internal ToggleButton GrpFinance;
    internal StackPanel GrpFinanceItems;
    internal RadioButton NavBanks, NavBankAccounts, NavPos, NavCashRegisters, NavKiosks, NavMealVouchers, NavMealVoucherAccounts;
    internal Button CashExtractButton;
    /// <summary>
    /// Each section is a StackPanel nested inside GrpFinanceItems, so a Visibility change on a
    /// section applies to all of its buttons together.
    /// </summary>
    internal StackPanel FinBankSection;
    internal Button BankaButton, BankaBakiyeButton, BankExtractButton;
    internal StackPanel FinCardSection;
    internal Button PosHareketButton, PosBakiyeButton, PosExtractButton;
    internal StackPanel FinCheckSection;
    internal Button CekSenetButton, CekVadeButton, CekVadeYakinButton, CekSenetRaporButton;
    internal StackPanel FinVoucherSection;
    internal Button YemekCekiCikisButton, VoucherExtractButton;
    internal StackPanel FinLoyaltySection;
    internal Button GiftCardButton, LoyaltySettingsButton;

    internal ToggleButton GrpReservation;
    internal StackPanel GrpReservationItems;
    internal RadioButton NavResTags;
    internal Button ReservationButton;

    internal ToggleButton GrpPaket;
    internal StackPanel GrpPaketItems;
    internal RadioButton NavCouriers;
    internal Button DeliverySettingsButton;

    internal ToggleButton GrpCompany;
    internal StackPanel GrpCompanyItems;
    internal RadioButton NavCompanies, NavBranches;

    internal ToggleButton GrpErp;
    internal StackPanel GrpErpItems;
    internal RadioButton NavProjects, NavPersonnel, NavExpenseTypes;

    internal ToggleButton GrpAccounting;
    internal StackPanel GrpAccountingItems;
    internal RadioButton NavCariHareket;
    internal Button CariEkstreButton, CariBakiyeButton;

    internal ToggleButton GrpOrders;
    internal StackPanel GrpOrdersItems;
    internal Button SalesOrderButton, PurchaseOrderButton;

    internal ToggleButton GrpWaybills;
    internal StackPanel GrpWaybillsItems;
    internal Button SalesWaybillButton, PurchaseWaybillButton, UnbilledButton;

    internal ToggleButton GrpDepot;
    internal StackPanel GrpDepotItems;
    internal Button TransferButton, CountButton, FireButton, GiderButton;

    internal ToggleButton GrpInvoices;
    internal StackPanel GrpInvoicesItems;
    internal Button SalesInvoiceButton, PurchaseInvoiceButton, SalesReturnButton, PurchaseReturnButton;

    internal ToggleButton GrpReports;
    internal StackPanel GrpReportsItems;
    internal Button StockQtyButton, StockMoveButton, ExpenseReportButton, FicheReportButton, ZReportListButton,
                    MasaRaporButton, KioskDashboardButton;

    internal ToggleButton GrpUsers;
    internal StackPanel GrpUsersItems;
    internal RadioButton NavUsers, NavRoles;
    internal Button SysDefButton, EInvoiceButton, UiVersionButton;

    /// <summary>
    /// There are two sets of user text blocks: these sit in the sidebar's bottom panel, and the
    /// Top* set sits in the top bar.
    /// </summary>
    internal TextBlock AvatarInitial, UserNameText, UserRoleText;
    internal ComboBox ThemeCombo;
    internal TextBlock TopAvatarInitial, TopUserName, TopUserRole, PageTitle, PageSubtitle;
    internal Button AiHubButton;
    internal TextBox ListSearchBox;
    internal Button ExportButton, DeleteButton, ActionButton2, ActionButton;

    /// <summary>
    /// This is the only child of the content host that does not start collapsed.
    /// </summary>
    internal Grid DashboardPanel;
    internal BossDashboardView BossDash;
    /// <summary>
    /// DataList creates every grid collapsed, and all of them share the single cell of the content
    /// host, so they stack on top of one another.
    /// </summary>
    internal DataGrid CompaniesGrid, BranchesGrid, UsersGrid, RolesGrid, TaxGroupsGrid, CategoriesGrid, ProductsGrid,
                      WarehousesGrid, CustomersGrid, CustomerGroupsGrid, PriceListsGrid, ZonesGrid, ReyonsGrid,
                      CodeSeriesGrid, BanksGrid, KiosksGrid, BankAccountsGrid, PosGrid, CashRegistersGrid,
                      MealVouchersGrid, MealVoucherAccountsGrid, CouriersGrid, ProjectsGrid, PersonnelGrid,
                      ExpenseTypesGrid, CariHareketGrid, ResTagsGrid, SalesStopGrid;

    /// <summary>
    /// The sidebar DockPanel gets its Dock values before children are added. The ScrollViewer is
    /// added last so that, with DockPanel's default last-child fill, it takes the height left
    /// between the top and bottom parts. The same rule lets the content host fill the main area
    /// below the top bar. The root grid puts the sidebar in column 0 at Auto width and the main
    /// area in the star-sized column 1.
    /// </summary>
    private void InitializeComponent()
    {
        CompanyContextText = new TextBlock();
        NavRoot = new StackPanel();

        NavSearchBox = new TextBox();
        NavSearchBox.TextChanged += NavSearch_Changed;
        NavSearchBox.KeyDown += NavSearch_KeyDown;
        NavSearchList = new ListBox();
        NavSearchList.MouseLeftButtonUp += NavSearch_Pick;
        NavSearchList.KeyDown += NavSearchList_KeyDown;
        NavSearchPopup = new Popup { Child = NavSearchList };
        AddAll(NavRoot, NavSearchBox, NavSearchPopup);

        AddAll(NavRoot,
            PosButton = ActionBtn(Pos_Click, "POS / Adisyon"),
            KdsButton = ActionBtn(Kds_Click, "Mutfak (KDS)"),
            KioskButton = ActionBtn(Kiosk_Click, "KIOSK"),
            PaketButton = ActionBtn(Paket_Click, "Paket"),
            KasaButton = ActionBtn(Kasa_Click, "Kasa"),
            IadeButton = ActionBtn(Iade_Click, "İade"),
            RaporButton = ActionBtn(Rapor_Click, "Rapor"),
            ShiftCloseButton = ActionBtn(ShiftClose_Click, "Vardiya Kapanışı"),
            OrderHistoryButton = ActionBtn(OrderHistory_Click, "Sipariş İzleme"),
            NavDashboard = NavItem(NavDashboard_Checked, "Genel Bakış"),
            RestaurantWizardButton = ActionBtn(RestaurantWizard_Click, "Restoran Sihirbazı"),
            SetupWizardButton = ActionBtn(SetupWizard_Click, "Kurulum Sihirbazı"),
            LicenseButton = ActionBtn(License_Click, "Lisans"),
            MobileServerButton = ActionBtn(MobileServer_Click, "Mobil Sunucu"),
            SystemMgmtButton = ActionBtn(SystemManagement_Click, "Sistem Yönetimi"));

        GrpProduct = NavGroup("Ürün", out GrpProductItems,
            NavProducts = NavItem(NavProducts_Checked, "Ürünler"),
            NavCategories = NavItem(NavCategories_Checked, "Kategoriler"),
            NavTax = NavItem(NavTax_Checked, "Vergi Grupları"),
            NavWarehouses = NavItem(NavWarehouses_Checked, "Depolar"),
            NavPriceLists = NavItem(NavPriceLists_Checked, "Fiyat Listeleri"),
            NavSalesStop = NavItem(NavSalesStop_Checked, "Satış Durdurma"),
            NavCodeSeries = NavItem(NavCodeSeries_Checked, "Kod Serileri"),
            CsvImportButton = ActionBtn(CsvImport_Click, "CSV İçe Aktar"),
            PriceTransferButton = ActionBtn(PriceTransfer_Click, "Fiyat Kopyala"),
            BulkPriceButton = ActionBtn(BulkPrice_Click, "Toplu Fiyat Güncelleme"),
            QuickProductButton = ActionBtn(QuickProduct_Click, "Hızlı Ürün Ekle"),
            PriceMatrixButton = ActionBtn(PriceMatrix_Click, "Ürün x Fiyat Durumu"),
            CampaignButton = ActionBtn(Campaign_Click, "Satış Kampanyaları"));

        GrpCustomer = NavGroup("Müşteri", out GrpCustomerItems,
            NavCustomers = NavItem(NavCustomers_Checked, "Müşteriler"),
            NavCustomerGroups = NavItem(NavCustomerGroups_Checked, "Müşteri Grupları"));

        GrpLocation = NavGroup("Lokasyon", out GrpLocationItems,
            NavZones = NavItem(NavZones_Checked, "Lokasyonlar"),
            NavReyons = NavItem(NavReyons_Checked, "Reyonlar (Mutfak)"),
            LayoutButton = ActionBtn(Layout_Click, "Yerleşim Planı"),
            ReyonRouteButton = ActionBtn(ReyonRoute_Click, "Reyon Yönlendirme"));

        GrpFinance = NavGroup("Finans", out GrpFinanceItems,
            NavBanks = NavItem(NavBanks_Checked, "Bankalar"),
            NavBankAccounts = NavItem(NavBankAccounts_Checked, "Banka Hesapları"),
            NavPos = NavItem(NavPos_Checked, "Kredi Kartı POS"),
            NavCashRegisters = NavItem(NavCashRegisters_Checked, "Nakit Kasalar"),
            NavKiosks = NavItem(NavKiosks_Checked, "KIOSK'lar"),
            NavMealVouchers = NavItem(NavMealVouchers_Checked, "Yemek Çekleri"),
            NavMealVoucherAccounts = NavItem(NavMealVoucherAccounts_Checked, "Yemek Çek Hesapları"),
            ActionBtn(KasaGirisDekont_Click, "Kasa Giriş Dekontu"),
            ActionBtn(KasaCikisDekont_Click, "Kasa Çıkış Dekontu"),
            ActionBtn(Kasa_Click, "Kasa"),
            CashExtractButton = ActionBtn(CashExtract_Click, "Nakit Kasa Ekstresi"),
            FinBankSection = Stack(
                ActionBtn(BankaGirisDekont_Click, "Banka Giriş Dekontu"),
                ActionBtn(BankaCikisDekont_Click, "Banka Çıkış Dekontu"),
                BankaButton = ActionBtn(Banka_Click, "Banka Hareketleri"),
                BankaBakiyeButton = ActionBtn(BankaBakiye_Click, "Banka Hesap Bakiyeleri"),
                BankExtractButton = ActionBtn(BankExtract_Click, "Banka Hesap Ekstresi")),
            FinCardSection = Stack(
                ActionBtn(KartTahsilatDekont_Click, "Kredi Kartı Tahsilat Evrağı"),
                ActionBtn(KartOdemeDekont_Click, "Kredi Kartı Ödeme Evrağı"),
                PosHareketButton = ActionBtn(PosHareket_Click, "POS / Kredi Kartı Hareketleri"),
                PosBakiyeButton = ActionBtn(PosBakiye_Click, "POS / Kredi Kartı Bakiyeleri"),
                PosExtractButton = ActionBtn(PosExtract_Click, "POS Hareket Ekstresi")),
            FinCheckSection = Stack(
                CekSenetButton = ActionBtn(CekSenet_Click, "Çek / Senet Portföyü"),
                CekVadeButton = ActionBtn(CekVade_Click, "Çek / Senet Vade Takibi"),
                CekVadeYakinButton = ActionBtn(CekVadeYakin_Click, "Vadesi Yaklaşan Çek/Senet"),
                CekSenetRaporButton = ActionBtn(CekSenetRapor_Click, "Çek / Senet Raporu")),
            FinVoucherSection = Stack(
                YemekCekiCikisButton = ActionBtn(YemekCekiCikis_Click, "Yemek Çeki Çıkışı"),
                VoucherExtractButton = ActionBtn(VoucherExtract_Click, "Yemek Çeki Ekstresi")),
            FinLoyaltySection = Stack(
                GiftCardButton = ActionBtn(GiftCard_Click, "Hediye Çekleri"),
                LoyaltySettingsButton = ActionBtn(LoyaltySettings_Click, "Sadakat Ayarları")));

        GrpReservation = NavGroup("Rezervasyon", out GrpReservationItems,
            NavResTags = NavItem(NavResTags_Checked, "Rezervasyon Etiketleri"),
            ReservationButton = ActionBtn(Reservation_Click, "Rezervasyonlar"));

        GrpPaket = NavGroup("Paket Servis", out GrpPaketItems,
            NavCouriers = NavItem(NavCouriers_Checked, "Kuryeler"),
            DeliverySettingsButton = ActionBtn(DeliverySettings_Click, "Teslimat Ayarları"));

        GrpCompany = NavGroup("Şirket", out GrpCompanyItems,
            NavCompanies = NavItem(NavCompanies_Checked, "Şirket Bilgileri"),
            NavBranches = NavItem(NavBranches_Checked, "Şubeler"));

        GrpErp = NavGroup("ERP", out GrpErpItems,
            NavProjects = NavItem(NavProjects_Checked, "Projeler"),
            NavPersonnel = NavItem(NavPersonnel_Checked, "Personel"),
            NavExpenseTypes = NavItem(NavExpenseTypes_Checked, "Gider Tipleri"));

        GrpAccounting = NavGroup("Cari Hesaplar", out GrpAccountingItems,
            NavCariHareket = NavItem(NavCariHareket_Checked, "Cari Hareketler"),
            CariEkstreButton = ActionBtn(CariEkstre_Click, "Cari Hesap Ekstresi"),
            CariBakiyeButton = ActionBtn(CariBakiye_Click, "Cari Bakiye Listesi"));

        GrpOrders = NavGroup("Siparişler", out GrpOrdersItems,
            SalesOrderButton = ActionBtn(SalesOrder_Click, "Satış Siparişleri"),
            PurchaseOrderButton = ActionBtn(PurchaseOrder_Click, "Alış Siparişleri"));

        GrpWaybills = NavGroup("İrsaliyeler", out GrpWaybillsItems,
            SalesWaybillButton = ActionBtn(SalesWaybill_Click, "Satış İrsaliyeleri"),
            PurchaseWaybillButton = ActionBtn(PurchaseWaybill_Click, "Alış İrsaliyeleri"),
            UnbilledButton = ActionBtn(Unbilled_Click, "Faturalanmamış İrsaliyeler"));

        GrpDepot = NavGroup("Depo", out GrpDepotItems,
            TransferButton = ActionBtn(Transfer_Click2, "Depo Transferi"),
            CountButton = ActionBtn(Count_Click, "Sayım"),
            FireButton = ActionBtn(Fire_Click, "Fire"),
            GiderButton = ActionBtn(Gider_Click, "Giderler"));

        GrpInvoices = NavGroup("Faturalar", out GrpInvoicesItems,
            SalesInvoiceButton = ActionBtn(SalesInvoice_Click, "Satış Faturaları"),
            PurchaseInvoiceButton = ActionBtn(PurchaseInvoice_Click, "Alış Faturaları"),
            SalesReturnButton = ActionBtn(SalesReturn_Click, "Satış İade Faturaları"),
            PurchaseReturnButton = ActionBtn(PurchaseReturn_Click, "Alış İade Faturaları"));

        GrpReports = NavGroup("Raporlar", out GrpReportsItems,
            StockQtyButton = ActionBtn(StockQty_Click, "Stok Miktar Raporu"),
            StockMoveButton = ActionBtn(StockMove_Click, "Stok Hareket Raporu"),
            ExpenseReportButton = ActionBtn(ExpenseReport_Click, "Gider Raporu"),
            FicheReportButton = ActionBtn(FicheReport_Click, "Fiş / Adisyon Raporu"),
            ZReportListButton = ActionBtn(ZReportList_Click, "Z Raporları Listesi"),
            MasaRaporButton = ActionBtn(MasaRapor_Click, "Masa Raporları"),
            KioskDashboardButton = ActionBtn(KioskDashboard_Click, "KIOSK Kasa Paneli"));

        GrpUsers = NavGroup("Kullanıcılar", out GrpUsersItems,
            NavUsers = NavItem(NavUsers_Checked, "Kullanıcılar"),
            NavRoles = NavItem(NavRoles_Checked, "Roller"),
            SysDefButton = ActionBtn(SystemDefs_Click, "Sistem Tanımları"),
            EInvoiceButton = ActionBtn(EInvoice_Click, "E-Fatura Ayarları"),
            UiVersionButton = ActionBtn(UiVersion_Click, "Ekran Sürümü (V1/V2)"));

        ThemeCombo = new ComboBox { SelectedValuePath = "Value" };
        ThemeCombo.SelectionChanged += Theme_Changed;
        var userPanel = Stack(
            AvatarInitial = new TextBlock(),
            UserNameText = new TextBlock(),
            UserRoleText = new TextBlock(),
            ActionBtn(Logout_Click, "Çıkış"),
            ThemeCombo);

        var sidebar = new DockPanel();
        DockPanel.SetDock(CompanyContextText, Dock.Top);
        DockPanel.SetDock(userPanel, Dock.Bottom);
        sidebar.Children.Add(CompanyContextText);
        sidebar.Children.Add(userPanel);
        sidebar.Children.Add(new ScrollViewer
        {
            Content = NavRoot,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });

        ListSearchBox = new TextBox();
        ListSearchBox.TextChanged += ListSearch_Changed;

        ExportButton = ActionBtn(Export_Click, "Dışa Aktar");
        var exportMenu = new ContextMenu();
        exportMenu.Items.Add(MenuEntry(ExportExcel_Click, "Excel"));
        exportMenu.Items.Add(MenuEntry(ExportCsv_Click, "CSV"));
        exportMenu.Items.Add(MenuEntry(ExportPdf_Click, "PDF"));
        ExportButton.ContextMenu = exportMenu;

        var topBar = Stack(
            TopAvatarInitial = new TextBlock(),
            TopUserName = new TextBlock(),
            TopUserRole = new TextBlock(),
            PageTitle = new TextBlock(),
            PageSubtitle = new TextBlock(),
            AiHubButton = ActionBtn(AiHub_Click, "🧠 AI Hub"),
            ListSearchBox,
            ExportButton,
            DeleteButton = ActionBtn(DeleteButton_Click, "Sil / Geri Al"),
            ActionButton2 = ActionBtn(ActionButton2_Click),
            ActionButton = ActionBtn(ActionButton_Click));

        DashboardPanel = new Grid();
        DashboardPanel.Children.Add(BossDash = new BossDashboardView());

        var contentHost = new Grid();
        AddAll(contentHost,
            DashboardPanel,
            CompaniesGrid = DataList(CompaniesGrid_DoubleClick),
            BranchesGrid = DataList(BranchesGrid_DoubleClick),
            UsersGrid = DataList(UsersGrid_DoubleClick),
            RolesGrid = DataList(),
            TaxGroupsGrid = DataList(TaxGroupsGrid_DoubleClick),
            CategoriesGrid = DataList(CategoriesGrid_DoubleClick),
            ProductsGrid = DataList(ProductsGrid_DoubleClick),
            WarehousesGrid = DataList(WarehousesGrid_DoubleClick),
            CustomersGrid = DataList(CustomersGrid_DoubleClick),
            CustomerGroupsGrid = DataList(),
            PriceListsGrid = DataList(),
            ZonesGrid = DataList(ZonesGrid_DoubleClick),
            ReyonsGrid = DataList(ReyonsGrid_DoubleClick),
            CodeSeriesGrid = DataList(CodeSeriesGrid_DoubleClick),
            BanksGrid = DataList(BanksGrid_DoubleClick),
            KiosksGrid = DataList(KiosksGrid_DoubleClick),
            BankAccountsGrid = DataList(BankAccountsGrid_DoubleClick),
            PosGrid = DataList(PosGrid_DoubleClick),
            CashRegistersGrid = DataList(CashRegistersGrid_DoubleClick),
            MealVouchersGrid = DataList(MealVouchersGrid_DoubleClick),
            MealVoucherAccountsGrid = DataList(MealVoucherAccountsGrid_DoubleClick),
            CouriersGrid = DataList(CouriersGrid_DoubleClick),
            ProjectsGrid = DataList(ProjectsGrid_DoubleClick),
            PersonnelGrid = DataList(PersonnelGrid_DoubleClick),
            ExpenseTypesGrid = DataList(ExpenseTypesGrid_DoubleClick),
            CariHareketGrid = DataList(),
            ResTagsGrid = DataList(ResTagsGrid_DoubleClick),
            SalesStopGrid = DataList());

        var main = new DockPanel();
        DockPanel.SetDock(topBar, Dock.Top);
        main.Children.Add(topBar);
        main.Children.Add(contentHost);

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(main, 1);
        root.Children.Add(sidebar);
        root.Children.Add(main);
        Content = root;
    }

    /// <summary>
    /// The toggle is added to NavRoot before the item panel, so each group's panel appears directly
    /// below its header.
    /// </summary>
    private ToggleButton NavGroup(string caption, out StackPanel items, params UIElement[] children)
    {
        var toggle = new ToggleButton { Content = caption, IsChecked = true };
        toggle.Click += Group_Click;
        // The item panel starts visible and the toggle checked; Group_Click then follows the
        // toggle, so the first click collapses the group.
        items = Stack(children);
        NavRoot.Children.Add(toggle);
        NavRoot.Children.Add(items);
        return toggle;
    }

    /// <summary>
    /// Wires the click handler and sets the caption; no style is set here. Passing the same handler
    /// twice, as with Kasa_Click in the main list and the finance group, gives two buttons with one
    /// action.
    /// </summary>
    private static Button ActionBtn(RoutedEventHandler click, string? caption = null)
    {
        var button = new Button { Content = caption };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The handler runs on Checked only, so selecting an item that is already checked raises
    /// nothing. All menu items share the GroupName "Nav", so only one page is checked at a time and
    /// FindRadios lists them for the menu search.
    /// </summary>
    private static RadioButton NavItem(RoutedEventHandler check, string caption)
    {
        var radio = new RadioButton { Content = caption, GroupName = "Nav" };
        radio.Checked += check;
        return radio;
    }

    private static MenuItem MenuEntry(RoutedEventHandler click, string caption)
    {
        // The Excel, CSV and PDF entries of the export context menu are built through this.
        var item = new MenuItem { Header = caption };
        item.Click += click;
        return item;
    }

    private static DataGrid DataList(MouseButtonEventHandler? doubleClick = null)
    {
        // Grids built without a handler, such as RolesGrid and CariHareketGrid, get no
        // double-click action.
        var grid = new DataGrid { Visibility = Visibility.Collapsed };
        if (doubleClick != null) grid.MouseDoubleClick += doubleClick;
        return grid;
    }

    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        AddAll(panel, children);
        return panel;
    }

    private static void AddAll(Panel panel, params UIElement[] children)
    {
        // Children are added in array order. WPF throws if an element already has a parent, so no
        // control may be passed to two panels.
        foreach (var child in children)
            panel.Children.Add(child);
    }
}
