using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ShadowBoardDesigner.Services;

internal static class DymoBoardLabel
{
    internal static void MovePreviousIndexes(string boardDirectory, int currentIndex)
    {
        if (currentIndex < 0) throw new ArgumentOutOfRangeException(nameof(currentIndex));
        foreach (var source in Directory.EnumerateFiles(boardDirectory, "*.label"))
        {
            var fileName = Path.GetFileName(source);
            var match = Regex.Match(fileName, @"_(\d+)_Etikett\.label$", RegexOptions.IgnoreCase);
            // Labels for the current index stay; all other numbered labels are moved into the
            // project data folder.
            if (!match.Success || !int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var index) || index == currentIndex) continue;
            var target = Path.Combine(BoardProjectData.Ensure(boardDirectory), fileName);
            // An existing label with the same name is not overwritten; the moved one gets a GUID
            // suffix.
            if (File.Exists(target)) target = Path.Combine(BoardProjectData.DirectoryPath(boardDirectory), Path.GetFileNameWithoutExtension(fileName) + "_" + Guid.NewGuid().ToString("N") + ".label");
            File.Move(source, target);
        }
    }

    internal static string Create(StoredBoard board, CustomerProjectDetails? customer, int index, string projectName, string boardFilePath)
    {
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
        // A missing or blank order number is shown as a dash.
        var order = customer?.OrderNumber?.Trim() ?? "";
        var indexText = index.ToString("00", CultureInfo.InvariantCulture);
        var fields = new[]
        {
            "Auftragsnummer: " + (order.Length > 0 ? order : "—"),
            "Bezeichnung: " + board.Name,
            "Index: " + indexText,
            "Größe: " + board.Length.ToString("0.#", CultureInfo.GetCultureInfo("de-DE")) + " × " + board.Width.ToString("0.#", CultureInfo.GetCultureInfo("de-DE")) + " mm",
            "Stärke: " + board.Height.ToString(CultureInfo.InvariantCulture) + " mm",
            "Materialfarbe: " + ApprovalBoardImage.ColorDescription(board),
            "Hersteller: info@hersteller.example"
        };
        // The QR code carries the printed fields plus contact, project and the full board file
        // path, one per line; missing customer values leave the prefix with an empty value.
        var qrText = string.Join("\n", new[] { "Muster Fertigung" }.Concat(fields).Concat(
        [
            "Ansprechpartner: " + customer?.Contact?.Trim(),
            "E-Mail: " + customer?.Email?.Trim(),
            "Telefon: " + customer?.Phone?.Trim(),
            "Ersteller: " + customer?.Contact?.Trim(),
            "Ersteller-E-Mail: " + customer?.Email?.Trim(),
            "Projekt: " + projectName.Trim(),
            "Ablageort: " + Path.GetFullPath(boardFilePath)
        ]));
        // Coordinates are in twips (1/1440 inch); the rounded rectangle outlines the whole label.
        var root = new XElement("DieCutLabel",
            new XAttribute("Version", "8.0"), new XAttribute("Units", "twips"),
            new XElement("PaperOrientation", "Landscape"), new XElement("Id", "LargeAddress"),
            new XElement("PaperName", "30321 Large Address"),
            new XElement("DrawCommands", new XElement("RoundRectangle",
                new XAttribute("X", 0), new XAttribute("Y", 0), new XAttribute("Width", 2025), new XAttribute("Height", 5020), new XAttribute("Rx", 270), new XAttribute("Ry", 270))),
            new XElement("ObjectInfo", new XElement("BarcodeObject", Common("BARCODE"),
                new XElement("Text", qrText), new XElement("Type", "QRCode"),
                new XElement("Size", "Small"), new XElement("TextPosition", "None"),
                Font("TextFont", "6"), Font("CheckSumFont", "6"), new XElement("TextEmbedding", "None"),
                new XElement("ECLevel", 0), new XElement("HorizontalAlignment", "Center"),
                new XElement("QuietZonesPadding", new XAttribute("Left", 90), new XAttribute("Top", 90),
                    new XAttribute("Right", 90), new XAttribute("Bottom", 90))),
                Bounds(280, 140, 2070, 1740)));
        for (var line = 0; line < fields.Length; line++)
        {
            var text = new XElement("TextObject", Common("DATEN_" + line), new XElement("HorizontalAlignment", "Left"),
                new XElement("VerticalAlignment", "Middle"), new XElement("TextFitMode", "ShrinkToFit"),
                new XElement("UseFullFontHeight", "True"), new XElement("Verticalized", "False"),
                new XElement("StyledText", new XElement("Element", new XElement("String", fields[line]),
                    new XElement("Attributes", Font("Font", "7.5"), Color("ForeColor", 255, 0)))));
            // Text lines sit right of the QR code, 240 twips apart, each 220 high, so seven lines
            // span from 140 to 1820.
            root.Add(new XElement("ObjectInfo", text, Bounds(2510, 140 + line * 240, 2400, 220)));
        }
        // The declaration is written by hand because converting an XElement to a string omits it.
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + root;
    }

    /// <summary>
    /// Shared properties every label object carries; the colours are black foreground on a
    /// transparent white background.
    /// </summary>
    private static object[] Common(string name) => [new XElement("Name", name),
        Color("ForeColor", 255, 0), Color("BackColor", 0, 255), new XElement("LinkedObjectName"),
        new XElement("Rotation", "Rotation0"), new XElement("IsMirrored", "False"), new XElement("IsVariable", "True")];
    private static XElement Color(string name, int alpha, int value) => new(name,
        new XAttribute("Alpha", alpha), new XAttribute("Red", value), new XAttribute("Green", value), new XAttribute("Blue", value));
    private static XElement Font(string name, string size) => new(name, new XAttribute("Family", "Arial"), new XAttribute("Size", size),
        new XAttribute("Bold", "False"), new XAttribute("Italic", "False"), new XAttribute("Underline", "False"), new XAttribute("Strikeout", "False"));
    private static XElement Bounds(int x, int y, int width, int height) => new("Bounds", new XAttribute("X", x), new XAttribute("Y", y),
        new XAttribute("Width", width), new XAttribute("Height", height));
}
