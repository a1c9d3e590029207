/*
 * Windows Forms control panel that edits locally stored print and receipt settings and drives two
 * local background services: a print bridge reached over HTTP on port 17890 and a WhatsApp daemon
 * on port 3100. The constructor builds the sidebar, header and five content pages, loads the
 * stored settings into the controls, and starts a 3-second service-status timer, while the
 * WhatsApp page starts its own 4-second poll for pairing state and QR image. Settings flow in
 * through LoadSettingsIntoUI and back out through SaveSettingsFromUI. When its tray option is
 * ticked, a user close hides the window to the notification area.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace CYLATOR.TerminalBridge.Manager;

/// <summary>
/// The controls themselves hold the edited settings between LoadSettingsIntoUI and
/// SaveSettingsFromUI, so anything changed on a page but not saved is lost the next time the form
/// reloads.
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// Supplies the stored settings, the application directory, the bridge executable path and the
    /// layout file path; it is assigned first in the constructor because loading settings and the
    /// service commands read it.
    /// </summary>
    private readonly ConfigManager configManager;
    /// <summary>
    /// Shared by every HTTP call in this form, so the 5-second timeout bounds each status poll, QR
    /// fetch, test print, test message, health query and update check; a request that runs past it
    /// throws and lands in that caller's catch.
    /// </summary>
    private readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so the status refresh it runs may write
    /// to labels directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer();

    // Professional Color Scheme - Matching CYLATOR Web Layout (Warm, Background Grey, Text Brown-Black)
    private static readonly Color ColorBg = Color.FromArgb(250, 248, 243); // Cream grey
    private static readonly Color ColorSurface = Color.FromArgb(255, 255, 255); // Pure White
    private static readonly Color ColorBorder = Color.FromArgb(234, 229, 220); // Beige border
    private static readonly Color ColorDark = Color.FromArgb(20, 19, 18); // Brown-Black / Stone-950
    private static readonly Color ColorSidebarActive = Color.FromArgb(40, 35, 30);
    private static readonly Color ColorAccent = Color.FromArgb(226, 98, 43); // Matching Brand Orange
    private static readonly Color ColorAccentHover = Color.FromArgb(243, 108, 43);
    private static readonly Color ColorAccentTint = Color.FromArgb(252, 235, 224);
    private static readonly Color ColorText = Color.FromArgb(20, 19, 18); // Brown-Black text
    private static readonly Color ColorTextMuted = Color.FromArgb(107, 98, 89); // Stone-muted grey
    private static readonly Color ColorTextDim = Color.FromArgb(167, 158, 146);
    private static readonly Color ColorSuccess = Color.FromArgb(22, 163, 74);
    private static readonly Color ColorDanger = Color.FromArgb(220, 38, 38);
    private static readonly Color ColorWarning = Color.FromArgb(217, 119, 6);

    // UI Elements - Sidebar
    private Panel pnlSidebar = null!;
    /// <summary>
    /// These fields are declared with null! because the Build methods assign them during
    /// construction; any member reached before InitializeComponentCustom has run would find them
    /// null.
    /// </summary>
    private Panel pnlHeader = null!;
    private Panel pnlMainContent = null!;
    private Label lblHeaderTitle = null!;
    private Label lblHeaderSubtitle = null!;
    private Label lblSidebarBridgeStatus = null!;
    private Label lblSidebarWhatsAppStatus = null!;

    /// <summary>
    /// Created in BuildSidebar; each click handler calls SelectNavPage with its matching panel and
    /// header texts.
    /// </summary>
    private Button btnNavPrinter = null!;
    private Button btnNavLayout = null!;
    private Button btnNavWhatsApp = null!;
    private Button btnNavSecurity = null!;
    private Button btnNavDiagnostics = null!;
    /// <summary>
    /// Null until the first SelectNavPage call; afterwards it holds the highlighted button so the
    /// next selection can restore that button's colors and font.
    /// </summary>
    private Button? currentNavButton;

    // Header Actions
    private Button btnStartAll = null!;
    private Button btnStopAll = null!;
    private Button btnRestartAll = null!;
    private Button btnSaveHeader = null!;
    /// <summary>
    /// Single-line feedback text that the header, print and WhatsApp actions overwrite with their
    /// latest result.
    /// </summary>
    private Label lblStatusMsg = null!;

    // Printer Section
    private ComboBox cmbPrinters = null!;
    /// <summary>
    /// Item order matters: SaveSettingsFromUI, LoadSettingsIntoUI and HandleRollPresetChanged all
    /// refer to its entries by index 0 to 3.
    /// </summary>
    private ComboBox cmbDriverMode = null!;
    /// <summary>
    /// Indexes 0 to 5 are matched by HandleRollPresetChanged, SelectPresetByValues and
    /// SaveSettingsFromUI; the last entry stands for custom values.
    /// </summary>
    private ComboBox cmbRollPresets = null!;
    /// <summary>
    /// The Minimum and Maximum set in BuildPrinterView are also the clamp range LoadSettingsIntoUI
    /// applies to stored numbers.
    /// </summary>
    private NumericUpDown numCharsPerLine = null!;
    private NumericUpDown numPrintWidthDots = null!;
    private NumericUpDown numLineSpacingDots = null!;
    private Button btnPrintTest = null!;

    // Layout Primitives
    private CheckBox chkShowLogo = null!;
    private CheckBox chkShowBranchName = null!;
    private CheckBox chkShowBranchAddress = null!;
    private CheckBox chkShowBranchPhone = null!;
    private CheckBox chkShowBarcode = null!;
    private CheckBox chkShowSalesman = null!;
    private CheckBox chkShowCashier = null!;
    private CheckBox chkShowLineNumbers = null!;
    private CheckBox chkShowWalkIn = null!;
    private CheckBox chkCompact = null!;
    /// <summary>
    /// Its item texts are stored as they are in the settings, and LoadSettingsIntoUI looks them up
    /// again by exact text.
    /// </summary>
    private ComboBox cmbDiscount = null!;
    private TextBox txtFooter = null!;
    private Button btnLivePreview = null!;
    private Button btnEditJson = null!;

    // WhatsApp Section
    private Label lblWhatsAppStateBadge = null!;
    private Label lblWhatsAppPhone = null!;
    private Label lblWhatsAppDaemonService = null!;
    private PictureBox picWhatsAppQr = null!;
    private Button btnRefreshQr = null!;
    private Button btnRestartWhatsApp = null!;
    private Button btnLogoutWhatsApp = null!;
    private Button btnStartWhatsAppService = null!;
    private TextBox txtTestPhone = null!;
    private Button btnSendTestWhatsApp = null!;
    /// <summary>
    /// Created and started inside BuildWhatsAppView with a 4-second interval, separate from
    /// statusTimer.
    /// </summary>
    private System.Windows.Forms.Timer waPollTimer = null!;

    // Security & Diagnostics
    private ListBox lstOrigins = null!;
    private TextBox txtNewOrigin = null!;
    private TextBox txtRecoveryKey = null!;
    private RichTextBox txtDiagnostics = null!;
    private Button btnCheckHealth = null!;
    private Button btnClearLogs = null!;
    private Button btnOpenLogsDir = null!;

    // Content Panels (Switched by sidebar)
    private Panel pnlPrinterView = null!;
    private Panel pnlLayoutView = null!;
    private Panel pnlWhatsAppView = null!;
    private Panel pnlSecurityView = null!;
    private Panel pnlDiagnosticsView = null!;

    // System Tray
    private CheckBox chkMinimizeToTray = null!;
    /// <summary>
    /// Created in InitializeSystemTray and disposed when the form closes.
    /// </summary>
    private NotifyIcon notifyIcon = null!;

    /// <summary>
    /// The call order matters: the icon is set before the tray so the tray icon can reuse it, and
    /// every control must exist before settings and service states are written into them.
    /// </summary>
    public MainForm()
    {
        configManager = new ConfigManager();
        InitializeAppIconAndTaskbar();
        InitializeComponentCustom();
        InitializeSystemTray();
        LoadSettingsIntoUI();
        UpdateAllServiceStatuses();

        // The first status above is read synchronously; from here on the timer refreshes it every
        // 3 seconds through the async version.
        statusTimer.Interval = 3000;
        statusTimer.Tick += async (s, e) => await UpdateAllServiceStatusesAsync();
        statusTimer.Start();

        // Check for updates in background on startup (silence if up to date)
        Task.Run(async () =>
        {
            // This lambda runs on a thread-pool thread, which is why CheckForUpdatesAsync shows
            // its message boxes through Invoke; the automatic check starts 2.5 seconds after
            // construction.
            await Task.Delay(2500);
            await CheckForUpdatesAsync(manual: false);
        });
    }

    /// <summary>
    /// Prefers an icon file next to the executable and otherwise takes the executable's own
    /// associated icon; any exception is discarded and leaves the form's default icon.
    /// </summary>
    private void InitializeAppIconAndTaskbar()
    {
        ShowInTaskbar = true;
        ShowIcon = true;
        try
        {
            // Load our new professional cylator.ico
            string customIconPath = Path.Combine(AppContext.BaseDirectory, "cylator.ico");
            if (File.Exists(customIconPath))
            {
                Icon = new Icon(customIconPath);
            }
            else
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
        }
        catch { }
    }

    /// <summary>
    /// Sidebar and header are built first because SelectNavPage, called at the end, writes the
    /// header labels and toggles all five panels, so every one of them must already exist.
    /// </summary>
    private void InitializeComponentCustom()
    {
        Text = "CYLATOR Bridge Controller";
        Size = new Size(1000, 720);
        MinimumSize = new Size(920, 640);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9.25F, FontStyle.Regular);
        BackColor = ColorBg;

        BuildSidebar();
        BuildHeader();

        pnlMainContent = new Panel { Dock = DockStyle.Fill, BackColor = ColorBg, Padding = new Padding(24, 20, 24, 20), AutoScroll = true };
        
        // Build Content Panels
        pnlPrinterView = BuildPrinterView();
        pnlLayoutView = BuildLayoutView();
        pnlWhatsAppView = BuildWhatsAppView();
        pnlSecurityView = BuildSecurityView();
        pnlDiagnosticsView = BuildDiagnosticsView();

        pnlMainContent.Controls.Add(pnlPrinterView);
        pnlMainContent.Controls.Add(pnlLayoutView);
        pnlMainContent.Controls.Add(pnlWhatsAppView);
        pnlMainContent.Controls.Add(pnlSecurityView);
        pnlMainContent.Controls.Add(pnlDiagnosticsView);

        // Windows Forms docks controls in reverse order of addition, so the sidebar, added last,
        // takes the full left edge, the header then takes the top of what remains, and the main
        // content fills the rest.
        Controls.Add(pnlMainContent);
        Controls.Add(pnlHeader);
        Controls.Add(pnlSidebar);

        SelectNavPage(btnNavPrinter, pnlPrinterView, "Thermal Printer Settings", "Configure default printer, roll widths (80mm/58mm), and alignment ruler");
    }

    private void BuildSidebar()
    {
        pnlSidebar = new Panel { Dock = DockStyle.Left, Width = 230, BackColor = ColorDark };

        // Logo Area
        Panel pnlLogo = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = ColorDark, Padding = new Padding(20, 18, 16, 12) };
        Label lblLogoText = new Label { Text = "CYLATOR", Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(18, 14) };
        Label lblLogoTagline = new Label { Text = "TERMINAL BRIDGE", Font = new Font("Segoe UI", 7.5F, FontStyle.Bold), ForeColor = ColorAccent, AutoSize = true, Location = new Point(20, 48) };
        pnlLogo.Controls.Add(lblLogoText);
        pnlLogo.Controls.Add(lblLogoTagline);

        // Nav Buttons Table
        Panel pnlNav = new Panel { Dock = DockStyle.Fill, BackColor = ColorDark, Padding = new Padding(12, 10, 12, 10) };
        btnNavPrinter = CreateNavButton("🖨   Thermal Printer", 0);
        btnNavLayout = CreateNavButton("🧾   Receipt Layout", 1);
        btnNavWhatsApp = CreateNavButton("💬   WhatsApp Delivery", 2);
        btnNavSecurity = CreateNavButton("🔒   Security & Origins", 3);
        btnNavDiagnostics = CreateNavButton("🛠   Diagnostics & Logs", 4);

        // Each handler passes the title and subtitle the header shows for that page. The buttons
        // are later added to pnlNav in reverse, because top-docked controls added last end up
        // highest, which puts the printer button first.
        btnNavPrinter.Click += (s, e) => SelectNavPage(btnNavPrinter, pnlPrinterView, "Thermal Printer Settings", "Configure default printer, roll widths (80mm/58mm), and alignment ruler");
        btnNavLayout.Click += (s, e) => SelectNavPage(btnNavLayout, pnlLayoutView, "Receipt Layout Designer", "Customizable company headers, line items, discounts, and custom footers");
        btnNavWhatsApp.Click += (s, e) => SelectNavPage(btnNavWhatsApp, pnlWhatsAppView, "WhatsApp Delivery Daemon", "Send digital receipt PDFs to customer phones using headless WhatsApp");
        btnNavSecurity.Click += (s, e) => SelectNavPage(btnNavSecurity, pnlSecurityView, "Security & Allowed Domains", "Protect printer access by restricting web origins and recovery keys");
        btnNavDiagnostics.Click += (s, e) => SelectNavPage(btnNavDiagnostics, pnlDiagnosticsView, "Diagnostics & Services", "Manage Windows background services, inspect logs, and test connectivity");

        // APPEND BUTTONS TO NAV PANEL
        pnlNav.Controls.AddRange(new Control[] { btnNavDiagnostics, btnNavSecurity, btnNavWhatsApp, btnNavLayout, btnNavPrinter });

        // Service Quick Status in Sidebar
        Panel pnlSidebarStatus = new Panel { Dock = DockStyle.Bottom, Height = 120, BackColor = Color.FromArgb(16, 15, 14), Padding = new Padding(16, 12, 16, 12) };
        // Both labels start with placeholder text; UpdateAllServiceStatuses replaces their text
        // and color once the constructor reaches it.
        lblSidebarBridgeStatus = new Label { Text = "● Bridge: Checking...", Font = new Font("Segoe UI", 8.25F, FontStyle.Regular), ForeColor = ColorTextDim, Dock = DockStyle.Top, Height = 22 };
        lblSidebarWhatsAppStatus = new Label { Text = "● WhatsApp: Checking...", Font = new Font("Segoe UI", 8.25F, FontStyle.Regular), ForeColor = ColorTextDim, Dock = DockStyle.Top, Height = 22 };
        // Shows the assembly version to three parts, major.minor.build; the literal is used only
        // when the assembly carries no version.
        Label lblVer = new Label { Text = $"v{(typeof(MainForm).Assembly.GetName().Version?.ToString(3) ?? "1.1.4")} • Renlavan Cloud", Font = new Font("Segoe UI", 8F, FontStyle.Regular), ForeColor = Color.FromArgb(120, 115, 105), Dock = DockStyle.Bottom, Height = 20 };
        
        // Ticked by default and read by OnFormClosing on each user close; its state is not part of
        // the saved settings.
        chkMinimizeToTray = new CheckBox { Text = "Minimize to system tray", Font = new Font("Segoe UI", 8F), ForeColor = Color.FromArgb(180, 175, 165), Checked = true, Dock = DockStyle.Bottom, Height = 22 };

        // Both status labels dock to the top, so the bridge label, added after the WhatsApp label,
        // sits above it.
        pnlSidebarStatus.Controls.Add(lblSidebarWhatsAppStatus);
        pnlSidebarStatus.Controls.Add(lblSidebarBridgeStatus);
        pnlSidebarStatus.Controls.Add(chkMinimizeToTray);
        pnlSidebarStatus.Controls.Add(lblVer);

        pnlSidebar.Controls.Add(pnlNav);
        pnlSidebar.Controls.Add(pnlSidebarStatus);
        pnlSidebar.Controls.Add(pnlLogo);
    }

    /// <summary>
    /// Returns a button in the unselected style; SelectNavPage swaps its colors and font when it
    /// becomes the current page.
    /// </summary>
    private Button CreateNavButton(string text, int index)
    {
        Button btn = new Button
        {
            Text = text,
            Dock = DockStyle.Top,
            Height = 44,
            FlatStyle = FlatStyle.Flat,
            ForeColor = ColorTextDim,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(14, 0, 0, 0),
            Cursor = Cursors.Hand,
            BackColor = ColorDark
        };
        btn.FlatAppearance.BorderSize = 0;
        btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(32, 28, 25);
        return btn;
    }

    /// <summary>
    /// Restores the previous button to the unselected style, highlights the new one, copies the
    /// texts into the header and leaves only the chosen panel visible. Example: choosing the
    /// security page hides four panels and shows pnlSecurityView.
    /// </summary>
    private void SelectNavPage(Button selectedBtn, Panel selectedPanel, string title, string subtitle)
    {
        if (currentNavButton != null)
        {
            currentNavButton.BackColor = ColorDark;
            currentNavButton.ForeColor = ColorTextDim;
            currentNavButton.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
        }

        currentNavButton = selectedBtn;
        currentNavButton.BackColor = ColorSidebarActive;
        currentNavButton.ForeColor = Color.White;
        currentNavButton.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);

        lblHeaderTitle.Text = title;
        lblHeaderSubtitle.Text = subtitle;

        pnlPrinterView.Visible = selectedPanel == pnlPrinterView;
        pnlLayoutView.Visible = selectedPanel == pnlLayoutView;
        pnlWhatsAppView.Visible = selectedPanel == pnlWhatsAppView;
        pnlSecurityView.Visible = selectedPanel == pnlSecurityView;
        pnlDiagnosticsView.Visible = selectedPanel == pnlDiagnosticsView;

        // Raising the chosen panel keeps it in front of its siblings in pnlMainContent.
        selectedPanel.BringToFront();
    }

    private void BuildHeader()
    {
        pnlHeader = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = ColorSurface, Padding = new Padding(24, 12, 24, 12) };
        // Draws a 1-pixel divider along the bottom on each repaint; the y coordinate is Height - 1
        // so the line falls inside the panel.
        pnlHeader.Paint += (s, e) =>
        {
            using (Pen p = new Pen(ColorBorder)) e.Graphics.DrawLine(p, 0, pnlHeader.Height - 1, pnlHeader.Width, pnlHeader.Height - 1);
        };

        Panel pnlHeaderText = new Panel { Dock = DockStyle.Fill, BackColor = ColorSurface };
        lblHeaderTitle = new Label { Text = "Thermal Printer Settings", Font = new Font("Segoe UI", 13.5F, FontStyle.Bold), ForeColor = ColorText, AutoSize = true, Location = new Point(0, 4) };
        lblHeaderSubtitle = new Label { Text = "Configure default printer, roll widths (80mm/58mm), and alignment ruler", Font = new Font("Segoe UI", 8.5F, FontStyle.Regular), ForeColor = ColorTextMuted, AutoSize = true, Location = new Point(2, 32) };
        pnlHeaderText.Controls.Add(lblHeaderTitle);
        pnlHeaderText.Controls.Add(lblHeaderSubtitle);

        // Lays the action buttons out left to right without wrapping, so anything beyond its
        // 475-pixel width is not moved to a second row.
        FlowLayoutPanel pnlActions = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.LeftToRight, Width = 475, BackColor = ColorSurface, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };

        btnStartAll = new Button { Text = "▶ Start", Width = 78, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(220, 252, 231), ForeColor = Color.FromArgb(22, 101, 52), Font = new Font("Segoe UI", 9F, FontStyle.Bold), Cursor = Cursors.Hand };
        btnStartAll.FlatAppearance.BorderColor = Color.FromArgb(187, 247, 208);
        btnStartAll.Click += async (s, e) => await HandleStartAllServicesAsync();

        btnStopAll = new Button { Text = "⏹ Stop", Width = 78, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(254, 226, 226), ForeColor = Color.FromArgb(153, 27, 27), Font = new Font("Segoe UI", 9F, FontStyle.Bold), Cursor = Cursors.Hand };
        btnStopAll.FlatAppearance.BorderColor = Color.FromArgb(254, 202, 202);
        btnStopAll.Click += async (s, e) => await HandleStopAllServicesAsync();

        btnRestartAll = new Button { Text = "🔄 Restart", Width = 86, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(240, 238, 233), ForeColor = ColorText, Font = new Font("Segoe UI", 9F, FontStyle.Regular), Cursor = Cursors.Hand };
        btnRestartAll.FlatAppearance.BorderColor = ColorBorder;
        btnRestartAll.Click += async (s, e) => await HandleRestartAllServicesAsync();

        btnSaveHeader = new Button { Text = "💾 Save Settings", Width = 125, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = ColorAccent, ForeColor = Color.White, Font = new Font("Segoe UI", 9.25F, FontStyle.Bold), Cursor = Cursors.Hand };
        btnSaveHeader.FlatAppearance.BorderSize = 0;
        // Saving runs synchronously and writes only what the controls hold at the moment of the
        // click.
        btnSaveHeader.Click += (s, e) => SaveSettingsFromUI();

        // Placed after the buttons in the flow; AutoSize lets it grow with its text.
        lblStatusMsg = new Label { Text = "", Font = new Font("Segoe UI", 8.5F, FontStyle.Regular), ForeColor = ColorTextMuted, AutoSize = true, Padding = new Padding(6, 10, 0, 0) };

        pnlActions.Controls.Add(btnStartAll);
        pnlActions.Controls.Add(btnStopAll);
        pnlActions.Controls.Add(btnRestartAll);
        pnlActions.Controls.Add(btnSaveHeader);
        pnlActions.Controls.Add(lblStatusMsg);

        pnlHeader.Controls.Add(pnlActions);
        pnlHeader.Controls.Add(pnlHeaderText);
    }

    /// <summary>
    /// Returns a top-docked white panel with a border painted on each repaint and, when the title
    /// is not blank, a top-docked 28-pixel title label; callers place their own controls by
    /// absolute location below it.
    /// </summary>
    private Panel CreateCard(string title, int height)
    {
        Panel card = new Panel { Dock = DockStyle.Top, Height = height, BackColor = ColorSurface, Margin = new Padding(0, 0, 0, 16), Padding = new Padding(20, 16, 20, 16) };
        card.Paint += (s, e) =>
        {
            // Width - 1 and Height - 1 keep the right and bottom edges inside the panel, since
            // DrawRectangle covers one pixel beyond the given width and height.
            using (Pen p = new Pen(ColorBorder, 1)) e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
        };

        if (!string.IsNullOrWhiteSpace(title))
        {
            Label lblTitle = new Label { Text = title, Font = new Font("Segoe UI", 10.5F, FontStyle.Bold), ForeColor = ColorText, Dock = DockStyle.Top, Height = 28 };
            card.Controls.Add(lblTitle);
        }
        return card;
    }

    /// <summary>
    /// Builds three cards and adds them in reverse so the printer selector shows at the top,
    /// calibration next and the test card last. It fills the engine and preset lists but leaves
    /// cmbPrinters empty for PopulatePrinters to fill.
    /// </summary>
    private Panel BuildPrinterView()
    {
        Panel pnlView = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ColorBg };

        // Printer Selector Card
        Panel pnlPrinterCard = CreateCard("Printer Hardware & Technology Configuration", 215);
        Label lblPrinter = new Label { Text = "Installed Windows Printer:", Location = new Point(20, 44), AutoSize = true, ForeColor = ColorTextMuted };
        cmbPrinters = new ComboBox { Location = new Point(20, 68), Width = 380, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5F) };

        Label lblMode = new Label { Text = "Printer Engine / Technology:", Location = new Point(430, 44), AutoSize = true, ForeColor = ColorTextMuted };
        cmbDriverMode = new ComboBox { Location = new Point(430, 68), Width = 340, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5F) };
        // SaveSettingsFromUI maps these positions to Auto, EscPos, WindowsDriver and DotMatrix in
        // that order.
        cmbDriverMode.Items.AddRange(new[] { "Auto Detect (Recommended for All Printers)", "Thermal Receipt Printer (ESC/POS 80mm/58mm)", "Windows GDI Driver (Inkjet, Laser, A4/A5, PDF)", "Dot Matrix Impact Printer (TM-U220, LX-310, ESC/P)" });
        cmbDriverMode.SelectedIndex = 0;

        Label lblPreset = new Label { Text = "Paper Size & Document Layout Preset:", Location = new Point(20, 114), AutoSize = true, ForeColor = ColorTextMuted };
        cmbRollPresets = new ComboBox { Location = new Point(20, 138), Width = 380, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9.5F) };
        cmbRollPresets.Items.AddRange(new[] { "80mm Standard Thermal Roll (48 cols, 576 dots)", "58mm Compact Thermal Roll (32 cols, 384 dots)", "76mm Dot Matrix Roll (TM-U220, 40 cols)", "A4 Full Page Commercial Invoice (Inkjet / Laser)", "A5 Half Page Invoice (Inkjet / Laser)", "Custom Dimensions..." });
        // The handler also fires when code sets SelectedIndex, as LoadSettingsIntoUI does through
        // SelectPresetByValues, and then rewrites columns, dot width and engine.
        cmbRollPresets.SelectedIndexChanged += (s, e) => HandleRollPresetChanged();

        pnlPrinterCard.Controls.AddRange(new Control[] { lblPrinter, cmbPrinters, lblMode, cmbDriverMode, lblPreset, cmbRollPresets });

        // Calibration
        Panel pnlAlignment = CreateCard("Print Density & Alignment Calibration", 160);
        Label lblChars = new Label { Text = "Characters per Line:", Location = new Point(20, 50), AutoSize = true, ForeColor = ColorTextMuted };
        // These bounds double as the clamp range for loaded values, so a stored 100 columns shows
        // as 80 and a stored 10 as 20.
        numCharsPerLine = new NumericUpDown { Location = new Point(20, 74), Width = 140, Minimum = 20, Maximum = 80, Value = 48, Font = new Font("Segoe UI", 9.5F) };

        Label lblWidth = new Label { Text = "Print Width (Dots):", Location = new Point(200, 50), AutoSize = true, ForeColor = ColorTextMuted };
        numPrintWidthDots = new NumericUpDown { Location = new Point(200, 74), Width = 140, Minimum = 200, Maximum = 1000, Value = 576, Font = new Font("Segoe UI", 9.5F) };

        Label lblSpacing = new Label { Text = "Line Spacing (Dots):", Location = new Point(380, 50), AutoSize = true, ForeColor = ColorTextMuted };
        // No preset touches line spacing, so it keeps its own value across preset changes.
        numLineSpacingDots = new NumericUpDown { Location = new Point(380, 74), Width = 140, Minimum = 15, Maximum = 60, Value = 30, Font = new Font("Segoe UI", 9.5F) };

        pnlAlignment.Controls.AddRange(new Control[] { lblChars, numCharsPerLine, lblWidth, numPrintWidthDots, lblSpacing, numLineSpacingDots });

        // Test Print
        Panel pnlTest = CreateCard("Physical Alignment Test", 110);
        Label lblTestInfo = new Label { Text = "Prints a physical calibration ruler to ensure line wrapping fits your thermal roll with zero guesswork.", Location = new Point(20, 48), AutoSize = true, ForeColor = ColorTextMuted };
        btnPrintTest = new Button { Text = "🖨 Print Alignment Test Receipt", Location = new Point(20, 70), Width = 240, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = ColorDark, ForeColor = Color.White, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Cursor = Cursors.Hand };
        btnPrintTest.FlatAppearance.BorderSize = 0;
        // The test request carries no body, so values edited on this page but not saved are not
        // sent with it.
        btnPrintTest.Click += async (s, e) => await HandlePrintTest();
        pnlTest.Controls.AddRange(new Control[] { lblTestInfo, btnPrintTest });

        pnlView.Controls.Add(pnlTest);
        pnlView.Controls.Add(pnlAlignment);
        pnlView.Controls.Add(pnlPrinterCard);
        return pnlView;
    }

    /// <summary>
    /// Check boxes are positioned by absolute location in three columns; the Checked defaults here
    /// are replaced by stored values in LoadSettingsIntoUI.
    /// </summary>
    private Panel BuildLayoutView()
    {
        Panel pnlView = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ColorBg };

        Panel pnlLayoutCard = CreateCard("Header & Line Item Options", 190);
        chkShowLogo = new CheckBox { Text = "Print Company Logo Image", Location = new Point(20, 45), AutoSize = true, Checked = true };
        chkShowBranchName = new CheckBox { Text = "Print Branch Name", Location = new Point(20, 75), AutoSize = true, Checked = true };
        chkShowBranchAddress = new CheckBox { Text = "Print Branch Address", Location = new Point(20, 105), AutoSize = true, Checked = true };
        chkShowBranchPhone = new CheckBox { Text = "Print Branch Phone", Location = new Point(20, 135), AutoSize = true, Checked = true };

        chkShowBarcode = new CheckBox { Text = "Print Bill Barcode", Location = new Point(280, 45), AutoSize = true, Checked = true };
        chkShowSalesman = new CheckBox { Text = "Show Salesman Name", Location = new Point(280, 75), AutoSize = true, Checked = true };
        chkShowCashier = new CheckBox { Text = "Show Cashier Name", Location = new Point(280, 105), AutoSize = true, Checked = true };
        chkShowLineNumbers = new CheckBox { Text = "Item Numbers (1, 2, 3...)", Location = new Point(280, 135), AutoSize = true, Checked = false };

        chkShowWalkIn = new CheckBox { Text = "Show 'Walk-in Customer'", Location = new Point(530, 45), AutoSize = true, Checked = true };
        chkCompact = new CheckBox { Text = "Compact Spacing (Paper Saver)", Location = new Point(530, 75), AutoSize = true, Checked = false };

        pnlLayoutCard.Controls.AddRange(new Control[] { chkShowLogo, chkShowBranchName, chkShowBranchAddress, chkShowBranchPhone, chkShowBarcode, chkShowSalesman, chkShowCashier, chkShowLineNumbers, chkShowWalkIn, chkCompact });

        Panel pnlStyleCard = CreateCard("Pricing & Custom Message", 160);
        Label lblDiscount = new Label { Text = "Discount Presentation:", Location = new Point(20, 45), AutoSize = true, ForeColor = ColorTextMuted };
        cmbDiscount = new ComboBox { Location = new Point(20, 68), Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };
        // These exact strings are stored as DiscountDisplay, and loading looks them up by text,
        // falling back to SUMMARY at index 0.
        cmbDiscount.Items.AddRange(new[] { "SUMMARY", "ITEMIZED", "BOTH", "NONE" });
        cmbDiscount.SelectedIndex = 0;

        Label lblFooter = new Label { Text = "Footer Greeting Text:", Location = new Point(280, 45), AutoSize = true, ForeColor = ColorTextMuted };
        txtFooter = new TextBox { Location = new Point(280, 68), Width = 420 };

        btnEditJson = new Button { Text = "📝 Edit Full Layout JSON...", Location = new Point(20, 110), Width = 190, Height = 32, FlatStyle = FlatStyle.Flat };
        btnEditJson.Click += (s, e) => HandleEditRawJson();

        btnLivePreview = new Button { Text = "👁 Open Live HTML Preview", Location = new Point(220, 110), Width = 200, Height = 32, FlatStyle = FlatStyle.Flat };
        btnLivePreview.Click += (s, e) => HandleOpenLivePreview();

        pnlStyleCard.Controls.AddRange(new Control[] { lblDiscount, cmbDiscount, lblFooter, txtFooter, btnEditJson, btnLivePreview });

        pnlView.Controls.Add(pnlStyleCard);
        pnlView.Controls.Add(pnlLayoutCard);
        return pnlView;
    }

    /// <summary>
    /// Besides building the status, QR and test cards, it starts the 4-second poll timer and fires
    /// one poll straight away, so pairing state begins updating during construction.
    /// </summary>
    private Panel BuildWhatsAppView()
    {
        Panel pnlView = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ColorBg };

        // Daemon Status Card
        Panel pnlStatusCard = CreateCard("WhatsApp Service Status", 130);
        lblWhatsAppStateBadge = new Label { Text = "Connecting...", Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = ColorTextMuted, Location = new Point(20, 45), AutoSize = true };
        lblWhatsAppPhone = new Label { Text = "Device: Not paired", Font = new Font("Segoe UI", 9F, FontStyle.Regular), ForeColor = ColorTextMuted, Location = new Point(20, 75), AutoSize = true };
        lblWhatsAppDaemonService = new Label { Text = "Daemon Process: Port 3100", Font = new Font("Segoe UI", 8.5F, FontStyle.Regular), ForeColor = ColorTextDim, Location = new Point(20, 95), AutoSize = true };

        btnStartWhatsAppService = new Button { Text = "▶ Start Daemon", Location = new Point(360, 45), Width = 120, Height = 30, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
        btnStartWhatsAppService.Click += async (s, e) => await HandleStartWhatsAppServiceAsync();

        btnRestartWhatsApp = new Button { Text = "🔄 Restart Session", Location = new Point(490, 45), Width = 130, Height = 30, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5F, FontStyle.Regular) };
        btnRestartWhatsApp.Click += async (s, e) => await RestartWhatsAppSessionAsync();

        btnLogoutWhatsApp = new Button { Text = "❌ Unlink Device", Location = new Point(630, 45), Width = 115, Height = 30, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8.5F, FontStyle.Regular) };
        btnLogoutWhatsApp.Click += async (s, e) => await LogoutWhatsAppSessionAsync();

        pnlStatusCard.Controls.AddRange(new Control[] { lblWhatsAppStateBadge, lblWhatsAppPhone, lblWhatsAppDaemonService, btnStartWhatsAppService, btnRestartWhatsApp, btnLogoutWhatsApp });

        // QR Code Card
        Panel pnlQrCard = CreateCard("Pair Phone (Scan QR Code)", 240);
        picWhatsAppQr = new PictureBox { Location = new Point(20, 45), Size = new Size(170, 170), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(245, 243, 238) };
        Label lblQrInstr = new Label { Text = "To connect customer receipt delivery:\n\n1. Open WhatsApp on your store phone.\n2. Go to Linked Devices (Settings or 3-dots Menu).\n3. Tap 'Link a Device' and point your camera at this QR code.\n\nReceipts are rendered into thermal PDF attachments and\nsent automatically to customers when requested by POS.", Location = new Point(210, 45), Size = new Size(480, 120), Font = new Font("Segoe UI", 9F, FontStyle.Regular), ForeColor = ColorText };
        btnRefreshQr = new Button { Text = "🔄 Refresh QR Code", Location = new Point(210, 175), Width = 140, Height = 32, FlatStyle = FlatStyle.Flat };
        // Runs the same poll the timer runs; it sends no separate request for a new code.
        btnRefreshQr.Click += async (s, e) => await PollWhatsAppStateAsync();

        pnlQrCard.Controls.AddRange(new Control[] { picWhatsAppQr, lblQrInstr, btnRefreshQr });

        // Send Test Card
        Panel pnlTestCard = CreateCard("Send Test Electronic Receipt", 100);
        Label lblTestPhone = new Label { Text = "Recipient Phone Number (with country code):", Location = new Point(20, 48), AutoSize = true, ForeColor = ColorTextMuted };
        txtTestPhone = new TextBox { Location = new Point(20, 70), Width = 260, PlaceholderText = "e.g. 94771234567 or 9665..." };
        btnSendTestWhatsApp = new Button { Text = "✉ Send Test WhatsApp", Location = new Point(290, 68), Width = 180, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(37, 211, 102), ForeColor = Color.White, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Cursor = Cursors.Hand };
        btnSendTestWhatsApp.FlatAppearance.BorderSize = 0;
        btnSendTestWhatsApp.Click += async (s, e) => await SendTestWhatsAppAsync();

        pnlTestCard.Controls.AddRange(new Control[] { lblTestPhone, txtTestPhone, btnSendTestWhatsApp });

        pnlView.Controls.Add(pnlTestCard);
        pnlView.Controls.Add(pnlQrCard);
        pnlView.Controls.Add(pnlStatusCard);

        // WhatsApp Poll Timer
        waPollTimer = new System.Windows.Forms.Timer { Interval = 4000 };
        waPollTimer.Tick += async (s, e) => await PollWhatsAppStateAsync();
        waPollTimer.Start();

        // Initial Poll
        _ = PollWhatsAppStateAsync();

        return pnlView;
    }

    /// <summary>
    /// Origins and the key are edited here only in the controls; they reach storage when Save
    /// Settings is clicked.
    /// </summary>
    private Panel BuildSecurityView()
    {
        Panel pnlView = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ColorBg };

        Panel pnlOriginsCard = CreateCard("Allowed CYLATOR Web Origins", 260);
        Label lblOriginInfo = new Label { Text = "Only web POS interfaces loaded from these URLs are authorized to send print and WhatsApp jobs.", Dock = DockStyle.Top, Height = 26, ForeColor = ColorTextMuted };
        lstOrigins = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.5F), BorderStyle = BorderStyle.FixedSingle };
        Panel pnlAddOrigin = new Panel { Dock = DockStyle.Bottom, Height = 45, Padding = new Padding(0, 10, 0, 0) };
        txtNewOrigin = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "https://your-pos-domain.com" };
        Button btnAddOrigin = new Button { Text = "＋ Add Origin", Dock = DockStyle.Right, Width = 110, FlatStyle = FlatStyle.Flat };
        Button btnRemOrigin = new Button { Text = "－ Remove", Dock = DockStyle.Right, Width = 95, FlatStyle = FlatStyle.Flat };
        btnAddOrigin.Click += (s, e) => { string val = txtNewOrigin.Text.Trim(); if (!string.IsNullOrWhiteSpace(val) && !lstOrigins.Items.Contains(val)) { lstOrigins.Items.Add(val); txtNewOrigin.Clear(); } };
        // With nothing selected SelectedIndex is -1 and the click does nothing.
        btnRemOrigin.Click += (s, e) => { if (lstOrigins.SelectedIndex >= 0) lstOrigins.Items.RemoveAt(lstOrigins.SelectedIndex); };

        pnlAddOrigin.Controls.Add(txtNewOrigin);
        pnlAddOrigin.Controls.Add(btnAddOrigin);
        pnlAddOrigin.Controls.Add(btnRemOrigin);
        pnlOriginsCard.Controls.Add(lstOrigins);
        pnlOriginsCard.Controls.Add(pnlAddOrigin);
        pnlOriginsCard.Controls.Add(lblOriginInfo);

        Panel pnlRecoveryCard = CreateCard("Terminal Security Key / Recovery Key", 120);
        Label lblKey = new Label { Text = "Hardware Terminal Registration Key:", Location = new Point(20, 48), AutoSize = true, ForeColor = ColorTextMuted };
        // Masked by default; the toggle button flips masking and its own caption together.
        txtRecoveryKey = new TextBox { Location = new Point(20, 72), Width = 380, UseSystemPasswordChar = true };
        Button btnToggleKey = new Button { Text = "👁 Show", Location = new Point(410, 71), Width = 80, Height = 28, FlatStyle = FlatStyle.Flat };
        btnToggleKey.Click += (s, e) => { txtRecoveryKey.UseSystemPasswordChar = !txtRecoveryKey.UseSystemPasswordChar; btnToggleKey.Text = txtRecoveryKey.UseSystemPasswordChar ? "👁 Show" : "🔒 Hide"; };

        pnlRecoveryCard.Controls.AddRange(new Control[] { lblKey, txtRecoveryKey, btnToggleKey });

        pnlView.Controls.Add(pnlRecoveryCard); // Pushed down via Dock=Top order reversed
        pnlView.Controls.Add(pnlOriginsCard);
        return pnlView;
    }

    /// <summary>
    /// Unlike the other pages this panel does not scroll; the console card fills the space left
    /// under the service card.
    /// </summary>
    private Panel BuildDiagnosticsView()
    {
        Panel pnlView = new Panel { Dock = DockStyle.Fill, BackColor = ColorBg };

        Panel pnlSvcAction = CreateCard("Windows Service Management", 110);
        Button btnToggleSvc = new Button { Text = "⚙ Register Windows Services", Location = new Point(20, 50), Width = 210, Height = 32, FlatStyle = FlatStyle.Flat };
        // One button both installs and uninstalls, depending on the state
        // HandleInstallOrUninstallService reads at click time; its caption stays the same either
        // way.
        btnToggleSvc.Click += (s, e) => HandleInstallOrUninstallService();
        
        btnCheckHealth = new Button { Text = "🩺 Query System Health", Location = new Point(240, 50), Width = 180, Height = 32, FlatStyle = FlatStyle.Flat };
        btnCheckHealth.Click += async (s, e) => await CheckServiceHealthAsync();
        
        btnOpenLogsDir = new Button { Text = "📁 Open Logs Directory", Location = new Point(430, 50), Width = 170, Height = 32, FlatStyle = FlatStyle.Flat };
        // Creates the logs folder first so the shell has a directory to open; CreateDirectory does
        // nothing when the folder already exists.
        btnOpenLogsDir.Click += (s, e) => { string p = Path.Combine(configManager.AppDirectory, "logs"); Directory.CreateDirectory(p); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = p, UseShellExecute = true }); };

        Button btnCheckUpdates = new Button { Text = "🔄 Check Updates", Location = new Point(610, 50), Width = 150, Height = 32, FlatStyle = FlatStyle.Flat };
        btnCheckUpdates.Click += async (s, e) => await CheckForUpdatesAsync(manual: true);

        pnlSvcAction.Controls.AddRange(new Control[] { btnToggleSvc, btnCheckHealth, btnOpenLogsDir, btnCheckUpdates });

        Panel pnlLogArea = CreateCard("System Diagnostics & Real-time Console", 350);
        // Replaces the Top docking set by CreateCard so the console card grows with the window.
        pnlLogArea.Dock = DockStyle.Fill;
        // The location is computed from the card's width at construction; the right anchor then
        // keeps that distance from the right edge as the card resizes.
        btnClearLogs = new Button { Text = "Clear Console", Location = new Point(pnlLogArea.Width - 140, 10), Width = 110, Height = 26, FlatStyle = FlatStyle.Flat, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        btnClearLogs.Click += (s, e) => txtDiagnostics.Clear();

        txtDiagnostics = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, Font = new Font("Consolas", 9.25F), BackColor = ColorDark, ForeColor = Color.FromArgb(235, 230, 220), BorderStyle = BorderStyle.None };

        pnlLogArea.Controls.Add(txtDiagnostics);
        pnlLogArea.Controls.Add(btnClearLogs);
        // Added last, the button would sit behind the card's title label that it overlaps.
        btnClearLogs.BringToFront();

        pnlView.Controls.Add(pnlLogArea);
        pnlView.Controls.Add(pnlSvcAction);
        return pnlView;
    }

    // =========================================================
    // SYSTEM TRAY & BACKGROUND SERVICE CONTROLS
    // =========================================================
    private void InitializeSystemTray()
    {
        // The tray menu reuses the window's test print and restart handlers, so they work while
        // the form is hidden.
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Open CYLATOR Manager", null, (s, e) => ShowAndRestore());
        trayMenu.Items.Add("Print Test Receipt", null, async (s, e) => await HandlePrintTest());
        trayMenu.Items.Add("Restart Services", null, async (s, e) => await HandleRestartAllServicesAsync());
        trayMenu.Items.Add(new ToolStripSeparator());
        // Application.Exit closes the form with a reason other than UserClosing, so OnFormClosing
        // lets it close even when minimize-to-tray is ticked.
        trayMenu.Items.Add("Exit", null, (s, e) => Application.Exit());

        notifyIcon = new NotifyIcon
        {
            Text = "CYLATOR Bridge Controller",
            Visible = true,
            ContextMenuStrip = trayMenu,
            Icon = this.Icon ?? SystemIcons.Application
        };

        notifyIcon.DoubleClick += (s, e) => ShowAndRestore();
        // Removes the icon from the notification area when the form closes, however it closes.
        FormClosed += (s, e) => notifyIcon.Dispose();
    }

    /// <summary>
    /// Show undoes the Hide done in OnFormClosing, and resetting WindowState also restores a
    /// minimized window.
    /// </summary>
    private void ShowAndRestore()
    {
        Show();
        WindowState = FormWindowState.Normal;
        BringToFront();
    }

    /// <summary>
    /// Only a close started by the user is turned into a hide; any other close reason, or an
    /// unticked box, goes to the base handler and the form closes.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (chkMinimizeToTray.Checked && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true; // Prevent close, just hide to tray
            Hide();
            notifyIcon.ShowBalloonTip(1500, "CYLATOR Bridge Controller", "Running in background.", ToolTipIcon.Info);
        }
        else
        {
            base.OnFormClosing(e);
        }
    }

    // =========================================================
    // SERVICE OPERATIONS
    // =========================================================
    private void UpdateAllServiceStatuses()
    {
        // Synchronous counterpart of UpdateAllServiceStatusesAsync, used by the constructor and
        // after install or uninstall; the two compute the same button and label states.
        var bridgeState = WindowsServiceHelper.GetStatus();
        var waState = WindowsServiceHelper.GetWhatsAppServiceStatus();

        bool bridgeRunning = bridgeState == BridgeServiceState.Running;
        bool waRunning = waState == BridgeServiceState.Running;

        // Start stays enabled unless both services run and Stop whenever at least one runs, so
        // with the bridge running and the daemon stopped both buttons are enabled.
        btnStartAll.Enabled = !(bridgeRunning && waRunning);
        btnStopAll.Enabled = (bridgeRunning || waRunning);
        btnRestartAll.Enabled = true;

        // The port numbers in these texts are fixed strings and are not read from the settings.
        lblSidebarBridgeStatus.Text = bridgeRunning ? "● Bridge: Active (17890)" : "○ Bridge: Stopped";
        lblSidebarBridgeStatus.ForeColor = bridgeRunning ? ColorSuccess : Color.FromArgb(239, 68, 68);
        
        lblSidebarWhatsAppStatus.Text = waRunning ? "● WhatsApp: Active (3100)" : "○ WhatsApp: Stopped";
        lblSidebarWhatsAppStatus.ForeColor = waRunning ? ColorSuccess : Color.FromArgb(239, 68, 68);
        lblWhatsAppDaemonService.Text = waRunning ? "Daemon Process: Active & Listening (Port 3100)" : "Daemon Process: Stopped (Port 3100)";
    }

    private async Task UpdateAllServiceStatusesAsync()
    {
        var bridgeState = await WindowsServiceHelper.GetBridgeStatusAsync();
        var waState = await WindowsServiceHelper.GetWhatsAppStatusAsync();

        // Both states are awaited before any control is touched, and the method returns here if
        // the form was disposed during those awaits, so no control of a disposed form is written.
        if (IsDisposed) return;

        bool bridgeRunning = bridgeState == BridgeServiceState.Running;
        bool waRunning = waState == BridgeServiceState.Running;

        btnStartAll.Enabled = !(bridgeRunning && waRunning);
        btnStopAll.Enabled = (bridgeRunning || waRunning);
        btnRestartAll.Enabled = true;

        lblSidebarBridgeStatus.Text = bridgeRunning ? "● Bridge: Active (17890)" : "○ Bridge: Stopped";
        lblSidebarBridgeStatus.ForeColor = bridgeRunning ? ColorSuccess : Color.FromArgb(239, 68, 68);
        
        lblSidebarWhatsAppStatus.Text = waRunning ? "● WhatsApp: Active (3100)" : "○ WhatsApp: Stopped";
        lblSidebarWhatsAppStatus.ForeColor = waRunning ? ColorSuccess : Color.FromArgb(239, 68, 68);
        lblWhatsAppDaemonService.Text = waRunning ? "Daemon Process: Active & Listening (Port 3100)" : "Daemon Process: Stopped (Port 3100)";
    }

    /// <summary>
    /// The bridge is started before the daemon, and full success is reported only when both helper
    /// calls return true; otherwise the start is reported as dispatched. The finally block reruns
    /// the status refresh so the three disabled buttons are recomputed even after an exception.
    /// </summary>
    private async Task HandleStartAllServicesAsync()
    {
        try
        {
            btnStartAll.Enabled = false; btnStopAll.Enabled = false; btnRestartAll.Enabled = false;
            lblStatusMsg.Text = "Starting services...";
            bool bridgeOk = await WindowsServiceHelper.StartServiceAsync(configManager.AppDirectory);
            bool waOk = await WindowsServiceHelper.StartWhatsAppServiceAsync(configManager.AppDirectory);
            await UpdateAllServiceStatusesAsync();
            await PollWhatsAppStateAsync();
            lblStatusMsg.Text = bridgeOk && waOk ? "All services active." : "Services start dispatched.";
        }
        catch (Exception ex) { lblStatusMsg.Text = "Start error: " + ex.Message; }
        finally { await UpdateAllServiceStatusesAsync(); }
    }

    /// <summary>
    /// Stops the bridge, then the daemon; their results are not checked, so the message says
    /// stopped whenever no exception is thrown.
    /// </summary>
    private async Task HandleStopAllServicesAsync()
    {
        try
        {
            btnStartAll.Enabled = false; btnStopAll.Enabled = false; btnRestartAll.Enabled = false;
            lblStatusMsg.Text = "Stopping services...";
            await WindowsServiceHelper.StopServiceAsync();
            await WindowsServiceHelper.StopWhatsAppServiceAsync();
            await UpdateAllServiceStatusesAsync();
            await PollWhatsAppStateAsync();
            lblStatusMsg.Text = "Services stopped.";
        }
        catch (Exception ex) { lblStatusMsg.Text = "Stop error: " + ex.Message; }
        finally { await UpdateAllServiceStatusesAsync(); }
    }

    /// <summary>
    /// Restarts the bridge, then the daemon, passing the application directory as the start calls
    /// do.
    /// </summary>
    private async Task HandleRestartAllServicesAsync()
    {
        try
        {
            btnStartAll.Enabled = false; btnStopAll.Enabled = false; btnRestartAll.Enabled = false;
            lblStatusMsg.Text = "Restarting services...";
            await WindowsServiceHelper.RestartServiceAsync(configManager.AppDirectory);
            await WindowsServiceHelper.RestartWhatsAppServiceAsync(configManager.AppDirectory);
            await UpdateAllServiceStatusesAsync();
            await PollWhatsAppStateAsync();
            lblStatusMsg.Text = "Services restarted.";
        }
        catch (Exception ex) { lblStatusMsg.Text = "Restart error: " + ex.Message; }
        finally { await UpdateAllServiceStatusesAsync(); }
    }

    /// <summary>
    /// Starts only the daemon and, unlike the header actions, neither disables the buttons nor
    /// refreshes them in a finally block; the 3-second timer brings them up to date.
    /// </summary>
    private async Task HandleStartWhatsAppServiceAsync()
    {
        try
        {
            lblStatusMsg.Text = "Starting WhatsApp service...";
            bool ok = await WindowsServiceHelper.StartWhatsAppServiceAsync(configManager.AppDirectory);
            await UpdateAllServiceStatusesAsync();
            await PollWhatsAppStateAsync();
            lblStatusMsg.Text = ok ? "WhatsApp service active." : "Check logs for status.";
        }
        catch (Exception ex) { lblStatusMsg.Text = "Error: " + ex.Message; }
    }

    // =========================================================
    // WHATSAPP & PRINT CONTROLS
    // =========================================================
    private async Task PollWhatsAppStateAsync()
    {
        // Asks the daemon for its state, maps it to the badge text and color, and while unpaired
        // fetches the QR data URL and shows it. It runs from the 4-second timer, the refresh
        // button and after the service actions, all on the UI thread.
        try
        {
            HttpResponseMessage? res = null;
            // The bridge route on 17890 is tried only when the 3100 request throws; a non-success
            // reply from 3100 is kept as it is, and if both requests throw res stays null.
            try { res = await httpClient.GetAsync("http://127.0.0.1:3100/api/status"); } 
            catch { try { res = await httpClient.GetAsync("http://127.0.0.1:17890/whatsapp/status"); } catch { } }

            // With no usable reply the service state picks the text: Stopped gives the start hint,
            // and any other state, not installed included, shows Connecting.
            if (res == null || !res.IsSuccessStatusCode)
            {
                if (WindowsServiceHelper.GetWhatsAppServiceStatus() == BridgeServiceState.Stopped)
                {
                    lblWhatsAppStateBadge.Text = "Service Stopped";
                    lblWhatsAppStateBadge.ForeColor = ColorDanger;
                    lblWhatsAppPhone.Text = "Click 'Start Daemon' to run WhatsApp background service";
                }
                else
                {
                    lblWhatsAppStateBadge.Text = "Connecting...";
                    lblWhatsAppStateBadge.ForeColor = ColorWarning;
                    lblWhatsAppPhone.Text = "Initializing headless browser daemon on port 3100...";
                }
                picWhatsAppQr.Image = null;
                return;
            }

            var json = await res.Content.ReadFromJsonAsync<JsonElement>();
            // A missing status field or a JSON null becomes UNKNOWN, which falls to the default
            // arms below.
            var state = json.TryGetProperty("status", out var statusProp) ? (statusProp.GetString() ?? "UNKNOWN") : "UNKNOWN";

            // States without their own text have underscores replaced by spaces, so a value such
            // as LOGGED_OUT shows as LOGGED OUT, in the danger color.
            lblWhatsAppStateBadge.Text = state switch
            {
                "READY" => "Connected & Ready",
                "QR_READY" => "Scan QR Code to Pair",
                "INITIALIZING" => "Initializing Browser...",
                "AUTHENTICATING" => "Authenticating...",
                _ => state.Replace('_', ' ')
            };
            lblWhatsAppStateBadge.ForeColor = state switch
            {
                "READY" => ColorSuccess,
                "QR_READY" => ColorAccent,
                "INITIALIZING" or "AUTHENTICATING" => Color.FromArgb(2, 132, 199),
                _ => ColorDanger
            };

            // Once paired the QR box is hidden; the else branch makes it visible again when the
            // session is no longer ready.
            if (state == "READY")
            {
                picWhatsAppQr.Image = null;
                picWhatsAppQr.Visible = false;
                // Name and phone default to empty strings, so a user object missing either field
                // still formats the label.
                if (json.TryGetProperty("user", out var user) && user.ValueKind == JsonValueKind.Object)
                {
                    string name = user.TryGetProperty("pushname", out var nameProp) ? (nameProp.GetString() ?? "") : "";
                    string phone = user.TryGetProperty("phone", out var phoneProp) ? (phoneProp.GetString() ?? "") : "";
                    lblWhatsAppPhone.Text = $"Paired Account: {name} (+{phone})";
                }
                else lblWhatsAppPhone.Text = "Paired Account: Connected";
            }
            else
            {
                picWhatsAppQr.Visible = true;
                lblWhatsAppPhone.Text = "Device: Not paired";

                try
                {
                    // Here the bridge QR route is tried only after a non-success status from 3100;
                    // if the 3100 request throws, the empty catch below ends the attempt and the
                    // previous image stays.
                    var qrRes = await httpClient.GetAsync("http://127.0.0.1:3100/api/qr");
                    if (!qrRes.IsSuccessStatusCode) qrRes = await httpClient.GetAsync("http://127.0.0.1:17890/whatsapp/qr");
                    if (qrRes.IsSuccessStatusCode)
                    {
                        var qrJson = await qrRes.Content.ReadFromJsonAsync<JsonElement>();
                        if (qrJson.TryGetProperty("qrDataUrl", out var qrDataUrl))
                        {
                            string dataUrl = qrDataUrl.GetString()!;
                            // A value without a comma is skipped. The text after the first comma,
                            // the base64 payload of the data URL, is decoded; an invalid payload
                            // throws into the empty catch and the previous image stays.
                            if (!string.IsNullOrWhiteSpace(dataUrl) && dataUrl.Contains(','))
                            {
                                byte[] imageBytes = Convert.FromBase64String(dataUrl.Split(',')[1]);
                                using (var ms = new MemoryStream(imageBytes))
                                using (var decoded = Image.FromStream(ms))
                                {
                                    // Each poll while unpaired loads a new bitmap, so the previous
                                    // one is disposed before it is replaced. An image read from a
                                    // stream needs that stream for as long as it lives, so the
                                    // picture box gets a copy that does not.
                                    picWhatsAppQr.Image?.Dispose();
                                    picWhatsAppQr.Image = new Bitmap(decoded);
                                }
                            }
                        }
                    }
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            // Reached when reading or parsing the status reply throws; the exception message takes
            // the place of the device line.
            lblWhatsAppStateBadge.Text = "Connecting...";
            lblWhatsAppStateBadge.ForeColor = ColorWarning;
            lblWhatsAppPhone.Text = ex.Message;
        }
    }

    /// <summary>
    /// Posts the restart, re-polls so the badge reflects the new session state, then reports
    /// success only when a reply arrived with a success status.
    /// </summary>
    private async Task RestartWhatsAppSessionAsync()
    {
        lblStatusMsg.Text = "Restarting WhatsApp session...";
        // Falls back to the bridge route only when the request to 3100 throws.
        HttpResponseMessage? res = null;
        try { res = await httpClient.PostAsync("http://127.0.0.1:3100/api/session/restart", null); } 
        catch { try { res = await httpClient.PostAsync("http://127.0.0.1:17890/whatsapp/session/restart", null); } catch { } }
        await PollWhatsAppStateAsync();
        lblStatusMsg.Text = res?.IsSuccessStatusCode == true ? "Session restarted." : "Session restart failed.";
    }

    private async Task LogoutWhatsAppSessionAsync()
    {
        // Answering No sends nothing. After the post the state is re-polled before the result box
        // appears, so the badge is already updated behind it.
        if (MessageBox.Show("Unlink your WhatsApp account from this POS terminal?", "Confirm Unlink", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
        {
            HttpResponseMessage? res = null;
            try { res = await httpClient.PostAsync("http://127.0.0.1:3100/api/session/logout", null); } 
            catch { try { res = await httpClient.PostAsync("http://127.0.0.1:17890/whatsapp/session/logout", null); } catch { } }
            await PollWhatsAppStateAsync();
            if (res?.IsSuccessStatusCode == true) MessageBox.Show("WhatsApp session unlinked.", "Unlinked", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else MessageBox.Show("Could not unlink the WhatsApp session. Ensure the WhatsApp service is running.", "Unlink Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Sends through the bridge on 17890 rather than to the daemon directly. Only a blank number is
    /// rejected; the trimmed text is passed on as typed.
    /// </summary>
    private async Task SendTestWhatsAppAsync()
    {
        string phone = txtTestPhone.Text.Trim();
        if (string.IsNullOrWhiteSpace(phone))
        {
            MessageBox.Show("Please enter a valid recipient phone number with country code (e.g. 94771234567).", "Phone Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        lblStatusMsg.Text = "Sending test receipt to " + phone + "...";
        try
        {
            // Sample receipt whose totals agree: 1 × 1000 plus 2 × 250 gives 1500, matching gross,
            // net, paid and the single cash payment.
            var payload = new
            {
                companyDescription = "CYLATOR DEMO STORE",
                receiptTitle = "WHATSAPP TEST RECEIPT",
                billNumber = "TEST-WA-001",
                billDate = DateTime.Now.ToString("dd/MM/yyyy"),
                billTime = DateTime.Now.ToString("HH:mm:ss"),
                customerName = "Test Customer",
                grossAmount = 1500m,
                netAmount = 1500m,
                paidAmount = 1500m,
                footerText = "This is a test WhatsApp e-receipt sent from CYLATOR Terminal Bridge!",
                items = new[]
                {
                    new { name = "Sample Product 1", qty = 1m, unitPrice = 1000m, lineNetAmount = 1000m },
                    new { name = "Sample Product 2", qty = 2m, unitPrice = 250m, lineNetAmount = 500m }
                },
                payments = new[]
                {
                    new { methodName = "Cash", amount = 1500m }
                }
            };

            // System.Text.Json writes anonymous members under their declared names, so the request
            // body has to, caption and receipt at its top level.
            var body = new { to = phone, caption = "Hello from CYLATOR! Here is your test electronic receipt.", receipt = payload };
            var res = await httpClient.PostAsJsonAsync("http://127.0.0.1:17890/whatsapp/send-receipt", body);
            // The body is read before the status check so the text of an error reply can be shown
            // to the user.
            var resText = await res.Content.ReadAsStringAsync();

            if (res.IsSuccessStatusCode)
            {
                lblStatusMsg.Text = "Test WhatsApp receipt sent!";
                MessageBox.Show("Test receipt sent to " + phone + " successfully via WhatsApp!", "Message Sent", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                lblStatusMsg.Text = "Failed to send WhatsApp receipt.";
                MessageBox.Show("WhatsApp service returned error:\n" + resText, "Send Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            lblStatusMsg.Text = "Error: " + ex.Message;
            MessageBox.Show("Could not connect to WhatsApp service:\n" + ex.Message, "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Index 0 is a placeholder for the system default printer; SaveSettingsFromUI stores it as an
    /// empty name, and LoadSettingsIntoUI maps an empty or no longer installed name back to it.
    /// </summary>
    private void PopulatePrinters()
    {
        cmbPrinters.Items.Clear();
        cmbPrinters.Items.Add("(Windows Default Printer)");
        // Installed printers are listed only on Windows; elsewhere the list holds just the
        // placeholder.
        if (OperatingSystem.IsWindows())
        {
            foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                cmbPrinters.Items.Add(p);
        }
        cmbPrinters.SelectedIndex = 0;
    }

    private void HandleRollPresetChanged()
    {
        // Index 5, custom, has no case, so choosing it leaves the current numbers and engine as
        // they are. Example: index 1 sets 32 columns, 384 dots and the thermal engine at index 1;
        // line spacing is never changed here.
        switch (cmbRollPresets.SelectedIndex)
        {
            case 0: // 80mm Standard Thermal
                numCharsPerLine.Value = 48;
                numPrintWidthDots.Value = 576;
                cmbDriverMode.SelectedIndex = 1;
                break;
            case 1: // 58mm Compact Thermal
                numCharsPerLine.Value = 32;
                numPrintWidthDots.Value = 384;
                cmbDriverMode.SelectedIndex = 1;
                break;
            case 2: // 76mm Dot Matrix TM-U220
                numCharsPerLine.Value = 40;
                numPrintWidthDots.Value = 400;
                cmbDriverMode.SelectedIndex = 3;
                break;
            case 3: // A4
                numCharsPerLine.Value = 80;
                numPrintWidthDots.Value = 800;
                cmbDriverMode.SelectedIndex = 2;
                break;
            case 4: // A5
                numCharsPerLine.Value = 64;
                numPrintWidthDots.Value = 640;
                cmbDriverMode.SelectedIndex = 2;
                break;
        }
    }

    private void SelectPresetByValues(string layoutMode, int chars, int dots)
    {
        // Tests run in order and the first match wins: the stored mode name selects its preset,
        // but the number tests let matching values pick a roll even when the name differs.
        // Example: mode Custom with 48 columns and 576 dots selects the 80mm preset, and any 40
        // columns selects the dot matrix roll whatever the dots. A4 and A5 are chosen only by
        // name, and everything else lands on custom.
        if (layoutMode.Equals("Roll80", StringComparison.OrdinalIgnoreCase) || (chars == 48 && dots == 576))
            cmbRollPresets.SelectedIndex = 0;
        else if (layoutMode.Equals("Roll58", StringComparison.OrdinalIgnoreCase) || (chars == 32 && dots == 384))
            cmbRollPresets.SelectedIndex = 1;
        else if (layoutMode.Equals("Roll76", StringComparison.OrdinalIgnoreCase) || chars == 40)
            cmbRollPresets.SelectedIndex = 2;
        else if (layoutMode.Equals("A4", StringComparison.OrdinalIgnoreCase))
            cmbRollPresets.SelectedIndex = 3;
        else if (layoutMode.Equals("A5", StringComparison.OrdinalIgnoreCase))
            cmbRollPresets.SelectedIndex = 4;
        else
            cmbRollPresets.SelectedIndex = 5; // Custom
    }

    /// <summary>
    /// Posts an empty request to the bridge's test route. A non-success reply shows the bridge's
    /// response text; any exception, including the 5-second timeout, is reported as the bridge
    /// being unreachable.
    /// </summary>
    private async Task HandlePrintTest()
    {
        lblStatusMsg.Text = "Sending test receipt to printer...";
        try
        {
            var res = await httpClient.PostAsync("http://127.0.0.1:17890/print/test", null);
            if (res.IsSuccessStatusCode)
            {
                lblStatusMsg.Text = "Test printed successfully.";
                MessageBox.Show("Test receipt with width ruler sent to printer!\nCheck that the calibration ruler fits your paper width without wrapping.", "Test Printed", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                string err = await res.Content.ReadAsStringAsync();
                lblStatusMsg.Text = $"Print error: {res.StatusCode}";
                MessageBox.Show("Printer responded with error: " + err, "Print Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            lblStatusMsg.Text = "Cannot reach printer bridge.";
            MessageBox.Show("Could not connect to CYLATOR Terminal Bridge on http://127.0.0.1:17890.\nEnsure the service is started.\n\nError: " + ex.Message, "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Rebuilds the printer list first so the stored name can be matched against installed
    /// printers. It runs from the constructor and after the layout JSON editor closes with OK, and
    /// overwrites unsaved changes on every page.
    /// </summary>
    private void LoadSettingsIntoUI()
    {
        PopulatePrinters();
        var settings = configManager.LoadSettings();

        if (!string.IsNullOrWhiteSpace(settings.PrinterName) && cmbPrinters.Items.Contains(settings.PrinterName))
            cmbPrinters.SelectedItem = settings.PrinterName;
        else cmbPrinters.SelectedIndex = 0;

        // NumericUpDown throws when Value is set outside its range, so stored numbers are clamped
        // first: 10 columns load as 20 and 1200 dots as 1000.
        numCharsPerLine.Value = Math.Clamp(settings.CharsPerLine, (int)numCharsPerLine.Minimum, (int)numCharsPerLine.Maximum);
        numPrintWidthDots.Value = Math.Clamp(settings.PrintWidthDots, (int)numPrintWidthDots.Minimum, (int)numPrintWidthDots.Maximum);
        numLineSpacingDots.Value = Math.Clamp(settings.LineSpacingDots, (int)numLineSpacingDots.Minimum, (int)numLineSpacingDots.Maximum);

        // Selecting a preset raises SelectedIndexChanged. For presets 0 to 4,
        // HandleRollPresetChanged then overwrites the columns and dot width that were set just
        // above, and sets the preset's engine, which the stored engine below replaces. Only Custom
        // keeps the stored numbers. The event fires only when the index actually changes, so a
        // reload that lands on the same preset keeps the loaded values.
        SelectPresetByValues(settings.LayoutMode ?? "Auto", settings.CharsPerLine, settings.PrintWidthDots);

        // Matching is done on the uppercased text, so any casing works; null or an unrecognized
        // value selects Auto at index 0. Example: the saved EscPos becomes ESCPOS and selects
        // index 1.
        switch (settings.DriverMode?.ToUpperInvariant())
        {
            case "ESCPOS":
            case "THERMAL": cmbDriverMode.SelectedIndex = 1; break;
            case "WINDOWSDRIVER":
            case "GDI":
            case "INKJET":
            case "LASER": cmbDriverMode.SelectedIndex = 2; break;
            case "DOTMATRIX":
            case "ESCP": cmbDriverMode.SelectedIndex = 3; break;
            default: cmbDriverMode.SelectedIndex = 0; break;
        }

        chkShowLogo.Checked = settings.ShowLogo;
        chkShowBranchName.Checked = settings.ShowBranchName;
        chkShowBranchAddress.Checked = settings.ShowBranchAddress;
        chkShowBranchPhone.Checked = settings.ShowBranchPhone;
        chkShowBarcode.Checked = settings.ShowBarcode;
        chkShowSalesman.Checked = settings.ShowSalesman;
        chkShowCashier.Checked = settings.ShowCashier;
        chkShowLineNumbers.Checked = settings.ShowLineNumbers;
        chkShowWalkIn.Checked = settings.ShowWalkInCustomer;
        chkCompact.Checked = settings.CompactLineSpacing;

        // IndexOf compares items with the stored text; a missing or unmatched value selects
        // SUMMARY at index 0.
        int discountIndex = cmbDiscount.Items.IndexOf(settings.DiscountDisplay);
        cmbDiscount.SelectedIndex = discountIndex >= 0 ? discountIndex : 0;
        txtFooter.Text = settings.FooterText;

        txtRecoveryKey.Text = settings.RegistrationKey;
        // Cleared first so a reload does not append the stored origins a second time.
        lstOrigins.Items.Clear();
        foreach (var o in settings.AllowedOrigins) lstOrigins.Items.Add(o);
    }

    private void SaveSettingsFromUI()
    {
        // Engine and preset indexes become the names LoadSettingsIntoUI reads back; engine index 0
        // is stored as Auto and preset index 5 as Custom.
        string driverMode = cmbDriverMode.SelectedIndex switch { 1 => "EscPos", 2 => "WindowsDriver", 3 => "DotMatrix", _ => "Auto" };
        string layoutMode = cmbRollPresets.SelectedIndex switch { 0 => "Roll80", 1 => "Roll58", 2 => "Roll76", 3 => "A4", 4 => "A5", _ => "Custom" };

        // A complete settings object is built from the controls, so every field is replaced on
        // save. Footer and key are trimmed, and the daemon address is a fixed value rather than
        // one taken from a control.
        var settings = new BridgeSettings
        {
            PrinterName = cmbPrinters.SelectedIndex > 0 ? (cmbPrinters.SelectedItem?.ToString() ?? "") : "",
            DriverMode = driverMode,
            LayoutMode = layoutMode,
            CharsPerLine = (int)numCharsPerLine.Value,
            PrintWidthDots = (int)numPrintWidthDots.Value,
            LineSpacingDots = (int)numLineSpacingDots.Value,
            ShowLogo = chkShowLogo.Checked,
            ShowBranchName = chkShowBranchName.Checked,
            ShowBranchAddress = chkShowBranchAddress.Checked,
            ShowBranchPhone = chkShowBranchPhone.Checked,
            ShowBarcode = chkShowBarcode.Checked,
            ShowSalesman = chkShowSalesman.Checked,
            ShowCashier = chkShowCashier.Checked,
            ShowLineNumbers = chkShowLineNumbers.Checked,
            ShowWalkInCustomer = chkShowWalkIn.Checked,
            CompactLineSpacing = chkCompact.Checked,
            DiscountDisplay = cmbDiscount.SelectedItem?.ToString() ?? "SUMMARY",
            FooterText = txtFooter.Text.Trim(),
            RegistrationKey = txtRecoveryKey.Text.Trim(),
            AllowedOrigins = lstOrigins.Items.Cast<string>().ToList(),
            WhatsAppServiceUrl = "http://127.0.0.1:3100"
        };

        try
        {
            // On failure only the error box appears and lblStatusMsg keeps its previous text.
            configManager.SaveSettings(settings);
            lblStatusMsg.Text = "Settings saved!";
            MessageBox.Show("CYLATOR configuration saved successfully!\nUpdated settings will apply to your next print or WhatsApp job.", "Settings Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to save settings: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void HandleEditRawJson()
    {
        // The dialog edits the file at the layout path; only an OK result reloads the controls,
        // and that reload replaces any unsaved changes made in this form.
        using (var dlg = new JsonEditorDialog(configManager.LayoutPath))
        {
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                LoadSettingsIntoUI();
                lblStatusMsg.Text = "Layout JSON updated.";
            }
        }
    }

    private void HandleOpenLivePreview()
    {
        try
        {
            // UseShellExecute hands the bridge's preview address to the default browser; the page
            // loads only if the bridge is running.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "http://127.0.0.1:17890/print/receipt/preview",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not open browser: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void HandleInstallOrUninstallService()
    {
        // Installs when the bridge service is not installed and otherwise offers to uninstall,
        // whatever its running state. After install the start call is not awaited and the status
        // refresh at the end runs straight away, so the 3-second timer shows the started state
        // later.
        if (WindowsServiceHelper.GetStatus() == BridgeServiceState.NotInstalled)
        {
            string path = configManager.BridgeExePath;
            // The file is checked before the helper is called, so a missing executable gets its
            // own message instead of the privileges one.
            if (!File.Exists(path))
            {
                MessageBox.Show($"Could not find '{path}'. Please verify the installation.", "File Missing", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            bool ok = WindowsServiceHelper.InstallService(path);
            if (ok)
            {
                MessageBox.Show("CYLATOR Terminal Bridge service installed successfully!", "Installed", MessageBoxButtons.OK, MessageBoxIcon.Information);
                _ = WindowsServiceHelper.StartServiceAsync();
            }
            else MessageBox.Show("Administrator privileges are required to install Windows Services.", "Permission Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else
        {
            if (MessageBox.Show("Are you sure you want to uninstall the CYLATOR Terminal Bridge Windows Service?", "Confirm Uninstall", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                WindowsServiceHelper.UninstallService();
                MessageBox.Show("Service uninstalled.", "Uninstalled", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        UpdateAllServiceStatuses();
    }

    private async Task CheckServiceHealthAsync()
    {
        // Queries the bridge and then the daemon in separate try blocks so a failure of one still
        // lets the other report. HTTP error statuses do not throw, so they are logged with their
        // code and body.
        txtDiagnostics.AppendText($"\n[{DateTime.Now:HH:mm:ss}] Querying service health...\n");
        try
        {
            var res = await httpClient.GetAsync("http://127.0.0.1:17890/health");
            string body = await res.Content.ReadAsStringAsync();
            txtDiagnostics.AppendText($"[17890 Bridge] HTTP {(int)res.StatusCode}: {body}\n");
        }
        catch (Exception ex) { txtDiagnostics.AppendText($"[17890 Bridge] Failed: {ex.Message}\n"); }

        try
        {
            var res = await httpClient.GetAsync("http://127.0.0.1:3100/health");
            string body = await res.Content.ReadAsStringAsync();
            txtDiagnostics.AppendText($"[3100 WhatsApp] HTTP {(int)res.StatusCode}: {body}\n");
        }
        catch (Exception ex) { txtDiagnostics.AppendText($"[3100 WhatsApp] Failed: {ex.Message}\n"); }
    }

    /// <summary>
    /// Fetches version.json from the configured base address and compares its version field with
    /// this assembly's. With manual false, as at startup, it speaks only when a newer version
    /// exists, and failures or an up-to-date result stay silent. Message boxes go through Invoke
    /// because the startup call runs off the UI thread.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual = false)
    {
        try
        {
            var res = await httpClient.GetAsync(System.Configuration.ConfigurationManager.AppSettings["UpdateServerBaseUrl"] + "/version.json");
            if (!res.IsSuccessStatusCode) { if (manual) this.Invoke(() => MessageBox.Show("Unable to reach CYLATOR update server.", "Update Check", MessageBoxButtons.OK, MessageBoxIcon.Warning)); return; }
            
            string json = await res.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            // A missing field or text that does not parse as a version ends the check with no
            // message, even for a manual check.
            if (doc.RootElement.TryGetProperty("version", out var v) && Version.TryParse(v.GetString() ?? "", out var remoteVer))
            {
                var currentVer = typeof(MainForm).Assembly.GetName().Version ?? new Version(1, 1, 3);
                if (remoteVer > new Version(currentVer.Major, currentVer.Minor, Math.Max(0, currentVer.Build)))
                {
                    this.Invoke(() =>
                    {
                        if (MessageBox.Show($"A new version of CYLATOR Terminal Bridge is available!\n\n" +
                                            $"Installed Version: v{currentVer}\n" +
                                            $"Latest Version: v{remoteVer}\n\n" +
                                            $"Would you like to open the Downloads page now to upgrade?",
                                            "New Version Available", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        {
                            // The download page address is the same configured base with .html
                            // appended, opened through the shell in the default browser.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.Configuration.ConfigurationManager.AppSettings["UpdateServerBaseUrl"] + ".html") { UseShellExecute = true });
                        }
                    });
                }
                else if (manual)
                {
                    this.Invoke(() => MessageBox.Show($"You are on the latest version of CYLATOR Terminal Bridge (v{currentVer}).", "Up to Date", MessageBoxButtons.OK, MessageBoxIcon.Information));
                }
            }
        }
        catch (Exception ex) { if (manual) this.Invoke(() => MessageBox.Show("Update check failed: " + ex.Message, "Update Check", MessageBoxButtons.OK, MessageBoxIcon.Error)); }
    }
}
