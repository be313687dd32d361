/*
 * A dialog that creates a new branch for a company or edits an existing one. The constructor
 * either leaves the fields blank or fills them from the given branch, and starts the location
 * selector with or without its ids. Save checks the code and name, copies the form into the branch
 * object and calls BranchService Create or Update. On success SavedBranch holds the result and
 * DialogResult is true, which is what the caller reads after ShowDialog.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SellaNor.Services;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Views
{
    public partial class BranchEditWindow : Window
    {
        /// <summary>
        /// Written onto the branch on every save, in edit mode too.
        /// </summary>
        private readonly int _companyId;
        /// <summary>
        /// Null selects create mode; in edit mode Save writes the form values into this same
        /// instance.
        /// </summary>
        private readonly CompanyBranch? _existing;
        private readonly BranchService _branchService = new BranchService();

        /// <summary>
        /// Set only after a successful save: the object Create returns for a new branch, or the
        /// edited instance.
        /// </summary>
        public CompanyBranch? SavedBranch { get; private set; }

        /// <summary>existing == null ⇒ yeni şube; aksi hâlde düzenleme.</summary>
        public BranchEditWindow(int companyId, string companyName, CompanyBranch? existing = null)
        {
            InitializeComponent();
            _companyId = companyId;
            _existing = existing;

            if (existing == null)
            {
                TitleText.Text = "Yeni Şube";
                SubtitleText.Text = companyName + " için yeni şube ekleyin.";
                // No ids are passed, so the location selector starts with no country, city or
                // district chosen.
                Location.Initialize();
            }
            else
            {
                TitleText.Text = "Şube Düzenle · " + existing.Code;
                SubtitleText.Text = companyName;
                CodeBox.Text = existing.Code;
                NameBox.Text = existing.Name;
                PhoneBox.Text = existing.Phone;
                TaxNumberBox.Text = existing.TaxNumber;
                TaxOfficeBox.Text = existing.TaxOffice;
                AddressBox.Text = existing.Address;
                ActiveCheck.IsChecked = existing.IsActive;
                Location.Initialize(existing.CountryId, existing.CityId, existing.DistrictId);
            }
            Loaded += (_, _) => CodeBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            // The code must be non-empty after CodeHelper.Normalize, so input that normalizes to
            // nothing is rejected.
            if (CodeHelper.Normalize(CodeBox.Text).Length == 0) { ShowError("Geçerli bir şube kodu giriniz."); return; }
            if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowError("Şube adını giriniz."); return; }

            var b = _existing ?? new CompanyBranch();
            b.CompanyId = _companyId;
            b.Code = CodeBox.Text;
            b.Name = NameBox.Text.Trim();
            b.Phone = PhoneBox.Text;
            b.TaxNumber = TaxNumberBox.Text;
            b.TaxOffice = TaxOfficeBox.Text;
            b.Address = AddressBox.Text;
            // An unchecked or indeterminate checkbox saves the branch as inactive.
            b.IsActive = ActiveCheck.IsChecked == true;
            b.CountryId = Location.CountryId;
            b.CityId = Location.CityId;
            b.DistrictId = Location.DistrictId;

            try
            {
                // Disabled while the service call runs so a second click cannot submit twice;
                // finally turns it back on.
                SaveButton.IsEnabled = false;
                if (_existing == null) SavedBranch = _branchService.Create(b, Session.CurrentUserId);
                else
                {
                    _branchService.Update(b, Session.CurrentUserId);
                    SavedBranch = b;
                }
                // Setting DialogResult needs the window to have been opened with ShowDialog.
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { ShowError(ex.Message); }
            finally { SaveButton.IsEnabled = true; }
        }

        /// <summary>
        /// False tells the caller that nothing was saved.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private void ShowError(string m)
        {
            ErrorText.Text = m;
            ErrorText.Visibility = Visibility.Visible;
        }
        private void HideError() => ErrorText.Visibility = Visibility.Collapsed;
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is down, because it throws otherwise.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
