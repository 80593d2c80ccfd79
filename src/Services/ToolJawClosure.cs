using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class ToolJawClosure
{
    internal const double MaximumAutomaticOpeningMm = 10.0;
    private const double MaximumWrenchOpeningMm = 28.0;
    private const double MaximumPliersOpeningMm = 15.0;
    private const double FlattenToleranceMm = 0.08;
    private const double MeasurementEpsilonMm = 0.0001;
    private const double MinimumShaftNotchDepthMm = 0.04;

    /// <summary>
    /// Closes wrench and pliers mouths only, with no small notches. The result is merged back into
    /// the outline.
    /// </summary>
    internal static PathGeometry? CloseToolMouths(Geometry outline, double mmPerPixel)
    {
        if (!double.IsFinite(mmPerPixel) || mmPerPixel <= 0) return null;
        var closed = CreateOtherOpenings(outline, mmPerPixel, false, true, true, true);
        return PreserveMouthSource(outline, closed, mmPerPixel);
    }

    /// <summary>
    /// Like CloseToolMouths, except that pliers-head bulges are not capped to a 0.5 mm sag.
    /// </summary>
    internal static PathGeometry? CloseConvexMouths(Geometry outline, double mmPerPixel)
    {
        if (!double.IsFinite(mmPerPixel) || mmPerPixel <= 0) return null;
        var closed = CreateOtherOpenings(outline, mmPerPixel, false, true, true, false);
        return PreserveMouthSource(outline, closed, mmPerPixel);
    }

    private static PathGeometry? CreateOtherOpenings(
        Geometry outline, double mmPerPixel, bool pliersOnly = false,
        bool toolMouthsOnly = false, bool includeWrenchMouths = true, bool limitAutomaticBulge = true)
    {
        if (!double.IsFinite(mmPerPixel) || mmPerPixel <= 0) return null;
        // The 0.08 mm flatten tolerance is converted to pixels. For example, at 0.1 mm per pixel
        // it is 0.8 px.
        var tolerance = FlattenToleranceMm / mmPerPixel;
        var polylines = PhotoLayoutContours.Read(outline, tolerance, true);
        // Only an outline that reads as exactly one closed contour is processed.
        if (polylines.Count != 1) return null;
        var vertices = polylines[0].Vertices;
        var winding = ClosedPolyline.Winding(vertices);
        if (winding == 0) return null;
        // The outline is reversed to the positive winding so that the left normal of every hull
        // chord points into the tool.
        if (winding < 0) vertices.Reverse();
        var points = vertices.Select(vertex => vertex.Position).ToArray();
        var hull = ConvexHull(points);
        if (hull.Length < 3) return null;
        var angle = OrientedBounds.FindAngle(outline, tolerance, true);
        var rotate = new RotateTransform(-angle);
        var aligned = points.Select(rotate.Transform).ToArray();
        var bounds = Rect.Empty;
        foreach (var point in aligned) bounds.Union(point);
        var horizontal = bounds.Width >= bounds.Height;
        var bodyLength = horizontal ? bounds.Width : bounds.Height;
        var bodyWidth = horizontal ? bounds.Height : bounds.Width;
        var beginning = horizontal ? bounds.Left : bounds.Top;
        // Mouth detection is only allowed on squat tools, or on long tools where both chord ends
        // lie within the outer quarters of the length. This keeps gaps along the middle of a long
        // body from being taken as jaws.
        bool ShouldLimitAutomaticBulge(int first, int last)
        {
            if (bodyLength <= 1.5 * bodyWidth) return true;
            var firstDistance = (horizontal ? aligned[first].X : aligned[first].Y) - beginning;
            var lastDistance = (horizontal ? aligned[last].X : aligned[last].Y) - beginning;
            return Math.Max(firstDistance, lastDistance) <= .25 * bodyLength || Math.Min(firstDistance, lastDistance) >= .75 * bodyLength;
        }
        var hullBoundary = pliersOnly ? Array.Empty<bool>() : WideOpeningEdges(points, mmPerPixel, hull);
        var mouths = new List<Mouth>();

        Vector localDirection(int index, int sign, double distance)
        {
            var start = points[index]; var at = start;
            for (var i = 1; i < points.Length; i++)
            {
                var neighbor = points[(index + sign * i + points.Length) % points.Length];
                var segment = neighbor - at; var length = segment.Length;
                if (length >= distance) return (at + segment * (distance / length)) - start;
                distance -= length; at = neighbor;
            }
            return at - start;
        }

        (double left, double right) EndAngles(int first, int last, Vector chord)
        {
            var direction = chord / chord.Length;
            // Tangents are sampled over 10% of the chord, clamped to the range 0.8 to 3 mm. For
            // example, a 20 mm chord gives a 2 mm reach.
            var reach = Math.Clamp(.1 * chord.Length * mmPerPixel, .8, 3) / mmPerPixel;
            var back = localDirection(first, -1, reach);
            var forward = localDirection(last, 1, reach);
            return (Vector.AngleBetween(direction, -back) * Math.PI / 180, Vector.AngleBetween(direction, forward) * Math.PI / 180);
        }

        bool IsFlatPoint(Point point) => point.Y >= -.08 / mmPerPixel;

        Mouth BulgedMouth(int first, int last, bool pliersHead)
        {
            var (left, right) = EndAngles(first, last, points[last] - points[first]);
            // The bulge is the tangent of a quarter of the summed outward end angles, clamped
            // between 0.08 and tan(22.5°), which is about a 90 degree arc.
            var bulge = Math.Clamp(Math.Tan((Math.Max(0, -left) + Math.Max(0, right)) / 4), .08, 0.41421356237);
            if (limitAutomaticBulge && pliersHead)
                bulge = Math.Min(bulge, .5 / ((points[last] - points[first]).Length * mmPerPixel));
            return new Mouth(first, last, null, null, bulge);
        }

        // The outline must continue outward from both ends in nearly the same direction, with a
        // cosine of 0.8 or more, at reaches of 0.8, 1.6 and 3 mm. The chord must also run along
        // that direction within a sideways tolerance, so closing the gap continues the outline
        // instead of cutting across the tool.
        bool CanCloseMouth(int first, int last)
        {
            var chord = points[last] - points[first];
            if (chord.LengthSquared < .000000000001) return false;
            foreach (var reachMm in new[] { .8, 1.6, 3.0 })
            {
                var back = -localDirection(first, -1, reachMm / mmPerPixel);
                var forward = localDirection(last, 1, reachMm / mmPerPixel);
                if (back.LengthSquared < .000000000001 || forward.LengthSquared < .000000000001) return false;
                back.Normalize(); forward.Normalize();
                if (Vector.Multiply(back, forward) < .8) return false;
                var outwardBisector = back + forward; outwardBisector.Normalize();
                if (Vector.Multiply(chord, outwardBisector) <= 0 ||
                    Math.Abs(Vector.CrossProduct(outwardBisector, chord)) > Math.Max(.25 / mmPerPixel, FlattenToleranceMm * chord.Length)) return false;
            }
            return true;
        }

        IEnumerable<int> Edges(int first, int last)
        {
            for (var edge = first; edge != last; edge = (edge + 1) % points.Length) yield return edge;
        }

        // Returns null when two mouths share an edge or a start vertex, or when the rebuilt
        // polyline fails validation.
        PathGeometry? Build(IReadOnlyList<Mouth> selected)
        {
            var used = new HashSet<int>();
            var skipped = new HashSet<int>();
            var byFirst = new Dictionary<int, Mouth>();
            var ends = new Dictionary<int, Point>();
            foreach (var mouth in selected)
            {
                if (Edges(mouth.First, mouth.Last).Any(edge => !used.Add(edge)) || !byFirst.TryAdd(mouth.First, mouth)) return null;
                if (mouth.End is { } mouthEnd && !ends.TryAdd(mouth.Last, mouthEnd)) return null;
                // The first vertex of each mouth stays as the chord start, and the interior
                // vertices of the mouth are dropped.
                foreach (var edge in Edges(mouth.First, mouth.Last).Skip(1)) skipped.Add(edge);
            }
            var result = new List<ContourVertex>(points.Length);
            void Append(ContourVertex vertex)
            {
                // A vertex within 0.01 px of the previous one replaces it, so the later bulge wins
                // and no zero-length segment is added.
                if (result.Count > 0 && (result[^1].Position - vertex.Position).Length < .01) { result[^1] = vertex; return; }
                result.Add(vertex);
            }
            var index = 0;
            do
            {
                if (!skipped.Contains(index))
                {
                    if (ends.TryGetValue(index, out var end)) Append(new ContourVertex(end, 0));
                    if (byFirst.TryGetValue(index, out var closure))
                    {
                        if (closure.Start.HasValue) Append(new ContourVertex(points[index], 0));
                        Append(new ContourVertex(closure.Start ?? points[index], closure.Bulge));
                    }
                    else Append(new ContourVertex(points[index], 0));
                }
                index = (index + 1) % points.Length;
            } while (index != 0);
            var polyline = new ClosedPolyline(result);
            return polyline.Validate(out _) ? polyline.Geometry() : null;
        }

        // All mouths are tried together first. If that fails, mouths are added greedily in list
        // order, and any mouth that breaks the build is skipped.
        PathGeometry? Close(bool includeLocalNotches)
        {
            var selected = new List<Mouth>(mouths);
            if (includeLocalNotches && !pliersOnly && !toolMouthsOnly)
                AddLocalNotches(points, mmPerPixel, selected, StraightMouth, CanCloseMouth);
            if (selected.Count == 0) return null;
            var all = Build(selected);
            if (all is not null) return all;
            var accepted = new List<Mouth>();
            PathGeometry? best = null;
            foreach (var mouth in selected)
            {
                accepted.Add(mouth);
                var geometry = Build(accepted);
                if (geometry is not null) best = geometry;
                else accepted.RemoveAt(accepted.Count - 1);
            }
            return best;
        }

        for (var hullIndex = 0; hullIndex < hull.Length; hullIndex++)
        {
            var first = hull[hullIndex];
            var last = hull[(hullIndex + 1) % hull.Length];
            var count = (last - first + points.Length) % points.Length;
            // Needs at least one vertex inside the gap and at least three vertices left outside
            // it.
            if (count < 2 || count > points.Length - 3) continue;
            var start = points[first];
            var chord = points[last] - start;
            var span = chord.Length;
            var spanMm = span * mmPerPixel;
            if (span <= .02) continue;
            var axis = chord / span;
            var inward = new Vector(-axis.Y, axis.X);
            // Local frame: X runs along the chord, and Y runs inward, away from the hull, because
            // the outline is counter-clockwise.
            Point Local(Point point) => new(Vector.Multiply(point - start, axis), Vector.Multiply(point - start, inward));
            var pocket = Enumerable.Range(0, count + 1).Select(offset => Local(points[(first + offset) % points.Length])).ToArray();
            var depth = pocket.Max(point => point.Y);

            bool IsToolMouth()
            {
                if (!ShouldLimitAutomaticBulge(first, last)) return false;
                var toolShape = points.Select(Local).ToArray();
                if (count >= 3 && TryPliersHead(pocket, toolShape, span, mmPerPixel)) return true;
                if (count >= 3 && spanMm >= 1 && spanMm <= 70 && depth >= .1 * span && depth <= 2.5 * span &&
                    TryAngledWrenchMouth(pocket, toolShape, span, mmPerPixel)) return true;
                // 42.42 mm is the span limit used for the fallback wrench test.
                if (count < 3 || spanMm > 42.42424242424242 || depth < .22 * span || depth > 4.0 * span ||
                    pocket.Any(point => point.X < -.45 * span || point.X > 1.45 * span)) return false;
                var toolSections = new[] { .27, .43, .59 }.Select(fraction => Crossings(pocket, depth * fraction, false)).ToArray();
                if (toolSections.Any(section => section.Length != 2)) return false;
                var toolWidths = toolSections.Select(section => section[1] - section[0]).Order().ToArray();
                var toolReach = toolShape.Max(point => point.Y);
                if (toolReach < depth + 1.3 * span) return false;
                if (HasPliersHandles(toolShape, depth, toolReach, span)) return TryPliersHead(pocket, toolShape, span, mmPerPixel);
                var toolMids = toolSections.Select(section => (section[0] + section[1]) / 2).ToArray();
                var toolCenterLine = Crossings(toolShape, depth + .95 * span, true);
                return depth >= .3 * span && depth <= 1.15 * span &&
                    pocket.All(point => point.X >= -.22 * span && point.X <= 1.22 * span) &&
                    toolWidths[1] * mmPerPixel <= MaximumWrenchOpeningMm + MeasurementEpsilonMm && toolWidths[0] >= .66 * span &&
                    toolWidths[2] <= 1.12 * span &&
                    (toolWidths[2] - toolWidths[0]) / span <= .16 &&
                    toolMids.Max() - toolMids.Min() <= .15 * span &&
                    toolCenterLine.Length == 2 && toolCenterLine[1] - toolCenterLine[0] <= 1.25 * span;
            }

            if (pliersOnly)
            {
                if (count >= 3 && TryPliersHead(pocket, points.Select(Local).ToArray(), span, mmPerPixel))
                    mouths.Add(BulgedMouth(first, last, true));
                continue;
            }
            if (IsToolMouth())
            {
                var pliersHead = TryPliersHead(pocket, points.Select(Local).ToArray(), span, mmPerPixel);
                if (includeWrenchMouths || pliersHead) mouths.Add(BulgedMouth(first, last, pliersHead));
                else
                    for (var offset = 0; offset < count; offset++) hullBoundary[(first + offset) % points.Length] = true;
                continue;
            }
            // Closing of non-tool gaps stops at 10 mm or more.
            if (toolMouthsOnly || spanMm >= MaximumAutomaticOpeningMm) continue;
            if (depth * mmPerPixel >= MinimumShaftNotchDepthMm && pocket.All(IsFlatPoint))
            {
                if (CanCloseMouth(first, last)) mouths.Add(StraightMouth(first, last));
                continue;
            }
            if (count < 3 || span < 3 || depth < .22 * span || depth > 4.0 * span ||
                pocket.Any(point => point.X < -.45 * span || point.X > 1.45 * span)) continue;
            var sections = new[] { .27, .43, .59 }.Select(fraction => Crossings(pocket, depth * fraction, false)).ToArray();
            if (sections.Any(section => section.Length != 2)) continue;
            var widths = sections.Select(section => section[1] - section[0]).Order().ToArray();
            var spread = (widths[2] - widths[0]) / span;
            // A deep, roughly parallel-sided pocket, at least 2 px deep and with a median width of
            // at least 0.3 spans, skips the body checks below.
            var slenderWrench = depth >= 2 && widths[1] >= .3 * span;
            var pliersHandles = false;
            if (!slenderWrench)
            {
                var shape = points.Select(Local).ToArray();
                var reach = shape.Max(point => point.Y);
                if (reach < depth + 1.3 * span) continue;
                pliersHandles = HasPliersHandles(shape, depth, reach, span);
                if (!pliersHandles)
                {
                    var mids = sections.Select(section => (section[0] + section[1]) / 2).ToArray();
                    var centerLine = Crossings(shape, depth + .95 * span, true);
                    var centerBiasedWrench = depth >= .30 * span && depth <= 1.15 * span &&
                        pocket.All(point => point.X >= -.22 * span && point.X <= 1.22 * span) &&
                        widths[1] * mmPerPixel <= MaximumWrenchOpeningMm + MeasurementEpsilonMm && widths[0] >= .66 * span &&
                        widths[2] <= 1.12 * span &&
                        spread <= .16 &&
                        mids.Max() - mids.Min() <= .15 * span &&
                        centerLine.Length == 2 && centerLine[1] - centerLine[0] <= 1.25 * span;
                    if (!centerBiasedWrench) continue;
                    if (!includeWrenchMouths)
                    {
                        for (var offset = 0; offset < count; offset++) hullBoundary[(first + offset) % points.Length] = true;
                        continue;
                    }
                }
            }
            var (left, right) = EndAngles(first, last, chord);
            var sideMargin = pliersHandles || slenderWrench ? .25 : .1;
            if (!pliersHandles)
            {
                // Both ends must leave the chord within a margin of about 0.1 rad, or 0.25 rad for
                // handles and slender jaws, and their sum must stay small.
                if (left > sideMargin || right < -sideMargin) continue;
                if (Math.Abs(left + right) > (slenderWrench ? 1.3 : .95)) continue;
            }
            if (CanCloseMouth(first, last)) mouths.Add(StraightMouth(first, last));
        }
        // If adding local notches makes the build fail, the mouths are retried without the
        // notches.
        return Close(true) ?? Close(false);
    }

    private static PathGeometry? PreserveMouthSource(Geometry outline, Geometry? result, double mmPerPixel)
    {
        if (result is null) return null;
        // The closure is merged with the traced outline, so no part of the tool itself is lost.
        // The result must still read as one valid contour.
        var combined = Geometry.Combine(outline, result, GeometryCombineMode.Union, null, .005 / mmPerPixel, ToleranceType.Absolute);
        var check = PhotoLayoutContours.Read(combined, .005 / mmPerPixel, true);
        if (check.Count != 1 || !check[0].Validate(out _)) return null;
        combined.Freeze();
        return combined;
    }

    internal static PathGeometry? ClosePliersMouths(Geometry outline, double mmPerPixel)
    {
        if (!double.IsFinite(mmPerPixel) || mmPerPixel <= 0) return null;
        var geometry = CreateOtherOpenings(outline, mmPerPixel, true, false, true, true);
        // The closure is rejected unless it contains the whole original outline.
        return geometry is null || !ContourAreaContainment.Contains(geometry, outline, .01 / mmPerPixel) ? null : geometry;
    }

    /// <summary>
    /// Tests whether the hull gap between two handle-like bodies is a pliers head. The opening must
    /// be between 0.5 mm and the pliers limit, the shape must be at least 1.1 times taller than
    /// wide, and one of seven tilts must pass every check.
    /// </summary>
    private static bool TryPliersHead(Point[] pocket, Point[] shape, double span, double mmPerPixel)
    {
        if (span * mmPerPixel < .5 || span * mmPerPixel > MaximumPliersOpeningMm + MeasurementEpsilonMm) return false;
        var head = shape.Max(point => point.Y) - shape.Min(point => point.Y);
        var width = shape.Max(point => point.X) - shape.Min(point => point.X);
        if (head < 1.1 * width) return false;
        foreach (var angle in new[] { 0, 15, -15, 30, -30, 45, -45 })
        {
            var rotate = new RotateTransform(angle);
            var gap = pocket.Select(rotate.Transform).ToArray();
            var lip = Math.Max(gap[0].Y, gap[^1].Y);
            var deepest = gap.Max(point => point.Y);
            var depth = deepest - lip;
            // A jaw shallower than 0.35 mm, or deeper than six spans, is not treated as a pliers
            // head at this tilt.
            if (depth * mmPerPixel < .35 || depth < FlattenToleranceMm * span || depth > 6.0 * span) continue;
            // Crossing pairs closer than 0.2 mm are dropped as noise, and at least three of the
            // five stations must leave exactly two walls.
            var clean = new[] { .2, .35, .5, .65, .8 }.Select(at => CleanMouthCrossings(gap, lip + at * depth, .2 / mmPerPixel)).Where(section => section.Length == 2).ToArray();
            if (clean.Length < 3) continue;
            var pinchedShape = shape.Select(rotate.Transform).ToArray();
            var top = pinchedShape.Max(point => point.Y); var bottom = pinchedShape.Min(point => point.Y);
            var pinchedHeight = top - bottom;
            var pinchedWidth = pinchedShape.Max(point => point.X) - pinchedShape.Min(point => point.X);
            // The lip must sit in the first quarter of the tilted shape's height, so the gap opens
            // at one end of the tool and not along its side.
            if (pinchedHeight < 1.1 * pinchedWidth || lip > bottom + .25 * pinchedHeight) continue;
            if (HasPliersHandles(pinchedShape, deepest, top, span, .2 / mmPerPixel)) return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts a wrench mouth set at an angle to the hull edge. At one of seven tilts the jaw must
    /// be parallel-sided, between 1 mm and the wrench limit wide, and backed by a shank at least
    /// 1.5 jaw widths long that is not a pair of pliers handles.
    /// </summary>
    private static bool TryAngledWrenchMouth(Point[] pocket, Point[] shape, double span, double mmPerPixel)
    {
        // Only these seven tilts are tried, and the first one that passes every check decides the
        // result.
        foreach (var angle in new[] { 0, 15, -15, 30, -30, 45, -45 })
        {
            var rotate = new RotateTransform(angle);
            var gap = pocket.Select(rotate.Transform).ToArray();
            var lipY = Math.Max(gap[0].Y, gap[^1].Y);
            var bottom = gap.Max(point => point.Y);
            var depth = bottom - lipY;
            if (depth < .2 * span || depth > 1.8 * span) continue;
            var allSections = new[] { .18, .3, .42, .54, .66 }.Select(at => CleanMouthCrossings(gap, lipY + at * depth, .2 / mmPerPixel)).Where(section => section.Length == 2).ToArray();
            if (allSections.Length < 4) continue;
            var sectionWidths = allSections.Select(section => section[1] - section[0]).Order().ToArray();
            // The median of the section widths is used, so a single odd station cannot change the
            // accepted width.
            var width = sectionWidths[sectionWidths.Length / 2];
            if (width * mmPerPixel is < 1.0 or > MaximumWrenchOpeningMm + MeasurementEpsilonMm || width < .4 * span || width > 1.2 * span ||
                sectionWidths[^1] - sectionWidths[0] > .18 * width) continue;
            var mids = allSections.Select(section => (section[0] + section[1]) / 2).ToArray();
            if (mids.Max() - mids.Min() > .16 * width) continue;
            var body = shape.Select(rotate.Transform).ToArray(); var bodyBottom = body.Max(point => point.Y);
            if (bodyBottom < bottom + 1.5 * width || HasPliersHandles(body, bottom, bodyBottom, span)) continue;
            // At least two of these stations behind the jaw must cut the body into one plausible
            // shank section that lies near the jaw centre line.
            var shoulders = new[] { .75, 1.1, 1.45 }.Count(at =>
            {
                var section = Crossings(body, bottom + at * width, true);
                return section.Length == 2 && section[1] - section[0] >= .15 * width && section[1] - section[0] <= 1.35 * width && Math.Abs((section[0] + section[1]) / 2 - mids.Average()) <= 1.5 * width;
            });
            if (shoulders >= 2) return true;
        }
        return false;
    }

    /// <summary>
    /// Removes the narrowest neighbouring pair of crossings while it is no wider than the
    /// tolerance, until only two crossings remain. This stops tiny outline wiggles from looking
    /// like extra walls. A result with any count other than two is rejected by the callers.
    /// </summary>
    private static double[] CleanMouthCrossings(Point[] pocket, double station, double tolerance)
    {
        var found = Crossings(pocket, station, false).ToList();
        while (found.Count > 2)
        {
            var narrowGap = Enumerable.Range(0, found.Count - 1).MinBy(index => found[index + 1] - found[index]);
            if (found[narrowGap + 1] - found[narrowGap] > tolerance) break;
            found.RemoveRange(narrowGap, 2);
        }
        return found.ToArray();
    }

    /// <summary>
    /// Finds small notches that do not lie on a hull edge. A notch starts and ends at corners that
    /// turn at least 0.5 degrees, is spanned by a chord between the minimum notch depth and 10 mm,
    /// and contains at least one inward turn. Edges that an existing mouth already uses are never
    /// reused.
    /// </summary>
    private static void AddLocalNotches(
        Point[] points, double mmPerPixel, List<Mouth> mouths,
        Func<int, int, Mouth> closeNotch, Func<int, int, bool> canClose)
    {
        var count = points.Length;
        var occupied = new bool[count];
        void Occupy(int first, int last)
        {
            var edge = first;
            while (edge != last) { occupied[edge] = true; edge = (edge + 1) % count; }
        }
        foreach (var mouth in mouths) Occupy(mouth.First, mouth.Last);
        // Directions are measured over 0.45 mm of arc rather than one vertex step, which keeps
        // flattening noise from making every vertex look like a corner.
        var sample = .45 / mmPerPixel;
        Point PointAlong(int at, int direction, double factor = 1)
        {
            var distance = sample * factor;
            var from = points[at];
            for (var offset = 1; offset < count; offset++)
            {
                var to = points[(at + direction * offset + count) % count];
                var delta = to - from;
                if (delta.Length >= distance) return from + delta * (distance / delta.Length);
                distance -= delta.Length;
                from = to;
            }
            return from;
        }
        var turns = new Vector[count]; var exits = new Vector[count]; var turnAngle = new double[count];
        for (var at = 0; at < count; at++)
        {
            turns[at] = points[at] - PointAlong(at, -1); exits[at] = PointAlong(at, 1) - points[at];
            var angle = Vector.AngleBetween(turns[at], exits[at]);
            var hooked = Vector.AngleBetween(points[at] - PointAlong(at, -1, 2), PointAlong(at, 1, 2) - points[at]);
            // The sharper of the 0.45 mm and 0.9 mm measurements is kept, so a hook that only
            // shows over a longer arc still counts as a corner.
            turnAngle[at] = Math.Abs(angle) >= Math.Abs(hooked) ? angle : hooked;
        }
        var candidates = new List<(int first, int last, double chord, double expectation, double depth)>();
        for (var first = 0; first < count; first++)
        {
            if (turnAngle[first] < .5) continue;
            var span = 0.0;
            var at = first;
            for (var offset = 1; offset < count - 2; offset++)
            {
                var last = (first + offset) % count;
                span += (points[last] - points[at]).Length * mmPerPixel;
                // The walk stops at 40 mm of arc length or at an edge that is already occupied.
                if (occupied[at] || span >= 40) break;
                at = last;
                if (offset < 2 || turnAngle[last] < .5) continue;
                var chord = points[last] - points[first]; var chordLength = chord.Length; var chordMm = chordLength * mmPerPixel;
                if (chordMm < MinimumShaftNotchDepthMm || chordMm >= MaximumAutomaticOpeningMm) continue;
                var accumulatedTurn = Math.Abs(Vector.AngleBetween(turns[first], chord));
                var repeatedTurn = Math.Abs(Vector.AngleBetween(chord, exits[last]));
                var exit = Vector.AngleBetween(chord, exits[first]);
                var repeatedEntry = Vector.AngleBetween(turns[last], chord);
                var bentEnds = exit >= 18 && repeatedEntry >= 18;
                var axis = chord / chordLength; var tolerance = FlattenToleranceMm / mmPerPixel;
                // When both ends bend by 18 degrees or more, points may reach past the chord ends
                // by up to 0.65 of the chord length, capped at 3 mm. For example, a 2 mm chord
                // allows 1.3 mm.
                var lip = bentEnds ? Math.Min(.65 * chordLength, 3 / mmPerPixel) : 0;
                var depth = 0.0; var inside = true; var turnsInward = false;
                for (var side = 1; side < offset; side++)
                {
                    var between = points[(first + side) % count] - points[first];
                    var along = Vector.Multiply(axis, between); var inward = Vector.CrossProduct(axis, between);
                    if (inward < -tolerance || along < -tolerance - lip || along > chordLength + tolerance + lip) { inside = false; break; }
                    depth = Math.Max(depth, inward);
                    turnsInward |= turnAngle[(first + side) % count] <= -.5;
                }
                if (inside && depth * mmPerPixel >= MinimumShaftNotchDepthMm && turnsInward && canClose(first, last))
                    candidates.Add((first, last, chordLength, accumulatedTurn + repeatedTurn, depth));
            }
        }
        // Longer chords are placed first, and ties go to the candidate whose ends turn less, so a
        // large notch takes precedence over the small notches inside it.
        foreach (var notch in candidates.OrderByDescending(candidate => candidate.chord).ThenBy(candidate => candidate.expectation))
        {
            var first = notch.first; var span = (notch.last - first + count) % count;
            if (Enumerable.Range(0, span).Any(offset => occupied[(first + offset) % count])) continue;
            mouths.Add(closeNotch(first, notch.last)); Occupy(first, notch.last);
        }
    }

    private static bool IsShaft(Geometry outline, double tolerance)
    {
        var angle = OrientedBounds.FindAngle(outline, tolerance, false);
        var corners = OrientedBounds.GetCorners(outline, angle);
        var side = corners[1] - corners[0];
        var other = corners[2] - corners[0];
        var longSide = side.LengthSquared >= other.LengthSquared ? side : other;
        var narrow = Math.Min(side.Length, other.Length);
        return narrow > 0 && longSide.Length >= 1.8 * narrow && outline.GetArea(tolerance, ToleranceType.Absolute) >= .76 * longSide.Length * narrow;
    }

    /// <summary>
    /// Checks for two separate handles behind the jaw. One of the stations near the pivot must cut
    /// the shape exactly twice. At least two stations further along must cut it four times, with a
    /// gap wider than 0.12 spans between the handles and each handle wider than 0.2 spans.
    /// </summary>
    private static bool HasPliersHandles(Point[] shape, double depth, double reach, double span, double noiseTolerance = 0)
    {
        // A jaw that reaches past 52% of the tool's length leaves too little body for handles.
        if (depth >= .52 * reach) return false;
        var body = reach - depth;
        double[] Cuts(double station, int expected)
        {
            var found = Crossings(shape, station, true).ToList();
            while (noiseTolerance > 0 && found.Count > expected)
            {
                var narrowGap = Enumerable.Range(0, found.Count - 1).MinBy(index => found[index + 1] - found[index]);
                if (found[narrowGap + 1] - found[narrowGap] > noiseTolerance) break;
                found.RemoveRange(narrowGap, 2);
            }
            return found.ToArray();
        }
        if (!new[] { .08, .17, .27 }.Any(at => Cuts(depth + at * body, 2).Length == 2)) return false;
        return new[] { .54, .67, .79, .88 }.Count(at =>
        {
            var section = Cuts(depth + at * body, 4);
            return section.Length == 4 && section[2] - section[1] > .12 * span && Math.Min(section[1] - section[0], section[3] - section[2]) > .2 * span;
        }) >= 2;
    }

    /// <summary>
    /// Returns the sorted X positions where the polyline crosses height y. A vertex lying exactly
    /// at y is counted once, because of the strict greater-than test on both ends of each edge.
    /// </summary>
    private static double[] Crossings(IReadOnlyList<Point> points, double y, bool closed)
    {
        var found = new List<double>();
        var edges = closed ? points.Count : points.Count - 1;
        for (var index = 0; index < edges; index++)
        {
            var first = points[index]; var second = points[(index + 1) % points.Count];
            if (first.Y > y != second.Y > y) found.Add(first.X + (second.X - first.X) * ((y - first.Y) / (second.Y - first.Y)));
        }
        return [.. found.Order()];
    }

    /// <summary>
    /// Marks the outline edges under each hull chord longer than 10 mm whose pocket reaches at
    /// least the minimum notch depth inward. With no hull given, the hull is computed here.
    /// </summary>
    internal static bool[] WideOpeningEdges(Point[] points, double mmPerPixel, int[]? hull = null)
    {
        var edges = new bool[points.Length];
        if (points.Length < 3) return edges;
        // Hull indices are sorted into outline order, so consecutive entries bound the stretch of
        // outline that lies under one hull chord.
        var hullPoints = (hull ?? ConvexHull(points)).Distinct().Order().ToArray();
        for (var edge = 0; edge < hullPoints.Length; edge++)
        {
            var first = hullPoints[edge]; var last = hullPoints[(edge + 1) % hullPoints.Length];
            var count = (last - first + points.Length) % points.Length;
            if (count < 2) continue;
            var lengthMm = (points[last] - points[first]).Length * mmPerPixel;
            if (lengthMm <= MaximumAutomaticOpeningMm + MeasurementEpsilonMm) continue;
            var direction = (points[last] - points[first]) / (points[last] - points[first]).Length;
            if (Enumerable.Range(1, count - 1).Any(offset => Math.Abs(Vector.CrossProduct(direction, points[(first + offset) % points.Length] - points[first])) * mmPerPixel >= MinimumShaftNotchDepthMm))
                for (var offset = 0; offset < count; offset++) edges[(first + offset) % points.Length] = true;
        }
        return edges;
    }

    /// <summary>
    /// Andrew's monotone chain, returning indices into points. A right turn smaller than 0.002 of
    /// the chord length is kept rather than popped, so nearly collinear points remain hull
    /// vertices.
    /// </summary>
    internal static int[] ConvexHull(Point[] points)
    {
        var sorted = Enumerable.Range(0, points.Length).OrderBy(index => points[index].X).ThenBy(index => points[index].Y).ToArray();
        List<int> Build(IEnumerable<int> order)
        {
            var hull = new List<int>();
            foreach (var candidate in order)
            {
                while (hull.Count >= 2 && Vector.CrossProduct(points[hull[^1]] - points[hull[^2]], points[candidate] - points[hull[^1]]) < -.002 * (points[candidate] - points[hull[^2]]).Length) hull.RemoveAt(hull.Count - 1);
                hull.Add(candidate);
            }
            return hull;
        }
        // The last point of each half chain is dropped because it repeats as the first point of
        // the other half.
        return [.. Build(sorted).SkipLast(1).Concat(Build(sorted.Reverse()).SkipLast(1))];
    }

    internal static PathGeometry? Create(Geometry outline, double mmPerPixel)
    {
        // When a pliers handle region is found, narrow-gap closing is limited to tool mouths, and
        // that region is then replaced from the pliers closure.
        var pliers = PliersHandleClosureNovember19.Create(outline, mmPerPixel, out var region, true);
        var narrow = CreateOtherOpenings(outline, mmPerPixel,
            toolMouthsOnly: pliers is not null && region is not null);
        if (pliers is null || region is null) return narrow;
        var restored = narrow is null ? null : ReplaceHandleRegion(narrow, pliers, region, mmPerPixel, outline);
        // If the replacement fails on the closed result, it falls back to the raw outline and then
        // to the narrow closure alone.
        return restored ?? ReplaceHandleRegion(outline, pliers, region, mmPerPixel, outline) ?? narrow;
    }

    internal static PathGeometry? RestoreHandleClosure(Geometry current, Geometry original, double mmPerPixel)
    {
        var pliers = PliersHandleClosureNovember19.Create(original, mmPerPixel, out var region, true);
        return pliers is null || region is null ? null : ReplaceHandleRegion(current, pliers, region, mmPerPixel, original);
    }

    internal static PathGeometry? RestoreOpenHandleRegion(Geometry current, Geometry original, double mmPerPixel)
    {
        // Only the region output is used here, so the original open outline is put back inside it.
        PliersHandleClosureNovember19.Create(original, mmPerPixel, out var region, true);
        return region is null ? null : ReplaceHandleRegion(current, original, region, mmPerPixel, original);
    }

    private static PathGeometry? ReplaceHandleRegion(Geometry current, Geometry historical, Geometry region, double mmPerPixel, Geometry original)
    {
        var tolerance = .005 / mmPerPixel;
        // The result is the current shape outside the region, plus the historical and original
        // shapes clipped to the region. The union with the original keeps every traced pixel
        // inside the region.
        var withoutRepair = Geometry.Combine(current, region, GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute);
        var repairOnly = Geometry.Combine(historical, region, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute);
        var unverifiedWidthRuns = Geometry.Combine(original, region, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute);
        repairOnly = Geometry.Combine(repairOnly, unverifiedWidthRuns, GeometryCombineMode.Union, null, tolerance, ToleranceType.Absolute);
        var result = Geometry.Combine(withoutRepair, repairOnly, GeometryCombineMode.Union, null, tolerance, ToleranceType.Absolute);
        var polylines = PhotoLayoutContours.Read(result, tolerance, true);
        if (polylines.Count != 1 || !polylines[0].Validate(out _)) return null;
        result.Freeze(); return result;
    }

    private static Mouth StraightMouth(int first, int last) => new(first, last, null, null, 0);

    private sealed record Mouth(int First, int Last, Point? Start = null, Point? End = null, double Bulge = 0);
}
