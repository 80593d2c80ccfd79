using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ShadowBoardDesigner.Services;

internal static class LocalBlackPixelArea
{
    /// <summary>
    /// Moves the trace from crop-local to board coordinates, then keeps only the part inside the
    /// selection rectangle.
    /// </summary>
    internal static Geometry FromTrace(Geometry traced, Int32Rect crop, Int32Rect selection)
    {
        var cropped = Geometry.Combine(
            BoardRecessProfile.Transform(traced, new Matrix(1, 0, 0, 1, crop.X, crop.Y)),
            new RectangleGeometry(new Rect(selection.X, selection.Y, selection.Width, selection.Height)),
            GeometryCombineMode.Intersect, null, 0.001, ToleranceType.Absolute);
        cropped.Freeze();
        return cropped;
    }

    /// <summary>
    /// Builds the black area of the selection as a union of axis-aligned rectangles in board
    /// coordinates, by merging identical horizontal runs across consecutive rows.
    /// </summary>
    internal static Geometry Read(BitmapSource bitmap, Int32Rect crop, Int32Rect selection)
    {
        if (bitmap.Format != PixelFormats.BlackWhite)
            throw new ArgumentException("Die lokale Erkennung benötigt eine Schwarzweiß-Bitmap.");
        // BlackWhite packs 8 pixels per byte, rounded up; a width of 10 gives a stride of 2.
        int stride = (bitmap.PixelWidth + 7) / 8;
        var pixels = new byte[checked(stride * bitmap.PixelHeight)];
        bitmap.CopyPixels(pixels, stride, 0);
        // Most significant bit is the leftmost pixel; a cleared bit means black.
        bool Black(int x, int y) => (pixels[y * stride + (x >> 3)] & (0x80 >> (x & 7))) == 0;
        // The selection is moved into bitmap coordinates and clamped, so an empty or outside
        // selection yields no rows or columns.
        int left = Math.Clamp(selection.X - crop.X, 0, bitmap.PixelWidth),
            right = Math.Clamp(selection.X + selection.Width - crop.X, left, bitmap.PixelWidth),
            top = Math.Clamp(selection.Y - crop.Y, 0, bitmap.PixelHeight),
            bottom = Math.Clamp(selection.Y + selection.Height - crop.Y, top, bitmap.PixelHeight);
        // Nonzero fill keeps touching rectangles filled where they meet.
        var drawing = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (var context = drawing.Open())
        {
            void Emit((int Left, int Right) run, (int Top, int Bottom) rows)
            {
                double x1 = crop.X + run.Left, x2 = crop.X + run.Right, y1 = crop.Y + rows.Top, y2 = crop.Y + rows.Bottom;
                context.BeginFigure(new Point(x1, y1), true, true);
                context.LineTo(new Point(x2, y1), true, false);
                context.LineTo(new Point(x2, y2), true, false);
                context.LineTo(new Point(x1, y2), true, false);
            }
            var open = new Dictionary<(int Left, int Right), (int Top, int Bottom)>();
            for (int y = top; y < bottom; y++)
            {
                var current = new Dictionary<(int Left, int Right), (int Top, int Bottom)>();
                for (int x = left; x < right; x++)
                {
                    if (!Black(x, y)) continue;
                    int start = x;
                    while (x < right && Black(x, y)) x++;
                    var run = (start, x);
                    // A run with exactly the same left and right as one in the previous row
                    // extends that rectangle downward; any other run starts a new one.
                    current[run] = open.Remove(run, out var previous)
                        ? (previous.Top, y + 1)
                        : (y, y + 1);
                }
                // Runs not continued in this row are closed and emitted here.
                foreach (var run in open)
                    Emit(run.Key, run.Value);
                open = current;
            }
            // Rectangles still open after the last row end at the bottom edge.
            foreach (var run in open)
                Emit(run.Key, run.Value);
        }
        drawing.Freeze();
        return drawing;
    }

    /// <summary>
    /// Returns the candidate unchanged when it lies within the black area; otherwise only the part
    /// overlapping the black area is kept.
    /// </summary>
    internal static Geometry Constrain(Geometry candidate, Geometry blackArea)
    {
        const double flatness = 0.001;
        var exposed = Geometry.Combine(candidate, blackArea, GeometryCombineMode.Exclude, null,
            flatness, ToleranceType.Absolute);
        // Area at or below 1e-9 counts as no exposure, absorbing combine noise along shared edges.
        if (exposed.IsEmpty() || exposed.GetArea(flatness, ToleranceType.Absolute) <= 1e-9)
            return candidate;
        var overlap = Geometry.Combine(candidate, blackArea, GeometryCombineMode.Intersect, null,
            flatness, ToleranceType.Absolute);
        overlap.Freeze();
        return overlap;
    }
}
