/*
 * Prints a ReceiptModel on a Windows printer through System.Drawing's PrintDocument, either as a
 * full-page invoice or as a narrow thermal-roll slip. Print resolves the printer and picks the
 * layout from layoutMode or the paper width. It then registers a PrintPage handler that draws one
 * page with RenderSheetPage or RenderRollPage. Both renderers keep a running vertical position y
 * that each drawn row advances. Their local helper functions capture and move that same y, so rows
 * must be drawn top to bottom in call order. Right-aligned text in both layouts goes through
 * DrawAlignedRight.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

public static class WindowsGdiReceiptPrinter
{
    /// <summary>
    /// Native Windows GDI printing adapter using System.Drawing PrintDocument.
    /// If layoutMode is "Auto", a paper width of 6.5 inches or more prints the sheet layout, otherwise the roll layout.
    /// "A4" and "A5" always print the sheet layout; any other value prints the roll layout.
    /// </summary>
    public static bool Print(string printerName, ReceiptModel receipt, string layoutMode = "Auto", ILogger? logger = null)
    {
        // A blank name or the literal "(Windows Default Printer)" entry is replaced by the name a
        // fresh PrinterSettings reports, which is the system default printer.
        if (string.IsNullOrWhiteSpace(printerName) || printerName == "(Windows Default Printer)")
        {
            printerName = new PrinterSettings().PrinterName;
        }

        try
        {
            using (var printDoc = new PrintDocument())
            {
                printDoc.PrinterSettings.PrinterName = printerName;
                // IsValid is false when the named printer is not installed; returning here keeps
                // Print from being called on a printer that does not exist.
                if (!printDoc.PrinterSettings.IsValid)
                {
                    if (logger != null) logger.LogError("Printer '{PrinterName}' is not valid or not installed in Windows.", printerName);
                    return false;
                }

                // Determine mode
                bool isSheet = false;
                // Comparisons ignore case, so "a4" selects the same layout as "A4"; a null
                // layoutMode throws at this point, and the catch below turns that into a logged
                // false.
                if (layoutMode.Equals("A4", StringComparison.OrdinalIgnoreCase) || layoutMode.Equals("A5", StringComparison.OrdinalIgnoreCase))
                {
                    isSheet = true;
                }
                else if (layoutMode.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                {
                    // PaperSize comes from the printer's default page settings, so Auto follows
                    // whatever paper the driver reports.
                    var paper = printDoc.DefaultPageSettings.PaperSize;
                    // Paper width is in hundredths of an inch. Roll 80mm = ~3.15 inches = 315.
                    // Threshold: >= 6.5 inches (650 units)
                    if (paper.Width >= 650)
                    {
                        // A4 at about 827 and Letter at 850 hundredths of an inch clear the 650
                        // threshold and print as sheets; an 80mm roll at about 315 stays on the
                        // roll layout.
                        isSheet = true;
                    }
                }

                // The spooler job name joins the bill number with the local time to the second, as
                // CYLATOR_ followed by the bill number, an underscore and fourteen digits.
                printDoc.DocumentName = $"CYLATOR_{receipt.BillNumber}_{DateTime.Now:yyyyMMddHHmmss}";

                // The handler captures isSheet, receipt and layoutMode and runs during the Print
                // call below, once per page.
                printDoc.PrintPage += (sender, e) =>
                {
                    var graphics = e.Graphics;
                    // A page with no Graphics surface is left blank and does not throw inside the
                    // print loop.
                    if (graphics == null) return;

                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                    if (isSheet)
                    {
                        RenderSheetPage(graphics, receipt, e.MarginBounds, e.PageBounds);
                    }
                    else
                    {
                        RenderRollPage(graphics, receipt, e.PageBounds, layoutMode);
                    }

                    // Every job is exactly one page, so content that runs past the bottom of the
                    // page is not carried onto a second page.
                    e.HasMorePages = false;
                };

                // Print renders and spools the page before returning, and exceptions from the
                // handler or the driver reach the catch below.
                printDoc.Print();
                if (logger != null) logger.LogInformation("Successfully sent GDI print job to '{PrinterName}' (SheetMode: {IsSheet})", printerName, isSheet);
                // True means the job was handed over without an exception; it does not confirm
                // that paper came out.
                return true;
            }
        }
        catch (Exception ex)
        {
            if (logger != null) logger.LogError(ex, "Failed Windows GDI print job to '{PrinterName}'", printerName);
            // Any failure is logged when a logger is present and returned as false instead of
            // propagating to the caller.
            return false;
        }
    }

    /// <summary>
    /// Renders a professional commercial tax invoice (A4 / A5 / Letter).
    /// </summary>
    public static void RenderSheetPage(Graphics g, ReceiptModel r, Rectangle marginBounds, Rectangle pageBounds)
    {
        // Margins are clamped to at least 40 units and the width to the page width minus 80. With
        // the usual 100-unit margins on an 850-wide page, width is min(650, 770) = 650 and right
        // is 750.
        float left = marginBounds.Left;
        float top = marginBounds.Top;
        // Keep a minimum margin of 40 units.
        left = Math.Max(left, 40);
        top = Math.Max(top, 40);

        float width = Math.Min(marginBounds.Width, pageBounds.Width - 80);
        float right = left + width;
        float y = top;

        // The using declarations dispose these fonts, brushes and pens when the method returns.
        using var fontTitle = new Font("Segoe UI", 16f, FontStyle.Bold);
        using var fontSub = new Font("Segoe UI", 10f, FontStyle.Regular);
        using var fontBold = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        using var fontRegular = new Font("Segoe UI", 9f, FontStyle.Regular);
        using var fontSmall = new Font("Segoe UI", 8f, FontStyle.Regular);
        using var fontAmountBold = new Font("Segoe UI", 12f, FontStyle.Bold);

        // Brushes & Pens
        using var brushText = new SolidBrush(Color.Black);
        using var brushMuted = new SolidBrush(Color.FromArgb(80, 80, 80));
        using var penLight = new Pen(Color.FromArgb(180, 180, 180), 1f);
        using var penDark = new Pen(Color.Black, 1.5f);

        // 1. Header: Logo & Company Info
        if (!string.IsNullOrWhiteSpace(r.ReceiptLogoBase64))
        {
            try
            {
                // A malformed Base64 string or an image that cannot be decoded throws here, and
                // the catch skips only the logo.
                byte[] imageBytes = Convert.FromBase64String(r.ReceiptLogoBase64);
                using var ms = new MemoryStream(imageBytes);
                using var image = Image.FromStream(ms);

                // Max logo size 180x65
                float maxW = 180f;
                float maxH = 65f;
                // Scaling by the smaller ratio keeps the aspect ratio within 180 by 65; a 360 by
                // 100 image gets min(0.5, 0.65) = 0.5 and is drawn at 180 by 50.
                float scale = Math.Min(maxW / image.Width, maxH / image.Height);
                float w = image.Width * scale;
                float h = image.Height * scale;
                
                // The logo sits at the left edge and y is not advanced, because the company lines
                // that follow are right-aligned on the same rows.
                g.DrawImage(image, left, y, w, h);
            }
            catch { /* ignore invalid image */ }
        }

        string companyName = string.IsNullOrWhiteSpace(r.CompanyName) ? "CYLATOR RETAIL" : r.CompanyName!;
        var compSize = g.MeasureString(companyName, fontTitle);
        // Each header line is measured first and drawn at right minus its width, so it ends flush
        // with the right edge.
        g.DrawString(companyName, fontTitle, brushText, right - compSize.Width, y);
        y += compSize.Height;

        if (r.ShowBranchName && !string.IsNullOrWhiteSpace(r.BranchName))
        {
            var branchSize = g.MeasureString(r.BranchName, fontBold);
            g.DrawString(r.BranchName, fontBold, brushMuted, right - branchSize.Width, y);
            y += (branchSize.Height + 2);
        }
        if (r.ShowBranchAddress && !string.IsNullOrWhiteSpace(r.BranchAddress))
        {
            var addrSize = g.MeasureString(r.BranchAddress, fontSmall);
            g.DrawString(r.BranchAddress, fontSmall, brushMuted, right - addrSize.Width, y);
            y += (addrSize.Height + 2);
        }
        if (r.ShowBranchPhone && !string.IsNullOrWhiteSpace(r.BranchPhone))
        {
            string phoneStr = $"Tel: {r.BranchPhone}";
            var phoneSize = g.MeasureString(phoneStr, fontSmall);
            g.DrawString(phoneStr, fontSmall, brushMuted, right - phoneSize.Width, y);
            y += (phoneSize.Height + 4);
        }
        if (!string.IsNullOrWhiteSpace(r.TaxNumber))
        {
            string taxStr = $"Tax / VAT Reg: {r.TaxNumber}";
            var taxSize = g.MeasureString(taxStr, fontSmall);
            g.DrawString(taxStr, fontSmall, brushMuted, right - taxSize.Width, y);
            y += (taxSize.Height + 6);
        }

        // top + 75 clears the 65-unit maximum logo height with 10 to spare, even when only the
        // company name is printed beside it.
        y = Math.Max(y, top + 75); // ensure logo has room
        g.DrawLine(penDark, left, y, right, y);
        y += 12;

        // 2. Document Details (Two Columns)
        float midColWidth = width * 0.5f;
        float rightColX = left + midColWidth;

        // A custom title is upper-cased before drawing; the default title is already in capitals.
        string docTitle = string.IsNullOrWhiteSpace(r.ReceiptTitle) ? "COMMERCIAL TAX INVOICE" : r.ReceiptTitle!.ToUpperInvariant();
        g.DrawString(docTitle, fontBold, brushText, left, y);
        g.DrawString($"Invoice #: {r.BillNumber}", fontBold, brushText, rightColX, y);
        y += 18;

        string dateStr = $"Date: {r.BillDate} {r.BillTime}".Trim();
        g.DrawString(dateStr, fontRegular, brushMuted, left, y);
        if (r.ShowCashier && !string.IsNullOrWhiteSpace(r.CashierName))
        {
            g.DrawString($"Cashier: {r.CashierName}", fontRegular, brushMuted, rightColX, y);
        }
        y += 18;

        // The customer row is skipped only for a walk-in sale when ShowWalkInCustomer is off; a
        // sale not marked as walk-in always shows it.
        if (r.ShowWalkInCustomer || !r.IsWalkInCustomer)
        {
            // A blank name falls back to "Walk-in Customer", and this also applies to a sale not
            // marked as walk-in that has no customer name.
            string customerName = string.IsNullOrWhiteSpace(r.CustomerName) ? "Walk-in Customer" : r.CustomerName!;
            g.DrawString($"Customer: {customerName}", fontRegular, brushMuted, left, y);
            if (r.ShowSalesman && !string.IsNullOrWhiteSpace(r.SalesmanName))
            {
                g.DrawString($"Salesperson: {r.SalesmanName}", fontRegular, brushMuted, rightColX, y);
            }
            y += 18;
        }

        y += 10;

        // 3. Items Grid
        float rowH = 24f;
        // Header row background and border
        using var brushHeaderBg = new SolidBrush(Color.FromArgb(240, 240, 240));
        g.FillRectangle(brushHeaderBg, left, y, width, rowH);
        g.DrawRectangle(penLight, left, y, width, rowH);

        // Qty and Price are right edges placed at fractions of the width plus an offset. With left
        // 100 and width 650, Qty ends at 100 + 357.5 + 35 = 492.5, Price at 100 + 455 + 45 = 600
        // and Total at 740.
        float colItemX = left + 8;
        float colDescX = left + 35;
        float colQtyRight = left + (width * 0.55f);
        float colPriceRight = left + (width * 0.70f);
        float colTotalRight = right - 10;

        g.DrawString("#", fontBold, brushText, colItemX, y + 4);
        g.DrawString("Description", fontBold, brushText, colDescX, y + 4);
        DrawAlignedRight(g, "Qty", fontBold, brushText, colQtyRight + 35, y + 4);
        DrawAlignedRight(g, "Price", fontBold, brushText, colPriceRight + 45, y + 4);
        DrawAlignedRight(g, "Total", fontBold, brushText, colTotalRight, y + 4);

        // 28 moves past the 24-unit header row plus a 4-unit gap.
        y += 28;

        int lineIndex = 1;

        // Each item takes 18 units, plus 14 when it has a discount, then a separator line and 4
        // units; names are drawn on a single line with no wrapping.
        foreach (var item in r.Items)
        {
            g.DrawString(lineIndex.ToString(), fontSmall, brushMuted, colItemX, y);
            g.DrawString(item.Name, fontRegular, brushText, colDescX, y);
            // The "0.##" format drops trailing zeros and keeps up to two decimals, so 2 prints as
            // 2 and 1.5 as 1.5.
            DrawAlignedRight(g, item.Qty.ToString("0.##"), fontRegular, brushText, colQtyRight + 35, y);
            DrawAlignedRight(g, item.UnitPrice.ToString("N2"), fontRegular, brushText, colPriceRight + 45, y);
            DrawAlignedRight(g, item.LineNetAmount.ToString("N2"), fontBold, brushText, colTotalRight, y);

            y += 18;

            if (item.DiscountAmount > 0)
            {
                g.DrawString($"  (Discount: -{item.DiscountAmount:N2})", fontSmall, brushMuted, colDescX, y);
                y += 14;
            }

            g.DrawLine(penLight, left, y, right, y); // soft row line
            y += 4;
            lineIndex++;
        }

        y += 10;

        // 4. Summary Box (Totals)
        float sumBoxW = width * 0.45f;
        float sumBoxLeft = right - sumBoxW;

        // Local function that captures y and advances it after each row, by 22 units for bold rows
        // and 18 for the rest.
        void DrawSummaryLine(string label, decimal amount, bool bold = false)
        {
            var f = bold ? fontBold : fontRegular;
            g.DrawString(label, f, brushText, sumBoxLeft, y);
            DrawAlignedRight(g, amount.ToString("N2"), f, brushText, right - 10, y);
            y += bold ? 22 : 18;
        }

        DrawSummaryLine("Sub Total (Gross):", r.GrossAmount);
        if (r.DiscountAmount > 0)
        {
            // The discount is passed negated, so its N2 figure prints with a minus sign.
            DrawSummaryLine("Total Discount:", -r.DiscountAmount);
        }
        g.DrawLine(penDark, sumBoxLeft, y, right, y);
        y += 4;
        // The net amount is drawn directly in the 12-point font with a 26-unit step, not through
        // DrawSummaryLine.
        g.DrawString("NET AMOUNT:", fontAmountBold, brushText, sumBoxLeft, y);
        DrawAlignedRight(g, r.NetAmount.ToString("N2"), fontAmountBold, brushText, right - 10, y);
        y += 26;

        // Payment lines
        foreach (var pay in r.Payments)
        {
            // Each payment gets its own row, and a blank method name prints as "Paid (Payment):".
            string name = string.IsNullOrWhiteSpace(pay.MethodName) ? "Payment" : pay.MethodName;
            DrawSummaryLine($"Paid ({name}):", pay.Amount);
        }

        // The change and balance rows appear only for positive amounts; zero or negative values
        // print nothing.
        if (r.ChangeAmount > 0)
        {
            DrawSummaryLine("Change / Refund:", r.ChangeAmount);
        }

        if (r.TotalOutstandingAmount > 0)
        {
            g.DrawLine(penLight, sumBoxLeft, y, right, y);
            y += 4;
            DrawSummaryLine("Total Balance Due:", r.TotalOutstandingAmount, true);
        }

        y += 24;

        // 5. Footer
        g.DrawLine(penLight, left, y, right, y);
        y += 8;
        string footerStr = string.IsNullOrWhiteSpace(r.FooterText) ? "Thank you for your business!" : r.FooterText!;
        var footerSize = g.MeasureString(footerStr, fontSub);
        // The footer is centred by adding half of the unused width to left.
        g.DrawString(footerStr, fontSub, brushMuted, left + (width - footerSize.Width) / 2, y);
    }

    /// <summary>
    /// Renders a thermal roll layout page (80mm, or 58mm for "Roll58") using Segoe UI fonts.
    /// </summary>
    public static void RenderRollPage(Graphics g, ReceiptModel r, Rectangle pageBounds, string layoutMode)
    {
        // The width comes from the layout name, not from pageBounds: 190 units for Roll58 and 270
        // for any other value, with left fixed at 5 and drawing starting 10 units down.
        float width = layoutMode.Equals("Roll58", StringComparison.OrdinalIgnoreCase) ? 190 : 270; // Approx thermal paper width points
        float left = 5f;
        float right = left + width;
        float y = 10f;

        using var fontTitle = new Font("Segoe UI", 11f, FontStyle.Bold);
        using var fontRegular = new Font("Segoe UI", 8f, FontStyle.Regular);
        using var fontBold = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        using var fontSmall = new Font("Segoe UI", 7f, FontStyle.Regular);
        using var fontAmountBold = new Font("Segoe UI", 10f, FontStyle.Bold);

        using var brushText = new SolidBrush(Color.Black);
        using var brushMuted = new SolidBrush(Color.FromArgb(60, 60, 60));
        using var penDash = new Pen(Color.FromArgb(140, 140, 140), 1f) { DashStyle = DashStyle.Dash };
        using var penSolid = new Pen(Color.Black, 1.2f);

        // Captures y and returns without moving it for blank text; otherwise it centres the line
        // within width and advances y by the line height plus 1.
        void DrawCentered(string text, Font font, Brush brush)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            var sz = g.MeasureString(text, font);
            g.DrawString(text, font, brush, left + (width - sz.Width) / 2, y);
            y += (sz.Height + 1);
        }

        // Draws the label on the left and the value right-aligned at right, then steps a fixed 13
        // units whatever the font height.
        void DrawKeyValue(string k, string v)
        {
            g.DrawString(k, fontSmall, brushMuted, left, y);
            DrawAlignedRight(g, v, fontSmall, brushText, right, y);
            y += 13;
        }

        // 1. Logo (Base64)
        if (!string.IsNullOrWhiteSpace(r.ReceiptLogoBase64))
        {
            try
            {
                byte[] imageBytes = Convert.FromBase64String(r.ReceiptLogoBase64);
                using var ms = new MemoryStream(imageBytes);
                using var image = Image.FromStream(ms);

                // Fit logo to roll width
                float maxW = width * 0.75f;
                float maxH = 50f;
                float scale = Math.Min(maxW / image.Width, maxH / image.Height);
                float w = image.Width * scale;
                float h = image.Height * scale;
                // Unlike the sheet layout, the roll logo is centred and y moves past it, because
                // the header text below is centred too.
                g.DrawImage(image, left + (width - w) / 2, y, w, h);
                y += (h + 4);
            }
            catch { }
        }

        // 2. Header Details
        string company = string.IsNullOrWhiteSpace(r.CompanyName) ? "CYLATOR" : r.CompanyName!;
        DrawCentered(company, fontTitle, brushText);

        if (r.ShowBranchName && !string.IsNullOrWhiteSpace(r.BranchName)) DrawCentered(r.BranchName!, fontBold, brushText);
        if (r.ShowBranchAddress && !string.IsNullOrWhiteSpace(r.BranchAddress)) DrawCentered(r.BranchAddress!, fontSmall, brushMuted);
        if (r.ShowBranchPhone && !string.IsNullOrWhiteSpace(r.BranchPhone)) DrawCentered($"Tel: {r.BranchPhone}", fontSmall, brushMuted);

        y += 4;
        g.DrawLine(penSolid, left, y, right, y);
        y += 6;

        DrawKeyValue("Bill No:", r.BillNumber);
        DrawKeyValue("Date:", $"{r.BillDate} {r.BillTime}".Trim());
        if (r.ShowCashier && !string.IsNullOrWhiteSpace(r.CashierName)) DrawKeyValue("Cashier:", r.CashierName!);
        // Uses the same walk-in rule as the sheet layout, with "Walk-In" as the fallback name.
        if (r.ShowWalkInCustomer || !r.IsWalkInCustomer) DrawKeyValue("Customer:", string.IsNullOrWhiteSpace(r.CustomerName) ? "Walk-In" : r.CustomerName!);

        y += 4;
        g.DrawLine(penDash, left, y, right, y);
        y += 4;

        // 3. Lines Items
        foreach (var item in r.Items)
        {
            // Each item prints its name on one row; the next row holds quantity times unit price
            // on the left and the line total right-aligned.
            g.DrawString(item.Name, fontBold, brushText, left, y);
            y += 13;

            string qtyLine = $"{item.Qty:0.##} x {item.UnitPrice:N2}";
            g.DrawString(qtyLine, fontSmall, brushMuted, left + 4, y);
            DrawAlignedRight(g, item.LineNetAmount.ToString("N2"), fontBold, brushText, right, y);
            y += 14;

            if (item.DiscountAmount > 0)
            {
                g.DrawString($"Disc: -{item.DiscountAmount:N2}", fontSmall, brushMuted, left + 4, y);
                y += 12;
            }
        }

        y += 2;
        g.DrawLine(penDash, left, y, right, y);
        y += 6;

        // 4. Totals Block
        void DrawSum(string label, decimal val, bool bold = false)
        {
            // Bold rows use the 10-point amount font and an 18-unit step; other rows use the
            // 8.5-point bold font and 14 units.
            var f = bold ? fontAmountBold : fontBold;
            g.DrawString(label, f, brushText, left, y);
            DrawAlignedRight(g, val.ToString("N2"), f, brushText, right, y);
            y += (bold ? 18 : 14);
        }

        DrawSum("Gross Total:", r.GrossAmount);
        // As in the sheet layout, the discount is negated so it prints with a minus sign.
        if (r.DiscountAmount > 0) DrawSum("Discount:", -r.DiscountAmount);

        g.DrawLine(penSolid, left, y, right, y);
        y += 4;
        DrawSum("NET TOTAL:", r.NetAmount, true);

        g.DrawLine(penSolid, left, y, right, y);
        y += 4;

        // Payment details
        foreach (var pay in r.Payments)
        {
            // Payments reuse DrawKeyValue, and a blank method name prints as "Paid:".
            string name = string.IsNullOrWhiteSpace(pay.MethodName) ? "Paid" : pay.MethodName!;
            DrawKeyValue(name + ":", pay.Amount.ToString("N2"));
        }
        // Change and balance rows print only when their amount is above zero.
        if (r.ChangeAmount > 0) DrawKeyValue("Change:", r.ChangeAmount.ToString("N2"));
        if (r.TotalOutstandingAmount > 0) DrawKeyValue("Balance Due:", r.TotalOutstandingAmount.ToString("N2"));

        y += 8;

        // 5. Footer
        string footer = string.IsNullOrWhiteSpace(r.FooterText) ? "Thank you for shopping!" : r.FooterText!;
        // The fallback text means the footer is never blank, so DrawCentered always draws it,
        // centred like the header.
        DrawCentered(footer, fontSmall, brushMuted);
    }

    /// <summary>
    /// Measures the text and starts it at rightX minus that width, so the text ends at rightX; both
    /// layouts use it for every numeric column.
    /// </summary>
    private static void DrawAlignedRight(Graphics g, string text, Font font, Brush brush, float rightX, float y)
    {
        var size = g.MeasureString(text, font);
        g.DrawString(text, font, brush, rightX - size.Width, y);
    }
}
