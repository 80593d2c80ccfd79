using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace ShadowBoardDesigner.Services;

/// <summary>Packs translated rectangular footprints without moving them relative to each other.</summary>
internal static class BoardRectanglePacking
{
    private const double Epsilon = 1e-6;

    /// <summary>Translates a group instance by one offset. It never changes local angle or relative placement.</summary>
    private sealed record Member(int Index, Point Offset);

    /// <summary>A block of unmoving group instances. Singleton blocks represent individual entries.</summary>
    private sealed record Block(Size Size, double Padding, Rect Original, Member[] Members);

    /// <summary>Arranges entries and circle bands as axis-aligned blocks, which never overlap obstacles or each other.</summary>
    internal static Point?[] Arrange(Rect area, BoardAutomaticArrangement.Entry[] entries, BoardAutomaticArrangement.Obstacle[] obstacles, double units, (int[] Items, bool Vertical)[] circleBands)
    {
        var result = new Point?[entries.Length];
        double margin = 5 * units;
        var usable = area;
        usable.Inflate(-margin, -margin);
        // A board no larger than twice the margin leaves no room, so every result is null.
        if (usable.IsEmpty || usable.Width <= 0 || usable.Height <= 0)
        {
            return result;
        }

        // The clearance is never negative, even for a large negative frame offset.
        double Clearance(double offset) => Math.Max(0, offset + 0.15 * units);
        double PairClearance(int a, int b) => Clearance(entries[a].FrameOffset) + Clearance(entries[b].FrameOffset);
        var searchTimer = Stopwatch.StartNew();
        var blocks = new List<Block>();
        foreach (var band in circleBands)
        {
            double bandLength = band.Items.Sum(index => band.Vertical ? entries[index].AlignedSize.Width : entries[index].AlignedSize.Height);
            // Each neighbouring pair is kept apart by the sum of both clearances.
            bandLength += band.Items.Zip(band.Items.Skip(1), PairClearance).Sum();
            // Band thickness is the widest member across the band, and members are centred within
            // it.
            double thickness = band.Items.Max(index => band.Vertical ? entries[index].AlignedSize.Height : entries[index].AlignedSize.Width);
            var size = band.Vertical ? new Size(bandLength, thickness) : new Size(thickness, bandLength);
            var members = new List<Member>();
            double cursor = 0;
            foreach (int index in band.Items)
            {
                var entry = entries[index];
                var translation = band.Vertical
                    ? new Point(cursor, (thickness - entry.AlignedSize.Height) / 2)
                    : new Point((thickness - entry.AlignedSize.Width) / 2, cursor);
                members.Add(new Member(index, translation));
                // Moves past this member plus twice its own clearance; the next step then trades
                // one own clearance for the next member's, so the gap equals PairClearance. With
                // clearances 1 and 3, the cursor gains width + 2, then + 2, giving width + 4.
                cursor += (band.Vertical ? entry.AlignedSize.Width : entry.AlignedSize.Height) + 2 * Clearance(entry.FrameOffset);
                int next = members.Count;
                if (next < band.Items.Length)
                {
                    cursor += Clearance(entries[band.Items[next]].FrameOffset) - Clearance(entry.FrameOffset);
                }
            }

            // The band is padded by its largest member clearance. Its original is the union of the
            // members' originals.
            blocks.Add(new Block(size, band.Items.Max(index => Clearance(entries[index].FrameOffset)), band.Items.Select(index => entries[index].Original).Aggregate(Rect.Union), members.ToArray()));
        }

        // Circles are placed only through bands, so a circle in no band is never placed.
        foreach (int index in Enumerable.Range(0, entries.Length).Where(index => !entries[index].IsCircle))
        {
            blocks.Add(new Block(entries[index].AlignedSize, Clearance(entries[index].FrameOffset), entries[index].Original, new[] { new Member(index, default) }));
        }

        var stationary = obstacles
            .Select(obstacle => Inflate(obstacle.Bounds, Clearance(obstacle.FrameOffset)))
            .Where(bounds => !bounds.IsEmpty)
            .ToArray();
        var free = new List<Rect> { usable };
        foreach (var obstacle in stationary)
        {
            BoardCopyPacking.Split(free, obstacle);
        }

        var positions = new Point?[blocks.Count];
        var valid = new Dictionary<(int Index, Point Point), bool>();
        // Results are cached per block and point, because corners repeat across free spaces and
        // the centring pass asks again.
        bool Valid(int index, Point point) => valid.TryGetValue((index, point), out bool checkedPoint)
            ? checkedPoint
            : valid[(index, point)] = blocks[index].Members.All(member =>
            {
                var location = point + (Vector)member.Offset;
                return entries[member.Index].PositionLimits.Contains(location) && entries[member.Index].CanPlace(location);
            });

        // Largest area first, then longest side. Original position and index make ties
        // deterministic.
        foreach (int index in Enumerable.Range(0, blocks.Count).OrderByDescending(index => blocks[index].Size.Width * blocks[index].Size.Height)
            .ThenByDescending(index => Math.Max(blocks[index].Size.Width, blocks[index].Size.Height))
            .ThenBy(index => blocks[index].Original.Top)
            .ThenBy(index => blocks[index].Original.Left)
            .ThenBy(index => index))
        {
            // The time limit is shared with centring. Blocks not reached stay null and come back
            // as null entries.
            if (searchTimer.Elapsed.TotalSeconds >= 3)
            {
                break;
            }

            var block = blocks[index];
            // A member with empty limits cannot be placed, so the whole block stays unplaced.
            if (block.Members.Any(member => entries[member.Index].PositionLimits.IsEmpty))
            {
                continue;
            }

            double footprintWidth = block.Size.Width + 2 * block.Padding;
            double footprintHeight = block.Size.Height + 2 * block.Padding;
            Point? best = null;
            (double Shape, double AreaFit, double Distance) bestScore = (double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
            foreach (var space in free)
            {
                if (searchTimer.Elapsed.TotalSeconds >= 3)
                {
                    break;
                }

                double leftoverWidth = space.Width - footprintWidth;
                double leftoverHeight = space.Height - footprintHeight;
                // Epsilon lets a footprint that matches the space within rounding still fit.
                if (leftoverWidth < -Epsilon || leftoverHeight < -Epsilon)
                {
                    continue;
                }

                foreach (var corner in BoardCopyPacking.CandidateCorners(space, Math.Max(0, leftoverWidth), Math.Max(0, leftoverHeight), true).Distinct())
                {
                    // The corner is for the padded footprint; the block itself sits one padding in
                    // from it.
                    var point = corner + new Vector(block.Padding, block.Padding);
                    // Tuples compare left to right: the tightest short-side fit wins, then the
                    // tightest long side, then the point nearest the original top-left.
                    var score = (Math.Min(leftoverWidth, leftoverHeight), Math.Max(leftoverWidth, leftoverHeight), (point - block.Original.TopLeft).LengthSquared);
                    // The score is checked before Valid, so the costlier CanPlace test runs only
                    // for points that would improve the best.
                    if (score.CompareTo(bestScore) < 0 && Valid(index, point))
                    {
                        bestScore = score;
                        best = point;
                    }
                }
            }

            if (best is { } chosen)
            {
                positions[index] = chosen;
                BoardCopyPacking.Split(free, Inflate(new Rect(chosen, block.Size), block.Padding));
            }
        }

        // A placed block may not cover the original spot of an unplaced block, so that item can
        // stay where it was. Unplacing one block adds its original as a new obstacle, so repeat
        // until nothing changes. Positions only ever become null, so this ends.
        bool changed;
        do
        {
            changed = false;
            Rect[] unplacedOriginals = Enumerable.Range(0, blocks.Count)
                .Where(index => !positions[index].HasValue)
                .Select(index => Inflate(blocks[index].Original, blocks[index].Padding))
                .ToArray();
            for (int index = 0; index < blocks.Count; index++)
            {
                if (positions[index] is { } point)
                {
                    var footprint = Inflate(new Rect(point, blocks[index].Size), blocks[index].Padding);
                    if (unplacedOriginals.Any(obstacle => Overlaps(footprint, obstacle)))
                    {
                        positions[index] = null;
                        changed = true;
                    }
                }
            }
        } while (changed);

        int[] placed = Enumerable.Range(0, blocks.Count).Where(index => positions[index].HasValue).ToArray();
        if (placed.Length == 0)
        {
            return result;
        }

        var actualBounds = placed.Select(index => Inflate(new Rect(positions[index]!.Value, blocks[index].Size), blocks[index].Padding)).Aggregate(Rect.Union);
        // Centres the union of placed footprints in the usable area. Full, half and quarter shifts
        // are tried in turn. If none keeps every block inside, clear of obstacles and valid,
        // nothing moves.
        var shift = new Vector(usable.Left + (usable.Width - actualBounds.Width) / 2 - actualBounds.Left, usable.Top + (usable.Height - actualBounds.Height) / 2 - actualBounds.Top);
        // Unplaced blocks keep their original bounds, so centring must avoid them as well as fixed
        // shapes.
        var existing = stationary.Concat(Enumerable.Range(0, blocks.Count).Where(index => !positions[index].HasValue).Select(index => Inflate(blocks[index].Original, blocks[index].Padding))).ToArray();
        foreach (double scale in new[] { 1.0, 0.5, 0.25 })
        {
            if (searchTimer.Elapsed.TotalSeconds >= 3)
            {
                break;
            }

            var candidateShift = shift * scale;
            if (placed.All(index =>
            {
                var point = positions[index]!.Value + candidateShift;
                var footprint = Inflate(new Rect(point, blocks[index].Size), blocks[index].Padding);
                return usable.Contains(footprint) && !existing.Any(obstacle => Overlaps(footprint, obstacle)) && Valid(index, point);
            }))
            {
                foreach (int index in placed)
                {
                    positions[index] += candidateShift;
                }

                break;
            }
        }

        foreach (int index in placed)
        {
            foreach (var member in blocks[index].Members)
            {
                result[member.Index] = positions[index]!.Value + (Vector)member.Offset;
            }
        }

        return result;
    }

    /// <summary>Expands a footprint by the given padding, leaving empty bounds unchanged.</summary>
    private static Rect Inflate(Rect bounds, double padding)
    {
        if (!bounds.IsEmpty)
        {
            bounds.Inflate(padding, padding);
        }

        return bounds;
    }

    /// <summary>Detects only positive-area overlap, so tangent footprints remain allowed.</summary>
    private static bool Overlaps(Rect first, Rect last)
    {
        var overlap = Rect.Intersect(first, last);
        return !overlap.IsEmpty && overlap.Width > Epsilon && overlap.Height > Epsilon;
    }
}
