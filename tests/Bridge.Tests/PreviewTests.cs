/*
 * Checks the HTML receipt preview in two ways: the built-in scenarios chosen by query string, and
 * receipts posted as JSON against the layout settings.
 */
using System.Net;
using System.Net.Http.Json;

public class PreviewTests
{
    [Fact]
    public async Task ScenariosRenderTheirOwnLines()
    {
        using var bridge = BridgeHost.Start();
        var client = bridge.CreateClient();
        string sale = await client.GetStringAsync("/print/receipt/preview");
        // The default scenario is the sale: an HTML page with an inline PNG image and no refund
        // line.
        Assert.StartsWith("<!DOCTYPE html>", sale);
        Assert.Contains("SAMPLE SALES RECEIPT", sale);
        Assert.Contains("Premium Tea 200g", sale);
        Assert.Contains("data:image/png;base64,", sale);
        Assert.DoesNotContain("Refund:", sale);

        string refund = await client.GetStringAsync("/print/receipt/preview?scenario=return");
        // The " +" in these patterns allows whatever padding the fixed-width layout puts between a
        // label and its value.
        Assert.Matches(@"Original Bill: +DEMO-1001 2026-10-25", refund);
        Assert.Matches(@"Refund: +1200\.00", refund);

        string outstanding = await client.GetStringAsync("/print/receipt/preview?scenario=outstanding");
        Assert.Matches(@"Total Outstanding: +700\.00", outstanding);

        // Scenario names are matched case-sensitively, so lower-case return and outstanding work
        // but Sale is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/print/receipt/preview?scenario=Sale")).StatusCode);
    }

    [Fact]
    public async Task PostedReceiptFollowsTheWalkInAndDiscountRules()
    {
        // With walk-in customers hidden, a receipt flagged isWalkInCustomer drops its Customer
        // line. ITEMIZED discount display shows an item discount line in place of the single
        // Discount line.
        using var bridge = BridgeHost.Start(("Layout:ShowWalkInCustomer", "false"), ("Layout:DiscountDisplay", "ITEMIZED"));
        var client = bridge.CreateClient();
        var receipt = new
        {
            billNumber = "B-7",
            customerName = "Walk-In",
            isWalkInCustomer = true,
            discountAmount = 25m,
            netAmount = 75m,
            items = new[] { new { name = "Soap", qty = 1m, unitPrice = 100m, discountAmount = 25m, lineNetAmount = 75m } },
            payments = Array.Empty<object>()
        };
        string html = await (await client.PostAsJsonAsync("/print/receipt/preview", receipt)).Content.ReadAsStringAsync();
        Assert.Contains("Soap", html);
        Assert.DoesNotContain("Customer:", html);
        Assert.Contains("Item discounts:", html);
        Assert.DoesNotContain("Discount:", html);

        // Raw JSON with an explicit null layout checks that the preview still renders without one.
        var noLayout = new StringContent("""{"billNumber":"N-1","layout":null,"items":[{"name":"Tea","qty":1,"unitPrice":100,"lineNetAmount":100}],"netAmount":100}""", System.Text.Encoding.UTF8, "application/json");
        Assert.Contains("Tea", await (await client.PostAsync("/print/receipt/preview", noLayout)).Content.ReadAsStringAsync());

        // A null entry in items is not treated as a bad request; the endpoint answers 500.
        var broken = new { items = new object?[] { null }, payments = Array.Empty<object>() };
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsJsonAsync("/print/receipt/preview", broken)).StatusCode);
    }
}
