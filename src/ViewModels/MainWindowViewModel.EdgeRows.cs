using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner.ViewModels;

// Kept out of the build: neither method has a caller, and both use members that no file of the
// project declares (ObjectViewModel.AlignWithAbove and MarginMm, BoardViewModel.FreeAlignmentBounds
// and ObjectMillingFrame, FreeMoveMarks, LineAndGapFit, IndividualPlanTouchesBoard, ...).
public sealed partial class MainWindowViewModel
{
    internal string AlignExportedEdgeRows(BoardViewModel board, ObjectViewModel[][] groups,
        Dictionary<ObjectViewModel, Rect> proposed, double gapX = 0, double gapY = 0,
        bool centerOut = false, Action? onBlocked = null, IReadOnlySet<ObjectViewModel>? individualUpperItems = null)
    {
        string result = AlignExportedBottomRow(board, groups, proposed, gapX, gapY);
        double scale = board.VorschauSkalierung;
        // Only the first non-through-cut source for each session and object pair is used.
        var sources = _photoObjectSources.Values.Where(source => !source.ThroughCut)
            .GroupBy(source => (source.SessionId, source.ObjectId)).ToDictionary(group => group.Key, group => group.First());
        var reference = new Dictionary<ObjectViewModel, Rect>();
        foreach (var item in board.Objekte)
        {
            if (item.IsFingerRecess || item.IsThroughCut || item.PhotoOrigin is not { } origin
                || !sources.TryGetValue(origin, out var source)) continue;
            Rect bounds;
            if (source.ExportLeftMm is { } left && source.ExportRightMm is { } right
                && source.ExportBottomMm is { } bottom)
            {
                // Example: left 10 mm, right 40 mm, bottom 100 mm at scale 2 gives x 20 and width
                // 60. The rectangle ends at 200 and extends upward by the display height.
                bounds = new(left * scale, bottom * scale - item.DisplayHeight, Math.Max(0, right - left) * scale,
                    item.DisplayHeight);
            }
            else
            {
                bounds = ProjectStorage.RestoreObject(source.Source).FotoKontur.Bounds;
                // Without MmPerPixel, one pixel is treated as one millimetre before the preview
                // scale is applied.
                bounds.Scale((source.Source.MmPerPixel ?? 1) * scale, (source.Source.MmPerPixel ?? 1) * scale);
            }
            // Objects with empty reference bounds do not take part in the reference extremes.
            if (!bounds.IsEmpty) reference[item] = bounds;
        }
        var rows = groups.Where(group => group.All(item => item.AlignWithAbove)).ToArray();
        // Without rows marked to align, only the spacing is equalized, and no reference is passed.
        if (rows.Length == 0) return result + EqualizeAlignedRowSpacing(board, groups, proposed, gapX, gapY, null,
            centerOut, onBlocked, individualUpperItems);

        var originals = rows.ToDictionary(group => group, board.FreeAlignmentBounds);
        var margins = board.Objekte.ToDictionary(item => item, item => item.MarginMm * scale);
        var frames = board.Objekte.ToDictionary(item => item, item => DisplayFrameMargin(board, item) * scale);
        var boardArea = new Rect(0, 0, board.VorschauBreite, board.VorschauHoehe);
        var fixedBounds = board.Objekte.ToDictionary(item => item,
            item => new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight));
        // These extremes are taken over all reference bounds, not only over the rows.
        double leftmost = reference.Values.Min(bounds => bounds.Left), rightmost = reference.Values.Max(bounds => bounds.Right);
        double middle = (leftmost + rightmost) / 2, lowest = reference.Values.Max(bounds => bounds.Bottom);
        var moved = new HashSet<ObjectViewModel>();
        bool blocked = false;
        if (centerOut)
        {
            var interpolationItems = rows.SelectMany(group => group).ToArray();
            var interpolationBounds = interpolationItems.Select(item => fixedBounds[item]).Aggregate(Rect.Union);
            // Center-out mode shifts all aligned rows horizontally so their common bounds sit on
            // the board centre, and skips the edge passes below.
            FreeMoveMarks(interpolationItems, new Vector(boardArea.Width / 2 - HorizontalCenter(interpolationBounds),
                0));
        }

        foreach (bool fromLeft in centerOut ? Array.Empty<bool>() : [true, false])
        {
            // A row counts as a middle row when its reference centre equals the common middle
            // within 1e-6.
            var middleRows = rows.Where(group => reference.ContainsKey(group[0]) && Math.Abs(reference[group[0]].Left
                + reference[group[0]].Right - 2 * middle) <= 0.000001)
                .OrderBy(group => Math.Min(originals[group].Left, boardArea.Width - originals[group].Right)).ToArray();
            var settled = new HashSet<ObjectViewModel>();
            foreach (var group in middleRows)
            {
                var bounds = FreeAlignmentBoundsWithVorberufMarks(group);
                var original = originals[group];
                var context = board.Objekte.Where(item => !group.Contains(item) && !settled.Contains(item)).ToArray();
                // A row is pushed against the outermost of the other, not yet settled objects,
                // including margins. With no such objects, it snaps to the frame only if its
                // reference lies within 30 mm of the outer extreme.
                double? candidate = context.Length > 0
                    ? fromLeft ? context.Max(item => item.DisplayX + item.DisplayWidth + margins[item])
                        : context.Min(item => item.DisplayX - margins[item]) - bounds.Width
                    : (fromLeft ? original.Left - leftmost <= 30 * scale + 0.000001
                        : rightmost - original.Right <= 30 * scale + 0.000001)
                        ? fromLeft ? group.Max(DisplayFrameineLeft)
                            : boardArea.Right - group.Max(item => DisplayFrameineRight(item)) - bounds.Width
                    : null;
                if (candidate is { } target) FreeMoveMarks(group, new Vector(target - bounds.Left, 0));
                foreach (var item in group) settled.Add(item);
            }
        }

        var upperItems = new HashSet<ObjectViewModel>(board.Objekte.Where(item => !rows.Any(row => row.Contains(item))));
        // Rows are handled from the lowest bottom edge upward.
        var remainingRows = rows.OrderByDescending(group => originals[group].Bottom).ToList();
        while (remainingRows.Count > 0)
        {
            var first = remainingRows[0];
            var firstOriginal = originals[first];
            // When any item is an individual upper item, its group forms a row alone. Otherwise
            // all groups reaching down to the first group's top are merged into one row.
            var row = first.Any(individualUpperItems is null
                ? alignmentItem => alignmentItem.AlignWithAbove
                : individualUpperItems.Contains)
                ? new[] { first } : remainingRows.Where(group =>
                    originals[group].Bottom >= firstOriginal.Top - 0.000001).ToArray();
            foreach (var group in row) remainingRows.Remove(group);
            var rowItems = row.SelectMany(group => group).ToArray();
            if (rowItems.All(item => item.AlignWithAbove) && upperItems.Count > 0)
            {
                // Targets are upper objects that overlap any row member horizontally.
                var targets = upperItems.Where(item => rowItems.Any(member =>
                    item.DisplayX < member.DisplayX + member.DisplayWidth
                    && member.DisplayX < item.DisplayX + item.DisplayWidth)).ToArray();
                if (targets.Length > 0)
                {
                    double targetBottom = targets.Min(item => item.DisplayY + item.DisplayHeight);
                    var shifts = row.SelectMany(group =>
                        alignedRowShifts(reference[group[0]], targetBottom)).ToDictionary(entry => entry.Item1, entry => entry.Item2);
                    MoveItemsUnmergeablePreservingSeam(rowItems, item => shifts[item]);
                }
            }
            // Processed items become upper objects for the rows handled after them.
            foreach (var item in rowItems) upperItems.Add(item);
        }
        result += EqualizeAlignedRowSpacing(board, groups, proposed, gapX, gapY, reference, centerOut,
            onBlocked, individualUpperItems);
        if (blocked)
        {
            onBlocked?.Invoke();
        }
        return result + (moved.Count > 0 ? $" {moved.Count} Objekt(e) mit Mindestabstand von unten sowie links/rechts angeschlossen." : "")
            + (blocked ? " Einzelne Anschlüsse sind wegen Rand-, Objekt- oder Beschriftungsabständen nicht ausführbar." : "");
    }

    private static string EqualizeAlignedRowSpacing(BoardViewModel board, ObjectViewModel[][] groups,
        Dictionary<ObjectViewModel, Rect> proposed, double gapX, double gapY,
        IReadOnlyDictionary<ObjectViewModel, Rect>? originalBounds = null, bool centerOnBoard = false,
        Action? onBlocked = null, IReadOnlySet<ObjectViewModel>? individualUpperItems = null)
    {
        var scale = board.VorschauSkalierung;
        var entries = groups.Where(group => group.Length >= 2)
            .Select(group => (Items: group, Bounds: Rect.Union(proposed[group[0]], proposed[group[^1]]))).ToArray();
        var candidates = new List<(
            int[] Series,
            bool Horizontal,
            bool Inverted,
            double Uniformity
        )>();
        foreach (var mode in new[] { 0, 1, 2 })
        {
            var remaining = Enumerable.Range(0, entries.Length).OrderBy(i => mode switch
            {
                0 => entries[i].Bounds.Top,
                1 => entries[i].Bounds.Right,
                _ => entries[i].Bounds.Left
            }).ToList();
            while (remaining.Count > 0)
            {
                var anchor = EntryAnchor(entries[remaining[0]].Bounds, mode);
                var union = entries[remaining[0]].Items.Select(viewModel => proposed[viewModel])
                    .Aggregate(Rect.Union);
                var upright = union.Height >= union.Width;
                var series = remaining.Where(index =>
                {
                    // In modes 1 and 2, an entry whose items are all individually placed upper
                    // items is joined only while the anchor union is not upright; any other entry
                    // is joined in mode 0, or in modes 1 and 2 only while the anchor union is
                    // upright.
                    return mode > 0 && individualUpperItems != null && entries[index].Items.All(individualUpperItems.Contains)
                        ? individualUpperItems.Contains(entries[index].Items[mode == 1 ? ^1 : 0])
                            == !upright
                        : mode == 0 || upright;
                }).ToArray();
                // The series and the anchor entry leave the pool, even when the series is
                // dropped, so the while loop always shrinks and ends.
                remaining.RemoveAll(series.Append(remaining[0]).ToHashSet().Contains);
                if (series.Length < 2) continue;
                if (centerOnBoard && mode > 0 && individualUpperItems != null && series.Any(index => entries[index].Items.Any(
                        individualUpperItems.Contains))) continue;
                var seriesBounds = series.Select(index => proposed[entries[index].Items[0]]).Aggregate(Rect.Union);
                // Mode 1 keeps only series centred left of the board middle, and mode 2 only those
                // centred right of it, so one column is not taken from both sides.
                if (mode > 0 && seriesBounds.Left + seriesBounds.Width / 2 >= board.VorschauBreite / 2 !=
                    (mode == 2)) continue;
                var spread = mode switch
                {
                    0 => series.Max(i => proposed[entries[i].Items[0]].Top)
                        - series.Min(i => proposed[entries[i].Items[0]].Top),
                    1 => series.Max(i => proposed[entries[i].Items[^1]].Right)
                        - series.Min(i => proposed[entries[i].Items[^1]].Right),
                    _ => series.Max(i => proposed[entries[i].Items[0]].Left)
                        - series.Min(i => proposed[entries[i].Items[0]].Left)
                };
                var movement = series.Max(i => EntryAnchor(entries[i].Bounds, mode)) - anchor;
                // A series is kept only when its items are spread wider than the anchor range. The
                // small tolerance keeps rounding noise from counting as a real spread.
                if (spread <= movement + 0.000001) continue;
                // Uniformity is movement over spread, with the divisor at least 1 so a tiny spread
                // cannot blow the ratio up; lower values sort first.
                candidates.Add((series, mode == 0, mode == 2, movement / Math.Max(1, spread)));
            }
        }

        var assigned = new HashSet<int>();
        var applied = 0;
        var blocked = 0;
        var boardArea = new Rect(0, 0, board.VorschauBreite, board.VorschauHoehe);
        var material = board.BoardPreviewClip;
        var frames = board.Objekte.ToDictionary(item => item, BoardClearanceCheck.ObjectFrameMm);
        // Longer series go first, then the more uniform ones, then rows before columns, so an
        // entry is claimed by the strongest series that contains it.
        foreach (var series in candidates.OrderByDescending(candidate => candidate.Series.Length)
            .ThenBy(candidate => candidate.Uniformity).ThenByDescending(candidate => candidate.Horizontal))
        {
            // Entries already placed by an earlier series are skipped, and a series left with
            // fewer than two free entries is dropped.
            var ordered = series.Series.Where(i => !assigned.Contains(i))
                .OrderBy(i => series.Horizontal ? entries[i].Bounds.Left : entries[i].Bounds.Top).ToArray();
            if (ordered.Length < 2) continue;
            var group = ordered.Select(i => entries[i]).ToArray();
            var horizontal = series.Horizontal;
            var start = horizontal ? group.Min(e => e.Bounds.Left) : group.Min(e => e.Bounds.Top);
            var end = horizontal ? group.Max(e => e.Bounds.Right) : group.Max(e => e.Bounds.Bottom);
            var sum = group.Sum(e => horizontal ? e.Bounds.Width : e.Bounds.Height);
            // The gap is at least the configured gap, converted to preview units, and at least the
            // widest gap already present. For example, gaps of 3 and 5 with gapX 4 at scale 2 give 8.
            var gap = Math.Max((horizontal ? gapX : gapY) * scale, group.Zip(group.Skip(1), (a, b) =>
                Math.Max(b.Bounds.Left - a.Bounds.Right, b.Bounds.Top - a.Bounds.Bottom)).Max());
            // The even share of the free span, for example (100 - 70) / 3 = 10 for four entries,
            // never goes below the gap.
            var maximum = Math.Max(gap, (end - start - sum) / (group.Length - 1));
            if (centerOnBoard && horizontal)
            {
                // When centring on the board, a margin as wide as the widest item is kept at both
                // board edges.
                var safety = group.SelectMany(g => g.Items)
                    .Max(viewModel => originalBounds?[viewModel].Width ?? viewModel.Breite) * scale;
                var boundedGap = (board.VorschauBreite - 2 * safety - sum) / (group.Length - 1);
                // If the margins leave less than the required gap, the row is counted as blocked
                // and left where it is.
                if (boundedGap < gap - 0.000001)
                {
                    blocked++;
                    continue;
                }
                maximum = Math.Min(maximum, boundedGap);
            }
            // The spaced run is centred on the span the group occupied before.
            var anchor = (start + end) / 2 - (sum + maximum * (group.Length - 1)) / 2;
            var lowest = horizontal ? group.Max(g => g.Bounds.Bottom) : series.Inverted
                ? group.Max(g => g.Bounds.Right) : group.Min(g => g.Bounds.Left);
            var highest = horizontal ? group.Min(g => g.Bounds.Bottom) : series.Inverted
                ? group.Min(g => g.Bounds.Right) : group.Max(g => g.Bounds.Left);
            var boardLowest = entries.Max(entry => entry.Bounds.Bottom);
            var bottomRow = ordered.All(index => entries[index].Bounds.Bottom >= boardLowest - 0.000001);
            // Only a row that lies entirely on the lowest line is centred on the board width;
            // other rows keep their own centre.
            var origin = centerOnBoard && horizontal && bottomRow
                ? board.VorschauBreite / 2 - (sum + maximum * (group.Length - 1)) / 2
                : anchor;
            Dictionary<ObjectViewModel, Rect>? trial = null;
            // The bottom edge (or side edge for columns) is tried first, then the midpoint, then
            // the opposite edge. Distinct avoids repeating the check when these lines coincide.
            foreach (var line in new[] { lowest, (lowest + highest) / 2, highest }.Distinct())
            {
                trial = new Dictionary<ObjectViewModel, Rect>(proposed);
                var position = origin;
                // The projection is lazy and advances position as it runs, so offsets are worked
                // out in group order at enumeration time, and the reordering below only changes
                // the order they are written in.
                var pairs = group.Select(entry =>
                {
                    var offset = horizontal
                        ? new Vector(position - entry.Bounds.Left, line - entry.Bounds.Bottom)
                        : new Vector(series.Inverted ? line - entry.Bounds.Right : line - entry.Bounds.Left,
                            position - entry.Bounds.Top);
                    position += (horizontal ? entry.Bounds.Width : entry.Bounds.Height) + maximum;
                    return (Group: entry, offset);
                });
                if (centerOnBoard) pairs = pairs.OrderBy(pair => proposed[pair.Group.Items[0]].Left);
                foreach (var pair in pairs)
                    foreach (var viewModel in pair.Group.Items)
                    {
                        var moved = proposed[viewModel];
                        moved.Offset(pair.Item2);
                        trial[viewModel] = moved;
                    }
                // A trial line is accepted only when every entry keeps its clearances, stays
                // inside the material and the board, and its milling plan still touches the board.
                if (group.All(entry =>
                    {
                        var bounds = trial[entry.Items[0]];
                        return LineAndGapFit(board, frames, entries, trial, trial, entry.Items, 0, 0, 0,
                            out var _, out var insideMaterial, out var insideBoard)
                            && insideMaterial && insideBoard && IndividualPlanTouchesBoard(
                                board.ObjectMillingFrame(entry.Items[0]).Map(bounds), bounds,
                                entry.Items[0], material, boardArea);
                    })) break;
                trial = null;
            }
            if (trial is null) blocked++;
            else
            {
                // The moves are written to proposed only after a trial passes, so a blocked series
                // leaves its items unchanged.
                foreach (var viewModel in group.SelectMany(g => g.Items)) proposed[viewModel] = trial[viewModel];
                assigned.UnionWith(ordered);
                applied++;
            }
        }
        if (blocked > 0) onBlocked?.Invoke();
        return (applied > 0
            ? $" {applied} erkannte Reihe(n)/Spalte(n) unten-, links- oder rechtsbündig mit gleichmäßigen Zwischenabständen ausgerichtet."
            : "") + (blocked > 0
            ? " Gleichmäßige Reihenabstände sind teilweise durch Platz-/Abstandskonflikte begrenzt." : "");
    }
}
