/*
 * Lists expenses between two dates with a count and an amount total. It reloads on open, on Show,
 * and after a new expense is saved in GiderEditWindow.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class GiderListWindow : Window
    {
        private readonly ExpenseService _service = new();

        public GiderListWindow()
        {
            InitializeComponent();
            // The default range runs from one month ago to today.
            DateFrom.SelectedDate = DateTime.Today.AddMonths(-1);
            DateTo.SelectedDate = DateTime.Today;
            Loaded += (_, _) => Load();
        }

        private void Load()
        {
            var list = _service.GetList(DateFrom.SelectedDate, DateTo.SelectedDate);
            Grid.ItemsSource = list;
            // The total is formatted with two decimals, N2, in the current culture.
            TotalText.Text = $"{list.Count} gider · Toplam: {list.Sum(x => x.Amount):N2}";
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            var w = new GiderEditWindow { Owner = this };
            // Reloads only when the edit dialog reports a successful save.
            if (w.ShowDialog().GetValueOrDefault()) Load();
        }

        private void Show_Click(object sender, RoutedEventArgs e) => Load();
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    }
}
