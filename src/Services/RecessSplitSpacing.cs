using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Prüft Teilformen gemeinsam im Projektkoordinatensystem, damit weder Kante,
/// Rundung noch Bogenrücken die geforderte 15-mm-Mindestbreite unterschreiten.
/// Eigene Scheitellinien liegen innerhalb desselben Formteils und bleiben zulässig.
/// </summary>
internal static class RecessSplitSpacing
{
    /// <summary>
    /// True when any two parts come closer than 15 mm or have crossing edges; fewer than two parts
    /// are never too small.
    /// </summary>
    internal static bool IsTooSmall(IReadOnlyList<Geometry> parts)
    {
        if (parts.Count < 2) return false;
        // Curves are flattened to 0.002 tolerance so arcs and arc backs are checked as segments.
        PlanarLineCut.Edge[][] edgesByPart = parts.Select(part => PlanarLineCut.Edges(part, .002).ToArray()).ToArray();
        for (int first = 0; first < parts.Count; first++)
            for (int second = first + 1; second < parts.Count; second++)
            {
                // Bounding-box prefilters skip pairs and edges that cannot be within 15 mm.
                Rect expanded = parts[first].Bounds; expanded.Inflate(15, 15);
                if (!expanded.IntersectsWith(parts[second].Bounds)) continue;
                foreach (var a in edgesByPart[first])
                    foreach (var b in edgesByPart[second])
                    {
                        Rect reach = a.Bounds; reach.Inflate(15, 15);
                        if (!reach.IntersectsWith(b.Bounds)) continue;
                        bool crossing = Intersects(a.Start, a.End, b.Start, b.End);
                        // Endpoint-to-segment distances suffice for non-crossing segments;
                        // crossings are caught separately.
                        double gap = Math.Min(Math.Min(Distance(a.Start, b.Start, b.End), Distance(a.End, b.Start, b.End)),
                            Math.Min(Distance(b.Start, a.Start, a.End), Distance(b.End, a.Start, a.End)));
                        // 14.998 leaves room for flattening error on an exact 15 mm gap.
                        if (crossing || gap < 14.998) return true;
                    }
            }
        return false;
    }

    private static double Distance(Point p, Point a, Point b)
    {
        Vector axis = b - a;
        // A degenerate segment is measured from its start point.
        double t = axis.LengthSquared > 1e-16 ? Math.Clamp((p - a) * axis / axis.LengthSquared, 0, 1) : 0;
        return (p - (a + axis * t)).Length;
    }
    private static bool Intersects(Point a, Point b, Point c, Point d)
    {
        Vector ab = b - a, cd = d - c;
        double denominator = Vector.CrossProduct(ab, cd);
        // Parallel or collinear segments are never reported as crossing here; only the distance
        // test catches them.
        if (Math.Abs(denominator) < 1e-12) return false;
        double along = Vector.CrossProduct(c - a, cd) / denominator, across = Vector.CrossProduct(c - a, ab) / denominator;
        return along is >= 0 and <= 1 && across is >= 0 and <= 1;
    }
}
