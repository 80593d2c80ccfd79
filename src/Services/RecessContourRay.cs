using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Casts a ray over flattened contour edges: which stretches of the ray lie inside the filled
/// area, and whether a point lies inside it, under the figure's fill rule.
/// </summary>
internal static class RecessContourRay
{
    /// <summary>
    /// The filled stretches of the ray origin + t * direction for t >= 0, as (Start, End) values
    /// of t in ascending order. A ray starting inside the area gives a first interval starting at 0.
    /// </summary>
    internal static IEnumerable<(double Start, double End)> Intervals(
        IReadOnlyList<(Point Start, Point End)> edges, FillRule fill, Point origin, Vector direction)
    {
        if (direction.LengthSquared < 1e-24) yield break;
        var normal = new Vector(-direction.Y, direction.X);
        // Every crossing of the whole line, with the sign in which the edge passes it. Walking the
        // line from minus infinity adds these signs up to the winding number of each stretch.
        var crossings = new List<(double T, int Sign)>();
        foreach (var (start, end) in edges)
        {
            var startSide = (start - origin) * normal;
            var endSide = (end - origin) * normal;
            // Half-open test: an edge touching the line with one end counts once, an edge lying
            // on the line not at all.
            if (startSide > 0 == endSide > 0) continue;
            var fraction = startSide / (startSide - endSide);
            var crossing = start + (end - start) * fraction;
            crossings.Add(((crossing - origin) * direction / direction.LengthSquared, endSide > 0 ? 1 : -1));
        }
        crossings.Sort((first, second) => first.T.CompareTo(second.T));
        var winding = 0;
        double? entry = null;
        foreach (var (t, sign) in crossings)
        {
            winding += sign;
            var inside = fill == FillRule.EvenOdd ? (winding & 1) != 0 : winding != 0;
            if (inside && entry is null) entry = t;
            else if (!inside && entry is { } from)
            {
                entry = null;
                // Stretches behind the origin are dropped, one around it starts at 0.
                if (t > 0) yield return (Math.Max(0, from), t);
            }
        }
    }

    /// <summary>Whether the point lies inside the area the edges enclose under the fill rule.</summary>
    internal static bool Contains(IReadOnlyList<(Point Start, Point End)> edges, FillRule fill, Point point)
    {
        var winding = 0;
        // A horizontal ray to the right: each edge crossing it right of the point adds its
        // upward (+1) or downward (-1) sense.
        foreach (var (start, end) in edges)
        {
            if (start.Y > point.Y == end.Y > point.Y) continue;
            var x = start.X + (point.Y - start.Y) * (end.X - start.X) / (end.Y - start.Y);
            if (x > point.X) winding += end.Y > point.Y ? 1 : -1;
        }
        return fill == FillRule.EvenOdd ? (winding & 1) != 0 : winding != 0;
    }
}
