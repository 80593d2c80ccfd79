using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class LocalContourNodeReduction
{
    internal static Geometry Apply(Geometry outline, double mmPerPixel)
        => ApplyCore(outline, mmPerPixel, false);

    internal static Geometry ApplyPhotoScan(Geometry outline, double mmPerPixel)
        => ApplyCore(outline, mmPerPixel, true);

    /// <summary>
    /// Fits arcs or reduces nodes per closed filled figure; any figure whose result is not a single
    /// figure with fewer edges within 0.25 of the original keeps its original shape. The whole
    /// outline is returned unchanged on invalid scale, failed validation or no change.
    /// </summary>
    private static Geometry ApplyCore(Geometry outline, double mmPerPixel, bool compactPhotoScan)
    {
        if (!double.IsFinite(mmPerPixel) || mmPerPixel <= 0) return outline;
        try
        {
            var geometry = PathGeometry.CreateFromGeometry(outline);
            var output = new PathGeometry { FillRule = geometry.FillRule, Transform = geometry.Transform };
            bool changed = false;
            var stopwatch = Stopwatch.StartNew();
            foreach (var figure in geometry.Figures)
            {
                var one = new PathGeometry([figure.CloneCurrentValue()], geometry.FillRule, geometry.Transform);
                // After 500 ms further figures are copied as they are, bounding the total time on
                // large outlines.
                var reduced = figure.IsClosed && figure.IsFilled && stopwatch.ElapsedMilliseconds < 500
                    ? FitArcs(one, mmPerPixel, compactPhotoScan) ?? ContourNodeReduction.Reduce(one, mmPerPixel)
                    : one;
                var result = PathGeometry.CreateFromGeometry(reduced);
                bool reduceFigure = result.Figures.Count == 1
                    && PhotoContourNodes.ReadEdges(result.Figures[0]).Count
                        < PhotoContourNodes.ReadEdges(figure).Count
                    && DenseContourNodeReduction.WithinTolerance(one, reduced, mmPerPixel, 0.25);
                output.Figures.Add((reduceFigure ? result.Figures[0] : figure).CloneCurrentValue());
                changed |= reduceFigure;
            }
            if (!changed)
                return outline;
            var contours = PhotoLayoutContours.Read(output, 0.005 / mmPerPixel);
            // Validation must find one contour per closed filled input figure; a merged, split or
            // invalid contour rejects all changes.
            if (contours.Count != geometry.Figures.Count(figure => figure.IsClosed && figure.IsFilled)
                || contours.Any(contour => !contour.Validate(out _)))
            {
                return outline;
            }
            output.Freeze();
            return output;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or COMException)
        {
            Trace.TraceWarning("Knotenreduzierung der Bereichskorrektur: {0}", exception.Message);
            return outline;
        }
    }

    /// <summary>
    /// Photo scans fit windows of up to 64 edges greedily; the longest run whose fit has fewer
    /// segments than edges wins. Returns null when nothing shrinks.
    /// </summary>
    private static Geometry? FitArcs(PathGeometry original, double mmPerPixel, bool compactPhotoScan)
    {
        if (!compactPhotoScan) return FitReferenceArcs(original, mmPerPixel);
        var figure = original.Figures[0];
        var edges = PhotoContourNodes.ReadEdges(figure);
        if (edges.Count < 4 || edges.Count > 8192) return null;
        var transform = original.Transform?.Value ?? Matrix.Identity;
        if (!transform.HasInverse) return null;
        // a is the squared Frobenius norm; with the determinant, the expression gives the largest
        // singular value, so a tolerance divided by it stays within bounds after the transform,
        // e.g. uniform scale 2 gives 2.
        double a = transform.M11 * transform.M11 + transform.M12 * transform.M12
                 + transform.M21 * transform.M21 + transform.M22 * transform.M22;
        double determinant = transform.Determinant;
        double measuredDeviationScale = Math.Sqrt((a + Math.Sqrt(
            Math.Max(0, a * a - 4 * determinant * determinant))) / 2);
        if (!double.IsFinite(measuredDeviationScale) || measuredDeviationScale <= 0) return null;

        var segments = new List<PathSegment>();
        bool changed = false;
        var budget = Stopwatch.StartNew();
        for (int i = 0; i < edges.Count; i++)
        {
            var current = edges[i];
            PathSegment[]? replacement = null;
            int consumed = 0;
            // Existing arcs are kept; fitting stops taking on new runs after 200 ms.
            if (current.Segment is not ArcSegment && budget.ElapsedMilliseconds < 200)
            {
                var run = new List<Point> { current.Start };
                for (int n = i; n < Math.Min(edges.Count, i + (compactPhotoScan ? 64 : 16))
                     && budget.ElapsedMilliseconds < 200; n++)
                {
                    var next = edges[n];
                    if (next.Segment is ArcSegment) break;
                    if (next.Segment is LineSegment) run.Add(next.End);
                    else
                    {
                        // Curves are flattened at 0.025 mm so the fitter sees points only.
                        var flattened = new PathGeometry([
                            new PathFigure(next.Start, [next.Segment.CloneCurrentValue()], false)
                        ]).GetFlattenedPathGeometry(0.025 / mmPerPixel / measuredDeviationScale, ToleranceType.Absolute);
                        foreach (var flat in flattened.Figures.SelectMany(flatFigure => flatFigure.Segments))
                        {
                            if (flat is PolyLineSegment polyline) run.AddRange(polyline.Points);
                            else if (flat is LineSegment flatLine) run.Add(flatLine.Point);
                        }
                    }
                    // More than 512 points ends the window to bound the cost of one fit.
                    if (run.Count > 512) break;
                    int count = n - i + 1;
                    if (count >= 3)
                    {
                        var candidate = ContourFlankFit.Fit([.. run], 0.2 / mmPerPixel
                            / measuredDeviationScale).ToArray();
                        if (candidate.Length < count && (compactPhotoScan
                            || candidate.Any(segment => segment is ArcSegment)))
                        {
                            replacement = candidate;
                            consumed = count;
                        }
                    }
                }
            }
            if (replacement is not null)
            {
                segments.AddRange(replacement);
                // Skips the edges the replacement covers; the loop's own increment supplies the
                // last one.
                i += consumed - 1;
                changed = true;
            }
            else segments.Add(current.Segment.CloneCurrentValue());
        }
        if (!changed || segments.Count >= edges.Count) return null;

        return new PathGeometry([
            new PathFigure(edges[0].Start, segments, true) { IsFilled = figure.IsFilled }
        ], original.FillRule, original.Transform);
    }

    /// <summary>
    /// Reference drawings keep curved segments and only refit runs of straight edges, accepting a
    /// fit only when it contains an arc and uses fewer segments.
    /// </summary>
    private static Geometry? FitReferenceArcs(PathGeometry original, double mmPerPixel)
    {
        var figure = original.Figures[0];
        var edges = PhotoContourNodes.ReadEdges(figure);
        if (edges.Count < 4 || edges.Count > 8192) return null;
        var transform = original.Transform?.Value ?? Matrix.Identity;
        if (!transform.HasInverse) return null;
        double a = transform.M11 * transform.M11 + transform.M12 * transform.M12
                 + transform.M21 * transform.M21 + transform.M22 * transform.M22;
        double determinant = transform.Determinant;
        double measuredDeviationScale = Math.Sqrt((a + Math.Sqrt(
            Math.Max(0, a * a - 4 * determinant * determinant))) / 2);
        if (!double.IsFinite(measuredDeviationScale) || measuredDeviationScale <= 0)
            return null;

        double tolerance = 0.2 / mmPerPixel / measuredDeviationScale;
        double minimum = 0.1 / mmPerPixel / measuredDeviationScale;
        if (!edges.Any(edge => edge.Segment is not LineSegment
            && edge.Segment is not PolyLineSegment))
        {
            // A closed all-straight outline is fitted as one loop; repeating the first point
            // closes it.
            var points = edges.Select(edge => edge.Start).ToList();
            points.Add(points[0]);
            var segments = ContourFlankFit.Fit([.. points], tolerance, true, minimum).ToArray();
            if (!segments.Any(segment => segment is ArcSegment) || segments.Length >= edges.Count)
                return null;
            return new PathGeometry([
                new PathFigure(points[0], segments, true) { IsFilled = figure.IsFilled }
            ], original.FillRule, original.Transform);
        }

        var output = new List<PathSegment>();
        bool changed = false;
        for (int i = 0; i < edges.Count;)
        {
            if (edges[i].Segment is not LineSegment
                && edges[i].Segment is not PolyLineSegment)
            {
                output.Add(edges[i++].Segment.CloneCurrentValue());
                continue;
            }

            int start = i;
            var points = new List<Point> { edges[i].Start };
            while (i < edges.Count && (edges[i].Segment is LineSegment
                || edges[i].Segment is PolyLineSegment))
            {
                points.Add(edges[i++].End);
            }
            var fitted = ContourFlankFit.Fit([.. points], tolerance, true, minimum).ToArray();
            if (fitted.Length < i - start
                && fitted.Any(segment => segment is ArcSegment))
            {
                output.AddRange(fitted);
                changed = true;
            }
            else
            {
                for (int edge = start; edge < i; edge++)
                    output.Add(edges[edge].Segment.CloneCurrentValue());
            }
        }
        if (!changed) return null;
        return new PathGeometry([
            new PathFigure(figure.StartPoint, output, true) { IsFilled = figure.IsFilled }
        ], original.FillRule, original.Transform);
    }
}
