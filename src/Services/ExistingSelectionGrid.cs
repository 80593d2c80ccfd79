using System;
using System.Windows;
using System.Linq;
using System.Collections.Generic;

namespace ShadowBoardDesigner.Services;

// Explicit unified layout grid for an existing selection.  Rows and Columns are ordered and may
// contain ragged tracks, so a manually selected group can stay smaller than a full source band.
internal sealed record ExistingSelectionGrid(
    int[][] Rows,
    int[][] Columns)
{
    // Detect treats similar centers, shared start/end edges and overlapping extents in one axis as
    // a track, without requiring the caller to provide a fixed number of columns up front.
    internal static ExistingSelectionGrid Detect(IReadOnlyList<Rect> bounds, double tolerance)
    {
        return new ExistingSelectionGrid(Tracks(bounds, tolerance, horizontal: false), Tracks(bounds, tolerance, horizontal: true));
    }

    // Reflow places existing shapes row-major into the requested interior width, preserving
    // left-to-right/top-to-bottom ordering while updating their explicit row and column
    // assignments.
    internal ExistingSelectionGrid Reflow(IReadOnlyList<Rect> bounds, int columns)
    {
        // Also rejects an empty selection, since there is then no valid column count.
        if (columns < 1 || columns > bounds.Count)
            throw new ArgumentException("Die Spaltenzahl ist ungültig.");
        // Reading order comes from the detected rows, sorted left to right within each row, with
        // Top breaking ties.
        var ordered = Rows.SelectMany(row => row.OrderBy(i => bounds[i].Left).ThenBy(i => bounds[i].Top)).ToArray();
        // Chunk leaves the final row short when the count isn't a multiple of columns; columns
        // take every n-th shape, so later columns may hold one fewer shape.
        return new ExistingSelectionGrid(ordered.Chunk(columns).ToArray(),
            Enumerable.Range(0, columns).Select(column => ordered.Where((_, i) => i % columns == column).ToArray()).ToArray());
    }

    private static double Center(Rect bounds, bool horizontal) => horizontal ? bounds.Left + bounds.Width / 2 : bounds.Top + bounds.Height / 2;
    private static double Size(Rect bounds, bool horizontal) => horizontal ? bounds.Width : bounds.Height;

    // Tracks are built around the first remaining member (by center): every member whose center,
    // start edge or end edge lies within the size-scaled tolerance of that reference joins its
    // row/column, so an existing selection keeps missing cells rather than being filled toward a
    // requested count.
    private static int[][] Tracks(IReadOnlyList<Rect> bounds, double tolerance, bool horizontal)
    {
        var remaining = Enumerable.Range(0, bounds.Count).OrderBy(i => Center(bounds[i], horizontal)).ToList();
        var tracks = new List<int[]>();
        while (remaining.Count > 0)
        {
            int first = remaining[0];
            var reference = bounds[first];
            int[] track = remaining.Where(i => {
                var candidate = bounds[i];
                // The tolerance scales with the smaller of the two sizes along this axis, never
                // dropping below the caller's tolerance; e.g. sizes 40 and 20 with tolerance 5
                // give max(5, 7) = 7.
                double sizeTolerance = Math.Max(tolerance, Math.Min(Size(reference, horizontal), Size(candidate, horizontal)) * .35);
                double gap = horizontal ? candidate.Left - reference.Left : candidate.Top - reference.Top;
                double oppositeGap = horizontal ? candidate.Right - reference.Right : candidate.Bottom - reference.Bottom;
                return Math.Abs(Center(candidate, horizontal) - Center(reference, horizontal)) <= sizeTolerance
                    || Math.Abs(gap) <= sizeTolerance || Math.Abs(oppositeGap) <= sizeTolerance;
            }).ToArray();
            tracks.Add(track);
            var members = track.ToHashSet();
            // Members leave the pool once assigned, so each index lands in exactly one track and
            // the loop ends because the reference itself always matches.
            remaining.RemoveAll(members.Contains);
        }
        // Tracks come out sorted by their mean center, which can differ from the order of their
        // reference shapes.
        return tracks.OrderBy(track => track.Average(i => Center(bounds[i], horizontal))).ToArray();
    }


    // Aligned packing: each column width and row height is the largest padded member of its
    // track, and adjacent tracks are spaced by half of each size.  Returns the aligned centers,
    // shifted so the packed cluster keeps the center of the original padded bounds.
    internal Point[] AlignedCenters(IReadOnlyList<Rect> bounds, IReadOnlyList<Rect> padded)
    {
        double[] Positions(int[][] tracks, bool horizontal)
        {
            double[] offsets = new double[tracks.Length];
            double[] sizes = tracks.Select(track => track.Max(i => Size(padded[i], horizontal))).ToArray();
            // Packed offsets start at 0, and neighbours sit half of each size apart, so sizes 30
            // and 50 put the second track 40 from the first.
            for (int i = 1; i < tracks.Length; i++) offsets[i] = offsets[i - 1] + (sizes[i - 1] + sizes[i]) / 2;
            // Tracks are shifted toward their source centers, weighted by shapes per track.
            // Neighbouring blocks whose mean shift would break the track order are pooled, so
            // the track order and spacing are preserved.
            var blocks = new List<(int First, int Last, double WeightedShift, int Count)>();
            for (int t = 0; t < tracks.Length; t++)
            {
                int weight = tracks[t].Length;
                double delta = tracks[t].Average(i => Center(bounds[i], horizontal)) - offsets[t];
                blocks.Add((t, t, delta * weight, weight));
                // Pooling adjacent violators: when the left block's mean shift exceeds the right
                // one's, the two merge into one block with a shift weighted by shape count, e.g.
                // shifts 10 (2 shapes) and 4 (1 shape) pool to 8.
                while (blocks.Count >= 2 && blocks[^2].WeightedShift / blocks[^2].Count > blocks[^1].WeightedShift / blocks[^1].Count)
                {
                    var right = blocks[^1]; var left = blocks[^2]; blocks.RemoveRange(blocks.Count - 2, 2);
                    blocks.Add((left.First, right.Last, left.WeightedShift + right.WeightedShift, left.Count + right.Count));
                }
            }
            var adjusted = new double[bounds.Count];
            // Every member of a pooled block gets the block's mean shift plus its own track
            // offset, so offset differences, and therefore spacing and order, are unchanged inside
            // a block.
            foreach (var block in blocks) foreach (int track in Enumerable.Range(block.First, block.Last - block.First + 1)) foreach (int member in tracks[track]) adjusted[member] = block.WeightedShift / block.Count + offsets[track];
            return adjusted;
        }
        double[] x = Positions(Columns, true), y = Positions(Rows, false);
        Rect aligned = Enumerable.Range(0, bounds.Count).Select(i => new Rect(x[i] - padded[i].Width / 2, y[i] - padded[i].Height / 2, padded[i].Width, padded[i].Height)).Aggregate(Rect.Union);
        Rect original = padded.Aggregate(Rect.Union);
        // Both unions need at least one shape; Aggregate throws on an empty list.
        var shift = new Vector(original.Left + original.Width / 2 - aligned.Left - aligned.Width / 2, original.Top + original.Height / 2 - aligned.Top - aligned.Height / 2);
        return Enumerable.Range(0, bounds.Count).Select(i => new Point(x[i] + shift.X, y[i] + shift.Y)).ToArray();
    }
}
