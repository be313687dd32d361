/*
 * Edits an existing company in a borderless modal. The constructor copies the company's fields,
 * currency and location into the form and loads both stored logos. The pick and clear handlers
 * change only the in-memory logo bytes and their previews. Save writes the form back onto the same
 * Company object, updates it, and then saves the two logos. Nothing reaches the service until
 * Save, so Cancel discards logo changes.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
using Microsoft.Win32;

namespace SellaNor.Views;

/// <summary>Şirket düzenleme + renkli/mono logo yükleme.</summary>
public partial class CompanyEditWindow : Window
{
    private readonly Company _company;
    private readonly CompanyService _companyService = new();
    /// <summary>
    /// Current logo bytes as shown in the previews; null means no logo, and these values are what
    /// Save sends.
    /// </summary>
    private byte[]? _logoColor;
    private byte[]? _logoMono;

    public CompanyEditWindow(Company company)
    {
        InitializeComponent();
        _company = company;

        TitleText.Text = $"Şirket Düzenle · {company.Code}";
        CodeBox.Text = company.Code;
        NameBox.Text = company.Name;
        PhoneBox.Text = company.Phone;
        TaxNumberBox.Text = company.TaxNumber;
        TaxOfficeBox.Text = company.TaxOffice;
        AddressBox.Text = company.Address;
        ActiveCheck.IsChecked = company.IsActive;

        CurrencyCombo.ItemsSource = new CurrencyService().GetAll();
        // A company without a currency falls back to the service's default id.
        CurrencyCombo.SelectedValue = company.CurrencyId ?? new CurrencyService().GetDefaultId();
        Location.Initialize(company.CountryId, company.CityId, company.DistrictId);

        var (c, m) = _companyService.GetLogos(company.Id);
        _logoColor = c;
        _logoMono = m;
        ColorPreview.Source = ToImage(c);
        MonoPreview.Source = ToImage(m);

        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>
    /// Returns null for missing or empty data, so the preview is blank. OnLoad decodes the whole
    /// stream inside EndInit, which is why the MemoryStream can be disposed on return. Freeze makes
    /// the bitmap immutable.
    /// </summary>
    private static BitmapImage? ToImage(byte[]? data)
    {
        if (data == null || data.Length == 0) return null;
        var img = new BitmapImage();
        using var ms = new MemoryStream(data);
        img.BeginInit();
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = ms;
        img.EndInit();
        img.Freeze();
        return img;
    }

    private byte[]? PickImage()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Görseller|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
            Title  = "Logo seç"
        };
        // A cancelled dialog yields null, which the callers treat as keeping the current logo.
        return dlg.ShowDialog() == true ? File.ReadAllBytes(dlg.FileName) : null;
    }

    private void PickColor_Click(object sender, RoutedEventArgs e)
    {
        var data = PickImage();
        if (data == null) return;
        _logoColor = data;
        ColorPreview.Source = ToImage(data);
    }

    private void PickMono_Click(object sender, RoutedEventArgs e)
    {
        var data = PickImage();
        if (data == null) return;
        _logoMono = data;
        MonoPreview.Source = ToImage(data);
    }

    private void ClearColor_Click(object sender, RoutedEventArgs e)
    {
        _logoColor = null;
        ColorPreview.Source = null;
    }

    private void ClearMono_Click(object sender, RoutedEventArgs e)
    {
        _logoMono = null;
        MonoPreview.Source = null;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowError("Şirket adını giriniz."); return; }

        try
        {
            SaveButton.IsEnabled = false;
            // Only the name is trimmed; the other text fields are stored as typed.
            _company.Name      = NameBox.Text.Trim();
            _company.Phone     = PhoneBox.Text;
            _company.TaxNumber = TaxNumberBox.Text;
            _company.TaxOffice = TaxOfficeBox.Text;
            _company.Address   = AddressBox.Text;
            _company.IsActive  = ActiveCheck.IsChecked == true;
            _company.CountryId = Location.CountryId;
            _company.CityId    = Location.CityId;
            _company.DistrictId= Location.DistrictId;
            // Resolves to null when no currency is selected.
            _company.CurrencyId= CurrencyCombo.SelectedValue as int?;

            // The company row is updated before the logos. If Update throws, the logos are not
            // saved, the error is shown, the window stays open, and finally re-enables the button.
            _companyService.Update(_company, Session.CurrentUserId);
            _companyService.SaveLogos(_company.Id, _logoColor, _logoMono, Session.CurrentUserId);
            DialogResult = true;
            Close();
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { SaveButton.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void HideError() { ErrorText.Visibility = Visibility.Collapsed; }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
