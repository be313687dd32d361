/*
 * Types into a TextBox or PasswordBox from any window through on-screen keys. ShowFor keeps at
 * most one static instance: if the loaded keyboard already belongs to the target's window it just
 * points it at the new control, otherwise it closes it and opens a fresh one. Build turns Rows and
 * a function row into non-focusable buttons whose clicks call Insert, Backspace, ClearTarget or
 * Close, and each of these edits _current, the control Retarget switches.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SellaNor.Views;

/// <summary>
/// Giriş ekranı için yazı tahtası. Hedef alan, herhangi bir pencerenin içindeki bir
/// TextBox/PasswordBox olabilir.
/// </summary>
public partial class VirtualKeyboardWindow : Window
{
    /// <summary>
    /// Build splits each row on single spaces, so every token becomes one 48-wide key.
    /// </summary>
    private static readonly string[] Rows =
    {
        "1 2 3 4 5 6 7 8 9 0",
        "q w e r t y u ı o p ğ ü",
        "a s d f g h j k l ş i",
        "z x c v b n m ö ç ,",
    };

    /// <summary>
    /// The Closed handler resets this to null, so a closed window is never retargeted.
    /// </summary>
    private static VirtualKeyboardWindow? _instance;
    private readonly Control _target;
    private Control _current;
    private bool _shift;

    /// <summary>Yazı tahtasını açar; aynı pencere için zaten açıksa yalnızca hedefi değiştirir.</summary>
    public static void ShowFor(Control target)
    {
        Window? ownerWindow = Window.GetWindow(target);
        if (_instance is { IsLoaded: true })
        {
            if (_instance.Owner == ownerWindow)
            {
                _instance.Retarget(target);
                _instance.Activate();
                return;
            }
            // The keyboard is tied to its owner, so another window's request replaces it rather
            // than moving it.
            _instance.Close();
            _instance = null;
        }
        _instance = new VirtualKeyboardWindow(target);
        _instance.Closed += (_, _) => _instance = null;
        if (ownerWindow != null)
        {
            _instance.Owner = ownerWindow;
        }
        _instance.Show();
    }

    public VirtualKeyboardWindow(Control target)
    {
        InitializeComponent();
        _target = target;
        Build();
        // Positioning waits for Loaded because ActualWidth and ActualHeight are only known after
        // layout; with a work area ending at x 1920 and a width of 800, Left becomes 1090.
        Loaded += (_, _) =>
        {
            var work = SystemParameters.WorkArea;
            Left = work.Right - ActualWidth - 30;
            Top = work.Bottom - ActualHeight - 20;
        };
    }

    /// <summary>
    /// Only _current changes; _target keeps the control the window was built for.
    /// </summary>
    private void Retarget(Control t) { _current = t; }

    private void Build()
    {
        _current = _target;

        foreach (var row in Rows)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var ch in row.Split(' '))
            {
                var c = ch; // closure
                // _shift is read when a key is clicked, so toggling Shift affects later presses
                // while the key labels stay lower case.
                panel.Children.Add(Key(ch, 48, () => Insert(_shift ? Up(c) : c)));
            }
            KeysHost.Children.Add(panel);
        }

        var funcRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // Shift stays on until pressed again; typing a letter does not clear it.
        funcRow.Children.Add(Key("⇧ Shift", 110, () => _shift = !_shift, (Brush)FindResource("AccentBrush")));
        funcRow.Children.Add(Key("Boşluk", 240, () => Insert(" ")));
        funcRow.Children.Add(Key("⌫", 90, Backspace));
        funcRow.Children.Add(Key("Temizle", 110, ClearTarget));
        funcRow.Children.Add(Key("Tamam", 110, Close_Ok, (Brush)FindResource("AccentBrush")));
        KeysHost.Children.Add(funcRow);
    }

    /// <summary>
    /// The tr-TR culture maps "i" to "İ" and "ı" to "I", unlike invariant casing.
    /// </summary>
    private static string Up(string c) => c.ToUpper(new System.Globalization.CultureInfo("tr-TR"));

    private Button Key(string text, double w, System.Action onClick, Brush? back = null)
    {
        var bg = (Brush)FindResource("SurfaceAltBrush");
        var fg = (Brush)FindResource("TextBrush");
        var btn = new Button
        {
            Content = text,
            Width = w,
            Height = 48,
            Margin = new Thickness(3),
            FontSize = 18,
            Focusable = false,
            Cursor = Cursors.Hand,
            Background = back ?? bg,
            Foreground = fg,
            BorderThickness = new Thickness(0),
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    private void Insert(string s)
    {
        if (_current is TextBox tb)
        {
            // Typing replaces the selection: with "abcd", start 1, length 2 and "x", the text
            // becomes "axd" and the caret moves to 2.
            int i = tb.SelectionStart;
            tb.Text = tb.Text.Remove(i, tb.SelectionLength).Insert(i, s);
            tb.SelectionStart = i + s.Length;
            tb.SelectionLength = 0;
        }
        else if (_current is PasswordBox pb)
        {
            // A PasswordBox is only ever appended to at the end, whatever its caret position.
            pb.Password += s;
        }
    }

    private void Backspace()
    {
        if (_current is TextBox tb)
        {
            // A selection is deleted as a whole; otherwise the character before the caret goes,
            // and nothing happens at position 0.
            if (tb.SelectionLength > 0)
            {
                int i = tb.SelectionStart;
                tb.Text = tb.Text.Remove(i, tb.SelectionLength);
                tb.SelectionStart = i;
            }
            else if (tb.SelectionStart > 0)
            {
                int i = tb.SelectionStart;
                tb.Text = tb.Text.Remove(i - 1, 1);
                tb.SelectionStart = i - 1;
            }
        }
        else if (_current is PasswordBox pb && pb.Password.Length > 0)
        {
            // Drops the last character of the password.
            pb.Password = pb.Password[..^1];
        }
    }

    private void ClearTarget()
    {
        if (_current is TextBox tb) tb.Clear();
        else if (_current is PasswordBox pb) pb.Clear();
    }

    private void Close_Ok() => Close();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
