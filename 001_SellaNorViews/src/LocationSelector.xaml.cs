/*
 * Manages a country, city and district picker as a cascade. Changing a selection reloads or clears
 * the pickers below it. Initialize gives each picker three things: a loader that reads the parent
 * picker's current selection, a quick-add callback and an optional starting id. The three Add
 * methods open a modal QuickAddWindow and return the created id, or null if the dialog is
 * cancelled. Adding a city or district is refused until its parent is selected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SellaNor.Helpers;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>Ülke / Şehir / İlçe seçici. [+] ile hızlı ekleme; seçimler hiyerarşik.</summary>
    public partial class LocationSelector : UserControl
    {
        private readonly LocationService _loc = new LocationService();

        public LocationSelector()
        {
            InitializeComponent();
            CountryPicker.PlaceholderText = "Ülke seçin";
            CityPicker.PlaceholderText = "Şehir seçin";
            DistrictPicker.PlaceholderText = "İlçe seçin";

            // Changing the country reloads cities and clears districts, so a district from the
            // previous city cannot stay selected. A city change reloads districts through the
            // second handler.
            CountryPicker.SelectionChanged += (_, _) => { CityPicker.Reload(null); DistrictPicker.Clear(); };
            CityPicker.SelectionChanged += (_, _) => DistrictPicker.Reload(null);
        }

        public int? CountryId => CountryPicker.SelectedValue;
        public int? CityId => CityPicker.SelectedValue;
        public int? DistrictId => DistrictPicker.SelectedValue;

        /// <summary>Mevcut değerlerle başlat (düzenleme ekranları için).</summary>
        public void Initialize(int? countryId = null, int? cityId = null, int? districtId = null)
        {
            // Each loader lambda reads the parent's SelectedValue when it runs, not when it is
            // configured, so later reloads follow the current country or city. With no parent
            // selected it returns an empty array without calling the service.
            CountryPicker.Configure(() => _loc.GetCountries(false), AddCountry, countryId);
            CityPicker.Configure(
                () => { var cid = CountryPicker.SelectedValue; return cid == null ? Array.Empty<Models.City>() : _loc.GetCities(cid.Value, false); },
                AddCity, cityId);
            DistrictPicker.Configure(
                () => { var ct = CityPicker.SelectedValue; return ct == null ? Array.Empty<Models.District>() : _loc.GetDistricts(ct.Value, false); },
                AddDistrict, districtId);
        }

        /// <summary>
        /// The dialog is owned by the window that contains this control. CreatedId is returned only
        /// when ShowDialog reports true; a closed or cancelled dialog yields null.
        /// </summary>
        private int? AddCountry()
        {
            var w = new QuickAddWindow("Yeni Ülke", "Kod", "Ülke Adı",
                (k, n) => _loc.CreateCountry(k, n, Session.CurrentUserId), true)
            { Owner = Window.GetWindow(this) };
            return w.ShowDialog() == true ? w.CreatedId : null;
        }

        private int? AddCity()
        {
            var cid = CountryPicker.SelectedValue;
            // Without a country there is nothing to attach the city to, so the user is warned and
            // null is returned before any dialog opens.
            if (cid == null) { Dialog.Info("Önce ülke seçiniz.", "Uyarı"); return null; }
            var w = new QuickAddWindow("Yeni Şehir", "Plaka", "Şehir Adı",
                (p, n) => _loc.CreateCity(cid.Value, n, p, Session.CurrentUserId), false)
            { Owner = Window.GetWindow(this) };
            return w.ShowDialog() == true ? w.CreatedId : null;
        }

        private int? AddDistrict()
        {
            var ct = CityPicker.SelectedValue;
            if (ct == null) { Dialog.Info("Önce şehir seçiniz.", "Uyarı"); return null; }
            // Districts have no code field, so the first label is null and the first value is
            // ignored.
            var w = new QuickAddWindow("Yeni İlçe", null, "İlçe Adı",
                (_, n) => _loc.CreateDistrict(ct.Value, n, Session.CurrentUserId), false)
            { Owner = Window.GetWindow(this) };
            return w.ShowDialog() == true ? w.CreatedId : null;
        }
    }
}
