using System;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class CornerRadiusProcess
{
    private const string Argument = "--corner-radius-process";
    private const int MaximumBytes = 16 * 1024 * 1024;

    internal static bool IsWorker(string[] arguments) =>
        arguments.Length > 0 && arguments[0] == Argument;

    internal static int Run(string[] arguments)
    {
        // Expected arguments: the flag, the input path and the output path. Any other count
        // returns 2 without writing output.
        if (arguments.Length != 3) return 2;
        try
        {
            // The input size is checked before reading, so an oversized file is never loaded.
            CheckSize(arguments[1]);
            var request = JsonSerializer.Deserialize<Request>(File.ReadAllText(arguments[1]))
                ?? throw new ArgumentException("Die Radiusanfrage ist leer.");
            var outline = Geometry.Parse(request.Path).CloneCurrentValue();
            outline.Transform = new MatrixTransform(MatrixFrom(request.Transform));
            var pose = MatrixFrom(request.Pose);
            var knot = new Point(request.X, request.Y);
            var insertKnot = request.InsertKnot;
            if (request.AutoSelect)
            {
                if (!double.IsFinite(request.PointerX) || !double.IsFinite(request.PointerY) ||
                    !double.IsFinite(request.Reach) || request.Reach <= 0)
                {
                    throw new ArgumentException("Der Schaukreis enthält ungültige Koordinaten.");
                }
                var pointer = new Point(request.PointerX, request.PointerY);
                var target = InnerCornerTarget.FindDeepest(outline, pose, pointer,
                    request.Reach, request.Tolerance / 4);
                if (target != null)
                {
                    outline = InnerCornerTarget.RemoveHigherKnots(outline, pose, target,
                        request.Radius, request.Tolerance, pointer, request.Reach);
                }
                // With no inner corner near the pointer, the pointer itself becomes the place
                // where a new knot is inserted.
                knot = target?.Knot ?? pointer;
                insertKnot = target == null;
            }
            if (insertKnot)
            {
                if (!double.IsFinite(request.Reach) || request.Reach <= 0)
                {
                    throw new ArgumentException("Der Konturfangbereich ist ungültig.");
                }
                var inserted = PhotoContourNodes.Edit(outline, pose, knot, request.Reach,
                    request.Tolerance, remove: false, out var insertError);
                if (inserted != null) outline = inserted;
                // Snap to the nearest existing knot in posed coordinates. If insertion failed, a
                // knot within tolerance is still accepted; otherwise the insertion error is
                // reported.
                var closest = PhotoContourNodes.Knots(outline).Select(pose.Transform)
                    .MinBy(candidate => (candidate - knot).LengthSquared);
                if (inserted == null && (closest - knot).Length > request.Tolerance)
                {
                    throw new ArgumentException(insertError);
                }
                knot = closest;
            }
            bool reduced;
            PathGeometry result;
            double actual;
            try
            {
                if (request.FixedCircle)
                {
                    result = CornerCircleRounding.Apply(outline, pose, knot, request.Radius,
                        request.Tolerance);
                    actual = request.Radius;
                }
                else
                {
                    result = ContourCornerRadius.Apply(outline, pose, knot, request.Radius,
                        request.Tolerance, out actual, removeBlockingKnots: true, searchBudgetMilliseconds: 2000);
                }
                reduced = false;
            }
            catch (ArgumentException)
            {
                (result, actual) = FindSmallerRadius(outline, pose, knot,
                    request.Radius, request.Tolerance, request.FixedCircle);
                reduced = true;
            }
            var response = new Response(result.ToString(CultureInfo.InvariantCulture), false,
                actual, null, reduced);
            File.WriteAllText(arguments[2], JsonSerializer.Serialize(response));
            // Exit code 0 only when a path was written; the caller checks both the code and the
            // path.
            return response.Path == null ? 1 : 0;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Only short ArgumentException messages are passed to the user. Other failures get a
            // generic message.
            var message = error is ArgumentException && error.Message.Length <= 240
                ? error.Message : "Die Kontur konnte nicht gerundet werden.";
            try
            {
                File.WriteAllText(arguments[2], JsonSerializer.Serialize(
                    new Response(null, false, 0, message)));
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
            }
            return 1;
        }
    }

    private struct SearchState
    {
        public bool fixedCircle;
        public Geometry source;
        public Matrix pose;
        public Point knot;
        public double tolerance;
        public Stopwatch search;
    }

    private static (PathGeometry Path, double Radius) FindSmallerRadius(Geometry source,
        Matrix pose, Point knot, double requested, double tolerance, bool fixedCircle)
    {
        var state = new SearchState
        {
            fixedCircle = fixedCircle,
            source = source,
            pose = pose,
            knot = knot,
            tolerance = tolerance,
            search = Stopwatch.StartNew()
        };
        PathGeometry? found = null;
        var foundRadius = 0.0;
        PathGeometry CreateAttempt(double radius, out double actual)
        {
            if (state.fixedCircle)
            {
                actual = radius;
                return CornerCircleRounding.Apply(state.source, state.pose, state.knot,
                    radius, state.tolerance);
            }
            // The attempt budget shrinks with elapsed search time and stays between 1 and 350. At
            // 4800 ms it is 200; past 4999 ms it is 1.
            var budgetMilliseconds = Math.Clamp(5000 - (int)state.search.ElapsedMilliseconds, 1, 350);
            return ContourCornerRadius.Apply(state.source, state.pose, state.knot, radius,
                state.tolerance, out actual, removeBlockingKnots: true, searchBudgetMilliseconds: budgetMilliseconds);
        }
        // Every radius at or above this value is treated as not fitting; the search starts from
        // the requested radius.
        var infeasibleFrom = requested;
        var radiusValue = requested / 2;
        // Halve the radius until one fits, trying at most 8 times. This stops once 5 s have passed
        // or the radius drops to twice the tolerance or below. Example: requested 20 gives tries
        // at 10, 5, 2.5 and so on.
        for (var index = 0; index < 8 &&
             state.search.ElapsedMilliseconds < 5000 && radiusValue > 2 * state.tolerance; index++)
        {
            try
            {
                found = CreateAttempt(radiusValue, out var attemptRadius);
                // The radius actually used can differ from the one tried, because the non-fixed
                // rounding may reduce it.
                foundRadius = attemptRadius;
                break;
            }
            catch (ArgumentException)
            {
                infeasibleFrom = radiusValue;
                radiusValue /= 2;
            }
        }
        if (found == null)
        {
            throw new ArgumentException(
                "Hier lässt sich kein passender konkaver Kreisradius bilden. Die Kontur bleibt unverändert.");
        }
        // Refinement stops once the feasible/infeasible bracket reaches the
        // tolerance.
        for (var index = 0; index < 10 &&
             state.search.ElapsedMilliseconds < 5000 &&
             infeasibleFrom - foundRadius > state.tolerance; index++)
        {
            // Bisect between the largest radius that worked and the smallest that failed. Example:
            // requested 8 fails, 4 works, so the next try is 6; if 6 fails the bracket becomes 4
            // to 6 and the next try is 5.
            radiusValue = (foundRadius + infeasibleFrom) / 2;
            try
            {
                found = CreateAttempt(radiusValue, out var attemptRadius);
                foundRadius = attemptRadius;
            }
            catch (ArgumentException)
            {
                infeasibleFrom = radiusValue;
            }
        }
        return (found, foundRadius);
    }

    internal static async Task<(PathGeometry Path, bool Outer, double Radius, bool Reduced)>
        Calculate(Geometry outline, Matrix pose, Point knot, double radius, double tolerance,
        bool insertKnot = false, double reach = 0, bool fixedCircle = false,
        Point? selectionPointer = null)
    {
        var directory = Path.Combine(Path.GetTempPath(), "BoardIt-Radius-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var input = Path.Combine(directory, "input.json");
        var output = Path.Combine(directory, "output.json");
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            var transform = outline.Transform?.Value ?? Matrix.Identity;
            var path = outline.ToString(CultureInfo.InvariantCulture);
            await File.WriteAllTextAsync(input, JsonSerializer.Serialize(new Request(
                path, Values(transform), Values(pose), knot.X, knot.Y, radius, tolerance, insertKnot,
                reach, fixedCircle, selectionPointer.HasValue, selectionPointer?.X ?? 0,
                selectionPointer?.Y ?? 0)), deadline.Token);
            CheckSize(input);
            // Delete any stale output so that a file present after exit can only come from this
            // run.
            File.Delete(output);
            var executable = Environment.ProcessPath
                ?? throw new InvalidOperationException("Der Radiusprozess ist nicht verfügbar.");
            var start = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // When the host runs under the dotnet launcher, the assembly path must come first so
            // the worker starts the same program.
            if (Path.GetFileNameWithoutExtension(executable)
                .Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            {
                start.ArgumentList.Add(typeof(CornerRadiusProcess).Assembly.Location);
            }
            start.ArgumentList.Add(Argument);
            start.ArgumentList.Add(input);
            start.ArgumentList.Add(output);
            using (var process = Process.Start(start)
                ?? throw new InvalidOperationException("Der Radiusprozess konnte nicht starten."))
            {
                try
                {
                    // The 15 s deadline covers writing the input, waiting for the worker and
                    // reading its output. On expiry the whole process tree is killed and the
                    // cancellation is rethrown.
                    await process.WaitForExitAsync(deadline.Token);
                }
                catch (OperationCanceledException)
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill(entireProcessTree: true);
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    throw;
                }
                // A missing output file means the worker crashed or never wrote its result. The
                // exit code is logged for diagnosis.
                if (!File.Exists(output))
                {
                    await LogFailure($"Radiusprozess ohne Ergebnis, Code {process.ExitCode}.");
                    throw new InvalidOperationException(
                        "Der Inneneckenradius konnte nicht sicher berechnet werden. Die Kontur bleibt unverändert.");
                }
                CheckSize(output);
                var response = JsonSerializer.Deserialize<Response>(
                    await File.ReadAllTextAsync(output, deadline.Token));
                // A nonzero exit code or a missing path makes the call fail with the worker's
                // message, so the caller keeps its outline.
                if (process.ExitCode != 0 || response?.Path == null)
                {
                    throw new ArgumentException(response?.Error
                        ?? "Die Radiusberechnung hat kein Ergebnis geliefert.");
                }
                // The worker's reported radius must be finite, positive and no more than the
                // requested radius plus tolerance. Anything else is rejected rather than applied.
                if (!double.IsFinite(response.Radius) || response.Radius <= 0 ||
                    response.Radius > radius + tolerance)
                {
                    throw new InvalidOperationException(
                        "Die Inneneckenberechnung hat einen ungültigen Radius geliefert.");
                }
                var result = PathGeometry.CreateFromGeometry(Geometry.Parse(response.Path))
                    .CloneCurrentValue();
                // The worker returns untransformed path data, so the caller's original transform
                // is put back. The result is frozen before it is returned.
                result.Transform = new MatrixTransform(transform);
                result.Freeze();
                return (result, response.Outer, response.Radius, response.Reduced);
            }
        }
        catch (OperationCanceledException)
        {
            await LogFailure("Radiusberechnung nach 15 Sekunden abgebrochen.");
            throw new InvalidOperationException(
                "Die Radiusberechnung wurde nach 15 Sekunden abgebrochen. Die Kontur bleibt unverändert.");
        }
        finally
        {
            // Cleanup failures are only traced, so that they never hide the result or the original
            // error.
            try
            {
                File.Delete(input);
                File.Delete(output);
                Directory.Delete(directory);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Trace.TraceWarning("Radius-Zwischendateien: {0}", error.Message);
            }
        }
    }

    private static double[] Values(Matrix matrix) =>
        [matrix.M11, matrix.M12, matrix.M21, matrix.M22, matrix.OffsetX, matrix.OffsetY];

    private static Matrix MatrixFrom(double[] values)
    {
        // A matrix needs exactly six finite values in the order M11, M12, M21, M22, OffsetX,
        // OffsetY, which matches Values.
        if (values.Length != 6 || values.Any(value => !double.IsFinite(value)))
            throw new ArgumentException("Die Konturtransformation ist ungültig.");
        return new Matrix(values[0], values[1], values[2], values[3], values[4], values[5]);
    }

    private static void CheckSize(string path)
    {
        if (new FileInfo(path).Length > MaximumBytes)
            throw new ArgumentException("Die Kontur ist für die Radiusberechnung zu groß.");
    }

    private static async Task LogFailure(string message)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "ShadowBoardDesigner");
            Directory.CreateDirectory(directory);
            // The log file is overwritten each time, so it holds only the latest failure.
            await File.WriteAllTextAsync(Path.Combine(directory, "corner-radius-error.log"),
                $"{DateTimeOffset.Now:O}\n{message}");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("Radiusdiagnose: {0}", error.Message);
        }
    }

    private sealed record Request(string Path, double[] Transform, double[] Pose, double X, double Y,
        double Radius, double Tolerance, bool InsertKnot = false, double Reach = 0,
        bool FixedCircle = false, bool AutoSelect = false, double PointerX = 0,
        double PointerY = 0);

    private sealed record Response(string? Path, bool Outer, double Radius, string? Error,
        bool Reduced = false);
}
