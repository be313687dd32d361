/*
 * Builds and serves the main window's quick-search menu and its navigation handlers.
 * BuildNavCatalog fills _navCatalog with the visible "Nav" radio buttons found by walking the
 * logical tree. It then adds screen entries whose license or permission gate passes at build time.
 * NavSearch_Changed filters that list as the user types, and ExecuteNavPick runs the chosen
 * entry's action. OpenSetupWizard assembles numbered setup steps whose record counts are computed
 * on demand; the remaining handlers switch the admin page through ShowPage or open a report,
 * document list or dekont window owned by this window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using SellaNor.Helpers;
using SellaNor.Licensing;
using SellaNor.Models;
using SellaNor.Services;
using Dialog = SellaNor.Helpers.Dialog;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using RadioButton = System.Windows.Controls.RadioButton;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace SellaNor
{
    public partial class MainWindow : Window
    {
        // ---- Global menü arama (sol üstteki kutu) ----
        private void BuildNavCatalog()
        {
            // Clearing first lets the catalog be rebuilt without duplicating entries, for example
            // after the user's permissions or the visible pages change.
            _navCatalog.Clear();
            // Yönetim sayfaları: görünen (kullanıcının gördüğü) tüm "◉ ..." RadioButton'lar
            foreach (var rb in FindRadios(NavRoot))
            {
                // Hidden nav buttons are skipped, so a page the user cannot see in the side menu
                // cannot be reached through search either.
                if (rb.Visibility != Visibility.Visible) continue;
                var rbb = rb;
                // The Go action unchecks and re-checks the button because WPF raises Checked only
                // on a change. Re-picking the page that is already selected would otherwise not
                // call ShowPage again. Icon and label fall back to "•" and an empty string when
                // Tag or Content is null.
                _navCatalog.Add(new NavSearchItem
                {
                    Icon = rbb.Tag?.ToString() ?? "•",
                    Label = rbb.Content?.ToString() ?? "",
                    Group = "Yönetim",
                    Go = () => { if (rbb.IsChecked == true) rbb.IsChecked = false; rbb.IsChecked = true; }   // ShowPage tetiklensin
                });
            }

            // İş ekranları / bunlara düşen işlemler. Lisans + yetki kapısı: gidemediğin
            // ekrana aramayla da gidemezsin
            var KITCHEN = Feature.KitchenDisplay;
            // These feature values are read once here and captured by the gate lambdas below;
            // HasFeature is evaluated inside each gate.
            var SELF = Feature.SelfOrder;
            var DELIVERY = Feature.DeliveryCourier;
            var PA = Feature.Announcements;
            var ADV = Feature.AdvancedReporting;
            // Each gate runs immediately inside NavLeaf, so an entry's presence reflects the
            // license and permissions at the moment the catalog is built, not when it is picked.
            NavLeaf("🍽", "POS / Adisyon (Masalar)", () => Permissions.Orders, () => Pos_Click(this, new()));
            NavLeaf("🍳", "Mutfak (KDS)", () => HasFeature(KITCHEN), () => Kds_Click(this, new()));
            NavLeaf("🖥", "KIOSK", () => HasFeature(SELF), () => new Views.KioskWindow().Show());
            NavLeaf("📦", "Paket / Take Away", () => Permissions.Orders, () => Paket_Click(this, new()));
            // The Kasa entry opens a cash-in dekont through OpenDekont, so it also needs an active
            // branch at pick time.
            NavLeaf("💰", "Kasa", () => Permissions.Cash, () => OpenDekont(Views.DekontKind.KasaGiris));
            NavLeaf("📊", "X / Z Rapor", () => Permissions.Reports, () => FicheReport_Click(this, new()));
            NavLeaf("🧾", "Vardiya Kapanışı", () => Permissions.Payment, () => ShiftClose_Click(this, new()));
            NavLeaf("↩", "İade", () => Permissions.Payment, () => Iade_Click(this, new()));
            // AI Hub needs both the Ai permission and the AiHub license feature; failing either
            // leaves it out of search.
            NavLeaf("🧠", "AI Hub", () => Permissions.Ai && HasFeature(Feature.AiHub), () => new Views.AiHubWindow().ShowDialog());

            bool admin = Session.IsSysAdmin;
            // Admin-only dekont entries still pass through OpenDekont, which separately requires
            // the Cash permission and an active branch before the window opens.
            NavAdmin("⬆", "Kasa Giriş Dekontu", () => OpenDekont(Views.DekontKind.KasaGiris));
            NavAdmin("⬇", "Kasa Çıkış Dekontu", () => OpenDekont(Views.DekontKind.KasaCikis));
            // NavFinance entries appear only when the Accounts feature is licensed; no per-user
            // permission is checked at build time.
            NavFinance("⬆", "Banka Giriş Dekontu", () => OpenDekont(Views.DekontKind.BankaGiris));
            NavFinance("⬇", "Banka Çıkış Dekontu", () => OpenDekont(Views.DekontKind.BankaCikis));
            NavFinance("⬆", "Kredi Kartı Tahsilat Evrağı", () => OpenDekont(Views.DekontKind.KartTahsilat));
            NavFinance("⬇", "Kredi Kartı Ödeme Evrağı", () => OpenDekont(Views.DekontKind.KartOdeme));
            NavFinance("🏦", "Banka Hareketleri", () => new Views.BankaWindow().ShowDialog());
            NavFinance("💳", "POS / Kredi Kartı Hareketleri", () => new Views.PosWindow().ShowDialog());
            NavFinance("🧾", "Çek / Senet Portföyü", () => new Views.CekSenetWindow().ShowDialog());
            NavFinance("📆", "Çek / Senet Vade Takibi", () => new Views.CekVadeWindow().ShowDialog());
            // The report window receives a builder delegate plus a date-range filter option, and
            // invokes the builder with the filter the user chooses.
            NavFinance("⏰", "Vadesi Yaklaşan Çek/Senet", () => { new Views.ReportWindow("Vadesi Yaklaşan Çek/Senet", ReportFilterOptions.DateRange, f => ReportBuilders.VadeUyari(f)) { Owner = this }.ShowDialog(); });
            NavFinance("📒", "Nakit Kasa Ekstresi", () => new Views.ExtractWindow(Views.ExtractSource.Cash).ShowDialog());
            NavFinance("📒", "Banka Hesap Ekstresi", () => new Views.ExtractWindow(Views.ExtractSource.Bank).ShowDialog());
            NavFinance("📒", "POS Hareket Ekstresi", () => new Views.ExtractWindow(Views.ExtractSource.Pos).ShowDialog());
            NavFinance("📒", "Yemek Çeki Ekstresi", () => new Views.ExtractWindow(Views.ExtractSource.MealVoucher).ShowDialog());
            NavFinance("🎫", "Yemek Çeki Çıkışı (Satış Faturası)", () => new Views.YemekCekiCikisWindow().ShowDialog());
            NavLeaf("🎁", "Hediye Çekleri (sat / iptal / ekstre)", () => Permissions.Cash, () => new Views.GiftCardWindow().ShowDialog());
            // Both loyalty entries depend only on the Loyalty feature, not on a user permission.
            NavLeaf("⭐", "Sadakat Ayarları (puan oranları)", () => HasFeature(Feature.Loyalty), () => new Views.LoyaltySettingsWindow().ShowDialog());
            NavLeaf("⭐", "Puan / Sadakat Raporu (yükümlülük / bakiye / ekstre)", () => HasFeature(Feature.Loyalty), () => new Views.LoyaltyReportWindow().ShowDialog());
            NavLeaf("💳", "Ödeme Yöntemi Kırılımı (tahsilat raporu)", () => Permissions.Cash, () => new Views.PaymentBreakdownWindow().ShowDialog());
            NavFinance("📄", "Cari Hesap Ekstresi", () => CariEkstre_Click(this, new()));
            // NavSub entries are gated on the Report feature.
            NavSub("📑", "Fiş / Adisyon Raporu", () => new Views.FicheReportWindow().ShowDialog());
            NavSub("📅", "Z Raporları Listesi", () => new Views.ZReportListWindow().ShowDialog());
            NavSub("🪑", "Masa Raporları (anlık + geçmiş)", () => new Views.MasaRaporWindow().ShowDialog());
            NavSub("💰", "KIOSK Kasa Paneli", () => new Views.KioskDashboardWindow().ShowDialog());
            NavAdmin("🚀", "Kurulum Sihirbazı (adım adım hızlı kurulum)", () => OpenSetupWizard());
            NavAdmin("📋", "Restoran Tanımları (tüm tanımlar)", () => new Views.RestaurantWizardWindow().ShowDialog());
            NavAdmin("🔐", "Lisans (paket / yükselt / talep anahtarı)", () => new Views.LicenseWindow().ShowDialog());
            // The prompt text depends on whether AppSettings.ApiUrl is empty. The server window is
            // created before the prompt, and its owner is set just before it is shown modally.
            NavAdmin("📱", "Mobil Sunucu (adres + QR + başlat/durdur)", () => { var w = new Views.MobileServerWindow(); var o = MessageBox.Show(string.IsNullOrEmpty(SellaNor.Services.AppSettings.ApiUrl) ? "Site sunucusu tanımlı değil — Ayarlar'dan 'Site sunucu adresi'ni girin. Yine de bu makinede sunucu başlatılacak.\n\nDevam edilsin mi?" : "Bu makinede uygulama sunucusu başlatılacak (site hosting varsa canlı adresleri tanıtılır).", "Mobil Sunucu", MessageBoxButton.OK, MessageBoxImage.Information); if (o == MessageBoxResult.Cancel) return; w.Owner = this; w.ShowDialog(); });
            // Reyon routing is gated by CanEditReyon rather than a license feature.
            NavLeaf("🔀", "Reyon Yönlendirme (Mutfak/Bar)", () => CanEditReyon(), () => { var w = new Views.ReyonRouteMatrixWindow { Owner = this }; w.ShowDialog(); });
            // Invoice lists reuse OpenDocList with the document type selecting which list the
            // window shows.
            NavFinance("📄", "Satış Faturaları", () => OpenDocList(DocType.SatisFatura));
            NavFinance("📄", "Alış Faturaları", () => OpenDocList(DocType.AlisFatura));
        }

        /// <summary>Adds a search entry only when its gate lets the user reach that screen.</summary>
        private void NavLeaf(string icon, string label, Func<bool> gate, Action go)
        {
            // The gate is evaluated exactly once, at registration; a false gate means the entry is
            // never added and cannot be found by search. Entries added here are grouped as
            // "Ekran", apart from the page entries in "Yönetim".
            if (gate()) _navCatalog.Add(new NavSearchItem { Icon = icon, Label = label, Group = "Ekran", Go = go });
        }

        /// <summary>
        /// Gate helpers: admin entries require a system administrator session.
        /// </summary>
        private void NavAdmin(string icon, string label, Action go) => NavLeaf(icon, label, () => Session.IsSysAdmin, go);
        /// <summary>
        /// Finance entries require the Accounts feature.
        /// </summary>
        private void NavFinance(string icon, string label, Action go) => NavLeaf(icon, label, () => HasFeature(Feature.Accounts), go);
        /// <summary>
        /// Report sub-screens require the Report feature.
        /// </summary>
        private void NavSub(string icon, string label, Action go) => NavLeaf(icon, label, () => HasFeature(Feature.Report), go);

        /// <summary>Record count for a setup step; a failing query counts as 0.</summary>
        private static int Count(Func<int> count)
        {
            // Any exception from the query is swallowed, so one failing table does not stop the
            // wizard from listing the other steps.
            try { return count(); }
            catch { return 0; }
        }

        /// <summary>
        /// Recursive depth-first walk of the logical tree; only radio buttons whose GroupName is
        /// "Nav" are yielded, in tree order.
        /// </summary>
        private static IEnumerable<RadioButton> FindRadios(DependencyObject root)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is RadioButton rb && rb.GroupName == "Nav") yield return rb;
                // Non-DependencyObject children such as string content are skipped. A matching
                // radio button is still descended into, so nested nav buttons are found as well.
                if (child is DependencyObject d)
                {
                    foreach (var inner in FindRadios(d)) yield return inner;
                }
            }
        }

        internal static string SearchNorm(string s)
            => s.ToLowerInvariant().Replace("i\u0307", "i").Replace('İ', 'i').Replace('ı', 'i').Replace('î', 'i');

        private void NavSearch_Changed(object sender, TextChangedEventArgs e)
        {
            // An empty or all-space query closes the popup and shows nothing.
            var q = NavSearchBox.Text.Trim();
            if (q.Length == 0) { NavSearchPopup.IsOpen = false; return; }
            // The query is split on spaces into tokens; each token must appear somewhere in the
            // normalized label, in any order. For example "banka dekont" matches both "Banka Giriş
            // Dekontu" and "Banka Çıkış Dekontu", but not "Banka Hareketleri".
            var tokens = SearchNorm(q).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Labels are normalized on every keystroke, and results are capped at 40 in catalog
            // order.
            var hits = _navCatalog.Where(i => tokens.All(t => SearchNorm(i.Label).Contains(t))).Take(40).ToList();
            NavSearchList.ItemsSource = hits;
            // Preselecting the first hit lets Enter in the text box open the top match without
            // touching the list.
            if (hits.Count > 0) NavSearchList.SelectedIndex = 0;
            // The popup stays closed when nothing matches, so Down and Enter have no list to act
            // on.
            NavSearchPopup.IsOpen = hits.Count > 0;
        }

        private void NavSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter picks the current selection even while focus is still in the text box. Handled
            // stops the key from reaching other handlers.
            if (e.Key == Key.Enter) { ExecuteNavPick(); e.Handled = true; return; }
            // Down moves focus into the result list only while it is showing, so arrow keys then
            // move the selection.
            if (e.Key == Key.Down && NavSearchPopup.IsOpen) { NavSearchList.Focus(); e.Handled = true; return; }
            // Escape only closes the popup; the typed text remains.
            if (e.Key == Key.Escape) NavSearchPopup.IsOpen = false;
        }

        private void NavSearchList_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter inside the list runs the selected entry, matching the text box behaviour.
            if (e.Key == Key.Enter) { ExecuteNavPick(); e.Handled = true; }
        }

        /// <summary>
        /// Mouse pick runs whatever item the click selected.
        /// </summary>
        private void NavSearch_Pick(object sender, MouseButtonEventArgs e) => ExecuteNavPick();

        private void ExecuteNavPick()
        {
            // With no selected entry, for example an empty list, nothing happens.
            if (NavSearchList.SelectedItem is not NavSearchItem item) return;
            // The popup is closed and the box cleared before Go runs, since Go often opens a modal
            // window. Clearing the text also re-enters NavSearch_Changed with an empty query,
            // which keeps the popup closed.
            NavSearchPopup.IsOpen = false;
            NavSearchBox.Text = "";
            // Exceptions thrown by the entry's action are shown as an error dialog instead of
            // escaping the event handler.
            try { item.Go(); }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        /// <summary>
        /// Each page radio button's Checked handler maps one-to-one to a ShowPage value.
        /// </summary>
        private void NavDashboard_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Dashboard);
        private void NavCompanies_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Companies);
        private void NavBranches_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Branches);
        private void NavUsers_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Users);
        private void NavRoles_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Roles);
        private void NavTax_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.TaxGroups);
        private void NavCategories_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Categories);
        private void NavProducts_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Products);
        private void NavWarehouses_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Warehouses);
        private void NavCustomers_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Customers);
        private void NavCustomerGroups_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.CustomerGroups);
        private void NavPriceLists_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.PriceLists);
        private void NavSalesStop_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.SalesStop);
        private void NavCodeSeries_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.CodeSeries);
        private void NavZones_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Zones);
        private void NavReyons_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Reyons);
        /// <summary>
        /// Opens the routing matrix modally, owned by this window; the setup wizard's routing step
        /// reuses this handler.
        /// </summary>
        private void ReyonRoute_Click(object sender, RoutedEventArgs e) => new Views.ReyonRouteMatrixWindow { Owner = this }.ShowDialog();
        private void SetupWizard_Click(object sender, RoutedEventArgs e) => OpenSetupWizard();
        private void RestaurantWizard_Click(object sender, RoutedEventArgs e) => new Views.RestaurantWizardWindow { Owner = this }.ShowDialog();

        // ---- Restoran Kurulum Sihirbazı ----
        private void OpenSetupWizard()
        {
            // Falls back to 0 when no company is selected.
            int companyId = Session.CurrentCompany?.Id ?? 0;
            var steps = new List<Views.SetupStepVM>();
            // Step counter shared by the local SetupStep; steps are numbered 1, 2, 3… in the order
            // the calls below appear.
            int n = 0;
            // Numbers the step and shows its record count, e.g. "3 şube"; a count of 0 leaves the
            // step undone.
            void SetupStep(string icon, string title, string desc, Func<int> count, string unit, Action open)
                => steps.Add(new Views.SetupStepVM
                {
                    No = ++n, Icon = icon, Title = title, Desc = desc, OpenAction = open,
                    StatusFunc = () => { int c = count(); return (c, c > 0 ? $"{c} {unit}" : "Henüz tanımlı değil"); }
                });
            // Each count lambda is stored, not run. StatusFunc calls it each time it is invoked,
            // so a step's status reflects records added after the wizard opened. For example, 3
            // companies gives (3, "3 şirket"), and 0 gives (0, "Henüz tanımlı değil").
            SetupStep("🏢", "Şirket Bilgileri", "Şirket adı, logo, vergi bilgileri. (Sistem zaten bir şirketle açılır.)",
                () => Count(() => new CompanyService().GetAll().Count), "şirket", () => { EditCompany(); });
            // Without a current company the branch count is 0 and no query runs, so the step shows
            // as undone.
            SetupStep("🏪", "Şubeler", "Restoranın şubelerini tanımlayın. Her şubenin kendi lokasyon/kasa/POS'u olur.",
                () => Session.CurrentCompany is { } cc ? Count(() => new BranchService().GetByCompany(cc.Id).Count) : 0,
                "şube", () => EditBranch(null));
            SetupStep("📍", "Lokasyonlar", "Her şubede Salon, Bahçe, Bar gibi lokasyonlar (zone).",
                () => Count(() => new ZoneService().GetAll(false).Count), "lokasyon", () => EditZone(null));
            SetupStep("🍳", "Reyonlar (Mutfak/Bar)", "Her lokasyona mutfak/bar reyonu + yazıcısı. Mutfak fişi reyonun yazıcısından çıkar.",
                () => Count(() => new ReyonService().GetAll(false).Count), "reyon", () => EditReyon(null));
            SetupStep("🔀", "Reyon Yönlendirme", "Lokasyon + Kategori → hangi reyona düşsün? (Beach'ten bira → Beach Bar gibi.)",
                () => Count(() => new ReyonRouteService().GetAll(false).Count), "kural", () => ReyonRoute_Click(this, new()));
            // Table count sums tables over every zone, one query per zone; for example zones with
            // 5 and 7 tables give "12 masa". If any zone query throws, the whole step counts as 0.
            SetupStep("🪑", "Masa Planı", "Lokasyonlara masaları yerleştirin (sürükle-bırak plan).",
                () => Count(() => new ZoneService().GetAll(false).Sum(z => new TableService().GetByZone(z.Id, false).Count)), "masa", () => Layout_Click(this, new()));
            SetupStep("％", "KDV Grupları", "Satış/alış KDV oranları. Ürün fiyatlarında kullanılır.",
                () => Count(() => new TaxGroupService().GetAll(false).Count), "KDV grubu", () => EditTaxGroup(null));
            SetupStep("📂", "Kategoriler", "Ürün kategorileri (İçecek, Yemek, Tatlı…). Reyon yönlendirme bunlara göre çalışır.",
                () => Count(() => new ProductCategoryService().GetAll(false).Count), "kategori", () => EditCategory(null));
            SetupStep("🏬", "Depolar", "Stok depoları (şube bazlı). Ürün stokları burada tutulur.",
                () => Count(() => new WarehouseService().GetAll(false).Count), "depo", () => EditWarehouse(null));
            SetupStep("🍔", "Ürünler & Fiyatlar", "Ürünleri, birim/KDV/fiyatlarını tanımlayın. (Birim/KDV/kategori '+' ile hızlı eklenir.)",
                () => Count(() => new ProductService().GetAll(false).Count), "ürün", () => EditProduct(null));
            // Bank accounts, cash registers and POS devices open their own editors.
            SetupStep("🏦", "Bankalar & Hesaplar", "Banka ve banka hesapları. Tahsilat/ödeme dekontlarında kullanılır.",
                () => Count(() => new BankAccountService().GetAll(false).Count), "banka hesabı", () => EditBankAccount(null));
            SetupStep("💵", "Kasalar", "Nakit kasalar (şube/KIOSK kapsamlı). Ödeme ve dekontlarda kullanılır.",
                () => Count(() => new CashRegisterService().GetAll(false).Count), "kasa", () => EditCashRegister(null));
            SetupStep("💳", "Kredi Kartı POS", "POS cihazları. Kart tahsilatlarında kullanılır.",
                () => Count(() => new PosService().GetAll(false).Count), "POS", () => EditPos(null));
            SetupStep("🎫", "Yemek Çek Hesapları", "Yemek çeki firmaları/hesapları (Multinet, Sodexo…).",
                () => Count(() => new MealVoucherAccountService().GetAll(false).Count), "hesap", () => EditMealVoucherAccount(null));
            SetupStep("🖥", "KIOSK'lar (+ Fiş Yazıcısı)", "Her terminalin KIOSK tanımı + hesap/fiş yazıcısı. (KIOSKNO appsettings.json'dan gelir.)",
                () => Count(() => new KioskService().GetAll(false).Count), "KIOSK", () => EditKiosk(null));
            // The Roles step opens by checking the Roles nav button, which switches the main
            // window's page instead of opening an editor dialog.
            SetupStep("🛡", "Roller", "Yetki rolleri (SysAdmin, Garson, Kasiyer, Mutfak, İade, Z_Rapor…).",
                () => Count(() => new RoleService().GetAll(false).Count), "rol", () => NavRoles.IsChecked = true);
            SetupStep("👤", "Kullanıcılar", "Personel girişleri + rolleri. Çoklu rol verilebilir.",
                () => Count(() => new UserService().GetAll().Count), "kullanıcı", () => EditUser(null));
            SetupStep("🧾", "Cariler (Müşteriler)", "Müşteri/tedarikçi cari kartları. Adisyon/fatura/dekontlarda kullanılır.",
                () => Count(() => new CustomerService().GetAll(false).Count), "cari", () => EditCustomer(null));
            // The wizard is shown modelessly, so the user can keep working in the main window
            // while it is open.
            new Views.SetupWizardWindow(steps) { Owner = this }.Show();
        }

        /// <summary>
        /// More page handlers, again one ShowPage value per nav button.
        /// </summary>
        private void NavBanks_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Banks);
        private void NavKiosks_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Kiosks);
        private void NavBankAccounts_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.BankAccounts);
        private void NavPos_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Pos);
        private void NavCashRegisters_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.CashRegisters);
        private void NavMealVouchers_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.MealVouchers);
        private void NavMealVoucherAccounts_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.MealVoucherAccounts);
        private void NavResTags_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.ResTags);
        private void NavCouriers_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Couriers);
        private void NavProjects_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Projects);
        private void NavPersonnel_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.Personnel);
        private void NavExpenseTypes_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.ExpenseTypes);
        private void NavCariHareket_Checked(object sender, RoutedEventArgs e) => ShowPage(Page.CariHareket);

        // ---------------- Cari rapor / Carilerime ----------------
        private void CariEkstre_Click(object sender, RoutedEventArgs e)
            => new Views.ReportWindow("Cari Hesap Ekstresi", ReportFilterOptions.Customer | ReportFilterOptions.DateRange | ReportFilterOptions.Branch, f => ReportBuilders.CariEkstre(f)) { Owner = this }.ShowDialog();
        /// <summary>
        /// Balance list takes only a date-range filter, unlike the statement, which also filters by
        /// customer and branch.
        /// </summary>
        private void CariBakiye_Click(object sender, RoutedEventArgs e)
            => new Views.ReportWindow("Cari Bakiye Listesi", ReportFilterOptions.DateRange, f => ReportBuilders.CariBakiye(f)) { Owner = this }.ShowDialog();

        // ---------------- Stok sayfaları ----------------
        private void OpenDocList(DocType t) => new Views.DocumentListWindow(t) { Owner = this }.ShowDialog();
        /// <summary>
        /// Stock documents share OpenDocList; the DocType chooses which list opens.
        /// </summary>
        private void SalesOrder_Click(object sender, RoutedEventArgs e) => OpenDocList(DocType.SatisSiparis);
        private void PurchaseOrder_Click(object sender, RoutedEventArgs e) => OpenDocList(DocType.AlisSiparis);
        private void SalesWaybill_Click(object sender, RoutedEventArgs e) => OpenDocList(DocType.SatisIrsaliye);
        private void PurchaseWaybill_Click(object sender, RoutedEventArgs e) => OpenDocList(DocType.AlisIrsaliye);
        /// <summary>
        /// The unbilled waybills report is a filtered report, not a document list.
        /// </summary>
        private void Unbilled_Click(object sender, RoutedEventArgs e)
            => new Views.ReportWindow("Faturalanmamış İrsaliyeler", ReportFilterOptions.DateRange, f => ReportBuilders.FaturalanmamisIrsaliye(f)) { Owner = this }.ShowDialog();
        private void Transfer_Click2(object sender, RoutedEventArgs e) => OpenDocList(DocType.DepoTransfer);
        private void Count_Click(object sender, RoutedEventArgs e) => OpenDocList(DocType.Sayim);
        private void Fire_Click(object sender, RoutedEventArgs e) => OpenDocList(DocType.Fire);
        /// <summary>
        /// Expenses use their own list window instead of OpenDocList.
        /// </summary>
        private void Gider_Click(object sender, RoutedEventArgs e) => new Views.GiderListWindow { Owner = this }.ShowDialog();
        private void OrderHistory_Click(object sender, RoutedEventArgs e)
        {
            // Order tracking needs an active branch; without one the user gets a notice and no
            // window opens.
            if (Session.CurrentBranch == null) { Dialog.Info("Sipariş izleme için aktif şube gerekir.", "Uyarı"); return; }
            new Views.OrderListWindow { Owner = this }.ShowDialog();
        }
        /// <summary>
        /// Stock quantity filters by warehouse. Stock movement combines a text search with a date
        /// range.
        /// </summary>
        private void StockQty_Click(object sender, RoutedEventArgs e) => new Views.ReportWindow("Stok Miktar Raporu", ReportFilterOptions.Warehouse, f => ReportBuilders.StokMiktar(f)) { Owner = this }.ShowDialog();
        private void StockMove_Click(object sender, RoutedEventArgs e) => new Views.ReportWindow("Stok Hareket Raporu", ReportFilterOptions.Search | ReportFilterOptions.DateRange, f => ReportBuilders.StokHareket(f)) { Owner = this }.ShowDialog();

        /// <summary>
        /// Report openers are all modal and owned by this window.
        /// </summary>
        private void ExpenseReport_Click(object sender, RoutedEventArgs e) => new Views.ReportWindow("Gider Raporu", ReportFilterOptions.DateRange, f => ReportBuilders.Giderler(f)) { Owner = this }.ShowDialog();
        private void FicheReport_Click(object sender, RoutedEventArgs e) => new Views.FicheReportWindow { Owner = this }.ShowDialog();
        private void ZReportList_Click(object sender, RoutedEventArgs e) => new Views.ZReportListWindow { Owner = this }.ShowDialog();
        private void MasaRapor_Click(object sender, RoutedEventArgs e) => new Views.MasaRaporWindow { Owner = this }.ShowDialog();
        private void KioskDashboard_Click(object sender, RoutedEventArgs e) => new Views.KioskDashboardWindow { Owner = this }.ShowDialog();

        // ---------------- Fatura ----------------
        private void SalesInvoice_Click(object sender, RoutedEventArgs e) => OpenDocList(DocType.SatisFatura);
        /// <summary>
        /// Invoice and return lists go through the same document list window.
        /// </summary>
        private void PurchaseInvoice_Click(object sender, RoutedEventArgs e) => OpenDocList(DocType.AlisFatura);
        private void SalesReturn_Click(object sender, RoutedEventArgs e) => OpenDocList(DocType.SatisIadeFatura);
        private void PurchaseReturn_Click(object sender, RoutedEventArgs e) => OpenDocList(DocType.AlisIadeFatura);
        private void Banka_Click(object sender, RoutedEventArgs e)
        {
            new Views.BankaWindow { Owner = this }.ShowDialog();
        }

        private void OpenDekont(Views.DekontKind k)
        {
            // Checks run in order: the Cash permission first, then an active branch. A user
            // lacking both sees only the permission warning.
            if (!Permissions.Cash) { Dialog.Warn("Dekont işlemi için yetkiniz yok.", "Uyarı"); return; }
            if (Session.CurrentBranch == null) { Dialog.Info("Dekont için aktif bir şube gerekir.", "Uyarı"); return; }
            // The DekontKind value decides which kind of receipt the window records.
            new Views.DekontWindow(k) { Owner = this }.ShowDialog();
        }
        /// <summary>
        /// Menu handlers for each dekont kind, all passing through the checks in OpenDekont.
        /// </summary>
        private void KasaGirisDekont_Click(object sender, RoutedEventArgs e) => OpenDekont(Views.DekontKind.KasaGiris);
        private void KasaCikisDekont_Click(object sender, RoutedEventArgs e) => OpenDekont(Views.DekontKind.KasaCikis);
        private void BankaGirisDekont_Click(object sender, RoutedEventArgs e) => OpenDekont(Views.DekontKind.BankaGiris);
        private void BankaCikisDekont_Click(object sender, RoutedEventArgs e) => OpenDekont(Views.DekontKind.BankaCikis);
        private void KartTahsilatDekont_Click(object sender, RoutedEventArgs e) => OpenDekont(Views.DekontKind.KartTahsilat);
        private void KartOdemeDekont_Click(object sender, RoutedEventArgs e) => OpenDekont(Views.DekontKind.KartOdeme);
        /// <summary>
        /// Bank balances take no filter options.
        /// </summary>
        private void BankaBakiye_Click(object sender, RoutedEventArgs e)
            => new Views.ReportWindow("Banka Hesap Bakiyeleri", ReportFilterOptions.None, f => ReportBuilders.BankaBakiye(f)) { Owner = this }.ShowDialog();
        /// <summary>
        /// POS, cheque/note portfolio and due-date screens open modally with this window as owner.
        /// </summary>
        private void PosHareket_Click(object sender, RoutedEventArgs e) => new Views.PosWindow { Owner = this }.ShowDialog();
        private void CekSenet_Click(object sender, RoutedEventArgs e) => new Views.CekSenetWindow { Owner = this }.ShowDialog();
        private void CekVade_Click(object sender, RoutedEventArgs e) => new Views.CekVadeWindow { Owner = this }.ShowDialog();
    }
}
