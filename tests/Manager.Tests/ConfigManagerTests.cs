/*
 * Checks how ConfigManager moves BridgeSettings through appsettings.terminal.json, given an
 * install folder and a data folder. Saving writes into the data folder's file and merges into what
 * is there: sections are matched regardless of case, unknown keys and key order are kept, and
 * arrays are replaced whole. Loading accepts comments, matches keys regardless of case, layers the
 * data folder over the install folder over built-in defaults, merges arrays by index and drops
 * blank entries.
 */
using System.Text.Json.Nodes;
using CYLATOR.TerminalBridge.Manager;

namespace Manager.Tests;

public sealed class ConfigManagerTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance; Dispose deletes it with everything under it.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "manager-tests-" + Guid.NewGuid());
    /// <summary>
    /// The folder is created on every access, so tests can write into it before the manager exists.
    /// </summary>
    private string AppDir => Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
    private string DataDir => Directory.CreateDirectory(Path.Combine(root, "data")).FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public void SaveWritesTheBridgeKeysKeepsOtherKeysAndLoadsBack()
    {
        // A file written by hand, with a lower-case section that the save must reuse, not repeat.
        File.WriteAllText(Path.Combine(DataDir, "appsettings.terminal.json"), """
            {
              // comments are allowed, as in the bridge's configuration
              "printing": { "PrinterName": "Old", "PaperCut": true },
              "TerminalSecurity": { "AuthorizationPublicKey": "PUBKEY", "ExtraAllowedOrigins": [ "https://extra.example" ], "AllowedOrigins": [ "https://a", "https://b", "https://c" ] },
              "Logging": { "LogLevel": { "Default": "Warning" } }
            }
            """);
        var manager = new ConfigManager(AppDir, DataDir);
        var saved = new BridgeSettings
        {
            PrinterName = "Receipt80", DriverMode = "EscPos", LayoutMode = "Roll58", CharsPerLine = 32, PrintWidthDots = 384, LineSpacingDots = 24,
            ShowLogo = false, ShowLineNumbers = true, DiscountDisplay = "ITEMIZED", FooterText = "Thanks",
            RegistrationKey = "KEY-1", AllowedOrigins = new List<string> { "https://pos.example" }, WhatsAppServiceUrl = "http://127.0.0.1:3100"
        };

        manager.SaveSettings(saved);

        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(DataDir, "appsettings.terminal.json")))!.AsObject();
        // The existing sections keep their places and the lower-case "printing" is reused rather
        // than duplicated as "Printing"; new Layout and WhatsApp sections go at the end.
        Assert.Equal(new[] { "printing", "TerminalSecurity", "Logging", "Layout", "WhatsApp" }, json.Select(p => p.Key));
        Assert.Equal("Receipt80", (string?)json["printing"]!["PrinterName"]);
        // PaperCut is not a BridgeSettings field, yet it survives the save.
        Assert.True((bool)json["printing"]!["PaperCut"]!);
        Assert.Equal("EscPos", (string?)json["printing"]!["DriverMode"]);
        Assert.Equal(32, (int)json["printing"]!["CharsPerLine"]!);
        Assert.Equal(24, (int)json["printing"]!["LineSpacingDots"]!);
        Assert.False((bool)json["Layout"]!["ShowLogo"]!);
        Assert.Equal("ITEMIZED", (string?)json["Layout"]!["DiscountDisplay"]);
        Assert.Equal("PUBKEY", (string?)json["TerminalSecurity"]!["AuthorizationPublicKey"]);
        // ExtraAllowedOrigins is left as it was, while AllowedOrigins is replaced whole: three
        // entries become one.
        Assert.Equal("https://extra.example", (string?)json["TerminalSecurity"]!["ExtraAllowedOrigins"]![0]);
        Assert.Equal(new[] { "https://pos.example" }, json["TerminalSecurity"]!["AllowedOrigins"]!.AsArray().Select(n => (string?)n));
        Assert.Equal("KEY-1", (string?)json["TerminalSecurity"]!["RegistrationKey"]);
        Assert.Equal("http://127.0.0.1:3100", (string?)json["WhatsApp"]!["ServiceUrl"]);
        Assert.Equal("Warning", (string?)json["Logging"]!["LogLevel"]!["Default"]);

        var loaded = manager.LoadSettings();
        // Strict equivalence means every property loaded back equals the saved value.
        Assert.Equivalent(saved, loaded, strict: true);
    }

    [Fact]
    public void LoadReadsTheDataFolderOverTheInstallFolderThenDefaults()
    {
        File.WriteAllText(Path.Combine(AppDir, "appsettings.terminal.json"), """
            { "Printing": { "PrinterName": "Shipped", "CharsPerLine": 42, "DriverMode": "GDI" },
              "TerminalSecurity": { "AllowedOrigins": [ "https://one", "https://two" ] } }
            """);
        // The data folder's file uses lower-case keys and sets only some values.
        File.WriteAllText(Path.Combine(DataDir, "appsettings.terminal.json"), """
            { "printing": { "printername": "Saved" }, "Layout": { "ShowBarcode": false },
              "TerminalSecurity": { "AllowedOrigins": [ "https://mine", " " ] } }
            """);

        var s = new ConfigManager(AppDir, DataDir).LoadSettings();

        Assert.Equal("Saved", s.PrinterName);
        // 42 and GDI come from the install folder, since the data folder does not set them.
        Assert.Equal(42, s.CharsPerLine);
        Assert.Equal("GDI", s.DriverMode);
        Assert.False(s.ShowBarcode);
        // Arrays merge by index as in the bridge's configuration; blank entries are skipped.
        Assert.Equal(new[] { "https://mine" }, s.AllowedOrigins);
        // Neither file sets these, so they are the built-in defaults.
        Assert.Equal(576, s.PrintWidthDots);
        Assert.Equal(30, s.LineSpacingDots);
        Assert.True(s.ShowLogo);
        Assert.Equal("SUMMARY", s.DiscountDisplay);
        Assert.Equal("Auto", s.LayoutMode);
        Assert.Equal("http://127.0.0.1:3100", s.WhatsAppServiceUrl);
    }
}
