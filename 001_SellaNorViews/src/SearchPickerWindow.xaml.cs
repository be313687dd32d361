/*
 * Shows a modal list picker that filters items by word-based search and reports the chosen item's
 * Id. The constructor builds a normalized search text for each item once. Every text change calls
 * Apply, which keeps the items containing all typed words in any order, shows at most 500 of them,
 * and preselects the first. OK stores SelectedId and sets DialogResult to true. Cancel sets it to
 * false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SellaNor.Views;

/// <summary>
/// Küçük açılır aramalı seçim penceresi. Arama KELİME bazlıdır: yapılan sorgu
/// boşlukla kelimelere ayrılır ve her kelime kaydın herhangi bir alanında aranır
/// (sıra gözetilmez) — "çiko 50 gr" ifadesi "...50 gr...ÇİKO" kaydını da bulur.
/// </summary>
public partial class SearchPickerWindow : Window
{
    public record Item(int Id, string Name, string Search = "");

    /// <summary>
    /// Each item is paired with its normalized Name plus Search text. This is computed once, so
    /// filtering does not normalize every item again on each keystroke.
    /// </summary>
    private readonly List<(Item Item, string Hay)> _all;

    /// <summary>Seçilen kaydın Id'si (iptal/boş ise null).</summary>
    public int? SelectedId { get; private set; }

    public SearchPickerWindow(string title, IEnumerable<Item> items)
    {
        InitializeComponent();
        TitleText.Text = title;
        SearchBox.Tag = "Ara… (kelimeler herhangi bir alanda — ör. \"çiko 50 gr\")";

        _all = items.Select(i => (i, Norm(i.Name + " " + i.Search))).ToList();
        Apply("");
        Loaded += (_, _) => SearchBox.Focus();
    }

    /// <summary>
    /// Applied to both item text and query words so they compare alike: it lowercases invariantly
    /// and folds the dotted and dotless i variants to a plain i, so "ÇİKO" becomes "çiko".
    /// </summary>
    private static string Norm(string s) =>
        s.ToLowerInvariant().Replace("i̇", "i").Replace('İ', 'i').Replace('ı', 'i').Replace('î', 'i');

    private void Apply(string q)
    {
        // Splits on spaces and drops empty pieces, so "  çiko  50 " gives ["çiko", "50"]. An empty
        // or null query gives no tokens and shows every item.
        var tokens = (q ?? "").Split(' ', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                              .Select(Norm).ToArray();
        IEnumerable<(Item, string)> src = _all;
        if (tokens.Length > 0)
            src = _all.Where(x => tokens.All(t => x.Hay.Contains(t, System.StringComparison.Ordinal)));
        var list = src.Take(500).Select(x => x.Item1).ToList();
        ResultList.ItemsSource = list;
        if (list.Count > 0) ResultList.SelectedIndex = 0;
        // For example, 12 shown out of 800 gives "12 kayıt / 800". When every item is shown, only
        // "800 kayıt" appears.
        CountText.Text = $"{list.Count} kayıt" + (_all.Count > list.Count ? $" / {_all.Count}" : "");
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => Apply(SearchBox.Text);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected the click is ignored and the window stays open.
        if (ResultList.SelectedItem is not Item it) return;
        SelectedId = it.Id;
        DialogResult = true;
    }

    private void Keyboard_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Focus();   // aktif alan = kutu -> harfler oraya gider
        VirtualKeyboardWindow.ShowFor(SearchBox);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
