/*
 * Modal dialog that collects a positive amount, an optional note and, in transfer mode, a target
 * register id. Its properties are set only when Save passes validation, so callers read them only
 * after ShowDialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SellaNor.Views
{
    public partial class KasaIslemWindow : Window
    {
        /// <summary>
        /// Set once in the constructor; it decides whether the target list is shown and whether
        /// Save demands a target.
        /// </summary>
        private readonly bool _transfer;

        public decimal Amount { get; private set; }
        public string? Note { get; private set; }
        public int? TargetId { get; private set; }

        // targets: yalnızca transferde gösterilir
        public KasaIslemWindow(string title, bool transfer, IEnumerable<ComboItem>? targets = null)
        {
            InitializeComponent();
            _transfer = transfer;
            TitleText.Text = title;
            if (transfer)
            {
                TargetPanel.Visibility = Visibility.Visible;
                // A null target list becomes an empty one that leaves nothing selected, so Save
                // then rejects the transfer.
                var list = (targets?.ToList()) ?? new List<ComboItem>();
                TargetCombo.ItemsSource = list;
                if (list.Count > 0) TargetCombo.SelectedIndex = 0;
            }
            Loaded += (_, _) => AmountBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            // Commas become dots before an invariant-culture parse, so "12,5" reads as 12.5. Zero,
            // negative or unparsable text shows an error and keeps the dialog open.
            if (!decimal.TryParse(AmountBox.Text.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var amt) || amt <= 0)
            { ShowError("Geçerli bir tutar girin."); return; }
            if (_transfer && TargetCombo.SelectedValue is not int)
            { ShowError("Hedef kasa seçin."); return; }

            Amount = amt;
            Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
            TargetId = _transfer ? (TargetCombo.SelectedValue as int?) : null;
            DialogResult = true;
            Close();
        }

        private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    }
}
