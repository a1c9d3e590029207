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
        Microsoft.Extensions.Logging.ILogger? logger = null)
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

        // Despite the variable name, this holds the upper-cased name, so every pattern below must
        // be upper case. A null name becomes empty and resolves to "EscPos".
        string nameLower = (printerName ?? "").ToUpperInvariant();

        // Identify Dot Matrix Printers
        if (nameLower.Contains("TM-U") || nameLower.Contains("LX-") || nameLower.Contains("LQ-") || 
            nameLower.Contains("FX-") || nameLower.Contains("DFX-") || nameLower.Contains("SP700") || 
            nameLower.Contains("DOT MATRIX") || nameLower.Contains("IMPACT") || 
            nameLower.Contains("OKI") || nameLower.Contains("MICROLINE"))
        {
            return "DotMatrix";
        }

        // Identify Modern Inkjet & Laser Printers & Virtual Print to PDF drivers
        if (nameLower.Contains("LASERJET") || nameLower.Contains("DESKJET") || nameLower.Contains("INKJET") ||
            nameLower.Contains("INK TANK") || nameLower.Contains("ECOTANK") || nameLower.Contains("L3110") ||
            nameLower.Contains("L3210") || nameLower.Contains("L3150") || nameLower.Contains("PIXMA") ||
            nameLower.Contains("CANON") || nameLower.Contains("BROTHER") || nameLower.Contains("OFFICEJET") ||
            nameLower.Contains("PDF") || nameLower.Contains("XPS") || nameLower.Contains("ONENOTE") ||
            nameLower.Contains("HP ") || nameLower.Contains("SMART TANK") || nameLower.Contains("EPSON L1") ||
            nameLower.Contains("EPSON L3") || nameLower.Contains("EPSON L4") || nameLower.Contains("EPSON L5") ||
            nameLower.Contains("EPSON L6") || nameLower.Contains("EPSON L8") || nameLower.Contains("EPSON ET"))
        {
            return "WindowsDriver";
        }

        // Default fallback: ESC/POS thermal
        return "EscPos";
    }
}
