using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Chooses a valid label badge center and type size within one measured outline.
/// </summary>
internal static class MeasureBadgePlacement
{
    internal static (Point Center, double FontSize)? FindPlainText(
        Geometry outline,
        Size ink,
        double maximumFont,
        IEnumerable<Geometry>? excluded = null,
        double clearance = 0,
        LayoutContext? context = null)
    {
        if (outline.Bounds.IsEmpty || ink.Width <= 0 || ink.Height <= 0 || maximumFont <= 0)
            return null;
        var contour = context?.Get(outline) ?? new Contour(outline);
        var box = contour.Bounds;
        var search = box;
        search.Inflate(clearance, clearance);
        var blockers = excluded?
            .Where(shape => !shape.Bounds.IsEmpty && shape.Bounds.IntersectsWith(search))
            .Select(shape => context?.Get(shape) ?? new Contour(shape))
            .ToArray() ?? [];
        var center = box.TopLeft + new Vector(box.Width / 2, box.Height / 2);
        var clearanceAt = (Point point) =>
        {
            var value = contour.SignedDistance(point);
            foreach (var blocker in blockers)
                value = Math.Min(value, -blocker.SignedDistance(point) - clearance);
            return value;
        };
        // The ink diagonal divided by 128 sets the size per font unit. For example, 96×72 ink
        // gives 120/128 = 0.9375, and with maximumFont 12 the block height is 11.25.
        var unitScale = Math.Sqrt(ink.Width * ink.Width + ink.Height * ink.Height) / 128;
        var blockHeight = unitScale * maximumFont;
        var best = center;
        // Negative clearance at the center is raised to zero, so a grid point must have positive
        // clearance to replace it.
        var bestClearance = Math.Max(0, clearanceAt(center));
        // The search runs only when the center cannot hold the largest font.
        if (bestClearance < blockHeight)
        {
            // This samples 9×9 interior points at tenths of the bounds. The edges are excluded
            // because there the clearance is at most zero.
            for (int x = 1; x < 10; x++)
            {
                for (int y = 1; y < 10; y++)
                {
                    var point = new Point(box.Left + box.Width * x / 10, box.Top + box.Height * y / 10);
                    var value = clearanceAt(point);
                    if (value > bestClearance)
                    {
                        bestClearance = value;
                        best = point;
                    }
                }
            }
            var stepX = box.Width / 10;
            var stepY = box.Height / 10;
            // Each pass probes the eight neighbours and the point itself, then halves the step. It
            // runs for at most 6 passes, stopping early once the block fits.
            for (int refinement = 0; refinement < 6 && bestClearance < blockHeight; refinement++)
            {
                var around = best;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        var point = around + new Vector(dx * stepX, dy * stepY);
                        var value = clearanceAt(point);
                        if (value > bestClearance)
                        {
                            bestClearance = value;
                            best = point;
                        }
                    }
                stepX /= 2;
                stepY /= 2;
            }
        }
        // The 0.98 factor leaves a 2% margin. The result never exceeds maximumFont.
        var fittedHeight = Math.Min(maximumFont, bestClearance * 0.98 / unitScale);
        // Null is returned when no positive clearance was found.
        return double.IsFinite(fittedHeight) && fittedHeight > 0 ? (best, fittedHeight) : null;
    }

    internal sealed record Placement(Point Center, double FontPoints, Vector? LeaderOffset = null);
    internal readonly record struct ReservedBadge(Point Center, double Radius);

    internal sealed class LayoutContext
    {
        internal Contour Get(Geometry geometry)
        {
            // The cache is keyed by Geometry, which compares by reference, so only the same
            // instance reuses a contour.
            if (!_contours.TryGetValue(geometry, out var contour))
                _contours.Add(geometry, contour = new Contour(geometry));
            return contour;
        }

        private readonly Dictionary<Geometry, Contour> _contours = [];
    }

    /// <remarks>
    /// Finds the interior position with the largest affordable font (no leader),
    /// or, when <paramref name="allowOutside"/> is true and nothing fits inside,
    /// an outside position that maximizes the font first and then minimizes the
    /// leader length.
    /// </remarks>
    internal static Placement? Find(
        Geometry outline,
        IEnumerable<Geometry> neighbors,
        double units,
        Func<double, double> diameter,
        double? fixedFontPoints = null,
        double requestedPoints = 36,
        bool allowOutside = false,
        Rect? limits = null,
        IReadOnlyList<ReservedBadge>? reserved = null,
        LayoutContext? context = null)
    {
        var shape = outline.Bounds;
        if (shape.IsEmpty || units <= 0) return null;
        var own = context?.Get(outline) ?? new Contour(outline);
        // Requested sizes are kept to the 10–36 pt range.
        var points = Math.Clamp(fixedFontPoints ?? requestedPoints, 10, 36);
        var area = outline.Bounds;
        var search = area;
        // Outside candidates stand clear of the outline, so the search region
        // must admit their largest diameter, not just the best interior one.
        double radius = allowOutside
            ? Math.Max(area.Width, area.Height) / 2 + diameter(Math.Min(points, 15)) * 6 + units * 4
            : diameter(points) / 2 + units;
        search.Inflate(radius, radius);
        var obstacles = neighbors.Where(shape => !shape.Bounds.IsEmpty && shape.Bounds.IntersectsWith(search))
            .Select(shape => context?.Get(shape) ?? new Contour(shape))
            .ToArray();
        var center = area.TopLeft + new Vector(area.Width / 2, area.Height / 2);
        // Uniform 9×9 grid over the bounds, nearest the center first.
        var arc = Enumerable.Range(0, 9).SelectMany(_ => Enumerable.Range(0, 9),
                (x, y) => new Point(area.Left + area.Width * x / 8, area.Top + area.Height * y / 8))
            .OrderBy(point => (point - center).LengthSquared).ToArray();
        var clearanceAt = (Point point, double bound) =>
        {
            foreach (var blocker in obstacles)
            {
                var dx = Math.Max(0, Math.Max(blocker.Bounds.Left - point.X, point.X - blocker.Bounds.Right));
                var dy = Math.Max(0, Math.Max(blocker.Bounds.Top - point.Y, point.Y - blocker.Bounds.Bottom));
                // The distance to the blocker's bounding box is never larger than the distance to
                // the blocker itself. If the box is already farther away than the current bound
                // plus the gap, this blocker cannot lower the bound, so the signed-distance lookup
                // is skipped. The shortcut applies only while the bound is non-negative.
                if (bound >= 0 && dx * dx + dy * dy >= (bound + units) * (bound + units))
                    continue;
                bound = Math.Min(bound, -blocker.SignedDistance(point) - units);
            }
            if (reserved != null)
            {
                foreach (var badge in reserved)
                    bound = Math.Min(bound, (point - badge.Center).Length - badge.Radius - units);
            }
            return bound;
        };
        Func<Point, double> clearance = point =>
            clearanceAt(point, own.SignedDistance(point) - units);
        var boxLimitAt = (Point point) => limits is not { } area
            ? double.MaxValue
            : Math.Min(Math.Min(point.X - area.Left, area.Right - point.X), Math.Min(point.Y - area.Top, area.Bottom - point.Y));
        var effective = (Point point) => Math.Min(clearance(point), boxLimitAt(point));
        var best = center;
        var bestRadius = 0.0;
        var nominal = diameter(points) / 2;
        foreach (var candidate in arc)
        {
            var value = effective(candidate);
            // The first sample nearest the center that fits the nominal badge is returned at once.
            if (nominal <= value)
                return new(candidate, points);
            if (value > bestRadius)
            {
                bestRadius = value;
                best = candidate;
            }
        }
        var cells = new PriorityQueue<(Point center, double halfX, double halfY), double>();
        var precision = 0.05 * units;
        var promote = (Point point, double halfX, double halfY) =>
        {
            var value = effective(point);
            if (value > bestRadius)
            {
                bestRadius = value;
                best = point;
            }
            // Each term of the clearance is a distance, so it changes by at most one unit per unit
            // of movement. No point in the cell can therefore beat the center value by more than
            // the half-diagonal, which makes this an upper bound for the whole cell.
            var bound = value + Math.Sqrt(halfX * halfX + halfY * halfY);
            if (bound > bestRadius + precision)
                cells.Enqueue((point, halfX, halfY), -bound);
        };
        promote(center, area.Width / 2, area.Height / 2);
        // The search stops after 2048 cells, or when no remaining cell can improve by more than
        // the precision, or once the nominal badge fits.
        for (int cell = 0; cell < 2048 && cells.TryDequeue(out var current, out var bound)
                           && -bound > bestRadius + precision && bestRadius < nominal; cell++)
        {
            // The longer side is split, so cells stay close to square and their half-diagonal
            // bound stays tight.
            if (current.halfX >= current.halfY)
            {
                var childHalf = current.halfX / 2;
                promote(current.center - new Vector(childHalf, 0), childHalf, current.halfY);
                promote(current.center + new Vector(childHalf, 0), childHalf, current.halfY);
            }
            else
            {
                var childHalf = current.halfY / 2;
                promote(current.center - new Vector(0, childHalf), current.halfX, childHalf);
                promote(current.center + new Vector(0, childHalf), current.halfX, childHalf);
            }
        }
        // Below the radius of a 10 pt badge the interior is rejected.
        if (bestRadius >= diameter(10) / 2)
        {
            if (bestRadius >= nominal)
                return new(best, points);
            // Largest font whose badge still fits the best interior radius.
            var minimum = 10.0;
            var maximum = points;
            // This assumes the diameter grows with the font size. On [10, 36], 14 halvings leave a
            // width of 26/16384, about 0.0016 pt, and the lower end always fits.
            for (int iterations = 0; iterations < 14; iterations++)
            {
                var candidate = (minimum + maximum) / 2;
                if (diameter(candidate) / 2 <= bestRadius)
                    minimum = candidate;
                else
                    maximum = candidate;
            }
            return new(best, minimum);
        }
        if (!allowOutside)
            return null;
        var outsideRadius = diameter(10) / 2;
        // Badges placed outside are capped at 15 pt.
        var largest = Math.Min(points, 15);
        // Walk outward along eight directions; each sample affords a font from
        // its free space, then the shortest leader that still fits that font.
        var span = Math.Max(area.Width, area.Height);
        // The step is at least one unit, so a tiny badge radius cannot produce a huge sample
        // count.
        var step = Math.Max(outsideRadius / 2, units);
        // For example, span 200 with step 5 gives ceil(20) + 9 = 29 samples. The count is kept
        // between 9 and 256.
        var limit = Math.Clamp((int)Math.Ceiling(span / (2 * step)) + 9, 9, 256);
        Placement? outsideBest = null;
        var outsideScore = double.PositiveInfinity;
        foreach (var quadrant in new[] { 1, 0, 2, 7, 3, 6, 4, 5 })
        {
            var angle = quadrant * Math.PI / 4;
            var axis = new Vector(Math.Cos(angle), Math.Sin(angle));
            var evaluate = (double distance) =>
            {
                var point = center + axis * distance;
                var outward = own.SignedDistance(point);
                // A non-negative signed distance means the point lies inside the outline here, and
                // -1 rejects it. Outside, the distance back to the outline minus the gap becomes
                // the starting bound.
                return outward >= 0 ? -1 : Math.Min(clearanceAt(point, -outward - units), boxLimitAt(point));
            };
            for (int k = 0; k < limit; k++)
            {
                var far = outsideRadius + units + k * step;
                var boundary = evaluate(far);
                if (boundary < outsideRadius)
                    continue;
                // A sample that cannot hold the font already chosen cannot win on font size, so it
                // is skipped.
                if (outsideBest is { } atLeast && boundary < diameter(atLeast.FontPoints) / 2)
                    continue;
                // Largest font the free space at this distance affords.
                var cap = 10.0;
                if (diameter(largest) / 2 <= boundary)
                    cap = largest;
                else
                {
                    var minimum = cap;
                    var maximum = largest;
                    // The range is at most 10 to 15, and 12 halvings leave about 0.0012 pt.
                    for (int iterations = 0; iterations < 12; iterations++)
                    {
                        var candidate = (minimum + maximum) / 2;
                        if (diameter(candidate) / 2 <= boundary)
                            minimum = candidate;
                        else
                            maximum = candidate;
                    }
                    cap = minimum;
                }
                var capRadius = diameter(cap) / 2;
                // Shortest distance along the axis that still fits the capped badge.
                var minimumDistance = Math.Max(0, far - step);
                var maximumDistance = far;
                for (int iterations = 0; iterations < 12; iterations++)
                {
                    var candidate = (minimumDistance + maximumDistance) / 2;
                    if (evaluate(candidate) >= capRadius)
                        maximumDistance = candidate;
                    else
                        minimumDistance = candidate;
                }
                var value = center + axis * maximumDistance;
                // Leader length is the gap from the outline to the badge edge, and it is the
                // tie-breaker between equal fonts.
                var leader = -own.SignedDistance(value) - capRadius;
                // A larger font always wins. Fonts within 0.001 count as equal, and then the
                // leader must be shorter by more than 0.01 units to replace the current choice.
                if (outsideBest is not { } current || cap > current.FontPoints + .001 ||
                    Math.Abs(cap - current.FontPoints) <= .001 && leader < outsideScore - .01 * units)
                {
                    outsideScore = leader;
                    // The leader offset points from the badge back to the outline's bounds center.
                    outsideBest = new(value, cap, center - value);
                }
                if (cap >= largest - .001)
                    break;
            }
            // Stop scanning other directions once a full-size badge sits about one unit or less
            // from the outline.
            if (outsideBest is { } scored && scored.FontPoints >= largest - .001 && outsideScore <= 1.01 * units)
                return outsideBest;
        }
        return outsideBest;
    }

    /// <summary>
    /// Flattened filled edges of a geometry with a signed-distance lookup.
    /// </summary>
    internal sealed class Contour
    {
        internal readonly Rect Bounds;
        private readonly FillRule _fillRule;
        private readonly ContourDistanceIndex _index;
        internal readonly List<(Point From, Point To)> Edges = [];

        internal Contour(Geometry geometry)
        {
            Bounds = geometry.Bounds;
            // The geometry is flattened to line segments within 0.03 absolute. The transform of
            // the flattened path is applied, so edges are in the same space as Bounds.
            var flat = geometry.GetFlattenedPathGeometry(.03, ToleranceType.Absolute);
            _fillRule = flat.FillRule;
            var matrix = flat.Transform?.Value ?? Matrix.Identity;
            foreach (var figure in flat.Figures)
            {
                // Unfilled figures enclose no area and add no edges.
                if (!figure.IsFilled)
                    continue;
                var start = matrix.Transform(figure.StartPoint);
                var previous = start;
                foreach (var segment in figure.Segments)
                {
                    var points = segment is PolyLineSegment line ? [.. line.Points]
                        : segment is LineSegment one ? (IEnumerable<Point>)[one.Point] : [];
                    foreach (var source in points)
                    {
                        var point = matrix.Transform(source);
                        Edges.Add((previous, point));
                        previous = point;
                    }
                }
                // Filling treats every figure as closed, so the closing edge is always added.
                Edges.Add((previous, start));
            }
            _index = new ContourDistanceIndex(Edges, _fillRule);
        }

        internal double SignedDistance(Point point) => _index.SignedDistance(point);
    }
}
