using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

sealed partial class PhotoRectificationWindow
{
    async void CommitStamp()
    {
        // The stamp index is read before any check so that the same slot can be re-validated after
        // the await, when the list may have changed.
        int stampIndex = SelectedStamp;
        if (_busy || !_showCorrected || _corrected is not { } photo || stampIndex < 0 || !ApplyStampSettings())
            return;
        var stamp = _recognizedObjects[stampIndex];
        int stampId = _objectIds[stampIndex];
        var stampPose = ObjectTransform(stampIndex).Value;
        var stampOutline = BoardRecessProfile.Transform(ObjectOutline(stampIndex), stampPose);
        stampOutline.Freeze();
        // Only objects below the stamp in drawing order are candidates, ordered from the one
        // directly under it downward. Other stamps and objects still waiting for area review are
        // never merged into.
        var candidates = Enumerable.Range(0, stampIndex)
            .Reverse()
            .Where(i => !_recognizedObjects[i].IsStamp && !_pendingAreaReviewIds.Contains(_objectIds[i])
                && ObjectFrame(i).IntersectsWith(stampOutline.Bounds))
            .Select(i => (Index: i, Id: _objectIds[i], Object: _recognizedObjects[i],
                Pose: ObjectTransform(i).Value))
            .ToArray();
        if (candidates.Length == 0)
        {
            _status.Text = "Den roten Konturstempel auf ein darunterliegendes Objekt legen.";
            return;
        }
        // Candidate outlines are moved into photo space with their current poses, so stamp and
        // targets share one coordinate system for the merge.
        var outlines = candidates.Select(candidate =>
        {
            var outline = BoardRecessProfile.Transform(ObjectOutline(candidate.Index),
                candidate.Pose);
            outline.Freeze();
            return outline;
        }).ToArray();
        // _busy blocks other edits while the merge runs in the background. The finally block
        // always clears it, including on early return.
        _busy = true;
        UpdateButtons();
        using var activity = OperationActivity.Current.Begin("Konturstempel verschmelzen und Anschlüsse runden …");
        try
        {
            _status.Text = "Konturstempel wird mit dem darunterliegenden Objekt verschmolzen …";
            // The recovery snapshot is written before the merge. If it fails, the stamp is kept
            // and nothing is changed.
            if (!await EnsurePhotoRecoverySaved())
            {
                _status.Text = "Zwischenstand konnte nicht gesichert werden. Stempel bleibt erhalten.";
                return;
            }
            // The 2 mm joint radius and the 0.01 mm tolerance are converted to pixels. At 0.1 mm
            // per pixel that is a radius of 20 px and a tolerance of 0.1 px.
            var merged = await StampProcess.CalculateStamp(outlines, stampOutline, 2 / photo.MmPerPixel,
                0.01 / photo.MmPerPixel);
            // After the await the window may be closed or the corrected photo replaced. A target
            // index outside the candidate range is ignored.
            if (_closed || photo != _corrected || merged.Target < 0 || merged.Target >= candidates.Length)
                return;
            var target = candidates[merged.Target];
            int targetIndex = target.Index;
            // Stamp and target must still sit in the same slots with the same ids, records and
            // poses as before the await. Otherwise the result would be written onto a changed
            // object, so it is dropped.
            if (stampIndex >= _recognizedObjects.Count || _objectIds[stampIndex] != stampId
                || stamp != _recognizedObjects[stampIndex] || ObjectTransform(stampIndex).Value != stampPose
                || targetIndex >= _recognizedObjects.Count || _objectIds[targetIndex] != target.Id
                || target.Object != _recognizedObjects[targetIndex]
                || ObjectTransform(targetIndex).Value != target.Pose)
                return;
            // The merged shape is in photo space. The inverse of the target pose brings it back
            // into the target's local frame, where outlines are stored.
            var inverseTarget = target.Pose;
            inverseTarget.Invert();
            var mergedOutline = BoardRecessProfile.Transform(merged.Shape, inverseTarget);
            mergedOutline.Freeze();
            var restore = CaptureDeletionState();
            var targetObject = _recognizedObjects[targetIndex];
            // The merged outline replaces any parametric rectangle, wave or circle description.
            // The first unmerged outline is kept in OriginalOutline.
            SetRecognizedObject(targetIndex, targetObject with
            {
                Outline = mergedOutline, Rectangle = null, Wave = null,
                DiameterAxis = null, RectangleMergePending = false, HasBuiltShape = true,
                Label = targetObject.Label with { CircleRadius = 0 },
                OriginalOutline = targetObject.OriginalOutline ?? targetObject.Outline
            }, true);
            RemoveObjectSlots([stampIndex], targetIndex);
            // The undo step captures the current state before restoring the earlier one and
            // returns it, so the same step can be redone.
            RecordObjectEdit(-1, () =>
            {
                var state = CaptureDeletionState();
                restore();
                return state;
            });
            DrawRecognizedObjects();
            double radiusMm = merged.MinimumRadius * photo.MmPerPixel;
            _status.Text = merged.Junctions == 0
                ? "Konturstempel flächig verschmolzen · keine neuen Außenübergänge · Rückgängig möglich."
                : radiusMm < 1.995
                    ? $"Konturstempel verschmolzen · R2 bei Platzmangel bis R{radiusMm:0.###} mm verkleinert · Rückgängig möglich."
                    : "Konturstempel verschmolzen · R2 an den Übergängen · Rückgängig möglich.";
            _status.Text += " Neuer Stempel erst mit erneutem Linksklick.";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _status.Text = "Konturstempel nicht übernommen. Beide Objekte bleiben erhalten. " + ex.Message;
        }
        finally
        {
            _busy = false;
            if (!_closed)
            {
                // UpdateButtons may overwrite the status text, so the merge message is saved and
                // put back.
                string status = _status.Text;
                UpdateButtons();
                _status.Text = status;
            }
        }
    }

    Point[] StampResizeHandles(int index)
    {
        var bounds = ObjectOutline(index).Bounds;
        var scale = _recognizedObjects[index].ScaleCenter;
        var pose = ObjectTransform(index);
        // Circles and ovals get edge midpoints through the scale centre: 0 and 1 change the width,
        // 2 and 3 the height. Rectangles get their four corners. MoveStampResize relies on this
        // order.
        var handles = _recognizedObjects[index].Label.CircleRadius > 0
            ? new[] { new Point(bounds.Left, scale.Y), new Point(bounds.Right, scale.Y),
                new Point(scale.X, bounds.Top), new Point(scale.X, bounds.Bottom) }
            : new[] { bounds.TopLeft, bounds.TopRight, bounds.BottomRight, bounds.BottomLeft };
        return handles.Select(pose.Transform).ToArray();
    }

    void DrawStampResizeHandles(double unit)
    {
        int index = SelectedStamp;
        if (index < 0 || _hiddenObjectFills[index] || _corrected is null)
            return;
        // Handles are 2.5 mm squares regardless of zoom. The stroke is capped at a third of the
        // square so small handles stay filled.
        double size = 2.5 / _corrected.MmPerPixel;
        var handles = StampResizeHandles(index);
        for (int i = 0; i < handles.Length; i++)
        {
            _objectHandles.Children.Add(new Path
            {
                Data = new RectangleGeometry(new Rect(handles[i].X - size / 2,
                    handles[i].Y - size / 2, size, size)),
                Stroke = Brushes.DodgerBlue, StrokeThickness = Math.Min(unit, size / 3),
                Fill = _stampResize?.Handle == i
                    ? Brushes.MidnightBlue : Brushes.LightSkyBlue,
                IsHitTestVisible = false
            });
        }
        if (HasVisibleRotationGrip(index))
        {
            var grip = RotationGrip(index, unit);
            var marker = new TextBlock
            {
                Text = "↻", Foreground = Brushes.White,
                Background = Brushes.MidnightBlue, FontSize = 14 * unit,
                Width = 18d * unit, Height = 18d * unit,
                TextAlignment = TextAlignment.Center, IsHitTestVisible = false
            };
            // The 18-unit marker is centred on the grip by offsetting half its size.
            Canvas.SetLeft(marker, grip.X - 9 * unit);
            Canvas.SetTop(marker, grip.Y - 9 * unit);
            _objectHandles.Children.Add(marker);
        }
    }

    bool TryBeginStampResize(Point point)
    {
        int index = SelectedStamp;
        if (_busy || _stampMove is not null || _stampResize is not null
            || index < 0 || _corrected is not { } photo || _hiddenObjectFills[index])
            return false;
        var handles = StampResizeHandles(index);
        int nearest = Enumerable.Range(0, handles.Length)
            .MinBy(i => (handles[i] - point).LengthSquared);
        var frame = ObjectFrame(index);
        // screenFactor converts screen pixels into canvas pixels, so the hit tolerances stay
        // constant on screen.
        double screenFactor = _canvas.Width / Math.Max(1, _view.Width);
        // The tolerance is the larger of half a handle (1.25 mm) and 5 screen pixels. It is capped
        // at 20% of the shorter frame side so small stamps can still be grabbed in the middle.
        // Example: a 40 × 10 px frame caps it at 2 px.
        double tolerance = Math.Min(0.2 * Math.Min(frame.Width, frame.Height),
            Math.Max(2.5 / (2 * photo.MmPerPixel), 5 * screenFactor));
        bool rotationGrip = HasVisibleRotationGrip(index)
            && (RotationGrip(index, screenFactor) - point).Length <= 9 * screenFactor;
        if (!rotationGrip && (handles[nearest] - point).Length > tolerance)
            return false;
        _canvas.Focus();
        // Without mouse capture the drag would lose moves outside the canvas, so no drag starts.
        if (!_canvas.CaptureMouse())
            return false;
        _stampResize = new(_objectIds[index], _recognizedObjects[index],
            ObjectTransform(index).Value, rotationGrip ? -1 : nearest);
        if (rotationGrip)
        {
            var shape = _stampResize.OriginalShape;
            var center = _stampResize.Pose.Transform(shape.ScaleCenter);
            // The pointer vector is measured in screen units relative to the pivot, matching what
            // MoveStampResize passes to TryTurn.
            _rotationPointer = new(
                (point - center) * (_view.Width / _canvas.Width));
        }
        DrawRecognizedObjects();
        _status.Text = rotationGrip
            ? "Konturstempel am Drehpfeil drehen."
            : "Konturstempel am Griff ändern · Kreis/Oval in Breite oder Höhe ziehen · Rechteck an den Ecken ändern.";
        return true;
    }

    void MoveStampResize(Point point)
    {
        if (_stampResize is not { } info || _corrected is not { } photo)
            return;
        int index = Array.IndexOf(_objectIds, info.Id);
        // If the stamp was removed or edited by something else during the drag, the drag ends
        // instead of overwriting that change.
        if (index < 0 || info.CurrentShape != _recognizedObjects[index])
        {
            FinishStampResize();
            return;
        }
        if (info.Handle == -1)
        {
            var original = info.OriginalShape;
            var pivot = info.Pose.Transform(original.ScaleCenter);
            if (_rotationPointer?.TryTurn((point - pivot) * (_view.Width / _canvas.Width), out double amount)
                is true)
            {
                // Rotation is always original plus the total turn, so repeated moves do not
                // compound.
                info.CurrentShape = original with { Rotation = original.Rotation + amount };
                SetRecognizedObject(index, info.CurrentShape, true);
                QueueObjectRedraw();
            }
            return;
        }
        var inverse = info.Pose;
        if (!inverse.HasInverse)
            return;
        inverse.Invert();
        // The pointer is mapped into the stamp's local frame so its size can be measured along the
        // stamp's own axes.
        var local = inverse.Transform(point);
        var shape = info.OriginalShape;
        var center = shape.ScaleCenter;
        bool circle = shape.Label.CircleRadius > 0;
        // Object scale and the per-object height ratio turn the millimetre limits into local
        // pixels. Height uses the ratio-corrected scale.
        double mmPerPixel = photo.MmPerPixel * _objectScales[index];
        double minimumWidth = circle ? 0.1 : StampRectangleMinimumMm;
        double minimumWidthPixels = minimumWidth / mmPerPixel;
        double minimumHeightPixels = minimumWidth / (mmPerPixel * _heightRatios[index]);
        double maximumWidthPixels = 2000 / mmPerPixel;
        double maximumHeightPixels = 2000 / (mmPerPixel * _heightRatios[index]);
        var bounds = shape.Outline.Bounds;
        // A circle handle changes only its own axis. The other axis keeps the original size.
        double width = circle && info.Handle >= 2
            ? bounds.Width
            : Math.Clamp(2 * Math.Abs(local.X - center.X),
                minimumWidthPixels, maximumWidthPixels);
        double height = circle && info.Handle < 2
            ? bounds.Height
            : Math.Clamp(2 * Math.Abs(local.Y - center.Y),
                minimumHeightPixels, maximumHeightPixels);
        info.CurrentShape = StampGeometry(shape, circle, width, height, mmPerPixel,
            mmPerPixel * _heightRatios[index]);
        SetRecognizedObject(index, info.CurrentShape, true);
        QueueObjectRedraw();
    }

    void FinishStampResize()
    {
        if (_stampResize is not { } info)
            return;
        _stampResize = null;
        _rotationPointer = null;
        int index = Array.IndexOf(_objectIds, info.Id);
        // An undo step is recorded only when the result is still in place and actually changed. A
        // new outline instance with identical text is not treated as a change.
        if (index >= 0 && info.CurrentShape == _recognizedObjects[index]
            && (info.CurrentShape.Rotation != info.OriginalShape.Rotation
                || !ReferenceEquals(info.CurrentShape.Outline, info.OriginalShape.Outline)
                    && info.CurrentShape.Outline.ToString() != info.OriginalShape.Outline.ToString()))
        {
            // The original record is stored, so undo returns to the state before the drag.
            RememberShapeEdit(index, info.OriginalShape, _objectOffsets[index]);
        }
        if (_canvas.IsMouseCaptured)
            _canvas.ReleaseMouseCapture();
        if (!_closed)
        {
            DrawRecognizedObjects();
            UpdateButtons();
        }
    }

    static Popup CreateToolSettingsPopup(UIElement target, UIElement content)
    {
        var popup = new Popup
        {
            PlacementTarget = target, Placement = PlacementMode.Bottom,
            StaysOpen = false, AllowsTransparency = true
        };
        popup.Child = new Border
        {
            Background = Brushes.WhiteSmoke, BorderBrush = Brushes.SlateGray,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8), Width = 210, Child = content
        };
        return popup;
    }

    bool FitToothContour(int index)
    {
        if (_corrected is not { } photo)
            return false;
        var recognized = _recognizedObjects[index];
        if (!CanSmooth(recognized))
            return false;
        var pose = ObjectTransform(index).Value;
        if (!pose.HasInverse)
            return false;
        try
        {
            var tooth = ToothContour.Fit(BoardRecessProfile.Transform(ObjectOutline(index), pose),
                photo.MmPerPixel);
            if (tooth.HasValue)
            {
                // A circular ring of teeth is replaced by an enclosing full circle rather than by
                // arcs.
                if (tooth.Value.Circular)
                {
                    if (!EncloseObject(index, true, false))
                        return false;
                    _status.Text = "Zahnkranz durch einen Vollkreis an den äußeren Spitzen ersetzt.";
                    return true;
                }
                var outline = tooth.Value.Outline;
                if (outline is null)
                    return false;
                var smoothedGeometry = outline.Geometry();
                var area = new Rect(0, 0, _canvas.Width, _canvas.Height);
                // A smoothed outline that reaches beyond the photo is rejected and the object is
                // left unchanged.
                if (!area.Contains(smoothedGeometry.Bounds))
                    return false;
                pose.Invert();
                // Where possible the result is kept as editable lines and arcs in local space.
                // Otherwise the plain geometry is transformed back.
                var editable = PhotoLayoutContours.ReadLineArc(smoothedGeometry, pose)?.Geometry()
                    ?? BoardRecessProfile.Transform(smoothedGeometry, pose);
                editable.Freeze();
                RememberShapeEdit(index, recognized, _objectOffsets[index]);
                SetRecognizedObject(index, recognized with
                {
                    Outline = editable,
                    OriginalOutline = recognized.OriginalOutline ?? recognized.Outline
                }, true);
                DrawRecognizedObjects();
                _status.Text = "Zacken durch Kreisbögen überzeichnet.";
                return true;
            }
        }
        catch (COMException ex) when (ex.HResult == -2003304444)
        {
            Trace.TraceWarning("Zacken als Kurve: {0}", ex.Message);
            return false;
        }
        return false;
    }

    bool HandleTraceContourClick(MouseButtonEventArgs e)
    {
        if (_traceContour.IsChecked != true || _busy || !_showCorrected || _localRecognition is not null)
            return false;
        _canvas.Focus();
        // Double-click finishes the trace. Clicks beyond the second in a sequence are consumed
        // without effect.
        if (e.ClickCount >= 2)
        {
            if (e.ClickCount == 2 && _tracePoints.Count >= 2)
            {
                if (_traceDrag is not null)
                    _canvas.ReleaseMouseCapture();
                FinishTracedContour();
            }
            else if (_tracePoints.Count < 2)
            {
                _status.Text = "Zum Nachzeichnen mindestens einen Start- und einen Endpunkt setzen.";
            }
            return true;
        }
        var point = e.GetPosition(_canvas);
        if (BeginTraceDrag(point))
            return true;
        _traceSelected = false;
        // After the first point, snapping is limited to the selected object so the trace stays on
        // one contour. The first point selects the object it snapped to.
        var next = FindTraceContourSnap(Clamp(point), out int owner,
            _tracePoints.Count == 0 ? -1 : SelectedObject);
        if (_tracePoints.Count == 0 && owner >= 0)
            SelectedObject = owner;
        // Clicking the start point again closes the contour, but only when there are at least
        // three points.
        if (_tracePoints.Count >= 3 && next == _tracePoints[0])
            FinishTracedContour();
        else if (_tracePoints.Count == 0 || (next - _tracePoints[^1]).Length > 0.001)
        {
            // A new point starts a new edit branch, so both redo stacks are cleared.
            _draftRedo.Clear();
            _objectRedo.Clear();
            _tracePoints.Add(next);
            DrawTracePreview();
        }
        UpdateButtons();
        return true;
    }

    FrameworkElement ValleyFillControls()
    {
        var amount = new TextBlock { Text = "Aktivbereich: ⌀10 mm · 1–20 mm", Margin = new Thickness(3) };
        _valleyRange.ToolTip = "Brückenbereich von 1 bis 20 mm Durchmesser · Standard 10 mm.";
        var details = new StackPanel { Children = { amount, _valleyRange } };
        details.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("IsChecked")
        {
            Source = _valleyFill,
            Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
        });
        _valleyRange.ValueChanged += (_, _) =>
        {
            _valleyDiameterMm = _valleyRange.Value;
            amount.Text = $"Aktivbereich: ⌀{_valleyDiameterMm:0} mm · 1–20 mm";
            _valleyFill.Content = $"Brücke · ⌀{_valleyDiameterMm:0} mm";
            UpdateValleyCircle();
            // If a stroke is in progress, it is continued at once with the new diameter.
            if (_valleyStroke is not null)
                ContinueValleyStroke(Mouse.GetPosition(_canvas));
        };
        return new StackPanel { Children = { _valleyFill, details } };
    }

    void InitializeValleyFill(ToggleButton[] editTools)
    {
        _valleyShortcutTools = editTools;
        _valleyFill.ToolTip = "Überfahren aktiviert das jeweilige Objekt. Über dieser Schaltfläche schaltet Strg oder Pfeil nach oben die Brücke ein/aus. Über dem Foto dienen diese Tasten zur Mehrfachauswahl. Nur Linksklick bildet eine Brücke; linke Maustaste halten richtet einen Konturabschnitt gerade. Kreisgröße über den Regler einstellen · Esc beendet.";
        _valleyFill.Checked += (_, _) =>
        {
            _status.Text = "Brücke · Linksklick schließt · linke Maustaste halten und Kontur entlangfahren richtet einen Abschnitt gerade · Kreisgröße über den Regler einstellen.";
            _canvas.Focus();
            UpdateValleyCircle();
        };
        _valleyFill.Unchecked += (_, _) =>
        {
            CancelValleyStroke();
            UpdateValleyCircle();
        };
        _canvas.LostMouseCapture += (_, _) =>
        {
            if (_valleyStroke is not null)
                CancelValleyStroke();
        };
        _canvas.MouseLeave += (_, _) =>
            _valleyCircleContrast.Data = _valleyCircle.Data = null;
        Deactivated += (_, _) =>
        {
            _valleyShortcutDown = false;
            CancelValleyStroke();
        };
    }

    bool HandleValleyShortcut(KeyEventArgs e, bool pressed)
    {
        var key = e.Key;
        if (key is not (Key.LeftCtrl or Key.RightCtrl or Key.Up))
            return false;
        if (!pressed)
        {
            if (!_valleyShortcutDown)
                return false;
            // Releasing one key keeps the shortcut active while Ctrl or Up is still held. This
            // stops a second toggle until all of them are up.
            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl)
                && !Keyboard.IsKeyDown(Key.Up))
            {
                _valleyShortcutDown = false;
            }
            return true;
        }
        // Auto-repeat and a second key while one is held do not toggle again.
        if (_valleyShortcutDown)
            return true;
        // The toggle only happens over the button, outside text, slider and combo input, and when
        // no other tool, drag or draft is active.
        if (!e.IsRepeat && _valleyFill.IsMouseOver && e.OriginalSource is not TextBoxBase
            and not Slider and not ComboBox && !_busy && Mouse.Captured is null
            && _showCorrected && _corrected is not null && _localRecognition is null
            && _valleyFill.IsEnabled
            && !_valleyShortcutTools.Any(tool => !ReferenceEquals(tool, _valleyFill)
                && tool.IsChecked == true)
            && _roundCorner.IsChecked != true && _wasteReview.IsChecked != true
            && _cut is null && _waveDraft is null && _waveStretch is null && _splineReplacement is null)
        {
            // Pending depth input is committed first so it is not lost when the tool changes.
            if (_depthInputObjectIds.Length > 0)
                CommitDepthInput();
            _valleyFill.SetCurrentValue(ToggleButton.IsCheckedProperty, _valleyFill.IsChecked != true);
            _valleyShortcutDown = true;
            // The Up key was used here, so it must not also trigger photo rotation on release.
            _pendingPhotoRotationUp = false;
            return true;
        }
        return false;
    }

    void UpdateValleyCircle()
    {
        if (_valleyFill.IsChecked != true || _busy || !_showCorrected || _corrected is null
            || !_canvas.IsMouseOver)
        {
            _valleyCircle.Data = _valleyCircleContrast.Data = null;
            return;
        }
        // This is the circle radius: half the diameter in pixels. With 10 mm at 0.1 mm per pixel
        // it is 50 px.
        double widthPixels = _valleyDiameterMm / (2 * _corrected.MmPerPixel);
        var geometry = new EllipseGeometry(Mouse.GetPosition(_canvas), widthPixels, widthPixels);
        _valleyCircleContrast.Data = _valleyCircle.Data = geometry;
        double screenFactor = _canvas.Width / Math.Max(1, _view.Width);
        _valleyCircleContrast.StrokeThickness = 3 * screenFactor;
        _valleyCircle.StrokeThickness = ThreePointGripDiameterMm * screenFactor;
    }

    int FindValleyTarget(Point point, double radius)
    {
        var snap = new ContourSnap(point, radius);
        // Objects are searched from the top down. The first object whose fill contains the point
        // wins immediately.
        for (int i = _recognizedObjects.Count - 1; i >= 0; i--)
        {
            if (_hiddenObjectFills[i])
                continue;
            var localBox = ObjectFrame(i);
            localBox.Inflate(radius, radius);
            if (!localBox.Contains(point))
                continue;
            var pose = ObjectTransform(i);
            var outline = ObjectOutline(i);
            if (outline.FillContains(pose.Inverse.Transform(point)))
                return i;
            // Otherwise the object whose outline lies nearest within the radius is the target, or
            // -1 if none is close enough.
            snap.Consider(BoardRecessProfile.Transform(outline, pose.Value), default, i);
        }
        return snap.HasMatch && snap.Owner is int nearest ? nearest : -1;
    }
}
