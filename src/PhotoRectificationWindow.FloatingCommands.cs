using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ShadowBoardDesigner.Services;
using Windows.UI;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private void InitializePhotoFloatingCommands()
    {
        if (_photoFloatingInitialized) return;
        _photoFloatingInitialized = true;
        FloatingCommandVisibility.Track(this, RefreshPhotoFloatingCommandVisibility);
        _photoCommandWorkspace.AllowDrop = true;
        _photoCommandWorkspace.PreviewDragOver += (_, e) =>
        {
            if (_photoToolbarDragging?.TryReadAction(e.Data, out var id) != true || !_photoPersonalActions.ContainsKey(id)) return;
            e.Handled = true;
            e.Effects = PhotoFloatingCommandsEnabled
                ? e.AllowedEffects.HasFlag(DragDropEffects.Copy) ? DragDropEffects.Copy : DragDropEffects.Move
                : DragDropEffects.None;
        };
        _photoCommandWorkspace.PreviewDrop += async (_, e) =>
        {
            if (!PhotoFloatingCommandsEnabled || _photoToolbarDragging?.TryReadAction(e.Data, out var id) != true || !_photoPersonalActions.ContainsKey(id)) return;
            e.Handled = true;
            e.Effects = e.AllowedEffects.HasFlag(DragDropEffects.Copy) ? DragDropEffects.Copy : DragDropEffects.Move;
            PlacePhotoFloatingCommand(id, e.GetPosition(_photoCommandFields));
            await SavePhotoFloatingCommands();
        };
        _photoCommandFields.SizeChanged += (_, _) =>
        {
            // Stored positions are fractions, so each frame is re-placed from them on resize. The
            // stored fraction itself is left unchanged, so shrinking and regrowing the canvas does
            // not lose the layout.
            foreach (var (frame, position) in _photoFloatingCommands.Values)
                PositionFloatingFrame(frame, new Point(position.X * _photoCommandFields.ActualWidth, position.Y * _photoCommandFields.ActualHeight));
        };
    }

    private async Task LoadPhotoFloatingCommands()
    {
        // Loads are serialized so a second load never clears the canvas while an earlier one is
        // still placing frames.
        if (_photoFloatingLoadTask is { IsCompleted: false } pending) await pending;
        _photoFloatingLoadTask = LoadPhotoFloatingCommandsCore();
        await _photoFloatingLoadTask;
    }

    internal Task<bool> CaptureFloatingLayout() => SavePhotoFloatingCommands();

    internal async Task ReloadFloatingLayout()
    {
        if (_photoFloatingLoadTask is { IsCompleted: false } pending) await pending;
        _photoFloatingProfile = null;
        await LoadPhotoFloatingCommands();
    }

    private async Task LoadPhotoFloatingCommandsCore()
    {
        if (Application.Current is not App app) return;
        var profile = (PhotoPersonalContact is { } contact ? PersonalToolbarStore.Key(contact) : "Default") + "/floating-photo";
        // The same profile is not reloaded. ReloadFloatingLayout clears the profile first to force
        // a fresh read.
        if (_photoFloatingProfile == profile) return;
        _photoCommandFields.Children.Clear();
        _photoFloatingCommands.Clear();
        _photoFloatingProfile = profile;
        try
        {
            var saved = await app.PersonalToolbars.Read(profile);
            // Yielding until Loaded priority gives the canvas a layout pass before saved fractions
            // are multiplied by ActualWidth and ActualHeight.
            await Dispatcher.Yield(DispatcherPriority.Loaded);
            // The window may have closed, or another profile may have been selected, while
            // reading. In that case the stale result is dropped.
            if (_closed || _photoFloatingProfile != profile) return;
            // At most 100 entries are read. Entries that are unparsable, unknown, non-finite or
            // duplicate are skipped one by one instead of failing the whole load.
            foreach (var item in (saved ?? []).Take(100))
            {
                PhotoFloatingCommand? command;
                try { command = JsonSerializer.Deserialize<PhotoFloatingCommand>(item); }
                catch (JsonException) { continue; }
                if (command is null || !_photoPersonalActions.ContainsKey(command.Id) || !double.IsFinite(command.X)
                    || !double.IsFinite(command.Y) || _photoFloatingCommands.ContainsKey(command.Id)) continue;
                // The clamped fraction is kept as the saved position so it survives a zero-sized
                // canvas. Recomputing it from the pixel position would collapse it to 0.
                PlacePhotoFloatingCommand(command.Id, new Point(
                    Math.Clamp(command.X, 0, 1) * _photoCommandFields.ActualWidth,
                    Math.Clamp(command.Y, 0, 1) * _photoCommandFields.ActualHeight), command with
                {
                    X = Math.Clamp(command.X, 0, 1),
                    Y = Math.Clamp(command.Y, 0, 1)
                });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or COMException)
        {
            // Clearing the profile only if it is still ours lets a later load retry, and stops a
            // save from overwriting the stored layout with an empty one.
            if (_photoFloatingProfile == profile) _photoFloatingProfile = null;
            _status.Text = "Freie Befehlsfelder konnten nicht geladen werden: " + ex.Message;
        }
    }

    private async Task<bool> SavePhotoFloatingCommands()
    {
        if (_photoFloatingLoadTask is { IsCompleted: false } pending) await pending;
        // With no profile loaded there is nowhere to save. This counts as success only when there
        // is nothing to lose.
        if (Application.Current is not App app || _photoFloatingProfile is not { } profile) return _photoFloatingCommands.Count == 0;
        var items = _photoFloatingCommands.Values.Select(entry => JsonSerializer.Serialize(entry.Position)).ToArray();
        try { await app.PersonalToolbars.Save(profile, items); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or COMException)
        { _status.Text = "Freie Befehlsfelder konnten nicht gespeichert werden: " + ex.Message; return false; }
    }

    private void PlacePhotoFloatingCommand(string id, Point point, PhotoFloatingCommand? savedPosition = null)
    {
        if (!_photoPersonalActions.TryGetValue(id, out var action)) return;
        if (_photoFloatingCommands.TryGetValue(id, out var existing))
        {
            // A saved position is restored as is. A dropped position is snapped and then
            // re-derived from the resulting pixel location.
            PositionFloatingFrame(existing.Frame, point, savedPosition is null);
            if (savedPosition is not null)
                _photoFloatingCommands[id] = (existing.Frame, savedPosition);
            else RememberFloatingPosition(id, existing.Frame);
            return;
        }
        var command = CreatePhotoToolbarButton(action);
        command.ContentTemplate = (DataTemplate)FindResource("ActionContentTemplate");
        command.MaxWidth = 260;
        command.Padding = new Thickness(6, 4, 6, 4);
        foreach (var property in new[] { Control.BackgroundProperty, Control.ForegroundProperty, Control.BorderBrushProperty })
            command.SetBinding(property, new Binding { Source = action.Source, Path = new PropertyPath(property) });
        var close = new Button
        {
            Content = "×", Width = 22, Height = 22, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), Margin = new Thickness(2),
            ToolTip = "Dieses freie Befehlsfeld entfernen"
        };
        var layout = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        layout.Children.Add(close);
        layout.Children.Add(command);
        var frame = new Border
        {
            Child = layout, Background = Brushes.WhiteSmoke, BorderBrush = Brushes.SlateGray,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(2),
            ToolTip = "Klicken führt den Befehl aus. Mit gedrückter linker Maustaste ziehen verschiebt das Feld."
        };
        _photoCommandFields.Children.Add(frame);
        // Measuring before the first layout gives DesiredSize, which PositionFloatingFrame uses to
        // clamp the frame inside the canvas.
        frame.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _photoFloatingCommands[id] = (frame, savedPosition ?? new PhotoFloatingCommand(id, 0, 0));
        PositionFloatingFrame(frame, point, savedPosition is null);
        if (savedPosition is null) RememberFloatingPosition(id, frame);
        FloatingCommandVisibility.Update(frame, action.Source);
        frame.Loaded += (_, _) => FloatingCommandVisibility.Update(frame, action.Source);
        close.Click += async (_, e) =>
        {
            e.Handled = true;
            if (!_photoFloatingCommands.TryGetValue(id, out var removed)) return;
            // The profile is captured so undo and redo act only while that same profile is loaded.
            // After a profile switch they do nothing.
            var profile = _photoFloatingProfile;
            _photoCommandFields.Children.Remove(frame);
            _photoFloatingCommands.Remove(id);
            // The undo entry re-places the removed frame at its saved fractions and returns the
            // action that removes it again.
            Func<Action> redo = () =>
            {
                if (_photoFloatingProfile == profile)
                {
                    PlacePhotoFloatingCommand(id, new Point(removed.Position.X * _photoCommandFields.ActualWidth,
                        removed.Position.Y * _photoCommandFields.ActualHeight), removed.Position);
                    _ = SavePhotoFloatingCommands();
                }
                return () =>
                {
                    if (_photoFloatingProfile != profile) return;
                    if (_photoFloatingCommands.Remove(id, out var restored)) _photoCommandFields.Children.Remove(restored.Frame);
                    _ = SavePhotoFloatingCommands();
                };
            };
            // The profile is recorded against the history entry so that entry can be tied to the
            // profile it belongs to.
            _photoFloatingHistoryProfiles[redo] = profile!;
            RecordObjectEdit(null, redo);
            UpdateButtons();
            await SavePhotoFloatingCommands();
        };
        var pressed = (Point?)null;
        var origin = new Point();
        var moving = false;
        frame.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Presses on the close button are ignored so clicking × never starts a move.
            if (close.IsMouseOver) return;
            pressed = e.GetPosition(_photoCommandFields);
            origin = new Point(Canvas.GetLeft(frame), Canvas.GetTop(frame));
        };
        frame.AddHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler((_, e) =>
        {
            if (pressed is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
            var delta = e.GetPosition(_photoCommandFields) - start;
            if (!moving)
            {
                // Below the system drag distance the press stays a click, so the command button
                // still runs its command.
                if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                    Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                // The command button may hold the capture from its own press. It is released so
                // the frame can take the capture and receive the moves.
                command.ReleaseMouseCapture();
                // If capture fails, the press is dropped rather than moving without capture.
                if (!frame.CaptureMouse()) { pressed = null; return; }
                moving = true;
                frame.Cursor = Cursors.SizeAll;
            }
            PositionFloatingFrame(frame, origin + delta, align: true);
            RememberFloatingPosition(id, frame);
            e.Handled = true;
        }), true);
        frame.PreviewMouseLeftButtonUp += async (_, e) =>
        {
            pressed = null;
            if (!moving) return;
            moving = false;
            frame.Cursor = null;
            frame.ReleaseMouseCapture();
            e.Handled = true;
            RememberFloatingPosition(id, frame);
            await SavePhotoFloatingCommands();
        };
        frame.LostMouseCapture += async (_, e) =>
        {
            // Only the frame's own loss of capture counts. Bubbled losses from children, or a
            // capture still held, are ignored. A capture lost mid-move still saves the last
            // remembered position.
            if (!ReferenceEquals(e.OriginalSource, frame) || frame.IsMouseCaptured) return;
            var wasMoving = moving;
            moving = false;
            pressed = null;
            frame.Cursor = null;
            if (wasMoving) await SavePhotoFloatingCommands();
        };
    }

    private void PositionFloatingFrame(Border frame, Point point, bool align = false)
    {
        if (align)
            if (_alignFloatingButtons.IsChecked == true) point = FloatingPanelAlignment.Snap(_photoCommandFields, frame, point);
        // Before the first render RenderSize is zero, so the measured DesiredSize is used for
        // clamping.
        var size = frame.RenderSize.Width > 0 ? frame.RenderSize : frame.DesiredSize;
        // The upper bound is at least 0, so a frame wider than the canvas is pinned to the left
        // edge instead of producing an inverted range.
        Canvas.SetLeft(frame, Math.Clamp(point.X, 0, Math.Max(0, _photoCommandFields.ActualWidth - size.Width)));
        Canvas.SetTop(frame, Math.Clamp(point.Y, 0, Math.Max(0, _photoCommandFields.ActualHeight - size.Height)));
    }

    /// <summary>
    /// Positions are stored as fractions of the workspace size, so a frame at left 150 on a
    /// 600-wide canvas is saved as 0.25. Dividing by at least 1 keeps a not-yet-laid-out canvas
    /// from producing infinity or NaN.
    /// </summary>
    private void RememberFloatingPosition(string id, Border frame) => _photoFloatingCommands[id] = (frame, new PhotoFloatingCommand(
        id, Canvas.GetLeft(frame) / Math.Max(1, _photoCommandFields.ActualWidth), Canvas.GetTop(frame) / Math.Max(1, _photoCommandFields.ActualHeight)));

    private void RefreshPhotoFloatingCommandVisibility()
    {
        foreach (var (id, command) in _photoFloatingCommands)
            if (_photoPersonalActions.TryGetValue(id, out var action)) FloatingCommandVisibility.Update(command.Frame, action.Source);
    }

    internal async Task<bool> ResetPhotoFloatingCommandPositions()
    {
        // Pending loads are awaited so a reset is not refilled by a load that finishes afterwards.
        if (_photoFloatingLoadTask is { IsCompleted: false } pending) await pending;
        _photoCommandFields.Children.Clear();
        _photoFloatingCommands.Clear();
        return await SavePhotoFloatingCommands();
    }

    private async Task SavePhotoCommandPositions()
    {
        var ok = await SavePhotoFloatingCommands();
        // Both stores are saved. The status reports success only if each one succeeded.
        if (Application.Current is App app && app.UserPreferences is { } preferences) ok &= await preferences.Flush();
        _status.Text = ok ? "Schaltflächenpositionen für diesen Benutzer gespeichert." : "Schaltflächenpositionen konnten nicht vollständig gespeichert werden.";
    }

    private bool FormPointToolActive => _buildShape.IsChecked == true || _buildCircle.IsChecked == true || IsPolygonToolActive;

    private bool BeginFormPointDrag(Point pointer)
    {
        if (!FormPointToolActive || _tracePoints.Count == 0 || _corrected is null) return false;
        // The trace point nearest to the pointer is picked by squared distance, which avoids a
        // square root per point.
        var index = Enumerable.Range(0, _tracePoints.Count).MinBy(index => (_tracePoints[index] - pointer).LengthSquared);
        // The hit radius is the larger of 0.75 mm and 5 screen pixels in canvas units. For
        // example, at 0.1 mm per pixel the first term is 7.5.
        var threshold = Math.Max(0.75 / _corrected.MmPerPixel, 5 * _canvas.Width / Math.Max(1, _view.Width));
        if ((_tracePoints[index] - pointer).Length > threshold) return false;
        // A nearby point returns true even if capture fails, so the press is still consumed and no
        // new point is added.
        if (_canvas.CaptureMouse())
        {
            _shapeDrag = (index, pointer, _tracePoints[index]);
            _canvas.Focus();
            UpdateButtons();
        }
        return true;
    }

    private bool UndoFormPointMove()
    {
        // A move is undone only if the point count is the one recorded with it. Otherwise its
        // vertex index could point at a different point.
        if (!FormPointToolActive || !_shapeMoves.TryPeek(out var move) || move.Point != _tracePoints.Count) return false;
        _shapeMoves.Pop();
        var moved = _tracePoints[move.Vertex];
        _tracePoints[move.Vertex] = move.Previous;
        // The redo step restores the moved position and pushes the move back, so undo and redo can
        // alternate.
        _draftRedo.Push(() =>
        {
            _tracePoints[move.Vertex] = moved;
            _shapeMoves.Push(move);
        });
        DrawTracePreview();
        UpdateButtons();
        return true;
    }

    private static void ComposePhotoObjectTransform(Geometry geometry, Transform objectTransform)
    {
        var matrix = geometry.Transform?.Value ?? Matrix.Identity;
        // The object transform is appended after the geometry's existing transform, so it applies
        // to the already transformed shape.
        matrix.Append(objectTransform.Value);
        geometry.Transform = new MatrixTransform(matrix);
    }

    private async Task<string?> SelectImageFile(PhotoReferenceOptions reference, string? projectDirectory)
    {
        _selectingImage = true;
        try
        {
            var boardId = _photoBoard?.WorkspaceId ?? PhotoSessionId;
            var previous = _photoBoard?.LastImageDirectory ?? _lastImageDirectory;
            string? fallback = projectDirectory is null ? null : Path.Combine(projectDirectory, "Bildvorlagen");
            var directory = await Task.Run(() => ImageImportDirectoryStore.Resolve(boardId, previous, fallback));
            // The directory is resolved off the UI thread. The window may close meanwhile, and
            // then no dialog is shown.
            if (_closed || !IsVisible) return null;
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Bild oder PDF zur Objektbearbeitung auswählen",
                InitialDirectory = directory,
                ClientGuid = boardId,
                RestoreDirectory = true,
                Filter = reference.Typ == PhotoReferenceType.PdfSeite
                    ? "PDF-Dateien|*.pdf"
                    : "Bild- und PDF-Dateien|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.pdf|PDF-Dateien|*.pdf",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) != true) return null;
            var path = Path.GetFullPath(dialog.FileName);
            var selectedDirectory = Path.GetDirectoryName(path);
            if (selectedDirectory is not null)
            {
                _lastImageDirectory = selectedDirectory;
                if (_photoBoard is { } board) board.LastImageDirectory = selectedDirectory;
                // The chosen directory is remembered per board, so the next dialog for this board
                // opens in it.
                await ImageImportDirectoryStore.Remember(boardId, selectedDirectory);
            }
            return _closed || !IsVisible ? null : path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or COMException)
        {
            _status.Text = "Die Bilddateiauswahl konnte nicht geöffnet werden: " + ex.Message;
            return null;
        }
        finally { _selectingImage = false; }
    }
}
