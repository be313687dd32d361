/*
 * Dialog that collects a reason. Preset buttons fill the text box, and OK stores the trimmed text
 * in Reason and closes with DialogResult true. Cancel closes with false and leaves Reason empty.
 */
using System;
using System.Windows;

namespace SellaNor.Views
{
    /// <summary>
    /// Hazır sebepler (çip) + serbest metin ile sebep girme penceresi.
    /// </summary>
    public partial class ReasonPromptWindow : Window
    {
        /// <summary>
        /// Each preset becomes one button in ChipPanel.
        /// </summary>
        private static readonly string[] Presets = {
            "Müşteri vazgeçti", "Yanlış giriş", "Stok yok", "Mutfak hatası", "Geç kaldı", "Fiyat itirazı"
        };

        /// <summary>
        /// Empty unless OK was pressed, so callers should check DialogResult first.
        /// </summary>
        public string Reason { get; private set; } = "";

        public ReasonPromptWindow(string title = "İptal Sebebi", string label = "SEBEP SEÇİN VEYA YAZIN")
        {
            InitializeComponent();
            TitleText.Text = title;
            LabelText.Text = label;
            foreach (var p in Presets)
            {
                var b = new System.Windows.Controls.Button
                {
                    Content = p,
                    Style = (Style)FindResource("GhostButton"),
                    Margin = new Thickness(0, 0, 6, 6),
                    Padding = new Thickness(10, 4, 10, 4),
                    FontSize = 12
                };
                var text = p;
                // Replaces the box text with the preset and puts the caret at its end, so the user
                // can extend it.
                b.Click += (_, _) => { ReasonBox.Text = text; ReasonBox.Focus(); ReasonBox.CaretIndex = text.Length; };
                ChipPanel.Children.Add(b);
            }
            Loaded += (_, _) => ReasonBox.Focus();
        }

        /// <summary>
        /// Reason may be empty if the box was blank or whitespace.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e) { Reason = ReasonBox.Text.Trim(); DialogResult = true; Close(); }

        /// <summary>Dokunmatik klavyeyi sebep kutusu için açar.</summary>
        private void Keyboard_Click(object sender, RoutedEventArgs e) { ReasonBox.Focus(); VirtualKeyboardWindow.ShowFor(ReasonBox); }
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
    }
}
