/*
 * Collects the price data for one product unit and turns it into one or two ProductPrice records
 * in Results. The constructor fills the combo boxes from the services, puts an id-0 "general"
 * entry first in each condition combo, and then either loads an existing price or picks defaults.
 * Save_Click checks the unit, currency, prices, dates and list price in that order and stops at
 * the first failure. On success it fills Results and closes with DialogResult true, so callers
 * read Results only after a true result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>
/// Ürün detay ekranındaki «Yeni Fiyat» /  «Fiyatı Düzenle» diyaloğu.
/// Alış / satış / liste fiyatı, geçerlilik aralığı, koşullar (şube,
/// müşteri, grup, fiyat listesi) ve aktiflik.
/// </summary>
public partial class ProductPriceEditWindow : Window
{
    /// <summary>
    /// The Turkish culture is used for both formatting and parsing, so the decimal separator is a
    /// comma.
    /// </summary>
    private static readonly CultureInfo Tr = new("tr-TR");

    /// <summary>
    /// Only Save_Click fills this list. It holds the sale record first, then the buy record, and it
    /// stays empty after Cancel.
    /// </summary>
    public List<ProductPrice> Results { get; } = new();

    public ProductPriceEditWindow(
        IEnumerable<ProductUnit> productUnits,
        string? productLabel = null,
        ProductPrice? existing = null)
    {
        InitializeComponent();
        const double wantH = 700;
        // Caps the height at 700 while leaving 40 px of the work area free. For example, a 680 px
        // work area gives a 640 px window.
        Height = Math.Min(wantH, System.Windows.SystemParameters.WorkArea.Height - 40);
        if (!string.IsNullOrWhiteSpace(productLabel))
            HeaderTitle.Text = "Fiyat · " + productLabel;

        // Keeps the first entry for each UnitId so a unit listed twice shows only once.
        var units = productUnits
            .GroupBy(u => u.UnitId)
            .Select(g => g.First())
            .ToList();
        // A unit with no name is shown by its id text.
        UnitCombo.ItemsSource = units.Select(u => new ComboItem(u.UnitId, u.UnitName ?? u.UnitId.ToString())).ToList();

        CurrencyCombo.ItemsSource = new CurrencyService().GetAll()
            .Select(c => new ComboItem(c.Id, c.Code)).ToList();
        // WithGeneral puts the id-0 entry first. Id 0 means "no condition", and CondId later maps
        // it to null.
        BranchCombo.ItemsSource = WithGeneral(
            new BranchService().GetByCompany(Session.CurrentCompany?.Id ?? 0, false)
                .Select(b => new ComboItem(b.Id, b.Display)), "Tüm şubeler");
        CustomerCombo.ItemsSource = WithGeneral(
            new CustomerService().GetAll(false)
                .Select(c => new ComboItem(c.Id, c.Name + " (" + c.Code + ")")), "(Genel)");
        GroupCombo.ItemsSource = WithGeneral(
            new CustomerGroupService().GetAll(false).Select(g => new ComboItem(g.Id, g.Display)), "(Genel)");
        PriceListCombo.ItemsSource = WithGeneral(
            new PriceListService().GetAll(false).Select(p => new ComboItem(p.Id, p.Display)), "(Genel)");

        // Prefers the main unit, then the first unit. With no units, defUnit is null and the combo
        // is set to 0, which Save rejects.
        var mainUnit = units.FirstOrDefault(u => u.IsMainUnit) ?? units.FirstOrDefault();
        var defUnit = mainUnit?.UnitId;
        var defCurrency = new CurrencyService().GetDefaultId();

        if (existing is not null)
        {
            UnitCombo.SelectedValue = existing.UnitId;
            CurrencyCombo.SelectedValue = existing.CurrencyId;
            // An existing record carries one price type. A buy price goes to the buy box and any
            // other type goes to the sale box.
            if (existing.PriceType == PriceType.Alis)
                BuyPriceBox.Text = existing.Price.ToString("0.##", Tr);
            else
                SalePriceBox.Text = existing.Price.ToString("0.##", Tr);
            // A null condition selects the id-0 general entry.
            BranchCombo.SelectedValue = existing.BranchId ?? 0;
            CustomerCombo.SelectedValue = existing.CustomerId ?? 0;
            GroupCombo.SelectedValue = existing.CustomerGroupId ?? 0;
            PriceListCombo.SelectedValue = existing.PriceListId ?? 0;
            StartBox.Text = DateHelper.ToDateTimeText(existing.StartDateTime);
            EndBox.Text = DateHelper.ToDateTimeText(existing.EndDateTime);
            ActiveCheck.IsChecked = existing.IsActive;
            // A null or zero list price is shown blank, so saving without editing stores null.
            ListPriceBox.Text = (existing.ListPrice is { } lp && lp != 0) ? lp.ToString("0.##", Tr) : "";
            TaxInclCheck.IsChecked = existing.IsTaxIncluded;
        }
        else
        {
            UnitCombo.SelectedValue = defUnit ?? 0;
            // Without a default currency, the first item is used. An empty list gives 0, which
            // Save rejects.
            CurrencyCombo.SelectedValue = defCurrency ?? (CurrencyCombo.Items.Count > 0 ? ((ComboItem)CurrencyCombo.Items[0]!).Value : 0);
            BranchCombo.SelectedValue = 0;
            CustomerCombo.SelectedValue = 0;
            GroupCombo.SelectedValue = 0;
            PriceListCombo.SelectedValue = 0;
        }

        Loaded += (_, _) => SalePriceBox.Focus();
    }

    private static List<ComboItem> WithGeneral(IEnumerable<ComboItem> items, string generalText)
    {
        var list = new List<ComboItem> { new(0, generalText) };
        list.AddRange(items);
        return list;
    }

    /// <summary>
    /// Swaps '.' for ',' before parsing with tr-TR, so "12.50" and "12,50" both read as 12.5. Null
    /// is treated as empty and fails to parse.
    /// </summary>
    private bool TryDec(string? text, out decimal value) =>
        decimal.TryParse((text ?? "").Trim().Replace('.', ','), NumberStyles.Any, Tr, out value);

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        // The selected value must be a boxed int, and 0 counts as nothing chosen.
        if (UnitCombo.SelectedValue is not int unitId || unitId == 0)
        { Fail("Birim seçiniz (ör. Adet)."); return; }
        if (CurrencyCombo.SelectedValue is not int currencyId || currencyId == 0)
        { Fail("Döviz seçiniz."); return; }

        // A box holding only whitespace counts as empty.
        bool hasSale = !string.IsNullOrWhiteSpace(SalePriceBox.Text);
        bool hasBuy = !string.IsNullOrWhiteSpace(BuyPriceBox.Text);
        if (!hasSale && !hasBuy)
        { Fail("En az bir fiyat girin: Satış veya Alış."); return; }

        decimal sale = 0, buy = 0;
        // Negative values are rejected and zero is accepted.
        if (hasSale && (!TryDec(SalePriceBox.Text, out sale) || sale < 0))
        { Fail("Satış fiyatı geçerli bir sayı olmalı."); return; }
        if (hasBuy && (!TryDec(BuyPriceBox.Text, out buy) || buy < 0))
        { Fail("Alış fiyatı geçerli bir sayı olmalı."); return; }

        // An empty date box leaves that bound null, meaning open-ended.
        DateTime? start = null, end = null;
        if (!string.IsNullOrWhiteSpace(StartBox.Text))
        {
            if (!DateHelper.TryParseDateTime(StartBox.Text, out var s))
            { Fail("Başlangıç gg.aa.yyyy SS:dd biçiminde olmalı."); return; }
            start = s;
        }
        if (!string.IsNullOrWhiteSpace(EndBox.Text))
        {
            if (!DateHelper.TryParseDateTime(EndBox.Text, out var en))
            { Fail("Bitiş gg.aa.yyyy SS:dd biçiminde olmalı."); return; }
            // Order is checked only when both dates are given, and an end equal to the start
            // passes.
            if (start.HasValue && en < start.Value)
            { Fail("Bitiş, başlangıçtan önce olamaz."); return; }
            end = en;
        }
        decimal? listPrice = null;
        if (!string.IsNullOrWhiteSpace(ListPriceBox.Text))
        {
            if (!TryDec(ListPriceBox.Text, out var lp) || lp < 0)
            { Fail("Liste fiyatı geçerli bir sayı olmalı."); return; }
            listPrice = lp;
        }

        // Clearing rebuilds Results from scratch on each successful save.
        Results.Clear();
        void Add(PriceType type, decimal price)
        {
            // Every record shares the unit, currency, dates, list price, tax flag and conditions.
            // BranchName is filled only when a real branch is chosen; the general entry gives
            // null.
            var p = new ProductPrice
            {
                UnitId = unitId,
                UnitName = (UnitCombo.SelectedItem as ComboItem)?.Text,
                PriceType = type,
                Price = price,
                ListPrice = listPrice,
                IsTaxIncluded = TaxInclCheck.IsChecked ?? false,
                CurrencyId = currencyId,
                CurrencyCode = (CurrencyCombo.SelectedItem as ComboItem)?.Text,
                BranchId = CondId(BranchCombo.SelectedValue),
                BranchName = CondId(BranchCombo.SelectedValue) is int _ ? (BranchCombo.SelectedItem as ComboItem)?.Text : null,
                StartDateTime = start,
                EndDateTime = end,
                CustomerId = CondId(CustomerCombo.SelectedValue),
                CustomerGroupId = CondId(GroupCombo.SelectedValue),
                PriceListId = CondId(PriceListCombo.SelectedValue),
                IsActive = ActiveCheck.IsChecked ?? false,
            };
            Results.Add(p);
        }
        // When both prices are entered, two records are produced, sale first.
        if (hasSale) Add(PriceType.Satis, sale);
        if (hasBuy) Add(PriceType.Alis, buy);

        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Shows the message inline and also in a warning dialog.
    /// </summary>
    private void Fail(string m) { ShowError(m); Dialog.Warn(m, "Fiyat"); }

    /// <summary>
    /// Only a positive int becomes an id. 0, negatives, null and non-int values give null.
    /// </summary>
    private static int? CondId(object? v) => v is int i && i > 0 ? i : (int?)null;

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void HideError() { ErrorText.Visibility = Visibility.Collapsed; }
    /// <summary>
    /// Lets the header drag the borderless window, but only while the left button is pressed.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
