/*
 * Creates or edits one reservation for a fixed branch, zone and set of tables that the caller
 * supplies. The constructor fills the customer and tag pickers, the status list and the input
 * boxes, either from an existing reservation or from defaults. Save_Click checks the inputs,
 * writes them into the held reservation object and passes it with the table ids to
 * ReservationService.Save. AddCustomer and AddTag are handed to the pickers as their add actions:
 * each opens a child dialog and returns the new record's Id.
 */
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SellaNor.Views;

public partial class ReservationEditWindow : Window
{
    private readonly ReservationService _service = new();
    private readonly CustomerService _customerService = new();
    private readonly ReservationTagService _tagService = new();
    /// <summary>
    /// Holds the object passed in as existing, or a new one; Save_Click writes its fields directly
    /// onto this object.
    /// </summary>
    private readonly Reservation _reservation;
    private readonly List<int> _tableIds;
    private readonly int _zoneId;
    private readonly int _branchId;

    public ReservationEditWindow(int zoneId, int branchId, string zoneName, List<Table> tables,
        DateTime start, DateTime end, Reservation? existing = null)
    {
        InitializeComponent();
        _zoneId = zoneId;
        _branchId = branchId;
        // Only the table ids are kept for saving; the Table objects are used here for display and
        // then let go.
        _tableIds = tables.Select(t => t.Id).ToList();
        _reservation = existing ?? new Reservation();

        TitleText.Text = existing == null ? "Yeni Rezervasyon" : "Rezervasyon · " + existing.Code;
        SubText.Text = zoneName;
        // A table whose Name is blank or whitespace is listed by its Code instead.
        TablesHost.ItemsSource = tables.Select(t => string.IsNullOrWhiteSpace(t.Name) ? t.Code : t.Name).ToList();

        CustomerPicker.Configure(() => _customerService.GetAll(), AddCustomer, existing?.CustomerId);
        TagPicker.Configure(() => _tagService.GetAll(), AddTag, existing?.TagId);
        StatusCombo.ItemsSource = new List<ComboItem>
        {
            new((int)ReservationStatus.Beklemede, "Beklemede"),
            new((int)ReservationStatus.Onaylandi, "Onaylandı"),
            new((int)ReservationStatus.Geldi, "Geldi"),
            new((int)ReservationStatus.Tamamlandi, "Tamamlandı"),
            new((int)ReservationStatus.Iptal, "İptal"),
            new((int)ReservationStatus.Gelmedi, "Gelmedi")
        };
        // A new reservation starts as Onaylandi, and so does an existing one whose Status is
        // missing.
        StatusCombo.SelectedValue = (int)(existing?.Status ?? ReservationStatus.Onaylandi);

        // Only the date part of start is kept. Save_Click later joins both times to this single
        // date, so the date part of end is dropped.
        DateBox.SelectedDate = start.Date;
        StartBox.Text = start.ToString("HH:mm");
        EndBox.Text = end.ToString("HH:mm");
        // For a new reservation the box is left empty, which Save_Click reads as a party size of
        // 0.
        PartyBox.Text = existing?.PartySize.ToString() ?? "";
        NoteBox.Text = existing?.Note ?? "";
    }

    /// <summary>Rezervasyon ekranından yeni bir müşteri ekler (tam düzenleme çerçevesiyle);
    /// oluşan müşterinin Id'sini döndürür (iptal edilirse null).</summary>
    private int? AddCustomer()
    {
        var w = new CustomerEditWindow(null) { Owner = this };
        // The child window's SavedId is returned only if its dialog result is true. On cancel this
        // returns null, and the picker is left as it was.
        return w.ShowDialog() == true ? w.SavedId : null;
    }

    /// <summary>Rezervasyon ekranından yeni bir etiket ekler; oluşan Id'yi döndürür.</summary>
    private int? AddTag()
    {
        var w = new ReservationTagEditWindow(null) { Owner = this };
        return w.ShowDialog() == true ? w.SavedId : null;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        // The customer is required and must be an int Id. The tag, by contrast, is never checked.
        if (CustomerPicker.SelectedValue is not int customerId) { ShowError("Müşteri (misafir) seçiniz."); return; }
        if (DateBox.SelectedDate is not { } date) { ShowError("Tarih seçiniz."); return; }
        // The time is parsed with the invariant culture, so "19:30" becomes 19h 30m no matter what
        // the machine's locale is.
        if (!TimeSpan.TryParse(StartBox.Text, System.Globalization.CultureInfo.InvariantCulture, out var start)) { ShowError("Başlangıç saati geçersiz (örn. 19:30)."); return; }
        if (!TimeSpan.TryParse(EndBox.Text, System.Globalization.CultureInfo.InvariantCulture, out var end)) { ShowError("Bitiş saati geçersiz (örn. 21:30)."); return; }

        var startDt = date.Date + start;
        var endDt = date.Date + end;
        // Both times fall on the same date, so a booking that runs past midnight fails here. For
        // example, a start of 23:00 and an end of 01:00 gives an endDt earlier than startDt.
        if (endDt <= startDt) { ShowError("Bitiş saati başlangıçtan sonra olmalı."); return; }

        // The parse result is ignored. Empty or non-numeric text leaves party at 0, and that value
        // is saved.
        int.TryParse(PartyBox.Text, out var party);

        _reservation.BranchId = _branchId;
        _reservation.ZoneId = _zoneId;
        _reservation.CustomerId = customerId;
        _reservation.TagId = TagPicker.SelectedValue;
        _reservation.Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
        _reservation.StartTime = startDt;
        _reservation.EndTime = endDt;
        _reservation.PartySize = party;
        // If nothing is selected in the status list, the status falls back to Onaylandi.
        _reservation.Status = StatusCombo.SelectedValue is int st ? (ReservationStatus)st : ReservationStatus.Onaylandi;

        try
        {
            // The button is disabled while the save runs so a second click cannot submit again.
            // The finally block turns it back on if an error keeps the window open.
            SaveButton.IsEnabled = false;
            _service.Save(_reservation, _tableIds, Session.CurrentUserId);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // The window stays open with the message shown. The reservation object keeps the
            // values written above, so a retry overwrites them.
            ShowError(ex.Message);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void HideError() { ErrorText.Visibility = Visibility.Collapsed; }

    /// <summary>
    /// Lets the user drag the window by its header.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
