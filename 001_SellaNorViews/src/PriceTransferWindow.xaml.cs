/*
 * Copies one branch's general prices to another branch of the current company. Both lists show the
 * company's active branches, and the source defaults to the session branch. After validation and a
 * confirmation, PriceTransferService runs the copy and returns the number of prices copied, which
 * is shown to the user. The confirmation text warns that the target's general prices are deleted
 * first.
 */
using System.Windows;
using System.Windows.Input;
using SellaNor.Helpers;
using SellaNor.Services;

namespace SellaNor.Views;

/// <summary>Bir şubenin genel fiyatlarını başka bir şubeye kopyalar (PriceTransferService).</summary>
public partial class PriceTransferWindow : Window
{
    public PriceTransferWindow()
    {
        InitializeComponent();
        // Without a current company, id 0 is queried.
        var branches = new BranchService().GetByCompany(Session.CurrentCompany?.Id ?? 0).Where(b => b.IsActive).ToList();
        SourceCombo.ItemsSource = branches;
        TargetCombo.ItemsSource = branches;
        SourceCombo.SelectedValue = Session.CurrentBranch?.Id ?? branches.FirstOrDefault()?.Id;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        // Both combos must hold an int id, so an empty choice on either side fails here.
        if (SourceCombo.SelectedValue is not int src || TargetCombo.SelectedValue is not int dst)
        { ShowError("Kaynak ve hedef şubeyi seçiniz."); return; }
        if (src == dst) { ShowError("Kaynak ve hedef şube aynı olamaz."); return; }
        if (!Dialog.Confirm($"{TargetCombo.Text} şubesinin genel fiyatları silinip {SourceCombo.Text} şubesinden kopyalansın mı?", "Fiyat Kopyala")) return;
        try
        {
            // The button is disabled inside the try block, so the finally block re-enables it even
            // when the service throws.
            CopyButton.IsEnabled = false;
            int n = new PriceTransferService().Transfer(src, dst, Session.CurrentUserId);
            Dialog.Success($"{n} fiyat kopyalandı.", "Fiyat Kopyala");
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { CopyButton.IsEnabled = true; }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void ShowError(string m) { ErrorText.Text = m; ErrorText.Visibility = Visibility.Visible; }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
