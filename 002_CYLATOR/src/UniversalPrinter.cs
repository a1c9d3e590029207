using Microsoft.Extensions.Logging;

/// <summary>
/// THE UNIVERSAL PRINTER ENGINE
/// ----------------------------
/// Dispatch and rendering router that converts receipts into printable inputs
/// targeting either Text Mode (Dot Matrix/ESC/P over raw port), WindowsGDI (Inkjet/Laser via System.Drawing),
/// or ESC/POS thermal command streams directly.
/// </summary>
public static class UniversalPrinter
{
    /// <summary>
    /// Orchestrates format generation and transmission based on the resolved printer driver mode.
    /// </summary>
    public static bool Print(
        string printerName,
        ReceiptModel receipt,
        string driverMode = "Auto",
        string layoutMode = "Auto",
        int charsPerLine = 48,
        int printWidthDots = 576,
        ILogger? logger = null)
    {
        // The switch below upper-cases the mode, so configured values match case-insensitively.
        // Any unrecognised value, including the "EscPos" returned by auto-detection, lands in the
        // default thermal branch.
        var resolvedMode = ResolveDriverMode(printerName, driverMode);
        if (logger != null)
        {
            logger.LogInformation("Universal print dispatch for '{PrinterName}' using DriverMode '{Mode}' (Configured: '{ConfiguredMode}')", 
                printerName, resolvedMode, driverMode);
        }

        // Determine rendering mode
        switch (resolvedMode.ToUpperInvariant())
        {
            case "WINDOWSDRIVER":
            case "GDI":
            case "INKJET":
            case "LASER":
                return WindowsGdiReceiptPrinter.Print(printerName, receipt, layoutMode, logger);

            case "DOTMATRIXTEXT":
            case "DOTMATRIX":
            case "ESCP":
                try
                {
                    // Anything other than A4/A5 is treated as a narrow invoice layout (40 chars per line by default)
                    bool isInvoice = !layoutMode.Equals("A4", StringComparison.OrdinalIgnoreCase) && 
                                     !layoutMode.Equals("A5", StringComparison.OrdinalIgnoreCase);
                    
                    // charsPerLine defaults to 48, so the 40/80 fallback applies only when a
                    // caller passes zero or less. For example, layout "Auto" with 0 gives 40, and
                    // "a4" with 0 gives 80.
                    int effectiveCharsPerLine = charsPerLine > 0 ? charsPerLine : (isInvoice ? 40 : 80);
                    var dmBuilder = new DotMatrixReceiptBuilder(effectiveCharsPerLine, isInvoice);
                    byte[] dmCommands = dmBuilder.Build(receipt);
                    
                    // Every failure path in this branch and the thermal one ends in a GDI print,
                    // so a false return means the GDI attempt failed too.
                    bool ok = RawPrinter.SendBytes(printerName, dmCommands);
                    if (ok) return true;

                    // GDI fallback if RAW port write fails
                    if (logger != null)
                        logger.LogWarning("Raw dot matrix send failed; falling back to Windows GDI driver printing.");
                    return WindowsGdiReceiptPrinter.Print(printerName, receipt, layoutMode, logger);
                }
                catch (Exception dmEx)
                {
                    if (logger != null)
                        logger.LogWarning(dmEx, "Dot matrix text rendering failed; falling back to GDI driver.");
                    return WindowsGdiReceiptPrinter.Print(printerName, receipt, layoutMode, logger);
                }

            case "THERMAL":
            default:
                try
                {
                    // The cast gives null when the logger is not an ILogger<EscPosReceiptBuilder>,
                    // and the builder then receives null.
                    var builder = new EscPosReceiptBuilder(logger as ILogger<EscPosReceiptBuilder>);
                    byte[] commands = builder.Build(receipt);
                    
                    bool ok = RawPrinter.SendBytes(printerName, commands);
                    if (ok) return true;
                    
                    if (logger != null)
                        logger.LogWarning("Raw ESC/POS send failed to '{PrinterName}'; falling back to Windows GDI driver printing.", printerName);
                    return WindowsGdiReceiptPrinter.Print(printerName, receipt, layoutMode, logger);
                }
                catch (Exception ex)
                {
                    if (logger != null)
                        logger.LogWarning(ex, "ESC/POS building failed; falling back to Windows GDI driver.");
                    return WindowsGdiReceiptPrinter.Print(printerName, receipt, layoutMode, logger);
                }
        }
    }

    /// <summary>
    /// Auto-detect method that resolves the driver mode from the printer name when no mode is configured.
    /// </summary>
    public static string ResolveDriverMode(string printerName, string configuredMode)
    {
        // Only null, blank or "Auto" (any case) triggers name detection. Any other value is
        // returned as given, without checking.
        if (!string.IsNullOrWhiteSpace(configuredMode) && !configuredMode.Equals("Auto", StringComparison.OrdinalIgnoreCase))
        {
            return configuredMode;
        }

        // The name is upper-cased, so every pattern below must be upper case. A null name becomes
        // empty and resolves to "EscPos".
        string nameUpper = (printerName ?? "").ToUpperInvariant();

        // Identify Dot Matrix Printers
        if (nameUpper.Contains("TM-U") || nameUpper.Contains("LX-") || nameUpper.Contains("LQ-") || 
            nameUpper.Contains("FX-") || nameUpper.Contains("DFX-") || nameUpper.Contains("SP700") || 
            nameUpper.Contains("DOT MATRIX") || nameUpper.Contains("IMPACT") || 
            nameUpper.Contains("OKI") || nameUpper.Contains("MICROLINE"))
        {
            return "DotMatrix";
        }

        // Identify Modern Inkjet & Laser Printers & Virtual Print to PDF drivers
        if (nameUpper.Contains("LASERJET") || nameUpper.Contains("DESKJET") || nameUpper.Contains("INKJET") ||
            nameUpper.Contains("INK TANK") || nameUpper.Contains("ECOTANK") || nameUpper.Contains("L3110") ||
            nameUpper.Contains("L3210") || nameUpper.Contains("L3150") || nameUpper.Contains("PIXMA") ||
            nameUpper.Contains("CANON") || nameUpper.Contains("BROTHER") || nameUpper.Contains("OFFICEJET") ||
            nameUpper.Contains("PDF") || nameUpper.Contains("XPS") || nameUpper.Contains("ONENOTE") ||
            nameUpper.Contains("HP ") || nameUpper.Contains("SMART TANK") || nameUpper.Contains("EPSON L1") ||
            nameUpper.Contains("EPSON L3") || nameUpper.Contains("EPSON L4") || nameUpper.Contains("EPSON L5") ||
            nameUpper.Contains("EPSON L6") || nameUpper.Contains("EPSON L8") || nameUpper.Contains("EPSON ET"))
        {
            return "WindowsDriver";
        }

        // Default fallback: ESC/POS thermal
        return "EscPos";
    }
}
