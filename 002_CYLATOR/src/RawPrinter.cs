using System.Runtime.InteropServices;

/// <summary>
/// Sends bytes to a printer as one RAW document through the Windows spooler, so ESC/POS and
/// dot-matrix commands reach the device untouched by the driver.
/// </summary>
public static class RawPrinter
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo1
    {
        public string? DocName;
        public string? OutputFile;
        public string? DataType;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    /// <summary>
    /// Returns false when the spooler refuses the printer, the document or any of the bytes.
    /// </summary>
    public static bool SendBytes(string printerName, byte[] bytes)
    {
        if (!OpenPrinter(printerName, out IntPtr printer, IntPtr.Zero))
        {
            return false;
        }

        try
        {
            if (StartDocPrinter(printer, 1, new DocInfo1 { DocName = "CYLATOR Receipt", DataType = "RAW" }) == 0)
            {
                return false;
            }

            bool written = StartPagePrinter(printer)
                && WritePrinter(printer, bytes, bytes.Length, out int count)
                && count == bytes.Length;
            EndPagePrinter(printer);
            return EndDocPrinter(printer) && written;
        }
        finally
        {
            ClosePrinter(printer);
        }
    }
}
