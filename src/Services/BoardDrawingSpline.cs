using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Renders saved cubic B-splines as Bezier paths.
/// </summary>
internal static class BoardDrawingSpline
{
    /// <summary>
    /// Converts cubic B-spline control points to equivalent cubic Bezier segments.
    /// </summary>
    /// <param name="controls">Ordered B-spline control points.</param>
    /// <returns>A B-spline geometry, a line, or an empty geometry.</returns>
    internal static Geometry Create(IReadOnlyList<Point> controls)
    {
        if (controls.Count < 2)
            return Geometry.Empty;
        if (controls.Count == 2)
            return new LineGeometry(controls[0], controls[1]);
        // Three controls give a quadratic curve. The four-point stack buffer covers every degree
        // up to 3.
        var degree = Math.Min(3, controls.Count - 1);
        var spans = controls.Count - degree;
        // The knot vector is clamped, so the curve starts at the first control and ends at the
        // last. For 5 controls at degree 3 the knots are 0,0,0,0,1,2,2,2,2, which gives 2 spans.
        var knots = Enumerable.Range(0, controls.Count + degree + 1)
            .Select(index => (double)Math.Clamp(index - degree, 0, spans)).ToArray();
        Point Evaluate(int span, double fraction)
        {
            var u = span + fraction;
            var firstControl = span + degree;
            Span<Point> points = stackalloc Point[4];
            for (var index = 0; index <= degree; index++)
                points[index] = controls[firstControl - degree + index];
            // De Boor's algorithm works on the degree+1 controls that affect this span. Clamped
            // knots keep each denominator non-zero.
            for (var step = 1; step <= degree; step++)
                for (var index = degree; index >= step; index--)
                {
                    var knotIndex = firstControl - degree + index;
                    var ratio = (u - knots[knotIndex]) /
                        (knots[knotIndex + degree - step + 1] - knots[knotIndex]);
                    points[index] = points[index - 1] +
                        (points[index] - points[index - 1]) * ratio;
                }
            return points[degree];
        }
        var figure = new PathFigure { StartPoint = controls[0], IsFilled = false };
        for (var span = 0; span < spans; span++)
        {
            var firstPoint = Evaluate(span, 0);
            var secondPoint = Evaluate(span, 1);
            // Each span is fitted with a cubic Bezier through its values at 0, 1/3, 2/3 and 1.
            // Since B(1/3) = (8P0 + 12P1 + 6P2 + P3)/27, solving the pair gives the two inner
            // control points below. The result is exact for spline pieces of degree 3 or less.
            var firstOffset = 27 * (Vector)Evaluate(span, 1.0 / 3) -
                8 * (Vector)firstPoint - (Vector)secondPoint;
            var secondOffset = 27 * (Vector)Evaluate(span, 2.0 / 3) -
                (Vector)firstPoint - 8 * (Vector)secondPoint;
            figure.Segments.Add(new BezierSegment(
                (Point)((2 * firstOffset - secondOffset) / 18),
                (Point)((2 * secondOffset - firstOffset) / 18),
                span == spans - 1 ? controls[^1] : secondPoint,
                true));
        }
        return new PathGeometry(new[] { figure });
    }
}
