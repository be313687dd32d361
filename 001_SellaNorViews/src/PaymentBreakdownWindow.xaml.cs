/*
 * Shows money totals per payment type for a date range, for one branch or for all branches of the
 * current company. The constructor fills the branch combo, and Load reads the dates and branch,
 * calls GetKioskMoney and binds seven rows plus totals, receipt count and last Z time. Load runs
 * once on Loaded, after both dates are set to today, and again on each Show click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class PaymentBreakdownWindow : Window
    {
        private readonly ReportService _reports = new();

        public PaymentBreakdownWindow()
        {
            InitializeComponent();

            var companyId = Session.CurrentCompany?.Id ?? 0;
            // Id 0 stands for all branches; Load turns it into a null branch filter.
            var items = new List<ComboItem> { new(0, "Tüm Şubeler") };
            items.AddRange(new BranchService().GetByCompany(companyId).Select(b => new ComboItem(b.Id, b.Name)));
            BranchCombo.ItemsSource = items;
            // Preselects the session branch; without one, 0 selects the all-branches entry.
            BranchCombo.SelectedValue = Session.CurrentBranch?.Id ?? 0;

            Loaded += (_, _) =>
            {
                FromBox.SelectedDate = DateTime.Today;
                ToBox.SelectedDate = DateTime.Today;
                Load();
            };
        }

        private void Load()
        {
            try
            {
                var from = FromBox.SelectedDate ?? DateTime.Today;
                var to = ToBox.SelectedDate ?? DateTime.Today;
                // A reversed range is swapped, so from the 10th to the 5th becomes the 5th to the
                // 10th.
                if (to < from) (from, to) = (to, from);

                // A missing, non-int or non-positive value means no branch filter.
                var branchId = BranchCombo.SelectedValue is int v && v > 0 ? v : (int?)null;
                var k = _reports.GetKioskMoney(branchId, null, from, to, null);

                var rows = new List<Row>
                {
                    new("Nakit", k.Nakit),
                    new("Kredi Kartı", k.KrediKarti),
                    new("Yemek Çeki", k.YemekCeki),
                    new("Havale / EFT", k.Havale),
                    new("Hediye Çeki", k.HediyeCeki),
                    new("Puan / Sadakat", k.PuanSadakat),
                    new("Açık Hesap (Cari)", k.AcikHesap)
                };
                Host.ItemsSource = rows;
                TotalText.Text = $"₺{k.Total:N2}";
                TahsilatText.Text = $"₺{k.Tahsilat:N2}";
                // The last Z time is appended only when present, converted with ToLocalTime.
                FisText.Text = $"Fiş adedi: {k.FisCount}" +
                               (k.LastZAt.HasValue ? $"   ·   Son Z: {k.LastZAt.Value.ToLocalTime():dd.MM.yyyy HH:mm}" : "");
            }
            catch (Exception ex)
            {
                // Any failure shows an error dialog, and the previously bound rows stay on screen.
                Dialog.Error(ex.Message, "Ödeme Kırılımı");
            }
        }

        private void Show_Click(object sender, RoutedEventArgs e) => Load();
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window moves only while the left button is held on the header.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// Bound to Host; AmountText formats the amount with two decimals after the ₺ sign.
        /// </summary>
        private sealed record Row(string Name, decimal Amount)
        {
            public string AmountText => $"₺{Amount:N2}";
        }
    }
}
