/*
 * Dialog that creates or edits one expense type. Without an existing item, a new ExpenseType is
 * filled in and the fields keep their XAML defaults. On Save it checks the code and the name,
 * copies the form into the item, saves it through ExpenseTypeService and closes with true.
 */
using System;
using System.Windows;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class ExpenseTypeEditWindow : Window
    {
        private readonly ExpenseTypeService _service = new ExpenseTypeService();
        private readonly ExpenseType _item;

        public ExpenseTypeEditWindow(ExpenseType? existing = null)
        {
            InitializeComponent();
            // The existing object is edited in place, so its fields change even if the save later
            // fails.
            _item = existing ?? new ExpenseType();
            if (existing != null)
            {
                TitleText.Text = "Gider Tipi · " + existing.Code;
                CodeBox.Text = existing.Code;
                NameBox.Text = existing.Name;
                SalaryCheck.IsChecked = existing.IsSalary;
                ActiveCheck.IsChecked = existing.IsActive;
            }
            Loaded += (_, _) => CodeBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            // The code must still be non-empty after normalising; the box text is handed on as
            // typed and ExpenseTypeService.Save stores its normalised form.
            if (CodeHelper.Normalize(CodeBox.Text).Length == 0) { ShowError("Geçerli bir kod giriniz."); return; }
            // The name is only checked for blank text, so it may still have spaces at either end;
            // those are trimmed when it is copied into the item.
            if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowError("Gider tipi adını giriniz."); return; }

            // The code is passed on untrimmed, while the name below is trimmed.
            _item.Code = CodeBox.Text;
            _item.Name = NameBox.Text.Trim();
            _item.IsSalary = SalaryCheck.IsChecked == true;
            _item.IsActive = ActiveCheck.IsChecked == true;
            try
            {
                // The button is disabled during the save so a second click cannot submit twice;
                // finally turns it back on after success or failure.
                SaveButton.IsEnabled = false;
                _service.Save(_item, Session.CurrentUserId);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Service errors appear in the inline error text, and the dialog stays open.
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
        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Dragging the header moves the window while the left button is held.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        }
    }
}
