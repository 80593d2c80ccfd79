using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace ShadowBoardDesigner.Services;

internal static class StepImportService
{
    internal sealed record Result(DxfImportService.Result Board, int RoundedDepths, int SeparatedObjects = 0);
    private sealed record Profile(string Layer, double[][] Vertices);
    private sealed record Extraction(Profile[] Contours, int RoundedDepths, string? Error);

    /// <summary>
    /// Runs the FreeCAD macro on a STEP file, reads the exported contours and builds a board whose
    /// polygons are all marked as STEP imports.
    /// </summary>
    internal static async Task<Result> Read(string path)
    {
        var toolPath = FindFreeCad()
            ?? throw new InvalidDataException("Für STEP-Dateien wird FreeCAD benötigt. Installiere FreeCAD oder füge FreeCADCmd.exe zum PATH hinzu.");
        var macro = Path.Combine(AppContext.BaseDirectory, "StepBoardImport.FCMacro");
        if (!File.Exists(macro))
            throw new InvalidDataException("Das STEP-Importskript fehlt in der Board IT-Installation.");

        var directory = Directory.CreateTempSubdirectory("BoardIT-STEP-");
        var output = Path.Combine(directory.FullName, "contours.json");
        try
        {
            var startInfo = new ProcessStartInfo(toolPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(macro);
            // Paths reach the macro through environment variables, since only the macro itself is
            // passed as an argument.
            startInfo.Environment["BOARDIT_STEP_INPUT"] = path;
            startInfo.Environment["BOARDIT_STEP_OUTPUT"] = output;

            using var process = Process.Start(startInfo) ?? throw new InvalidDataException("FreeCAD konnte nicht gestartet werden.");
            // Closing stdin keeps the tool from waiting on console input.
            process.StandardInput.Close();
            // Both streams are drained concurrently so a full pipe buffer cannot stall the process
            // before it exits.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
                await Task.WhenAll(stdout, stderr);
            }
            catch (OperationCanceledException)
            {
                // The whole process tree is killed, then awaited, so the temp directory is free to
                // delete afterwards.
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync();
                throw new InvalidDataException("Die STEP-Auswertung hat das Zeitlimit von zwei Minuten erreicht.");
            }
            // A missing output file is the failure signal; stderr is only traced, and the user
            // gets a generic message.
            if (!File.Exists(output))
            {
                var error = await stderr;
                Trace.TraceWarning("FreeCAD STEP: {0}", error);
                throw new InvalidDataException("FreeCAD konnte die STEP-Geometrie nicht auswerten.");
            }
            using var stream = File.OpenRead(output);
            var extraction = JsonSerializer.Deserialize<Extraction>(stream, JsonSerializerOptions.Web);
            // An error reported by the macro takes precedence over checking the contour list.
            if (extraction?.Error is { Length: > 0 } importError)
                throw new InvalidDataException(importError);
            if (extraction?.Contours is not { Length: > 0 } profiles)
                throw new InvalidDataException("Die STEP-Datei enthält keine geschlossenen Fräskonturen.");
            var outlines = new List<DxfImportService.Outline>();
            foreach (var profile in profiles)
            {
                // Each vertex must be exactly x, y and a third value, all finite, which becomes
                // the ContourVertex's second argument.
                if (profile.Vertices.Any(vertex => vertex.Length != 3 || vertex.Any(value => !double.IsFinite(value))))
                    throw new InvalidDataException("Eine STEP-Kontur enthält ungültige Koordinaten.");
                outlines.Add(new DxfImportService.Outline(profile.Layer, new ClosedPolyline(profile.Vertices.Select(
                    vertex => new ContourVertex(new System.Windows.Point(vertex[0], vertex[1]), vertex[2]))), null));
            }
            var separated = StepContourSeparation.Apply(outlines);
            var imported = DxfImportService.CreateBoard(Path.GetFileNameWithoutExtension(path), separated.Outlines, 0);
            // Any skipped contour rejects the whole insert instead of importing it partially.
            if (imported.Skipped > 0)
                throw new InvalidDataException("Mindestens eine Fräskontur ist ungültig. Die Einlage wurde nicht importiert.");
            var objects = imported.Board.Objects.Select(placement => placement with
            {
                Object = placement.Object with
                {
                    Polygons = placement.Object.Polygons.Select(polygon => polygon with { IsStepImport = true }).ToList()
                }
            }).ToList();
            return new Result(imported with { Board = imported.Board with { Objects = objects } },
                extraction.RoundedDepths, separated.Separated);
        }
        catch (Exception ex) when (ex is JsonException or System.ComponentModel.Win32Exception)
        {
            throw new InvalidDataException("Die STEP-Auswertung mit FreeCAD ist fehlgeschlagen.", ex);
        }
        finally
        {
            // Deleting the file first lets the non-recursive directory delete succeed; File.Delete
            // does not throw when the file was never written.
            File.Delete(output);
            directory.Delete();
        }
    }

    /// <summary>
    /// Search order: the per-user tools folder, preferring a copy inside a "bin" folder, then
    /// Program Files FreeCAD folders in descending name order, then each PATH entry with
    /// surrounding quotes stripped.
    /// </summary>
    private static string? FindFreeCad()
    {
        var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ShadowBoardDesigner", "Tools", "FreeCAD");
        if (Directory.Exists(programs) && Directory.EnumerateFiles(programs, "FreeCADCmd.exe", SearchOption.AllDirectories)
            .OrderByDescending(path => string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), "bin", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault() is { } portable)
            return portable;
        var files = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (Directory.Exists(files))
            foreach (var directory in Directory.EnumerateDirectories(files, "FreeCAD*").OrderDescending())
            {
                var candidate = Path.Combine(directory, "bin", "FreeCADCmd.exe");
                if (File.Exists(candidate))
                    return candidate;
            }
        return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(directory => Path.Combine(directory.Trim('"'), "FreeCADCmd.exe")).FirstOrDefault(File.Exists);
    }
}
