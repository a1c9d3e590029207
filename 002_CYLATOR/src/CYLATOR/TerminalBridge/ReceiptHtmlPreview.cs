using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace CYLATOR.TerminalBridge;

/// <summary>
/// Records what the ESC/POS renderer prints (lines, alignment, bold, double height, rules, logo
/// rasters and feeds) and writes it as one self-contained HTML page on paper of the layout's
/// width. One printer dot is 0.125 mm (203 dpi) and one character cell is 12 dots wide.
/// </summary>
internal sealed class ReceiptHtmlPreview
{
    private const double MillimetresPerDot = 25.4 / 203;
    private readonly ReceiptLayout layout;
    private readonly StringBuilder body = new();
    private string align = "left";
    private bool bold;
    private bool doubleHeight;

    public ReceiptHtmlPreview(ReceiptLayout layout)
    {
        this.layout = layout;
    }

    public void Style(byte alignment, bool bold, bool doubleHeight)
    {
        align = alignment switch { 1 => "center", 2 => "right", _ => "left" };
        this.bold = bold;
        this.doubleHeight = doubleHeight;
    }

    public void Line(string text, int heightDots)
    {
        string style = $"height:{Mm(heightDots)};text-align:{align}" + (bold ? ";font-weight:bold" : "");
        string content = WebUtility.HtmlEncode(text);
        body.Append($"<div class=\"l\" style=\"{style}\">{(doubleHeight ? $"<span class=\"d\">{content}</span>" : content)}</div>\n");
    }

    /// <summary>
    /// ESC d feeds whole lines at the line spacing in force.
    /// </summary>
    public void Feed(int lines, int spacingDots) => FeedDots(lines * spacingDots);

    public void FeedDots(int dots) => body.Append($"<div style=\"height:{Mm(dots)}\"></div>\n");

    public void Divider(byte[] data, int bytesPerRow, int rows) => Raster(data, bytesPerRow, rows);

    /// <summary>
    /// The raster is the printer's 1-bit image, most significant bit leftmost and 1 for a black
    /// dot. It is inlined as a PNG at one dot per printer dot.
    /// </summary>
    public void Raster(byte[] data, int bytesPerRow, int rows)
    {
        using Bitmap bitmap = new(bytesPerRow * 8, rows, PixelFormat.Format1bppIndexed);
        BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, rows), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
        byte[] row = new byte[bytesPerRow];
        for (int index = 0; index < rows; index++)
        {
            // The default 1-bit palette has black at 0, so printer dots are inverted.
            for (int column = 0; column < bytesPerRow; column++) row[column] = (byte)~data[(index * bytesPerRow) + column];
            Marshal.Copy(row, 0, bits.Scan0 + (index * bits.Stride), bytesPerRow);
        }
        bitmap.UnlockBits(bits);
        using MemoryStream png = new();
        bitmap.Save(png, ImageFormat.Png);
        body.Append($"<div style=\"text-align:{align}\"><img alt=\"\" style=\"width:{Mm(bytesPerRow * 8)};height:{Mm(rows)}\" src=\"data:image/png;base64,{Convert.ToBase64String(png.ToArray())}\"></div>\n");
    }

    public string ToHtml()
    {
        // The font is sized so that one monospace character (0.6 em) fills a 12-dot cell.
        return "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Receipt</title><style>\n"
            + $"@page {{ size: {layout.PaperWidthMm}mm auto; margin: 0; }}\n"
            + $"body {{ margin: 0; background: #fff; }} .paper {{ width: {layout.PaperWidthMm}mm; padding: 2mm 0; margin: 0 auto; }}\n"
            + $".receipt {{ width: {Mm(layout.PrintableWidthDots)}; margin: 0 auto; font-family: 'DejaVu Sans Mono', Consolas, monospace; font-size: {Mm(20)}; color: #000; }}\n"
            + $".l {{ white-space: pre; overflow: visible; line-height: {Mm(24)}; }} .d {{ display: inline-block; transform: scaleY(2); transform-origin: top; }} img {{ display: inline-block; image-rendering: pixelated; }}\n"
            + "</style></head><body><div class=\"paper\"><div class=\"receipt\">\n"
            + body
            + "</div></div></body></html>\n";
    }

    private static string Mm(int dots) => (dots * MillimetresPerDot).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "mm";
}
