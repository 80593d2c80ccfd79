using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class DxfLaserLabels
{
    internal static List<StoredBoardLabel> Create(IReadOnlyList<ClosedPolyline> contours, Rect boardBounds)
    {
        if (contours.Count == 0) return [];
        // Even-odd filling keeps letter counters such as the inside of an O open where contours
        // nest.
        var geometry = new PathGeometry { FillRule = FillRule.EvenOdd };
        // The matrix flips Y and shifts by the board's left and bottom edges, so label coordinates
        // run downward from the board's top-left corner.
        var transform = new Matrix(1, 0, 0, -1, -boardBounds.Left, boardBounds.Bottom);
        foreach (var contour in contours) geometry.AddGeometry(BoardRecessProfile.Transform(contour.Geometry(), transform));
        var bounds = geometry.Bounds;
        // A degenerate outline yields no label rather than one with zero height.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return [];
        return [new("Laser_TEXT (DXF)", bounds.Left, bounds.Top, bounds.Height, false,
            geometry.ToString(CultureInfo.InvariantCulture), BoardLabelKind.Laser, true)];
    }
}
