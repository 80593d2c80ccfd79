using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using Point = System.Windows.Point;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private PathGeometry RepairPath()
    {
        var points = _repairPoints!;
        var figure = new PathFigure { StartPoint = points[0], IsClosed = false };
        // Two points give a straight segment; three or more are joined by a smooth curve through
        // every point.
        if (points.Count == 2) figure.Segments.Add(new LineSegment(points[1], true));
        else for (var index = 0; index < points.Count - 1; index++)
        {
            var previous = points[Math.Max(0, index - 1)];
            var next = points[Math.Min(points.Count - 1, index + 2)];
            // Catmull-Rom to cubic Bezier: each control point moves one sixth of the chord between
            // its neighbours; at the ends the missing neighbour is clamped to the end point
            // itself.
            figure.Segments.Add(new BezierSegment(points[index] + (points[index + 1] - previous) / 6, points[index + 1] - (next - points[index]) / 6,
                points[index + 1], true));
        }
        return new([figure]);
    }

    private void DrawRepairPreview()
    {
        var points = _repairPoints;
        var corrected = _corrected;
        if (points is not { Count: > 0 } || corrected is null) return;
        // The brush width is kept in millimetres and turned into pixels here; at 0.1 mm per pixel
        // a 2.7 mm stroke is 27 pixels thick.
        _repairPreview.StrokeThickness = RepairWidthMm / corrected.MmPerPixel;
        // A single point is drawn as a line .001 pixels long, so the stroke still shows one round
        // dot at full brush width.
        _repairPreview.Data = points.Count == 1 ? new LineGeometry(points[0], points[0] + new System.Windows.Vector(.001, 0)) : RepairPath();
        // Both end markers have a 1 mm radius in pixels, so they keep the same size at any scale.
        _repairSnap.Data = new GeometryGroup
        {
            Children = { new EllipseGeometry(points[0], 1 / corrected.MmPerPixel, 1 / corrected.MmPerPixel),
                new EllipseGeometry(points[^1], 1 / corrected.MmPerPixel, 1 / corrected.MmPerPixel) }
        };
    }

    private void CancelRepairStroke()
    {
        _repairDrawing = false;
        _repairPoints = null;
        _repairPreview.Data = _repairSnap.Data = null;
        if (_canvas.IsMouseCaptured) _canvas.ReleaseMouseCapture();
    }

    private void FinishRepairStroke(Point pointer)
    {
        ContinueRepairStroke(pointer);
        _repairDrawing = false;
        if (_canvas.IsMouseCaptured) _canvas.ReleaseMouseCapture();
        _status.Text = "Verlauf bereit · weitere Punkte links setzen · Enter, Strg oder ↑ speichert und verschmilzt · Esc verwirft.";
    }

    private void CommitRepairStroke()
    {
        _repairDrawing = false;
        if (_canvas.IsMouseCaptured) _canvas.ReleaseMouseCapture();
        if (_repairPoints is not { Count: > 0 } || _corrected is null) return;
        // A tolerance of .025 mm in pixels; at 0.1 mm per pixel that is 0.25 pixels. It is used
        // for widening, combining and flattening.
        var tolerance = .025 / _corrected.MmPerPixel;
        var shouldCancelStroke = false;
        try
        {
            var stroke = new Pen(Brushes.Black, RepairWidthMm / _corrected.MmPerPixel)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            // A single point cannot be widened into a line, so it becomes a full disc with the
            // brush diameter.
            var strokeGeometry = _repairPoints.Count == 1 ? new EllipseGeometry(_repairPoints[0], stroke.Thickness / 2, stroke.Thickness / 2).GetOutlinedPathGeometry()
                : RepairPath().GetWidenedPathGeometry(stroke, tolerance, ToleranceType.Absolute);
            // The cheap bounds test runs first, so the exact geometric intersection is only
            // computed for outlines that may overlap.
            bool Touches(int index) => BoardRecessProfile.Transform(ObjectOutline(index), ObjectTransform(index).Value) is var placed
                && placed.Bounds.IntersectsWith(strokeGeometry.Bounds) && Geometry.Combine(
                placed,
                strokeGeometry, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Relative).GetArea() > 0;
            // An object requested for the repair wins if the stroke really touches it. Otherwise
            // stamps come first among the touched objects, and -1 means none was touched.
            var targeted = _repairTargetId is { } requestedId ? Array.IndexOf(_objectIds, requestedId) : -1;
            var index = targeted >= 0 && Touches(targeted) ? targeted : Enumerable.Range(0, _recognizedObjects.Count)
                .Where(Touches).OrderByDescending(item => _recognizedObjects[item].IsStamp).FirstOrDefault(-1);
            if (index >= 0)
            {
                var original = _recognizedObjects[index];
                var profile = BoardRecessProfile.Transform(ObjectOutline(index), ObjectTransform(index).Value);
                var repaired = Geometry.Combine(profile, strokeGeometry, GeometryCombineMode.Intersect,
                    null, tolerance, ToleranceType.Absolute);
                // The stroke may end just short of the contour. Each flattened knot then looks for
                // the profile within two tolerances and adds a small disc halfway between them,
                // until the stroke and the profile overlap.
                if (repaired.GetArea() <= 0)
                {
                    foreach (var node in PhotoContourNodes.Knots(strokeGeometry.GetFlattenedPathGeometry(tolerance / 4, ToleranceType.Absolute)))
                    {
                        var snap = new ContourSnap(node, 2 * tolerance, null);
                        snap.Consider(profile, default, null, false);
                        if (!snap.HasMatch) continue;
                        var bridge = new EllipseGeometry(node + (snap.Position - node) / 2, 2 * tolerance, 2 * tolerance);
                        strokeGeometry = Geometry.Combine(strokeGeometry, bridge, GeometryCombineMode.Union,
                            null, tolerance / 4, ToleranceType.Absolute);
                        repaired = Geometry.Combine(profile, strokeGeometry, GeometryCombineMode.Intersect,
                            null, tolerance / 4, ToleranceType.Absolute);
                        if (repaired.GetArea() > 0) break;
                    }
                }
                // When nothing overlaps, nothing is changed and the stroke is kept, so the user
                // can extend it and commit again.
                if (repaired.GetArea() > 0)
                {
                    var union = Geometry.Combine(profile, strokeGeometry, GeometryCombineMode.Union,
                        null, tolerance, ToleranceType.Absolute);
                    // The merged outline is moved back into the object's source space, because the
                    // stored outline is later placed again by ObjectTransform.
                    var inverse = ObjectTransform(index).Value;
                    inverse.Invert();
                    var sourceOutline = BoardRecessProfile.Transform(union, inverse)
                        .GetOutlinedPathGeometry(tolerance, ToleranceType.Absolute);
                    sourceOutline.Freeze();
                    var interior = new GeometryGroup();
                    var interiorDepths = new Dictionary<int, int>();
                    var interiorOffsets = new Dictionary<int, double>();
                    var interiorIndex = 0;
                    foreach (var sourceInterior in InteriorContours(original))
                    {
                        var offset = original.InteriorOffsets.GetValueOrDefault(interiorIndex);
                        var moved = OffsetInterior(index, sourceInterior, offset);
                        var removed = moved.Bounds.IntersectsWith(strokeGeometry.Bounds)
                            ? Geometry.Combine(moved, strokeGeometry, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute).GetArea()
                            : 0;
                        var repairedInterior = sourceInterior;
                        // An inner contour is only cut if the stroke removes more than one
                        // tolerance squared of area. This keeps rounding noise from resetting its
                        // offset.
                        if (removed > tolerance * tolerance)
                        {
                            repairedInterior = BoardRecessProfile.Transform(Geometry.Combine(moved, strokeGeometry,
                                GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute), inverse);
                            // The cut contour already has the offset baked in from OffsetInterior,
                            // so its offset is cleared.
                            offset = 0;
                        }
                        if (!repairedInterior.IsEmpty())
                        {
                            // Depths and offsets are keyed by their new position in the group,
                            // since dropping empty contours shifts later indices.
                            var geometryIndex = interior.Children.Count;
                            interior.Children.Add(repairedInterior);
                            if (original.InteriorDepths.TryGetValue(interiorIndex, out var depth))
                                interiorDepths[geometryIndex] = depth;
                            if (offset != 0) interiorOffsets[geometryIndex] = offset;
                        }
                        interiorIndex++;
                    }
                    interior.Freeze();
                    // The old state is recorded before the object is replaced, so the repair can
                    // be undone.
                    RememberShapeEdit(index, original, _objectOffsets[index]);
                    SetRecognizedObject(index, original with
                    {
                        Outline = sourceOutline,
                        Rectangle = null,
                        Wave = null,
                        RectangleMergePending = false,
                        HasBuiltShape = true,
                        IsGeometricShape = false,
                        DiameterAxis = null,
                        DetectedDiameterMm = null,
                        Label = original.Label with { CircleRadius = 0 },
                        Interior = interior.Children.Count > 0 ? interior : null,
                        InteriorDepths = interiorDepths,
                        InteriorOffsets = interiorOffsets,
                        OriginalOutline = original.OriginalOutline ?? original.Outline
                    }, true);
                    SelectedObject = index;
                    DrawRecognizedObjects();
                    UpdateButtons();
                    // The stroke is only cleared after a successful merge, in the finally block. A
                    // failed attempt keeps the points for another try.
                    shouldCancelStroke = true;
                    _status.Text = "Schmale Stelle mit 2,7 mm Breite und runden Enden zum Objekt ergänzt.";
                    return;
                }
            }
            _status.Text = "Die 2,7-mm-Kontur muss das Zielobjekt berühren. Verlauf bleibt zum Ergänzen erhalten · Enter übernimmt erneut.";
        }
        catch (COMException)
        {
            _status.Text = "Der Strich konnte nicht mit der Kontur verbunden werden. Zeichne einen kürzeren Abschnitt.";
        }
        finally
        {
            if (shouldCancelStroke) CancelRepairStroke();
        }
    }

    private bool TryReturnPlacedPhotoOnDoubleClick(Point point)
    {
        // Double-click only returns an object when no tool, drag, draft or dialog is active, so it
        // cannot steal an action that is in progress.
        if (_busy || _replacingPlacedPhotoObject || !_showCorrected || _corrected is null || MaskBrushActive || _cut is not null
            || _localRecognition is not null || _measure.IsChecked == true
            || _stampTool.IsChecked == true || _roundCorner.IsChecked == true || ContourNodeToolActive
            || _smoothContour.IsChecked == true || _valleyFill.IsChecked == true || _selectedCrossSection.IsChecked == true
            || _trimSegment.IsChecked == true || _repairContour.IsChecked == true || _traceContour.IsChecked == true
            || _threePointCurve.IsChecked == true || _buildShape.IsChecked == true || _buildCircle.IsChecked == true
            || IsPolygonToolActive || _closeOpening.IsChecked == true
            || _regionRecognition.IsChecked == true || _waveDraft is not null || _waveStretch is not null
            || _splineReplacement is not null
            || _photoPropertiesDialog is { IsVisible: true }) return false;
        var index = HitRecognizedObject(point);
        if (index < 0 || index >= _objectIds.Length || index >= _recognizedObjects.Count
            || _recognizedObjects[index].IsStamp || ReplaceLayoutObject is null
            || PlacedPhotoObjectIds?.Invoke().Contains(_objectIds[index]) != true) return false;
        QueuePlacedPhotoReplacement(_objectIds[index]);
        return true;
    }

    private void QueuePlacedPhotoReplacement(int objectId)
    {
        // Only one replacement is queued at a time, so repeated double-clicks before the
        // dispatcher runs add nothing.
        if (_placedPhotoReplacementQueued) return;
        _placedPhotoReplacementQueued = true;
        // Running at Background priority lets the current mouse event finish first. The id is
        // looked up again, because the index may have changed by then.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            try
            {
                if (_closed || !IsVisible || _replacingPlacedPhotoObject) return;
                var index = Array.IndexOf(_objectIds, objectId);
                if (index < 0 || index >= _recognizedObjects.Count)
                {
                    _status.Text = "Das bearbeitete Fotoobjekt ist nicht mehr vorhanden. Der Boardstand bleibt erhalten.";
                    return;
                }
                if (_canvas.IsMouseCaptured) _canvas.ReleaseMouseCapture();
                _ = TryReplacePlacedPhotoObject(index);
            }
            finally
            {
                // The flag is reset in finally, so an early return or an exception cannot block
                // later replacements.
                _placedPhotoReplacementQueued = false;
            }
        }));
    }

    private bool TryReplacePlacedPhotoSelection(System.Windows.Input.KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.Enter || e.IsRepeat || _busy || !_showCorrected || _corrected is null) return false;
        // Enter typed in an input field keeps its normal meaning there.
        if (e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase or ComboBox or Slider) return false;
        if (_canvas.IsMouseCaptured || _localRecognition is not null || _cut is not null || MaskBrushActive
            || _measure.IsChecked == true || _stampTool.IsChecked == true
            || _roundCorner.IsChecked == true || ContourNodeToolActive || _smoothContour.IsChecked == true
            || _valleyFill.IsChecked == true || _selectedCrossSection.IsChecked == true || _trimSegment.IsChecked == true
            || _repairContour.IsChecked == true || _traceContour.IsChecked == true || _threePointCurve.IsChecked == true
            || _buildShape.IsChecked == true || _buildCircle.IsChecked == true || IsPolygonToolActive
            || _closeOpening.IsChecked == true
            || _regionRecognition.IsChecked == true || _waveDraft is not null || _waveStretch is not null
            || _objectDrag is not null || _splineReplacement is not null
            || _arcDrag >= 0 || _selectedArc >= 0 || _tracePoints.Count > 0
            || _frameSelection.Count is not (0 or 1)) return false;
        var index = _frameSelection.Count == 1 ? _frameSelection.Single() : SelectedObject;
        return index >= 0 && index < _objectIds.Length && TryReplacePlacedPhotoObject(index);
    }

    private bool TryReplacePlacedPhotoObject(int index)
    {
        // The uint cast rejects negative indices as well as ones past the end.
        if (_busy || _replacingPlacedPhotoObject || (uint)index >= (uint)_objectIds.Length || index >= _recognizedObjects.Count
            || _photoPropertiesDialog is { IsVisible: true } || ReplaceLayoutObject is null
            || PlacedPhotoObjectIds?.Invoke().Contains(_objectIds[index]) != true) return false;
        // The replacement flag is set before any work and the busy flag once the source is read,
        // so re-entrant calls and the window's other actions are blocked until finally.
        _replacingPlacedPhotoObject = true;
        try
        {
            var source = ReadPhotoObjectSource(_objectIds[index], false, $"Objekt {index + 1}");
            _busy = true;
            UpdateButtons();
            if (source is null)
            {
                _status.Text = "Das überarbeitete Objekt enthält keine gültige Außenkontur. Der bisherige Boardstand bleibt erhalten.";
            }
            else
            {
                var error = ReplaceLayoutObject!(source);
                if (error is not null) _status.Text = error;
                else CompletePhotoExport();
            }
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or IOException
            or UnauthorizedAccessException or COMException)
        {
            _status.Text = "Objekt nicht ersetzt: " + error.Message;
        }
        finally
        {
            _replacingPlacedPhotoObject = false;
            _busy = false;
            if (!_closed) UpdateButtons();
        }
        // Returns true once an attempt was made, even if it failed. The caller then treats the key
        // or click as handled.
        return true;
    }

    internal DetectedObjectViewModel? ReadPhotoObjectSource(int objectId, bool throughCut, string name)
    {
        if (_busy || _corrected is null) return null;
        var index = Array.IndexOf(_objectIds, objectId);
        if (index < 0) return null;
        var sources = BuildPhotoObjectSources([index], new List<string>());
        // A source whose name matches comes first. Otherwise the first source whose through-cut
        // state matches is used.
        return sources.FirstOrDefault(source => source.Name == name)
            ?? sources.FirstOrDefault(source => source.Polygone.All(p => p.IsThroughCut) == throughCut);
    }

    internal Action<string, ClosedPolyline>? ImportInsertOutline { get; set; }
    // The board's outer edge taken from a photo is the Boardkontur (title "Boardkontur laden"); an
    // object of that name is the board edge, not a tool, so the export arrangement leaves it out.
    internal const string BoardEdgeOutlineName = "Boardkontur";
    internal bool IsBoardTemplateMode => _templateLoaded && _articleIsInsert;
    internal void EnableBoardTemplateMode() { _templateLoaded = _articleIsInsert = true; Title = "Boardkontur laden"; }

    private void AddSavedTemplateActions(DockPanel layout)
    {
        if (!_templateLoaded) return;
        var actions = new WrapPanel();
        if (_articleSize is not null)
        {
            var apply = ActionButton("Maße auf Auswahl", ApplyArticleSizeToSelection);
            apply.ToolTip = "Wendet die gespeicherten Artikelmaße auf die ausgewählte Kontur an.";
            actions.Children.Add(apply);
        }
        if (_articleIsInsert)
        {
            var confirm = ActionButton("Boardvorlage übernehmen", ConfirmInsertOutline);
            confirm.ToolTip = "Gewünschten Außenumriss auswählen. Erstellt daraus ein schwarzes Board mit automatisch ermittelten Außenmaßen.";
            actions.Children.Add(confirm);
        }
        if (actions.Children.Count == 0) return;
        DockPanel.SetDock(actions, Dock.Top);
        layout.Children.Add(actions);
    }

    private void ApplyArticleSizeToSelection()
    {
        var index = NarrowContourSelection;
        if (_busy || index < 0) { _status.Text = "Wähle zuerst die passende Draufsicht aus."; return; }
        RememberShapeEdit(index, _recognizedObjects[index], _objectOffsets[index]);
        ApplyArticleSize(index);
        DrawRecognizedObjects();
    }

    private void ApplyArticleSize(int index)
    {
        if (_articleSize is not { } size || _corrected is null) return;
        var source = _recognizedObjects[index]; var outline = ObjectOutline(index).Bounds;
        var sourceWidth = source.Rectangle?.Width ?? outline.Width; var sourceHeight = source.Rectangle?.Height ?? outline.Height;
        if (sourceWidth <= 0 || sourceHeight <= 0) return;
        var sourceLongSide = sourceWidth >= sourceHeight;
        var mmPerPixel = _corrected.MmPerPixel;
        // The longer source side is mapped to the article length. For example, a 400 pixel long
        // side at 0.5 mm per pixel with a 300 mm length gives a scale of 1.5.
        var scale = size.Length / (Math.Max(sourceWidth, sourceHeight) * mmPerPixel);
        // A missing article width keeps the source's aspect ratio by using that same scale on the
        // other side.
        var width = sourceLongSide ? size.Length : size.Width ?? sourceWidth * scale * mmPerPixel;
        var length = sourceLongSide ? size.Width ?? sourceHeight * scale * mmPerPixel : size.Length;
        // This ratio compares the height scale with the width scale; 1 means the outline is scaled
        // evenly.
        var ratio = length / (sourceHeight * mmPerPixel) / (width / (sourceWidth * mmPerPixel));
        // Uneven scaling makes a circle an ellipse, so the circle data is removed. With a ratio
        // still near 1 and a changed width, the new diameter is confirmed.
        if (source.Label.CircleRadius > 0 && Math.Abs(ratio - 1) > .005) SetRecognizedObject(index,
            source with { Label = source.Label with { CircleRadius = 0 }, DetectedDiameterMm = null }, true);
        else if (source.Label.CircleRadius > 0 && Math.Abs(width - sourceWidth * mmPerPixel * _objectScales[index]) > 1e-6)
            ConfirmManualDiameter(index);
        _objectScales[index] = width / (sourceWidth * mmPerPixel); _heightRatios[index] = ratio;
        _status.Text = $"Artikelmaß angewandt · {width:0.##} × {length:0.##} mm.";
    }

    private void ConfirmInsertOutline()
    {
        if (_busy || ImportInsertOutline is null || _corrected is null) return;
        var index = NarrowContourSelection;
        // When there is only one object, it is taken without a selection.
        if (index < 0 && _recognizedObjects.Count == 1) index = 0;
        if (index < 0) { _status.Text = "Wähle die gewünschte Außenkontur der Einlage."; return; }
        try
        {
            var placed = ObjectOutline(index); var layoutTransform = ObjectTransform(index).Value;
            layoutTransform.Scale(_corrected.MmPerPixel, _corrected.MmPerPixel);
            var transformed = placed.CloneCurrentValue();
            ComposePhotoObjectTransform(transformed, new MatrixTransform(layoutTransform));
            // An exact line-and-arc reading is tried first. Otherwise the cut outline is flattened
            // at .025 mm.
            var outlines = transformed is PathGeometry path
                ? PhotoLayoutContours.ReadLineArc(path, transformed.Transform.Value) is { } exactOutline
                    ? new[] { exactOutline } : PhotoLayoutContours.Read(PhotoCutOutlineMm(index), .025, true)
                : PhotoLayoutContours.Read(PhotoCutOutlineMm(index), .025, true);
            if (outlines.Count != 1) throw new ArgumentException("Die Einlage braucht einen geschlossenen Außenumriss.");
            var outline = outlines[0];
            var sourceBounds = outline.Geometry().Bounds;
            // An outline too large for 1000 × 680 but fitting when turned is turned by 90 degrees.
            if (sourceBounds.Height > 680 || sourceBounds.Width > 1000)
                if (sourceBounds.Width <= 680 && sourceBounds.Height <= 1000)
                {
                    outline = new ClosedPolyline(outline.Vertices.Select(v => v with { Position = new Point(-v.Position.Y, v.Position.X) }));
                    sourceBounds = outline.Geometry().Bounds;
                }
            // The outline is in photo millimetres; it is moved so its bounds start at the origin,
            // where the view model places the board rectangle.
            var transform = Matrix.Identity;
            transform.Translate(-sourceBounds.Left, -sourceBounds.Top);
            var scaled = new ClosedPolyline(outline.Vertices.Select(vertex =>
            {
                var point = transform.Transform(vertex.Position);
                return vertex with { Position = point };
            }));
            ImportInsertOutline(System.IO.Path.GetFileNameWithoutExtension(_sourceName), scaled);
            _exportedInVisit = true;
            LeavePhotoSession();
        }
        catch (ArgumentException error) { _status.Text = error.Message; }
    }

    private void CompactScanButtons()
    {
        foreach (var button in new ButtonBase?[] { _recognize, _wasteReview, _objectRegionRecognition, _confirmLocalRecognition,
                 _regionRecognition, _undoRecognition, _addPhotoObjects }.OfType<ButtonBase>())
        {
            button.Height = 30; button.MinHeight = 0; button.Padding = new Thickness(8, 3, 8, 3);
            button.Margin = new Thickness(3, 2, 3, 2); button.BorderThickness = new Thickness(1);
            button.FontWeight = FontWeights.Normal; button.FontSize = 12; button.VerticalAlignment = VerticalAlignment.Center;
        }
    }

    private void RecordScanEdit(Func<Action> undo)
    {
        _scanEdits.Add(undo, new());
        RecordObjectEdit(-1, undo);
    }
}
