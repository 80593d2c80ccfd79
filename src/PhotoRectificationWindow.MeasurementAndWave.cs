using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ShadowBoardDesigner.Services;
using IOPath = System.IO.Path;
using static System.Math;
using static ShadowBoardDesigner.Services.BinaryPolygonRecognition;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private void EditPhotoWaveStretchSelection()
    {
        if (_waveStretch is not { } stretch)
            return;
        var (id, selection) = stretch;
        var index = System.Array.IndexOf(_objectIds, id);
        if (index < 0 || _recognizedObjects![index] is not { Wave: { } wave } item)
            return;
        try
        {
            selection.EditLength(this, section =>
            {
                var updated = WaveProfile.WithStretch(wave, section);
                var (adjusted, offset) = ResizePhotoWave(item, updated, _objectOffsets[index]);
                // The old state is remembered before the replacement is stored, so undo brings
                // back the pre-stretch shape and offset.
                RememberShapeEdit(index, item, _objectOffsets[index]);
                SetRecognizedObject(index, adjusted, true);
                _objectOffsets[index] = offset;
                _framedObject = index;
                DrawRecognizedObjects();
                UpdateButtons();
                _status.Text = "Gelben Griff quer zur Welle ziehen, um die Breite beidseitig zu ändern.";
            });
        }
        catch (System.ArgumentException exception)
        {
            _status.Text = exception.Message;
        }
        finally
        {
            // The stretch mode always ends, even when the edit is cancelled or throws.
            EndPhotoWaveStretch();
        }
    }

    /// <summary>
    /// Circles and rectangles always take measured dimensions. Other shapes take them only while
    /// they are not waves and their depth is still unset, so the measurement then sets only the
    /// depth.
    /// </summary>
    private bool UsesPhotoDimensions(int index) =>
        _recognizedObjects![index].Label.CircleRadius > 0 ||
        _recognizedObjects[index].Rectangle is not null ||
        (_recognizedObjects[index].Wave is null && !_depthWasEdited[index]);

    /// <summary>
    /// A measurement counts only with a target and a start and end that differ; zero length never
    /// counts.
    /// </summary>
    private bool HasCompletedObjectMeasurement =>
        _measureTargetId is not null && _measureStart is { } start && _measureEnd is { } end &&
        (end - start).LengthSquared > 0;

    private void ReleaseMeasuredObject(int index)
    {
        // Measurements that belong to another object, or are not finished, leave the selection
        // alone.
        if (!HasCompletedObjectMeasurement || index < 0 || _measureTargetId != _objectIds[index])
            return;
        _measureCommitted = true;
        _measureTargetId = _measureStartSegment = null;
        _measureForObjectDimensions = false;
        _frameSelection.Clear();
        _framedObject = -1;
        SelectedObject = -1;
        DrawMeasurement();
        DrawRecognizedObjects();
        UpdateButtons();
        _status.Text = _status.Text.TrimEnd('.') + " · Neu messen oder nächstes Objekt anklicken.";
    }

    private void ConfirmPhotoMeasurement(Vector span)
    {
        if (_measureProtection.IsChecked == true)
        {
            ConfirmPhotoProtectionMeasurement(span);
            return;
        }
        var distance = span.Length * _corrected!.MmPerPixel;
        var index = _measureTargetId is { } targetId ? System.Array.IndexOf(_objectIds, targetId) : -1;
        if (!_measureForObjectDimensions)
        {
            ConfirmPhotoSlotWidth(distance);
            return;
        }
        if (index < 0 || !UsesPhotoDimensions(index))
            return;
        // The upper bound of 10,000 mm also keeps the derived depth and scale within a usable
        // range.
        if (!double.IsFinite(distance) || distance <= 0 || distance > 10000)
        {
            _status.Text = "Das gemessene Maß muss positiv und höchstens 10.000 mm sein.";
            return;
        }
        var item = _recognizedObjects![index];
        var isCircle = item.Label.CircleRadius > 0;
        var rectangle = item.Rectangle;
        var dimension = "";
        var changed = false;
        var width = rectangle?.Width ?? 0;
        var height = rectangle?.Height ?? 0;
        var scale = _objectScales[index];
        if (rectangle is not null)
        {
            var corners = OrientedFrameCorners(index);
            var widthEdge = corners[1] - corners[0];
            var heightEdge = corners[2] - corners[0];
            // Vector * Vector is the WPF dot product, so each side is the length of the measured
            // span projected onto one frame edge. The span applies to whichever edge it runs more
            // nearly along, and a tie counts as width.
            var alongWidth = Abs(span * widthEdge / widthEdge.Length) >= Abs(span * heightEdge / heightEdge.Length);
            var edgeMm = (alongWidth ? widthEdge : heightEdge).Length * _corrected.MmPerPixel;
            // Only the chosen side is rescaled by the ratio of measured to current length. For
            // example, an edge of 50 mm measured as 60 mm gives a factor of 1.2.
            var factor = distance / edgeMm;
            if (alongWidth)
                width *= factor;
            else
                height *= factor;
            changed = Abs(distance - edgeMm) > 1e-8;
            dimension = $"{(alongWidth ? "Breite" : "Höhe")} {distance:0.##} mm";
        }
        else if (isCircle)
        {
            // This is the scale that turns the recognised diameter into the measured one. For
            // example, a radius of 100 px at 0.5 mm/px is 100 mm, so a measurement of 80 mm gives
            // a scale of 0.8.
            scale = distance / (2 * item.Label.CircleRadius * _corrected.MmPerPixel);
            // A circle also counts as changed when its height ratio is not 1, because confirming a
            // diameter makes it round again.
            changed = Abs(scale - _objectScales[index]) > 1e-8 || _heightRatios[index] != 1;
            dimension = $"Durchmesser {distance:0.##} mm";
        }
        Dictionary<int, CutSegmentDepths.Assignment>? depths = null;
        var depthText = "";
        if (!_depthWasEdited[index])
        {
            // The depth rounds up to whole millimetres, and the small tolerance keeps float noise
            // from adding one. For example, 12.0000000001 gives 12, while 12.3 gives 13.
            var depth = (int)Ceiling(distance - 1e-9);
            if (depth < 1 || depth > _maximumDepth)
                depthText = $"Frästiefe muss zwischen 1 und {_maximumDepth} mm liegen.";
            else
            {
                try
                {
                    depths = PhotoCutDepths(index, depth);
                    depthText = $"Frästiefe {depths[index].Depth} mm";
                }
                catch (System.ArgumentException exception)
                {
                    depthText = exception.Message;
                }
            }
        }
        if (changed || depths is not null)
        {
            // When more than one object receives a depth, a single shape edit cannot undo them
            // all. The whole state is captured instead, and undo restores it and hands back the
            // state just before the restore as redo.
            if (depths is { Count: > 1 })
            {
                var restore = CaptureDeletionState();
                RecordObjectEdit(-1, () =>
                {
                    var redo = CaptureDeletionState();
                    restore();
                    return redo;
                });
            }
            else
                RememberShapeEdit(index, item, _objectOffsets[index]);
            if (changed && rectangle is not null)
                SetRectangleDimensions(index, item, width, height, false);
            else if (changed && isCircle)
            {
                ConfirmManualDiameter(index);
                _objectScales[index] = scale;
                _heightRatios[index] = 1;
            }
            if (depths is not null)
                ApplyPhotoDepths(depths, index);
            else
            {
                DrawRecognizedObjects();
                UpdateButtons();
            }
        }
        // A measurement that changed no depth still reports the depth that was already set by
        // hand.
        if (depthText.Length == 0 && _depthWasEdited[index] && _objectDepths[index] > 0)
            depthText = $"Frästiefe {_objectDepths[index]} mm";
        _status.Text = string.Join(" · ", new[] { dimension, depthText }.Where(text => text.Length > 0));
        // The object is released only once it has a real depth, so a failed depth keeps it
        // selected for another try.
        if (_depthWasEdited[index] && _objectDepths[index] > 0)
            ReleaseMeasuredObject(index);
    }

    private void ConfirmPhotoSlotWidth(double distance)
    {
        // Rejected widths leave both the selected wave and any stored width unchanged.
        if (!WaveProfile.TryMeasuredSlotWidth(distance, out var width))
        {
            _status.Text = "Das gemessene Schlitzmaß muss positiv und höchstens 2000 mm sein.";
            return;
        }
        // A single framed object takes priority over the plain selection. Several framed objects
        // never get a slot width.
        var index = _frameSelection.Count == 1 ? _frameSelection.Single() : SelectedObject;
        if (_frameSelection.Count <= 1 && index >= 0 && index < _recognizedObjects!.Count &&
            _recognizedObjects[index] is { Wave: { } wave } item)
        {
            try
            {
                if (width != wave.WidthMm)
                {
                    var (adjusted, offset) = ResizePhotoWave(item, wave with { WidthMm = width }, _objectOffsets[index]);
                    RememberShapeEdit(index, item, _objectOffsets[index]);
                    SetRecognizedObject(index, adjusted, true);
                    _objectOffsets[index] = offset;
                    DrawRecognizedObjects();
                    UpdateButtons();
                }
                _status.Text = $"Schlitzmaß der Wellenlinie: {width:0.##} mm";
            }
            catch (System.ArgumentException exception)
            {
                _status.Text = exception.Message;
            }
            return;
        }
        // No single wave is selected, so the width is kept for the next wave that is drawn.
        _measuredPhotoSlot = width;
        _status.Text = $"Schlitzmaß für die nächste Wellenlinie: {width:0.##} mm";
    }

    private void BeginPhotoWave()
    {
        _photoProtection.IsChecked = false;
        _wasteReview.IsChecked = false;
        _repairContour.IsChecked = _smoothContour.IsChecked = _valleyFill.IsChecked = _selectedCrossSection.IsChecked = false;
        EndSplineReplacement();
        EndPhotoWaveStretch();
        // Pressing the tool again while a draft is active switches it off.
        if (_waveDraft is not null)
        {
            EndPhotoWave();
            return;
        }
        if (!_showCorrected || _corrected is null || _busy)
            return;
        var definition = WaveProfile.PlacementPreset(_maximumDepth, _measuredPhotoSlot);
        _traceContour.IsChecked = _threePointCurve.IsChecked = _buildShape.IsChecked =
            _roundCorner.IsChecked = _insertContourNode.IsChecked = _deleteContourNode.IsChecked =
            _buildCircle.IsChecked = _buildRectangle.IsChecked = _buildTriangle.IsChecked =
            _buildPolygon.IsChecked = _measure.IsChecked = _eraser.IsChecked =
            _drawOnPhoto.IsChecked = _trimSegment.IsChecked = false;
        _cut = null;
        _waveDraft = definition;
        _waveButton.Background = ActiveToolColors.Fill;
        LastUsedButton.SetIsLastUsed(_waveButton, true);
        _waveInfo.Visibility = Visibility.Visible;
        UpdatePhotoWaveInfo(definition);
        _status.Text = "Wellenlinie aktiv · Klick setzt das Vorgabemaß · Ziehen wählt Länge und Richtung · Esc bricht ab.";
        _canvas.Focus();
    }

    private void EndPhotoWave()
    {
        if (_waveDraft is null)
            return;
        _waveDraft = null;
        _waveInfo.Visibility = Visibility.Collapsed;
        if (_waveDrag is not null)
        {
            _waveDrag = null;
            if (_canvas.IsMouseCaptured)
                _canvas.ReleaseMouseCapture();
            DrawTracePreview();
        }
        _waveButton.ClearValue(Control.BackgroundProperty);
        LastUsedButton.SetIsLastUsed(_waveButton, false);
    }

    private void UpdatePhotoWaveInfo(ParametricFigureDefinition definition) =>
        _waveInfo.Text = $"Aktiv · Länge {definition.LengthMm:0.##} mm\nSchlitzmaß {definition.WidthMm:0.##} mm";

    private (ParametricFigureDefinition Definition, double Angle) PhotoWavePose((Point anchor, Point end) start,
        Point pointer, Point screen)
    {
        // Movement smaller than the system drag distance counts as a click, which places the
        // preset size instead of a dragged length.
        var dx = screen - start.end;
        return WaveProfile.FromDrag(_waveDraft!, (pointer - start.anchor) * _corrected!.MmPerPixel,
            Abs(dx.X) >= SystemParameters.MinimumHorizontalDragDistance ||
            Abs(dx.Y) >= SystemParameters.MinimumVerticalDragDistance);
    }

    private void PlacePhotoWave(Point point, ParametricFigureDefinition definition, double angle)
    {
        if (_waveDraft is null || _corrected is not { } corrected)
            return;
        try
        {
            var figure = new ClosedPolyline(ParametricFigureService.Create(definition).Vertices.Select(vertex =>
                vertex with { Position = point + (Vector)vertex.Position / corrected.MmPerPixel }));
            var geometry = (PathGeometry)figure.Geometry();
            var center = geometry.Bounds.Location + new Vector(geometry.Bounds.Width / 2, geometry.Bounds.Height / 2);
            var delta = center - point;
            // The preview is rotated about the click point, so the check uses the rotated bounds,
            // and correction turns the rotation into an offset about the figure center.
            var rotation = new RotateTransform(angle, point.X, point.Y).Value;
            if (!new Rect(0, 0, _canvas.Width, _canvas.Height).Contains(BoardRecessProfile.Transform(geometry, rotation).Bounds))
                throw new System.ArgumentException("Die Wellenlinie muss vollständig auf das Bild passen.");
            var correction = rotation.Transform(delta) - delta;
            geometry.Freeze();
            var item = new BinaryPolygonRecognition.RecognizedObject(
                new BinaryPolygonRecognition.ObjectLabel(center, 0), geometry, null)
            {
                HasBuiltShape = true,
                IsGeometricShape = true,
                Wave = definition,
                Rotation = angle
            };
            // This must run before AddDrawnObject, and it clears the draft, so a second placement
            // is ignored by the guard above.
            EndPhotoWave();
            AddDrawnObject(item, new CopiedObject(item, correction, 1, 1, false, true, definition.DepthMm, true, 0));
            // A measured slot width applies to one wave only, and the next wave falls back to the
            // preset.
            _measuredPhotoSlot = null;
            _status.Text = "Wellenlinie gezeichnet · über ein Objekt legen und mit Enter schneiden.";
        }
        catch (System.ArgumentException exception)
        {
            _status.Text = exception.Message;
        }
    }

    private (BinaryPolygonRecognition.RecognizedObject Replacement, Vector Offset) ResizePhotoWave(
        BinaryPolygonRecognition.RecognizedObject original, ParametricFigureDefinition definition, Vector offset, bool keepEnd = false)
    {
        var mmPerPixel = _corrected!.MmPerPixel;
        var origin = original.Outline.Bounds.TopLeft;
        if (original.Wave is { } current)
            origin -= (Vector)WaveProfile.Create(current).Geometry().Bounds.TopLeft / mmPerPixel;
        var figure = new ClosedPolyline(ParametricFigureService.Create(definition).Vertices.Select(vertex =>
            vertex with { Position = origin + (Vector)vertex.Position / mmPerPixel }));
        var geometry = (PathGeometry)figure.Geometry();
        var bounds = geometry.Bounds;
        var center = bounds.TopLeft + new Vector(bounds.Width / 2, bounds.Height / 2);
        var shift = center - original.ScaleCenter;
        var rotation = new RotateTransform(original.Rotation);
        // The outline is rotated about ScaleCenter, but the new outline has a different center.
        // Adding R(shift) − shift to the offset keeps the unchanged parts of the wave where they
        // appeared on screen.
        offset += rotation.Value.Transform(shift) - shift;
        // With keepEnd, the length change is also moved along the rotated length axis, so the far
        // end stays fixed instead of the start.
        if (keepEnd && original.Wave is { } old)
            offset += rotation.Value.Transform(
                new Vector((old.LengthMm - definition.LengthMm) / mmPerPixel, 0));
        rotation.CenterX = center.X;
        rotation.CenterY = center.Y;
        var placed = rotation.TransformBounds(geometry.Bounds);
        placed.Offset(offset);
        var canvasBounds = new Rect(0, 0, _canvas.Width, _canvas.Height);
        // The small margin lets a wave that exactly touches the image edge pass despite rounding
        // in the rotated bounds.
        canvasBounds.Inflate(0.001, 0.001);
        if (!canvasBounds.Contains(placed))
            throw new System.ArgumentException("Die Wellenlinie muss vollständig auf das Bild passen.");
        geometry.Freeze();
        return (original with { Outline = geometry, ScaleCenter = center,
            Label = new BinaryPolygonRecognition.ObjectLabel(center, 0), Wave = definition }, offset);
    }

    private void AddDrawnObject(BinaryPolygonRecognition.RecognizedObject item, CopiedObject? settings = null)
    {
        var id = _nextPhotoObjectId++;
        AppendTracedOutline(item, id, settings);
        // Undo deletes the object by id, and redo re-appends it under the same id, so later edits
        // that refer to it stay valid.
        RecordObjectEdit(id, () =>
        {
            SelectedObject = Array.IndexOf(_objectIds, id);
            _frameSelection.Clear();
            DeleteSelectedObject(true);
            return () => AppendTracedOutline(item, id, settings);
        });
        if (item.IsGeometricShape)
        {
            _buildCircle.IsChecked = _buildRectangle.IsChecked = _buildTriangle.IsChecked = _buildPolygon.IsChecked = false;
        }
        UpdateButtons();
    }

    private void StartCut()
    {
        _photoProtection.IsChecked = _wasteReview.IsChecked = false;
        _photoCutTargets = null;
        _repairContour.IsChecked = _smoothContour.IsChecked = _valleyFill.IsChecked = _selectedCrossSection.IsChecked = false;
        EndSplineReplacement();
        EndPhotoWave();
        EndPhotoWaveStretch();
        _trimSegment.IsChecked = false;
        // Starting a cut while one is active ends it instead.
        if (_cut is not null)
        {
            _cut = null;
            _status.Text = "Schneiden beendet.";
            UpdateButtons();
            return;
        }
        if (_traceContour.IsChecked == true && _tracePoints.Count >= 2)
        {
            var start = _tracePoints[0];
            var end = _tracePoints[^1];
            if (ReplaceDockedBoundary(start, end, (measuredStart, measuredEnd, reversed) =>
            {
                // If the boundary was matched in the opposite direction, the trace points are
                // reversed so the first and last points line up with the measured ends.
                var measured = reversed ? _tracePoints.AsEnumerable().Reverse().ToArray() : _tracePoints.ToArray();
                measured[0] = measuredStart;
                measured[^1] = measuredEnd;
                return BuildTrace(false, measured, reversed);
            }, split: true))
            {
                _traceContour.IsChecked = false;
                UpdateButtons();
            }
            else
                _status.Text = "Die Linie muss das Polygon von Rand zu Rand innerhalb der Fläche teilen.";
            return;
        }
        if (IsOpenArc(_selectedArc))
        {
            var arc = _openArcs[_selectedArc];
            if (!ReplaceDockedBoundary(arc.Start, arc.End, (start, end, _) => CreateOpenArc(start, arc.Middle, end), _selectedArc, split: true))
                _status.Text = "Die Kurve muss das Polygon von Rand zu Rand innerhalb der Fläche teilen.";
            return;
        }
        _measure.IsChecked = _eraser.IsChecked = _traceContour.IsChecked = _threePointCurve.IsChecked =
            _buildShape.IsChecked = _buildCircle.IsChecked = _buildRectangle.IsChecked =
            _buildTriangle.IsChecked = _buildPolygon.IsChecked = false;
        // A target of -1 means no object is chosen yet, so the first point may lie outside any
        // object.
        _cut = (-1, null);
        SelectedObject = _framedObject = -1;
        _frameSelection.Clear();
        DrawRecognizedObjects();
        _status.Text = "Ersten Punkt der Schnittlinie setzen, auch im freien Bereich. Esc bricht ab.";
        Focus();
        UpdateButtons();
    }
}
