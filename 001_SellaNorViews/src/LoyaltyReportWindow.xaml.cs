/*
 * Shows one customer's loyalty point balance and recent point movements, plus a total liability
 * amount formatted in lira. The customer picker lists customers except the one coded "PA" and can
 * add new customers through an edit dialog. Each selection change reloads the balance and the
 * movement grid, while the liability is fetched once, when the window loads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class LoyaltyReportWindow : Window
    {
        private readonly LoyaltyService _service = new();
        public LoyaltyReportWindow()
        {
            InitializeComponent();
            // The lambda lets the picker query customers itself whenever it needs them;
            // AddCustomer hands back the saved id, or null if the dialog was cancelled.
            CustomerPicker.Configure(() => new CustomerService().GetAll().Where(c => c.Code != "PA"), AddCustomer);
            CustomerPicker.SelectionChanged += (_, _) => LoadCustomer();
            Loaded += (_, _) => RefreshLiability();
        }

        private int? AddCustomer()
        {
            var w = new CustomerEditWindow { Owner = this };
            return w.ShowDialog() == true ? w.SavedId : (int?)null;
        }

        private void RefreshLiability()
        {
            try { LiabilityText.Text = $"₺{_service.GetTotalLiability():N2}"; }
            catch (Exception ex) { Dialog.Error(ex.Message, "Sadakat"); }
        }

        private void LoadCustomer()
        {
            // With no selection, both displays are cleared instead of querying the service without
            // an id.
            if (CustomerPicker.SelectedValue is not { } customerId)
            {
                BalanceText.Text = "—";
                MovGrid.ItemsSource = null;
                return;
            }
            try
            {
                BalanceText.Text = $"{_service.GetBalance(customerId):N0} puan";
                MovGrid.ItemsSource = _service.GetMovements(customerId, 200);
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Sadakat"); }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    }
}
