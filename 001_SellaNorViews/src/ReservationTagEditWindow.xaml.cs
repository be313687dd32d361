/*
 * Creates or edits one reservation tag, made of a code, a name, a color chosen from a fixed
 * palette and an active flag. Save_Click checks the code and name, copies the inputs onto the tag
 * object and passes it to ReservationTagService.Save. After a successful save, SavedId gives the
 * tag's non-zero Id, so the window that opened this dialog can select the tag it just created.
 */
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SellaNor.Views;

public partial class ReservationTagEditWindow : Window
{
    /// <summary>Standart renk paleti (Hex + Türkçe ad).</summary>
    public record ColorOption(string Hex, string Name);

    /// <summary>
    /// The color list is shared by all instances. Its first entry, "#E91E63", is also the default
    /// color for a new tag.
    /// </summary>
    private static readonly List<ColorOption> Palette = new()
    {
        new("#E91E63", "Pembe"),
        new("#3F51B5", "Lacivert"),
        new("#FF9800", "Turuncu"),
        new("#9C27B0", "Mor"),
        new("#4CAF50", "Yeşil"),
        new("#F44336", "Kırmızı"),
        new("#00BCD4", "Turkuaz"),
        new("#FFC107", "Sarı"),
        new("#607D8B", "Gri"),
    };

    private readonly ReservationTagService _service = new();
    private readonly ReservationTag _tag;

    /// <summary>Kaydedilen etiketin Id'si (pencereyi başka ekrandan açan, yeni oluşturulan Id'yi alır).</summary>
    public int? SavedId => _tag.Id != 0 ? _tag.Id : null;

    /// <param name="existing">null → yeni etiket; dolu → düzenleme.</param>
    public ReservationTagEditWindow(ReservationTag? existing = null)
    {
        InitializeComponent();
        // In edit mode this is the caller's own object, so the fields set in Save_Click land on it
        // directly.
        _tag = existing ?? new ReservationTag();

        ColorCombo.ItemsSource = Palette;
        ColorCombo.SelectedValue = existing?.Color ?? "#E91E63";

        if (existing != null)
        {
            TitleText.Text = "Etiket · " + existing.Code;
            CodeBox.Text = existing.Code;
            NameBox.Text = existing.Name;
            ActiveCheck.IsChecked = existing.IsActive;
        }

        // Focus is set only after Loaded, because the control may not take focus before the window
        // is shown.
        Loaded += (_, _) => CodeBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();

        // A code that normalizes to an empty string is rejected. The raw box text, not the
        // normalized form, is what is stored below.
        if (CodeHelper.Normalize(CodeBox.Text).Length == 0)
        {
            ShowError("Geçerli bir kod giriniz.");
            return;
        }
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowError("Etiket adını giriniz."); return; }

        _tag.Code = CodeBox.Text;
        _tag.Name = NameBox.Text.Trim();
        // If no color is selected, the "as" cast yields null and the tag is saved without a color.
        _tag.Color = ColorCombo.SelectedValue as string;
        _tag.IsActive = ActiveCheck.IsChecked == true;

        try
        {
            // The button is disabled during the save to stop double submits, and the finally block
            // turns it back on.
            SaveButton.IsEnabled = false;
            _service.Save(_tag, Session.CurrentUserId);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // The service's error message is shown and the window stays open, so the user can
            // correct the input and try again.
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

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
