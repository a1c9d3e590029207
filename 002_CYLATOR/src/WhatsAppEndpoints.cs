/*
 * Exposes HTTP routes that relay WhatsApp session operations to a separate local service and
 * deliver a rendered receipt through it. Status, QR, restart and logout pass the upstream JSON
 * body straight through. Send-receipt validates the request, renders the receipt as HTML with
 * EscPosReceiptBuilder.BuildPreview, wraps it with a file name and caption, and posts it onward.
 * Every route resolves the service base URL through GetWhatsAppServiceUrl and shares one static
 * HttpClient.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

/// <summary>
/// WhatsApp delivery endpoints.
///
/// Proxies requests to the local WhatsApp service (port 3100 by default).
/// </summary>
public static class WhatsAppEndpoints
{
    /// <summary>
    /// One client is shared by every route for the life of the process. A call that runs past the
    /// 30-second timeout throws and lands in that route's catch block.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    public static void MapWhatsAppEndpoints(this WebApplication app)
    {
        // Proxy: GET /whatsapp/status → service /api/status
        app.MapGet("/whatsapp/status", async (IConfiguration config) =>
        {
            var baseUrl = GetWhatsAppServiceUrl(config);
            try
            {
                // The upstream status code is not checked here; whatever body the service returns
                // is relayed as JSON with status 200.
                var response = await HttpClient.GetAsync($"{baseUrl}/api/status");
                var content = await response.Content.ReadAsStringAsync();
                return Results.Content(content, "application/json");
            }
            catch (Exception ex)
            {
                // When the service cannot be reached, the route still answers 200 with a
                // disconnected, not-ready status, so a caller can show it like a normal status
                // reply.
                return Results.Ok(new
                {
                    status = "DISCONNECTED",
                    isReady = false,
                    error = $"Cannot reach WhatsApp service at {baseUrl}: {ex.Message}"
                });
            }
        });

        // Proxy: GET /whatsapp/qr → service /api/qr
        app.MapGet("/whatsapp/qr", async (IConfiguration config) =>
        {
            var baseUrl = GetWhatsAppServiceUrl(config);
            try
            {
                var response = await HttpClient.GetAsync($"{baseUrl}/api/qr");
                var content = await response.Content.ReadAsStringAsync();
                return Results.Content(content, "application/json");
            }
            catch (Exception ex)
            {
                return Results.Ok(new
                {
                    status = "DISCONNECTED",
                    error = $"Cannot reach WhatsApp service at {baseUrl}: {ex.Message}"
                });
            }
        });

        // Proxy: POST /whatsapp/session/restart → service /api/session/restart
        app.MapPost("/whatsapp/session/restart", async (IConfiguration config) =>
        {
            var baseUrl = GetWhatsAppServiceUrl(config);
            try
            {
                // The restart is a POST with no body. Unlike the status and QR routes, a
                // connection failure here becomes a 500 problem response.
                var response = await HttpClient.PostAsync($"{baseUrl}/api/session/restart", null);
                var content = await response.Content.ReadAsStringAsync();
                return Results.Content(content, "application/json");
            }
            catch (Exception ex)
            {
                return Results.Problem(ex.Message, statusCode: 500);
            }
        });

        // Proxy: POST /whatsapp/session/logout → service /api/session/logout
        app.MapPost("/whatsapp/session/logout", async (IConfiguration config) =>
        {
            var baseUrl = GetWhatsAppServiceUrl(config);
            try
            {
                var response = await HttpClient.PostAsync($"{baseUrl}/api/session/logout", null);
                var content = await response.Content.ReadAsStringAsync();
                return Results.Content(content, "application/json");
            }
            catch (Exception ex)
            {
                return Results.Problem(ex.Message, statusCode: 500);
            }
        });

        // Combined endpoint: POST /whatsapp/send-receipt
        // 1. Render EscPosReceiptBuilder.BuildPreview(receipt)
        // 2. Send {to, html, paperWidthMm, filename, caption} to the service /api/messages/send-receipt
        app.MapPost("/whatsapp/send-receipt", async (
            WhatsAppReceiptRequest request,
            IConfiguration config,
            ILogger<EscPosReceiptBuilder> logger) =>
        {
            // Both checks run before any rendering or network call. To defaults to an empty
            // string, so a request without 'to' fails here with 400.
            if (string.IsNullOrWhiteSpace(request.To))
            {
                return Results.BadRequest(new { success = false, message = "Recipient phone number ('to') is required." });
            }

            if (request.Receipt == null)
            {
                return Results.BadRequest(new { success = false, message = "Receipt data is required." });
            }

            var baseUrl = GetWhatsAppServiceUrl(config);
            try
            {
                // 1. Generate Preview HTML
                request.Receipt.ApplyLayoutSettings(config);
                var builder = new EscPosReceiptBuilder(logger);
                var html = builder.BuildPreview(request.Receipt);
                // The bill number is trimmed into the file name, so " B12 " yields
                // Receipt-B12.pdf; a blank bill number gives Receipt.pdf.
                var filename = string.IsNullOrWhiteSpace(request.Receipt.BillNumber)
                    ? "Receipt.pdf"
                    : $"Receipt-{request.Receipt.BillNumber.Trim()}.pdf";
                // Without a caption, the default is built from the company description, bill
                // number and bill date, which are inserted even if they are empty.
                var caption = string.IsNullOrWhiteSpace(request.Caption)
                    ? $"Thank you for your purchase at {request.Receipt.CompanyDescription}!\nBill: {request.Receipt.BillNumber} | Date: {request.Receipt.BillDate}"
                    : request.Caption;

                // The paper width sent to the service is fixed at 80 mm for every request.
                var nodePayload = new
                {
                    to = request.To,
                    html = html,
                    paperWidthMm = 80,
                    filename = filename,
                    caption = caption
                };

                // 2. Send to the WhatsApp service
                var response = await HttpClient.PostAsJsonAsync($"{baseUrl}/api/messages/send-receipt", nodePayload);
                var content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return Results.Content(content, "application/json");
                }

                // A non-success reply is logged with its status and body. It is then returned as a
                // problem carrying the service's own status code, with its body as the detail.
                logger.LogWarning(
                    "WhatsApp receipt delivery returned non-success: {Status} {Body}",
                    response.StatusCode,
                    content);
                return Results.Problem(content, statusCode: (int)response.StatusCode);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to render and send WhatsApp receipt.");
                return Results.Problem(ex.Message, statusCode: 500);
            }
        });
    }

    /// <summary>
    /// Reads WhatsApp:ServiceUrl and trims trailing slashes, so a configured value ending in '/'
    /// still joins the '/api/...' paths with a single slash. A missing or blank value falls back to
    /// the built-in local address.
    /// </summary>
    private static string GetWhatsAppServiceUrl(IConfiguration config)
    {
        var url = config["WhatsApp:ServiceUrl"];
        if (!string.IsNullOrWhiteSpace(url))
        {
            return url.TrimEnd('/');
        }
        return "http://127.0.0.1:3100";
    }
}

public class WhatsAppReceiptRequest
{
    /// <summary>
    /// The JSON property names are lowercase to match the request body. Receipt may be absent, and
    /// the send-receipt route checks for that explicitly before rendering.
    /// </summary>
    [JsonPropertyName("to")]
    public string To { get; set; } = "";

    [JsonPropertyName("receipt")]
    public ReceiptModel? Receipt { get; set; }

    [JsonPropertyName("caption")]
    public string? Caption { get; set; }
}
