using System.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    private async void OpenCadSource(object sender, RoutedEventArgs e)
    {
        if (_changingCad || _externalCad is not { } session) return;
        var picker = new Microsoft.Win32.OpenFileDialog
        {
            Title = "DXF als CAD-Arbeitskopie öffnen",
            Filter = "DXF-Zeichnung|*.dxf",
            InitialDirectory = Path.GetDirectoryName(session.SourcePath ?? session.DrawingPath)
        };
        if (picker.ShowDialog(this) != true) return;

        _changingCad = true;
        try
        {
            var executable = ExternalCadSession.FindExecutable()
                ?? throw new FileNotFoundException("LibreCAD.exe nicht gefunden.");
            // The drawing is copied off the UI thread; the session may have been replaced while
            // waiting, so it is checked again before starting the program.
            await Task.Run(() => session.UseDrawing(picker.FileName));
            if (_externalCad != session) return;
            session.Start(executable);
            StartCadWatching();
            StartCadExitWatching(session);
            ShowCadWorkingFile(session);
            if (DataContext is MainWindowViewModel viewModel)
                viewModel.Status = "Arbeitskopie geöffnet. Strg+S übernimmt die Zeichnung in Board IT und schließt LibreCAD. Die Vorlage bleibt unverändert.";
        }
        catch (Exception exc) when (exc is InvalidDataException or IOException or UnauthorizedAccessException or InvalidOperationException
                                              or ArgumentException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(this, exc.Message, "CAD-Arbeitskopie", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _changingCad = false;
            // The finally blocks call ReturnFromClosedCad because a close noticed while
            // _changingCad was set is deferred until the flag clears.
            await ReturnFromClosedCad();
        }
    }

    private void FinishExternalCad(object sender, RoutedEventArgs e)
    {
        // When the switch is set from code during a CAD change, it is not reset here.
        if (!_changingCad) CadModeSwitch.IsChecked = false;
    }

    private void ChooseCadResult(object sender, RoutedEventArgs e)
    {
        if (_changingCad || _externalCad is not { } session) return;
        var picker = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Bearbeitete CAD-DXF wählen",
            Filter = "DXF-Zeichnung|*.dxf",
            InitialDirectory = Path.GetDirectoryName(session.DrawingPath)
        };
        if (picker.ShowDialog(this) != true) return;
        // A manually chosen result file gets a fresh space assignment instead of keeping the one
        // from the working copy.
        try
        {
            session.UseDrawing(picker.FileName, copyAsTemplate: false);
        }
        catch (IOException exc)
        {
            MessageBox.Show(this, exc.Message, "CAD-Arbeitskopie", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        StartCadWatching();
        ShowCadWorkingFile(session);
        CadModeSwitch.IsChecked = false;
    }

    private void DiscardExternalCad(object sender, RoutedEventArgs e)
    {
        if (_changingCad) return;
        // Objects already imported from CAD are removed from the board before the mode is
        // released.
        if (_cadObjects.Length > 0 || _cadLabels.Length > 0 || _cadLines.Length > 0)
        {
            if (_cadBoard is { } cadBoard && DataContext is MainWindowViewModel viewModel)
                viewModel.DiscardCadObjects(cadBoard, _cadObjects, _cadLabels, _cadLines);
        }
        // The flag keeps the switch change below from starting its own CAD transition.
        _changingCad = true;
        try
        {
            _cadRequestedState = false;
            CadModeSwitch.IsChecked = false;
            ReleaseCadMode();
        }
        finally
        {
            _changingCad = false;
        }
    }

    private void StartCadDocumentWatching()
    {
        _cadDocumentTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _cadDocumentTimer.Tick += FollowCadDocument;
        _cadDocumentMonitor = new LibreCadDocumentMonitor((processId, title) =>
        {
            if (Dispatcher.HasShutdownStarted) return;
            _ = Dispatcher.BeginInvoke(() =>
            {
                if (_externalCad == null || _cadDocumentTimer == null) return;
                // LibreCAD marks unsaved changes with a trailing asterisk in the window title,
                // either bare or inside the closing bracket.
                var modified = title.TrimEnd().EndsWith("*]", StringComparison.Ordinal)
                    || title.TrimEnd().EndsWith('*');
                // A save is inferred when the same process's title goes from modified to
                // unmodified, or when the previous hint for an identical title was already a save.
                var transitioned = _previousCadDocumentTitle is { Modified: true } previous
                    && previous.ProcessId == processId && !modified;
                var saved = transitioned
                    || _cadDocumentHint is { Saved: true } hint && hint.ProcessId == processId
                    && hint.Title == title;
                _previousCadDocumentTitle = (processId, modified);
                _cadDocumentHint = (processId, title, saved);
                // Restarting the timer debounces title changes, so FollowCadDocument runs only 300
                // ms after the last one.
                _cadDocumentTimer.Stop();
                _cadDocumentTimer.Start();
            });
        });
    }

    private void StopCadDocumentWatching()
    {
        _cadDocumentMonitor?.Dispose();
        _cadDocumentMonitor = null;
        if (_cadDocumentTimer != null)
        {
            _cadDocumentTimer.Stop();
            _cadDocumentTimer.Tick -= FollowCadDocument;
            _cadDocumentTimer = null;
        }
        _cadDocumentHint = null;
    }

    private async void FollowCadDocument(object? sender, EventArgs e)
    {
        _cadDocumentTimer?.Stop();
        if (_externalCad is not { } session || _cadDocumentHint is not { } hint) return;
        // While another CAD change is in progress, the timer is restarted so this hint is retried
        // instead of lost.
        if (_changingCad)
        {
            _cadDocumentTimer?.Start();
            return;
        }
        _changingCad = true;
        try
        {
            string? path = null;
            // Up to three attempts; the 150 ms pause is only taken for a saved hint, whose file
            // may not be resolvable yet.
            for (var attempt = 0; attempt < 3 && path == null; attempt++)
            {
                path = await Task.Run(() => ExternalCadSession.ResolveOpenedDrawing(hint.Title));
                if (path == null && hint.Saved && attempt < 2) await Task.Delay(150);
            }
            if (path == null || _externalCad != session) return;
            // A write within the last ten seconds counts as belonging to this save, so the drawing
            // is imported right away instead of waiting for a later change.
            var justSaved = hint.Saved && File.GetLastWriteTimeUtc(path) >= DateTime.UtcNow.AddSeconds(-10);
            if (!await Task.Run(() => session.WatchOpenedDrawing(path, hint.ProcessId)))
            {
                if (justSaved) QueueCadReload(true);
                return;
            }
            StartCadWatching();
            StartCadExitWatching(session);
            ShowCadWorkingFile(session);
            if (DataContext is MainWindowViewModel mainViewModel)
                mainViewModel.Status = "Externe LibreCAD-Datei erkannt. Speichern oder zu Board IT zurückkehren, um die Objekte zu übernehmen.";
            if (justSaved)
                QueueCadReload(true);
            else if (IsActive)
                ScheduleCadReload();
        }
        catch (Exception exc) when (exc is InvalidDataException or IOException or UnauthorizedAccessException or InvalidOperationException
                                              or ArgumentException or System.ComponentModel.Win32Exception)
        {
            if (DataContext is MainWindowViewModel viewModel)
                viewModel.Status = $"Externe CAD-Datei noch nicht verbunden: {exc.Message}";
        }
        finally
        {
            _changingCad = false;
            await ReturnFromClosedCad();
        }
    }

    private async void StartCadExitWatching(ExternalCadSession session)
    {
        StopCadExitWatching();
        // Each watch owns its token; the finally only clears the field if a newer watch has not
        // already replaced it.
        using var cancellation = new CancellationTokenSource();
        _cadExitCancellation = cancellation;
        try
        {
            await session.WaitForClose(cancellation.Token);
            // The window may have closed, the session may have changed or the watch may have been
            // cancelled while waiting; in any of those cases the close is ignored.
            if (!IsLoaded || session != _externalCad || cancellation.IsCancellationRequested) return;
            _closedCadSession = session;
            await ReturnFromClosedCad();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception exc) when (exc is System.ComponentModel.Win32Exception or InvalidOperationException
                                              or ArgumentException)
        {
            if (!cancellation.IsCancellationRequested && session == _externalCad
                && DataContext is MainWindowViewModel viewModel)
                viewModel.Status = $"LibreCAD-Fensterüberwachung: {exc.Message}";
        }
        finally
        {
            if (_cadExitCancellation == cancellation) _cadExitCancellation = null;
        }
    }

    private void StopCadExitWatching()
    {
        _cadExitCancellation?.Cancel();
        _cadExitCancellation = null;
        _closedCadSession = null;
    }

    private async Task ReturnFromClosedCad()
    {
        // Runs at most once per closed session, and never while another CAD change holds the flag.
        if (_changingCad || _closedCadSession == null || _closedCadSession != _externalCad) return;
        _closedCadSession = null;
        _changingCad = true;
        try
        {
            // If nothing was imported, only the status is updated, but the editor is restored
            // either way.
            if (!await ImportSavedCadDrawing(includeUnchangedSource: true))
            {
                if (DataContext is MainWindowViewModel viewModel)
                    viewModel.Status = "LibreCAD geschlossen. Board IT Editor ist wieder aktiv.";
            }
        }
        catch (Exception exc) when (exc is InvalidDataException or IOException or UnauthorizedAccessException or InvalidOperationException
                                              or ArgumentException or COMException)
        {
            if (DataContext is MainWindowViewModel viewModel)
                viewModel.Status = $"LibreCAD geschlossen. CAD-Datei bleibt erhalten; Übernahme nicht möglich: {exc.Message}";
        }
        finally
        {
            ReturnToBoardEditor();
            _changingCad = false;
        }
    }


    private void StartCadWatching()
    {
        StopCadWatching();
        if (_externalCad is not { } session) return;
        _cadReloadTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _cadReloadTimer.Tick += ReloadSavedCadDrawing;
        // The whole folder is watched because programs often save through a temporary file and a
        // rename instead of writing in place.
        _cadWatcher = new FileSystemWatcher(Path.GetDirectoryName(session.ObservedDrawingPath)!)
        {
            Filter = "*.dxf",
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        _cadWatcher.Changed += CadDrawingChanged;
        _cadWatcher.Created += CadDrawingChanged;
        _cadWatcher.Renamed += CadDrawingChanged;
        // A watcher buffer overflow can drop events, so an error still schedules a reload.
        _cadWatcher.Error += (_, _) => QueueCadReload();
        _cadWatcher.EnableRaisingEvents = true;
        StartCadDocumentWatching();
    }

    private void CadDrawingChanged(object sender, FileSystemEventArgs e)
    {
        if (_externalCad == null || !string.Equals(Path.GetExtension(e.FullPath), ".dxf",
            StringComparison.OrdinalIgnoreCase)) return;
        QueueCadReload(true, e.FullPath);
    }

    private void QueueCadReload(bool fileSaved = false, string? drawingPath = null)
    {
        if (Dispatcher.HasShutdownStarted) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            // A save to a different DXF than the observed one is followed only if the session
            // accepts that path; the watchers are then moved to its folder.
            if (drawingPath is not null && !string.Equals(_externalCad?.ObservedDrawingPath ?? null, drawingPath, StringComparison.OrdinalIgnoreCase))
            {
                if (_externalCad is not { } session) return;
                try
                {
                    if (!session.FollowSavedDrawing(drawingPath)) return;
                    StartCadWatching();
                    ShowCadWorkingFile(session);
                }
                catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or InvalidOperationException
                                                      or ArgumentException or System.ComponentModel.Win32Exception)
                {
                    if (DataContext is MainWindowViewModel viewModel)
                        viewModel.Status = $"CAD-Speicherung noch nicht verbunden: {exc.Message}";
                    return;
                }
            }
            // The save flag is ORed in so a debounced reload still knows a save happened even if
            // later events carried false.
            _cadSaveDetected |= fileSaved;
            ScheduleCadReload();
        });
    }

    private void ScheduleCadReload()
    {
        if (_externalCad == null || _cadReloadTimer == null) return;
        _cadReloadTimer.Stop();
        _cadReloadTimer.Start();
    }

    private void StopCadWatching()
    {
        _cadSaveDetected = false;
        StopCadDocumentWatching();
        _cadWatcher?.Dispose();
        _cadWatcher = null;
        if (_cadReloadTimer != null)
        {
            _cadReloadTimer.Stop();
            _cadReloadTimer.Tick -= ReloadSavedCadDrawing;
            _cadReloadTimer = null;
        }
    }

    private async void ReloadSavedCadDrawing(object? sender, EventArgs e)
    {
        _cadReloadTimer?.Stop();
        if (_externalCad == null) return;
        if (_changingCad)
        {
            ScheduleCadReload();
            return;
        }
        _changingCad = true;
        try
        {
            // The flag is read and cleared before the import, so saves arriving during the import
            // trigger another reload.
            var fileSaved = _cadSaveDetected;
            _cadSaveDetected = false;
            // The session is only completed after a successful import; otherwise LibreCAD stays
            // open for another save.
            if (await ImportSavedCadDrawing(fileSaved))
            {
                await CompleteSavedCadSession();
                return;
            }
        }
        catch (Exception exc) when (exc is InvalidDataException or IOException or UnauthorizedAccessException or InvalidOperationException
                                              or ArgumentException or COMException)
        {
            if (DataContext is MainWindowViewModel viewModel)
                viewModel.Status = $"CAD-Speicherung noch nicht übernommen: {exc.Message} In LibreCAD erneut speichern oder CAD-Änderungen übernehmen wählen.";
        }
        finally
        {
            _changingCad = false;
            await ReturnFromClosedCad();
        }
    }

    private async Task<bool> ImportSavedCadDrawing(bool includeUnchangedSource = false)
    {
        if (_externalCad is not { } session || _cadBoard is not { } board || DataContext is not MainWindowViewModel model)
            return false;
        var length = board.Laenge;
        var width = board.Breite;
        var thickness = board.MattenHoehe;
        ExternalCadSession.SavedDrawing? saved = null;
        DxfImportService.Result import = default;
        // IO failures, typically the file still being locked by the writer, are retried three
        // times with 200 ms between attempts; the fourth failure propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                saved = await Task.Run(() => session.ReadSavedDrawing(includeUnchangedSource));
                if (saved == null) return false;
                import = await Task.Run(() =>
                {
                    // The import reads from the bytes already captured, so the file on disk can
                    // change without affecting this import.
                    using var stream = new MemoryStream(saved.Content, writable: false);
                    return DxfImportService.ReadCadObjects(stream, Path.GetFileNameWithoutExtension(saved.Path),
                        length, width, thickness);
                });
                break;
            }
            catch (IOException) when (attempt < 3)
            {
                await Task.Delay(200);
            }
        }
        // After the awaits the window may have closed or the session may have changed, so the
        // result is discarded.
        if (!IsLoaded || _externalCad != session) return false;
        // If any element could not be taken over, nothing is applied, so the board never holds a
        // partial drawing.
        if (import.Skipped > 0)
        {
            model.Status = $"CAD-Speicherung enthält {import.Skipped} noch nicht übernehmbare Element(e). "
                           + "Bitte diese in LibreCAD in Linien oder Polylinien auflösen und erneut speichern. "
                           + "Die vollständige Arbeitsdatei und der bisherige Boardinhalt bleiben erhalten; LibreCAD bleibt geöffnet.";
            if (import.IgnoredNumericLayers.Length > 0)
                model.Status += " " + import.NumericLayerNotice;
            return false;
        }
        var imported = model.ApplyCadObjects(board, import, _cadObjects, _cadLabels, _cadLines);
        _cadObjects = imported.Objects;
        _cadLabels = imported.Labels;
        _cadLines = imported.Lines;
        // The drawing is accepted only after the board has been updated from it.
        session.AcceptDrawing(saved);
        BoardSurface.Fit();
        return true;
    }

    private void BoardClipboardMenu(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The menu is not offered during any drag, resize, measure, tool or CAD mode, or when
        // another handler has already taken the click.
        if (e.Handled || Mouse.Captured != null || _changingCad || _externalCad != null
            || _layoutBeforeDrag != null || _boardSelection != null || IsObjectResizing
            || _recessBoard != null || _geometryTool != null || _labelBoard != null || BoardSurface.IsMeasuring
            || DataContext is not MainWindowViewModel viewModel) return;
        var menu = new ContextMenu { PlacementTarget = BoardSurface };
        void item(string header, string command, bool enabled)
        {
            var entry = new MenuItem { Header = header, IsEnabled = enabled };
            entry.Click += (_, _) => RunLayoutAction(command);
            menu.Items.Add(entry);
        }
        item("Kopieren", "Copy", viewModel.SelectedBoardObjects.Count > 0);
        item("Einfügen", "Paste", viewModel.HasLayoutClipboard);
        item("Löschen", "Delete", viewModel.SelectedBoardObjects.Count > 0);
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Limits a drag offset so the moving group stops short of overlapping other objects' frames,
    /// checking the swept path rather than only the end point. Finger recesses, through cuts,
    /// objects that ignore conflicts and members of the same touch or cut group never block.
    /// </summary>
    private Vector StopTranslationAtConflict(BoardViewModel board, Vector desired)
    {
        desired = StopTranslationAtGuide(board, desired);
        if (!RespectArrangementFrames || _dragGroup.Length == 0 || _dragGroup.All(member => member.Item1.IsFingerRecess)) return desired;
        var current = new Point(_dragGroup[0].Item1.X, _dragGroup[0].Item1.Y) - _dragGroup[0].Item2;
        var travel = desired - current;
        if (travel.LengthSquared < 1e-10) return desired;
        var snapshot = _dragConflictGeometry;
        // The cached conflict geometry is rebuilt whenever the board, the drag group instance or
        // the preview scale differs, since its frames and tolerances depend on all three.
        if (snapshot is null || snapshot.Board != board || !ReferenceEquals(snapshot.Group, _dragGroup)
            || snapshot.Scale != board.VorschauSkalierung)
            _dragConflictGeometry = snapshot = new DragConflictGeometry(board, _dragGroup, current);
        desired = snapshot.BoardLimit?.Clamp(desired, current) ?? desired;
        // The guide check runs again after clamping to the board limit, because the clamp can move
        // the target back onto a guide.
        desired = StopTranslationAtGuide(board, desired, current);
        // While the group is still entering the board, only the board and guide limits apply.
        if (_dragEnteringBoard) return desired;
        travel = desired - current;
        // A move that shrank to nothing after clamping returns the current position rather than
        // the requested one.
        if (travel.LengthSquared < 1e-10) return current;
        var moving = snapshot.Moving;
        var scale = board.VorschauSkalierung;
        // Tolerances scale with the preview so the same physical slack applies at every zoom; the
        // area tolerance uses scale squared because it is an area.
        var tolerance = Math.Max(1e-6, 0.001 * scale);
        var areaTolerance = 0.001 * scale * scale;

        // Bounds and frames of the objects at the current drag offset.
        Rect bounds(ObjectViewModel item) => snapshot.Bounds(item, current);
        double frameMargin(ObjectViewModel item) => snapshot.Frame(item) + tolerance;
        // Overlap of the moving geometry, shifted by the given offset from where the snapshot
        // placed it, with a standing geometry.
        double overlapArea(Geometry moving, Geometry standing, Vector offset) =>
            snapshot.IntersectionArea(moving, standing, offset, tolerance);
        var pairs = new List<(Geometry MovingFrame, Geometry OtherFrame, Geometry? MovingBody, Geometry? OtherBody,
            double PreviousArea, double PreviousMaterialArea)>();
        foreach (var item in moving.Where(item => !item.IsFingerRecess && !item.IsThroughCut
                                            && !item.IgnoreObjectConflicts))
        {
            // The inflated bounds are unioned with themselves shifted by the travel, so one
            // rectangle covers the whole sweep and cheaply rejects far-away objects before any
            // geometry is compared.
            var expanded = bounds(item);
            expanded.Inflate(frameMargin(item), frameMargin(item));
            var sweep = expanded;
            sweep.Offset(travel);
            expanded.Union(sweep);
            foreach (var other in snapshot.Items)
            {
                if (moving.Contains(other) || other.IsFingerRecess || other.IsThroughCut
                    || other.IgnoreObjectConflicts
                    || item.TouchGroup is { } itemGroup && other.TouchGroup == itemGroup
                    || item.CutGroup is { } itemCutGroup && other.CutGroup == itemCutGroup) continue;
                var otherBounds = bounds(other);
                otherBounds.Inflate(frameMargin(other), frameMargin(other));
                if (!expanded.IntersectsWith(otherBounds)) continue;
                var movingFrame = snapshot.Frames.GeometryOf(item);
                var otherFrame = snapshot.Frames.GeometryOf(other);
                var previous = current - snapshot.Displacement;
                // Overlap that already existed before this move is recorded so pairs that start
                // out overlapping can still be judged by whether they get worse rather than being
                // frozen in place.
                var previousArea = overlapArea(movingFrame, otherFrame, previous);
                // Body geometry is only fetched when the frames already overlap, keeping the
                // common non-overlapping case cheap.
                var movingBody = previousArea <= 0 ? null : snapshot.Bodies.GeometryOf(item);
                var otherBody = movingBody is null ? null : snapshot.Bodies.GeometryOf(other);
                pairs.Add((movingFrame, otherFrame, movingBody, otherBody, previousArea,
                    movingBody is null ? 0 : overlapArea(movingBody, otherBody!, previous)));
            }
        }
        if (pairs.Count == 0) return desired;
        // A fraction of the travel is allowed when no frame overlap grows by more than the area
        // tolerance, and where frames already overlapped at the start the bodies do not overlap
        // more either.
        bool allows(double fraction)
        {
            var offset = current + travel * fraction - snapshot.Displacement;
            foreach (var pair in pairs)
            {
                if (overlapArea(pair.MovingFrame, pair.OtherFrame, offset) > pair.PreviousArea + areaTolerance) return false;
                if (pair.MovingBody is not null && pair.OtherBody is not null
                    && overlapArea(pair.MovingBody, pair.OtherBody, offset) > pair.PreviousMaterialArea + areaTolerance) return false;
            }
            return true;
        }
        var stopwatch = Stopwatch.StartNew();
        // About one sample per preview-scale unit of travel, clamped to 1..64; e.g. travel 25 at
        // scale 2 gives 13 steps, and travel 1000 at scale 1 is capped at 64.
        var steps = (int)Math.Clamp(Math.Ceiling(travel.Length / Math.Max(.1, scale)), 1, 64);
        var allowed = 0.0;
        for (var index = 1; index <= steps; index++)
        {
            var candidate = (double)index / steps;
            if (allows(candidate))
            {
                allowed = candidate;
                continue;
            }
            // Bisects between the last allowed fraction and the first blocked one, at most 9
            // halvings and only while the whole check is under 40 ms, so a slow geometry test
            // cannot stall the drag.
            for (var search = 0; search < 9 && stopwatch.ElapsedMilliseconds < 40; search++)
            {
                var middle = (allowed + candidate) / 2;
                if (allows(middle)) allowed = middle;
                else candidate = middle;
            }
            // Stops at the last fraction that passed, never at the blocked one, so the group ends
            // just before the conflict.
            return current + travel * allowed;
        }
        return desired;
    }
}
