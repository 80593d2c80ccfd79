using System.IO;
using System.Windows;

namespace ShadowBoardDesigner.Services;

internal static class DxfSpline
{
    private const double FlatnessMm = 0.025;
    private const double MinimumSegmentMm = 0.010;

    internal static List<ContourVertex> Flatten(Point[] controls, double[] knots, double[] weights, int degree, bool closed)
    {
        // A B-spline needs controls + degree + 1 knots; weights are optional but, if given, one
        // positive weight per control point.
        if (degree < 1 || degree > 32 || controls.Length <= degree || knots.Length != controls.Length + degree + 1 ||
            (weights.Length != 0 && (weights.Length != controls.Length || weights.Any(weight => weight <= 0))))
            throw new InvalidDataException("Ungültige Spline-Kontrollpunkte, -Knoten oder -Gewichte.");
        for (var index = 1; index < knots.Length; index++)
            if (knots[index] < knots[index - 1]) throw new InvalidDataException("Spline-Knoten sind nicht aufsteigend sortiert.");

        var points = new List<ContourVertex>();
        var pointWork = new (double X, double Y, double Weight)[degree + 1];
        // De Boor's algorithm on homogeneous coordinates; dividing by the blended weight at the
        // end gives the rational (NURBS) point.
        Point Evaluate(int span, double parameter)
        {
            // Koordinaten werden vor der Division gewichtet summiert.
            for (var local = 0; local <= degree; local++)
            {
                var controlIndex = span - degree + local;
                var weight = weights.Length == 0 ? 1.0 : weights[controlIndex];
                var control = controls[controlIndex];
                pointWork[local] = (control.X * weight, control.Y * weight, weight);
            }
            for (var step = 1; step <= degree; step++)
                for (var local = degree; local >= step; local--)
                {
                    var controlIndex = span - degree + local;
                    var range = knots[controlIndex + degree - step + 1] - knots[controlIndex];
                    // A zero-length knot range from repeated knots gives factor 0 instead of a
                    // division by zero.
                    var factor = range > 0 ? (parameter - knots[controlIndex]) / range : 0;
                    var left = pointWork[local - 1];
                    var right = pointWork[local];
                    pointWork[local] = ((1 - factor) * left.X + factor * right.X,
                        (1 - factor) * left.Y + factor * right.Y,
                        (1 - factor) * left.Weight + factor * right.Weight);
                }
            var result = pointWork[degree];
            var x = result.X / result.Weight;
            var y = result.Y / result.Weight;
            if (!double.IsFinite(x) || !double.IsFinite(y)) throw new InvalidDataException("Ungültige Spline-Koordinate.");
            return new Point(x, y);
        }

        void AppendSpan(int span, double first, double last, Point start, Point end, int level)
        {
            var interval = last - first;
            var middle = first + interval / 2;
            var midpoint = Evaluate(span, middle);
            // Checking the quarter points too catches S-shaped pieces whose midpoint happens to
            // lie on the chord.
            if (Distance(midpoint, start, end) > FlatnessMm ||
                Distance(Evaluate(span, first + interval / 4), start, end) > FlatnessMm ||
                Distance(Evaluate(span, last - interval / 4), start, end) > FlatnessMm)
            {
                // Depth 14 and 8192 points cap the work for pathological input.
                if (level >= 14 || points.Count >= 8192) throw new InvalidDataException("Die Spline-Kontur ist zu detailliert.");
                AppendSpan(span, first, middle, start, midpoint, level + 1);
                AppendSpan(span, middle, last, midpoint, end, level + 1);
            }
            else if ((points[^1].Position - end).Length >= MinimumSegmentMm)
            {
                if (points.Count >= 8192) throw new InvalidDataException("Die Spline-Kontur ist zu detailliert.");
                points.Add(new ContourVertex(end, 0));
            }
        }

        // Only spans between knots[degree] and knots[controls.Length] lie in the valid parameter
        // range; empty spans from repeated knots are skipped.
        for (var span = degree; span < controls.Length; span++)
        {
            var first = knots[span];
            var last = knots[span + 1];
            if (last <= first) continue;
            var start = Evaluate(span, first);
            var end = Evaluate(span, last);
            switch (points.Count)
            {
                case 0:
                    points.Add(new ContourVertex(start, 0));
                    break;
                // Consecutive spans must meet within the flatness tolerance; a larger gap means
                // the curve is broken.
                case var _ when (points[^1].Position - start).Length > FlatnessMm:
                    throw new InvalidDataException("Die Spline-Kontur ist unterbrochen.");
            }
            AppendSpan(span, first, last, start, end, 0);
        }
        // A closed outline drops the duplicated end point that would repeat its start.
        if (closed && points.Count > 1 && (points[0].Position - points[^1].Position).Length < MinimumSegmentMm)
            points.RemoveAt(points.Count - 1);
        return points;
    }

    private static double Distance(Point point, Point start, Point end)
    {
        var span = end - start; if (span.LengthSquared == 0) return (point - start).Length;
        // Distance to the segment, not the infinite line, by clamping the projection to the
        // endpoints.
        var ratio = Math.Clamp(Vector.Multiply(point - start, span) / span.LengthSquared, 0, 1);
        return (point - (start + span * ratio)).Length;
    }
}
