using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using ShadowBoardDesigner.Services;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private void ConfigurePhotoExport(PhotoRectificationWindow dialog, BoardViewModel board,
        bool restoreBoardSettings = true, bool stageAdditionalObjects = false)
    {
        dialog.LoadSavedBoard = owner => OpenProject(owner, false);
        dialog.ConfigureInsertName(board, restoreBoardSettings);
        dialog.ProjectDirectoryProvider = () => PreferredProjectDirectory;
        dialog.PhotoSaveDirectoryProvider = () => GetBoardDirectory(board, ensureBoardFolder: true);
        dialog.SaveSessionRecovery = (path, objectEditor) =>
        {
            // A board closed while the dialog stayed open gets no recovery path and no dirty flag.
            if (!Boards.Contains(board)) return Task.CompletedTask;
            board.PhotoEditPath = path;
            OnPropertyChanged(nameof(CanResumePhoto));
            // Provenance, contours and staging must be known before the recovery.
            if (!_exporting) MarkDirty();
            return SavePhotoRecovery(board, path, objectEditor);
        };
        dialog.ImportInsertOutline = (name, exterior) =>
        {
            // Probe the board geometry without committing: a rejected import
            // must leave any current template and measurements untouched.
            var bounds = exterior.Geometry().Bounds;
            // Reject the outline before anything is added, so a failed import leaves Boards and
            // the selection as they were. Width must be 100–1000 mm and height 100–680 mm,
            // inclusive at both ends.
            if (bounds.Width < 100 || bounds.Width > 1000 || bounds.Height < 100 || bounds.Height > 680)
            {
                throw new ArgumentException("Die Einlage braucht Maße von 100 × 100 mm bis 1.000 × 680 mm.");
            }
            var contours = BoardGeometryEdit.ValidateBoardContours(
                new System.Windows.Rect(0, 0, bounds.Width, bounds.Height), [exterior]);
            var baseName = string.IsNullOrWhiteSpace(name) ? "Einlagenform" : name;
            name = baseName;
            var duplicate = 2;
            // The name check ignores case, so "Platte", "platte (2)" and "Platte (3)" are treated
            // as one series. A second "Platte" becomes "Platte (2)" and a third becomes "Platte
            // (3)".
            while (Boards.Any(existing => string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                name = $"{baseName} ({duplicate})";
                duplicate++;
            }
            var imported = new BoardViewModel(name)
            {
                Laenge = bounds.Width,
                Breite = bounds.Height,
                BoardContours = contours,
                // Importing a drawing only changes the board shape; the current
                // depth and substrate (e.g. a deeper board style) stay in force.
                MattenHoehe = board.MattenHoehe,
                Materialauswahl = board.Materialauswahl
            };
            Boards.Add(imported);
            SelectedBoard = imported;
            (System.Windows.Application.Current.MainWindow as MainWindow)?.ShowImportedBoardTemplate();
            Status = $"Einlagenform „{name}“ übernommen · {bounds.Width:0.##} × {bounds.Height:0.##} mm.";
        };
        dialog.PlacedPhotoObjectIds = () => board.Objekte
            .Select(item => item.PhotoOrigin)
            .OfType<(Guid Id, int Object)>().Where(origin => origin.Id == dialog.PhotoSessionId)
            .Select(origin => origin.Object).ToHashSet();
        dialog.ExportLayout = sources =>
        {
            if (!Boards.Contains(board)) return "Das ursprüngliche Zielboard ist nicht mehr geöffnet. Bitte den Fotoimport erneut starten.";
            SelectedBoard = board;
            var previousObjects = board.Objekte.ToHashSet();
            var previousOrigins = board.Objekte.Select(item => item.PhotoOrigin)
                .OfType<(Guid Id, int Object)>().ToHashSet();
            var previousPhotoSessions = BoardPhotoSessions(board);
            // Origins still held in the undo stack count as previous too. An object that was
            // removed and then placed again is then seen as a repeat, not as new.
            if (_layoutHistory.TryGetValue(board, out var retainedHistory))
                previousOrigins.UnionWith(retainedHistory.Undo.SelectMany(state => state.Items)
                    .Select(entry => entry.Item.PhotoOrigin).OfType<(Guid Id, int Object)>());
            if (!ObjektEinfuegen(out var fitBoard, sources, photoExport: true,
                    stageOutsideBoard: stageAdditionalObjects))
                return Status;
            // New items are found by reference against the snapshot taken before insertion, so
            // this depends on ObjektEinfuegen adding new instances.
            var imported = board.Objekte.Where(item => !previousObjects.Contains(item)).ToArray();
            if (imported.Length > 0)
            {
                RememberPhotoSources(sources, board);
                // Arranging the export is skipped when the board is not fitted and some placed
                // item repeats a known origin, or comes from a session already on the board. A
                // re-export of the same photo object therefore never re-arranges the existing
                // layout.
                _photoExportArrangement = !fitBoard && imported.Any(item =>
                    item.PhotoOrigin is { } origin && (previousOrigins.Contains(origin)
                        || previousPhotoSessions.Contains(origin.SessionId)))
                    ? null : (dialog, board, imported, fitBoard);
                board.DesktopFolderReady = true;
                MarkDirty();
                QueueDesktopArchive();
            }
            // Null means every source was placed. A partial or empty result returns the Status
            // text that ObjektEinfuegen left behind.
            return imported.Length == sources.Count ? null : Status;
        };
        dialog.ReplaceLayoutObject = source => ReplaceEditedPhotoObject(board, source);
    }

    private async void ResumePhoto()
    {
        // Resuming is refused during an export or while a photo dialog is already being shown or
        // opened.
        if (_exporting || _showingPhotoSession || _openingPhotoEdit) return;
        // The live session is reused only if it belongs to the board that is selected now.
        if (_lastPhotoSession is { CanResumePhoto: true } dialog
            && _lastPhotoBoard is { } board && ReferenceEquals(board, SelectedBoard))
        {
            ShowPhotoSession(dialog, board);
            return;
        }
        // After a restart, do not offer the selected board's unrelated export
        // history: resume only its saved rectification or a restorable source.
        if (SelectedBoard is { PhotoEditPath: { Length: > 0 } path } current && File.Exists(path))
        {
            await ResumeSavedBoardPhoto(current, path, true);
            return;
        }
        if (SelectedBoard is { } stored && HasStoredBoardPhotoSources(stored))
        {
            await RecoverStoredBoardPhoto(stored, true);
            return;
        }
        // The saved path was set but the file did not exist above. It is still handed to
        // ResumeSavedBoardPhoto, which deals with the missing file.
        if (SelectedBoard is { PhotoEditPath: { Length: > 0 } stale })
        {
            await ResumeSavedBoardPhoto(SelectedBoard, stale, true);
            return;
        }
        FotoOeffnen(false, false, false);
    }

    private void ShowPhotoSession(PhotoRectificationWindow dialog, BoardViewModel board)
    {
        // Guard against re-entry while the modal session is showing; a second request only brings
        // the open dialog forward.
        if (_showingPhotoSession)
        {
            if (dialog.IsVisible) dialog.Activate();
            return;
        }
        _showingPhotoSession = true;
        try
        {
            if (!ReferenceEquals(_lastPhotoSession, dialog))
            {
                ClearPhotoSession();
                _lastPhotoSession = dialog;
                _lastPhotoBoard = board;
                OnPropertyChanged(nameof(CanResumePhoto));
            }
            SelectedBoard = board;
            ResumeBoardWorkAfterEdit();
            var fitBoard = dialog.ShowPhotoSession(board.MaximumDepth, board.Farbbuerste);
            if (dialog.Owner is MainWindow mainWindow && mainWindow.IsLoaded)
            {
                mainWindow.ShowBoardLayout(fitBoard);
                ArrangeSuccessfulPhotoExport(mainWindow, dialog, fitBoard);
            }
        }
        finally
        {
            _showingPhotoSession = false;
            // A session that can no longer be resumed is forgotten, so CanResumePhoto turns false.
            if (!dialog.CanResumePhoto && ReferenceEquals(_lastPhotoSession, dialog))
            {
                _lastPhotoSession = null;
                _lastPhotoBoard = null;
            }
            OnPropertyChanged(nameof(CanResumePhoto));
            // Saving a project reloads/previews its board; do not let that preview
            // replace a suspended photo session before its modal edit has shown.
            if (_photoToPreload is not null) QueueAssociatedPhotoRestore();
        }
    }

    private void ClearPhotoSession()
    {
        _lastPhotoSession?.DiscardPhotoSession();
        _lastPhotoSession = null;
        _lastPhotoBoard = null;
        OnPropertyChanged(nameof(CanResumePhoto));
    }

    private async Task<bool> AuthorizeCustomerSending()
    {
        // Builds that are not customer builds send without activation.
        if (!AppDistribution.IsCustomer) return true;
        if (System.Windows.Application.Current is not App customerApp) return false;
        try
        {
            // A successful revalidation of the stored activation skips the prompt. Expected
            // network and data errors fall through to the prompt instead of aborting.
            if (await customerApp.CustomerAccess.TryRevalidate(CustomerDetails?.OrderNumber, CustomerDetails?.Email))
                return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException
                                   or HttpRequestException or TaskCanceledException or JsonException)
        {
            Status = "Gespeicherte Freischaltung nicht bestätigt. Bitte gültigen Code prüfen; das Board bleibt erhalten.";
        }
        var prompt = new CustomerActivationWindow(
            customerApp.CustomerAccess, CustomerDetails?.OrderNumber, CustomerDetails?.Email)
        {
            Owner = System.Windows.Application.Current.MainWindow,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
        };
        if (prompt.ShowDialog() != true)
        {
            Status = "Board nicht gesendet. Die Bearbeitung bleibt erhalten; Auftragsnummer und Freischaltcode sind zum Senden erforderlich.";
            return false;
        }
        // An order number entered only in the activation dialog is copied into the project
        // details, so RequireOrder checks the same order that was approved.
        if (string.IsNullOrWhiteSpace(CustomerDetails?.OrderNumber)
            && customerApp.CustomerAccess.ApprovedOrder is { } approvedOrder)
            CustomerDetails = (CustomerDetails ?? CustomerProjectDetails.Empty) with { OrderNumber = approvedOrder };
        customerApp.CustomerAccess.RequireOrder(CustomerDetails?.OrderNumber, CustomerDetails?.Email);
        return true;
    }

    private void RequestCustomerProjectArchive()
    {
        _desktopPending = true;
        QueueDesktopArchive();
    }

    internal void StartDesktopArchive(string? openedProject = null)
    {
        _desktopArchive = new DesktopBoardArchive(ProjectName, CustomerDetails?.OrderNumber,
            CustomerDetails?.Contact, openedProject, CustomerDetails?.ProjectBaseDirectory);
        _desktopArchive.RememberBoardDirectories(
            ProjectStorage.Capture(this, false));
        _desktopPending = true;
        QueueDesktopArchive();
    }

    internal string PreferredProjectDirectory
    {
        get
        {
            try { return EnsureDesktopArchive().GetDirectory(ProjectName, CustomerDetails?.OrderNumber, CustomerDetails?.Contact); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            { Status = $"Projektordner nicht verfügbar: {ex.Message}"; return System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory); }
        }
    }

    internal string PreferredBoardDirectory => GetBoardDirectory(SelectedBoard);

    private async Task<string[]> PrepareBoardExportDirectories(ProjectState state)
    {
        // A failed earlier desktop write is raised here before any export folders are prepared, so
        // sending does not build on an incomplete archive.
        if (_desktopWrite is { } current && await current is { } failure) throw new IOException(failure);
        // The archive object is read off the UI thread; without this snapshot a
        // board added and exported before the first autosave has no directory.
        var archive = EnsureDesktopArchive();
        var boardNames = Boards.Select(board => (board.WorkspaceId, board.Name)).ToArray();
        // The board names are captured on the UI thread. Only the captured array and state reach
        // the background task.
        var names = await Task.Run(() => archive.PrepareExportDirectories(state, boardNames));
        // Boards published before the current Desktop session have no local
        // folder. Resolve the just-created customer folder generically so every
        // sent workspace points at the payload already included in the archive.
        var sentIds = state.Boards.Select(board => board.WorkspaceId).ToHashSet();
        foreach (var board in Boards.Where(board => sentIds.Contains(board.WorkspaceId)))
            board.DesktopFolderReady = true;
        MarkDirty();
        return names;
    }

    internal string GetBoardDirectory(BoardViewModel? board, bool ensureBoardFolder = false)
    {
        var baseDirectory = ensureBoardFolder ? EnsureDesktopArchive().GetDirectory(
            ProjectName, CustomerDetails?.OrderNumber, CustomerDetails?.Contact) : PreferredProjectDirectory;
        // && binds tighter than ||. A board without a ready desktop folder falls back to the
        // project folder only when ensureBoardFolder is false. A null board, or one no longer in
        // Boards, always falls back.
        if (board is null || !ensureBoardFolder && !board.DesktopFolderReady || !Boards.Contains(board))
            return baseDirectory;
        try
        {
            baseDirectory = EnsureDesktopArchive()
                .ResolveBoardDirectories(
                    ProjectName, CustomerDetails?.OrderNumber, CustomerDetails?.Contact,
                    Boards.Select(item => (item.WorkspaceId, item.Name)).ToArray())[Boards.IndexOf(board)];
            var directory = BoardProjectData.Ensure(baseDirectory);
            // A recorded photo path that no longer exists is rebound to the same file name inside
            // the board folder, but only if that file is actually there.
            if (!string.IsNullOrWhiteSpace(board.PhotoEditPath) && !File.Exists(board.PhotoEditPath))
            {
                var photoInBoardFolder = Path.Combine(directory, Path.GetFileName(board.PhotoEditPath));
                if (File.Exists(photoInBoardFolder)) board.PhotoEditPath = photoInBoardFolder;
            }
            return directory;
        }
        catch (Exception ex) when (!ensureBoardFolder && ex is IOException or UnauthorizedAccessException or ArgumentException)
        { Status = $"Einlagenordner nicht verfügbar: {ex.Message}"; return PreferredProjectDirectory; }
    }

    private async void QueueDesktopArchive(ProjectState? snapshot = null)
    {
        if (!_desktopPending || _desktopArchive is null) return;
        var archive = EnsureDesktopArchive();
        // While a write is running, the pending flag stays set and the recovery timer retries
        // later, so saves are coalesced and never overlap.
        if (_desktopWrite is { IsCompleted: false })
        {
            _recoveryTimer.Start();
            return;
        }
        _desktopPending = false;
        using var activity = OperationActivity.Current.Begin("Boarddaten sichern …");
        var state = snapshot ?? ProjectStorage.Capture(this, false);
        var task = _desktopWrite = Task.Run(() => WriteArchive(archive, state));
        var failure = await task;
        // Photo paths are relocated only if the archive was not replaced during the write. A
        // changed base directory would otherwise point the paths at the old folder.
        if (failure is null && ReferenceEquals(_desktopArchive, archive))
            foreach (var board in Boards)
                board.PhotoEditPath = archive.RelocatedPhotoPath(board.WorkspaceId, board.PhotoEditPath);
        // A failure is reported and re-queued only for the latest write to the current archive.
        // Stale failures from superseded writes are dropped.
        if (failure is not null && ReferenceEquals(_desktopArchive, archive) && ReferenceEquals(_desktopWrite, task))
        {
            _desktopPending = true;
            Status = failure;
        }
    }

    private async Task<string?> FlushDesktopArchiveAsync()
    {
        if (_desktopArchive is null) return null;
        var archive = EnsureDesktopArchive();
        // An in-flight write that failed forces a full rewrite below, even when nothing new is
        // pending.
        var inFlight = _desktopWrite is { } current ? await current : null;
        _desktopWrite = null;
        if (!_desktopPending && inFlight is null) return null;
        _desktopPending = false;
        var snapshot = ProjectStorage.Capture(this, false);
        var failure = await (_desktopWrite = Task.Run(() => WriteArchive(archive, snapshot)));
        if (failure is null)
            foreach (var board in Boards)
                board.PhotoEditPath = archive.RelocatedPhotoPath(board.WorkspaceId, board.PhotoEditPath);
        else _desktopPending = true;
        return failure;
    }

    private string? FlushDesktopArchive()
    {
        if (_desktopArchive is null) return null;
        var archive = EnsureDesktopArchive();
        // This blocks the calling thread until the running background write finishes.
        var inFlight = _desktopWrite?.GetAwaiter().GetResult();
        _desktopWrite = null;
        if (!_desktopPending && inFlight is null) return null;
        var failure = WriteArchive(archive, ProjectStorage.Capture(this, false));
        if (failure is null)
            foreach (var board in Boards)
                board.PhotoEditPath = archive.RelocatedPhotoPath(board.WorkspaceId, board.PhotoEditPath);
        // A failed write leaves the archive pending, so a later queue or flush tries again.
        _desktopPending = failure is not null;
        return failure;
    }

    private static string? WriteArchive(DesktopBoardArchive archive, ProjectState state)
    {
        try { archive.Save(state); return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        { return $"Desktop-Sicherung fehlgeschlagen: {ex.Message}"; }
    }

    private DesktopBoardArchive EnsureDesktopArchive()
    {
        var baseDirectory = DesktopBoardArchive.ResolveBaseDirectory(
            CustomerDetails?.ProjectBaseDirectory);
        // The archive is recreated whenever the resolved base directory changes, with paths
        // compared ignoring case. Board-directory state from the previous archive is not carried
        // over.
        if (_desktopArchive is null || !string.Equals(_desktopArchive.BaseDirectory, baseDirectory,
                StringComparison.OrdinalIgnoreCase))
            _desktopArchive = new DesktopBoardArchive(
                ProjectName, CustomerDetails?.OrderNumber, CustomerDetails?.Contact,
                baseDirectory: baseDirectory);
        return _desktopArchive;
    }

    public bool PlacementControlEnabled
    {
        get => _placementControlEnabled;
        set
        {
            // Set returns false when the value is unchanged. That ends the mutual updates between
            // this property and DistanceMonitoringEnabled, so they never loop.
            if (!Set(ref _placementControlEnabled, value))
                return;
            // Placement control needs distance monitoring, so enabling it turns monitoring on.
            if (value)
                DistanceMonitoringEnabled = true;
        }
    }

    internal void EnableDistanceMonitoringAfterImport()
        => DistanceMonitoringEnabled = true;

    public bool DistanceMonitoringEnabled
    {
        get => _distanceMonitoringEnabled;
        set
        {
            if (!Set(ref _distanceMonitoringEnabled, value))
                return;
            if (!value)
            {
                // Turning the layout control off must restore normal geometry and
                // hide any stale object-pair measurement lines.
                PlacementControlEnabled = false;
                foreach (var board in Boards)
                    foreach (var item in board.Objekte.Where(item => item.HasPlacementClearanceConflict))
                        item.SetClearanceConflict(false);
                // Do not make an intentionally hidden check reappear later.
                foreach (var key in _clearanceConflicts
                    .Where(pair => !pair.Value.Dimming)
                    .Select(pair => pair.Key).ToArray())
                    _clearanceConflicts.Remove(key);
            }
            else if (SelectedBoard is { } selected)
                RefreshArrangementClearance(selected);
            Status = value
                ? "Abstandsüberwachung aktiv · Abstände werden ohne sichtbare Schutzrahmen geprüft."
                : "Abstandsüberwachung aus · Vor Board senden werden alle Abstände weiterhin geprüft.";
        }
    }
}
