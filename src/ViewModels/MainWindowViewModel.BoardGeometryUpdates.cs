using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    public bool IsEditorAvailable => !_exporting && !_savingBoardInterim;

    private void ScheduleBoardGeometryUpdate(BoardViewModel board)
    {
        // Edits drop markers left by a previous export, but not during an export, because the
        // export itself sets these markers.
        if (!_exporting && board.ExportConflictLocations.Count > 0) board.SetExportConflictLocations([]);
        // Generated measure badges depend on the old geometry, so they are reset together with the
        // cached profiles.
        board.ResetGeneratedMeasureBadges();
        // Removing the board from the current-profile set forces UpdateBoardProfiles to
        // recalculate it.
        _currentBoardProfiles.Remove(board);
        // Readiness depends on the pending set, so it is only announced when the board has just
        // become pending and is the one shown.
        if (_geometryUpdates.Add(board) && board == SelectedBoard) OnPropertyChanged(nameof(IsBoardReadyToSend));
        // During a drag the timer is not restarted; CompleteBoardObjectDrag reschedules the board
        // once the drag ends.
        if (board.IsObjectDragActive) return;
        // Stop followed by Start restarts the interval, so a burst of edits causes one refresh
        // after the last edit.
        _boardGeometryTimer.Stop();
        _boardGeometryTimer.Start();
    }

    private void RefreshPendingBoardGeometry()
    {
        _boardGeometryTimer.Stop();
        if (_exporting) return;
        // The set is copied first because the loop adds boards back to it.
        BoardViewModel[] updates = [.. _geometryUpdates];
        _geometryUpdates.Clear();
        foreach (BoardViewModel board in updates)
        {
            // Closed boards are dropped, and boards whose profiles are still current need no work.
            if (!Boards.Contains(board) || _currentBoardProfiles.Contains(board)) continue;
            // Boards that are not selected, or are still being dragged, stay pending until they
            // are shown and idle.
            if (board != SelectedBoard) _geometryUpdates.Add(board);
            else if (board.IsObjectDragActive) _geometryUpdates.Add(board);
            else
            {
                UpdateBoardProfiles(board, false);
                // Clearance is checked again only after a size change, when conflicts are already
                // cached, or when a step import is involved.
                if (!_sizeChangedBoards.Remove(board) && !_clearanceConflicts.ContainsKey(board)
                    && !board.Objekte.Any(item => item.Polygone.Any(polygon => polygon.IsStepImport))) continue;
                CheckBoardClearance(board, selectedOnly: true);
            }
        }
        // The timer runs again only if the selected board is still pending and not being dragged.
        if (SelectedBoard is { } selected && !selected.IsObjectDragActive && _geometryUpdates.Contains(selected)) _boardGeometryTimer.Start();
        OnPropertyChanged(nameof(IsBoardReadyToSend));
    }

    internal void CompleteBoardObjectDrag(BoardViewModel board)
    {
        // Only a board whose update waited for the drag is rescheduled.
        if (_geometryUpdates.Contains(board)) ScheduleBoardGeometryUpdate(board);
    }

    private void UpdateBoardProfiles(BoardViewModel board, bool forExport)
    {
        if (_currentBoardProfiles.Contains(board)) return;
        // The board is marked current only if every object succeeded, so any failure is retried on
        // the next update.
        if (CalculateBoardProfiles(board, forExport, message => Status = message)) _currentBoardProfiles.Add(board);
    }

    private static bool CalculateBoardProfiles(BoardViewModel board, bool forExport, Action<string>? report = null)
    {
        using var _ = OperationActivity.Current.Begin($"Objektkonturen aktualisieren …");
        bool calculated = true;
        var others = board.Objekte.Where(item => !item.IsFingerRecess && !item.IsThroughCut).ToArray();
        var recesses = board.Objekte.Where(item => item.IsFingerRecess).ToArray();
        // Export always builds the overlap profile. A preview builds it only when a cut part comes
        // from a step import; otherwise it stays null.
        var overlaps = !forExport && !others.Any(IsSeparatedStep) ? null : new BoardOverlapProfile(board, others, recesses);
        foreach (var item in board.Objekte)
        {
            try
            {
                // Export uses the full edge-recess profile, while the preview uses the lighter
                // preview profile.
                var metadataProfile = forExport ? BoardEdgeRecessProfile.Create(board, item) : PreviewEdgeProfiles.Create(board, item);
                bool importedOverhang = metadataProfile == null && BoardEdgeRecessProfile.IsImportedOverhang(board, item);
                if (item.IsFingerRecess)
                {
                    // For an export with overlaps, the recess depth comes from the overlap
                    // profile; in every other case the automatic depth is computed against the
                    // other objects.
                    item.SetAutomaticRecessDepth(forExport && overlaps != null
                        ? overlaps.RecessDepth(item) : BoardRecessProfile.AutomaticDepthMm(board, item, others));
                    var profile = forExport && overlaps != null ? overlaps.CreateRecess(item, metadataProfile)
                        : metadataProfile;
                    item.SetBoardProfile(profile, board.VorschauSkalierung, metadataProfile != null || importedOverhang);
                    continue;
                }
                // Through cuts, imported overhangs, boards without an overlap profile and
                // non-separated preview objects keep the metadata profile unchanged.
                bool metadataStep = item.IsThroughCut || importedOverhang || overlaps == null
                    || !forExport && !IsSeparatedStep(item);
                item.SetBoardProfile(metadataStep ? metadataProfile : overlaps!.Create(item, metadataProfile),
                    board.VorschauSkalierung, metadataProfile != null || importedOverhang);
            }
            catch (Exception error) when (error is ArgumentException or COMException { HResult: -2003304444 })
            {
                string message = $"Die Konturerweiterung von „{item.Name}“ auf „{board.Name}“ konnte nicht berechnet werden.";
                // A failure aborts the export. In the preview it only clears this object's profile
                // and the loop continues.
                if (forExport) throw new InvalidDataException(message, error);
                calculated = false;
                item.SetAutomaticRecessDepth(null);
                item.SetBoardProfile(null, board.VorschauSkalierung, false);
                report?.Invoke(message);
                System.Diagnostics.Trace.TraceWarning("{0} {1}", message, error.Message);
            }
        }
        // This runs after the loop, because conflicts read the effective depths set above.
        UpdateMillingDepthConflicts(board);
        board.UpdateDepthLabels();
        return calculated;

        bool IsSeparatedStep(ObjectViewModel item) => item.Polygone.Any(polygon =>
            polygon.IsStepImport && polygon.IsCutPart);
    }

    private static void UpdateMillingDepthConflicts(BoardViewModel board)
    {
        foreach (var item in board.Objekte)
        {
            // Islands and through cuts are not milled pockets, so their depth is never checked
            // against the maximum.
            item.HasMillingDepthConflict = item.Polygone.Any(polygon => !polygon.IsIsland
                && !polygon.IsThroughCut && item.WithEffectiveDepth(polygon).DepthMm > board.MaximumDepth);
        }
    }

    internal int RefreshArrangementClearance(BoardViewModel board)
    {
        UpdateBoardProfiles(board, false);
        return CheckBoardClearance(board, selectedOnly: true).Conflicts.Count;
    }

    private BoardClearanceCheck.Result CheckBoardClearance(
        BoardViewModel board, bool? forDxf = null, bool selectedOnly = false)
    {
        // With monitoring off, an empty result is returned unless a DXF check is explicitly
        // requested. Cached conflicts are left untouched in that case.
        if (!DistanceMonitoringEnabled && forDxf != true)
        {
            return new(Geometry.Empty, false, [], []);
        }
        _clearanceConflicts.TryGetValue(board, out var cache);
        var check = cache.Check ?? new BoardClearanceCheck();
        HashSet<ObjectViewModel>? selected = selectedOnly ? [.. board.Objekte.Where(item => item.IsSelected)] : null;
        // When selectedOnly is set but nothing is selected, the result has no conflicts and only
        // the board frame. Any cached markers are then cleared below.
        var result = selected?.Count == 0
            ? new BoardClearanceCheck.Result(check.DisplayBoardFrame(board), false, [], [])
            : check.Check(board, selected);
        if (cache.Conflicts != null)
        {
            // Objects that no longer conflict lose their marker.
            foreach (var item in cache.Conflicts.Except(result.Conflicts)) item.SetClearanceConflict(false);
        }
        // Without an explicit DXF flag, the dimming state of the previous check is kept.
        bool dimming = forDxf ?? cache.Dimming;
        foreach (var item in result.Conflicts) item.SetClearanceConflict(true, dimming);
        // With no conflicts the cache entry is removed, so the next check starts with a new
        // BoardClearanceCheck.
        if (result.Conflicts.Count == 0) _clearanceConflicts.Remove(board);
        else _clearanceConflicts[board] = (check, result.Conflicts, dimming);
        return result;
    }

    private void RemoveExportConflictsForClosedBoards()
    {
        // All per-board state is released once a board is no longer open.
        _currentBoardProfiles.RemoveWhere(board => !Boards.Contains(board));
        _geometryUpdates.RemoveWhere(board => !Boards.Contains(board));
        _sizeChangedBoards.RemoveWhere(board => !Boards.Contains(board));
        if (_geometryUpdates.Count == 0) _boardGeometryTimer.Stop();
        foreach (var board in _clearanceConflicts.Keys.Where(board => !Boards.Contains(board)).ToArray())
        {
            // Markers are cleared before the entry is removed, so no object keeps a stale conflict
            // flag.
            foreach (var item in _clearanceConflicts[board].Conflicts) item.SetClearanceConflict(false);
            _clearanceConflicts.Remove(board);
        }
    }
}
