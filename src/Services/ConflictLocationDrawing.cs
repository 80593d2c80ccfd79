using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class ConflictLocationDrawing
{
    internal static Rect Bounds(Geometry location,double unitsPerMm)
    {
        // Exact diagnostic area plus a 3 mm margin.
        var bounds = location.Bounds;bounds.Inflate(3*unitsPerMm,3*unitsPerMm);return bounds;
    }

    /// <summary>
    /// Each location gets a marker numbered K1, K2, … in list order, so the numbers match the list
    /// indices plus one.
    /// </summary>
    internal static void Draw(DrawingContext drawing, IReadOnlyList<Geometry> locations, double unitsPerMm,
        bool redBoard, bool accepted = false)
    {
        // Accepted conflicts are green. On a red board the border is sky blue, so it still stands
        // out from the board.
        var borderBrush = accepted ? Brushes.Green : redBoard ? Brushes.DeepSkyBlue : Brushes.Red;
        for (var index = 0; index < locations.Count; index++)
        {
            var location = locations[index];
            var bounds = Bounds(location, unitsPerMm);
            drawing.DrawGeometry(Brushes.Yellow, new Pen(borderBrush, .5 * unitsPerMm), location);
            var center = bounds.TopLeft + new Vector(bounds.Width / 2, bounds.Height / 2);
            // The white ellipse is drawn wider under the coloured one, which keeps the outline
            // visible on any background.
            drawing.DrawEllipse(null, new Pen(Brushes.White, 1.2 * unitsPerMm), center, bounds.Width / 2, bounds.Height / 2);
            drawing.DrawEllipse(null, new Pen(borderBrush, .6 * unitsPerMm), center, bounds.Width / 2, bounds.Height / 2);
            // The invariant culture keeps the label identical in every locale.
            var label = new FormattedText($"K{index + 1}", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 3 * unitsPerMm, Brushes.Black, 1);
            // The label box sits at the top left corner of the inflated bounds, and the check mark
            // sits at the top right corner, so the two do not overlap.
            var origin = bounds.TopLeft;
            drawing.DrawRoundedRectangle(Brushes.Yellow, new Pen(Brushes.Black, .2 * unitsPerMm),
                new Rect(origin, new Size(label.Width + unitsPerMm, label.Height)), unitsPerMm / 2, unitsPerMm / 2);
            drawing.DrawText(label, origin + new Vector(unitsPerMm / 2, 0));
            if (accepted)
            {
                var tick = bounds.TopRight;
                var check = new PathGeometry(new[]{new PathFigure(tick+new Vector(-3*unitsPerMm,0),new PathSegment[]{
                    new LineSegment(tick+new Vector(-1.5*unitsPerMm,1.5*unitsPerMm),true),
                    new LineSegment(tick+new Vector(1.5*unitsPerMm,-2*unitsPerMm),true)},false)});
                // The check mark is drawn twice, with a wide white stroke under a green one, so it
                // shows on a yellow or dark background.
                drawing.DrawGeometry(null,new Pen(Brushes.White,1.4*unitsPerMm),check);
                drawing.DrawGeometry(null,new Pen(Brushes.Green,.8*unitsPerMm){LineJoin=PenLineJoin.Round,StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round},check);
            }
        }
    }
}
