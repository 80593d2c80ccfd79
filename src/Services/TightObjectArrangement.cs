using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

internal static class TightObjectArrangement
{
    internal static bool TryArrange(
        BoardViewModel board,
        Dictionary<ObjectViewModel, Rect> proposed,
        IReadOnlyDictionary<ObjectViewModel, double>? angles = null,
        int? columns = null,
        bool respectObjectFrames = true)
    {
        var scale = board.VorschauSkalierung;
        if (scale <= 0.0 || proposed.Count == 0)
            return false;

        var watch = Stopwatch.StartNew();

        var movable = board.Objekte
            .Where(item => !item.IsFingerRecess && !item.IsThroughCut)
            .ToArray();
        var remaining = movable.ToHashSet();
        var units = new List<ObjectViewModel[]>();
        // Units are connected components of the Linked relation, found breadth-first: the growing
        // members list is the queue, so links reached through other members are also followed.
        foreach (var seed in movable)
        {
            if (!remaining.Remove(seed))
                continue;
            var members = new List<ObjectViewModel> { seed };
            for (var i = 0; i < members.Count; i++)
                foreach (var candidate in movable)
                    if (remaining.Contains(candidate) && Linked(members[i], candidate))
                    {
                        remaining.Remove(candidate);
                        members.Add(candidate);
                    }

            // A unit linked to any finger recess is left where it is; if the caller proposed
            // moving one of its members, the whole arrangement is refused.
            if (board.Objekte.Any(item => item.IsFingerRecess
                                          && members.Any(member => Linked(member, item))))
            {
                if (members.Any(proposed.ContainsKey))
                    return false;
                continue;
            }

            units.Add(members.ToArray());
        }

        Rect UnitRect(ObjectViewModel[] unit) =>
            unit.Select(item => proposed.GetValueOrDefault(
                item,
                new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight)))
            .Aggregate(Rect.Union);

        // Only units containing a proposed object start out as changed; an empty set means there
        // is nothing to arrange.
        var changed = Enumerable.Range(0, units.Count).Where(i => units[i].Any(proposed.ContainsKey)).ToHashSet();
        if (changed.Count == 0)
            return false;
        var affected = new Queue<int>(changed);
        // Transitively adds every unit within the combined object frames of an already changed
        // unit, so neighbours crowded by the packed group are rearranged too. Each unit is queued
        // once at most, which bounds the loop.
        while (affected.TryDequeue(out var source))
        {
            for (var i = 0; i < units.Count; i++)
            {
                if (changed.Contains(i))
                    continue;
                var clearance = (units[source].Max(BoardClearanceCheck.ObjectFrameMm)
                               + units[i].Max(BoardClearanceCheck.ObjectFrameMm)) * scale;
                var inflated = UnitRect(units[source]);
                inflated.Inflate(clearance, clearance);
                if (!Overlaps(inflated, UnitRect(units[i])))
                    continue;
                changed.Add(i);
                affected.Enqueue(i);
            }
        }

        // At most four passes; each pass may pull neighbouring units that the trial layout touches
        // into the changed set and retry, and running out of passes returns false without touching
        // proposed.
        for (var iteration = 0; iteration < 4; iteration++)
        {
            var activeUnits = changed.Order().Select(i => units[i]).ToArray();
            var rawBoxes = activeUnits.Select(UnitRect).ToArray();
            var padding = activeUnits.Select(unit =>
                respectObjectFrames
                    ? unit.Max(item => item.IgnoreObjectConflicts
                        ? 0.0 : Math.Max(0.0, BoardClearanceCheck.ObjectFrameMm(item) - 0.15)) * scale
                    : 0.0).ToArray();
            var paddingMax = padding.Max();
            // Every unit gets the largest padding so that clearance stays symmetric between
            // neighbours of different frame sizes.
            Array.Fill(padding, paddingMax);
            var boxes = rawBoxes.Select((box, i) =>
            {
                box.Inflate(padding[i], padding[i]);
                return box;
            }).ToArray();

            var grid = ExistingSelectionGrid.Detect(rawBoxes, scale);
            if (columns is { } columnCount)
                grid = grid.Reflow(boxes, Math.Clamp(columnCount, 1, boxes.Length));
            var rows = grid.Rows.Select(row => row.OrderBy(i => boxes[i].Left).ToArray()).ToArray();
            var silhouettes = activeUnits.Select((unit, index) =>
            {
                var geometry = new GeometryGroup { FillRule = FillRule.Nonzero };
                foreach (var item in unit)
                {
                    var rotated = item.CreateRotatedGeometry(angles?.GetValueOrDefault(item, item.Rotation) ?? item.Rotation);
                    var delta = proposed.GetValueOrDefault(
                        item,
                        new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight)).TopLeft - rotated.Bounds.TopLeft;
                    // Silhouettes are shifted so that the padded box's left edge sits at x = 0 and
                    // the raw box's bottom at y = 0, which lines them up along a shared baseline
                    // for row spacing.
                    geometry.Children.Add(BoardRecessProfile.Transform(rotated, new Matrix(
                        1, 0, 0, 1, delta.X - boxes[index].Left, delta.Y - rawBoxes[index].Bottom)));
                }

                return padding[index] > 0.0 ? BoardClearanceCheck.Expand(geometry, padding[index], scale) : geometry;
            }).ToArray();
            var rowOffsets = new double[rows.Length][];
            for (var r = 0; r < rows.Length; r++)
            {
                if (!ContourRowSpacing.TryOffsets(silhouettes, rows[r], scale, watch, out rowOffsets[r], true, 750))
                    return false;
            }
            // Row height is the tallest raw box plus padding on both sides.
            var rowHeights = rows.Select(row => row.Max(i => rawBoxes[i].Height) + 2.0 * row.Max(i => padding[i])).ToArray();
            var rowWidths = rows.Select((row, r) =>
                row.Max(i => rowOffsets[r][i] + boxes[i].Width)).ToArray();
            // With frames respected, the object padding already covers part of the edge margin, so
            // it is subtracted. For example, a 3 mm frame gives max(10, 8) − 2.85 = 7.15 mm.
            var frameMargin = activeUnits.SelectMany(unit => unit).ToHashSet().Max(item =>
                respectObjectFrames
                    ? Math.Max(10.0, 5.0 + BoardClearanceCheck.ObjectFrameMm(item))
                      - (item.IgnoreObjectConflicts ? 0.0 : BoardClearanceCheck.ObjectFrameMm(item) - 0.15)
                    : Math.Max(10.0, 5.0 + BoardClearanceCheck.ObjectFrameMm(item))) * scale;
            var usableWidth = board.VorschauBreite - 2.0 * frameMargin;
            var usableHeight = board.VorschauHoehe - 2.0 * frameMargin;
            if (rowWidths.Any(width => width > usableWidth + 1e-6))
                return false;

            const double boardFrameWidth = 10.0;
            const double boardBottom = boardFrameWidth;

            var horizontalGaps = rows.SelectMany(row => row.Zip(row.Skip(1),
                (a, b) => Math.Max(0.0, boxes[b].Left - boxes[a].Right))).ToList();
            for (var r = 1; r < rows.Length; r++)
                horizontalGaps.Add(Math.Max(0.0,
                    rows[r].Min(n => boxes[n].Top) - rows[r - 1].Max(n => boxes[n].Bottom)));
            // The target gap is the average of the current gaps between neighbours in a row and
            // between rows, capped so that every row and the row stack still fit the usable area.
            var horizontalGapTarget = horizontalGaps.Count == 0 ? 0.0 : horizontalGaps.Average();
            var columnGapLimit = rows.Select((row, r) => row.Length < 2
                ? double.PositiveInfinity
                : Math.Max(0.0, (usableWidth - rowWidths[r]) / (row.Length - 1))).Min();
            var gapLimit = rows.Length > 1
                ? Math.Min(columnGapLimit, Math.Max(0.0,
                    (usableHeight - rowHeights.Sum()) / (rows.Length - 1)))
                : columnGapLimit;
            var gap = Math.Min(horizontalGapTarget, gapLimit);
            var rowStarts = rows.Select((row, r) =>
            {
                var left = row.Select((index, position) =>
                    rowOffsets[r][index] + position * gap + padding[index]).Min();
                var right = row.Select((index, position) =>
                    rowOffsets[r][index] + position * gap + padding[index] + rawBoxes[index].Width).Max();
                // Each row is centred on the full board width, measured from the first visible
                // edge to the last visible edge, excluding padding.
                return (board.VorschauBreite - (right - left)) / 2 - left;
            }).ToArray();
            var rowShapes = rows.Select((row, r) =>
            {
                var geometry = new GeometryGroup { FillRule = FillRule.Nonzero };
                for (var offsetIndex = 0; offsetIndex < row.Length; offsetIndex++)
                    geometry.Children.Add(BoardRecessProfile.Transform(silhouettes[row[offsetIndex]], new Matrix(
                        1, 0, 0, 1,
                        rowStarts[r] + rowOffsets[r][row[offsetIndex]] + offsetIndex * gap,
                        0)));
                return geometry;
            }).ToArray();
            var rowIndices = Enumerable.Range(0, rows.Length).ToArray();
            // Rows are stacked by contour rather than by box, so a shallow part of one row can
            // nest into a gap in the row above.
            if (!ContourRowSpacing.TryOffsets(rowShapes, rowIndices, scale, watch, out var vertical, false, 750))
                return false;
            var structureHeight = rowIndices.Max(r => vertical[r] + rowShapes[r].Bounds.Bottom)
                                  - rowIndices.Min(r => vertical[r] + rowShapes[r].Bounds.Top);
            if (structureHeight > usableHeight + 1e-6)
                return false;
            var verticalGap = rows.Length < 2
                ? 0.0
                : Math.Min(gap, (usableHeight - structureHeight) / (rows.Length - 1));
            // The last row sits on the bottom frame line, 10 mm up from the board edge, and
            // earlier rows are stacked upwards from it with the vertical gap.
            var baseVertical = board.VorschauHoehe - boardBottom * scale;
            var lastTop = vertical[^1];
            var baseOffset = baseVertical - lastTop - (rows.Length - 1) * verticalGap;

            var trial = new Dictionary<ObjectViewModel, Rect>();
            for (var row = 0; row < rows.Length; row++)
            {
                var rowStart = rowStarts[row];
                for (var offsetIndex = 0; offsetIndex < rows[row].Length; offsetIndex++)
                {
                    var index = rows[row][offsetIndex];
                    var delta = new Vector(
                        rowStart + rowOffsets[row][index] + offsetIndex * gap - boxes[index].Left,
                        baseOffset + vertical[row] + row * verticalGap - rawBoxes[index].Bottom);
                    foreach (var item in activeUnits[index])
                    {
                        var bounds = proposed.GetValueOrDefault(
                            item,
                            new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight));
                        bounds.Offset(delta);
                        trial[item] = bounds;
                    }
                }
            }

            // The plain collision check uses no extra margin; the frame check grows each object by
            // its frame less 0.15 mm and is skipped for objects that ignore conflicts.
            var collision = new ArrangementContourCollision(scale,
                item => trial.GetValueOrDefault(item, proposed.GetValueOrDefault(item,
                    new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight))),
                item => angles?.GetValueOrDefault(item, item.Rotation) ?? item.Rotation,
                null);
            var frameCollision = respectObjectFrames
                ? new ArrangementContourCollision(scale,
                    item => trial.GetValueOrDefault(item, proposed.GetValueOrDefault(item,
                        new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight))),
                    item => angles?.GetValueOrDefault(item, item.Rotation) ?? item.Rotation,
                    item => item.IgnoreObjectConflicts
                        ? 0.0 : Math.Max(0.0, BoardClearanceCheck.ObjectFrameMm(item) - 0.15) * scale)
                : null;
            var repairs = new HashSet<int>();
            foreach (var (item, bounds) in trial)
            {
                bool Collides(ObjectViewModel other) => collision.Overlaps(item, other)
                    || (!item.IgnoreObjectConflicts && !other.IgnoreObjectConflicts
                        && (frameCollision?.Overlaps(item, other) ?? false));
                // With frames respected, each object needs at least 10 mm, or 5 mm plus its own
                // frame, to the board edge and clip.
                var frame = respectObjectFrames
                    ? Math.Max(10.0, 5.0 + BoardClearanceCheck.ObjectFrameMm(item)) * scale
                    : frameMargin;
                var targetBounds = bounds;
                targetBounds.Inflate(frame, frame);
                var boardBounds = new Rect(0, 0, board.VorschauBreite, board.VorschauHoehe);
                // Any object outside the board with its frame margin, outside the preview clip, or
                // touching a label ends the attempt.
                if (!boardBounds.Contains(targetBounds))
                    return false;
                if (board.BoardPreviewClip is { } allowed
                    && !allowed.FillContains(BoardClearanceCheck.Expand(collision.GeometryOf(item), frame, scale),
                        0.005 * scale, ToleranceType.Absolute))
                    return false;
                if (board.Labels.Any(label => Overlaps(bounds, new Rect(label.Left, label.Top, label.Width, label.Height))))
                    return false;
                // Tools left in place because they are linked to a finger recess belong to no
                // unit, so an overlap with one cannot be repaired by a later pass.
                if (board.Objekte.Any(other => !other.IsFingerRecess && !other.IsThroughCut && !Linked(item, other)
                        && !units.Any(unit => unit.Contains(other)) && Collides(other)))
                    return false;

                for (var i = 0; i < units.Count; i++)
                {
                    if (units[i].Contains(item))
                        continue;
                    var overlap = units[i].Any(Collides);
                    if (!overlap)
                        continue;
                    // A collision with a unit that is already being arranged cannot be repaired by
                    // another pass; one with a fixed unit pulls that unit in for the next pass.
                    if (changed.Contains(i))
                        return false;
                    repairs.Add(i);
                }
            }
            if (repairs.Count > 0)
            {
                changed.UnionWith(repairs);
            }
            else
            {
                // proposed is written only on success, so a failed attempt leaves the caller's
                // rectangles unchanged.
                foreach (var (item, bounds) in trial)
                    proposed[item] = bounds;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Objects are linked if they share a non-null touch group or a non-null cut group.
    /// </summary>
    private static bool Linked(ObjectViewModel a, ObjectViewModel b) =>
        a.TouchGroup is { } touchGroup && b.TouchGroup == touchGroup
        || a.CutGroup is { } cutGroup && b.CutGroup == cutGroup;

    /// <summary>
    /// Rectangles that only touch, or overlap by 1e-6 or less, do not count as overlapping.
    /// </summary>
    private static bool Overlaps(Rect a, Rect b) =>
        Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left) > 1e-6
        && Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) > 1e-6;
}
