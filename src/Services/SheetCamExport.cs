using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ShadowBoardDesigner.Services;

/// <summary>SheetCam generation: reliefs and NC validation.</summary>
internal static class SheetCamExport
{
    internal sealed class Result(string workingDirectory, IReadOnlyList<(string Source, string Destination)> files) : IDisposable
    {
        internal IReadOnlyList<(string Source, string Destination)> Files => files;
        public void Dispose()
        {
            // Deletion is limited to folders under the temp CAM root, so a bad path never removes
            // anything outside it.
            var root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "BoardIT-CAM-Auftraege")) + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(workingDirectory);
            if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase) && Directory.Exists(path)) Directory.Delete(path, true);
        }
    }

    internal static async Task<Result> Generate(StoredBoard board, string dxf, string boardDirectory, int index,
        IProgress<string>? progress = null, CancellationToken cancellation = default)
    {
        AppDistribution.RequireManufacturing();
        var working = Path.Combine(Path.GetTempPath(), "BoardIT-CAM-Auftraege", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(working);
        // This empty result exists only so a failure can delete the working folder; on success a
        // new Result owns the same folder.
        var result = new Result(working, Array.Empty<(string, string)>());
        try
        {
            var settings = SheetCamWorker.ReadSettings(); var template = new SheetCamTemplate(SheetCamWorker.TemplatePath(settings, board.Height));
            var drawing = new SheetCamDrawing(dxf); var operations = new SheetCamOperations(template, drawing, board);
            var stem = Path.GetFileNameWithoutExtension(ManufacturingFileNames.Create(board, index, ".nc"));
            var camDrawing = Path.Combine(working, stem + "_CAM.dxf"); var prepared = Path.Combine(working, "Vorbereitet.job"); var job = Path.Combine(working, stem + ".job"); var nc = Path.Combine(working, stem + ".nc");
            drawing.Write(camDrawing);
            template.Write(prepared, board, camDrawing, operations.Steps.Select(step => step.Values).ToArray());
            progress?.Report("SheetCam berechnet die Grundbearbeitung …");
            await SheetCamWorker.Run(settings, working, prepared, camDrawing, job, nc, cancellation);
            // Reliefs are derived from the first NC output, so a second SheetCam run is needed
            // only when extras were added.
            operations.AddReliefProcesses(nc);
            if (operations.Extras.Count > 0)
            {
                drawing.Write(camDrawing, operations.Extras);
                template.Write(prepared, board, camDrawing, operations.Steps.Select(step => step.Values).ToArray());
                progress?.Report("SheetCam berechnet Vorfräsungen und Spanbrecher …");
                await SheetCamWorker.Run(settings, working, prepared, camDrawing, job, nc, cancellation);
            }
            ValidateNc(nc, board, operations);
            var boardData = BoardProjectData.Ensure(boardDirectory);
            var finalDrawing = Path.Combine(boardData, stem + "_CAM.dxf"); PatchDrawingPath(job, finalDrawing);
            return new Result(working, new[] { (camDrawing, finalDrawing), (job, Path.Combine(boardDirectory, stem + ".job")), (nc, Path.Combine(boardDirectory, stem + ".nc")) });
        }
        catch { result.Dispose(); throw; }
    }

    private static void PatchDrawingPath(string job, string drawing)
    {
        var bytes = File.ReadAllBytes(job);
        // Latin1 maps each byte to one char, so the index found equals the byte offset of the
        // binary block even when the text before it holds multibyte UTF-8.
        var marker = Encoding.Latin1.GetString(bytes).IndexOf("[BinaryDataStart]", StringComparison.Ordinal);
        if (marker < 0) throw new InvalidDataException("Der berechnete SheetCam-Job enthält keinen Zeichnungsblock.");
        var text = Encoding.UTF8.GetString(bytes, 0, marker);
        // Exactly one DrawingFile line is required, so the replacement never rewrites several
        // lines or none.
        if (Regex.Matches(text, @"(?m)^DrawingFile=").Count != 1) throw new InvalidDataException("Der SheetCam-Job enthält keine eindeutige Zeichnungsreferenz.");
        // If the stored path has doubled backslashes, the new path is escaped the same way so the
        // job keeps its own path style.
        text = Regex.Replace(text, @"(?m)^DrawingFile=([^\r\n]*)", match => "DrawingFile=" + (match.Groups[1].Value.Contains(@"\\", StringComparison.Ordinal) ? drawing.Replace(@"\", @"\\") : drawing));
        using var stream = File.Create(job);
        // Only the text header is re-encoded; the binary block after the marker is copied byte for
        // byte.
        stream.Write(Encoding.UTF8.GetBytes(text)); stream.Write(bytes.AsSpan(marker));
    }

    private static void ValidateNc(string path, StoredBoard board, SheetCamOperations operations)
    {
        var text = File.ReadAllText(path);
        // The lookahead stops G21 from matching inside a longer code such as G210 or G21.5.
        foreach (var expected in new[] { "G21", "G90", "M30" })
            if (!Regex.IsMatch(text, @"\b" + expected + @"(?![\d.])")) throw new InvalidDataException("Die NC-Ausgabe enthält nicht die erwartete Maschinenbasis: " + expected);
        var sections = SheetCamOperations.ReadSections(path, operations.Steps);
        if (sections.Count == 0) throw new InvalidDataException("Das NC-Programm enthält keine Fräsbewegungen.");
        foreach (var step in operations.Steps)
        {
            // NC sections are matched by the first word of the step name only.
            var name = step.Name.Split(' ', 2)[0];
            if (!sections.TryGetValue(name, out var cuts))
            {
                // A missing section is allowed only for steps that are not board cuts.
                if (SheetCamOperations.IsBoardCut(step.Group, board.Height)) throw new InvalidDataException("Die NC-Ausgabe enthält keinen Schnitt für " + step.Group.SourceLayer + ".");
                continue;
            }
            // Depths get 0.01 mm tolerance against rounding in the NC output; NaN or infinity
            // fails.
            if (cuts.Any(section => !double.IsFinite(section.Depth) || section.Depth > step.Depth + .01 || section.Depth > board.Height + .01)) throw new InvalidDataException("Die berechnete Frästiefe überschreitet die Vorgabe für " + step.Group.SourceLayer + ".");
            // For a through cut, no section may go deeper than board height minus 0.05 mm (0.001
            // tolerance), and the deepest section must match the step depth within 0.001. On a 19
            // mm board every pass must stay at or above 18.95 mm.
            if (SheetCamOperations.IsBoardCut(step.Group, board.Height) && (cuts.Any(section => section.Depth > board.Height - .05 + .001) || Math.Abs(cuts.Max(section => section.Depth) - step.Depth) > .001))
                throw new InvalidDataException("Die NC-Ausgabe hält die Durchfrästiefe mit 0,05 mm Restboden nicht ein: " + step.Group.SourceLayer + ".");
        }
    }
}
