/*
 * Collects one expense in a modal dialog and saves it through ExpenseService. The constructor
 * fills the expense type, project and pay kind lists, and hands the personnel picker its loader
 * and its add-new callback. Picking a type shows the personnel panel only for salary types.
 * Picking a pay kind reloads the payment instrument list. Save_Click checks the type, amount and
 * instrument in that order, builds an Expense from the controls, saves it, and closes with
 * DialogResult true; any exception leaves the window open with its message shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    public partial class GiderEditWindow : Window
    {
        private readonly ExpenseService _service = new();
        /// <summary>
        /// Only active types are kept, and Type_Changed looks the selection up in this same list,
        /// so it must be filled before TypeCombo gets a selection.
        /// </summary>
        private List<ExpenseType> _types = new();

        public GiderEditWindow()
        {
            InitializeComponent();
            _types = new ExpenseTypeService().GetAll().Where(t => t.IsActive).ToList();
            TypeCombo.ItemsSource = _types.Select(t => new ComboItem(t.Id, t.Name)).ToList();

            PersonnelPicker.Configure(
                () => new PersonnelService().GetAll().Where(p => p.IsActive),
                () => AddPersonnel());

            // The "(Yok)" entry has id 0, which Save_Click turns into a null ProjectId.
            var projects = new List<ComboItem> { new(0, "(Yok)") };
            projects.AddRange(new ProjectService().GetAll().Where(p => p.IsActive)
                .Select(p => new ComboItem(p.Id, $"{p.Code} · {p.Name}")));
            ProjectCombo.ItemsSource = projects;
            ProjectCombo.SelectedIndex = 0;

            // Id 0 maps to ExpensePayKind.Kasa and id 1 to the other pay kind, because
            // ReloadInstruments and Save_Click cast these ids straight to the enum.
            PayKindCombo.ItemsSource = new List<ComboItem> { new(0, "Kasa"), new(1, "Banka") };
            PayKindCombo.SelectedIndex = 0;

            DateBox.SelectedDate = DateTime.Today;
            if (TypeCombo.Items.Count > 0) TypeCombo.SelectedIndex = 0;
        }

        private void Type_Changed(object sender, SelectionChangedEventArgs e)
        {
            // With no selection the id falls back to 0, and if no type matches, the panel is
            // collapsed.
            var t = _types.FirstOrDefault(x => x.Id == (TypeCombo.SelectedValue as int? ?? 0));
            PersonnelPanel.Visibility = (t != null && t.IsSalary) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void PayKind_Changed(object sender, SelectionChangedEventArgs e)
        {
            ReloadInstruments();
        }

        private void ReloadInstruments()
        {
            // With no current branch, br is 0, so only registers whose BranchId is 0 are listed.
            // Bank accounts are not filtered by branch.
            int br = Session.CurrentBranch?.Id ?? 0;
            var pk = (ExpensePayKind)(PayKindCombo.SelectedValue as int? ?? 0);
            InstrumentCombo.ItemsSource = pk == ExpensePayKind.Kasa
                ? new CashRegisterService().GetAll().Where(k => k.IsActive && k.BranchId == br)
                    .Select(k => new ComboItem(k.Id, k.Name)).ToList()
                : new BankAccountService().GetAll().Where(a => a.IsActive)
                    .Select(a => new ComboItem(a.Id, a.Name)).ToList();
            if (InstrumentCombo.Items.Count > 0) InstrumentCombo.SelectedIndex = 0;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            HideError();
            if (TypeCombo.SelectedValue is not int typeId || typeId == 0)
            { ShowError("Gider tipi seçiniz."); return; }
            // The comma becomes a dot before an invariant-culture parse, so "12,50" is read as
            // 12.50. Zero, negative and unparsable amounts are rejected.
            if (!decimal.TryParse(AmountBox.Text.Replace(',', '.'),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out decimal amount) || amount <= 0)
            { ShowError("Geçerli tutar girin."); return; }
            if (InstrumentCombo.SelectedValue is not int instId || instId == 0)
            { ShowError("Ödeme aracı seçiniz."); return; }

            var e2 = new Expense
            {
                BranchId = Session.CurrentBranch?.Id ?? 0,
                ExpenseTypeId = typeId,
                PersonnelId = PersonnelPanel.Visibility == Visibility.Visible && PersonnelPicker.SelectedValue > 0
                    ? PersonnelPicker.SelectedValue : null,
                ProjectId = ProjectCombo.SelectedValue is int p && p > 0 ? p : null,
                Amount = amount,
                CurrencyId = new CurrencyService().GetDefaultId() ?? 0,
                PayKind = (ExpensePayKind)(PayKindCombo.SelectedValue as int? ?? 0),
                InstrumentId = instId,
                ExpenseDate = (DateBox.SelectedDate ?? DateTime.Today).Date.Add(DateTime.Now.TimeOfDay),
                Description = string.IsNullOrWhiteSpace(DescBox.Text) ? null : DescBox.Text.Trim()
            };

            try
            {
                // The button is disabled while saving, to block a second click, and re-enabled in
                // finally whatever the outcome.
                SaveButton.IsEnabled = false;
                _service.Save(e2, Session.CurrentUserId);
                // e2.Code is read only after Save returns.
                Dialog.Success("Gider kaydedildi: " + e2.Code + " (araçtan çıkış yapıldı)", "Başarılı");
                DialogResult = true;
                Close();
            }
            catch (Exception ex) { ShowError(ex.Message); }
            finally { SaveButton.IsEnabled = true; }
        }

        /// <summary>
        /// The picker calls this to add a person. It returns null if the dialog is cancelled,
        /// otherwise the new record's SavedId.
        /// </summary>
        private int? AddPersonnel()
        {
            var w = new PersonnelEditWindow(null) { Owner = this };
            if (!w.ShowDialog().GetValueOrDefault()) return null;
            return w.SavedId;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }

        private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }
        private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    }
}
