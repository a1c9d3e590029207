/*
 * Runs a loopback-only HTTP bridge, optionally hosted as a Windows service, through which
 * permitted web origins print receipts and manage a terminal identity. Settings come from the
 * default ASP.NET Core sources plus two optional appsettings.terminal.json files. Handlers read
 * IConfiguration on each request, so reloaded values apply to the next call. Each request passes
 * an origin gate, then the CORS policy, then an endpoint. Print endpoints pick a printer through
 * GetConfiguredPrinter and hand receipts to UniversalPrinter, or for ESC/POS test prints to
 * EscPosReceiptBuilder and RawPrinter; terminal endpoints delegate to one shared
 * TerminalSecurityService and turn its exception types into 403, 400 or 500 responses.
 */
using CYLATOR.TerminalBridge;
using System.Drawing.Printing;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// Pinning the content root to the executable's folder makes the relative settings file below
// resolve there rather than against the process's current directory, which for a service need not
// be the install folder.
var options = new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
};

var builder = WebApplication.CreateBuilder(options);
// Optional, so a missing file is not an error; reloadOnChange lets edits to printer or origin
// settings take effect without restarting the service.
builder.Configuration.AddJsonFile("appsettings.terminal.json", optional: true, reloadOnChange: true);

var programDataSettings = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
    "CYLATOR Terminal Bridge",
    "appsettings.terminal.json");
// Added after the file beside the executable, so any key set here in the machine-wide application
// data folder overrides the same key there.
builder.Configuration.AddJsonFile(programDataSettings, optional: true, reloadOnChange: true);

builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "CYLATOR Terminal Bridge";
});

builder.WebHost.UseUrls("http://127.0.0.1:17890");
// Registered as a singleton, so every terminal endpoint shares one instance and whatever state it
// keeps for the life of the process.
builder.Services.AddSingleton<TerminalSecurityService>();

// Captured so the CORS predicate and the gate middleware both query the live configuration on each
// call, picking up reloaded origin lists.
var bridgeConfiguration = builder.Configuration;
builder.Services.AddCors(options =>
{
    options.AddPolicy("CYLATOR", policy =>
    {
        policy.AllowAnyHeader()
            .AllowAnyMethod()
            .SetIsOriginAllowed(origin => IsOriginAllowed(origin, bridgeConfiguration));
    });
});

var app = builder.Build();

// Runs before UseCors and answers a JSON 403 to any request whose Origin header is present but not
// allowed, so such a page reaches no endpoint at all. Requests with no Origin header pass through
// to the rest of the pipeline.
app.Use(async (context, next) =>
{
    var origin = context.Request.Headers.Origin.ToString();
    if (origin.Length > 0 && !IsOriginAllowed(origin, bridgeConfiguration))
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsJsonAsync(new
        {
            success = false,
            message = "This website is not allowed to use the CYLATOR Terminal Bridge."
        });
        return;
    }

    // A browser asking to call this loopback address from a page elsewhere sends an OPTIONS
    // preflight carrying Access-Control-Request-Private-Network: true and expects the matching
    // allow header in the reply.
    var isPrivateNetworkPreflight =
        HttpMethods.IsOptions(context.Request.Method) &&
        string.Equals(
            context.Request.Headers["Access-Control-Request-Private-Network"],
            "true",
            StringComparison.OrdinalIgnoreCase);
    if (isPrivateNetworkPreflight)
    {
        // Set before calling next so the header is already on the response when the CORS
        // middleware completes the preflight.
        context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
    }

    await next();
});

app.UseCors("CYLATOR");
app.MapReceiptPreview();

static IEnumerable<string> AllowedOrigins(IConfiguration configuration)
{
    foreach (var section in new[] { "TerminalSecurity:AllowedOrigins", "TerminalSecurity:ExtraAllowedOrigins" })
    {
        foreach (var child in configuration.GetSection(section).GetChildren())
        {
            var value = (child.Value ?? "").Trim().TrimEnd('/');
            if (value.Length > 0)
            {
                yield return value;
            }
        }
    }
}

app.MapWhatsAppEndpoints();

// Reports the printer and layout a print would use right now; defaultPrinter is an empty string
// when no printer can be found.
app.MapGet("/health", (IConfiguration configuration) =>
{
    var printerName = GetConfiguredPrinter(configuration);
    var printingConfig = GetPrintingConfig(configuration);
    return Results.Ok(new
    {
        success = true,
        service = "CYLATOR Print Bridge",
        displayName = "CYLATOR Terminal Bridge",
        version = "1.1.8",
        defaultPrinter = printerName,
        charsPerLine = printingConfig.CharsPerLine,
        printWidthDots = printingConfig.PrintWidthDots
    });
});

app.MapPost("/print/receipt", (
    ReceiptModel receipt,
    IConfiguration configuration,
    ILogger<EscPosReceiptBuilder> logger) =>
{
    try
    {
        if (receipt is null)
        {
            return Results.BadRequest(new
            {
                success = false,
                message = "Receipt data is required."
            });
        }

        var printerName = GetConfiguredPrinter(configuration);
        // An empty name here means neither configuration nor Windows supplied a printer.
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return Results.BadRequest(new
            {
                success = false,
                message = "No receipt printer is configured."
            });
        }

        receipt.ApplyLayoutSettings(configuration);
        var driverMode = configuration["Printing:DriverMode"] ?? "Auto";
        var layoutMode = configuration["Printing:LayoutMode"] ?? "Auto";
        // When these keys are absent the layout falls back to 48 characters per line and 576 dots
        // of print width.
        var charsPerLine = configuration.GetValue<int?>("Printing:CharsPerLine") ?? 48;
        var printWidthDots = configuration.GetValue<int?>("Printing:PrintWidthDots") ?? 576;
        var printed = UniversalPrinter.Print(printerName, receipt, driverMode, layoutMode, charsPerLine, printWidthDots, logger);
        // A false result becomes a 500 with a fixed title, while the exception path below logs the
        // error and uses the exception message as the title.
        if (!printed)
        {
            return Results.Problem(
                title: "Windows could not send the receipt to the default printer.",
                statusCode: 500);
        }

        return Results.Ok(new
        {
            success = true,
            message = "Receipt sent to printer successfully.",
            printerName = printerName
        });
    }
    catch (Exception ex)
    {
        logger.LogError(ex, "Failed to build or send the receipt to the printer.");

        return Results.Problem(
            title: ex.Message,
            statusCode: 500);
    }
});

// Prints a fixed sample receipt; an optional JSON body can supply store, customer and footer
// details that BuildSampleReceipt keeps.
app.MapPost("/print/test", async (
    HttpRequest request,
    IConfiguration configuration,
    ILogger<EscPosReceiptBuilder> logger) =>
{
    try
    {
        ReceiptModel? requestReceipt = null;
        // The body is read only for a JSON content type with a length other than zero, so an
        // unknown length still triggers a read. Malformed JSON returns 400 instead of reaching the
        // general 500 handler.
        if (request.HasJsonContentType() && request.ContentLength != 0)
        {
            try
            {
                requestReceipt = await request.ReadFromJsonAsync<ReceiptModel>();
            }
            catch (JsonException)
            {
                return Results.BadRequest(new
                {
                    success = false,
                    message = "Test print body is not valid JSON."
                });
            }
        }

        var printerName = GetConfiguredPrinter(configuration);
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return Results.BadRequest(new
            {
                success = false,
                message = "No receipt printer is configured."
            });
        }

        var printingConfig = GetPrintingConfig(configuration);
        var receipt = BuildSampleReceipt(requestReceipt);
        receipt.ApplyLayoutSettings(configuration);
        var driverMode = configuration["Printing:DriverMode"] ?? "Auto";
        var layoutMode = configuration["Printing:LayoutMode"] ?? "Auto";
        // The configured mode is resolved against the actual printer first, because the ESC/POS
        // route skips UniversalPrinter and sends test-print bytes straight to the printer through
        // RawPrinter.
        var resolvedDriverMode = UniversalPrinter.ResolveDriverMode(printerName, driverMode);

        bool printed;
        if (resolvedDriverMode.Equals("EscPos", StringComparison.OrdinalIgnoreCase))
        {
            var builder = new EscPosReceiptBuilder(logger);
            var rawBytes = builder.BuildTestPrint(receipt, printingConfig.CharsPerLine, printingConfig.PrintWidthDots);
            printed = RawPrinter.SendBytes(printerName, rawBytes);
        }
        else
        {
            // Any other mode prints the sample exactly as a real receipt would, with the
            // unresolved configured mode passed on.
            printed = UniversalPrinter.Print(
                printerName,
                receipt,
                driverMode,
                layoutMode,
                printingConfig.CharsPerLine,
                printingConfig.PrintWidthDots,
                logger);
        }

        if (!printed)
        {
            return Results.Problem(
                title: "Windows could not send the test receipt to the printer.",
                statusCode: 500);
        }

        return Results.Ok(new
        {
            success = true,
            message = "Test receipt sent to printer.",
            printerName = printerName,
            charsPerLine = printingConfig.CharsPerLine,
            printWidthDots = printingConfig.PrintWidthDots
        });
    }
    catch (Exception ex)
    {
        return Results.Problem(
            title: ex.Message,
            statusCode: 500);
    }
});

app.MapGet("/terminal/status", (TerminalSecurityService terminalSecurity) =>
{
    try
    {
        var status = terminalSecurity.GetStatus();
        return Results.Ok(status);
    }
    catch (Exception ex)
    {
        return Results.Problem(
            title: ex.Message,
            statusCode: 500);
    }
});

// An InvalidOperationException from the service is returned as a 400 carrying its message;
// anything else becomes a 500.
app.MapPost("/terminal/rename-challenge", (TerminalSecurityService terminalSecurity) =>
{
    try
    {
        var challenge = terminalSecurity.CreateRenameChallenge();
        return Results.Ok(challenge);
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new
        {
            success = false,
            message = ex.Message
        });
    }
    catch (Exception ex)
    {
        return Results.Problem(
            title: ex.Message,
            statusCode: 500);
    }
});

// Exception types map to responses: UnauthorizedAccessException gives 403,
// InvalidOperationException 400, CryptographicException a 500 with a prefixed title, and anything
// else a plain 500.
app.MapPost("/terminal/rename", (
    TerminalRenameRequest request,
    TerminalSecurityService terminalSecurity) =>
{
    try
    {
        var response = terminalSecurity.Rename(request);
        return Results.Ok(response);
    }
    catch (UnauthorizedAccessException ex)
    {
        return Results.Json(new
        {
            success = false,
            message = ex.Message
        }, statusCode: 403);
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new
        {
            success = false,
            message = ex.Message
        });
    }
    catch (CryptographicException ex)
    {
        return Results.Problem(
            title: "Terminal rename cryptographic validation failed: " + ex.Message,
            statusCode: 500);
    }
    catch (Exception ex)
    {
        return Results.Problem(
            title: ex.Message,
            statusCode: 500);
    }
});

app.MapPost("/terminal/registration-challenge", (TerminalSecurityService terminalSecurity) =>
{
    try
    {
        var challenge = terminalSecurity.CreateRegistrationChallenge();
        return Results.Ok(challenge);
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new
        {
            success = false,
            message = ex.Message
        });
    }
    catch (Exception ex)
    {
        return Results.Problem(
            title: ex.Message,
            statusCode: 500);
    }
});

// Uses the same exception-to-status mapping as the rename endpoint.
app.MapPost("/terminal/register", (
    TerminalRegistrationRequest request,
    TerminalSecurityService terminalSecurity) =>
{
    try
    {
        var response = terminalSecurity.Register(request);
        return Results.Ok(response);
    }
    catch (UnauthorizedAccessException ex)
    {
        return Results.Json(new
        {
            success = false,
            message = ex.Message
        }, statusCode: 403);
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new
        {
            success = false,
            message = ex.Message
        });
    }
    catch (CryptographicException ex)
    {
        return Results.Problem(
            title: "Terminal registration cryptographic validation failed: " + ex.Message,
            statusCode: 500);
    }
    catch (Exception ex)
    {
        return Results.Problem(
            title: ex.Message,
            statusCode: 500);
    }
});

// Maps InvalidOperationException to 400 and CryptographicException to a 500 titled as a failed
// identity check; this endpoint has no 403 branch.
app.MapPost("/terminal/proof", (
    TerminalProofRequest request,
    TerminalSecurityService terminalSecurity) =>
{
    try
    {
        var response = terminalSecurity.CreateProof(request);
        return Results.Ok(response);
    }
    catch (InvalidOperationException ex)
    {
        return Results.BadRequest(new
        {
            success = false,
            message = ex.Message
        });
    }
    catch (CryptographicException ex)
    {
        return Results.Problem(
            title: "Terminal identity could not be verified: " + ex.Message,
            statusCode: 500);
    }
    catch (Exception ex)
    {
        return Results.Problem(
            title: ex.Message,
            statusCode: 500);
    }
});

// Clears the terminal identity only when the caller presents the configured registration key.
app.MapPost("/terminal/reset", (
    TerminalResetRequest request,
    TerminalSecurityService terminalSecurity,
    IConfiguration configuration) =>
{
    try
    {
        // Both keys are trimmed so stray whitespace in the setting or the request does not cause a
        // mismatch.
        var configuredKey = configuration["TerminalSecurity:RegistrationKey"]?.Trim() ?? "";
        var providedKey = request.RegistrationKey?.Trim() ?? "";

        // Checked first because an empty provided key would otherwise equal an empty configured
        // key and pass; an unset key is reported as a server error instead.
        if (configuredKey.Length == 0)
        {
            return Results.Problem(
                title: "Terminal recovery security is not configured.",
                statusCode: 500);
        }

        if (!FixedTimeEquals(providedKey, configuredKey))
        {
            return Results.Json(new
            {
                success = false,
                message = "Invalid terminal recovery key."
            }, statusCode: 403);
        }

        terminalSecurity.Reset();

        return Results.Ok(new
        {
            success = true,
            message = "Terminal identity reset successfully."
        });
    }
    catch (Exception ex)
    {
        return Results.Problem(
            title: ex.Message,
            statusCode: 500);
    }
});

// Blocks until shutdown; the static local functions below are still callable above because local
// functions in top-level statements are in scope throughout.
app.Run();

static bool IsOriginAllowed(string origin, IConfiguration configuration)
{
    if (!Uri.TryCreate(origin, UriKind.Absolute, out var originUri))
    {
        return false;
    }

    foreach (var allowed in AllowedOrigins(configuration))
    {
        var wildcardMarker = allowed.IndexOf("://*.", StringComparison.Ordinal);
        if (wildcardMarker > 0)
        {
            var scheme = allowed[..wildcardMarker];
            var suffix = allowed[(wildcardMarker + 5)..];
            if (string.Equals(originUri.Scheme, scheme, StringComparison.OrdinalIgnoreCase)
                && originUri.IsDefaultPort
                && originUri.Host.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            continue;
        }

        if (Uri.TryCreate(allowed, UriKind.Absolute, out var allowedUri)
            && string.Equals(originUri.Scheme, allowedUri.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(originUri.Host, allowedUri.Host, StringComparison.OrdinalIgnoreCase)
            && originUri.Port == allowedUri.Port)
        {
            return true;
        }
    }

    return false;
}

// Each value is parsed on its own with the invariant culture and falls back alone to its default:
// "42" gives 42 characters per line, while a missing or non-numeric value such as "abc" gives 48;
// the width likewise defaults to 576 dots.
static (int CharsPerLine, int PrintWidthDots) GetPrintingConfig(IConfiguration configuration)
{
    var charsPerLine = int.TryParse(
        configuration["Printing:CharsPerLine"],
        NumberStyles.Integer,
        CultureInfo.InvariantCulture,
        out var parsedCharsPerLine)
        ? parsedCharsPerLine
        : 48;

    var printWidthDots = int.TryParse(
        configuration["Printing:PrintWidthDots"],
        NumberStyles.Integer,
        CultureInfo.InvariantCulture,
        out var parsedPrintWidthDots)
        ? parsedPrintWidthDots
        : 576;

    return (charsPerLine, printWidthDots);
}

// A configured Printing:PrinterName wins; otherwise a new PrinterSettings yields the Windows
// default printer. Any failure there returns an empty string, which the print endpoints report as
// no printer configured.
static string GetConfiguredPrinter(IConfiguration configuration)
{
    var configuredPrinter = configuration["Printing:PrinterName"]?.Trim();
    if (!string.IsNullOrWhiteSpace(configuredPrinter))
    {
        return configuredPrinter;
    }

    try
    {
        return new PrinterSettings().PrinterName?.Trim() ?? "";
    }
    catch
    {
        return "";
    }
}

// Only blank descriptive fields get sample values, so a caller's real store header still shows;
// title, document type, bill number, date, time, items, payments and totals are always replaced.
// Salesman defaults apply only when both code and name are blank.
static ReceiptModel BuildSampleReceipt(ReceiptModel? input)
{
    var receipt = input ?? new ReceiptModel();
    // Read once so the printed date and time come from the same instant.
    var sampleNow = DateTime.Now;

    if (string.IsNullOrWhiteSpace(receipt.CompanyDescription))
    {
        receipt.CompanyDescription = "SAMPLE STORE";
    }

    if (string.IsNullOrWhiteSpace(receipt.BranchName))
    {
        receipt.BranchName = "Main Branch";
    }

    if (string.IsNullOrWhiteSpace(receipt.BranchAddress))
    {
        receipt.BranchAddress = "No. 12, Main Street, Colombo 03";
    }

    if (string.IsNullOrWhiteSpace(receipt.BranchPhone))
    {
        receipt.BranchPhone = "011 234 5678";
    }

    if (string.IsNullOrWhiteSpace(receipt.CustomerName))
    {
        receipt.CustomerName = "Walk-In Customer";
        receipt.IsWalkInCustomer = true;
    }

    if (string.IsNullOrWhiteSpace(receipt.CashierName))
    {
        receipt.CashierName = "cashier";
    }

    if (string.IsNullOrWhiteSpace(receipt.SalesmanCode) && string.IsNullOrWhiteSpace(receipt.SalesmanName))
    {
        receipt.SalesmanCode = "S01";
        receipt.SalesmanName = "Sample Salesman";
    }

    if (string.IsNullOrWhiteSpace(receipt.FooterText))
    {
        receipt.FooterText = "Thank you for shopping with us!";
    }

    receipt.ReceiptTitle = "TEST RECEIPT";
    receipt.DocumentType = "SALE";
    receipt.BillNumber = "TEST-0001";
    receipt.BillDate = sampleNow.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    receipt.BillTime = sampleNow.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    // The items cover a plain line, a discounted line with a long name for wrapping, and a
    // fractional quantity of 0.75 at 480 giving 360.
    receipt.Items =
    [
        new ReceiptItemModel
        {
            Name = "SAMPLE ITEM",
            Barcode = "4791234567890",
            Qty = 2,
            UnitPrice = 150,
            DiscountAmount = 0,
            LineNetAmount = 300
        },
        new ReceiptItemModel
        {
            Name = "SAMPLE ITEM WITH A VERY LONG DESCRIPTION TO TEST WRAPPING",
            Barcode = "4790000000017",
            Qty = 1,
            UnitPrice = 1250,
            DiscountAmount = 125,
            LineNetAmount = 1125
        },
        new ReceiptItemModel
        {
            Name = "LOOSE ITEM",
            Barcode = "1001",
            Qty = 0.75m,
            UnitPrice = 480,
            DiscountAmount = 0,
            LineNetAmount = 360
        }
    ];

    // Totals follow from the items: gross is 300 + 1250 + 360 = 1910, discount 125, net 300 + 1125
    // + 360 = 1785, and with 2000 paid the change is 215.
    receipt.GrossAmount = receipt.Items.Sum(i => i.LineNetAmount + i.DiscountAmount);
    receipt.DiscountAmount = receipt.Items.Sum(i => i.DiscountAmount);
    receipt.NetAmount = receipt.Items.Sum(i => i.LineNetAmount);
    receipt.Payments =
    [
        new ReceiptPaymentModel
        {
            MethodName = "Cash",
            Amount = 2000
        }
    ];
    receipt.PaidAmount = 2000;
    receipt.ChangeAmount = receipt.PaidAmount - receipt.NetAmount;
    receipt.BalanceAmount = 0;
    receipt.CurrentInvoiceBalanceAmount = 0;
    receipt.PreviousOutstandingAmount = 0;
    receipt.TotalOutstandingAmount = 0;

    return receipt;
}

// Hashing both strings to 32 bytes first means the comparison always covers equal-length buffers,
// so CryptographicOperations.FixedTimeEquals takes the same time whether or not the key lengths
// differ.
static bool FixedTimeEquals(string left, string right)
{
    var leftBytes = SHA256.HashData(Encoding.UTF8.GetBytes(left));
    var rightBytes = SHA256.HashData(Encoding.UTF8.GetBytes(right));
    return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
}
