/*
 * Shows a dialog that lays out product options as rows of buttons, one row per GroupName, and
 * keeps exactly one chosen option per group. The constructor builds each row, records its buttons,
 * then preselects a default through Select. Select stores the choice, recolors that group's
 * buttons and refreshes the displayed base-plus-delta total. After the dialog closes, callers read
 * TotalDelta and NoteText.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Models;

namespace SellaNor.Views;

/// <summary>
/// Çok seçenekli ürünler için seçim dialogu.
/// Seçenekler GroupName'e göre gruplanıp her grup için seçim satırı üretir.
/// </summary>
public partial class OptionPickerWindow : Window
{
    private readonly decimal _basePrice;
    /// <summary>
    /// Keyed by group name. Each selection overwrites the group's entry, so there is one choice per
    /// group.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, ProductOption> _selected = new();
    /// <summary>
    /// Lets Select recolor only the buttons of the group being changed.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string,
        System.Collections.Generic.List<(ProductOption Opt, Button Btn)>> _buttons = new();

    public OptionPickerWindow(string productName, decimal basePrice, System.Collections.Generic.IEnumerable<ProductOption> options)
    {
        InitializeComponent();
        _basePrice = basePrice;
        TitleText.Text = productName;

        foreach (var group in options.GroupBy(o => o.GroupName))
        {
            // Group başlığı
            GroupsHost.Children.Add(new TextBlock
            {
                Text = group.Key,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)FindResource("PosTextBrush"),
                Margin = new Thickness(0, 12, 0, 6),
            });

            // Bu grup için seçim satırı
            var wrap = new WrapPanel();
            var list = new System.Collections.Generic.List<(ProductOption, Button)>();
            foreach (var opt in group)
            {
                var btn = new Button
                {
                    Content = opt.Display,
                    Style = (Style)FindResource("PosLineToolBtnBig"),
                    MinWidth = 120,
                    Margin = new Thickness(0, 0, 8, 8),
                    Padding = new Thickness(14, 0, 14, 0),
                };
                var captured = opt;
                btn.Click += (_, _) => Select(group.Key, captured);
                wrap.Children.Add(btn);
                list.Add((opt, btn));
            }
            // This must be stored before Select runs at the end of this loop iteration, because
            // Select indexes _buttons[groupName] and would throw on a missing key.
            _buttons[group.Key] = list;
            GroupsHost.Children.Add(wrap);

            // Uses the first IsDefault option, or else the first option in the group. First cannot
            // throw here because GroupBy never yields an empty group.
            var def = group.FirstOrDefault(o => o.IsDefault) ?? group.First();
            Select(group.Key, def);
        }
        // With no options there are no groups, so the total shows the base price alone.
        UpdateTotal();
    }

    private void Select(string groupName, ProductOption opt)
    {
        _selected[groupName] = opt;
        var accented = (System.Windows.Media.Brush)FindResource("PosAccentBrush");
        var sub      = (System.Windows.Media.Brush)FindResource("PosSubtleBrush");
        var txt      = (System.Windows.Media.Brush)FindResource("PosTextBrush");
        foreach (var (o, b) in _buttons[groupName])
        {
            // Uses identity rather than equality, so two options with identical values stay
            // separate choices.
            bool sel = ReferenceEquals(o, opt);
            b.Background = sel ? accented : sub;
            b.Foreground = sel ? System.Windows.Media.Brushes.White : txt;
        }
        UpdateTotal();
    }

    private void UpdateTotal()
    {
        // For example, a base of 50 with deltas of 5 and 2.5 displays 57.50, formatted in the
        // current culture.
        var delta = _selected.Values.Sum(o => o.PriceDelta);
        TotalText.Text = $"₺{_basePrice + delta:N2}";
    }

    public decimal TotalDelta => _selected.Values.Sum(o => o.PriceDelta);

    /// <summary>"Grup: Seçenek, Grup: Seçenek" formatında seçim özeti.</summary>
    public string NoteText
    {
        // Produces output like "Size: Large, Milk: Oat", in the dictionary's enumeration order.
        get => string.Join(", ", _selected.Select(kv => $"{kv.Key}: {kv.Value.Name}"));
    }

    private void Ok_Click(object sender, RoutedEventArgs e)         => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e)     => DialogResult = false;
    private void Header_MouseLeftButtonDown(object s, MouseButtonEventArgs e)
    {
        // Calls DragMove only while the left button is still down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
