/*
 * Shows the users that can log in for a company and optional branch, building one UserPickItem per
 * user with a one-letter initial, and reveals an empty-state text when the list is empty. A button
 * whose Tag holds a username stores that name in SelectedUsername and closes with DialogResult
 * true, while cancel closes with false, so callers read SelectedUsername only after a true result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>
/// Giriş için kullanıcı seçimi: şirket/şube kullanıcıları listelenir, seçilen kullanıcının
/// adı <see cref="SelectedUsername"/> ile döner.
/// </summary>
public partial class UserPickerWindow : Window
{
    private readonly UserService _userService = new();
    public string? SelectedUsername { get; private set; }

    public UserPickerWindow(int companyId, int? branchId, string? subtitle)
    {
        InitializeComponent();
        SubtitleText.Text = subtitle;
        var items = _userService.GetForLogin(companyId, branchId)
            .Select(u => new UserPickItem
            {
                Username = u.Username,
                FullName = u.FullName,
                RoleName = u.RoleName,
                Initial = string.IsNullOrWhiteSpace(u.FullName) ? "?" : u.FullName.Trim()[..1].ToUpperInvariant(),
            }).ToList();
        UserList.ItemsSource = items;
        EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void User_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a button carrying a string Tag are ignored and the
        // dialog stays open.
        if (sender is Button { Tag: string username })
        {
            SelectedUsername = username;
            DialogResult = true;
            Close();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button to be down, so the state check guards the call.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}

public class UserPickItem
{
    public string Username { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string RoleName { get; set; } = string.Empty;
    public string Initial { get; set; } = "?";
}
