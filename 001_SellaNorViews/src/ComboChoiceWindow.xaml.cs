/*
 * Modal dialog that lists the given items in one combo box and, on OK, hands the chosen integer
 * back to the caller through SelectedValue.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SellaNor.Views;

/// <summary>Basit combo seçim modal'ı.</summary>
public partial class ComboChoiceWindow : Window
{
    public int? SelectedValue { get; private set; }

    public ComboChoiceWindow(string title, string label, IEnumerable<ComboItem> items)
    {
        InitializeComponent();
        TitleText.Text = title;
        LabelText.Text = label;
        Combo.ItemsSource = items.ToList();
        // Preselecting the first entry lets OK succeed at once; an empty list leaves no selection.
        if (Combo.Items.Count > 0) Combo.SelectedIndex = 0;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected or a non-int value, OK does nothing and the dialog stays open.
        if (Combo.SelectedValue is not int id) return;
        SelectedValue = id;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
