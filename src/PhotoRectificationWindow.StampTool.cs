using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
using Timer = System.Windows.Threading.DispatcherTimer;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private void DrawSplineReplacementPreview(Point? pointer = null)
    {
        // Nothing is previewed while the width is being measured, because the canvas then shows
        // the measurement line instead.
        if (_splineReplacement is not { MeasuringWidth: false } draft || _corrected is not { } reference) return;
        double mmPerPixel = reference.MmPerPixel;
        IReadOnlyList<Point> points = draft.Points;
        IReadOnlySet<int> straightEnds = draft.StraightEnds;
        if (pointer is { } rawPointer && draft.Points.Count > 0)
        {
            // Orthogonal constraint may snap the pointer back onto the last point; the candidate
            // is only appended when it moved at least 0.05 mm, so a hovering cursor never adds a
            // zero-length segment.
            Point next = ConstrainSplinePoint(draft, rawPointer, out bool straight);
            if ((draft.Points[^1] - next).Length >= 0.05 / mmPerPixel)
            {
                points = [.. draft.Points, next];
                // The straight flag is keyed by the index the new point would take, i.e. the
                // current point count, and goes into a copied set so the draft's own set stays
                // untouched during preview.
                if (straight)
                    straightEnds = new HashSet<int>(draft.StraightEnds) { draft.Points.Count };
            }
        }
        // Sampling tolerance is 0.005 mm expressed in image pixels; all lengths here stay in
        // pixels and are converted to millimetres only for display.
        LengthMatchedSpline.Curve curve = LengthMatchedSpline.Create(points, 0.005 / mmPerPixel, draft.TargetLength, straightEnds);
        _tracePreview.Stroke = Brushes.Gold;
        _tracePreview.StrokeThickness = 0.3 / mmPerPixel;
        _tracePreview.Fill = null;
        _tracePreview.Data = curve.Path;
        if (draft.TargetLength is not { } targetLength)
        {
            _status.Text = $"Mittellinie manuell nachzeichnen · Länge {curve.Length * mmPerPixel:0.###} mm · Enter übernimmt die Soll-Länge.";
            return;
        }
        // Before the first replacement point is clicked, the reference centreline from which the
        // target length was taken is shown in place of the empty curve.
        if (draft.Points.Count == 0 && draft.ReferenceCenterline is { } centerline)
        {
            _tracePreview.Data = centerline;
            _status.Text = $"Soll-Länge aus der Kontur: {targetLength * mmPerPixel:0.###} mm · Ersten Punkt der Ersatzkurve anklicken.";
            return;
        }
        // Reaching the target length commits automatically, but only once a valid width has been
        // entered; otherwise drawing continues and the status asks for a width.
        if (points.Count >= 2 && curve.Length >= targetLength && TryReplacementWidth(out _)
            && CommitSplineReplacement(draft, points, straightEnds, true))
            return;
        if (curve.DrawnLength > 0 && TryReplacementWidth(out double width))
        {
            try
            {
                // The outline adds 2 mm rounded ends on each side of the centreline, matching the
                // "+2 mm, rounded up to R2" hint in the status text.
                _tracePreview.Data = LengthMatchedSpline.OutlineWithRoundedEnds(curve, width / mmPerPixel, 2 / mmPerPixel, 0.025 / mmPerPixel);
                _tracePreview.Fill = ShapeYellow;
            }
            catch (COMException ex) when (ex.HResult == -2003304444)
            {
            }
            catch (ArgumentException)
            {
                // An outline that cannot be built falls back to the bare centreline without fill.
                _tracePreview.Data = curve.Path;
                _tracePreview.Fill = null;
            }
        }
        string widthText = TryReplacementWidth(out double enteredWidth) ? $"Breite {enteredWidth:0.###} mm" : "Breite eingeben";
        // Remaining length is clamped at zero so overshoot never shows a negative rest.
        _status.Text = $"Ist {curve.DrawnLength * mmPerPixel:0.###} mm · Soll {targetLength * mmPerPixel:0.###} mm · Rest {Math.Max(0, targetLength - curve.DrawnLength) * mmPerPixel:0.###} mm · {widthText} · Bei Soll-Länge automatisch übernehmen, Enden je +2 mm, gerundet bis R2.";
    }

    /// <summary>
    /// Returns the pointer unchanged unless the orthogonal modifier is held. The axis is locked on
    /// the first move of at least 0.05 mm and kept until the modifier is released; until then the
    /// last point is returned, so no direction is guessed from tiny jitter.
    /// </summary>
    private Point ConstrainSplinePoint(SplineReplacementDraft draft, Point point, out bool straight)
    {
        straight = false;
        if (!OrthogonalInput.IsHeld)
        {
            // Releasing the modifier clears the locked axis so the next hold picks a fresh
            // direction.
            draft.Horizontal = null;
            return point;
        }
        // Without a target length or a first point there is nothing to constrain against.
        if (draft.TargetLength is null || draft.Points.Count == 0) return point;
        Point last = draft.Points[^1];
        Vector delta = point - last;
        if (draft.Horizontal is null && delta.Length >= 0.05 / _corrected!.MmPerPixel)
            draft.Horizontal = OrthogonalInput.IsHorizontal(delta);
        if (draft.Horizontal is not { } horizontal) return last;
        straight = true;
        return OrthogonalInput.Constrain(point, last, horizontal);
    }

    /// <summary>
    /// Returns true when the key was consumed. Pressing or releasing the modifier keys must redraw
    /// immediately, otherwise the preview would only update on the next mouse move.
    /// </summary>
    private bool PreviewSplineAxisChange(KeyEventArgs e)
    {
        if (_splineReplacement is not { TargetLength: not null, MeasuringWidth: false } draft
            || e.Key is not (Key.Up or Key.LeftCtrl or Key.RightCtrl)) return false;
        if (!OrthogonalInput.IsHeld) draft.Horizontal = null;
        // Keys typed into a text box are left to it, after the axis lock has already been reset.
        if (e.OriginalSource is TextBox) return false;
        if (_canvas.IsMouseOver)
            DrawSplineReplacementPreview(Clamp(Mouse.GetPosition(_canvas)));
        return true;
    }

    private void ToggleSplineWidthMeasurement()
    {
        if (_splineReplacement is not { } draft) return;
        if (draft.MeasuringWidth)
        {
            EndSplineWidthMeasurement(draft);
            DrawSplineReplacementPreview();
            return;
        }
        draft.MeasuringWidth = true;
        draft.Horizontal = null;
        _measureStart = _measureEnd = null;
        _measureSplineWidth.Background = ActiveToolColors.Fill;
        LastUsedButton.SetIsLastUsed(_measureSplineWidth, true);
        _canvas.Focus();
        DrawMeasurement();
        _status.Text = "Breite messen · Ersten Messpunkt anklicken.";
    }

    private void EndSplineWidthMeasurement(SplineReplacementDraft draft)
    {
        draft.MeasuringWidth = false;
        _measureStart = _measureEnd = null;
        _measureSplineWidth.ClearValue(Control.BackgroundProperty);
        LastUsedButton.SetIsLastUsed(_measureSplineWidth, false);
        DrawMeasurement();
    }

    /// <summary>
    /// A third click starts a new measurement; the snap takes the first point as anchor so the axis
    /// lock can apply to the second point.
    /// </summary>
    private void AddSplineWidthMeasurementPoint(Point point)
    {
        if (_measureEnd.HasValue) _measureStart = _measureEnd = null;
        Point snapped = SnapMeasurementPoint(Clamp(point), _measureStart, out _, false);
        if (_measureStart is { } start)
        {
            _measureEnd = snapped;
            double width = (snapped - start).Length * _corrected!.MmPerPixel;
            _status.Text = $"Gemessene Breite {width:0.###} mm · Enter übernimmt.";
        }
        else
        {
            _measureStart = snapped;
            _status.Text = "Zweiten Messpunkt anklicken · Strg oder ↑ sperrt die Achse.";
        }
        _canvas.Focus();
        DrawMeasurement();
    }

    private void HandleSplineWidthMeasurementKey(SplineReplacementDraft draft, Key key)
    {
        if (key == Key.Escape)
        {
            EndSplineWidthMeasurement(draft);
            DrawSplineReplacementPreview();
            return;
        }
        if (key == Key.Back)
        {
            // Backspace removes points in reverse order: the end first, then the start.
            if (_measureEnd.HasValue) _measureEnd = null;
            else _measureStart = null;
            DrawMeasurement();
            _status.Text = _measureStart.HasValue ? "Zweiten Messpunkt anklicken." : "Ersten Messpunkt anklicken.";
            return;
        }
        if (_measureStart is not { } start || _measureEnd is not { } end)
        {
            _status.Text = "Setze zuerst zwei Messpunkte für die Breite.";
            return;
        }
        // Rounded to 0.001 mm before the range check so the stored text and the checked value
        // agree.
        double width = Math.Round((end - start).Length * _corrected!.MmPerPixel, 3);
        // Same 0–2000 mm range that TryReplacementWidth accepts, so an adopted measurement is
        // always a usable width.
        if (width <= 0 || width > 2000)
        {
            _status.Text = "Die gemessene Breite muss größer als 0 mm und höchstens 2000 mm sein.";
            return;
        }
        EndSplineWidthMeasurement(draft);
        _replacementSplineWidth.Text = width.ToString("0.###");
        DrawSplineReplacementPreview();
        _status.Text = $"Breite {width:0.###} mm übernommen. Du kannst die Ersatzkurve weiterzeichnen.";
    }

    /// <summary>
    /// Parsed with the current culture; NaN and infinity are rejected explicitly because TryParse
    /// accepts them.
    /// </summary>
    private bool TryReplacementWidth(out double width)
        => double.TryParse(_replacementSplineWidth.Text, out width)
            && double.IsFinite(width) && width > 0 && width <= 2000;

    private FrameworkElement StampControls()
    {
        _stampSettings.Children.Add(_stampShapeChoice);
        _stampDiameterRow = Row("Durchmesser (mm)", _stampDiameter);
        _stampWidthRow = Row("Breite (mm)", _stampWidth);
        _stampHeightRow = Row("Höhe (mm)", _stampHeight);
        foreach (TextBox input in new[] { _stampDiameter, _stampWidth, _stampHeight })
        {
            // Edits apply when focus leaves the box; the guard stops the write-back from
            // UpdateStampControls from re-applying its own values.
            input.LostKeyboardFocus += (_, _) =>
            {
                if (!_updatingStampControls) ApplyStampSettings();
            };
        }
        _stampShapeChoice.SelectionChanged += (_, _) =>
        {
            if (_updatingStampControls) return;
            ApplyStampSettings();
            UpdateStampControls();
        };
        _stampTool.Checked += (_, _) =>
        {
            UpdateStampControls();
            _status.Text = "Konturstempel · links platzieren/ziehen · Griffpunkte ändern die Größe · Enter, Rechtsklick oder linker Doppelklick verschmilzt.";
        };
        _stampTool.Unchecked += (_, _) =>
        {
            // Ending any drag or resize when the tool is unchecked, capture is lost or the window
            // deactivates keeps undo entries complete and avoids a stuck capture.
            FinishStampMove();
            FinishStampResize();
            UpdateStampControls();
        };
        _canvas.LostMouseCapture += (_, _) =>
        {
            FinishStampMove();
            FinishStampResize();
        };
        Deactivated += (_, _) =>
        {
            FinishStampMove();
            FinishStampResize();
            // Clears the flag so a right-click swallowed before deactivation does not suppress the
            // next one.
            _stampRightClickHandled = false;
        };
        FrameworkElement Row(string text, TextBox input)
        {
            StackPanel row = new() { Orientation = Orientation.Horizontal };
            row.Children.Add(new Label { Content = text, Target = input, Width = 116 });
            row.Children.Add(input);
            _stampSettings.Children.Add(row);
            return row;
        }
        UpdateStampControls();
        return new StackPanel { Children = { _stampTool, _stampSettings } };
    }

    private int SelectedStamp => SelectedObject >= 0
        && SelectedObject < _recognizedObjects.Count
        && _recognizedObjects[SelectedObject].IsStamp
        ? SelectedObject
        : -1;

    private void UpdateStampControls()
    {
        // Re-entrancy guard: setting the combo box and texts raises the events that would
        // otherwise call back here.
        if (_updatingStampControls) return;
        _updatingStampControls = true;
        try
        {
            int selected = SelectedStamp;
            _stampSettings.Visibility = _stampTool.IsChecked == true || selected >= 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (selected >= 0 && _corrected is { } reference)
            {
                BinaryPolygonRecognition.RecognizedObject previous = _recognizedObjects[selected];
                _stampShapeChoice.SelectedIndex = previous.Label.CircleRadius > 0 ? 0 : 1;
                Rect bounds = ObjectOutline(selected).Bounds;
                // Sizes are in image pixels of the object, scaled per object; height additionally
                // uses the object's height ratio, so X and Y may have different mm per pixel.
                double mmPerImagePixel = _objectScales![selected] * reference.MmPerPixel;
                // A field the user is typing in is never overwritten.
                if (!_stampDiameter.IsKeyboardFocusWithin)
                    _stampDiameter.Text = (bounds.Width * mmPerImagePixel).ToString("0.###");
                if (!_stampWidth.IsKeyboardFocusWithin)
                    _stampWidth.Text = (bounds.Width * mmPerImagePixel).ToString("0.###");
                if (!_stampHeight.IsKeyboardFocusWithin)
                    _stampHeight.Text = (bounds.Height * mmPerImagePixel * _heightRatios![selected]).ToString("0.###");
            }
            bool displaysCircle = _stampShapeChoice.SelectedIndex == 0;
            if (displaysCircle && selected >= 0 && _corrected is { } geometry)
            {
                Rect bounds = ObjectOutline(selected).Bounds;
                double mmPerImagePixelWidth = _objectScales![selected] * geometry.MmPerPixel;
                // A circle selection still shows width and height when the stamp is not round
                // within 0.00051 mm, i.e. after a non-uniform resize; this matches the rounding to
                // three decimals.
                displaysCircle = Math.Abs(bounds.Width - bounds.Height * _heightRatios![selected]) * mmPerImagePixelWidth <= 0.00051;
            }
            if (_stampDiameterRow is not null) _stampDiameterRow.Visibility = displaysCircle ? Visibility.Visible : Visibility.Collapsed;
            if (_stampWidthRow is not null) _stampWidthRow.Visibility = displaysCircle ? Visibility.Collapsed : Visibility.Visible;
            if (_stampHeightRow is not null) _stampHeightRow.Visibility = displaysCircle ? Visibility.Collapsed : Visibility.Visible;
        }
        finally
        {
            _updatingStampControls = false;
        }
    }

    private bool ReadStampSize(out double width, out double height)
    {
        height = 0;
        // The diameter is only used while its row is visible; an out-of-round circle is read from
        // width and height instead.
        if (_stampShapeChoice.SelectedIndex == 0 && _stampDiameterRow is not { Visibility: Visibility.Collapsed })
        {
            bool valid = StampInputParser.TryParse(_stampDiameter, out width);
            height = width;
            return valid;
        }
        return StampInputParser.TryParse(_stampWidth, out width)
            && StampInputParser.TryParse(_stampHeight, out height)
            && (_stampShapeChoice.SelectedIndex == 0
                || width >= StampRectangleMinimumMm && height >= StampRectangleMinimumMm);
    }

    private static BinaryPolygonRecognition.RecognizedObject StampGeometry(
        BinaryPolygonRecognition.RecognizedObject previous,
        bool circle, double width, double height,
        double mmPerXUnit, double mmPerYUnit)
    {
        Point centre = previous.ScaleCenter;
        Geometry outline;
        if (circle)
        {
            outline = new EllipseGeometry(centre, width / 2, height / 2);
        }
        else
        {
            // Width and height are in X and Y units, so the millimetre minimum is converted
            // separately per axis.
            width = Math.Max(width, StampRectangleMinimumMm / mmPerXUnit);
            height = Math.Max(height, StampRectangleMinimumMm / mmPerYUnit);
            const double radius = StampRectangleRadiusMm;
            double radiusX = radius / mmPerXUnit;
            double radiusY = radius / mmPerYUnit;
            // Only the top corners are rounded; the bottom corners are square. The path runs
            // clockwise from the top-left arc end.
            Rect unit = new(centre.X - width / 2, centre.Y - height / 2, width, height);
            PathFigure figure = new()
            {
                StartPoint = new Point(unit.Left + radiusX, unit.Top),
                IsClosed = true,
                IsFilled = true
            };
            figure.Segments.Add(new LineSegment(new Point(unit.Right - radiusX, unit.Top), true));
            figure.Segments.Add(new ArcSegment(new Point(unit.Right, unit.Top + radiusY),
                new Size(radiusX, radiusY), 0, false, SweepDirection.Clockwise, true));
            figure.Segments.Add(new LineSegment(unit.BottomRight, true));
            figure.Segments.Add(new LineSegment(unit.BottomLeft, true));
            figure.Segments.Add(new LineSegment(new Point(unit.Left, unit.Top + radiusY), true));
            figure.Segments.Add(new ArcSegment(figure.StartPoint,
                new Size(radiusX, radiusY), 0, false, SweepDirection.Clockwise, true));
            outline = new PathGeometry([figure]);
        }
        outline.Freeze();
        // Rectangle and Wave metadata are cleared so the new outline is not rebuilt from stale
        // parameters.
        // Circle radius zero marks a rectangle stamp; other code reads it to tell the two kinds
        // apart.
        BinaryPolygonRecognition.RecognizedObject stamp = previous with { Outline = outline, Rectangle = null, Wave = null,
            Label = new BinaryPolygonRecognition.ObjectLabel(centre, circle ? width / 2 : 0), DiameterAxis = circle ? new Vector(1, 0) : null };
        return stamp;
    }

    private bool ApplyStampSettings()
    {
        if (_busy || _updatingStampControls) return false;
        if (!ReadStampSize(out double width, out double height))
        {
            _status.Text = "Für den Konturstempel gültige Maße bis 2000 mm eingeben; Rechteck mindestens 3,4 × 3,4 mm für feste R1,7.";
            return false;
        }
        int selected = SelectedStamp;
        // True means the input is valid even if nothing was changed; edits are deferred while a
        // move or resize is in progress.
        if (selected < 0 || _corrected is not { } reference || _stampMove != null || _stampResize != null) return true;

        BinaryPolygonRecognition.RecognizedObject last = _recognizedObjects[selected];
        double mmPerImagePixel = reference.MmPerPixel * _objectScales![selected];
        Rect bounds = ObjectOutline(selected).Bounds;
        // Skips the rebuild when kind and size already match within 0.00051 mm, so mere focus
        // changes record no undo step.
        if (_stampShapeChoice.SelectedIndex == 0 == (last.Label.CircleRadius > 0)
            && Math.Abs(bounds.Width * mmPerImagePixel - width) <= 0.00051
            && Math.Abs(bounds.Height * mmPerImagePixel * _heightRatios![selected] - height) <= 0.00051)
            return true;

        BinaryPolygonRecognition.RecognizedObject replacement = StampGeometry(
            last, _stampShapeChoice.SelectedIndex == 0, width / mmPerImagePixel,
            height / (mmPerImagePixel * _heightRatios![selected]), mmPerImagePixel,
            mmPerImagePixel * _heightRatios![selected]);
        // Second check on the built geometry catches differences below the size tolerance that
        // still produce the same outline.
        if (replacement.Outline.ToString() == last.Outline.ToString()
            && replacement.Outline.Bounds == last.Outline.Bounds
            && replacement.Label.CircleRadius == last.Label.CircleRadius)
            return true;
        // The edit is remembered before replacing the object so undo restores the previous shape
        // and offset.
        RememberShapeEdit(selected, last, _objectOffsets![selected]);
        SetRecognizedObject(selected, replacement, true);
        DrawRecognizedObjects();
        return true;
    }

    private void BeginStampObject(Point pointer, bool allowCreate = false)
    {
        if (_busy || _stampMove != null || _stampResize != null || _corrected is not { } reference) return;
        _canvas.Focus();
        if (TryBeginStampResize(pointer)) return;

        int clickedObject = HitRecognizedObject(pointer);
        if (clickedObject >= 0 && _recognizedObjects[clickedObject].IsStamp)
            SelectedObject = clickedObject;

        int selected = SelectedStamp;
        if (selected >= 0)
        {
            // Without mouse capture a drag could lose its release, so the move is not started.
            if (!_canvas.CaptureMouse()) return;
            Vector startOffset = _objectOffsets![selected];
            Point currentVisualCenter = ObjectTransform(selected).Transform(_recognizedObjects[selected].ScaleCenter);
            // Clicking beside the selected stamp jumps it under the pointer first; the pre-jump
            // offset is kept as the undo point.
            if (clickedObject != selected)
                _objectOffsets[selected] += Clamp(pointer) - currentVisualCenter;
            _stampMove = new StampMove(_objectIds[selected], _recognizedObjects[selected], pointer,
                startOffset, _objectOffsets[selected]);
            _framedObject = -1;
            DrawRecognizedObjects();
            return;
        }
        if (!allowCreate) return;
        if (!ReadStampSize(out double width, out double height))
        {
            _status.Text = "Gültige Stempelmaße eingeben; Rechteck mindestens 3,4 × 3,4 mm für feste R1,7.";
            return;
        }
        Point point = Clamp(pointer);
        BinaryPolygonRecognition.RecognizedObject template = new(
            new BinaryPolygonRecognition.ObjectLabel(point, 0), new RectangleGeometry(),
            null) { ScaleCenter = point, IsGeometricShape = true, HasBuiltShape = true, IsStamp = true };
        AddDrawnObject(StampGeometry(template, _stampShapeChoice.SelectedIndex == 0,
            width / reference.MmPerPixel, height / reference.MmPerPixel,
            reference.MmPerPixel, reference.MmPerPixel), null);
        _framedObject = -1;
        DrawRecognizedObjects();
        UpdateStampControls();
        _status.Text = "Roter Konturstempel platziert · links ziehen oder an Griffen ändern · Enter, Rechtsklick oder linker Doppelklick verschmilzt.";
    }

    private void MoveStamp(Point pointer)
    {
        if (_stampMove is not { } move) return;
        int objectIndex = Array.IndexOf(_objectIds, move.Id);
        // The move ends when the object was removed or replaced, e.g. by undo, during the drag.
        if (objectIndex < 0 || !ReferenceEquals(move.Shape, _recognizedObjects[objectIndex]))
        {
            FinishStampMove();
            return;
        }
        _objectOffsets![objectIndex] = move.StartOffset + Clamp(pointer) - move.Pointer;
        QueueObjectRedraw();
    }

    private void FinishStampMove()
    {
        if (_stampMove is not { } move) return;
        _stampMove = null;
        int objectIndex = Array.IndexOf(_objectIds, move.Id);
        // Only a real change of offset on the same shape produces an undo entry.
        if (objectIndex >= 0 && ReferenceEquals(move.Shape, _recognizedObjects[objectIndex])
            && _objectOffsets![objectIndex] != move.OriginalOffset)
            RememberObjectEdit(objectIndex, move.OriginalOffset, _objectScales![objectIndex], move.Shape);
        if (_canvas.IsMouseCaptured) _canvas.ReleaseMouseCapture();
        // After the window closed, redrawing is skipped.
        if (!_closed)
        {
            DrawRecognizedObjects();
            UpdateButtons();
        }
    }

    private bool HandleStampDoubleClick(Point pointer)
    {
        if (_busy || !_showCorrected || _localRecognition != null) return false;
        int clicked = HitRecognizedObject(pointer);
        if (clicked >= 0 && _recognizedObjects[clicked].IsStamp)
            SelectedObject = clicked;
        else if (_stampTool.IsChecked != true || SelectedStamp < 0)
            return false;
        FinishStampMove();
        FinishStampResize();
        _canvas.Focus();
        CommitStamp();
        return true;
    }

    private bool HandleStampRightClick(MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Right) return false;
        _stampRightClickHandled = false;
        if (!_view.IsMouseOver || !_showCorrected || _localRecognition != null) return false;
        int clicked = HitRecognizedObject(e.GetPosition(_canvas));
        if (clicked >= 0 && _recognizedObjects[clicked].IsStamp) SelectedObject = clicked;
        else if (_stampTool.IsChecked != true || SelectedStamp < 0) return false;
        // Set even when busy or dragging so the caller still swallows the click without merging.
        _stampRightClickHandled = true;
        if (!_busy && _stampMove == null && _stampResize == null)
        {
            _canvas.Focus();
            CommitStamp();
        }
        return true;
    }

    private bool HandleStampKey(KeyEventArgs e)
    {
        if (_localRecognition != null || (_stampTool.IsChecked != true && SelectedStamp < 0) || e.Key is not (Key.Return or Key.Escape)) return false;
        if (e.Key == Key.Escape)
        {
            FinishStampMove();
            FinishStampResize();
            _stampTool.IsChecked = false;
            return true;
        }
        // Enter in any other text box belongs to that box; in the stamp fields it first applies
        // the typed size.
        if (e.OriginalSource is TextBox editedInput
            && editedInput != _stampDiameter && editedInput != _stampWidth && editedInput != _stampHeight)
            return false;
        // Key repeat is ignored so holding Enter merges only once.
        if (!e.IsRepeat && !_busy && _stampMove == null && _stampResize == null && ApplyStampSettings())
        {
            _canvas.Focus();
            CommitStamp();
        }
        return true;
    }
}
