using System.Windows;
using System.Windows.Input;
using SellaNor.Models;

namespace SellaNor.Views;

/// <summary>
/// Satır (ürün) ya da adisyon notu: hazır notlar (NotePresets) tıklanınca metne eklenir.
/// Kaydedilince <see cref="ResultNote"/> dolar; boş not null döner.
/// </summary>
public partial class NoteWindow : Window
{
    public int ProductId { get; }
    public string? ResultNote { get; private set; }

    public NoteWindow(int productId, string? note, string title)
    {
        InitializeComponent();
        ProductId = productId;
        TitleText.Text = title;
        NoteBox.Text = note ?? "";
        ChipHost.ItemsSource = NotePresets.General.Concat(NotePresets.Allergy).ToList();
        Loaded += (_, _) => { NoteBox.Focus(); NoteBox.CaretIndex = NoteBox.Text.Length; };
    }

    private void Chip_Click(object sender, RoutedEventArgs e)
    {
        // A chip is appended, comma separated, unless the note already contains it.
        if (sender is not FrameworkElement { Tag: string s }) return;
        var text = NoteBox.Text.Trim();
        if (text.Contains(s, StringComparison.OrdinalIgnoreCase)) return;
        NoteBox.Text = text.Length == 0 ? s : text + ", " + s;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var text = NoteBox.Text.Trim();
        ResultNote = text.Length == 0 ? null : text;
        DialogResult = true;
        Close();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        ResultNote = null;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Header_Drag(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
