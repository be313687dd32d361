/*
 * Lets the user edit ten percentage discounts in boxes built at run time. The constructor adds a
 * label and a text box to Host for each slot and prefills the box from the matching entry of
 * current. Ok_Click parses every box into Values and closes with DialogResult true. Values keeps
 * ten zeros until Ok_Click runs.
 */
using System;
using System.Globalization;
using WpfWindow = System.Windows.Window;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;
using WpfSize = System.Windows.Size;
using SellaNor.Models;
using System.Windows;

namespace SellaNor.Views
{
    /// <summary>
    /// Sipariş iskontolarını (1–10) tek ekranda girme penceresi. Boş/0 bırakılanlar "aktif değil".
    /// </summary>
    public partial class DiscountsDialog : WpfWindow
    {
        /// <summary>
        /// Box i feeds Values[i]; both arrays have exactly ten slots.
        /// </summary>
        private readonly System.Windows.Controls.TextBox[] _boxes = new System.Windows.Controls.TextBox[10];
        public decimal[] Values { get; private set; } = new decimal[10];

        public DiscountsDialog(decimal[] current)
        {
            InitializeComponent();
            for (var i = 0; i < 10; i++)
            {
                var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 0, 10, 10) };
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = $"İskonto {i + 1} %",
                    FontSize = 11, Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush"),
                    Margin = new Thickness(2, 0, 0, 4)
                });
                var tb = new System.Windows.Controls.TextBox
                {
                    Style = (Style)FindResource("InputTextBox"),
                    Text = (i < current.Length ? current[i] : 0m).ToString("0.##", CultureInfo.InvariantCulture)
                };
                _boxes[i] = tb;
                panel.Children.Add(tb);
                Host.Children.Add(panel);
            }
        }

        private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            for (var i = 0; i < 10; i++)
                Values[i] = decimal.TryParse(_boxes[i].Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) && d > 0m ? d : 0m;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) { DialogResult = false; Close(); }

        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
    }
}
