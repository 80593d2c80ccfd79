using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Opens a drawn finger recess through a board edge along its own centreline: the spine end next
/// to the edge is carried straight on, at the full recess width, to the overhang line.
/// </summary>
internal static class RecessBoardOpening
{
    private const double Tolerance = 0.015;

    /// <summary>
    /// Extends the outline (board mm) past the edge that <paramref name="align"/> maps to X = 0
    /// (inside positive). Returns null when the item has no spine or its nearer spine end does
    /// not head out through that edge, so the caller's straight extension applies.
    /// </summary>
    internal static Geometry? Extend(ObjectViewModel item, double scale, Geometry outline, Matrix align)
    {
        if (item.Figure is not { Kind: ParametricFigureKind.FingerRecess, EllipticalRecess: false } figure)
            return null;
        var spine = RecessCenterline.InBoardMm(item, scale);
        if (spine.Length < 2) return null;
        var local = spine.Select(align.Transform).ToArray();
        // The end nearer the edge, and the direction in which the spine runs out of it.
        var atStart = local[0].X < local[^1].X;
        var end = atStart ? local[0] : local[^1];
        var direction = atStart ? local[0] - local[1] : local[^1] - local[^2];
        if (direction.LengthSquared < 1e-12) return null;
        direction.Normalize();
        // An end that runs along the edge or back into the board is not opened this way.
        if (direction.X > -.05) return null;
        var side = new Vector(-direction.Y, direction.X) * (figure.WidthMm / 2);
        // The bar runs until both of its far corners lie beyond the overhang line.
        var reach = Math.Max(0, Math.Max(
            (-BoardEdgeRecessProfile.OverhangMm - (end + side).X) / direction.X,
            (-BoardEdgeRecessProfile.OverhangMm - (end - side).X) / direction.X)) + 1;
        var far = end + direction * reach;
        var bar = new PathGeometry([new PathFigure(end + side,
            [new PolyLineSegment([far + side, far - side, end - side], true)], true)]);
        var shape = BoardRecessProfile.Combine(BoardRecessProfile.Transform(outline, align), bar,
            GeometryCombineMode.Union);
        var bounds = shape.Bounds;
        // Everything past the overhang line is cut off.
        var opened = BoardRecessProfile.Combine(shape, new RectangleGeometry(new Rect(
            -BoardEdgeRecessProfile.OverhangMm, bounds.Top - 1,
            Math.Max(0, bounds.Right + BoardEdgeRecessProfile.OverhangMm) + 1, bounds.Height + 2)),
            GeometryCombineMode.Intersect);
        if (opened.IsEmpty() || Math.Abs(opened.Bounds.Left + BoardEdgeRecessProfile.OverhangMm) > Tolerance)
            return null;
        var toBoard = align;
        toBoard.Invert();
        return BoardRecessProfile.Transform(opened, toBoard);
    }
}
