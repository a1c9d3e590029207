/*
 * Gives the Manager's settings form a typed view of the bridge's JSON settings and writes the form
 * back. LoadSettings reads the install folder's file and then the data folder's file into one
 * flat, case-insensitive key table, so later keys overwrite earlier ones. It then copies the known
 * keys onto a BridgeSettings whose own defaults fill any gap. SaveSettings edits only the data
 * folder's file, in place, through a JsonNode tree, so keys the form does not own survive. Both
 * folders are fixed when the object is constructed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CYLATOR.TerminalBridge.Manager;

/// <summary>
/// Reads and writes the bridge's appsettings.terminal.json. The bridge loads the file beside its
/// executable and then the one in the data folder, whose keys win; the Manager saves only to the
/// data folder.
/// </summary>
public class ConfigManager
{
    private const string SettingsFileName = "appsettings.terminal.json";
    // The bridge's JSON configuration accepts comments and trailing commas, so the Manager does too.
    private static readonly JsonDocumentOptions ReadOptions = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>The install folder: the Manager's own folder, beside the services' executables and logs/.</summary>
    public string AppDirectory { get; }
    /// <summary>
    /// Only this folder is ever written; by default it is a subfolder of the common application
    /// data folder.
    /// </summary>
    private readonly string dataDirectory;

    public string BridgeExePath => Path.Combine(AppDirectory, "CYLATOR.TerminalBridge.exe");
    /// <summary>
    /// The receipt layout file lives in the data folder, not beside the executables.
    /// </summary>
    public string LayoutPath => Path.Combine(dataDirectory, "receipt-layout.terminal.json");

    /// <summary>
    /// This default data folder is the same common application data subfolder that the security
    /// service uses for its identity file when TerminalSecurity:IdentityPath is unset.
    /// </summary>
    public ConfigManager()
        : this(AppContext.BaseDirectory, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CYLATOR Terminal Bridge"))
    {
    }

    /// <summary>
    /// Passing both folders lets callers point the Manager at other locations; neither path is
    /// checked for existence here.
    /// </summary>
    public ConfigManager(string appDirectory, string dataDirectory)
    {
        AppDirectory = appDirectory;
        this.dataDirectory = dataDirectory;
    }

    public BridgeSettings LoadSettings()
    {
        // Flattened the way the bridge's configuration sees it: "Section:Key", arrays as
        // "Key:0", names without regard to case, the data folder's values over the install
        // folder's.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The order matters: the data folder's file is read second, so its values overwrite the
        // install folder's in the shared dictionary. A missing file is skipped, while a malformed
        // one makes JsonDocument.Parse throw and no settings are returned.
        foreach (string path in new[] { Path.Combine(AppDirectory, SettingsFileName), Path.Combine(dataDirectory, SettingsFileName) })
        {
            if (!File.Exists(path)) continue;
            using var doc = JsonDocument.Parse(File.ReadAllText(path), ReadOptions);
            Flatten(doc.RootElement, "", values);
        }

        var s = new BridgeSettings();
        // Each helper falls back to the BridgeSettings default when the key is absent or
        // unparsable. For example, a CharsPerLine of "abc" or "42.5" fails int.TryParse and keeps
        // the default, while "42" gives 42. bool.TryParse accepts True, true or FALSE, but not 1
        // or yes.
        string Text(string key, string fallback) => values.TryGetValue(key, out var v) ? v : fallback;
        int Number(string key, int fallback) => int.TryParse(Text(key, ""), out int n) ? n : fallback;
        bool Flag(string key, bool fallback) => bool.TryParse(Text(key, ""), out bool b) ? b : fallback;

        s.PrinterName = Text("Printing:PrinterName", s.PrinterName);
        s.DriverMode = Text("Printing:DriverMode", s.DriverMode);
        s.LayoutMode = Text("Printing:LayoutMode", s.LayoutMode);
        s.CharsPerLine = Number("Printing:CharsPerLine", s.CharsPerLine);
        s.PrintWidthDots = Number("Printing:PrintWidthDots", s.PrintWidthDots);
        s.LineSpacingDots = Number("Printing:LineSpacingDots", s.LineSpacingDots);

        s.ShowLogo = Flag("Layout:ShowLogo", s.ShowLogo);
        s.ShowBranchName = Flag("Layout:ShowBranchName", s.ShowBranchName);
        s.ShowBranchAddress = Flag("Layout:ShowBranchAddress", s.ShowBranchAddress);
        s.ShowBranchPhone = Flag("Layout:ShowBranchPhone", s.ShowBranchPhone);
        s.ShowBarcode = Flag("Layout:ShowBarcode", s.ShowBarcode);
        s.ShowSalesman = Flag("Layout:ShowSalesman", s.ShowSalesman);
        s.ShowCashier = Flag("Layout:ShowCashier", s.ShowCashier);
        s.ShowLineNumbers = Flag("Layout:ShowLineNumbers", s.ShowLineNumbers);
        s.ShowWalkInCustomer = Flag("Layout:ShowWalkInCustomer", s.ShowWalkInCustomer);
        s.CompactLineSpacing = Flag("Layout:CompactLineSpacing", s.CompactLineSpacing);
        s.DiscountDisplay = Text("Layout:DiscountDisplay", s.DiscountDisplay);
        s.FooterText = Text("Layout:FooterText", s.FooterText);

        s.RegistrationKey = Text("TerminalSecurity:RegistrationKey", s.RegistrationKey);
        // A JSON array flattens to the indexes 0, 1, 2...; blank entries are skipped, as the bridge does.
        for (int i = 0; values.TryGetValue("TerminalSecurity:AllowedOrigins:" + i, out var origin); i++)
            if (!string.IsNullOrWhiteSpace(origin)) s.AllowedOrigins.Add(origin);
        s.WhatsAppServiceUrl = Text("WhatsApp:ServiceUrl", s.WhatsAppServiceUrl);
        return s;
    }

    /// <summary>
    /// Rewrites the data folder's file with the form's values under the bridge's keys. Every other
    /// key in that file, such as TerminalSecurity:AuthorizationPublicKey or ExtraAllowedOrigins,
    /// is kept as it was.
    /// </summary>
    public void SaveSettings(BridgeSettings settings)
    {
        // Only the data folder is created and written; the install folder's file is never touched.
        Directory.CreateDirectory(dataDirectory);
        string path = Path.Combine(dataDirectory, SettingsFileName);
        // Case-insensitive names let an existing section spelled "printing" be found and reused as
        // "Printing" rather than duplicated.
        var nodeOptions = new JsonNodeOptions { PropertyNameCaseInsensitive = true };
        // The parser skips comments, so a rewritten file keeps its values but loses any comments
        // it held. A file whose root is not a JSON object makes AsObject throw before anything is
        // written.
        JsonObject root = File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path), nodeOptions, ReadOptions)!.AsObject()
            : new JsonObject(nodeOptions);

        JsonObject printing = Section(root, "Printing");
        printing["PrinterName"] = settings.PrinterName;
        printing["DriverMode"] = settings.DriverMode;
        printing["LayoutMode"] = settings.LayoutMode;
        printing["CharsPerLine"] = settings.CharsPerLine;
        printing["PrintWidthDots"] = settings.PrintWidthDots;
        printing["LineSpacingDots"] = settings.LineSpacingDots;

        JsonObject layout = Section(root, "Layout");
        layout["ShowLogo"] = settings.ShowLogo;
        layout["ShowBranchName"] = settings.ShowBranchName;
        layout["ShowBranchAddress"] = settings.ShowBranchAddress;
        layout["ShowBranchPhone"] = settings.ShowBranchPhone;
        layout["ShowBarcode"] = settings.ShowBarcode;
        layout["ShowSalesman"] = settings.ShowSalesman;
        layout["ShowCashier"] = settings.ShowCashier;
        layout["ShowLineNumbers"] = settings.ShowLineNumbers;
        layout["ShowWalkInCustomer"] = settings.ShowWalkInCustomer;
        layout["CompactLineSpacing"] = settings.CompactLineSpacing;
        layout["DiscountDisplay"] = settings.DiscountDisplay;
        layout["FooterText"] = settings.FooterText;

        JsonObject security = Section(root, "TerminalSecurity");
        // The origin list is replaced as a whole, so an origin removed in the form disappears from
        // this file. The casts to JsonNode? select the JsonArray constructor that takes nodes.
        security["AllowedOrigins"] = new JsonArray(settings.AllowedOrigins.Select(o => (JsonNode?)JsonValue.Create(o)).ToArray());
        security["RegistrationKey"] = settings.RegistrationKey;

        Section(root, "WhatsApp")["ServiceUrl"] = settings.WhatsAppServiceUrl;

        // The file is written in a single call, after every section is set, so an exception
        // earlier in the method leaves the old file as it was.
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Returns the object already stored under the name, or stores a new one there; a value of
    /// another kind under that name, such as a string, is replaced. Passing root.Options keeps name
    /// matching case-insensitive inside new sections.
    /// </summary>
    private static JsonObject Section(JsonObject root, string name)
    {
        if (root[name] is JsonObject section) return section;
        section = new JsonObject(root.Options);
        root[name] = section;
        return section;
    }

    /// <summary>
    /// Recurses down to leaf values and stores each one under its colon path. For
    /// {"TerminalSecurity":{"AllowedOrigins":["a","b"]}} it stores
    /// TerminalSecurity:AllowedOrigins:0 = a and TerminalSecurity:AllowedOrigins:1 = b. Strings are
    /// stored without quotes; numbers and booleans keep a text form that the TryParse helpers read.
    /// </summary>
    private static void Flatten(JsonElement element, string prefix, Dictionary<string, string> values)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var p in element.EnumerateObject()) Flatten(p.Value, prefix.Length == 0 ? p.Name : prefix + ":" + p.Name, values);
                break;
            case JsonValueKind.Array:
                int i = 0;
                foreach (var item in element.EnumerateArray()) Flatten(item, prefix + ":" + i++, values);
                break;
            default:
                values[prefix] = element.ValueKind == JsonValueKind.String ? element.GetString()! : element.ToString();
                break;
        }
    }
}
