/*
 * Serves an HTML preview of a receipt, either from built-in sample data chosen by a query
 * parameter or from a receipt posted in the request body. Both routes go through Preview, which
 * applies configured layout settings to the model, renders it with
 * EscPosReceiptBuilder.BuildPreview and returns the markup as UTF-8 HTML. Any exception becomes a
 * logged 500 problem response. Sample builds one sale receipt, then overwrites selected fields for
 * the return and outstanding-balance scenarios.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

/// <summary>
/// RECEIPT PREVIEW ENDPOINTS
/// --------------------------------------------------------
/// Renders the receipt templates as an HTML preview.
/// </summary>
public static class ReceiptPreviewEndpoints
{
    /// <summary>
    /// Extension method to call on the WebApplication at startup; it registers a GET and a POST on
    /// the same path, told apart only by HTTP method.
    /// </summary>
    public static void MapReceiptPreview(this WebApplication app)
    {
        // Demonstration Preview with sample data variations depending on scenario
        app.MapGet("/print/receipt/preview", (
            string? scenario,
            HttpContext context,
            ILogger<EscPosReceiptBuilder> logger) =>
        {
            // A missing scenario falls back to the sale sample. The checks below compare with
            // exact case, so a value such as "Sale" is rejected with 400.
            scenario = scenario ?? "sale";
            if (scenario != "sale" &&
                scenario != "return" &&
                scenario != "outstanding")
            {
                logger.LogWarning("Rejected unknown receipt preview scenario.");
                return Results.BadRequest(new { success = false, message = "Use scenario=sale, return, or outstanding." });
            }

            return Preview(Sample(scenario), context, logger);
        });

        // The posted JSON is bound to ReceiptModel and rendered with no scenario check, so the
        // preview shows whatever the caller sends.
        app.MapPost("/print/receipt/preview", (
            ReceiptModel receipt,
            HttpContext context,
            ILogger<EscPosReceiptBuilder> logger) => Preview(receipt, context, logger));
    }

    private static IResult Preview(ReceiptModel receipt, HttpContext context, ILogger<EscPosReceiptBuilder> logger)
    {
        // Keep the preview payload fresh and prevent content sniffing.
        context.Response.Headers.CacheControl = "no-store";
        // The headers are set before the try, so they also accompany the 500 problem response.
        context.Response.Headers.XContentTypeOptions = "nosniff";

        try
        {
            // Layout settings from configuration are written onto the receipt before rendering, so
            // the model passed in is changed in place.
            receipt.ApplyLayoutSettings(context.RequestServices.GetRequiredService<IConfiguration>());
            var builder = new EscPosReceiptBuilder(logger);
            var html = builder.BuildPreview(receipt);
            return Results.Content(html, "text/html", Encoding.UTF8);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to generate receipt preview.");
            // After the full exception is logged, its message goes back to the caller as the
            // problem detail with status 500.
            return Results.Problem(ex.Message, statusCode: 500);
        }
    }

    /// <summary>
    /// Creates sample receipt data for the requested scenario.
    /// </summary>
    private static ReceiptModel Sample(string scenario)
    {
        // The base sample is internally consistent. Its lines of 2 × 400 = 800 and 1.5 × 300 − 50
        // = 400 give a gross of 800 + 450 = 1250 and a net of 1200 after the 50 discount. Cash
        // 1000 plus card 500 pays 1500, which leaves change of 300.
        var m = new ReceiptModel
        {
            CompanyName = "CYLATOR Demo Store",
            CompanyDescription = "CYLATOR DEMO STORE",
            BranchName = "Main Branch",
            BranchAddress = "123 Sample Road, Colombo",
            BranchPhone = "011 234 5678",
            ReceiptTitle = "SAMPLE SALES RECEIPT",
            DocumentType = "SALE",
            BillNumber = "DEMO-1001",
            BillDate = "2026-10-26",
            BillTime = "14:30",
            CustomerName = "Walk-In",
            CashierName = "Demo Cashier",
            SalesmanCode = "S01",
            SalesmanName = "Demo Salesperson",
            GrossAmount = 1250.00m,
            DiscountAmount = 50.00m,
            NetAmount = 1200.00m,
            PaidAmount = 1500.00m,
            ChangeAmount = 300.00m,
            FooterText = "SAMPLE ONLY - NOT A VALID INVOICE\nThank you for shopping with us!\nPlease retain your receipt.",
            Items = new List<ReceiptItemModel>
            {
                new ReceiptItemModel
                {
                    Name = "Premium Tea 200g",
                    Barcode = "479000100001",
                    Qty = 2.00m,
                    UnitPrice = 400.00m,
                    LineNetAmount = 800.00m
                },
                new ReceiptItemModel
                {
                    Name = "Loose Rice (kg)",
                    Barcode = "479000100002",
                    Qty = 1.50m,
                    UnitPrice = 300.00m,
                    DiscountAmount = 50.00m,
                    LineNetAmount = 400.00m
                }
            },
            Payments = new List<ReceiptPaymentModel>
            {
                new ReceiptPaymentModel { MethodName = "Cash", Amount = 1000.00m },
                new ReceiptPaymentModel { MethodName = "Card", Amount = 500.00m }
            }
        };

        // The return sample keeps the sale's items and totals but points at the original bill. It
        // refunds the full net of 1200 in one cash payment and zeroes paid and change.
        if (scenario == "return")
        {
            m.DocumentType = "SALES_RETURN";
            m.ReceiptTitle = "SAMPLE SALES RETURN";
            m.BillNumber = "RETURN-1001";
            m.OriginalBillNumber = "DEMO-1001";
            m.OriginalBillDate = "2026-10-25";
            m.RefundAmount = 1200.00m;
            m.PaidAmount = 0.00m;
            m.ChangeAmount = 0.00m;
            m.Payments = new List<ReceiptPaymentModel>
            {
                new ReceiptPaymentModel { MethodName = "Cash", Amount = 1200.00m }
            };
        }
        else if (scenario == "outstanding")
        {
            // The outstanding sample pays 1000 of the 1200 net, so this invoice owes 200. Added to
            // a previous 500, that gives the total outstanding of 700.
            m.CustomerName = "Demo Credit Customer";
            m.PaidAmount = 1000.00m;
            m.ChangeAmount = 0.00m;
            m.BalanceAmount = 200.00m;
            m.CurrentInvoiceBalanceAmount = 200.00m;
            m.PreviousOutstandingAmount = 500.00m;
            m.TotalOutstandingAmount = 700.00m;
            m.Payments = new List<ReceiptPaymentModel>
            {
                new ReceiptPaymentModel { MethodName = "Cash", Amount = 1000.00m }
            };
        }

        return m;
    }
}
