using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>Trims one traced tooth so neighbouring strokes touch without crossing, and docks a swapped pair through its own shape.</summary>
internal static class TraceBoundaryEnd
{
    /// <summary>The portion of <paramref name="trace" /> inside <paramref name="boundary" /> (page millimetres), or <see langword="null" /> when it never
    /// leaves — the boundary over-enclosed this tooth and the caller should point at the missing bit.</summary>
    internal static PathGeometry Trim(PathGeometry trace, Geometry boundary, double tolerance)
    {
        var figure = trace.Figures[0];
        if (figure.Segments.Count == 0)
        {
            return null;
        }

        // The stroke has to end inside the boundary, because trimming keeps the part up to where
        // it enters.
        var end = ((BezierSegment)figure.Segments[^1]).Point3;
        if (!boundary.FillContains(end, tolerance / 10, ToleranceType.Absolute))
        {
            return null;
        }

        var flattened = boundary.GetFlattenedPathGeometry(tolerance, ToleranceType.Absolute);
        // A traced clone is already in page millimetres while the measured closure lives in layout coordinates — carry its transform across.
        var pose = ((Geometry)flattened).Transform?.Value ?? Matrix.Identity;
        var edges = flattened.Figures.Where(part => part.IsClosed).SelectMany(PhotoContourNodes.ReadEdges).Select(edge => (a: pose.Transform(edge.Start), b: pose.Transform(edge.End))).ToArray();
        var start = Stopwatch.StartNew();
        var from = figure.StartPoint;
        var travelled = new List<PathSegment>();
        PathGeometry trimmed = null;
        var work = 0;
        foreach (var bezier in figure.Segments.Cast<BezierSegment>())
        {
            var edge = new PhotoContourNodes.Edge(from, bezier.Point3, bezier);
            var samples = new List<(double, Point)> { (0, from) };
            void Bisect(double low, Point a, double high, Point b, int depth)
            {
                var delta = b - a;
                // A piece is accepted as straight once its points at one third and two thirds lie
                // within tolerance of the chord. Depth 12 caps the splitting at 4096 pieces for
                // each Bezier.
                if (new[] { 1.0 / 3, 2.0 / 3 }.All(fraction =>
                {
                    var sample = PhotoContourNodes.At(edge, low + fraction * (high - low));
                    var t = delta.LengthSquared > 0 ? Math.Clamp(Vector.Multiply(sample - a, delta) / delta.LengthSquared, 0, 1) : 0;
                    return (sample - (a + delta * t)).Length <= tolerance;
                }) || depth >= 12)
                {
                    samples.Add((high, b));
                    return;
                }

                var middle = (low + high) / 2;
                var center = PhotoContourNodes.At(edge, middle);
                Bisect(low, a, middle, center, depth + 1);
                Bisect(middle, center, high, b, depth + 1);
            }
            Bisect(0, from, 1, edge.End, 0);
            var hits = new List<(double, Point)>();
            for (var index = 1; index < samples.Count; index++)
            {
                var (parameter, position) = samples[index - 1];
                var (nextParameter, nextPosition) = samples[index];
                var delta = nextPosition - position;
                foreach (var wall in edges)
                {
                    // The whole trim gives up, returning null, after two million segment tests or
                    // half a second, so a dense boundary cannot stall the caller.
                    if (++work > 2_000_000 || start.ElapsedMilliseconds > 500)
                    {
                        return null;
                    }

                    var reach = wall.b - wall.a;
                    var crossing = Vector.CrossProduct(delta, reach);
                    // Parallel or degenerate segment pairs give no single crossing and are
                    // skipped.
                    if (Math.Abs(crossing) < 1e-12)
                    {
                        continue;
                    }

                    var t = Vector.CrossProduct(wall.a - position, reach) / crossing;
                    var u = Vector.CrossProduct(wall.a - position, delta) / crossing;
                    if (t is >= 0 and <= 1 && u is >= 0 and <= 1)
                    {
                        hits.Add((parameter + t * (nextParameter - parameter), position + delta * t));
                    }
                }
            }

            // Crossings are sorted along the curve, and any two that are equal to nine decimals
            // count as one, so a trace passing through a shared vertex of two walls is cut once.
            var positions = hits.OrderBy(hit => hit.Item1).DistinctBy(hit => Math.Round(hit.Item1, 9)).ToArray();
            for (var index = 0; index < positions.Length; index++)
            {
                var (parameter, position) = positions[index];
                if (parameter < 1e-8)
                {
                    // A crossing at the very start of a segment belongs to the end of the previous
                    // segment and was handled there.
                    continue;
                }

                // The midpoint between the last carried cut and this one decides which side of the wall the trace is on.
                var before = PhotoContourNodes.At(edge, ((index == 0 ? 0 : positions[index - 1].Item1) + parameter) / 2);
                var after = PhotoContourNodes.At(edge, (parameter + (index + 1 < positions.Length ? positions[index + 1].Item1 : 1)) / 2);
                // Only an outside-to-inside crossing makes a cut. A later entry replaces an
                // earlier one, so the result runs to the last entry into the boundary.
                if (!boundary.FillContains(before, tolerance / 10, ToleranceType.Absolute) && boundary.FillContains(after, tolerance / 10, ToleranceType.Absolute))
                {
                    var cut = PhotoContourNodes.Split(edge, parameter, position).Item1;
                    trimmed = new PathGeometry([new PathFigure(figure.StartPoint, travelled.Select(piece => piece.CloneCurrentValue()).Append(cut), false) { IsFilled = false }]);
                }
            }

            travelled.Add(bezier.CloneCurrentValue());
            from = edge.End;
        }

        return trimmed;
    }

    /// <summary>Re-anchors a traced tooth from its own start to another point — reversed first when the stroke was drawn from its other end.</summary>
    internal static PathGeometry Dock(PathGeometry trace, Point start, Point end, bool reverse)
    {
        var figure = trace.Figures[0];
        var segments = new List<BezierSegment>();
        var from = figure.StartPoint;
        foreach (var bezier in figure.Segments.Cast<BezierSegment>())
        {
            // Reversing a cubic swaps its two control points, and the previous end point becomes
            // the new end.
            segments.Add(reverse ? new BezierSegment(bezier.Point2, bezier.Point1, from, true) : bezier.CloneCurrentValue());
            from = bezier.Point3;
        }

        if (reverse)
        {
            segments.Reverse();
        }

        // Only the final point is moved to the new end; the control points are kept, so the shape
        // bends toward the new anchor.
        segments[^1].Point3 = end;
        return new PathGeometry([new PathFigure(start, segments, false) { IsFilled = false }]);
    }
}
