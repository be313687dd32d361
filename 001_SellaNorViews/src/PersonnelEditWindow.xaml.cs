/*
 * Dialog for creating or editing one Personnel record and managing its leave entries. The
 * constructor fills the branch list and, for an existing record, the input fields. SavePerson
 * validates the inputs, copies them onto the shared _person object and saves it through
 * PersonnelService. Leave actions depend on _person.Id being non-zero, so adding a leave to an
 * unsaved person first saves the person.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class PersonnelEditWindow : Window
    {
        private readonly PersonnelService _service = new();
        private readonly Personnel _person;

        public PersonnelEditWindow(Personnel? existing = null)
        {
            InitializeComponent();
            _person = existing ?? new Personnel();

            // The entry with value 0 stands for "no branch", and SavePerson maps any value of 0 or
            // below back to null.
            var branches = new System.Collections.Generic.List<ComboItem> { new(0, "(Yok)") };
            var comp = Session.CurrentCompany;
            if (comp is not null)
                branches.AddRange(new BranchService().GetByCompany(comp.Id)
                    .Select(b => new ComboItem(b.Id, b.Name)));
            BranchCombo.ItemsSource = branches;
            // A null BranchId selects the 0 entry.
            BranchCombo.SelectedValue = _person.BranchId ?? 0;

            if (existing is not null)
            {
                TitleText.Text = "Personel · " + existing.Code;
                CodeBox.Text = existing.Code;
                NameBox.Text = existing.FullName;
                TitleBox.Text = existing.Title;
                DepBox.Text = existing.Department;
                TcBox.Text = existing.NationalId;
                PhoneBox.Text = existing.Phone;
                HireBox.SelectedDate = existing.HireDate;
                // The invariant culture writes 1500.5 as "1500.5", which matches the dot-based
                // parse in SavePerson.
                SalaryBox.Text = existing.Salary.ToString("0.##", CultureInfo.InvariantCulture);
                ActiveCheck.IsChecked = existing.IsActive;
                // Only existing records load leaves, and LoadLeaves clears the grid when Id is 0.
                LoadLeaves();
            }

            Loaded += (_, _) => CodeBox.Focus();
        }

        private void LoadLeaves()
        {
            if (_person.Id == 0) { LeavesGrid.ItemsSource = null; return; }
            LeavesGrid.ItemsSource = _service.GetLeaves(_person.Id);
        }

        private bool SavePerson()
        {
            HideError();
            // Checks run in order and stop at the first failure, before any field of _person is
            // changed.
            if (CodeHelper.Normalize(CodeBox.Text).Length == 0)
            { ShowError("Geçerli bir kod giriniz."); return false; }
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            { ShowError("Personel adını giriniz."); return false; }
            decimal salary = 0;
            // An empty salary is saved as 0, and commas become dots before parsing, so "1500,5"
            // parses to 1500.5.
            if (!string.IsNullOrWhiteSpace(SalaryBox.Text) &&
                !decimal.TryParse(SalaryBox.Text.Replace(',', '.'),
                    NumberStyles.Any, CultureInfo.InvariantCulture, out salary))
            { ShowError("Maaş geçerli bir sayı olmalı."); return false; }

            // The code is stored as typed, and Normalize is used only for the emptiness check.
            _person.Code = CodeBox.Text;
            _person.FullName = NameBox.Text.Trim();
            _person.Title = Empty(TitleBox.Text);
            _person.Department = Empty(DepBox.Text);
            _person.NationalId = Empty(TcBox.Text);
            _person.Phone = Empty(PhoneBox.Text);
            // A selected value of 0 (the "(Yok)" entry) or no selection stores null.
            _person.BranchId = BranchCombo.SelectedValue is int b && b > 0 ? b : null;
            _person.HireDate = HireBox.SelectedDate;
            _person.Salary = salary;
            _person.IsActive = ActiveCheck.IsChecked == true;

            // A failing Save shows the exception message and returns false, so the dialog stays
            // open and the caller does not proceed.
            try
            {
                _service.Save(_person, Session.CurrentUserId);
                return true;
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// SavedId is null until the person has a positive Id.
        /// </summary>
        public int? SavedId => _person.Id > 0 ? _person.Id : null;

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!SavePerson()) return;
            DialogResult = true;
            Close();
        }

        private void AddLeave_Click(object sender, RoutedEventArgs e)
        {
            // An unsaved person (Id 0) is saved only after the user confirms; if the user declines
            // or the save fails, no leave window opens.
            if (_person.Id == 0)
            {
                if (!Dialog.Confirm("İzin eklemek için personel önce kaydedilecek. Devam edilsin mi?",
                        "Personel Kaydı"))
                    return;
                if (!SavePerson()) return;
            }
            var win = new PersonnelLeaveEditWindow(_person.Id) { Owner = this };
            // The grid reloads only when the leave dialog reports success.
            if (win.ShowDialog() == true) LoadLeaves();
        }

        private void LeavesGrid_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LeavesGrid.SelectedItem is not PersonnelLeave l) return;
            var win = new PersonnelLeaveEditWindow(_person.Id, l) { Owner = this };
            if (win.ShowDialog() == true) LoadLeaves();
        }

        private void DeleteLeave_Click(object sender, RoutedEventArgs e)
        {
            if (LeavesGrid.SelectedItem is not PersonnelLeave l)
            { Dialog.Info("Silinecek izni seçin.", "İzin"); return; }
            if (!Dialog.Confirm(l.TypeText + " (" + l.RangeText + ") silinsin mi?", "İzin Sil")) return;
            _service.DeleteLeave(l.Id, Session.CurrentUserId);
            LoadLeaves();
        }

        private static string? Empty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        /// <summary>
        /// Cancel returns true for any person with an Id, so a save made earlier for a leave is
        /// still reported to the caller.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = _person.Id != 0; Close(); }

        private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
        private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is still pressed.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
