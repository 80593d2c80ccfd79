using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ShadowBoardDesigner.Services;
using static ShadowBoardDesigner.Services.BinaryPolygonRecognition;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow
{
    /// <summary>
    /// Finishes a traced contour. If both ends lie on the outline of an existing object,
    /// the trace is docked to that outline; otherwise it is added as a new closed outline.
    /// </summary>
    private void FinishTracedContour()
    {
        PathGeometry trimmedSelectedBoundary = null;
        if (_tracePoints.Count >= 2 && _corrected is not null)
        {
            PathGeometry draftedStroke = BuildTrace(false);
            // The selected object is tried first.
            foreach (int owner in Enumerable.Range(0, _recognizedObjects.Count).OrderBy(i => i != SelectedObject))
            {
                Point endpoint = FindTraceContourSnap(_tracePoints[0], out int snapOwner, owner);
                // Docking starts only if the trace start snaps to this same object within 0.75 mm,
                // converted to pixels through MmPerPixel.
                if (snapOwner != owner || (endpoint - _tracePoints[0]).Length > 0.75 / _corrected.MmPerPixel)
                    continue;

                var ownBoundary = ObjectOutline(owner).Clone();
                ComposePhotoObjectTransform(ownBoundary, ObjectTransform(owner));
                // Allows 0.005 mm, in pixels, when matching the trace tip against the boundary.
                double tipTolerance = 0.005 / _corrected.MmPerPixel;
                trimmedSelectedBoundary = TraceBoundaryEnd.Trim(draftedStroke, ownBoundary, tipTolerance);
                if (trimmedSelectedBoundary is not null)
                {
                    SelectedObject = owner;
                    break;
                }
            }
        }

        // When the boundary has been trimmed, the dock end is where its last Bezier segment ends
        // rather than the last clicked point. Trim produces Bezier segments, which is why the cast
        // holds.
        Point end = trimmedSelectedBoundary is not null
            ? ((BezierSegment)trimmedSelectedBoundary.Figures[0].Segments[^1]).Point3
            : _tracePoints.LastOrDefault();
        // The callback builds the replacement section between the snapped start and finish. When
        // "reverse" is set, the trace points are flipped so that they run in the boundary's
        // direction.
        if (_tracePoints.Count >= 2 && ReplaceDockedBoundary(_tracePoints[0], end, (start, finish, reverse) =>
        {
            if (trimmedSelectedBoundary is not null)
                return TraceBoundaryEnd.Dock(trimmedSelectedBoundary, start, finish, reverse);
            var replacement = reverse
                ? _tracePoints.AsEnumerable().Reverse().ToArray()
                : _tracePoints.ToArray();
            // The end points are overwritten with the snapped positions so that the section meets
            // the boundary exactly.
            replacement[0] = start;
            replacement[replacement.Length - 1] = finish;
            return BuildTrace(false, replacement, reverse);
        }))
        {
            ResetContourDraft();
            UpdateButtons();
            _status.Text = "Nachgezeichnete Kontur mit dem Polygon verbunden.";
            return;
        }

        // Once any object exists, a trace that cannot be docked is rejected rather than added as a
        // new outline.
        if (_recognizedObjects.Count > 0)
        {
            _status.Text = CorrectionJoinError(
                "Start und Ende müssen an der Kontur desselben Polygons liegen und einen gültigen Umriss ergeben.");
            return;
        }
        if (_tracePoints.Count < 3)
        {
            _status.Text = "Setze mindestens drei Stützpunkte.";
            return;
        }

        var outline = BuildTrace(true);
        // The contour starts with the first trace point explicitly, because the flattened segments
        // only list the points that follow the figure start.
        var contour = new List<ContourVertex> { new(_tracePoints[0], 0) };
        // Flattens with a tolerance of 0.05 mm so that validation runs on a polyline close to the
        // spline.
        foreach (PathSegment segment in outline.GetFlattenedPathGeometry(0.05 / _corrected.MmPerPixel,
                     ToleranceType.Absolute).Figures[0].Segments)
        {
            if (segment is PolyLineSegment p)
                contour.AddRange(p.Points.Select(point => new ContourVertex(point, 0)));
            else if (segment is LineSegment line)
                contour.Add(new(line.Point, 0));
        }
        if (!new ClosedPolyline(contour).Validate(out string shapeError))
        {
            _status.Text = shapeError;
            return;
        }

        AddTracedOutline(outline);
        ResetContourDraft();
        UpdateButtons();
        _status.Text = "Spline-Kontur hinzugefügt.";
    }

    /// <summary>
    /// Turns the two clicked points into an open arc whose middle anchor starts halfway
    /// between them; dragging the arc afterwards reshapes it.
    /// </summary>
    private void FinishThreePointCurve()
    {
        Point start = _tracePoints[0];
        Point end = _tracePoints[1];
        Vector lVector = end - start;
        // Points closer than about 0.03 px give no usable chord. The second click is dropped, so
        // the user can pick the end again.
        if (lVector.LengthSquared <= 0.001)
        {
            _tracePoints.RemoveAt(1);
            _status.Text = "Wähle einen Endpunkt mit Abstand zum Startpunkt.";
            return;
        }

        // The middle anchor starts at the chord midpoint, so the arc begins straight.
        _openArcs.Add((start, start + lVector / 2, end));
        RecordObjectEdit(null, () =>
        {
            // Undo removes the last arc, which assumes no arc has been appended after this one
            // before undo runs.
            var added = _openArcs[^1];
            _openArcs.RemoveAt(_openArcs.Count - 1);
            DrawOpenArcs();
            return () =>
            {
                _openArcs.Add(added);
                DrawOpenArcs();
            };
        });
        ResetContourDraft();
        DrawOpenArcs();
        _status.Text = "Ziehe an der Verbindungslinie, um die Kurve zu formen. Doppelklick links oder Enter verbindet sie mit dem Polygon.";
    }

    private static PathGeometry CreateOpenArc(Point start, Point through, Point finish)
    {
        Vector line = finish - start;
        if (line.LengthSquared <= 0.001) return null;

        // Projection of the through point onto the chord, as a fraction of the chord. At 0 or 1
        // the division below would be by zero, and outside that range the arc could not pass
        // through the point, so no geometry is built.
        double parameter = Vector.Multiply(through - start, line) / line.LengthSquared;
        if (parameter <= 0 || parameter >= 1) return null;

        // Places the quadratic control point so the curve passes exactly through "through". Its
        // chord offset is divided by 2·t·(1−t), the Bezier weight at parameter t. With t = 0.5 the
        // weight is 0.5, so the control point lies twice as far from the chord as "through".
        Point middle = start + line / 2 + (through - (start + line * parameter)) /
                       (2 * parameter * (1 - parameter));
        return new PathGeometry([new PathFigure
        {
            StartPoint = start,
            IsClosed = false,
            IsFilled = false,
            Segments = { new QuadraticBezierSegment(middle, finish, true) }
        }]);
    }

    private bool BeginArcDrag(Point point)
    {
        double tolerance = ThreePointGripRadius;
        // A pen twice the grip radius wide makes StrokeContains accept clicks within that radius
        // of the curve.
        var band = new Pen(Brushes.Black, 2 * tolerance);
        // Searches from the newest arc backwards so the topmost drawn arc wins. It returns -1 when
        // none is hit.
        int index = Enumerable.Range(0, _openArcs.Count).Reverse().FirstOrDefault(i =>
        {
            if (!IsOpenArc(i)) return false;
            var (arcStart, arcThrough, arcFinish) = _openArcs[i];
            return (arcThrough - point).Length <= tolerance ||
                   (CreateOpenArc(arcStart, arcThrough, arcFinish)?.StrokeContains(band, point) ?? false);
        }, -1);

        _selectedArc = index;
        DrawOpenArcs();
        // The selection highlight is redrawn even when nothing is hit or capture fails, so a miss
        // clears the previous highlight.
        if (index < 0 || !_canvas.CaptureMouse()) return false;

        Focus();
        _arcDrag = index;
        _arcDragStart = _openArcs[index].Middle;
        _arcPointerStart = point;
        var (start, through, finish) = _openArcs[index];
        Vector direction = finish - start;
        // The chord cannot be zero length here, because arcs whose endpoints are that close are
        // refused when they are created.
        double throughParameter = Vector.Multiply(through - start, direction) / direction.LengthSquared;
        // Grabbing the middle anchor keeps its own parameter; grabbing the curve elsewhere
        // uses the clicked position along the chord.
        double grabParameter = (point - through).Length <= tolerance
            ? throughParameter
            : Math.Clamp(Vector.Multiply(point - start, direction) / direction.LengthSquared, 0.05, 0.95);
        Vector controlOffset = through - (start + direction * throughParameter);
        // Scales the through point's offset from the chord by the ratio of Bezier weights to give
        // the curve point at the grab parameter. With throughParameter 0.5 and grabParameter 0.25
        // the factor is 0.1875 / 0.25 = 0.75.
        _arcGrabPoint = start + direction * grabParameter +
            controlOffset * (
                grabParameter * (1 - grabParameter) /
                (throughParameter * (1 - throughParameter)));
        UpdateButtons();
        return true;
    }

    /// <summary>
    /// Merged and deleted arcs keep their slot in the list, so indices stay stable for undo. They
    /// are just skipped.
    /// </summary>
    private bool IsOpenArc(int index) =>
        index >= 0 && index < _openArcs.Count && !_mergedArcs.Contains(index) && !_deletedArcs.Contains(index);

    /// <summary>
    /// Docks the traced contour or an open arc to the polygon boundary, keeping the part
    /// of the boundary on which the clicked point lies.
    /// </summary>
    private void TrimVirtualSegment(Point point)
    {
        if (_traceContour.IsChecked == true && _tracePoints.Count >= 2)
        {
            Point originalStart = _tracePoints[0];
            Point originalEnd = _tracePoints[^1];

            // Builds the docked replacement section from the draft trace, in the same way as
            // FinishTracedContour.
            PathGeometry Build(Point start, Point end, bool reversed)
            {
                var replacement = reversed
                    ? _tracePoints.AsEnumerable().Reverse().ToArray()
                    : _tracePoints.ToArray();
                replacement[0] = start;
                replacement[replacement.Length - 1] = end;
                return BuildTrace(false, replacement, reversed);
            }

            // The clicked point selects which part of the boundary between the trace ends is
            // replaced.
            if (ReplaceDockedBoundary(originalStart, originalEnd, Build, null, false, point))
            {
                ResetContourDraft();
                UpdateButtons();
                return;
            }
        }

        // The selected arc is tried first, then the others from newest to oldest.
        foreach (int i in Enumerable.Range(0, _openArcs.Count)
                     .OrderByDescending(index => index == _selectedArc).ThenByDescending(index => index))
        {
            if (!IsOpenArc(i)) continue;
            var (start, through, finish) = _openArcs[i];
            if (ReplaceDockedBoundary(start, finish, (dockStart, dockEnd, _) =>
                    CreateOpenArc(dockStart, through, dockEnd), i, false, point)) return;
        }

        _status.Text = CorrectionJoinError(
            "Klicke auf einen Polygonrand zwischen den Endpunkten einer Korrekturlinie.");
    }

    private static double DistanceToBoundary(IReadOnlyList<Point> boundary, Point point)
    {
        double best = double.PositiveInfinity;
        for (int i = 1; i < boundary.Count; i++)
        {
            Vector segment = boundary[i] - boundary[i - 1];
            // Zero-length segments are skipped to avoid dividing by zero. A list with fewer than
            // two points gives positive infinity.
            if (segment.LengthSquared <= 0) continue;
            Vector from = point - boundary[i - 1];
            double p = Math.Clamp(Vector.Multiply(from, segment) / segment.LengthSquared, 0, 1);
            best = Math.Min(best, (from - p * segment).Length);
        }
        return best;
    }

    private void DeleteOpenArc()
    {
        // The deleted arc keeps its slot in _openArcs, so the indices in _mergedArcs stay valid.
        var deletion = new ArcDeletion { owner = this, index = _selectedArc };
        deletion.Redo();
        RecordObjectEdit(null, deletion.Undo);
        UpdateButtons();
    }

    private void DrawOpenArcs()
    {
        _arcOverlay.Children.Clear();
        // Converts screen pixels to canvas units so the stroke looks the same width at any zoom.
        // Math.Max guards against a zero view width.
        double zoom = _canvas.Width / Math.Max(1, _view.Width);
        for (int i = 0; i < _openArcs.Count; i++)
        {
            if (!IsOpenArc(i)) continue;
            var (start, through, finish) = _openArcs[i];
            _arcOverlay.Children.Add(new System.Windows.Shapes.Path
            {
                Data = CreateOpenArc(start, through, finish),
                Stroke = i == _selectedArc ? Brushes.DarkOrange : Brushes.DodgerBlue,
                StrokeThickness = 2 * zoom
            });
            double size = 2 * ThreePointGripRadius;
            foreach (Point center in new[] { start, through, finish })
            {
                var grip = new Ellipse { Width = size, Height = size, Fill = Brushes.DodgerBlue };
                Canvas.SetLeft(grip, center.X - size / 2);
                Canvas.SetTop(grip, center.Y - size / 2);
                _arcOverlay.Children.Add(grip);
            }
        }
    }

    private void AddTracedOutline(PathGeometry outline)
    {
        outline.Freeze();
        var traced = new RecognizedObject(new ObjectLabel(_tracePoints[0], 0), outline, null);
        AddDrawnObject(traced);
    }

    private void AddCirclePoint(Point point)
    {
        // Two diameter endpoints define a circle.
        point = SnapTracePoint(Clamp(point));
        if (_tracePoints.Count == 0)
        {
            _objectRedo.Clear();
            _draftRedo.Clear();
            _tracePoints.Add(point);
            DrawTracePreview();
            _status.Text = "Zweiten Endpunkt des Durchmessers anklicken.";
            Focus();
            UpdateButtons();
            return;
        }

        Point start = _tracePoints[0];
        Vector diameter = point - start;
        // Ignores a second click on almost the same point, which would otherwise give a
        // zero-radius circle and divide by zero in the axis.
        if (diameter.Length < 0.01) return;
        Point center = start + diameter / 2;
        double radius = diameter.Length / 2;
        var outline = new EllipseGeometry(center, radius, radius);
        outline.Freeze();
        AddDrawnObject(new RecognizedObject(new ObjectLabel(center, radius), outline, null)
        {
            DiameterAxis = diameter / diameter.Length,
            IsGeometricShape = true
        });
        ResetContourDraft();
        UpdateButtons();
        _status.Text = "Kreis erstellt. Zum Ändern einen Durchmessergriff ziehen.";
        _canvas.Focus();
    }

    private void AddGeometricPolygonPoint(Point point)
    {
        point = SnapTracePoint(Clamp(point));
        if (_buildTriangle.IsChecked == true)
        {
            AddPhotoTrianglePoint(point);
            return;
        }
        bool rectangle = _buildRectangle.IsChecked == true;
        if (_tracePoints.Count == 0)
        {
            _objectRedo.Clear();
            _draftRedo.Clear();
            _tracePoints.Add(point);
            DrawTracePreview();
            _status.Text = rectangle
                ? "Gegenüberliegende Ecke anklicken."
                : "Einen Eckpunkt anklicken.";
            Focus();
            UpdateButtons();
            return;
        }

        Point start = _tracePoints[0];
        Vector span = point - start;
        // A rectangle also needs a nonzero width and height, because the corners are opposite and
        // axis aligned.
        if (span.Length < 0.01 || rectangle && (Math.Abs(span.X) < 0.01 || Math.Abs(span.Y) < 0.01))
            return;

        RecognizedObject shape;
        if (rectangle)
        {
            var rect = new Rect(start, point);
            var outline = new RectangleGeometry(rect);
            outline.Freeze();
            // Corner radius of 2 mm, converted to pixels.
            const double radiusMm = 2;
            var figure = new RectangleShape(outline, rect.Width, rect.Height, 0,
                radiusMm / _corrected.MmPerPixel);
            shape = new RecognizedObject(new ObjectLabel(start + span / 2, 0), outline, figure);
        }
        else
        {
            // The first click is the centre and the second a vertex, so the span length is the
            // circumradius and its angle is the rotation of the first vertex.
            int count = (int?)_polygonSides.SelectedItem ?? 6;
            double angle = Math.Atan2(span.Y, span.X);
            double sideRadius = span.Length;
            var outline = ParametricFigureService.RoundCreatedShape(new ClosedPolyline(
                Enumerable.Range(0, count).Select(i =>
                {
                    double theta = angle + i * 2 * Math.PI / count;
                    return new ContourVertex(start + new Vector(
                        Math.Cos(theta), Math.Sin(theta)) * sideRadius, 0);
                })), 2 / _corrected.MmPerPixel).Geometry();
            outline.Freeze();
            shape = new RecognizedObject(new ObjectLabel(start, 0), outline, null);
        }

        AddDrawnObject(shape with { HasBuiltShape = true, IsGeometricShape = true });
        ResetContourDraft();
        _status.Text = rectangle ? "Rechteck erstellt." : "Form erstellt.";
        _canvas.Focus();
        UpdateButtons();
    }

    /// <summary>
    /// Collects three corner clicks and builds a triangle with rounded corners from them.
    /// </summary>
    private void AddPhotoTrianglePoint(Point point)
    {
        if (_tracePoints.Count < 2)
        {
            // A duplicate second corner is ignored. A third corner on that line is caught by
            // Validate below.
            if (_tracePoints.Count == 1 && (point - _tracePoints[0]).Length < 0.01)
                return;
            _objectRedo.Clear();
            _draftRedo.Clear();
            _tracePoints.Add(point);
            _status.Text = _tracePoints.Count == 1
                ? "Zweite Ecke des Dreiecks anklicken."
                : "Dritte Ecke des Dreiecks anklicken.";
            DrawTracePreview();
            _canvas.Focus();
            UpdateButtons();
            return;
        }

        var triangle = new ClosedPolyline(_tracePoints.Append(point).Select(corner =>
            new ContourVertex(corner, 0)));
        if (!triangle.Validate(out _))
        {
            _status.Text = "Wähle die dritte Ecke außerhalb der Geraden durch die ersten beiden Ecken.";
            return;
        }
        var outline = ParametricFigureService.RoundCreatedShape(
            triangle, 2 / _corrected.MmPerPixel).Geometry();
        outline.Freeze();
        // Centroid as the mean of the three corners: p0 + ((p1 − p0) + (p2 − p0)) / 3.
        Point centroid = _tracePoints[0] + (
            (_tracePoints[1] - _tracePoints[0]) + (point - _tracePoints[0])) / 3;
        AddDrawnObject(new RecognizedObject(new ObjectLabel(centroid, 0), outline, null)
        {
            HasBuiltShape = true,
            IsGeometricShape = true
        });
        ResetContourDraft();
        _status.Text = "Dreieck erstellt.";
        _canvas.Focus();
        UpdateButtons();
    }

    private void ResetShapeDraft()
    {
        if (_shapeDrag is { } drag)
        {
            _shapeDrag = null;
            _canvas.ReleaseMouseCapture();
        }
        _shapeMoves.Clear();
        _shapeTarget = -1;
        _shapeCorners.Items.Clear();
        _shapeRadii.Clear();
        ResetContourDraft();
    }

    private void ResetContourDraft()
    {
        if (_shapeDrag is not null)
        {
            _shapeDrag = null;
            _canvas.ReleaseMouseCapture();
        }
        _shapeMoves.Clear();
        if (_traceDrag is not null)
        {
            _traceDrag = null;
            _canvas.ReleaseMouseCapture();
        }
        _traceSelected = false;
        _tracePoints.Clear();
        _traceBends.Clear();
        _traceMoves.Clear();
        _draftRedo.Clear();
        DrawTracePreview();
    }

    /// <summary>
    /// Deletes the unfinished traced contour; undo restores its points, bends and moves.
    /// </summary>
    private void DeleteTraceDraft()
    {
        var points = _tracePoints.ToArray();
        var bends = _traceBends.ToArray();
        // Stack enumeration runs from top to bottom, so reversing before pushing again restores
        // the original order.
        var moves = _traceMoves.Reverse().ToArray();
        ResetContourDraft();
        RecordObjectEdit(null, () =>
        {
            _traceContour.IsChecked = true;
            _tracePoints.AddRange(points);
            foreach (var bend in bends)
                _traceBends.Add(bend.Key, bend.Value);
            foreach (var move in moves)
                _traceMoves.Push(move);
            _traceSelected = true;
            DrawTracePreview();
            // Redo clears the draft again.
            return ResetContourDraft;
        });
        UpdateButtons();
    }

    /// <summary>
    /// Toggles the wave stretch tool for the wave of the selected object. The wave section
    /// is chosen with a mouse frame or by clicking four flank points.
    /// </summary>
    private void BeginPhotoWaveStretch()
    {
        _photoProtection.IsChecked = false;
        _wasteReview.IsChecked = false;
        _repairContour.IsChecked = false;
        _smoothContour.IsChecked = false;
        // Both checkboxes are cleared in one chained assignment.
        _valleyFill.IsChecked = _selectedCrossSection.IsChecked = false;
        EndSplineReplacement();
        if (_waveStretch is not null)
        {
            EndPhotoWaveStretch();
            return;
        }
        // The other tools are switched off first, so a second press of the button always ends an
        // active session.
        if (!_showCorrected || _busy || NarrowContourSelection < 0 ||
            _recognizedObjects[NarrowContourSelection]?.Wave is not { } wave) return;

        EndPhotoWave();
        // Switch off every drawing and editing mode.
        _traceContour.IsChecked = _threePointCurve.IsChecked = _buildShape.IsChecked =
            _roundCorner.IsChecked = _insertContourNode.IsChecked = _deleteContourNode.IsChecked = _buildCircle.IsChecked =
            _buildRectangle.IsChecked = _buildTriangle.IsChecked = _buildPolygon.IsChecked =
            _measure.IsChecked = _eraser.IsChecked = _drawOnPhoto.IsChecked =
            _trimSegment.IsChecked = false;
        _cut = null;
        var workingPath = new GeometryGroup { Transform = ObjectTransform(NarrowContourSelection), Children = { _recognizedObjects[NarrowContourSelection].Outline } };
        var selection = new WaveStretchSelection(wave, workingPath, _recognizedObjects[NarrowContourSelection].Rotation);
        // The object is stored by its id rather than its index, so the session can find the object
        // again after the list has changed.
        _waveStretch = (_objectIds[NarrowContourSelection], selection);
        _waveStretchButton.Background = ActiveToolColors.Fill;
        LastUsedButton.SetIsLastUsed(_waveStretchButton, true);
        _status.Text = "Wellenabschnitt mit linkem Mausrahmen umschließen oder vier Flankenpunkte anklicken.";
        _canvas.Focus();
    }

    private void EndPhotoWaveStretch()
    {
        CancelWaveStretchFrame();
        if (_waveStretch is not { } session) return;
        _waveStretch = null;
        _waveStretchButton.ClearValue(Control.BackgroundProperty);
        LastUsedButton.SetIsLastUsed(_waveStretchButton, false);
        DrawTracePreview();
    }

    private void PickPhotoWaveStretch(Point point)
    {
        if (_waveStretch is not var (objectId, session)) return;
        int index = Array.IndexOf(_objectIds, objectId);
        // The session ends if the object has gone or no longer has a wave.
        if (index < 0 || _recognizedObjects[index]?.Wave == null)
        {
            EndPhotoWaveStretch();
            return;
        }
        // A hit radius of 8 screen pixels, scaled into canvas units.
        double hitRadius = 8 * _canvas.Width / Math.Max(1, _view.Width);
        if (!session.TryMark(point, hitRadius))
        {
            _status.Text = "Klicke auf die passende Wellenflanke. " + session.Hint;
            return;
        }
        DrawTracePreview();
        if (session.Count < 4)
        {
            _status.Text = session.Hint;
            return;
        }
        // The fourth flank point completes the selection.
        EditPhotoWaveStretchSelection();
    }
}
