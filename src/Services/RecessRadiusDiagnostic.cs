using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Schreibt beim fehlgeschlagenen Radiuswechsel nur vorhandene Designkonturen, ohne selbst einen Radius zu ändern.
/// </summary>
internal static class RecessRadiusDiagnostic
{
    /// <summary>
    /// Fixed name in the temp folder, so each capture replaces the previous one instead of piling
    /// up files.
    /// </summary>
    internal static string FilePath => Path.Combine(Path.GetTempPath(), "BoardIT-R5-Diagnose.json");

    /// <summary>
    /// Records the inputs of a failed radius change; it never throws for the listed I/O,
    /// serialization or geometry errors, only traces them.
    /// </summary>
    internal static void Capture(
        Geometry original,
        Geometry current,
        Geometry cutEdge,
        double radius,
        Point? point,
        IReadOnlyList<Point> corners,
        string context,
        Exception error
    )
    {
        try
        {
            var document = new
            {
                Format = 1,
                Erstellt = DateTime.UtcNow,
                Kontext = context,
                Radius = radius,
                GewählterPunkt = point is { } p ? new[] { p.X, p.Y } : null,
                Ecken = corners.Select(corner => new[] { corner.X, corner.Y }).ToArray(),
                Originalkontur = Describe(original),
                BearbeiteteKontur = Describe(current),
                Schnittkante = Describe(cutEdge),
                Fehler = error.Message
            };
            string json = JsonSerializer.Serialize(document);
            // Oversized dumps are dropped silently rather than written.
            if (json.Length > 8_000_000) return;
            // Writing to a side file and then moving it means a reader never sees a half-written
            // JSON file.
            File.WriteAllText(FilePath + ".tmp", json);
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        }
        catch (Exception capture) when (
            capture is IOException or UnauthorizedAccessException or ArgumentException
                or InvalidOperationException or System.Runtime.InteropServices.COMException
        )
        {
            Trace.TraceWarning("R5-Diagnose nicht gespeichert: {0}", capture.Message);
        }
    }

    /// <summary>
    /// Flattens to a path and stores the transform separately, because the path text does not
    /// include it.
    /// </summary>
    private static PathData Describe(Geometry geometry)
    {
        var path = (Geometry)PathGeometry.CreateFromGeometry(geometry);
        Matrix matrix = path.Transform?.Value ?? Matrix.Identity;
        // Invariant culture keeps the decimal point fixed whatever the user's locale.
        return new PathData(path.ToString(CultureInfo.InvariantCulture), [
            matrix.M11, matrix.M12, matrix.M21, matrix.M22, matrix.OffsetX, matrix.OffsetY
        ]);
    }
    private sealed record PathData(string Data, double[] Transform);
}
