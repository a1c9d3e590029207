/*
 * End-to-end printing tests. Each one starts the bridge pointed at a named queue, posts a receipt
 * or the test page, and inspects the bytes captured for that queue. The thermal, dot-matrix and
 * laser queues cover the three output paths. Further tests cover layout settings, the width ruler,
 * an unknown printer and the health endpoint's origin check.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;

public class PrintingTests
{
    /// <summary>
    /// Each name is also the capture folder that CaptureJob watches for that queue.
    /// </summary>
    private const string Thermal = "CYLATOR-Thermal-80mm", LaserJet = "HP-LaserJet-Receipt", DotMatrix = "Epson-TM-U220";

    // The shape of the Manager's own test receipt.
    private static object Receipt(bool walkIn = false) => new
    {
        companyDescription = "CYLATOR DEMO STORE",
        branchName = "Main Branch",
        receiptTitle = "TEST RECEIPT",
        billNumber = "B-1001",
        customerName = walkIn ? "Walk-In" : "Test Customer",
        isWalkInCustomer = walkIn,
        cashierName = "Anne",
        grossAmount = 1550m,
        discountAmount = 50m,
        netAmount = 1500m,
        paidAmount = 1500m,
        items = new[]
        {
            new { name = "Sample Product 1", barcode = "479000100001", qty = 1m, unitPrice = 1000m, discountAmount = 50m, lineNetAmount = 950m },
            new { name = "Sample Product 2", barcode = "479000100002", qty = 2m, unitPrice = 275m, discountAmount = 0m, lineNetAmount = 550m }
        },
        payments = new[] { new { methodName = "Cash", amount = 1500m } }
    };

    private static async Task<string> Print(string queue, params (string, string?)[] settings)
    {
        using var bridge = BridgeHost.Start([("Printing:PrinterName", queue), .. settings]);
        var client = bridge.CreateClient();
        byte[] job = await BridgeHost.CaptureJob(queue, async () =>
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/print/receipt", Receipt())).StatusCode));
        // Latin1 maps each byte to one char, so control bytes come back unchanged for the string
        // assertions.
        return Encoding.Latin1.GetString(job);
    }

    [Fact]
    public async Task ThermalPrinterGetsEscPosBytesFromTheTemplate()
    {
        string job = await Print(Thermal);
        // The thermal job opens with the ESC/POS initialize command and ends with the paper cut
        // command.
        Assert.StartsWith("\x1b@", job);
        Assert.Contains("Sample Product 1", job);
        // The thermal path prints 1500.00 without a thousands separator; the net is 950 + 550 from
        // the two items.
        Assert.Matches(@"NET AMOUNT: +1500\.00", job);
        Assert.Contains("Cashier:", job);
        Assert.EndsWith("\x1dV\0", job);
    }

    [Fact]
    public async Task DotMatrixPrinterGetsTextCommands()
    {
        string job = await Print(DotMatrix);
        Assert.Contains("Sample Product 2", job);
        // The dot-matrix path formats 1,500.00 with a separator and ends each line with CR LF.
        Assert.Matches(@"NET AMOUNT: +1,500\.00\r\n", job);
        Assert.EndsWith("\x1bi", job);
    }

    [Fact]
    public async Task LaserPrinterGetsADriverPageWithTheReceipt()
    {
        // The Manager saves a roll preset as the layout mode, which the driver engine draws as a roll.
        string job = await Print(LaserJet, ("Printing:LayoutMode", "Roll80"));
        // The driver path produces PostScript. Ghostscript's txtwrite device turns it back into
        // text so the receipt content can be checked.
        Assert.StartsWith("%!PS", job);
        string file = Path.GetTempFileName();
        File.WriteAllText(file, job, Encoding.Latin1);
        using var gs = Process.Start(new ProcessStartInfo("gs", $"-q -dNOPAUSE -dBATCH -sDEVICE=txtwrite -sOutputFile=- {file}") { RedirectStandardOutput = true })!;
        string text = await gs.StandardOutput.ReadToEndAsync();
        await gs.WaitForExitAsync();
        Assert.Contains("Sample Product 1", text);
        Assert.Contains("1,500.00", text);
    }

    [Fact]
    public async Task SavedLayoutSettingsChangeTheNextPrint()
    {
        // Each layout key passed here changes one visible part of the thermal job.
        string job = await Print(Thermal, ("Layout:ShowCashier", "false"), ("Layout:ShowLineNumbers", "true"), ("Layout:CompactLineSpacing", "true"), ("Layout:FooterText", "Come again"));
        Assert.DoesNotContain("Cashier:", job);
        // With line numbers on, the second item's row starts with its number 2, followed by qty 2,
        // the unit price 275.00 and the line total 550.00.
        Assert.Matches(@"2 +2 +275\.00 +550\.00\n", job);
        // Compact spacing emits one line-spacing command value and never the other.
        Assert.Contains("\x1b\x33\x1a", job, StringComparison.Ordinal);
        Assert.DoesNotContain("\x1b\x33\x1e", job, StringComparison.Ordinal);
        Assert.Contains("Come again", job);
    }

    [Fact]
    public async Task TestPrintShowsTheConfiguredRuler()
    {
        using var bridge = BridgeHost.Start(("Printing:PrinterName", Thermal), ("Printing:CharsPerLine", "42"));
        var client = bridge.CreateClient();
        string job = Encoding.Latin1.GetString(await BridgeHost.CaptureJob(Thermal, async () =>
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/print/test", null)).StatusCode)));
        Assert.Contains("PRINTER WIDTH TEST", job);
        Assert.Contains("Configured: 42 chars / 576 dots", job);
        // The ruler marks every fifth column with + and every tenth with its tens digit. At 42
        // chars it is four 10-character groups plus two dots.
        Assert.Contains("....+....1....+....2....+....3....+....4..\n", job);
        Assert.Contains("SAMPLE STORE", job);

        // A malformed JSON body is rejected with 400, while the request above with no body prints
        // normally.
        var invalid = new StringContent("{", Encoding.UTF8, "application/json");
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/print/test", invalid)).StatusCode);
    }

    [Fact]
    public async Task UnknownPrinterFailsAfterTheDriverFallback()
    {
        using var bridge = BridgeHost.Start(("Printing:PrinterName", "No-Such-Printer"));
        var response = await bridge.CreateClient().PostAsJsonAsync("/print/receipt", Receipt());
        // The name matches no queue, so once the driver fallback also fails, the request ends in
        // 500 with this message.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("could not send the receipt", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task HealthReportsThePrinterAndRejectsForeignOrigins()
    {
        // Origin patterns are given as an indexed array key; the wildcard pattern admits
        // subdomains of its host.
        using var bridge = BridgeHost.Start(("Printing:PrinterName", Thermal), ("Printing:CharsPerLine", "32"), ("TerminalSecurity:AllowedOrigins:0", "https://*.shop.example"));
        var client = bridge.CreateClient();
        string health = await client.GetStringAsync("/health");
        Assert.Contains($"\"defaultPrinter\":\"{Thermal}\"", health);
        Assert.Contains("\"charsPerLine\":32", health);

        var allowed = new HttpRequestMessage(HttpMethod.Get, "/health") { Headers = { { "Origin", "https://pos.shop.example" } } };
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(allowed)).StatusCode);
        var foreign = new HttpRequestMessage(HttpMethod.Get, "/health") { Headers = { { "Origin", "https://other.example" } } };
        // An origin that matches no pattern gets 403, even on the health endpoint.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(foreign)).StatusCode);
    }
}
