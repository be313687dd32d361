/*
 * Opens the main window's secondary dialogs and drives the page switcher that swaps which
 * management grid is shown. Menu click handlers apply permission and active-branch checks where
 * needed, then open a modal window owned by this one. ShowPage stores the chosen page in _current,
 * collapses every panel and resets the shared toolbar, then reveals one grid, sets its title and
 * button labels, and loads its data. ActionButton_Click and ActionButton2_Click read _current to
 * decide what the two shared toolbar buttons do, so ShowPage must run before they are clicked for
 * their labels and actions to match.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
using SellaNor.Views;

namespace SellaNor;

// Nakit/POS/Banka/Yemek çeki ekstreleri, kasa raporları, paket/iade/rezervasyon ve yönetim sayfaları.
public partial class MainWindow
{
    private void YemekCekiCikis_Click(object sender, RoutedEventArgs e)
    {
        // The permission check comes before the branch check, so a user without cash permission
        // gets the permission warning even when no branch is active; either failure returns before
        // the window is created.
        if (!Permissions.Cash) { Dialog.Warn("Bu işlem için yetkiniz yok."); return; }
        if (Session.CurrentBranch is null) { Dialog.Info("Aktif bir şube gerekir.", "Uyarı"); return; }
        // ShowDialog blocks until the dialog closes, and Owner keeps the dialog tied to this
        // window.
        new YemekCekiCikisWindow { Owner = this }.ShowDialog();
    }

    // Vadesi yaklaşan çekler: pencere açılınca yaklaşanlara odaklanır.
    private void CekVadeYakin_Click(object sender, RoutedEventArgs e)
    {
        // Only the window is created here; it is shown further down.
        var w = new CekVadeWindow { Owner = this };
        // The Loaded handler must be attached before ShowDialog, because ShowDialog does not
        // return until the window closes, so a handler added afterwards would never run; waiting
        // for Loaded means the window's controls exist when FocusUpcoming is called.
        w.Loaded += (_, _) => w.FocusUpcoming();
        w.ShowDialog();
    }

    private void GiftCard_Click(object sender, RoutedEventArgs e)
    {
        // Same two guards as the meal-voucher exit, checked in the same order: cash permission
        // first, then an active branch.
        if (!Permissions.Cash) { Dialog.Warn("Hediye çeki işlemleri için yetkiniz yok."); return; }
        if (Session.CurrentBranch is null) { Dialog.Info("Hediye çeki için aktif bir şube gerekir.", "Uyarı"); return; }
        new GiftCardWindow { Owner = this }.ShowDialog();
    }

    private void LoyaltySettings_Click(object sender, RoutedEventArgs e)
    {
        // A system administrator passes even without cash permission, and no active branch is
        // required, unlike the gift-card and meal-voucher handlers.
        if (!Session.IsSysAdmin && !Permissions.Cash) { Dialog.Warn("Sadakat ayarları için yetkiniz yok."); return; }
        new LoyaltySettingsWindow { Owner = this }.ShowDialog();
    }

    private void LoyaltyReport_Click(object sender, RoutedEventArgs e)
    {
        // Same either-or check as the loyalty settings: system admin or cash permission.
        if (!Session.IsSysAdmin && !Permissions.Cash) { Dialog.Warn("Sadakat raporu için yetkiniz yok."); return; }
        new LoyaltyReportWindow { Owner = this }.ShowDialog();
    }

    // Ödeme kırılımı raporu.
    private void PaymentBreakdown_Click(object sender, RoutedEventArgs e)
    {
        // Only cash permission is checked here; system admins get no bypass, and no branch is
        // required.
        if (!Permissions.Cash) { Dialog.Warn("Ödeme kırılımı raporu için yetkiniz yok."); return; }
        new PaymentBreakdownWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Neither report handler checks permissions or the branch; the title, ReportFilterOptions.None
    /// and the ReportBuilders member are all handed to ReportWindow.
    /// </summary>
    private void PosBakiye_Click(object sender, RoutedEventArgs e)
        => new ReportWindow("POS / Kredi Kartı Bakiyeleri", ReportFilterOptions.None, ReportBuilders.PosBakiye) { Owner = this }.ShowDialog();

    // Çek/Senet portföyü raporu.
    private void CekSenetRapor_Click(object sender, RoutedEventArgs e)
        => new ReportWindow("Çek / Senet Portföyü", ReportFilterOptions.None, ReportBuilders.CekSenetPortfoy) { Owner = this }.ShowDialog();

    /// <summary>
    /// The four extract handlers differ only in the ExtractSource value passed to the same window
    /// type, and none of them checks permissions or the branch.
    /// </summary>
    private void CashExtract_Click(object sender, RoutedEventArgs e) => new ExtractWindow(ExtractSource.Cash) { Owner = this }.ShowDialog();
    private void PosExtract_Click(object sender, RoutedEventArgs e) => new ExtractWindow(ExtractSource.Pos) { Owner = this }.ShowDialog();
    private void BankExtract_Click(object sender, RoutedEventArgs e) => new ExtractWindow(ExtractSource.Bank) { Owner = this }.ShowDialog();
    private void VoucherExtract_Click(object sender, RoutedEventArgs e) => new ExtractWindow(ExtractSource.MealVoucher) { Owner = this }.ShowDialog();

    private void Paket_Click(object sender, RoutedEventArgs e)
    {
        // Package orders need an active branch but no permission flag.
        if (Session.CurrentBranch is null) { Dialog.Info("Paket için aktif bir şube gerekir.", "Uyarı"); return; }
        new PaketWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Delivery settings and reservations open with no guard at all.
    /// </summary>
    private void DeliverySettings_Click(object sender, RoutedEventArgs e)
        => new DeliverySettingsWindow { Owner = this }.ShowDialog();

    private void Iade_Click(object sender, RoutedEventArgs e)
    {
        // Returns need an active branch and nothing else.
        if (Session.CurrentBranch is null) { Dialog.Info("İade için aktif bir şube gerekir.", "Uyarı"); return; }
        new IadeWindow { Owner = this }.ShowDialog();
    }

    private void Reservation_Click(object sender, RoutedEventArgs e)
        => new ReservationWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// Shows one management page, and also runs the per-page load method each time the page is
    /// selected.
    /// </summary>
    private void ShowPage(Page page)
    {
        // Returns before anything changes, including _current, so calls made while the window is
        // still being built leave the page state untouched.
        if (!IsLoaded) return; // pencere kurulurken SelectedIndex tetiklenir (henüz kontroller yok)

        // _current is set before PageTable() and CurrentGrid() are called below and before any
        // load method runs, so anything that reads _current during this call sees the new page.
        _current = page;
        // Every panel is collapsed first, so exactly one panel becomes visible once a case below
        // runs; Collapsed also removes the hidden panels from layout, unlike Hidden.
        DashboardPanel.Visibility = CompaniesGrid.Visibility = BranchesGrid.Visibility =
            UsersGrid.Visibility = RolesGrid.Visibility = TaxGroupsGrid.Visibility =
            CategoriesGrid.Visibility = ProductsGrid.Visibility = WarehousesGrid.Visibility =
            CustomersGrid.Visibility = CustomerGroupsGrid.Visibility = PriceListsGrid.Visibility =
            SalesStopGrid.Visibility = CodeSeriesGrid.Visibility = ZonesGrid.Visibility =
            ReyonsGrid.Visibility = BanksGrid.Visibility = BankAccountsGrid.Visibility =
            PosGrid.Visibility = CashRegistersGrid.Visibility = KiosksGrid.Visibility =
            MealVouchersGrid.Visibility = MealVoucherAccountsGrid.Visibility = ResTagsGrid.Visibility =
            CouriersGrid.Visibility = ProjectsGrid.Visibility = PersonnelGrid.Visibility =
            ExpenseTypesGrid.Visibility = CariHareketGrid.Visibility = System.Windows.Visibility.Collapsed;
        // Both toolbar buttons start hidden on every page, and each case shows only the ones it
        // gives a meaning to, so a label left over from the previous page is never visible.
        ActionButton.Visibility = ActionButton2.Visibility = System.Windows.Visibility.Collapsed;
        // Delete is shown only when the user is a system admin and PageTable() returns something
        // for the current page; any other combination collapses it.
        DeleteButton.Visibility = Session.IsSysAdmin && PageTable() is not null
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Search and export share one visibility rule: both appear only when CurrentGrid() finds a
        // grid for this page.
        var hasGrear = CurrentGrid() is not null;
        ListSearchBox.Visibility = ExportButton.Visibility =
            hasGrear ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Clearing the search box stops the previous page's search text from showing on the new
        // page; when no grid exists the hidden box keeps its text.
        if (hasGrear) ListSearchBox.Text = "";

        // A page with no case here keeps every panel and both toolbar buttons collapsed and leaves
        // the previous title text in place.
        switch (page)
        {
            case Page.Dashboard:
                PageTitle.Text = "Özet";
                // With no active branch the subtitle falls back to the company name, for example
                // "<CompanyName> · bugünün özeti".
                PageSubtitle.Text = (Session.CurrentBranch?.Name ?? CompanyName) + " · bugünün özeti";
                DashboardPanel.Visibility = System.Windows.Visibility.Visible;
                // The dashboard has no toolbar button, and ActionButton_Click has no dashboard
                // case either.
                LoadDashboard();
                break;
            case Page.Companies:
                PageTitle.Text = "Şirket Bilgileri";
                PageSubtitle.Text = "Giriş yapılan şirketin tanım bilgileri";
                CompaniesGrid.Visibility = System.Windows.Visibility.Visible;
                // This is the one single-record page, and its button edits the existing company
                // instead of adding one.
                ActionButton.Content = "Şirketi Düzenle";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadCompany();
                break;
            case Page.Branches:
                PageTitle.Text = "Şubeler";
                PageSubtitle.Text = $"{CompanyName} şubeleri";
                BranchesGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Şube";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadBranches();
                break;
            case Page.Users:
                PageTitle.Text = "Kullanıcı Yönetimi";
                PageSubtitle.Text = $"Tüm kullanıcılar · {CompanyName} şube erişimleri";
                UsersGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Kullanıcı";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadUsers();
                break;
            case Page.Roles:
                PageTitle.Text = "Rol Yönetimi";
                PageSubtitle.Text = "Sistemde tanımlı roller · seçili rol için AI yetkisini değiştirebilirsiniz";
                RolesGrid.Visibility = System.Windows.Visibility.Visible;
                // Here ActionButton toggles the AI permission of the selected role instead of
                // adding a role.
                ActionButton.Content = "🧠 AI Yetkisi Aç/Kapa";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadRoles();
                break;
            case Page.TaxGroups:
                PageTitle.Text = "Vergi Grupları";
                PageSubtitle.Text = $"{CompanyName} · KDV oran grupları";
                TaxGroupsGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Vergi Grubu";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadTaxGroups();
                break;
            case Page.Categories:
                PageTitle.Text = "Kategoriler";
                PageSubtitle.Text = $"{CompanyName} · ürün kategorileri · satırı seçip Düzenle/Kaldır";
                CategoriesGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Kategori";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                // Categories and Products are the only pages that also show ActionButton2 as an
                // edit button; ActionButton2_Click handles these two pages plus SalesStop.
                ActionButton2.Content = "✏ Düzenle";
                ActionButton2.Visibility = System.Windows.Visibility.Visible;
                LoadCategories();
                break;
            case Page.Products:
                PageTitle.Text = "Ürünler";
                PageSubtitle.Text = $"{CompanyName} · stok kartları · satırı seçip Düzenle/Kaldır";
                ProductsGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Ürün";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                ActionButton2.Content = "✏ Düzenle";
                ActionButton2.Visibility = System.Windows.Visibility.Visible;
                LoadProducts();
                break;
            case Page.Warehouses:
                PageTitle.Text = "Depolar";
                PageSubtitle.Text = $"{CompanyName} · depolar (firma geneli, şubeye bağlı)";
                WarehousesGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Depo";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadWarehouses();
                break;
            case Page.Customers:
                PageTitle.Text = "Müşteriler";
                PageSubtitle.Text = $"{CompanyName} · cariler";
                CustomersGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Müşteri";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadCustomers();
                break;
            case Page.CustomerGroups:
                PageTitle.Text = "Müşteri Grupları";
                PageSubtitle.Text = $"{CompanyName} · cari grupları";
                CustomerGroupsGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Grup";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadCustomerGroups();
                break;
            case Page.PriceLists:
                PageTitle.Text = "Fiyat Listeleri";
                PageSubtitle.Text = $"{CompanyName} · fiyat listeleri";
                PriceListsGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Liste";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadPriceLists();
                break;
            case Page.Zones:
                PageTitle.Text = "Lokasyonlar";
                PageSubtitle.Text = $"{CompanyName} · şube bazlı lokasyonlar (zone)";
                ZonesGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Lokasyon";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadZones();
                break;
            case Page.Reyons:
                PageTitle.Text = "Reyonlar (Mutfak)";
                PageSubtitle.Text = $"{CompanyName} · lokasyon altı reyonlar + yazıcı";
                ReyonsGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Reyon";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadReyons();
                break;
            case Page.Banks:
                PageTitle.Text = "Bankalar";
                PageSubtitle.Text = $"{CompanyName} · banka tanımları";
                BanksGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Banka";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadBanks();
                break;
            case Page.BankAccounts:
                PageTitle.Text = "Banka Hesapları";
                PageSubtitle.Text = $"{CompanyName} · banka hesapları (döviz zorunlu)";
                BankAccountsGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Hesap";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadBankAccounts();
                break;
            case Page.Pos:
                PageTitle.Text = "Kredi Kartı POS";
                PageSubtitle.Text = $"{CompanyName} · şube bazlı POS cihazları";
                PosGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni POS";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadPos();
                break;
            case Page.CashRegisters:
                PageTitle.Text = "Nakit Kasalar";
                PageSubtitle.Text = $"{CompanyName} · şube bazlı nakit kasalar";
                CashRegistersGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Kasa";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadCashRegisters();
                break;
            case Page.Kiosks:
                PageTitle.Text = "KIOSK'lar";
                PageSubtitle.Text = $"{CompanyName} · şube bazlı self-servis cihazlar";
                KiosksGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni KIOSK";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadKiosks();
                break;
            case Page.MealVouchers:
                PageTitle.Text = "Yemek Çekleri";
                PageSubtitle.Text = $"{CompanyName} · yemek çeki firmaları";
                MealVouchersGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Yemek Çeki";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadMealVouchers();
                break;
            case Page.MealVoucherAccounts:
                PageTitle.Text = "Yemek Çek Hesapları";
                PageSubtitle.Text = $"{CompanyName} · şube bazlı yemek çek hesapları";
                MealVoucherAccountsGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Hesap";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadMealVoucherAccounts();
                break;
            case Page.ResTags:
                PageTitle.Text = "Rezervasyon Etiketleri";
                PageSubtitle.Text = $"{CompanyName} · Doğum Günü, İş Yemeği gibi renkli etiketler";
                ResTagsGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Etiket";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadResTags();
                break;
            case Page.Couriers:
                PageTitle.Text = "Kuryeler"; PageSubtitle.Text = $"{CompanyName} · paket teslimat kuryeleri";
                CouriersGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Kurye"; ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadCouriers();
                break;
            case Page.Projects:
                PageTitle.Text = "Projeler"; PageSubtitle.Text = $"{CompanyName} · proje kodları (evraklarda zorunlu)";
                ProjectsGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Proje"; ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadProjects();
                break;
            case Page.Personnel:
                PageTitle.Text = "Personel"; PageSubtitle.Text = $"{CompanyName} · personel kartları ve izinleri";
                PersonnelGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Personel"; ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadPersonnel();
                break;
            case Page.ExpenseTypes:
                PageTitle.Text = "Gider Tipleri"; PageSubtitle.Text = $"{CompanyName} · gider kategorileri";
                ExpenseTypesGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni Gider Tipi"; ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadExpenseTypes();
                break;
            case Page.CariHareket:
                PageTitle.Text = "Cari Hareketler"; PageSubtitle.Text = $"{CompanyName} · son cari hesap hareketleri (borç/alacak)";
                CariHareketGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Manuel Hareket"; ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadCariHareket();
                break;
            case Page.CodeSeries:
                PageTitle.Text = "Kod Serileri";
                PageSubtitle.Text = $"{CompanyName} · stok/müşteri kodu otomatik seri";
                CodeSeriesGrid.Visibility = System.Windows.Visibility.Visible;
                ActionButton.Content = "+ Yeni / Düzenle";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                LoadCodeSeries();
                break;
            case Page.SalesStop:
                PageTitle.Text = "Satış Durdurma";
                // The subtitle shows "-" when no branch is active, but the page still opens and
                // loads.
                PageSubtitle.Text = $"Şube: {Session.CurrentBranch?.Name ?? "-"} · ürün seçip satışı durdurun/açın";
                SalesStopGrid.Visibility = System.Windows.Visibility.Visible;
                // On this page both buttons are used as a pair: the first stops sales and the
                // second reopens them, each through SetSalesStopped.
                ActionButton.Content = "Satışı Durdur";
                ActionButton.Visibility = System.Windows.Visibility.Visible;
                ActionButton2.Content = "Satışa Aç";
                ActionButton2.Visibility = System.Windows.Visibility.Visible;
                LoadSalesStop();
                break;
        }
    }

    /// <summary>
    /// Runs the primary action for whatever page ShowPage last stored in _current.
    /// </summary>
    private void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        // Dashboard has no case, so a click there does nothing; the button is collapsed on that
        // page anyway.
        switch (_current)
        {
            case Page.Companies: EditCompany(); break;
            // Pages whose button shows a "+ Yeni" label pass null to their edit method; Companies
            // calls EditCompany with no argument.
            case Page.Branches: EditBranch(null); break;
            case Page.Users: EditUser(null); break;
            case Page.TaxGroups: EditTaxGroup(null); break;
            case Page.Categories: EditCategory(null); break;
            case Page.Products: EditProduct(null); break;
            case Page.Warehouses: EditWarehouse(null); break;
            case Page.Customers: EditCustomer(null); break;
            case Page.CustomerGroups: AddCustomerGroup(); break;
            case Page.PriceLists: AddPriceList(); break;
            // true stops sales, and ActionButton2 passes false on the same page.
            case Page.SalesStop: SetSalesStopped(true); break;
            case Page.CodeSeries: EditCodeSeries(null); break;
            case Page.Zones: EditZone(null); break;
            case Page.Reyons: EditReyon(null); break;
            case Page.Banks: EditBank(null); break;
            case Page.BankAccounts: EditBankAccount(null); break;
            case Page.Pos: EditPos(null); break;
            case Page.CashRegisters: EditCashRegister(null); break;
            case Page.Kiosks: EditKiosk(null); break;
            case Page.MealVouchers: EditMealVoucher(null); break;
            case Page.MealVoucherAccounts: EditMealVoucherAccount(null); break;
            case Page.ResTags: EditResTag(null); break;
            case Page.Couriers: EditCourier(null); break;
            case Page.Projects: EditProject(null); break;
            case Page.Personnel: EditPersonnel(null); break;
            case Page.ExpenseTypes: EditExpenseType(null); break;
            case Page.CariHareket: AddCariHareket(); break;
            // Roles does not open an editor; it toggles the AI flag of the selected row.
            case Page.Roles: ToggleRoleAi(); break;
        }
    }

    // AI Hub (AI yetkisiyle kapılı).
    private void AiHub_Click(object sender, RoutedEventArgs e)
    {
        // Only Permissions.Ai is checked; system admins get no separate bypass here, unlike the
        // loyalty handlers.
        if (!Permissions.Ai) { Dialog.Warn("AI Hub için yetkiniz yok."); return; }
        new AiHubWindow { Owner = this }.ShowDialog();
    }

    // Seçili rol için AI yetkisini aç/kapa.
    private void ToggleRoleAi()
    {
        // The pattern match fails both when nothing is selected and when the selected item is not
        // a Role, and either case ends with a prompt.
        if (RolesGrid.SelectedItem is not Role r)
        {
            Dialog.Info("Önce bir rol seçin.");
            return;
        }
        try
        {
            // Sends the negated current flag, so a role with CanUseAi true is set to false, and
            // the reverse.
            _roleService.SetAiPermission(r.Id, !r.CanUseAi, Session.CurrentUserId);
            // The message treats r.CanUseAi as the value from before the toggle: if it was true,
            // the request turns it off and the message says KAPALI; if it was false, the message
            // says AÇIK.
            Dialog.Success(r.Name + " rolü AI yetkisi: " + (r.CanUseAi ? "KAPALI" : "AÇIK"));
            // Reloading refreshes the grid so the row shows the new flag; if SetAiPermission or
            // the message throws, the catch shows the error and the grid is not reloaded.
            LoadRoles();
        }
        catch (Exception ex) { Dialog.Error(ex.Message); }
    }

    /// <summary>
    /// Runs the secondary toolbar action; pages without a case here ignore the click, which matches
    /// ShowPage hiding the button on those pages.
    /// </summary>
    private void ActionButton2_Click(object sender, RoutedEventArgs e)
    {
        switch (_current)
        {
            case Page.Products:
                // A missing selection or a row of another type shows a prompt instead of opening
                // the editor.
                if (ProductsGrid.SelectedItem is Product p) EditProduct(p);
                else Dialog.Info("Düzenlemek için önce listeden bir ürün seçin.", "Ürün seçin");
                break;
            case Page.Categories:
                // A non-null ProductCategory is passed to EditCategory, unlike the null that
                // ActionButton_Click passes for a new category.
                if (CategoriesGrid.SelectedItem is ProductCategory c) EditCategory(c);
                else Dialog.Info("Düzenlemek için önce listeden bir kategori seçin.", "Kategori seçin");
                break;
            // false reopens sales for the selection, pairing with the true sent from
            // ActionButton_Click.
            case Page.SalesStop: SetSalesStopped(false); break;
        }
    }

    // --- Özet (Dashboard) ---
    private void LoadDashboard()
    {
        // The refresh is wrapped in Safe along with the label "Özet", like the company load below.
        Safe(() => BossDash.Refresh(), "Özet");
    }

    // --- Şirket ---
    private void LoadCompany()
    {
        // The lookup and the grid binding both run inside the delegate handed to Safe, with the
        // label "Şirket bilgileri".
        Safe(() =>
        {
            var c = _companyService.GetById(CompanyId);
            // The single company is wrapped in a one-element array so the grid can list it like
            // any other page; a null lookup sets ItemsSource to null, leaving the grid empty.
            CompaniesGrid.ItemsSource = c is null ? null : new[] { c };
        }, "Şirket bilgileri");
    }
}
