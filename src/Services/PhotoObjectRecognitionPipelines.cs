using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ShadowBoardDesigner.Services;

/// <summary>Recognition runs of the photo window that combine several recognition steps.</summary>
internal static class PhotoObjectRecognitionPipelines
{
    /// <summary>
    /// Scans a marked free area: finds the objects that the existing outlines do not already cover
    /// (in photo coordinates) and, for each recognised circle, the pieces of its traced outline
    /// that grow out of the fitted circle. Residues[i] belongs to Recognized[i] and is null when
    /// there is none. The gray values are prepared from the area's photo at the threshold.
    /// </summary>
    internal static (IReadOnlyList<BinaryPolygonRecognition.RecognizedObject> Recognized, string? Warning, IReadOnlyList<Geometry>?[] Residues) Area(
        BitmapSource bitmap, Int32Rect area, double mmPerPixel, int threshold, IReadOnlyList<Geometry> existing, IReadOnlyList<Geometry> rejectedFigures,
        byte[]? ink, BitmapSource mask, IReadOnlyList<BinaryPolygonRecognition.ObjectLabel> nearbyCircles)
    {
        var gray = MonochromePhotoService.Prepare(bitmap, mmPerPixel, threshold).Gray;
        var recognized = LocalContourRecognition.RecognizeFreeArea(mask, gray, area, mmPerPixel, out var warning, existing, nearbyCircles, ink!, rejectedFigures);
        return (recognized, string.IsNullOrEmpty(warning) ? null : warning, recognized.Select(item => CircleResidues(item, mmPerPixel)).ToArray());
    }

    /// <summary>
    /// The traced outline outside the fitted circle grown by 0.5 mm, so the thin seam between a
    /// fitted circle and its trace does not count; each remaining closed piece is one residue.
    /// </summary>
    private static IReadOnlyList<Geometry>? CircleResidues(BinaryPolygonRecognition.RecognizedObject item, double mmPerPixel)
    {
        if (item.Label.CircleRadius <= 0 || item.OriginalOutline is not { } traced || traced.IsEmpty()) return null;
        double tolerance = 0.025 / mmPerPixel, radius = item.Label.CircleRadius + 0.5 / mmPerPixel;
        var outside = Geometry.Combine(traced, new EllipseGeometry(item.Label.Position, radius, radius),
            GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute);
        var residues = outside.Figures.Where(figure => figure.IsClosed)
            .Select(figure => (Geometry)new PathGeometry([figure.Clone()]))
            .Where(piece => piece.GetArea(tolerance, ToleranceType.Absolute) > tolerance * tolerance).ToArray();
        foreach (var residue in residues) residue.Freeze();
        return residues.Length == 0 ? null : residues;
    }
}
