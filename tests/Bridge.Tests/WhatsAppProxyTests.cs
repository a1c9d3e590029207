/*
 * Runs the WhatsApp daemon as a Node child process next to a bridge host, to check that a receipt
 * posted to the bridge arrives in the daemon's outbox as a PDF. The first test picks a free port,
 * starts node with a temp data folder, polls the bridge's status until READY, then reads the
 * outbox message and extracts the PDF's text with pdftotext. The second test points the bridge at
 * an address with no daemon and expects it to read as disconnected.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;

public class WhatsAppProxyTests
{
    /// <summary>
    /// Resolved from the test binaries folder, so it depends on where the build output lies
    /// relative to the daemon's folder.
    /// </summary>
    private static readonly string Daemon = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../003_WhatsAppService/whatsapp-service"));

    [Fact]
    public async Task ReceiptGoesThroughTheDaemonAsAPdf()
    {
        // Port 0 lets the OS choose a free port; the listener stops at once so node can bind it,
        // which leaves a short window for another process to take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        string data = Directory.CreateTempSubdirectory("wa-bridge-").FullName;
        var start = new ProcessStartInfo("node", "src/server.js") { WorkingDirectory = Daemon };
        start.Environment["PORT"] = port.ToString();
        start.Environment["WA_DATA_PATH"] = data;
        start.Environment["WA_STUB_PAIR_DELAY_MS"] = "200";
        using var node = Process.Start(start)!;
        try
        {
            using var bridge = BridgeHost.Start(("WhatsApp:ServiceUrl", $"http://127.0.0.1:{port}/"), ("Layout:FooterText", "Sent by WhatsApp"));
            var client = bridge.CreateClient();
            string status = "";
            // Up to 100 polls 100 ms apart, about ten seconds, before READY is asserted.
            for (int attempt = 0; attempt < 100 && status != "READY"; attempt++)
            {
                await Task.Delay(100);
                status = (await client.GetFromJsonAsync<JsonElement>("/whatsapp/status")).GetProperty("status").GetString()!;
            }
            Assert.Equal("READY", status);

            var response = await client.PostAsJsonAsync("/whatsapp/send-receipt", new
            {
                to = "94771234567",
                receipt = new { billNumber = " B-9 ", items = new[] { new { name = "Green Tea", qty = 1m, unitPrice = 90m, lineNetAmount = 90m } }, payments = Array.Empty<object>() }
            });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Single() requires exactly one message in the outbox, so the send must produce one
            // file.
            var message = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(data, "outbox"), "*.json").Single())).RootElement;
            Assert.Equal("Receipt-B-9.pdf", message.GetProperty("filename").GetString());
            Assert.StartsWith("Thank you for your purchase", message.GetProperty("caption").GetString());
            var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", $"\"{Path.Combine(data, "outbox", message.GetProperty("file").GetString()!)}\" -") { RedirectStandardOutput = true })!;
            string text = await pdftotext.StandardOutput.ReadToEndAsync();
            Assert.Contains("Green Tea", text);
            Assert.Contains("Sent by WhatsApp", text);

            // A body with no "to" number is refused with 400.
            var missingNumber = await client.PostAsJsonAsync("/whatsapp/send-receipt", new { receipt = new { } });
            Assert.Equal(HttpStatusCode.BadRequest, missingNumber.StatusCode);
        }
        finally
        {
            // The daemon is killed and its data folder removed even when an assertion fails.
            node.Kill();
            Directory.Delete(data, true);
        }
    }

    [Fact]
    public async Task UnreachableDaemonReadsAsDisconnected()
    {
        using var bridge = BridgeHost.Start(("WhatsApp:ServiceUrl", "http://127.0.0.1:9"));
        var client = bridge.CreateClient();
        // Nothing answers at this URL: status reads DISCONNECTED, isReady is false and a session
        // restart fails with 500.
        var status = await client.GetFromJsonAsync<JsonElement>("/whatsapp/status");
        Assert.Equal("DISCONNECTED", status.GetProperty("status").GetString());
        Assert.False(status.GetProperty("isReady").GetBoolean());
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsync("/whatsapp/session/restart", null)).StatusCode);
    }
}
