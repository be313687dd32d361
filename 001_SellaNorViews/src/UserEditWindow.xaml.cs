/*
 * Creates or edits a user within one company. Roles come from checkboxes, and branch access is
 * either all branches or an explicit list. A password is required only for new users. The
 * constructor fills the role and branch lists and, when editing, preloads the current roles,
 * fields and access. Save validates the input, creates or updates the user, optionally sets the
 * password, and then writes branch access. Errors appear inline in ErrorText rather than in a
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class UserEditWindow : Window
    {
        /// <summary>
        /// Sort key that orders role ids before saving: SysAdmin 0, Kasiyer 1, Garson 2, Mutfak 3,
        /// and any other name 9. For example, selecting Mutfak and SysAdmin puts SysAdmin's id
        /// first.
        /// </summary>
        private static int Priority(string name) => name switch
        {
            "SysAdmin" => 0,
            "Kasiyer" => 1,
            "Garson" => 2,
            "Mutfak" => 3,
            _ => 9
        };

        private readonly UserService _userService = new UserService();
        private readonly RoleService _roleService = new RoleService();
        private readonly UserAccessService _accessService = new UserAccessService();

        private readonly Company _company;
        private readonly User _existing;
        private readonly List<BranchAccessItem> _branchItems;
        private readonly List<RoleCheckItem> _roleItems;

        public UserEditWindow(Company company, User existing = null)
        {
            InitializeComponent();
            _company = company;
            _existing = existing;

            // The user's existing role ids only set checkbox states; the roles returned by
            // GetAll(false) decide which roles are listed.
            var selectedIds = existing == null ? new List<int>() :
                new UserRoleService().GetRoleIds(existing.Id);
            _roleItems = _roleService.GetAll(false)
                .Select(r => new RoleCheckItem
                {
                    Id = r.Id,
                    Name = r.Name,
                    IsSelected = selectedIds.Contains(r.Id)
                }).ToList();
            RoleList.ItemsSource = _roleItems;

            _branchItems = new BranchService().GetByCompany(company.Id, false)
                .Select(b => new BranchAccessItem { Id = b.Id, Name = b.Display })
                .ToList();
            BranchList.ItemsSource = _branchItems;

            if (existing == null)
            {
                TitleText.Text = "Yeni Kullanıcı";
                SubtitleText.Text = company.Name + " şirketine kullanıcı ekleyin.";
                AllBranchesCheck.IsChecked = true;
                Loaded += (_, _) => UsernameBox.Focus();
            }
            else
            {
                TitleText.Text = "Kullanıcı Düzenle · " + existing.Username;
                SubtitleText.Text = company.Name;
                UsernameBox.Text = existing.Username;
                // The username is locked when editing, and Update does not receive it.
                UsernameBox.IsEnabled = false;
                FullNameBox.Text = existing.FullName;
                ActiveCheck.IsChecked = existing.IsActive;
                PasswordLabel.Text = "YENİ PAROLA / PIN (boş bırakılırsa değişmez)";

                // Access is loaded for this company only. Branch checkboxes reflect the stored ids
                // even when all branches is on, so those selections survive turning it off.
                var (all, ids) = _accessService.GetAccess(existing.Id, company.Id);
                AllBranchesCheck.IsChecked = all;
                foreach (var b in _branchItems)
                    b.IsSelected = ids.Contains(b.Id);

                Loaded += (_, _) => FullNameBox.Focus();
            }

            // Applies the initial enabled state and opacity of the branch list for the
            // all-branches value set above.
            UpdateBranchListState();
        }

        private void AllBranches_Toggled(object sender, RoutedEventArgs e) => UpdateBranchListState();

        // "Tüm şubeler" işaretliyken alt şube listesi yalnızca bilgi amaçlı soluk gösterilir.
        private void UpdateBranchListState()
        {
            bool all = AllBranchesCheck.IsChecked == true;
            BranchListBorder.IsEnabled = !all;
            BranchListBorder.Opacity = all ? 0.45 : 1.0;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            string username = UsernameBox.Text.Trim();
            string fullName = FullNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(username)) { ShowError("Kullanıcı adını giriniz."); return; }
            if (string.IsNullOrWhiteSpace(fullName)) { ShowError("Ad soyad giriniz."); return; }

            var selectedRoles = _roleItems.Where(r => r.IsSelected).ToList();
            // ValidateRoleSet returns an error message or null. Any message stops the save before
            // anything is written.
            string roleError = UserRoleService.ValidateRoleSet(selectedRoles.Select(r => r.Name).ToList());
            if (roleError != null) { ShowError(roleError); return; }
            var roleIds = selectedRoles.OrderBy(r => Priority(r.Name)).Select(r => r.Id).ToList();

            bool allBranches = AllBranchesCheck.IsChecked == true;
            var branchIds = _branchItems.Where(b => b.IsSelected).Select(b => b.Id).ToList();
            // Selected branch ids are still collected and passed to SetBranchAccess when all
            // branches is on.
            if (!allBranches && branchIds.Count == 0)
            { ShowError("En az bir şube seçin veya 'Tüm şubeler'i işaretleyin."); return; }

            bool isActive = ActiveCheck.IsChecked == true;
            string newPassword = PasswordBox.Password;

            try
            {
                // Disabled to block a second click while the services run. The finally block
                // re-enables it on every path, including the early return below.
                SaveButton.IsEnabled = false;
                int userId;
                if (_existing == null)
                {
                    if (string.IsNullOrEmpty(newPassword))
                    { ShowError("Yeni kullanıcı için parola/PIN giriniz."); SaveButton.IsEnabled = true; return; }
                    var user = _userService.Create(username, fullName, roleIds, isActive, newPassword,
                        Session.CurrentUserId);
                    userId = user.Id;
                }
                else
                {
                    userId = _existing.Id;
                    _userService.Update(userId, fullName, roleIds, isActive, Session.CurrentUserId);
                    // An empty password box leaves the existing password unchanged.
                    if (!string.IsNullOrEmpty(newPassword))
                        _userService.SetPassword(userId, newPassword, Session.CurrentUserId);
                }

                // Runs after the user is saved, so a new user's id is available. An exception here
                // is shown inline and the window stays open.
                _accessService.SetBranchAccess(userId, _company.Id, allBranches, branchIds, Session.CurrentUserId);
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

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Both helpers toggle one shared text block, so each save attempt starts by hiding the
        /// previous message.
        /// </summary>
        private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
        private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        }
    }
}
