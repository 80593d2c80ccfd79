using System;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace ShadowBoardDesigner.Services;

internal static class ApprovalDrawingPdf
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    // The core build of PDFsharp finds no Windows font by itself, so Segoe UI comes from the
    // Windows font folder.
    static ApprovalDrawingPdf() => GlobalFontSettings.FontResolver = new SegoeUiFontResolver();

    private sealed class SegoeUiFontResolver : IFontResolver
    {
        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
            familyName.Equals("Segoe UI", StringComparison.OrdinalIgnoreCase) ? new(bold ? "segoeuib" : "segoeui") : null;
        public byte[]? GetFont(string faceName) =>
            File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), faceName + ".ttf"));
    }

    /// <summary>
    /// Writes a one-page A4 PDF to path. The board image is scaled to fit the layout box, and
    /// customerReceipt switches the title, the notice text and whether a signature line is drawn.
    /// </summary>
    internal static void Write(string path, StoredBoard board, ProjectState project, ApprovalBoardImage image, bool hasContourConflict = false, int revisionIndex = 0, bool customerReceipt = false)
    {
        var quote = ApprovalPricing.Calculate(board);
        using var document = new PdfDocument();
        var documentTitle = customerReceipt ? "Dein Shadowboard" : "Freigabezeichnung";
        document.Info.Title = $"Board IT · {documentTitle} · {board.Name} · Index {revisionIndex:00}";
        var page = document.AddPage(); page.Size = PdfSharp.PageSize.A4;
        using var imageStream = new MemoryStream(image.Png, false);
        using var boardImage = XImage.FromStream(imageStream);
        using var logoStream = ApprovalDrawingBrand.OpenLogo();
        using var logo = XImage.FromStream(logoStream);
        using (var graphics = XGraphics.FromPdfPage(page))
        {
            var right = page.Width.Point - 40; const double top = 16;
            var title = new XFont("Segoe UI", 24, XFontStyleEx.Bold);
            var ui = new XFont("Segoe UI", 12, XFontStyleEx.Bold);
            var caption = new XFont("Segoe UI", 10);
            var boardCaption = new XFont("Segoe UI", 8.5);
            var customerCaption = new XFont("Segoe UI", 7.5);
            var costFont = new XFont("Segoe UI", 8.5); var total = new XFont("Segoe UI", 10, XFontStyleEx.Bold);
            var boardName = new XFont("Segoe UI", 14, XFontStyleEx.Bold);
            var value = new XFont("Segoe UI", 9);
            var ink = new XSolidBrush(XColor.FromArgb(28, 42, 49)); var accent = new XSolidBrush(XColor.FromArgb(24, 88, 85));
            var line = new XPen(XColor.FromArgb(203, 216, 216), .6);
            // 100/3 ≈ 33.3 pt high and 128 pt wide, so the claim below is scaled to the same
            // width.
            const double logoHeight = 100d / 3;
            graphics.DrawImage(logo, 40, top, 128, logoHeight);
            var claimSize = graphics.MeasureString("Ordnung in Schaumstoff", value);
            // Scales the font so the claim spans exactly the 128 pt logo width; the 0.001 floor
            // guards against division by zero.
            var claimFont = new XFont("Segoe UI", value.Size * 128 / Math.Max(.001, claimSize.Width));
            graphics.DrawString("Ordnung in Schaumstoff", claimFont, new XSolidBrush(XColor.FromArgb(25, 58, 105)), 40, 61);
            graphics.DrawString(documentTitle, title, ink, 40, 99);
            Right(DateTime.Now.ToString("dd.MM.yyyy", German), value, top + 32);
            graphics.DrawLine(line, 40, 111, right, 111);
            var customerColumns = ApprovalDrawingCustomerData.Columns(board, project);
            // Columns can wrap to different heights, so the block's lowest baseline decides where
            // the board layout starts.
            double customerColumnWidth = (right - 40) / customerColumns.Length; double maximumCustomerTextBottom = 124;
            for (int column = 0; column < customerColumns.Length; column++)
            {
                double y = 124;
                foreach (var field in customerColumns[column])
                {
                    double bottom = Info(
                        field.Label,
                        field.Value,
                        40 + column * customerColumnWidth,
                        y,
                        customerColumnWidth - (field.Emphasized ? 0 : 8),
                        field.Emphasized ? boardName : boardCaption,
                        field.Emphasized);
                    maximumCustomerTextBottom = Math.Max(maximumCustomerTextBottom, bottom);
                    y = bottom + 9;
                    if (!field.Emphasized) continue;
                    // The index sits one line below the board name, right-aligned to the page edge
                    // like the name.
                    Right($"Index {revisionIndex:00}", value, y + value.Size);
                    maximumCustomerTextBottom = Math.Max(maximumCustomerTextBottom, y + value.Size);
                    y += value.Size + 9;
                }
            }
            var noteFont = caption;
            var noteLines = new System.Collections.Generic.List<string>();
            string noteText = customerReceipt ? ApprovalDrawingNotice.ForCustomerReceipt(hasContourConflict) : ApprovalDrawingNotice.ForBoard(hasContourConflict);
            // Shrinks the notice font in 0.5 pt steps from 10 to 8 pt until the wrapped text fits
            // in 52 pt. If even 8 pt overflows, the last layout is kept.
            for (double size = 10; size >= 8.0; size -= .5)
            {
                noteFont = new XFont("Segoe UI", size); noteLines.Clear();
                foreach (var paragraph in noteText.Split('\n'))
                {
                    string current = "";
                    foreach (string word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    {
                        string candidate = current.Length == 0 ? word : current + " " + word;
                        // A single word wider than the line is still placed on its own line rather
                        // than dropped.
                        if (current.Length > 0 && graphics.MeasureString(candidate, noteFont).Width > right - 40)
                        {
                            noteLines.Add(current);
                            current = word;
                            continue;
                        }
                        current = candidate;
                    }
                    noteLines.Add(current);
                }
                if (noteLines.Count * noteFont.GetHeight() <= 52) break;
            }
            // Any overflow beyond 52 pt shifts the drawing box and every cost line up by the same
            // amount, so the notice never runs into the signature line at 776.
            double extraNoticeHeight = Math.Max(0, noteLines.Count * noteFont.GetHeight() - 52);
            double boardTop = maximumCustomerTextBottom + 16;
            graphics.DrawString("Boardlayout", ui, accent, 40, boardTop);
            double drawingTop = boardTop + 11, maximumDrawingBottom = 550 - extraNoticeHeight, drawingHeight = maximumDrawingBottom - drawingTop;
            graphics.DrawRectangle(line, 40, drawingTop, right - 40, drawingHeight);
            // The 8 pt margins leave 4 pt padding on each side, and the image is scaled uniformly
            // and centred vertically.
            double fit = Math.Min((right - 48) / image.Width, (drawingHeight - 8) / image.Height); double drawnWidth = image.Width * fit, drawnHeight = image.Height * fit;
            graphics.DrawImage(boardImage, 44, drawingTop + (drawingHeight - drawnHeight) / 2, drawnWidth, drawnHeight);
            graphics.DrawString($"Außenmaße  {board.Length.ToString("0.##", German)} × {board.Width.ToString("0.##", German)} × {board.Height} mm", value, ink, 40, 562 - extraNoticeHeight);
            Right("Boardfarbe  " + ApprovalBoardImage.ColorDescription(board), value, 562 - extraNoticeHeight);
            graphics.DrawString("Kosten", total, accent, 40, 579 - extraNoticeHeight);
            graphics.DrawLine(line, 40, 584 - extraNoticeHeight, right, 584 - extraNoticeHeight);
            // Pair already subtracts the notice overflow, so its y values are the unshifted
            // positions.
            Pair($"Stückzahl  {board.Quantity}   ·   Fläche je Einlage  {quote.Area.ToString("0.0000", German)} m²",
                "Materialpreis  " + Money(quote.Rate) + " / m²", 596);
            Pair("Design / Programm  " + Money(30m),
                "Mengenrabatt  " + quote.Discount.ToString("0.#%", German), 607);
            Pair((quote.MinimumApplied ? "Mindestpreis" : "Einlage nach Rabatt") + "  " + Money(quote.BoardPrice),
                "Laserung je Einlage  " + Money(quote.Laser), 618);
            // Objects beyond 15 per insert are charged at 1.50 € each.
            Pair($"Objekte je Einlage  {quote.ObjectCount} · 15 enthalten",
                $"Objektzuschlag  {quote.AdditionalObjectCount} × {Money(1.50m)} = {Money(quote.ObjectSurcharge)}", 629);
            graphics.DrawLine(line, 40, 636 - extraNoticeHeight, right, 636 - extraNoticeHeight);
            string piecePrice = "Stückpreis netto  " + Money(quote.UnitPrice);
            graphics.DrawString(piecePrice, total, ink, 40, 650 - extraNoticeHeight);
            Right("Gesamtpreis netto  " + Money(quote.Total(board.Quantity)), total, 650 - extraNoticeHeight);
            graphics.DrawString("Preise ohne MwSt. und Versand.", costFont, ink, 40, 662 - extraNoticeHeight);
            graphics.DrawString(customerReceipt ? "Bitte beachten" : "Freigabe", ui, accent, 40, 686 - extraNoticeHeight);
            double noticeY = 694 - extraNoticeHeight;
            for (int i = 0; i < noteLines.Count; i++) graphics.DrawString(noteLines[i], noteFont, ink, 40, noticeY + noteFont.Size + i * noteFont.GetHeight());
            if (!customerReceipt) graphics.DrawString("Datum  ____________________        Unterschrift  ______________________________", caption, ink, 40, 776);
            graphics.DrawLine(line, 40, 786, right, 786);
            var footerFont = new XFont("Segoe UI", 8);
            var columns = ApprovalDrawingFooter.Columns;
            var widths = columns.Select(column => column.Max(line => graphics.MeasureString(line, footerFont).Width)).ToArray();
            // The leftover width is split evenly between columns, so the first column starts at
            // the left margin and the last ends at the right margin.
            double footerLeft = 40, gap = (right - 40 - widths.Sum()) / (columns.Length - 1);
            for (int column = 0; column < columns.Length; column++)
            {
                for (int i = 0; i < columns[column].Count; i++) graphics.DrawString(columns[column][i], footerFont, ink, footerLeft, 796 + i * 9);
                footerLeft += widths[column] + gap;
            }
            void Right(string text, XFont font, double y) => graphics.DrawString(text, font, ink, right - graphics.MeasureString(text, font).Width, y);
            void Pair(string left, string right, double y) { y -= extraNoticeHeight; graphics.DrawString(left, costFont, ink, 40, y); Right(right, costFont, y); }
            // Draws a label and its value below it and returns the last baseline used; for an
            // empty value it returns y, so no space is reserved.
            double Info(string label, string value, double x, double y, double maxWidth, XFont font, bool keepWords = false)
            {
                double labelX = keepWords ? x + maxWidth - graphics.MeasureString(label, customerCaption).Width : x;
                graphics.DrawString(label, customerCaption, accent, labelX, y); if (string.IsNullOrWhiteSpace(value)) return y;
                if (keepWords)
                {
                    var (titleFont, titleLines) = FitBoardTitle(graphics, value, maxWidth, font.Size);
                    double bottom = y;
                    for (int i = 0; i < titleLines.Count; i++)
                    {
                        bottom = y + titleFont.Size + 2 + i * (titleFont.Size + 1.5);
                        double titleX = x + maxWidth - graphics.MeasureString(titleLines[i], titleFont).Width;
                        graphics.DrawString(titleLines[i], titleFont, ink, titleX, bottom);
                    }
                    return bottom;
                }
                // Shrinks the font, never below 6.5 pt, so the longest single word fits the column
                // width.
                double wordWidth = value.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).Max(word => graphics.MeasureString(word, font).Width);
                if (wordWidth > maxWidth) font = new XFont("Segoe UI", Math.Max(6.5, font.Size * maxWidth / wordWidth));
                double lineHeight = font.Size + 1.5;
                double lastBaseline = y + font.Size + 2;
                string remaining = value.Trim().Replace("\r", "");
                // At most four lines. The fourth ends with an ellipsis when text still remains
                // after it.
                for (int line = 0; line < 4 && remaining.Length > 0; line++)
                {
                    lastBaseline = y + font.Size + 2 + line * lineHeight;
                    int newline = remaining.IndexOf('\n');
                    string paragraph = newline < 0 ? remaining : remaining[..newline];
                    string suffix = line == 3 && (newline >= 0 || graphics.MeasureString(paragraph, font).Width > maxWidth) ? "…" : "";
                    int count = paragraph.Length;
                    while (count > 0 && graphics.MeasureString(paragraph[..count] + suffix, font).Width > maxWidth) count--;
                    int wordEnd = paragraph[..count].LastIndexOf(' ');
                    // Breaks at a space only when that keeps more than half the fitted characters;
                    // otherwise the word is split hard.
                    if (count < paragraph.Length && wordEnd > count / 2) count = wordEnd;
                    graphics.DrawString(paragraph[..count] + suffix, font, ink, x, lastBaseline);
                    remaining = remaining[count..].TrimStart();
                }
                return lastBaseline;
            }
        }
        document.Save(path);
    }
    private static string Money(decimal amount) =>
        amount.ToString("N2", German) + " €";
    /// <summary>
    /// Chooses the largest bold size, up to maximumSize, at which the title wraps into at most four
    /// lines with no line wider than width.
    /// </summary>
    private static (XFont Font, System.Collections.Generic.List<string> Lines) FitBoardTitle(XGraphics graphics, string title, double width, double maximumSize)
    {
        var words = title.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        (XFont Font, System.Collections.Generic.List<string> Lines) Layout(double size)
        {
            var font = new XFont("Segoe UI", size, XFontStyleEx.Bold);
            var lines = new System.Collections.Generic.List<string>();
            string current = "";
            foreach (string word in words)
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (current.Length > 0 && graphics.MeasureString(candidate, font).Width > width)
                {
                    lines.Add(current);
                    current = word;
                    continue;
                }
                current = candidate;
            }
            if (current.Length > 0) lines.Add(current);
            return (font, lines);
        }
        bool Fits((XFont Font, System.Collections.Generic.List<string> Lines) layout) =>
            layout.Lines.Count <= 4 && layout.Lines.All(line => graphics.MeasureString(line, layout.Font).Width <= width);
        var full = Layout(maximumSize);
        if (Fits(full)) return full;
        // Twenty bisection steps between 0.1 pt and the maximum narrow the size to about
        // maximumSize/1,000,000. If nothing fits, the 0.1 pt layout is used.
        double low = .1, high = maximumSize;
        var bestLayout = Layout(low);
        for (int step = 0; step < 20; step++)
        {
            double middle = (low + high) / 2;
            var layout = Layout(middle);
            if (Fits(layout)) { low = middle; bestLayout = layout; }
            else high = middle;
        }
        return bestLayout;
    }
}
