using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private bool TryRotatePhotoSelection(KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        bool arrow = _photoArrowRotation && (_frameSelection.Count > 0
            ? _frameSelection.Any(index => !IsPhotoCircle(index))
            : SelectedObject >= 0 && !IsPhotoCircle(SelectedObject));
        bool blocked = _photoProtection.IsChecked == true || key is not (Key.Left or Key.Up or Key.Right or Key.Down);
        var modifiers = Keyboard.Modifiers;
        if (blocked || _drawOnPhoto.IsChecked == true || MaskBrushActive ||
            _measure.IsChecked == true || _localRecognition != null || _tracePoints.Count > 0 || _cut != null || _waveDraft != null ||
            _waveStretch != null || _traceContour.IsChecked == true || _repairContour.IsChecked == true ||
            _threePointCurve.IsChecked == true || _splineReplacement != null || _smoothContour.IsChecked == true ||
            _valleyFill.IsChecked == true || _selectedCrossSection.IsChecked == true ||
            _stampTool.IsChecked == true && !(arrow && SelectedStamp >= 0) || modifiers is not (ModifierKeys.None or ModifierKeys.Shift) ||
            e.OriginalSource is TextBoxBase or Slider or ComboBox || !_canvas.IsKeyboardFocusWithin)
            return false;
        // When arrow rotation applies but the rotation panel is hidden, the key is left unhandled
        // instead of moving the selection.
        if (arrow && _showPhotoRotation.IsChecked != true)
            return false;

        // Up is handled on key down only to remember the intent. A single press acts in
        // CompletePhotoRotationUp on key up, while held repeats act right away and mark the press
        // so key-up does not add another step.
        if (key == Key.Up)
        {
            if (!e.IsRepeat)
            {
                // The down event is reported as handled only when something is selected, so with
                // no selection Up keeps its normal behaviour.
                _pendingPhotoRotationUp = SelectedObject >= 0 || _frameSelection.Count > 0;
                _pendingPhotoArrowRotation = arrow;
                _photoUpRepeated = false;
                return _pendingPhotoRotationUp;
            }
            if (!_pendingPhotoRotationUp)
                return false;
            _photoUpRepeated = true;
        }

        if (!arrow)
        {
            var direction = key switch
            {
                Key.Left => new Vector(-1, 0),
                Key.Right => new Vector(1, 0),
                Key.Up => new Vector(0, -1),
                _ => new Vector(0, 1)
            };
            return MovePhotoSelection(direction);
        }
        return RotatePhotoSelection(key is Key.Left or Key.Up ? -PhotoKeyboardRotationStep : PhotoKeyboardRotationStep);
    }

    private bool MovePhotoSelection(Vector direction)
    {
        if (_busy || !_showCorrected || _corrected == null || _objectDrag != null || _localRecognition != null ||
            _canvas.IsMouseCaptured)
            return false;
        var selected = _frameSelection.Count > 0
            ? new HashSet<int>(_frameSelection)
            : SelectedObject >= 0 ? [SelectedObject] : new HashSet<int>();
        if (selected.Count == 0)
            return false;
        // Objects that share a cut group with any selected object move with it, so grouped cuts
        // never drift apart.
        var cutGroups = selected.Select(i => _recognizedObjects[i].CutGroupId).OfType<Guid>().ToHashSet();
        for (int i = 0; i < _recognizedObjects.Count; i++)
            if (_recognizedObjects[i].CutGroupId is { } id && cutGroups.Contains(id))
                selected.Add(i);

        var frame = Rect.Empty;
        foreach (int i in selected)
            frame.Union(ObjectFrame(i));
        // A group wider or taller than the canvas cannot be kept inside it, so the key is
        // swallowed without moving.
        if (frame.IsEmpty || frame.Width > _canvas.Width || frame.Height > _canvas.Height)
            return true;
        // Each press is 1 mm converted to pixels. At 0.5 mm per pixel, for example, Right shifts
        // by 2 px, clamped so the frame stays on the canvas.
        var offset = direction / _corrected.MmPerPixel;
        offset = new Vector(
            direction.X == 0 ? 0 : Math.Clamp(offset.X, -frame.Left, _canvas.Width - frame.Right),
            direction.Y == 0 ? 0 : Math.Clamp(offset.Y, -frame.Top, _canvas.Height - frame.Bottom));
        // A frame already touching the edge gives a zero offset, so no undo step is recorded.
        if (offset.LengthSquared < 1e-12)
            return true;
        var restore = CaptureDeletionState();
        foreach (int i in selected)
            _objectOffsets[i] += offset;
        // The undo closure captures the state at undo time before restoring, and returns it for
        // redo.
        RecordObjectEdit(-1, () => { var undo = CaptureDeletionState(); restore(); return undo; });
        DrawRecognizedObjects();
        UpdateButtons();
        _canvas.Focus();
        _status.Text = "Auswahl mit Richtungstasten verschoben · Schrittweite 1 mm · Alt + Richtungstaste dreht.";
        return true;
    }

    private bool RotatePhotoSelection(double turn)
    {
        if (_showPhotoRotation.IsChecked != true)
            return false;
        if (_busy || !_showCorrected || _corrected == null || _objectDrag != null || _localRecognition != null ||
            _canvas.IsMouseCaptured)
            return false;
        var selected = _frameSelection.Count > 0
            ? _frameSelection.Order().ToArray()
            : SelectedObject >= 0 ? [SelectedObject] : [];
        if (selected.Length == 0)
        {
            _status.Text = "Wähle die Objekte aus, die du ausrichten möchtest.";
            return false;
        }
        var rotations = new List<(int, double, Vector)>();
        foreach (int i in selected)
        {
            var recognized = _recognizedObjects[i];
            var matrix = ObjectTransform(i).Value;
            var outline = BoardRecessProfile.Transform(ObjectOutline(i), matrix);
            var center = matrix.Transform(recognized.ScaleCenter);
            double delta = turn;
            // Each object is test-rotated by 0.2° around its transformed scale centre. If any
            // result does not fit, nothing is rotated at all.
            var bounds = BoardRecessProfile.Transform(outline,
                new RotateTransform(delta, center.X, center.Y).Value).Bounds;
            if (bounds.IsEmpty || bounds.Width > _canvas.Width + 0.001 || bounds.Height > _canvas.Height + 0.001)
            {
                _status.Text = "Die gewählte Ausrichtung passt nicht in die Bildfläche.";
                return true;
            }
            // Math.Clamp of 0 gives the shift that pulls the rotated bounds back inside the
            // canvas. For example, a left edge at −3 gives extraX = 3.
            double extraX = Math.Clamp(0, -bounds.Left, Math.Max(-bounds.Left, _canvas.Width - bounds.Right));
            double extraY = Math.Clamp(0, -bounds.Top, Math.Max(-bounds.Top, _canvas.Height - bounds.Bottom));
            if (Math.Abs(delta) > 0.000001 || Math.Abs(extraX) > 0.000001 || Math.Abs(extraY) > 0.000001)
                rotations.Add((i, Math.IEEERemainder(recognized.Rotation + delta, 360), _objectOffsets[i] + new Vector(extraX, extraY)));
        }
        if (rotations.Count == 0)
        {
            _status.Text = "Die Auswahl ist bereits ausgerichtet.";
            return true;
        }
        var restore = CaptureDeletionState();
        // A new array with replaced records is assigned, so the previous collection captured for
        // undo stays unchanged.
        var objects = _recognizedObjects.ToArray();
        foreach (var (i, rotation, offset) in rotations)
        {
            objects[i] = objects[i] with { Rotation = rotation };
            _objectOffsets[i] = offset;
        }
        _recognizedObjects = objects;
        RecordObjectEdit(-1, () => { var undo = CaptureDeletionState(); restore(); return undo; });
        DrawRecognizedObjects();
        UpdateButtons();
        _canvas.Focus();
        _status.Text = $"Auswahl um {Math.Abs(turn):0.0}° gedreht · ← / ↑ links, → / ↓ rechts.";
        return true;
    }

    private void CompletePhotoRotationUp(KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key != Key.Up || !_pendingPhotoRotationUp)
            return;
        _pendingPhotoRotationUp = false;
        if (_photoUpRepeated)
        {
            _photoUpRepeated = false;
            e.Handled = true;
            return;
        }
        if (!_canvas.IsKeyboardFocusWithin)
            return;
        var modifiers = Keyboard.Modifiers;
        // This repeats the tool checks from key down, since the state may have changed between
        // press and release.
        if (modifiers is not (ModifierKeys.None or ModifierKeys.Shift) || MaskBrushActive ||
            _measure.IsChecked == true || _cut != null || _splineReplacement != null) return;
        e.Handled = _pendingPhotoArrowRotation ? RotatePhotoSelection(-PhotoKeyboardRotationStep)
            : MovePhotoSelection(new Vector(0, -1));
    }

    private void InitializePhotoAutosave()
    {
        if (_photoSaveInitialized)
            return;
        _photoSaveInitialized = true;
        _photoSaveTimer.Tick += async (_, _) =>
        {
            _photoSaveTimer.Stop();
            // The save is postponed while a drag, a recognition or another busy operation is in
            // progress, so a half-finished edit is not written.
            if (_busy || Mouse.LeftButton == MouseButtonState.Pressed || _localRecognition != null)
            {
                _photoSaveTimer.Start();
                return;
            }
            await SavePhotoAutosave();
        };
        IsVisibleChanged += (_, _) =>
        {
            // Hiding the window triggers a save at background priority. The check is repeated
            // inside because the window may be shown again or closed before the callback runs.
            if (!IsVisible && !_busy && !_closed)
                Dispatcher.BeginInvoke(DispatcherPriority.Background, async () =>
                {
                    if (!IsVisible && !_closed)
                        await SavePhotoAutosave();
                });
        };
        Closed += (_, _) => _photoSaveTimer.Stop();
        RequestPhotoAutosave();
    }

    private void RequestPhotoAutosave()
    {
        if (!_photoSaveInitialized || _closed)
            return;
        var corners = new HashCode();
        foreach (var corner in _corners)
            corners.Add(corner);
        var stamp = new PhotoSaveStamp(_original, _corrected, _recognizedObjects, _objectHistory.Count,
            _objectRedo.Count, _erasures.Count, (int)_threshold.Value, _width, _height, corners.ToHashCode(),
            _insertName.Text, _photoBoard?.Laenge ?? 0, _photoBoard?.Breite ?? 0, _photoBoard?.DesktopFolderReady ?? false,
            _openArcs.Count, _mergedArcs.Count, _deletedArcs.Count, _photoBoard?.OrderSequence ?? 0);
        // The stamp is a value snapshot of everything that is saved. An identical stamp means
        // nothing changed, so repeated requests after redraws cause no extra writes.
        if (stamp == _photoSaveStamp)
            return;
        // A new edit cancels an earlier completion, so backups resume automatically after the
        // board is sent.
        _photoSavesCompleted = false;
        _photoSaveStamp = stamp;
        _photoSaveDirty = true;
        if (!_photoSaveTimer.IsEnabled)
            _photoSaveTimer.Start();
    }

    private async Task SavePhotoAutosave(bool force = false)
    {
        await _photoSaveGate.WaitAsync();
        try
        {
            await SavePhotoAutosaveCore(force);
        }
        finally
        {
            _photoSaveGate.Release();
        }
    }

    private async Task SavePhotoAutosaveCore(bool force)
    {
        if (_closed || _photoSavesCompleted || !_photoSaveInitialized || !force && !_photoSaveDirty)
            return;
        try
        {
            // Only one background save runs at a time. A timer-driven save that finds one running
            // just reschedules itself if edits came in meanwhile, while a forced save waits and
            // then writes the latest state itself.
            while (_photoSaveTask is { IsCompleted: false } running)
            {
                await running;
                if (!force)
                {
                    if (_photoSaveDirty)
                        _photoSaveTimer.Start();
                    return;
                }
            }
            _photoSaveTimer.Stop();
            // The dirty flag is cleared before the snapshot is taken, so an edit made while the
            // write is in flight sets it again and gets a follow-up save. A failure sets it back
            // to true in the catch block.
            _photoSaveDirty = false;
            var name = (_photoBoard?.Name ?? _insertName.Text).Trim();
            if (name.Length == 0)
                name = "Einlage";
            if (_original is not { } original || _photoReference is not { } reference)
                    {
                _photoSaveTask = Task.Run(() => PhotoWorkspaceStore.Remember(name, null));
                await _photoSaveTask;
                return;
            }
            Func<string?>? directoryProvider = PhotoSaveDirectoryProvider ?? ProjectDirectoryProvider;
            if (directoryProvider == null)
            {
                _photoSaveDirty = true;
                return;
            }
            string directory = directoryProvider()!;
            string prefix = _transferPhotoSelection != null ? "Zusatzfoto_" + PhotoSessionId.ToString("N") : "Bearbeitung";
            string path = Path.Combine(directory, prefix + ".boarditfoto");
            string? previousPath = _savedPhotoImagePath ?? _photoEditPath;
            string? projectRoot = ProjectDirectoryProvider?.Invoke();
            var (state, items) = CapturePhotoEdit(reference);
            // The bitmaps are frozen here on the UI thread so the worker task can read them.
            var source = FrozenBitmap(original);
            var correctedImage = _corrected?.Image;
            var corrected = correctedImage is { } image ? FrozenBitmap(image) : null;
            // The stored image path is reused only while both the original and the corrected
            // bitmap are the very instances last written, so unchanged photos are not encoded
            // again.
            string? reuse = ReferenceEquals(original, _savedPhotoOriginal) && ReferenceEquals(_corrected?.Image, _savedPhotoCorrected)
                ? _savedPhotoImagePath : null;
            using (OperationActivity.Current.Begin("Objektbearbeitung sichern …"))
            {
                _photoSaveTask = Task.Run(() =>
                {
                    Directory.CreateDirectory(directory);
                    // Any previous backup file is deleted only after the new file is written, only
                    // when it is a photo backup, differs from the new path and lies strictly
                    // inside the project root. The root gets a trailing separator so a sibling
                    // folder sharing the name as a prefix does not match.
                    PhotoEditStorage.Save(path, state with { Items = items.Select(MakeItem).ToArray() }, source, corrected, reuse);
                    if (previousPath is not null && projectRoot is not null &&
                        BoardBackupStorage.IsPhotoBackup(previousPath) &&
                        !string.Equals(Path.GetFullPath(path), Path.GetFullPath(previousPath), StringComparison.OrdinalIgnoreCase) &&
                        Path.GetFullPath(previousPath).StartsWith(
                            Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot)) + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase))
                        File.Delete(previousPath);
                    if (_transferPhotoSelection == null)
                        PhotoWorkspaceStore.Remember(name, path);
                    });
                await _photoSaveTask;
                _savedPhotoImagePath = _photoEditPath = path;
                _savedPhotoOriginal = original;
                _savedPhotoCorrected = correctedImage;
                if (SaveSessionRecovery != null)
                    await SaveSessionRecovery(path, IsVisible);
                if (_photoSaveDirty && !_closed)
                    _photoSaveTimer.Start();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or
                                          InvalidOperationException or NotSupportedException or
                                          System.Text.Json.JsonException or System.Runtime.InteropServices.COMException)
        {
            _photoSaveDirty = true;
            if (!_closed)
                _status.Text = "Zwischenstand konnte nicht gesichert werden: " + ex.Message;
        }
    }

    private async Task<bool> EnsurePhotoRecoverySaved()
    {
        InitializePhotoAutosave();
        if (_photoSaveTask is { IsCompleted: false } task)
            await task;
        await SavePhotoAutosave();
        // Success needs a clean state and an existing recovery file on disk. A skipped save, for
        // example when there is no directory provider, therefore counts as failure.
        return !_photoSaveDirty && _photoEditPath is { } path && File.Exists(path);
    }

    internal async Task FlushPhotoRecovery()
    {
        if (!await SavePhotoFloatingCommands())
            throw new IOException("Die Positionen der Schaltflächen konnten nicht gespeichert werden.");
        await SavePhotoAutosave(force: true);
        if (_photoSaveDirty)
            throw new IOException("Die letzte Objektbearbeitung konnte nicht gesichert werden.");
    }

    /// <summary>
    /// This runs before the board is sent. It forces a last save, throws if that fails, and then
    /// stops further backups under the gate so no timer save can slip in afterwards.
    /// ResumePhotoBackups undoes this.
    /// </summary>
    internal async Task CompletePhotoBackups()
    {
        if (_photoSaveInitialized && !_closed && _original != null && !_photoSavesCompleted)
        {
            await SavePhotoAutosave(force: true);
            if (_photoSaveDirty)
                throw new IOException("Die Objektbearbeitung konnte vor dem Boardversand nicht vollständig gespeichert werden.");
        }
        await _photoSaveGate.WaitAsync();
        try
        {
            _photoSavesCompleted = true;
            _photoSaveDirty = false;
            _photoSaveTimer.Stop();
        }
        finally
        {
            _photoSaveGate.Release();
        }
    }

    internal void ResumePhotoBackups()
    {
        if (_closed || !_photoSaveInitialized)
            return;
        _photoSavesCompleted = false;
        // The state is marked dirty so the first save after resuming writes even if no edit
        // follows.
        _photoSaveDirty = true;
        _photoSaveTimer.Start();
    }

    private void ConfirmManualDiameter(int index)
    {
        var recognized = _recognizedObjects[index];
        if (recognized.DetectedDiameterMm is { })
            SetRecognizedObject(index, recognized with { DetectedDiameterMm = null }, true);
    }

    private void QueueExistingContourCleanup()
    {
        // The cleanup is queued at most once, and runs only once per window after layout has
        // loaded.
        if (_initialContourCleanupDone || _contourCleanupQueued || _recognizedObjects.Count == 0 || IsBoardTemplateMode)
            return;
        _contourCleanupQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            _contourCleanupQueued = false;
            if (_closed || !IsVisible || _busy || !_showCorrected || _corrected == null ||
                _localRecognition != null)
                return;
            _initialContourCleanupDone = true;
            CleanRecognizedContours();
        });
    }
}
