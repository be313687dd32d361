/*
 * A ten-step setup wizard for a restaurant company. It walks the user through an optional sector
 * preset, branches, zones, kitchen/bar reyons, category-to-reyon routing, tables, categories,
 * products and finance defaults, then shows a summary. Each step is a builder method that
 * constructs its UI from fresh service queries. Every action button writes through the services
 * and then calls ShowStep(_index) to rebuild the current step, so the lists on screen reflect what
 * was just saved. The chosen SectorPreset is kept in _sector and pre-fills the zone, category and
 * product steps. Moving between steps saves nothing by itself.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

public partial class RestaurantWizardWindow : Window
{
    /// <summary>
    /// Turkish culture used for lower-casing and decimal parsing. Under it 'İ' lower-cases to 'i'
    /// and 'I' to 'ı', so "İçecekler".ToLower(Tr) yields "içecekler", which the drink-word and
    /// "adet"/"bar"/"mutfak" checks rely on.
    /// </summary>
    private static readonly CultureInfo Tr = new("tr-TR");
    /// <summary>
    /// Falls back to 0 when no company is in the session. Branch queries and creation then run
    /// against company id 0.
    /// </summary>
    private readonly int _companyId;
    /// <summary>
    /// Index of the step currently shown. It is only written through ShowStep, which clamps it into
    /// the valid range.
    /// </summary>
    private int _index;

    // Sektör önerileri (ön-doldurma) — kullanıcı seçer, kendi alanları önerilerle dolar.
    public class SectorPreset
    {
        /// <summary>
        /// Display data for the sector picker card: the icon is shown large and the name is used to
        /// detect the selected card.
        /// </summary>
        public string Icon = "", Name = "";
        /// <summary>
        /// Zone names that replace CommonZones in the zone step when this preset is selected.
        /// </summary>
        public string[] Zones = Array.Empty<string>();
        /// <summary>
        /// Category names that replace CommonCats in the category step. The first four are also
        /// listed on the picker card.
        /// </summary>
        public string[] Categories = Array.Empty<string>();
        /// <summary>
        /// Suggested products keyed by category name. The product step matches the key against the
        /// selected category's text, ignoring case. Not every category has an entry: for the café
        /// preset, "Atıştırmalıklar" has none, so choosing it leaves the product box unchanged.
        /// </summary>
        public Dictionary<string, (string Name, decimal Price)[]> Products = new();
    }
    /// <summary>
    /// Built-in sector presets, shown as cards in the first step. Selecting one stores the instance
    /// in _sector. Products entries only use names that also appear in the same preset's
    /// Categories.
    /// </summary>
    private static readonly List<SectorPreset> Sectors = new()
    {
        new SectorPreset { Icon = "☕", Name = "Kafe", Zones = new[] { "Salon", "Bahçe" },
            Categories = new[] { "Kahveler", "Soğuk İçecekler", "Tatlılar", "Atıştırmalıklar", "Sandviçler" },
            Products = new() {
                ["Kahveler"] = new[] { ("Espresso", 40m), ("Latte", 55m), ("Cappuccino", 55m), ("Türk Kahvesi", 35m), ("Filtre Kahve", 45m) },
                ["Soğuk İçecekler"] = new[] { ("Limonata", 45m), ("Ice Latte", 60m), ("Milkshake", 70m), ("Soda", 20m) },
                ["Tatlılar"] = new[] { ("Cheesecake", 90m), ("Brownie", 80m), ("San Sebastian", 95m) },
                ["Sandviçler"] = new[] { ("Club Sandviç", 120m), ("Tost", 70m) } } },
        new SectorPreset { Icon = "🍽️", Name = "Restoran", Zones = new[] { "Salon", "Bahçe", "Teras" },
            Categories = new[] { "Çorbalar", "Başlangıçlar", "Salatalar", "Ana Yemekler", "Izgaralar", "Tatlılar", "İçecekler" },
            Products = new() {
                ["Çorbalar"] = new[] { ("Mercimek Çorbası", 55m), ("Ezogelin", 55m) },
                ["Ana Yemekler"] = new[] { ("Karışık Izgara", 280m), ("Tavuk Sote", 180m), ("Mantı", 160m) },
                ["Izgaralar"] = new[] { ("Adana Kebap", 240m), ("Köfte", 200m), ("Tavuk Şiş", 190m) },
                ["İçecekler"] = new[] { ("Kola", 45m), ("Ayran", 25m), ("Su", 10m) },
                ["Tatlılar"] = new[] { ("Künefe", 120m), ("Sütlaç", 70m) } } },
        new SectorPreset { Icon = "🍔", Name = "Fast Food", Zones = new[] { "Salon", "Self-Servis" },
            Categories = new[] { "Burgerler", "Menüler", "Patates & Atıştırmalık", "İçecekler", "Tatlılar" },
            Products = new() {
                ["Burgerler"] = new[] { ("Cheeseburger", 150m), ("Double Burger", 210m), ("Tavuk Burger", 140m) },
                ["Menüler"] = new[] { ("Burger Menü", 210m), ("Tavuk Menü", 190m) },
                ["Patates & Atıştırmalık"] = new[] { ("Patates", 60m), ("Soğan Halkası", 70m), ("Nugget", 90m) },
                ["İçecekler"] = new[] { ("Kola", 45m), ("Ayran", 25m) } } },
        new SectorPreset { Icon = "🍕", Name = "Pizza / İtalyan", Zones = new[] { "Salon", "Bahçe" },
            Categories = new[] { "Pizzalar", "Makarnalar", "Salatalar", "İçecekler", "Tatlılar" },
            Products = new() {
                ["Pizzalar"] = new[] { ("Margherita", 170m), ("Karışık", 210m), ("Sucuklu", 190m) },
                ["Makarnalar"] = new[] { ("Bolonez", 160m), ("Alfredo", 170m) },
                ["İçecekler"] = new[] { ("Kola", 45m), ("Su", 10m) } } },
        new SectorPreset { Icon = "🍺", Name = "Bar / Beach Club", Zones = new[] { "Plaj", "Havuz Başı", "Bar", "Teras" },
            Categories = new[] { "Biralar", "Kokteyller", "Alkollü İçecekler", "Soğuk İçecekler", "Atıştırmalıklar" },
            Products = new() {
                ["Biralar"] = new[] { ("Efes", 80m), ("Tuborg", 80m), ("Bomonti", 90m) },
                ["Kokteyller"] = new[] { ("Mojito", 180m), ("Margarita", 190m), ("Negroni", 200m) },
                ["Alkollü İçecekler"] = new[] { ("Rakı (tek)", 150m), ("Viski (tek)", 200m), ("Şarap (kadeh)", 160m) },
                ["Atıştırmalıklar"] = new[] { ("Patates", 60m), ("Sosis Tabağı", 140m), ("Meze Tabağı", 180m) } } },
        new SectorPreset { Icon = "🥙", Name = "Kebap / Döner", Zones = new[] { "Salon", "Bahçe" },
            Categories = new[] { "Dönerler", "Kebaplar", "Pideler", "Lahmacun", "Çorbalar", "İçecekler", "Tatlılar" },
            Products = new() {
                ["Dönerler"] = new[] { ("Et Döner Porsiyon", 220m), ("Tavuk Döner Porsiyon", 170m), ("Dürüm", 110m) },
                ["Kebaplar"] = new[] { ("Adana", 240m), ("Urfa", 240m), ("Beyti", 260m) },
                ["Pideler"] = new[] { ("Kıymalı Pide", 140m), ("Kaşarlı Pide", 150m) },
                ["Lahmacun"] = new[] { ("Lahmacun", 60m) },
                ["İçecekler"] = new[] { ("Ayran", 25m), ("Şalgam", 30m), ("Kola", 45m) } } },
        new SectorPreset { Icon = "🐟", Name = "Balık / Meyhane", Zones = new[] { "Salon", "Teras" },
            Categories = new[] { "Soğuk Mezeler", "Ara Sıcaklar", "Balıklar", "Salatalar", "İçkiler" },
            Products = new() {
                ["Soğuk Mezeler"] = new[] { ("Haydari", 70m), ("Acılı Ezme", 70m), ("Patlıcan Salata", 80m) },
                ["Ara Sıcaklar"] = new[] { ("Kalamar", 180m), ("Sigara Böreği", 90m) },
                ["Balıklar"] = new[] { ("Levrek", 320m), ("Çupra", 320m), ("Hamsi Tava", 180m) },
                ["İçkiler"] = new[] { ("Rakı (tek)", 150m), ("Şarap (kadeh)", 160m) } } },
        new SectorPreset { Icon = "🍰", Name = "Pastane / Fırın", Zones = new[] { "Salon" },
            Categories = new[] { "Pastalar", "Kurabiyeler", "Ekmek & Poğaça", "İçecekler" },
            Products = new() {
                ["Pastalar"] = new[] { ("Yaş Pasta (dilim)", 90m), ("Profiterol", 85m) },
                ["Ekmek & Poğaça"] = new[] { ("Poğaça", 25m), ("Açma", 25m), ("Simit", 15m) },
                ["İçecekler"] = new[] { ("Çay", 15m), ("Türk Kahvesi", 35m) } } }
    };

    // Yaygın Türk bankaları + yemek çeki/kart şirketleri (toplu ekleme için).
    private static readonly string[] TurkBanks = {
        "Ziraat Bankası", "Türkiye İş Bankası", "Garanti BBVA", "Yapı Kredi", "Akbank",
        "Halkbank", "VakıfBank", "QNB", "DenizBank", "TEB", "ING", "HSBC",
        "Şekerbank", "Fibabanka", "Odeabank", "Albaraka Türk", "Kuveyt Türk",
        "Türkiye Finans", "Ziraat Katılım", "Vakıf Katılım", "Enpara"
    };
    /// <summary>
    /// Meal-voucher company names offered in the finance step. Names already stored, compared in
    /// Turkish lower case, are left out of the checkbox list.
    /// </summary>
    private static readonly string[] VoucherCos = {
        "Multinet Up", "Sodexo (Pluxee)", "Edenred (Ticket)", "SetCard",
        "Metropol", "Smart", "Paye", "Winwin", "Tokenflex"
    };

    /// <summary>
    /// The constructor wires up the step table. The first step is shown only once the window has
    /// loaded.
    /// </summary>
    public RestaurantWizardWindow()
    {
        InitializeComponent();
        // Read once here, so a company change in the session while the wizard is open is not
        // picked up by _companyId.
        _companyId = Session.CurrentCompany?.Id ?? 0;
        // Assigned in the constructor rather than at the field declaration because the tuples hold
        // instance method groups (BuildSector, …), which a C# field initializer cannot reference.
        // Order here is the order of the wizard and of the rail.
        _steps = new (string, string, Func<UIElement>)[]
        {
            ("Sektör", "İşletme tipinizi seçin — kategori, ürün, lokasyon ve reyon önerileri buna göre hazır gelir. (Atlayabilirsiniz.)", BuildSector),
            ("Şubeler", "Restoranın şubelerini tanımlayın. Tek şube de olabilir. Toplu ekleyebilir ya da atlayabilirsiniz.", BuildBranches),
            ("Lokasyonlar", "Her şubede Salon, Bahçe, Teras, Bar gibi lokasyonlar. Yaygın olanları seçip topluca ekleyin.", BuildZones),
            ("Reyonlar (Mutfak/Bar)", "Her lokasyona mutfak/bar reyonu. 'Mutfak + Bar' otomatik oluşturulur; yazıcıyı sonra atarsınız.", BuildReyons),
            ("Reyon Yönlendirme", "Kategori hangi reyona düşsün? 🤖 Otomatik: yiyecekler → Mutfak, içecekler → Bar (her lokasyon).", BuildRoutes),
            ("Masalar", "Her lokasyona kaç masa? Otomatik numaralı masaları topluca oluşturun.", BuildTables),
            ("Kategoriler", "Ürün kategorileri (İçecek, Ana Yemek, Tatlı…). Yaygın olanları seçip ekleyin.", BuildCategories),
            ("Ürünler", "Kategori seçip 'Ad;Fiyat' satırlarıyla ürünleri topluca ekleyin (her satır bir ürün).", BuildProducts),
            ("Finans (Otomatik)", "Her şubeye 1 Nakit Kasa + KIOSK #1 tek tıkla oluşturulur.", BuildFinance),
            ("Bitti 🎉", "Kurulum özeti. Eksik kalanları RESTORAN TANIMLARI'ndan tamamlayabilirsiniz.", BuildDone),
        };
        // The first step is built on Loaded, after InitializeComponent has created StepTitle,
        // StepHost and the other named elements that ShowStep writes to.
        Loaded += (_, _) => ShowStep(0);
    }

    /// <summary>
    /// Each entry pairs a rail title and a description with a factory that builds a fresh UI tree
    /// every time the step is shown.
    /// </summary>
    private readonly (string Title, string Desc, Func<UIElement> Build)[] _steps;
    /// <summary>
    /// Central navigation and refresh routine. Every step change and every post-save refresh goes
    /// through here.
    /// </summary>
    private void ShowStep(int i)
    {
        // Clamping makes Back on the first step and Skip or Next past the last a no-op. For
        // example, ShowStep(-1) stays on step 0.
        _index = Math.Clamp(i, 0, _steps.Length - 1);
        var (title, desc, build) = _steps[_index];
        StepTitle.Text = $"{_index + 1}. {title}";
        StepDesc.Text = desc;
        // The builder runs again each time, so service data is reloaded and any unsaved text in
        // the old controls is discarded.
        StepHost.Content = build();
        BackButton.Visibility = _index == 0 ? Visibility.Collapsed : Visibility.Visible;
        // On the last step the Next button becomes the finish button; Next_Click closes the window
        // there.
        NextButton.Content = _index == _steps.Length - 1 ? "Bitir ✓" : "İleri ▶";
        SkipButton.Visibility = _index == _steps.Length - 1 ? Visibility.Collapsed : Visibility.Visible;
        // Percentage across the steps, counting from 0. With 10 steps, index 3 gives 3 × 100 / 9 ≈
        // 33.3, and the last step gives 100.
        ProgressBarMain.Value = _index * 100.0 / (_steps.Length - 1);
        BuildRail();
    }

    /// <summary>
    /// Rebuilds the step rail from scratch after every ShowStep, so past, current and upcoming
    /// markers stay in sync with _index.
    /// </summary>
    private void BuildRail()
    {
        var items = new List<object>();
        var done = (Brush)FindResource("TextBrush");
        var muted = (Brush)FindResource("TextMutedBrush");
        var accent = (Brush)FindResource("AccentBrush");
        for (int i = 0; i < _steps.Length; i++)
        {
            // Only one step is current. Every earlier step is past and every later one is
            // upcoming.
            bool cur = i == _index, past = i < _index;
            // Each rail item is an anonymous object exposing Title, Num, Bg and Fg. At _index 2,
            // steps 1 and 2 show "✓", step 3 gets the accent background with white text, and steps
            // 4–10 show their numbers in the muted brush.
            items.Add(new
            {
                Title = _steps[i].Title,
                Num = past ? "✓" : (i + 1).ToString(),
                Bg = cur ? accent : (Brush)FindResource("SurfaceAltBrush"),
                Fg = cur ? Brushes.White : (past ? done : muted),
            });
        }
        StepRail.ItemsSource = items;
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // Next on the final step closes the window instead of advancing.
        if (_index == _steps.Length - 1) { Close(); return; }
        ShowStep(_index + 1);
    }
    /// <summary>
    /// Skip only moves forward; like Next it writes nothing. Data is only saved by the buttons
    /// inside each step.
    /// </summary>
    private void Skip_Click(object sender, RoutedEventArgs e) => ShowStep(_index + 1);
    private void Back_Click(object sender, RoutedEventArgs e) => ShowStep(_index - 1);
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// DragMove is only started while the left button is actually pressed.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

    // ---------- yardımcı üreticiler ----------
    private Brush B(string key) => (Brush)FindResource(key);
    /// <summary>
    /// Bold section heading with a fixed bottom gap, used at the top of cards.
    /// </summary>
    private TextBlock H(string t) => new() { Text = t, FontWeight = FontWeights.Bold, FontSize = 13, Foreground = B("TextBrush"), Margin = new Thickness(0, 0, 0, 6) };
    private TextBlock Muted(string t) => new() { Text = t, FontSize = 12, Foreground = B("TextMutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    /// <summary>
    /// Single-line input with a fixed 36 px height and a caller-chosen width; it starts with the
    /// given text.
    /// </summary>
    private TextBox Tb(string text = "", double w = 70) => new() { Text = text, Width = w, Height = 36, Style = (Style)FindResource("InputTextBox"), VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Creates a themed button with its click handler already attached. Passing false picks the
    /// ghost style for secondary actions.
    /// </summary>
    private Button Btn(string t, RoutedEventHandler h, bool primary = true)
    {
        var b = new Button { Content = t, Style = (Style)FindResource(primary ? "PrimaryButton" : "GhostButton"), Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0) };
        b.Click += h;
        return b;
    }

    /// <summary>
    /// Wraps the given elements, in order, in a vertical stack inside a rounded surface panel.
    /// Every step is made of these cards.
    /// </summary>
    private Border Card(params UIElement[] kids)
    {
        var sp = new StackPanel();
        foreach (var k in kids) sp.Children.Add(k);
        return new Border { Background = B("SurfaceBrush"), CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 14, 16, 14), Margin = new Thickness(0, 0, 0, 12), Child = sp };
    }

    /// <summary>
    /// Shows existing record names as chips. The sequence is materialised once so it is counted and
    /// enumerated only a single time.
    /// </summary>
    private UIElement ExistingList(IEnumerable<string> items, string emptyText)
    {
        var list = items.ToList();
        // With no items, an italic placeholder text is returned instead of an empty panel.
        if (list.Count == 0) return new TextBlock { Text = emptyText, Foreground = B("TextMutedBrush"), FontStyle = FontStyles.Italic, Margin = new Thickness(0, 4, 0, 0) };
        var wrap = new WrapPanel();
        foreach (var n in list)
            wrap.Children.Add(new Border { Background = B("SurfaceAltBrush"), CornerRadius = new CornerRadius(6), Padding = new Thickness(9, 4, 9, 4), Margin = new Thickness(0, 0, 6, 6), Child = new TextBlock { Text = n, Foreground = B("TextBrush"), FontSize = 12 } });
        return wrap;
    }

    // Verilen öğelerden (Value, Text) listesiyle bir ComboBox üret.
    private ComboBox Combo(IEnumerable<ComboItem> items, int? selected = null)
    {
        // Items must expose Value and Text, since those are the selected-value and display paths;
        // SelectedValue is therefore the record id.
        var c = new ComboBox { Style = (Style)FindResource("InputComboBox"), ItemContainerStyle = (Style)FindResource("InputComboBoxItem"), SelectedValuePath = "Value", DisplayMemberPath = "Text", Margin = new Thickness(0, 0, 0, 10) };
        c.ItemsSource = items.ToList();
        // With no explicit selection the first item is picked. This happens before any
        // SelectionChanged handler is attached by the caller, so callers refresh their dependent
        // panels once by hand.
        if (selected != null) c.SelectedValue = selected;
        else if (c.Items.Count > 0) c.SelectedIndex = 0;
        return c;
    }

    /// <summary>
    /// Horizontal row used for label/input/button lines.
    /// </summary>
    private StackPanel Row(params UIElement[] kids)
    {
        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        // Every FrameworkElement child gets its margin replaced with an 8 px right gap, overriding
        // the margin set by Tb or Btn.
        foreach (var k in kids) { if (k is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 8, 0); sp.Children.Add(k); }
        return sp;
    }

    /// <summary>
    /// Parses a price, accepting either a dot or a comma as the decimal mark. Null becomes "", the
    /// text is trimmed, and dots become commas before parsing with the Turkish culture. For
    /// example, " 12.50 " becomes "12,50", which parses as 12.5.
    /// </summary>
    private static bool Dec(string s, out decimal v) => decimal.TryParse((s ?? "").Trim().Replace('.', ','), NumberStyles.Any, Tr, out v);

    // Toplu ekleme yardımcı: listedeki aksiyonları sırayla dene, başarı/atlanan say (sessiz mevcut kayıt).
    private int BulkTry(IEnumerable<Action> acts)
    {
        // Runs each action in turn and counts the ones that did not throw. Any exception is
        // swallowed, so one failing record does not stop the rest. With three actions where the
        // second throws, the result is 2.
        int ok = 0;
        foreach (var a in acts) { try { a(); ok++; } catch { /* mevcut/uymayan kayıt atla */ } }
        return ok;
    }

    // ---------- Adım 2: Şubeler ----------
    private UIElement BuildBranches()
    {
        var sp = new StackPanel();
        // Branches are fetched once when the step is built. The count taken from them later
        // numbers new branches.
        var branches = new BranchService().GetByCompany(_companyId);
        sp.Children.Add(Card(H($"Mevcut şubeler ({branches.Count})"), ExistingList(branches.Select(b => b.Name), "Henüz şube yok.")));

        var countTb = Tb("1", 70); var prefixTb = Tb("Şube", 140);
        var createBtn = Btn("⚡ Topluca oluştur", (_, _) =>
        {
            // The count must be a positive integer; otherwise a warning is shown and nothing is
            // created.
            if (!int.TryParse(countTb.Text.Trim(), out int n) || n <= 0) { Dialog.Warn("Geçerli bir adet girin."); return; }
            string prefix = string.IsNullOrWhiteSpace(prefixTb.Text) ? "Şube" : prefixTb.Text.Trim();
            // Numbering continues after the branches that already exist. With 2 existing branches,
            // n = 3 and prefix "Şube", the names are "Şube 3", "Şube 4" and "Şube 5", and the
            // codes are built from "Şube3" etc. through CodeHelper.Normalize.
            int existing = branches.Count;
            // A fresh BranchService is created per action. Any create that throws is skipped by
            // BulkTry and not counted in the success message.
            int created = BulkTry(Enumerable.Range(1, n).Select(i => (Action)(() =>
                new BranchService().Create(new CompanyBranch { CompanyId = _companyId, Code = CodeHelper.Normalize($"{prefix}{existing + i}"), Name = $"{prefix} {existing + i}", IsActive = true }, Session.CurrentUserId))));
            Dialog.Success($"{created} şube oluşturuldu.");
            // Rebuilds this step so the existing-branches card shows the new rows.
            ShowStep(_index);
        });
        var cust = Btn("+ Detaylı şube ekle", (_, _) =>
        {
            // The detailed editor needs the company name, so without a current company the button
            // does nothing.
            if (Session.CurrentCompany == null) return;
            // The editor is modal; the step is only rebuilt after it closes.
            new BranchEditWindow(_companyId, Session.CurrentCompany.Name, null) { Owner = this }.ShowDialog();
            ShowStep(_index);
        }, false);
        sp.Children.Add(Card(H("Hızlı ekle"), Muted("Kaç şube istersiniz? Otomatik isimlendirilir (örn. 'Şube 1, Şube 2…')."),
            Row(new TextBlock { Text = "Adet:", Foreground = B("TextBrush"), VerticalAlignment = VerticalAlignment.Center }, countTb,
                new TextBlock { Text = "Önek:", Foreground = B("TextBrush"), VerticalAlignment = VerticalAlignment.Center }, prefixTb, createBtn),
            new StackPanel { Margin = new Thickness(0, 10, 0, 0), Children = { cust } }));
        return sp;
    }

    // ---------- Adım 3: Lokasyonlar ----------
    private UIElement BuildZones()
    {
        var sp = new StackPanel();
        var branches = new BranchService().GetByCompany(_companyId);
        // Without branches the zone step only shows a hint and returns early.
        if (branches.Count == 0) { sp.Children.Add(Card(Muted("Önce en az bir şube ekleyin (önceki adım)."))); return sp; }
        var branchCombo = Combo(branches.Select(b => new ComboItem(b.Id, b.Name)));
        // All zones are loaded once; RefreshExisting filters them by the selected branch id rather
        // than querying per branch.
        var zones = new ZoneService().GetAll(false);
        var existingHost = new StackPanel();
        void RefreshExisting()
        {
            existingHost.Children.Clear();
            // A missing selection becomes 0, which matches no zone's BranchId, so the empty
            // placeholder is shown.
            int bid = branchCombo.SelectedValue as int? ?? 0;
            existingHost.Children.Add(ExistingList(zones.Where(z => z.BranchId == bid).Select(z => z.Name), "Bu şubede lokasyon yok."));
        }
        branchCombo.SelectionChanged += (_, _) => RefreshExisting();
        // The sector's zones replace the common list only when a preset is selected and its Zones
        // array is non-empty.
        string[] common = CommonZones;
        // Sektör seçiliyse lokasyonları onunla ön-doldur.
        if (_sector?.Zones is { Length: > 0 } sz) common = sz;
        // Checkboxes start ticked only when a sector preset is active, so presets pre-select their
        // suggestions.
        var checks = common.Select(n => new CheckBox
        {
            Content = n, IsChecked = _sector != null, Foreground = B("TextBrush"), Margin = new Thickness(0, 0, 16, 6), Style = (Style)FindResource("ThemedCheckBox")
        }).ToList();
        var checkPanel = new WrapPanel();
        foreach (var c in checks) checkPanel.Children.Add(c);
        var customTb = Tb("", 180);
        var bulk = Btn("⚡ Seçilenleri ekle", (_, _) =>
        {
            int bid = branchCombo.SelectedValue as int? ?? 0;
            if (bid == 0) { Dialog.Warn("Şube seçin."); return; }
            // The zone list is the ticked names followed by the comma-separated extras. For
            // example, "VIP, Çatı ," adds "VIP" and "Çatı" and drops the empty piece.
            var names = checks.Where(c => c.IsChecked == true).Select(c => c.Content.ToString()!).ToList();
            if (!string.IsNullOrWhiteSpace(customTb.Text))
                names.AddRange(customTb.Text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
            if (names.Count == 0) { Dialog.Warn("En az bir lokasyon seçin/yazın."); return; }
            // The branch id is appended before normalising the code, so the same zone name gets a
            // different code source per branch: "Salon" in branch 4 uses "Salon4". Saves that
            // throw are skipped.
            int created = BulkTry(names.Select(nm => (Action)(() =>
                new ZoneService().Save(new Zone { Code = CodeHelper.Normalize($"{nm}{bid}"), Name = nm, BranchId = bid, IsActive = true }, Session.CurrentUserId))));
            Dialog.Success($"{created} lokasyon eklendi.");
            ShowStep(_index);
        });
        // The branch picker and the existing-zone list share one card, so changing the branch
        // refreshes the list right below it.
        sp.Children.Add(Card(H("Şube"), branchCombo, H("Mevcut lokasyonlar"), existingHost));
        sp.Children.Add(Card(H("Yaygın lokasyonlar"), checkPanel,
            Row(new TextBlock { Text = "Diğer (virgülle):", Foreground = B("TextBrush"), VerticalAlignment = VerticalAlignment.Center }, customTb, bulk)));
        // Called directly because the combo's initial selection was made before SelectionChanged
        // was subscribed.
        RefreshExisting();
        return sp;
    }

    // ---------- Adım 4: Reyonlar ----------
    private UIElement BuildReyons()
    {
        var sp = new StackPanel();
        // Only active zones can receive reyons.
        var zones = new ZoneService().GetAll(false).Where(z => z.IsActive).ToList();
        if (zones.Count == 0) { sp.Children.Add(Card(Muted("Önce lokasyon ekleyin (önceki adım)."))); return sp; }
        // The branch name is added to the label so that same-named zones in different branches can
        // be told apart.
        var zoneCombo = Combo(zones.Select(z => new ComboItem(z.Id, $"{z.Name} ({z.BranchName})")));
        // All reyons are loaded once and filtered per selected zone in RefreshExisting.
        var reyons = new ReyonService().GetAll(false);
        var existingHost = new StackPanel();
        void RefreshExisting()
        {
            existingHost.Children.Clear();
            int zid = zoneCombo.SelectedValue as int? ?? 0;
            // A printer mark is appended to reyons that already have a printer name set.
            existingHost.Children.Add(ExistingList(reyons.Where(r => r.ZoneId == zid).Select(r => r.Name + (string.IsNullOrWhiteSpace(r.PrinterName) ? "" : " 🖨")), "Bu lokasyonda reyon yok."));
        }
        zoneCombo.SelectionChanged += (_, _) => RefreshExisting();

        var autoBtn = Btn("🍳 Mutfak + 🍹 Bar otomatik oluştur", (_, _) =>
        {
            int zid = zoneCombo.SelectedValue as int? ?? 0;
            if (zid == 0) { Dialog.Warn("Lokasyon seçin."); return; }
            // Always tries exactly "Mutfak" and "Bar" for the selected zone, with codes built from
            // the name plus the zone id, such as "Mutfak7". A save that throws is skipped, so the
            // message can report fewer than 2.
            int created = BulkTry(new[] { "Mutfak", "Bar" }.Select(nm => (Action)(() =>
                new ReyonService().Save(new Reyon { Code = CodeHelper.Normalize($"{nm}{zid}"), Name = nm, ZoneId = zid, IsActive = true }, Session.CurrentUserId))));
            Dialog.Success($"{created} reyon oluşturuldu. Yazıcılarını Reyonlar ekranından atayabilirsiniz.");
            ShowStep(_index);
        });
        var customTb = Tb("", 180);
        var addBtn = Btn("Ekle", (_, _) =>
        {
            int zid = zoneCombo.SelectedValue as int? ?? 0;
            // Both a zone and some text are required before any save is attempted.
            if (zid == 0 || string.IsNullOrWhiteSpace(customTb.Text)) { Dialog.Warn("Lokasyon + reyon adı girin."); return; }
            // Each comma-separated name becomes a reyon in the selected zone, coded the same way
            // as the automatic pair.
            int created = BulkTry(customTb.Text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Select(nm => (Action)(() =>
                new ReyonService().Save(new Reyon { Code = CodeHelper.Normalize($"{nm}{zid}"), Name = nm, ZoneId = zid, IsActive = true }, Session.CurrentUserId))));
            Dialog.Success($"{created} reyon eklendi.");
            ShowStep(_index);
        }, false);
        sp.Children.Add(Card(H("Lokasyon"), zoneCombo, H("Mevcut reyonlar"), existingHost));
        sp.Children.Add(Card(H("Otomatik / elle"),
            new StackPanel { Children = { autoBtn } },
            Row(new TextBlock { Text = "Diğer (virgülle):", Foreground = B("TextBrush"), VerticalAlignment = VerticalAlignment.Center }, customTb, addBtn)));
        // Initial fill of the existing-reyon list; see the same call in the zone step.
        RefreshExisting();
        return sp;
    }

    // ---------- Adım 5: Yönlendirme ----------
    private UIElement BuildRoutes()
    {
        var sp = new StackPanel();
        // Only used for the rule count in the heading. The automatic setup loads its own data on
        // click.
        var routes = new ReyonRouteService().GetAll(false);
        sp.Children.Add(Card(H($"Mevcut kural: {routes.Count}"),
            Muted("🤖 Otomatik kurulum: her lokasyonda, içecek/bar kategorileri o lokasyonun Bar reyonuna; diğer (yiyecek) kategoriler Mutfak reyonuna yönlendirilir. Bar yoksa Mutfak'a düşer.")));
        // For every active zone, builds one rule per active category plus a rule with no category
        // or product aimed at the kitchen reyon.
        var autoBtn = Btn("🤖 Otomatik yönlendirmeyi kur", (_, _) =>
        {
            // Data is reloaded on click, so reyons and categories created in earlier steps are
            // included.
            var zones = new ZoneService().GetAll(false).Where(zn => zn.IsActive).ToList();
            var reyons = new ReyonService().GetAll(false);
            var cats = new ProductCategoryService().GetAll(false).Where(cat => cat.IsActive).ToList();
            var svc = new ReyonRouteService();
            int made = 0;
            foreach (var z in zones)
            {
                var rs = reyons.Where(r => r.ZoneId == z.Id).ToList();
                // The first reyon in the zone whose Turkish lower-cased name contains "bar"
                // becomes the bar target; it may be null.
                var bar = rs.FirstOrDefault(r => r.Name.ToLower(Tr).Contains("bar"));
                // The kitchen target is the first reyon containing "mutfak". If there is none, it
                // is the zone's first reyon of any name, so a zone with only "Bar" routes
                // everything to that bar reyon.
                var mutfak = rs.FirstOrDefault(r => r.Name.ToLower(Tr).Contains("mutfak")) ?? rs.FirstOrDefault();
                // Zones without any reyon get no rules at all.
                if (mutfak == null) continue;
                foreach (var c in cats)
                {
                    // A category goes to the bar only if its lower-cased name contains a drink
                    // word and the zone has a bar reyon. For example, "Soğuk İçecekler" → "soğuk
                    // içecekler" contains "içecek" and goes to the bar, while "Tatlılar" matches
                    // nothing and goes to the kitchen.
                    int rid = DrinkWords.Any(w => c.Name.ToLower(Tr).Contains(w)) && bar != null ? bar.Id : mutfak.Id;
                    try
                    {
                        svc.Save(new ReyonRoute { SourceZoneId = z.Id, CategoryId = c.Id, ReyonId = rid }, Session.CurrentUserId);
                        // Counted only after Save returns, so rules that throw are not reported.
                        made++;
                    }
                    catch
                    { }
                }
                // The per-zone rule with neither category nor product points at the kitchen reyon.
                // Its outcome is not added to made, so the message counts category rules only.
                try { svc.Save(new ReyonRoute { SourceZoneId = z.Id, CategoryId = null, ProductId = null, ReyonId = mutfak.Id }, Session.CurrentUserId); }
                catch
                { }
            }
            Dialog.Success($"{made} yönlendirme kuralı oluşturuldu. İnce ayarı 'Reyon Yönlendirme' ekranından yapabilirsiniz.");
            // Refreshes the step so the heading shows the new rule count.
            ShowStep(_index);
        });
        sp.Children.Add(Card(new StackPanel { Children = { autoBtn } }));
        return sp;
    }

    // ---------- Adım 6: Masalar ----------
    private UIElement BuildTables()
    {
        var sp = new StackPanel();
        var zones = new ZoneService().GetAll(false).Where(z => z.IsActive).ToList();
        // Without active zones the table step only shows a hint.
        if (zones.Count == 0) { sp.Children.Add(Card(Muted("Önce lokasyon ekleyin."))); return sp; }
        var zoneCombo = Combo(zones.Select(z => new ComboItem(z.Id, $"{z.Name} ({z.BranchName})")));
        // One TableService instance serves both the count display and the create action.
        var ts = new TableService();
        // Defaults to 8 tables of 4 seats; both values can be edited before creating.
        var countTb = Tb("8", 70); var seatTb = Tb("4", 70);
        var infoHost = new StackPanel();
        void RefreshInfo()
        {
            infoHost.Children.Clear();
            int zid = zoneCombo.SelectedValue as int? ?? 0;
            // No zone selected shows 0 without querying.
            int cur = zid == 0 ? 0 : ts.GetByZone(zid).Count;
            infoHost.Children.Add(new TextBlock { Text = $"Bu lokasyonda {cur} masa var.", Foreground = B("TextMutedBrush") });
        }
        zoneCombo.SelectionChanged += (_, _) => RefreshInfo();
        var createBtn = Btn("⚡ Masaları oluştur", (_, _) =>
        {
            int zid = zoneCombo.SelectedValue as int? ?? 0;
            var z = zones.FirstOrDefault(x => x.Id == zid);
            // The zone is looked up in the list loaded at build time so its BranchId is available
            // for numbering and saving.
            if (z == null) { Dialog.Warn("Lokasyon seçin."); return; }
            if (!int.TryParse(countTb.Text.Trim(), out int n) || n <= 0) { Dialog.Warn("Geçerli masa adedi girin."); return; }
            // An invalid or non-positive seat count falls back to 4 instead of blocking creation.
            int seats = int.TryParse(seatTb.Text.Trim(), out int sv) && sv > 0 ? sv : 4;
            // Existing tables of the zone are passed to SaveLayout along with the new ones.
            var existing = ts.GetByZone(zid).ToList();
            // Numbering comes from the branch, not the zone, so tables continue the branch's
            // sequence across zones.
            int start = ts.NextTableNumberForBranch(z.BranchId);
            var created = new System.Collections.Generic.List<Table>();
            for (int i = 0; i < n; i++)
            {
                int num = start + i;
                // New tables are laid out six per row on a 110 px grid, starting at 30. For i = 7
                // the column is 1 and the row is 1, giving X = 140 and Y = 140.
                created.Add(new Table { ZoneId = zid, BranchId = z.BranchId, Code = $"MASA{num}", Name = $"Masa {num}", Seats = seats,
                    Shape = TableShape.Yuvarlak, X = 30 + (i % 6) * 110, Y = 30 + (i / 6) * 110, Width = 70, Height = 70, IsActive = true });
            }
            try
            {
                // Any exception from the layout save is shown as an error dialog, and no success
                // message is shown in that case.
                ts.SaveLayout(zid, z.BranchId, existing.Concat(created), Array.Empty<int>(), Session.CurrentUserId);
                Dialog.Success($"{n} masa oluşturuldu.");
            }
            catch (Exception ex) { Dialog.Error(ex.Message); }
            // The step is rebuilt whether the save succeeded or failed, refreshing the table
            // count.
            ShowStep(_index);
        });
        sp.Children.Add(Card(H("Lokasyon"), zoneCombo, infoHost));
        sp.Children.Add(Card(H("Toplu masa oluştur"),
            Row(new TextBlock { Text = "Adet:", Foreground = B("TextBrush"), VerticalAlignment = VerticalAlignment.Center }, countTb,
                new TextBlock { Text = "Kişilik:", Foreground = B("TextBrush"), VerticalAlignment = VerticalAlignment.Center }, seatTb, createBtn),
            Muted("Masalar MASA1, MASA2… diye otomatik numaralanır; planda düzenleyebilirsiniz (Masa Planı).")));
        RefreshInfo();
        return sp;
    }

    // ---------- Adım 7: Kategoriler ----------
    private UIElement BuildCategories()
    {
        var sp = new StackPanel();
        // Existing categories are shown with their count; the same list is not used to filter the
        // checkboxes, so existing names can be ticked again.
        var existing = new ProductCategoryService().GetAll(false);
        sp.Children.Add(Card(H($"Mevcut kategoriler ({existing.Count})"), ExistingList(existing.Select(c => c.Name), "Henüz kategori yok.")));

        // A selected sector's categories replace the common list when its array is non-empty.
        var common = _sector?.Categories is { Length: > 0 } sc ? sc : CommonCats;
        var checks = common.Select(n => new CheckBox
        {
            Content = n, IsChecked = _sector != null, Foreground = B("TextBrush"), Margin = new Thickness(0, 0, 16, 6), Style = (Style)FindResource("ThemedCheckBox")
        }).ToList();
        var checkPanel = new WrapPanel();
        foreach (var c in checks) checkPanel.Children.Add(c);
        var customTb = Tb("", 220);
        var addBtn = Btn("⚡ Seçilenleri ekle", (_, _) =>
        {
            var names = checks.Where(c => c.IsChecked == true).Select(c => c.Content.ToString()!).ToList();
            if (!string.IsNullOrWhiteSpace(customTb.Text)) names.AddRange(customTb.Text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0));
            if (names.Count == 0) { Dialog.Warn("En az bir kategori seçin/yazın."); return; }
            // Category codes come from the name alone, with no branch or zone part; saves that
            // throw are skipped.
            int created = BulkTry(names.Select(nm => (Action)(() =>
                new ProductCategoryService().Save(new ProductCategory { Code = CodeHelper.Normalize(nm), Name = nm, IsActive = true }, Session.CurrentUserId))));
            Dialog.Success($"{created} kategori eklendi.");
            ShowStep(_index);
        });
        sp.Children.Add(Card(H("Yaygın kategoriler"), checkPanel,
            Row(new TextBlock { Text = "Diğer (virgülle):", Foreground = B("TextBrush"), VerticalAlignment = VerticalAlignment.Center }, customTb, addBtn)));
        return sp;
    }

    // ---------- Adım 8: Ürünler ----------
    // Varsayılan ölçü birimini bul/oluştur; para birimi ve satış KDV grubunu bul.
    private (int Unit, int? Tax, int Curr) EnsureProductDefaults()
    {
        // Returns the default currency id, falling back to 0 when there is none.
        int curr = new CurrencyService().GetDefaultId() ?? 0;
        var units = new MainUnitService().GetAll(false);
        // Prefers a unit whose Turkish lower-cased name contains "adet", then the first unit, then
        // 0.
        int unit = units.FirstOrDefault(u => u.Name.ToLower(Tr).Contains("adet"))?.Id ?? units.FirstOrDefault()?.Id ?? 0;
        // With no units at all, one is created and its returned id is used, so products always get
        // a non-zero unit id.
        if (unit == 0) unit = new MainUnitService().Create("AD", "Adet", Session.CurrentUserId);
        // The first tax group is used for sales; with none, the products get a null tax group.
        int? tax = new TaxGroupService().GetAll(false).FirstOrDefault()?.Id;
        return (unit, tax, curr);
    }

    private UIElement BuildProducts()
    {
        var sp = new StackPanel();
        var cats = new ProductCategoryService().GetAll(false).Where(c => c.IsActive).ToList();
        // Products need a category, so without active categories the step only shows a hint.
        if (cats.Count == 0) { sp.Children.Add(Card(Muted("Önce kategori ekleyin (önceki adım)."))); return sp; }
        var catCombo = Combo(cats.Select(c => new ComboItem(c.Id, c.Name)));
        // Product count when the step was built, shown in the heading only.
        int existing = new ProductService().GetAll(false).Count;
        // The sample lines start with "Ör:", which the create loop recognises and skips.
        var linesTb = new TextBox { Style = (Style)FindResource("InputTextBox"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 180, VerticalContentAlignment = VerticalAlignment.Top, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Text = "Ör:\nKola;45\nAyran;25\nKöfte;160" };
        // Sektörde bu kategoriye önerilen ürünlerle satır kutusunu ön-doldur.
        void Prefill()
        {
            // Nothing is pre-filled without a sector or a selected item, so the sample or user
            // text stays.
            if (_sector == null || catCombo.SelectedItem is not ComboItem sel) return;
            // FirstOrDefault on the dictionary returns a default pair with a null Value when no
            // key matches, which the pattern check on the next line rejects.
            var kv = _sector.Products.FirstOrDefault(k => string.Equals(k.Key, sel.Text, StringComparison.OrdinalIgnoreCase));
            if (kv.Value is { Length: > 0 } arr)
                linesTb.Text = string.Join("\n", arr.Select(p => $"{p.Name};{p.Price:0.##}"));
        }
        // Switching category replaces the box with that category's suggestions, discarding edits
        // made for the previous one.
        catCombo.SelectionChanged += (_, _) => Prefill();
        // Needed because the combo's first selection was set before this handler was attached.
        Prefill(); // sektör seçiliyse ilk kategorinin önerilerini getir
        var createBtn = Btn("⚡ Ürünleri ekle", (_, _) =>
        {
            int catId = catCombo.SelectedValue as int? ?? 0;
            if (catId == 0) { Dialog.Warn("Kategori seçin."); return; }
            // Defaults are resolved on every click, so a unit created here is found by later
            // clicks rather than created again.
            var (unitId, taxId, currId) = EnsureProductDefaults();
            var svc = new ProductService();
            int created = 0;
            // Product codes continue from the current total. With 12 products, the first new code
            // is built from "URN13", then "URN14", and so on. The counter also advances for lines
            // whose save fails.
            int n = svc.GetAll(false).Count;
            foreach (var line in linesTb.Text.Split('\n'))
            {
                var t = line.Trim();
                // Blank lines and any line starting with "Ör" are skipped; this drops the sample
                // text.
                if (t.Length == 0 || t.StartsWith("Ör")) continue;
                // Only the semicolon splits here, so "Kola;45,5" gives the parts "Kola" and "45,5",
                // and the price comes out as 45.5. A decimal price may use a comma or a dot.
                var parts = t.Split(';');
                var name = parts[0].Trim();
                // A line with an empty name part, such as ";45", is skipped.
                if (name.Length == 0) continue;
                // A missing or unparsable price becomes 0. For example, "Su" alone or "Su;abc"
                // both give 0.
                decimal price = parts.Length > 1 && Dec(parts[1], out var p) ? p : 0m;
                try
                {
                    var prod = new Product
                    {
                        Code = CodeHelper.Normalize($"URN{++n}"),
                        Name = name,
                        MainUnitId = unitId,
                        SalesTaxGroupId = taxId,
                        TrackingType = SellaNor.Models.TrackingType.Yok,
                        IsActive = true,
                    };
                    // Every product gets a single main unit with both conversion factors set to 1.
                    var units = new List<ProductUnit> { new ProductUnit { UnitId = unitId, IsMainUnit = true, ConversionFactor1 = 1m, ConversionFactor2 = 1m } };
                    // A sale price row, marked tax-included and in the default currency, is only
                    // added when the price is positive. A product priced 0 is saved without any
                    // price row.
                    var prices = price > 0
                        ? new List<ProductPrice> { new ProductPrice { UnitId = unitId, PriceType = SellaNor.Models.PriceType.Satis, Price = price, CurrencyId = currId, IsTaxIncluded = true, IsActive = true } }
                        : new List<ProductPrice>();
                    // The product is saved into the selected category only, with empty image,
                    // description, barcode, recipe and branch-consume lists.
                    svc.Save(prod, new[] { catId }, Array.Empty<SellaNor.Models.ProductImage>(),
                        Array.Empty<SellaNor.Models.ProductDescription>(), units, Array.Empty<SellaNor.Models.ProductBarcode>(),
                        prices, Array.Empty<SellaNor.Models.ProductRecipe>(), Array.Empty<SellaNor.Models.ProductBranchConsume>(), Session.CurrentUserId);
                    created++;
                }
                catch { /* kod/ad çakışması vb. atla */ }
            }
            Dialog.Success($"{created} ürün eklendi.");
            // Rebuilding the step resets the text box and updates the product count in the
            // heading.
            ShowStep(_index);
        });
        sp.Children.Add(Card(
            H($"Kategori seç (toplam {existing} ürün var)"), catCombo,
            H("Ürünler — her satır 'Ad;Fiyat'"), linesTb,
            new StackPanel { Margin = new Thickness(0, 10, 0, 0), Children = { createBtn } }));
        return sp;
    }

    // ---------- Adım 9: Finans ----------
    private UIElement BuildFinance()
    {
        var sp = new StackPanel();
        var branches = new BranchService().GetByCompany(_companyId);
        // Current cash-register and kiosk counts for the status line.
        int curKasa = new CashRegisterService().GetAll(false).Count;
        int curKiosk = new KioskService().GetAll(false).Count;
        sp.Children.Add(Card(H("Durum"), Muted($"{branches.Count} şube · {curKasa} kasa · {curKiosk} KIOSK tanımlı.")));

        var quickBtn = Btn("⚡ Her şubeye Nakit Kasa + KIOSK #1 oluştur", (_, _) =>
        {
            // Cash registers get the default currency id, or 0 when none is set.
            int curId = new CurrencyService().GetDefaultId() ?? 0;
            var cashSvc = new CashRegisterService(); var kioskSvc = new KioskService();
            // Snapshot taken before the loop decides which branches already have a cash register.
            var existingCash = cashSvc.GetAll(false);
            int kas = 0, kios = 0;
            foreach (var b in branches)
            {
                // A cash register is created only for branches that had none in the snapshot; its
                // code is built from "KASA" plus the branch id.
                if (!existingCash.Any(x => x.BranchId == b.Id))
                    try { cashSvc.Save(new CashRegister { Code = CodeHelper.Normalize($"KASA{b.Id}"), Name = b.Name + " Nakit Kasa", BranchId = b.Id, CurrencyId = curId, Scope = FinanceScope.Sube, IsActive = true }, Session.CurrentUserId); kas++; }
                    catch { }
                // Called for every branch. kios counts calls that returned without throwing, not
                // kiosks that were newly created.
                try { kioskSvc.EnsureForBranch(b.Id, 1, Session.CurrentUserId); kios++; } catch { }
            }
            Dialog.Success($"{kas} kasa + {kios} KIOSK hazırlandı.");
            ShowStep(_index);
        });
        sp.Children.Add(Card(H("Varsayılanlar (tek tık)"),
            new StackPanel { Children = { quickBtn } },
            Muted("POS ve hesap detaylarını ihtiyaç oldukça FİNANS menüsünden ekleyebilirsiniz.")));

        // Bankalar (toplu)
        var existBanks = new BankService().GetAll(false).Select(b => b.Name.ToLower(Tr)).ToHashSet();
        // Banks whose Turkish lower-cased name is already stored are not offered. Checkboxes start
        // unticked.
        var bankChecks = TurkBanks.Where(n => !existBanks.Contains(n.ToLower(Tr))).Select(n => new CheckBox
        { Content = n, Foreground = B("TextBrush"), Margin = new Thickness(0, 0, 14, 6), Style = (Style)FindResource("ThemedCheckBox") }).ToList();
        var bankWrap = new WrapPanel(); foreach (var c in bankChecks) bankWrap.Children.Add(c);
        var addBanks = Btn("⚡ Seçili bankaları ekle", (_, _) =>
        {
            var sel = bankChecks.Where(c => c.IsChecked == true).Select(c => c.Content.ToString()!).ToList();
            if (sel.Count == 0) { Dialog.Warn("Banka seçin."); return; }
            // Bank codes come from the name alone; saves that throw are skipped.
            int ok = BulkTry(sel.Select(nm => (Action)(() => new BankService().Save(new Bank { Code = CodeHelper.Normalize(nm), Name = nm, IsActive = true }, Session.CurrentUserId))));
            Dialog.Success($"{ok} banka eklendi.");
            ShowStep(_index);
        });
        sp.Children.Add(Card(H("🏦 Türkiye Bankaları"), Muted("Çalıştığınız bankaları işaretleyin."), bankWrap,
            new StackPanel { Margin = new Thickness(0, 8, 0, 0), Children = { addBanks } }));

        // Yemek çeki / kart şirketleri (toplu)
        var existVo = new MealVoucherService().GetAll(false).Select(v => v.Name.ToLower(Tr)).ToHashSet();
        // Same filtering as the bank list, applied to the meal-voucher companies.
        var voChecks = VoucherCos.Where(n => !existVo.Contains(n.ToLower(Tr))).Select(n => new CheckBox
        { Content = n, Foreground = B("TextBrush"), Margin = new Thickness(0, 0, 14, 6), Style = (Style)FindResource("ThemedCheckBox") }).ToList();
        var voWrap = new WrapPanel(); foreach (var c in voChecks) voWrap.Children.Add(c);
        var addVo = Btn("⚡ Seçili yemek çeklerini ekle", (_, _) =>
        {
            var sel = voChecks.Where(c => c.IsChecked == true).Select(c => c.Content.ToString()!).ToList();
            if (sel.Count == 0) { Dialog.Warn("Yemek çeki şirketi seçin."); return; }
            // Each ticked company is saved with a code derived from its name; failures are skipped
            // and not counted.
            int ok = BulkTry(sel.Select(nm => (Action)(() => new MealVoucherService().Save(new MealVoucher { Code = CodeHelper.Normalize(nm), Name = nm, IsActive = true }, Session.CurrentUserId))));
            Dialog.Success($"{ok} yemek çeki şirketi eklendi.");
            ShowStep(_index);
        });
        sp.Children.Add(Card(H("🎫 Yemek Çeki / Kart Şirketleri"), Muted("Kabul ettiğiniz yemek çeki firmalarını işaretleyin."), voWrap,
            new StackPanel { Margin = new Thickness(0, 8, 0, 0), Children = { addVo } }));
        return sp;
    }

    // ---------- Bitti ----------
    private UIElement BuildDone()
    {
        var sp = new StackPanel();
        // Every count is queried fresh when the summary step is built.
        int b = new BranchService().GetByCompany(_companyId).Count;
        int z = new ZoneService().GetAll(false).Count;
        int r = new ReyonService().GetAll(false).Count;
        int rt = new ReyonRouteService().GetAll(false).Count;
        int c = new ProductCategoryService().GetAll(false).Count;
        int p = new ProductService().GetAll(false).Count;
        int kios = new KioskService().GetAll(false).Count;
        // Formats one summary line, marked with a check when the count is positive and with a
        // circle when it is 0.
        string Line(string l, int cnt) => $"   {(cnt > 0 ? "✓" : "○")}  {l}: {cnt}";
        sp.Children.Add(Card(H("🎉 Kurulum özeti"), new TextBlock
        {
            Foreground = B("TextBrush"), FontSize = 13.5, LineHeight = 24,
            Text = string.Join("\n", Line("Şube", b), Line("Lokasyon", z), Line("Reyon", r), Line("Yönlendirme kuralı", rt),
                Line("Kategori", c), Line("Ürün", p), Line("KIOSK", kios))
        }, Muted("Eksik kalanları sol menüdeki RESTORAN TANIMLARI ya da ilgili ekranlardan tamamlayabilirsiniz. 'Bitir' ile kapatın.")));
        return sp;
    }

    // ---------- Sektör seçimi ----------
    private SectorPreset? _sector;
    /// <summary>
    /// Shows one card per preset plus, when one is chosen, a card to clear it. Choosing a card does
    /// not move to the next step.
    /// </summary>
    private UIElement BuildSector()
    {
        var sp = new StackPanel();
        // The clear button sets _sector to null, so later steps fall back to the common lists with
        // unticked boxes.
        if (_sector != null)
        {
            sp.Children.Add(Card(H("Seçili sektör: " + _sector.Icon + " " + _sector.Name),
                Muted($"Öneriler hazır: {_sector.Categories.Length} kategori, {_sector.Zones.Length} lokasyon + örnek ürünler. Sonraki adımlarda işaretli/dolu gelir."),
                new StackPanel { Children = { Btn("Seçimi temizle", (_, _) => { _sector = null; ShowStep(_index); }, false) } }));
        }
        var wrap = new WrapPanel();
        foreach (var s in Sectors)
        {
            var preset = s;
            var card = new StackPanel { Width = 200 };
            card.Children.Add(new TextBlock { Text = s.Icon, FontSize = 34, HorizontalAlignment = HorizontalAlignment.Center });
            card.Children.Add(new TextBlock { Text = s.Name, FontWeight = FontWeights.Bold, FontSize = 14, Foreground = B("TextBrush"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0), TextAlignment = TextAlignment.Center });
            card.Children.Add(new TextBlock { Text = string.Join(" · ", s.Categories.Take(4)), FontSize = 10.5, Foreground = B("TextMutedBrush"), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
            // The selected card is matched by preset name.
            bool sel = _sector?.Name == s.Name;
            var btn = new Button
            {
                Content = card, Width = 220, Height = 150, Margin = new Thickness(0, 0, 12, 12), Cursor = Cursors.Hand,
                Background = sel ? B("AccentBrush") : B("SurfaceBrush"),
                BorderBrush = sel ? B("AccentBrush") : B("BorderBrush"),
                BorderThickness = new Thickness(sel ? 2 : 1),
            };
            // Stores the preset and rebuilds this step to highlight the chosen card.
            btn.Click += (_, _) => { _sector = preset; ShowStep(_index); };
            wrap.Children.Add(btn);
        }
        sp.Children.Add(wrap);
        return sp;
    }

    // Bu ekranda kullanılan ortak referans verileri
    private static readonly string[] CommonZones = { "Salon", "Bahçe", "Teras", "Bar", "VIP", "Self-Servis" };
    /// <summary>
    /// Drink keywords in both Turkish and ASCII spellings, so names typed without Turkish letters
    /// also match. Matching is a substring test, so a category name containing "bar" or "cay"
    /// anywhere counts as a drink.
    /// </summary>
    private static readonly string[] DrinkWords = { "içecek", "icecek", "bar", "alkol", "kahve", "çay", "cay", "meşrubat", "mesrubat", "kokteyl", "bira", "şarap", "sarap" };
    /// <summary>
    /// Fallback category suggestions used when no sector preset is selected.
    /// </summary>
    private static readonly string[] CommonCats = { "Başlangıçlar", "Çorbalar", "Salatalar", "Ana Yemekler", "Izgaralar", "Pizzalar",
        "Burgerler", "Tatlılar", "Soğuk İçecekler", "Sıcak İçecekler", "Alkollü İçecekler" };
}
