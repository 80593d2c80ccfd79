using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ShadowBoardDesigner.Services;

internal static class DrawnObjectFrame
{
    internal readonly record struct Interior(Rect Bounds, double Radius = 0)
    {
        internal Point Center => Bounds.TopLeft + new Vector(Bounds.Width / 2, Bounds.Height / 2);
    }

    internal static Interior? Detect(byte[] mask, int width, int height)
    {
        // Cells are at least 2 pixels and the longer side maps to about 320 cells at most; a 1000
        // by 600 mask gives step 4 and a 250 by 150 grid.
        var step = Math.Max(2, (int)Math.Ceiling(Math.Max(width, height) / 320.0));
        var columns = (width + step - 1) / step;
        var rows = (height + step - 1) / step;
        // Grids narrower than 24 cells in either direction cannot hold a frame with the minimum
        // side lengths used below.
        if (columns < 24 || rows < 24) return null;
        var grid = new bool[rows * columns];
        for (var y = 0; y < height; y++)
        {
            // A cell counts as occupied when any pixel inside it is 0, so thin strokes survive the
            // downsampling.
            var row = y / step * columns;
            var source = y * width;
            for (var x = 0; x < width; x++)
                if (mask[source + x] == 0)
                    grid[row + x / step] = true;
        }

        bool gridOccupied(int x, int y) => grid[y * columns + x];
        bool gridOccupiedColumn(int y, int x) => grid[y * columns + x];
        // Per-line prefix sums; a line counts a position when it or either neighbouring line is
        // occupied, which tolerates slightly slanted strokes.
        var horizontal = LineSums(rows, columns, gridOccupied);
        var vertical = LineSums(columns, rows, gridOccupiedColumn);
        // At most 16 candidate lines per direction, so the four nested loops test at most 16^4
        // rectangles.
        var verticalCandidates = Candidates(vertical, columns, rows);
        var horizontalCandidates = Candidates(horizontal, rows, columns);
        (int Left, int Top, int Bottom, int Right)? best = null;
        var bestScore = 0d;
        foreach (var left in verticalCandidates)
        foreach (var right in verticalCandidates)
        {
            // Opposite sides must be at least 18 cells and a quarter of the grid apart, so small
            // drawn boxes are never taken as the frame.
            if (right - left < Math.Max(18, columns / 4)) continue;
            foreach (var top in horizontalCandidates)
            foreach (var bottom in horizontalCandidates)
            {
                if (bottom - top < Math.Max(18, rows / 4)) continue;
                var topScore = SideScore(horizontal, top, left, right);
                var bottomScore = SideScore(horizontal, bottom, left, right);
                var leftScore = SideScore(vertical, left, top, bottom);
                var rightScore = SideScore(vertical, right, top, bottom);
                if (!SupportedSide(topScore, horizontal, top, left, right)
                    || !SupportedSide(bottomScore, horizontal, bottom, left, right)
                    || !SupportedSide(leftScore, vertical, left, top, bottom)
                    || !SupportedSide(rightScore, vertical, right, top, bottom)) continue;
                // At most one side may fall below .48, and then the total must reach 2.5 instead
                // of 2.7.
                var weak = (topScore < .48 ? 1 : 0) + (bottomScore < .48 ? 1 : 0) + (leftScore < .48 ? 1 : 0) + (rightScore < .48 ? 1 : 0);
                if (weak > 1 || topScore + bottomScore + leftScore + rightScore < (weak == 0 ? 2.7 : 2.5)) continue;
                // Score weights summed side strength by enclosed area, so the largest well-drawn
                // rectangle wins.
                var score = (topScore + bottomScore + leftScore + rightScore) * (right - left) * (bottom - top);
                if (score <= bestScore) continue;
                var interiorOccupied = 0;
                var interiorWindow = 0;
                // Samples every second cell, staying 4 cells inside the frame lines so the frame
                // stroke itself is not counted.
                for (var y = top + 4; y < bottom - 3; y += 2)
                for (var x = left + 4; x < right - 3; x += 2)
                {
                    if (gridOccupied(x, y)) interiorOccupied++;
                    interiorWindow++;
                }
                // A ring-cut lasso must retain faint painted artwork. A broad
                // completely filled foreground region is a background panel;
                // treating it as a frame would destroy the normal inverted
                // protection for the entire design.
                if (interiorOccupied > interiorWindow * .8) continue;
                best = (left, top, bottom, right);
                bestScore = score;
            }
        }

        // The circle search runs only when no rectangle qualified.
        if (best is not {} r)
            return FindCircularFrame(grid, columns, rows, step);
        var x0 = InwardEdge(r.Left, r.Top, r.Bottom, false, 1);
        var x1 = InwardEdge(r.Right, r.Top, r.Bottom, false, -1);
        var y0 = InwardEdge(r.Top, r.Left, r.Right, true, 1);
        var y1 = InwardEdge(r.Bottom, r.Left, r.Right, true, -1);
        if (x0 >= x1 || y0 >= y1) return null;
        return new Interior(new Rect(x0, y0, x1 - x0, y1 - y0));

        int InwardEdge(int edge, int start, int end, bool horizontal, int inward)
        {
            var length = horizontal ? height : width;
            var oppositeLength = horizontal ? width : height;
            // Centre pixel of the grid line; the search scans 3 cells either side of it.
            var nominal = edge * step + step / 2;
            // Skips 3 cells at the start and 2 at the end of the side, where corners and the
            // crossing sides would add support.
            var firstOpposite = Math.Clamp(start * step + 3 * step, 0, oppositeLength - 1);
            var lastOpposite = Math.Clamp(end * step - 2 * step, firstOpposite + 1, oppositeLength);
            var result = -1;
            for (var offset = -3 * step; offset <= 3 * step; offset++)
            {
                var line = nominal + offset * inward;
                if ((uint)line >= (uint)length) continue;
                var supported = 0;
                for (var opposite = firstOpposite; opposite < lastOpposite; opposite += 2)
                {
                    var index = horizontal ? line * width + opposite : opposite * width + line;
                    if (mask[index] == 0) supported++;
                }
                // Keeps the last supported line reached moving inward, so the result is the inner
                // edge of the stroke; a line needs about 14% of sampled pixels set.
                if (supported * 2 >= (lastOpposite - firstOpposite) * .14) result = line;
            }
            if (result < 0) result = nominal + step * inward;
            // The inward shift of 1 on left and top makes the bound exclusive of the last stroke
            // pixel.
            return Math.Clamp(result + (inward > 0 ? 1 : 0), 0, length);
        }
    }

    internal static void KeepInterior(byte[] mask, int width, int height, Interior frame)
    {
        for (var y = 0; y < height; y++)
        {
            var row = y * width;
            var dy = y + .5 - frame.Center.Y;
            // Whole rows outside the circle's vertical extent or the rectangle's rows are cleared
            // to 255.
            if (frame.Radius > 0 ? Math.Abs(dy) >= frame.Radius : y < frame.Bounds.Top || y >= frame.Bounds.Bottom)
            {
                Array.Fill(mask, (byte)255, row, width);
                continue;
            }

            var left = (int)frame.Bounds.Left;
            var right = (int)frame.Bounds.Right;
            if (frame.Radius > 0)
            {
                // Half chord at this row; with radius 10 and dy 6 the span is 8.
                var span = Math.Sqrt(frame.Radius * frame.Radius - dy * dy);
                left = Math.Clamp((int)Math.Ceiling(frame.Center.X - span - .5), 0, width);
                right = Math.Clamp((int)Math.Ceiling(frame.Center.X + span - .5), left, width);
            }
            Array.Fill(mask, (byte)255, row, left);
            Array.Fill(mask, (byte)255, row + right, width - right);
        }
    }

    private static Interior? FindCircularFrame(bool[] grid, int columns, int rows, int step)
    {
        // A circle must span at least 24 cells and 35% of the shorter grid side.
        var minimumDiameter = Math.Max(24, .35 * Math.Min(columns, rows));
        var component = new List<int>();
        var visited = new bool[grid.Length];
        void Visit(int cell)
        {
            if (!grid[cell] || visited[cell]) return;
            visited[cell] = true;
            component.Add(cell);
        }
        Interior? detected = null;
        for (var start = 0; start < grid.Length; start++)
        {
            if (!grid[start] || visited[start]) continue;
            component.Clear();
            Visit(start);
            var left = columns; var right = 0; var top = rows; var bottom = 0;
            // Breadth-first flood fill over 8-connected cells; component grows while it is being
            // walked.
            for (var i = 0; i < component.Count; i++)
            {
                var cell = component[i];
                var x = cell % columns;
                var y = cell / columns;
                left = Math.Min(left, x); right = Math.Max(right, x);
                top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                for (var yy = Math.Max(0, y - 1); yy <= Math.Min(rows - 1, y + 1); yy++)
                for (var xx = Math.Max(0, x - 1); xx <= Math.Min(columns - 1, x + 1); xx++)
                    Visit(yy * columns + xx);
            }
            var width = right - left;
            var height = bottom - top;
            // Bounding box must be nearly square, its shorter side at least 94% of the longer.
            if (Math.Min(width, height) < minimumDiameter || Math.Min(width, height) < .94 * Math.Max(width, height)) continue;
            // The ring radius: the average of width and height, halved.
            var ringRadius = (width + height) / 4.0;
            var cx = (left + right) / 2.0;
            var cy = (top + bottom) / 2.0;
            var band = Math.Max(2.5, .045 * ringRadius);
            var sectors = 0;
            var contained = 0;
            var innerRadius = ringRadius;
            foreach (var cell in component)
            {
                var dx = cell % columns - cx;
                var dy = cell / columns - cy;
                var radius = Math.Sqrt(dx * dx + dy * dy);
                if (Math.Abs(radius - ringRadius) > band) continue;
                // Splits the angle into 32 sectors; the ring must touch at least 30 of them, so
                // small gaps are tolerated.
                var bucket = (int)((Math.Atan2(dy, dx) + Math.PI) * (32 / (2 * Math.PI))) % 32;
                sectors |= 1 << bucket;
                contained++;
                innerRadius = Math.Min(innerRadius, radius);
            }
            // At least 93% of the component must lie on the ring band, which rejects filled blobs
            // and shapes with inner strokes.
            if (contained < .93 * component.Count
                || System.Numerics.BitOperations.PopCount((uint)sectors) < 30)
                continue;
            // One cell inside the innermost ring cell, scaled to pixels; the largest qualifying
            // circle wins.
            var eraseRadius = (innerRadius - 1) * step;
            if (eraseRadius <= (detected?.Radius ?? 0)) continue;
            detected = new Interior(new Rect((cx + .5) * step - eraseRadius, (cy + .5) * step - eraseRadius,
                2 * eraseRadius, 2 * eraseRadius), eraseRadius);
        }
        return detected;
    }

    private static bool SupportedSide(double score, int[][] sums, int line, int start, int end)
    {
        if (score >= .48) return true;
        if (score < .18) return false;
        // A weaker side still counts when both of its ~20% end segments are
        // strongly supported.
        var sample = (end - start) / 5;
        return SideScore(sums, line, start, start + sample) >= .45
               && SideScore(sums, line, end - sample, end) >= .45;
    }

    private static int[][] LineSums(int lines, int length, Func<int, int, bool> occupied)
    {
        var sums = new int[lines][];
        for (var line = 0; line < lines; line++)
        {
            var row = sums[line] = new int[length + 1];
            for (var at = 0; at < length; at++)
            {
                var any = false;
                for (var near = Math.Max(0, line - 1); near <= Math.Min(lines - 1, line + 1); near++)
                    any |= occupied(at, near);
                row[at + 1] = row[at] + (any ? 1 : 0);
            }
        }
        return sums;
    }

    private static int[] Candidates(int[][] sums, int lines, int length)
    {
        var result = new List<int>(16);
        // Lines are taken strongest first, and any within 2 of an already chosen line are skipped,
        // so one thick stroke yields one candidate.
        foreach (var entry in Enumerable.Range(0, lines).Select(line => (line, score: SideScore(sums, line, 0, length - 1))).Where(entry => entry.score >= .12).OrderByDescending(entry => entry.score))
            if (!result.Any(other => Math.Abs(entry.line - other) <= 2))
            {
                result.Add(entry.line);
                if (result.Count == 16) break;
            }
        return result.ToArray();
    }

    private static double SideScore(int[][] sums, int line, int start, int end)
    {
        // Fraction of occupied positions from start to end inclusive; lines outside the grid count
        // as empty.
        double support(int at) => at is < 0 || at >= sums.Length ? 0 : (double)(sums[at][end + 1] - sums[at][start]) / (end - start + 1);
        var centre = support(line);
        var surrounding = (support(line - 4) + support(line + 4)) / 2;
        // Subtracting the lines 4 away penalises wide filled regions, which are strong on every
        // nearby line, compared with a thin stroke.
        return centre - .6 * surrounding;
    }
}
