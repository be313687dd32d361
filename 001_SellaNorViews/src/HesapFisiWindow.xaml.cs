// Masa/paket hesap fişi önizleme ve yazdırma penceresi.
using System.Linq;
using System.Windows;
using SellaNor.Helpers;
using SellaNor.Models;
using SellaNor.Services;

namespace SellaNor.Views
{
    /// <summary>Siparişten hesap fişi önizler ve yazdırır.</summary>
    public partial class HesapFisiWindow : Window
    {
        /// <summary>
        /// Built once in the constructor and reused for both the preview and the print, so the
        /// printed receipt matches what was previewed.
        /// </summary>
        private readonly ReceiptData _data;

        /// <summary>
        /// Defaults includeSettled to false, so this overload lists only items not yet paid.
        /// </summary>
        public HesapFisiWindow(Order order) : this(order, false)
        {
        }

        /// <summary>
        /// includeSettled: true iken ödemesi alınmış kalemler de fişe dahil edilir; false iken
        /// yalnızca henüz tahsil edilmemiş kalemler listelenir.
        /// </summary>
        public HesapFisiWindow(Order order, bool includeSettled)
        {
            InitializeComponent();
            _data = new ReceiptService().BuildAccountReceipt(order, includeSettled);
            PreviewHost.Child = ReceiptVisual.Build(_data);

            var printers = PrinterHelper.GetInstalled();
            PrinterCombo.ItemsSource = printers;
            // Printer choice: the kiosk's receipt printer when a kiosk session is active and that
            // name is not blank, otherwise the printer of the order's zone. The choice is used
            // only if it is installed; otherwise the first installed printer is taken, or nothing
            // if none are installed. Example: blank kiosk printer, zone printer "Bar" installed,
            // so "Bar" is selected.
            var kioskId = Session.CurrentKioskId;
            var kioskPrinter = kioskId != null
                ? new KioskService().GetAll().FirstOrDefault(k => k.Id == kioskId)?.ReceiptPrinterName
                : null;
            var zonePrinter = new ZoneService().GetAll().FirstOrDefault(z => z.Id == order.ZoneId)?.ReceiptPrinterName;
            var pref = !string.IsNullOrWhiteSpace(kioskPrinter) ? kioskPrinter : zonePrinter;
            PrinterCombo.SelectedItem = !string.IsNullOrWhiteSpace(pref) && printers.Contains(pref)
                ? pref
                : printers.FirstOrDefault();
        }

        /// <summary>
        /// Null when the combo has no selection, for example when no printers are installed.
        /// </summary>
        private string? SelectedPrinter => PrinterCombo.SelectedItem as string;

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedPrinter == null) { Dialog.Info("Yazıcı seçin.", "Uyarı"); return; }
            try
            {
                // The drawer flag is true only when the box is checked; an unset checkbox counts
                // as false.
                ReceiptVisual.Print(SelectedPrinter, _data, DrawerCheck.IsChecked == true);
                Dialog.Info("Hesap fişi yazdırıldı.", "Bilgi");
                // Reached only when printing succeeded; on an exception the error is shown and the
                // window stays open.
                DialogResult = true;
                Close();
            }
            catch (System.Exception ex) { Dialog.Error("Yazdırma hatası: " + ex.Message, "Hata"); }
        }

        private void Drawer_Click(object sender, RoutedEventArgs e)
        {
            // Unlike printing, this silently does nothing when no printer is selected.
            if (SelectedPrinter == null) return;
            RawPrinterHelper.OpenDrawer(SelectedPrinter);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        }
    }
}
