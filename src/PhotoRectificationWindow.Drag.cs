namespace ShadowBoardDesigner;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static ShadowBoardDesigner.Services.BinaryPolygonRecognition;
using ShadowBoardDesigner.Services;

/// <summary>
/// Object dragging, framing, and resizing gestures.
/// </summary>
internal sealed partial class PhotoRectificationWindow
{
	private bool ReplaceDockedBoundary(System.Windows.Point first, System.Windows.Point last,
		Func<System.Windows.Point, System.Windows.Point, bool, PathGeometry> build,
		int? arcIndex = null, bool split = false, System.Windows.Point? trimClick = null)
	{
		double BoundaryLength(IReadOnlyList<System.Windows.Point> points) => Enumerable.Sum(
			Enumerable.Range(1, points.Count - 1), index => (points[index] - points[index - 1]).Length);
		_correctionNodeLimitReached = false;
		bool insertQuadratic = _traceContour.IsChecked == true && _tracePoints.Count >= 2 && arcIndex is null;
		int contourVertices = insertQuadratic ? _tracePoints.Count + 2 : 0;
		// The docking tolerance is the larger of 0.1 mm in photo pixels and 8 screen units in
		// canvas pixels, so it stays usable at any zoom.
		double fit = Math.Max(0.1 / _corrected!.MmPerPixel,
			8.0 * _canvas.Width / Math.Max(1.0, _view.Width));
		double flatness = 0.025 / _corrected.MmPerPixel;
		// The framed object is tried first; false sorts before true.
		foreach (int index in Enumerable.Range(0, _recognizedObjects.Count)
			.OrderBy(i => i != _framedObject))
		{
			Rect frame = ObjectFrame(index);
			frame.Inflate(fit, fit);
			// A trim applies only to an object whose inflated frame holds the click and both ends.
			if (trimClick is { } click && (!frame.Contains(click) || !frame.Contains(first) || !frame.Contains(last)))
				continue;
			MatrixTransform transform = ObjectTransform(index);
			Geometry local = ObjectOutline(index).Clone();
			ComposePhotoObjectTransform(local, transform);
			PathGeometry current = local.GetFlattenedPathGeometry(flatness, ToleranceType.Absolute);
			// Only a single closed figure can be walked as one ring.
			if (current.Figures.Count != 1 || !current.Figures[0].IsClosed) continue;
			PathFigure currentFigure = current.Figures[0];
			List<System.Windows.Point> currentPoints = new() { currentFigure.StartPoint };
			foreach (PathSegment segment in currentFigure.Segments)
				if (segment is PolyLineSegment polyline) currentPoints.AddRange(polyline.Points);
				else if (segment is LineSegment line) currentPoints.Add(line.Point);
			// A closing vertex that repeats the start is dropped, so every edge is counted once
			// and the index wraps with modulo.
			if (currentPoints.Count > 1 && currentPoints[^1] == currentPoints[0]) currentPoints.RemoveAt(currentPoints.Count - 1);
			(int Segment, double T, System.Windows.Point Point, double Distance) Locate(System.Windows.Point p)
			{
				(int Segment, double T, System.Windows.Point Point, double Distance) best = (-1, 0, p, double.MaxValue);
				for (int i = 0; i < currentPoints.Count; i++)
				{
					System.Windows.Point p0 = currentPoints[i], p1 = currentPoints[(i + 1) % currentPoints.Count];
					// A zero-length edge projects onto its start point instead of dividing by
					// zero.
					Vector span = p1 - p0; double t = span.LengthSquared < 1e-12 ? 0 : Math.Clamp(Vector.Multiply(p - p0, span) / span.LengthSquared, 0, 1);
					System.Windows.Point q = p0 + t * span; double d = (p - q).Length;
					if (d < best.Distance) best = (i, t, q, d);
				}
				return best;
			}
			var start = Locate(first); var end = Locate(last);
			// Both ends must dock within the fit distance, and docking points less than 0.01 apart
			// would give an empty cut.
			if (start.Distance > fit || end.Distance > fit || (start.Point - end.Point).Length < 0.01) continue;
			List<System.Windows.Point> forward = new() { start.Point }, backward = new() { end.Point };
			void Collect(List<System.Windows.Point> target, (int Segment, double T, System.Windows.Point Point, double Distance) from,
				(int Segment, double T, System.Windows.Point Point, double Distance) to)
			{
				// Both docking points lie on the same edge with the end ahead of the start, so the
				// walk is just the straight piece between them.
				if (from.Segment == to.Segment && to.T >= from.T)
				{ target.Add(to.Point); return; }
				// The walk visits at most every vertex once and stops at the target edge, so it
				// also ends on a closed ring when both points share an edge in the other
				// direction.
				for (int offset = 1; offset <= currentPoints.Count; offset++)
				{
					int i = (from.Segment + offset) % currentPoints.Count;
					target.Add(currentPoints[i]);
					if (i == to.Segment) break;
				}
				target.Add(to.Point);
			}
			Collect(forward, start, end); Collect(backward, end, start);
			// Without a click, the shorter of the two boundary arcs between the docking points is
			// the one treated as reversed.
			bool reversed = BoundaryLength(backward) < BoundaryLength(forward);
			if (trimClick is { } clickPoint)
			{
				double d1 = DistanceToBoundary(forward, clickPoint), d2 = DistanceToBoundary(backward, clickPoint);
				// A click near neither side, or equally near both within the flatness, leaves the
				// kept side ambiguous, so this object is skipped.
				if (Math.Min(d1, d2) > fit || Math.Abs(d1 - d2) < flatness) continue;
				// With a trim click, the side nearer the click decides the direction instead of
				// the shorter boundary.
				reversed = d2 < d1;
				if (ThreePointCurveJoin.Create(ObjectOutline(index), transform.Value, first, last,
					build, fit, flatness, reversed,
					_corrected.MmPerPixel * _objectScales[index] * Math.Max(1, _heightRatios[index]),
					() => _correctionNodeLimitReached = true, contourVertices) is { } join)
				{
					join = PathGeometry.CreateFromGeometry(BoardRecessProfile.Transform(join, transform.Value));
					// Only the ordinary trim must stay inside the current outline: any area
					// outside it above flatness squared, or a result at least as large as the
					// original, means the join added material, so the next object is tried
					// instead.
					if (!insertQuadratic && (Geometry.Combine(join, current, GeometryCombineMode.Exclude, null, flatness, ToleranceType.Absolute).GetArea(flatness, ToleranceType.Absolute) > flatness * flatness || join.GetArea(flatness, ToleranceType.Absolute) >= current.GetArea(flatness, ToleranceType.Absolute))) continue;
					CommitCut(index, [CreateCutPart(index, join, flatness)], arcIndex, true);
					return true;
				}
				continue;
			}
			if (split)
			{
				PathGeometry? firstPart = BuildRelativePart(false), secondPart = BuildRelativePart(true);
				if (firstPart is null || secondPart is null || build(start.Point, end.Point, false) is not { } preview) continue;
				double area = current.GetArea(flatness, ToleranceType.Absolute);
				double splitArea = firstPart.GetArea(flatness, ToleranceType.Absolute) + secondPart.GetArea(flatness, ToleranceType.Absolute);
				Geometry inflated = preview.GetWidenedPathGeometry(new Pen(Brushes.Black, 2.0 * flatness), flatness, ToleranceType.Absolute);
				Geometry intended = Geometry.Combine(inflated, current.GetWidenedPathGeometry(new Pen(Brushes.Black, 4.0 * flatness), flatness, ToleranceType.Absolute), GeometryCombineMode.Exclude, null, flatness, ToleranceType.Absolute);
				// The split is accepted only if both parts together keep the original area within
				// 0.1 percent (at least flatness squared) and the drawn curve, minus a band around
				// the outline, lies inside the outline.
				if (Math.Abs(area - splitArea) > Math.Max(flatness * flatness, area * 0.001) ||
					Geometry.Combine(intended, current, GeometryCombineMode.Exclude, null, flatness, ToleranceType.Absolute).GetArea() > flatness * flatness) continue;
				// The cut tool is widened by CutOverlapMm converted to pixels, and its overlap
				// with the outline is added to both parts, so the two pieces share a strip instead
				// of meeting edge to edge.
				PathGeometry preciseTool = preview.GetWidenedPathGeometry(new Pen(Brushes.Black, CutOverlapMm / _corrected.MmPerPixel) { LineJoin = PenLineJoin.Round }, flatness, ToleranceType.Absolute);
				PathGeometry relativeOverlap = Geometry.Combine(current, preciseTool, GeometryCombineMode.Intersect, null, flatness, ToleranceType.Absolute);
				PathGeometry[] overlappedParts = Enumerable.Select(new[] { firstPart, secondPart }, part =>
					Geometry.Combine(part, relativeOverlap, GeometryCombineMode.Union, null, flatness, ToleranceType.Absolute)).ToArray();
				// A part that grows to the full original area means the curve did not really
				// divide the outline.
				if (overlappedParts.Any(part => part.GetArea(flatness, ToleranceType.Absolute) >= area)) continue;
				CopiedObject[] parts = Enumerable.Select(overlappedParts, part => CreateCutPart(index, part, flatness)).ToArray();
				CommitCut(index, parts, arcIndex);
				return true;
				PathGeometry? BuildRelativePart(bool reverse)
				{
					if (build(start.Point, end.Point, false) is not { } curve) return null;
					PathGeometry flattened = curve.GetFlattenedPathGeometry(flatness, ToleranceType.Absolute);
					if (flattened.Figures.Count != 1) return null;
					List<System.Windows.Point> cut = new() { flattened.Figures[0].StartPoint };
					foreach (PathSegment curveSegment in flattened.Figures[0].Segments)
						if (curveSegment is PolyLineSegment curvePolyline) cut.AddRange(curvePolyline.Points);
						else if (curveSegment is LineSegment curveLine) cut.Add(curveLine.Point);
					// The curve is reversed for the forward part so that it runs from the end back
					// to the start and closes the boundary; its end points are already in the
					// boundary.
					if (!reverse) cut.Reverse();
					List<System.Windows.Point> boundary = new(reverse ? backward : forward);
					boundary.AddRange(cut.Skip(1).Take(Math.Max(0, cut.Count - 2)));
					// Fewer than three points cannot enclose an area.
					if (boundary.Count < 3) return null;
					PathGeometry part = new();
					part.Figures.Add(new PathFigure(boundary[0], new PathSegment[] { new PolyLineSegment(boundary.Skip(1), true) }, true));
					return part;
				}
			}
			if (ThreePointCurveJoin.Create(ObjectOutline(index), transform.Value, first, last,
				build, fit, flatness, null,
				_corrected.MmPerPixel * _objectScales[index] * Math.Max(1, _heightRatios[index]),
				() => _correctionNodeLimitReached = true, contourVertices, insertQuadratic) is { } joined)
			{
				joined.Freeze();
				RecognizedObject previous = _recognizedObjects[index];
				int snapshotId = _objectIds[index];
				var stored = _recognizedObjects.ToArray();
				// The first unedited outline is kept in OriginalOutline, and the circle label is
				// cleared because the shape is no longer a circle.
				stored[index] = previous with { Outline = joined, Rectangle = null, RectangleMergePending = false,
					Wave = null, OriginalOutline = previous.OriginalOutline ?? previous.Outline,
					Label = previous.Label with { CircleRadius = 0 } };
				_recognizedObjects = stored;
				if (arcIndex is { } mergedArc) _mergedArcs.Add(mergedArc);
				RecognizedObject mergedObject = stored[index];
				// Undo puts back the previous object and the merged arc; the returned action
				// redoes the merge.
				RecordObjectEdit(snapshotId, () =>
				{
					var values = _recognizedObjects.ToArray(); values[index] = previous; _recognizedObjects = values;
					if (arcIndex is { } value) _mergedArcs.Remove(value);
					DrawRecognizedObjects(); DrawOpenArcs();
					return () =>
					{
						var redo = _recognizedObjects.ToArray(); redo[index] = mergedObject; _recognizedObjects = redo;
						if (arcIndex is { } again) _mergedArcs.Add(again);
						DrawRecognizedObjects(); DrawOpenArcs();
					};
				});
				SelectedObject = index;
				_framedObject = index;
				DrawRecognizedObjects();
				DrawOpenArcs();
				UpdateButtons();
				_status.Text = "Kurve mit dem Polygon verbunden.";
				return true;
			}
		}
		return false;
	}
	private Rect ObjectFrame(int index) => ObjectTransform(index).TransformBounds(ObjectOutline(index).Bounds);
	private void SetRecognizedObject(int index, RecognizedObject item, bool preserveOriginal = true)
	{
		RecognizedObject previous = _recognizedObjects[index];
		// The original outline is captured once, on the first real change, unless the object is a
		// built shape that never had one.
		if (preserveOriginal && item != previous && (!previous.HasBuiltShape || previous.OriginalOutline is not null))
			item = item with { OriginalOutline = previous.OriginalOutline ?? previous.Outline,
				OriginalInterior = previous.OriginalInteriorCaptured ? previous.OriginalInterior : previous.Interior,
				OriginalInteriorCaptured = true };
		var values = _recognizedObjects.ToArray();
		values[index] = item;
		_recognizedObjects = values;
		RequestPhotoAutosave();
	}
	private void RememberShapeEdit(int index, RecognizedObject previous, Vector offset) =>
		RememberObjectEdit(index, offset, _objectScales[index], previous);
	private void ResizeRectangle(int index, int handle, Vector delta, RecognizedObject original, Vector offset, double scale)
	{
		RectangleShape shape = original.Rectangle!;
		// Handles 0 to 3 are corners and 4 to 7 are sides; x and y give which edge each handle
		// moves, with 0 for an axis it leaves alone.
		int x = handle is 0 or 2 or 7 ? -1 : handle is 1 or 3 or 5 ? 1 : 0;
		int y = handle is 0 or 1 or 4 ? -1 : handle is 2 or 3 or 6 ? 1 : 0;
		Matrix rotation = new RotateTransform(shape.Angle).Value; rotation.Scale(scale, scale * _heightRatios[index]); rotation.Rotate(original.Rotation);
		if (!rotation.HasInverse) return;
		Matrix inverse = rotation; inverse.Invert();
		Vector local = inverse.Transform(delta);
		// The minimum size is 1 mm in local units unless the rectangle is already smaller; with
		// 0.1 mm per pixel and unit scale that is 10 units.
		double minimumWidth = Math.Min(shape.Width, 1.0 / (_corrected!.MmPerPixel * rotation.Transform(new Vector(1, 0)).Length));
		double minimumHeight = Math.Min(shape.Height, 1.0 / (_corrected.MmPerPixel * rotation.Transform(new Vector(0, 1)).Length));
		double width = x == 0 ? shape.Width : Math.Max(minimumWidth, shape.Width + x * local.X);
		double height = y == 0 ? shape.Height : Math.Max(minimumHeight, shape.Height + y * local.Y);
		// A change below 0.001 restores the start state so that a click without movement leaves no
		// edit.
		if (Math.Abs(width - shape.Width) < 0.001 && Math.Abs(height - shape.Height) < 0.001)
		{
			SetRecognizedObject(index, original); _objectOffsets[index] = offset; return;
		}
		// The centre moves by half the size change along the dragged side, so the opposite side
		// stays in place.
		_objectOffsets[index] = offset + rotation.Transform(new Vector(x * (width - shape.Width) / 2,
			y * (height - shape.Height) / 2));
		bool pendingMerge = !original.IsGeometricShape && original.OriginalOutline is not null;
		SetRectangleDimensions(index, original, width, height, pendingMerge);
		_status.Text = pendingMerge ? "Enter verschmilzt das Rechteck mit der ursprünglichen Fotokontur." : $"Rechteck: {width * rotation.Transform(new Vector(1, 0)).Length * _corrected.MmPerPixel:0.0} × {height * rotation.Transform(new Vector(0, 1)).Length * _corrected.MmPerPixel:0.0} mm";
	}
	private void StretchDrawnShape(int index, RecognizedObject original, System.Windows.Point anchor, Vector span, Vector delta)
	{
		// The stretch factor is the drag projected on the side vector, relative to its length,
		// limited to 0.01 through 100.
		double factor = Math.Clamp(1 + Vector.Multiply(delta, span) / span.LengthSquared, .01, 100);
		if (Math.Abs(factor - 1) < 1e-6) { SetRecognizedObject(index, original); return; }
		Matrix global = ObjectTransform(index).Value, inverse = global; inverse.Invert();
		double angle = Math.Atan2(span.Y, span.X) * 180 / Math.PI;
		// The outline is rotated so the side runs along x, scaled about the anchor, rotated back,
		// and then returned to object space through the inverse placement.
		Matrix local = global; local.RotateAt(-angle, anchor.X, anchor.Y); local.ScaleAt(factor, 1, anchor.X, anchor.Y);
		local.RotateAt(angle, anchor.X, anchor.Y); local.Append(inverse);
		var stretched = new GeometryGroup { Transform = new MatrixTransform(local), Children = { original.Outline } }
			.GetFlattenedPathGeometry(0.025 / (_corrected!.MmPerPixel * _objectScales[index]), ToleranceType.Absolute);
		stretched.Freeze();
		SetRecognizedObject(index, original with { Outline = stretched, Label = original.Label with { CircleRadius = 0 }, DiameterAxis = null, HasBuiltShape = true });
	}
	private void SetRectangleDimensions(int index, RecognizedObject original, double width, double height, bool mergePending = false)
	{
		RectangleShape shape = original.Rectangle!; System.Windows.Point center = original.ScaleCenter;
		RectangleGeometry rectangle = new RectangleGeometry(new Rect(center.X - width / 2, center.Y - height / 2, width, height)) { Transform = new RotateTransform(shape.Angle, center.X, center.Y) };
		rectangle.Freeze();
		SetRecognizedObject(index, original with { Outline = rectangle, Rectangle = shape with { Outline = rectangle, Width = width, Height = height }, RectangleMergePending = mergePending || original.RectangleMergePending });
	}
	private void MergeResizedRectangle(int index)
	{
		RecognizedObject original = _recognizedObjects[index];
		// The original outline is placed back in object space through the inverse transform so it
		// lines up with the current outline for the union.
		Geometry rectangle = original.OriginalOutline!.Clone(); Matrix inverse = ObjectTransform(index).Value; inverse.Invert(); rectangle.Transform = new MatrixTransform(inverse);
		PathGeometry union = Geometry.Combine(rectangle, ObjectOutline(index), GeometryCombineMode.Union, null, .025/_corrected!.MmPerPixel, ToleranceType.Absolute);
		if (union.Figures.Count != 1 || !union.Figures[0].IsClosed || union.GetArea() <= 0) { _status.Text = "Rechteck und Fotokontur müssen sich zu einem geschlossenen Umriss verbinden lassen."; return; }
		// The merge is refused if it would need more vertices than the two inputs together.
		if (MergedContourBudget.Reduce(union, MergedContourBudget.Count(rectangle) + MergedContourBudget.Count(ObjectOutline(index)), _corrected.MmPerPixel * _objectScales[index]) is not { } reduced) { _status.Text = "Die Verschmelzung würde zusätzliche Stützpunkte erfordern. Die Ausgangsobjekte bleiben erhalten."; return; }
		union = reduced; union.Freeze(); RememberShapeEdit(index, original, _objectOffsets[index]);
		SetRecognizedObject(index, original with { Outline = union, Rectangle = null, RectangleMergePending = false });
		DrawRecognizedObjects(); UpdateButtons(); _status.Text = "Rechteck und Fotokontur verschmolzen.";
	}
	private bool BeginObjectDrag(System.Windows.Point point, System.Windows.Point viewportPoint)
	{
		if (_eraser.IsChecked == true) return false;
		int hit = HitRecognizedObject(point); Vector grabOffset = default; int handle = -1;
		if (_framedObject >= 0)
		{
			double devicePixelsPerViewportDip = _canvas.Width / Math.Max(1.0, _view.Width);
			Point[] corners = FrameHandles(_framedObject);
			// Wave objects offer only handles from index 5 on, except 6.
			int nearest = (_recognizedObjects[_framedObject].Wave is null ? Enumerable.Range(0, corners.Length) : Enumerable.Range(5, corners.Length - 5).Where(i => i != 6)).MinBy(i => (corners[i] - point).LengthSquared);
			// The grab radius is at least 8 screen units and at least half of 3.5 mm plus one
			// screen unit.
			double handleThresholdInDips = Math.Max(8 * devicePixelsPerViewportDip,
				3.5 / (2.0 * (_corrected?.MmPerPixel ?? 1.0)) + devicePixelsPerViewportDip);
			if ((corners[nearest] - point).Length <= handleThresholdInDips)
			{ hit = _framedObject; handle = nearest;
				grabOffset = corners[nearest] - (_recognizedObjects[hit].ScaleCenter + _objectOffsets[hit]); }
			// The rotation grip takes precedence over any frame handle except handle 8.
			if (handle != 8 && HasVisibleRotationGrip(_framedObject) &&
				(RotationGrip(_framedObject, devicePixelsPerViewportDip) - point).Length <=9*devicePixelsPerViewportDip)
			{ hit = _framedObject; handle = -2; }
		}
		if (hit < 0) return false;
		// Without mouse capture the drag would lose moves outside the canvas, so it does not
		// start.
		if (!_canvas.CaptureMouse()) return false;
		// Stamps have no side handles; a side grab becomes a corner.
		if (_recognizedObjects[hit].IsStamp && handle >= 4) handle = 0;
		_frameSelection.Clear(); _framedObject = hit; SelectedObject = hit; _photoArrowRotation = handle == -2;
		_objectDrag = (hit, point, _objectOffsets[hit], _objectScales[hit], grabOffset, handle);
		_objectDragStartInViewport = viewportPoint; _objectDragStarted = false;
		// A plain drag of a cut-group member keeps all offsets so the whole group can move
		// together.
		if (handle == -1 && _recognizedObjects[hit].CutGroupId is not null)
			_cutGroupDragOffsets = _objectOffsets.ToArray();
		if (handle == -2)
		{
			_rectangleDragStart = _recognizedObjects[hit];
			Vector delta = point - (_rectangleDragStart.ScaleCenter + _objectOffsets[hit]);
			_rotationPointer = new(delta * (_view.Width / _canvas.Width));
		}
		if (handle >= 4 || (handle >= 0 && _recognizedObjects[hit].Rectangle is not null))
		{ RecognizedObject grabbed = _recognizedObjects[hit]; _rectangleDragStart = grabbed;
			// The anchor is the opposite side handle, two places further round the four sides.
			if (grabbed.Rectangle is null && grabbed.Wave is null) { System.Windows.Point[] sideCorners = SideHandles(OrientedFrameCorners(hit)); System.Windows.Point anchor = sideCorners[(handle - 4 + 2) % 4]; _shapeSideDrag = (anchor, sideCorners[handle - 4] - anchor); } }
		if (handle == -1) _status.Text = _recognizedObjects[hit].Wave is not null ? "Wellenlinie frei ziehen · Enter ersetzt den Objektabschnitt zwischen den Kreuzungen." : $"Objekt {hit + 1} · Richtungstasten verschieben · Drehkreis anklicken zum Drehen · Frästiefe direkt tippen.";
		if (handle == -2) _status.Text = "Drehen mit Richtungstasten aktiv · 0,2° · Objekt anklicken für Verschieben.";
		_canvas.Focus(); DrawRecognizedObjects();
		return true;
	}
	private static Point[] FrameCorners(Rect bounds) => [bounds.TopLeft, bounds.TopRight, bounds.BottomLeft, bounds.BottomRight];
	private bool HasVisibleRotationGrip(int index) => _showPhotoRotation.IsChecked == true &&
		index >= 0 && index < _recognizedObjects.Count && index == SelectedObject && !IsPhotoCircle(index);
	private bool IsPhotoCircle(int index) => index >= 0 && index < _recognizedObjects.Count &&
		_recognizedObjects[index].Label.CircleRadius > 0 && Math.Abs(_heightRatios[index] - 1.0) < 1e-6;
}
