/*
 * Edits per-branch delivery platform settings in a modal grid. On load, the branch combo is filled
 * with the current company's branches and preselects the session branch, or the first branch if
 * that one is not listed. Each branch change reloads the rows for that branch into _rows, the list
 * bound to the grid. Save commits any pending row edit, then saves the rows one by one.
 */
using System;
using SellaNor.Helpers;
using SellaNor.Services;
using WpfWindow = System.Windows.Window;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;
using WpfSize = System.Windows.Size;
using SellaNor.Models;

namespace SellaNor.Views
{
    /// <summary>
    /// Şube paket/yemek sitesi ayarları. Şube seçilir, satırlar düzenlenir; modal.
    /// </summary>
    public partial class DeliverySettingsWindow : WpfWindow
    {
        private readonly DeliveryPlatformService _service = new();
        private readonly BranchService _branchService = new();
        /// <summary>
        /// The same list is bound to the grid and saved by Save_Click, so edits made in the grid
        /// land directly in these objects.
        /// </summary>
        private System.Collections.Generic.List<DeliveryPlatformSetting> _rows = new();

        public DeliverySettingsWindow()
        {
            InitializeComponent();
            Loaded += (_, _) =>
            {
                int companyId = Session.CurrentCompany?.Id ?? 0;
                BranchCombo.ItemsSource = _branchService.GetByCompany(companyId);
                BranchCombo.SelectedValue = Session.CurrentBranch?.Id;
                // This is the fallback when the session branch is missing or not among the
                // company's branches.
                if (BranchCombo.SelectedItem == null && BranchCombo.Items.Count > 0) BranchCombo.SelectedIndex = 0;
            };
        }

        /// <summary>
        /// Reads 0 when nothing is selected or the selected value is not an int.
        /// </summary>
        private int BranchId => BranchCombo.SelectedValue is int i ? i : 0;

        private void Branch_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => Load();

        private void Load()
        {
            // Without a branch the grid keeps its previous rows.
            if (BranchId == 0) return;
            _rows = _service.GetByBranch(BranchId);
            Grid.ItemsSource = _rows;
        }

        private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Commits the row being edited so its latest cell values are in _rows before saving.
            Grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            try
            {
                foreach (var r in _rows)
                    _service.Save(r, Session.CurrentUserId);
                Dialog.Info("Å?ube paket/yemek sitesi ayarlarÄ± kaydedildi.", "Bilgi");
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { Dialog.Error(ex.Message, "Hata"); }
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) { DialogResult = false; Close(); }

        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
    }
}
