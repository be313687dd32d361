/*
 * A customer-facing window that shows the company logo and name, plus the current cart lines and
 * total. The POS pushes updates through Update. Once loaded, the window moves itself onto a
 * non-primary monitor when one exists.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using WForms = System.Windows.Forms;
using SellaNor.Models;
using SellaNor.Services;
using SellaNor.Helpers;

namespace SellaNor.Views;

/// <summary>
/// Müşteriye dönük ikinci ekran penceresi. POS'taki sepet güncellendikçe içeriğini günceller.
/// </summary>
public partial class CustomerDisplayWindow
{
    public CustomerDisplayWindow()
    {
        InitializeComponent();
        try
        {
            // Without a current company no logo is fetched and the logo image stays empty.
            var (logoData, _) = Session.CurrentCompany is null ? (null, null!) : new CompanyService().GetLogos(Session.CurrentCompany.Id);
            if (logoData is { Length: > 0 } b)
            {
                var bmp = new BitmapImage();
                using var ms = new MemoryStream(b);
                bmp.BeginInit();
                // OnLoad makes EndInit read the whole stream, so disposing the MemoryStream at the
                // end of the block is fine. Freeze then makes the bitmap immutable.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                LogoImg.Source = bmp;
            }
            WelcomeText.Text = Session.CurrentCompany?.Name is { } n ? n : "Hoş geldiniz";
        }
        catch { }
        Loaded += (_, _) => PlaceOnSecondScreen();
    }

    private void PlaceOnSecondScreen()
    {
        try
        {
            var screens = WForms.Screen.AllScreens;
            WForms.Screen? target;
            // With one screen or none, the primary screen is the target. Otherwise the first
            // non-primary screen is used, with screens[1] as a fallback.
            if (screens.Length <= 1)
                target = WForms.Screen.PrimaryScreen;
            else
                target = screens.FirstOrDefault(s => !s.Primary) ?? screens[1];
            if (target == null) return;

            var b = target.Bounds;
            Left = b.Left;
            Top = b.Top;
            Width = b.Width;
            Height = b.Height;
            // The window is maximized after being moved, so it fills the target screen.
            WindowState = WindowState.Maximized;
        }
        catch { }
    }

    public void Update(System.Collections.Generic.IEnumerable<OrderLine> lines, decimal total)
    {
        // Shows only top-level lines that are not cancelled. ToList copies them into a new list at
        // the time of the call.
        LinesHost.ItemsSource = lines.Where(l => !l.ParentLineId.HasValue && l.LineStatus != OrderLineStatus.Iptal).ToList();
        // The total shows two decimal places, with separators taken from the current culture.
        TotalText.Text = $"₺{total:N2}";
    }
}
