using System.Windows;
using System.Windows.Controls;

namespace SellaNor.Helpers
{
    /// <summary>
    /// Her pencere açıldığında çalışır (Window.Loaded):
    ///  1) "...EditWindow" ve Extra listesindeki pencereler ekranın büyük kısmını
    ///     kaplayacak boyutta, ekranın ortasında açılır.
    ///  2) Diğer pencereler içeriklerinin tamamı görünecek kadar uzatılır.
    /// </summary>
    public static class DialogSizing
    {
        /// <summary>
        /// Matching is ordinal and by the short type name, so a window qualifies by name alone,
        /// whatever its namespace.
        /// </summary>
        private static bool ShouldEnlarge(string typeName)
        {
            return typeName.EndsWith("EditWindow", System.StringComparison.Ordinal)
                || Extra.Contains(typeName);
        }

        public static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Window win) return;
            // A maximized window keeps the size the user chose; resizing it here would restore it
            // to normal.
            if (win.WindowState == WindowState.Maximized) return;   // kullanıcı zaten büyüttü

            var wa = SystemParameters.WorkArea;

            // Windows in the list or ending in EditWindow get a fixed large size and are centred;
            // the rest only grow to fit their content.
            if (ShouldEnlarge(win.GetType().Name))
            {
                // Geniş tasarlanmış pencereler ekranın %90'ına (en fazla 1700),
                // diğerleri %62'sine (en fazla 1100) açılır.
                double w = (win.ActualWidth >= 900 || win.Width >= 900)
                    ? System.Math.Min(wa.Width * 0.9, 1700d)
                    : System.Math.Min(wa.Width * 0.62, 1100d);
                // Example: a 1080 high work area gives 993.6, and the width on a 1920 wide area is
                // 1700 for wide windows or 1100 for others.
                double h = wa.Height * 0.92;
                // Keeps a margin of at least 16 on small screens, where the percentage caps alone
                // would not.
                w = System.Math.Min(w, wa.Width - 16);
                h = System.Math.Min(h, wa.Height - 16);
                win.Width = w; win.Height = h;
                // Centring uses the work area offset, so the window stays off the taskbar and on
                // the right monitor.
                win.Left = wa.Left + (wa.Width - w) / 2;
                win.Top = wa.Top + (wa.Height - h) / 2;
            }
            else
            {
                // Diger pencereler: asagidaki butonlarin tam gorunmesi icin
                // yukseklik yetecek kadar buyut.
                GrowToContent(win, wa);
            }
        }

        /// <summary>Adı "EditWindow" ile bitmediği halde büyük açılacak pencereler.</summary>
        private static readonly System.Collections.Generic.HashSet<string> Extra =
            new System.Collections.Generic.HashSet<string>(
                [
                    "ProductBulkPriceWindow",
                    "QuickProductWindow",
                    "ProductPriceMatrixWindow",
                    "CampaignWindow",
                    "DocumentConvertWindow",
                    "TransferReceiveWindow",
                    "CompanySetupWindow",
                    "SystemDefinitionsWindow",
                    "DocumentListWindow",
                    "OrderListWindow",
                    "GiderListWindow",
                    "CekSenetWindow",
                    "BankaWindow",
                    "KasaWindow",
                    "ReservationWindow",
                    "CsvImportWindow",
                    "PriceTransferWindow",
                    "OrderDetailWindow",
                    "HesapFisiWindow",
                    "ReportWindow",
                    "RaporWindow",
                    "IadeWindow",
                    "DeliverySettingsWindow",
                    "CekVadeWindow",
                    "FicheReportWindow",
                    "ZReportListWindow",
                    "ExtractWindow",
                    "KioskDashboardWindow",
                    "ReyonRouteMatrixWindow",
                    "MasaRaporWindow",
                ], System.StringComparer.Ordinal);

        /// <summary>
        /// Pencere içeriğini (ContentControl) mevcut genisliginde olcer;
        /// yukseklik pencere icerigine sigamayacak kadarsa arttirir. Ekran disina
        /// tasmasin diye clamp'lanir.
        /// </summary>
        private static void GrowToContent(Window w, Rect wa)
        {
            // Only a FrameworkElement can be measured; other content leaves the window as it is.
            if (w.Content is not FrameworkElement fe) return;

            // Any layout failure is swallowed so a window always opens, even if unsized.
            try
            {
                // Dogru ölçüm icin once düzeni bir kez oturt.
                w.UpdateLayout();

                // Icerigin gösterildigi genislik: once icerik, yoksa pencere.
                double cw = fe.ActualWidth > 0 ? fe.ActualWidth
                          : (double.IsNaN(w.Width) ? w.ActualWidth : w.Width);
                // With no known width the measurement would be meaningless, so nothing changes.
                if (cw <= 0) return;

                // Ölcüm: sinirsiz yukseklikte icerigin dogal boyutu.
                fe.Measure(new System.Windows.Size(cw, double.PositiveInfinity));
                // Measuring with infinite height gives the full natural height, including buttons
                // that would be cut off now.
                double desired = fe.DesiredSize.Height;

                // pencere icinde icerik disindaki yukseklik (baslik, kenarlar)
                double chromeH = System.Math.Max(0, w.ActualHeight - fe.ActualHeight);
                // Six extra units of slack so the last row is not flush against the bottom edge.
                double want = desired + chromeH + 6;

                double maxH = wa.Height - 16;
                // The one unit tolerance avoids resizing for rounding differences; windows are
                // only ever grown here, never shrunk.
                if (want > w.ActualHeight + 1)
                {
                    // Capped at the work area height less 16; taller content is clipped rather
                    // than pushing the window off screen.
                    double newH = System.Math.Min(want, maxH);
                    w.Height = newH;
                    // Ekran disina cıkmasın diye tekrar konumlandir
                    double top = double.IsNaN(w.Top)
                        ? wa.Top + (wa.Height - newH) / 2
                        : w.Top;
                    // Moves the window up when its grown height would pass the bottom, then the
                    // top clamp wins if it is still too tall.
                    if (top + newH > wa.Bottom) top = wa.Bottom - newH;
                    if (top < wa.Top) top = wa.Top;
                    w.Top = top;
                }
            }
            catch { }
        }
    }
}
