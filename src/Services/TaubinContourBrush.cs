using System.Windows;
using System.Windows.Media;
using Geo = System.Windows.Media.Geometry;

namespace ShadowBoardDesigner.Services;

internal sealed class TaubinContourBrush
{
    private readonly PathGeometry _source;
    private readonly List<PhotoContourNodes.Edge> _edges;
    private readonly Matrix _inverse, _objectPose;
    private readonly Geo _displaySource;
    private readonly Point[] _original, _targets;
    private readonly double[] _weights;
    private readonly Vector[] _normals;
    private readonly double _radius, _maximum, _spacing, _tolerance, _reductionTolerance;
    private readonly Rect _image;
    private Point _pointer;

    private PathGeometry RemoveLocalConflicts(PathGeometry candidate, Geo painted, Geo retained)
    {
        Matrix pose = (candidate.Transform?.Value ?? Matrix.Identity);
        pose.Append(_objectPose);
        System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
        PathGeometry current = candidate;
        int intersectionTests = 0;
        for (int round = 0; round < 16 && timer.ElapsedMilliseconds < 350; round++)
        {
            List<PhotoContourNodes.Edge> edges = PhotoContourNodes.ReadEdges(current.Figures[0]);
            Point[][] samples = edges.Select(edge => Samples(edge, pose)).ToArray();
            bool changed = false;
            for (int first = 0; first < edges.Count && !changed; first++)
            {
                if (!Plausible(samples[first], painted)) continue;
                for (int second = first + 2; second < edges.Count && !changed; second++)
                {
                    // The first and last edges of the closed figure are neighbours, and second
                    // starts at first + 2, so adjacent edges, which always share a point, are
                    // never tested.
                    if (first == 0 && second == edges.Count - 1 || !Plausible(samples[second], painted)) continue;
                    // Once the test count or time budget is used up, the attempt fails as a whole
                    // rather than returning a partly repaired outline.
                    if (++intersectionTests > 2048 || timer.ElapsedMilliseconds >= 350) return null;
                    if (!Intersection(edges[first], edges[second], samples[first], samples[second], pose, painted, out double firstAt, out double secondAt)) continue;
                    PathGeometry[] alternatives =
                    [
                        CombineAt(first, firstAt, second, secondAt, ref edges),
                        CombineAt(second, secondAt, first, firstAt, ref edges)
                    ];
                    // Of the two loops made by cutting at the crossing, the one with the larger
                    // area is tried first.
                    foreach (int choice in new[] { 0, 1 }.OrderByDescending(n => alternatives[n].GetArea(_tolerance, ToleranceType.Absolute)))
                    {
                        PathGeometry candidateOutline = alternatives[choice];
                        PathGeometry discarded = alternatives[1 - choice];
                        // A cut must drop at least one knot and still leave a polygon of three or
                        // more.
                        if (PhotoContourNodes.Knots(candidateOutline).Count() >= edges.Count || PhotoContourNodes.Knots(candidateOutline).Count() < 3) continue;
                        PathGeometry discardedPhysical = BoardRecessProfile.Transform(discarded, _objectPose).GetWidenedPathGeometry(new Pen(Brushes.Black, _tolerance / 2), _tolerance / 4, ToleranceType.Absolute);
                        // The thrown-away loop, widened by half the tolerance, must lie wholly
                        // inside the painted stroke, so only brushed regions can be cut off.
                        if (!Difference(discardedPhysical, painted).IsEmpty()) continue;
                        Geo physical = BoardRecessProfile.Transform(candidateOutline, _objectPose);
                        // The kept loop must still cover both the untouched source and the
                        // retained outline. Cutting may never remove existing material.
                        if (!Difference(_displaySource, physical).IsEmpty() || !Difference(retained, physical).IsEmpty()) continue;
                        current = candidateOutline;
                        changed = true;
                        break;
                    }
                }
            }
            if (!changed) return null;
            IReadOnlyList<ClosedPolyline> physicalPolygon = PhotoLayoutContours.Read(BoardRecessProfile.Transform(current, _objectPose), _tolerance);
            // The loop continues only while the outline still reads as an invalid or split
            // polygon. Each round removes one crossing.
            if (physicalPolygon.Count == 1 && physicalPolygon[0].Validate(out _)) return current;
        }
        return null;
    }

    private readonly List<Point> _visits = [];

    internal TaubinContourBrush(Geo outline, Matrix objectPose, Point pointer, double diameterMm, double maximumMm, double mmPerPixel, Rect image)
    {
        if (!double.IsFinite(mmPerPixel) || mmPerPixel <= 0 || !double.IsFinite(diameterMm) || diameterMm <= 0 || !double.IsFinite(maximumMm) || maximumMm <= 0 || maximumMm > 1)
            throw new ArgumentException("Gültige Pinselbreite und Knotenverschiebung bis 1 mm wählen.");
        _source = PathGeometry.CreateFromGeometry(outline).CloneCurrentValue();
        if (_source.Figures.Count != 1 || !_source.Figures[0].IsClosed) throw new ArgumentException("Ein einzelnes geschlossenes Polygon wählen.");
        _source.Freeze();
        _objectPose = objectPose;
        _displaySource = BoardRecessProfile.Transform(_source, objectPose);
        _displaySource.Freeze();
        Matrix pose = (_source.Transform?.Value ?? Matrix.Identity) * objectPose;
        if (!pose.HasInverse) throw new ArgumentException("Die Objekttransformation ist nicht umkehrbar.");
        _inverse = pose; _inverse.Invert();
        _edges = PhotoContourNodes.ReadEdges(_source.Figures[0]);
        if (_edges.Count < 3) throw new ArgumentException("Die Kontur benötigt mindestens drei Knoten.");
        foreach (PhotoContourNodes.Edge edge in _edges) edge.Segment.Freeze();
        _original = _edges.Select(edge => pose.Transform(edge.Start)).ToArray();
        _targets = _original.ToArray();
        _weights = new double[_original.Length];
        _normals = new Vector[_original.Length];
        int area = ClosedPolyline.Winding(_original.Select(point => new ContourVertex(point, 0)).ToArray());
        if (area == 0) throw new ArgumentException("Die Kontur besitzt keine eindeutige Innen- und Außenseite.");
        for (int i = 0; i < _original.Length; i++)
        {
            Vector tangent = _original[(i + 1) % _original.Length] - _original[(i + _original.Length - 1) % _original.Length];
            // The sign is the winding result, so every normal lands on the same side of the
            // outline whichever direction the points run. A zero-length tangent leaves a zero
            // normal, and RaiseInnerNodes then skips that node.
            if (tangent.LengthSquared > 1e-16) _normals[i] = -area * new Vector(-tangent.Y, tangent.X) / tangent.Length;
        }
        _radius = diameterMm / (2 * mmPerPixel);
        _maximum = maximumMm / mmPerPixel;
        // Example: 0.1 mm per pixel with a 10 mm brush gives a 50 px radius. The spacing is then
        // max(0.2, 5) = 5 px between recorded pointer positions.
        _spacing = Math.Max(0.02 / mmPerPixel, _radius / 10);
        _tolerance = 0.005 / mmPerPixel;
        // Thinning may not deviate more than the push limit, and never more than 0.15 mm.
        _reductionTolerance = Math.Min(_maximum, 0.15 / mmPerPixel);
        _image = image;
        _pointer = pointer;
        _visits.Add(pointer);
        MarkNodes(pointer);
    }

    private TaubinContourBrush(TaubinContourBrush source)
    {
        // Immutable geometry and the original points and normals are shared. Weights, targets and
        // visits are copied because Visit and MarkNodes change them.
        _source = source._source; _edges = source._edges; _inverse = source._inverse; _objectPose = source._objectPose;
        _displaySource = source._displaySource; _original = source._original; _normals = source._normals;
        _weights = source._weights.ToArray(); _targets = source._targets.ToArray(); _radius = source._radius;
        _maximum = source._maximum; _spacing = source._spacing; _tolerance = source._tolerance;
        _image = source._image; _pointer = source._pointer; _reductionTolerance = source._reductionTolerance;
        _visits.AddRange(source._visits);
    }

    internal TaubinContourBrush Snapshot() => new(this);

    internal bool Visit(Point pointer)
    {
        if ((pointer - _pointer).Length < _spacing) return false;
        _pointer = pointer;
        _visits.Add(pointer);
        return MarkNodes(pointer);
    }

    private bool MarkNodes(Point pointer)
    {
        int n = _original.Length;
        int focus = Enumerable.Range(0, n).MinBy(i => (_original[i] - pointer).LengthSquared);
        bool Within(int i) => (_original[i] - pointer).LengthSquared < _radius * _radius;
        if (!Within(focus)) return false;
        int start = focus;
        // This walks backwards to the first node of the contiguous run inside the brush. The bound
        // n stops it from circling forever when every node is inside.
        for (int i = 1; i < n && Within((start + n - 1) % n); i++) start = (start + n - 1) % n;
        bool weightsChanged = false;
        var selected = new List<int>();
        for (int step = 0; step < n; step++)
        {
            int index = (start + step) % n;
            if (!Within(index)) break;
            selected.Add(index);
            double t = 1 - ((_original[index] - pointer).Length / _radius);
            // Smoothstep falloff: full weight at the pointer, zero at the brush edge. Example: t =
            // 0.5 gives 0.5, and t = 0.25 gives 0.15625.
            double w = t * t * (3 - 2 * t);
            if (w > _weights[index] + 1e-6) { _weights[index] = w; weightsChanged = true; }
        }
        return RaiseInnerNodes(selected) || weightsChanged;
    }

    private bool RaiseInnerNodes(List<int> selected)
    {
        if (selected.Count < 2) return false;
        Vector outward = new();
        foreach (int i in selected) outward += _normals[i];
        if (outward.LengthSquared < 1e-12) return false;
        outward.Normalize();
        Point origin = _original[selected[0]];
        double frontier = selected.Max(i => (_original[i] - origin) * outward);
        bool changed = false;
        foreach (int node in selected.OrderBy(i => (_original[i] - origin) * outward))
        {
            if (_weights[node] <= 1e-6 || outward * _normals[node] <= 0) continue;
            double projection = (_original[node] - origin) * outward;
            // Each node is pushed along the mean direction up to the furthest selected node,
            // capped at _maximum. Example: frontier 3 px, projection 1 px, _maximum 1.5 px gives a
            // 1.5 px push. A node already at the frontier gets 0.
            double distance = Math.Min(_maximum, Math.Max(0, frontier - projection));
            Point target = _original[node] + outward * distance;
            // Targets only ever move further along the node's normal. Revisiting a spot, or a
            // lower frontier on a later dab, never pulls a node back. The 1e-9 margin keeps equal
            // targets from reporting a change.
            if ((target - _original[node]) * _normals[node] <= (_targets[node] - _original[node]) * _normals[node] + 1e-9)
                continue;
            _targets[node] = target;
            changed = true;
        }
        return changed;
    }

    internal PathGeometry Apply(Geo? retainedOutline = null)
    {
        // A single weighted node cannot form a stroke, so nothing is produced.
        if (_weights.Count(weight => weight > 1e-6) < 2) return null;
        PathGeometry Difference(Geo a, Geo b) => Geo.Combine(a, b, GeometryCombineMode.Exclude, null, _tolerance, ToleranceType.Absolute);
        Geo painted = new PathGeometry([new(_visits[0], [new PolyLineSegment([.. _visits.Skip(1)], true)], false) { IsFilled = false }])
            .GetWidenedPathGeometry(new Pen(Brushes.Black, 2 * _radius) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, _tolerance, ToleranceType.Absolute);
        Geo existing = retainedOutline is null ? _displaySource : BoardRecessProfile.Transform(retainedOutline, _objectPose);
        // The full displacement is tried first. If it fails any check, half the displacement is
        // tried.
        foreach (double stabilization in new[] { 1.0, 0.5 })
        {
            Point[] points = _original.ToArray();
            bool moved = false;
            for (int i = 0; i < _targets.Length; i++)
            {
                if (_weights[i] <= 1e-6) continue;
                Vector displacement = (_targets[i] - _original[i]) * stabilization;
                points[i] += displacement;
                moved |= displacement.LengthSquared > 1e-14;
            }
            // Every moved point must stay inside the image, or this strength is rejected.
            if (points.Any(point => !_image.Contains(point))) continue;
            PathGeometry candidate = ReduceAffectedNodes(BuildOutline(points), points);
            int retainedNodes = PhotoContourNodes.Knots(retainedOutline is null ? _source : retainedOutline).Count();
            int candidateNodes = PhotoContourNodes.Knots(candidate).Count();
            // A pass that neither moves a point nor removes a knot would return the same shape.
            if (!moved && candidateNodes >= _original.Length) continue;
            Geo physical = BoardRecessProfile.Transform(candidate, _objectPose);
            if (!_image.Contains(physical.Bounds)) continue;
            IReadOnlyList<ClosedPolyline> physicalPolygon = PhotoLayoutContours.Read(physical, _tolerance);
            if (physicalPolygon.Count != 1 || !physicalPolygon[0].Validate(out _))
            {
                PathGeometry localized = RemoveLocalConflicts(candidate, painted, existing);
                if (localized is null) continue;
                candidate = localized;
                candidateNodes = PhotoContourNodes.Knots(candidate).Count();
                physical = BoardRecessProfile.Transform(candidate, _objectPose);
                if (!_image.Contains(physical.Bounds)) continue;
                if (candidateNodes > retainedNodes) continue;
            }
            // The result may not gain knots over the retained outline, and it must cover both the
            // source and the retained shape.
            if (candidateNodes > retainedNodes || !Difference(_displaySource, physical).IsEmpty() || !Difference(existing, physical).IsEmpty()) continue;
            PathGeometry addedMaterial = Difference(physical, _displaySource);
            // A result that adds no material and removes no knot is not worth returning.
            if (addedMaterial.IsEmpty() && candidateNodes >= retainedNodes) continue;
            // Material added outside the painted stroke is tolerated only up to a 2 × 2 tolerance
            // square, which absorbs flattening noise.
            if (Difference(addedMaterial, painted).GetArea(_tolerance, ToleranceType.Absolute) > 4 * _tolerance * _tolerance) continue;
            candidate.Freeze();
            return candidate;
        }
        return null;
    }

    private PathGeometry BuildOutline(Point[] moved)
    {
        Point[] starts = _edges.Select(edge => edge.Start).ToArray();
        int n = starts.Length;
        for (int i = 0; i < n; i++)
            if ((moved[i] - _original[i]).LengthSquared > 1e-20) starts[i] = _inverse.Transform(moved[i]);
        var segments = new List<PathSegment>(n);
        for (int i = 0; i < n; i++)
        {
            int next = (i + 1) % n;
            PhotoContourNodes.Edge edge = _edges[i];
            Vector startDelta = starts[i] - edge.Start;
            Vector endDelta = starts[next] - edge.End;
            PathSegment segment = edge.Segment.CloneCurrentValue();
            switch (segment)
            {
                case LineSegment line: line.Point = starts[next]; break;
                case ArcSegment arc: arc.Point = starts[next]; break;
                case QuadraticBezierSegment curve:
                    // A quadratic curve has one control point, so it moves by the mean of both end
                    // shifts. A cubic curve moves each control point with its own end.
                    curve.Point1 += (startDelta + endDelta) / 2;
                    curve.Point2 = starts[next];
                    break;
                case BezierSegment curve:
                    curve.Point1 += startDelta;
                    curve.Point2 += endDelta;
                    curve.Point3 = starts[next];
                    break;
            }
            segments.Add(segment);
        }
        return new PathGeometry([new PathFigure(starts[0], segments, true)], _source.FillRule, _source.Transform);
    }

    private PathGeometry ReduceAffectedNodes(PathGeometry candidate, Point[] moved)
    {
        List<PhotoContourNodes.Edge> edges = PhotoContourNodes.ReadEdges(candidate.Figures[0]);
        var original = Enumerable.Range(0, edges.Count).ToList();
        Matrix pose = (candidate.Transform?.Value ?? Matrix.Identity) * _objectPose;
        int orientation = ClosedPolyline.Winding(_original.Select(point => new ContourVertex(point, 0)).ToArray());
        int removed = 0;
        for (int i = 0; i < edges.Count && edges.Count > 3 && removed < 128;)
        {
            int previous = (i + edges.Count - 1) % edges.Count;
            int next = (i + 1) % edges.Count;
            // Only the shared node between two straight edges that the brush touched may be
            // removed.
            if (_weights[original[i]] <= 1e-6 || edges[previous].Segment is not LineSegment || edges[i].Segment is not LineSegment) { i++; continue; }
            Point start = pose.Transform(edges[previous].Start);
            Vector direction = pose.Transform(edges[i].End) - start;
            if (direction.LengthSquared < 1e-16) { i++; continue; }
            bool allowed = true;
            // This checks every original node absorbed between previous and next. Each one must
            // stay within the reduction tolerance of the new chord after moving, lie within the
            // push limit before moving, and not sit on the inner side by more than the tolerance.
            for (int span = (original[next] - original[previous] + _original.Length) % _original.Length, source = 1; source < span; source++)
            {
                int index = (original[previous] + source) % _original.Length;
                double moving = Math.Clamp(((moved[index] - start) * direction) / direction.LengthSquared, 0, 1);
                double movedError = (moved[index] - (start + direction * moving)).Length;
                double natural = Math.Clamp(((_original[index] - start) * direction) / direction.LengthSquared, 0, 1);
                if (movedError <= _reductionTolerance &&
                    (_original[index] - (start + direction * natural)).Length <= _maximum + _tolerance &&
                    orientation * Vector.CrossProduct(direction, _original[index] - start) >= -_tolerance * direction.Length)
                    continue;
                allowed = false;
                break;
            }
            if (!allowed) { i++; continue; }
            edges[previous] = new(edges[previous].Start, edges[i].End, new LineSegment(edges[i].End, true));
            edges.RemoveAt(i);
            original.RemoveAt(i);
            if (++removed == 128) break;
            // After a removal at the end, scanning restarts at the first edge. The removed count
            // caps the pass at 128.
            if (i >= edges.Count) i = 0;
        }
        return removed == 0 ? candidate : new PathGeometry([new(edges[0].Start, edges.Select(edge => edge.Segment), true)], candidate.FillRule, candidate.Transform);
    }

    internal IEnumerable<Point> AffectedKnots(Geo current)
    {
        Point[] selected = _original.Where((_, i) => _weights[i] > 1e-6).ToArray();
        if (selected.Length == 0) yield break;
        var index = new ContourDistanceIndex(selected.Select(point => (point, point)).ToArray(), FillRule.Nonzero);
        foreach (Point point in PhotoContourNodes.Knots(current))
        {
            Point physical = _objectPose.Transform(point);
            // Only knots within push range of a brushed original node are reported, in physical
            // coordinates.
            if (Math.Abs(index.SignedDistance(physical)) <= _maximum + _tolerance) yield return physical;
        }
    }

    private Point[] Samples(PhotoContourNodes.Edge edge, Matrix pose)
    {
        // A straight edge is exact with its two end samples. Curves are approximated by 24 pieces.
        int count = edge.Segment is LineSegment ? 1 : 24;
        return Enumerable.Range(0, count + 1).Select(i => pose.Transform(PhotoContourNodes.At(edge, i / (double)count))).ToArray();
    }

    private bool Plausible(Point[] samples, Geo painted)
    {
        Rect rect = new(samples[0], samples[0]);
        foreach (Point point in samples) rect.Union(point);
        rect.Inflate(_tolerance, _tolerance);
        // This is a cheap bounds test that skips edges that cannot reach the stroke.
        return rect.IntersectsWith(painted.Bounds);
    }

    private bool Intersection(PhotoContourNodes.Edge a, PhotoContourNodes.Edge b, Point[] first, Point[] second, Matrix pose, Geo painted, out double atA, out double atB)
    {
        atA = atB = 0;
        for (int i = 0; i < first.Length - 1; i++)
        for (int j = 0; j < second.Length - 1; j++)
        {
            Vector direction = first[i + 1] - first[i], otherDirection = second[j + 1] - second[j];
            double denominator = Vector.CrossProduct(direction, otherDirection);
            if (Math.Abs(denominator) < 1e-12)
            {
                if (a.Segment is LineSegment && b.Segment is LineSegment && direction.LengthSquared >= 1e-16 &&
                    otherDirection.LengthSquared >= 1e-16 &&
                    Math.Abs(Vector.CrossProduct(second[j] - first[i], direction)) <= _tolerance / 20 * direction.Length)
                {
                    // For collinear straight pieces, the midpoint of their overlap on the first
                    // piece is used as the crossing.
                    double start = ((second[j] - first[i]) * direction) / direction.LengthSquared;
                    double end = ((second[j + 1] - first[i]) * direction) / direction.LengthSquared;
                    double low = Math.Max(0, Math.Min(start, end)), high = Math.Min(1, Math.Max(start, end));
                    if (high <= low) continue;
                    double middle = (low + high) / 2;
                    Point point = first[i] + direction * middle;
                    if (painted.FillContains(point))
                    {
                        atA = middle;
                        atB = Math.Clamp(((point - second[j]) * otherDirection) / otherDirection.LengthSquared, 0, 1);
                        return true;
                    }
                }
                continue;
            }
            Vector origin = second[j] - first[i];
            double ta = Vector.CrossProduct(origin, otherDirection) / denominator;
            double tb = Vector.CrossProduct(origin, direction) / denominator;
            if (ta < 0 || ta > 1 || tb < 0 || tb > 1) continue;
            double atFirst = (i + ta) / (first.Length - 1), atSecond = (j + tb) / (second.Length - 1);
            // Newton steps refine the sampled crossing on the true curves. A step that leaves the
            // edge, or has parallel tangents, gives up on this pair of pieces.
            for (int iteration = 0; iteration < 12; iteration++)
            {
                Point p = pose.Transform(PhotoContourNodes.At(a, atFirst));
                Vector difference = pose.Transform(PhotoContourNodes.At(b, atSecond)) - p;
                if (difference.Length <= _tolerance / 20)
                {
                    // A crossing outside the painted stroke is not repaired.
                    if (!painted.FillContains(p)) break;
                    atA = atFirst; atB = atSecond;
                    return true;
                }
                Vector deltaA = Tangent(a, atFirst, pose), deltaB = Tangent(b, atSecond, pose);
                double crossing = Vector.CrossProduct(deltaA, deltaB);
                if (Math.Abs(crossing) < 1e-12) break;
                atFirst += Vector.CrossProduct(difference, deltaB) / crossing;
                atSecond += Vector.CrossProduct(difference, deltaA) / crossing;
                if (atFirst < 0 || atFirst > 1 || atSecond < 0 || atSecond > 1) break;
            }
        }
        return false;
    }

    private Vector Tangent(PhotoContourNodes.Edge edge, double at, Matrix pose)
    {
        // This is a central difference clamped to the edge, so it becomes one-sided at 0 and 1.
        double start = Math.Max(0, at - 1e-5), end = Math.Min(1, at + 1e-5);
        return (pose.Transform(PhotoContourNodes.At(edge, end)) - pose.Transform(PhotoContourNodes.At(edge, start))) / (end - start);
    }

    private PathGeometry CombineAt(int start, double from, int end, double to, ref List<PhotoContourNodes.Edge> edges)
    {
        Point startPoint = PhotoContourNodes.At(edges[start], from);
        var segments = new List<PathSegment>();
        // Splits at the very end or start of an edge would leave zero-length pieces, so they are
        // skipped.
        if (from < .99999999) segments.Add(PhotoContourNodes.Split(edges[start], from, startPoint).Second);
        for (int i = (start + 1) % edges.Count; i != end; i = (i + 1) % edges.Count) segments.Add(edges[i].Segment.CloneCurrentValue());
        if (to > 1e-8) segments.Add(PhotoContourNodes.Split(edges[end], to, startPoint).First);
        return new PathGeometry([new(startPoint, segments, true)], _source.FillRule, _source.Transform);
    }

    private Geo Difference(Geo first, Geo second) => Geo.Combine(first, second, GeometryCombineMode.Exclude, null, _tolerance, ToleranceType.Absolute);
}
