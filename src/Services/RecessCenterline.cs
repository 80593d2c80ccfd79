using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// The support points of a finger recess's centreline. They are stored in the figure definition
/// in the same frame as the object's polygons, so the polygon pose carries them onto the board.
/// </summary>
internal static class RecessCenterline
{
    /// <summary>A copy of the stored spine; a recess without spine has no points.</summary>
    internal static Point[] Points(ParametricFigureDefinition definition) => [.. definition.Spine ?? []];

    /// <summary>The item's spine in board millimetres, placed like its polygons.</summary>
    internal static Point[] InBoardMm(ObjectViewModel item, double scale)
    {
        if (item.Figure is not { } figure || figure.Spine is not { Length: >= 2 })
            return [];
        var pose = BoardGeometryEdit.PolygonTransform(item, scale);
        return [.. Points(figure).Select(pose.Transform)];
    }

    /// <summary>
    /// The point halfway along the smooth centreline through the points, with the unit tangent
    /// there.
    /// </summary>
    internal static (Point Point, Vector Direction) Middle(IReadOnlyList<Point> points)
    {
        var curve = ParametricFigureService.CreateRecessCenterline(points, 0);
        curve.GetPointAtFractionLength(.5, out var middle, out var tangent);
        var direction = (Vector)tangent;
        // A degenerate tangent falls back to the chord of the whole spine.
        if (direction.LengthSquared < 1e-16) direction = points[^1] - points[0];
        if (direction.LengthSquared > 1e-16) direction.Normalize();
        return (middle, direction);
    }
}
