using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class ContourCornerRadius
{
    /// <summary>
    /// Rounds the corner whose start knot lies within tolerance of the given point, measured after
    /// the figure transform and pose. The result is a frozen clone with that one figure replaced.
    /// Any failure throws ArgumentException, and actualRadius stays 0 in that case.
    /// </summary>
    internal static PathGeometry Apply(
        Geometry geometry,
        Matrix pose,
        Point knot,
        double requestedRadius,
        double tolerance,
        out double actualRadius,
        bool removeBlockingKnots = true,
        double? boundaryTolerance = null,
        int searchBudgetMilliseconds = 2_000,
        bool allowConvex = false,
        bool cutJunction = false)
    {
        actualRadius = 0;
        if (!double.IsFinite(requestedRadius) || requestedRadius <= 0)
            throw new ArgumentException("Gib einen positiven Radius ein.");
        if (!double.IsFinite(tolerance) || tolerance <= 0 ||
            !double.IsFinite(knot.X) || !double.IsFinite(knot.Y))
            throw new ArgumentException("Die Kontur enthält ungültige Koordinaten.");

        var source = PathGeometry.CreateFromGeometry(geometry).CloneCurrentValue();
        var display = source.Transform?.Value ?? Matrix.Identity;
        // Reads display when it is called, not when it is declared, so at the call below the pose
        // appended before that call is already included and distances compare with the knot in
        // posed coordinates.
        void MergeLocalLines(List<PhotoContourNodes.Edge> current)
        {
            // Walks backwards so RemoveAt never shifts an unvisited index. The count floor of 3
            // keeps a closed figure. cut 0 pairs with the last edge across the wrap.
            for (var cut = current.Count - 1; cut >= 0 && current.Count > 3; cut--)
            {
                var before = (cut + current.Count - 1) % current.Count;
                var a = current[before];
                var b = current[cut];
                if (a.Segment is not LineSegment || b.Segment is not LineSegment) continue;
                var cutPoint = display.Transform(b.Start);
                // The clicked knot itself is never merged away, and only knots within 2 *
                // requestedRadius of it are candidates, so distant geometry stays untouched.
                if ((cutPoint - knot).Length <= tolerance || (cutPoint - knot).Length > 2 * requestedRadius) continue;
                var incoming = cutPoint - display.Transform(a.Start);
                var outgoing = display.Transform(b.End) - cutPoint;
                // Merges only when both lines point the same way (positive dot) and the relative
                // cross product is at most 1e-8. A reversal or a real bend is kept.
                if (incoming.Length <= tolerance || outgoing.Length <= tolerance ||
                    Vector.Multiply(incoming, outgoing) <= 0 ||
                    Math.Abs(Vector.CrossProduct(incoming, outgoing)) > 1e-8 * incoming.Length * outgoing.Length)
                    continue;
                current[before] = new(a.Start, b.End, new LineSegment(b.End, true));
                current.RemoveAt(cut);
            }
        }
        display.Append(pose);
        if (!display.HasInverse) throw new ArgumentException("Die Objekttransformation ist nicht umkehrbar.");
        var inverse = display;
        inverse.Invert();
        var best = double.PositiveInfinity;
        var figure = -1;
        var knotEdge = -1;
        List<PhotoContourNodes.Edge>? selected = null;
        // Only closed, filled figures are searched, and the nearest edge start over all of them
        // wins.
        for (var contour = 0; contour < source.Figures.Count; contour++)
        {
            if (!source.Figures[contour].IsClosed || !source.Figures[contour].IsFilled) continue;
            var current = PhotoContourNodes.ReadEdges(source.Figures[contour]);
            if (removeBlockingKnots) MergeLocalLines(current);
            for (var index = 0; index < current.Count; index++)
            {
                var distance = (display.Transform(current[index].Start) - knot).Length;
                if (distance >= best) continue;
                best = distance;
                figure = contour;
                knotEdge = index;
                selected = current;
            }
        }
        if (selected is null || best > tolerance)
            throw new ArgumentException("Einen vorhandenen Eckknoten anklicken.");

        var photo = new PathGeometry(
            new[] { source.Figures[figure] }, source.FillRule, new MatrixTransform(display));
        var outers = PhotoLayoutContours.Read(photo, tolerance, false);
        // The chosen figure must read as exactly one outer contour. Its winding sign decides below
        // which turns count as inner corners.
        if (outers.Count != 1) throw new ArgumentException("Die gewählte Außenkontur ist nicht gültig.");
        var currentWinding = ClosedPolyline.Winding(outers[0].Vertices);
        var edges = selected.Count;
        var clock = Stopwatch.StartNew();
        // The budget is clamped to 1..2000 ms, and attempts stop at 1024, so the search always
        // ends.
        var budget = Math.Clamp(searchBudgetMilliseconds, 1, 2_000);
        var attempts = 0;
        // skipped edges between the two sides are dropped from the result. For each count,
        // blockSize moves the dropped run backwards. Example: skipped 0 uses edges knotEdge-1 and
        // knotEdge, which meet at the knot. skipped 1 with blockSize 0 uses knotEdge-1 and
        // knotEdge+1 and drops edge knotEdge.
        var maximumSkipped = Math.Min(edges - 2, 256);
        for (var skipped = 0; skipped <= maximumSkipped && attempts < 1_024 && clock.ElapsedMilliseconds <= budget; skipped++)
        for (var blockSize = 0; blockSize <= skipped && attempts < 1_024 && clock.ElapsedMilliseconds <= budget; blockSize++)
        {
            if (++attempts > 1_024 || clock.ElapsedMilliseconds > budget) break;
            var innerStart = skipped - blockSize;
            var first = (knotEdge - 1 - blockSize + edges) % edges;
            var second = (knotEdge + innerStart) % edges;
            var firstEdge = selected[first];
            var secondEdge = selected[second];
            var firstStart = display.Transform(firstEdge.Start);
            var firstEnd = display.Transform(firstEdge.End);
            var secondStart = display.Transform(secondEdge.Start);
            var secondEnd = display.Transform(secondEdge.End);
            var incoming = firstEnd - firstStart;
            var outgoing = secondEnd - secondStart;
            var incomingLength = incoming.Length;
            var outgoingLength = outgoing.Length;
            if (incomingLength <= tolerance || outgoingLength <= tolerance) continue;
            incoming /= incomingLength;
            outgoing /= outgoingLength;
            var cross = Vector.CrossProduct(incoming, outgoing);
            var turn = Math.Atan2(cross, incoming * outgoing);
            // Near-straight (under 0.001 rad) and near-reversing turns give no usable tangent
            // circle.
            if (Math.Abs(turn) < 0.001 || Math.Abs(turn) > Math.PI - 1e-3) continue;
            // Two lines turning with the winding form an outer corner and are skipped unless
            // allowConvex is set.
            if (!allowConvex && firstEdge.Segment is LineSegment && secondEdge.Segment is LineSegment &&
                turn * currentWinding >= 0)
                continue;

            var curvedCut = cutJunction &&
                            (firstEdge.Segment is not LineSegment || secondEdge.Segment is not LineSegment);
            // Intersection of the two chord lines. cross is nonzero here because of the turn check
            // above.
            var corner = firstStart + incoming * (Vector.CrossProduct(secondStart - firstStart, outgoing) / cross);
            var radius = requestedRadius;
            Point start, end;

            bool InCorner(Point point)
            {
                var sign = Math.Sign(Vector.CrossProduct(corner - start, end - start));
                return sign * Vector.CrossProduct(corner - start, point - start) >= -tolerance * (corner - start).Length &&
                       sign * Vector.CrossProduct(end - corner, point - corner) >= -tolerance * (end - corner).Length &&
                       sign * Vector.CrossProduct(start - end, point - end) >= -tolerance * (start - end).Length;
            }
            // Tangent length from the corner, r * tan(|turn| / 2). Example: a 90° turn with r = 5
            // gives offset 5.
            var offset = radius * Math.Tan(Math.Abs(turn) / 2);
            if (offset <= tolerance) continue;
            start = corner - incoming * offset;
            end = corner + outgoing * offset;
            // Tangent points as parameters along each chord. For lines both must land in [0, 1],
            // otherwise the arc would not fit on the sides.
            var atA = (start - firstStart) * incoming / incomingLength;
            var atB = (end - secondStart) * outgoing / outgoingLength;
            if (firstEdge.Segment is not LineSegment || secondEdge.Segment is not LineSegment)
            {
                // Curved sides replace the straight estimate with true tangent points. Turn and
                // corner are then recomputed from the curve tangents there.
                if (!CurveTangency(
                        firstEdge, secondEdge, display, radius, allowConvex ? Math.Sign(turn) : -currentWinding, tolerance,
                        ref atA, ref atB, out start, out end, out incoming, out outgoing, multipleStarts: cutJunction, oppositeSide: allowConvex))
                    continue;
                turn = Math.Atan2(Vector.CrossProduct(incoming, outgoing), incoming * outgoing);
                if (Math.Abs(turn) < 0.001 || Math.Abs(turn) >= Math.PI - 1e-3 ||
                    (!allowConvex && turn * currentWinding >= 0)) continue;
                corner = start + incoming * (Vector.CrossProduct(end - start, outgoing) /
                                             Vector.CrossProduct(incoming, outgoing));
            }
            else if (atA < 0 || atA > 1 || atB < 0 || atB > 1) continue;
            // Left normal of the incoming direction, signed by the turn, so the centre lies on the
            // inner side of the bend.
            var center = start + new Vector(-incoming.Y, incoming.X) * (Math.Sign(turn) * radius);
            var arcDisc = new EllipseGeometry(center, radius + tolerance, radius + tolerance);
            // For a curved cut, everything removed must lie within the farther tangent point's
            // distance from the knot, capped at 4 * radius.
            var curvedCutMargin = (start - knot).Length;
            curvedCutMargin = Math.Max(curvedCutMargin, (end - knot).Length) + tolerance;
            if (curvedCut && curvedCutMargin > 4 * radius + tolerance) continue;

            bool InRoundingArea(Point point) => curvedCut
                ? (point - knot).Length <= curvedCutMargin
                : InCorner(point) ||
                  (removeBlockingKnots && skipped > 0 && (point - center).Length <= radius + tolerance);
            var hasUnmovedBlockingKnot = false;
            for (var block = 0; block <= skipped && !hasUnmovedBlockingKnot; block++)
            {
                // block == skipped reaches the second edge itself, and only its start is sampled.
                // Dropped curved edges are sampled 8 times.
                var index = (first + 1 + block) % edges;
                var edge = selected[index];
                var samples = block == skipped || edge.Segment is LineSegment ? 1 : 8;
                for (var sample = 0; !hasUnmovedBlockingKnot && sample < samples; sample++)
                    hasUnmovedBlockingKnot = !InRoundingArea(display.Transform(
                        PhotoContourNodes.At(edge, (double)sample / samples)));
            }
            if (hasUnmovedBlockingKnot) continue;
            // The trimmed tails of curved sides must also lie in the rounding area, otherwise the
            // arc would cut material away elsewhere.
            if (firstEdge.Segment is not LineSegment || secondEdge.Segment is not LineSegment)
                for (var sample = 0; sample <= 8; sample++)
                {
                    var fraction = sample / 8d;
                    if (!InRoundingArea(display.Transform(PhotoContourNodes.At(
                            firstEdge, atA + (1 - atA) * fraction))) ||
                        !InRoundingArea(display.Transform(PhotoContourNodes.At(
                            secondEdge, atB * fraction))))
                        hasUnmovedBlockingKnot = true;
                    if (hasUnmovedBlockingKnot) break;
                }
            if (hasUnmovedBlockingKnot) continue;

            // Local source coordinates are preserved. Only the interior inset connects local_A -> arc -> local_B.
            var segments = new List<PathSegment>();
            // The new points are mapped back to local coordinates, so the stored figure keeps its
            // own transform.
            var localStart = inverse.Transform(start);
            var localEnd = inverse.Transform(end);
            if (atA > 1e-9) segments.Add(PhotoContourNodes.Split(firstEdge, atA, localStart).Item1);
            segments.Add(LocalArc(localEnd, radius, turn, inverse));
            if (atB < 1 - 1e-9)
                segments.Add(PhotoContourNodes.Split(secondEdge, atB, localEnd).Item2);
            var copyIndex = (second + 1) % edges;
            // Copies the untouched edges from after second round to first. The skipped ones are
            // left out.
            while (copyIndex != first)
            {
                segments.Add(selected[copyIndex].Segment.CloneCurrentValue());
                copyIndex = (copyIndex + 1) % edges;
            }
            var figureOut = new PathFigure(
                firstEdge.Start, segments, true) { IsFilled = source.Figures[figure].IsFilled };
            var replacement = new PathGeometry(new[] { figureOut }, source.FillRule, source.Transform);
            // A self-crossing or split result does not read as a single contour and is rejected.
            if (PhotoLayoutContours.Read(replacement, tolerance, false).Count != 1) continue;
            // The area of the old outline not covered by the new one. More than 4 * tolerance²
            // counts as removed material.
            var result = Geometry.Combine(
                photo,
                BoardRecessProfile.Transform(replacement, pose),
                GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute);
            var blocking = result.GetArea(tolerance, ToleranceType.Absolute) > 4 * tolerance * tolerance;
            // With a boundary tolerance, a replacement still contained in the old outline within
            // that margin is accepted.
            if (blocking && boundaryTolerance is { } insideMargin &&
                ContourAreaContainment.Contains(
                    BoardRecessProfile.Transform(replacement, pose), photo, insideMargin))
                blocking = false;
            if (blocking)
            {
                // Removed material is allowed only when knots were dropped or convex rounding is
                // on, and only if it lies in the expected region.
                if ((!removeBlockingKnots || skipped == 0) && !allowConvex) continue;
                // The region the removal may touch: the knot disc for curved cuts, the corner
                // triangle for outer corners, otherwise the slightly enlarged arc circle.
                Geometry allowedRegion = curvedCut
                    ? new EllipseGeometry(knot, curvedCutMargin, curvedCutMargin)
                    : allowConvex && turn * currentWinding > 0
                        ? new ClosedPolyline(new[]
                        {
                            new ContourVertex(start, 0), new ContourVertex(corner, 0), new ContourVertex(end, 0)
                        }).Geometry()
                        : arcDisc;
                if (Geometry.Combine(
                        result, allowedRegion, GeometryCombineMode.Exclude, null,
                        tolerance, ToleranceType.Absolute).GetArea(tolerance, ToleranceType.Absolute) >
                    4 * tolerance * tolerance) continue;
            }
            // Frozen so the returned geometry cannot change afterwards.
            source.Figures[figure] = figureOut;
            source.Freeze();
            actualRadius = radius;
            return source;
        }
        throw new ArgumentException(
            "Eine Innenecke wählen, an der der Radius auf beide Seitenkonturen passt. Außenecken bleiben unverändert.");
    }

    // For a curve/curve interior corner several tangent-circle solutions can exist.
    // With multiple starts, the solution that trims the least of both curves is kept.
    internal static bool CurveTangency(
        PhotoContourNodes.Edge a,
        PhotoContourNodes.Edge b,
        Matrix display,
        double radius,
        int side,
        double tolerance,
        ref double atA,
        ref double atB,
        out Point start,
        out Point end,
        out Vector u,
        out Vector v,
        bool multipleStarts = false,
        bool oppositeSide = true)
    {
        // The single-start path refines from the caller's parameters only.
        if (!multipleStarts) return SolveCurveTangency(
            a, b, display, radius, side, tolerance, ref atA, ref atB,
            out start, out end, out u, out v);

        ReadOnlySpan<(double A, double B)> seeds =
        [
            (atA, atB), (0.98, 0.02), (0.85, 0.15), (0.65, 0.35), (0.40, 0.60), (0.15, 0.85)
        ];
        var bestDistance = double.PositiveInfinity;
        start = end = new();
        v = u = new();
        // Chord lengths scale the parameter cost. The trimmed length is estimated as (1 - atA) *
        // lengthA + atB * lengthB.
        var lengthA = (display.Transform(a.End) - display.Transform(a.Start)).Length;
        var lengthB = (display.Transform(b.End) - display.Transform(b.Start)).Length;
        // Both sides are tried, or only the given one without oppositeSide. SolveCurveTangency
        // only accepts a solution whose tangent turn sign matches the side it was given.
        foreach (var candidateSide in oppositeSide ? new[] { side, -side } : new[] { side })
        foreach (var seed in seeds)
        {
            double candidateA = seed.A, candidateB = seed.B;
            if (!SolveCurveTangency(
                    a, b, display, radius, candidateSide, tolerance,
                    ref candidateA, ref candidateB,
                    out var candidateStart, out var candidateEnd,
                    out var candidateU, out var candidateV)) continue;
            var candidateDistance = (1 - candidateA) * lengthA +
                                    candidateB * lengthB;
            if (candidateDistance >= bestDistance) continue;
            bestDistance = candidateDistance;
            atA = candidateA;
            atB = candidateB;
            start = candidateStart;
            end = candidateEnd;
            u = candidateU;
            v = candidateV;
        }
        // False only when no seed converged.
        return double.IsFinite(bestDistance);
    }

    /// <summary>
    /// Finds atA and atB where the two curves, offset by radius to the given side, meet. That
    /// common point is the centre of a circle tangent to both. Newton iteration runs for at most 32
    /// passes.
    /// </summary>
    private static bool SolveCurveTangency(
        PhotoContourNodes.Edge a,
        PhotoContourNodes.Edge b,
        Matrix display,
        double radius,
        int side,
        double tolerance,
        ref double atA,
        ref double atB,
        out Point start,
        out Point end,
        out Vector u,
        out Vector v)
    {
        Vector Tangent(PhotoContourNodes.Edge edge, double t)
        {
            // Central difference clamped to the curve ends. A degenerate chord is returned
            // unnormalised.
            var lo = Math.Max(0, t - 1e-5);
            var hi = Math.Min(1, t + 1e-5);
            var chord = display.Transform(PhotoContourNodes.At(edge, hi)) -
                        display.Transform(PhotoContourNodes.At(edge, lo));
            if (chord.LengthSquared > 1e-20) chord.Normalize();
            return chord;
        }

        Point Center(PhotoContourNodes.Edge edge, double t)
        {
            var tangent = Tangent(edge, t);
            return display.Transform(PhotoContourNodes.At(edge, t)) +
                   new Vector(-tangent.Y, tangent.X) * (side * radius);
        }

        Vector Derivative(PhotoContourNodes.Edge edge, double t)
        {
            var lo = Math.Max(0, t - 1e-4);
            var hi = Math.Min(1, t + 1e-4);
            return (Center(edge, hi) - Center(edge, lo)) / (hi - lo);
        }

        atA = Math.Clamp(atA, 0, 1);
        atB = Math.Clamp(atB, 0, 1);
        start = end = new();
        v = u = new();
        for (var pass = 0; pass < 32; pass++)
        {
            var centerA = Center(a, atA);
            var centerB = Center(b, atB);
            var error = centerA - centerB;
            // Converged once the offset points are within 1e-7 or 1% of tolerance, whichever is
            // larger.
            if (error.Length <= Math.Max(1e-7, tolerance * 0.01))
            {
                start = display.Transform(PhotoContourNodes.At(a, atA));
                end = display.Transform(PhotoContourNodes.At(b, atB));
                u = Tangent(a, atA);
                v = Tangent(b, atB);
                // Rejects solutions on the wrong side, such as a circle tangent on the outside.
                return u.LengthSquared > 0 && v.LengthSquared > 0 &&
                       Math.Sign(Vector.CrossProduct(u, v)) == side;
            }
            var da = Derivative(a, atA);
            var db = -Derivative(b, atB);
            var determinant = Vector.CrossProduct(da, db);
            // A singular Jacobian gives no step, so this start fails.
            if (Math.Abs(determinant) < 1e-12) return false;
            // Cramer's rule for da * stepA + db * stepB = -error.
            var stepA = Vector.CrossProduct(-error, db) / determinant;
            var stepB = Vector.CrossProduct(da, -error) / determinant;
            // Limit the Newton step to a quarter of the parameter range and keep both parameters on their curves.
            var largest = Math.Max(1, Math.Max(Math.Abs(stepA), Math.Abs(stepB)) / 0.25);
            atA = Math.Clamp(atA + stepA / largest, 0, 1);
            atB = Math.Clamp(atB + stepB / largest, 0, 1);
        }
        return false;
    }

    internal static ArcSegment LocalArc(Point end, double radius, double turn, Matrix inverse)
    {
        // The transformed arc is the affine image of a local circular arc. Its true local radii are the singular values of the
        // inverse linear part; direct element-wise scaling is wrong because x and y/rotated coordinates have different scale.
        var a = inverse.M11 * inverse.M11 + inverse.M21 * inverse.M21;
        // a, b and c form the symmetric matrix of the inverse's linear part. Its eigenvalue square
        // roots are the local semi-axes. Example: x scaled by 2 and y by 1 gives a = 4, b = 1, c =
        // 0 and size (2r, r) with rotation 0.
        var b = inverse.M12 * inverse.M12 + inverse.M22 * inverse.M22;
        var c = inverse.M11 * inverse.M12 + inverse.M21 * inverse.M22;
        var discriminant = Math.Sqrt((a - b) * (a - b) + 4 * c * c);
        var size = new Size(
            radius * Math.Sqrt((a + b + discriminant) / 2),
            radius * Math.Sqrt(Math.Max(0, (a + b - discriminant) / 2)));
        var rotation = 0.5 * Math.Atan2(2 * c, a - b) * 180 / Math.PI;
        // A negative determinant mirrors the plane, so the sweep direction flips with it.
        return new ArcSegment(
            end, size, rotation, false,
            turn * inverse.Determinant > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true);
    }
}
