using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Erzeugt die fachliche Summenübersicht aus den bereits verwendeten Freigabedaten.
/// </summary>
internal static class ApprovalObjectTotals
{
    internal sealed record Counts(string Name, int ObjectCount, int Quantity);

    internal static string Text(string title, IReadOnlyList<ApprovalDrawingArchive.Entry> entries)
    {
        // Entries without a readable count are listed but excluded from both sums, and the final
        // warning reports how many.
        var counted = entries.Where(entry => entry.ObjectCount.HasValue).ToArray();
        var lines = new List<string>
        {
            "Plusobjekte – " + title,
            "",
            $"Aktuelle Freigabezeichnungen: {entries.Count}",
            $"Plusobjekte je Zeichnung: Anzahl über {ApprovalPricing.IncludedObjectCount} berechnungsrelevanten Objekten je Board.",
            "PDF und Excel desselben Boards werden einmal gezählt; frühere Indizes werden nicht addiert.",
            "Griffmulden und Boardaußenkontur zählen nicht; zusammengehörige Schnittsegmente zählen als ein Objekt.",
            ""
        };

        // Sorted by board name ignoring case so the summary order does not depend on archive
        // order.
        foreach (var entry in entries.OrderBy(entry => entry.BoardName, StringComparer.CurrentCultureIgnoreCase))
        {
            // Unnamed boards fall back to the PDF file name so each block still has a heading.
            var boardName = string.IsNullOrWhiteSpace(entry.BoardName) ? Path.GetFileNameWithoutExtension(entry.Pdf) : entry.BoardName;
            lines.Add($"Board: {boardName} · Index {entry.Index:00}");
            lines.Add(entry.ObjectCount is null
                ? "Objektanzahl nicht verfügbar – dieses Board bitte erneut senden."
                : $"Objekte je Board: {entry.ObjectCount} · Plusobjekte je Board: {PlusObjects(entry)} · Stückzahl: {entry.Quantity} · Plusobjekte mit Stückzahl: {PlusObjects(entry) * entry.Quantity}");
            lines.Add("Freigabezeichnung: " + entry.Pdf);
            lines.Add("");
        }

        lines.Add($"Summe Plusobjekte aller aktuellen Zeichnungen (je Board einmal): {counted.Sum(PlusObjects)}");
        lines.Add($"Summe Plusobjekte einschließlich bestellter Stückzahlen: {counted.Sum(entry => PlusObjects(entry) * entry.Quantity)}");
        if (counted.Length != entries.Count)
        {
            lines.Add($"Achtung: {entries.Count - counted.Length} Zeichnung(en) ohne auslesbare Objektanzahl; Summen noch unvollständig.");
        }

        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    internal static Counts? ReadPreviousWorkbook(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            using var archive = ZipFile.OpenRead(path);
            var entry = archive.GetEntry("xl/worksheets/sheet1.xml");
            // Rejects oversized entries before parsing; together with the character limit below
            // this bounds memory for an arbitrary file.
            if (entry is null || entry.Length > 4 * 1024 * 1024)
            {
                return null;
            }

            using var input = entry.Open();
            // DTDs are prohibited and no resolver is set, so the sheet cannot pull in external
            // content.
            using var reader = XmlReader.Create(input, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 4 * 1024 * 1024
            });
            var document = XDocument.Load(reader);
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            // ToDictionary throws ArgumentException on duplicate cell references, which the filter
            // below turns into null.
            var cells = document.Descendants(ns + "c").ToDictionary(cell => (string?)cell.Attribute("r") ?? "");
            // The fixed label in A28 confirms the expected layout before B28 and D27 are trusted.
            if (!cells.TryGetValue("A28", out var labelCell) ||
                string.Concat(labelCell.Descendants(ns + "t").Select(text => text.Value)) != "Objekte je Einlage")
            {
                return null;
            }

            // A negative object count or a quantity below 1 rejects the whole workbook rather than
            // producing partial counts.
            if (!ReadInteger("B28", out var objectCount) || objectCount < 0 || !ReadInteger("D27", out var quantity) || quantity < 1)
            {
                return null;
            }

            // A missing job cell is allowed and yields an empty name.
            cells.TryGetValue("D3", out var jobCell);
            return new Counts(jobCell is null ? "" : string.Concat(jobCell.Descendants(ns + "t").Select(text => text.Value)), objectCount, quantity);

            bool ReadInteger(string reference, out int value)
            {
                value = 0;
                return cells.TryGetValue(reference, out var cell) && int.TryParse(cell.Element(ns + "v")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or XmlException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Requires ObjectCount to be set; callers pass only counted entries. Example: 18 objects give
    /// 3, 12 give 0.
    /// </summary>
    internal static long PlusObjects(ApprovalDrawingArchive.Entry entry)
        => Math.Max(0, entry.ObjectCount!.Value - ApprovalPricing.IncludedObjectCount);
}
