using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SellaNor.Views;

namespace SellaNor;

public partial class MainWindow : Window
{
    internal TextBlock CompanyContextText;
    internal StackPanel NavRoot;
    internal TextBox NavSearchBox;
    internal Popup NavSearchPopup;
    internal ListBox NavSearchList;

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

    internal TextBlock AvatarInitial, UserNameText, UserRoleText;
    internal ComboBox ThemeCombo;
    internal TextBlock TopAvatarInitial, TopUserName, TopUserRole, PageTitle, PageSubtitle;
    internal Button AiHubButton;
    internal TextBox ListSearchBox;
    internal Button ExportButton, DeleteButton, ActionButton2, ActionButton;

    internal Grid DashboardPanel;
    internal BossDashboardView BossDash;
    internal DataGrid CompaniesGrid, BranchesGrid, UsersGrid, RolesGrid, TaxGroupsGrid, CategoriesGrid, ProductsGrid,
                      WarehousesGrid, CustomersGrid, CustomerGroupsGrid, PriceListsGrid, ZonesGrid, ReyonsGrid,
                      CodeSeriesGrid, BanksGrid, KiosksGrid, BankAccountsGrid, PosGrid, CashRegistersGrid,
                      MealVouchersGrid, MealVoucherAccountsGrid, CouriersGrid, ProjectsGrid, PersonnelGrid,
                      ExpenseTypesGrid, CariHareketGrid, ResTagsGrid, SalesStopGrid;

    /// <summary>
    /// Builds the whole window in code: sidebar (company text on top, user panel at the bottom,
    /// scrolling menu between) in an auto-width first column, and the top bar over the content area
    /// in the second. Every field is assigned here, so handlers that touch them must not run before
    /// this completes.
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
            PosButton = ActionBtn(Pos_Click),
            KdsButton = ActionBtn(Kds_Click),
            KioskButton = ActionBtn(Kiosk_Click),
            PaketButton = ActionBtn(Paket_Click),
            KasaButton = ActionBtn(Kasa_Click),
            IadeButton = ActionBtn(Iade_Click),
            RaporButton = ActionBtn(Rapor_Click),
            ShiftCloseButton = ActionBtn(ShiftClose_Click),
            OrderHistoryButton = ActionBtn(OrderHistory_Click),
            NavDashboard = NavItem(NavDashboard_Checked),
            RestaurantWizardButton = ActionBtn(RestaurantWizard_Click),
            SetupWizardButton = ActionBtn(SetupWizard_Click),
            LicenseButton = ActionBtn(License_Click),
            MobileServerButton = ActionBtn(MobileServer_Click),
            SystemMgmtButton = ActionBtn(SystemManagement_Click));

        GrpProduct = NavGroup(out GrpProductItems,
            NavProducts = NavItem(NavProducts_Checked),
            NavCategories = NavItem(NavCategories_Checked),
            NavTax = NavItem(NavTax_Checked),
            NavWarehouses = NavItem(NavWarehouses_Checked),
            NavPriceLists = NavItem(NavPriceLists_Checked),
            NavSalesStop = NavItem(NavSalesStop_Checked),
            NavCodeSeries = NavItem(NavCodeSeries_Checked),
            CsvImportButton = ActionBtn(CsvImport_Click),
            PriceTransferButton = ActionBtn(PriceTransfer_Click),
            BulkPriceButton = ActionBtn(BulkPrice_Click),
            QuickProductButton = ActionBtn(QuickProduct_Click),
            PriceMatrixButton = ActionBtn(PriceMatrix_Click),
            CampaignButton = ActionBtn(Campaign_Click));

        GrpCustomer = NavGroup(out GrpCustomerItems,
            NavCustomers = NavItem(NavCustomers_Checked),
            NavCustomerGroups = NavItem(NavCustomerGroups_Checked));

        GrpLocation = NavGroup(out GrpLocationItems,
            NavZones = NavItem(NavZones_Checked),
            NavReyons = NavItem(NavReyons_Checked),
            LayoutButton = ActionBtn(Layout_Click),
            ReyonRouteButton = ActionBtn(ReyonRoute_Click));

        GrpFinance = NavGroup(out GrpFinanceItems,
            NavBanks = NavItem(NavBanks_Checked),
            NavBankAccounts = NavItem(NavBankAccounts_Checked),
            NavPos = NavItem(NavPos_Checked),
            NavCashRegisters = NavItem(NavCashRegisters_Checked),
            NavKiosks = NavItem(NavKiosks_Checked),
            NavMealVouchers = NavItem(NavMealVouchers_Checked),
            NavMealVoucherAccounts = NavItem(NavMealVoucherAccounts_Checked),
            ActionBtn(KasaGirisDekont_Click),
            ActionBtn(KasaCikisDekont_Click),
            ActionBtn(Kasa_Click),
            CashExtractButton = ActionBtn(CashExtract_Click),
            FinBankSection = Stack(
                ActionBtn(BankaGirisDekont_Click),
                ActionBtn(BankaCikisDekont_Click),
                BankaButton = ActionBtn(Banka_Click),
                BankaBakiyeButton = ActionBtn(BankaBakiye_Click),
                BankExtractButton = ActionBtn(BankExtract_Click)),
            FinCardSection = Stack(
                ActionBtn(KartTahsilatDekont_Click),
                ActionBtn(KartOdemeDekont_Click),
                PosHareketButton = ActionBtn(PosHareket_Click),
                PosBakiyeButton = ActionBtn(PosBakiye_Click),
                PosExtractButton = ActionBtn(PosExtract_Click)),
            FinCheckSection = Stack(
                CekSenetButton = ActionBtn(CekSenet_Click),
                CekVadeButton = ActionBtn(CekVade_Click),
                CekVadeYakinButton = ActionBtn(CekVadeYakin_Click),
                CekSenetRaporButton = ActionBtn(CekSenetRapor_Click)),
            FinVoucherSection = Stack(
                YemekCekiCikisButton = ActionBtn(YemekCekiCikis_Click),
                VoucherExtractButton = ActionBtn(VoucherExtract_Click)),
            FinLoyaltySection = Stack(
                GiftCardButton = ActionBtn(GiftCard_Click),
                LoyaltySettingsButton = ActionBtn(LoyaltySettings_Click)));

        GrpReservation = NavGroup(out GrpReservationItems,
            NavResTags = NavItem(NavResTags_Checked),
            ReservationButton = ActionBtn(Reservation_Click));

        GrpPaket = NavGroup(out GrpPaketItems,
            NavCouriers = NavItem(NavCouriers_Checked),
            DeliverySettingsButton = ActionBtn(DeliverySettings_Click));

        GrpCompany = NavGroup(out GrpCompanyItems,
            NavCompanies = NavItem(NavCompanies_Checked),
            NavBranches = NavItem(NavBranches_Checked));

        GrpErp = NavGroup(out GrpErpItems,
            NavProjects = NavItem(NavProjects_Checked),
            NavPersonnel = NavItem(NavPersonnel_Checked),
            NavExpenseTypes = NavItem(NavExpenseTypes_Checked));

        GrpAccounting = NavGroup(out GrpAccountingItems,
            NavCariHareket = NavItem(NavCariHareket_Checked),
            CariEkstreButton = ActionBtn(CariEkstre_Click),
            CariBakiyeButton = ActionBtn(CariBakiye_Click));

        GrpOrders = NavGroup(out GrpOrdersItems,
            SalesOrderButton = ActionBtn(SalesOrder_Click),
            PurchaseOrderButton = ActionBtn(PurchaseOrder_Click));

        GrpWaybills = NavGroup(out GrpWaybillsItems,
            SalesWaybillButton = ActionBtn(SalesWaybill_Click),
            PurchaseWaybillButton = ActionBtn(PurchaseWaybill_Click),
            UnbilledButton = ActionBtn(Unbilled_Click));

        GrpDepot = NavGroup(out GrpDepotItems,
            TransferButton = ActionBtn(Transfer_Click2),
            CountButton = ActionBtn(Count_Click),
            FireButton = ActionBtn(Fire_Click),
            GiderButton = ActionBtn(Gider_Click));

        GrpInvoices = NavGroup(out GrpInvoicesItems,
            SalesInvoiceButton = ActionBtn(SalesInvoice_Click),
            PurchaseInvoiceButton = ActionBtn(PurchaseInvoice_Click),
            SalesReturnButton = ActionBtn(SalesReturn_Click),
            PurchaseReturnButton = ActionBtn(PurchaseReturn_Click));

        GrpReports = NavGroup(out GrpReportsItems,
            StockQtyButton = ActionBtn(StockQty_Click),
            StockMoveButton = ActionBtn(StockMove_Click),
            ExpenseReportButton = ActionBtn(ExpenseReport_Click),
            FicheReportButton = ActionBtn(FicheReport_Click),
            ZReportListButton = ActionBtn(ZReportList_Click),
            MasaRaporButton = ActionBtn(MasaRapor_Click),
            KioskDashboardButton = ActionBtn(KioskDashboard_Click));

        GrpUsers = NavGroup(out GrpUsersItems,
            NavUsers = NavItem(NavUsers_Checked),
            NavRoles = NavItem(NavRoles_Checked),
            SysDefButton = ActionBtn(SystemDefs_Click),
            EInvoiceButton = ActionBtn(EInvoice_Click),
            UiVersionButton = ActionBtn(UiVersion_Click));

        ThemeCombo = new ComboBox();
        ThemeCombo.SelectionChanged += Theme_Changed;
        var userPanel = Stack(
            AvatarInitial = new TextBlock(),
            UserNameText = new TextBlock(),
            UserRoleText = new TextBlock(),
            ActionBtn(Logout_Click),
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

        ExportButton = ActionBtn(Export_Click);
        var exportMenu = new ContextMenu();
        exportMenu.Items.Add(MenuEntry(ExportExcel_Click));
        exportMenu.Items.Add(MenuEntry(ExportCsv_Click));
        exportMenu.Items.Add(MenuEntry(ExportPdf_Click));
        ExportButton.ContextMenu = exportMenu;

        var topBar = Stack(
            TopAvatarInitial = new TextBlock(),
            TopUserName = new TextBlock(),
            TopUserRole = new TextBlock(),
            PageTitle = new TextBlock(),
            PageSubtitle = new TextBlock(),
            AiHubButton = ActionBtn(AiHub_Click),
            ListSearchBox,
            ExportButton,
            DeleteButton = ActionBtn(DeleteButton_Click),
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
    /// Adds the toggle and its item panel to NavRoot in that order, so groups appear in the menu in
    /// the order they are created, always after the top-level buttons added earlier. NavRoot must
    /// already exist when this is called.
    /// </summary>
    private ToggleButton NavGroup(out StackPanel items, params UIElement[] children)
    {
        var toggle = new ToggleButton();
        toggle.Click += Group_Click;
        // The item panel starts with default visibility; Group_Click decides whether it is shown,
        // so a group is expanded until that handler collapses it.
        items = Stack(children);
        NavRoot.Children.Add(toggle);
        NavRoot.Children.Add(items);
        return toggle;
    }

    /// <summary>
    /// Only wires the click handler; captions and styles are not set here. Passing the same handler
    /// twice, as with Kasa_Click in the main list and the finance group, gives two buttons with one
    /// action.
    /// </summary>
    private static Button ActionBtn(RoutedEventHandler click)
    {
        var button = new Button();
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The handler runs on Checked only, so selecting an item that is already checked raises
    /// nothing. All menu items share NavRoot's container tree, and WPF groups radio buttons without
    /// a GroupName by parent panel, so items in different groups can be checked at the same time.
    /// </summary>
    private static RadioButton NavItem(RoutedEventHandler check)
    {
        var radio = new RadioButton();
        radio.Checked += check;
        return radio;
    }

    private static MenuItem MenuEntry(RoutedEventHandler click)
    {
        var item = new MenuItem();
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Grids start collapsed so the dashboard is the only visible child of the shared content grid;
    /// showing a page means making one grid visible and hiding the rest. Null means double-click
    /// does nothing, as for the roles, customer groups, price lists, account movements and sales
    /// stop grids.
    /// </summary>
    private static DataGrid DataList(MouseButtonEventHandler? doubleClick = null)
    {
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

    /// <summary>
    /// Children are added in argument order, which is the order they stack on screen. An element
    /// that already has a parent throws, so each element may be passed only once.
    /// </summary>
    private static void AddAll(Panel panel, params UIElement[] children)
    {
        foreach (var child in children)
            panel.Children.Add(child);
    }
}
