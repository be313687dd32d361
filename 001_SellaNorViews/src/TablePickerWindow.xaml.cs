/*
 * Shows a caller-supplied list of table cards and returns the one clicked. The constructor binds a
 * copy of the items to TableHost and shows the empty message when there are none. Pick_Click
 * stores the card in Selected and closes with true, while Cancel leaves Selected null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SellaNor.Views;

/// <summary>Masa seçme kartı.</summary>
public class TablePickItem
{
    /// <summary>Seçilince açılacak siparişin ID'si.</summary>
    public int? OrderId { get; set; }

    /// <summary>Kat / bölge adı (varsa).</summary>
    public string ZoneText { get; set; } = "";
    public string TableName { get; set; } = "";
    public string SubText { get; set; } = "";
    public int TableId { get; set; }

    /// <summary>
    /// True when SubText has visible characters, so whitespace-only text counts as no subtitle.
    /// </summary>
    public bool HasSub => !string.IsNullOrWhiteSpace(SubText);

    public string BorderCol { get; set; } = "#22808080";
}

/// <summary>
/// Masa seçme penceresi. Geçerli masaları filtrelemek çağıranın işi.
/// </summary>
public partial class TablePickerWindow : Window
{
    /// <summary>Seçilen masa (iptalde null).</summary>
    public TablePickItem? Selected { get; private set; }

    public TablePickerWindow(string title, string subtitle,
        IEnumerable<TablePickItem> items, string emptyMessage)
    {
        InitializeComponent();
        TitleText.Text = title;
        SubText.Text = subtitle;

        // Copying the sequence once lets it be bound and counted without enumerating the caller's
        // items twice.
        var list = new List<TablePickItem>(items);
        TableHost.ItemsSource = list;

        if (list.Count == 0)
        {
            EmptyText.Text = emptyMessage;
            EmptyText.Visibility = Visibility.Visible;
        }
    }

    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        // The card comes from the clicked element's Tag. A click whose sender is not a
        // FrameworkElement tagged with a TablePickItem is ignored, and the window stays open.
        if (sender is not FrameworkElement fe || fe.Tag is not TablePickItem item) return;
        Selected = item;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
