using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Derives the cut depths of one split group from the maximum cross section
/// of its parts. Lateral overlap with neighboring parts is excluded from the
/// measured width. A group with an existing offset keeps that offset for all
/// of its parts.
/// </summary>
internal static class CutSegmentDepths
{
    internal readonly record struct Assignment(
        int Depth,
        double? DepthOffsetMm = null);

    private const double AutomaticWidthLimitMm = 60.0;

    /// <summary>
    /// Rounds the depth implied by the floor up to whole millimetres, clamped to 1..maximum. The
    /// 1e-9 stops a floor of exactly -4 from landing on 5 through rounding noise. Example: width
    /// 10, offset 3 gives floor -8 and depth 8.
    /// </summary>
    internal static int FromWidth(double width, double depthOffsetMm,
        int maximum)
        => (int)Math.Clamp(Math.Ceiling(-CutFloorZ(width, depthOffsetMm) - 1e-9),
            1, maximum);

    /// <summary>
    /// Returns the floor elevation of a part cut around a shared center line.
    /// </summary>
    private static double CutFloorZ(double width, double depthOffsetMm)
        => -depthOffsetMm - width / 2;

    /// <summary>
    /// True only when the floor lies between -maximum and -1, with a small slack at each end, so
    /// FromWidth would not need to clamp.
    /// </summary>
    internal static bool FitsWidth(double width, double depthOffsetMm,
        int maximum)
    {
        var floor = CutFloorZ(width, depthOffsetMm);
        return double.IsFinite(floor) && floor >= -maximum - 1e-8 && floor <= -.99999999;
    }

    /// <summary>
    /// Returns null when any part or neighbour is 60 mm wide or more, leaving the depth to the
    /// caller. Throws when a part width is missing, zero or not finite, or when the parts cannot
    /// share one center line within 1..maximum.
    /// </summary>
    internal static Assignment[]? Calculate(
        IReadOnlyList<Geometry> outlines, int reference, int depth, int maximum,
        IReadOnlyList<double?>? measuredWidths = null, double? existingOffset = null,
        IReadOnlyList<Geometry>? originalGroup = null,
        IReadOnlyList<Geometry>? neighbors = null,
        IReadOnlyList<double?>? measuredNeighborWidths = null)
    {
        var widths = MeasureWidths(outlines, measuredWidths, originalGroup,
            neighbors, measuredNeighborWidths);
        // Neighbour widths count toward this limit too, not only the group's own parts.
        if (widths.Any(width => width >= AutomaticWidthLimitMm))
            return null;

        // Neighbour widths follow the part widths in the same array, so only the first
        // outlines.Count entries are the parts.
        var sections = widths.Take(outlines.Count).ToArray();
        if (sections.Any(width => !double.IsFinite(width) || width <= 0))
            throw new ArgumentException(
                "Die Querbreite mindestens eines Schnittteils konnte nicht ermittelt werden.");

        return CalculateDepths(sections, reference, depth, maximum,
            existingOffset);
    }

    internal static bool CanDeriveFromMeasurement(
        IReadOnlyList<Geometry> outlines,
        IReadOnlyList<double?> measuredWidths)
        => outlines.Count > 1 &&
           MeasureWidths(outlines, measuredWidths).All(width
               => width > 0 && width < AutomaticWidthLimitMm);

    internal static double MeasureMaximumWidth(Geometry outline)
        => MeasureWidths([outline], null)[0];

    /// <summary>
    /// All outlines are rotated by one shared angle taken from the original group, so widths are
    /// measured across the same axis for every part and neighbour. A measured width, when given,
    /// wins over the geometric measurement at the same index.
    /// </summary>
    private static double[] MeasureWidths(
        IReadOnlyList<Geometry> outlines, IReadOnlyList<double?>? measuredWidths,
        IReadOnlyList<Geometry>? originalGroup = null,
        IReadOnlyList<Geometry>? neighbors = null,
        IReadOnlyList<double?>? measuredNeighborWidths = null)
    {
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var outline in originalGroup ?? outlines)
            group.Children.Add(outline);
        var angle = OrientedBounds.FindAngle(group, .025, true);
        var rotation = new RotateTransform(-angle).Value;
        // Turns the group so its long side runs along X, which makes the measured vertical chord
        // the cross width.
        if (BoardRecessProfile.Transform(group, rotation).Bounds.Width <
            BoardRecessProfile.Transform(group, rotation).Bounds.Height)
            rotation.Rotate(90);

        var aligned = outlines.Concat(neighbors ?? [])
            .Select(outline => BoardRecessProfile.Transform(
                outline, rotation)).ToArray();

        return aligned.Select((outline, index) =>
            (index < outlines.Count ? measuredWidths?[index] :
                measuredNeighborWidths?[index - outlines.Count]) ??
            WidthOutsideOverlap(outline,
                aligned.Where((_, other) => other != index))).ToArray();
    }

    private static Assignment[]? CalculateDepths(double[] widths, int reference,
        int depth, int maximum, double? existingOffset)
    {
        // A confirmed offset is kept for every part; a new part that cannot reach it within the
        // depth range is rejected rather than shifting the shared center line.
        if (existingOffset is { } previous)
        {
            if (widths.Any(width => !FitsWidth(width, previous, maximum)))
                throw new ArgumentException(
                    "Ein neues Schnittteil passt bei der vorhandenen Mittellinie " +
                    "nicht in die zulässige Frästiefe. Bestätige zuerst eine " +
                    "geeignete Tiefe für die Schnittgruppe.");
            return widths.Select(width =>
                new Assignment(FromWidth(width, previous, maximum),
                    previous)).ToArray();
        }

        var tolerance = 1e-8;
        // upper is the highest contact height that keeps the widest part at or above -maximum;
        // lower is the lowest that keeps the narrowest part at or below -1. Example: maximum 20,
        // widths 10 and 30 give upper -5 and lower 4.
        var upper = -maximum + widths.Max() / 2;
        var lower = -1d + widths.Min() / 2;
        if (upper > lower + tolerance)
            throw new ArgumentException(
                "Die Durchmesserunterschiede passen bei gemeinsamem Aufliegen nicht zur Einlagendicke.");

        // A negative reference means the widest part sets the requested depth.
        var targetWidth = reference < 0 ? widths.Max() : widths[reference];
        // Contact is the requested depth moved up by half the target width and held inside the
        // feasible range. The Math.Max keeps the clamp bounds ordered when lower falls within
        // tolerance just below upper.
        var contact = Math.Clamp(
            -depth + targetWidth / 2, upper, Math.Max(upper, lower));
        var depthOffsetMm = -contact;
        return widths.Select(width =>
            new Assignment(FromWidth(width, depthOffsetMm, maximum),
                depthOffsetMm)).ToArray();
    }

    private static double WidthOutsideOverlap(Geometry outline, IEnumerable<Geometry> neighbors)
    {
        var excluded = new List<(double Left, double Right)>();
        foreach (var neighbor in neighbors)
        {
            if (!outline.Bounds.IntersectsWith(neighbor.Bounds)) continue;
            var overlap = Geometry.Combine(
                outline, neighbor, GeometryCombineMode.Intersect, null,
                .01, ToleranceType.Absolute);
            // Overlaps of 1e-4 square units or less are ignored as touching edges.
            if (overlap.GetArea(.01, ToleranceType.Absolute) <= 1e-4) continue;

            // Each overlap figure excludes its whole X extent, so a part is never measured across
            // a region it shares with a neighbour.
            foreach (var figure in overlap.Figures)
            {
                var geometry = new PathGeometry([figure.Clone()])
                {
                    Transform = overlap.Transform
                };
                var bounds = geometry.Bounds;
                if (bounds.Width > .01)
                    excluded.Add((bounds.Left, bounds.Right));
            }
        }
        // Fall back to the sampled section when no curved section is found.
        return CurvedCrossSection.MaximumWidth(outline, excluded)
            ?? MaximumCrossSection(outline, excluded);
    }

    /// <summary>
    /// Returns the widest vertical chord of a rotated cutting shape, skipping
    /// the lateral ranges shared with neighbors.
    /// </summary>
    internal static double MaximumCrossSection(Geometry aligned,
        IReadOnlyList<(double Left, double Right)> excluded)
    {
        // Vertical edges are dropped; they have no X span to sample and would divide by zero in
        // Measure.
        var edges = PlanarLineCut.Edges(aligned, .01)
            .Where(edge => Math.Abs(edge.End.X - edge.Start.X) > 1e-9)
            .OrderBy(edge => edge.Bounds.Left)
            .ToArray();
        if (edges.Length == 0) return 0;
        // Span borders include every edge end and every excluded range border, so within one span
        // the set of crossing edges stays fixed.
        var abscissae = edges.SelectMany(edge => new[] { edge.Bounds.Left, edge.Bounds.Right })
            .Concat(excluded.SelectMany(range => new[] { range.Left, range.Right }))
            .Distinct().Order().ToArray();
        var active = new List<PlanarLineCut.Edge>();
        var ordinates = new List<double>();
        var next = 0;
        var widest = 0d;
        void Measure(double x)
        {
            ordinates.Clear();
            foreach (var edge in active)
                ordinates.Add(edge.Start.Y + (edge.End.Y - edge.Start.Y) *
                    (x - edge.Start.X) / (edge.End.X - edge.Start.X));
            ordinates.Sort();
            // Pairs sorted crossings as entry and exit, which assumes a closed outline cut an even
            // number of times.
            for (var i = 1; i < ordinates.Count; i += 2)
                widest = Math.Max(widest, ordinates[i] - ordinates[i - 1]);
        }
        for (var span = 1; span < abscissae.Length; span++)
        {
            var left = abscissae[span - 1];
            var right = abscissae[span];
            var midpoint = (left + right) / 2;
            active.RemoveAll(edge => edge.Bounds.Right < midpoint);
            while (next < edges.Length && edges[next].Bounds.Left <= midpoint)
            {
                if (edges[next].Bounds.Right >= midpoint)
                    active.Add(edges[next]);
                next++;
            }
            // Spans inside an excluded range are skipped; the span midpoint decides.
            if (!excluded.Any(range => midpoint > range.Left && midpoint < range.Right))
            {
                // Samples just inside both ends of the span, where a linear chord reaches its
                // extremes, without touching the shared edge endpoints.
                var offset = Math.Min((right - left) / 4, 1e-7);
                Measure(left + offset);
                Measure(right - offset);
            }
        }
        return widest;
    }
}
