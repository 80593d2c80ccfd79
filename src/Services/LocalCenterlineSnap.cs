using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class LocalCenterlineSnap
{
    /// <summary>
    /// Searches perpendicular to nearby outline edges for the middle of the narrowest gap between
    /// edges near the pointer; returns null when the pointer is outside and farther than the reach
    /// from every edge.
    /// </summary>
    internal static Point? Find(Geometry outline, Point pointer, double mmPerPixel, double reachMm = 1.35)
    {
        // Reach is converted from millimetres into pixels; 1.35 mm at 0.1 mm/px is 13.5 px.
        double reach = reachMm / mmPerPixel;
        var edges = PlanarLineCut.Edges(outline, 0.025 / mmPerPixel).ToArray();
        if (!edges.Any()) return null;
        // Only the 12 nearest edges are tried as directions, limiting the work to 12 times the
        // edge count.
        var nearby = edges.OrderBy(NearestDistance)
            .Take(12).ToArray();
        // NearestDistance is squared, so it is compared with reach squared.
        if (!outline.FillContains(pointer) && NearestDistance(nearby[0]) > reach * reach)
            return null;
        Point? best = null;
        double bestScore = double.PositiveInfinity;
        for (int subjectIndex = 0; subjectIndex < nearby.Length; subjectIndex++)
        {
            var subject = nearby[subjectIndex];
            var delta = subject.End - subject.Start;
            // Edges shorter than 0.05 mm give an unstable normal and are skipped.
            if (delta.Length < 0.05 / mmPerPixel)
                continue;
            var normal = new Vector(-delta.Y, delta.X) / delta.Length;
            var offsets = new List<double>();
            foreach (var edge in edges)
            {
                var other = edge.End - edge.Start;
                double denominator = Vector.CrossProduct(normal, other);
                if (Math.Abs(denominator) < 1e-10)
                    continue;
                // Signed distance along the normal from the pointer to where this edge crosses the
                // normal line; along is the edge parameter, kept within 0 to 1 with a small slack.
                double distance = Vector.CrossProduct(edge.Start - pointer, other) / denominator;
                double along = Vector.CrossProduct(edge.Start - pointer, normal) / denominator;
                if (along >= -1e-8 && along <= 1 + 1e-8)
                    offsets.Add(distance);
            }
            offsets.Sort();
            for (int i = 1; i < offsets.Count; i++)
            {
                double left = offsets[i - 1], right = offsets[i], width = right - left;
                if (width < 0.001 / mmPerPixel)
                    continue;
                // Zero when the pointer lies between the two crossings, otherwise the gap to the
                // nearer one.
                double distanceFromPointer = left > 0 ? left : right < 0 ? -right : 0;
                if (distanceFromPointer > reach)
                    continue;
                var centre = pointer + normal * ((left + right) / 2);
                // Checking containment drops gaps between separate shapes, where the middle lies
                // outside.
                if (!outline.FillContains(centre))
                    continue;
                // Closeness dominates; width only breaks ties among gaps at about the same
                // distance.
                double score = distanceFromPointer * 1000 + width;
                if (score >= bestScore)
                    continue;
                bestScore = score;
                best = centre;
            }
        }
        return best;

        double NearestDistance(PlanarLineCut.Edge edge)
        {
            var value = edge.End - edge.Start;
            // Degenerate edges sort last and never count as near.
            if (value.LengthSquared < 1e-12) return double.PositiveInfinity;
            double t = Math.Clamp(Vector.Multiply(pointer - edge.Start, value) / value.LengthSquared, 0, 1);
            return (pointer - (edge.Start + value * t)).LengthSquared;
        }
    }
}
