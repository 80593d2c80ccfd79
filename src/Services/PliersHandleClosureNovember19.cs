using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class PliersHandleClosureNovember19
{
    internal const double MaximumAutomaticOpeningMm = 10;
    const double MaximumWrenchOpeningMm = 28, MaximumPliersOpeningMm = 15, FlattenToleranceMm = .08, MeasurementEpsilonMm = .0001,
        MinimumShaftNotchDepthMm = .16, HandleSetbackMm = 30;
    internal static PathGeometry Create(Geometry outline, double mmPerPixel, out PathGeometry handleRegion, bool concaveHandles = false)
    {
        handleRegion = null;
        if(!double.IsFinite(mmPerPixel) || mmPerPixel <= 0) return null;
        var contours = PhotoLayoutContours.Read(outline, FlattenToleranceMm / mmPerPixel, true);
        if(contours.Count != 1) return null;
        var contour = contours[0].Vertices;
        var winding = ClosedPolyline.Winding(contour);
        if(winding == 0) return null;
        if(winding < 0) contour.Reverse();
        var points = contour.Select(vertex => vertex.Position).ToArray();
        var hull = ConvexHull(points);
        if(hull.Length < 3) return null;
        var wideOpenings = WideOpeningEdges(points, mmPerPixel, hull);
        var mouths = new List<Mouth>();
        var handleCandidates = new List<HandleGap>();
        var handleRegions = new Dictionary<HandleGap, PathGeometry>();
        var jawCandidates = new List<Mouth>();
        var shaft = new Lazy<bool>(() => IsShaft(outline, FlattenToleranceMm / mmPerPixel));
        PathGeometry BiteGeometry(HandleGap handle, bool includeLocalNotches)
        {
            var selected = new List<Mouth>();
            // With concave handles no mouths are closed at all; only the handle gap is bridged.
            var related = handle == null || concaveHandles ? null : RelatedMouth(handle);
            foreach(var mouth in concaveHandles ? Enumerable.Empty<Mouth>() : mouths)
            {
                // The related mouth is skipped here and re-inserted at the front below, so it is
                // never added twice.
                if(related != null && mouth.First == related.First && mouth.Last == related.Last) continue;
                if(EdgesFrom(mouth.First, mouth.Last).Any(InHandle)) continue;
                selected.Add(mouth);
            }
            if(related != null && !EdgesFrom(related.First, related.Last).Any(InHandle)) selected.Insert(0, related);
            if(includeLocalNotches && !concaveHandles)
                AddLocalNotches(points, mmPerPixel, selected, NearJoint, CloseNotch, Blocked);
            if(selected.Count == 0 && handle == null) return null;
            var closed = Close(selected);
            if(closed != null) return closed;
            // If all openings together do not give a valid shape, openings are added greedily in
            // list order and each one that breaks validation is dropped. A related jaw mouth
            // inserted at index 0 is therefore tried first.
            var accepted = new List<Mouth>();
            // With a handle, closing the handle alone is the fallback; without one, an empty set
            // would just reproduce the outline, so the result stays null.
            var best = handle == null ? null : Close(accepted);
            foreach(var mouth in selected)
            {
                accepted.Add(mouth);
                var attempt = Close(accepted);
                if(attempt != null) best = attempt;
                else accepted.RemoveAt(accepted.Count - 1);
            }
            return best;
            bool NearJoint(int first, int last) => handle?.IsNearJoint(points[first], points[last], mmPerPixel) ?? false;
            bool Blocked(int edge) => wideOpenings[edge] || InHandle(edge);
            bool InHandle(int edge) => handle != null &&
                (edge - handle.FirstEdge + points.Length) % points.Length <= (handle.LastEdge - handle.FirstEdge + points.Length) % points.Length;
            PathGeometry Close(IReadOnlyList<Mouth> chosen)
            {
                var used = new HashSet<int>();
                var skipped = new HashSet<int>();
                var starts = new Dictionary<int, Mouth>();
                var ends = new Dictionary<int, Point>();
                foreach(var opening in chosen)
                {
                    // Two chosen openings may not share an edge or a start index; either case
                    // makes this combination unusable and the caller tries a smaller set.
                    if(EdgesFrom(opening.First, opening.Last).Any(edge => !used.Add(edge)) || !starts.TryAdd(opening.First, opening)) return null;
                    if(opening.End is Point endPoint && !ends.TryAdd(opening.Last, endPoint)) return null;
                    // Only the first edge of each opening keeps its start vertex; the vertices
                    // inside the opening are dropped so the chord or arc bridges the notch.
                    foreach(var edge in EdgesFrom(opening.First, opening.Last).Skip(1)) skipped.Add(edge);
                }
                var vertices = new List<ContourVertex>(points.Length);
                void Append(ContourVertex vertex)
                {
                    // Consecutive vertices closer than 0.01 pixels are merged, keeping the later
                    // one so its bulge wins; degenerate segments would otherwise fail validation.
                    if(vertices.Count > 0 && (vertices[^1].Position - vertex.Position).Length < .01) vertices[^1] = vertex;
                    else vertices.Add(vertex);
                }
                // The walk starts at the handle's first edge so a handle that wraps past index 0
                // is crossed in a single pass; with no handle it starts at 0.
                var index = handle?.FirstEdge ?? 0;
                var stop = index;
                do
                {
                    if(!skipped.Contains(index))
                    {
                        if(ends.TryGetValue(index, out var endPoint)) Append(new(endPoint, 0));
                        if(starts.TryGetValue(index, out var opening))
                        {
                            // An opening with an explicit Start keeps the original vertex first,
                            // so the outline runs to it before the bridge begins at the shifted
                            // point.
                            if(opening.Start.HasValue) Append(new(points[index], 0));
                            Append(new(opening.Start ?? points[index], opening.Bulge));
                        }
                        else Append(new(points[index], 0));
                    }
                    // When the walk reaches the handle's first edge it emits the gap chord (Start
                    // with the handle bulge, then End) and jumps to LastEdge, so the whole handle
                    // stretch of the outline is replaced by one arc.
                    if(handle != null && index == handle.FirstEdge)
                    {
                        Append(new(handle.Start, handle.Bulge));
                        Append(new(handle.End, 0));
                        index = handle.LastEdge;
                    }
                    index = (index + 1) % points.Length;
                } while(index != stop);
                var polyline = new ClosedPolyline(vertices);
                return polyline.Validate(out _) ? polyline.Geometry() : null;
            }
        }
        Mouth CloseNotch(int first, int last)
        {
            var start = points[first];
            var finish = points[last];
            var across = finish - start;
            var forward = across / across.Length;
            var beforeStart = -VectorAcross(first, -1, 1 / mmPerPixel);
            var afterEnd = VectorAcross(last, 1, 1 / mmPerPixel);
            if(beforeStart.LengthSquared > 0) beforeStart.Normalize();
            if(afterEnd.LengthSquared > 0) afterEnd.Normalize();
            // The sign of the cross product of the summed neighbouring directions against the
            // chord says which side the outline continues on. That decides whether the shortened
            // opening is measured from the finish or the start.
            var joinSpansMouth = Vector.CrossProduct(beforeStart + afterEnd, across) > FlattenToleranceMm / mmPerPixel;
            var crossing = first;
            var deepest = 0.0;
            // Finds the inner vertex that lies farthest to the left of the chord, which is the
            // bottom of the notch.
            for(var index = Next(first); index != last; index = Next(index))
            {
                var depth = Vector.CrossProduct(forward, points[index] - start);
                if(depth > deepest)
                {
                    crossing = index;
                    deepest = depth;
                }
            }
            // If no inner vertex lies left of the chord, the plain chord from first to last is
            // used.
            if(crossing == first) return new Mouth(first, last);
            var openingStart = joinSpansMouth ? finish : start;
            var openingEnd = joinSpansMouth ? start : finish;
            var nearest = (openingEnd - openingStart).LengthSquared;
            var mouthFirst = joinSpansMouth ? first : crossing;
            var mouthLast = joinSpansMouth ? crossing : last;
            var mouthCrossing = -1;
            for(var index = mouthFirst; index != mouthLast; index = Next(index))
            {
                var edge = points[Next(index)] - points[index];
                if(edge.LengthSquared <= 0) continue;
                var fraction = Math.Clamp(Vector.Multiply(openingStart - points[index], edge) / edge.LengthSquared, 0, 1);
                var point = points[index] + edge * fraction;
                var distance = (point - openingStart).LengthSquared;
                // Projections within 0.02 pixels of the opening point are ignored so the search
                // does not land on the point itself. Only projections nearer than the chord length
                // count.
                if(distance <= .02 * .02 || distance >= nearest) continue;
                nearest = distance;
                openingEnd = point;
                mouthCrossing = index;
            }
            if(mouthCrossing < 0) return new Mouth(first, last);
            var lastBefore = Next(mouthCrossing);
            if(joinSpansMouth)
            {
                // If the nearest point falls inside an edge rather than on a vertex, the mouth
                // carries it as an explicit Start or End; null means it is exactly the vertex.
                if(openingEnd != points[lastBefore]) return new Mouth(mouthCrossing, last, openingEnd == points[mouthCrossing] ? null : openingEnd);
                return new Mouth(lastBefore, last);
            }
            return openingEnd != points[mouthCrossing] ? new Mouth(first, lastBefore, End: openingEnd == points[lastBefore] ? null : openingEnd) : new Mouth(first, mouthCrossing);
        }
        Mouth OpenLipStart(int first, int last)
        {
            var bends = Bends(first, last, points[last] - points[first]);
            // A quarter of the summed outward lip bends gives the half-angle, and its tangent is
            // used as the arc bulge. The tangent is clamped between 0.08 and tan(22.5°), so the
            // arc spans at most 90°.
            var opening = (Math.Max(0, -bends.Start) + Math.Max(0, bends.End)) / 4;
            var angle = Math.Clamp(Math.Tan(opening), .08, .41421356237);
            return new Mouth(first, last, Bulge: angle);
        }
        Vector VectorAcross(int index, int sign, double distance)
        {
            var current = points[index];
            var origin = current;
            for(var offset = 1; offset < points.Length; offset++)
            {
                var next = points[(index + sign * offset + points.Length) % points.Length];
                var step = next - current;
                var length = step.Length;
                // Walks the outline in the given direction until the path length reaches distance
                // and returns the offset of that point along the last edge. If the whole ring is
                // shorter, it returns the last point reached.
                if(length >= distance) return current + step * (distance / length) - origin;
                distance -= length;
                current = next;
            }
            return current - origin;
        }
        IEnumerable<int> EdgesFrom(int first, int last)
        {
            for(var edge = first; edge != last; edge = (edge + 1) % points.Length) yield return edge;
        }
        Mouth RelatedMouth(HandleGap handle)
        {
            var across = handle.End - handle.Start;
            var span = across.Length;
            across /= span;
            var forward = new Vector(-across.Y, across.X);
            var center = handle.Start + (handle.End - handle.Start) / 2;
            return jawCandidates.Select(candidate =>
            {
                var edge = points[candidate.Last] - points[candidate.First];
                var offset = points[candidate.First] + edge / 2 - center;
                return (
                    Mouth: candidate,
                    SeparationNormal: Vector.Multiply(offset, forward),
                    Misalignment: Math.Abs(Vector.Multiply(offset, across)),
                    EdgeAlignment: Vector.Multiply(edge / edge.Length, across));
            }).Where(candidate =>
                candidate.SeparationNormal >= handle.JointDistance + 3 / mmPerPixel &&
                candidate.Misalignment <= Math.Max(1.5 * span, 20 / mmPerPixel) &&
                candidate.EdgeAlignment <= -.25)
                .OrderByDescending(candidate => candidate.SeparationNormal)
                .ThenBy(candidate => candidate.Misalignment)
                .Select(candidate => candidate.Mouth)
                .FirstOrDefault();
        }
        (double Start, double End) Bends(int index, int last, Vector chord)
        {
            var axis = chord / chord.Length;
            // The bend is sampled 10% of the chord length away, clamped to 0.8 to 3 mm; a 20 mm
            // chord gives 2 mm.
            var horizon = Math.Clamp(.1 * chord.Length * mmPerPixel, .8, 3) / mmPerPixel;
            var before = VectorAcross(index, -1, horizon);
            var after = VectorAcross(last, 1, horizon);
            var startBend = Vector.AngleBetween(axis, -before) * Math.PI / 180;
            var endBend = Vector.AngleBetween(axis, after) * Math.PI / 180;
            return (startBend, endBend);
        }
        int Next(int index) => (index + 1) % points.Length;
        for(var position = 0; position < hull.Length; position++)
        {
            var first = hull[position];
            var last = hull[(position + 1) % hull.Length];
            var count = (last - first + points.Length) % points.Length;
            // A hull step with fewer than two outline edges has no pocket. A step covering nearly
            // the whole ring is the outer side rather than a pocket.
            if(count < 2 || count > points.Length - 3) continue;
            var start = points[first];
            var edge = points[last] - start;
            var span = edge.Length;
            if(span <= .02) continue;
            var axis = edge / span;
            var inward = new Vector(-axis.Y, axis.X);
            // Local frame: X runs along the hull chord from start, and Y is the inward normal, so
            // pocket depth is positive Y.
            Point ToLocal(Point point) => new(Vector.Multiply(point - start, axis), Vector.Multiply(point - start, inward));
            Point Local(int offset) => ToLocal(points[(first + offset) % points.Length]);
            Point Map(double x, double y) => start + axis * x + inward * y;
            var pocket = Enumerable.Range(0, count + 1).Select(Local).ToArray();
            var depth = pocket.Max(point => point.Y);
            // A pocket deep enough for a handle gap (8 mm with concave handles, else 20 mm) is
            // tried as a handle first. If gaps are found, the pocket is not also tested as a jaw
            // or mouth.
            if(count >= 3 && span >= 3 && depth * mmPerPixel >= (concaveHandles ? 8 : 20))
            {
                var gaps = FindHandleGaps(points, pocket, first, ToLocal, span, depth, mmPerPixel, concaveHandles).ToArray();
                if(gaps.Length > 0)
                {
                    handleCandidates.AddRange(gaps);
                    var localPoints = points.Select(ToLocal).ToArray();
                    var cutterMargin = .01 / mmPerPixel;
                    var left = localPoints.Min(point => point.X) - cutterMargin;
                    var right = localPoints.Max(point => point.X) + cutterMargin;
                    var cutterTop = localPoints.Min(point => point.Y) - cutterMargin;
                    // The handle region is a rectangle over the whole outline width in this frame,
                    // extending 3 mm beyond the pocket bottom, frozen so every gap from this
                    // pocket shares it.
                    var cutterBottom = depth + 3 / mmPerPixel;
                    var cutter = new ClosedPolyline([
                        new(Map(left, cutterTop), 0), new(Map(right, cutterTop), 0),
                        new(Map(right, cutterBottom), 0), new(Map(left, cutterBottom), 0)]).Geometry();
                    cutter.Freeze();
                    foreach(var gap in gaps) handleRegions[gap] = cutter;
                    continue;
                }
            }
            var jawOpeningCrossings = Enumerable.Select(new[] { .2, .4, .6, .75 }, MouthCrossings).ToArray();
            var jawOpenings = jawOpeningCrossings.Where(section => section.Length == 2)
                .Select(section => section[1] - section[0]).Order().ToArray();
            if(span * mmPerPixel >= .5 && depth >= Math.Max(.35 / mmPerPixel, .14 * span) &&
                depth <= Math.Max(6 * span, 40 / mmPerPixel) &&
                pocket.All(point => point.X >= -.35 * span && point.X <= 1.35 * span) &&
                jawOpenings.Length >= 3 && jawOpenings[jawOpenings.Length / 2] * mmPerPixel < MaximumPliersOpeningMm)
                jawCandidates.Add(OpenLipStart(first, last));
            // Wrench mouths get an arc lip. Other openings under 10 mm are closed only when they
            // pass the shaft-notch test or the pliers and wrench shape tests.
            if(IsWrenchMouth()) mouths.Add(OpenLipStart(first, last));
            else if(span * mmPerPixel < MaximumAutomaticOpeningMm)
            {
                // A shallow notch on a shaft-like outline is closed directly; the notch must stay
                // inside the hull chord to within 0.08 mm.
                if(depth * mmPerPixel >= MinimumShaftNotchDepthMm && pocket.All(point => point.Y >= -.08 / mmPerPixel) && shaft.Value)
                {
                    mouths.Add(CloseNotch(first, last));
                    continue;
                }
                if(count < 3 || span < 3 || depth < .22 * span || depth > 4 * span ||
                    pocket.Any(point => point.X < -.45 * span || point.X > 1.45 * span)) continue;
                var sections = Enumerable.Select(new[] { .27, .43, .59 }, MouthCrossings).ToArray();
                if(sections.Any(section => section.Length != 2)) continue;
                var openings = sections.Select(section => section[1] - section[0]).Order().ToArray();
                var taper = (openings[2] - openings[0]) / span;
                var wideMouth = depth >= 2 && openings[1] >= .3 * span;
                var pliers = false;
                if(!wideMouth)
                {
                    var neckPoints = points.Select(ToLocal).ToArray();
                    var outlineExtent = neckPoints.Max(point => point.Y);
                    if(outlineExtent < depth + 1.3 * span) continue;
                    pliers = HasPliersHandles(neckPoints, depth, outlineExtent, span);
                    if(!pliers)
                    {
                        var centers = sections.Select(section => (section[0] + section[1]) / 2).ToArray();
                        var neckCrossings = Crossings(neckPoints, depth + .95 * span, true);
                        if(depth < .3 * span || depth > 1.15 * span || !pocket.All(point => point.X >= -.22 * span && point.X <= 1.22 * span) ||
                            openings[1] * mmPerPixel > MaximumWrenchOpeningMm + MeasurementEpsilonMm || openings[0] < .66 * span ||
                            openings[2] > 1.12 * span || taper > .16 ||
                            centers.Max() - centers.Min() > .15 * span || neckCrossings.Length != 2 ||
                            neckCrossings[1] - neckCrossings[0] > 1.25 * span) continue;
                    }
                }
                var (startBend, endBend) = Bends(first, last, edge);
                // Pliers and wide mouths tolerate 0.25 rad of lip bend, others 0.1; for pliers the
                // bend test is skipped entirely.
                var bendTolerance = pliers || wideMouth ? .25 : .1;
                if(!pliers)
                {
                    if(startBend > bendTolerance || endBend < -bendTolerance) continue;
                    if(Math.Abs(startBend + endBend) > (wideMouth ? 1.3 : .95)) continue;
                }

                var bite = CloseNotch(first, last);
                mouths.Add(bite);
                continue;
            }
            double[] MouthCrossings(double fraction) => Crossings(pocket, depth * fraction, false);
            bool IsWrenchMouth()
            {
                if(count >= 3 && span * mmPerPixel >= 1 && span * mmPerPixel <= 70 && depth >= .1 * span && depth <= 2.5 * span &&
                    TryAngledWrenchMouth(pocket, points.Select(ToLocal).ToArray(), span, mmPerPixel)) return true;
                // The limit 42.424… mm equals 28 / 0.66, the widest chord whose narrowest opening
                // could still pass the 0.66-span and 28 mm wrench checks below.
                if(count < 3 || span * mmPerPixel > 42.42424242424242 || depth < .22 * span || depth > 4 * span ||
                    pocket.Any(point => point.X < -.45 * span || point.X > 1.45 * span)) return false;
                var sections = Enumerable.Select(new[] { .27, .43, .59 }, MouthCrossings).ToArray();
                if(sections.Any(section => section.Length != 2)) return false;
                var openings = sections.Select(section => section[1] - section[0]).Order().ToArray();
                var shape = points.Select(ToLocal).ToArray();
                var outlineExtent = shape.Max(point => point.Y);
                if(outlineExtent < depth + 1.3 * span) return false;
                if(openings[1] * mmPerPixel < MaximumPliersOpeningMm && HasPliersHandles(shape, depth, outlineExtent, span)) return true;
                var centers = sections.Select(section => (section[0] + section[1]) / 2).ToArray();
                var neckCrossings = Crossings(shape, depth + .95 * span, true);
                return depth >= .3 * span && depth <= 1.15 * span && pocket.All(point => point.X >= -.22 * span && point.X <= 1.22 * span) &&
                    openings[1] * mmPerPixel <= MaximumWrenchOpeningMm + MeasurementEpsilonMm && openings[0] >= .66 * span &&
                    openings[2] <= 1.12 * span && (openings[2] - openings[0]) / span <= .16 &&
                    centers.Max() - centers.Min() <= .15 * span && neckCrossings.Length == 2 &&
                    neckCrossings[1] - neckCrossings[0] <= 1.25 * span;
            }
        }

        foreach(var handle in handleCandidates.OrderByDescending(candidate => candidate.Depth))
        {
            // The larger handle gaps are tried first; if adding local notches makes closing fail,
            // the same handle is retried without them.
            var withLocalNotches = BiteGeometry(handle, true) ?? BiteGeometry(handle, false);
            if(withLocalNotches == null) continue;
            // With concave handles the gap arc must bow inward (negative bulge) and the result
            // must lie within the original outline, or the next candidate is tried.
            if(concaveHandles &&
                (handle.Bulge >= -1e-7 || !ContourAreaContainment.Contains(withLocalNotches, outline, FlattenToleranceMm / mmPerPixel))) continue;
            handleRegion = handleRegions[handle];
            return withLocalNotches;
        }
        return null;
    }
    static bool TryAngledWrenchMouth(Point[] pocket, Point[] shape, double span, double mmPerPixel)
    {
        // The pocket is tested upright and rotated ±15°, ±30° and ±45°, so a wrench head set at an
        // angle is still recognised.
        foreach(var angle in new[] { 0.0, 15, -15, 30, -30, 45, -45 })
        {
            var transform = new RotateTransform(angle);
            var gap = pocket.Select(transform.Transform).ToArray();
            var lipY = Math.Max(gap[0].Y, gap[^1].Y);
            var bottom = gap.Max(point => point.Y);
            var depth = bottom - lipY;
            if(depth < .2 * span || depth > 1.8 * span) continue;
            var sections = new[] { .18, .3, .42, .54, .66 }
                .Select(at => CleanMouthCrossings(gap, lipY + at * depth, .2 / mmPerPixel))
                .Where(section => section.Length == 2).ToArray();
            if(sections.Length < 4) continue;
            var openingWidths = sections.Select(section => section[1] - section[0]).Order().ToArray();
            var width = openingWidths[openingWidths.Length / 2];
            if(width * mmPerPixel is < 1 or > MaximumWrenchOpeningMm + MeasurementEpsilonMm || width < .4 * span || width > 1.2 * span) continue;
            if(openingWidths[^1] - openingWidths[0] > .18 * width) continue;
            var mids = sections.Select(section => (section[0] + section[1]) / 2).ToArray();
            if(mids.Max() - mids.Min() > .16 * width) continue;
            var body = shape.Select(transform.Transform).ToArray();
            var reach = body.Max(point => point.Y);
            if(reach >= bottom + 1.5 * width && !HasPliersHandles(body, bottom, reach, span) &&
                new[] { .75, 1.1, 1.45 }.Select(at => Crossings(body, bottom + at * width, true)).Count(crossings =>
                    crossings.Length == 2 && crossings[1] - crossings[0] >= .15 * width &&
                    crossings[1] - crossings[0] <= 1.35 * width &&
                    Math.Abs((crossings[0] + crossings[1]) / 2 - mids.Average()) <= 1.5 * width) >= 2) return true;
        }
        return false;
    }
    static double[] CleanMouthCrossings(Point[] pocket, double station, double tolerance)
    {
        var crossings = Crossings(pocket, station, false).ToList();
        while(crossings.Count > 2)
        {
            // Crossing pairs closer than the tolerance (0.2 mm) come from small wiggles; the
            // closest pair is removed repeatedly until only the two real walls remain or no pair
            // is that close.
            var index = Enumerable.Range(0, crossings.Count - 1).MinBy(index => crossings[index + 1] - crossings[index]);
            if(crossings[index + 1] - crossings[index] > tolerance) break;
            crossings.RemoveRange(index, 2);
        }
        return crossings.ToArray();
    }
    static void AddLocalNotches(Point[] points, double mmPerPixel, List<Mouth> mouths,
        Func<int, int, bool> nearJoint, Func<int, int, Mouth> closeNotch, Func<int, bool> blocked)
    {
        var count = points.Length;
        var occupied = Enumerable.Range(0, count).Select(blocked).ToArray();
        void CloseSerrations(int first, int last)
        {
            for(var index = first; index != last; index = (index + 1) % count) occupied[index] = true;
        }
        foreach(var mouth in mouths) CloseSerrations(mouth.First, mouth.Last);
        var sample = .45 / mmPerPixel;
        Point PointAlongEdge(int at, int direction, double factor = 1)
        {
            var remaining = sample * factor;
            var point = points[at];
            for(var step = 1; step < count; step++)
            {
                var next = points[(at + direction * step + count) % count];
                var move = next - point;
                var length = move.Length;
                if(length >= remaining) return point + move * (remaining / length);
                remaining -= length;
                point = next;
            }
            return point;
        }
        var incoming = new Vector[count];
        var outgoing = new Vector[count];
        var turns = new double[count];
        for(var index = 0; index < count; index++)
        {
            incoming[index] = points[index] - PointAlongEdge(index, -1);
            outgoing[index] = PointAlongEdge(index, 1) - points[index];
            var immediateTurn = Vector.AngleBetween(incoming[index], outgoing[index]);
            var sectionTurn = Vector.AngleBetween(points[index] - PointAlongEdge(index, -1, 2), PointAlongEdge(index, 1, 2) - points[index]);
            // The larger of the turn over one sample (0.45 mm) and over two samples is kept, so
            // both sharp corners and rounded ones are caught. The sign follows WPF angles,
            // positive for one turning direction.
            turns[index] = Math.Abs(immediateTurn) >= Math.Abs(sectionTurn) ? immediateTurn : sectionTurn;
        }
        var candidates = new List<(int First, int Last, double Span, double Turn, double Depth)>();
        for(var start = 0; start < count; start++)
        {
            if(turns[start] < 3) continue;
            var spanMm = 0.0;
            var previous = start;
            for(var offset = 1; offset < count - 2; offset++)
            {
                var end = (start + offset) % count;
                spanMm += (points[end] - points[previous]).Length * mmPerPixel;
                // The scan stops at an occupied edge or once the path length reaches 40 mm.
                if(occupied[previous] || spanMm >= 40) break;
                previous = end;
                if(offset < 2 || turns[end] < 3) continue;
                var move = points[end] - points[start];
                var span = move.Length;
                var spanMillimeters = span * mmPerPixel;
                if(spanMillimeters < .12 || spanMillimeters >= MaximumAutomaticOpeningMm) continue;
                var startTurn = Math.Abs(Vector.AngleBetween(incoming[start], move));
                var endTurn = Math.Abs(Vector.AngleBetween(move, outgoing[end]));
                var opposedJoint = nearJoint(start, end);
                var maximumTurn = opposedJoint ? 27.0 : 15.0;
                // Notches whose ends turn at least 16° and whose chord differs from the
                // neighbouring edges by no more than 15° (27° near a handle joint) count as local
                // notches. Other candidates need a hinge return, an inner turn of -20° or less.
                var isLocalNotch = turns[start] >= 16 && turns[end] >= 16 && Math.Max(startTurn, endTurn) <= maximumTurn;
                var alignedStartTurn = Vector.AngleBetween(move, outgoing[start]);
                var alignedEndTurn = Vector.AngleBetween(incoming[end], move);
                var isAlignedNotch = alignedStartTurn >= 18 && alignedEndTurn >= 18;
                if(!isLocalNotch)
                {
                    if(Math.Min(startTurn, endTurn) > maximumTurn) continue;
                    if(Math.Max(startTurn, endTurn) > (opposedJoint ? 65 : 52) ||
                        alignedStartTurn < 10 || alignedEndTurn < 10) continue;
                }
                var axis = move / span;
                var measurementTolerance = FlattenToleranceMm / mmPerPixel;
                var alignmentTolerance = isAlignedNotch ? Math.Min(.65 * span, 3 / mmPerPixel) : 0;
                var depth = 0.0;
                var isolated = true;
                var hasHingeReturn = false;
                for(var inner = 1; inner < offset; inner++)
                {
                    var vector = points[(start + inner) % count] - points[start];
                    var along = Vector.Multiply(axis, vector);
                    var across = Vector.CrossProduct(axis, vector);
                    // Every inner vertex must stay on the notch side of the chord and within its
                    // length, allowing the flatten tolerance plus extra slack for aligned notches.
                    if(across < -measurementTolerance || along < -measurementTolerance - alignmentTolerance ||
                        along > span + measurementTolerance + alignmentTolerance) { isolated = false; break; }
                    depth = Math.Max(depth, across);
                    hasHingeReturn |= turns[(start + inner) % count] <= -20;
                }
                if(!isolated || depth * mmPerPixel < MinimumShaftNotchDepthMm) continue;
                if(!isLocalNotch && (!hasHingeReturn || depth < .06 * span)) continue;
                candidates.Add((start, end, span, startTurn + endTurn, depth));
            }
        }

        // Narrow, gently turning candidates are taken first, and any candidate that overlaps an
        // already closed range is skipped.
        foreach(var candidate in candidates.OrderBy(candidate => candidate.Span).ThenBy(candidate => candidate.Turn))
        {
            var first = candidate.First;
            var last = candidate.Last;
            var edges = (last - first + count) % count;
            if(Enumerable.Range(0, edges).Any(offset => occupied[(first + offset) % count])) continue;
            mouths.Add(closeNotch(first, last));
            CloseSerrations(first, last);
        }
    }
    static bool IsShaft(Geometry outline, double tolerance)
    {
        var angle = OrientedBounds.FindAngle(outline, tolerance, false);
        var corners = OrientedBounds.GetCorners(outline, angle);
        var horizontal = corners[1] - corners[0];
        var vertical = corners[2] - corners[0];
        var length = horizontal.LengthSquared >= vertical.LengthSquared ? horizontal : vertical;
        var width = Math.Min(horizontal.Length, vertical.Length);
        var boundsLength = length.Length;
        // A shaft is an outline whose oriented box is at least 1.8 times as long as wide and which
        // fills at least 76% of that box.
        return width > 0 && boundsLength >= 1.8 * width && outline.GetArea(tolerance, ToleranceType.Absolute) >= .76 * boundsLength * width;
    }
    static IEnumerable<HandleGap> FindHandleGaps(Point[] outline, Point[] pocket, int first, Func<Point, Point> local,
        double span, double depth, double mmPerPixel, bool concaveHandles)
    {
        if(depth < .38 * span) yield break;
        var shape = outline.Select(local).ToArray();
        if(concaveHandles && !IsCentralHandleGap(shape, pocket, depth, mmPerPixel)) yield break;
        var headLength = shape.Max(point => point.Y) - depth;
        if(headLength < 6 / mmPerPixel) yield break;
        if(headLength > 1.55 * depth) yield break;
        var jointWidths = Enumerable.Select(new[] { .12, .25, .4 }, fraction => Crossings(shape, depth + fraction * headLength, true))
            .Where(section => section.Length == 2).Select(section => section[1] - section[0]).ToArray();
        if(jointWidths.Length == 0) yield break;
        // The gap is sought 30 mm into the pocket, or 4 mm short of its bottom if shallower, then
        // at offsets of up to 14 mm around that point.
        var target = Math.Min(HandleSetbackMm / mmPerPixel, depth - 4 / mmPerPixel);
        var stations = new[] { 0.0, -2.0, 2.0, -4.0, 4.0, -7.0, 7.0, -10.0, -14.0 }.Select(offset => target + offset / mmPerPixel);
        var minimumStation = concaveHandles ? Math.Min(8, depth * mmPerPixel / 3) / mmPerPixel : 8 / mmPerPixel;
        var maximumStation = depth - 2.5 / mmPerPixel;
        if(concaveHandles && maximumStation > minimumStation) stations = stations.Concat(
            Enumerable.Range(0, 13).Select(index => minimumStation + (maximumStation - minimumStation) * index / 12));
        foreach(var station in stations.Distinct())
        {
            if(station < minimumStation || station > maximumStation) continue;
            var gap = Crossings(pocket, station, false);
            if(gap.Length != 2) continue;
            var crossings = Crossings(shape, station, true);
            var index = Array.FindIndex(crossings, value => Math.Abs(value - gap[0]) <= .05);
            // Pocket walls must match interior crossings of the full outline within 0.05 pixels.
            // The left wall must be at an odd index, so there is solid joint material on both
            // sides.
            if(index < 1 || index + 2 >= crossings.Length || index % 2 == 0 || Math.Abs(crossings[index + 1] - gap[1]) > .05) continue;
            var opening = gap[1] - gap[0];
            if(opening * mmPerPixel < 1) continue;
            var jointLengths = Math.Min(crossings[index] - crossings[index - 1], crossings[index + 2] - crossings[index + 1]);
            if(jointLengths * mmPerPixel < 1.5) continue;
            var jointSpan = crossings[index + 2] - crossings[index - 1];
            // Rejects a station where the joint section is more than 1.55 times wider than the
            // material around the gap.
            if(jointWidths.Min() > jointSpan * 1.55) continue;
            var pocketEdges = new List<(int Edge, Point Point, double Direction)>(2);
            for(var edge = 0; edge + 1 < pocket.Length; edge++)
            {
                var start = pocket[edge];
                var end = pocket[edge + 1];
                if((start.Y > station) == (end.Y > station)) continue;
                var outlineEdge = (first + edge) % outline.Length;
                var along = (station - start.Y) / (end.Y - start.Y);
                pocketEdges.Add((outlineEdge, outline[outlineEdge] + (outline[(outlineEdge + 1) % outline.Length] - outline[outlineEdge]) * along,
                    Math.Atan2(end.Y - start.Y, end.X - start.X)));
            }
            // Requires one wall rising and one falling in the local frame, which means the pocket
            // narrows toward its bottom.
            if(pocketEdges.Count != 2 || pocketEdges[0].Direction <= 0 || pocketEdges[1].Direction >= 0) continue;
            var bulge = Math.Clamp((pocketEdges[0].Direction - pocketEdges[1].Direction) / 2, .35, Math.PI / 2);
            // The recess bulge is the smaller of tan(half the mean wall angle) and 1.6 times the
            // remaining depth over the opening. It is negated so the arc bows toward the pocket
            // bottom.
            var recess = -Math.Min(Math.Tan(bulge / 2), 1.6 * (depth - station) / opening);
            yield return new HandleGap(pocketEdges[0].Edge, pocketEdges[1].Edge, pocketEdges[0].Point, pocketEdges[1].Point,
                recess, depth, depth - station);
        }
    }
    static bool IsCentralHandleGap(Point[] shape, Point[] pocket, double depth, double mmPerPixel)
    {
        var width = shape.Max(point => point.X) - shape.Min(point => point.X);
        if(shape.Max(point => point.Y) - shape.Min(point => point.Y) < 1.1 * width) return false;
        foreach(var fraction in new[] { .2, .4, .6, .8 })
        {
            var station = depth * fraction;
            var gap = Crossings(pocket, station, false);
            var outer = Crossings(shape, station, true);
            if(gap.Length != 2 || outer.Length != 4 || Math.Abs(gap[0] - outer[1]) > FlattenToleranceMm / mmPerPixel ||
                Math.Abs(gap[1] - outer[2]) > FlattenToleranceMm / mmPerPixel) return false;
            var left = outer[1] - outer[0];
            var right = outer[3] - outer[2];
            // Each side arm must be at least 1.5 mm thick, and neither may be more than four times
            // the other.
            if(Math.Min(left, right) * mmPerPixel < 1.5 || Math.Max(left, right) > 4 * Math.Min(left, right)) return false;
            var center = (gap[0] + gap[1]) / 2;
            var outerWidth = outer[3] - outer[0];
            if(center < outer[0] + .2 * outerWidth || center > outer[3] - .2 * outerWidth) return false;
        }
        return true;
    }
    static bool HasPliersHandles(Point[] shape, double depth, double reach, double span)
    {
        if(depth >= .52 * reach) return false;
        var body = reach - depth;
        // Pliers need a single solid section near the joint and two separated handles (four
        // crossings) at two or more of the farther stations.
        if(!new[] { .08, .17, .27 }.Any(at => Crossings(shape, depth + at * body, true).Length == 2)) return false;
        return new[] { .54, .67, .79, .88 }.Count(at =>
        {
            var crossings = Crossings(shape, depth + at * body, true);
            return crossings.Length == 4 && crossings[2] - crossings[1] > .12 * span &&
                Math.Min(crossings[1] - crossings[0], crossings[3] - crossings[2]) > .2 * span;
        }) >= 2;
    }
    static double[] Crossings(IReadOnlyList<Point> points, double y, bool closed)
    {
        var values = new List<double>();
        var count = closed ? points.Count : points.Count - 1;
        for(var index = 0; index < count; index++)
        {
            var start = points[index];
            var end = points[(index + 1) % points.Count];
            // A crossing is counted when an edge straddles y under the strict test, so an edge
            // that ends exactly on y is counted once. The results are sorted by X.
            if((start.Y > y) != (end.Y > y)) values.Add(start.X + (end.X - start.X) * ((y - start.Y) / (end.Y - start.Y)));
        }
        return values.Order().ToArray();
    }
    internal static bool[] WideOpeningEdges(Point[] points, double mmPerPixel, int[] hull = null)
    {
        var wide = new bool[points.Length];
        if(points.Length < 3) return wide;
        var boundary = (hull ?? ConvexHull(points)).Distinct().Order().ToArray();
        for(var position = 0; position < boundary.Length; position++)
        {
            var first = boundary[position];
            var last = boundary[(position + 1) % boundary.Length];
            var count = (last - first + points.Length) % points.Length;
            if(count < 2) continue;
            var edge = points[last] - points[first];
            var width = edge.Length;
            // Only hull steps wider than 10 mm with a recess of at least 0.16 mm are marked, and
            // every edge they span is blocked from local notching.
            if(width * mmPerPixel <= MaximumAutomaticOpeningMm + MeasurementEpsilonMm) continue;
            var direction = edge / width;
            if(!Enumerable.Range(1, count - 1).Any(offset =>
                Math.Abs(Vector.CrossProduct(direction, points[(first + offset) % points.Length] - points[first])) * mmPerPixel >= MinimumShaftNotchDepthMm)) continue;
            for(var offset = 0; offset < count; offset++) wide[(first + offset) % points.Length] = true;
        }
        return wide;
    }
    internal static int[] ConvexHull(Point[] points)
    {
        var order = Enumerable.Range(0, points.Length).OrderBy(index => points[index].X).ThenBy(index => points[index].Y).ToArray();
        List<int> Chain(IEnumerable<int> sequence)
        {
            var result = new List<int>();
            foreach(var index in sequence)
            {
                while(result.Count >= 2 && Vector.CrossProduct(points[result[^1]] - points[result[^2]],
                    points[index] - points[result[^1]]) < -.002 * (points[index] - points[result[^2]]).Length) result.RemoveAt(result.Count - 1);
                result.Add(index);
            }
            return result;
        }
        // Andrew's monotone chain over indices sorted by X then Y; each chain drops its last index
        // because it starts the other chain. Turns only slightly clockwise (cross product above
        // -0.002 times the span) are kept, so nearly collinear outline points stay on the hull.
        return Chain(order).SkipLast(1).Concat(Chain(Enumerable.Reverse(order)).SkipLast(1)).ToArray();
    }
    sealed record HandleGap(int FirstEdge, int LastEdge, Point Start, Point End, double Bulge, double Depth, double JointDistance)
    {
        internal bool IsNearJoint(Point first, Point last, double mmPerPixel)
        {
            var staticEdge = End - Start;
            var remote = first + (last - first) / 2 - Start;
            var separation = Vector.CrossProduct(staticEdge / staticEdge.Length, remote);
            // A chord counts as near the joint when its midpoint lies from 8 mm outside the gap
            // chord to 3 mm past the joint distance.
            return separation >= -8 / mmPerPixel && separation <= JointDistance + 3 / mmPerPixel;
        }
    }
    sealed record Mouth(int First, int Last, Point? Start = null, Point? End = null, double Bulge = 0);
}
