/*
 * Dialog that edits the Project it is given, or a new one when none is passed. The constructor
 * fills the inputs from the existing project. Save_Click validates them, copies them onto that
 * same instance and hands it to ProjectService.Save with the session user id. DialogResult becomes
 * true only when Save returns without throwing.
 */
using System.Windows;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

public partial class ProjectEditWindow : Window
{
    private readonly ProjectService _service = new();
    private readonly Project        _project;

    public ProjectEditWindow(Project? existing = null)
    {
        InitializeComponent();
        // Edits are written onto the caller's own instance, so the caller sees the new values
        // without reloading.
        _project = existing ?? new Project();

        if (existing != null)
        {
            TitleText.Text          = "Proje · " + existing.Code;
            CodeBox.Text            = existing.Code;
            NameBox.Text            = existing.Name;
            ActiveCheck.IsChecked   = existing.IsActive;
        }

        Loaded += (_, _) => CodeBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        // The length check runs on the normalized code, so text that normalizes to nothing is
        // rejected. The value stored below is the box text as entered.
        if (CodeHelper.Normalize(CodeBox.Text).Length == 0) { ShowError("Geçerli bir kod giriniz."); return; }
        if (string.IsNullOrWhiteSpace(NameBox.Text))         { ShowError("Proje adını giriniz."); return; }

        _project.Code     = CodeBox.Text;
        _project.Name     = NameBox.Text.Trim();
        _project.IsActive = ActiveCheck.IsChecked == true;

        try
        {
            // Disabling the button blocks a second click while Save runs. The finally block
            // re-enables it, so after an error is shown the user can retry.
            SaveButton.IsEnabled = false;
            _service.Save(_project, Session.CurrentUserId);
            DialogResult = true;
            Close();
        }
        catch (System.Exception ex) { ShowError(ex.Message); }
        finally                     { SaveButton.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void HideError()         => ErrorText.Visibility = Visibility.Collapsed;
    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
}
