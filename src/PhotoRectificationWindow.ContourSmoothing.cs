using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    // Only a current, fully undoable automatic shape scan can be removed here.
    bool HasScanUndo => _objectHistory.Any(edit => _scanEdits.TryGetValue(edit.Undo, out _));

    // Undoes the latest automatic scan together with every later edit.
    void UndoRecognitionScan()
    {
        if (_busy || _localRecognition is not null) return;
        // The last matching index is the most recent scan, so older scans stay in the history.
        int firstLater = _objectHistory.FindLastIndex(edit => _scanEdits.TryGetValue(edit.Undo, out _));
        if (firstLater >= 0)
        {
            // Counts the scan entry and every later edit; each is popped from the end, so newer
            // edits are undone before the scan itself.
            for (int i = _objectHistory.Count - firstLater; i-- > 0;)
            {
                var edit = _objectHistory[^1];
                _objectHistory.RemoveAt(_objectHistory.Count - 1);
                // Each undo returns its own restore action, and pushing it onto the redo stack
                // lets the same edit be reapplied in reverse order.
                _objectRedo.Push((edit.ObjectId, edit.Undo, edit.Undo()));
            }
            UpdateCorrectedPreview(); UpdateButtons(); RequestPhotoAutosave();
            _status.Text = "Letzter Scan rückgängig · vorherige Objekte und Bearbeitung wiederhergestellt."; return;
        }
        // Without a scan in the history, the current objects can only be cleared as a whole. That
        // clearing is recorded as a redo entry that captures the state again.
        if (_recognizedObjects.Count == 0) return;
        var restore = CaptureRecognitionScanState();
        // The redo lambda captures a fresh state before clearing, so redo and undo can alternate
        // any number of times. The id -1 stands for no single object.
        ClearPolygons(); _objectRedo.Push((-1, () => { var state = CaptureRecognitionScanState(); ClearPolygons(); RequestPhotoAutosave(); return state; }, restore));
        RequestPhotoAutosave(); _status.Text = $"Schwarzweißvorschau · {_width:0.##} × {_height:0.##} mm";
    }

    // Keeps the objects, edit history and workflow flags of the current scan.
    Action CaptureRecognitionScanState()
    {
        var restoreObjects = CaptureDeletionState();
        // The history is copied to an array so that later edits to the list don't change the
        // restored state.
        var history = _objectHistory.ToArray(); bool cleanupDone = _initialContourCleanupDone;
        bool pixelReviewCompleted = _pixelReviewCompleted, colorConfirmed = _correctionColorConfirmed, workflowChoice = _workflowChoiceMade;
        var nextWorkflow = _nextWorkflowButton;
        // The flags are written back before the objects, so the restored objects are redrawn with
        // the workflow state they had.
        return () => { _initialContourCleanupDone = cleanupDone; _pixelReviewCompleted = pixelReviewCompleted; _correctionColorConfirmed = colorConfirmed; _workflowChoiceMade = workflowChoice; _nextWorkflowButton = nextWorkflow;
            _objectHistory.Clear(); _objectHistory.AddRange(history); restoreObjects();
            UpdateButtons(); RequestPhotoAutosave(); _status.Text = "Objektscan mit Konturen, Frästiefen, Farben und Positionen wiederhergestellt."; };
    }

    // Builds the width and strength sliders of the contour smoothing brush.
    FrameworkElement SmoothingControls()
    {
        var width = new TextBlock { Margin = new Thickness(3) };
        _smoothWidth.ValueChanged += delegate { ShowSliderValue(width, _smoothWidth.Value, "mm"); };
        ShowSliderValue(width, _smoothWidth.Value, "mm"); _smoothSettings.Children.Add(width); _smoothSettings.Children.Add(_smoothWidth);
        var amount = new TextBlock { Margin = new Thickness(3) };
        _smoothAmount.ValueChanged += delegate { ShowSliderValue(amount, _smoothAmount.Value); };
        ShowSliderValue(amount, _smoothAmount.Value); _smoothSettings.Children.Add(amount); _smoothSettings.Children.Add(_smoothAmount);
        // Leaving the window ends an open stroke, so it doesn't stay half applied.
        Deactivated += delegate { FinishSmoothingStroke(); };
        return new StackPanel { Children = { _smoothContour, _smoothSettings } };
    }

    // Starts a brush stroke on the nearest smoothable contour under the circle.
    void BeginSmoothingStroke(Point point)
    {
        // A second click while a stroke is active ends that stroke at the click point.
        if (_smoothStroke is not null) { FinishSmoothingStroke(point); return; }
        if (_busy || _corrected is not { } photo) return;
        // The width slider is a diameter in millimetres; halving and dividing by mm per pixel
        // gives the snap radius in pixels. For example, 4 mm at 0.1 mm/px is a radius of 20 px.
        double radius = _smoothWidth.Value / (2 * photo.MmPerPixel);
        var snap = new ContourSnap(point, radius);
        for (int index = 0; index < _recognizedObjects.Count; index++)
        {
            if (!_hiddenObjectFills[index] && CanSmooth(_recognizedObjects[index]))
                snap.Consider(BoardRecessProfile.Transform(ObjectOutline(index), ObjectTransform(index).Value), default(Vector), index);
        }
        if (!snap.HasMatch || snap.Owner is not int target) { _status.Text = "Kreis über eine Polygonkontur führen und zum Starten links klicken."; return; }
        try
        {
            var plan = new TaubinContourBrush(ObjectOutline(target), ObjectTransform(target).Value, point,
                _smoothWidth.Value, _smoothAmount.Value, photo.MmPerPixel, new Rect(0, 0, _canvas.Width, _canvas.Height));
            _smoothStroke = new SmoothingStroke(target, _recognizedObjects[target], photo, plan, ObjectTransform(target).Value);
        }
        catch (ArgumentException error) { _status.Text = error.Message; return; }
        // The sliders stay locked during a stroke so the brush plan keeps the width and strength
        // it was built with.
        _smoothWidth.IsEnabled = _smoothAmount.IsEnabled = false; _framedObject = -1; SelectedObject = target; _canvas.Focus();
        DrawRecognizedObjects(); ShowSmoothingNodes(_smoothStroke);
        _status.Text = "Kontur abfahren · Unebenheiten lokal ausgleichen · Klick oder Enter beendet · Rückgängig möglich.";
    }

    // A visited brush position marks the stroke as pending and recalculates the outline.
    void ContinueSmoothingStroke(Point point)
    {
        if (_smoothStroke is not { FinishRequested: false } stroke || !stroke.Plan.Visit(point)) return;
        ShowSmoothingNodes(stroke); stroke.Pending = true; ApplySmoothingLive();
    }

    void CancelSmoothingStroke()
    {
        _smoothStroke = null;
        _smoothingGuide.Visibility = _smoothingNodes.Visibility = _smoothingReferences.Visibility = Visibility.Collapsed;
        _smoothingGuide.Data = _smoothingNodes.Data = _smoothingReferences.Data = null;
        _smoothWidth.IsEnabled = _smoothAmount.IsEnabled = true;
    }

    // Marks the contour nodes the current stroke affects with small circles.
    void ShowSmoothingNodes(SmoothingStroke stroke)
    {
        var geometry = new GeometryGroup();
        // The marker radius is 0.5 mm expressed in pixels.
        double radius = 1 / (2 * stroke.Photo.MmPerPixel);
        foreach (var knot in stroke.Plan.AffectedKnots(stroke.CurrentShape.Outline))
            geometry.Children.Add(new EllipseGeometry(knot, radius, radius));
        // The stroke thickness scales with the ratio of canvas to view width, so the circles stay
        // about one screen pixel thick at any zoom.
        _smoothingNodes.Data = geometry; _smoothingNodes.StrokeThickness = _canvas.Width / Math.Max(1, _view.Width);
        _smoothingNodes.Visibility = geometry.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Ends the stroke once the pending calculation has drained.
    void FinishSmoothingStroke(Point? point = null)
    {
        if (point is { } value) ContinueSmoothingStroke(value);
        if (_smoothStroke is not { } stroke) return;
        // A calculation that is already running sees the flag and finishes the stroke itself.
        stroke.FinishRequested = true; if (!_smoothCalculationRunning) ApplySmoothingLive();
    }

    // Runs one calculation at a time and drains pending brush movements.
    async void ApplySmoothingLive()
    {
        // Only one calculation runs at a time. Later calls rely on the running loop picking up
        // Pending and FinishRequested.
        if (_smoothCalculationRunning) return;
        _smoothCalculationRunning = true;
        try
        {
            while (_smoothStroke is { } stroke)
            {
                if (!stroke.Pending)
                {
                    if (!stroke.FinishRequested) break;
                    bool changed = stroke.UndoRecorded;
                    CancelSmoothingStroke();
                    _status.Text = changed ? "Kontur lokal geglättet · Rückgängig möglich." : "Keine Kontur verändert. Pinsel über Knoten oder Kurven führen.";
                    break;
                }
                // Pending is cleared before the snapshot, so movements that arrive during the
                // await set it again and are drained in the next loop pass.
                stroke.Pending = false; var snapshot = stroke.Plan.Snapshot(); var previous = stroke.CurrentShape;
                var outline = await Task.Run(() => snapshot.Apply(previous.Outline));
                // A stroke replaced or cancelled during the background calculation drops its
                // result.
                if (!ReferenceEquals(stroke, _smoothStroke)) break;
                // The object, photo or pose may have changed while the outline was computed off
                // the UI thread. Applying the result then would write onto the wrong shape, so the
                // stroke is cancelled.
                if (_closed || !ReferenceEquals(stroke.Photo, _corrected) || stroke.Index >= _recognizedObjects.Count || !ReferenceEquals(previous, _recognizedObjects[stroke.Index]) || ObjectTransform(stroke.Index).Value != stroke.Pose)
                {
                    CancelSmoothingStroke(); break;
                }
                if (outline is not null)
                {
                    // Undo is recorded once per stroke, before its first change, so one undo
                    // reverts the whole stroke.
                    if (!stroke.UndoRecorded) { RememberShapeEdit(stroke.Index, stroke.Shape, _objectOffsets[stroke.Index]); stroke.UndoRecorded = true; }
                    SetRecognizedObject(stroke.Index, previous with { Outline = outline }, true);
                    stroke.CurrentShape = _recognizedObjects[stroke.Index];
                    DrawRecognizedObjects(); ShowSmoothingNodes(stroke); RequestPhotoAutosave();
                    _status.Text = "Kontur lokal geglättet · orange Punkte zeigen die bearbeitete Kontur · Rückgängig möglich.";
                }
                else _status.Text = "Keine gültige lokale Glättung möglich · letzter gültiger Stand bleibt erhalten.";
                // While the brush keeps moving, a 40 ms pause batches visits into fewer
                // recalculations. A requested finish skips the pause.
                if (stroke.Pending && !stroke.FinishRequested) await Task.Delay(40);
            }
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or COMException)
        {
            CancelSmoothingStroke(); _status.Text = "Glättung beendet: " + error.Message + " Bereits übernommene Schritte bleiben rückgängig.";
        }
        finally
        {
            _smoothCalculationRunning = false;
            // UpdateButtons may overwrite the status, so the message of this run is kept.
            if (!_closed) { var status = _status.Text; UpdateButtons(); _status.Text = status;
                // A movement that arrived after the loop exited, for example during the catch,
                // still gets its own calculation run.
                if (_smoothStroke is { Pending: true }) ApplySmoothingLive(); }
        }
    }

    // The brush handles linework and asymmetric contours, not simple primitives.
    static bool CanSmooth(BinaryPolygonRecognition.RecognizedObject item)
        => item.Label.CircleRadius <= 0 && item.Rectangle is null && item.Wave is null;

    // Toggles the mode that replaces the selected contour with a spline of
    // matched length.
    async Task BeginSplineReplacement()
    {
        // These review modes are unchecked even when the mode is toggled off.
        _photoProtection.IsChecked = false; _wasteReview.IsChecked = false; _repairContour.IsChecked = false;
        if (_splineReplacement is not null) { EndSplineReplacement(); return; }
        int index = NarrowContourSelection;
        // The mode works on exactly one contour of the corrected photo.
        if (_busy || !_showCorrected || _corrected is not { } photo || index < 0 || _frameSelection.Count > 1) return;
        _smoothContour.IsChecked = false; _valleyFill.IsChecked = _selectedCrossSection.IsChecked = false;
        EndPhotoWave(); EndPhotoWaveStretch();
        _traceContour.IsChecked = _threePointCurve.IsChecked = _buildShape.IsChecked = _roundCorner.IsChecked =
            _insertContourNode.IsChecked = _deleteContourNode.IsChecked = _buildCircle.IsChecked =
            _buildRectangle.IsChecked = _buildTriangle.IsChecked = _buildPolygon.IsChecked = _measure.IsChecked =
            _eraser.IsChecked = _drawOnPhoto.IsChecked = _trimSegment.IsChecked = false;
        _cut = null; CancelDepthInput();
        int id = _objectIds[index];
        var outline = new GeometryGroup { Transform = ObjectTransform(index), Children = { ObjectOutline(index) } };
        // The geometry is frozen so the background task can read it off the UI thread.
        outline.Freeze(); _busy = true; UpdateButtons(); _status.Text = "Gekrümmte Mittellinie wird ermittelt …";
        var points = Array.Empty<Point>();
        try { points = await Task.Run(() => ContourCenterline.Extract(outline, photo.MmPerPixel)); }
        catch (COMException error) when (error.HResult == unchecked((int)0x88980004))
        { Trace.TraceWarning("Mittellinie konnte nicht ermittelt werden: {0}", error.Message); }
        finally { _busy = false; UpdateButtons(); }
        // While the centerline was extracted, the window, photo or object may have changed, so the
        // result is dropped.
        if (!IsVisible || !_showCorrected || !ReferenceEquals(_corrected, photo) || !_objectIds.Contains(id)) return;
        _splineReplacement = new SplineReplacementDraft(id);
        // An extracted centerline presets the target length and reference path;
        // without one, the first drawn points define the length.
        if (points.Length >= 2)
        {
            // The tolerance of 0.001 mm is converted to pixels, the unit of the points.
            var curve = LengthMatchedSpline.Create(points, 0.001 / photo.MmPerPixel);
            if (curve.Length > 0) { _splineReplacement.TargetLength = curve.Length; _splineReplacement.ReferenceCenterline = curve.Path; }
        }
        _replacementSplineControls.Visibility = Visibility.Visible;
        _replaceWithSpline.Background = ActiveToolColors.Fill;
        LastUsedButton.SetIsLastUsed(_replaceWithSpline, true); _canvas.Focus(); DrawSplineReplacementPreview();
    }

    void EndSplineReplacement()
    {
        if (_splineReplacement is not { } draft) return;
        if (draft.MeasuringWidth) EndSplineWidthMeasurement(draft);
        _splineReplacement = null;
        _replacementSplineControls.Visibility = Visibility.Collapsed;
        _replaceWithSpline.ClearValue(Button.BackgroundProperty);
        LastUsedButton.SetIsLastUsed(_replaceWithSpline, false); DrawTracePreview();
    }

    void AddSplineReplacementPoint(Point point)
    {
        var draft = _splineReplacement!;
        if (draft.MeasuringWidth) { AddSplineWidthMeasurementPoint(point); return; }
        // Points closer than 0.05 mm to the last one are ignored, so duplicate clicks add no
        // zero-length segments.
        double minimum = 0.05 / _corrected!.MmPerPixel;
        point = ConstrainSplinePoint(draft, point, out bool straight);
        if (draft.Points.Count == 0 || (draft.Points[^1] - point).Length >= minimum)
        {
            // StraightEnds holds the index the point is about to get, before it is added.
            if (straight) draft.StraightEnds.Add(draft.Points.Count);
            draft.Points.Add(point); draft.Horizontal = null;
        }
        _canvas.Focus(); DrawSplineReplacementPreview();
    }

    // Escape cancels, Backspace removes the last point and Enter sets the
    // target length or commits the centerline.
    bool HandleSplineReplacementKey(KeyEventArgs e)
    {
        if (_splineReplacement is null || e.Key is not (Key.Escape or Key.Back or Key.Enter or Key.Delete)) return false;
        if (_splineReplacement.MeasuringWidth)
        {
            // Backspace in a width text box still edits the text; Escape and Enter always go to
            // the width measurement.
            if (e.Key is (Key.Back or Key.Enter or Key.Escape) && (e.OriginalSource is not TextBox || e.Key is Key.Escape or Key.Enter))
            {
                if (!e.IsRepeat) HandleSplineWidthMeasurementKey(_splineReplacement, e.Key);
                return true;
            }
        }
        if (e.Key == Key.Escape) { EndSplineReplacement(); _status.Text = "Kurvenersatz abgebrochen."; return true; }
        // Delete is swallowed without effect, and a held key doesn't repeat an action.
        if (e.OriginalSource is TextBox && e.Key is not Key.Enter) return false; if (e.IsRepeat || e.Key == Key.Delete) return true;
        if (e.Key == Key.Back)
        {
            // The straight marker of the removed point is dropped with it, so the indices stay
            // aligned.
            if (_splineReplacement.Points.Count > 0) { _splineReplacement.StraightEnds.Remove(_splineReplacement.Points.Count - 1); _splineReplacement.Points.RemoveAt(_splineReplacement.Points.Count - 1); }
            _splineReplacement.Horizontal = null; DrawSplineReplacementPreview(); return true;
        }
        if (_splineReplacement.Points.Count < 2) { _status.Text = "Setze mindestens zwei Mittellinienpunkte."; return true; }
        double ratio = _corrected!.MmPerPixel;
        var curve = LengthMatchedSpline.Create(_splineReplacement.Points, 0.001 / ratio, _splineReplacement.TargetLength, _splineReplacement.StraightEnds);
        // Without a target length the first drawn line only sets it.
        if (_splineReplacement.TargetLength is null)
        { _splineReplacement.TargetLength = curve.Length; _splineReplacement.Points.Clear(); _canvas.Focus(); DrawSplineReplacementPreview(); return true; }
        // With up to 0.001 mm of shortfall, the centerline still counts as long enough.
        if (curve.Length < _splineReplacement.TargetLength.Value - 0.001 / ratio)
        { _status.Text = $"Die Mittellinie ist noch {(_splineReplacement.TargetLength.Value - curve.Length) * ratio:0.###} mm zu kurz."; return true; }
        CommitSplineReplacement(_splineReplacement, _splineReplacement.Points, _splineReplacement.StraightEnds);
        return true;
    }

    // Replaces the selected object with the spline outline once the centerline
    // reaches the target length.
    bool CommitSplineReplacement(SplineReplacementDraft draft, IReadOnlyList<Point> points,
        IReadOnlySet<int> straightEnds, bool automatic = false)
    {
        if (!ReferenceEquals(_splineReplacement, draft) || _corrected is not { } photo ||
            draft.TargetLength is not { } minimum || points.Count < 2) return false;
        double ratio = photo.MmPerPixel;
        var candidate = LengthMatchedSpline.Create(points, 0.001 / ratio, minimum, straightEnds);
        // Automatic commits also stop here while the line is too short.
        if (candidate.Length < minimum - 0.001 / ratio) return false;
        if (!TryReplacementWidth(out double width)) { _status.Text = "Gib eine gültige Breite in Millimetern ein."; return false; }
        try
        {
            // If the target object is gone, the mode just ends; true reports that the key was
            // handled.
            int index = Array.IndexOf(_objectIds, draft.ObjectId); if (index < 0) { EndSplineReplacement(); return true; }
            double subdivision = 0.025 / ratio;
            // The outline gets the chosen width and 2 mm at each end (R2 rounding), all in pixels.
            var outline = LengthMatchedSpline.OutlineWithRoundedEnds(candidate, width / ratio, 2 / ratio, subdivision);
            // Only a single closed figure can become one recognized object.
            if (outline.Figures.Count != 1 || !outline.Figures[0].IsClosed)
                throw new ArgumentException("Die Kurve muss mit der gewählten Breite einen zusammenhängenden Außenumriss ergeben.");
            // A rounded endpoint may not leak outside the scan onto the backing.
            if (!new Rect(0, 0, _canvas.Width, _canvas.Height).Contains(outline.Bounds))
                throw new ArgumentException("Die Ersatzkurve muss vollständig auf dem Bild liegen.");
            var previous = _recognizedObjects[index];
            // Edit history is written only after the cut part has been built, so a thrown error
            // leaves no undo entry.
            var piece = CreateCutPart(index, outline, subdivision, false);
            RememberShapeEdit(index, previous, _objectOffsets[index]);
            // The cut group of the replaced object is kept.
            SetRecognizedObject(index, piece.Shape with { CutGroupId = previous.CutGroupId }, true);
            // The replacement starts without offset, scaling or corner rounding.
            _objectOffsets[index] = default; _objectScales[index] = _heightRatios[index] = 1; _cornerRadii[index] = 0;
            EndSplineReplacement(); DrawRecognizedObjects(); UpdateButtons();
            _status.Text = $"Kurve {(automatic ? "automatisch " : "")}übernommen · Soll-Länge {candidate.DrawnLength * ratio:0.###} mm · je Ende +2 mm, gerundet bis R2.";
            return true;
        }
        catch (ArgumentException error) { _status.Text = error.Message; }
        catch (COMException error) when (error.HResult == unchecked((int)0x88980004))
        { _status.Text = "Für diese Punkte und Breite konnte kein gültiger Kurvenumriss berechnet werden."; }
        return false;
    }
}
