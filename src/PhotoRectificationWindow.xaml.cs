using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private void Redraw()
    {
        // Local recognition is only meaningful on the corrected image, so it is cancelled when the
        // original is shown.
        if (!_showCorrected)
        {
            CancelLocalRecognition();
        }
        UpdateSelectedCrossSection();
        if (_original is not { } original)
        {
            return;
        }
        BitmapSource source = _showCorrected ? _monochrome.Image : original;
        _canvas.Width = source.PixelWidth;
        _canvas.Height = source.PixelHeight;
        _canvas.Children.Clear();
        if (IsVisible)
        {
            _preview.Source = source;
        }
        SetPhotoBackgroundVisibility();
        _preview.Width = source.PixelWidth;
        _preview.Height = source.PixelHeight;
        _canvas.Children.Add(_preview);
        if (_showCorrected)
        {
            _photoGrid.Width = _canvas.Width;
            _photoGrid.Height = _canvas.Height;
            _photoGrid.MillimeterScale = 1d / _corrected.MmPerPixel;
            _canvas.Children.Add(_photoGrid);
            UpdateCorrectedPreview();
            _eraserOverlay.Children.Clear();
            _canvas.Children.Add(_eraserOverlay);
            _canvas.Children.Add(_polygonLabels);
            _canvas.Children.Add(_selectionFrame);
            _canvas.Children.Add(_localRecognitionOverlay);
            _canvas.Children.Add(_measurement);
            _canvas.Children.Add(_measurementContourMarker);
            _canvas.Children.Add(_tracePreview);
            _canvas.Children.Add(_traceNodeMarkers);
            _canvas.Children.Add(_repairPreview);
            _canvas.Children.Add(_repairSnap);
            _cutPlacement.Width = _canvas.Width;
            _cutPlacement.Height = _canvas.Height;
            _canvas.Children.Add(_cutPlacement);
            _canvas.Children.Add(_arcOverlay);
            _canvas.Children.Add(_shapeCornerLabels);
            _canvas.Children.Add(_eraserContrastOutline);
            _canvas.Children.Add(_eraserOutline);
            _canvas.Children.Add(_constructionAnchor);
            _canvas.Children.Add(_openingStartMarker);
            _canvas.Children.Add(_valleyCircleContrast);
            _canvas.Children.Add(_valleyCircle);
            _canvas.Children.Add(_valleyStrokeGuide);
            _canvas.Children.Add(_smoothingGuide);
            _canvas.Children.Add(_smoothingNodes);
            _canvas.Children.Add(_smoothingReferences);
            // Erasures are drawn in reverse order so that the earliest strokes end up on top.
            foreach (List<(Point, double, bool)> stroke in _erasures.Reverse())
            {
                foreach (var (center, size, restore) in stroke)
                {
                    DrawErasure(center, size, restore, _eraserOverlay);
                }
            }
        }
        else
        {
            _canvas.Children.Add(_referenceOverlay);
        }
        Fit();
        _status.Text = _showCorrected
            ? $"{(_recognizedObjects.Count == 0 ? "Schwarzweißvorschau" : "Entzerrtes Originalfoto")} · {_width:0.##} × {_height:0.##} mm"
            : $"Referenz {_width:0.##} × {_height:0.##} mm · Vier Ecken oben links beginnend im Uhrzeigersinn markieren. Ecken und orangefarbene Kantengriffe lassen sich ziehen. · Mausrad: Zoom · MMT: Pan";
        UpdateButtons();
    }

    private Point SnapMeasurementPoint(Point point, Point? first, out int? segment, bool includeAllObjects = false)
    {
        ContourSnap snap = FindPhotoMeasurementSnap(point, first, includeAllObjects);
        segment = snap.Owner is int owner ? owner : null;
        return snap.Position;
    }

    private ContourSnap FindPhotoMeasurementSnap(Point point, Point? first, bool includeAllObjects = false)
    {
        // The snap radius is 8 screen pixels converted to image pixels through the current zoom.
        // The Max(1, …) guards against a view that has not been laid out yet.
        double radius = 8d * _canvas.Width / Math.Max(1d, _view.Width);
        bool? orthogonal = null;
        if (first is { } start && OrthogonalInput.IsHeld)
        {
            orthogonal = OrthogonalInput.IsHorizontal(point - start);
            point = OrthogonalInput.Constrain(point, start, orthogonal.Value);
        }
        ContourSnap snap = new(point, radius, orthogonal);
        for (int index = 0; index < _recognizedObjects.Count; index++)
        {
            Rect frame = ObjectFrame(index);
            frame.Inflate(radius, radius);
            if (frame.Contains(point))
            {
                GeometryGroup outline = new() { Transform = ObjectTransform(index) };
                outline.Children.Add(ObjectOutline(index));
                BinaryPolygonRecognition.RecognizedObject recognized = _recognizedObjects[index];
                // An owner is reported only for cut-group members, or when every object is
                // requested, so other callers get a position without an object.
                object? owner = includeAllObjects || recognized.CutGroupId.HasValue ? _objectIds[index] : null;
                snap.Consider(outline, default, owner, false);
                if (!_hiddenObjectFills[index])
                {
                    foreach (var (interior, interiorIndex) in InteriorContours(recognized).Select((geometry, position) => (geometry, position)))
                    {
                        // An interior contour is used for snapping only when its depth is unknown
                        // or no shallower than the object's depth.
                        if (!recognized.InteriorDepths.TryGetValue(interiorIndex, out int depth) || depth >= _objectDepths[index])
                        {
                            snap.Consider(OffsetInterior(index, interior, recognized.InteriorOffsets.GetValueOrDefault(interiorIndex)), default, null, false);
                        }
                    }
                }
            }
        }
        return snap;
    }

    private Point SnapTracePoint(Point point)
    {
        return FindCorrectionSnap(point, out _);
    }

    private Point FindCorrectionSnap(Point point, out int objectIndex, int onlyObject = -1, double radiusDip = 8d)
    {
        double radius = radiusDip * _canvas.Width / Math.Max(1d, _view.Width);
        ContourSnap snap = new(point, radius, null);
        for (int index = 0; index < _recognizedObjects.Count; index++)
        {
            if (onlyObject < 0 || index == onlyObject)
            {
                Rect frame = ObjectFrame(index);
                frame.Inflate(radius, radius);
                if (frame.Contains(point))
                {
                    GeometryGroup outline = new() { Transform = ObjectTransform(index) };
                    outline.Children.Add(ObjectOutline(index));
                    snap.Consider(outline, default, index, true);
                }
            }
        }
        objectIndex = snap.Owner is int owner ? owner : -1;
        return snap.Position;
    }

    private Point FindContourKnot(Point point, out int objectIndex)
    {
        objectIndex = -1;
        int snappedIndex = -1;
        double distance = 8d * _canvas.Width / Math.Max(1d, _view.Width);
        Point nearest = point;
        for (int i = 0; i < _recognizedObjects.Count; i++)
        {
            // Objects whose frame misses the search square around the point are skipped before any
            // knots are computed.
            if (!ObjectFrame(i).IntersectsWith(new Rect(point - new Vector(distance, distance), new Size(2d * distance, 2d * distance))))
            {
                continue;
            }
            MatrixTransform transform = ObjectTransform(i);
            void TryPoint(Point vertex)
            {
                Point transformed = transform.Transform(vertex);
                double length = (transformed - point).Length;
                // The capture shrinks distance with every hit, so later candidates must be closer
                // than the best so far.
                if (length > distance)
                {
                    return;
                }
                distance = length;
                nearest = transformed;
                snappedIndex = i;
            }
            BinaryPolygonRecognition.ObjectLabel label = _recognizedObjects[i].Label;
            if (label.CircleRadius > 0d)
            {
                // For circles the axis ends are offered as knots. Without a stored axis, the
                // horizontal and vertical extremes are used instead.
                Vector axis = (_recognizedObjects[i].DiameterAxis ?? new Vector(1d, 0d)) * label.CircleRadius;
                TryPoint(label.Position + axis);
                TryPoint(label.Position - axis);
                if (!_recognizedObjects[i].DiameterAxis.HasValue)
                {
                    Vector vertical = new(0d, label.CircleRadius);
                    TryPoint(label.Position + vertical);
                    TryPoint(label.Position - vertical);
                }
            }
            else
            {
                // The knot tolerance is 0.025 mm in outline coordinates, after dividing by the
                // image scale, the object scale and a height ratio of at least 1.
                foreach (Point knot in PhotoContourNodes.BoundaryKnots(ObjectOutline(i), 0.025 / (_corrected.MmPerPixel * _objectScales[i] * Math.Max(1d, _heightRatios[i]))))
                {
                    TryPoint(knot);
                }
            }
        }
        objectIndex = snappedIndex;
        return nearest;
    }

    private bool BeginTraceDrag(Point point)
    {
        if (_tracePoints.Count < 2)
        {
            return false;
        }
        double tolerance = Math.Max(0.01, 7d * _canvas.Width / Math.Max(1d, _view.Width));
        double best = tolerance;
        // A press within half the tolerance of an existing knot is left for knot handling and does
        // not start a bend drag.
        if (_tracePoints.Any(knot => (knot - point).Length <= tolerance / 2d))
        {
            return false;
        }
        PathFigure figure = BuildTrace(false).Figures[0];
        int segmentIndex = -1;
        double weight = 0d;
        for (int segment = 0; segment < figure.Segments.Count; segment++)
        {
            BezierSegment bezier = (BezierSegment)figure.Segments[segment];
            Point start = _tracePoints[segment];
            // The sample count follows the control-polygon length divided by the tolerance,
            // clamped to 12..256, so short segments still resolve and long ones stay bounded.
            int steps = (int)Math.Clamp(Math.Ceiling(((bezier.Point1 - start).Length + (bezier.Point2 - bezier.Point1).Length + (bezier.Point3 - bezier.Point2).Length) / tolerance), 12d, 256d);
            Point previous = start;
            for (int step = 1; step <= steps; step++)
            {
                double t = (double)step / steps;
                double u = 1d - t;
                Point current = (Point)((Vector)start * (u * u * u) + (Vector)bezier.Point1 * (3d * u * u * t) + (Vector)bezier.Point2 * (3d * u * t * t) + (Vector)bezier.Point3 * (t * t * t));
                Vector chord = current - previous;
                double projection = chord.LengthSquared > 0d ? Math.Clamp(Vector.Multiply(point - previous, chord) / chord.LengthSquared, 0d, 1d) : 0d;
                double gap = (previous + chord * projection - point).Length;
                previous = current;
                // The !(gap > best) test lets an equal gap replace the earlier hit, so later
                // segments win ties.
                if (!(gap > best))
                {
                    best = gap;
                    // The parameter is kept inside 0.03..0.97 so the weight 3t(1−t) never falls to
                    // zero; at the midpoint it is 0.75. The drag needs a non-zero weight to move
                    // the curve.
                    double position = Math.Clamp((step - 1 + projection) / steps, 0.03, 0.97);
                    weight = 3d * position * (1d - position);
                    segmentIndex = segment;
                }
            }
        }
        // The drag starts only when the mouse capture succeeds, so later move and release events
        // reach the canvas.
        if (segmentIndex < 0 || !_canvas.CaptureMouse())
        {
            return false;
        }
        _traceDrag = (segmentIndex, point, _traceBends.GetValueOrDefault(segmentIndex), weight);
        _traceSelected = true;
        DrawTracePreview();
        Focus();
        UpdateButtons();
        return true;
    }

    private void ForgetLastTraceSegment()
    {
        // The bend belongs to the segment that ends at the last point, so its index is Count − 2.
        // The caller is expected to remove the point after this.
        _traceBends.Remove(_tracePoints.Count - 2);
        // Move history entries that refer to points no longer present are dropped, so undo never
        // addresses a missing index.
        while (_traceMoves.TryPeek(out var move) && move.Item1 >= _tracePoints.Count)
        {
            _traceMoves.Pop();
        }
    }

    private PathGeometry BuildTrace(bool closed, IReadOnlyList<Point>? points = null, bool reverse = false)
    {
        points ??= _tracePoints;
        int count = points.Count;
        PathFigure figure = new() { StartPoint = points[0], IsClosed = closed, IsFilled = closed };
        for (int index = 0; index < (closed ? count : count - 1); index++)
        {
            Point start = points[index];
            Point end = points[(index + 1) % count];
            Point before = !closed && index == 0 ? start : points[(index + count - 1) % count];
            Point after = !closed && index + 2 >= count ? end : points[(index + 2) % count];
            // In a reversed trace the bend index is mirrored, so the bends stay attached to the
            // same physical segment.
            Vector bend = _traceBends.GetValueOrDefault(reverse ? count - 2 - index : index);
            // These are Catmull-Rom style control points: one sixth of the neighbour chord, offset
            // by the user's bend. Open ends reuse their own endpoint as the neighbour.
            Point control1 = start + (end - before) / 6d + bend;
            Point control2 = end - (after - start) / 6d + bend;
            // For an open contour trace, both controls are projected onto the chord and clamped to
            // its span, and swapped controls meet at their mean. This keeps the curve from
            // overshooting its endpoints or looping.
            if (!closed && _traceContour.IsChecked == true)
            {
                Vector chord = end - start;
                // For a zero-length chord the projection is undefined, so the segment collapses to
                // a straight line instead.
                if (chord.LengthSquared > 1e-12)
                {
                    double first = Vector.Multiply(control1 - start, chord) / chord.LengthSquared;
                    double second = Vector.Multiply(control2 - start, chord) / chord.LengthSquared;
                    double clampedFirst = Math.Clamp(first, 0d, 1d);
                    double clampedSecond = Math.Clamp(second, 0d, 1d);
                    if (clampedFirst > clampedSecond)
                    {
                        clampedFirst = clampedSecond = (clampedFirst + clampedSecond) / 2d;
                    }
                    control1 += chord * (clampedFirst - first);
                    control2 += chord * (clampedSecond - second);
                }
                else
                {
                    control1 = start;
                    control2 = end;
                }
            }
            figure.Segments.Add(new BezierSegment(control1, control2, end, true));
        }
        return new PathGeometry([figure]);
    }

    private void AddShapePoint(Point point)
    {
        if (_shapeTarget < 0)
        {
            FindCorrectionSnap(Clamp(point), out int hit);
            if (hit < 0)
            {
                hit = HitRecognizedObject(point);
            }
            if (hit < 0)
            {
                return;
            }
            _shapeTarget = _objectIds[hit];
            SelectedObject = hit;
            _status.Text = "Eckpunkte setzen · Radien links einstellen · Enter verschmilzt";
        }
        else
        {
            // Corners snap only to the target object's outline, so the shape stays attached to it.
            Point corner = FindCorrectionSnap(Clamp(point), out _, Array.IndexOf(_objectIds, _shapeTarget));
            // A corner within 0.01 px of an existing one is ignored, since duplicates would give
            // zero-length edges.
            if (_tracePoints.Any(existing => (existing - corner).Length < 0.01))
            {
                return;
            }
            _draftRedo.Clear();
            _objectRedo.Clear();
            _tracePoints.Add(corner);
            _shapeRadii.Add(2d);
            int index = _shapeRadii.Count - 1;
            TextBox radius = new() { Text = "2", MinWidth = 55d };
            NumericInputCalculations.SetEnabled(radius, true);
            radius.ToolTip = "Zu große Radien werden an die angrenzenden Kanten angepasst.";
            StackPanel row = new() { Orientation = Orientation.Horizontal };
            row.Children.Add(new Label { Content = $"Ecke {index + 1}", Target = radius });
            row.Children.Add(radius);
            // Each handler captures its own index. This stays valid only because corners are
            // removed from the end.
            radius.TextChanged += (_, _) =>
            {
                // An invalid or negative radius is stored as NaN, which marks the box red and
                // blocks merging.
                _shapeRadii[index] = double.TryParse(radius.Text, out double value) && double.IsFinite(value) && value >= 0d ? value : double.NaN;
                radius.BorderBrush = double.IsNaN(_shapeRadii[index]) ? Brushes.Red : SystemColors.ControlDarkBrush;
                _draftRedo.Clear();
                DrawTracePreview();
                UpdateButtons();
            };
            _shapeCorners.Items.Add(row);
            DrawTracePreview();
        }
        Focus();
        UpdateButtons();
    }

    private void RemoveShapePoint()
    {
        if (_tracePoints.Count == 0)
        {
            return;
        }
        // Corner moves that point at the corner being removed are discarded first. The radius box,
        // radius and point lists are then shortened together so their indices stay aligned.
        while (_shapeMoves.TryPeek(out var move) && move.Item1 >= _tracePoints.Count)
        {
            _shapeMoves.Pop();
        }
        _shapeCorners.Items.RemoveAt(_shapeCorners.Items.Count - 1);
        _shapeRadii.RemoveAt(_shapeRadii.Count - 1);
        _tracePoints.RemoveAt(_tracePoints.Count - 1);
        DrawTracePreview();
    }

    private ClosedPolyline CornerShape()
    {
        List<ContourVertex> vertices = [];
        for (int index = 0; index < _tracePoints.Count; index++)
        {
            Point corner = _tracePoints[index];
            Vector incoming = corner - _tracePoints[(index + _tracePoints.Count - 1) % _tracePoints.Count];
            Vector outgoing = _tracePoints[(index + 1) % _tracePoints.Count] - corner;
            double turn = Math.Atan2(Vector.CrossProduct(incoming, outgoing), Vector.Multiply(incoming, outgoing));
            // The inset is the tangent length of a fillet, radius in pixels times tan(|turn|/2). A
            // 2 mm radius at 0.1 mm/px on a 90° corner gives 20 px × tan(45°) = 20 px. It is
            // capped at 49% of the shorter edge so that neighbouring fillets never overlap; a NaN
            // radius leaves the corner sharp.
            double inset = double.IsNaN(_shapeRadii[index]) ? 0d : Math.Min(_shapeRadii[index] / _corrected.MmPerPixel * Math.Tan(Math.Abs(turn) / 2d), 0.49 * Math.Min(incoming.Length, outgoing.Length));
            if (inset < 0.01 || Math.Abs(turn) > 3.1405926535897932)
            {
                vertices.Add(new ContourVertex(corner, 0d));
            }
            else
            {
                // Each fillet replaces the corner with two tangent points. The bulge tan(turn/4)
                // on the first vertex describes the arc to the next one, and its sign follows the
                // turn direction.
                vertices.Add(new ContourVertex(corner - incoming / incoming.Length * inset, Math.Tan(turn / 4d)));
                vertices.Add(new ContourVertex(corner + outgoing / outgoing.Length * inset, 0d));
            }
        }
        return new ClosedPolyline(vertices);
    }

    private void MergeBuiltShape()
    {
        int target = Array.IndexOf(_objectIds, _shapeTarget);
        if (target < 0 || _tracePoints.Count < 3 || _shapeRadii.Any(double.IsNaN))
        {
            _status.Text = "Wähle ein Zielpolygon, setze mindestens drei Eckpunkte und gib gültige Radien ein.";
            return;
        }
        ClosedPolyline shape = CornerShape();
        // Both the raw corner polygon and the filleted shape must be simple closed outlines.
        if (!new ClosedPolyline(_tracePoints.Select(point => new ContourVertex(point, 0d))).Validate(out _) || !shape.Validate(out _))
        {
            _status.Text = "Die Eckpunkte müssen einen einfachen geschlossenen Umriss bilden.";
            return;
        }
        PathGeometry shapeGeometry = shape.Geometry();
        // The merged outline is built in canvas space and mapped back through the inverse object
        // transform into the object's own coordinates.
        Matrix inverse = ObjectTransform(target).Value;
        inverse.Invert();
        PathGeometry merged;
        try
        {
            GeometryGroup outline = new() { Transform = ObjectTransform(target), Children = { ObjectOutline(target) } };
            double tolerance = 0.025 / _corrected.MmPerPixel;
            // A shape that does not overlap the outline would produce a second figure, so it is
            // rejected early.
            if (Geometry.Combine(outline, shapeGeometry, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute).GetArea() <= 0d)
            {
                _status.Text = "Die Form muss das Zielpolygon ein Stück überlappen.";
                return;
            }
            merged = Geometry.Combine(outline, shapeGeometry, GeometryCombineMode.Union, null, tolerance, ToleranceType.Absolute);
            // The merge is refused when it would need more nodes than both inputs together.
            PathGeometry? reduced = MergedContourBudget.Reduce(merged, MergedContourBudget.Count(outline) + MergedContourBudget.Count(shapeGeometry), _corrected.MmPerPixel, null);
            if (reduced == null)
            {
                _status.Text = "Die Verschmelzung würde zusätzliche Stützpunkte erfordern. Die Ausgangsobjekte bleiben erhalten.";
                return;
            }
            merged = reduced;
            merged.Transform = new MatrixTransform(inverse);
        }
        catch (COMException exception) when (exception.HResult == -2003304444)
        {
            _status.Text = "Die Form konnte an dieser Stelle nicht mit dem Polygon verbunden werden.";
            return;
        }
        if (merged.Figures.Count != 1 || !merged.Figures[0].IsClosed || merged.GetArea() <= 0d)
        {
            _status.Text = "Die Form muss mit dem Zielpolygon einen einzigen geschlossenen Umriss bilden.";
            return;
        }
        // The outline is frozen before it is stored in the recognized object.
        merged.Freeze();
        BinaryPolygonRecognition.RecognizedObject recognized = _recognizedObjects[target];
        // The previous state is recorded before replacing, so the merge can be undone.
        RememberShapeEdit(target, recognized, _objectOffsets[target]);
        SetRecognizedObject(target, recognized with
        {
            Outline = merged,
            Rectangle = null,
            RectangleMergePending = false,
            Wave = null,
            HasBuiltShape = true,
            OriginalOutline = recognized.OriginalOutline ?? recognized.Outline,
            Label = recognized.Label with { CircleRadius = 0d }
        }, true);
        ResetShapeDraft();
        _buildShape.IsChecked = false;
        _framedObject = target;
        SelectedObject = target;
        DrawRecognizedObjects();
        UpdateButtons();
        _status.Text = "Form verschmolzen. Werkzeug beendet.";
    }

    private void RoundPhotoCorner(Point point)
    {
        ApplyPhotoCornerRadius(point);
    }

    private void ToggleMergeSelection(int hit)
    {
        _deletionSelectionFrame = null;
        _pendingPhotoRotationUp = false;
        // When a multi-selection starts, the current single selection is included, so
        // Ctrl-clicking a second object selects both.
        if (_frameSelection.Count == 0 && SelectedObject >= 0 && SelectedObject != hit)
        {
            _frameSelection.Add(SelectedObject);
        }
        // A hit that is already selected is toggled off.
        if (!_frameSelection.Add(hit))
        {
            _frameSelection.Remove(hit);
        }
        _framedObject = -1;
        _selectedArc = -1;
        _selectedObject = -1;
        _canvas.Focus();
        DrawOpenArcs();
        DrawRecognizedObjects();
        UpdateButtons();
        ShowSelectionStatus();
    }
}
