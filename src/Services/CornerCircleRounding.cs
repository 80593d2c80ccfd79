using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Geometry.Combine ersetzt Kreisbogen durch Linien. Segmente abseits des Kreises bleiben
/// einzeln erhalten; zusammenhängende Abschnitte auf dem Kreis werden wieder als echter Bogen eingebaut.
/// </summary>
internal static class CornerCircleRounding
{
    internal static Point? FindCenter(Geometry outline, Matrix pose, Point pointer, double reach)
    {
        var path = (outline as PathGeometry) ?? PathGeometry.CreateFromGeometry(outline);
        var transform = path.Transform?.Value ?? Matrix.Identity;
        transform.Append(pose);
        var rings = path.Figures.Where(figure => figure.IsClosed && figure.IsFilled)
            .Select(figure =>
            {
                var points = new List<Point>();
                foreach (var edge in PhotoContourNodes.ReadEdges(figure))
                {
                    points.Add(transform.Transform(edge.Start));
                    // Curved edges are sampled at eighths so that their bends count in the area
                    // and corner tests.
                    if (edge.Segment is not LineSegment)
                        for (var step = 1; step < 8; step++)
                            points.Add(transform.Transform(PhotoContourNodes.At(edge, step / 8.0)));
                }
                // Twice the signed area by the shoelace sum; only its sign and relative size are
                // used, so the factor of two does not matter.
                var area = points.Select((point, index) => Vector.CrossProduct((Vector)point, (Vector)points[(index + 1) % points.Count])).Sum();
                return (Points: points, Area: area);
            })
            .Where(ring => ring.Points.Count >= 3)
            .ToArray();
        if (rings.Length == 0)
            return null;
        // The ring with the largest absolute area sets the winding, so holes wound the other way
        // count their inward corners against the outer contour's sense.
        var orientation = Math.Sign(rings.MaxBy(ring => Math.Abs(ring.Area)).Area);
        Point? best = null;
        var bestDepth = double.NegativeInfinity;
        foreach (var ring in rings)
        {
            var points = ring.Points;
            var count = points.Count;
            var nearby = points.Select(point => (point - pointer).LengthSquared <= reach * reach).ToArray();
            for (var index = 0; index < count; index++)
            {
                if (!nearby[index])
                    continue;
                var previous = points[(index + count - 1) % count];
                var next = points[(index + 1) % count];
                // A turn whose cross product opposes the winding is an inside corner. Straight or
                // outward turns, including near-zero ones within 1e-9, are skipped.
                if (Vector.CrossProduct(points[index] - previous, next - points[index]) * orientation >= -1e-9)
                    continue;
                var start = index;
                var end = index;
                // Widen the run of nearby points in both directions. The seen counter stops the
                // walk when every point of the ring lies within reach.
                for (var seen = 0; nearby[(start + count - 1) % count] && ++seen < count; start = (start + count - 1) % count) { }
                for (var seen = 0; nearby[(end + 1) % count] && ++seen < count; end = (end + 1) % count) { }
                var chordStart = points[(start + count - 1) % count];
                var chord = points[(end + 1) % count] - chordStart;
                // When the run covers the whole ring, both chord ends fall on the same point. The
                // direct neighbours then serve as the chord instead.
                if (chord.LengthSquared < 1e-12) { chordStart = previous; chord = next - previous; }
                if (chord.LengthSquared < 1e-12)
                    continue;
                // Depth of the corner below the chord across the nearby run. The tiny distance
                // term only breaks ties in favour of the point closest to the pointer.
                var depth = Math.Abs(Vector.CrossProduct(chord, points[index] - chordStart)) / chord.Length - (points[index] - pointer).Length * 1e-6;
                if (depth > bestDepth) { bestDepth = depth; best = points[index]; }
            }
        }
        return best;
    }

    internal static PathGeometry Apply(Geometry source, Matrix pose, Point center, double radius, double tolerance)
    {
        if (!double.IsFinite(radius) || radius <= 0)
            throw new ArgumentException("Einen positiven Kreisradius eingeben.");
        var sourceInDisplay = BoardRecessProfile.Transform(source, pose);
        // For example, tolerance 0.5 and radius 10 give max(1e-6, min(0.05, 0.0001)) = 0.0001.
        var geometryTolerance = Math.Max(1e-6, Math.Min(tolerance / 10, radius * 1e-5));
        var candidate = Geometry.Combine(sourceInDisplay, new EllipseGeometry(center, radius, radius),
            GeometryCombineMode.Union, null, geometryTolerance, ToleranceType.Absolute);
        // If the union adds no more than tolerance squared in area, the circle lies inside the
        // outline and there is no corner to fill.
        if (Geometry.Combine(candidate, sourceInDisplay, GeometryCombineMode.Exclude, null, geometryTolerance, ToleranceType.Absolute)
            .GetArea(geometryTolerance, ToleranceType.Absolute) <= geometryTolerance * geometryTolerance)
            throw new ArgumentException("Der Kreis ergänzt an dieser Stelle keine Kehle.");

        var merged = RestoreCircleArcs(candidate, center, radius, geometryTolerance);
        var oldTransform = source.Transform?.Value ?? Matrix.Identity;
        // Display coordinates come from the object transform followed by the pose. Inverting that
        // maps the result back, and the old transform is then set again on the result.
        var inverse = oldTransform;
        inverse.Append(pose);
        if (!inverse.HasInverse)
            throw new ArgumentException("Die Objekttransformation ist nicht umkehrbar.");
        inverse.Invert();
        var result = new PathGeometry();
        result.AddGeometry(BoardRecessProfile.Transform(merged, inverse));
        result.Transform = new MatrixTransform(oldTransform);
        result.Freeze();
        return result;
    }

    /// <summary>Zusammenhängende Abschnitte auf dem Kreis werden je durch einen Kreisbogen ersetzt; übrige Segmente bleiben erhalten.</summary>
    private static PathGeometry RestoreCircleArcs(PathGeometry merged, Point center, double radius, double tolerance)
    {
        // The band is the larger of eight geometry tolerances and a fraction of the radius, so
        // large circles are not judged by an overly fine band.
        bool OnCircle(Point point) => Math.Abs((point - center).Length - radius) <= Math.Max(tolerance * 8, radius * 2e-5);
        bool FullyOnCircle(PhotoContourNodes.Edge edge) => Enumerable.Range(0, 5).All(step => OnCircle(PhotoContourNodes.At(edge, step / 4.0)));
        // Points within the band are snapped onto the exact radius so that arc and neighbouring
        // segment ends meet.
        Point Project(Point point) => OnCircle(point) ? center + (point - center) * (radius / (point - center).Length) : point;
        var output = new PathGeometry { FillRule = merged.FillRule };
        var restored = 0;
        foreach (var figure in merged.Figures)
        {
            var edges = PhotoContourNodes.ReadEdges(figure);
            if (edges.Count == 0)
                continue;
            var onArc = edges.Select(FullyOnCircle).ToArray();
            // Output starts at an edge off the circle, so no run of arc edges wraps across the
            // figure's start.
            var first = Array.FindIndex(onArc, flag => !flag);
            if (first < 0)
                throw new ArgumentException("Der Kreis überdeckt die gesamte Kontur. Einen kleineren Suchbereich wählen.");
            var ordered = Enumerable.Range(0, edges.Count).Select(index => new { Index = (first + index) % edges.Count }).ToArray();
            var result = new PathFigure { StartPoint = Project(edges[first].Start), IsClosed = figure.IsClosed, IsFilled = figure.IsFilled };
            for (var index = 0; index < ordered.Length;)
            {
                var edgeIndex = ordered[index].Index;
                if (!onArc[edgeIndex])
                {
                    // Copy before changing the end point, so the segments of the merged geometry
                    // are not altered.
                    var segment = edges[edgeIndex].Segment.CloneCurrentValue();
                    var end = Project(edges[edgeIndex].End);
                    switch (segment)
                    {
                        case LineSegment line: line.Point = end; break;
                        case BezierSegment bezier: bezier.Point3 = end; break;
                        case QuadraticBezierSegment quadratic: quadratic.Point2 = end; break;
                        case ArcSegment arc: arc.Point = end; break;
                    }
                    result.Segments.Add(segment);
                    index++;
                    continue;
                }
                var total = 0d;
                var cursor = edges[edgeIndex].Start;
                for (; index < ordered.Length && onArc[ordered[index].Index]; index++)
                {
                    var edge = edges[ordered[index].Index];
                    for (var step = 1; step <= 4; step++)
                    {
                        var next = PhotoContourNodes.At(edge, step / 4.0);
                        // Signed angle of each step from atan2 of cross and dot. Four steps per
                        // edge keep each step well under pi, so the sum can exceed a half turn.
                        total += Math.Atan2(Vector.CrossProduct(cursor - center, next - center), Vector.Multiply(cursor - center, next - center));
                        cursor = next;
                    }
                }
                // A sweep over pi needs the large-arc flag. A positive sum turns clockwise on
                // screen, where the y axis points down.
                result.Segments.Add(new ArcSegment(Project(cursor), new Size(radius, radius), 0,
                    Math.Abs(total) > Math.PI, total >= 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true));
                restored++;
            }
            output.Figures.Add(result);
        }
        if (restored == 0)
            throw new ArgumentException("Keine unveränderte Kreisbo\u00ADgenverbindung möglich. Die Kontur bleibt erhalten.");
        if (output.Figures.Any(figure => !figure.IsClosed))
            throw new ArgumentException("Die Rundung ergibt keine geschlossene Kontur.");
        return output;
    }
}
