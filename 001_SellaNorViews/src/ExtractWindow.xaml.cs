/*
 * Shows a running-balance statement for one cash register, POS terminal, bank account or
 * meal-voucher account over a date range, and exports it. The constructor fills the branch and
 * type lists. The Loaded handler then sets the dates, opens the _ready gate and selects the
 * starting type. Changing the type or branch reloads the account list through LoadAccounts.
 * Selecting an account runs Load, which asks ExtractService for an ExtractResult and shows its
 * rows and totals. That result stays in _result, and BuildTable reads it for the Excel, CSV and
 * PDF exports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

public partial class ExtractWindow : Window
{
    /// <summary>
    /// The integer values 0 to 3 serve as the type combo's item values, so an initialType of 2
    /// selects Bank.
    /// </summary>
    private enum AccType { Cash, Pos, Bank, Voucher }

    private readonly ExtractService _extract = new();
    /// <summary>
    /// Holds the most recently loaded statement so exports reuse it without querying again; it is
    /// reset to an empty result whenever the grid is cleared.
    /// </summary>
    private ExtractResult _result = new();
    /// <summary>
    /// Stays false until Loaded runs, so selection events raised while the combos are filled in the
    /// constructor make LoadAccounts and Load return early.
    /// </summary>
    private bool _ready;

    public ExtractWindow(int initialType = 0)
    {
        InitializeComponent();

        // With no current company, branches are looked up for id 0.
        int companyId = Session.CurrentCompany?.Id ?? 0;
        var branches = new List<ComboItem>();
        branches.AddRange(new BranchService().GetByCompany(companyId)
            .Select(b => new ComboItem(b.Id, b.Name)));
        BranchCombo.ItemsSource = branches;
        // Prefers the session's branch, then the first listed branch, and stays null when no
        // branches come back.
        BranchCombo.SelectedValue = Session.CurrentBranch?.Id ?? branches.FirstOrDefault()?.Value;

        TypeCombo.ItemsSource = new[]
        {
            new ComboItem((int)AccType.Cash, "💵 Nakit Kasa"),
            new ComboItem((int)AccType.Pos, "💳 POS / Kredi Kartı"),
            new ComboItem((int)AccType.Bank, "🏦 Banka Hesabı"),
            new ComboItem((int)AccType.Voucher, "🎫 Yemek Çeki"),
        };
        // The dates and _ready are set before the type is selected, so the resulting Type_Changed
        // finds the gate open and a date range already in place.
        Loaded += (_, _) =>
        {
            FromBox.SelectedDate = DateTime.Today.AddDays(-30);
            ToBox.SelectedDate = DateTime.Today;
            _ready = true;
            TypeCombo.SelectedValue = initialType;
        };
    }

    /// <summary>
    /// Falls back to Cash when no type is selected yet.
    /// </summary>
    private AccType CurrentType => TypeCombo.SelectedValue is int i ? (AccType)i : AccType.Cash;

    private void LoadAccounts()
    {
        if (!_ready) return;
        var branchId = BranchCombo.SelectedValue as int?;
        // Bank accounts are listed without a branch filter, so the branch picker is hidden for
        // them.
        BranchPanel.Visibility = CurrentType == AccType.Bank ? Visibility.Collapsed : Visibility.Visible;

        List<ComboItem> list = CurrentType switch
        {
            AccType.Cash => new CashRegisterService().GetAll(includeDeleted: false).Where(x => x.IsActive && x.BranchId == branchId)
                .Select(x => new ComboItem(x.Id, $"{x.Name} ({x.ScopeText})")).ToList(),
            AccType.Pos => new PosService().GetAll(includeDeleted: false).Where(x => x.IsActive && x.BranchId == branchId)
                .Select(x => new ComboItem(x.Id, $"{x.Name} ({x.ScopeText})")).ToList(),
            AccType.Bank => new BankAccountService().GetAll(includeDeleted: false).Where(x => x.IsActive)
                .Select(x => new ComboItem(x.Id, x.Display)).ToList(),
            AccType.Voucher => new MealVoucherAccountService().GetAll(includeDeleted: false).Where(x => x.IsActive && x.BranchId == branchId)
                .Select(x => new ComboItem(x.Id, x.Name)).ToList(),
            _ => new List<ComboItem>()
        };
        AccountCombo.ItemsSource = list;
        // Selecting the first account raises Account_Changed, which loads its statement; an empty
        // list clears the grid instead.
        if (list.Count > 0) AccountCombo.SelectedIndex = 0;
        else { AccountCombo.SelectedIndex = -1; ClearGrid(); }
    }

    private void Load()
    {
        if (!_ready) return;
        if (AccountCombo.SelectedValue is not int id) { ClearGrid(); return; }
        try
        {
            // A missing date counts as today.
            var from = FromBox.SelectedDate ?? DateTime.Today;
            var to = ToBox.SelectedDate ?? DateTime.Today;
            // A reversed range is swapped, so from the 10th to the 5th becomes from the 5th to the
            // 10th.
            if (to < from) (from, to) = (to, from);

            _result = CurrentType switch
            {
                AccType.Cash => _extract.GetCashExtract(id, from, to),
                AccType.Pos => _extract.GetPosExtract(id, from, to),
                AccType.Bank => _extract.GetBankExtract(id, from, to),
                AccType.Voucher => _extract.GetVoucherExtract(id, from, to),
                _ => new ExtractResult()
            };

            ExtractGrid.ItemsSource = _result.Rows;
            OpeningText.Text = $"{_result.Opening:N2}";
            InText.Text = $"{_result.TotalIn:N2}";
            OutText.Text = $"{_result.TotalOut:N2}";
            ClosingText.Text = $"{_result.Closing:N2}";
            TitleText.Text = "📒 " + (TypeCombo.SelectedItem as ComboItem)?.Text + " Ekstresi · " + (AccountCombo.SelectedItem as ComboItem)?.Text;
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
    }

    private void ClearGrid()
    {
        _result = new ExtractResult();
        ExtractGrid.ItemsSource = null;
        // All four totals are reset to zero text together with the grid.
        OpeningText.Text = InText.Text = OutText.Text = ClosingText.Text = "0,00";
    }

    private ReportTable BuildTable()
    {
        string name = (AccountCombo.SelectedItem as ComboItem)?.Text ?? "";
        var t = new ReportTable
        {
            Title = (TypeCombo.SelectedItem as ComboItem)?.Text + " Ekstresi — " + name,
            Subtitle = $"{FromBox.SelectedDate:dd.MM.yyyy} - {ToBox.SelectedDate:dd.MM.yyyy}  ·  Açılış: {_result.Opening:N2}  ·  Kapanış: {_result.Closing:N2}",
            Columns =
            {
                new ReportColumn("Tarih", 120),
                new ReportColumn("İşlem", 130),
                new ReportColumn("Açıklama", 200),
                new ReportColumn("Giriş", 100, true),
                new ReportColumn("Çıkış", 100, true),
                new ReportColumn("Bakiye", 110, true),
            }
        };
        // The opening balance goes in as the first row with empty amount cells, so the balance
        // column starts from it.
        t.Rows.Add(new object[] { "", "AÇILIŞ BAKİYE", "", null!, null!, _result.Opening });
        foreach (var r in _result.Rows)
            t.Rows.Add(new object[] { r.DateText, r.TypeText, r.Note, r.In == 0 ? null! : r.In, r.Out == 0 ? null! : r.Out, r.Running });
        // The footer pairs the summed ins and outs with the closing balance.
        t.Footer = new object[] { "TOPLAM / KAPANIŞ", "", "", _result.TotalIn, _result.TotalOut, _result.Closing };
        return t;
    }

    private void Type_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => LoadAccounts();
    private void Branch_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => LoadAccounts();
    private void Account_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => Load();
    private void Show_Click(object sender, RoutedEventArgs e) => Load();
    /// <summary>
    /// Exports run only when an account is selected and use the table built from the last loaded
    /// result.
    /// </summary>
    private void Excel_Click(object sender, RoutedEventArgs e) { if (AccountCombo.SelectedValue != null) Exporter.SaveExcel(BuildTable()); }
    private void Csv_Click(object sender, RoutedEventArgs e) { if (AccountCombo.SelectedValue != null) Exporter.SaveCsv(BuildTable()); }
    private void Pdf_Click(object sender, RoutedEventArgs e) { if (AccountCombo.SelectedValue != null) Exporter.PrintPdf(BuildTable()); }
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Lets the window be dragged by its header while the left button is held.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
