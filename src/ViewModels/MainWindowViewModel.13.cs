using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.IO;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using Path = System.IO.Path;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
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
                    // In modes 1 and 2, a series whose entries are all individually placed upper
                    // items is joined only when its mirror entry's upright state matches; any
                    // other entry is joined in mode 0, or in modes 1 and 2 only while the anchor
                    // union is upright.
                    return mode > 0 && entries[index].Items.All(individualUpperItems!.Contains)
                        ? individualUpperItems!.Contains(entries[entries[index].Items.Length - 1 - mode].Items[0])
                            == !upright
                        : mode == 0 || upright;
                }).ToArray();
                // Every index tested in this pass leaves the pool, even when the series is
                // dropped, so the while loop always shrinks and ends.
                remaining.RemoveAll(series.ToHashSet().Contains);
                if (series.Length < 2) continue;
                if (centerOnBoard && mode > 0 && series.Any(index => entries[index].Items.Any(
                        individualUpperItems!.Contains))) continue;
                var rows = series.Select(index => proposed[entries[index].Items[0]]).Aggregate(Rect.Union);
                // Mode 1 keeps only series centred left of the board middle, and mode 2 only those
                // centred right of it, so one column is not taken from both sides.
                if (mode > 0 && rows.Left + rows.Width / 2 >= board.VorschauBreite / 2 !=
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
            // The gap is at least the configured gap and at least the widest gap already present,
            // converted to preview units. For example, gaps of 3 and 5 with gapX 4 at scale 2 give
            // 10.
            var gap = Math.Max(horizontal ? gapX : gapY, group.Zip(group.Skip(1), (a, b) =>
                Math.Max(b.Bounds.Left - a.Bounds.Right, b.Bounds.Top - a.Bounds.Bottom)).Max()) * scale;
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

    private HashSet<Guid> BoardPhotoSessions(BoardViewModel board)
    {
        // Sessions referenced only by undo or redo states are included, so stepping through
        // history can still reach their photo data.
        IEnumerable<(Guid Id, int Opacity)> sessions = board.Objekte.Select(item => item.PhotoOrigin)
            .OfType<(Guid, int)>();
        if (_layoutHistory.TryGetValue(board, out var history))
            sessions = sessions.Concat(history.Undo.Concat(history.Redo)
                .SelectMany(state => state.Items).Select(entry => entry.Item.PhotoOrigin).OfType<(Guid, int)>());
        return sessions.Select(origin => origin.Id).ToHashSet();
    }

    private Vector OriginalPhotoBoardOffset(Guid session)
    {
        // A saved session can exist before its bitmap has been decoded; retain its absolute
        // placement and let the normal editor lifecycle establish the editable-frame offset.
        var source = _photoObjectSources.Values.FirstOrDefault(source => source.SessionId == session
            && source.ExportLeftMm.HasValue && source.ExportBottomMm.HasValue);
        if (source is null) return default;
        var bounds = ProjectStorage.RestoreObject(source.Source).FotoKontur.Bounds;
        // When no scale is stored, one pixel counts as one millimetre.
        var scale = source.Source.MmPerPixel ?? 1d;
        var offset = new Vector(source.ExportLeftMm.Value - bounds.Left * scale,
            source.ExportBottomMm.Value - bounds.Bottom * scale);
        // A non-finite offset from bad bounds or scale falls back to no offset rather than moving
        // the object.
        return double.IsFinite(offset.X) && double.IsFinite(offset.Y) ? offset : default;
    }

    /// <summary>
    /// Sending is blocked while an operation is busy, during a drag, or while geometry updates are
    /// pending, so the board checked is never a half-updated one.
    /// </summary>
    public bool IsBoardReadyToSend => IsEditorAvailable && !OperationActivity.Current.IsBusy
        && SelectedBoard is { IsObjectDragActive: false } board && !_geometryUpdates.Contains(board)
        && CustomerDetails is { } customer
        && !string.IsNullOrWhiteSpace(ProjectName) && !string.IsNullOrWhiteSpace(customer.Company)
        && !string.IsNullOrWhiteSpace(customer.CompanyAddress) && !string.IsNullOrWhiteSpace(customer.Contact)
        && EmailAddressValidation.IsPlausible(customer.Email) && !customer.MissingRequiredVatId
        && (board.Objekte.Count > 0 || board.Labels.Count > 0 || board.DrawingLines.Count > 0
            || board.BoardContours.Count > 0) && !board.Objekte.Any(item => item.HasMillingDepthConflict
            || item.Polygone.Any(polygon => !polygon.IsIsland && (item.WithEffectiveDepth(polygon).DepthMm <= 0
                || item.WithEffectiveDepth(polygon).DepthMm
                    > (polygon.IsThroughCut ? board.MattenHoehe : board.MaximumDepth))))
        && (board.ExportConflictsAccepted || !board.Objekte.Any(item => item.HasExportClearanceConflict
            || item.HasPlacementClearanceConflict));
    internal bool HasPendingPhotoRecovery => _photoToRecover?.ObjectEditor == true;

    // The persisted recovery file must correspond to a revision already materialized in the
    // main document. Edits made while a save is in progress simply keep recovery dirty.
    private async Task SaveRecoverySnapshot()
    {
        if (_choosingRecovery || HasPendingPhotoRecovery || _recoveryCompleted) return;
        while (_recoveryWrite is { IsCompleted: false } write) await write;
        // The revision is read before capture; edits made during the write leave _editRevision
        // ahead, so recovery stays pending and the timer saves again.
        var revision = _editRevision;
        if (_recoveryCompleted || SelectedBoard is not { } board) return;
        var directory = GetBoardDirectory(board, true);
        var path = Path.Combine(directory, "Sicherung.boardit");
        // An unchanged revision is skipped only while the file still exists, so a deleted snapshot
        // is written again.
        if (revision == _recoverySavedRevision && File.Exists(path)) return;
        var state = ProjectStorage.Capture(this, false);
        await (_recoveryWrite = Task.Run(() => BoardBackupStorage.SaveProject(directory, state)));
        _recoverySavedRevision = revision;
        _recoveryPending = _editRevision != revision;
        if (_recoveryPending && !_recoveryTimer.IsEnabled) _recoveryTimer.Start();
    }

    private async Task SavePhotoRecovery(BoardViewModel board, string photoPath, bool objectEditor)
    {
        if (_choosingRecovery || HasPendingPhotoRecovery || _recoveryCompleted) return;
        // The project snapshot is saved before the photo session is remembered, so the session
        // never points at a board state newer than the saved one.
        await SaveRecoverySnapshot();
        await Task.Run(() => SessionRecoveryStore.Remember(photoPath, board.WorkspaceId, objectEditor));
    }
}
