using System.Text.Json;

namespace CYLATOR.TerminalBridge.Manager;

/// <summary>
/// Edits the receipt layout template at the given path. A template that does not exist yet starts
/// from the default one that ships beside the bridge. OK saves only text that parses as JSON;
/// Cancel leaves the file untouched.
/// </summary>
public class JsonEditorDialog : Form
{
    private readonly string path;
    private readonly TextBox txtJson;

    public JsonEditorDialog(string path)
    {
        this.path = path;

        Text = "Edit Receipt Layout JSON - " + Path.GetFileName(path);
        Size = new Size(760, 620);
        MinimumSize = new Size(520, 400);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.25F, FontStyle.Regular);

        txtJson = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, AcceptsTab = true, Font = new Font("Consolas", 9.5F) };

        Panel pnlButtons = new Panel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(12, 8, 12, 8) };
        Button btnCancel = new Button { Text = "Cancel", Dock = DockStyle.Right, Width = 100, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
        Button btnSave = new Button { Text = "💾 Save", Dock = DockStyle.Right, Width = 100, FlatStyle = FlatStyle.Flat };
        btnSave.Click += (s, e) => SaveIfValid();
        pnlButtons.Controls.Add(btnSave);
        pnlButtons.Controls.Add(btnCancel);

        Controls.Add(txtJson);
        Controls.Add(pnlButtons);
        CancelButton = btnCancel;
        // Focus would otherwise select the whole template, and the first key typed would replace it.
        Shown += (s, e) => txtJson.Select(0, 0);

        string source = File.Exists(path) ? path : Path.Combine(AppContext.BaseDirectory, "receipt-layout-default.json");
        txtJson.Text = File.Exists(source) ? File.ReadAllText(source).Replace("\r\n", "\n").Replace("\n", Environment.NewLine) : "";
    }

    private void SaveIfValid()
    {
        try
        {
            using (JsonDocument.Parse(txtJson.Text)) { }
        }
        catch (JsonException ex)
        {
            MessageBox.Show("The layout is not valid JSON and was not saved:\n" + ex.Message, "Invalid JSON", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, txtJson.Text);
        DialogResult = DialogResult.OK;
    }
}
