/*
 * Admin window code that manages countries, cities, districts and main units in one place. A
 * radio-button menu sets the current kind, and that kind decides which grid and filters are shown
 * and which load, add and delete-toggle path runs. The country and city filters are set up with
 * loaders and quick-add callbacks. A country change reloads cities, or the city filter plus
 * districts; a city change reloads districts. Add opens a QuickAddWindow whose callback calls the
 * location or unit service. The delete toggle flips a record's deleted flag in the table for the
 * current kind and then reloads that grid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.SqlClient;
using SellaNor.Data;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>Ülke, şehir, ilçe ve ana birim tanımlarının tek pencereden yönetimi (yöneticiler için).</summary>
public partial class SystemDefinitionsWindow : Window
{
    /// <summary>
    /// Tracks the selected menu entry; None means no grid is shown and add, delete and reload do
    /// nothing.
    /// </summary>
    private enum Kind { None, Countries, Cities, Districts, Units }

    /// <summary>
    /// Shared state read by the filter handlers, Add_Click, DeleteToggle_Click and ReloadCurrent.
    /// </summary>
    private Kind _kind = Kind.None;

    private readonly LocationService _loc = new();
    private readonly MainUnitService _units = new();

    public SystemDefinitionsWindow()
    {
        InitializeComponent();
        // For non-admins, Close is deferred to the Loaded event and the return skips filter setup,
        // so the window only opens to close itself.
        if (!Session.IsSysAdmin)
        {
            Dialog.Warn("Sistem tanımları yalnızca yöneticiler içindir.", "Yetki");
            Loaded += delegate { Close(); };
            return;
        }

        CountryFilter.Configure(() => _loc.GetCountries(false), AddCountry);
        // Lists the cities of the selected country, or an empty array when no country is selected;
        // the second argument lets the filter add an entry through the same quick-add dialog as
        // the Add button.
        CityFilter.Configure(() => CountryFilter.SelectedValue is { } c ? _loc.GetCities(c, false) : Array.Empty<City>(), AddCity);

        // In district mode the city filter is reloaded before LoadDistricts, so the district grid
        // reads a selection from the new country's city list.
        CountryFilter.SelectionChanged += (_, _) =>
        {
            if (_kind == Kind.Cities) LoadCities();
            else if (_kind == Kind.Districts) { CityFilter.Reload(); LoadDistricts(); }
        };
        CityFilter.SelectionChanged += (_, _) => { if (_kind == Kind.Districts) LoadDistricts(); };
    }

    // ==================================================================
    // Menü seçimi
    // ==================================================================
    private void Menu_Checked(object sender, RoutedEventArgs e)
    {
        // Kurulum sırasında sender null olarak tetiklenebilir; o zaman işlem yok
        if (!IsLoaded && sender is not RadioButton) return;

        // Compares the sender by reference with each menu button; any other sender gives None,
        // which leaves every grid hidden.
        _kind = sender == MenuCountries ? Kind.Countries
            : sender == MenuCities ? Kind.Cities
            : sender == MenuDistricts ? Kind.Districts
            : sender == MenuUnits ? Kind.Units
            : Kind.None;

        // Everything is hidden first so each case turns on only its own grid and filters; the hint
        // stays hidden after the first choice.
        HintText.Visibility = Visibility.Collapsed;
        CountriesGrid.Visibility = Visibility.Collapsed;
        CitiesGrid.Visibility = Visibility.Collapsed;
        DistrictsGrid.Visibility = Visibility.Collapsed;
        UnitsGrid.Visibility = Visibility.Collapsed;
        FilterPanel.Visibility = Visibility.Collapsed;
        CityFilter.Visibility = Visibility.Collapsed;
        CityFilterLabel.Visibility = Visibility.Collapsed;
        AddButton.Visibility = Visibility.Visible;
        // Rights are checked again on each menu switch.
        DeleteToggleButton.Visibility = Session.IsSysAdmin ? Visibility.Visible : Visibility.Collapsed;

        switch (_kind)
        {
            case Kind.Countries:
                ContentTitle.Text = "Ülkeler";
                CountriesGrid.Visibility = Visibility.Visible;
                LoadCountries();
                break;
            case Kind.Cities:
                ContentTitle.Text = "Şehirler";
                FilterPanel.Visibility = Visibility.Visible;
                CitiesGrid.Visibility = Visibility.Visible;
                LoadCities();
                break;
            case Kind.Districts:
                ContentTitle.Text = "İlçeler";
                FilterPanel.Visibility = Visibility.Visible;
                // Districts need both filters: the country narrows the city list and the city
                // narrows the districts.
                CityFilter.Visibility = Visibility.Visible;
                CityFilterLabel.Visibility = Visibility.Visible;
                DistrictsGrid.Visibility = Visibility.Visible;
                LoadDistricts();
                break;
            case Kind.Units:
                ContentTitle.Text = "Ana Birimler";
                UnitsGrid.Visibility = Visibility.Visible;
                LoadUnits();
                break;
        }
    }

    private void LoadCountries() => CountriesGrid.ItemsSource = _loc.GetCountries(true);

    /// <summary>
    /// With no country selected (or no city, for districts) the grid is cleared by setting
    /// ItemsSource to null.
    /// </summary>
    private void LoadCities() => CitiesGrid.ItemsSource = CountryFilter.SelectedValue is { } c ? _loc.GetCities(c, true) : null;

    private void LoadDistricts() => DistrictsGrid.ItemsSource = CityFilter.SelectedValue is { } c ? _loc.GetDistricts(c, true) : null;

    private void LoadUnits() => UnitsGrid.ItemsSource = _units.GetAll(true);

    // ==================================================================
    // Ekle / Sil-Geri Al
    // ==================================================================
    private void DeleteToggle_Click(object sender, RoutedEventArgs e)
    {
        // Maps the kind to its grid and table name; None gives a null grid, which ends in the
        // select-a-record message.
        var (grid, table) = _kind switch
        {
            Kind.Countries => (CountriesGrid, "Countries"),
            Kind.Cities => (CitiesGrid, "Cities"),
            Kind.Districts => (DistrictsGrid, "Districts"),
            Kind.Units => (UnitsGrid, "MainUnits"),
            _ => (null, "")
        };
        if (grid?.SelectedItem is not AuditableEntity item)
        {
            Dialog.Info("Önce bir kayıt seçin.", "Bilgi");
            return;
        }
        // The button toggles: a live record is deleted and a deleted one restored, and the prompt
        // and its title follow that direction.
        var del = !item.IsDeleted;
        if (!Dialog.Confirm("Kayıt " + (del ? "silinsin" : "geri alınsın") + " mı?", del ? "Sil" : "Geri Al")) return;
        try
        {
            // The connection is disposed at the end of the try block; a failure in SetDeleted or
            // in the reload shows its message.
            using var con = Database.OpenConnection();
            Schema.SetDeleted(con, table, item.Id, del, Session.CurrentUserId);
            ReloadCurrent();
        }
        catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
    }

    /// <summary>
    /// Reloads only the current kind's grid; the filters are not refreshed.
    /// </summary>
    private void ReloadCurrent()
    {
        switch (_kind)
        {
            case Kind.Countries: LoadCountries(); break;
            case Kind.Cities: LoadCities(); break;
            case Kind.Districts: LoadDistricts(); break;
            case Kind.Units: LoadUnits(); break;
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // Each Add method returns the new id, or null when the dialog is cancelled or a required
        // filter has no selection.
        int? created = _kind switch
        {
            Kind.Countries => AddCountry(),
            Kind.Cities => AddCity(),
            Kind.Districts => AddDistrict(),
            Kind.Units => AddUnit(),
            _ => null
        };
        if (created == null) return;
        switch (_kind)
        {
            // A new country also refreshes the country filter so it can be picked for cities and
            // districts.
            case Kind.Countries: LoadCountries(); CountryFilter.Reload(); break;
            case Kind.Cities: LoadCities(); break;
            case Kind.Districts: LoadDistricts(); break;
            case Kind.Units: LoadUnits(); break;
        }
    }

    // ------------------------------------------------------------------
    private int? AddCountry()
    {
        // The callback receives the dialog's code and name fields; the trailing flag is true for
        // countries and units and false for cities and districts.
        var dlg = new QuickAddWindow("Yeni Ülke", "Kod", "Ülke Adı",
            (c, n) => _loc.CreateCountry(c, n, Session.CurrentUserId), true) { Owner = this };
        return dlg.ShowDialog() == true ? dlg.CreatedId : null;
    }

    private int? AddCity()
    {
        // The country id is captured in the callback, so the city is created under the country
        // that was selected when the dialog opened.
        if (CountryFilter.SelectedValue is not { } countryId) { Dialog.Info("Önce ülke seçiniz.", "Uyarı"); return null; }
        var dlg = new QuickAddWindow("Yeni Şehir", "Plaka", "Şehir Adı",
            (plate, n) => _loc.CreateCity(countryId, n, plate, Session.CurrentUserId), false) { Owner = this };
        return dlg.ShowDialog() == true ? dlg.CreatedId : null;
    }

    private int? AddDistrict()
    {
        if (CityFilter.SelectedValue is not { } cityId) { Dialog.Info("Önce şehir seçiniz.", "Uyarı"); return null; }
        // A null code label is passed and the callback ignores the first field, so a district is
        // created from its name and city only.
        var dlg = new QuickAddWindow("Yeni İlçe", null, "İlçe Adı",
            (_, n) => _loc.CreateDistrict(cityId, n, Session.CurrentUserId), false) { Owner = this };
        return dlg.ShowDialog() == true ? dlg.CreatedId : null;
    }

    private int? AddUnit()
    {
        var dlg = new QuickAddWindow("Yeni Birim", "Kod", "Birim Adı",
            (c, n) => _units.Create(c, n, Session.CurrentUserId), true) { Owner = this };
        return dlg.ShowDialog() == true ? dlg.CreatedId : null;
    }

    // ------------------------------------------------------------------
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// Dragging the header moves the window while the left button is held.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
