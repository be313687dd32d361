/*
 * Reusable dialog that asks for one or two text values and hands the creation itself to a function
 * the caller supplies. It keeps only the id that function returns, in CreatedId. A null first
 * label hides the first field, leaving only the required second one.
 */
using System;
using System.Windows;

namespace SellaNor.Views;

public partial class QuickAddWindow : Window
{
    /// <summary>
    /// Stays null unless onCreate returned without throwing, and is set before DialogResult becomes
    /// true.
    /// </summary>
    public int? CreatedId { get; private set; }
    private readonly Func<string, string, int> _onCreate;

    public QuickAddWindow(string title, string? label1, string label2,
                          Func<string, string, int> onCreate, bool field1Upper = false)
    {
        InitializeComponent();
        TitleText.Text = title;
        _onCreate = onCreate;

        if (label1 == null) Field1Panel.Visibility = Visibility.Collapsed;
        else 
        { 
            Label1.Text = label1; 
            if (field1Upper) Box1.CharacterCasing = System.Windows.Controls.CharacterCasing.Upper; 
        }
        Label2.Text = label2;

        // Focus goes to the first field when it is shown, otherwise to the second.
        Loaded += (_, _) => (Field1Panel.Visibility == Visibility.Visible ? Box1 : Box2).Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        HideError();
        // Only the second field is required. The first may be empty, and when hidden its text is
        // still passed to onCreate.
        if (string.IsNullOrWhiteSpace(Box2.Text)) { ShowError(Label2.Text + " alanı zorunludur."); return; }

        try
        {
            SaveButton.IsEnabled = false;
            // Both values are trimmed before onCreate sees them. Any exception it throws is shown
            // in the error text and the dialog stays open.
            CreatedId = _onCreate(Box1.Text.Trim(), Box2.Text.Trim());
            DialogResult = true;
            Close();
        }
        catch (System.Exception ex) { ShowError(ex.Message); }
        finally                     { SaveButton.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
    private void HideError()         => ErrorText.Visibility = Visibility.Collapsed;
    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
}
