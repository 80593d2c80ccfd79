using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Removes a connected cut triangle resting against a straight base of a nearly convex photo tool.
/// </summary>
internal static class ContourLintRemoval
{
    internal static Geometry? Create(Geometry outline, double mmPerPixel)
    {
        if (!double.IsFinite(mmPerPixel) || mmPerPixel <= 0)
            return null;

        // Only a single closed figure is handled; anything else yields null so the caller keeps
        // its own outline.
        PathGeometry geometry = PathGeometry.CreateFromGeometry(outline);
        if (geometry.Figures.Count != 1 || !geometry.Figures[0].IsClosed)
            return null;

        Matrix pose = geometry.Transform?.Value ?? Matrix.Identity;
        // Thresholds are set in millimetres and converted to pixels; at 0.1 mm per pixel the
        // flattening tolerance is 0.25 px and the neck limit 15 px.
        double tolerance = 0.025 / mmPerPixel;
        double neckLimit = 1.5 / mmPerPixel;
        double minimumBase = 0.5 / mmPerPixel;
        double maximumBase = 6 / mmPerPixel;

        Point[] display = PhotoContourNodes.ReadEdges(geometry.Figures[0])
            .Select(edge => pose.Transform(edge.Start))
            .ToArray();
        // Fewer than six nodes leave no room for a three-edge cut plus three edges of remaining
        // outline.
        if (display.Length < 6)
            return null;

        Point center = new(display.Average(point => point.X), display.Average(point => point.Y));
        double xx = 0, xy = 0, yy = 0;
        foreach (Point point in display)
        {
            Vector vector = point - center;
            xx += vector.X * vector.X;
            xy += vector.X * vector.Y;
            yy += vector.Y * vector.Y;
        }
        // Principal axis from the second moments of the nodes; half of atan2 gives the direction
        // of greatest spread.
        double angle = 0.5 * Math.Atan2(2 * xy, xx - yy);
        Vector axis = new(Math.Cos(angle), Math.Sin(angle));
        Vector normal = new(-axis.Y, axis.X);
        double[] displayAlongs = display.Select(point => Vector.Multiply(point - center, axis)).ToArray();
        double[] displayCrosses = display.Select(point => Vector.Multiply(point - center, normal)).ToArray();
        // An outline at least 2.5 times longer than wide counts as elongated, so cuts facing along
        // its long axis are left alone.
        bool elongated = displayAlongs.Max() - displayAlongs.Min() >= 2.5 * (displayCrosses.Max() - displayCrosses.Min());
        bool removed = false;
        int removals = 0;

        // Each pass removes at most one cut and then rereads the outline, capped at 32 passes and
        // 96 removals so the loop always ends.
        for (int passes = 0; passes < 32 && removals < 96; passes++)
        {
            List<PhotoContourNodes.Edge> edges = PhotoContourNodes.ReadEdges(geometry.Figures[0]);
            if (edges.Count < 6)
                break;
            Point[] starts = edges.Select(edge => pose.Transform(edge.Start)).ToArray();
            // A zero winding means no usable orientation, so the outward side cannot be decided
            // and the passes stop.
            int winding = ClosedPolyline.Winding(starts.Select(point => new ContourVertex(point, 0)).ToArray());
            if (winding == 0)
                break;
            Point[][] samples = edges.Select(edge => FlattenEdge(edge, tolerance, pose)).ToArray();
            double[] arcs = samples.Select(points => points.Zip(points.Skip(1), (from, to) => (to - from).Length).Sum()).ToArray();
            // Node starts are bucketed into cells one neck limit wide, so any start within that
            // distance lies in the same or an adjacent cell.
            Dictionary<(int X, int Y), List<int>> starting = new();
            for (int id = 0; id < starts.Length; id++)
            {
                var key = CellFor(starts[id], neckLimit);
                if (starting.TryGetValue(key, out List<int>? ids) == false) starting[key] = ids = new();
                ids.Add(id);
            }
            bool changed = false;
            for (int first = 0; first < edges.Count && changed == false && removals < 96; first++)
            {
                var key = CellFor(starts[first], neckLimit);
                for (int dx = -1; dx <= 1 && changed == false; dx++)
                {
                    for (int dy = -1; dy <= 1 && changed == false; dy++)
                    {
                        if (starting.TryGetValue((key.X + dx, key.Y + dy), out List<int>? candidates) == false)
                            continue;
                        foreach (int second in candidates)
                        {
                            int arcCount = (second - first + edges.Count) % edges.Count;
                            // The cut must span at least three edges and leave at least three for
                            // the remaining outline.
                            if (arcCount < 3 || arcCount > edges.Count - 3)
                                continue;
                            Vector gap = starts[second] - starts[first];
                            if (gap.Length <= tolerance || gap.Length > neckLimit)
                                continue;
                            double baseArc = 0;
                            // Summing stops once past 2.5 times the maximum base, since the
                            // candidate is rejected beyond that anyway.
                            for (int arc = 0; arc < arcCount && baseArc <= 2.5 * maximumBase; arc++)
                                baseArc += arcs[(first + arc) % edges.Count];
                            // The detour must be at least 1.5 times the neck width, otherwise the
                            // edges between the two starts are nearly straight.
                            if (baseArc > 2.5 * maximumBase || baseArc < 1.5 * gap.Length)
                                continue;
                            Vector tangent = gap / gap.Length;
                            Point[] stem = samples[(first + edges.Count - 1) % edges.Count];
                            Point[] join = samples[second];
                            if (stem.Length < 2 || join.Length < 2)
                                continue;
                            Vector pullback = stem[^1] - stem[^2];
                            Vector restart = join[1] - join[0];
                            if (pullback.Length <= tolerance || restart.Length <= tolerance)
                                continue;
                            pullback.Normalize();
                            restart.Normalize();
                            // Both the edge entering the neck and the edge leaving it must run
                            // within about 37 degrees of the neck direction, as along one straight
                            // base.
                            if (Vector.Multiply(pullback, tangent) < 0.8 || Vector.Multiply(restart, tangent) < 0.8)
                                continue;

                            // With the winding sign this normal points away from the solid, so
                            // positive arms lie outside the outline.
                            Vector outward = -winding * new Vector(-tangent.Y, tangent.X);
                            Point[] points = Enumerable.Range(0, arcCount)
                                .SelectMany(i => samples[(first + i) % edges.Count]).ToArray();
                            double[] arms = points.Select(point => Vector.Multiply(point - starts[first], outward)).ToArray();
                            double height = arms.Max();
                            // A spike has a narrow neck of at most 0.8 mm, a detour of at least
                            // three neck widths, and a height between the minimum base and 6 mm.
                            bool spike = gap.Length <= 0.8 / mmPerPixel
                                && baseArc >= 3 * gap.Length
                                && height >= Math.Max(minimumBase, 2.5 * gap.Length)
                                && height <= maximumBase;
                            // A notch qualifies when it is 0.2 to 1.5 mm deep, its detour is at
                            // most 5 mm, and the base edges line up within about 18 degrees.
                            bool intentionalGap = height >= 0.2 / mmPerPixel
                                && height <= 1.5 / mmPerPixel
                                && baseArc <= 5 / mmPerPixel
                                && Vector.Multiply(pullback, tangent) >= 0.95
                                && Vector.Multiply(restart, tangent) >= 0.95;
                            // Any point more than the tolerance inside the base line means the
                            // detour is not a single bump on one side.
                            if (arms.Min() < -tolerance)
                                continue;
                            if (spike == false && intentionalGap == false)
                                continue;
                            double[] alongs = points.Select(point => Vector.Multiply(point - starts[first], tangent)).ToArray();
                            // The bump may spread along the base by at most 1.2 mm or twice the
                            // neck width, whichever is larger.
                            if (alongs.Max() - alongs.Min() > Math.Max(1.2 / mmPerPixel, 2 * gap.Length))
                                continue;

                            if (elongated && Math.Abs(Vector.Multiply(outward, axis)) > 0.8)
                                continue;
                            // The pre-increment counts this candidate even when a later check
                            // rejects it.
                            if (++removals > 96)
                                break;
                            // The replacement figure joins the two neck points with one line and
                            // keeps every edge outside the cut.
                            var detail = new List<PathSegment> { new LineSegment(edges[second].Start, true) };
                            for (int i = arcCount; i < edges.Count; i++)
                                detail.Add(edges[(first + i) % edges.Count].Segment.CloneCurrentValue());
                            var detailFigure = new PathFigure(edges[first].Start, detail, true);
                            var detailGeometry = new PathGeometry([detailFigure], geometry.FillRule, geometry.Transform);
                            double detailMinimum = 0.002;
                            double maximumRemoval = spike ? 2.4 : 1.2;
                            // Area lost by the shortcut, in square millimetres, must lie above
                            // 0.002 and within 2.4 for a spike or 1.2 for a notch.
                            double detailArea = Geometry.Combine(geometry, detailGeometry,
                                GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute)
                                .GetArea(tolerance, ToleranceType.Absolute)
                                * mmPerPixel * mmPerPixel;
                            if (detailArea <= detailMinimum || detailArea > maximumRemoval)
                                continue;
                            // The shortcut may add at most a few square tolerances of area, so it
                            // only removes material.
                            if (Geometry.Combine(detailGeometry, geometry, GeometryCombineMode.Exclude, null,
                                    tolerance, ToleranceType.Absolute).GetArea()
                                > 4 * tolerance * tolerance)
                                continue;
                            var contours = PhotoLayoutContours.Read(detailGeometry, tolerance, false);
                            // The result must read back as exactly one valid contour before it
                            // replaces the current outline.
                            if (contours.Count != 1 || contours[0].Validate(out _) == false)
                                continue;
                            geometry = detailGeometry;
                            removed = true;
                            changed = true;
                            break;
                        }
                    }
                }
            }
            if (changed == false)
                break;
        }
        // Null tells the caller that nothing was removed.
        if (removed == false)
            return null;
        geometry.Freeze();
        return geometry;
    }

    private static Point[] FlattenEdge(PhotoContourNodes.Edge edge, double tolerance, Matrix pose)
    {
        var source = new PathGeometry([new PathFigure(edge.Start, [edge.Segment.CloneCurrentValue()], false)]);
        var flattened = source.GetFlattenedPathGeometry(tolerance, ToleranceType.Absolute);
        // The edge start is prepended because the flattened segments list only their end points.
        return new[] { edge.Start }.Concat(flattened.Figures[0].Segments.SelectMany(segment => segment switch
        {
            PolyLineSegment polyline => polyline.Points.AsEnumerable(),
            LineSegment line => new[] { line.Point },
            _ => Enumerable.Empty<Point>(),
        })).Select(pose.Transform).ToArray();
    }

    private static (int X, int Y) CellFor(Point point, double cell)
    {
        return ((int)Math.Floor(point.X / cell), (int)Math.Floor(point.Y / cell));
    }
}
