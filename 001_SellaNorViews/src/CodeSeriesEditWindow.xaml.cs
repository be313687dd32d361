/*
 * Edits a code series (type, optional branch, prefix, digit count, next number, active flag) in a
 * dialog. Every field change rebuilds a preview of the next code, and Save validates the same
 * fields strictly before sending a new CodeSeries to the service. An existing series only
 * pre-fills the fields. DialogResult becomes true only after the service saves without throwing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

public partial class CodeSeriesEditWindow : Window
{
    private readonly CodeSeriesService _service = new();

    public CodeSeriesEditWindow(CodeSeries? existing = null)
    {
        InitializeComponent();

        // Lists every enum value, with its int as the value and ToTr text as the label.
        TypeCombo.ItemsSource = Enum.GetValues<CodeSeriesType>()
            .Select(t => new ComboItem((int)t, t.ToTr()))
            .ToList();

        // Branch value 0 stands for all branches; Save turns it into a null BranchId.
        var branches = new System.Collections.Generic.List<ComboItem>
        {
            new ComboItem(0, "(Tüm şubeler — varsayılan)")
        };
        var company = Session.CurrentCompany;
        // With no current company, only the all-branches entry is offered.
        if (company != null)
        {
            branches.AddRange(new BranchService().GetByCompany(company.Id, false)
                .Select(b => new ComboItem(b.Id, b.Name)));
        }
        BranchCombo.ItemsSource = branches;
        BranchCombo.SelectedValue = existing?.BranchId ?? 0;

        if (existing != null)
        {
            TypeCombo.SelectedValue = (int)existing.EntityType;
            PrefixBox.Text = existing.Prefix;
            PaddingBox.Text = existing.Padding.ToString();
            NextBox.Text = existing.NextNumber.ToString();
            ActiveCheck.IsChecked = existing.IsActive;
        }
        else
        {
            // A new series starts on the first type; other fields keep their markup defaults.
            TypeCombo.SelectedIndex = 0;
        }

        UpdatePreview();

        Loaded += (_, _) => PrefixBox.Focus();
    }

    private void Field_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdatePreview();
    }

    private void Field_Changed2(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // Change handlers can fire during InitializeComponent before PreviewText exists.
        if (PreviewText == null) return;
        // Lenient on purpose: bad padding falls back to 6 and values below 1 become 1, whereas
        // Save rejects them. Example: prefix "FAT", padding 4, next 12 gives "FAT0012". PadLeft
        // never truncates, so padding 3 with next 12345 gives "12345".
        int padding = int.TryParse(PaddingBox.Text, out var p) ? Math.Max(1, p) : 6;
        int next = int.TryParse(NextBox.Text, out var n) ? Math.Max(1, n) : 1;
        PreviewText.Text = PrefixBox.Text + next.ToString().PadLeft(padding, '0');
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        // Checks run in order and stop at the first error, which is shown inline.
        if (TypeCombo.SelectedValue is not int typeVal) { ShowError("Kart tipi seçiniz."); return; }
        if (!int.TryParse(PaddingBox.Text.Trim(), out var padding) || padding < 1) { ShowError("Basamak en az 1 olmalı."); return; }
        if (!int.TryParse(NextBox.Text.Trim(), out var next) || next < 1) { ShowError("Başlangıç no en az 1 olmalı."); return; }

        try
        {
            _service.Save(new CodeSeries
            {
                EntityType = (CodeSeriesType)typeVal,
                BranchId = (BranchCombo.SelectedValue is int b && b > 0) ? b : (int?)null,
                Prefix = PrefixBox.Text.Trim(),
                Padding = padding,
                NextNumber = next,
                IsActive = ActiveCheck.IsChecked == true
            }, Session.CurrentUserId);
            // ShowDialog returns true only on this path.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Service errors appear inline and the window stays open for correction.
            ShowError(ex.Message);
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string m)
    {
        ErrorText.Text = m;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
