using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services
{
    /// <summary>Bridges a concave valley of a closed contour with a straight chord whose ends lie
    /// within a tool circle, without removing any of the original material.</summary>
    internal static class ContourValleyFill
    {
        internal static PathGeometry Apply(Geometry outline, Point center, double radius, double tolerance,
            IReadOnlySet<int>? selectedEdges = null, int? preferredSide = null)
        {
            // A circle no larger than the tolerance gives no usable reach.
            if (radius <= tolerance) return null;
            var path = PathGeometry.CreateFromGeometry(outline);
            // Only a single closed figure has a well-defined inside to bridge.
            if (path.Figures.Count != 1 || !path.Figures[0].IsClosed) return null;
            var pose = path.Transform?.Value ?? Matrix.Identity;
            var original = PhotoContourNodes.ReadEdges(path.Figures[0]);
            // Winding sign orients the protrusion test in Build; zero means the orientation is
            // unknown, so nothing is attempted.
            int winding = ClosedPolyline.Winding(PhotoLayoutContours.Read(outline, tolerance, true).SingleOrDefault()?.Vertices ?? new List<ContourVertex>());
            if (original.Count < 3 || winding == 0) return null;

            // Split every edge where it crosses the circle, at its closest approach to the centre and
            // at its coordinate extrema inside the circle.
            var pieces = new List<(PhotoContourNodes.Edge Edge, bool HasOriginalFirst, int Original, double First, double Last)>();
            var parents = new double[original.Count][];
            for (var index = 0; index < original.Count; index++)
            {
                var edge = original[index];
                // Fractions 0 and 1 are always included so every edge yields at least one piece;
                // Distinct and Order drop duplicate roots before pieces are cut.
                var ordered = Intersections(edge).Concat(CriticalFractions(edge)).Prepend(0).Append(1).Distinct().Order().ToArray();
                parents[index] = ordered;
                for (var piece = 1; piece < ordered.Length; piece++)
                    if (ordered[piece] - ordered[piece - 1] >= 1e-9) pieces.Add((Part(edge, ordered[piece - 1], ordered[piece]), ordered[piece - 1] == 0, index, ordered[piece - 1], ordered[piece]));
            }

            var candidate = Build();
            if (candidate is not null) return candidate;

            // Second pass: when no bridge is found, edge starts inside the circle give extra
            // horizontal and vertical levels, and edges are also split where they cross those
            // levels, yielding more anchor candidates.
            var selected = pieces.Where(piece => selectedEdges is null || selectedEdges.Contains(piece.Original)).Select(piece => pose.Transform(piece.Edge.Start)).Where(point => (point - center).LengthSquared <= radius * radius).ToArray();
            var sourceLevels = new List<(bool Horizontal, double Value)>();
            foreach (bool horizontal in new[] { true, false })
            foreach (bool side in new[] { false, true })
            {
                var values = selected.Where(point => horizontal ? point.X >= center.X == side : point.Y >= center.Y == side).Select(point => horizontal ? point.Y : point.X).ToArray();
                if (values.Length != 0) { sourceLevels.Add((horizontal, values.Min())); sourceLevels.Add((horizontal, values.Max())); }
            }
            if (sourceLevels.Count == 0) return null;

            pieces.Clear();
            for (var index = 0; index < original.Count; index++)
            {
                var edge = original[index];
                // The first-pass splits are reused so every earlier anchor survives the finer
                // split.
                var ordered = parents[index].Concat(sourceLevels.Distinct().SelectMany(level => Fractions(edge, level.Horizontal, level.Value))).Distinct().Order().ToArray();
                for (var piece = 1; piece < ordered.Length; piece++)
                    if (ordered[piece] - ordered[piece - 1] >= 1e-9) pieces.Add((Part(edge, ordered[piece - 1], ordered[piece]), ordered[piece - 1] == 0, index, ordered[piece - 1], ordered[piece]));
            }
            return Build();

            IEnumerable<double> Intersections(PhotoContourNodes.Edge edge)
            {
                if (edge.Segment is LineSegment)
                {
                    var initial = pose.Transform(edge.Start) - center;
                    var direction = pose.Transform(edge.End) - pose.Transform(edge.Start);
                    double quadratic = direction.LengthSquared, linear = 2 * Vector.Multiply(initial, direction), constant = initial.LengthSquared - radius * radius;
                    double discriminant = linear * linear - 4 * quadratic * constant;
                    if (quadratic <= 0 || discriminant < 0) yield break;
                    var root = Math.Sqrt(discriminant);
                    // Only crossings strictly inside the edge are kept; crossings at the ends
                    // coincide with the fractions 0 and 1 already present.
                    foreach (var fraction in new[] { (-linear - root) / (2 * quadratic), (-linear + root) / (2 * quadratic) }) if (fraction > 1e-9 && fraction < 1 - 1e-9) yield return fraction;
                    yield break;
                }
                var length = 0.0;
                var previous = pose.Transform(edge.Start);
                for (int sample = 1; sample <= 16; sample++) { var point = pose.Transform(PhotoContourNodes.At(edge, sample / 16.0)); length += (point - previous).Length; previous = point; }
                // Curves are sampled about 16 times per radius of arc length, clamped to 32 to
                // 1024 samples, so that short dips into the circle are still caught.
                var samples = (int)Math.Clamp(Math.Ceiling(length / radius * 16), 32, 1024);
                bool inside = (pose.Transform(edge.Start) - center).LengthSquared <= radius * radius;
                for (var index = 1; index <= samples; index++)
                {
                    bool next = (pose.Transform(PhotoContourNodes.At(edge, index / (double)samples)) - center).LengthSquared <= radius * radius;
                    if (next != inside)
                    {
                        double lower = (index - 1) / (double)samples, upper = index / (double)samples;
                        // 28 halvings narrow the crossing to below 1/2^28 of one sample interval.
                        for (var step = 0; step < 28; step++) { double middle = (lower + upper) / 2; if (((pose.Transform(PhotoContourNodes.At(edge, middle)) - center).LengthSquared <= radius * radius) == inside) lower = middle; else upper = middle; }
                        yield return (lower + upper) / 2;
                    }
                    inside = next;
                }
            }

            IEnumerable<double> CriticalFractions(PhotoContourNodes.Edge edge)
            {
                var closest = PhotoContourNodes.ClosestFraction(edge, pose, center);
                // The closest approach is kept only inside the edge and inside the circle, where
                // it can serve as a bridge end.
                if (closest > 1e-9 && closest < 1 - 1e-9 && (pose.Transform(PhotoContourNodes.At(edge, closest)) - center).LengthSquared <= radius * radius) yield return closest;
                if (edge.Segment is LineSegment) yield break;

                double Slope(double fraction, int axis)
                {
                    double lower = Math.Max(0, fraction - 1e-5), upper = Math.Min(1, fraction + 1e-5);
                    var delta = pose.Transform(PhotoContourNodes.At(edge, upper)) - pose.Transform(PhotoContourNodes.At(edge, lower));
                    return (axis == 0 ? delta.X : delta.Y) / (upper - lower);
                }

                for (var axis = 0; axis < 2; axis++)
                {
                    var previousSlope = Slope(0, axis);
                    for (var index = 1; index <= 64; index++)
                    {
                        var fraction = index / 64.0;
                        var slope = Slope(fraction, axis);
                        // A sign change of the finite-difference slope brackets a local extremum
                        // of that coordinate, refined by bisection.
                        if (previousSlope * slope < 0)
                        {
                            double lower = (index - 1) / 64.0, upper = fraction;
                            int sign = Math.Sign(previousSlope);
                            for (var step = 0; step < 28; step++) { var middle = (lower + upper) / 2; if (Math.Sign(Slope(middle, axis)) == sign) lower = middle; else upper = middle; }
                            var extremum = (lower + upper) / 2;
                            if ((pose.Transform(PhotoContourNodes.At(edge, extremum)) - center).LengthSquared <= radius * radius) yield return extremum;
                        }
                        else if (Math.Abs(slope) < 1e-10 && Math.Abs(previousSlope) > 1e-10 && fraction < 1 && (pose.Transform(PhotoContourNodes.At(edge, fraction)) - center).LengthSquared <= radius * radius) yield return fraction;
                        previousSlope = slope;
                    }
                }
            }

            IEnumerable<double> Fractions(PhotoContourNodes.Edge edge, bool horizontal, double value)
            {
                double Delta(double fraction) => (horizontal ? pose.Transform(PhotoContourNodes.At(edge, fraction)).Y : pose.Transform(PhotoContourNodes.At(edge, fraction)).X) - value;
                // A line crosses a level at most once, so one interval suffices; curves are
                // scanned in 64 steps.
                int divisions = edge.Segment is LineSegment ? 1 : 64;
                var previousValue = Delta(0);
                for (var index = 1; index <= divisions; index++)
                {
                    var fraction = index / (double)divisions;
                    var valueNow = Delta(fraction);
                    double? crossing = null;
                    if (previousValue * valueNow < 0)
                    {
                        double lower = (index - 1.0) / divisions, upper = fraction, sign = Math.Sign(previousValue);
                        for (var step = 0; step < 28; step++) { var middle = (lower + upper) / 2; if (Math.Sign(Delta(middle)) == sign) lower = middle; else upper = middle; }
                        crossing = (lower + upper) / 2;
                    }
                    else if (Math.Abs(valueNow) < 1e-9) crossing = fraction;
                    if (crossing is > 1e-9 and < (1 - 1e-9) && (pose.Transform(PhotoContourNodes.At(edge, crossing.Value)) - center).LengthSquared <= radius * radius) yield return crossing.Value;
                    previousValue = valueNow;
                }
            }

            PathGeometry? Build()
            {
                // Anchors are piece starts within radius + tolerance of the centre and, when edges
                // are selected, on a selected original edge.
                var anchors = pieces.Select((piece, index) => (Point: pose.Transform(piece.Edge.Start), Index: index, piece.HasOriginalFirst)).Where(anchor => (anchor.Point - center).Length <= radius + tolerance && (selectedEdges is null || selectedEdges.Contains(pieces[anchor.Index].Original))).ToArray();
                if (anchors.Length < 2) return null;
                var pairs = new List<(int First, int Last)>();
                               if (preferredSide is null or 0) AddPeaks(true, false); if (preferredSide is null or 1) AddPeaks(true, true); if (preferredSide is null or 2) AddPeaks(false, false); if (preferredSide is null or 3) AddPeaks(false, true);
                var stopwatch = Stopwatch.StartNew();
                var attempts = 0;
                // Peak pairs are tried in both directions, ordered by how close the chord midpoint
                // is to the centre, before the broad perimeter search.
                foreach (var pair in pairs.SelectMany(pair => new[] { pair, (First: pair.Last, Last: pair.First) }).Distinct().OrderBy(pair => (pose.Transform(pieces[pair.First].Edge.Start) + (pose.Transform(pieces[pair.Last].Edge.Start) - pose.Transform(pieces[pair.First].Edge.Start)) / 2 - center).LengthSquared).Concat(Perimeter())
                    .Distinct())
                {
                    // Candidate pairs grow with the square of the anchor count; the attempt cap
                    // and the time limit keep a dense outline from stalling the layout.
                    if (++attempts > 512) break;
                    if (stopwatch.ElapsedMilliseconds > 1500) break;
                    int first = pair.First, last = pair.Last;
                    var start = pose.Transform(pieces[first].Edge.Start);
                    var end = pose.Transform(pieces[last].Edge.Start);
                    // Number of pieces from the first anchor forward to the last; these pieces are
                    // replaced by the chord and the rest of the contour is kept.
                    int forward = (last - first + pieces.Count) % pieces.Count;
                    // Zero pieces bridges nothing, and leaving fewer than two pieces would
                    // collapse the outline to the chord.
                    if (forward < 1 || forward >= pieces.Count - 1) continue;
                                        // Large complements and complements with already-excluded scars are
                        // not local front/back patches.
                        if (selectedEdges is not null && Enumerable.Range(0, forward).Any(offset => !selectedEdges.Contains(pieces[(first + offset) % pieces.Count].Original))) continue;
                    var chord = end - start; double length = chord.Length;
                    // Both ends lie within radius + tolerance of the centre, so a chord longer
                    // than the diameter cannot belong to the tool circle.
                    if (length <= tolerance || length > 2 * radius + 1e-9) continue;
                    bool valid = true; double maximumProtrusion = 0;
                    for (var index = 0; valid && index < forward; index++)
                    {
                        var edge = pieces[(first + index) % pieces.Count].Edge;
                        for (int sample = 0; sample <= 16; sample++)
                        {
                            var point = pose.Transform(PhotoContourNodes.At(edge, sample / 16.0));
                            // Signed distance of the sample from the chord, flipped by winding so
                            // that positive means the sample lies on the side the bridge would
                            // fill; any sample beyond tolerance on the other side would be cut
                            // away by the chord.
                            var protrusion = winding * Vector.CrossProduct(chord, point - start) / length;
                            if (protrusion < -tolerance) { valid = false; break; }
                            maximumProtrusion = Math.Max(maximumProtrusion, protrusion);
                        }
                    }
                    // A bridge over a stretch that never bulges more than tolerance from the chord
                    // adds no material and is skipped.
                    if (!valid || maximumProtrusion <= tolerance) continue;
                    var figureStart = pieces[first].Edge.Start; var figureEnd = pieces[last].Edge.Start;
                    var segments = new List<PathSegment> { new LineSegment(figureEnd, true) };
                    // Consecutive kept pieces that came from the same original edge and meet at
                    // the same fraction are merged back into one segment, so splitting adds no
                    // extra nodes to the result.
                    for (var index = forward; index < pieces.Count;)
                    {
                        var run = pieces[(first + index) % pieces.Count];
                        double consumedLast = run.Last; index++;
                        for (; index < pieces.Count; index++)
                        {
                            var next = pieces[(first + index) % pieces.Count];
                            if (next.Original != run.Original || Math.Abs(next.First - consumedLast) > 1e-9) break;
                            consumedLast = next.Last;
                        }
                        segments.Add(Part(original[run.Original], run.First, consumedLast).Segment);
                    }
                    // Points and segments stay in figure coordinates and the original transform is
                    // reattached, so the result draws under the same pose as the outline.
                    var candidatePath = new PathGeometry(new[] { new PathFigure(figureStart, segments, true) }, path.FillRule, path.Transform);
                    if (Accepts(candidatePath)) return candidatePath;
                }
                return null;

                void AddPeaks(bool horizontal, bool maximum)
                {
                    bool LeftSide((Point Point, int Index, bool HasOriginalFirst) anchor) => horizontal ? anchor.Point.X < center.X : anchor.Point.Y < center.Y;
                    bool RightSide((Point Point, int Index, bool HasOriginalFirst) anchor) => horizontal ? anchor.Point.X > center.X : anchor.Point.Y > center.Y;
                    double Extent(Point point) => (maximum ? -1 : 1) * (horizontal ? point.Y : point.X);
                    double Track(Point point) => Math.Abs(horizontal ? point.X - center.X : point.Y - center.Y);
                    var firstCandidates = anchors.Where(LeftSide).ToArray(); var lastCandidates = anchors.Where(RightSide).ToArray();
                    if (firstCandidates.Length == 0 || lastCandidates.Length == 0) return;
                    // Prefer the most extreme coordinate, then a start of an original edge, then
                    // the anchor nearest the centre line.
                    var firstPeak = firstCandidates.OrderBy(anchor => Extent(anchor.Point)).ThenByDescending(anchor => anchor.Item3).ThenBy(anchor => Track(anchor.Point)).First();
                    var lastPeak = lastCandidates.OrderBy(anchor => Extent(anchor.Point)).ThenByDescending(anchor => anchor.Item3).ThenBy(anchor => Track(anchor.Point)).First();
                    pairs.Add((firstPeak.Index, lastPeak.Index));
                    // A transverse front/rear wall often has several split parent endpoints at its fixed
                    // coordinate. The coordinate Min/Max peak is only one of them; also connect the peak to
                    // the nearest endpoint on the other side within tolerance of that coordinate.
                    var supportingFirst = lastCandidates.Where(anchor => Math.Abs(Extent(anchor.Point) - Extent(firstPeak.Point)) <= tolerance).OrderBy(anchor => (anchor.Point - firstPeak.Point).LengthSquared).ToArray();
                    if (supportingFirst.Length != 0) pairs.Add((firstPeak.Index, supportingFirst[0].Index));
                    var supportingLast = firstCandidates.Where(anchor => Math.Abs(Extent(anchor.Point) - Extent(lastPeak.Point)) <= tolerance).OrderBy(anchor => (anchor.Point - lastPeak.Point).LengthSquared).ToArray();
                    if (supportingLast.Length != 0) pairs.Add((supportingLast[0].Index, lastPeak.Index));
                }

                IEnumerable<(int First, int Last)> Perimeter()
                {
                    var dense = anchors.Where(anchor => anchor.HasOriginalFirst).ToArray(); if (dense.Length == 0) yield break;
                    var starts = new List<int> { dense.MinBy(anchor => (anchor.Point - center).LengthSquared).Index };
                    if (preferredSide is null or 0) starts.Add(dense.MinBy(anchor => anchor.Point.Y).Index);
                    if (preferredSide is null or 1) starts.Add(dense.MaxBy(anchor => anchor.Point.Y).Index);
                    if (preferredSide is null or 2) starts.Add(dense.MinBy(anchor => anchor.Point.X).Index);
                    if (preferredSide is null or 3) starts.Add(dense.MaxBy(anchor => anchor.Point.X).Index);
                    foreach (int seed in starts.Distinct())
                    {
                        var start = pose.Transform(pieces[seed].Edge.Start);
                        var others = anchors.Where(anchor => anchor.Index != seed).OrderBy(anchor => (anchor.Point - start).LengthSquared).ToArray();
                        // The 12 nearest anchors plus up to 20 spread evenly through the
                        // distance-ordered list give both short and long chords from each seed.
                        foreach (var other in others.Take(12).Concat(Enumerable.Range(0, Math.Min(20, others.Length)).Select(i => others[i * others.Length / Math.Min(20, others.Length)])).DistinctBy(anchor => anchor.Index))
                            { yield return (seed, other.Index); yield return (other.Index, seed); }
                    }
                }
            }

            bool Accepts(PathGeometry candidate)
            {
                var contours = PhotoLayoutContours.Read(candidate, tolerance, true);
                // The candidate must still read as one contour that passes validation, which rules
                // out self-crossing bridges.
                if (contours.Count != 1 || !contours[0].Validate(out _)) return false;
                // The fill never cuts away existing material, and a fill that adds nothing is rejected.
                if (Geometry.Combine(outline, candidate, GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute).GetArea(tolerance, ToleranceType.Absolute) > 4 * tolerance * tolerance) return false;
                // Area the candidate adds over the outline; at most tolerance squared counts as
                // adding nothing.
                if (Geometry.Combine(candidate, outline, GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute).GetArea(tolerance, ToleranceType.Absolute) <= tolerance * tolerance) return false;
                candidate.Freeze();
                return true;
            }
        }

        private static PhotoContourNodes.Edge Part(PhotoContourNodes.Edge edge, double first, double last)
        {
            if (last < 1)
            {
                var end = PhotoContourNodes.At(edge, last);
                edge = new PhotoContourNodes.Edge(edge.Start, end, PhotoContourNodes.Split(edge, last, end).Item1);
            }
            if (first > 0)
            {
                // last < 1 means edge was already trimmed to [0, last], so first must be rescaled
                // onto that shorter edge; e.g. first 0.3, last 0.6 splits the trimmed edge at 0.5.
                var fraction = first / last;
                var start = PhotoContourNodes.At(edge, fraction);
                edge = new PhotoContourNodes.Edge(start, edge.End, PhotoContourNodes.Split(edge, fraction, start).Item2);
            }
            return edge;
        }
    }
}
