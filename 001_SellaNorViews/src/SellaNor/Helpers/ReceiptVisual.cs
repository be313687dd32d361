/*
 * Builds white, fixed-width WPF visuals for a customer receipt and a kitchen/bar ticket from model
 * data, and prints them to a named local print queue. Build and BuildKitchen stack centered
 * headings (Center), label/value rows (KV), thin rules (Sep) and item lines into a StackPanel,
 * then wrap it in a Border of Width. Print and PrintVisual give that off-screen visual a size at
 * Width, send it through a PrintDialog bound to the queue, and then call RawPrinterHelper. Print
 * calls CutAndKick when openDrawer is set and CutPaper otherwise. PrintKitchen turns a missing
 * printer or any thrown error into false.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Printing = System.Windows.Controls.PrintDialog;
using Brushes = System.Windows.Media.Brushes;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using Size = System.Windows.Size;

namespace SellaNor.Helpers;

/// <summary>
/// Width is shared by the layout helpers and the print path, so the preview and the printed page
/// use the same 300px column.
/// </summary>
public static class ReceiptVisual
{
    // 80mm fiş genişliği (96 DPI'de ~302px)
    public const double Width = 300;

    /// <summary>
    /// Logolu WPF fiş önizlemesi — yazdırmadan önce göründüğü hali.
    /// </summary>
    public static FrameworkElement Build(Models.ReceiptData d)
    {
        var root = new StackPanel { Margin = new Thickness(12, 10, 12, 12) };

        // A null Logo makes the lifted comparison false, so it is skipped like an empty array;
        // bytes that fail to decode still add an Image, but ToImage gives it a null Source.
        if (d.Logo?.Length > 0)
            root.Children.Add(new Image
            {
                Source = ToImage(d.Logo),
                Stretch = Stretch.Uniform,
                MaxHeight = 70,
                Margin = new Thickness(0, 0, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Center
            });

        root.Children.Add(Center(d.CompanyName, 15, FontWeights.Bold));
        // Each optional branch line is skipped when null, empty or whitespace, so the header
        // shrinks rather than showing blank rows.
        if (!string.IsNullOrWhiteSpace(d.BranchName))
            root.Children.Add(Center(d.BranchName!, 12, FontWeights.SemiBold));
        if (!string.IsNullOrWhiteSpace(d.BranchAddress))
            root.Children.Add(Center(d.BranchAddress!, 10));
        if (!string.IsNullOrWhiteSpace(d.BranchTax))
            root.Children.Add(Center(d.BranchTax!, 10));
        if (!string.IsNullOrWhiteSpace(d.BranchPhone))
            root.Children.Add(Center("Tel: " + d.BranchPhone, 10));

        root.Children.Add(Sep());
        root.Children.Add(KV("Adisyon", d.OrderCode));
        if (!string.IsNullOrWhiteSpace(d.TableCodes))
            root.Children.Add(KV("Masa", d.TableCodes!));
        root.Children.Add(KV("Tarih", d.DateText));
        root.Children.Add(KV("Kasiyer", d.CashierName));

        root.Children.Add(Sep());
        // kalemler: miktar x ad ........ tutar
        foreach (var it in d.Items)
        {
            // Component lines are indented 12px and drawn as a "└ name" sub-row without a
            // quantity, one point smaller than their parent item.
            var row = new DockPanel { Margin = new Thickness(it.IsComponent ? 12 : 0, 1, 0, 1) };
            var amt = new TextBlock
            {
                Text = it.AmountText,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.Black
            };
            // The amount is docked right and added first, so the name TextBlock, as the last
            // child, fills the remaining width and wraps instead of pushing the amount off the
            // 300px line.
            DockPanel.SetDock(amt, Dock.Right);
            row.Children.Add(amt);
            row.Children.Add(new TextBlock
            {
                Text = it.IsComponent ? "  └ " + it.Name : $"{it.QtyText} {it.Name}",
                FontSize = it.IsComponent ? 11 : 12,
                Foreground = Brushes.Black,
                TextWrapping = TextWrapping.Wrap
            });
            root.Children.Add(row);
        }

        root.Children.Add(Sep());
        // One row per VAT entry, at 10pt, showing the rate as the label and the base and tax
        // amounts as the value.
        foreach (var k in d.Kdv)
            root.Children.Add(KV(k.RateText,
                $"Matrah {k.MatrahText}  KDV {k.TaxText}", 10));
        root.Children.Add(Sep());

        // Same dock-right-first layout as the item rows, so a long total stays right-aligned
        // beside the fixed "TOPLAM" label.
        var totalRow = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var total = new TextBlock
        {
            Text = d.TotalText,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.Black
        };
        DockPanel.SetDock(total, Dock.Right);
        totalRow.Children.Add(total);
        totalRow.Children.Add(new TextBlock
        {
            Text = "TOPLAM",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.Black
        });
        root.Children.Add(totalRow);

        // The separator is drawn only together with a footer; the brand line below is always
        // printed.
        if (!string.IsNullOrWhiteSpace(d.Footer))
        {
            root.Children.Add(Sep());
            root.Children.Add(Center(d.Footer, 10));
        }
        root.Children.Add(Center("SellaNor by Norvelia", 9, FontWeights.SemiBold));

        // The white background keeps the printed output free of any theme colour.
        var border = new Border { Width = Width, Background = Brushes.White, Child = root };
        return border;
    }

    /// <summary>Mutfak/bar (reyon) fişi — yalnız bu reyonun kalemleri.</summary>
    public static FrameworkElement BuildKitchen(Models.KitchenTicket t)
    {
        // Unlike the receipt, the kitchen ticket carries no prices or totals, only what to prepare
        // and for which order and table.
        var root = new StackPanel { Margin = new Thickness(12, 10, 12, 12) };
        root.Children.Add(Center("🍳 MUTFAK FİŞİ", 16, FontWeights.Bold));
        root.Children.Add(Center(t.ReyonName, 15, FontWeights.Bold));
        root.Children.Add(Sep());
        root.Children.Add(KV("Adisyon", t.OrderCode, 13));
        if (!string.IsNullOrWhiteSpace(t.TableCodes))
            root.Children.Add(KV("Masa", t.TableCodes!, 13));
        if (!string.IsNullOrWhiteSpace(t.WaiterName))
            root.Children.Add(KV("Garson", t.WaiterName!, 12));

        root.Children.Add(Sep());
        foreach (var li in t.Lines)
        {
            // Main lines are large and bold so they read at a distance; components are 13pt,
            // indented with "└" and have no quantity.
            if (li.IsComponent)
                root.Children.Add(new TextBlock
                {
                    Text = "   └ " + li.Name,
                    FontSize = 13,
                    Foreground = Brushes.Black,
                    TextWrapping = TextWrapping.Wrap
                });
            else
                root.Children.Add(new TextBlock
                {
                    Text = $"{li.QtyText} {li.Name}",
                    FontSize = 17,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.Black,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0)
                });
            // A note is printed under any line that has one, components included, in italics and
            // indented further.
            if (!string.IsNullOrWhiteSpace(li.Note))
                root.Children.Add(new TextBlock
                {
                    Text = "      » " + li.Note,
                    FontSize = 13,
                    FontStyle = FontStyles.Italic,
                    Foreground = Brushes.Black,
                    TextWrapping = TextWrapping.Wrap
                });
        }
        root.Children.Add(Sep());
        root.Children.Add(Center("SellaNor by Norvelia", 9, FontWeights.SemiBold));
        return new Border { Width = Width, Background = Brushes.White, Child = root };
    }

    /// <summary>Reyon yazıcısına mutfak fişi (varsa).</summary>
    public static bool PrintKitchen(Models.KitchenTicket t)
    {
        // No printer means no ticket is built and the caller gets false.
        if (!t.HasPrinter) return false;
        // PrinterName is treated as non-null once HasPrinter is true; any exception from layout,
        // the queue or the cut command is swallowed and reported as false.
        try { PrintVisual(t.PrinterName!, BuildKitchen(t)); return true; }
        catch { return false; }
    }

    /// <summary>
    /// A null weight falls back to Normal, so callers can omit it for plain text.
    /// </summary>
    private static TextBlock Center(string t, double size, System.Windows.FontWeight? w = null)
        => new()
        {
            Text = t,
            FontSize = size,
            FontWeight = w ?? FontWeights.Normal,
            Foreground = Brushes.Black,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };

    /// <summary>
    /// Label on the left at SemiBold, value right-aligned and docked right; the default size 11 is
    /// overridden to 10 for VAT rows and to 12 or 13 on kitchen tickets.
    /// </summary>
    private static DockPanel KV(string k, string v, double size = 11)
    {
        var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
        var value = new TextBlock
        {
            Text = v,
            FontSize = size,
            Foreground = Brushes.Black,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.Wrap
        };
        DockPanel.SetDock(value, Dock.Right);
        row.Children.Add(value);
        row.Children.Add(new TextBlock
        {
            Text = k,
            FontSize = size,
            Foreground = Brushes.Black,
            FontWeight = FontWeights.SemiBold
        });
        return row;
    }

    /// <summary>
    /// A 1px black line at 35% opacity with 5px above and below, used between sections.
    /// </summary>
    private static Border Sep()
        => new()
        {
            Height = 1,
            Background = Brushes.Black,
            Opacity = 0.35,
            Margin = new Thickness(0, 5, 0, 5)
        };

    /// <summary>
    /// Returns null on any decode failure, so a broken logo never stops the receipt from being
    /// built.
    /// </summary>
    private static BitmapImage? ToImage(byte[] data)
    {
        try
        {
            var bmp = new BitmapImage();
            using var ms = new MemoryStream(data);
            bmp.BeginInit();
            // OnLoad reads the whole stream during EndInit, which is what lets the MemoryStream be
            // disposed when the method returns.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            // Freezing makes the bitmap immutable so it can be used from threads other than the
            // one that created it.
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// Exceptions are not caught here; PrintKitchen catches them.
    /// </summary>
    public static void PrintVisual(string printerName, FrameworkElement visual)
    {
        // The visual is never shown in a window, so without this explicit
        // Measure/Arrange/UpdateLayout it would have no size when printed; infinite height lets it
        // take its natural length at 300px wide.
        visual.Measure(new Size(Width, double.PositiveInfinity));
        visual.Arrange(new Rect(0, 0, Width, visual.DesiredSize.Height));
        visual.UpdateLayout();
        using var server = new System.Printing.LocalPrintServer();
        var queue = server.GetPrintQueue(printerName);
        var dlg = new Printing { PrintQueue = queue };
        dlg.PrintVisual(visual, "Mutfak Fişi");
        // The cut is sent only after PrintVisual returns, so the cut command follows the printed
        // content.
        RawPrinterHelper.CutPaper(printerName);
    }

    /// <summary>
    /// Errors from layout, the queue lookup or printing propagate to the caller.
    /// </summary>
    public static void Print(string printerName, Models.ReceiptData data, bool openDrawer)
    {
        var visual = Build(data);
        visual.Measure(new Size(Width, double.PositiveInfinity));
        visual.Arrange(new Rect(0, 0, Width, visual.DesiredSize.Height));
        visual.UpdateLayout();

        using var server = new System.Printing.LocalPrintServer();
        var queue = server.GetPrintQueue(printerName);
        var dlg = new Printing { PrintQueue = queue };
        dlg.PrintVisual(visual, "Hesap Fişi");

        // The drawer variant replaces the plain cut and is not added to it, so exactly one raw
        // command follows each receipt.
        if (openDrawer) RawPrinterHelper.CutAndKick(printerName);
        else RawPrinterHelper.CutPaper(printerName);
    }
}
