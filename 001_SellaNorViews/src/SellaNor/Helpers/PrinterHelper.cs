using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;


namespace SellaNor.Helpers;

/// <summary>Windows yazıcı kuyruklarını listeler; hata olursa boş liste döner.</summary>
public static class PrinterHelper
{
    /// <summary>Kurulu yazıcı kuyruklarının adlarını alfabetik sırayla döndürür.</summary>
    public static List<string> GetInstalled()
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queues = server.GetPrintQueues();
            // Sorted by name, ignoring case in the current culture; any exception yields an empty
            // list.
            return queues.Select(q => q.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch { return new List<string>(); }
    }
}



/// <summary>
/// Ham yazıcı (Windows spooler RAW modu) — termal fiş yazıcılarına ESC/POS gibi komutları
/// doğrudan gönderir.
/// </summary>
public static class RawPrinterHelper
{
#pragma warning disable CA1416
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string src, out IntPtr h, IntPtr pd);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr h);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartDocPrinter(IntPtr h, int level, DOCINFO di);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr h);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr h);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr h);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr h, byte[] buf, int count, out int written);
#pragma warning restore CA1416

    /// <summary>Yazıcıya ham (RAW) veri gönderir; başarılıysa true döner.</summary>
    public static bool Send(string printerName, byte[] data)
    {
        // Blank printer name or empty data returns false without opening the printer.
        if (string.IsNullOrWhiteSpace(printerName) || data.Length == 0) return false;
        var h = IntPtr.Zero;
        try
        {
            if (!OpenPrinter(printerName, out h, IntPtr.Zero)) return false;
            var di = new DOCINFO { pDocName = "SellaNor", pDataType = "RAW" };
            // Level 1 tells the spooler to read the argument as DOC_INFO_1. The RAW data type
            // makes it pass the bytes to the device unchanged.
            if (!StartDocPrinter(h, 1, di)) return false;
            StartPagePrinter(h);
            WritePrinter(h, data, data.Length, out _);
            EndPagePrinter(h);
            EndDocPrinter(h);
            return true;
        }
        catch { return false; }
        finally
        {
            // The handle is released on every path once OpenPrinter succeeded, including the early
            // false return.
            if (h != IntPtr.Zero) ClosePrinter(h);
        }
    }

    private static readonly byte[] Cut = { 0x1D, 0x56, 0x42, 0x00 }; // GS V B — kısmi kesim
    /// <summary>
    /// CutAndKick sends these bytes before Cut as a single document.
    /// </summary>
    private static readonly byte[] DrawerKick = { 0x1B, 0x70, 0x00, 0x19, 0xFA }; // ESC p m t1 t2 — para çekmecesi

    /// <summary>Kağıdı keser.</summary>
    public static void CutPaper(string printerName) => Send(printerName, Cut);
    /// <summary>Para çekmecesini açar.</summary>
    public static void OpenDrawer(string printerName) => Send(printerName, DrawerKick);

    /// <summary>Önce para çekmecesini açar, ardından kağıdı keser.</summary>
    public static void CutAndKick(string printerName) => Send(printerName, DrawerKick.Concat(Cut).ToArray());

    // Windows DOC_INFO_1 yapısı.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class DOCINFO
    {
        /// <summary>
        /// Field order must match DOC_INFO_1: pDocName, pOutputFile, pDataType. Since this is a
        /// class, it is marshaled as a pointer to the struct. A null pOutputFile means no
        /// redirection to a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string pDocName = "SellaNor";
        [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile = null!;
        [MarshalAs(UnmanagedType.LPWStr)] public string pDataType = "RAW";
    }
}
