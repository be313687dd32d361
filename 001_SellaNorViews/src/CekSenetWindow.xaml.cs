/*
 * Shows the check and promissory note portfolio in a grid, filtered by direction. The "Tümü" entry
 * uses -1, which Load turns into a null filter so every record is listed. Adding a record opens
 * the edit dialog and reloads only when that dialog returns true. Changing a status works on the
 * grid's selected record, asks for confirmation first when the new status is Karsiliksiz, and
 * reloads the grid after the service call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>
/// Çek/Senet portföy listesi — alınan/verilen filtresi, yeni kayıt ekleme ve
/// durum değiştirme.
/// </summary>
public partial class CekSenetWindow : Window
{
    private readonly CheckNoteService _service = new();

    public CekSenetWindow()
    {
        InitializeComponent();

        DirFilter.ItemsSource = new List<ComboItem>
        {
            new(-1, "Tümü"),
            new((int)CheckDirection.Alinan, "Alınan"),
            new((int)CheckDirection.Verilen, "Verilen")
        };
        DirFilter.SelectedIndex = 0;

        StatusCombo.ItemsSource = Enum.GetValues<CheckStatus>()
            .Select(s => new ComboItem((int)s, s.ToTr()))
            .ToList();
        StatusCombo.SelectedIndex = 0;

        // The first load waits for the Loaded event because the filter is already set in the
        // constructor.
        Loaded += (_, _) => Load();
    }

    private void Load()
    {
        // For example, -1 gives null, which lists all records, while the Alinan value lists only
        // received ones.
        CheckDirection? dir = DirFilter.SelectedValue is int d && d >= 0
            ? (CheckDirection)d : null;
        Grid.ItemsSource = _service.GetAll(dir);
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var wnd = new CekSenetEditWindow { Owner = this };
        if (wnd.ShowDialog() == true) Load();
    }

    private void ApplyStatus_Click(object sender, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not CheckNote note)
        {
            Dialog.Info("Önce bir kayıt seçin.", "Bilgi");
            return;
        }
        // If no status is chosen, the method returns without a message.
        if (StatusCombo.SelectedValue is not int v) return;

        var status = (CheckStatus)v;

        // Only the Karsiliksiz status asks for confirmation, and declining leaves the record
        // unchanged.
        if (status == CheckStatus.Karsiliksiz &&
            !Dialog.Confirm(note.KindText + " karşılıksız olarak işaretlenecek ve cari hareketi ters çevrilecek. Onaylıyor musunuz?",
                "Karşılıksız"))
            return;

        try
        {
            _service.ChangeStatus(note.Id, status, Session.CurrentUserId);
            Load();
        }
        catch (Exception ex)
        {
            // When the service throws, the grid is not reloaded and the exception message is shown
            // instead.
            Dialog.Error(ex.Message, "Hata");
        }
    }

    private void DirFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Setting SelectedIndex in the constructor raises this event before the window loads. The
        // IsLoaded check stops that early call from running a load.
        if (IsLoaded) Load();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Load();

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
