/*
 * Edits a single zone in a modal dialog. The constructor wraps the passed zone, or a new one, and
 * fills the fields from it. The branch picker gets a loader for the current company's non-deleted
 * branches and the AddBranch callback. Save_Click validates the inputs in order, copies them onto
 * that same zone object and passes it to the zone service. A true dialog result marks success, and
 * SavedId is non-null only once the object carries a non-zero Id.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class ZoneEditWindow : Window
    {
        /// <summary>
        /// For an existing zone this is the caller's own instance. Save_Click writes the field
        /// values onto it before calling the service, so those values remain on it even when the
        /// save throws.
        /// </summary>
        private readonly Zone _zone;
        private readonly ZoneService _service = new();
        private readonly BranchService _branchService = new();

        /// <summary>Kaydedilen kaydın kimliği (yeni kayıtlarda atanmış Id).</summary>
        public int? SavedId => _zone.Id != 0 ? _zone.Id : null;

        public ZoneEditWindow(Zone? existing = null)
        {
            InitializeComponent();
            _zone = existing ?? new Zone();
            // With no current company the Id falls back to 0, and that value is captured by the
            // loader lambda below.
            var companyId = Session.CurrentCompany?.Id ?? 0;
            // The picker receives a delegate rather than a ready list, together with the
            // add-branch callback and the branch to preselect, which is null for a new zone.
            BranchPicker.Configure(
                () => _branchService.GetByCompany(companyId, includeDeleted: false),
                AddBranch,
                existing?.BranchId);

            // Only an existing zone fills the inputs; a new zone keeps whatever defaults the XAML
            // gives them.
            if (existing != null)
            {
                TitleText.Text = "Lokasyon · " + existing.Code;
                CodeBox.Text = existing.Code;
                NameBox.Text = existing.Name;
                ActiveCheck.IsChecked = existing.IsActive;
            }

            // Focus is deferred to Loaded because the window is not yet shown while the
            // constructor runs.
            Loaded += (_, _) => CodeBox.Focus();
        }

        // Şube yoksa akıştan çıkmadan yeni şube açtır; eklenen şubeyi seçim olarak döndürür.
        private int? AddBranch()
        {
            // Returns null when there is no current company; the branch dialog is owned by this
            // window so it opens modally over it.
            if (Session.CurrentCompany is null) return null;
            var dlg = new BranchEditWindow(Session.CurrentCompany.Id, Session.CurrentCompany.Name, null) { Owner = this };
            // ShowDialog returns bool?, so only an explicit true yields an Id, and a null
            // SavedBranch also gives null.
            return dlg.ShowDialog() == true ? dlg.SavedBranch?.Id : null;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            // Checks run in order (code, then name, then branch) and stop at the first failure,
            // leaving the zone untouched. The code must be non-empty after normalization, yet the
            // raw box text is what gets stored below.
            if (CodeHelper.Normalize(CodeBox.Text).Length == 0)
            { ShowError("Geçerli bir kod giriniz."); return; }
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            { ShowError("Lokasyon adını giriniz."); return; }
            // A missing selection makes SelectedValue null, which fails the int pattern.
            if (BranchPicker.SelectedValue is not int branchId)
            { ShowError("Şube seçiniz."); return; }

            _zone.Code = CodeBox.Text;
            _zone.Name = NameBox.Text.Trim();
            _zone.BranchId = branchId;
            // IsChecked is bool?, so an indeterminate check box counts as inactive.
            _zone.IsActive = ActiveCheck.IsChecked == true;

            try
            {
                SaveButton.IsEnabled = false;
                _service.Save(_zone, Session.CurrentUserId);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // A failed save shows the exception message inline and leaves the dialog open for
                // another attempt.
                ShowError(ex.Message);
            }
            finally
            {
                SaveButton.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
        private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is valid only while the left button is down, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
