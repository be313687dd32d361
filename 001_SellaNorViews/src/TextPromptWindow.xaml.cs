/*
 * Modal prompt that collects one string, which the caller reads from Value after a true
 * DialogResult. Save returns the box text, and Clear returns an empty string as a saved answer.
 * Cancel leaves Value null and sets a false result. Optional chips fill the box with their Tag.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace SellaNor.Views
{
    public partial class TextPromptWindow : Window
    {
        /// <summary>
        /// Stays null unless Save or Clear ran, so callers should check DialogResult before reading
        /// it.
        /// </summary>
        public string Value { get; private set; }

        public TextPromptWindow(string title, string placeholder = null, string initial = null,
            string[] chips = null)
        {
            InitializeComponent();
            TitleText.Text = title;
            InputBox.Text = initial ?? "";
            // The placeholder is stored in the box's Tag and is not read anywhere in this class.
            if (placeholder != null) InputBox.Tag = placeholder;
            if (chips != null && chips.Length > 0)
                ChipHost.ItemsSource = chips;
            Loaded += (_, _) => InputBox.Focus();
        }

        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            // A chip replaces the current text rather than appending to it, and only when the
            // chip's Tag is a string.
            if (sender is FrameworkElement fe && fe.Tag is string s) InputBox.Text = s;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Value = InputBox.Text;
            DialogResult = true;
            Close();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            Value = "";            // temizle = boş kaydet
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Header_Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        }
    }
}
