/*
 * Hosts a WPF dialog that creates a new campaign or edits an existing one. The constructor copies
 * the campaign's fields into the form controls. Changes to the type combo and the all-branches box
 * show or hide the sections that type needs, and the live summary is rebuilt from a throwaway
 * Campaign after each change. Save_Click checks the input in a fixed order and writes it back into
 * the same Campaign instance held in _c. It then hands that instance to CampaignService and closes
 * with DialogResult true only if saving succeeded.
 */
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
using System.Globalization;

namespace SellaNor.Views;

public partial class CampaignEditWindow : Window
{
    /// <summary>
    /// One service instance is used for the final save; the pickers and the preview create their
    /// own product and category services on demand.
    /// </summary>
    private readonly CampaignService _service = new();
    /// <summary>
    /// The campaign being edited; for an existing one this is the caller's own object, and
    /// Save_Click overwrites its fields in place.
    /// </summary>
    private readonly Campaign _c;
    /// <summary>
    /// Live lists bound to CondList and GiftList, so Add/Remove clicks update the UI without
    /// rebinding; they are only persisted for the Hediye type.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<CampaignCondition> _conds = new();
    private readonly System.Collections.ObjectModel.ObservableCollection<CampaignGift> _gifts = new();

    /// <summary>
    /// Null while the campaign's Id is still 0, so callers can tell whether there is an Id to use
    /// after the dialog closes.
    /// </summary>
    public int? SavedId => _c.Id == 0 ? null : _c.Id;

    /// <summary>
    /// All numbers in the form are formatted and parsed with this culture, where ',' is the decimal
    /// separator.
    /// </summary>
    private static readonly CultureInfo Tr = new("tr-TR");

    public CampaignEditWindow(Campaign? existing = null)
    {
        InitializeComponent();
        // A new campaign defaults to a one-month window starting today; the text boxes are filled
        // separately below using DateTime.Now.
        _c = existing ?? new Campaign { StartDateTime = DateTime.Today, EndDateTime = DateTime.Today.AddMonths(1) };

        TypeCombo.ItemsSource = Enum.GetValues<CampaignType>()
            .Select(t => new ComboItem((int)t, t.ToTr())).ToList();

        // Hedef seçiciler — yalnız gerektiğinde kullanılır
        CatPicker.Configure(() => new ProductCategoryService().GetAll(), null, existing?.TargetCategoryId);
        // Each picker gets a loader delegate plus an initial selection; the condition and gift
        // pickers always start empty because their values go into lists, not into the campaign
        // itself.
        ProdPicker.Configure(() => new ProductService().GetAll(), null, existing?.TargetProductId);
        CondProdPicker.Configure(() => new ProductService().GetAll(), null, null);
        GiftProdPicker.Configure(() => new ProductService().GetAll(), null, null);

        CondList.ItemsSource = _conds;
        GiftList.ItemsSource = _gifts;
        if (existing != null)
        {
            // Copies the items into the observable collections, so removing a row in the dialog
            // does not change existing.Conditions until Save replaces the list.
            foreach (var c in existing.Conditions) _conds.Add(c);
            foreach (var g in existing.Gifts) _gifts.Add(g);
            // The gift minimum box shows the same MinAmount as MinBox; which box is read back
            // depends on the type chosen at save time.
            GiftMinBox.Text = existing.MinAmount.ToString("0.##", Tr);
        }

        // Şube seçimi — işaretlenebilir liste
        _branches = new BranchService().GetByCompany(Session.CurrentCompany?.Id ?? 0)
            .Select(b => new BranchSel { Id = b.Id, Name = b.Name, IsSelected = existing?.BranchIds.Contains(b.Id) == true })
            .ToList();
        // A branch is pre-ticked when its Id is in the campaign's BranchIds. With no company in
        // the session the lookup uses 0.
        BranchList.ItemsSource = _branches;

        if (existing != null)
        {
            TitleText.Text = "Kampanya · " + existing.Code;
            CodeBox.Text = existing.Code;
            NameBox.Text = existing.Name;
            DescBox.Text = existing.Description;
            TypeCombo.SelectedValue = (int)existing.Type;
            ValueBox.Text = existing.Value.ToString("0.##", Tr);
            MinBox.Text = existing.MinAmount.ToString("0.##", Tr);
            BuyBox.Text = existing.BuyQty.ToString("0.##", Tr);
            PayBox.Text = existing.PayQty.ToString("0.##", Tr);
            StartBox.Text = DateHelper.ToDateTimeText(existing.StartDateTime);
            EndBox.Text = DateHelper.ToDateTimeText(existing.EndDateTime);
            // DaysOfWeek is a bit mask with D1..D7 mapped to 1, 2, 4, ... 64; e.g. a mask of 5
            // ticks D1 and D3.
            D1.IsChecked = (existing.DaysOfWeek & 1) != 0; D2.IsChecked = (existing.DaysOfWeek & 2) != 0;
            D3.IsChecked = (existing.DaysOfWeek & 4) != 0; D4.IsChecked = (existing.DaysOfWeek & 8) != 0;
            D5.IsChecked = (existing.DaysOfWeek & 16) != 0; D6.IsChecked = (existing.DaysOfWeek & 32) != 0;
            D7.IsChecked = (existing.DaysOfWeek & 64) != 0;
            DailyStartBox.Text = MinToText(existing.DailyStartMin);
            DailyEndBox.Text = MinToText(existing.DailyEndMin);
            AllBranchesCheck.IsChecked = existing.AllBranches;
            ActiveCheck.IsChecked = existing.IsActive;
            StackableCheck.IsChecked = existing.Stackable;
            MandatoryCheck.IsChecked = existing.IsMandatory;
        }
        else
        {
            // A new campaign starts on the first enum value (0).
            TypeCombo.SelectedValue = 0;
            StartBox.Text = DateHelper.ToDateTimeText(DateTime.Now);
            EndBox.Text = DateHelper.ToDateTimeText(DateTime.Now.AddMonths(1));
        }
        // Called explicitly because setting SelectedValue above may have run Type_Changed before
        // every panel was ready, and a new campaign may never raise it.
        UpdateTypePanels();
        UpdateBranchPanel();
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>
    /// Turns minutes after midnight into HH:mm, e.g. 545 gives "09:05"; null gives an empty box.
    /// </summary>
    private static string MinToText(int? min) => min == null ? "" : $"{min.Value / 60:00}:{min.Value % 60:00}";

    // ==================================================================================
    // DİNAMİK ALANLAR — türe göre görünürlük
    // ==================================================================================

    private void Type_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateTypePanels();

    private void UpdateTypePanels()
    {
        // Guards against the selection event firing while the XAML is still loading and
        // later-named controls are still null.
        if (CatPanel == null) return;
        // No selection is treated as enum value 0.
        var t = (CampaignType)(TypeCombo.SelectedValue as int? ?? 0);

        CatPanel.Visibility = t == CampaignType.KategoriYuzde ? Visibility.Visible : Visibility.Collapsed;
        // XAlYOde needs a target product as well as its buy/pay quantities, so it shows both
        // ProdPanel and XYPanel.
        ProdPanel.Visibility = (t == CampaignType.UrunYuzde || t == CampaignType.XAlYOde) ? Visibility.Visible : Visibility.Collapsed;
        MinPanel.Visibility = (t == CampaignType.MinTutarYuzde || t == CampaignType.MinTutarTutar) ? Visibility.Visible : Visibility.Collapsed;
        XYPanel.Visibility = t == CampaignType.XAlYOde ? Visibility.Visible : Visibility.Collapsed;
        HediyePanel.Visibility = t == CampaignType.Hediye ? Visibility.Visible : Visibility.Collapsed;

        // “%30 İNDİRİM” alanı: yüzde olan türlerde; tutar olanlarda onun yerine tutar girilir
        bool money = t == CampaignType.TumSiparisTutar || t == CampaignType.MinTutarTutar;
        // These two types take no discount value; their benefit comes from the buy/pay quantities
        // or the gift list.
        bool noValue = t == CampaignType.XAlYOde || t == CampaignType.Hediye;
        ValueLabel.Text = money ? "İNDİRİM TUTARI (₺)" : "İNDİRİM (%)";
        ValueBox.IsEnabled = !noValue;

        TypeDescText.Text = Campaign.TypeDescription(t);
        RefreshSummary();
    }

    private void Preview_Click(object sender, RoutedEventArgs e) => RefreshSummary();

    /// <summary>Girilenlere göre canlı özet — kasiyer ve personel ne olacağını anında görür.</summary>
    private void RefreshSummary()
    {
        // Skips the refresh while SummaryText has not been created yet.
        if (SummaryText == null) return;
        // Any exception from parsing or from the Summary property leaves a placeholder instead of
        // breaking the form.
        try { SummaryText.Text = BuildPreview().Summary; }
        catch { SummaryText.Text = "(özet oluşturulamadı)"; }
    }

    /// <summary>
    /// Builds an unsaved Campaign purely for the summary text; fields that fail to parse stay at 0
    /// or null instead of raising errors.
    /// </summary>
    private Campaign BuildPreview()
    {
        var t = (CampaignType)(TypeCombo.SelectedValue as int? ?? 0);
        TryDec(ValueBox.Text, out var val);
        // Takes the minimum amount from MinBox or GiftMinBox depending on the type, the same
        // choice Save_Click makes.
        decimal min = 0; if (t == CampaignType.MinTutarYuzde || t == CampaignType.MinTutarTutar) TryDec(MinBox.Text, out min);
        else if (t == CampaignType.Hediye) TryDec(GiftMinBox.Text, out min);
        TryDec(BuyBox.Text, out var buy); TryDec(PayBox.Text, out var pay);
        // An unparsable date stays at default and is replaced by DateTime.Now below.
        DateHelper.TryParseDateTime(StartBox.Text, out var ss); DateHelper.TryParseDateTime(EndBox.Text, out var ee);
        int days = (D1.IsChecked == true ? 1 : 0) | (D2.IsChecked == true ? 2 : 0) | (D3.IsChecked == true ? 4 : 0)
                 | (D4.IsChecked == true ? 8 : 0) | (D5.IsChecked == true ? 16 : 0) | (D6.IsChecked == true ? 32 : 0) | (D7.IsChecked == true ? 64 : 0);

        // The category and product names are looked up again on every refresh because the summary
        // shows names, not Ids.
        int? cid = CatPicker.SelectedValue; string? cat = cid is int c ? new ProductCategoryService().GetAll().FirstOrDefault(x => x.Id == c)?.Name : null;
        int? pid = ProdPicker.SelectedValue; string? prod = pid is int p ? new ProductService().GetById(p)?.Name : null;

        return new Campaign
        {
            Type = t, Value = val, MinAmount = min, BuyQty = buy, PayQty = pay,
            TargetCategoryName = cat, TargetProductName = prod,
            StartDateTime = ss == default ? DateTime.Now : ss, EndDateTime = ee == default ? DateTime.Now : ee,
            DaysOfWeek = days, DailyStartMin = ParseMin(DailyStartBox.Text), DailyEndMin = ParseMin(DailyEndBox.Text),
            AllBranches = AllBranchesCheck.IsChecked == true, BranchIds = _branches.Where(b => b.IsSelected).Select(b => b.Id).ToList(),
            Stackable = StackableCheck.IsChecked == true, IsMandatory = MandatoryCheck.IsChecked == true,
            Conditions = _conds.ToList(), Gifts = _gifts.ToList(),
        };
    }

    // ==================================================================================
    // ŞUBE SEÇİMİ
    // ==================================================================================

    public class BranchSel
    {
        /// <summary>
        /// Row model for the branch check list; the IsSelected value on each row is what Save_Click
        /// reads back.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// Assigned once in the constructor; the null check in UpdateBranchPanel covers calls before
    /// that assignment.
    /// </summary>
    private readonly List<BranchSel> _branches;

    private void AllBranches_Changed(object sender, RoutedEventArgs e) => UpdateBranchPanel();

    private void UpdateBranchPanel()
    {
        if (BranchPanel == null) return;
        bool all = AllBranchesCheck.IsChecked == true;
        // With all branches ticked, the list is greyed out but the ticks are kept, so BranchIds
        // still receives the selected rows on save.
        BranchList.IsEnabled = !all;
        BranchPanel.Opacity = all ? 0.5 : 1;
        // Shows the empty-state text only when the company has no branches at all.
        if (NoBranchText != null) NoBranchText.Visibility = _branches != null && _branches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ==================================================================================
    // KAYDET
    // ==================================================================================

    private bool TryDec(string? t, out decimal v) => decimal.TryParse((t ?? "").Trim().Replace('.', ','), NumberStyles.Any, Tr, out v);

    /// <summary>
    /// Parses "H:m" into minutes after midnight, clamping each part; "9:05" gives 545, "25:70"
    /// gives 23*60+59 = 1439, and "0930" or an empty box gives null.
    /// </summary>
    private int? ParseMin(string? t)
    {
        t = (t ?? "").Trim(); if (t.Length == 0) return null;
        var p = t.Split(':');
        return p.Length == 2 && int.TryParse(p[0], out var h) && int.TryParse(p[1], out var m)
            ? Math.Clamp(h, 0, 23) * 60 + Math.Clamp(m, 0, 59) : null;
    }

    /// <summary>
    /// Each check returns at the first failure, so the user sees one message at a time and nothing
    /// in _c changes until every check has passed.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        var type = (CampaignType)(TypeCombo.SelectedValue as int? ?? 0);

        if (CodeHelper.Normalize(CodeBox.Text).Length == 0) { Err("Kod giriniz."); return; }
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { Err("Ad giriniz."); return; }

        if (!DateHelper.TryParseDateTime(StartBox.Text, out var start)) { Err("Başlangıç gg.aa.yyyy SS:dd biçiminde olmalı."); return; }
        if (!DateHelper.TryParseDateTime(EndBox.Text, out var end)) { Err("Bitiş gg.aa.yyyy SS:dd biçiminde olmalı."); return; }
        if (end < start) { Err("Bitiş başlangıçtan önce olamaz."); return; }

        decimal value = 0;
        // The value must parse and be non-negative for every type except XAlYOde and Hediye, which
        // keep 0.
        if (type != CampaignType.XAlYOde && type != CampaignType.Hediye && (!TryDec(ValueBox.Text, out value) || value < 0)) { Err("Geçerli değer giriniz."); return; }
        // For types that use no minimum, MinAmount is saved as 0 even if a box still holds an old
        // value.
        decimal min = 0; if (type == CampaignType.MinTutarYuzde || type == CampaignType.MinTutarTutar) TryDec(MinBox.Text, out min);

        if (type == CampaignType.KategoriYuzde && CatPicker.SelectedValue == null) { Err("Hedef kategori seçiniz."); return; }
        if ((type == CampaignType.UrunYuzde || type == CampaignType.XAlYOde) && ProdPicker.SelectedValue == null) { Err("Hedef ürün seçiniz."); return; }

        decimal buy = 0, pay = 0;
        if (type == CampaignType.XAlYOde)
        {
            TryDec(BuyBox.Text, out buy); TryDec(PayBox.Text, out pay);
            // Requires 0 ≤ pay < buy, e.g. buy 3 pay 2 passes while buy 3 pay 3 fails.
            if (buy <= 0 || pay < 0 || pay >= buy) { Err("X Al Y Öde: 'kaç al' > 'kaç öde' olmalı."); return; }
        }

        // Hediye ürün: ikramlar + asgari tutar doğrula
        if (type == CampaignType.Hediye)
        {
            // Hediye reads its minimum from GiftMinBox, overriding the value set above.
            TryDec(GiftMinBox.Text, out min);
            if (_gifts.Count == 0) { Err("En az bir ikram (hediye) ürün ekleyin."); return; }
        }

        bool all = AllBranchesCheck.IsChecked == true;
        var branches = _branches.Where(b => b.IsSelected).Select(b => b.Id).ToList();
        // The branch check is skipped only when all branches is ticked.
        if (!all && branches.Count == 0) { Err("En az bir şube seçin ya da 'Tüm şubeler'i işaretleyin."); return; }

        int days = (D1.IsChecked == true ? 1 : 0) | (D2.IsChecked == true ? 2 : 0) | (D3.IsChecked == true ? 4 : 0)
                 | (D4.IsChecked == true ? 8 : 0) | (D5.IsChecked == true ? 16 : 0) | (D6.IsChecked == true ? 32 : 0) | (D7.IsChecked == true ? 64 : 0);

        _c.Code = CodeBox.Text; _c.Name = NameBox.Text.Trim();
        _c.Description = string.IsNullOrWhiteSpace(DescBox.Text) ? null : DescBox.Text.Trim();
        _c.Type = type; _c.Value = value; _c.MinAmount = min;
        _c.BuyQty = buy;
        _c.PayQty = pay;
        // Target Ids are cleared for types that do not use them, so switching type drops a stale
        // target.
        _c.TargetCategoryId = type == CampaignType.KategoriYuzde ? (int?)CatPicker.SelectedValue : null;
        _c.TargetProductId = (type == CampaignType.UrunYuzde || type == CampaignType.XAlYOde) ? (int?)ProdPicker.SelectedValue : null;
        _c.StartDateTime = start; _c.EndDateTime = end;
        _c.DaysOfWeek = days; _c.DailyStartMin = ParseMin(DailyStartBox.Text); _c.DailyEndMin = ParseMin(DailyEndBox.Text);
        _c.AllBranches = all; _c.BranchIds = branches;
        _c.IsActive = ActiveCheck.IsChecked == true; _c.Stackable = StackableCheck.IsChecked == true;
        _c.IsMandatory = MandatoryCheck.IsChecked == true;
        // Conditions and gifts are saved only for Hediye; any other type stores empty lists.
        _c.Conditions = type == CampaignType.Hediye ? _conds.ToList() : new();
        _c.Gifts = type == CampaignType.Hediye ? _gifts.ToList() : new();

        // On failure the exception message is shown and the dialog stays open with _c already
        // holding the edited values.
        try { _service.Save(_c, Session.CurrentUserId); DialogResult = true; Close(); }
        catch (Exception ex) { Err(ex.Message); }
    }

    /// <summary>
    /// Adds one condition row; a quantity that is missing, unparsable or ≤ 0 becomes 1, and picking
    /// the same product twice adds two rows.
    /// </summary>
    private void AddCond_Click(object sender, RoutedEventArgs e)
    {
        if (CondProdPicker.SelectedValue is not int pid) { Dialog.Warn("Koşul ürünü seçin.", "Kampanya"); return; }
        TryDec(CondQtyBox.Text, out var qty);
        if (qty <= 0) qty = 1;
        // The product name is stored only for display in the list and the summary.
        var pName = new ProductService().GetById(pid)?.Name;
        _conds.Add(new CampaignCondition { ProductId = pid, MinQty = qty, ProductName = pName });
        // Resets the inputs so the next condition starts clean.
        CondProdPicker.SelectedValue = null; CondQtyBox.Text = "1";
        RefreshSummary();
    }

    private void RemoveCond_Click(object s, RoutedEventArgs e)
    {
        // The remove button carries its row item in Tag, so the row can be removed without
        // tracking indexes.
        if ((s as FrameworkElement)?.Tag is CampaignCondition cc) { _conds.Remove(cc); RefreshSummary(); }
    }

    /// <summary>
    /// Same flow as AddCond_Click but for gift rows, with the quantity going into Qty.
    /// </summary>
    private void AddGift_Click(object sender, RoutedEventArgs e)
    {
        if (GiftProdPicker.SelectedValue is not int pid) { Dialog.Warn("İkram ürünü seçin.", "Kampanya"); return; }
        TryDec(GiftQtyBox.Text, out var qty);
        if (qty <= 0) qty = 1;
        var pName = new ProductService().GetById(pid)?.Name;
        _gifts.Add(new CampaignGift { ProductId = pid, Qty = qty, ProductName = pName });
        GiftProdPicker.SelectedValue = null; GiftQtyBox.Text = "1";
        RefreshSummary();
    }

    private void RemoveGift_Click(object s, RoutedEventArgs e)
    {
        // Removes the gift row whose item is held in the button's Tag.
        if ((s as FrameworkElement)?.Tag is CampaignGift gg) { _gifts.Remove(gg); RefreshSummary(); }
    }

    /// <summary>
    /// Reports an error both as inline text and as a warning dialog.
    /// </summary>
    private void Err(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; Dialog.Warn(m, "Kampanya"); }
    private void Cancel_Click(object s, RoutedEventArgs e) { DialogResult = false; Close(); }
    /// <summary>
    /// DragMove is only called while the left button is down, letting the custom header move the
    /// window.
    /// </summary>
    private void Header_MouseLeftButtonDown(object s, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
