using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Führt Konturoperationen außerhalb des kooperativen WPF-Threads aus. Die Zeitgrenze stellt damit ein Betriebssystemprozess sicher.
/// </summary>
internal static class StampProcess
{
    private const string Argument = "--stamp-process";
    /// <summary>
    /// The 16 MiB limit is checked on the request before start, by the worker on reading, and on
    /// the response.
    /// </summary>
    private const long MaximumBytes = 16 * 1024 * 1024;
    internal static bool IsWorker(string[] args) => args.Length > 0 && args[0] == Argument;

    internal static int Run(string[] args)
    {
        // The worker expects exactly three arguments: the flag, the input path and the output
        // path. Exit code 2 marks a bad call.
        if (args.Length != 3) return 2;
        try
        {
            CheckSize(args[1]);
            Request request = JsonSerializer.Deserialize<Request>(File.ReadAllText(args[1]))
                ?? throw new ArgumentException("Die Konturdaten fehlen.");
            // Opening closure takes exactly one outline. Merging and stamping need between 2 and
            // 512, and in stamp mode the stamp itself counts toward that limit.
            bool invalid = request.Opening is not null
                ? request.Outlines.Length != 1
                : request.Outlines.Length < 2 || request.Outlines.Length > 512;
            if (invalid)
                throw new ArgumentException("Die Auswahl enthält keine gültige Menge von Konturen.");
            Geometry[] outlines = request.Outlines.Select(input =>
            {
                // The transform is assigned to a clone, so the six serialised matrix values are
                // applied on top of the parsed path.
                Geometry clone = Geometry.Parse(input.Path).CloneCurrentValue();
                clone.Transform = new MatrixTransform(MatrixFrom(input.Transform));
                return clone;
            }).ToArray();
            if (request.Opening is not null)
            {
                OpeningInput opening = request.Opening;
                if (new[] { opening.X1, opening.Y1, opening.X2, opening.Y2, request.Tolerance }.Any(value => !double.IsFinite(value))
                    || request.Tolerance <= 0)
                    throw new ArgumentException("Die Öffnung enthält ungültige Fangpunkte.");
                // Take(20_001) stops enumeration one knot past the limit, so an oversized contour
                // is rejected without counting all of it.
                if (PhotoContourNodes.Knots(outlines[0]).Take(20_001).Count() > 20_000)
                    throw new ArgumentException("Die Kontur ist für die interaktive Öffnungsschließung zu aufwendig. Einen kleineren Objektabschnitt verwenden.");
                ManualOpeningClosure.Result opened = ManualOpeningClosure.Create(
                    outlines[0], new Point(opening.X1, opening.Y1), new Point(opening.X2, opening.Y2),
                    request.Tolerance, opening.MmPerUnit, opening.Convex);
                // The arc can add knots, so the closed result is checked against the same 20,000
                // limit again.
                if (PhotoContourNodes.Knots(opened.Outline).Take(20_001).Count() > 20_000)
                    throw new ArgumentException("Der Bogen würde eine zu aufwendige Kontur erzeugen. Näher beieinanderliegende Ansatzpunkte wählen.");
                File.WriteAllText(args[2], JsonSerializer.Serialize(new Response(
                    opened.Outline.ToString(CultureInfo.InvariantCulture), null, 0, opened.Radius, -1)));
                return 0;
            }
            int target = -1;
            if (request.StampTargets)
            {
                Geometry stamp = outlines[0];
                Rect stampBounds = stamp.Bounds;
                Point center = stampBounds.TopLeft + new Vector(stampBounds.Width / 2, stampBounds.Height / 2);
                int objectIndex = -1;
                // Index 0 is the stamp. The first target that can touch it is kept as a fallback,
                // but a target whose fill contains the centre of the stamp's bounding box wins and
                // ends the search.
                for (int index = 1; index < outlines.Length; index++)
                {
                    if (!RoundedObjectMerge.CanTouch(outlines[index], stamp, request.Tolerance)) continue;
                    if (objectIndex < 0) objectIndex = index;
                    if (!outlines[index].FillContains(center)) continue;
                    objectIndex = index;
                    break;
                }
                if (objectIndex < 0)
                    throw new ArgumentException("Den roten Konturstempel auf ein darunterliegendes Objekt legen und erneut bestätigen.");
                // CalculateStamp prepends the stamp to the targets, so subtracting one gives the
                // index in the caller's targets list.
                target = objectIndex - 1;
                // From here on, only the chosen object and the stamp are merged, with the object
                // first.
                outlines = [outlines[objectIndex], stamp];
            }
            RoundedObjectMerge.Result merged = RoundedObjectMerge.Create(outlines, request.Radius, request.Tolerance, request.StampTargets);
            Geometry shape = merged.Shape;
            if (request.StampTargets)
            {
                // The reduction tolerance shrinks as the radius grows: radius 4 gives 0.5, radius
                // 0.5 gives 4.
                Geometry reduced = ContourNodeReduction.Reduce(shape, 2 / request.Radius);
                // The reduced contour is kept only if it has no more nodes than the merged shape
                // and still covers its area within the tolerance. Otherwise the unreduced shape is
                // written.
                if (MergedContourBudget.Count(reduced) <= MergedContourBudget.Count(shape)
                    && ContourAreaContainment.Contains(reduced, shape, request.Tolerance)) shape = reduced;
            }
            File.WriteAllText(args[2], JsonSerializer.Serialize(new Response(
                shape.ToString(CultureInfo.InvariantCulture), null, merged.Junctions, merged.MinimumRadius, target)));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Only short ArgumentException messages reach the user. Every other failure gets a
            // generic text.
            string message = error is ArgumentException && error.Message.Length < 300
                ? error.Message
                : "Die Kontur konnte nicht sicher berechnet werden.";
            // If even the error file cannot be written, exit code 1 remains the only signal. The
            // caller then reports that the calculation was cancelled.
            try { File.WriteAllText(args[2], JsonSerializer.Serialize(new Response(null, message, 0, 0, -1))); }
            catch (Exception writeError) when (writeError is IOException or UnauthorizedAccessException) { }
            return 1;
        }
        return 0;
    }

    internal static async Task<(PathGeometry Shape, int Junctions)> CalculateMerge(
        IReadOnlyList<Geometry> outlines, double radius, double tolerance)
    {
        StampResult result = await Calculate(new Request(Snapshot(outlines), radius, tolerance));
        return (result.Shape, result.Junctions);
    }

    internal static Task<StampResult> CalculateStamp(
        IReadOnlyList<Geometry> targets, Geometry stamp, double radius, double tolerance) =>
        Calculate(new Request(Snapshot([stamp, .. targets]), radius, tolerance, true));

    internal static async Task<ManualOpeningClosure.Result> CalculateOpening(
        Geometry outline, Point first, Point last, double tolerance, double mmPerUnit, bool convex = false)
    {
        // Knot counting runs on the thread pool before the worker starts, so a contour that is too
        // complex fails without blocking the UI thread or spawning a process.
        StampResult result = await Calculate(new Request(await Task.Run(() =>
        {
            if (PhotoContourNodes.Knots(outline).Take(20_001).Count() > 20_000)
                throw new ArgumentException("Die Kontur ist für die interaktive Öffnungsschließung zu aufwendig. Näher an der Kehle liegende Punkte wählen.");
            return Snapshot([outline]);
        }), 0, tolerance, false, new OpeningInput(first.X, first.Y, last.X, last.Y, mmPerUnit, convex)));
        return new(result.Shape, result.MinimumRadius);
    }

    private static GeometryInput[] Snapshot(IReadOnlyList<Geometry> outlines) => outlines.Select(outline =>
    {
        // The copy is serialised as path text, and its transform travels separately as six matrix
        // values that MatrixFrom checks for finiteness.
        PathGeometry copy = PathGeometry.CreateFromGeometry(outline);
        return new GeometryInput(copy.ToString(CultureInfo.InvariantCulture), Values(copy.Transform?.Value ?? Matrix.Identity));
    }).ToArray();

    private static async Task<StampResult> Calculate(Request request)
    {
        string directory = Path.Combine(Path.GetTempPath(), "BoardIt-ContourMerge-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string input = Path.Combine(directory, "input.json"), output = Path.Combine(directory, "output.json");
        using CancellationTokenSource deadline = new(TimeSpan.FromSeconds(15));
        try
        {
            await File.WriteAllTextAsync(input, JsonSerializer.Serialize(request), deadline.Token);
            CheckSize(input);
            string executable = Environment.ProcessPath
                ?? throw new InvalidOperationException("Der Konturprozess ist nicht verfügbar.");
            ProcessStartInfo start = new(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Under the dotnet host, ProcessPath points to dotnet itself, so the assembly path has
            // to come first. Without it the worker would see the assembly path as args[0], and
            // IsWorker would not recognise the flag.
            if (Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                start.ArgumentList.Add(typeof(StampProcess).Assembly.Location);
            start.ArgumentList.Add(Argument);
            start.ArgumentList.Add(input);
            start.ArgumentList.Add(output);
            using Process process = Process.Start(start)
                ?? throw new InvalidOperationException("Der Konturprozess konnte nicht starten.");
            try { await process.WaitForExitAsync(deadline.Token); }
            catch (OperationCanceledException)
            {
                // The whole process tree is killed on timeout. An InvalidOperationException here
                // means the process was already gone. The rethrow then reaches the timeout handler
                // below.
                try { if (!process.HasExited) process.Kill(true); }
                catch (InvalidOperationException) { }
                throw;
            }
            // If there is no output file, the worker was killed or crashed before it could write
            // anything.
            if (!File.Exists(output))
                throw new InvalidOperationException("Konturberechnung abgebrochen. Die Ausgangsobjekte bleiben erhalten.");
            CheckSize(output);
            Response? response = JsonSerializer.Deserialize<Response>(await File.ReadAllTextAsync(output, deadline.Token));
            // A nonzero exit or a missing path turns the worker's own message into an
            // ArgumentException, so the user sees the same text the worker produced.
            if (process.ExitCode != 0 || response?.Path is null)
                throw new ArgumentException(response?.Error ?? "Kein gültiger gemeinsamer Umriss.");
            PathGeometry shape = PathGeometry.CreateFromGeometry(Geometry.Parse(response.Path));
            // Freezing lets the result be handed across threads.
            shape.Freeze();
            return new(shape, response.Junctions, response.MinimumRadius, response.Target);
        }
        catch (OperationCanceledException)
        {
            await Log("Konturberechnung nach 15 Sekunden beendet.");
            throw new InvalidOperationException("Konturberechnung nach 15 Sekunden beendet. Die Ausgangsobjekte bleiben erhalten.");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            await Log(error.Message);
            throw;
        }
        finally
        {
            // Directory.Delete is not recursive, so both files must be deleted before the
            // directory. Cleanup failures are only traced, so they never hide the original result
            // or exception.
            try { File.Delete(input); File.Delete(output); Directory.Delete(directory); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Trace.TraceWarning("Kontur-Zwischendateien: {0}", error.Message);
            }
        }
    }

    private static double[] Values(Matrix matrix) =>
        [matrix.M11, matrix.M12, matrix.M21, matrix.M22, matrix.OffsetX, matrix.OffsetY];

    private static Matrix MatrixFrom(double[] values)
    {
        if (values.Length != 6 || values.Any(value => !double.IsFinite(value)))
            throw new ArgumentException("Ungültige Konturtransformation.");
        return new(values[0], values[1], values[2], values[3], values[4], values[5]);
    }

    private static void CheckSize(string path)
    {
        if (new FileInfo(path).Length > MaximumBytes)
            throw new ArgumentException("Die Konturdaten sind zu groß.");
    }

    private static async Task Log(string message)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ShadowBoardDesigner");
            Directory.CreateDirectory(folder);
            // Each entry overwrites the file, so only the latest failure is kept.
            await File.WriteAllTextAsync(Path.Combine(folder, "stamp-error.log"),
                DateTimeOffset.Now.ToString("O") + "\n" + message);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("Konturdiagnose: {0}", error.Message);
        }
    }

    private sealed record GeometryInput(string Path, double[] Transform);
    private sealed record OpeningInput(double X1, double Y1, double X2, double Y2, double MmPerUnit, bool Convex = false);
    private sealed record Request(GeometryInput[] Outlines, double Radius, double Tolerance, bool StampTargets = false,
        OpeningInput? Opening = null);
    private sealed record Response(string? Path, string? Error, int Junctions = 0, double MinimumRadius = 0, int Target = -1);
    internal sealed record StampResult(PathGeometry Shape, int Junctions, double MinimumRadius, int Target);
}
