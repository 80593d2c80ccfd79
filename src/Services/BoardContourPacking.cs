using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// A grid-based packer for tool contours. Tool contours are rasterized once; each candidate
/// placement then checks only mask bits, avoiding any vector Boolean operation in the nested search.
/// </summary>
internal static class BoardContourPacking
{
    /// <summary>A tool variant: its bounds, contour and variant index.</summary>
    internal sealed record Shape(Rect Bounds, Geometry Contour, int Variant);

    private readonly record struct Run(int Y, int First, int Last);

    internal static IReadOnlyList<BoardCopyPacking.Placement> Pack(
        Rect usable, IReadOnlyList<Shape> shapes,
        IReadOnlyList<Geometry> obstacles, Geometry? material, double scale)
    {
        if (shapes.Count == 0) { return Array.Empty<BoardCopyPacking.Placement>(); }
        // The pitch is about one twenty-second of the smallest tool dimension, but never finer
        // than scale, which bounds the grid size. For example, a smallest side of 44 with scale 1
        // gives a pitch of 2.
        double pitch = Math.Max(scale, shapes.Min(shape => Math.Min(
            shape.Bounds.Width, shape.Bounds.Height)) / 22);
        int width = (int)Math.Floor(usable.Width / pitch);
        int height = (int)Math.Floor(usable.Height / pitch);
        if (width <= 0 || height <= 0) { return Array.Empty<BoardCopyPacking.Placement>(); }

        var occupied = new bool[height, width];
        foreach (var obstacle in obstacles)
        {
            foreach (var run in Rasterize(obstacle, usable, pitch, width, height))
            {
                for (int x = run.First; x <= run.Last; x++) { occupied[run.Y, x] = true; }
            }
        }
        var masks = shapes
            .Select(shape =>
            {
                // Rounding up means the mask never covers less than the tool's bounds, so the
                // placement check keeps the whole tool inside the grid.
                int shapeWidth = (int)Math.Ceiling(shape.Bounds.Width / pitch);
                int shapeHeight = (int)Math.Ceiling(shape.Bounds.Height / pitch);
                return (shape, shapeWidth, shapeHeight,
                    Rasterize(shape.Contour, shape.Bounds, pitch, shapeWidth, shapeHeight));
            })
            .Where(mask => mask.Item4.Length > 0)
            .ToArray();

        IReadOnlyList<BoardCopyPacking.Placement> best = Array.Empty<BoardCopyPacking.Placement>();
        // Each shape is tried alone as one candidate set, then all shapes together as a final
        // candidate set.
        foreach (var orientation in masks.Select(mask => new[] { mask }).Append(masks))
        {
            foreach (bool transpose in new[] { false, true })
            {
                foreach (bool mirror in new[] { false, true })
                {
                    // Every scan starts from a fresh copy of the obstacle grid, so marks from one
                    // scan never affect another.
                    var used = (bool[,])occupied.Clone();
                    var current = new List<BoardCopyPacking.Placement>();
                    int count = transpose ? width : height;
                    int span = transpose ? height : width;
                    // Masks are ordered by their extent along the scan direction, smallest first,
                    // and the first mask that fits at a cell wins.
                    var ordered = transpose
                        ? orientation.OrderBy(mask => mask.shapeWidth).ThenBy(mask => mask.shapeHeight)
                            .ToArray()
                        : orientation.OrderBy(mask => mask.shapeHeight).ThenBy(mask => mask.shapeWidth)
                            .ToArray();
                    for (int a = 0; a < count; a++)
                    {
                        for (int b = 0; b < span; b++)
                        {
                            // With transpose off, a walks rows and b walks columns, so the scan
                            // goes left to right and then moves down; transpose swaps this to
                            // columns first.
                            int gridRow = transpose ? b : a;
                            int gridColumn = transpose ? a : b;
                            foreach (var mask in ordered)
                            {
                                bool Fits(int x, int y) =>
                                    mask.Item4.All(run =>
                                    {
                                        for (int c = run.First; c <= run.Last; c++)
                                        {
                                            // Cell indices are relative to the candidate's
                                            // top-left, so the mask's runs are offset by x and y
                                            // into the board grid.
                                            if (used[run.Y + y, x + c]) { return false; }
                                        }
                                        return true;
                                    });
                                // Mirroring scans from the bottom-right corner, so the mask's far
                                // edge is aligned to the grid position rather than its near edge.
                                int x = mirror ? width - gridColumn - mask.shapeWidth : gridColumn;
                                int y = mirror ? height - gridRow - mask.shapeHeight : gridRow;
                                if (x < 0 || y < 0 || x + mask.shapeWidth > width ||
                                    y + mask.shapeHeight > height || !Fits(x, y)) { continue; }

                                var at = usable.TopLeft + new Vector(x * pitch, y * pitch);
                                var delta = at - mask.shape.Bounds.TopLeft;
                                // The grid is only an approximation, so the exact contour is also
                                // checked against the material before it is accepted.
                                if (material is not null && !material.FillContains(
                                        BoardRecessProfile.Transform(mask.shape.Contour,
                                            new Matrix(1, 0, 0, 1, delta.X, delta.Y)),
                                        0.005 * scale, ToleranceType.Absolute)) { continue; }

                                foreach (var run in mask.Item4)
                                {
                                    for (int offset = run.First; offset <= run.Last; offset++)
                                    {
                                        used[y + run.Y, x + offset] = true;
                                    }
                                }
                                current.Add(new BoardCopyPacking.Placement(
                                    new Rect(at, mask.shape.Bounds.Size), mask.shape.Variant));
                                // At most one tool is placed per grid position.
                                break;
                            }
                        }
                    }
                    // Which arrangement is kept is decided by BoardCopyPacking.Prefer; when it
                    // rejects all of them, the result stays empty.
                    if (BoardCopyPacking.Prefer(current, best)) { best = current; }
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Translates the accepted tools toward the usable-area center, trying progressively smaller
    /// fractions of the ideal shift until every placement remains valid.
    /// </summary>
    internal static IReadOnlyList<BoardCopyPacking.Placement> Center(
        IReadOnlyList<BoardCopyPacking.Placement> placements, Rect usable,
        IReadOnlyList<Shape> shapes, IReadOnlyList<Geometry> obstacles,
        Geometry? material, double scale)
    {
        if (placements.Count == 0) { return placements; }

        var extent = placements.Select(placement => placement.Bounds)
            .Aggregate(Rect.Union);
        var ideal = new Vector(
            usable.Left + (usable.Width - extent.Width) / 2 - extent.Left,
            usable.Top + (usable.Height - extent.Height) / 2 - extent.Top);
        // ToDictionary throws if two shapes share a Variant, so each variant index must be unique.
        var contours = shapes.ToDictionary(shape => shape.Variant, shape => shape);

        bool Safe(BoardCopyPacking.Placement placement)
        {
            if (!usable.Contains(placement.Bounds)) { return false; }
            var shape = contours[placement.Variant];
            var delta = placement.Bounds.TopLeft - shape.Bounds.TopLeft;
            var profile = BoardRecessProfile.Transform(shape.Contour,
                new Matrix(1, 0, 0, 1, delta.X, delta.Y));
            if (material is not null &&
                !material.FillContains(profile, 0.001 * scale, ToleranceType.Absolute)) { return false; }
            // The bounds test skips the exact contour comparison for obstacles that are clearly
            // apart; only an Empty intersection counts as clear.
            return obstacles.All(obstacle =>
                !obstacle.Bounds.IntersectsWith(placement.Bounds) ||
                profile.FillContainsWithDetail(obstacle, 0.001 * scale, ToleranceType.Absolute) ==
                    IntersectionDetail.Empty);
        }

        // All placements are shifted together; the largest fraction of the ideal shift that
        // keeps every placement valid is used.
        for (int step = 16; step >= 1; step--)
        {
            var shift = ideal * (step / 16.0);
            var current = placements.Select(item => new BoardCopyPacking.Placement(
                new Rect(item.Bounds.TopLeft + shift, item.Bounds.Size), item.Variant)).ToArray();
            if (current.All(Safe)) { return current; }
        }
        return placements;
    }

    private static Run[] Rasterize(Geometry shape, Rect grid, double pitch, int width, int height)
    {
        if (width <= 0 || height <= 0) { return Array.Empty<Run>(); }

        // Outline edges mark boundary cells; crossings at each row's middle fill the interior.
        var edges = PlanarLineCut.Edges(shape.GetOutlinedPathGeometry(pitch / 50,
            ToleranceType.Absolute), pitch / 50).ToArray();
        var runs = new List<Run>();
        // Only rows touched by the shape's bounds are scanned, clipped to the grid.
        int yMin = Math.Max(0, (int)Math.Floor((shape.Bounds.Top - grid.Top) / pitch));
        int yMax = Math.Min(height - 1, (int)Math.Floor((shape.Bounds.Bottom - grid.Top) / pitch));
        var cells = new bool[width];
        void Mark(double first, double second)
        {
            int start = Math.Max(0, (int)Math.Floor((Math.Min(first, second) - grid.Left) / pitch));
            int end = Math.Min(width - 1,
                (int)Math.Floor((Math.Max(first, second) - grid.Left) / pitch));
            for (int x = start; x <= end; x++) { cells[x] = true; }
        }

        for (int y = yMin; y <= yMax; y++)
        {
            Array.Clear(cells);
            double top = grid.Top + y * pitch;
            double bottom = top + pitch;
            double mid = (top + bottom) / 2;
            var crossings = new List<double>();
            foreach (var edge in edges)
            {
                double At(double sy) => edge.Start.X + (sy - edge.Start.Y) *
                    (edge.End.X - edge.Start.X) / (edge.End.Y - edge.Start.Y);
                double first = Math.Min(edge.Start.Y, edge.End.Y);
                double last = Math.Max(edge.Start.Y, edge.End.Y);
                // Edges that miss this row's band are skipped; edges that touch it mark the cells
                // they pass through, so thin features survive.
                if (last < top || first > bottom) { continue; }
                // Crossings are counted at the row's middle with a strict greater-than test, so a
                // vertex lying exactly on mid is counted once, not twice.
                if (edge.Start.Y > mid != edge.End.Y > mid) { crossings.Add(At(mid)); }
                // A horizontal edge would divide by zero in At, so its span is marked directly.
                if (edge.Start.Y == edge.End.Y) { Mark(edge.Start.X, edge.End.X); }
                else { Mark(At(Math.Max(first, top)), At(Math.Min(last, bottom))); }
            }
            crossings.Sort();
            // Crossings are paired in sorted order, following the even-odd rule, to fill the
            // interior between each entry and its exit.
            for (int i = 1; i < crossings.Count; i += 2) { Mark(crossings[i - 1], crossings[i]); }
            for (int x = 0; x < width; x++)
            {
                if (!cells[x]) { continue; }
                int first = x;
                // Neighbouring set cells are merged into a single run, and x moves on to the end
                // of that run.
                while (x + 1 < width && cells[x + 1]) { x++; }
                runs.Add(new Run(y, first, x));
            }
        }
        return runs.ToArray();
    }

    /// <summary>Pads an outline by x horizontally and y vertically, plus a small margin.</summary>
    internal static Geometry Pad(Geometry outline, double x, double y, double scale)
    {
        // Stretching y by x/y makes a uniform expansion by x act as x horizontally and y
        // vertically once the stretch is undone; y must not be zero.
        var scaleMatrix = new Matrix(1, 0, 0, x / y, 0, 0);
        var expanded = BoardClearanceCheck.Expand(
            BoardRecessProfile.Transform(outline, scaleMatrix), x + 0.04 * scale, scale);
        scaleMatrix.Invert();
        var result = BoardRecessProfile.Transform(expanded, scaleMatrix);
        result.Freeze();
        return result;
    }
}
