using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

internal static class RecessEndpointContour
{
    private const double JunctionRadiusMm = 5.0;

    internal static bool IsInteriorAnchor(BoardViewModel board, Point point)
    {
        double scale = board.VorschauSkalierung;
        if (!double.IsFinite(scale) || scale <= 0)
        {
            return false;
        }
        foreach (ObjectViewModel item in board.Objekte.Where(item => !item.IsFingerRecess && !item.IsThroughCut))
        {
            var bounds = new Rect(item.DisplayX / scale, item.DisplayY / scale, item.DisplayWidth / scale, item.DisplayHeight / scale);
            if (bounds.Contains(point) && BoardRecessProfile.InBoardMm(item, scale, false).FillContains(point))
            {
                return true;
            }
        }
        return false;
    }

    internal static ClosedPolyline Apply(BoardViewModel board, ClosedPolyline original, Point[] points, double width, double? endRadius = null, bool extendFreeEnds = true)
    {
        return Apply(board, original, points, width, out _, out _, endRadius, extendFreeEnds);
    }

    internal static ClosedPolyline Apply(
        BoardViewModel board,
        ClosedPolyline original,
        Point[] points,
        double width,
        out bool contourCut,
        out int? neighborDepth,
        double? endRadius = null,
        bool extendFreeEnds = true,
        bool closeInteriorEnds = true,
        bool onlyConnectedInteriorEnds = false,
        bool cutNeighbors = true,
        Action<string>? onAdjusted = null,
        Action<Geometry>? onEndLimit = null)
    {
        contourCut = false;
        neighborDepth = null;
        if (points.Length < 2)
        {
            return original;
        }
        Point[] reversed = points.Reverse().ToArray();
        // The anchor search for the start end looks at the last point and for the end at the first
        // point; the outer anchors are found before extension so both ends see the unextended
        // drawing.
        RecessOuterAnchor.Anchor? startOuter = RecessOuterAnchor.Find(board, points[^1], points[^1] - points[^2]);
        RecessOuterAnchor.Anchor? endOuter = RecessOuterAnchor.Find(board, points[0], points[0] - points[1]);
        ClosedPolyline contour = original;
        if (extendFreeEnds)
        {
            contour = ExtendFreeEnd(board, contour, points, width, endRadius, startOuter);
            contour = ExtendFreeEnd(board, contour, reversed, width, endRadius, endOuter);
        }
        if (!closeInteriorEnds)
        {
            return contour;
        }
        PathGeometry finger = contour.Geometry();
        // Both ends are tested against the contour as it was after extension, not the first end's
        // result, so a cut at one end cannot change which object the other end finds.
        ClosedPolyline first = CloseEnd(board, contour, finger, points, width, endRadius, startOuter, onlyConnectedInteriorEnds, out ObjectViewModel? firstCut, onAdjusted, onEndLimit);
        // The reversed point list makes the first point the tip, so the same routine closes the
        // other end.
        ClosedPolyline last = CloseEnd(board, first, finger, reversed, width, endRadius, endOuter, onlyConnectedInteriorEnds, out ObjectViewModel? lastCut, onAdjusted, onEndLimit);
        // The helpers return the same instance when they change nothing, so reference inequality
        // is the signal that at least one end was actually cut.
        contourCut = !ReferenceEquals(contour, first) || !ReferenceEquals(first, last);
        if (contourCut && cutNeighbors)
        {
            PathGeometry rounded = last.Geometry();
            var result = RecessNeighborCut.Apply(
                rounded,
                RecessNeighborCut.Neighbors(board, new[] { firstCut, lastCut }),
                0,
                board.MaximumDepth);
            Geometry cut = result.Geometry;
            neighborDepth = result.Depth > 0 ? result.Depth : null;
            // The neighbor cut hands back the same geometry when nothing was removed; only a
            // changed shape is read back and revalidated.
            if (!ReferenceEquals(rounded, cut))
            {
                ClosedPolyline rebuilt = RecessCutCornerRadius.ReadContour(PathGeometry.CreateFromGeometry(cut));
                if (!rebuilt.Validate(out string rebuiltFailureReason))
                {
                    // A contour that fails validation after the neighbor cut is rejected instead
                    // of returned, so a recess split into pieces never reaches the board.
                    throw new ArgumentException("Der Nachbarschnitt würde die Griffmulde teilen. Bitte den Verlauf anpassen.");
                }
                last = rebuilt;
            }
        }
        return last;
    }

    private static ClosedPolyline CloseEnd(
        BoardViewModel board,
        ClosedPolyline original,
        Geometry anchorReference,
        Point[] points,
        double width,
        double? endRadius,
        RecessOuterAnchor.Anchor? outer,
        bool onlyConnectedInteriorEnds,
        out ObjectViewModel? cutTarget,
        Action<string>? onAdjusted,
        Action<Geometry>? onEndLimit)
    {
        // An end that already meets an object from outside is left as drawn; only its owner is
        // reported so the neighbor cut can skip that object.
        if (outer is not null)
        {
            cutTarget = outer.Owner;
            return original;
        }
        cutTarget = null;
        Point anchor = points[^1];
        Vector direction = anchor - points[^2];
        // Under about 1e-4 mm of final step the direction is undefined, so the end is left
        // unchanged.
        if (direction.LengthSquared < 1e-8)
        {
            return original;
        }
        direction.Normalize();
        try
        {
            // Only the nearest target is used; the loop form lets the connectivity check skip it
            // with continue and fall through to returning the original.
            foreach (EndTarget target in FindEndTargets(board, anchorReference, anchor, direction)
                .OrderBy(candidate => candidate.Distance)
                .Take(1))
            {
                PathGeometry closeTarget = target.Path;
                // With onlyConnectedInteriorEnds the end is closed only if its tip lies in the
                // target and some recess area (over 0.000625 square units, e.g. 0.025 × 0.025 mm)
                // lies outside it.
                if (onlyConnectedInteriorEnds &&
                    !(RecessContourRay.Contains(Edges(closeTarget).ToArray(), closeTarget.FillRule, points[^1]) &&
                      Geometry.Combine(anchorReference, closeTarget, GeometryCombineMode.Exclude, null).GetArea() > 0.000625))
                {
                    continue;
                }
                anchor = target.Anchor;
                double exitDistance = target.ExitDistance;
                cutTarget = target.Owner;
                try
                {
                    return RoundedCutEnd(original, closeTarget, anchor, direction, width, exitDistance, onAdjusted, onEndLimit);
                }
                catch (ArgumentException rejected)
                {
                    Vector normal = new(-direction.Y, direction.X);
                    // The pad is at least 100 and four times the summed sizes, so the half-planes
                    // built from it reach past every shape involved.
                    double pad = Math.Max(100, closeTarget.Bounds.Width + closeTarget.Bounds.Height + original.Geometry().Bounds.Width + original.Geometry().Bounds.Height + width) * 4;
                    double? maybeRadius = endRadius;
                    // A missing or too large end radius becomes half the width, the largest radius
                    // a rectangle of that width can take; negatives become 0.
                    double radius = Math.Clamp(maybeRadius ?? width / 2, 0, width / 2);
                    Transform pose = new MatrixTransform(new Matrix(direction.X, direction.Y, normal.X, normal.Y, anchor.X, anchor.Y));
                    // The handle starts one width behind the anchor and runs past the exit so the
                    // union bridges the recess into the target before trimming.
                    var handle = new RectangleGeometry(new Rect(-width, -width / 2, exitDistance + pad + 2 * width, width), radius, radius, pose);
                    Geometry recess = Geometry.Combine(original.Geometry(), handle, GeometryCombineMode.Union, null);
                    Point left = anchor - normal * pad;
                    Point right = anchor + normal * pad;
                    // This box covers everything behind the anchor line, the side the recess comes
                    // from.
                    PathGeometry behind = new ClosedPolyline(new[]
                    {
                        new ContourVertex(left, 0),
                        new ContourVertex(right, 0),
                        new ContourVertex(right - direction * pad, 0),
                        new ContourVertex(left - direction * pad, 0)
                    }).Geometry();
                    Geometry exitArea;
                    try
                    {
                        exitArea = FirstExitArea(closeTarget, anchor, direction, width);
                    }
                    catch (ArgumentException)
                    {
                        throw new ArgumentException("Weder der gerade R5-Abschluss noch ein Schnitt an der Gegenkontur konnte gebildet werden: " + rejected.Message, rejected);
                    }
                    PathGeometry allowed = Geometry.Combine(behind, exitArea, GeometryCombineMode.Union, null);
                    recess = Geometry.Combine(recess, allowed, GeometryCombineMode.Intersect, null);
                    PathGeometry centerline = ParametricFigureService.CreateRecessCenterline(points, 0);
                    // The last centerline segment is dropped so the flat-capped stroke stops
                    // before the end and does not refill the area just trimmed away.
                    centerline.Figures[0].Segments.RemoveAt(centerline.Figures[0].Segments.Count - 1);
                    PathGeometry stroke = centerline.GetWidenedPathGeometry(new Pen(Brushes.Black, width)
                    {
                        StartLineCap = PenLineCap.Flat,
                        EndLineCap = PenLineCap.Flat,
                        LineJoin = PenLineJoin.Round
                    });
                    // The stroke is limited to the original outline so it only restores recess
                    // area lost by the intersect, never adds new area.
                    stroke = Geometry.Combine(original.Geometry(), stroke, GeometryCombineMode.Intersect, null);
                    recess = Geometry.Combine(recess, stroke, GeometryCombineMode.Union, null);
                    PathGeometry outside = Geometry.Combine(behind, closeTarget, GeometryCombineMode.Union, null);

                    double trimLimit = 0;
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    // The loop runs once: trimLimit is 0, so only trim = 0 is tried; the 0.5 mm
                    // step and the one-second clock matter only if the limit is raised.
                    for (double trim = 0; trim <= trimLimit + 1e-8 && (trim <= 0 || watch.ElapsedMilliseconds <= 1000); trim += 0.5)
                    {
                        Geometry shifted = exitArea.CloneCurrentValue();
                        shifted.Transform = new TranslateTransform(-direction.X * trim, -direction.Y * trim);
                        PathGeometry cutArea = Geometry.Combine(behind, shifted, GeometryCombineMode.Union, null);
                        PathGeometry candidate = Geometry.Combine(recess, cutArea, GeometryCombineMode.Intersect, null);
                        try
                        {
                            PathGeometry candidatePath = PathGeometry.CreateFromGeometry(candidate);
                            Geometry rounded = RecessCutCornerRadius.Apply(candidatePath, shifted, JunctionRadiusMm, null, "Innenliegender Gegenkonturabschluss");
                            Geometry permitted = RecessCutCornerRadius.AllowRoundingOutside(outside, candidatePath, rounded);
                            // Candidates whose rounded shape strays beyond the permitted area by
                            // more than the 0.015 tolerance are skipped rather than accepted.
                            if (!ContourAreaContainment.Contains(permitted, rounded, 0.015))
                            {
                                continue;
                            }
                            ClosedPolyline contour = RecessCutCornerRadius.ReadContour(PathGeometry.CreateFromGeometry(rounded));
                            if (!contour.Validate(out _))
                            {
                                continue;
                            }
                            // The end limit is reported only when the drawn tip lies inside the
                            // target object.
                            if (closeTarget.FillContains(points[^1]) && onEndLimit is not null)
                            {
                                onEndLimit(permitted);
                            }
                            if (Geometry.Combine(rounded, outside, GeometryCombineMode.Exclude, null).GetArea() > 0.000625 && onAdjusted is not null)
                            {
                                onAdjusted("R5 am Schnittanschluss ragt örtlich aus dem Objekt in Richtung Griffmulde.");
                            }
                            if (trim > 0 && onAdjusted is not null)
                            {
                                onAdjusted($"Griffmuldenabschluss um {trim:0.##} mm für einen gültigen R5-Schnittanschluss versetzt.");
                            }
                            return contour;
                        }
                        catch (ArgumentException)
                        {
                        }
                    }
                    throw new ArgumentException("Griffmuldenabschluss nicht übernommen: Gerader Schnitt und Konturschnitt mit zwei R5-Anschlüssen konnten nicht gültig gebildet werden. " + rejected.Message, rejected);
                }
            }
            return original;
        }
        catch (COMException failure)
        {
            throw new ArgumentException("Die Gegenkontur konnte nicht geschnitten werden. Der Entwurf bleibt erhalten.", failure);
        }
    }

    private static ClosedPolyline RoundedCutEnd(ClosedPolyline original, Geometry target, Point anchor, Vector direction, double width, double exitDistance, Action<string>? onAdjusted, Action<Geometry>? onEndLimit)
    {
        // Two 5 mm corners need at least 10 mm of width; a non-finite or non-positive exit
        // distance leaves no room either.
        if (width < 10 || !double.IsFinite(exitDistance) || exitDistance <= 0)
        {
            throw new ArgumentException("Für den geraden Griffmuldenabschluss mit zwei R5-Ecken ist hier nicht genügend Platz vorhanden.");
        }
        Vector normal = new(-direction.Y, direction.X);
        Point World(double along, double across) => anchor + direction * along + normal * across;
        double pad = original.Geometry().Bounds.Width + original.Geometry().Bounds.Height + target.Bounds.Width + target.Bounds.Height + width + 5 + 10;
        var pose = new MatrixTransform(new Matrix(direction.X, direction.Y, normal.X, normal.Y, anchor.X, anchor.Y));
        // The cutter covers all of local X from -pad to 0, the region behind the anchor, across
        // the full pad height.
        var cutter = new RectangleGeometry(new Rect(-pad, -pad, pad, 2 * pad), 0, 0, pose);
        PathGeometry removed = Geometry.Combine(cutter, target, GeometryCombineMode.Union, null);
        PathGeometry recess = original.Geometry();
        removed = Geometry.Combine(removed, recess, GeometryCombineMode.Union, null);
        var handle = new RectangleGeometry(new Rect(-5, -width / 2, exitDistance + 5, width), 0, 0, pose);
        PathGeometry recessedGeometry = Geometry.Combine(recess, handle, GeometryCombineMode.Union, null);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        double trimLimit = 0;
        // With trimLimit 0 this tries only trim = 0; later steps would shorten the exit by 0.5 mm
        // each while the one-second budget lasts.
        for (double trim = 0; trim <= trimLimit + 1e-8 && (trim == 0 || watch.ElapsedMilliseconds <= 1000); trim += 0.5)
        {
            double exit = Math.Max(0, exitDistance - trim);
            // The direct cut stops 5 mm before the exit, where the corner arcs begin.
            var directCutter = new RectangleGeometry(new Rect(-pad, -pad, pad + exit - 5, 2 * pad), 0, 0, pose);
            PathGeometry direct = Geometry.Combine(Geometry.Combine(recessedGeometry, directCutter, GeometryCombineMode.Intersect, null), removed, GeometryCombineMode.Intersect, null);
            double y = exit - 5;
            var endGeometry = new PathGeometry(new[]
            {
                new PathFigure
                {
                    // Starting 0.02 mm behind the arcs overlaps the direct part so the union has
                    // no hairline gap.
                    StartPoint = World(y - 0.02, -width / 2), IsClosed = true, IsFilled = true,
                    Segments =
                    {
                        new LineSegment(World(exit - 5, -width / 2), true),
                        new ArcSegment(World(exit, -width / 2 + 5), new Size(JunctionRadiusMm, JunctionRadiusMm), 0, false, SweepDirection.Clockwise, true),
                        new LineSegment(World(exit, width / 2 - 5), true),
                        new ArcSegment(World(exit - 5, width / 2), new Size(JunctionRadiusMm, JunctionRadiusMm), 0, false, SweepDirection.Clockwise, true),
                        new LineSegment(World(y - 0.02, width / 2), true)
                    }
                }
            });
            PathGeometry closed = Geometry.Combine(direct, endGeometry, GeometryCombineMode.Union, null);
            var cornerCircles = new GeometryGroup();
            foreach (double side in new[] { -1.0, 1.0 })
            {
                cornerCircles.Children.Add(new EllipseGeometry(anchor + direction * (exit - 5) + normal * (side * (width / 2 - 5)), JunctionRadiusMm, JunctionRadiusMm));
            }
            PathGeometry addedBehind = Geometry.Combine(Geometry.Combine(closed, recess, GeometryCombineMode.Exclude, null), cutter, GeometryCombineMode.Intersect, null);
            var junction = new RectangleGeometry(new Rect(-5, -width / 2, 5.02, width), 0, 0, pose);
            // Area added behind the anchor may only come from the two corner circles and the 5.02
            // mm junction strip; anything else means the end grew where it must not.
            if (ContourAreaContainment.Contains(Geometry.Combine(cornerCircles, junction, GeometryCombineMode.Union, null), addedBehind, 0.015))
            {
                PathGeometry protruding = Geometry.Combine(closed, removed, GeometryCombineMode.Exclude, null);
                // The closed shape must stay inside the removed region plus the end piece and
                // junction, again within 0.015.
                if (ContourAreaContainment.Contains(Geometry.Combine(Geometry.Combine(removed, endGeometry, GeometryCombineMode.Union, null), junction, GeometryCombineMode.Union, null), closed, 0.015))
                {
                    ClosedPolyline rounded = RecessCutCornerRadius.ReadContour(PathGeometry.CreateFromGeometry(closed));
                    if (rounded.Validate(out _))
                    {
                        PathGeometry endLimit = Geometry.Combine(removed, protruding, GeometryCombineMode.Union, null);
                        if (onEndLimit is not null)
                        {
                            onEndLimit(endLimit);
                        }
                        if (protruding.GetArea() > 0.000625 && onAdjusted is not null)
                        {
                            onAdjusted("R5 am Schnittanschluss ragt örtlich aus dem Objekt in Richtung Griffmulde.");
                        }
                        if (onAdjusted is not null)
                        {
                            onAdjusted(trim > 0 ? $"Gerader Griffmuldenabschluss mit R5 um {trim:0.##} mm nach innen versetzt." : "Gerader Griffmuldenabschluss mit zwei R5-Ecken gebildet.");
                        }
                        return rounded;
                    }
                }
            }
        }
        var straight = new ArgumentException("Der geschnittene Griffmuldenabschluss konnte auch mit außenliegenden R5-Rundungen nicht als gültige Fläche gebildet werden. Bitte Lage oder Breite ändern.");
        RecessRadiusDiagnostic.Capture(recess, recess, target, JunctionRadiusMm, anchor, Array.Empty<Point>(), "Gerader innenliegender R5-Abschluss", straight);
        throw straight;
    }

    internal static ObjectViewModel[] ConnectedObjects(BoardViewModel board, Geometry recess)
    {
        double scale = board.VorschauSkalierung;
        return board.Objekte.Where(item => !item.IsFingerRecess && !item.IsThroughCut)
            .Where(item => recess.Bounds.IntersectsWith(new Rect(item.DisplayX / scale, item.DisplayY / scale, item.DisplayWidth / scale, item.DisplayHeight / scale)))
            .Where(item => BoardRecessProfile.CoveredArea(recess, BoardRecessProfile.InBoardMm(item, scale, false)) is not null)
            .ToArray();
    }

    private sealed record EndTarget(ObjectViewModel Owner, PathGeometry Path, Point Anchor, double Distance, double ExitDistance);

    private static IEnumerable<EndTarget> FindEndTargets(BoardViewModel board, Geometry recess, Point point, Vector direction)
    {
        Geometry? compactRectilinear = null;
        // Objects are scanned in reverse order; the recess and through-cut objects are excluded.
        foreach (ObjectViewModel item in board.Objekte.Where(objectViewModel => !objectViewModel.IsFingerRecess && !objectViewModel.IsThroughCut).Reverse())
        {
            double scale = board.VorschauSkalierung;
            var bounds = new Rect(item.DisplayX / scale, item.DisplayY / scale, item.DisplayWidth / scale, item.DisplayHeight / scale);
            if (!bounds.Contains(point) && !bounds.IntersectsWith(recess.Bounds))
            {
                continue;
            }
            var candidate = PathGeometry.CreateFromGeometry(BoardRecessProfile.InBoardMm(item, scale, false));
            // Only all-line outlines whose reduction succeeds are simplified, and only when the
            // point is outside them; the assignment inside the condition keeps the result for that
            // object, and it is cleared at the end of each pass.
            if (!candidate.FillContains(point) &&
                candidate.Figures.SelectMany(figure => figure.Segments).All(segment => segment is LineSegment or PolyLineSegment) &&
                (compactRectilinear = DenseContourNodeReduction.Create(candidate, 1)) is not null)
            {
                candidate = PathGeometry.CreateFromGeometry(compactRectilinear);
            }
            var edges = Edges(candidate).ToArray();
            Point best = point;
            double bestDistance = double.PositiveInfinity;
            foreach ((Point start, Point end) in edges)
            {
                Vector edge = end - start;
                if (edge.LengthSquared < 1e-16)
                {
                    continue;
                }
                double t = Math.Clamp((point - start) * edge / edge.LengthSquared, 0, 1);
                Point nearest = start + edge * t;
                double miss = (point - nearest).Length;
                if (miss < bestDistance)
                {
                    bestDistance = miss;
                    best = nearest;
                }
            }
            // A tip within 0.005 mm of an edge counts as on the contour and rays start from the
            // projected point.
            bool projected = bestDistance <= 0.005;
            if (!projected)
            {
                best = point;
            }
            bool inside = !projected && RecessContourRay.Contains(edges, candidate.FillRule, point);
            foreach ((double entry, double exit) in RecessContourRay.Intervals(edges, candidate.FillRule, best, direction))
            {
                // For a tip inside or on the contour only an interval starting at the tip counts;
                // a later interval is a different part of the object.
                if ((projected || inside) && entry > 1e-7)
                {
                    break;
                }
                // The anchor sits a little past the entry, at most 0.01 mm and at most a quarter
                // of the interval, e.g. 0.01 for a 1 mm interval, 0.005 for 0.02, so it is inside
                // the target without crossing a thin wall.
                double distance = entry + Math.Min(0.01, (exit - entry) / 4);
                Point anchor = best + direction * distance;
                if (!inside && !projected && !recess.FillContains(anchor))
                {
                    continue;
                }
                // A tip already inside reports distance 0 so it wins the ordering by distance.
                yield return new EndTarget(item, candidate, anchor, inside ? 0 : distance, exit - distance);
                break;
            }
            compactRectilinear = null;
        }
    }

    private static ClosedPolyline ExtendFreeEnd(BoardViewModel board, ClosedPolyline original, Point[] points, double width, double? endRadius, RecessOuterAnchor.Anchor? outer)
    {
        Point end = outer?.Point ?? points[^1];
        Vector direction = outer?.Direction ?? points[^1] - points[^2];
        if (direction.LengthSquared < 1e-8)
        {
            return original;
        }
        direction.Normalize();
        // With an outer anchor the filter yields nothing, so ends anchored outside are always
        // extended; otherwise an end touching an object within 0.005 mm is left as is.
        foreach (ObjectViewModel item in board.Objekte.Where(item => outer is null && !item.IsFingerRecess && !item.IsThroughCut))
        {
            Geometry hit = BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung, false);
            if (!hit.FillContains(end) && !Edges(hit).Any(edge => Distance(end, edge.Start, edge.End) <= 0.005))
            {
                continue;
            }
            return original;
        }
        double? maybeRadius = endRadius;
        double radius = Math.Clamp(maybeRadius ?? width / 2, 0, width / 2);
        Vector normal = new(-direction.Y, direction.X);
        var pose = new Matrix(direction.X, direction.Y, normal.X, normal.Y, end.X, end.Y);
        var source = original.Geometry();
        // Reach is searched from min(ceiling, max(radius, 12)) up to ceiling = radius + 6; e.g.
        // radius 5 gives a range of 11 to 11, radius 8 gives 12 to 14.
        double ceiling = radius + 6;
        Geometry contour = RecessFreeReach.LargestAvailable(board, source, reach =>
        {
            // A reach not beyond the radius adds nothing the rounded end does not already cover,
            // so the source is returned unchanged.
            if (reach <= radius + 1e-7)
            {
                return source;
            }
            var cutter = new RectangleGeometry(new Rect(-width, -width / 2, width + reach, width), radius, radius, new MatrixTransform(pose));
            return Geometry.Combine(source, cutter, GeometryCombineMode.Union, null);
        }, Math.Min(ceiling, Math.Max(radius, 12)), ceiling, outer?.Owner, points);
        if (ReferenceEquals(contour, source))
        {
            return original;
        }
        IReadOnlyList<ClosedPolyline> grown = PhotoLayoutContours.Read(contour, 0.005, true);
        // The grown contour must read back as exactly one valid polyline; more pieces means the
        // extension split the recess.
        if (grown.Count != 1 || !grown[0].Validate(out string reason))
        {
            throw new ArgumentException("Die äußere Griffmuldenverlängerung ergibt keine zusammenhängende Fläche. Der Entwurf bleibt erhalten.");
        }
        return grown[0];
    }

    private static Geometry FirstExitArea(PathGeometry target, Point anchor, Vector direction, double width)
    {
        Vector normal = new(-direction.Y, direction.X);
        Point At(double along, double across) => anchor + direction * along + normal * across;
        (Point Start, Point End)[] local = Edges(target).Select(edge => (
            new Point((edge.Start - anchor) * direction, (edge.Start - anchor) * normal),
            new Point((edge.End - anchor) * direction, (edge.End - anchor) * normal))).ToArray();
        // The band reaches 0.1 past each side of the recess so the exit area fully covers the
        // recess width.
        double limit = width / 2 + 0.1;
        var breaks = new List<double> { -limit, limit };
        foreach ((Point start, Point end) in local)
        {
            if (start.Y > -limit && start.Y < limit)
            {
                breaks.Add(start.Y);
            }
            // Edges crossing the anchor line add their crossing height as a break, so each band
            // sees one edge topology.
            if ((start.X > 0) != (end.X > 0))
            {
                double crossing = start.Y - start.X * (end.Y - start.Y) / (end.X - start.X);
                if (crossing > -limit && crossing < limit)
                {
                    breaks.Add(crossing);
                }
            }
        }
        double[] edges = breaks.Distinct().Order().ToArray();
        var bands = new List<(double low, double high, Point start, Point end)>();
        for (int i = 1; i < edges.Length; i++)
        {
            double low = edges[i - 1];
            double high = edges[i];
            double mid = (low + high) / 2;
            // A band counts only if a point just ahead of the anchor at its middle lies inside the
            // target.
            if (high - low < 1e-7 || !RecessContourRay.Contains(local, target.FillRule, new Point(1e-5, mid)))
            {
                continue;
            }
            (Point Start, Point End, double X)[] candidates = local
                .Where(edge => (edge.Start.Y > mid) != (edge.End.Y > mid))
                .Select(edge => (edge.Start, edge.End, X: Later(edge.Start, edge.End, mid)))
                .Where(edge => edge.X > 0)
                .OrderBy(edge => edge.X)
                .ToArray();
            if (candidates.Length == 0)
            {
                continue;
            }
            bands.Add((low, high, candidates[0].Start, candidates[0].End));
        }
        if (bands.Count == 0)
        {
            throw new ArgumentException("Die Gegenkontur für den Griffmuldenabschluss konnte nicht bestimmt werden.");
        }
        var geometry = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (StreamGeometryContext context = geometry.Open())
        {
            var profile = new List<Point>();
            for (int i = 1; i < edges.Length; i++)
            {
                double low = edges[i - 1];
                double high = edges[i];
                double mid = (low + high) / 2;
                if (high - low < 1e-7)
                {
                    continue;
                }
                // Gaps between bands borrow the nearest band's edge, so the profile stays
                // continuous across the whole width.
                var band = bands.MinBy(band => Math.Max(band.low - mid, Math.Max(0, mid - band.high)));
                Add(At(Math.Max(0, Later(band.start, band.end, Math.Clamp(low, band.low, band.high))), low));
                Add(At(Math.Max(0, Later(band.start, band.end, Math.Clamp(high, band.low, band.high))), high));
            }
            context.BeginFigure(At(-0.02, -limit), true, true);
            context.PolyLineTo(profile, true, false);
            context.LineTo(At(-0.02, limit), true, false);
            void Add(Point point3)
            {
                if (profile.Count == 0 || (profile[^1] - point3).Length > 1e-8)
                {
                    profile.Add(point3);
                }
            }
        }
        geometry.Freeze();
        // For straight-edged targets the profile already follows the contour exactly; curved
        // targets are flattened, so their real outline is recovered below.
        if (target.Figures.SelectMany(figure => figure.Segments).All(segment => segment is LineSegment or PolyLineSegment))
        {
            return geometry;
        }
        var far = new StreamGeometry { FillRule = FillRule.Nonzero };
        var farBands = new List<(double top, double bottom)>();
        foreach (var band in bands)
        {
            // Bands that touch within 1e-7 are merged into one strip.
            if (farBands.Count > 0 && band.low <= farBands[^1].bottom + 1e-7)
            {
                farBands[^1] = (farBands[^1].top, Math.Max(farBands[^1].bottom, band.high));
                continue;
            }
            farBands.Add((band.low, band.high));
        }
        // The strips run past every target vertex by width + 1 so they enclose the whole reachable
        // outline.
        double free = local.SelectMany(edge => new[] { edge.Start.X, edge.End.X }).Append(0).Max() + width + 1;
        using (StreamGeometryContext context = far.Open())
        {
            foreach ((double top, double bottom) in farBands)
            {
                context.BeginFigure(At(-0.03, top), true, true);
                context.LineTo(At(free, top), true, false);
                context.LineTo(At(free, bottom), true, false);
                context.LineTo(At(-0.03, bottom), true, false);
            }
        }

        // The profile is widened by 0.005 so the true curved contour, which lies within flattening
        // tolerance, is picked up.
        Geometry trace = BoardClearanceCheck.Expand(geometry, 0.005, 1);
        PathGeometry reached = Geometry.Combine(Geometry.Combine(target, trace, GeometryCombineMode.Intersect, null), far, GeometryCombineMode.Intersect, null);
        PathGeometry exitChain = Geometry.Combine(geometry, far, GeometryCombineMode.Exclude, null);
        PathGeometry result = Geometry.Combine(reached, exitChain, GeometryCombineMode.Union, null);
        result.Freeze();
        return result;
    }

    private static IEnumerable<(Point Start, Point End)> Edges(Geometry geometry)
    {
        PathGeometry flattened = geometry.GetFlattenedPathGeometry();
        Matrix pose = flattened.Transform?.Value ?? Matrix.Identity;
        foreach (PathFigure figure in flattened.Figures.Where(pathFigure => pathFigure.IsClosed && pathFigure.IsFilled))
        {
            foreach (PhotoContourNodes.Edge edge in PhotoContourNodes.ReadEdges(figure))
            {
                yield return (pose.Transform(edge.Start), pose.Transform(edge.End));
            }
        }
    }

    private static double Distance(Point point, Point a, Point b)
    {
        Vector edge = b - a;
        if (edge.LengthSquared < 1e-16)
        {
            return (point - a).Length;
        }
        return (point - (a + edge * Math.Clamp((Vector.Multiply(point - a, edge)) / edge.LengthSquared, 0, 1))).Length;
    }

    /// <summary>
    /// Returns the X where the line through a and b reaches height y; a horizontal segment divides
    /// by zero and is never passed here by the filters above.
    /// </summary>
    internal static double Later(Point a, Point b, double y)
        => a.X + (b.X - a.X) * (y - a.Y) / (b.Y - a.Y);
}
