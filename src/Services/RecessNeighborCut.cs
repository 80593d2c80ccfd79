using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Schneidet den Griffmuldenteil, der von einem bereits vorhandenen Objekt
/// überdeckt wird.
/// </summary>
internal static class RecessNeighborCut
{
    /// <summary>
    /// Recesses, through-cuts and excluded objects never act as neighbours; each neighbour's depth
    /// is the deepest outer polygon, or 0 when it has none.
    /// </summary>
    internal static Neighbor[] Neighbors(BoardViewModel board, params ObjectViewModel[] excluded) =>
        (from item in board.Objekte
         where !excluded.Contains(item)
               && !item.IsFingerRecess
               && !item.IsThroughCut
         select new Neighbor(BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung, false), item.Polygone
            .Where(polygon => !polygon.IsInterior && !polygon.IsIsland)
            .Select(polygon => item.WithEffectiveDepth(polygon).DepthMm)
            .DefaultIfEmpty(0).Max())).ToArray();

    internal static (Geometry Geometry, int Depth, double Radius) Apply(
        Geometry original, IReadOnlyList<Neighbor> neighbors,
        int previousDepth, int maximumDepth)
    {
        var recess = original;
        var depth = previousDepth;
        // The radius starts at 5 and only shrinks, so the result is the smallest corner radius
        // over all trims.
        var radius = 5d;
        foreach (var otherItem in neighbors)
        {
            var otherShape = otherItem.Shape;
            if (!BoardRecessProfile.Touches(recess, otherShape)) continue;
            // Depth is raised even by neighbours that only touch, before the overlap check below.
            if (otherItem.Depth > 0)
                depth = Math.Max(depth, BoardRecessProfile.DepthFromObject(
                    otherItem.Depth, maximumDepth));
            // Touching adjacent cut shapes share support without overlapping area.
            // In that case there is no residual material between them to trim.
            if (BoardRecessProfile.CoveredArea(recess, otherShape) is null) continue;

            var boundary = RecessNeighborBoundary.Create(recess, otherShape);
            var proposed = BoardRecessProfile.Combine(recess, boundary, GeometryCombineMode.Exclude);
            // A recess removed completely by one neighbour is rejected instead of returned empty.
            if (proposed.IsEmpty())
                throw new ArgumentException("Das weitere Objekt überdeckt diesen Griffmuldenteil vollständig. Lage oder Schnitt ändern.");
            var remainingBoundary = boundary;
            try
            {
                // Lässt sich kein gerader Schnitt bilden, bleibt die Nachbargrenze massgebend.
                (proposed, remainingBoundary) = RecessStraightCut.Apply(proposed, boundary);
            }
            catch (ArgumentException) { }
            // Corners are rounded against the boundary that actually shaped the cut, whether
            // straight or from the neighbour.
            recess = RecessCutCornerRadius.Apply(proposed, remainingBoundary, 5d, out var cornerRadius, null,
                "Schnitt am Nachbarobjekt");
            radius = Math.Min(radius, cornerRadius);
        }
        return (recess, depth, radius);
    }

    internal sealed record Neighbor(Geometry Shape, int Depth);
}
