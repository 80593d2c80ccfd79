using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
namespace ShadowBoardDesigner;
internal sealed partial class PhotoRectificationWindow : Window
{
    private bool EncloseObject(int index, bool asCircle, bool fit = false)
    {
        var item = _recognizedObjects[index];
        // The outline is measured with the object's height ratio already applied. The enclosing
        // shape then matches what is drawn, and the ratio can be reset to 1 below.
        var heightScale = new ScaleTransform(1, _heightRatios[index], item.ScaleCenter.X, item.ScaleCenter.Y);
        var profile = BoardRecessProfile.Transform(ObjectOutline(index), heightScale.Value);
        var bounds = profile.Bounds;
        // A degenerate outline returns false here, before any history entry is written, so a
        // failed enclose leaves nothing to undo.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return false;
        var center = bounds.Location + new Vector(bounds.Width / 2, bounds.Height / 2);
        Geometry? geometry;
        ShadowBoardDesigner.Services.BinaryPolygonRecognition.RectangleShape? rectangle = null;
        var radius = 0.0;
        if (fit)
        {
            var millimetersPerPixel = _corrected.MmPerPixel * _objectScales[index];
            var selected = BinaryPolygonRecognition.FitSelectedShape(profile, millimetersPerPixel, asCircle);
            if (selected is null) return false;
            var (label, outline, shape) = selected.Value;
            center = label.Position;
            radius = label.CircleRadius;
            geometry = outline;
            rectangle = shape;
        }
        else if (asCircle)
        {
            foreach (var figure in
                     profile.GetFlattenedPathGeometry(0.01,
                         ToleranceType.Absolute).Figures)
            {
                radius = Math.Max(radius, (figure.StartPoint - center).Length);
                foreach (var segment in figure.Segments)
                    switch (segment)
                    {
                        case LineSegment line:
                            radius = Math.Max(radius,
                                (line.Point - center).Length);
                            break;
                        case PolyLineSegment polyline:
                            foreach (var point in polyline.Points)
                                radius = Math.Max(radius,
                                    (point - center).Length);
                            break;
                    }
            }
            if (radius <= 0) return false;
            // The 0.01 margin equals the flattening tolerance, so the circle still covers outline
            // points that lie between the flattened vertices.
            radius += 0.01;
            geometry = new EllipseGeometry(center, radius, radius);
        }
        else
        {
            geometry = new RectangleGeometry(bounds);
            rectangle = new(geometry, bounds.Width, bounds.Height,
                0);
        }
        geometry.Freeze();
        RememberShapeEdit(index, item, _objectOffsets[index]);
        // This must be computed before SetRecognizedObject replaces ScaleCenter. It maps the new
        // center through the old height scale and object transform into board space.
        var localCenter = ObjectTransform(index).Transform(
            heightScale.Inverse!.Transform(center));
        var encloseInterior = new GeometryGroup
        {
            FillRule = FillRule.Nonzero
        };
        // Interior rings get the same height scale as the outline. They are flattened so the
        // frozen group carries no transform.
        foreach (var contour in InteriorContours(item))
        {
            var contourTransform = new GeometryGroup
            {
                Transform = heightScale
            };
            contourTransform.Children.Add(contour);
            encloseInterior.Children.Add(
                contourTransform.GetFlattenedPathGeometry(0.01,
                     ToleranceType.Absolute));
        }
        encloseInterior.Freeze();
        // OriginalOutline keeps the first outline across repeated encloses, so it is never
        // overwritten by an earlier enclose result.
        var enclosed = (item with
        {
            Label = new(center, radius),
            Outline = geometry,
            Rectangle = rectangle,
            DetectedDiameterMm = null,
            Interior = encloseInterior,
            OriginalOutline = item.OriginalOutline ?? item.Outline,
            ScaleCenter = center,
            RectangleMergePending = false,
            DiameterAxis = null
        });
        // Transform corrections own the whole residual height. Additional
        // MoveBlock ratios would be multiplied with it and disturb the frame.
        SetRecognizedObject(index, enclosed, true);
        // The height scale is already baked into the new outline and interior. Keeping the old
        // ratio would apply it a second time.
        _heightRatios[index] = 1;
        // The offset is chosen so the new shape stays where the enclosed object was, relative to
        // its new scale center.
        _objectOffsets[index] = localCenter - enclosed.ScaleCenter;
        // The fitted corner radius is in pixels and is stored in millimetres. For example, 10 px ×
        // 0.2 mm/px × scale 1.5 gives 3 mm. RoundedRectangle divides by the same factor.
        _cornerRadii[index] = (rectangle?.DetectedRadius ?? 0)
            * _corrected.MmPerPixel * _objectScales[index];
        _hiddenObjectFills[index] = false;
        _framedObject = index;
        DrawRecognizedObjects();
        _status.Text = fit
            ? asCircle ? "Kreis am ausgewählten Objekt erkannt."
                : "Rechteck am ausgewählten Objekt erkannt."
            : asCircle ? "Polygon mit Kreis umschlossen."
                : "Polygon mit Rechteck umschlossen.";
        return true;
    }

    private void DetachPhotoCutPart(int index)
    {
        var item = _recognizedObjects[index];
        if (item.CutGroupId is null) return;
        // The history entry is recorded before the object changes, so undo restores the grouped
        // part.
        RememberShapeEdit(index, item, _objectOffsets[index]);
        SetRecognizedObject(index, item with
        {
            CutGroupId = null,
            CutDepthOffsetMm = null, IsCutPart = true
        }, true);
        DrawRecognizedObjects();
        _status.Text =
            "Schnittteil gelöst. Es lässt sich jetzt einzeln verschieben und bearbeiten.";
    }
    private void RemovePhotoInterior(int index, int removed)
    {
        var item = _recognizedObjects[index];
        var contours = InteriorContours(item).ToArray();
        // An out-of-range ring index does nothing and records no history.
        if (removed < 0 || removed >= contours.Length) return;
        var kept = new GeometryGroup { FillRule = FillRule.Nonzero };
        for (var ring = 0; ring < contours.Length; ring++)
            if (ring != removed) kept.Children.Add(contours[ring]);
        kept.Freeze();
        RememberShapeEdit(index, item, _objectOffsets[index]);
        // Per-ring depths and offsets drop the same ring and shift the later rings down, staying
        // aligned with the remaining contours.
        var removal = new IndexRemoval { removed = removed };
        SetRecognizedObject(index, item with
        {
            Interior = kept.Children.Count == 0 ? null : kept,
            InteriorDepths = removal.Shift(item.InteriorDepths),
            InteriorOffsets = removal.Shift(item.InteriorOffsets)
        }, true);
        DrawRecognizedObjects();
        _status.Text = "Innenkontur entfernt.";
    }
    private double ObjectWidthMm(int index) =>
        (_recognizedObjects[index].Rectangle?.Width
            ?? _recognizedObjects[index].Outline.Bounds.Width)
        * _corrected.MmPerPixel;
    private void RememberObjectEdit(int index, Vector offset, double scale,
        ShadowBoardDesigner.Services.BinaryPolygonRecognition.RecognizedObject? previousShape = null)
    {
        var objectId = _objectIds[index];
        var restore = CaptureObjectState(index, offset, scale, previousShape);
        RecordObjectEdit(objectId, () =>
        {
            // The object is found again by id because its array index may have shifted by the time
            // the undo runs.
            var current = Array.IndexOf(_objectIds, objectId);
            // The current state is captured before restoring. The returned action is what redo
            // runs later.
            var currentState = CaptureObjectState(current, _objectOffsets[current],
                _objectScales[current], _recognizedObjects[current]);
            restore();
            return currentState;
        });
    }

    private Action CaptureObjectState(int index, Vector offset, double scale,
        ShadowBoardDesigner.Services.BinaryPolygonRecognition.RecognizedObject? shape)
    {
        var objectId = _objectIds[index];
        var depth = _objectDepths[index];
        var depthEdited = _depthWasEdited[index];
        var matColor = _useMatColor[index];
        var fillHidden = _hiddenObjectFills[index];
        var radius = _cornerRadii[index];
        var heightRatio = _heightRatios[index];
        return () =>
        {
            // The index is resolved at run time for the same reason; a stored index could point at
            // another object.
            var current = Array.IndexOf(_objectIds, objectId);
            if (shape is not null) SetRecognizedObject(current, shape);
            _objectOffsets[current] = offset;
            _objectScales[current] = scale;
            _heightRatios[current] = heightRatio;
            _objectDepths[current] = depth;
            _depthWasEdited[current] = depthEdited;
            _useMatColor[current] = matColor;
            _hiddenObjectFills[current] = fillHidden;
            _cornerRadii[current] = radius;
            _framedObject = current;
            SelectedObject = current;
            DrawRecognizedObjects();
        };
    }

    private void RecordObjectEdit(int? id, Func<Action> undo)
    {
        // Any new edit invalidates both redo stacks.
        _objectRedo.Clear();
        _draftRedo.Clear();
        _objectHistory.Add((id, undo));
        RequestPhotoAutosave();
    }

    private void UndoObjectEdit()
    {
        // The order matters. Floating history, the local draft, form point moves and trace points
        // are undone before committed object edits.
        if (TraversePhotoFloatingHistory(false)) return;
        if (UndoLocalRecognitionDraft()) return;
        if (!_undoObjectEdit.IsEnabled) return;
        if (UndoFormPointMove()) return;
        if (_buildShape.IsChecked == true && _tracePoints.Count > 0)
        {
            var point = _tracePoints[^1];
            var radius = _shapeRadii[^1];
            var row = _shapeCorners.Items[_shapeCorners.Items.Count - 1];
            _draftRedo.Push(() =>
            {
                _tracePoints.Add(point);
                _shapeRadii.Add(radius);
                _shapeCorners.Items.Add(row);
            });
            RemoveShapePoint();
            UpdateButtons();
            return;
        }
        if (_tracePoints.Count > 0)
        {
            if (_traceContour.IsChecked == true &&
                _traceMoves.TryPeek(out var bend) && bend.Point == _tracePoints.Count)
            {
                _traceMoves.Pop();
                var moved = _traceBends.GetValueOrDefault(bend.Bend);
                _traceBends[bend.Bend] = bend.Previous;
                _draftRedo.Push(() =>
                {
                    _traceBends[bend.Bend] = moved;
                    _traceMoves.Push(bend);
                });
                DrawTracePreview();
                UpdateButtons();
                return;
            }
            var point = _tracePoints[^1];
            _draftRedo.Push(() => _tracePoints.Add(point));
            // Shape moves that refer to the point being removed, or to later points, are discarded
            // with it.
            while (_shapeMoves.TryPeek(out var move) && move.Point >= _tracePoints.Count)
                _shapeMoves.Pop();
            _tracePoints.RemoveAt(_tracePoints.Count - 1);
            DrawTracePreview();
            UpdateButtons();
            return;
        }
        var entry = _objectHistory[^1];
        _objectHistory.RemoveAt(_objectHistory.Count - 1);
        // Invoking the undo yields its own redo action. Both are kept so redo can put the same
        // undo back on the history.
        _objectRedo.Push((entry.ObjectId, entry.Undo, entry.Undo()));
        UpdateButtons();
    }

    private void RedoObjectEdit()
    {
        if (TraversePhotoFloatingHistory(true)) return;
        if (!_redoObjectEdit.IsEnabled) return;
        // While a trace is in progress, redo replays draft steps only. Object redo waits until the
        // trace is empty.
        if (_tracePoints.Count == 0 && _objectRedo.TryPop(out var entry))
        {
            entry.Restore();
            _objectHistory.Add((entry.ObjectId, entry.Undo));
        }
        else if (_draftRedo.TryPop(out var restore))
        {
            restore();
            DrawTracePreview();
        }
        UpdateButtons();
    }
    private MatrixTransform ObjectTransform(int index)
    {
        var center = _recognizedObjects[index].ScaleCenter;
        var scale = _objectScales[index];
        var matrix = Matrix.Identity;
        matrix.ScaleAt(scale, scale * _heightRatios[index], center.X, center.Y);
        matrix.RotateAt(_recognizedObjects[index].Rotation, center.X, center.Y);
        matrix.Translate(_objectOffsets[index].X, _objectOffsets[index].Y);
        return new(matrix);
    }
    private ClosedPolyline? RoundedRectangle(int index)
    {
        var item = _recognizedObjects[index];
        if (item.Rectangle is not { } shape || _cornerRadii[index] <= 0) return null;
        var halfWidth = shape.Width / 2;
        var halfHeight = shape.Height / 2;
        // The radius is clamped to half the shorter side. A 40 × 20 rectangle allows at most 10,
        // which turns the short ends into full semicircles.
        var corner = Math.Min(_cornerRadii[index] / (_corrected.MmPerPixel * _objectScales[index]),
            Math.Min(halfWidth, halfHeight));
        var rotation = new RotateTransform(shape.Angle, item.ScaleCenter.X, item.ScaleCenter.Y);
        // Bulge tan(π/8) marks each corner as a quarter-circle arc.
        var tangent = Math.Tan(Math.PI / 8);

        ContourVertex Vertex(double x, double y, double bulge) =>
            new(rotation.Transform(new Point(item.ScaleCenter.X + x, item.ScaleCenter.Y + y)), bulge);

        var vertices = new[]
        {
            Vertex(-halfWidth + corner, -halfHeight, 0),
            Vertex(halfWidth - corner, -halfHeight, tangent),
            Vertex(halfWidth, -halfHeight + corner, 0),
            Vertex(halfWidth, halfHeight - corner, tangent),
            Vertex(halfWidth - corner, halfHeight, 0),
            Vertex(-halfWidth + corner, halfHeight, tangent),
            Vertex(-halfWidth, halfHeight - corner, 0),
            Vertex(-halfWidth, -halfHeight + corner, tangent)
        };
        // When the corner fills half a side, neighbouring vertices coincide. Zero-length edges are
        // dropped so the polyline has no duplicate points.
        return new(vertices.Where((vertex, point) =>
            vertex.Position != vertices[(point + 1) % vertices.Length].Position));
    }
    private Geometry ObjectOutline(int index) => RoundedRectangle(index)?.Geometry()
        ?? _recognizedObjects[index].Outline;

    private bool TryMergeOpenCurve()
    {
        // The selected arc is preferred. Otherwise the search runs backwards from the newest arc
        // to the last one still open.
        var arc = IsOpenArc(_selectedArc) ? _selectedArc : _openArcs.Count - 1;
        while (arc >= 0 && !IsOpenArc(arc)) arc--;
        if (arc < 0) return false;
        MergeCurve(arc);
        return true;
    }

    private void MergeCurve(int arcIndex)
    {
        var arc = _openArcs[arcIndex];
        // A new form must join both curve ends to its own boundary.
        if (!ReplaceDockedBoundary(arc.Start, arc.End,
                (start, end, _) => CreateOpenArc(start, arc.Middle, end),
                arcIndex))
            _status.Text = CorrectionJoinError("Beide Kurvenenden müssen am selben Polygon liegen und einen gültigen Umriss ergeben.");
    }

    private string CorrectionJoinError(string fallback)
    {
        // The longer message is shown only when the join failed on the node limit.
        if (!_correctionNodeLimitReached) return fallback;
        return "Korrektur nicht übernommen: Sie benötigt mehr Stützpunkte als die " +
            "bisherige Kontur. Zeichne sie mit weniger Punkten oder über einen größeren Abschnitt.";
    }
}
