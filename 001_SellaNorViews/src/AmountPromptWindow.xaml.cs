/*
 * Modal dialog that asks for a non-negative decimal amount. Amount is set only when OK passes
 * validation and DialogResult becomes true.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace SellaNor.Views;

/// <summary>Verilen başlık ve etiketle kullanıcıdan bir tutar isteyen küçük diyalog.</summary>
public partial class AmountPromptWindow : Window
{
    /// <summary>Kullanıcının girdiği tutar (DialogResult true ise geçerli).</summary>
    public decimal Amount { get; private set; }

    public AmountPromptWindow(string title, string label, decimal initial = 0m)
    {
        InitializeComponent();
        TitleText.Text = title;
        LabelText.Text = label;
        // Formatted with the invariant culture to at most two decimals, for example 12.5m becomes
        // "12.5" and 0m becomes "0".
        AmountBox.Text = initial.ToString("0.##", CultureInfo.InvariantCulture);
        Loaded += (_, _) => { AmountBox.Focus(); AmountBox.SelectAll(); };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Commas become dots first, so "12,50" parses as 12.50. Negative or unparseable input
        // shows the error and leaves Amount unchanged.
        if (!decimal.TryParse(AmountBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal v) || v < 0)
        {
            ErrorText.Text = "Geçerli bir tutar girin.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        Amount = v;
        DialogResult = true;
        Close();
    }

    private void Keyboard_Click(object sender, RoutedEventArgs e)
    {
        AmountBox.Focus();
        VirtualKeyboardWindow.ShowFor(AmountBox);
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
