using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>Pure physical placement for the fixed contour grip module.</summary>
internal static class ContourGripPlacement
{
    internal static Point UpperRightCenter(
        Geometry outline,
        double diameter,
        double positiveYOffset = 0)
    {
        // Flattening tolerance scales with grip size but never goes below 0.001.
        var path = outline.GetFlattenedPathGeometry(
            Math.Max(0.001, diameter / 360),
            ToleranceType.Absolute);
        var pose = path.Transform?.Value ?? Matrix.Identity;
        var point = outline.Bounds.TopRight;
        var best = double.NegativeInfinity;
        foreach (var figure in path.Figures)
            foreach (var edge in PhotoContourNodes.ReadEdges(figure))
            {
                var transformed = pose.Transform(edge.Start);
                // X minus Y peaks at the vertex farthest toward upper right (Y grows downward).
                var value = transformed.X - transformed.Y;
                if (value <= best)
                    continue;
                best = value;
                point = transformed;
            }
        // For diameter 20, inset is about 7.07 per axis, moving the centre one radius along the
        // diagonal (10 units).
        var inset = diameter / (2 * Math.Sqrt(2));
        return point + new Vector(inset, -inset - positiveYOffset);
    }
}
