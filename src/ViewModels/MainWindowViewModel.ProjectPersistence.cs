using Microsoft.Win32;
using PdfSharp.Pdf;
using ShadowBoardDesigner.Services;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
using System.Windows.Media.Imaging;
using WpfApplication = System.Windows.Application;
using WpfPoint = System.Windows.Point;
using WpfMessageBox = System.Windows.MessageBox;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    internal IReadOnlySet<ObjectViewModel> ExportArrangementCandidates(BoardViewModel board, ObjectViewModel[] items)
    {
        // Through-cut sources are ignored, and when several named parts share one photo origin,
        // the first part's minimum size is used.
        var sources = _photoObjectSources.Values.Where(source => !source.ThroughCut)
            .GroupBy(source => (source.SessionId, source.ObjectId)).ToDictionary(group => group.Key, group => group.First());
        // The lowest edge comes from regular objects only; with none it is 0, so only finger
        // recesses can pass the height test.
        var lowest = board.Objekte.Where(item => !item.IsFingerRecess && !item.IsThroughCut)
            .Select(item => item.DisplayY + item.DisplayHeight).DefaultIfEmpty(0).Max();
        // Candidates are uncut photo objects lying fully above the lowest regular object edge
        // (finger recesses are exempt) and at least as large as their stored source, whose photo
        // contour bounds times MmPerPixel give its size, as AlignExportedBottomRow reads them;
        // 0.001 mm absorbs rounding.
        static Size SourceSizeMm(StoredObject source)
        {
            var bounds = ProjectStorage.RestoreObject(source).FotoKontur.Bounds;
            var mmPerPixel = source.MmPerPixel ?? 1;
            return new(bounds.Width * mmPerPixel, bounds.Height * mmPerPixel);
        }
        return items.Where(item => item.Name != PhotoRectificationWindow.BoardEdgeOutlineName && !item.Polygone.Any(polygon => polygon.IsCutPart) && !item.IsThroughCut
            && (item.IsFingerRecess || item.DisplayY + item.DisplayHeight <= lowest) && item.PhotoOrigin is { } origin && sources.TryGetValue(origin, out var source)
            && SourceSizeMm(source.Source) is var minimum
            && item.BreiteMm >= minimum.Width - 0.001 && item.HoeheMm >= minimum.Height - 0.001).ToHashSet();
    }
    private void ArrangeSuccessfulPhotoExport(MainWindow window, PhotoRectificationWindow session, bool exported)
    {
        // Only the session that requested the arrangement may consume it; a different session
        // leaves the pending arrangement in place.
        if (_photoExportArrangement is not (var arrangementSession, var arrangementBoard, var arrangementItems, var alignToUpperLeft) || arrangementSession != session) return;
        // The request is cleared before the result checks, so a failed or cancelled export cannot
        // arrange later.
        _photoExportArrangement = null;
        // Arrangement is skipped if the user switched boards meanwhile, so another board's objects
        // are never moved.
        if (!exported || SelectedBoard != arrangementBoard || arrangementItems.Length == 0) return;
        if (alignToUpperLeft) window.FitBoardAndObjects(arrangementBoard); else window.ArrangeImportedPhotoObjects(arrangementBoard, arrangementItems);
    }
    internal void PersistPhotoArrangement()
    {
        // Automatische Einordnungen nach einem PDF-Export sind echte Änderungen.
        MarkDirty();
        QueueDesktopArchive();
    }
    internal IReadOnlyCollection<StoredPhotoObject> PhotoObjectSources => _photoObjectSources.Values;
    private LayoutItem? LastDeletedPhotoPlacement(BoardViewModel board, DetectedObjectViewModel source)
    {
        if (source.PhotoOrigin is not { } origin || !_layoutHistory.TryGetValue(board, out var history)) return null;
        // A source counts as through-cut only if every polygon is; a source with no polygons
        // counts as through-cut because All is true on empty input.
        var through = source.Polygone.All(polygon => polygon.IsThroughCut);
        foreach (var state in history.Undo)
        {
            // The undo history is searched newest state first; the first state with exactly one
            // match wins, and an ambiguous state stops the search with no result rather than
            // guessing.
            var matches = state.Items.Where(entry => entry.Item.PhotoOrigin == origin && entry.Item.IsThroughCut == through).ToArray();
            var named = matches.Where(entry => entry.Item.Name == source.Name).ToArray();
            // A name match narrows the candidates only when it finds something; otherwise all
            // origin matches with the same through-cut state still count.
            if (named.Length > 0) matches = named;
            if (matches.Length == 1) return matches[0];
            if (matches.Length > 1) return null;
        }
        return null;
    }
    private void RememberPhotoSources(IEnumerable<DetectedObjectViewModel> sources, BoardViewModel? exportBoard = null)
    {
        foreach (var source in sources)
        {
            if (source.PhotoOrigin is not { } origin) continue;
            var (sessionId, objectId) = origin;
            var throughCut = source.Polygone.All(polygon => polygon.IsThroughCut);
            // The key includes the name, so several named parts of one photo object are kept side
            // by side instead of overwriting each other.
            var key = (sessionId, objectId, source.Name);
            var stored = _photoObjectSources.GetValueOrDefault(key);
            // The placed object must match both photo origin and name, because one photo object
            // can yield several entries under the same origin.
            var placed = exportBoard?.Objekte.FirstOrDefault(item => item.PhotoOrigin == origin && item.Name == source.Name);
            var mmPerPixel = source.MmPerPixel ?? 1;
            // Each edge keeps its first stored value, so later exports never move a remembered
            // placement; otherwise it comes from the placed board object (display units divided by
            // the preview scale) or from the photo contour in pixels times MmPerPixel, which falls
            // back to 1.
            var left = stored?.ExportLeftMm ?? (placed is not null ? placed.DisplayX / exportBoard!.VorschauSkalierung : source.FotoKontur.Bounds.Left * mmPerPixel);
            var right = stored?.ExportRightMm ?? (placed is not null ? (placed.DisplayX + placed.DisplayWidth) / exportBoard!.VorschauSkalierung : source.FotoKontur.Bounds.Right * mmPerPixel);
            var bottom = stored?.ExportBottomMm ?? (placed is not null ? (placed.DisplayY + placed.DisplayHeight) / exportBoard!.VorschauSkalierung : source.FotoKontur.Bounds.Bottom * mmPerPixel);
            _photoObjectSources[key] = new StoredPhotoObject(sessionId, objectId, throughCut, ProjectStorage.StorePhotoSource(source), source.WaveRotation, bottom, left, right);
        }
    }
    void InitializePersistence()
    {
        OperationActivity.Current.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == "IsBusy") OnPropertyChanged(nameof(IsBoardReadyToSend));
        };
        _boardGeometryTimer.Tick += (_, _) => RefreshPendingBoardGeometry();
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(SelectedBoard) or nameof(CustomerDetails) or nameof(ProjectName) or nameof(IsEditorAvailable))
                OnPropertyChanged(nameof(IsBoardReadyToSend));
            if (e.PropertyName == nameof(SelectedBoard) && SelectedBoard is { } board && _geometryUpdates.Contains(board))
                ScheduleBoardGeometryUpdate(board);
            if (e.PropertyName is nameof(ProjectName) or nameof(CustomerDetails)) MarkDirty();
            // The null-check of _suspend applies only to the archive; MarkDirty checks it itself.
            if (!_suspend && e.PropertyName is nameof(ProjectName) or nameof(CustomerDetails)) QueueDesktopArchive();
        };
        foreach (var board in Boards) ObservePlanParts(board);
        Boards.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is not null) foreach (BoardViewModel board in e.NewItems)
                {
                    ObservePlanParts(board);
                    if (board.Objekte.Count > 0) ScheduleBoardGeometryUpdate(board);
                }
            // Removing the board that holds the last photo session also ends that session.
            if (_lastPhotoBoard is { } lastPhotoBoard && !Boards.Contains(lastPhotoBoard)) ClearPhotoSession();
            RemoveExportConflictsForClosedBoards();
            MarkDirty();
        };
        ErkannteObjekte.CollectionChanged += (_, _) => MarkDirty();
        _recoveryTimer.Tick += async (_, _) =>
        {
            _recoveryTimer.Stop();
            // When no recovery save is pending, the timer only moves the desktop archive forward.
            if (!_recoveryPending) { QueueDesktopArchive(); return; }
            try { await SaveRecoverySnapshot(); QueueDesktopArchive(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException or NotSupportedException or System.Runtime.InteropServices.COMException)
            {
                Status = "Wiederherstellungssicherung fehlgeschlagen: " + ex.Message;
                // The retry happens only while changes are still unsaved; a project saved in the
                // meantime stops the retries.
                if (_recoveryPending) _recoveryTimer.Start();
            }
        };
    }
    void MarkDirty()
    {
        // Loading sets _suspend, so filling collections during Apply never counts as an edit.
        if (_suspend) return;
        ResumeBoardWorkAfterEdit();
        _editRevision++;
        _recoveryCompleted = false;
        _dirty = _recoveryPending = true;
        // The desktop backup is flagged only once an archive is running for an opened or saved
        // project.
        if (_desktopArchive is not null) _desktopPending = true;
        if (!_recoveryTimer.IsEnabled) _recoveryTimer.Start();
    }
    public bool SaveProject() => SaveProject(WpfApplication.Current.MainWindow);
    bool SaveProject(Window? owner)
    {
        if (_exporting) return false;
        // A project without a file of its own asks where to save it; later saves reuse the path.
        var path = _projectPath;
        if (path is null)
        {
            var dialog = new SaveFileDialog { Title = "Projekt speichern", Filter = "Board IT-Projekt|*.boardit", DefaultExt = ".boardit",
                AddExtension = true, InitialDirectory = PreferredProjectDirectory,
                FileName = DxfExportService.SafeFileStem(ProjectName, "Projekt", 80, null) + ".boardit" };
            if (dialog.ShowDialog(owner) != true) return false;
            path = dialog.FileName;
        }
        try
        {
            using var busy = OperationActivity.Current.Begin("Projekt speichern …");
            ProjectStorage.Save(path, ProjectStorage.Capture(this, false));
            _projectPath = path;
            _dirty = _recoveryPending = false;
            // The saved file holds the work now, so the recovery snapshot is no longer offered.
            DeleteRecovery();
            Status = "Projekt gespeichert: " + path;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException or NotSupportedException or System.Runtime.InteropServices.COMException)
        {
            Status = "Speichern fehlgeschlagen: " + ex.Message;
            WpfMessageBox.Show(owner ?? WpfApplication.Current.MainWindow, Status, "Projekt speichern", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }
    bool ConfirmDiscard(Window? dialogOwner = null)
    {
        if (!_dirty) return true;
        var owner = dialogOwner ?? WpfApplication.Current.MainWindow;
        var result = WpfMessageBox.Show(owner, "Ungesicherte Änderungen speichern?", "Projekt schließen",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Cancel and a failed save both keep the project open; only No discards the changes.
        return result == MessageBoxResult.No || (result == MessageBoxResult.Yes && SaveProject(owner));
    }
    public bool ConfirmClose()
    {
        if (!ConfirmDiscard()) return false;
        _recoveryTimer.Stop();
        // If the desktop backup fails, the recovery snapshot is kept, so the work can still be
        // restored on the next start.
        if (FlushDesktopArchive() is { } desktopError)
        {
            WpfMessageBox.Show(WpfApplication.Current.MainWindow, desktopError, "Desktop-Sicherung",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }
        DeleteRecovery();
        return true;
    }
    void DeleteRecovery()
    {
        try { if (File.Exists(ProjectStorage.RecoveryPath)) File.Delete(ProjectStorage.RecoveryPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Status = "Alte Wiederherstellungssicherung konnte nicht entfernt werden: " + ex.Message; }
    }
    async Task<bool> OpenProject(Window? dialogOwner = null, bool includePhotoEdits = false)
    {
        // This guards against reentry while an export or another load is running, because the
        // awaits below yield to the dispatcher.
        if (_exporting || _openingProject) return false;
        var owner = dialogOwner ?? WpfApplication.Current.MainWindow;
        var dialog = new OpenFileDialog { Title = includePhotoEdits ? "Projekt oder Objektbearbeitung öffnen" : "Board oder Projekt laden",
            Filter = includePhotoEdits ? "Board IT-Projekt und Objektbearbeitung|*.boardit;*.boarditfoto|Board IT-Board oder Projekt|*.boardit|Board IT-Fotobearbeitung|*.boarditfoto" : "Board IT-Board oder Projekt|*.boardit",
            CheckFileExists = true, InitialDirectory = PreferredProjectDirectory };
        if (!AppDistribution.IsCustomer) dialog.Filter = "Board IT-Projekt oder Kundenauftrag|*.boardit;*.boarditauftrag|Board IT-Projekt|*.boardit|Verschlüsselter Kundenauftrag|*.boarditauftrag" +
            (includePhotoEdits ? "|Board IT-Fotobearbeitung|*.boarditfoto" : "");
        if (dialog.ShowDialog(owner) != true) return false;
        // Photo edit files open in their own editor and never replace the current project, so no
        // discard prompt is shown.
        if (includePhotoEdits && Path.GetExtension(dialog.FileName).Equals(".boarditfoto", StringComparison.OrdinalIgnoreCase))
        {
            OpenPhotoEdit(dialog.FileName);
            return false;
        }
        _openingProject = true;
        try
        {
            // The unsaved-changes prompt comes after file selection, so cancelling the file dialog
            // never asks to save.
            if (!ConfirmDiscard(owner)) return false;
            using var busy = OperationActivity.Current.Begin("Board und Objektbearbeitung laden …");
            Status = "Boarddatei wird entpackt und geprüft …";
            var loaded = await Task.Run(() => IncludeLegacyBoardPhotoEdits(ProjectStorage.Load(dialog.FileName), dialog.FileName));
            // The previous project's backup is written before Apply replaces its state.
            if (await FlushDesktopArchiveAsync() is { } desktopError)
                WpfMessageBox.Show(owner, desktopError, "Desktop-Sicherung", MessageBoxButton.OK, MessageBoxImage.Warning);
            Status = "Boardobjekte werden wiederhergestellt …";
            // This yields once so the status text is drawn before the long restore on the UI
            // thread.
            await Dispatcher.Yield(DispatcherPriority.Background);
            Apply(loaded);
            _projectPath = dialog.FileName;
            // The old snapshot belongs to the discarded project and would otherwise be offered on
            // the next start.
            DeleteRecovery();
            StartDesktopArchive(dialog.FileName);
            Status = "Projekt geöffnet: " + _projectPath;
            if (WpfApplication.Current.MainWindow is MainWindow openedWindow) openedWindow.ShowBoardLayout();
            CompleteLoadedBoardEditing();
            QueueAssociatedPhotoRestore();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException or FormatException or NotSupportedException or System.Runtime.InteropServices.COMException)
        {
            Status = "Öffnen fehlgeschlagen: " + ex.Message;
            WpfMessageBox.Show(owner.IsLoaded ? owner : WpfApplication.Current.MainWindow, Status, "Board laden", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally
        {
            _openingProject = false;
        }
    }
    internal bool CanRestorePhotoObject(ObjectViewModel item) => item.PhotoOrigin is { } origin
        && (_photoObjectSources.Values.Any(source => source.SessionId == origin.SessionId && source.ObjectId == origin.ObjectId)
            || _lastPhotoSession is { CanResumePhoto: true } session && session.PhotoSessionId == origin.SessionId);
    internal void CompleteLoadedBoardEditing()
    {
        // If the window is not loaded yet, the pending flag stays set so that a later call can
        // finish the work.
        if (!_loadedBoardEditingPending || WpfApplication.Current.MainWindow is not MainWindow window || !window.IsLoaded) return;
        window.PrepareBoardObjectEditing();
        _loadedBoardEditingPending = false;
    }
    void Apply(ProjectState state)
    {
        // The timer is stopped so that no snapshot of a half-replaced project is written.
        _suspend = true; _recoveryTimer.Stop();
        try
        {
            ClearPhotoSession();
            _layoutHistory.Clear();
            _layoutClipboard = [];
            _photoObjectSources.Clear();
            // The same key as in RememberPhotoSources is used, so later exports update these
            // entries instead of duplicating them.
            foreach (var source in state.PhotoObjects ?? []) _photoObjectSources[(source.SessionId, source.ObjectId, source.Source.Name)] = source;
            ProjectName = state.Name;
            CustomerDetails = state.CustomerDetails;
            ErkannteObjekte.Clear(); Boards.Clear();
            // The sequence is kept at least 1 even if the file stores 0 or a negative value.
            NextBoardOrderSequence = Math.Max(1, state.NextBoardOrderSequence);
            foreach (var item in state.Library) ErkannteObjekte.Add(ProjectStorage.RestoreObject(item));
            foreach (var saved in state.Boards)
            {
                var board = RestoreBoard(saved, saved.Name, false);
                board.CreationTimeCompleted = false;
                Boards.Add(board);
            }
            // This throws on a project without boards; the exception is handled by the caller's
            // InvalidOperationException filter.
            SelectedBoard = Boards[0]; AusgewaehltesObjekt = ErkannteObjekte.FirstOrDefault();
            // Setting SelectedBoard during suspension raises events, but the dirty flags are reset
            // here anyway.
            _boardNumber = Boards.Count; _dirty = _recoveryPending = false;
            _loadedBoardEditingPending = true;
        }
        finally { _suspend = false; }
    }
    static BoardViewModel RestoreBoard(StoredBoard saved, string name, bool prepareLabels = true)
    {
        // An empty id from older files gets a fresh one, so every board copy has a distinct
        // workspace.
        var board = new BoardViewModel(name) { WorkspaceId = saved.WorkspaceId == Guid.Empty ? Guid.NewGuid() : saved.WorkspaceId,
            // Alte Projekte haben keine Marke dafür. Objekte, Löcher oder ein manuell geschlossener Arbeitsstand
            // zeigen aber genau, dass die Vorbereitung für diese Board-Kopie bereits abgeschlossen wurde.
            DesktopFolderReady = saved.DesktopFolderReady || saved.WorkspaceId != Guid.Empty || saved.Objects.Count > 0 || saved.Labels?.Count > 0,
            AllowCadSize = saved.AllowCadSize,
            PhotoEditPath = saved.PhotoEditPath,
            CreationTimeMilliseconds = Math.Clamp(saved.CreationTimeMilliseconds, 0, MaximumBoardWorkMilliseconds),
            CreationTimeCompleted = saved.CreationTimeCompleted,
            LastImageDirectory = saved.LastImageDirectory, Laenge = saved.Length, Breite = saved.Width,
            MattenHoehe = saved.Height, Materialauswahl = saved.IsEsd ? "Schwarz-ESD" : saved.Color,
            Quantity = saved.Quantity, OrderSequence = saved.OrderSequence,
            BoardContours = ProjectStorage.RestoreBoardContours(saved), AlignmentGuide = saved.AlignmentGuide,
            DrawingLines = saved.Lines ?? [], CrossEdge = saved.CrossEdge ?? BoardCrossEdge.Default, Corners = saved.Corners ?? new(false, 4) };
        var scale = board.VorschauSkalierung;
        foreach (var label in saved.Labels ?? []) board.Labels.Add(new(label, scale));
        board.Dimensions = saved.Dimensions?.ToArray() ?? [];
        foreach (var placement in saved.Objects)
        {
            var detected = ProjectStorage.RestoreObject(placement.Object);
            // Positions are stored in millimetres and scaled to display units, while the unscaled
            // width and height are passed too as the real size.
            board.Objekte.Add(new(detected.Name, detected.ObjektKontur, placement.X * scale, placement.Y * scale, placement.Width * scale, placement.Height * scale, placement.Width, placement.Height,
                detected.Polygone, detected.Quelldatei, detected.Referenz, detected.MmPerPixel, detected.Figure) { Rotation = placement.Rotation,
                    TouchGroup = null, ArrangementGroup = placement.ArrangementGroup, PhotoOrigin = placement.PhotoOrigin is { } origin ? (origin.SessionId, origin.ObjectId) : null });
        }
        UpdateMillingDepthConflicts(board);
        // Apply passes false here and prepares labels later through PrepareBoardObjectEditing once
        // the window exists.
        if (prepareLabels) board.UpdateDepthLabels();
        return board;
    }
}
