using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using ShadowBoardDesigner.Services;
using System.Windows;
using System.Windows.Threading;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// Marks each board's clearance conflicts and asks whether they are intended. Returns true when
    /// there are none or the user answers Yes. A No leaves the markings in place and cancels the
    /// export.
    /// </summary>
    private async Task<bool> ConfirmExportClearance(Window owner, BoardViewModel[] boards, ExportPreparation prepared)
    {
        var affected = boards.Select((board, index) =>
        {
            // Conflicts is indexed in step with boards, so both arrays must come from the same
            // snapshot in the same order.
            var conflict = prepared.Conflicts[index];
            board.SetExportConflictLocations(conflict.Locations);
            var current = conflict.Objects.Select(objectIndex => board.Objekte[objectIndex]).ToHashSet();
            // Objects flagged on the last run that are no longer in conflict get their flag
            // cleared here. Otherwise a stale red outline would stay.
            if (_clearanceConflicts.TryGetValue(board, out var previous))
                foreach (var item in previous.Item2.Except(current)) item.SetClearanceConflict(false, false);
            foreach (var item in current) item.SetClearanceConflict(true, true);
            // Dropping the entry for a conflict-free board lets the next run skip clearing it.
            if (current.Count == 0) _clearanceConflicts.Remove(board);
            else _clearanceConflicts[board] = (new(), current, true);
            var names = string.Join(", ", current.Select(item => item.Name));
            return (Board: board, Count: current.Count, conflict.BoardCollision, Names: names);
        }).Where(entry => entry.Count > 0).ToArray();
        // With no affected board the dialog is skipped entirely and the export proceeds.
        if (affected.Length == 0) return true;

        // Auf ein konfliktbetroffenes Board fokussieren.
        if (!affected.Any(entry => ReferenceEquals(entry.Board, SelectedBoard))) SelectedBoard = affected[0].Board;

        if (Application.Current.MainWindow is MainWindow mainWindow && SelectedBoard is { } reviewBoard)
            mainWindow.ShowExportConflictReview(reviewBoard);
        // Lets the UI render the conflict review before the modal box blocks input.
        await Dispatcher.Yield(DispatcherPriority.Background);
        var details = string.Join("\n", affected.Select(entry => $"{entry.Board.Name} · {entry.Count} betroffene Objekte{(entry.BoardCollision ? " · Randabstand unterschritten" : "")}\n{entry.Names}"));
        var message = "Bei markierten Objekten unterschreitet der Abstand zu anderen Objekten oder zum Boardrand den zulässigen Wert. Die betroffenen Objekte sind rot, bei roter Einlage blau markiert. Die konkreten Konfliktstellen sind zusätzlich mit K1, K2 … eingekreist und erscheinen ebenso in der Freigabezeichnung. Mit Nein zurück zum Prüfen im Layout.\n\n" + details + "\n\nSind diese Überlagerungen bzw. Abstände gewollt? Mit Ja bestätigen und senden. Die bestätigten Stellen erhalten ein grünes Häkchen in der Freigabezeichnung.";
        // Defaults to No, so pressing Enter by accident returns to the layout instead of
        // exporting.
        if (MessageBox.Show(owner, message, "Abstandskonflikte beim DXF-Export", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            // Only boards that actually had conflicts get the acceptance flag, which drives the
            // check marks in the approval drawing.
            foreach (var entry in affected)
                entry.Board.ExportConflictsAccepted = true;
            return true;
        }
        Status = "DXF-Export abgebrochen. Die Abstandskonflikte sind im Layout markiert.";
        return false;
    }

    internal void OpenImportedBoard(ShadowBoardDesigner.Services.DxfImportService.Result import, string format)
    {
        var source = import.Board;
        // DXF has no depth/type metadata: treat closed contours as cutouts/pockets (Teildurchbruch default).
        if (format == "DXF")
            source = source with { Objects = source.Objects.Select(placement => placement with { Object = placement.Object with { Polygons = placement.Object.Polygons.Select(polygon => polygon with { IsImportedContour = true }).ToList() } }).ToList() };
        // A blank board is replaced only in an untouched, unsaved session with a single empty
        // board and nothing detected. Otherwise the import is added as a new board.
        var replaceBlankBoard = !_dirty && _projectPath is null && Boards.Count == 1 && Boards[0].Objekte.Count == 0 && ErkannteObjekte.Count == 0;
        var name = source.Name;
        // Appends " (2)", " (3)" … until the name is unique, ignoring case. For example, with
        // "Tray" and "Tray (2)" present, the import becomes "Tray (3)".
        if (!replaceBlankBoard) for (var number = 2; Boards.Any(existing => string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase)); number++) name = $"{source.Name} ({number})";
        var board = RestoreBoard(source, name, prepareLabels: true);
        if (replaceBlankBoard) Boards[0] = board; else Boards.Add(board);
        SelectedBoard = board;
        var gapProblems = 0;
        // Profiles must be computed before the clearance check, because the check and the
        // milling-depth flag read them.
        if (format is "STEP" or "DXF")
        {
            UpdateBoardProfiles(board, forExport: false);
            var check = CheckBoardClearance(board, false, false);
            // Counts each object once, even if it has both a clearance conflict and a
            // milling-depth conflict.
            gapProblems = board.Objekte.Count(item => check.Conflicts.Contains(item) || item.HasMillingDepthConflict);
        }
        Status = $"„{board.Name}“ aus {format} geöffnet · {board.Objekte.Count} Objekt(e).";
        if (board.Labels.Count > 0) Status += $" {board.Labels.Count} Laserbeschriftung(en) übernommen.";
        if (gapProblems > 0) Status += $" {gapProblems} Objekt(e) mit Rand-/Abstandskonflikt oder zu geringer Restbodenstärke rot umrandet; vollständig zur Korrektur übernommen.";
        var throughCuts = board.Objekte.Count(item => item.IsThroughCut);
        if (throughCuts > 0) Status += $" {throughCuts} Durchbruch/Durchbrüche mit voller Boarddicke.";
        if (board.Objekte.Count > 0) Status += " Ziehen verschiebt, Doppelklick öffnet die Eigenschaften.";
        if (import.Skipped > 0) Status += $" {import.Skipped} nicht unterstützte oder offene Elemente übersprungen.";
        if (import.IgnoredNumericLayers.Length != 0) Status += " " + import.NumericLayerNotice;
        // Polygons with depth 0 have no depth set yet, which is the case for DXF contours.
        if (board.Objekte.Any(item => item.Polygone.Any(polygon => polygon.DepthMm == 0))) Status += " Offene Frästiefen im Layout einstellen.";
    }

    private void ShowReadyBoardAfterSending(BoardViewModel sentBoard)
    {
        if (Application.Current.MainWindow is MainWindow main) main.PrepareNextBoardPhotoImport();
        var number = 1;
        while (Boards.Any(board => string.Equals(board.Name, $"Board {number}", StringComparison.OrdinalIgnoreCase))) number++;
        // The new board carries over mat height, material and corners from the board just sent, so
        // a series keeps its settings.
        var blank = new BoardViewModel($"Board {number}")
        {
            MattenHoehe = sentBoard.MattenHoehe,
            Materialauswahl = sentBoard.Materialauswahl,
            Corners = sentBoard.Corners
        };
        Boards.Add(blank);
        SelectedBoard = blank;
        ClearPhotoSession();
        Status = "Dein Board IT creator steht bereit";
    }

    /// <summary>
    /// Restores every board from the snapshot instead of the live view models, so UI edits during
    /// the export cannot change the result. Conflicts and drawings are indexed by board position.
    /// </summary>
    private static Task<ExportPreparation> PrepareExport(ProjectState snapshot, bool includeManufacturing = true)
    {
        // Synchronous WPF work; keep it off the UI thread and on an STA worker.
        var completion = new TaskCompletionSource<ExportPreparation>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Completes the task from this thread. RunContinuationsAsynchronously keeps awaiting code
        // from running on this STA worker.
        var thread = new Thread(() =>
        {
            try
            {
                var profiles = new Dictionary<(int Board, int Object), ClosedPolyline>();
                var recesses = new HashSet<(int Board, int Object)>();
                var drawings = new ApprovalBoardImage.Snapshot[snapshot.Boards.Count];
                var conflicts = new ExportConflict[snapshot.Boards.Count];
                var exportBoards = new List<StoredBoard>();
                for (var boardIndex = 0; boardIndex < snapshot.Boards.Count; boardIndex++)
                {
                    var stored = snapshot.Boards[boardIndex];
                    // prepareLabels is false because depth labels are only shown in the window, not
                    // on this background thread.
                    var board = RestoreBoard(stored, stored.Name, prepareLabels: false);
                    CalculateBoardProfiles(board, forExport: true);
                    var clearance = new BoardClearanceCheck().Check(board, null, false, captureLocations: true);
                    // Conflicting objects are stored as indices, so the caller can map them back
                    // onto its own live boards.
                    conflicts[boardIndex] = new(clearance.Conflicts.Select(board.Objekte.IndexOf).ToArray(), clearance.BoardCollision, clearance.Locations);
                    var objects = new List<StoredPlacement>();
                    for (var index = 0; index < board.Objekte.Count; index++)
                    {
                        var item = board.Objekte[index];
                        if (item.BoardProfile is { } profile)
                            profiles.Add((boardIndex, index), profile.Clone());
                        if (item.IsEdgeRecess)
                            recesses.Add((boardIndex, index));
                        // Record the same effective depth/type interpretation used by the on-screen pockets.
                        var placement = stored.Objects[index];
                        // Assumes stored.Objects, board.Objekte and their polygon lists align one
                        // to one, as RestoreBoard produced them.
                        objects.Add(placement with { Object = placement.Object with { Polygons = placement.Object.Polygons.Select((polygon, polygonIndex) => polygon with { DepthMm = item.WithEffectiveDepth(item.Polygone[polygonIndex]).DepthMm }).ToList() } });
                    }
                    exportBoards.Add(stored with { Objects = objects });
                    drawings[boardIndex] = ApprovalBoardImage.CaptureDrawing(board, clearance: clearance);
                }
                var exportState = snapshot with { Boards = exportBoards };
                var depthProblems = DxfExportService.DepthProblems(exportState.Boards);
                // Manufacturing files are produced only when no board has a depth problem.
                // Otherwise the files array is empty and the depth problems are reported instead.
                var files = depthProblems.Count == 0 && includeManufacturing
                    ? DxfExportService.Prepare(exportState.Boards, profiles, recesses)
                    : Array.Empty<DxfExportFile>();
                completion.SetResult(new(exportState, files, drawings, conflicts, depthProblems));
            }
            catch (Exception exception) { completion.SetException(exception); }
        }) { IsBackground = true, Name = "Board IT Exportvorbereitung" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    private static Task<ApprovalBoardImage> RenderApprovalPdf(string path, StoredBoard board, ProjectState state, ApprovalBoardImage.Snapshot drawing, bool hasContourConflict, int revisionIndex, bool customerReceipt = false, ApprovalBoardImage? preparedImage = null)
    {
        var completion = new TaskCompletionSource<ApprovalBoardImage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // A prepared image is reused so the drawing is not rendered twice. The returned image
            // can be passed back on later calls.
            try { var image = preparedImage ?? drawing.Render(); ApprovalDrawingPdf.Write(path, board, state, image, hasContourConflict, revisionIndex, customerReceipt); completion.SetResult(image); }
            catch (Exception exception) { completion.SetException(exception); }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    internal async Task SaveBoardInterim()
    {
        // Ignored while exporting or while a save is already running. _savingBoardInterim also
        // disables the editor through IsEditorAvailable.
        if (_exporting || _savingBoardInterim || SelectedBoard is not { } board) return;
        _savingBoardInterim = true; OnPropertyChanged(nameof(IsEditorAvailable));
        using var activity = OperationActivity.Current.Begin("Board-Zwischenstand speichern …");
        try
        {
            if (_desktopWrite is { IsCompleted: false } desktopWrite) await desktopWrite;
            if (_recoveryWrite is { IsCompleted: false } recoveryWrite) await recoveryWrite;
            // Rechecked after each await, because an export may start or the board may be removed
            // while waiting.
            if (_exporting || !Boards.Contains(board)) return;
            var directory = GetBoardDirectory(board, true);
            // Always make the current photo and point editor recoverable before the file write completes.
            if (ReferenceEquals(_lastPhotoBoard, board) && _lastPhotoSession is { CanResumePhoto: true } photoSession)
                board.PhotoEditPath = await photoSession.SaveBoardEditingArchiveAsync(directory) ?? board.PhotoEditPath;
            if (_exporting || !Boards.Contains(board)) return;
            var state = ProjectStorage.Capture(this, false);
            // Board selection is by WorkspaceId. Single throws InvalidOperationException when it
            // is missing, and that lands in the catch below.
            var stored = state.Boards.Single(item => item.WorkspaceId == board.WorkspaceId);
            // The file holds only this one board, marked as having its desktop folder ready.
            state = state with { Boards = new(1) { stored with { DesktopFolderReady = true } } };
            var safeId = DxfExportService.SafeFileStem(board.Name, "Board", 80, null);
            var path = Path.Combine(directory, safeId + "_Zwischenstand.boardit");
            await Task.Run(() => ProjectStorage.Save(path, state, false, null));
            Status = $"Board-Zwischenstand gespeichert: {path} · Über Board laden wiederherstellen.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException or NotSupportedException or COMException)
        {
            Status = $"Board-Zwischenstand nicht gespeichert: {exception.Message}";
        }
        finally { _savingBoardInterim = false; OnPropertyChanged(nameof(IsEditorAvailable)); }
    }
}
