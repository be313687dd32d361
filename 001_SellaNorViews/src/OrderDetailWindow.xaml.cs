/*
 * Shows one order read-only: the constructor loads it by id through OrderService, then fills a
 * title, an optional lock badge, a row of label/value pairs built by Info, and the lines and
 * fiches grids. Picking a fiche loads that fiche's payment lines into the payments grid.
 */
using System.Windows;
using System.Windows.Input;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>Açık Sipariş içeriği — sipariş kalemleri, cari hareketler, ödemeler (read-only).</summary>
public partial class OrderDetailWindow : Window
{
    private readonly OrderService _orders = new();

    public OrderDetailWindow(int orderId)
    {
        InitializeComponent();
        var o = _orders.GetById(orderId);
        // An unknown id leaves the window open with only its XAML content and empty grids.
        if (o == null) return;

        TitleText.Text = "Sipariş · " + o.Code;
        if (_orders.IsZLocked(orderId)) LockBadge.Visibility = Visibility.Visible;

        Info("Masa", o.TableCodes);
        Info("Müşteri", o.CustomerName);
        Info("Açılış", o.OpenedAt.ToString("dd.MM.yyyy HH:mm"));
        Info("Kapanış", o.ClosedAt?.ToString("dd.MM.yyyy HH:mm") ?? "-");
        Info("Durum", o.StatusText);
        Info("Toplam", o.TotalText);

        LinesGrid.ItemsSource = _orders.GetAllLines(orderId);
        FichesGrid.ItemsSource = _orders.GetOrderFiches(orderId);
        if (FichesGrid.Items.Count > 0) FichesGrid.SelectedIndex = 0;
    }

    private void Info(string k, string v)
    {
        var sp = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 0, 22, 0) };
        sp.Children.Add(new System.Windows.Controls.TextBlock { Text = k.ToUpper(), FontSize = 11, Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush") });
        // Null or empty values show as a dash, so every label keeps a visible value.
        sp.Children.Add(new System.Windows.Controls.TextBlock { Text = string.IsNullOrEmpty(v) ? "-" : v, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = (System.Windows.Media.Brush)FindResource("TextBrush") });
        InfoPanel.Children.Add(sp);
    }

    /// <summary>
    /// A cleared selection or a non-ClFiche item sets the payments source to null, which empties
    /// the grid.
    /// </summary>
    private void Fiche_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => PaymentsGrid.ItemsSource = (FichesGrid.SelectedItem as ClFiche) is { } f ? _orders.GetPaymentLines(f.Id) : null;

    /// <summary>
    /// Setting DialogResult needs the window to have been shown with ShowDialog, as OrderListWindow
    /// does.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
