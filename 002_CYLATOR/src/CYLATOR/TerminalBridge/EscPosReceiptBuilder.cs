/*
 * Turns a ReceiptModel into an ESC/POS byte stream for a thermal printer, or into an HTML preview,
 * by walking a JSON layout loaded through ReceiptLayout. Each public entry point validates the
 * receipt, loads the layout and hands both to a private Renderer. The Renderer writes printer
 * commands into a MemoryStream and, when given a ReceiptHtmlPreview, repeats each line, style
 * change, feed and bitmap into that preview. Layout elements are rendered recursively, with 'when'
 * and 'if' conditions tested and 'repeat' and 'table' collections resolved against the current
 * item or the receipt. Text waits in a one-line buffer until the next line, style or divider
 * arrives, so the spacing used for that line can still be chosen.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace CYLATOR.TerminalBridge;

/// <summary>
/// Holds no state other than the optional logger; each call loads its own layout, disposes it when
/// the call returns, and builds a fresh Renderer.
/// </summary>
public sealed class EscPosReceiptBuilder
{
    private readonly ILogger<EscPosReceiptBuilder>? logger;

    public EscPosReceiptBuilder(ILogger<EscPosReceiptBuilder>? logger = null)
    {
        this.logger = logger;
    }

    public byte[] Build(ReceiptModel receipt)
    {
        // Validation runs before the layout is loaded, so a malformed receipt fails before any
        // layout work is done.
        ValidateReceipt(receipt);
        using ReceiptLayout layout = ReceiptLayout.Load(null);
        return new Renderer(layout, receipt, logger).Build();
    }

    public string BuildPreview(ReceiptModel receipt)
    {
        ValidateReceipt(receipt);
        using ReceiptLayout layout = ReceiptLayout.Load(null);
        ReceiptHtmlPreview preview = new(layout);
        // The preview is filled as a side effect of rendering; the ESC/POS bytes returned by Build
        // are discarded and only the HTML is kept.
        new Renderer(layout, receipt, logger, preview).Build();
        return preview.ToHtml();
    }

    public byte[] BuildTestPrint(ReceiptModel receipt, int configuredCharsPerLine = 48, int configuredPrintWidthDots = 576)
    {
        ValidateReceipt(receipt);
        using ReceiptLayout layout = ReceiptLayout.Load(null);
        // includeWidthTest makes the Renderer print rulers ahead of the normal layout;
        // non-positive configured values fall back to the layout's own columns and dots.
        return new Renderer(layout, receipt, logger, includeWidthTest: true, configuredCharsPerLine: configuredCharsPerLine, configuredPrintWidthDots: configuredPrintWidthDots).Build();
    }

    private static void ValidateReceipt(ReceiptModel receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Caps both lists at 1000 entries and rejects null entries, so the Renderer can read every
        // item without null checks; empty lists pass.
        if (receipt.Items is null ||
            receipt.Payments is null ||
            receipt.Items.Count > 1000 ||
            receipt.Payments.Count > 1000 ||
            receipt.Items.Any(item => item is null) ||
            receipt.Payments.Any(payment => payment is null))
        {
            throw new InvalidDataException("Receipt Items and Payments must be non-null arrays with at most 1000 non-null entries each.");
        }
    }

    /// <summary>
    /// Build disposes the stream, so an instance can render only once; a second Build would write
    /// to a disposed MemoryStream.
    /// </summary>
    private sealed class Renderer
    {
        /// <summary>
        /// 2 MiB is 2,097,152 bytes; every write goes through Bytes, which checks this cap against
        /// the running stream length.
        /// </summary>
        private const int MaximumOutputBytes = 2 * 1024 * 1024;
        private readonly ReceiptLayout layout;
        private readonly ReceiptModel receipt;
        private readonly ILogger? logger;
        private readonly ReceiptHtmlPreview? preview;
        private readonly bool includeWidthTest;
        private readonly int configuredCharsPerLine;
        private readonly int configuredPrintWidthDots;
        private readonly MemoryStream stream = new();
        /// <summary>
        /// Dot height of the current text, 24 for normal size and 48 for doubleHeight; FlushLine
        /// uses it to pick how far a line advances.
        /// </summary>
        private int textHeight = 24;
        /// <summary>
        /// Spacing in dots sent with ESC 3; set once in Build and restored after each compact
        /// flush.
        /// </summary>
        private int lineSpacing;
        /// <summary>
        /// Counts every element visited, across all nesting and every repeat pass, so total
        /// rendering work is bounded at 100000 elements.
        /// </summary>
        private int renderedElements;
        /// <summary>
        /// Text accepted by Line but not yet written; null means nothing is pending, while an empty
        /// string is a blank line still to be printed.
        /// </summary>
        private string? pendingLine;

        public Renderer(ReceiptLayout layout, ReceiptModel receipt, ILogger? logger, ReceiptHtmlPreview? preview = null, bool includeWidthTest = false, int configuredCharsPerLine = 48, int configuredPrintWidthDots = 576)
        {
            this.layout = layout;
            this.receipt = receipt;
            this.logger = logger;
            this.preview = preview;
            this.includeWidthTest = includeWidthTest;
            this.configuredCharsPerLine = configuredCharsPerLine;
            this.configuredPrintWidthDots = configuredPrintWidthDots;
        }

        public byte[] Build()
        {
            using(stream)
            {
                // ESC @ resets the printer and ESC M 0 selects font A, before any layout settings
                // are sent.
                Bytes(0x1B,0x40,0x1B,0x4D,0);
                bool compact = string.Equals(receipt.Layout?.Style, "COMPACT", StringComparison.OrdinalIgnoreCase);
                // COMPACT caps the spacing at 26 dots: a layout value of 30 becomes 26, while 20
                // stays 20.
                lineSpacing = compact ? Math.Min(layout.LineSpacingDots, 26) : layout.LineSpacingDots;
                // GS P 0 0 leaves the motion units at the printer default, GS W sets the print
                // area width as a little-endian 16-bit dot count (576 gives 0x40, 0x02), and ESC 3
                // takes the spacing as a single byte.
                Bytes(0x1D,0x50,0,0,0x1D,0x57,(byte)(layout.PrintableWidthDots & 0xFF),(byte)(layout.PrintableWidthDots >> 8),0x1B,0x33,(byte)lineSpacing);
                if (includeWidthTest)
                {
                    WriteWidthTest();
                }
                // $.elements is the root of the paths used in messages; Render appends indexes and
                // property names to it.
                Render(layout.Elements, receipt, "$.elements");
                // The last buffered line is still pending after Render and has to be written
                // before the style reset and the cut.
                FlushLine();
                // Resets alignment, bold and size so the final feed and cut are not affected by
                // the last element's style.
                Bytes(0x1B,0x61,0,0x1B,0x45,0,0x1D,0x21,0);
                byte feed = (byte)(compact ? 4 : 8);
                // ESC d feeds 4 or 8 lines, then GS V 0 makes a full cut.
                Bytes(0x1B,0x64,feed,0x1D,0x56,0);
                preview?.Feed(feed, lineSpacing);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Prints a bold header, a ruler at the configured width and a fixed 64-character ruler, so
        /// where the real printer wraps can be compared with the configured CharsPerLine.
        /// </summary>
        private void WriteWidthTest()
        {
            Bytes(0x1B,0x61,0);
            Bytes(0x1B,0x45,1);
            Line("PRINTER WIDTH TEST", "$.test");
            // Flushed before bold is switched off, so the header is printed while bold is still
            // on; without the flush the header would come out plain.
            FlushLine();
            Bytes(0x1B,0x45,0);
            int configuredWidth = configuredCharsPerLine > 0 ? configuredCharsPerLine : layout.Columns;
            int configuredDots = configuredPrintWidthDots > 0 ? configuredPrintWidthDots : layout.PrintableWidthDots;
            Line($"Configured: {configuredWidth} chars / {configuredDots} dots", "$.test");
            Line("", "$.test");
            Line("Configured width:", "$.test");
            Line(Ruler(configuredWidth), "$.test");
            Line("", "$.test");
            Line("Real width (see where it wraps):", "$.test");
            Line(Ruler(64), "$.test");
            Line("", "$.test");
            foreach (string line in Wrap("If the configured ruler wraps onto two lines, reduce CharsPerLine in appsettings.terminal.json.", configuredWidth))
            {
                Line(line, "$.test");
            }
            Line(new string('=', configuredWidth), "$.test");
            Line("", "$.test");
        }

        /// <summary>
        /// Marks every tenth position with its tens digit modulo 10 and every fifth with '+', all
        /// others with '.'; length 12 gives '....+....1..', and position 100 shows '0'.
        /// </summary>
        private static string Ruler(int length)
        {
            StringBuilder builder = new(length);
            for(int index = 1; index <= length; index++)
            {
                builder.Append(index % 10 == 0 ? (char)('0' + (index / 10) % 10) : index % 5 == 0 ? '+' : '.');
            }
            return builder.ToString();
        }

        /// <summary>
        /// Greedy word wrap: a word starts a new line when adding it plus one space would pass
        /// width. A single word longer than width is emitted alone and is not broken.
        /// </summary>
        private static IEnumerable<string> Wrap(string text, int width)
        {
            string[] words = text.Split(' ');
            StringBuilder current = new();
            foreach(string word in words)
            {
                if(current.Length + word.Length + 1 > width)
                {
                    if(current.Length > 0) yield return current.ToString();
                    current.Clear();
                }
                if(current.Length > 0) current.Append(' ');
                current.Append(word);
            }
            if(current.Length > 0) yield return current.ToString();
        }

        /// <summary>
        /// Walks a JSON array of layout elements. scope is what field lookups resolve against: the
        /// receipt at top level, or the current item inside a repeat. path builds the JSONPath-like
        /// location passed into Require messages.
        /// </summary>
        private void Render(JsonElement elements, object? scope, string path)
        {
            int elementIndex = 0;
            foreach(JsonElement element in elements.EnumerateArray())
            {
                string elementPath = $"{path}[{elementIndex++}]";
                // checked makes an int overflow throw instead of wrapping round below the limit
                // test.
                renderedElements = checked(renderedElements + 1);
                ReceiptLayout.Require(renderedElements <= 100000, elementPath, "Rendered element limit exceeded.");
                // The limit is counted before 'when' is tested, so skipped elements still count
                // toward it.
                if(element.TryGetProperty("when", out JsonElement when) && !Test(when, scope)) continue;
                string type = ReceiptLayout.String(element, "type");
                switch(type)
                {
                    case "group":
                        Render(element.GetProperty("elements"), scope, elementPath + ".elements");
                        break;
                    case "if":
                    {
                        bool passed = Test(element.GetProperty("condition"), scope);
                        string branch = passed ? "then" : "else";
                        if(element.TryGetProperty(branch, out JsonElement branchElements))
                        {
                            Render(branchElements, scope, elementPath + "." + branch);
                        }
                        break;
                    }
                    case "repeat":
                    {
                        foreach(object item in Collection(ReceiptLayout.String(element, "collection")))
                        {
                            Render(element.GetProperty("elements"), item, elementPath + ".elements");
                        }
                        break;
                    }
                    case "divider":
                        Divider(element);
                        break;
                    // A spacer with 'dots' feeds that many dots directly; one without 'dots' falls
                    // through to default, goes through Style and prints 'lines' blank lines.
                    case "spacer" when element.TryGetProperty("dots", out JsonElement dots):
                    {
                        // The compact flush advances the preceding text only by its own height, so
                        // the gap below it comes from the dot feed alone.
                        FlushLine(compact: true);
                        FeedDots(dots.GetInt32());
                        break;
                    }
                    default:
                    {
                        // This early skip applies only when the content comes from a single bound
                        // field; literal text and 'fields' lists are checked for emptiness inside
                        // their cases, after Style.
                        if(ReceiptLayout.Flag(element, "hideWhenEmpty") && (type == "text" || type == "keyValue")
                            && !element.TryGetProperty("text", out _) && !element.TryGetProperty("fields", out _)
                            && string.IsNullOrWhiteSpace(Bound(element, scope)))
                        {
                            break;
                        }
                        // Style flushes the pending line before changing alignment, bold and size,
                        // so the new settings reach only this element's lines.
                        Style(element);
                        switch(type)
                        {
                            case "text":
                            {
                                // A literal 'text' property takes precedence over a bound 'field'.
                                string text = element.TryGetProperty("text", out JsonElement value) ? value.GetString()! : Bound(element, scope);
                                if(ReceiptLayout.Flag(element, "hideWhenEmpty") && string.IsNullOrWhiteSpace(text)) break;
                                Text(ReceiptLayout.String(element, "prefix") + text, layout.Columns,
                                    ReceiptLayout.String(element, "overflow", "wrap"), ReceiptLayout.Flag(element, "preserveLineBreaks"), elementPath);
                                break;
                            }
                            case "keyValue":
                            {
                                string value;
                                if(element.TryGetProperty("fields", out JsonElement fields))
                                {
                                    // Each field value is cleaned and empty ones are dropped
                                    // before joining, so a missing middle value leaves no doubled
                                    // separator: 'A', '' and 'B' with ' ' give 'A B'.
                                    value = string.Join(ReceiptLayout.String(element, "separator", " "),
                                        fields.EnumerateArray().Select(field => Clean(ReceiptLayout.Value(field.GetString()!, scope, receipt)?.ToString() ?? "")).Where(part => part.Length > 0));
                                }
                                else
                                {
                                    value = Bound(element, scope);
                                }
                                if(ReceiptLayout.Flag(element, "hideWhenEmpty") && string.IsNullOrWhiteSpace(value)) break;
                                // A literal label takes precedence; otherwise labelField is
                                // resolved against scope, and a null result gives an empty label.
                                string label = element.TryGetProperty("label", out JsonElement labelValue)
                                    ? labelValue.GetString()!
                                    : ReceiptLayout.Value(ReceiptLayout.String(element, "labelField"), scope, receipt)?.ToString() ?? "";
                                KeyValue(label, value, elementPath);
                                break;
                            }
                            case "spacer":
                                for(int line = 0; line < element.GetProperty("lines").GetInt32(); line++) Line("", elementPath);
                                break;
                            case "image":
                                // Logo returns false for empty or unreadable image data; then the
                                // optional fallbackField text is printed wrapped, or nothing is
                                // printed when it is blank.
                                if(!Logo(ReceiptLayout.Value(ReceiptLayout.String(element, "field"), scope, receipt) as string, element, elementPath))
                                {
                                    string fallbackField = ReceiptLayout.String(element, "fallbackField");
                                    string fallback = fallbackField.Length > 0 ? ReceiptLayout.Value(fallbackField, scope, receipt) as string ?? "" : "";
                                    if(!string.IsNullOrWhiteSpace(fallback))
                                    {
                                        Text(fallback, layout.Columns, "wrap", false, elementPath);
                                    }
                                }
                                break;
                            case "table":
                                Table(element, elementPath);
                                break;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Any name other than Items selects Payments.
        /// </summary>
        private IEnumerable<object> Collection(string name) => name == "Items" ? receipt.Items! : receipt.Payments!;

        /// <summary>
        /// Compares the resolved field with the condition's value by runtime type: bool, decimal
        /// and int compare natively, and anything else compares as cleaned, case-insensitive
        /// strings. notEmpty needs no value and is true only for a non-blank string. Operators
        /// other than notEquals and greaterThan act as equals, and for bools and strings
        /// greaterThan also acts as equals.
        /// </summary>
        private bool Test(JsonElement condition, object? scope)
        {
            object? value = ReceiptLayout.Value(ReceiptLayout.String(condition, "field"), scope, receipt);
            string op = ReceiptLayout.String(condition, "operator");
            if(op == "notEmpty") return !string.IsNullOrWhiteSpace(value as string);
            JsonElement expected = condition.GetProperty("value");
            if(value is bool actualBool)
            {
                bool expectedBool = expected.GetBoolean();
                return op == "notEquals" ? actualBool != expectedBool : actualBool == expectedBool;
            }
            if(value is decimal actualDecimal)
            {
                decimal expectedDecimal = expected.GetDecimal();
                return op switch { "greaterThan" => actualDecimal > expectedDecimal, "notEquals" => actualDecimal != expectedDecimal, _ => actualDecimal == expectedDecimal };
            }
            if(value is int actualInt)
            {
                int expectedInt = expected.GetInt32();
                return op switch { "greaterThan" => actualInt > expectedInt, "notEquals" => actualInt != expectedInt, _ => actualInt == expectedInt };
            }
            // A non-string value, including null, compares as an empty string.
            bool matches = string.Equals(Clean(value as string ?? ""), Clean(expected.GetString()), StringComparison.OrdinalIgnoreCase);
            return op == "notEquals" ? !matches : matches;
        }

        /// <summary>
        /// Resolves the element's field to display text: bools become 'true' or 'false', strings
        /// pass through, decimals are formatted, and any other type, including null and int,
        /// becomes an empty string.
        /// </summary>
        private string Bound(JsonElement element, object? scope)
        {
            object? value = ReceiptLayout.Value(ReceiptLayout.String(element, "field"), scope, receipt);
            if(value is bool boolValue) return boolValue ? "true" : "false";
            if(value is not decimal decimalValue) return value as string ?? "";
            string format = ReceiptLayout.String(element, "format");
            // money and decimal keep two places (12.5 gives 12.50), quantity up to three (2.500
            // gives 2.5), and any other format keeps significant decimals with trailing zeros
            // dropped, all in the layout's culture.
            string numberFormat = format switch { "decimal" or "money" => "0.00", "quantity" => "0.###", _ => "0.############################" };
            // Only money gets the currency prefix: prefix '$' and 12.5 give '$12.50'.
            return (format == "money" ? layout.CurrencyPrefix : "") + decimalValue.ToString(numberFormat, layout.Culture);
        }

        private void Style(JsonElement element)
        {
            FlushLine();
            // ESC a takes 0 for left, 1 for centre and 2 for right; a missing or unknown align
            // falls back to left.
            byte align = ReceiptLayout.String(element, "align") switch { "center" => (byte)1, "right" => (byte)2, _ => (byte)0 };
            // ESC E switches bold, and GS ! 1 doubles the height only, leaving the width normal.
            Bytes(0x1B,0x61,align,0x1B,0x45,(byte)(ReceiptLayout.Flag(element, "bold") ? 1 : 0),
                0x1D,0x21,(byte)(ReceiptLayout.String(element, "size") == "doubleHeight" ? 1 : 0));
            preview?.Style(align, ReceiptLayout.Flag(element, "bold"), ReceiptLayout.String(element, "size") == "doubleHeight");
            textHeight = ReceiptLayout.String(element, "size") == "doubleHeight" ? 48 : 24;
        }

        /// <summary>
        /// Pads between label and value so the value ends in the last column: with 48 columns,
        /// 'Total' and '9.00' give 5 characters, 39 spaces and 4 characters. When the pair plus one
        /// space does not fit, label and value are each wrapped on their own lines.
        /// </summary>
        private void KeyValue(string label, string value, string path)
        {
            label = Clean(label);
            value = Clean(value);
            if(label.Length + value.Length + 1 <= layout.Columns)
            {
                Line(label + new string(' ', layout.Columns - label.Length - value.Length) + value, path);
            }
            else
            {
                Text(label, layout.Columns, "wrap", false, path);
                Text(value, layout.Columns, "wrap", false, path);
            }
        }

        /// <summary>
        /// Prints a header row built from column labels and an optional divider. Then, for each
        /// item, it prints an optional description line and one row of fixed-width cells built by
        /// FormatCell, with each cell's value taken from Bound against that item.
        /// </summary>
        private void Table(JsonElement table, string path)
        {
            JsonElement[] columns = table.GetProperty("columns").EnumerateArray().ToArray();
            Line(string.Concat(columns.Select(column => FormatCell(ReceiptLayout.String(column, "label"), column, path))), path);
            // default is an Undefined JsonElement, which Divider treats as a plain '-' divider
            // with no extra spacing.
            if(ReceiptLayout.Flag(table, "headerDivider")) Divider(default);
            int rowIndex = 0;
            foreach(object item in Collection(ReceiptLayout.String(table, "collection")))
            {
                string rowPath = $"{path}.rows[{rowIndex++}]";
                if(table.TryGetProperty("descriptionField", out JsonElement descriptionField))
                {
                    Text(ReceiptLayout.Value(descriptionField.GetString()!, item, receipt) as string ?? "", layout.Columns,
                        ReceiptLayout.String(table, "descriptionOverflow", "wrap"), false, rowPath);
                }
                Line(string.Concat(columns.Select((column, columnIndex) => FormatCell(Bound(column, item), column, $"{rowPath}.columns[{columnIndex}]"))), rowPath);
            }
        }

        /// <summary>
        /// Replaces CR and LF with spaces and trims the ends, so a value cannot break a printed
        /// line; spaces inside the text are kept.
        /// </summary>
        private static string Clean(string text) => text.Replace('\r', ' ').Replace('\n', ' ').Trim();

        /// <summary>
        /// Splits on line breaks only when asked, with CRLF, CR and LF all counting, then applies
        /// the overflow mode to each line: 'error' checks the width through Require, 'truncate'
        /// cuts to width, and anything else wraps. With width 10, 'hello wonderful world' wraps to
        /// 'hello', 'wonderful' and 'world'.
        /// </summary>
        private void Text(string text, int width, string overflow, bool preserveLineBreaks, string path)
        {
            string[] lines = preserveLineBreaks ? text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n') : [text];
            foreach(string line in lines)
            {
                string rest = Clean(line);
                if(overflow == "error") ReceiptLayout.Require(rest.Length <= width, path, $"Text exceeds width {width}.");
                if(overflow == "truncate" && rest.Length > width) rest = rest[..width];
                while(rest.Length > width)
                {
                    // The search starts at index width, which is valid because rest is longer than
                    // width here, so a space exactly at width still gives a full-width line.
                    int split = rest.LastIndexOf(' ', width);
                    // No usable space within width, so the word is cut hard at width.
                    if(split <= 0) split = width;
                    Line(rest[..split].TrimEnd(), path);
                    rest = rest[split..].TrimStart();
                }
                Line(rest, path);
            }
        }

        /// <summary>
        /// Flushes the previous line first, then buffers this one. Control characters become
        /// spaces, and any other character outside printable ASCII (space to tilde) is passed to
        /// Require as a failing condition.
        /// </summary>
        private void Line(string text, string path)
        {
            FlushLine();
            StringBuilder line = new(text.Length);
            foreach(char value in text)
            {
                if(char.IsControl(value)) { line.Append(' '); continue; }
                ReceiptLayout.Require(value is >= ' ' and <= '~', path, "Text contains characters unsupported by the ASCII printer profile.");
                line.Append(value);
            }
            pendingLine = line.ToString();
        }

        private void FlushLine(bool compact = false)
        {
            if(pendingLine is null) return;
            // With compact set, a non-empty line advances only by its own text height (24 or 48
            // dots), so it sits tight against a following divider or spacer. An empty line, or any
            // line without compact, advances by the larger of the receipt's spacing and text height.
            int height = compact && pendingLine.Length > 0 ? textHeight : Math.Max(lineSpacing, textHeight);
            // ESC 3 temporarily sets the spacing to this line's height, because the LF advance
            // uses whatever spacing is current.
            if(compact) Bytes(0x1B,0x33,(byte)height);
            // Line has already limited the text to printable ASCII, so each character encodes to
            // one byte.
            Bytes(Encoding.ASCII.GetBytes(pendingLine + "\n"));
            preview?.Line(pendingLine, height);
            // Restore the receipt's spacing (capped for COMPACT) so later lines keep the normal advance.
            if(compact) Bytes(0x1B,0x33,(byte)lineSpacing);
            pendingLine = null;
        }

        /// <summary>
        /// Draws the divider as a raster image rather than as characters, 12 dots per column. For
        /// '=' every dot in rows one and three is set, giving two lines with a gap. Any other
        /// character draws one row of 8-dot dashes with 4-dot gaps.
        /// </summary>
        private void Divider(JsonElement element)
        {
            FlushLine(compact: true);
            // Spacing keys are read only from an object element, because TryGetProperty throws on
            // other kinds, such as the default element passed from Table.
            int before = element.ValueKind == JsonValueKind.Object && element.TryGetProperty("spaceBeforeDots", out JsonElement beforeElement) ? beforeElement.GetInt32() : 0;
            int after = element.ValueKind == JsonValueKind.Object && element.TryGetProperty("spaceAfterDots", out JsonElement afterElement) ? afterElement.GetInt32() : 0;
            string character = element.ValueKind == JsonValueKind.Object ? ReceiptLayout.String(element, "character", "-") : "-";
            FeedDots(before);
            // Rounds the dot width up to whole bytes: 48 columns give 576 dots and 72 bytes, and
            // 42 columns give 504 dots and 63 bytes.
            int bytesPerRow = ((layout.Columns * 12) + 7) / 8;
            int rows = character == "=" ? 3 : 1;
            byte[] data = new byte[(long)bytesPerRow * rows];
            for(int dot = 0; dot < layout.Columns * 12; dot++)
            {
                if(character == "=" || dot % 12 < 8)
                {
                    data[dot / 8] |= (byte)(0x80 >> dot % 8);
                    if(rows == 3)
                    {
                        data[(2 * bytesPerRow) + dot / 8] |= (byte)(0x80 >> dot % 8);
                    }
                }
            }
            // Resets alignment, bold and size so the divider starts at the left edge and following
            // text stays plain until the next Style.
            Bytes(0x1B,0x61,0,0x1B,0x45,0,0x1D,0x21,0);
            // GS v 0 in normal mode takes the width in bytes and the height in rows, each as low
            // and high bytes; rows is at most 3, so its high byte is 0.
            Bytes(0x1D,0x76,0x30,0,(byte)bytesPerRow,(byte)(bytesPerRow>>8),(byte)rows,0);
            Bytes(data);
            preview?.Style(0, false, false);
            preview?.Divider(data, bytesPerRow, rows);
            // Matches the size reset sent above, so the next flush uses normal text height.
            textHeight = 24;
            FeedDots(after);
        }

        /// <summary>
        /// ESC J feeds the paper by a number of dots without printing; zero sends nothing.
        /// </summary>
        private void FeedDots(int dots)
        {
            if(dots == 0) return;
            Bytes(0x1B,0x4A,(byte)dots);
            preview?.FeedDots(dots);
        }

        private void Bytes(params byte[] bytes)
        {
            // checked guards the long addition, and the total is tested against the 2 MiB cap
            // before the write, so an oversized write is checked before it reaches the stream.
            ReceiptLayout.Require(checked(stream.Length + bytes.Length) <= MaximumOutputBytes, "$", "Rendered receipt exceeds 2 MiB.");
            stream.Write(bytes);
        }

        /// <summary>
        /// Decodes a base64 image, scales it to fit widthDots and heightDots without enlarging it,
        /// and thresholds it to 1 bit per dot. By default the width is the printable width rounded
        /// down to a multiple of 8 and the height is 600. Empty or unreadable data logs a warning
        /// and returns false, with nothing written except the line flush.
        /// </summary>
        private bool Logo(string? base64, JsonElement element, string path)
        {
            // Flushes before any check, so the pending line is written even when the logo falls
            // back to text.
            FlushLine();
            if(string.IsNullOrWhiteSpace(base64))
            {
                logger?.LogWarning("Receipt logo is empty at {Element}; using text fallback.", path);
                return false;
            }

            byte[] output;
            int bytesPerRow;
            int rows;
            try
            {
                // Guard before Convert.FromBase64String: a slightly larger payload would already
                // allocate the full decoded array before the decoded-size guard could fire.
                if(base64.Length > 700_000) throw new InvalidDataException("Logo exceeds the base64 size limit.");
                byte[] source = Convert.FromBase64String(base64);
                // 700,000 base64 characters decode to at most 525,000 bytes, so decoding stays
                // bounded before this 500,000-byte limit is applied.
                if(source.Length == 0 || source.Length > 500_000) throw new InvalidDataException("Logo exceeds the decoded size limit.");
                using MemoryStream sourceStream = new(source);
                using System.Drawing.Bitmap image = new(sourceStream);
                if(image.Width <= 0 || image.Width > 4000 || image.Height <= 0 || image.Height > 4000)
                {
                    throw new InvalidDataException("Logo dimensions exceed the source image limits.");
                }

                int maximumWidth = element.TryGetProperty("widthDots", out JsonElement width) ? width.GetInt32() : (layout.PrintableWidthDots / 8) * 8;
                int maximumHeight = element.TryGetProperty("heightDots", out JsonElement height) ? height.GetInt32() : 600;
                // The ratio is capped at 1 so small images are never enlarged: 1000x500 into
                // 576x600 gives 0.576 and a 576x288 bitmap.
                double ratio = Math.Min(1, Math.Min((double)maximumWidth / image.Width, (double)maximumHeight / image.Height));
                // Math.Max keeps each side at least 1 dot when a very thin image would floor to 0.
                int targetWidth = Math.Max(1, (int)Math.Floor(image.Width * ratio));
                int targetHeight = Math.Max(1, (int)Math.Floor(image.Height * ratio));
                bytesPerRow = (targetWidth + 7) / 8;
                rows = targetHeight;
                output = new byte[(long)bytesPerRow * rows];
                using System.Drawing.Bitmap bitmap = new(targetWidth, targetHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                using(System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    // A white background keeps transparent areas unprinted after thresholding.
                    graphics.Clear(System.Drawing.Color.White);
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(image, 0, 0, targetWidth, targetHeight);
                }

                for(int row = 0; row < targetHeight; row++)
                {
                    for(int column = 0; column < targetWidth; column++)
                    {
                        System.Drawing.Color color = bitmap.GetPixel(column, row);
                        // Uses the Rec. 601 luma weights; a pixel with luma below 160 of 255 is
                        // printed, so mid grey at 128 prints black and 200 stays white.
                        int luma = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
                        // Bits are packed most significant first, so column 0 sits in bit 7 of
                        // each row's first byte.
                        if(luma < 160) output[(row * bytesPerRow) + (column / 8)] |= (byte)(0x80 >> column % 8);
                    }
                }
            }
            catch(Exception exception) when(exception is FormatException or ArgumentException or InvalidDataException or System.Runtime.InteropServices.ExternalException or OutOfMemoryException)
            {
                logger?.LogWarning(exception, "Receipt logo is invalid at {Element}; using text fallback.", path);
                return false;
            }

            // GS ! 0 clears the size before GS v 0; the height uses both bytes because rows can
            // pass 255.
            Bytes(0x1D,0x21,0,0x1D,0x76,0x30,0,(byte)bytesPerRow,(byte)(bytesPerRow>>8),(byte)rows,(byte)(rows>>8));
            Bytes(output);
            preview?.Raster(output, bytesPerRow, rows);
            // Queues a blank line, written by the next flush, below the image.
            Line("", path);
            return true;
        }

        /// <summary>
        /// Cleans the text and pads it to exactly the column width, on the left when align is right
        /// and on the right otherwise. Longer text is accepted only when overflow is 'truncate',
        /// and is then cut; the default mode is 'error'.
        /// </summary>
        internal static string FormatCell(string text, JsonElement column, string cellPath)
        {
            int width = column.GetProperty("width").GetInt32();
            text = Clean(text);
            if(text.Length > width)
            {
                ReceiptLayout.Require(ReceiptLayout.String(column, "overflow", "error") == "truncate", cellPath, $"Value exceeds column width {width}.");
                text = text[..width];
            }
            return ReceiptLayout.String(column, "align") == "right" ? text.PadLeft(width) : text.PadRight(width);
        }
    }
}
