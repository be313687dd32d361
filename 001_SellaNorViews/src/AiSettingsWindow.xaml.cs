/*
 * Edits the stored AI provider settings in a dialog meant only for sys-admins. For any other user
 * the constructor warns, closes the window once it has loaded and skips all setup. For admins it
 * fills the provider and preset lists, then Load copies the stored settings from AiSettingsService
 * into the controls. Changing the provider shows or hides the key, URL and preset panels. Save
 * builds a new AiSettings from the controls, turning blank text into null, stores it under the
 * current user id and returns true as the dialog result on success.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Models;
using SellaNor.Services.Ai;
using SellaNor.Helpers;

namespace SellaNor.Views;

/// <summary>POS AI sağlayıcı ayarları — yalnızca sys-admin.</summary>
public partial class AiSettingsWindow : Window
{
    public AiSettingsWindow()
    {
        InitializeComponent();
        if (!Session.IsSysAdmin)
        {
            Dialog.Warn("AI sağlayıcı ayarları yalnızca yöneticiler içindir.", "AI Ayarları");
            // Close is hooked to Loaded, and the early return leaves the lists empty and the
            // settings unloaded.
            Loaded += (_, _) => Close();
            return;
        }
        ProviderCombo.ItemsSource = new[]
        {
            new ComboItem((int)AiProviderType.Local, AiProviderType.Local.ToTr()),
            new ComboItem((int)AiProviderType.OpenAI, AiProviderType.OpenAI.ToTr()),
            new ComboItem((int)AiProviderType.Claude, AiProviderType.Claude.ToTr()),
            new ComboItem((int)AiProviderType.Custom, AiProviderType.Custom.ToTr()),
        };
        PresetCombo.ItemsSource = AiPreset.All;
        Load();
    }

    private void Load()
    {
        var svc = new AiSettingsService();
        var s = svc.Get();
        // UpdateVisibility runs again at the end so the panels match the loaded provider.
        ProviderCombo.SelectedValue = (int)s.Provider;
        KeyBox.Password = s.ApiKey ?? "";
        ModelBox.Text = s.Model ?? "";
        UrlBox.Text = s.BaseUrl ?? "";
        TempSlider.Value = s.Temperature;
        VoiceOutCheck.IsChecked = s.VoiceOutput;
        VoiceInCheck.IsChecked = s.VoiceInput;
        UpdateVisibility();
    }

    /// <summary>
    /// With no selection this falls back to 0 cast to the enum.
    /// </summary>
    AiProviderType Selected => (AiProviderType)(int)(ProviderCombo.SelectedValue ?? 0);

    private void Provider_Changed(object sender, SelectionChangedEventArgs e) => UpdateVisibility();

    private void UpdateVisibility()
    {
        // Before the window has loaded and while no provider is chosen, the panels are left as
        // they are.
        if (!IsLoaded && ProviderCombo.SelectedValue == null) return;
        var p = Selected;
        // For example, OpenAI shows only the key panel, Custom shows the key, URL and preset
        // panels, and Local hides all three.
        bool remote = p is AiProviderType.OpenAI or AiProviderType.Claude or AiProviderType.Custom;
        bool custom = p == AiProviderType.Custom;
        KeyPanel.Visibility = remote ? Visibility.Visible : Visibility.Collapsed;
        UrlPanel.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        PresetPanel.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Preset_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (PresetCombo.SelectedItem is AiPreset pr)
        {
            UrlBox.Text = pr.BaseUrl;
            // A preset always replaces the URL but fills the model only when it is blank, so a
            // model the admin typed is kept.
            if (string.IsNullOrWhiteSpace(ModelBox.Text)) ModelBox.Text = pr.Model;
        }
    }

    private void Temp_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The null check covers the handler running before TempText exists, and the value shows
        // one decimal, so 0.72 becomes "0.7".
        if (TempText != null) TempText.Text = e.NewValue.ToString("0.0");
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var p = Selected;
        // Only Custom needs a URL, and other providers save without one.
        if (p == AiProviderType.Custom && string.IsNullOrWhiteSpace(UrlBox.Text))
        { Dialog.Warn("Özel sağlayıcı için uç nokta (BaseUrl) gerekli.", "Uyarı"); return; }
        var s = new AiSettings
        {
            Provider = p,
            ApiKey = string.IsNullOrWhiteSpace(KeyBox.Password) ? null : KeyBox.Password.Trim(),
            Model = string.IsNullOrWhiteSpace(ModelBox.Text) ? null : ModelBox.Text.Trim(),
            BaseUrl = string.IsNullOrWhiteSpace(UrlBox.Text) ? null : UrlBox.Text.Trim(),
            Temperature = TempSlider.Value,
            VoiceOutput = VoiceOutCheck.IsChecked == true,
            VoiceInput = VoiceInCheck.IsChecked == true,
        };
        try
        {
            // If saving throws, its message is shown and the dialog stays open, while setting
            // DialogResult to true closes it.
            new AiSettingsService().Save(s, Session.CurrentUserId);
            DialogResult = true;
        }
        catch (System.Exception ex) { Dialog.Error(ex.Message, "Hata"); }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
