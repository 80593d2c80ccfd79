using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Bounding-box tree over contour edges, answering nearest-edge distance and inside/outside by ray
/// crossing count.
/// </summary>
internal sealed class ContourDistanceIndex
{
    private sealed record Node(Rect Bounds, Node? Left, Node? Right, (Point Start, Point End)[]? Edges);

    private readonly Node? _root;
    private readonly FillRule _fillRule;

    internal ContourDistanceIndex(
        IReadOnlyList<(Point Start, Point End)> edges,
        FillRule fillRule)
    {
        _fillRule = fillRule;
        // With no edges there is no tree, and every query reports negative infinity (outside,
        // infinitely far).
        _root = edges.Count == 0 ? null : Build(edges.ToArray());
    }

    internal double SignedDistance(Point point)
    {
        if (_root is null)
            return double.NegativeInfinity;

        var best = double.PositiveInfinity;
        // Nearest works in squared distance so pruning avoids square roots; the root is taken once
        // at the end.
        Nearest(_root, point, ref best);
        var winding = Winding(_root, point);
        // EvenOdd counts only crossing parity; Nonzero treats any net winding as inside, so
        // overlapping loops stay filled.
        var inside = _fillRule == FillRule.EvenOdd
            ? (winding & 1) != 0
            : winding != 0;
        // Positive means inside; for a point 3 units inside, best is 9 and the result is +3.
        return (inside ? 1.0 : -1.0) * Math.Sqrt(best);
    }

    private static Node Build((Point Start, Point End)[] edges)
    {
        var bounds = Rect.Empty;
        foreach (var (start, end) in edges)
        {
            bounds.Union(start);
            bounds.Union(end);
        }

        // Leaves hold at most eight edges, so recursion stops once a scan is cheaper than further
        // splitting.
        if (edges.Length <= 8)
            return new Node(bounds, null, null, edges);

        // Splits along the longer box side by edge midpoint (sum of endpoints, same order),
        // halving the count so depth stays logarithmic.
        var ordered = bounds.Width >= bounds.Height
            ? edges.OrderBy(edge => edge.Start.X + edge.End.X).ToArray()
            : edges.OrderBy(edge => edge.Start.Y + edge.End.Y).ToArray();
        var middle = ordered.Length / 2;
        return new Node(
            bounds,
            Build(ordered[..middle]),
            Build(ordered[middle..]),
            null);
    }

    private static double BoxDistance(Rect box, Point point)
    {
        var dx = Math.Max(0, Math.Max(box.Left - point.X, point.X - box.Right));
        var dy = Math.Max(0, Math.Max(box.Top - point.Y, point.Y - box.Bottom));
        return dx * dx + dy * dy;
    }

    private static void Nearest(Node node, Point point, ref double best)
    {
        // A box no closer than the best squared distance so far cannot hold a nearer edge.
        if (BoxDistance(node.Bounds, point) >= best)
            return;

        if (node.Edges is not null)
        {
            foreach (var (start, end) in node.Edges)
            {
                var segment = end - start;
                // A zero-length edge degenerates to its start point, avoiding division by zero.
                var t = segment.LengthSquared == 0
                    ? 0
                    : Math.Clamp(Vector.Multiply(point - start, segment)
                        / segment.LengthSquared, 0, 1);
                best = Math.Min(
                    best,
                    (point - (start + segment * t)).LengthSquared);
            }
            return;
        }

        var first = node.Left!;
        var second = node.Right!;
        // Visiting the nearer child first shrinks best early, so the farther child is more often
        // pruned.
        if (BoxDistance(first.Bounds, point) > BoxDistance(second.Bounds, point))
            (first, second) = (second, first);
        Nearest(first, point, ref best);
        Nearest(second, point, ref best);
    }

    private static int Winding(Node node, Point point)
    {
        // The ray runs toward +X, so only boxes spanning the point's Y and reaching right of it
        // can be crossed; the half-open Y test keeps a shared vertex from counting twice.
        if (point.Y < node.Bounds.Top
            || point.Y >= node.Bounds.Bottom
            || point.X >= node.Bounds.Right)
            return 0;

        if (node.Edges is not null)
        {
            var winding = 0;
            foreach (var (start, end) in node.Edges)
            {
                // An edge counts when it straddles the horizontal line and meets it right of the
                // point; direction gives +1 upward, -1 downward.
                if ((start.Y > point.Y) != (end.Y > point.Y)
                    && start.X + (point.Y - start.Y) * (end.X - start.X)
                        / (end.Y - start.Y) > point.X)
                    winding += end.Y > start.Y ? 1 : -1;
            }
            return winding;
        }

        return Winding(node.Left!, point) + Winding(node.Right!, point);
    }
}
