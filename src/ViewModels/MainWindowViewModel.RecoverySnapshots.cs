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

    /// <summary>
    /// At start, after a session that did not end cleanly, offers the backups found and restores
    /// the chosen one: a project backup replaces the start project; a photo edit becomes the
    /// pending photo recovery that RestorePhotoRecovery opens once the editor is shown. Starting
    /// without restoring keeps every backup.
    /// </summary>
    internal async Task RestoreRecovery()
    {
        var pending = await Task.Run(SessionRecoveryStore.ReadPending);
        // A clean end leaves neither a pending session nor a recovery snapshot.
        if (pending is null && !File.Exists(ProjectStorage.RecoveryPath)) return;
        // No recovery snapshot is written while the choice is open, so no backup is overwritten.
        _choosingRecovery = true;
        try
        {
            var candidates = await Task.Run(() => RecoveryCatalog.Find(pending));
            if (candidates.Length == 0) return;
            var picker = new RecoverySelectionWindow(candidates);
            if (picker.ShowDialog() != true || picker.Selected is not { } chosen)
            {
                Status = "Ohne Wiederherstellung gestartet. Die Sicherungen bleiben erhalten.";
                return;
            }
            if (Path.GetExtension(chosen.Path).Equals(".boarditfoto", StringComparison.OrdinalIgnoreCase))
            {
                // The session entry of the same file keeps its board; any other photo backup opens
                // on the selected board.
                _photoToRecover = pending is not null && string.Equals(Path.GetFullPath(pending.PhotoPath), chosen.Path, StringComparison.OrdinalIgnoreCase)
                    ? pending with { ObjectEditor = true }
                    : new SessionRecoveryStore.Entry(chosen.Path, Guid.Empty, true, false, chosen.SavedAt);
                Status = "Die gesicherte Objektbearbeitung wird nach dem Start geöffnet.";
                return;
            }
            using (OperationActivity.Current.Begin("Sicherung wiederherstellen …"))
            {
                var loaded = await Task.Run(() => IncludeLegacyBoardPhotoEdits(ProjectStorage.Load(chosen.Path), chosen.Path));
                Apply(loaded);
            }
            // The restored work is in no project file yet, so closing asks to save it.
            _dirty = true;
            // An open photo edit of that session follows once the editor is shown.
            if (pending is { ObjectEditor: true }) _photoToRecover = pending;
            Status = "Sicherung wiederhergestellt: " + chosen.Path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException
                                   or InvalidOperationException or NotSupportedException
                                   or System.Security.Cryptography.CryptographicException)
        {
            Status = "Sicherung konnte nicht wiederhergestellt werden: " + ex.Message;
            MessageBox.Show(Status, "Sitzung wiederherstellen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _choosingRecovery = false;
        }
    }
}
