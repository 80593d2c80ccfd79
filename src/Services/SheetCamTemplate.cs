using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ShadowBoardDesigner.Services;

/// Native SheetCam .cnc model used as a bit-compatible template.
internal sealed class SheetCamTemplate
{
    internal sealed record Section(string Name, Dictionary<string, string> Values);
    internal sealed record Operation(int Index, Dictionary<string, string> Values)
    {
        internal string Layer => Values.GetValueOrDefault("Layer", "");

        internal int Tool => int.Parse(Values["Tool"], System.Globalization.CultureInfo.InvariantCulture);

        internal double Depth => Number("Cut depth");

        internal double Number(string name) => double.Parse(Values[name], System.Globalization.CultureInfo.InvariantCulture);
    }

    private readonly byte[] _binary;

    internal IReadOnlyList<Section> Sections { get; }
    internal IReadOnlyList<Operation> Operations { get; }

    internal SheetCamTemplate(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The file is scanned as Latin-1 so each byte maps to one char, making the char index
        // equal to the byte offset used to split the array below.
        var marker = Encoding.Latin1.GetString(bytes).IndexOf("[BinaryDataStart]", StringComparison.Ordinal);
        if (marker < 0) throw new InvalidDataException("Die SheetCam-Vorlage enthält keinen nativen Zeichnungsblock.");

        // The binary block, starting at its marker, is kept byte for byte and appended unchanged
        // after the new header.
        _binary = bytes[marker..];
        // Only the text before the marker is decoded as UTF-8; the binary part would not survive a
        // text round trip.
        var text = Encoding.UTF8.GetString(bytes, 0, marker);
        // Each match is one "[Name]" header plus every line up to the next line starting with "["
        // or the end of text.
        Sections = Regex.Matches(text, @"(?ms)^\[([^\]\r\n]+)\]\r?\n(.*?)(?=^\[|\z)")
            .Select(match =>
            {
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var line in match.Groups[2].Value.Split('\n'))
                {
                    var equals = line.IndexOf('=');
                    // Lines without "=" or starting with it are skipped; a repeated key keeps its
                    // last value. Values are split at the first "=", so "a=b=c" stores "b=c".
                    if (equals > 0) values[line[..equals]] = line[(equals + 1)..].TrimEnd('\r');
                }
                return new Section(match.Groups[1].Value, values);
            })
            .ToArray();
        // Only sections named exactly "Part 0/OperationN" count; "/Custom" subsections fail the
        // anchored pattern.
        Operations = Sections.Select(section => (section, match: Regex.Match(section.Name, @"^Part 0/Operation(\d+)$")))
            .Where(entry => entry.match.Success)
            .Select(entry => new Operation(int.Parse(entry.match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), entry.section.Values))
            .OrderBy(operation => operation.Index)
            .ToArray();
        if (Operations.Count == 0) throw new InvalidDataException("Die SheetCam-Vorlage enthält keine Bearbeitungsprozesse.");
    }

    internal Dictionary<string, string> Tool(int number)
    {
        var tool = Sections.Where(section => Regex.IsMatch(section.Name, @"^Tool\d+$"))
            .SingleOrDefault(section => section.Values.GetValueOrDefault("Tool number") == number.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return tool?.Values ?? throw new InvalidDataException($"Werkzeug T{number} fehlt in der SheetCam-Vorlage.");
    }

    internal void Write(string path, StoredBoard board, string drawing, IReadOnlyList<Dictionary<string, string>> operations)
    {
        var header = new StringBuilder();
        foreach (var section in Sections)
        {
            // Template parts and the operation order are dropped here and rewritten below from the
            // given board and operations.
            if (section.Name.StartsWith("Part ", StringComparison.Ordinal) || section.Name == "OpOrder") continue;
            var values = new Dictionary<string, string>(section.Values);
            if (section.Name == "Misc") { values["Count"] = "1"; values["Optimisation"] = "0"; }
            if (section.Name == "Work")
            {
                values["Thickness"] = board.Height.ToString(System.Globalization.CultureInfo.InvariantCulture);
                values["X1"] = values["Y1"] = "0";
                // G17 keeps full double precision, so board size round-trips exactly.
                values["X2"] = board.Length.ToString("G17", System.Globalization.CultureInfo.InvariantCulture);
                values["Y2"] = board.Width.ToString("G17", System.Globalization.CultureInfo.InvariantCulture);
                values["isPolygon"] = "0";
            }
            WriteSection(section.Name, values);
        }

        WriteSection("OpOrder", new Dictionary<string, string>());
        WriteSection("Part 0", new Dictionary<string, string>
        {
            ["Angle"] = "0", ["copyOf"] = "-1", ["DrawingFile"] = drawing.Replace("\\", "\\\\"), ["enabled"] = "1", ["HRef"] = "0", ["VRef"] = "0", ["Locked"] = "0", ["name"] = "Board IT", ["XPos"] = (board.Length / 2d).ToString("G17", System.Globalization.CultureInfo.InvariantCulture), ["YPos"] = (board.Width / 2d).ToString("G17", System.Globalization.CultureInfo.InvariantCulture)
        });

        for (var index = 0; index < operations.Count; index++)
        {
            var op = new Dictionary<string, string>(operations[index]);
            // Operations are renumbered 0..n-1 in list order, replacing any template IDs.
            op["ID"] = index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            op["Enabled"] = "1";
            WriteSection("Part 0/Operation" + index.ToString(System.Globalization.CultureInfo.InvariantCulture), op);
            WriteSection("Part 0/Operation" + index.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/Custom", new Dictionary<string, string>());
        }

        using var output = File.Create(path);
        output.Write(Encoding.UTF8.GetBytes(header.ToString()));
        output.Write(_binary);

        void WriteSection(string name, IReadOnlyDictionary<string, string> values)
        {
            header.Append('[').Append(name).Append("]\r\n");
            foreach (var (key, value) in values) header.Append(key).Append('=').Append(value).Append("\r\n");
        }
    }
}
