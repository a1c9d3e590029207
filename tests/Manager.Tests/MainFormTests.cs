/*
 * Checks that MainForm, when opened, selects the saved print engine and the matching roll preset
 * in its combo boxes. The test saves settings into the shared data folder under
 * CommonApplicationData, builds the form, finds each box by its items, and puts back the folder's
 * previous file afterwards.
 */
using CYLATOR.TerminalBridge.Manager;
using System.Windows.Forms;

namespace Manager.Tests;

public class MainFormTests
{
    /// <summary>
    /// Walks the control tree recursively, each parent before its children, so combo boxes nested
    /// in panels are found.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void OpensWithTheSavedEngineBesideARollPreset()
    {
        // The data folder that the Manager reads; what was there before is put back.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CYLATOR Terminal Bridge");
        string file = Path.Combine(Directory.CreateDirectory(folder).FullName, "appsettings.terminal.json");
        string? kept = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            // WindowsDriver should show as the GDI engine label, and Roll80 as the 80mm preset.
            new ConfigManager(AppContext.BaseDirectory, folder).SaveSettings(new BridgeSettings { DriverMode = "WindowsDriver", LayoutMode = "Roll80" });
            using var form = new MainForm();
            var engine = All(form).OfType<ComboBox>().Single(box => box.Items.Contains("Windows GDI Driver (Inkjet, Laser, A4/A5, PDF)"));
            Assert.Equal("Windows GDI Driver (Inkjet, Laser, A4/A5, PDF)", engine.SelectedItem);
            // The preset box is picked out as the only combo box with exactly six items.
            Assert.Equal("80mm Standard Thermal Roll (48 cols, 576 dots)", All(form).OfType<ComboBox>().Single(box => box.Items.Count == 6).SelectedItem);
        }
        finally
        {
            // If there was no file before, the one written here is deleted; otherwise the old text
            // is written back.
            if (kept is null) File.Delete(file);
            else File.WriteAllText(file, kept);
        }
    }
}
