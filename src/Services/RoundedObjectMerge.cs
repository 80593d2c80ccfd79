using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class RoundedObjectMerge
{
    /// <summary>
    /// True when second lies within tolerance of first: a cheap bounds test first, then first
    /// unioned with a 2×tolerance-wide band around its edge is tested against second's fill.
    /// </summary>
    internal static bool CanTouch(Geometry first, Geometry second, double tolerance)
    {
        Rect near = first.Bounds;
        near.Inflate(tolerance, tolerance);
        if (!near.IntersectsWith(second.Bounds)) return false;
        PathGeometry boundary = first.GetWidenedPathGeometry(new Pen(Brushes.Black, 2 * tolerance), tolerance / 4,
            ToleranceType.Absolute);
        return Geometry.Combine(first, boundary, GeometryCombineMode.Union, null,
            tolerance / 4, ToleranceType.Absolute).FillContainsWithDetail(
                second, tolerance / 4, ToleranceType.Absolute) != IntersectionDetail.Empty;
    }

    internal static Result Create(IReadOnlyList<Geometry> shapes, double radius,
        double tolerance, bool allowSmaller = false)
    {
        if (shapes.Count < 2 || !double.IsFinite(radius) || radius <= 0
            || !double.IsFinite(tolerance) || tolerance <= 0)
            throw new ArgumentException("Mindestens zwei berührende Konturen und einen gültigen Radius wählen.");
        PathGeometry combined = PathGeometry.CreateFromGeometry(shapes[0]).CloneCurrentValue();
        const int maximumJunctions = 64;
        foreach (Geometry shape in shapes.Skip(1))
            combined = Geometry.Combine(combined, shape, GeometryCombineMode.Union, null,
                tolerance, ToleranceType.Absolute);
        // Nur Knoten, an denen mindestens zwei Objekte anliegen, gelten als
        // Verbindungspunkt.
        var points = new List<Point>();
        foreach (Point knot in PhotoContourNodes.Knots(combined))
        {
            int occupied = 0;
            foreach (Geometry shape in shapes)
            {
                // A knot counts as occupied by a shape when that shape's contour passes within
                // 4×tolerance of it; counting stops at two.
                var contact = new ContourSnap(knot, 4 * tolerance);
                contact.Consider(shape, new Vector());
                if (contact.HasMatch && ++occupied == 2) break;
            }
            // Knots within 4×tolerance of an already kept junction are dropped, so one joint
            // yields one point.
            if (occupied < 2 || points.Any(point => (point - knot).Length <= 4 * tolerance))
                continue;
            points.Add(knot);
            // The check runs after adding, so up to maximumJunctions points are accepted and the
            // next one throws.
            if (points.Count > maximumJunctions)
                throw new ArgumentException(
                    "Zu viele Übergänge. Bitte weniger Objekte gleichzeitig verschmelzen.");
        }
        int junctions = 0;
        double actualRadius = radius;
        var timer = Stopwatch.StartNew();
        // A union that is not one valid ring, for example one that only touches at a point, takes
        // the widen-and-shrink route; a valid single outline is rounded knot by knot instead.
        if (!Contour(combined))
        {
            if (points.Count == 0)
                // Räumlich getrennte Objekte nicht gewaltsam verbinden: das wäre
                // eine andere Form und Breite als der Designer gewählt hat.
                throw new ArgumentException("Die ausgewählten Objekte müssen sich berühren oder überlappen.");
            PathGeometry baseline = combined;
            PathGeometry? accepted = null;
            // Falls erlaubt, werden schrittweise kleinere Radien versucht; der erste
            // gültige Umriss wird übernommen.
            foreach (double factor in allowSmaller
                ? new[] { 1, .75, .5, .25, 0.125 } : new[] { 1.0 })
            {
                double candidateRadius = radius * factor;
                // Growing by the radius and then shrinking again closes gaps and notches narrower
                // than about twice the radius between the shapes.
                PathGeometry middle = Merge(baseline, Domain(baseline, candidateRadius),
                    GeometryCombineMode.Union);
                PathGeometry rounded = Merge(middle, Domain(middle, candidateRadius),
                    GeometryCombineMode.Exclude);
                // The fill added by the close step is kept only inside circles of 4×radius around
                // the junctions, so the outline elsewhere stays as it was.
                var restoreGroup = new GeometryGroup { FillRule = FillRule.Nonzero };
                foreach (Point junction in points)
                    restoreGroup.Children.Add(new EllipseGeometry(junction,
                        4 * candidateRadius, 4 * candidateRadius));
                PathGeometry restore = Merge(Merge(rounded, baseline, GeometryCombineMode.Exclude),
                    restoreGroup, GeometryCombineMode.Intersect);
                PathGeometry candidate = Merge(baseline, restore, GeometryCombineMode.Union);
                // With allowSmaller the factors give radius, 0.75, 0.5, 0.25 and 0.125 of it; 4 mm
                // is tried as 4, 3, 2, 1 and 0.5.
                if (Contour(candidate) && !shapes.Any(shape =>
                    !ContourAreaContainment.Contains(candidate, shape, tolerance)))
                {
                    accepted = candidate;
                    actualRadius = candidateRadius;
                    break;
                }
            }
            // junctions reports every detected contact point on this route, not only the ones that
            // changed.
            combined = accepted
                ?? throw new ArgumentException("Die Berührung ergibt noch keinen gültigen gemeinsamen Umriss. Objekte etwas weiter überlappen lassen.");
            junctions = points.Count;
        }
        else foreach (Point point in points)
        {
            // The knots are read again each time because each rounding rebuilds combined and moves
            // its nodes.
            Point knot = PhotoContourNodes.Knots(combined).ToArray().MinBy(candidate => (candidate - point).LengthSquared);
            // Convex or unmatched contacts are skipped and not counted as junctions.
            if ((knot - point).Length > 4 * tolerance || !Concave(combined, knot)) continue;
            try
            {
                // actualRadius ends as the smallest radius used at any junction.
                combined = Round(combined, knot, out double local);
                actualRadius = Math.Min(actualRadius, local);
            }
            catch (ArgumentException)
            {
                throw new ArgumentException("R2 passt an einem Übergang nicht auf beide Konturseiten. Objekte etwas verschieben oder weiter überlappen lassen.");
            }

            junctions++;
        }
        // Jede ursprüngliche Fläche muss im Ergebnis enthalten bleiben.
        if (!Contour(combined) || shapes.Any(shape => !ContourAreaContainment.Contains(
            combined, shape, tolerance)))
            throw new ArgumentException("Die R2-Verschmelzung muss alle ursprünglichen Objektflächen erhalten.");
        combined.Freeze();
        return new Result(combined, junctions, junctions > 0 ? actualRadius : 0);

        // Valid means exactly one outer ring, exactly one figure and a ring that passes its own
        // validation.
        bool Contour(Geometry shape) =>
            PhotoLayoutContours.Read(shape, tolerance,
                exterior: true) is [var ring]
            && PathGeometry.CreateFromGeometry(shape).Figures.Count == 1
            && ring.Validate(out _);

        PathGeometry Round(PathGeometry outline, Point knot, out double actual)
        {
            // Other concave junctions more than 4×tolerance away must still have a knot nearby
            // after rounding; otherwise the radius has swallowed them.
            var protectedJunctions = points
                .Where(point => (point - knot).Length > 4 * tolerance && Concave(outline, point))
                .ToArray();
            PathGeometry Attempt(double requested, out double used)
            {
                PathGeometry rounded = ContourCornerRadius.Apply(outline, Matrix.Identity, knot,
                    requested, tolerance, out used, allowConvex: false, boundaryTolerance: tolerance,
                    searchBudgetMilliseconds: 2000, cutJunction: false);
                Point[] remaining = PhotoContourNodes.Knots(rounded).ToArray();
                if (protectedJunctions.Any(point => !remaining.Any(other =>
                    (other - point).Length <= 4 * tolerance)))
                    throw new ArgumentException("Der Radius würde einen benachbarten Anschluss überdecken.");
                return rounded;
            }
            // Without allowSmaller a failed full radius propagates and the caller reports it; with
            // it, the search below runs.
            try { return Attempt(radius, out actual); }
            catch (ArgumentException) when (allowSmaller) { }
            // Radius halbieren, bis er passt; danach zwischen passendem und
            // abgelehntem Wert eingrenzen.
            double low = 0, high = radius; PathGeometry? best = null;
            // Halving stops once the request drops to 2×tolerance or below, or after 10 s in total
            // measured from the start of Create; with radius 4 and tolerance 0.1 it tries 2, 1,
            // 0.5, 0.25.
            for (double requested = radius / 2; requested > 2 * tolerance
                && timer.ElapsedMilliseconds < 10000; requested /= 2)
            {
                try { best = Attempt(requested, out double used); low = used; break; }
                catch (ArgumentException) { high = requested; }
            }
            if (best == null)
                throw new ArgumentException("An diesem Anschluss passt auch kein kleinerer Radius.");
            // Up to six bisection steps between the last accepted used radius and the last
            // rejected request, ending once the gap is within tolerance.
            for (int step = 0; step < 6 && high - low > tolerance
                && timer.ElapsedMilliseconds < 10000; step++)
            {
                try { best = Attempt((low + high) / 2, out double used); low = used; }
                catch (ArgumentException) { high = (low + high) / 2; }
            }
            // low is the radius the rounding actually used, which can be below the request.
            actual = low;
            return best;
        }

        PathGeometry Merge(Geometry a, Geometry b, GeometryCombineMode mode) =>
            Geometry.Combine(a, b, mode, null, tolerance, ToleranceType.Absolute);

        // Band of width 2r around the shape's outline with round joins, so union extends the shape
        // by r and exclude cuts r back.
        PathGeometry Domain(Geometry shape, double r) => shape.GetOutlinedPathGeometry(tolerance,
                ToleranceType.Absolute).GetWidenedPathGeometry(
                new Pen(Brushes.Black, 2 * r) { LineJoin = PenLineJoin.Round }, tolerance,
                ToleranceType.Absolute);
    }

    /// <summary>
    /// Only the first figure with an edge starting exactly at the knot, within 1e-6, is checked;
    /// with none, the knot counts as not concave.
    /// </summary>
    private static bool Concave(PathGeometry shape, Point knot)
    {
        // Innenecke: Kreuzprodukt der Tangenten entgegen dem Umlaufsinn der Figur.
        Matrix pose = shape.Transform?.Value ?? Matrix.Identity;
        foreach (PathFigure figure in shape.Figures)
        {
            List<PhotoContourNodes.Edge> edges = PhotoContourNodes.ReadEdges(figure);
            int index = edges.FindIndex(edge => (pose.Transform(edge.Start) - knot).LengthSquared < 1e-12);
            if (index < 0) continue;
            PhotoContourNodes.Edge incoming = edges[(index + edges.Count - 1) % edges.Count];
            PhotoContourNodes.Edge outgoing = edges[index];
            Vector before = pose.Transform(incoming.End) - pose.Transform(PhotoContourNodes.At(incoming, .999));
            Vector after = pose.Transform(PhotoContourNodes.At(outgoing, .001)) - pose.Transform(outgoing.Start);
            int winding = ClosedPolyline.Winding(edges
                .Select(edge => new ContourVertex(pose.Transform(edge.Start), 0)).ToArray());
            // The sign of the turn is normalised by the figure's winding; a relative threshold
            // keeps nearly straight knots from counting as concave.
            return Vector.CrossProduct(before, after) * winding
                < -1e-7 * before.Length * after.Length;
        }
        return false;
    }

    internal sealed record Result(PathGeometry Shape, int Junctions, double MinimumRadius);
}
