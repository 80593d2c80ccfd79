using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Finds the inner corner a photo pointer names, and rebuilds an outline with
/// the knots approached from outside removed. Both question the same finished
/// profile with the same predicates, without sharing state machines.
/// </summary>
static class InnerCornerTarget
{
    // The whole modifier is reach-bounded. The angle and depth conditions do
    // not accumulate around the knot, so without the ball every concave knot
    // would answer and the pointer would vote for everything.
    internal static Target? FindDeepest(Geometry outline, Matrix pose, Point pointer, double reach, double tolerance)
    {
        // Candidate knots are sought only within the figures of the flattened path, and closed,
        // filled figures with at least three edges are the only ones considered.
        var geometry = PathGeometry.CreateFromGeometry(outline);
        var display = geometry.Transform?.Value ?? Matrix.Identity;
        display.Append(pose);
        Target? answer = null;
        var deepest = double.NegativeInfinity;
        var bestSymmetry = double.PositiveInfinity;
        var nearest = double.PositiveInfinity;
        // Knot membership is tested in geometry space, before the pose is applied, so the lookups
        // below transform by the geometry's own matrix only.
        var corners = PhotoContourNodes.BoundaryKnots(outline, reach / 120d).ToHashSet();
        for (var i = 0; i < geometry.Figures.Count; i++)
        {
            var figure = geometry.Figures[i];
            if (!figure.IsClosed || !figure.IsFilled)
                continue;
            var edges = PhotoContourNodes.ReadEdges(figure);
            if (edges.Count < 3)
                continue;
            // Winding sign times the determinant's sign, so a mirroring pose flips which turn
            // counts as inner.
            var sense = Math.Sign(edges.Sum(edge => Vector.CrossProduct((Vector)edge.Start, (Vector)edge.End)) * display.Determinant);
            var positions = edges.Select(edge => display.Transform(edge.Start)).ToArray();
            var inside = positions.Select(position => (position - pointer).LengthSquared <= reach * reach).ToArray();
            // Knots hidden under one another answer to the same surviving chord.
            // Modifying the deepest knot removes the rest with it, so stacked
            // copies have to weigh the chord once and report one candidate.
            var chords = new (Point Start, Point End)[edges.Count];
            // Start the run scan at a knot outside the ball so no run of inside knots wraps past
            // index zero unsplit. If every knot is inside, each knot's chord is simply its two
            // neighbours.
            var start = Array.FindIndex(inside, value => !value);
            if (start < 0)
                for (var k = 0; k < edges.Count; k++)
                    chords[k] = (positions[(k + edges.Count - 1) % edges.Count], positions[(k + 1) % edges.Count]);
            else
                for (var k = 1; k < edges.Count; k++)
                {
                    if (!inside[(start + k) % edges.Count])
                        continue;
                    var first = k;
                    while (k < edges.Count && inside[(start + k) % edges.Count])
                        k++;
                    // The chord spans from the last outside knot before the run to the first
                    // outside knot after it.
                    var chord = (positions[(start + first - 1) % edges.Count], positions[(start + k) % edges.Count]);
                    for (var node = first; node < k; node++) chords[(start + node) % edges.Count] = chord;
                }
            var answered = new HashSet<(Point, Point)>();
            for (var k = 0; k < edges.Count; k++)
            {
                if (!inside[k]) continue;
                var arriving = edges[(k + edges.Count - 1) % edges.Count];
                var departing = edges[k];
                if (!corners.Contains(geometry.Transform?.Value is { } boundaryPose ? boundaryPose.Transform(departing.Start) : Matrix.Identity.Transform(departing.Start))) continue;
                // Tangents are sampled at 0.9 and 0.1 along the edges, not at the endpoints, so
                // curved segments give their direction at the knot.
                var arriveVector = display.Transform(departing.Start) - display.Transform(PhotoContourNodes.At(arriving, 0.9));
                var leaveVector = display.Transform(PhotoContourNodes.At(departing, 0.1)) - display.Transform(departing.Start);
                // Degenerate tangents give no meaningful angle and are skipped.
                if (arriveVector.LengthSquared < 1e-16 || leaveVector.LengthSquared < 1e-16) continue;
                var angle = -Math.Atan2(Vector.CrossProduct(arriveVector, leaveVector), Vector.Multiply(arriveVector, leaveVector));
                // Only turns of more than 0.02 radians in the inner sense count; straighter knots
                // are left alone.
                if (angle * sense < 0.02) continue;
                answered.Add(chords[k]);
            }
            for (var k = 0; k < edges.Count; k++)
            {
                if (!inside[k] || !answered.Contains(chords[k])) continue;
                if (!corners.Contains(geometry.Transform?.Value is { } boundaryPose ? boundaryPose.Transform(edges[k].Start) : Matrix.Identity.Transform(edges[k].Start))) continue;
                var candidate = positions[k];
                var distance = (candidate - pointer).LengthSquared;
                if (distance > reach * reach)
                    continue;
                var chord = chords[k];
                var difference = chord.End - chord.Start;
                if (difference.LengthSquared < 1e-16)
                    continue;
                // Depth is the perpendicular distance from the chord; symmetry is the offset along
                // it from the chord's midpoint. For a chord from (0,0) to (4,0), a knot at (1,2)
                // has depth 2 and symmetry 1.
                var depth = Math.Abs(Vector.CrossProduct(difference, candidate - chord.Start)) / difference.Length;
                var middle = chord.Start + difference / 2;
                var symmetry = Math.Abs(Vector.Multiply(candidate - middle, difference)) / difference.Length;
                var tied = Math.Abs(depth - deepest) <= tolerance;
                // Ties in depth within tolerance go to the more central knot, then to the one
                // nearer the pointer.
                if (depth < deepest - tolerance || (tied && (symmetry > bestSymmetry + tolerance || (Math.Abs(symmetry - bestSymmetry) <= tolerance && distance >= nearest))))
                    continue;
                deepest = Math.Max(deepest, depth);
                bestSymmetry = symmetry;
                nearest = distance;
                // Scope lists every inside knot sharing this chord, which is the set the rebuild
                // may remove.
                answer = new Target(candidate, i, k, chord.Start, chord.End, Enumerable.Range(0, edges.Count).Where(at => inside[at] && chords[at] == chords[k]).ToArray());
            }
        }
        return answer;
    }

    // The reference branch is addressed by its knot, not by its chord: the
    // chord left when the knot goes, and keys keyed to it would arrive already
    // stale. What stands in the knot's place is re-read from the result rather
    // than being known up front — curving alone trims it, deepening it opens
    // new candidates, and neither outcome is decided yet when this builds.
    internal sealed record Target(Point Knot, int Figure, int Node, Point Start, Point End, int[] Scope);
    internal static Geometry RemoveHigherKnots(
        Geometry outline,
        Matrix pose,
        Target target,
        double radius,
        double tolerance,
        Point pointer,
        double reach)
    {
        // A cloned copy is rebuilt so the caller's outline is returned untouched whenever the
        // rebuild is refused.
        var geometry = PathGeometry.CreateFromGeometry(outline).CloneCurrentValue();
        var figure = geometry.Figures[target.Figure];
        var edges = PhotoContourNodes.ReadEdges(figure);
        var display = geometry.Transform?.Value is { } geometryPose ? geometryPose : Matrix.Identity;
        display.Append(pose);
        var chord = target.End - target.Start;
        if (chord.LengthSquared < 1e-16)
            return outline;
        var middle = target.Start + chord / 2;
        double Depth(Point point) => Math.Abs(Vector.CrossProduct(chord, point - target.Start)) / chord.Length;
        double Symmetry(Point point) => Math.Abs(Vector.Multiply(point - middle, chord)) / chord.Length;
        var depth = Depth(target.Knot);
        var symmetry = Symmetry(target.Knot);
        // Only knots within two radii of the reference are removed, and only
        // those shallower than it, or as deep and no more central.
        var discard = target.Scope.Where(index => index != target.Node).Where(index =>
        {
            var candidate = display.Transform(edges[index].Start);
            // Knots farther than two radii plus tolerance from the reference stay.
            if ((candidate - target.Knot).Length > 2 * radius + tolerance)
                return false;
            return Depth(candidate) < depth - tolerance ||
                (Math.Abs(Depth(candidate) - depth) <= tolerance && Symmetry(candidate) >= symmetry - tolerance);
        }).ToHashSet();
        var kept = Enumerable.Range(0, edges.Count).Where(index => !discard.Contains(index)).ToArray();
        // Nothing removed, or fewer than three knots left, returns the outline as given.
        if (discard.Count == 0 || kept.Length < 3)
            return outline;
        // Where edges were removed, the retained edge before them closes with
        // a straight line to the next retained start. Other retained edges
        // keep segments that are still correct for their unchanged geometry.
        var segments = kept.Select((index, at) =>
            kept[(at + 1) % kept.Length] is var next && next != (index + 1) % edges.Count
                ? (PathSegment)new LineSegment(edges[next].Start, true)
                : edges[index].Segment.CloneCurrentValue());
        geometry.Figures[target.Figure] = new PathFigure(edges[kept[0]].Start, segments, true) { IsFilled = figure.IsFilled };
        // Each figure must still read as one valid contour, or the rebuild is dropped.
        var contours = PhotoLayoutContours.Read(geometry, tolerance, false);
        if (contours.Count != geometry.Figures.Count || contours.Any(contour => !contour.Validate(out _)))
            return outline;
        // Rebuilding can change something else: a depth tie resolved by reach
        // picks one of several equal branches, and the removed segments may
        // have held the ring together elsewhere. Any change outside the
        // pointer's reach rejects the rebuild.
        var before = BoardRecessProfile.Transform(outline, pose);
        var after = BoardRecessProfile.Transform(geometry, pose);
        var opened = Geometry.Combine(before, after, GeometryCombineMode.Xor, null, tolerance, ToleranceType.Absolute);
        var ball = new EllipseGeometry(pointer, reach + tolerance, reach + tolerance);
        // The symmetric difference outside the ball may hold at most an area of four tolerances
        // squared, enough for rounding noise but not for a real change.
        if (Geometry.Combine(opened, ball, GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute).GetArea(tolerance, ToleranceType.Absolute) > 4 * tolerance * tolerance)
            return outline;
        return geometry;
    }
}
