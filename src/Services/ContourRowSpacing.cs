namespace ShadowBoardDesigner.Services;

using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;

static class ContourRowSpacing
{
    // Places the parts in the given order. Each part is shifted along one axis
    // by the smallest offset that keeps it clear of every part placed before
    // it, plus a margin. Offsets never decrease along the order. Horizontal
    // spacing compares edges on shared rows; vertical spacing runs on
    // transposed coordinates. Returns false when the comparison budget runs out.
    internal static bool TryOffsets(Geometry[] shapes, int[] order, double scale,
        Stopwatch budget, out double[] offsets, bool horizontal = true,
        int budgetMilliseconds = 750)
    {
        offsets = new double[shapes.Length];
        // Vertical spacing swaps X and Y of every edge here, so the offsets below are always
        // measured along the first coordinate of the edges they compare.
        var edgesByShape = order.ToDictionary(index => index, index => Edges(shapes[index], scale)
            .Select(edge => horizontal ? edge : (Start: new Point(edge.Start.Y, edge.Start.X),
                End: new Point(edge.End.Y, edge.End.X))).ToArray());
        long comparisons = 0;
        for (var step = 1; step < order.Length; step++)
        {
            var index = order[step];
            // Starting from the previous part's offset keeps offsets non-decreasing along the
            // order, even when no edges share a row.
            offsets[index] = offsets[order[step - 1]];
            for (var previous = 0; previous < step; previous++)
            {
                var lower = order[previous];
                var gap = double.NegativeInfinity;
                foreach (var left in edgesByShape[lower])
                    foreach (var right in edgesByShape[index])
                    {
                        // The clock and the count are checked only once every 4096 comparisons, so
                        // the budget may be exceeded by up to that many comparisons before false
                        // is returned.
                        if (((++comparisons) & 4095) == 0
                            && (comparisons > 2000000
                                || budget.ElapsedMilliseconds > budgetMilliseconds))
                            return false;
                        // Only edges whose row ranges overlap can collide; the
                        // required gap is measured at both ends of the shared rows.
                        var top = Math.Max(Math.Min(left.Start.Y, left.End.Y),
                            Math.Min(right.Start.Y, right.End.Y));
                        var bottom = Math.Min(Math.Max(left.Start.Y, left.End.Y),
                            Math.Max(right.Start.Y, right.End.Y));
                        // Touching row ranges within 1e-7 still count as shared, so edges meeting
                        // at a single row are compared.
                        if (bottom < top - 1e-7) continue;
                        gap = Math.Max(gap, Math.Max(
                            Right(left, top) - Left(right, top),
                            Right(left, bottom) - Left(right, bottom)));
                    }
                // A gap stays negative infinity when no edge pair shares a row, and the part is
                // then not pushed by this neighbour.
                if (double.IsFinite(gap))
                    offsets[index] = Math.Max(offsets[index],
                        offsets[lower] + gap + 0.06 * scale);
            }
        }
        return true;
    }

    /// <summary>
    /// A horizontal edge has no single X at a row, so its rightmost end is used.
    /// </summary>
    static double Right((Point Start, Point End) edge, double y) =>
        Math.Abs(edge.End.Y - edge.Start.Y) < 1e-9 ? Math.Max(edge.Start.X, edge.End.X) : At(edge, y);

    static double Left((Point Start, Point End) edge, double y) =>
        Math.Abs(edge.End.Y - edge.Start.Y) < 1e-9 ? Math.Min(edge.Start.X, edge.End.X) : At(edge, y);

    static double At((Point Start, Point End) edge, double y) => edge.Start.X
        + (edge.End.X - edge.Start.X) * Math.Clamp((y - edge.Start.Y) / (edge.End.Y - edge.Start.Y), 0, 1);

    static (Point Start, Point End)[] Edges(Geometry shape, double scale)
    {
        // Flattening tolerance follows scale, so the number of edges and the comparison count grow
        // as scale shrinks.
        var flattened = shape.GetFlattenedPathGeometry(0.025 * scale, ToleranceType.Absolute);
        var pose = flattened.Transform?.Value ?? Matrix.Identity;
        // Open or unfilled figures are dropped and add no edges.
        return flattened.Figures.Where(figure => figure.IsFilled && figure.IsClosed)
            .SelectMany(PhotoContourNodes.ReadEdges)
            .Select(edge => (pose.Transform(edge.Start), pose.Transform(edge.End))).ToArray();
    }
}
