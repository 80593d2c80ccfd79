using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

/// <summary>
/// Rectifies a photographed board and edits the recognised tool contours.
/// </summary>
internal sealed partial class PhotoRectificationWindow : Window
{
    private async Task CloseSelectedConvexMouths()
    {
        var photo = _corrected;
        if (_busy || photo is null || _localRecognition is not null) return;
        // With no frame selection, SelectedObject is used. If it is -1 or out of range, the range
        // filter below removes it.
        var selection = _frameSelection.Count > 0 ? _frameSelection.ToArray() : new[] { SelectedObject };
        // Pending depth input is committed first, so the captured object records already include
        // it.
        if (_depthInputObjectIds.Length > 0) CommitDepthInput();
        // Templates, stamps, full circles and rectangles have no jaw to close, so they are left
        // out.
        var indices = selection.Where(index => index >= 0 && index < _recognizedObjects.Count)
                .Where(index => !_recognizedObjects[index].IsRecognitionTemplate
                    && !_recognizedObjects[index].IsStamp
                    && _recognizedObjects[index].Label.CircleRadius <= 0
                    && _recognizedObjects[index].Rectangle is null).ToArray();
        if (indices.Length == 0)
        {
            _status.Text = "Zuerst die gewünschten Werkzeugkonturen auswählen.";
            return;
        }
        var jobs = indices.Select(index =>
        {
            // Transform and outline are snapshotted on the UI thread. They are frozen so the
            // worker thread can read them.
            var transform = ObjectTransform(index).Value;
            var geometry = BoardRecessProfile.Transform(ObjectOutline(index), transform);
            geometry.Freeze();
            return (Id: _objectIds[index], Object: _recognizedObjects[index], Transform: transform, Geometry: geometry);
        }).ToArray();
        ExclusiveToggleTools.DeactivateGroup(_traceContour);
        _busy = true;
        UpdateButtons();
        LastUsedButton.SetIsLastUsed(_convexClose, true);
        _status.Text = "Konvex schließen wird ausgeführt …";
        using var activity = OperationActivity.Current.Begin("Ausgewählte Mäuler konvex schließen …");
        try
        {
            // The closure runs on a worker thread. It only reads the frozen geometries and the
            // photo's scale, both captured here, and touches no UI state.
            var changes = await Task.Run(() => jobs.Select(job =>
            {
                    Geometry? geometry = ToolJawClosure.CloseConvexMouths(job.Geometry, photo.MmPerPixel);
                    if (geometry is not null)
                    {
                        geometry = LocalContourNodeReduction.Apply(geometry, photo.MmPerPixel);
                        geometry.Freeze();
                    }
                    return (job, Geometry: geometry);
                }).Where(change => change.Geometry is not null).ToArray());
            // The await can outlast the window or a new rectification. In either case the results
            // belong to a photo that is no longer shown, so they are dropped.
            if (_closed || !ReferenceEquals(photo, _corrected)) return;
            // The state is captured before any object is replaced, so a single undo step covers
            // every object closed in this run.
            var restore = CaptureDeletionState();
            int changed = 0;
            foreach (var (job, geometry) in changes)
            {
                // Objects may have been removed, replaced or moved during the await. An object is
                // only updated if its id still resolves, its record is the same instance as before
                // and its transform is unchanged.
                int index = Array.IndexOf(_objectIds, job.Id);
                if (index < 0 || !ReferenceEquals(_recognizedObjects[index], job.Object)
                    || ObjectTransform(index).Value != job.Transform) continue;
                // The jaw closure was computed in board coordinates. Inverting the object's own
                // transform maps it back into the object's local space, so the object keeps its
                // current placement. A transform without an inverse cannot be mapped back, so that
                // object is left unchanged.
                var inverse = job.Transform;
                if (!inverse.HasInverse) continue;
                inverse.Invert();
                var stable = BoardRecessProfile.Transform(geometry!, inverse);
                stable.Freeze();
                SetRecognizedObject(index, job.Object with
                {
                    Outline = stable,
                    OriginalOutline = job.Object.OriginalOutline ?? job.Object.Outline,
                    Wave = null,
                    RectangleMergePending = false
                }, true);
                changed++;
            }
            if (changed > 0)
            {
                // The undo action captures the state as it is now, then restores the earlier
                // state. It returns the captured state, so the step can be applied again.
                RecordObjectEdit(-1, () =>
                {
                    var current = CaptureDeletionState();
                    restore();
                    return current;
                });
                DrawRecognizedObjects();
            }
            _status.Text = changed > 0
                    ? $"{changed} Objekt(e) konvex geschlossen · Rückgängig möglich."
                      + (changed < indices.Length
                          ? " Bei den übrigen ausgewählten Objekten wurde kein schließbares Maul gefunden."
                          : "")
                    : "Kein konvex schließbares Maul in den ausgewählten Objekten gefunden.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or COMException)
        {
            _status.Text = "Konvex schließen nicht ausgeführt: " + exception.Message;
        }
        finally
        {
            _busy = false;
            LastUsedButton.SetIsLastUsed(_convexClose, false);
            if (!_closed)
            {
                // UpdateButtons can overwrite the status line, so the result message is saved and
                // put back afterwards.
                var status = _status.Text;
                UpdateButtons();
                _status.Text = status;
            }
            // This test matches the exact start of the "nothing found" message set above. If that
            // text is changed, the switch to the manual two-point mode stops working.
            if (!_closed && _status.Text.StartsWith("Kein konvex schließbares Maul"))
            {
                _closeOpening.IsChecked = true;
                _manualConvexOpening = true;
                _closeOpening.Content = "Konvex schließen · zwei Punkte";
                _status.Text = "Maul nicht automatisch erkannt. Jetzt die beiden Maulspitzen links anklicken; " +
                               "die Öffnung wird konvex geschlossen. Esc beendet.";
            }
        }
    }

    private FrameworkElement CornerRadiusControls()
    {
        var radius = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(3) };
        radius.Children.Add(new Label { Content = "Radius (mm)", Target = _cornerRadiusInput });
        _cornerRadiusInput.ToolTip = "Gewünschter Innenradius in Millimetern. Passt er nicht, wird " +
                                     "automatisch ein kleinerer ausführbarer Radius gesucht und gemeldet.";
        radius.Children.Add(_cornerRadiusInput);
        radius.SetBinding(VisibilityProperty, new Binding(nameof(_roundCorner.IsChecked)) {
            Source = _roundCorner,
            Converter = new BooleanToVisibilityConverter()
        });
        _cornerRadiusInput.PreviewKeyDown += (_, e) =>
        {
            // Enter moves focus to the canvas so the text box loses focus. Marking the key as
            // handled stops it from going any further.
            if (e.Key != Key.Enter) return;
            _canvas.Focus();
            e.Handled = true;
        };
        return new StackPanel { Children = { _roundCorner, radius } };
    }

    /// <summary>
    /// This is an async void handler, so any exception not caught here would reach the dispatcher.
    /// Every error except running out of memory is caught. Busy is reset and the error is written
    /// to a log. Failures while writing the log are ignored.
    /// </summary>
    private async void ApplyPhotoCornerRadius(Point point)
    {
        try { await ApplyPhotoCornerRadiusCore(point); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _busy = false;
            if (!_closed) _status.Text = "Innenecke nicht übernommen. Die bisherige Kontur bleibt erhalten.";
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "ShadowBoardDesigner");
                Directory.CreateDirectory(folder);
                await File.WriteAllTextAsync(Path.Combine(folder, "corner-radius-error.log"),
                        $"{DateTimeOffset.Now:O}\n{error}").ConfigureAwait(true);
            }
            catch (Exception logError) when (logError is IOException or UnauthorizedAccessException) { }
        }
    }

    private async Task ApplyPhotoCornerRadiusCore(Point point)
    {
        if (_busy || _corrected is null) return;
        // The radius is parsed with the current culture's number format. Zero, negative and
        // non-finite values are rejected.
        if (!double.TryParse(_cornerRadiusInput.Text, out double radius) || !double.IsFinite(radius) || radius <= 0)
        {
            _status.Text = "Einen positiven Radius in Millimetern eingeben.";
            return;
        }
        if (!double.IsFinite(_corrected.MmPerPixel) || _corrected.MmPerPixel <= 0)
        {
            _status.Text = "Zum Runden der Innenecke fehlt ein gültiger Bildmaßstab.";
            return;
        }
        // This is the radius of the 4 mm view circle in pixels. For example, at 0.5 mm per pixel
        // it is 4 / (2 × 0.5) = 4 px.
        double reach = 4 / (2d * _corrected.MmPerPixel);
        int index = FindPhotoCornerObject(point, reach);
        var knot = point;
        bool insertKnot = true;
        if (index < 0)
        {
            SelectedObject = HitRecognizedObject(point);
            DrawRecognizedObjects();
            _status.Text = "Den 4-mm-Schaukreis über eine Innenecke oder deren Kontur setzen und links klicken.";
            return;
        }
        // If the view has no valid size, the hold is null. A using statement accepts null and
        // simply disposes nothing.
        using var fixedView = HoldCornerView(point);
        SelectedObject = index;
        var previous = _recognizedObjects[index];
        if (previous.Label.CircleRadius > 0)
        {
            _status.Text = "Ein Vollkreis besitzt keine rundbare Ecke.";
            return;
        }
        var photo = _corrected;
        if (!double.IsFinite(photo.MmPerPixel) || photo.MmPerPixel <= 0)
        {
            _status.Text = "Zum Runden der Innenecke fehlt ein gültiger Bildmaßstab.";
            return;
        }
        int objectId = _objectIds[index];
        var outline = ObjectOutline(index).CloneCurrentValue();
        outline.Freeze();
        var pose = ObjectTransform(index).Value;
        _busy = true;
        UpdateButtons();
        _status.Text = $"Innenecke mit Radius {radius:0.###} mm runden …";
        using var activity = OperationActivity.Current.Begin("Innenecke runden …");
        try
        {
            // Rounding only starts once the current state has been saved for recovery. If that
            // save fails, nothing is changed.
            if (!await EnsurePhotoRecoverySaved().ConfigureAwait(true))
            {
                _status.Text = "Rundung nicht begonnen: Der aktuelle Zwischenstand konnte nicht gesichert werden.";
                return;
            }
            // Radius and tolerance are passed in pixels. For example, at 0.1 mm per pixel, R 3 mm
            // becomes 30 px and the 0.025 mm tolerance becomes 0.25 px.
            var result = await CornerRadiusProcess.Calculate(
                outline, pose, knot, radius / photo.MmPerPixel, 0.025 / photo.MmPerPixel,
                insertKnot, reach, fixedCircle: false, selectionPointer: point).ConfigureAwait(true);
            // After the await, the edit is only applied if the window is open, the photo is the
            // same and the slot still holds the same object record.
            if (_closed || !ReferenceEquals(photo, _corrected) || index >= _recognizedObjects.Count
                || _objectIds[index] != objectId || !ReferenceEquals(previous, _recognizedObjects[index]))
                return;
            // The undo entry is recorded before the object is replaced, so it holds the previous
            // shape and offset.
            RememberShapeEdit(index, previous, _objectOffsets[index]);
            SetRecognizedObject(index, previous with
            {
                Outline = result.Path,
                Rectangle = null,
                RectangleMergePending = false,
                Wave = null,
                OriginalOutline = previous.OriginalOutline ?? previous.Outline
            }, true);
            DrawRecognizedObjects();
            // The radius comes back in pixels and is shown here in millimetres.
            _status.Text = (result.Reduced
                ? $"Gewünschtes R{radius:0.###} nicht ausführbar · automatisch R{result.Radius * photo.MmPerPixel:0.###} mm verwendet · Rückgängig möglich."
                : $"Innenecke konkav mit Radius R {result.Radius * photo.MmPerPixel:0.###} mm gerundet · Rückgängig möglich.");
                        _status.Text += " Zwischenknoten im Rundungsbereich ersetzt.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or COMException)
        {
            _status.Text = "Innenecke nicht übernommen: " + exception.Message;
        }
        finally
        {
            _busy = false;
            if (!_closed) { var status = _status.Text; UpdateButtons(); _status.Text = status; }
        }
    }

    /// <summary>
    /// The distance is measured to the object's bounding frame, and it is 0 when the point lies
    /// inside. Squared values avoid taking a square root. The selected object is visited first.
    /// Because an equal distance does not replace the best match, the selected object wins ties.
    /// </summary>
    private int FindPhotoCornerObject(Point point, double reach)
    {
        int best = -1;
        var bestDistance = double.PositiveInfinity;
        foreach (int index in Enumerable.Range(0, _recognizedObjects.Count)
                .OrderBy(index => index == SelectedObject ? 0 : 1))
        {
            if (!PhotoObjectVisibleInReview(index)) continue;
            var frame = ObjectFrame(index); if (frame.IsEmpty) continue;
            double dx = Math.Max(0, Math.Max(frame.Left - point.X, point.X - frame.Right));
            double dy = Math.Max(0, Math.Max(frame.Top - point.Y, point.Y - frame.Bottom));
            double distance = dx * dx + dy * dy;
            if (distance > reach * reach || distance >= bestDistance) continue;
            best = index; bestDistance = distance;
        }
        return best;
    }

    private CornerViewHold? HoldCornerView(Point anchor)
    {
        if (!double.IsFinite(_view.Width) || _view.Width <= 0 || !double.IsFinite(_view.Height)
            || _view.Height <= 0) return null;
        return new CornerViewHold(this, anchor);
    }
    private bool MaskBrushActive => _eraser.IsChecked == true || _drawOnPhoto.IsChecked == true;
    private bool GlobalMaskEditing => _eraser.IsChecked == true && _localRecognition is null
        && _localRecognitionDrag is null;
    private bool IsPolygonToolActive => _buildRectangle.IsChecked == true || _buildTriangle.IsChecked == true
        || _buildPolygon.IsChecked == true;
    private static Brush CreatePreviewBrush(byte red, byte green, byte blue)
    {
        // An alpha value of 175 out of 255 keeps the preview partly see-through.
        var brush = new SolidColorBrush(Color.FromArgb(175, red, green, blue));
        brush.Freeze();
        return brush;
    }
    internal Guid PhotoSessionId { get; private set; }
    internal Func<IReadOnlySet<int>>? PlacedPhotoObjectIds { get; set; }
    private double CutOverlapMm => _cutOverlap.Value;
    internal Func<IReadOnlyList<DetectedObjectViewModel>, string?>? ExportLayout { get; set; }
    internal Func<DetectedObjectViewModel, string?>? ReplaceLayoutObject { get; set; }
    internal Func<Window, Task<bool>>? LoadSavedBoard { get; set; }
    /// <summary>
    /// An activity starts only when busy changes from false to true, and it is disposed when busy
    /// goes back to false. Setting the same value again has no effect.
    /// </summary>
    private bool _busy
    {
        get => _busyValue;
        set
        {
            if (_busyValue == value) return;
            _busyValue = value;
            if (value) _busyActivity = OperationActivity.Current.Begin("Objektbearbeitung läuft …");
            else { _busyActivity?.Dispose(); _busyActivity = null; }
        }
    }
    internal bool CanResumePhoto => !_closed && _original is not null;
    internal bool StartWithClosedFolders { get; set; }
    /// <summary>
    /// The window is reused across visits. If it is already shown, it is only brought to the front
    /// and false is returned. ShowDialog blocks until the window is hidden or closed.
    /// </summary>
    internal bool ShowPhotoSession(int maximumDepth, Brush matBrush)
    {
        if (_closed) return false;
        if (_photoDialogOpen || IsVisible)
        {
            Activate();
            return false;
        }
        _photoDialogOpen = true;
        try
        {
            int previousDepth = PhotoThroughDepth;
            _maximumDepth = maximumDepth;
            // Punch depths are rebased from the previous through-depth before the new maximum
            // depth takes effect.
            RebasePhotoPunchDepths(previousDepth);
            _matBrush = ObjectDisplayColor.ForBoard(matBrush);
            _exportedInVisit = false;
            if (CanResumePhoto) WindowState = WindowState.Maximized;
            QueueExistingContourCleanup();
            _workflowChoiceMade = false;
            _nextWorkflowButton = null;
            UpdateButtons();
            ShowDialog();
            _returnedFromLayout = true;
            return _exportedInVisit;
        }
        finally { _photoDialogOpen = false; }
    }
    internal void DiscardPhotoSession()
    {
        _discardOnClose = true;
        var additional = _additionalPhotoSession;
        _additionalPhotoSession = null;
        additional?.DiscardPhotoSession();
        if (!_closed) Close();
    }
    private void LeavePhotoSession()
    {
        if (_busy || _leavingPhotoSession) return;
        _leavingPhotoSession = true;
        // Leaving is deferred to the dispatcher, so the current input handler finishes first. The
        // flag blocks a second request in the meantime.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(FinishLeavingPhotoSession));
    }
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_discardOnClose && _depthInputObjectIds.Length > 0) CommitDepthInput();
        // While the session can be resumed, closing hides the window instead. Hide is deferred
        // because it cannot be called from inside OnClosing.
        if (!_discardOnClose && CanResumePhoto && IsVisible)
        {
            e.Cancel = true;
            _ = Dispatcher.BeginInvoke(() =>
            {
                if (!_closed && IsVisible)
                    Hide();
            });
        }
        base.OnClosing(e);
    }
    private async void ChoosePhoto(PhotoReferenceOptions reference)
    {
        if (_busy || _selectingImage) return;
        string? inputDirectory = ProjectDirectoryProvider?.Invoke();
        string? file = await SelectImageFile(reference, inputDirectory);
        if (file is null)
        {
            // In a direct PDF import, cancelling before any image is loaded closes the window.
            if (_directPdfImport && _original is null) Close();
            return;
        }
        try
        {
            _busy = true;
            string? sourceName = Path.GetFileName(file);
            BitmapSource photo;
            string path = file;
            if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                // A PDF page supplies its own size in millimetres, which becomes the reference.
                var converted = await ReadPdfPage(path);
                if (converted is null || _closed) return;
                (photo, double pageWidth, double pageHeight) = converted.Value;
                reference = new PhotoReferenceOptions(PhotoReferenceType.PdfSeite, pageWidth, pageHeight);
            }
            else
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file now, so the file is not kept open after loading.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // With this reference type, the image is loaded rotated by 180 degrees.
                if (reference.Typ is PhotoReferenceType.PapierEigeneMasse)
                    bitmap.Rotation = Rotation.Rotate180;
                bitmap.UriSource = new Uri(path);
                bitmap.EndInit();
                bitmap.Freeze();
                photo = bitmap;
            }
            _file = path;
            _sourceName = sourceName;
            _photoReference = reference;
            _original = photo;
            _rejectedFigureContours.Clear();
            _width = reference.BreiteMm ?? 0; _height = reference.HoeheMm ?? 0;
            // Grid paper gives no width and height: its reference is one grid square of the pitch.
            if (reference.RasterabstandMm is { } pitch) _width = _height = pitch;
            // An article template is also the article size that "Maße auf Auswahl" and recognition apply.
            if (reference.Typ == PhotoReferenceType.Artikelvorlage) { _templateLoaded = true; _articleSize = reference.BreiteMm is { } length ? new SavedTemplateSize(length, reference.HoeheMm) : null; }
            BuildPhotoEditor();
            // These references are not detected: the user sets their four corners.
            if (reference.Typ is PhotoReferenceType.VierEcken or PhotoReferenceType.Millimeterpapier or PhotoReferenceType.Artikelvorlage)
            {
                _busy = false;
                Redraw();
                _canvas.Focus();
                return;
            }
            if (reference.Typ == PhotoReferenceType.PdfSeite)
            {
                // The corners are the outermost pixel centres, which run from 0 to PixelWidth − 1
                // and PixelHeight − 1.
                _corners.AddRange(new[]
                {
                    new Point(0,0), new Point(photo.PixelWidth-1,0),
                    new Point(photo.PixelWidth-1,photo.PixelHeight-1), new Point(0,photo.PixelHeight-1)
                });
                // The page corners of the PDF are the reference frame; no frame
                // detection runs on the rendered page.
                _busy = false;
                await Rectify();
                return;
            }
            _busy = true;
            Redraw(); _status.Text = "Referenzrahmen wird gesucht …";
            IReadOnlyList<Point> found = await Task.Run(() =>
            {
                var detector = new PhotoFrameDetectionService();
                IReadOnlyList<Point> detected = Array.Empty<Point>();
                if (reference.Typ is PhotoReferenceType.PapierEigeneMasse or PhotoReferenceType.Leuchttisch)
                    detector.LeuchtflaecheErkennen(photo, reportProgress: points => detected = points);
                // If light-area detection did not find four corners, paper detection is tried
                // next. Rulers never use frame detection.
                if (detected.Count != 4 && reference.Typ is not PhotoReferenceType.Lineal)
                    detector.PapierBereichErkennen(photo, reference: reference,
                        reportProgress: points => detected = points);
                return detected;
            });
            // The window may have been unloaded while detection was running.
            if (!IsLoaded) return;
            _corners.AddRange(found);
            // Bei diesen Vorgaben Breite und Höhe tauschen, wenn die erkannten Kanten
            // 1→2 und 4→3 anders ausgerichtet sind als das eingestellte Format.
            if (found.Count == 4
                && (reference.Typ == default(PhotoReferenceType) || reference.Typ == PhotoReferenceType.DinA3
                    || reference.Typ == PhotoReferenceType.DinA2)
                && (found[1] - found[0]).Length + (found[2] - found[3]).Length
                   > (found[3] - found[0]).Length + (found[2] - found[1]).Length != (_width > _height))
                (_width, _height) = (_height, _width);
            _busy = false; Redraw();
            // Rectification only runs automatically when exactly four corners are available.
            // Otherwise the user places them.
            if (_corners.Count == 4) await Rectify();
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException
            or NotSupportedException or FormatException or ArgumentException or InvalidOperationException or COMException)
        {
            _busy = false;
            if (_closed) return;
            Redraw();
            MessageBox.Show(this, exception.Message, "Bild oder PDF öffnen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _busy = false;
            if (_directPdfImport && _original is null && !_closed) Close();
        }
    }

    private void ToggleReferenceReview()
    {
        if (_busy || _appliedReference is not { } applied) return;
        // Before switching to the reference view, the corners and size of the applied reference
        // are restored so that they can be edited.
        if (_showCorrected)
        {
            _corners.Clear(); _corners.AddRange(applied.Corners);
            (_width, _height) = (applied.Width, applied.Height);
        }
        _showCorrected = !_showCorrected; Redraw();
        // The monochrome image is recomputed only if its threshold differs from the slider's
        // value.
        if (_showCorrected && _monochrome?.Threshold != (int)_threshold.Value) _thresholdTimer.Start();
    }
}
