using System.Globalization;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Builds and paints one dimension annotation on the board preview. Lengths are in board
/// millimetres and unitsPerMm converts them to drawing units.
/// </summary>
internal static class BoardDimensionDrawing
{
    internal const double MaximumFontSizePt = 36;
    internal const double MinimumFontSizePt = 12;
    internal const double LineWidthMm = .25;

    internal static Layout Create(
        StoredBoardDimension dimension,
        Func<Point, Point> transform,
        double unitsPerMm,
        Size viewport,
        double pixelsPerDip = 1,
        string? boardColor = null,
        bool alignToBoard = true)
    {
        var offset = dimension.End - dimension.Start;
        // With alignToBoard the measurement follows the dominant board axis. Otherwise it follows
        // the raw segment, which divides by its length.
        var direction = alignToBoard ? BoardDirection(dimension) : offset / offset.Length;
        var normal = new Vector(-direction.Y, direction.X);
        var middle = dimension.Start + offset / 2;
        // The measured value is the projection onto direction, so an axis-aligned dimension
        // between skewed points reports only the horizontal or vertical distance.
        var length = Math.Abs(Vector.Multiply(offset, direction));
        // Half the perpendicular spread is added to the user offset, so the dimension line clears
        // the point that sits farther out on the offset side.
        var extensionOffset = Math.Abs(Vector.Multiply(offset, normal)) / 2;
        var offsetDistance = dimension.Offset + (dimension.Offset >= 0 ? extensionOffset : -extensionOffset);
        var start = transform(middle - direction * (length / 2) + normal * offsetDistance);
        var end = transform(middle + direction * (length / 2) + normal * offsetDistance);
        var span = (end - start).Length;
        var margin = unitsPerMm;
        // The label rounds half away from zero to one decimal in the current culture, so 12.25
        // shows as "12.3", or "12,3" with a comma separator.
        var inkValue = Math.Round(length, 1, MidpointRounding.AwayFromZero).ToString("0.0", CultureInfo.CurrentCulture);
        FormattedText Measure(double size) => new(
            inkValue,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            size,
            Brushes.Black,
            pixelsPerDip);
        double VisibleSpace(Point point) => Math.Min(
            Math.Min(point.X, viewport.Width - point.X),
            Math.Min(point.Y, viewport.Height - point.Y));

        // Point sizes become drawing units through 1 pt = 25.4/72 mm. That gives 36 pt = 12.7 mm
        // and 12 pt ≈ 4.23 mm, each times unitsPerMm.
        var preferredFontSize = MaximumFontSizePt / 72 * 25.4 * unitsPerMm;
        var minimumFontSize = MinimumFontSizePt / 72 * 25.4 * unitsPerMm;
        // The first measure at full size is only the reference width for scaling.
        var formatted = Measure(preferredFontSize);
        // The text shrinks so its width fits the span less both margins and 6 mm for the two 3 mm
        // arrows, and it stays within the 12–36 pt range. The .001 floors keep the ratio finite on
        // tiny spans or empty text.
        formatted = Measure(Math.Clamp(
            preferredFontSize * Math.Max(.001, span - 2 * margin - 6 * unitsPerMm) /
            Math.Max(.001, formatted.Width),
            minimumFontSize,
            preferredFontSize));
        var inkBounds = formatted.BuildGeometry(new Point()).Bounds;
        var labelWidth = inkBounds.Width + 2 * margin;
        var labelHeight = inkBounds.Height + 2 * margin;
        var textCenter = start + (end - start) / 2;
        var side = dimension.TextSide;
        // TextSide 0 means centred. If the label plus arrow room does not fit, it moves past
        // whichever end has more distance to the nearest viewport edge. A stored non-zero side is
        // kept as is.
        if (side == 0 && labelWidth + 6 * unitsPerMm > span)
        {
            var above = start - direction * (labelWidth / 2 + 5 * unitsPerMm);
            var below = end + direction * (labelWidth / 2 + 5 * unitsPerMm);
            side = VisibleSpace(above) > VisibleSpace(below) ? -1 : 1;
        }

        if (side != 0)
            textCenter = side < 0
                ? start - direction * (labelWidth / 2 + 5 * unitsPerMm)
                : end + direction * (labelWidth / 2 + 5 * unitsPerMm);
        // The leader runs from the label's inner edge back toward the dimension line and exists
        // only for an outside label.
        var leaderEnd = side != 0
            ? textCenter - direction * (side * (labelWidth / 2 + margin))
            : null as Point?;

        var angle = Math.Atan2(direction.Y, direction.X) * 180 / Math.PI;
        // The angle is folded into [-90, 90) so the text never reads upside down. The line's own
        // direction is left unchanged.
        if (angle >= 90)
            angle -= 180;
        else if (angle < -90)
            angle += 180;
        var textDirection = new Vector(
            Math.Cos(angle * Math.PI / 180),
            Math.Sin(angle * Math.PI / 180));
        var textNormal = new Vector(-textDirection.Y, textDirection.X);
        // The label is moved off the line by half its height plus 1 mm, so it sits beside the line
        // rather than across it.
        textCenter -= textNormal * (labelHeight / 2 + unitsPerMm);

        // The origin is the label's unrotated top-left corner, the pivot used both for the bounds
        // here and for the rotation in Draw.
        var origin = textCenter - textDirection * (labelWidth / 2) - textNormal * (labelHeight / 2);
        var bounds = new RotateTransform(angle, origin.X, origin.Y).TransformBounds(new Rect(
            origin,
            new Size(labelWidth, labelHeight)));

        return new Layout(
            start,
            end,
            transform(dimension.Start),
            transform(dimension.End),
            direction,
            normal,
            bounds,
            formatted,
            inkBounds,
            unitsPerMm,
            origin,
            angle,
            leaderEnd,
            string.Equals(boardColor, "#D85248", StringComparison.OrdinalIgnoreCase)
                ? Brushes.Blue
                : Brushes.Red,
            Brushes.White);
    }

    /// <summary>
    /// Snaps to the dominant axis. A tie goes horizontal, and a zero-length dimension yields (1,
    /// 0).
    /// </summary>
    internal static Vector BoardDirection(StoredBoardDimension dimension)
    {
        var difference = dimension.End - dimension.Start;
        return Math.Abs(difference.X) >= Math.Abs(difference.Y)
            ? new Vector(difference.X < 0 ? -1 : 1, 0)
            : new Vector(0, difference.Y < 0 ? -1 : 1);
    }

    /// <summary>
    /// Snaps a dimension whose ends both lie on a round recess to that hole's full diameter along
    /// its board axis. The first matching item wins. Offset and the other fields are kept through
    /// the with copy.
    /// </summary>
    internal static StoredBoardDimension AlignCircleDimension(
        BoardViewModel board,
        StoredBoardDimension dimension)
    {
        foreach (var item in board.Objekte)
        {
            if (item.CircleDiameterMm() <= 0)
                continue;
            var profile = BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung, false);
            var bounds = profile.Bounds;
            // Only near-square bounds within 0.1 mm count as circles. Both endpoints must lie
            // within 0.15 mm of the rim.
            if (Math.Abs(bounds.Width - bounds.Height) > .1)
                continue;
            var center = bounds.TopLeft + new Vector(bounds.Width / 2, bounds.Height / 2);
            var radius = bounds.Width / 2;
            if (Math.Abs((dimension.Start - center).Length - radius) > .15 ||
                Math.Abs((dimension.End - center).Length - radius) > .15)
                continue;
            var direction = BoardDirection(dimension);
            var start = center - direction * radius;
            var end = center + direction * radius;
            return dimension with
            {
                X1 = start.X,
                Y1 = start.Y,
                X2 = end.X,
                Y2 = end.Y
            };
        }
        return dimension;
    }

    internal static void Draw(
        DrawingContext drawing,
        Layout layout,
        bool frameResult = false)
    {
        var units = layout.UnitsPerMm;
        var ink = new Pen(layout.Ink, LineWidthMm * units) { LineJoin = PenLineJoin.Miter };
        void Line(Point a, Point b) => drawing.DrawLine(ink, a, b);
        void Extension(Point original, Point end)
        {
            var direction = end - original;
            var length = direction.Length;
            // An extension shorter than .001 mm is skipped, because normalising it would divide by
            // almost zero.
            if (length < .001 * units)
                return;
            direction /= length;
            // The extension leaves a gap of 1 mm, or a third of its length when shorter, at the
            // object, and runs 2 mm past the dimension line.
            Line(original + direction * Math.Min(units, length / 3),
                end + direction * 2 * units);
        }
        void Arrow(Point tip, Vector along)
        {
            const double arrowLength = 3;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(tip, true, true);
                context.LineTo(tip + along * arrowLength * units + layout.Normal *
                    (.4 * units), true, false);
                context.LineTo(tip + along * arrowLength * units - layout.Normal *
                    (.4 * units), true, false);
            }
            drawing.DrawGeometry(layout.Ink, ink, geometry);
        }
        Extension(layout.OriginalStart, layout.Start);
        Extension(layout.OriginalEnd, layout.End);
        Line(layout.Start, layout.End);
        // The leader starts at whichever end lies on the label's side.
        if (layout.LeaderEnd is { } leaderEnd)
            Line(Vector.Multiply(leaderEnd - layout.Start, layout.Direction) < 0
                ? layout.Start
                : layout.End, leaderEnd);
        // Below 6 mm there is no room for two 3 mm arrows inside. They are flipped to point inward
        // from outside, with 5 mm tails drawn beyond each end.
        var outside = (layout.End - layout.Start).Length >= 6 * units ? 1.0 : -1.0;
        if (outside < 0)
        {
            Line(layout.Start, layout.Start - layout.Direction * 5 * units);
            Line(layout.End, layout.End + layout.Direction * 5 * units);
        }
        Arrow(layout.Start, layout.Direction * outside);
        Arrow(layout.End, -layout.Direction * outside);
        drawing.PushTransform(new RotateTransform(
            layout.TextAngle,
            layout.TextOrigin.X,
            layout.TextOrigin.Y));
        // The frame uses the same 1 mm padding as labelWidth and labelHeight, so it matches the
        // layout's label box.
        if (frameResult)
            drawing.DrawRoundedRectangle(
                Brushes.WhiteSmoke,
                new Pen(Brushes.Black, .3 * units),
                new Rect(layout.TextOrigin, new Size(
                    layout.InkBounds.Width + 2 * units,
                    layout.InkBounds.Height + 2 * units)),
                .5 * units,
                .5 * units);
        // The geometry is moved so the ink itself, not the font's line box, starts 1 mm inside the
        // origin.
        var textGeometry = layout.Text.BuildGeometry(layout.TextOrigin + new Vector(
            units - layout.InkBounds.Left,
            units - layout.InkBounds.Top));
        DrawResultText(drawing, textGeometry, layout.Ink, units);
        drawing.Pop();
    }

    internal static void DrawResultText(
        DrawingContext drawing,
        Geometry text,
        Brush fill,
        double unitsPerMm)
    {
        // The 0.1 mm black stroke is drawn first and the fill second, so only the outer half of
        // the stroke remains as a thin contrasting edge.
        drawing.DrawGeometry(
            Brushes.Black,
            new Pen(Brushes.Black, .1 * unitsPerMm) { LineJoin = PenLineJoin.Miter },
            text);
        drawing.DrawGeometry(fill, null, text);
    }

    internal sealed record Layout(
        Point Start,
        Point End,
        Point OriginalStart,
        Point OriginalEnd,
        Vector Direction,
        Vector Normal,
        Rect TextBounds,
        FormattedText Text,
        Rect InkBounds,
        double UnitsPerMm,
        Point TextOrigin,
        double TextAngle,
        Point? LeaderEnd,
        Brush Ink,
        Brush Contrast)
    {
        internal Rect Bounds
        {
            get
            {
                var result = Rect.Union(new Rect(Start, End), new Rect(OriginalStart, OriginalEnd));
                result = Rect.Union(result, TextBounds);
                if (LeaderEnd is { } leaderEnd)
                    result.Union(leaderEnd);
                // The 3 mm inflation covers the arrowheads and extension overshoot that reach past
                // the stored points.
                result.Inflate(3 * UnitsPerMm, 3 * UnitsPerMm);
                return result;
            }
        }
    }
}
