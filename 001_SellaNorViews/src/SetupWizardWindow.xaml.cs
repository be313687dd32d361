/*
 * Shows the setup steps as a checklist and tracks how many are finished. Each refresh asks every
 * step to re-evaluate its own state, then sets the progress text and bar from the count of done
 * steps. The Open button's Tag carries its step. Clicking it runs the step's action and refreshes
 * afterwards. Refresh also runs whenever the window is reactivated, so changes made in other
 * windows show up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;

namespace SellaNor.Views
{
    public partial class SetupWizardWindow : Window
    {
        private readonly List<SetupStepVM> _steps;

        public SetupWizardWindow(List<SetupStepVM> steps)
        {
            InitializeComponent();
            _steps = steps;
            StepsHost.ItemsSource = _steps;
            RefreshAll();
            // Alt pencerelerden dönünce durumu tazele
            Activated += (_, _) => RefreshAll();
        }

        private void RefreshAll()
        {
            foreach (var s in _steps) s.Refresh();
            int done = _steps.Count(s => s.IsDone);
            ProgressText.Text = $"İlerleme: {done} / {_steps.Count} adım tamamlandı";
            // Percent of done steps, e.g. 3 of 4 gives 75; an empty list gives 0 so there is no
            // division by zero.
            ProgressBarMain.Value = _steps.Count == 0 ? 0 : (done * 100.0 / _steps.Count);
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            // The step comes from the button's Tag; a click from any other sender, or a Tag that
            // is not a step, is ignored.
            if ((sender as System.Windows.Controls.Button)?.Tag is SetupStepVM s)
            {
                try { s.OpenAction(); }
                catch (Exception ex) { SellaNor.Helpers.Dialog.Error(ex.Message, "Hata"); }
                // Runs even when the action threw, so any partial change still shows in the
                // progress.
                RefreshAll();
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshAll();
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    }
}
