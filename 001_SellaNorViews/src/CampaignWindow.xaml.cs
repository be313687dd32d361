/*
 * Lists campaigns from CampaignService in a grid and lets the user add, edit, switch the active
 * state of, or delete the selected one. Each action goes through the service and then calls Load,
 * which queries the whole list again and rebinds both the grid and the count text, so the grid
 * only shows what the service returns.
 */
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Services;

namespace SellaNor.Views;

public partial class CampaignWindow : Window
{
    private readonly CampaignService _service = new();

    public CampaignWindow() { InitializeComponent(); Loaded += (_, _) => Load(); }

    private void Load()
    {
        var list = _service.GetAll();
        Grid.ItemsSource = list;
        InfoText.Text = $"{list.Count} kampanya.";
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    { if (new CampaignEditWindow(null) { Owner = this }.ShowDialog() == true) Load(); }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not SellaNor.Models.Campaign sel) { Dialog.Info("Önce bir kampanya seçin.", "Kampanya"); return; }
        // Reads the row again by Id so the editor gets the service's record rather than the grid
        // item. If the record is not found, the click does nothing.
        var full = _service.GetById(sel.Id);
        if (full == null) return;
        if (new CampaignEditWindow(full) { Owner = this }.ShowDialog() == true) Load();
    }

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not SellaNor.Models.Campaign sel) { Dialog.Info("Önce bir kampanya seçin.", "Kampanya"); return; }
        // The new state is the opposite of IsActive as it stood at the last Load.
        _service.SetActive(sel.Id, !sel.IsActive, Session.CurrentUserId);
        Load();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not SellaNor.Models.Campaign sel) { Dialog.Info("Önce bir kampanya seçin.", "Kampanya"); return; }
        if (!Dialog.Confirm($"'{sel.Name}' kampanyası silinsin mi?", "Kampanya Sil")) return;
        _service.Delete(sel.Id, Session.CurrentUserId);
        Load();
    }

    private void Close_Click(object sender, RoutedEventArgs e) { DialogResult = true; Close(); }
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
