using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class RecessCutSupportFillet
{
    internal static PathGeometry? TryCreate(Geometry shape, Point corner, double radius)
    {
        var path = PathGeometry.CreateFromGeometry(shape);
        if (path.Figures.Count != 1 || !path.Figures[0].IsClosed) return null;
        var pose = path.Transform?.Value ?? Matrix.Identity; if (!pose.HasInverse) return null;
        var local = pose; local.Invert(); var edges = PhotoContourNodes.ReadEdges(path.Figures[0]);
        if (edges.Count < 4) return null;
        int start = Enumerable.Range(0, edges.Count).MinBy(index => (pose.Transform(edges[index].Start) - corner).LengthSquared);
        if ((pose.Transform(edges[start].Start) - corner).Length > .04) return null;
        // Tries ever wider runs of edges around the corner, from 1 up to 24 but always leaving at
        // least 3 edges untouched, and every split of that run before and after the corner; the
        // first candidate that validates wins.
        for (int span = 1; span <= Math.Min(24, edges.Count - 3); span++) for (int removedBefore = 0; removedBefore <= span; removedBefore++)
        {
            int incomingIndex = (start - 1 - removedBefore + edges.Count) % edges.Count, outgoingIndex = (start + span - removedBefore) % edges.Count;
            var incoming = edges[incomingIndex]; var outgoing = edges[outgoingIndex];
            if (incoming.Segment is not LineSegment || outgoing.Segment is not LineSegment) continue;
            var startPoint = pose.Transform(incoming.Start); var endPoint = pose.Transform(outgoing.End);
            var d1 = corner - startPoint; var d2 = endPoint - corner; var len1 = d1.Length; var len2 = d2.Length;
            if (len1 < 1e-8 || len2 < 1e-8) continue; d1 /= len1; d2 /= len2;
            double cross = Vector.CrossProduct(d1, d2);
            if (Math.Abs(cross) < .01) continue;
            // Intersects the incoming line through startPoint with the outgoing line through the
            // corner; because cross is at least .01 in size, the lines are far from parallel.
            var apex = startPoint + d1 * (Vector.CrossProduct(corner - startPoint, d2) / cross);
            if ((apex - corner).Length > radius / 2) continue;
            // The tangent setback is radius·tan(turn/2): a 90° turn with radius 2 sets each
            // tangent point 2 back from the apex.
            double angle = Math.Atan2(cross, d1 * d2); double cut = radius * Math.Tan(Math.Abs(angle) / 2);
            var setback1 = apex - d1 * cut; var setback2 = apex + d2 * cut;
            double t1 = (setback1 - startPoint) * d1, t2 = (setback2 - corner) * d2;
            // Both tangent points must fall on their straight edges, or the arc would need to
            // reach past them.
            if (t1 < 0 || t1 > len1 || t2 < 0 || t2 > len2) continue;
            bool continuous = true;
            for (int index = (incomingIndex + 1) % edges.Count; index != outgoingIndex; index = (index + 1) % edges.Count)
            {
                if (edges[index].Segment is ArcSegment)
                {
                    continuous = false; break;
                }
                foreach (double fraction in new[] { 0, .25, .5, .75, 1 })
                {
                    var offset = pose.Transform(PhotoContourNodes.At(edges[index], fraction)) - apex;
                    // Every removed edge must lie within 2·radius of the apex and within .35 of
                    // one of the two lines, so only a near-straight corner is rounded.
                    if (offset.Length > 2 * radius || Math.Min(Math.Abs(Vector.CrossProduct(d1, offset)), Math.Abs(Vector.CrossProduct(d2, offset))) > .35) { continuous = false; break; }
                }
                if (!continuous) break;
            }
            if (!continuous) continue;
            var replacement = new List<PathSegment>();
            if ((setback1 - startPoint).Length > 1e-7) replacement.Add(new LineSegment(local.Transform(setback1), true));
            replacement.Add(ContourCornerRadius.LocalArc(local.Transform(setback2), radius, angle, local));
            if ((endPoint - setback2).Length > 1e-7) replacement.Add(new LineSegment(outgoing.End, true));
            // The replacement figure starts at incoming.Start and closes back there, which is why
            // incomingIndex itself is skipped.
            for (int index = (outgoingIndex + 1) % edges.Count; index != incomingIndex; index = (index + 1) % edges.Count) replacement.Add(edges[index].Segment.CloneCurrentValue());
            var candidateGeometry = new PathGeometry([new PathFigure(incoming.Start, replacement, true) { IsFilled = true }], path.FillRule, path.Transform);
            // The candidate is accepted only as a single contour that validates.
            var contours = PhotoLayoutContours.Read(candidateGeometry, .005, false);
            if (contours.Count == 1 && contours[0].Validate(out _)) { candidateGeometry.Freeze(); return candidateGeometry; }
        }
        return null;
    }
}
