/*
 * View model for a setup step card that holds fixed display fields plus a status read from
 * StatusFunc. Refresh calls StatusFunc. A positive count marks the step done, with a check badge
 * and green brush. Otherwise the card shows the step number on gray. Status and badge changes
 * raise PropertyChanged so bound views update. IsDone does not raise it.
 */
using System;
using System.ComponentModel;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace SellaNor.Views;

/// <summary>Kurulum adımı kartının ViewModel'i.</summary>
public class SetupStepVM : INotifyPropertyChanged
{
    public int No { get; init; }
    public string Icon { get; init; } = "•";
    public string Title { get; init; } = "";
    public string Desc { get; init; } = "";
    public bool IsDone { get; private set; }

    public string StatusText
    {
        get => _statusText;
        private set { _statusText = value; OnCh(nameof(StatusText)); }
    }

    public string BadgeText
    {
        get => _badgeText;
        private set { _badgeText = value; OnCh(nameof(BadgeText)); }
    }

    public WpfBrush BadgeBrush
    {
        get => _badgeBrush;
        private set { _badgeBrush = value; OnCh(nameof(BadgeBrush)); }
    }

    /// <summary>
    /// The default returns a zero count, so a step without a status function always stays not done.
    /// </summary>
    public Func<(int Sayi, string Ozet)> StatusFunc { get; init; } = () => (0, "");
    public Action OpenAction { get; init; } = () => { };

    public void Refresh()
    {
        try
        {
            // If StatusFunc throws, the catch shows a dash and falls back to the number badge on
            // gray. IsDone keeps its previous value.
            var (sayi, ozet) = StatusFunc();
            IsDone = sayi > 0;
            StatusText = ozet;
            BadgeText = IsDone ? "✓" : No.ToString();
            BadgeBrush = IsDone ? Done : Todo;
        }
        catch
        {
            StatusText = "—";
            BadgeText = No.ToString();
            BadgeBrush = Todo;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnCh(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    /// <summary>
    /// Shared across all instances: green marks a done step, gray a pending one.
    /// </summary>
    private static readonly WpfBrush Done = new WpfSolidColorBrush(WpfColor.FromRgb(22, 163, 74));
    private static readonly WpfBrush Todo = new WpfSolidColorBrush(WpfColor.FromRgb(107, 114, 128));
    private string _statusText = "";
    private string _badgeText = "";
    private WpfBrush _badgeBrush = WpfBrushes.Gray;
}
