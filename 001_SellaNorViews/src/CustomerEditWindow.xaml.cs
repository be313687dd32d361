/*
 * Edits an existing customer or creates a new one in a dialog. The constructor fills the group
 * picker, the enum combos and the active price lists. It then fills the fields from the given
 * customer, or pre-fills the code with the next code-series value for a new one. Extra addresses
 * sit in an in-memory list. Add, edit and remove change only that list, and EnforceDefault keeps a
 * single default address. Nothing is persisted until Save_Click copies the form into the customer
 * and hands it, with the address list, to the customer service. Save_Click advances the code
 * series only when the suggested code was the one saved.
 */
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>
/// Cari (müşteri) kartı. Üst tarafta temel alanlar (kod·unvan), EK ADRESLER alanında
/// varsayılan dışında sınırsız ek fatura/irsaliye adresi tanımlanır.
/// </summary>
public partial class CustomerEditWindow : Window
{
    private readonly CustomerService _service = new();
    private readonly CustomerGroupService _groupService = new();
    private readonly CodeSeriesService _codeSeries = new();
    private readonly Customer _customer;
    private readonly List<CustomerAddress> _addresses;

    /// <summary>Kaydedilen kaydın Id'si (başarılı kapanışta; yeni eklemede ataması için).</summary>
    public int? SavedId => _customer.Id != 0 ? _customer.Id : null;

    public CustomerEditWindow(Customer? existing = null)
    {
        InitializeComponent();
        _customer = existing ?? new Customer();
        _addresses = [];

        // Passes a group loader, AddGroup as the add callback, and the existing group Id as the
        // initial selection; the selection is null for a new customer.
        GroupPicker.Configure(() => _groupService.GetAll(), AddGroup, existing?.CustomerGroupId);

        // E-Fatura / Müşteri Tipi / Fiyat Listesi
        EInvoiceCombo.ItemsSource = Enum.GetValues<EInvoiceType>().Select(t => new ComboItem((int)t, t.ToTr())).ToList();
        EInvoiceCombo.SelectedValue = (int)_customer.EInvoiceType;
        CustomerTypeCombo.ItemsSource = Enum.GetValues<CustomerType>().Select(t => new ComboItem((int)t, t.ToTr())).ToList();
        CustomerTypeCombo.SelectedValue = (int)_customer.CustomerType;
        // Entry 0 stands for "no price list", and Save_Click maps it back to null. Only active
        // lists are offered, so an inactive list that is already assigned has no matching item.
        var lists = new List<ComboItem> { new(0, "(Yok)") };
        lists.AddRange(new PriceListService().GetAll().Where(p => p.IsActive).Select(p => new ComboItem(p.Id, p.Display)));
        PriceListCombo.ItemsSource = lists;
        PriceListCombo.SelectedValue = _customer.PriceListId ?? 0;

        if (existing is not null)
        {
            TitleText.Text = "Müşteri · " + existing.Code;
            CodeBox.Text = existing.Code;
            NameBox.Text = existing.Name;
            PhoneBox.Text = existing.Phone;
            TaxNumberBox.Text = existing.TaxNumber;
            TaxOfficeBox.Text = existing.TaxOffice;
            AddressBox.Text = existing.Address;
            ActiveCheck.IsChecked = existing.IsActive;
            Location.Initialize(existing.CountryId, existing.CityId, existing.DistrictId);
            // Only existing customers have stored addresses to load.
            _addresses.AddRange(_service.GetAddresses(existing.Id));
        }
        else
        {
            Location.Initialize();
            // Faz 13.9 — cari kart: yeni kayıt için tanımlı otomatik koda önceden doldur (kaydedilince
            // numara iletilir). Otomatik atanamıyorsa manuel giriliyor.
            var suggested = _codeSeries.PeekNext(CodeSeriesType.Customer);
            // PeekNext only reads the next code. The counter moves in Save_Click, and only when
            // this code is kept.
            if (suggested is not null) CodeBox.Text = suggested;
        }
        RefreshAddresses();
        Loaded += (_, _) => CodeBox.Focus();
    }

    /// <summary>Yan pencereden müşteri grubu ekler; oluşan kaydın Id'sini döndürür.</summary>
    private int? AddGroup()
    {
        var win = new QuickAddWindow("Yeni Müşteri Grubu", "Kod", "Grup Adı",
            (code, name) => _groupService.Create(code, name, Session.CurrentUserId)) { Owner = this };
        return win.ShowDialog() == true ? win.CreatedId : null;
    }

    // ---------------------------------------------------------------- Ek Adresler
    private void RefreshAddresses()
    {
        // Clearing the source first makes the grid re-read the plain list, which raises no change
        // notifications of its own.
        AddressGrid.ItemsSource = null;
        AddressGrid.ItemsSource = _addresses;
    }

    private void AddAddress_Click(object sender, RoutedEventArgs e)
    {
        var win = new CustomerAddressEditWindow { Owner = this };
        if (win.ShowDialog() == true && win.Result is not null)
        {
            _addresses.Add(win.Result);
            EnforceDefault(win.Result);
            RefreshAddresses();
        }
    }

    private void EditAddress_Click(object sender, RoutedEventArgs e)
    {
        if (AddressGrid.SelectedItem is not CustomerAddress selected) { ShowError("Önce bir adres seçin."); return; }
        // The index is taken before the dialog opens, so the edited copy replaces the same slot.
        var index = _addresses.IndexOf(selected);
        var win = new CustomerAddressEditWindow(selected) { Owner = this };
        if (win.ShowDialog() == true && win.Result is not null)
        {
            _addresses[index] = win.Result;
            EnforceDefault(win.Result);
            RefreshAddresses();
        }
    }

    private void RemoveAddress_Click(object sender, RoutedEventArgs e)
    {
        if (AddressGrid.SelectedItem is not CustomerAddress selected) return;
        // Removing the default address does not make any other address the default.
        _addresses.Remove(selected);
        RefreshAddresses();
    }

    /// <summary>Yeni/düzenlenen adres varsayılan ise diğerlerini varsayılan olmaktan çıkar.</summary>
    private void EnforceDefault(CustomerAddress target)
    {
        if (!target.IsDefault) return;
        // ReferenceEquals compares identity, so equal-looking addresses are not confused. For
        // example, with three addresses and the second as target, only the second keeps IsDefault
        // true. A non-default target leaves the others unchanged.
        foreach (var a in _addresses) a.IsDefault = ReferenceEquals(a, target);
    }

    // --------------------------------------------------------------- Kaydet
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        // Normalize is used only as a validity test here. The raw text is stored below and left
        // for the service to validate.
        if (CodeHelper.Normalize(CodeBox.Text) is null) { ShowError("Geçerli bir cari kodu giriniz."); return; }
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowError("Cari adını giriniz."); return; }

        _customer.Code = CodeBox.Text;                  // gerçek doğrulama serviste
        _customer.Name = NameBox.Text.Trim();
        _customer.CustomerGroupId = GroupPicker.SelectedValue;
        _customer.Phone = PhoneBox.Text;
        _customer.TaxNumber = TaxNumberBox.Text;
        _customer.TaxOffice = TaxOfficeBox.Text;
        _customer.Address = AddressBox.Text;
        _customer.IsActive = ActiveCheck.IsChecked ?? true;
        // An empty combo selection falls back to Yok for e-invoice and Musteri for customer type.
        _customer.EInvoiceType = EInvoiceCombo.SelectedValue is int ei ? (EInvoiceType)ei : EInvoiceType.Yok;
        _customer.CustomerType = CustomerTypeCombo.SelectedValue is int ct ? (CustomerType)ct : CustomerType.Musteri;
        // The "(Yok)" entry (0) or no selection stores a null price list.
        _customer.PriceListId = PriceListCombo.SelectedValue is int pl && pl > 0 ? pl : null;
        _customer.CountryId = Location.CountryId;
        _customer.CityId = Location.CityId;
        _customer.DistrictId = Location.DistrictId;

        var isNew = _customer.Id == 0;
        // The code is peeked again at save time, so the comparison uses the counter's current
        // value rather than the constructor's value.
        var suggestion = isNew ? _codeSeries.PeekNext(CodeSeriesType.Customer) : null;
        try
        {
            SaveButton.IsEnabled = false;
            _service.Save(_customer, _addresses, Session.CurrentUserId);
            // Faz 13.9 — otomatik sayaç yalnız önerilen kod kaydedildiyse ilerletilir ("1130","1131"…).
            if (isNew && suggestion is not null && CodeHelper.Normalize(suggestion) == _customer.Code)
                _codeSeries.Advance(CodeSeriesType.Customer);
            DialogResult = true;
            Close();
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { SaveButton.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
