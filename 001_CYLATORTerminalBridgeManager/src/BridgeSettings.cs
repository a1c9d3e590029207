namespace CYLATOR.TerminalBridge.Manager;

/// <summary>
/// The settings that the form edits. The defaults equal the form's own, and ConfigManager maps
/// each property to the key that the bridge reads.
/// </summary>
public class BridgeSettings
{
    // Printing:*
    public string PrinterName { get; set; } = "";
    public string DriverMode { get; set; } = "Auto";
    public string LayoutMode { get; set; } = "Auto";
    public int CharsPerLine { get; set; } = 48;
    public int PrintWidthDots { get; set; } = 576;
    public int LineSpacingDots { get; set; } = 30;

    // Layout:*
    public bool ShowLogo { get; set; } = true;
    public bool ShowBranchName { get; set; } = true;
    public bool ShowBranchAddress { get; set; } = true;
    public bool ShowBranchPhone { get; set; } = true;
    public bool ShowBarcode { get; set; } = true;
    public bool ShowSalesman { get; set; } = true;
    public bool ShowCashier { get; set; } = true;
    public bool ShowLineNumbers { get; set; } = false;
    public bool ShowWalkInCustomer { get; set; } = true;
    public bool CompactLineSpacing { get; set; } = false;
    public string DiscountDisplay { get; set; } = "SUMMARY";
    public string FooterText { get; set; } = "";

    // TerminalSecurity:* and WhatsApp:ServiceUrl
    public string RegistrationKey { get; set; } = "";
    public List<string> AllowedOrigins { get; set; } = new List<string>();
    public string WhatsAppServiceUrl { get; set; } = "http://127.0.0.1:3100";
}
