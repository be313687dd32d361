/*
 * Dialog for adding or editing one leave entry for a given personnel Id. The constructor fills the
 * type list from every LeaveType value and loads the fields, either from the existing entry or
 * from a new one dated today. Save_Click checks that both dates are set and writes the inputs back
 * onto that same object. It then stores the object through PersonnelService and closes with
 * DialogResult true on success.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class PersonnelLeaveEditWindow : Window
    {
        private readonly PersonnelService _service = new();
        private readonly PersonnelLeave _leave;

        public PersonnelLeaveEditWindow(int personnelId, PersonnelLeave? existing = null)
        {
            InitializeComponent();
            // personnelId is applied only to new entries; an existing entry keeps its own
            // PersonnelId.
            _leave = existing ?? new PersonnelLeave
            {
                PersonnelId = personnelId,
                StartDate = DateTime.Today,
                EndDate = DateTime.Today
            };

            // Each item's value is the enum's int, so SelectedValue converts back to LeaveType in
            // Save_Click.
            TypeCombo.ItemsSource = Enum.GetValues<LeaveType>()
                .Select(t => new ComboItem((int)t, t.ToTr())).ToList();
            TypeCombo.SelectedValue = (int)_leave.LeaveType;
            StartBox.SelectedDate = _leave.StartDate;
            EndBox.SelectedDate = _leave.EndDate;
            NoteBox.Text = _leave.Note;
            if (existing is not null) TitleText.Text = "İzin · " + existing.RangeText;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            // Only the presence of both dates is checked here, not their order.
            if (StartBox.SelectedDate is null || EndBox.SelectedDate is null)
            { ShowError("Başlangıç ve bitiş tarihi seçiniz."); return; }

            // With no selection, 0 is cast to LeaveType.
            _leave.LeaveType = (LeaveType)(TypeCombo.SelectedValue ?? 0);
            _leave.StartDate = StartBox.SelectedDate.Value;
            _leave.EndDate = EndBox.SelectedDate.Value;
            _leave.Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();

            try
            {
                // The button is disabled during the save, and the finally block re-enables it
                // whether the save succeeded or threw.
                SaveButton.IsEnabled = false;
                _service.SaveLeave(_leave, Session.CurrentUserId);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                SaveButton.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
        private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
