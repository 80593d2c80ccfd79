using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class ContourFlankFit
{
    /// <summary>
    /// Replaces an outline with lines and arcs: corner anchors are kept sharp, and each run between
    /// them is fitted recursively.
    /// </summary>
    internal static IEnumerable<PathSegment> Fit(
        Point[] points,
        double tolerance,
        bool fitAllPoints = false,
        double? cornerTolerance = null)
    {
        var segments = new List<PathSegment>();
        var anchors = ContourCornerAnchors.Find(points, cornerTolerance ?? tolerance);
        var split = anchors.Append(0).Append(points.Length - 1).Distinct().Order().ToArray();
        // Near a corner the fit starts and ends four tolerances away, joined to the corner by
        // straight lines, so corner noise cannot bend an arc.
        var shorten = 4 * (cornerTolerance ?? tolerance);
        for (var index = 1; index < split.Length; index++)
        {
            var first = split[index - 1];
            var last = split[index];
            var fitStart = first;
            var fitEnd = last;
            if (anchors.Contains(first))
            {
                while (fitStart < last && (points[fitStart] - points[first]).Length < shorten)
                    fitStart++;
                segments.Add(new LineSegment(points[fitStart], true));
            }
            if (anchors.Contains(last))
                while (fitEnd > fitStart && (points[fitEnd] - points[last]).Length < shorten)
                    fitEnd--;
            Fit(fitStart, fitEnd, 0);
            if (fitEnd < last)
                segments.Add(new LineSegment(points[last], true));
        }
        return segments;

        void Fit(int start, int end, int depth)
        {
            if (end <= start)
                return;

            var a = points[start];
            var b = points[end];
            var axis = b - a;
            var length = axis.Length;
            var deviation = 0.0;
            // Defaults to the midpoint; replaced by the point of greatest deviation from the chord
            // when there is one.
            var split = (start + end) / 2;
            for (var index = start + 1; index < end; index++)
            {
                var offset = points[index] - a;
                var parameter = length == 0
                    ? 0.0
                    : Math.Clamp(Vector.Multiply(offset, axis) / (length * length), 0, 1);
                var value = (offset - parameter * axis).Length;
                if (value > deviation) { deviation = value; split = index; }
            }

            // At least four points, and bent enough that a single line would be poor, are needed
            // before an arc is tried.
            if (end - start >= 3 && deviation > tolerance / 3)
            {
                var arc = FitArc(start, end);
                if (arc is not null)
                {
                    segments.Add(arc);
                    return;
                }
            }

            if (deviation <= tolerance)
            {
                segments.Add(new LineSegment(b, true));
                return;
            }

            // Too deep, or no interior split point, falls back to the raw points so recursion
            // always ends.
            if (depth >= 32 || split <= start || split >= end)
            {
                segments.Add(new PolyLineSegment(points.Skip(start + 1).Take(end - start), true));
                return;
            }
            Fit(start, split, depth + 1);
            Fit(split, end, depth + 1);
        }

        ArcSegment? FitArc(int start, int end)
        {
            var a = points[start];
            var c = points[(start + end) / 2];
            var b = points[end];
            var toMiddle = c - a;
            var toEnd = b - a;
            // Twice the cross product is zero for collinear points, which have no circumscribed
            // circle.
            var denominator = 2 * Vector.CrossProduct(toMiddle, toEnd);
            if (Math.Abs(denominator) < 1e-10)
                return null;
            // Circle centre through the three points, relative to a.
            var center = new Vector(
                (toMiddle.LengthSquared * toEnd.Y - toEnd.LengthSquared * toMiddle.Y) / denominator,
                (toMiddle.X * toEnd.LengthSquared - toEnd.X * toMiddle.LengthSquared) / denominator);
            // Least-squares centre on the chord's perpendicular bisector using all points, in
            // place of the three-point circle.
            if (fitAllPoints)
            {
                var chord = b - a;
                var chordLength = chord.Length;
                if (chordLength <= tolerance)
                    return null;
                var middle = a + chord * .5;
                var normal = new Vector(-chord.Y, chord.X) / chordLength;
                var numerator = 0.0;
                var fitDenominator = 0.0;
                for (var index = start + 1; index < end; index++)
                {
                    var offset = points[index] - middle;
                    var along = offset * normal;
                    numerator += along
                        * (offset.LengthSquared - chordLength * chordLength / 4);
                    fitDenominator += 2 * along * along;
                }
                if (fitDenominator <= 1e-16)
                    return null;
                // Offset from a so it matches the three-point centre's frame.
                center = middle - a + normal * (numerator / fitDenominator);
            }
            var centerPoint = a + center;
            var radius = center.Length;
            if (!double.IsFinite(radius) || radius <= tolerance)
                return null;
            var total = 0.0;
            var sign = 0;
            var previous = a - centerPoint;
            for (var index = start + 1; index <= end; index++)
            {
                var current = points[index] - centerPoint;
                // Both samples and segment midpoints must stay within tolerance of the circle, so
                // a chord cutting inside is rejected.
                if (Math.Abs(current.Length - radius) > tolerance)
                    return null;
                var midpoint = points[index - 1]
                    + (points[index] - points[index - 1]) * .5;
                if (Math.Abs((midpoint - centerPoint).Length - radius) > tolerance)
                    return null;
                var delta = Math.Atan2(
                    Vector.CrossProduct(previous, current),
                    Vector.Multiply(previous, current));
                if (Math.Abs(delta) > 1e-8)
                {
                    // The sweep must turn one way throughout; a reversal means the run is not a
                    // single arc.
                    if (sign != 0 && Math.Sign(delta) != sign)
                        return null;
                    sign = Math.Sign(delta);
                }
                total += delta;
                previous = current;
            }
            // IsLargeArc is false below, so arcs sweeping more than pi, or almost nothing, are
            // refused.
            if (sign == 0 || Math.Abs(total) > Math.PI || Math.Abs(total) < 1e-6)
                return null;
            return new ArcSegment(
                b,
                new Size(radius, radius),
                0,
                false,
                sign > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                true);
        }
    }
}
