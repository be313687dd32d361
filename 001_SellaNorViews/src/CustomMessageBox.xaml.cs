/*
 * Shows a modal dialog built from a message, a title, an icon kind and a button set. The
 * constructor fills in the texts, picks a glyph and a circle color for the icon, then creates one
 * styled button for each choice in the button panel. Each button's click handler records its
 * choice in Result, sets the window's DialogResult to true only for Ok or Yes, and closes the
 * window. Result starts as Cancel, so closing the window without pressing a button reports Cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SellaNor.Views;

/// <summary>
/// SellaNor özel mesaj kutusu. Windows'un varsayılan MessageBox'ı yerine
/// uygulama genelinde bunu kullan.
/// </summary>
public partial class CustomMessageBox : Window
{
    public DialogResultType Result { get; private set; } = DialogResultType.Cancel;

    public CustomMessageBox(string message, string title, DialogIcon icon, DialogButtons buttons)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        ApplyIcon(icon);
        BuildButtons(buttons);
    }

    private void ApplyIcon(DialogIcon icon)
    {
        // Any icon value not listed here falls to the blue "i" glyph.
        var (glyph, color) = icon switch
        {
            DialogIcon.Warn => ("!", Color.FromRgb(0xE9, 0xA2, 0x3B)),
            DialogIcon.Error => ("✕", Color.FromRgb(0xF4, 0x43, 0x36)),
            DialogIcon.Question => ("?", Color.FromRgb(0xE9, 0x1E, 0x63)),
            DialogIcon.Success => ("✓", Color.FromRgb(0x17, 0xB2, 0x6A)),
            _ => ("i", Color.FromRgb(0x33, 0x80, 0xE0)),
        };
        IconText.Text = glyph;
        IconCircle.Background = new SolidColorBrush(color);
    }

    private void BuildButtons(DialogButtons buttons)
    {
        // In every set the primary button is added last, so the affirmative choice always ends the
        // row.
        switch (buttons)
        {
            case DialogButtons.OkCancel:
                Add("Vazgeç", DialogResultType.Cancel, primary: false);
                Add("Tamam", DialogResultType.Ok, primary: true);
                break;
            case DialogButtons.YesNo:
                Add("Hayır", DialogResultType.No, primary: false);
                Add("Evet", DialogResultType.Yes, primary: true);
                break;
            case DialogButtons.YesNoCancel:
                Add("Vazgeç", DialogResultType.Cancel, primary: false);
                Add("Hayır", DialogResultType.No, primary: false);
                Add("Evet", DialogResultType.Yes, primary: true);
                break;
            default:
                Add("Tamam", DialogResultType.Ok, primary: true);
                break;
        }
    }

    private void Add(string text, DialogResultType result, bool primary)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 96,
            Margin = new Thickness(8, 0, 0, 0),
            Style = (Style)FindResource(primary ? "PrimaryButton" : "GhostButton"),
        };
        button.Click += (_, _) =>
        {
            Result = result;
            // ShowDialog returns true for Ok and Yes and false for both No and Cancel, so callers
            // that must tell No from Cancel read Result.
            DialogResult = result is DialogResultType.Ok or DialogResultType.Yes;
            Close();
        };
        ButtonPanel.Children.Add(button);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left mouse button is down, hence the state check.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
