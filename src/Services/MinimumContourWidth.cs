using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Restores material where reducing a contour would leave less than the minimum width between
/// facing edges.
/// </summary>
internal static class MinimumContourWidth
{
    internal static Geometry Protect(Geometry source, Geometry reduced, double shrink, double minimum, double tolerance)
    {
        var edges = PlanarLineCut.Edges(source, tolerance).ToArray();
        var winding = ClosedPolyline.Winding(edges.Select(edge => new ContourVertex(edge.Start, 0)).ToArray());
        if (winding == 0)
            return source;

        // Grid cell size and search range cover the minimum width plus shrink on both sides and
        // tolerance slack.
        var reach = minimum + 2 * shrink + 2 * tolerance;
        var cells = new Dictionary<(int X, int Y), List<int>>();
        for (var i = 0; i < edges.Length; i++)
        {
            foreach (var key in Cells(edges[i].Bounds))
            {
                if (!cells.TryGetValue(key, out var items))
                    cells[key] = items = [];
                items.Add(i);
            }
        }

        var repairs = new GeometryGroup { FillRule = FillRule.Nonzero };
        for (var edgeIndex = 0; edgeIndex < edges.Length; edgeIndex++)
        {
            var edge = edges[edgeIndex];
            var delta = edge.End - edge.Start;
            if (delta.Length <= tolerance)
                continue;
            var normal = winding * new Vector(-delta.Y, delta.X) / delta.Length;
            // Steps of at most a sixth of the minimum width, so narrow gaps are not skipped
            // between samples.
            var samples = Math.Max(1, (int)Math.Ceiling(delta.Length / (minimum / 6)));
            for (var sample = 0; sample < samples; sample++)
            {
                var left = edge.Start + delta * (sample / (double)samples);
                var right = edge.Start + delta * ((sample + 1d) / samples);
                var measurements = new[]
                {
                    DistanceToBoundary(left), DistanceToBoundary(right), DistanceToBoundary(left + (right - left) / 2)
                };
                var measuredDistance = measurements.Min();
                if (measuredDistance >= reach || !double.IsFinite(measuredDistance))
                    continue;

            // Half the surplus over the minimum may be shrunk on each side, capped at the full
            // shrink; when the full shrink is allowed, no repair is needed.
            var move = Math.Clamp((measuredDistance - minimum) / 2, 0d, shrink);
            if (move >= shrink - tolerance)
                continue;
                // This quad covers the band between the allowed shrink and just past the full
                // shrink, along this stretch of the edge.
                var figure = new PathFigure(
                    left + normal * move,
                    [new PolyLineSegment(
                    [
                        right + normal * move,
                        right + normal * (shrink + 2 * tolerance),
                        left + normal * (shrink + 2 * tolerance)
                    ], true)],
                    true);
                repairs.Children.Add(new PathGeometry([figure]));
            }

            double DistanceToBoundary(Point point)
            {
                var result = double.PositiveInfinity;
                var query = new Rect(point, point + normal * reach);
                query.Inflate(tolerance, tolerance);
                var checkedEdges = new HashSet<int>();
                foreach (var key in Cells(query))
                {
                    if (!cells.TryGetValue(key, out var indices))
                        continue;
                    foreach (var otherIndex in indices)
                    {
                        if (otherIndex == edgeIndex || !checkedEdges.Add(otherIndex))
                            continue;
                        var otherDelta = edges[otherIndex].End - edges[otherIndex].Start;
                        if (otherDelta.Length <= tolerance)
                            continue;
                        var otherNormal = winding * new Vector(-otherDelta.Y, otherDelta.X) / otherDelta.Length;
                        // Only edges facing roughly the opposite way, with normals more than 120°
                        // apart, count as the far side of a gap.
                        if (Vector.Multiply(normal, otherNormal) > -0.5)
                            continue;

                        var denominator = Vector.CrossProduct(normal, otherDelta);
                        if (Math.Abs(denominator) < 1e-12)
                            continue;
                        var difference = edges[otherIndex].Start - point;
                        var rayDistance = Vector.CrossProduct(difference, normal) / denominator;
                        var normalDistance = Vector.CrossProduct(difference, otherDelta) / denominator;
                        // The hit must fall within the other edge's span and lie in front of the
                        // point, between tolerance and reach.
                        if (rayDistance < -1e-8 || rayDistance > 1.00000001
                            || normalDistance <= tolerance || normalDistance >= reach)
                        {
                            continue;
                        }
                        result = Math.Min(result, normalDistance);
                    }
                }
                return result;
            }
        }

        if (repairs.Children.Count == 0)
            return reduced;

        // Repairs are clipped to the source so they never add material outside the original
        // outline.
        var band = Geometry.Combine(repairs, source, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute);
        return Geometry.Combine(reduced, band, GeometryCombineMode.Union, null, tolerance, ToleranceType.Absolute);

        IEnumerable<(int X, int Y)> Cells(Rect box)
        {
            for (var x = (int)Math.Floor(box.Left / reach); x <= (int)Math.Floor(box.Right / reach); x++)
            for (var y = (int)Math.Floor(box.Top / reach); y <= (int)Math.Floor(box.Bottom / reach); y++)
                yield return (x, y);
        }
    }
}
