/*
 * Edits a new or existing Reyon in a dialog. The constructor copies the entity into the controls
 * and offers the local print queues as printers. Save_Click checks the input, writes the control
 * values back into the same instance, stores it through ReyonService and closes with DialogResult
 * true. AddZone lets the zone picker create a zone in a nested dialog.
 */
using System;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
namespace SellaNor.Views;
public partial class ReyonEditWindow : Window
{
    /// <summary>
    /// This label is the first printer option. Save_Click turns it back into a null PrinterName.
    /// </summary>
    private const string NoPrinter = "(yazıcı yok - sadece ekran)";
    private readonly ReyonService _service = new();
    private readonly ZoneService _zoneService = new();
    private readonly Reyon _reyon;
    public ReyonEditWindow(Reyon? existing)
    {
        InitializeComponent();
        _reyon = existing ?? new Reyon { Code = _service.GenerateCode() };
        // An Id of 0 marks a new record, so only new reyons get a branch. The branch comes from
        // the session, or else the company's first branch, or else 0.
        if (_reyon.Id == 0)
        {
            var compId = Session.CurrentCompany?.Id ?? 0;
            _reyon.BranchId = Session.CurrentBranch?.Id
                ?? new BranchService().GetByCompany(compId, false).FirstOrDefault()?.Id ?? 0;
        }
        TitleText.Text = _reyon.Id == 0 ? "Yeni Reyon" : "Reyon Düzenle";
        CodeBox.Text = _reyon.Code;
        NameBox.Text = _reyon.Name;
        ZonePicker.Configure(() => _zoneService.GetAll(false), adder: AddZone);
        ZonePicker.SelectedValue = _reyon.ZoneId;
        StationCombo.ItemsSource = Enum.GetValues<StationType>().Select(s => s.ToLabel()).ToList();
        // The combo index is used as the enum's integer value, and Save_Click converts it back the
        // same way.
        StationCombo.SelectedIndex = (int)_reyon.StationType;
        // Sistemde tanımlı yazıcıları seçenek olarak sun
        var printers = new System.Collections.Generic.List<string> { NoPrinter };
        try { foreach (var p in new LocalPrintServer().GetPrintQueues()) printers.Add(p.Name); }
        catch { /* yazıcı servisi yoksa yalnız 'yok' seçeneği kalır */ }
        PrinterCombo.ItemsSource = printers;
        PrinterCombo.SelectedItem = string.IsNullOrWhiteSpace(_reyon.PrinterName) ? NoPrinter : _reyon.PrinterName;
        ActiveCheck.IsChecked = _reyon.IsActive;
        // Focus is set on Loaded, once the window is shown.
        Loaded += (_, _) => CodeBox.Focus();
    }
    /// <summary>
    /// Returns the new zone's id, or null when the dialog is cancelled.
    /// </summary>
    private int? AddZone()
    {
        var win = new ZoneEditWindow(null) { Owner = this };
        return win.ShowDialog() == true ? win.SavedId : null;
    }
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        // Only a code that normalizes to empty is rejected; the text is stored as typed.
        if (CodeHelper.Normalize(CodeBox.Text).Length == 0) { ShowError("Geçerli bir kod giriniz."); return; }
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowError("Reyon adını giriniz."); return; }
        // A null selection fails the pattern and is rejected.
        if (ZonePicker.SelectedValue is not int zoneId) { ShowError("Lokasyon (zone) seçiniz."); return; }
        var printer = PrinterCombo.SelectedItem as string;
        if (printer == NoPrinter) printer = null;
        _reyon.Code = CodeBox.Text;
        _reyon.Name = NameBox.Text.Trim();
        _reyon.ZoneId = zoneId;
        _reyon.PrinterName = printer;
        // Math.Max maps an index of -1 (no selection) to the first station type.
        _reyon.StationType = (StationType)Math.Max(0, StationCombo.SelectedIndex);
        _reyon.IsActive = ActiveCheck.IsChecked == true;
        try
        {
            // Saving is disabled during the call to block a double submit. The finally block turns
            // it back on, which matters when the save fails and the window stays open.
            SaveButton.IsEnabled = false;
            _service.Save(_reyon, Session.CurrentUserId);
            DialogResult = true;
            Close();
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { SaveButton.IsEnabled = true; }
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
