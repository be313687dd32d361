/*
 * A dialog that lists the campaigns valid now for a branch, shows which are already on an order,
 * and applies one campaign or removes the applied one. Each list row's Apply button carries its
 * Campaign in Tag. A successful apply or remove sets Changed, closes the window with DialogResult
 * true and tells the caller to reload the order.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Services;
using SellaNor.Helpers;
using SellaNor.Models;

namespace SellaNor.Views
{
    /// <summary>
    /// Siparişe kampanya uygular / kaldırır. Geçerli (aktif + tarih aralığı içinde)
    /// kampanyaları listeler; "Uygula" ile seçili satırlar kampanyaya göre indirimlenir.
    /// </summary>
    public partial class CampaignApplyWindow : Window
    {
        private readonly OrderService _orders = new OrderService();
        private readonly CampaignService _campaigns = new CampaignService();
        /// <summary>
        /// Identifies the order that Apply and Remove act on.
        /// </summary>
        private readonly int _orderId;
        /// <summary>
        /// Passed to GetActive to list campaigns and to ApplyCampaign.
        /// </summary>
        private readonly int _branchId;

        /// <summary>Uygulama/kaldırma yapıldıysa true.</summary>
        public bool Changed { get; private set; }

        public CampaignApplyWindow(int orderId, int branchId)
        {
            InitializeComponent();
            _orderId = orderId;
            _branchId = branchId;

            // The list is a snapshot taken when the window opens, using the current time.
            var active = _campaigns.GetActive(branchId, DateTime.Now);
            List.ItemsSource = active;
            EmptyText.Text = active.Count == 0
                ? "Şu an geçerli kampanya yok."
                : $"{active.Count} geçerli kampanya.";

            // Zaten uygulananlar bilgisi
            var applied = _orders.GetAppliedCampaignIds(orderId);
            if (applied.Count > 0)
            {
                // Ids whose campaign GetById no longer returns are dropped; names are joined with
                // "  +  ".
                var names = applied.Select(id => _campaigns.GetById(id)).Where(x => x != null)
                    .Select(x => $"{x!.Name} ({x.ValueText})").ToList();
                AppliedPanel.Visibility = Visibility.Visible;
                AppliedText.Text = string.Join("  +  ", names);
            }
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from an element whose Tag is not a Campaign are ignored.
            if (sender is not FrameworkElement fe || fe.Tag is not Campaign c) return;
            if (!Dialog.Confirm("'" + c.Name + "' kampanyası uygulanacak.\n" +
                "Etkilenen satırların iskontosu kampanyaya göre ayarlanır.\n\nDevam edilsin mi?",
                "Kampanya Uygula"))
                return;
            try
            {
                // If the service throws, the error is shown and the window stays open with Changed
                // unchanged.
                _orders.ApplyCampaign(_orderId, c.Id, _branchId, Session.CurrentUserId);
                Changed = true;
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Kampanya"); }
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (!Dialog.Confirm("Uygulanan kampanya kaldırılsın mı?\n(Etkilenen satırların iskontosu sıfırlanır.)",
                "Kampanya Kaldır"))
                return;
            try
            {
                // Takes only the order, not a campaign id, so whatever is applied to the order is
                // removed.
                _orders.RemoveCampaign(_orderId, Session.CurrentUserId);
                Changed = true;
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Kampanya"); }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Reports Changed to the caller; a successful apply or remove has already closed the
            // window with true.
            DialogResult = Changed;
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only while the left button is down, because it throws otherwise.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }
    }
}
