/*
 * Turns a receipt model into one byte array of printer control codes and ASCII text, laid out to a
 * fixed character width. Build fills a local byte list through local helpers: Raw appends control
 * bytes, Line appends text with CR LF, and Center and TwoCols pad text to the column count.
 * Sections go out in a fixed order: reset, header, bill info, items, totals, payments, footer,
 * then a feed-and-cut or a form feed.
 */
using System.Text;

namespace BackendAPI.Services
{
    public sealed class DotMatrixReceiptBuilder
    {
        private readonly int columns;
        private readonly bool isRoll;

        public DotMatrixReceiptBuilder(int columns = 40, bool isRoll = true)
        {
            // A zero or negative width falls back to 40, so separators and padding always use a
            // positive column count.
            this.columns = columns <= 0 ? 40 : columns;
            this.isRoll = isRoll;
        }

        public byte[] Build(ReceiptModel r)
        {
            var bytes = new List<byte>();

            // Sent first so modes left over from earlier output are cleared before any text.
            Raw(new byte[] { 27, 64 }); // ESC @

            // Center Company Name in Bold (ESC E 1)
            Raw(new byte[] { 27, 69, 1 });
            string company = string.IsNullOrWhiteSpace(r.CompanyName) ? "CYLATOR" : r.CompanyName;
            Line(Center(company));
            // Bold is switched off right after the name; without this the branch lines and
            // everything below would also print bold.
            Raw(new byte[] { 27, 69, 0 });

            // Branch details
            if (r.ShowBranchName && !string.IsNullOrWhiteSpace(r.BranchName))
            {
                Line(Center(r.BranchName));
            }
            if (r.ShowBranchAddress && !string.IsNullOrWhiteSpace(r.BranchAddress))
            {
                Line(Center(r.BranchAddress));
            }
            if (r.ShowBranchPhone && !string.IsNullOrWhiteSpace(r.BranchPhone))
            {
                Line(Center("Tel: " + r.BranchPhone));
            }

            Line(new string('-', columns));

            // Bill info
            Line(TwoCols("Bill No: " + r.BillNumber, (r.BillDate + " " + r.BillTime).Trim()));
            
            if (r.ShowCashier && !string.IsNullOrWhiteSpace(r.CashierName))
            {
                Line("Cashier: " + r.CashierName);
            }

            // Named customers always print; walk-ins print only when the show flag is set, and a
            // blank name prints as "Walk-In".
            if (r.ShowWalkInCustomer || !r.IsWalkInCustomer)
            {
                string customer = string.IsNullOrWhiteSpace(r.CustomerName) ? "Walk-In" : r.CustomerName;
                Line("Customer: " + customer);
            }

            Line(new string('-', columns));

            // Items Table
            if (columns >= 70)
            {
                // Field widths 35, 6, 14 and 12 plus three spaces make exactly 70 characters,
                // matching the wide-layout threshold.
                Line(string.Format("{0,-35} {1,6} {2,14} {3,12}", "Item Description", "Qty", "Price", "Total"));
                Line(new string('-', columns));
                foreach (var item in r.Items)
                {
                    // Names are cut to the column width so columns stay aligned; numbers longer
                    // than their field still widen the row.
                    string name = item.Name.Length > 35 ? item.Name.Substring(0, 35) : item.Name;
                    Line(string.Format("{0,-35} {1,6:0.##} {2,14:N2} {3,12:N2}", name, item.Qty, item.UnitPrice, item.LineNetAmount));
                    if (item.DiscountAmount > 0)
                    {
                        Line($"  (Discount: -{item.DiscountAmount:N2})");
                    }
                }
            }
            else
            {
                // Field widths 18, 4, 7 and 8 plus three spaces make 40 characters, the default
                // width.
                Line(string.Format("{0,-18} {1,4} {2,7} {3,8}", "Item", "Qty", "Price", "Total"));
                Line(new string('-', columns));
                foreach (var item in r.Items)
                {
                    string name = item.Name.Length > 18 ? item.Name.Substring(0, 18) : item.Name;
                    Line(string.Format("{0,-18} {1,4:0.##} {2,7:0.00} {3,8:0.00}", name, item.Qty, item.UnitPrice, item.LineNetAmount));
                    if (item.DiscountAmount > 0)
                    {
                        Line($"  (Disc: -{item.DiscountAmount:0.00})");
                    }
                }
            }

            Line(new string('-', columns));

            // Totals
            Line(TwoCols("Sub Total:", r.GrossAmount.ToString("N2")));
            if (r.DiscountAmount > 0)
            {
                Line(TwoCols("Discount:", "-" + r.DiscountAmount.ToString("N2")));
            }
            
            // Net Amount in bold
            Raw(new byte[] { 27, 69, 1 });
            Line(TwoCols("NET AMOUNT:", r.NetAmount.ToString("N2")));
            Raw(new byte[] { 27, 69, 0 });

            Line(new string('-', columns));

            // Payments
            foreach (var payment in r.Payments)
            {
                // A payment with a blank method name is labelled "Paid".
                string methodName = string.IsNullOrWhiteSpace(payment.MethodName) ? "Paid" : payment.MethodName;
                Line(TwoCols(methodName + ":", payment.Amount.ToString("N2")));
            }

            if (r.ChangeAmount > 0)
            {
                Line(TwoCols("Change:", r.ChangeAmount.ToString("N2")));
            }

            // Balance Due appears only when something is still owed, and is printed bold like the
            // net amount.
            if (r.TotalOutstandingAmount > 0)
            {
                Raw(new byte[] { 27, 69, 1 });
                Line(TwoCols("Balance Due:", r.TotalOutstandingAmount.ToString("N2")));
                Raw(new byte[] { 27, 69, 0 });
            }

            Line("");
            string footer = string.IsNullOrWhiteSpace(r.FooterText) ? "Thank you for shopping!" : r.FooterText;
            Line(Center(footer));

            // Roll output gets extra feeds (three LF plus Line's CR LF) before the cut; sheet
            // output ends with a form feed instead.
            if (isRoll)
            {
                // Feed lines and partial cut
                Line("\n\n\n");
                Raw(new byte[] { 27, 105 }); // ESC i partial cut
            }
            else
            {
                // Page break / form feed
                Raw(new byte[] { 12 }); // FF
            }

            return bytes.ToArray();

            // These local functions capture the byte list and the width, so they can only be used
            // inside Build.
            void Raw(byte[] raw)
            {
                bytes.AddRange(raw);
            }

            void Line(string text = "")
            {
                // ASCII encoding replaces any non-ASCII character with '?', so accented names lose
                // those letters.
                bytes.AddRange(Encoding.ASCII.GetBytes(text + "\r\n"));
            }

            string Center(string text)
            {
                if (string.IsNullOrWhiteSpace(text)) return "";
                // Over-long text is truncated to the width rather than wrapped.
                if (text.Length >= columns) return text.Substring(0, columns);
                // Left padding is half the spare space, rounded down; for "CYLATOR" at 40 columns
                // it is (40 - 7) / 2 = 16 spaces, with no trailing padding.
                int padding = (columns - text.Length) / 2;
                return text.PadLeft(padding + text.Length);
            }

            string TwoCols(string left, string right)
            {
                // The right text ends at the last column: "Sub Total:" (10) and "1,234.50" (8) at
                // 40 columns leave a 22-space gap. When both sides together exceed the width, the
                // gap stays at 1 and the line runs past the width.
                int gap = columns - left.Length - right.Length;
                if (gap < 1) gap = 1;
                return left + new string(' ', gap) + right;
            }
        }
    }
}
