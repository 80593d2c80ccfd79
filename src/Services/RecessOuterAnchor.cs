using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Beim Ziehen nahe einer vorhandenen Objektkontur wird deren nächstgelegene
/// Kante zum massgebenden Ansatz der Mulde.
/// </summary>
internal static class RecessOuterAnchor
{
    internal static Anchor Find(BoardViewModel board, Point point, Vector proposedDirection)
    {
        // A near-zero drag direction cannot be normalised, so no anchor is offered.
        if (proposedDirection.LengthSquared < 1e-8) return null;
        proposedDirection.Normalize();
        Anchor best = null;
        // Only contour points within 0.005 qualify, and each closer hit replaces the previous one.
        var bestDistance = 0.005;
        var scale = board.VorschauSkalierung;
        foreach (var item in board.Objekte.Where(item => !item.IsFingerRecess && !item.IsThroughCut))
        {
            var box = new Rect(item.DisplayX / scale, item.DisplayY / scale,
                item.DisplayWidth / scale, item.DisplayHeight / scale);
            box.Inflate(0.005, 0.005);
            // Objects with a board profile are always examined, since their outline may reach past
            // the display box.
            if (!box.Contains(point) && item.BoardProfile is null) continue;
            var profile = BoardRecessProfile.InBoardMm(item, scale, effective: true).GetFlattenedPathGeometry(0.002, ToleranceType.Absolute);
            var pose = profile.Transform?.Value ?? Matrix.Identity;
            var edges = profile.Figures.Where(figure => figure.IsClosed && figure.IsFilled).SelectMany(PhotoContourNodes.ReadEdges).Select(edge => (Start: pose.Transform(edge.Start), End: pose.Transform(edge.End))).ToArray();
            foreach (var edge in edges)
            {
                var delta = edge.End - edge.Start;
                if (delta.LengthSquared < 1e-16) continue;
                var parameter = Math.Clamp((point - edge.Start) * delta / delta.LengthSquared, 0, 1);
                var candidate = edge.Start + delta * parameter;
                var distance = (point - candidate).Length;
                if (distance > bestDistance) continue;
                var normal = new Vector(-delta.Y, delta.X) / delta.Length;
                // The test point sits a quarter of the edge length off its midpoint, at most 0.01,
                // so short edges do not test past the far side.
                var testOffset = Math.Max(1e-5, Math.Min(0.01, delta.Length / 4d));
                // The normal is turned to point out of the object.
                if (RecessContourRay.Contains(edges, profile.FillRule, edge.Start + delta * 0.5 + normal * testOffset)) normal = -normal;
                var product = proposedDirection * normal;
                // The drag direction is kept but oriented outward; when it runs almost along the
                // edge, the outward normal is used.
                var direction = product > 0.0001 ? proposedDirection : product < -0.0001 ? -proposedDirection : normal;
                best = new Anchor(item, candidate, direction);
                bestDistance = distance;
            }
        }
        return best;
    }

    internal sealed record Anchor(ObjectViewModel Owner, Point Point, Vector Direction);
}
