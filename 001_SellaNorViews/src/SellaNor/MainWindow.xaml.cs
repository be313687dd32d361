/*
 * Code-behind for the main shell window: once loaded, it fills the user header, theme picker and
 * company/branch/kiosk line, then decides which menu entries are shown. Visibility is set in two
 * passes: ResetNavVisibility applies the sys-admin flag and role permissions, and ApplyLicense
 * then gates entries by the features of Session.CurrentLicense. BuildNavCatalog runs after both
 * passes, and License_Click repeats the same three calls in the same order when a new licence
 * status comes back. For sys admins, a background update check may download an update and shut the
 * application down.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SellaNor.Helpers;
using SellaNor.Licensing;
using SellaNor.Services;

namespace SellaNor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts false and becomes true in MainWindow_Loaded only after the theme combo's items
        /// and selected value are assigned; nothing here sets it back to false.
        /// </summary>
        private bool _themeReady;

        /// <summary>
        /// Each service below is created once with the window and kept for the window's lifetime,
        /// so every MainWindow instance has its own set.
        /// </summary>
        private readonly UserService _userService = new UserService();
        private readonly RoleService _roleService = new RoleService();
        private readonly CompanyService _companyService = new CompanyService();
        private readonly BranchService _branchService = new BranchService();
        private readonly TaxGroupService _taxService = new TaxGroupService();
        private readonly ProductCategoryService _categoryService = new ProductCategoryService();
        private readonly ProductService _productService = new ProductService();
        private readonly WarehouseService _warehouseService = new WarehouseService();
        private readonly CustomerService _customerService = new CustomerService();
        private readonly CustomerGroupService _customerGroupService = new CustomerGroupService();
        private readonly PriceListService _priceListService = new PriceListService();
        private readonly ProductBranchSettingsService _branchSettingsService = new ProductBranchSettingsService();
        private readonly CodeSeriesService _codeSeriesService = new CodeSeriesService();
        private readonly ZoneService _zoneService = new ZoneService();
        private readonly ReyonService _reyonService = new ReyonService();
        private readonly BankService _bankService = new BankService();
        private readonly BankAccountService _bankAccountService = new BankAccountService();
        private readonly PosService _posService = new PosService();
        private readonly CashRegisterService _cashRegisterService = new CashRegisterService();
        private readonly KioskService _kioskService = new KioskService();
        private readonly MealVoucherService _mealVoucherService = new MealVoucherService();
        private readonly MealVoucherAccountService _mealVoucherAccountService = new MealVoucherAccountService();
        private readonly ReservationTagService _resTagService = new ReservationTagService();
        private readonly CourierService _courierService = new CourierService();
        private readonly ProjectService _projectService = new ProjectService();
        private readonly PersonnelService _personnelService = new PersonnelService();
        private readonly ExpenseTypeService _expenseTypeService = new ExpenseTypeService();
        private readonly CariHareketService _cariService = new CariHareketService();

        /// <summary>
        /// Starts as Page.Roles; the load handler picks the opening screen by checking a nav item
        /// rather than by writing this field.
        /// </summary>
        private Page _current = Page.Roles;
        /// <summary>
        /// Readonly reference, so the list object is never replaced; only its contents can change.
        /// </summary>
        private readonly List<NavSearchItem> _navCatalog = new List<NavSearchItem>();

        public MainWindow()
        {
            // Handlers are attached to Loaded instead of doing the work here, so named controls
            // and Session data are read once the window has loaded.
            InitializeComponent();
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Falls back to 0 when there is no current company.
        /// </summary>
        private int CompanyId => Session.CurrentCompany?.Id ?? 0;
        /// <summary>
        /// Falls back to an empty string, so with no company the context line starts with " / ".
        /// </summary>
        private string CompanyName => Session.CurrentCompany?.Name ?? string.Empty;

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // If there is no current user, the header texts keep whatever the markup gave them.
            var u = Session.CurrentUser;
            if (u != null)
            {
                UserNameText.Text = u.FullName;
                UserRoleText.Text = u.RoleName;
                // Takes the first character of the trimmed full name, upper-cased with invariant
                // culture: "  ayse k" gives "A"; a null, empty or whitespace-only name gives "?".
                AvatarInitial.Text = string.IsNullOrWhiteSpace(u.FullName) ? "?" : u.FullName.Trim()[0].ToString().ToUpperInvariant();
                TopUserName.Text = u.FullName;
                TopUserRole.Text = u.RoleName;
                TopAvatarInitial.Text = AvatarInitial.Text;
            }

            // Tema seçici
            ThemeCombo.ItemsSource = ThemeManager.Options;
            // The selected value is assigned before _themeReady is set, so that flag is still
            // false while the combo is being preselected.
            ThemeCombo.SelectedValue = ThemeManager.Current;
            _themeReady = true;

            // With company "X", no branch and kiosk number 3, this shows "X / - · KIOSK #3".
            CompanyContextText.Text = $"{CompanyName} / {Session.CurrentBranch?.Name ?? "-"} · KIOSK #{Session.CurrentKioskNo}";
            // The order matters: Reset first restores the role-based baseline, ApplyLicense then
            // hides or shows items by licence feature, and the catalog is built last, after both
            // passes.
            ResetNavVisibility();
            ApplyLicense();   // lisans yetenek kapıları
            BuildNavCatalog(); // menü arama kataloğu
            // Açılış ekranı: Sys Admin + şube -> Genel Bakış (dashboard); aksi halde Ürünler.
            if (Session.IsSysAdmin && Session.CurrentBranch != null)
                NavDashboard.IsChecked = true;
            else
                NavProducts.IsChecked = true;

            // Sunucu güncelleme kontrolü (arka planda, açılışı bekletmez)
            if (Session.IsSysAdmin) _ = CheckForUpdatesOnStartupAsync();
        }

        /// <summary>
        /// Started with a discarded task from the load handler, so the window does not wait for it;
        /// the catch-all keeps any exception from the check, the dialogs or the download from
        /// escaping as an unobserved task failure.
        /// </summary>
        private async Task CheckForUpdatesOnStartupAsync()
        {
            try
            {
                var info = await AppUpdater.CheckAsync();
                // A null result or one without an update ends the check with no prompt.
                if (info == null || !info.HasUpdate) return;
                // Release notes get their own trailing newline only when present, so empty notes
                // add no blank line to the prompt.
                var notesTxt = string.IsNullOrWhiteSpace(info.Notes) ? "" : info.Notes + "\n";
                if (!Dialog.Confirm($"Yeni sürüm v{info.Latest} mevcut (şu an v{AppUpdater.CurrentText}).\n{notesTxt}\nŞimdi güncellensin mi?", "Uygulama Güncelleme")) return;
                var (ok, message) = await AppUpdater.DownloadAndApplyAsync(info.Url, null);
                // On success the application shuts down right after the info dialog is closed; on
                // failure it keeps running and only shows a warning.
                if (ok) { Dialog.Info(message, "Uygulama Güncelleme"); System.Windows.Application.Current.Shutdown(); }
                else Dialog.Warn(message, "Uygulama Güncelleme");
            }
            catch { /* sessiz: güncelleme yoksa/istek başarısızsa uygulama akışı bozulmaz */ }
        }

        private void ResetNavVisibility()
        {
            // Local helper mapping true to Visible and false to Collapsed, used for the
            // permission-driven buttons.
            Visibility V(bool ok) => ok ? Visibility.Visible : Visibility.Collapsed;
            // Every group and button gated by this flag is hidden entirely for non-admins; a group
            // and its items panel are always set together.
            var sa = Session.IsSysAdmin;

            // --- Sys Admin'e özel gruplar ---
            GrpCompany.Visibility = GrpCompanyItems.Visibility = sa ? Visibility.Visible : Visibility.Collapsed;
            GrpUsers.Visibility = GrpUsersItems.Visibility = sa ? Visibility.Visible : Visibility.Collapsed;
            GrpLocation.Visibility = GrpLocationItems.Visibility = sa ? Visibility.Visible : Visibility.Collapsed;
            GrpFinance.Visibility = GrpFinanceItems.Visibility = sa ? Visibility.Visible : Visibility.Collapsed;
            GrpPaket.Visibility = GrpPaketItems.Visibility = sa ? Visibility.Visible : Visibility.Collapsed;
            SysDefButton.Visibility = sa ? Visibility.Visible : Visibility.Collapsed;
            SystemMgmtButton.Visibility = sa ? Visibility.Visible : Visibility.Collapsed;
            EInvoiceButton.Visibility = sa ? Visibility.Visible : Visibility.Collapsed;
            UiVersionButton.Visibility = sa ? Visibility.Visible : Visibility.Collapsed;
            CsvImportButton.Visibility = sa ? Visibility.Visible : Visibility.Collapsed;
            PriceTransferButton.Visibility = sa ? Visibility.Visible : Visibility.Collapsed;
            BulkPriceButton.Visibility = sa ? Visibility.Visible : Visibility.Collapsed;
            QuickProductButton.Visibility = sa ? Visibility.Visible : Visibility.Collapsed;
            PriceMatrixButton.Visibility = sa ? Visibility.Visible : Visibility.Collapsed;
            CampaignButton.Visibility = sa ? Visibility.Visible : Visibility.Collapsed;

            // --- Rol izni ile gösterilenler ---
            PosButton.Visibility = V(Permissions.Orders);
            // Several buttons share one permission flag, so granting Orders shows the POS, Paket
            // and Kiosk buttons together.
            PaketButton.Visibility = V(Permissions.Orders);
            KioskButton.Visibility = V(Permissions.Orders);
            KdsButton.Visibility = V(Permissions.Kitchen);
            KasaButton.Visibility = V(Permissions.Cash);
            RaporButton.Visibility = V(Permissions.Reports);
            ShiftCloseButton.Visibility = V(Permissions.Payment);
            IadeButton.Visibility = V(Permissions.Payment);
            NavDashboard.Visibility = V(Permissions.Reports);
            AiHubButton.Visibility = V(Permissions.Ai);

            // --- Şube operasyonel menüleri: her zaman görünür (lisans kapıları ayrıca uygulanır) ---
            GrpReservation.Visibility = GrpReservationItems.Visibility = Visibility.Visible;
            // These operational groups are set Visible here without conditions, so a rerun from
            // License_Click first undoes any hiding done by an earlier ApplyLicense pass.
            GrpReports.Visibility = GrpReportsItems.Visibility = Visibility.Visible;
            GrpAccounting.Visibility = GrpAccountingItems.Visibility = Visibility.Visible;
            GrpOrders.Visibility = GrpOrdersItems.Visibility = Visibility.Visible;
            GrpWaybills.Visibility = GrpWaybillsItems.Visibility = Visibility.Visible;
            GrpDepot.Visibility = GrpDepotItems.Visibility = Visibility.Visible;
            GrpInvoices.Visibility = GrpInvoicesItems.Visibility = Visibility.Visible;
            NavProjects.Visibility = NavExpenseTypes.Visibility = Visibility.Visible;
            NavBanks.Visibility = NavBankAccounts.Visibility = NavPos.Visibility = Visibility.Visible;
            CashExtractButton.Visibility = Visibility.Visible;
            // Ödeme bölümleri (Banka/Kart/Çek&Senet/Voucher)
            FinBankSection.Visibility = FinCardSection.Visibility = FinCheckSection.Visibility = FinVoucherSection.Visibility = Visibility.Visible;

            // --- Reyon rotası: her zaman görünür ---
            ReyonRouteButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// With no licence loaded, it returns at once and leaves the ResetNavVisibility result
        /// untouched.
        /// </summary>
        private void ApplyLicense()
        {
            var lic = Session.CurrentLicense;
            if (lic == null) return;                 // lisans yoksa gate yok
            bool Has(Feature f) => lic.Features.Contains(f);
            // CanStart reads the visibility already set by ResetNavVisibility, so for the buttons
            // checked with it a licence feature cannot reveal a button the role hid. For example,
            // a KdsButton collapsed for lack of Kitchen permission stays collapsed even when the
            // Kitchen feature is licensed.
            bool CanStart(Button b) => b.Visibility == Visibility.Visible;

            SetGate(KdsButton, CanStart(KdsButton) && Has(Feature.Kitchen));
            SetGate(KioskButton, CanStart(KioskButton) && Has(Feature.KioskWeb));
            SetGate(PaketButton, CanStart(PaketButton) && Has(Feature.Paket));
            SetGate(AiHubButton, CanStart(AiHubButton) && Has(Feature.Ai));
            SetGate(CampaignButton, CanStart(CampaignButton) && Has(Feature.Coupon));
            // Unlike the buttons above, this one depends only on the Kitchen feature, not on its
            // current visibility.
            SetGate(ReyonRouteButton, Has(Feature.Kitchen));
            SetGroup(GrpReservation, GrpReservationItems, Has(Feature.Reservation));
            SetGroup(GrpPaket, GrpPaketItems, Has(Feature.Paket));
            SetGroup(GrpReports, GrpReportsItems, Has(Feature.Report));
            // One Accounts feature drives all of the accounting, order, waybill, depot, invoice,
            // project, expense, bank, POS and cash items below.
            var fin = Has(Feature.Accounts);
            SetGroup(GrpAccounting, GrpAccountingItems, fin);
            SetGroup(GrpOrders, GrpOrdersItems, fin);
            SetGroup(GrpWaybills, GrpWaybillsItems, fin);
            SetGroup(GrpDepot, GrpDepotItems, fin);
            SetGroup(GrpInvoices, GrpInvoicesItems, fin);
            SetGate(NavProjects, fin); SetGate(NavExpenseTypes, fin);
            // Ödeme: Banka/Hesap/POS menüleri + Kasa Hareketleri + bölüm başlıkları
            SetGate(NavBanks, fin); SetGate(NavBankAccounts, fin); SetGate(NavPos, fin);
            SetGate(CashExtractButton, fin);
            SetGate(FinBankSection, fin); SetGate(FinCardSection, fin); SetGate(FinCheckSection, fin); SetGate(FinVoucherSection, fin);
        }

        /// <summary>
        /// Shared by ApplyLicense for single elements; false gives Collapsed, so the element also
        /// gives up its layout space.
        /// </summary>
        private static void SetGate(UIElement element, bool on)
            => element.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Sets the group's toggle header and its items panel to the same value, so a hidden group
        /// never leaves an orphaned item list.
        /// </summary>
        private static void SetGroup(System.Windows.Controls.Primitives.ToggleButton toggle, StackPanel items, bool on)
            => toggle.Visibility = items.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Same rule as ApplyLicense: with no licence loaded, no feature is gated.</summary>
        private static bool HasFeature(Feature f) => Session.CurrentLicense is not { } lic || lic.Features.Contains(f);

        /// <summary>Reyon routing is for system admins with the kitchen feature, as in the Lokasyon menu.</summary>
        private static bool CanEditReyon() => Session.IsSysAdmin && HasFeature(Feature.Kitchen);

        /// <summary>
        /// Does nothing when no company is selected. Otherwise, it fetches the status for the
        /// company code and this machine's hardware id and shows the licence dialog modally.
        /// </summary>
        private void License_Click(object sender, RoutedEventArgs e)
        {
            var co = Session.CurrentCompany;
            if (co == null) return;
            var lic = new SellaNor.Services.LicenseService().GetStatus(co.Code, HardwareId.Current);
            var win = new SellaNor.Views.LicenseWindow(co.Code, co.Name, lic) { Owner = this };
            win.ShowDialog();
            // A null Status means the dialog produced no new status, so the current licence and
            // menus are left as they are. Otherwise, the three passes rerun in load order, so
            // gates from the previous licence do not remain.
            if (win.Status != null) { Session.CurrentLicense = win.Status; ResetNavVisibility(); ApplyLicense(); BuildNavCatalog(); }
        }

        /// <summary>
        /// Opened modally and owned by this window, so it stays on top of it and blocks it until
        /// closed.
        /// </summary>
        private void MobileServer_Click(object sender, RoutedEventArgs e)
           => new SellaNor.Views.MobileServerWindow { Owner = this }.ShowDialog();

        /// <summary>
        /// Same modal, owned pattern as the mobile server window.
        /// </summary>
        private void SystemManagement_Click(object sender, RoutedEventArgs e)
           => new SellaNor.Views.SystemManagementWindow { Owner = this }.ShowDialog();
    }
}
