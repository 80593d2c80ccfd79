using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class ThreePointCurveJoin
{
    internal static PathGeometry? Create(Geometry outline, Matrix objectPose, Point first, Point last,
        Func<Point, Point, bool, PathGeometry?> build, double reach, double tolerance,
        bool? replaceReverse = null, double? mmPerUnit = null, Action? nodeLimitReached = null, int additionalDrawnNodes = 0, bool preferMainBody = false)
    {
        var generated = PathGeometry.CreateFromGeometry(outline);
        if (generated.Figures.Count != 1 || !generated.Figures[0].IsClosed) return null;
        // The geometry's own transform is applied first, then the object pose, so all distances
        // and tolerances are in world units.
        var pose = generated.Transform?.Value ?? Matrix.Identity; pose.Append(objectPose);
        if (!pose.HasInverse) return null;
        var inverse = pose; inverse.Invert();
        var edges = PhotoContourNodes.ReadEdges(generated.Figures[0]);
        if (edges.Count < 2) return null;

        Dock Nearest(Point point)
        {
            Dock best = new(0, 0, edges[0].Start, double.PositiveInfinity);
            for (var i = 0; i < edges.Count; i++)
            {
                var fraction = PhotoContourNodes.ClosestFraction(edges[i], pose, point);
                var candidate = PhotoContourNodes.At(edges[i], fraction);
                var distance = (pose.Transform(candidate) - point).Length;
                if (distance < best.Distance) best = new(i, fraction, candidate, distance);
            }
            return best;
        }
        Dock start = Nearest(first), end = Nearest(last);
        // Fails when a pick is farther than reach from the outline, or when both picks dock to
        // points closer than tolerance.
        if (start.Distance > reach || end.Distance > reach || (pose.Transform(start.Point) - pose.Transform(end.Point)).Length < tolerance) return null;

        List<PhotoContourNodes.Edge> Between(Dock from, Dock to)
        {
            List<PhotoContourNodes.Edge> result = [];
            void Add(int index, double a, double b)
            {
                if (b-a<1e-9) return;
                var original = edges[index];
                var p=PhotoContourNodes.At(original, a);
                var q=PhotoContourNodes.At(original, b);
                // Drops slivers shorter than one hundredth of the tolerance.
                if ((pose.Transform(q)-pose.Transform(p)).Length<tolerance*.01) return;
                var segment=b<1 ? PhotoContourNodes.Split(original, b, q).Item1 : original.Segment;
                // Splitting at b leaves a piece spanning 0..b, so a is rescaled to a/b; for a=0.25
                // and b=0.5 the second split falls at 0.5.
                if (a>0) segment=PhotoContourNodes.Split(new(original.Start, q, segment), a / b, p).Item2;
                result.Add(new(p, q, segment));
            }
            if (from.Edge == to.Edge && from.Fraction <= to.Fraction) Add(from.Edge, from.Fraction, to.Fraction);
            else
            {
                Add(from.Edge, from.Fraction, 1);
                // When both docks are on one edge with from after to, this walks the whole loop
                // back round to that edge.
                for (var i = (from.Edge + 1) % edges.Count; i != to.Edge; i = (i + 1) % edges.Count) Add(i, 0, 1);
                Add(to.Edge, 0, to.Fraction);
            }
            return result;
        }
        var forward = Between(start, end);
        var backward = Between(end, start);
        // Approximates each side's on-screen length by eight straight chords per edge.
        double EdgeArea(IReadOnlyList<PhotoContourNodes.Edge> part) => part.Sum(edge => Enumerable.Range(0, 8).Sum(i => (pose.Transform(PhotoContourNodes.At(edge, (i + 1.0) / 8)) - pose.Transform(PhotoContourNodes.At(edge, i / 8.0))).Length));
        // The shorter side is the default one to replace.
        bool replacingReverse = EdgeArea(backward) < EdgeArea(forward);
        double ReplacedArea(Geometry candidate) => Geometry.Combine(candidate, generated, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute).GetArea(tolerance, ToleranceType.Absolute);
        PathGeometry? Build(bool reversed)
        {
            var used = reversed ? end : start;
            var to = reversed ? start : end;
            var result = build(pose.Transform(used.Point), pose.Transform(to.Point), reversed);
            if (result is null || result.Figures.Count != 1) return null;
            List<PathSegment> segments = [];
            foreach (var segment in result.Figures[0].Segments)
                switch (segment)
                {
                    // The drawn curve comes back in world units and is mapped into the outline's
                    // local space.
                    case QuadraticBezierSegment curve: segments.Add(new QuadraticBezierSegment(inverse.Transform(curve.Point1), inverse.Transform(curve.Point2), true)); break;
                    case BezierSegment curve: segments.Add(new BezierSegment(inverse.Transform(curve.Point1), inverse.Transform(curve.Point2), inverse.Transform(curve.Point3), true)); break;
                    case LineSegment line: segments.Add(new LineSegment(inverse.Transform(line.Point), true)); break;
                    // Only circular, non-large arcs are accepted; any other segment fails this
                    // side.
                    case ArcSegment arc when Math.Abs(arc.Size.Width - arc.Size.Height) < 1e-8 && !arc.IsLargeArc: segments.Add(ContourCornerRadius.LocalArc(inverse.Transform(arc.Point), arc.Size.Width, arc.SweepDirection == SweepDirection.Clockwise ? 1 : -1, inverse)); break;
                    default: return null;
                }
            // The kept side runs from the drawn curve's end back to its start, so the figure
            // closes at the used dock.
            segments.AddRange((reversed ? forward : backward).Select(edge => edge.Segment.CloneCurrentValue()));
            var transform = generated.Transform;
            var candidateGeometry = new PathGeometry([new PathFigure(used.Point, segments, true)], generated.FillRule, transform);
            // The limit is the original edge count plus any extra drawn nodes; a negative extra
            // counts as zero.
            var allowed = edges.Count + Math.Max(0, additionalDrawnNodes);
            if (PhotoContourNodes.Knots(candidateGeometry).Count()> allowed)
            {
                // Without a positive scale no reduction is tried, so exceeding the limit fails at
                // once.
                if (mmPerUnit is null || mmPerUnit.Value <= 0d) { nodeLimitReached?.Invoke(); return null; }
                candidateGeometry = PathGeometry.CreateFromGeometry(ContourNodeReduction.Reduce(candidateGeometry, mmPerUnit.Value));
                if (PhotoContourNodes.Knots(candidateGeometry).Count() > allowed) { nodeLimitReached?.Invoke(); return null; }
            }
            var candidate = PhotoLayoutContours.Read(BoardRecessProfile.Transform(candidateGeometry, objectPose), tolerance, false);
            return candidate.Count == 1 && candidate[0].Validate(out _) ? candidateGeometry : null;
        }
        // An explicit side choice is tried alone, with no fallback.
        if (replaceReverse is { } requested) return Build(requested);
        // If the shorter side fails, the other side is tried.
        if (!preferMainBody) return Build(replacingReverse) ?? Build(!replacingReverse);
        var preferred = Build(replacingReverse);
        var alternative = Build(!replacingReverse);
        if (preferred is null) return alternative;
        if (alternative is null) return preferred;
        // Keeps whichever result overlaps the original more; on a tie the preferred one wins.
        return ReplacedArea(alternative) > ReplacedArea(preferred) ? alternative : preferred;
    }

    private sealed record Dock(int Edge, double Fraction, Point Point, double Distance);
}
