namespace ShadowBoardDesigner.Services;

using System.Linq;
using System.Windows;
using System.Windows.Media;

// Grows an outline into the area painted by a round brush stroke. A run of
// edges is bridged by a straight chord only when every sample of the run lies
// in the painted area and on the inner side of the preceding edge, and the
// resulting part adds area only inside the paint while removing none. Each
// candidate must validate as a single part before it replaces the outline.
// Returns null when nothing changed.
static class ContourSmoothing
{
    internal static PathGeometry Apply(Geometry outline, IReadOnlyList<Point> stroke,
        double diameterMm, double mmPerPixel, Rect image)
    {
        if (stroke.Count == 0 || !double.IsFinite(mmPerPixel) || mmPerPixel <= 0
            || !double.IsFinite(diameterMm) || diameterMm <= 0)
            return null;
        // Both tolerances are in pixels; at 0.1 mm per pixel they are 0.02 and 1 pixel.
        var tolerance = 0.002 / mmPerPixel;
        var levelTolerance = 0.1 / mmPerPixel;
        var area = BrushArea(stroke, diameterMm / (2 * mmPerPixel), tolerance);
        // A stroke that misses the outline's bounds cannot change it.
        if (!area.Bounds.IntersectsWith(outline.Bounds)) return null;
        // Intersecting with the image rectangle keeps only paint inside the image bounds.
        var painted = Geometry.Combine(area, new RectangleGeometry(image),
            GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute);
        var leveled = ContourKnotLeveling.Apply(outline, painted,
            diameterMm / (2 * mmPerPixel), tolerance, image);
        // A result from knot leveling is returned as is and the chord search does not run.
        if (leveled != null) return leveled;
        var source = PathGeometry.CreateFromGeometry(outline);
        if (source.Figures.Count != 1 || !source.Figures[0].IsClosed) return null;
        var sourcePose = source.Transform?.Value ?? Matrix.Identity;
        var edges = PhotoContourNodes.ReadEdges(source.Figures[0]);
        // Fewer than four edges leave no run of at least two edges with edges still kept outside
        // it.
        if (edges.Count < 4) return null;
        var changed = false;
        var added = 0;
        const int addedCap = 96;
        // Each accepted chord restarts the search on the new outline; 32 passes and 96 attempted
        // chords bound the work even when candidates keep failing validation.
        for (var iteration = 0; iteration < 32 && added < addedCap; iteration++)
        {
            var samples = edges.Select(edge => SampledEdge(edge, mmPerPixel, sourcePose)).ToArray();
            var winding = ClosedPolyline.Winding(samples.SelectMany(sample =>
                sample.SkipLast(1)).Select(point => new ContourVertex(point, 0)).ToArray());
            // A winding of zero gives no inner side, so depths below would be meaningless.
            if (winding == 0) break;
            var selected = samples.Select(sample => sample.All(point =>
                image.Contains(point) && painted.Bounds.Contains(point)
                && painted.FillContains(point, tolerance, ToleranceType.Absolute))).ToArray();
            var starts = Enumerable.Range(0, edges.Count)
                .Where(index => selected[index])
                .OrderBy(index => (samples[index][0] - stroke[0]).LengthSquared);
            var replaced = false;
            foreach (var first in starts)
            {
                if (added >= addedCap) break;
                var anchor = samples[first][0];
                // The edge before the run supplies the reference direction, its last sampled step.
                var preceding = samples[(first + edges.Count - 1) % edges.Count];
                if (preceding.Length < 2) continue;
                var direction = preceding[^1] - preceding[^2];
                if (direction.LengthSquared < 1e-16) continue;
                direction.Normalize();
                // Multiplying by the winding flips the normal so positive depth always points to
                // the inner side.
                var inward = winding * new Vector(-direction.Y, direction.X);
                var maximumDepth = 0.0;
                for (var last = 1; last < edges.Count - 1 && added < addedCap; last++)
                {
                    var chordIndex = (first + last - 1) % edges.Count;
                    if (!selected[chordIndex]) break;
                    var chord = samples[chordIndex];
                    var depths = chord.Select(point => Vector.Multiply(point - anchor, inward)).ToArray();
                    // A sample more than the level tolerance outside the reference line ends the
                    // run, and longer runs are not tried from this start.
                    if (depths.Any(depth => depth < -levelTolerance)) break;
                    maximumDepth = Math.Max(maximumDepth, depths.Max());
                    // A chord needs at least two edges, some depth beyond tolerance, and a run end
                    // back on the reference line.
                    if (last < 2 || maximumDepth <= tolerance
                        || Math.Abs(depths[^1]) > levelTolerance) continue;
                    var target = edges[chordIndex].End;
                    var back = samples[chordIndex];
                    // A run end that does not lie ahead of the anchor along the reference
                    // direction stops this run.
                    if (Vector.Multiply(back[^1] - anchor, direction) <= tolerance) break;
                    added++;
                    var path = new List<PathSegment> { new LineSegment(target, true) };
                    for (var index = last; index < edges.Count; index++)
                        path.Add(edges[(first + index) % edges.Count].Segment.CloneCurrentValue());
                    var candidateSource = new PathGeometry(
                        [new PathFigure(edges[first].Start, path, true)],
                        source.FillRule, source.Transform);
                    var removed = Geometry.Combine(outline,
                        candidateSource, GeometryCombineMode.Exclude, null, tolerance,
                        ToleranceType.Absolute);
                    var introduced = Geometry.Combine(candidateSource,
                        outline, GeometryCombineMode.Exclude, null, tolerance,
                        ToleranceType.Absolute);
                    // An area of four squared tolerances is treated as noise; at tolerance 0.02
                    // that is 0.0016 square pixels.
                    var minimumSliver = 4 * tolerance * tolerance;
                    if (introduced.GetArea(tolerance, ToleranceType.Absolute) > minimumSliver
                        && removed.GetArea(tolerance, ToleranceType.Absolute) <= minimumSliver
                        && Geometry.Combine(introduced, painted,
                                GeometryCombineMode.Exclude, null, tolerance,
                                ToleranceType.Absolute)
                            .GetArea(tolerance, ToleranceType.Absolute) <= minimumSliver)
                    {
                        var candidates = PhotoLayoutContours.Read(candidateSource, tolerance, false);
                        if (candidates.Count == 1 && candidates[0].Validate(out _))
                        {
                            source = candidateSource;
                            outline = candidateSource;
                            edges = PhotoContourNodes.ReadEdges(source.Figures[0]);
                            changed = replaced = true;
                            break;
                        }
                    }
                }
                if (replaced) break; // chord accepted → restart on the new outline
            }
            if (!replaced) break; // no valid chord anywhere
        }
        if (!changed) return null;
        source.Freeze();
        return source;
    }

    static Geometry BrushArea(IReadOnlyList<Point> stroke, double radius, double tolerance)
    {
        // A single point paints a full disc of the brush radius.
        if (stroke.Count == 1) return new EllipseGeometry(stroke[0], radius, radius);
        // The stroke's centreline is widened by a round pen, giving round caps
        // and joins between adjacent samples.
        var centreline = new PathGeometry([new PathFigure(stroke[0],
            [new PolyLineSegment(stroke.Skip(1), true)], false) { IsFilled = false }]);
        var pen = new Pen(Brushes.Black, 2 * radius)
        { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        return centreline.GetWidenedPathGeometry(pen, tolerance, ToleranceType.Absolute);
    }

    static Point[] SampledEdge(PhotoContourNodes.Edge edge, double mmPerPixel, Matrix pose)
    {
        var source = new PathGeometry([new PathFigure(edge.Start,
            [edge.Segment.CloneCurrentValue()], false)]);
        // Flattening at 0.025 mm keeps samples the same physical density at any resolution.
        var flattened = source.GetFlattenedPathGeometry(0.025 / mmPerPixel,
            ToleranceType.Absolute);
        var points = new List<Point> { edge.Start };
        foreach (var segment in flattened.Figures[0].Segments)
        {
            if (segment is PolyLineSegment poly) points.AddRange(poly.Points);
            else if (segment is LineSegment line) points.Add(line.Point);
        }
        // Samples are in the pose's coordinates, matching the stroke and image.
        return points.Select(point => pose.Transform(point)).ToArray();
    }
}
