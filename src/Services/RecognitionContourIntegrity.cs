using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Prüft fotogeschärfte Erkennungen gegen deren unmittelbare Ausgangskontur und stellt bei
/// Materialverlust außerhalb eines schmalen Randbereichs die ursprüngliche Fläche wieder her.
/// </summary>
internal static class RecognitionContourIntegrity
{
    /// <summary>
    /// Returns the candidate unless it loses material deeper than the 0.5 mm band around the
    /// source; geometry errors fall back to the source.
    /// </summary>
    internal static Geometry PreserveMaterial(Geometry source, Geometry candidate, double mmPerPixel)
    {
        if (ReferenceEquals(source, candidate)) return candidate;
        if (!double.IsFinite(mmPerPixel) || mmPerPixel <= 0) return candidate;
        try
        {
            return PreserveMaterialCore(source, candidate, mmPerPixel);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            Trace.TraceWarning("Konturschutz verwendet unveränderte Ausgangskontur: {0}", error.Message);
            return source;
        }
    }

    private static Geometry PreserveMaterialCore(Geometry source, Geometry candidate, double mmPerPixel)
    {
        // 0.0025 mm in pixels; the area limit is a square of two tolerances per side.
        double tolerance = 0.0025 / mmPerPixel;
        double areaTolerance = 4 * tolerance * tolerance;
        // Source minus candidate, the material the candidate lost.
        var added = Geometry.Combine(source, candidate, GeometryCombineMode.Exclude,
            null, tolerance, ToleranceType.Absolute);
        if (added.GetArea(tolerance, ToleranceType.Absolute) <= areaTolerance) return candidate;

        // Losses within a 0.5 mm-wide round stroke around the source edge count as boundary noise.
        var sourceStroke = source.GetOutlinedPathGeometry(tolerance, ToleranceType.Absolute)
            .GetWidenedPathGeometry(new Pen(Brushes.Black, 0.5 / mmPerPixel)
            {
                LineJoin = PenLineJoin.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            }, tolerance, ToleranceType.Absolute);
        if (Geometry.Combine(added, sourceStroke, GeometryCombineMode.Exclude,
            null, tolerance, ToleranceType.Absolute).GetArea(tolerance, ToleranceType.Absolute) <= areaTolerance)
            return candidate;

        var removed = Geometry.Combine(source, candidate, GeometryCombineMode.Union,
            null, tolerance, ToleranceType.Absolute);
        // If the union does not contain the source area, the source itself is returned.
        if (!ContourAreaContainment.Contains(removed, source, tolerance * 4)) return source;

        removed.Freeze();
        Trace.TraceWarning("Tiefe Konturverletzung bei der Erkennung verhindert; ursprüngliche Fläche wiederhergestellt.");
        return removed;
    }
}
