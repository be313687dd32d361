/*
 * Collects one VAT rate with a validity period and exposes it as Result when the dialog closes
 * with true. Inputs are checked in order: type, rate, start, then the optional end. The first
 * failure is shown in ErrorText without closing.
 */
using System.Windows;
using System.Windows.Input;

using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Views;

/// <summary>Bir KDV tipinde geçerlilik aralığıyla oran ekleme penceresi.</summary>
public partial class TaxRateEditWindow : Window
{
    public TaxGroupRate? Result { get; private set; }

    public TaxRateEditWindow()
    {
        InitializeComponent();
        TypeCombo.ItemsSource = Enum.GetValues<VatType>()
            .Select(v => new VatTypeOption((int)v, v.ToTr()))
            .ToList();
        // Selects the second entry. Enum.GetValues lists VatType members in order of their
        // underlying values.
        TypeCombo.SelectedIndex = 1;
        // Varsayılan aralık: takvim yılı
        var y = DateTime.Today.Year;
        StartBox.Text = DateHelper.ToText(new DateTime(y, 1, 1));
        EndBox.Text = DateHelper.ToText(new DateTime(y, 12, 31));
        Loaded += (_, _) => RateBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();

        // Stops when nothing is selected or the selected value is not an int. Otherwise that int
        // is cast back to VatType for Result.
        if (TypeCombo.SelectedValue is not int vt) { ShowError("Tip seçiniz."); return; }

        // Dots become commas, and the text is parsed with Turkish culture, where the comma is the
        // decimal separator. So "18.5" and "18,5" both give 18.5. Zero is accepted and negatives
        // are rejected.
        if (!decimal.TryParse(RateBox.Text.Trim().Replace('.', ','),
                System.Globalization.NumberStyles.Any,
                new System.Globalization.CultureInfo("tr-TR"), out var rate) || rate < 0)
        {
            ShowError("Geçerli bir oran giriniz (ör. 20).");
            return;
        }
        if (!DateHelper.TryParse(StartBox.Text, out var start))
        {
            ShowError("Başlangıç tarihi gg.aa.yyyy biçiminde olmalı.");
            return;
        }
        // An empty end box leaves the rate open-ended, with EndDate null.
        DateTime? end = null;
        if (!string.IsNullOrWhiteSpace(EndBox.Text))
        {
            if (!DateHelper.TryParse(EndBox.Text, out var ed))
            {
                ShowError("Bitiş tarihi gg.aa.yyyy biçiminde olmalı.");
                return;
            }
            // Only an earlier end is refused. An end equal to the start is allowed and gives a
            // one-day range.
            if (ed < start) { ShowError("Bitiş tarihi başlangıçtan önce olamaz."); return; }
            end = ed;
        }

        Result = new TaxGroupRate
        {
            VatType = (VatType)vt,
            Rate = rate,
            StartDate = start,
            EndDate = end
        };
        DialogResult = true;
        Close();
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
