using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Removes edit backups for boards just exported, keeping them if the user edited anything
    /// since the export began. Each directory pairs with the sentBoards entry at the same index.
    /// </summary>
    private async Task<string?> CompleteExportBackups(
        long revision, string[] directories, System.Collections.Generic.IReadOnlyList<BoardViewModel> sentBoards)
    {
        if (_editRevision != revision)
            return " · Neuere Bearbeitung vorhanden; Sicherungen bleiben erhalten.";
        // Recovery is marked complete and its timer stopped first, so no periodic save can write
        // fresh backups while they are being removed.
        _recoveryCompleted = true;
        _recoveryTimer.Stop();
        bool completed = false;
        try
        {
            // Photo backups are finished only when the last photo session belongs to a board that
            // was sent.
            if (_lastPhotoSession is { } session && _lastPhotoBoard is { } lastBoard &&
                sentBoards.Contains(lastBoard))
                await session.CompletePhotoBackups();
            if (_recoveryWrite is { } recoveryWrite) await recoveryWrite;
            if (_desktopWrite is { } desktopWrite) await desktopWrite;
            // Rechecked after the pending writes finish, because edits made while awaiting them
            // must keep their backups.
            if (_editRevision != revision)
                return " · Neuere Bearbeitung vorhanden; Sicherungen bleiben erhalten.";
            // The loop stops at the shorter of the two lists, so boards without a matching
            // directory keep their current edit path.
            for (int index = 0; index < sentBoards.Count && index < directories.Length; index++)
            {
                string? preserveEdit = sentBoards[index].PhotoEditPath;
                if (preserveEdit?.Length > 0)
                {
                    var board = sentBoards[index];
                    string directory = directories[index];
                    board.PhotoEditPath = await Task.Run(() => PhotoEditStorage.Preserve(
                        preserveEdit, BoardProjectData.Ensure(directory)));
                }
            }
            var archive = EnsureDesktopArchive();
            var state = ProjectStorage.Capture(this, false);
            var sentIds = sentBoards.Select(board => board.WorkspaceId).ToHashSet();
            // Other work is any board not just sent, not yet completed, and holding objects,
            // labels, lines, contours or a photo edit path. Only when none exists are the legacy
            // backup and session recovery cleared.
            bool otherWork = state.Boards.Any(board => !sentIds.Contains(board.WorkspaceId) &&
                !board.CreationTimeCompleted &&
                (board.Objects.Count > 0 || board.Labels?.Count > 0 || board.Lines?.Count > 0 ||
                 board.BoardContours?.Count > 0 || !string.IsNullOrWhiteSpace(board.PhotoEditPath)));
            // Sent boards are stored as completed, so their work clock stays stopped after the
            // archive is reloaded.
            state = state with
            {
                Boards = state.Boards.Select(board => sentIds.Contains(board.WorkspaceId)
                    ? board with { CreationTimeCompleted = true } : board).ToList()
            };
            await Task.Run(() => { archive.Save(state); });
            // Checked a third time after the archive save; past this point the backups are
            // deleted.
            if (_editRevision != revision)
                return " · Neuere Bearbeitung vorhanden; Sicherungen bleiben erhalten.";
            await Task.Run(() =>
            {
                foreach (string directory in directories)
                {
                    BoardBackupStorage.DeleteBoardBackups(BoardProjectData.DirectoryPath(directory));
                    BoardBackupStorage.DeleteBoardBackups(directory);
                }
                if (!otherWork)
                {
                    File.Delete(BoardBackupStorage.LegacyPath);
                    SessionRecoveryStore.MarkClean();
                }
            });
            _recoveryPending = otherWork;
            _desktopPending = false;
            if (otherWork)
            {
                _recoveryCompleted = false;
                _recoveryTimer.Start();
            }
            completed = true;
            return otherWork
                ? " · Sicherungen des gesendeten Boards entfernt; andere Bearbeitungen bleiben gesichert."
                : " · Bearbeitungssicherungen entfernt.";
        }
        finally
        {
            // On any early return or exception, recovery is switched back on and photo backups
            // resume, so a failed cleanup leaves work still protected.
            if (!completed)
            {
                _recoveryCompleted = false;
                _lastPhotoSession?.ResumePhotoBackups();
                _recoveryPending = true;
                _recoveryTimer.Start();
            }
        }
    }

    internal async Task FlushSessionRecovery()
    {
        if (_lastPhotoSession is { CanResumePhoto: true } session)
            await session.FlushPhotoRecovery();
        if (_recoveryWrite is { } write)
            await write;
    }

    /// <summary>
    /// Reopens the saved photo edit dialog. Recoveries without an object editor go to the
    /// associated-photo path instead.
    /// </summary>
    internal async Task RestorePhotoRecovery()
    {
        var owner = Application.Current.MainWindow;
        if (owner is null) return;
        var recovery = _photoToRecover;
        if (recovery is null || !recovery.ObjectEditor)
        {
            await RestoreAssociatedPhoto();
            return;
        }
        // Guards against opening the dialog twice while the first attempt is still loading.
        if (_openingPhotoEdit) return;
        _openingPhotoEdit = true;
        PhotoRectificationWindow? dialog = null;
        try
        {
            BoardViewModel? board;
            using (OperationActivity.Current.Begin("Letzte Objektbearbeitung wiederherstellen …"))
            {
                board = Boards.FirstOrDefault(item => item.WorkspaceId == recovery.BoardId)
                    ?? SelectedBoard;
                if (board is null || !owner.IsLoaded)
                    throw new InvalidOperationException(
                        "Das Zielfenster ist noch nicht bereit. Bitte Fotobearbeitung wiederherstellen erneut öffnen.");
                // Prefers the recorded photo path and falls back to the board's edit path when
                // that file is gone.
                string path = File.Exists(recovery.PhotoPath) ? recovery.PhotoPath :
                    board.PhotoEditPath ?? recovery.PhotoPath;
                var loaded = await Task.Run(() => PhotoEditStorage.Load(path));
                var allowed = board.Objekte.Select(item => item.PhotoOrigin?.SessionId)
                    .OfType<Guid>().ToHashSet();
                // The session check applies only when the board already has photo objects. A board
                // with none accepts any saved session.
                if (allowed.Count > 0 && !allowed.Contains(loaded.State.SessionId))
                    throw new InvalidDataException(
                        "Der gesicherte Fotostand gehört nicht zu diesem Board.");
                SelectedBoard = board;
                board.PhotoEditPath = path;
                dialog = new PhotoRectificationWindow(
                    board.MaximumDepth, board.Farbbuerste, startOnSourcePage: false);
                dialog.Owner = owner;
                dialog.RestorePhotoEdit(loaded, path);
                ConfigurePhotoExport(dialog, board,
                    restoreBoardSettings: board.Objekte.Count == 0);
                _photoToRecover = null;
                Status = "Letzte gesicherte Objektbearbeitung wiederhergestellt.";
            }
            // Shown outside the activity scope so the busy indicator ends before the dialog
            // appears.
            ShowPhotoSession(dialog, board);
        }
        catch (Exception exception) when (
            exception is IOException or InvalidDataException or UnauthorizedAccessException or
            System.Text.Json.JsonException or ArgumentException or InvalidOperationException or
            FormatException or NotSupportedException or COMException)
        {
            // The pending recovery is kept so the user can try again, and a half-built dialog is
            // discarded.
            _photoToRecover = recovery;
            dialog?.DiscardPhotoSession();
            Status = "Fotozwischenstand konnte nicht wiederhergestellt werden: " + exception.Message;
            System.Windows.MessageBox.Show(owner, Status,
                "Sitzung wiederherstellen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _openingPhotoEdit = false;
        }
    }

    public string BoardCreationTimeText
    {
        get
        {
            // Adds the live stopwatch only for the board being timed; other boards show their
            // stored total.
            long milliseconds = SelectedBoard?.CreationTimeMilliseconds ?? 0;
            if (ReferenceEquals(SelectedBoard, _timedBoard))
                milliseconds += _boardWorkWatch.ElapsedMilliseconds;
            var elapsed = TimeSpan.FromMilliseconds(milliseconds);
            // Hours are not wrapped at 24, so 90000000 ms shows as 25:00:00.
            return $"⏱ {(long)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
        }
    }

    /// <summary>
    /// Runs once; a second call does nothing until StopBoardWorkTiming clears the flag.
    /// </summary>
    internal void StartBoardWorkTiming()
    {
        if (_boardWorkTimingInitialized) return;
        _boardWorkTimingInitialized = true;
        _boardApplicationActive = Application.Current.Windows.OfType<Window>()
            .Any(window => window.IsActive);
        Application.Current.Activated += BoardWorkActivated;
        Application.Current.Deactivated += BoardWorkDeactivated;
        PropertyChanged += BoardWorkContextChanged;
        _boardWorkTimer.Tick += BoardWorkTick;
        _boardWorkTimer.Start();
        RefreshBoardWorkClock();
    }

    internal void StopBoardWorkTiming()
    {
        if (!_boardWorkTimingInitialized) return;
        CaptureBoardWorkTime();
        _boardWorkWatch.Stop();
        _boardWorkTimer.Stop();
        _boardWorkTimer.Tick -= BoardWorkTick;
        PropertyChanged -= BoardWorkContextChanged;
        Application.Current.Activated -= BoardWorkActivated;
        Application.Current.Deactivated -= BoardWorkDeactivated;
        _boardWorkTimingInitialized = false;
    }

    /// <summary>
    /// Moves the elapsed time into the timed board, capped at MaximumBoardWorkMilliseconds. The
    /// stopwatch is then restarted from zero only if it was already running.
    /// </summary>
    internal void CaptureBoardWorkTime()
    {
        bool wasRunning = _boardWorkWatch.IsRunning;
        if (_timedBoard is { } board)
            board.CreationTimeMilliseconds = Math.Min(
                MaximumBoardWorkMilliseconds,
                board.CreationTimeMilliseconds + _boardWorkWatch.ElapsedMilliseconds);
        _boardWorkWatch.Reset();
        if (wasRunning) _boardWorkWatch.Start();
    }

    /// <summary>
    /// Time runs only while the app is active, no export is in progress, the board is not
    /// completed, and the main window is loaded. Anything else leaves the stopwatch reset and
    /// stopped.
    /// </summary>
    private void RefreshBoardWorkClock()
    {
        CaptureBoardWorkTime();
        _boardWorkWatch.Reset();
        _timedBoard = SelectedBoard;
        if (_boardWorkTimingInitialized && _boardApplicationActive && !_exporting)
        {
            if (_timedBoard is { CreationTimeCompleted: false } &&
                Application.Current.MainWindow is MainWindow { IsLoaded: true })
                _boardWorkWatch.Start();
        }
        OnPropertyChanged(nameof(BoardCreationTimeText));
    }

    private void BoardWorkContextChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(SelectedBoard) or nameof(IsEditorAvailable))
            RefreshBoardWorkClock();
    }

    private void BoardWorkActivated(object? sender, EventArgs e)
    {
        _boardApplicationActive = true;
        RefreshBoardWorkClock();
    }

    private void BoardWorkDeactivated(object? sender, EventArgs e)
    {
        _boardApplicationActive = false;
        RefreshBoardWorkClock();
    }

    /// <summary>
    /// Captures on each tick so stored totals stay current even if the app ends without a stop
    /// call.
    /// </summary>
    private void BoardWorkTick(object? sender, EventArgs e)
    {
        CaptureBoardWorkTime();
        OnPropertyChanged(nameof(BoardCreationTimeText));
    }

    /// <summary>
    /// Editing a completed board reopens its clock. During an export nothing changes, so completion
    /// from the export is not undone.
    /// </summary>
    internal void ResumeBoardWorkAfterEdit()
    {
        if (_exporting || SelectedBoard is not { CreationTimeCompleted: true } board) return;
        board.CreationTimeCompleted = false;
        if (_boardWorkTimingInitialized) RefreshBoardWorkClock();
    }

    /// <summary>
    /// Captures first so time up to this moment counts before the boards are marked completed.
    /// </summary>
    private void CompleteBoardWorkTiming(System.Collections.Generic.IEnumerable<BoardViewModel> boards)
    {
        CaptureBoardWorkTime();
        foreach (var board in boards) board.CreationTimeCompleted = true;
        RefreshBoardWorkClock();
    }
    private static readonly BoardEdgeProfileCache PreviewEdgeProfiles = new();

    /// <summary>Positive teilweises Überlappen; berührende Kanten sind nicht kollidiert.</summary>
    internal static bool Kollidiert(Rect first, Rect second)
    {
        // Both sides must exceed 1e-6, so rectangles that only touch at an edge do not count as
        // colliding.
        var overlap = Rect.Intersect(first, second);
        return !overlap.IsEmpty && overlap.Width > 1e-6 && overlap.Height > 1e-6;
    }

    internal static double Mitte(Rect bounds) => bounds.Left + bounds.Width / 2;

    /// <summary>
    /// True when the intervals [a,b] and [c,d] share more than 1e-6. For 0..5 and 5..8 the overlap
    /// is 0, so the result is false.
    /// </summary>
    internal static bool Ueberlappt(double a, double b, double c, double d) =>
        Math.Min(b, d) - Math.Max(a, c) > 1e-6;

    internal static bool UeberlappenX(Rect first, Rect second) =>
        Ueberlappt(first.Left, first.Right, second.Left, second.Right)
        && Ueberlappt(first.Top, first.Bottom, second.Top, second.Bottom);

    private void MeldeMattenHoehe(string message) => Status = message;

    /// <summary>
    /// Tracks which objects are subscribed so removed ones are unsubscribed. Otherwise they would
    /// keep raising transform changes.
    /// </summary>
    private void ObservePlanParts(BoardViewModel board)
    {
        board.MattenHoeheAbgewiesen += height => Status =
            $"Bei {height} mm Boarddicke sind höchstens {ObjectPolygon.MaximumDepth(height)} mm Frästiefe zulässig. " +
            "Passe zuerst die betroffenen Frästiefen an.";
        board.PropertyChanged += ObjectTransformChanged;
        var watched = board.Objekte.ToHashSet();
        foreach (var item in watched) item.PropertyChanged += ObjectTransformChanged;
        board.Objekte.CollectionChanged += (_, e) =>
        {
            foreach (ObjectViewModel item in e.OldItems ?? System.Array.Empty<object>())
            {
                item.PropertyChanged -= ObjectTransformChanged;
                watched.Remove(item);
            }
            foreach (ObjectViewModel item in e.NewItems ?? System.Array.Empty<object>())
            {
                item.PropertyChanged += ObjectTransformChanged;
                watched.Add(item);
            }
        };
        board.Labels.CollectionChanged += (_, _) => RefreshPreviewGroup(board);
    }

    /// <summary>
    /// A stored property of a board or of one of its objects changed: the project becomes dirty,
    /// and a change of geometry or pose schedules the board's profile update. Display-only and
    /// derived properties (selection, grips, conflict markers, profiles) are ignored.
    /// </summary>
    private void ObjectTransformChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is ObjectViewModel item)
        {
            // The automatic recess depth is derived by the profile update itself and is no edit.
            if (e.PropertyName is not (nameof(ObjectViewModel.X) or nameof(ObjectViewModel.Y) or nameof(ObjectViewModel.Rotation)
                or nameof(ObjectViewModel.Polygone))) return;
            if (Boards.FirstOrDefault(board => board.Objekte.Contains(item)) is not { } owner) return;
            MarkDirty();
            ScheduleBoardGeometryUpdate(owner);
            return;
        }
        if (sender is not BoardViewModel changed) return;
        switch (e.PropertyName)
        {
            case nameof(BoardViewModel.Laenge) or nameof(BoardViewModel.Breite) or nameof(BoardViewModel.MattenHoehe)
                or nameof(BoardViewModel.BoardContours) or nameof(BoardViewModel.Corners) or nameof(BoardViewModel.CrossEdge):
                // A new board size is checked for clearance again at the next geometry update.
                if (e.PropertyName is nameof(BoardViewModel.Laenge) or nameof(BoardViewModel.Breite)) _sizeChangedBoards.Add(changed);
                MarkDirty();
                ScheduleBoardGeometryUpdate(changed);
                break;
            case nameof(BoardViewModel.Name) or nameof(BoardViewModel.Quantity) or nameof(BoardViewModel.Materialauswahl)
                or nameof(BoardViewModel.DrawingLines) or nameof(BoardViewModel.Dimensions) or nameof(BoardViewModel.AlignmentGuide):
                MarkDirty();
                break;
        }
    }

    /// <summary>Labels are milled or lasered into the board, so adding or removing one changes its geometry.</summary>
    private void RefreshPreviewGroup(BoardViewModel board)
    {
        MarkDirty();
        ScheduleBoardGeometryUpdate(board);
    }

    /// <summary>
    /// Mode 0 gives the bottom edge, 1 the left, and any other value the right.
    /// </summary>
    internal static double Randwert(Rect bounds, int mode) => mode switch
    {
        0 => bounds.Bottom,
        1 => bounds.Left,
        _ => bounds.Right,
    };

    internal static double Mittelwert(Rect bounds, bool horizontal) =>
        horizontal ? Mitte(bounds) : bounds.Top + bounds.Height / 2;

    internal static bool DeutlichUeberlappendX(Rect first, Rect second) =>
        Math.Min(first.Right, second.Right) - Math.Max(first.Left, second.Left) > 1e-6
        && Math.Min(first.Bottom, second.Bottom) - Math.Max(first.Top, second.Top) > 1e-6;

    private sealed record ExistingGroup(ObjectViewModel[] Items, Rect Bounds, Rect Padded);

    internal sealed record CadImportedContent(
        ObjectViewModel[] Objects,
        BoardLabelViewModel[] Labels,
        StoredBoardLine[] Lines);

    private sealed record ExportConflict(int[] Objects, bool BoardCollision, Geometry[] Locations);
}
