using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

/// <summary>Berechnet Tiefe und Kontur von Griffmulden.</summary>
internal static class BoardRecessProfile
{
    internal const double ToleranceMm = 0.015;
    internal const int MinimumDepthMm = 10, DepthStepMm = 5;
    private const double OuterCrossCornerRadiusMm = 2;

    internal static bool IsValidDepth(int depth, int maximum) =>
        depth >= MinimumDepthMm && depth <= maximum && depth % DepthStepMm == 0;
    internal static int RoundDepthUp(long depth, int maximum)
    {
        // Largest multiple of the step within the board, e.g. maximum 23 gives 20.
        int maximumDepth = maximum / DepthStepMm * DepthStepMm;
        if (maximumDepth < MinimumDepthMm) throw new ArgumentException("Die Matte ist für eine Griffmulde mit verbleibendem Boden zu dünn.");
        return (int)Math.Clamp(((depth + DepthStepMm - 1) / DepthStepMm) * DepthStepMm,
            MinimumDepthMm, maximumDepth);
    }
    internal static int? AutomaticDepthMm(BoardViewModel board, ObjectViewModel recess,
        IReadOnlyList<ObjectViewModel> objects) =>
        recess.IsFingerRecess ? AutomaticDepthForContour(board,
            InBoardMm(recess, board.VorschauSkalierung),
            objects, true) : null;
    /// <summary>
    /// The recess goes one step deeper than the object, e.g. object depth 20 gives 25 before
    /// clamping.
    /// </summary>
    internal static int DepthFromObject(int objectDepth, int maximum) =>
        RoundDepthUp((long)objectDepth + DepthStepMm, maximum);
    internal static int? AutomaticDepthForContour(BoardViewModel board, Geometry basis,
        IReadOnlyList<ObjectViewModel> objects, bool includeContact = false)
    {
        double scale = board.VorschauSkalierung;
        int deepest = 0;
        foreach (ObjectViewModel item in objects)
        {
            Rect bounds = new(item.DisplayX / scale, item.DisplayY / scale,
                item.DisplayWidth / scale, item.DisplayHeight / scale);
            // Inflated by 0.03 mm so objects that only touch the basis still pass the bounds test.
            bounds.Inflate(.03, .03);
            if (!basis.Bounds.IntersectsWith(bounds)) continue;
            Geometry target = InBoardMm(item, scale);
            if (includeContact ? !Touches(basis, target) : CoveredArea(basis, target) is null) continue;
            // Only outer polygons count; interior cut-outs and islands do not set the depth. An
            // object without such polygons contributes 0.
            deepest = Math.Max(deepest, (item.Polygone
                .Where(polygon => !polygon.IsInterior && !polygon.IsIsland)
                .Select(polygon => item.WithEffectiveDepth(polygon).DepthMm)).DefaultIfEmpty().Max());
        }
        // Null means no touched object with a positive depth, so no automatic depth applies.
        return deepest == 0 ? null : DepthFromObject(deepest, board.MaximumDepth);
    }

    /// <summary>Erweitert bestehende Kontur oder bestehendes Feststoffobjekt um die neue Griffmulde.</summary>
    internal static ClosedPolyline? ExtendObject(Geometry original, ClosedPolyline? existing,
        IEnumerable<Geometry> recesses, BoardCrossEdge edge)
    {
        Geometry current = existing?.Geometry() ?? original;
        Geometry widened = current, permittedArea = null!;
        Geometry? bridge = null;
        foreach (Geometry recess in recesses) {
            if (!Touches(recess, original)) continue;
            // Bridge is the original widened by the build size, computed once and reused; only the
            // part of a recess within it is added to the contour.
            bridge ??= Dilate(original, edge.BuildMm, PenLineJoin.Round);
            PathGeometry gap = Combine(recess, bridge, GeometryCombineMode.Intersect);
            if (gap.IsEmpty()) continue;
            PathGeometry cleanup = Combine(Dilate(recess, edge.BuildMm, PenLineJoin.Round), bridge, GeometryCombineMode.Intersect);
            widened = Combine(widened, gap, GeometryCombineMode.Union);
            permittedArea = permittedArea is null ? cleanup :
                Combine(permittedArea, cleanup, GeometryCombineMode.Union);
        }
        ClosedPolyline? contour = permittedArea is null ? existing
            : Complete(current, widened, permittedArea, edge);
        // A recess touched the object but no valid contour resulted; the existing contour is kept.
        if (permittedArea is not null && contour is null) return existing;
        return contour;
    }
    internal static Geometry CoveredArea(Geometry recess, Geometry target)
    {
        if (!recess.Bounds.IntersectsWith(target.Bounds)) return null;
        PathGeometry common = Combine(recess, target, GeometryCombineMode.Intersect);
        double area = common.GetArea(ToleranceMm, ToleranceType.Absolute);
        // Overlaps of at most 0.000225 mm² (0.015 mm squared) count as none.
        return area > 0.000225 ? common : null;
    }
    internal static bool Touches(Geometry first, Geometry second)
    {
        Rect rough = first.Bounds; if (rough.IsEmpty || second.Bounds.IsEmpty) return false;
        rough.Inflate(0.03, .03);
        return rough.IntersectsWith(second.Bounds)
            && ((CoveredArea(first, second) is not null) || (CoveredArea(Dilate(first, .03), second) is not null));
    }

    /// <summary>
    /// Schließt die um die Griffmulde erweiterte Form zu einer gültigen Kontur mit
    /// gerundeten bzw. gefasten Übergängen, die innerhalb der erlaubten Fläche bleibt.
    /// </summary>
    internal static ClosedPolyline? Complete(Geometry basis, Geometry widened, Geometry permittedArea, BoardCrossEdge edge, bool roundOuterCorners = true, IReadOnlyList<Geometry>? minimumReach = null)
    {
        PathGeometry added = Combine(widened, basis, GeometryCombineMode.Exclude);
        if (added.IsEmpty()) return null;
        // Transition size from the edge; chamfered edges use bevel joins for dilation and closing,
        // otherwise round joins, so the closing later produces straight cuts or arcs accordingly.
        double size = edge.SizeMm;
        PenLineJoin joinStyle = edge.Chamfer ? PenLineJoin.Bevel : PenLineJoin.Round;
        Geometry steppedZone = Dilate(added, size, joinStyle);
        Geometry allowed = Combine(basis, permittedArea, GeometryCombineMode.Union);
        Geometry? allowanceWithTolerance = null;
        bool Sound(ClosedPolyline candidate)
        {
            PathGeometry geometry = candidate.Geometry();
            // A candidate inside the allowed area passes at once; otherwise a tolerance-widened
            // allowance is built lazily and overhang up to 0.000225 mm² (0.015 mm squared) is
            // accepted.
            if (Combine(geometry, allowed, GeometryCombineMode.Exclude).IsEmpty()) return true;
            allowanceWithTolerance ??= Dilate(allowed, ToleranceMm, PenLineJoin.Round);
            return Combine(geometry, allowanceWithTolerance, GeometryCombineMode.Exclude).GetArea(0.005, ToleranceType.Absolute) <= 0.000225;
        }
        bool ArcInside(Point center, Vector radius, double angle)
        {
            // Sample count grows with angle and radius, about one sample per 0.15 mm of arc; the
            // radius used is at least 2 mm, the outer corner radius.
            int steps = (int)Math.Ceiling(Math.Abs(angle) * Math.Max(size, OuterCrossCornerRadiusMm) / 0.15);
            allowanceWithTolerance ??= Dilate(allowed, ToleranceMm, PenLineJoin.Round);
            for (int segment = 1; segment < steps; segment++) {
                double intermediate = angle * segment / steps;
                Point point = center + new Vector(radius.X * Math.Cos(intermediate) - radius.Y * Math.Sin(intermediate),
                    radius.X * Math.Sin(intermediate) + radius.Y * Math.Cos(intermediate));
                if (!allowanceWithTolerance.FillContains(point, 0.005, ToleranceType.Absolute)) return false;
            }
            return true;
        }
        ClosedPolyline RoundOuterCorners(ClosedPolyline contour)
        {
            int winding = ClosedPolyline.Winding(contour.Vertices);
            Geometry zone = Dilate(added, .03, PenLineJoin.Round);
            Point[] corners = contour.Vertices.Where((vertex, index) =>
            {
                ContourVertex previous = contour.Vertices[(index + contour.Vertices.Count - 1) % contour.Vertices.Count];
                ContourVertex next = contour.Vertices[(index + 1) % contour.Vertices.Count];
                // Only convex corners between two straight edges that lie in the added zone are
                // rounded, so corners of the original object stay untouched.
                return previous.Bulge == 0 && vertex.Bulge == 0
                    && winding * Vector.CrossProduct(vertex.Position - previous.Position, next.Position - vertex.Position) > 1e-8
                    && zone.FillContains(vertex.Position, ToleranceMm, ToleranceType.Absolute);
            })
                .Select(vertex => vertex.Position).ToArray();
            foreach (Point corner in corners) {
                int index = contour.Vertices.FindIndex(vertex => vertex.Position == corner);
                if (index < 0) continue;
                ClosedPolyline rounded;
                try { rounded = PhotoLayoutContours.RoundCorner(contour, index, OuterCrossCornerRadiusMm); }
                catch (ArgumentException) { continue; }
                PathGeometry path = rounded.Geometry();
                // A rounding is kept only if it stays allowed, still covers the original object,
                // and still reaches every minimum-reach strip.
                if (Sound(rounded)
                    && !(Combine(basis, Dilate(path, ToleranceMm), GeometryCombineMode.Exclude).GetArea() > 0.000225)
                    && (minimumReach is null || !minimumReach.Any(strip => CoveredArea(strip, path) is null)))
                    contour = rounded;
            }
            return contour;
        }
        if (!edge.Chamfer && minimumReach is not null)
        {
            ClosedPolyline? exact = TryRoundRightAngles(widened, basis, added, size, minimumReach);
            if (exact is not null && Sound(exact)) return RoundOuterCorners(exact);
        }
        if (roundOuterCorners)
        {
            // Opening (erode then dilate by 2 mm) rounds convex corners of the widened shape; it
            // is only applied if every minimum-reach strip is still touched.
            Geometry opened = Dilate(Erode(widened, OuterCrossCornerRadiusMm, PenLineJoin.Round), OuterCrossCornerRadiusMm, PenLineJoin.Round);
            PathGeometry roundedBuild = Combine(opened, added, GeometryCombineMode.Intersect);
            if (minimumReach is null || minimumReach.All(strip => CoveredArea(strip, roundedBuild) is not null))
                widened = Combine(basis, roundedBuild, GeometryCombineMode.Union);
        }
        // Morphological closing (dilate then erode by the edge size) fills notches narrower than
        // twice the size; intersecting with the stepped zone limits the fill to the neighbourhood
        // of the added area, so the rest of the contour keeps its shape.
        Geometry closed = Erode(Dilate(widened, size, joinStyle), size, joinStyle);
        PathGeometry working = Combine(widened, Combine(closed, steppedZone, GeometryCombineMode.Intersect), GeometryCombineMode.Union);
        working = Combine(working, allowed, GeometryCombineMode.Intersect);
        // Nothing beyond tolerance was added, so there is no new contour.
        if (Combine(working, basis, GeometryCombineMode.Exclude).GetArea(ToleranceMm, ToleranceType.Absolute) <= 0.000225) return null;
        // Of several valid pieces the largest by area is used.
        ClosedPolyline? contour = PhotoLayoutContours.Read(working, ToleranceMm, true)
            .Where(candidate => candidate.Validate(out _))
            .OrderByDescending(candidate => candidate.Geometry().GetArea(ToleranceMm, ToleranceType.Absolute))
            .FirstOrDefault();
        if (contour is null) return null;

        Geometry outerBridge = Dilate(basis, .03, PenLineJoin.Round);
        ClosedPolyline repairedContour = RestoreFilletArcs(contour, widened, added,
            steppedZone, outerBridge, size, ArcInside, outerOnly: edge.Chamfer);
        if (Sound(repairedContour)) return RoundOuterCorners(repairedContour);
        // Falls back to the contour without restored arcs if the repaired one overshoots.
        return Sound(contour) ? RoundOuterCorners(contour) : null;
    }
    /// <summary>Rundet rechtwinklige Ecken im Bereich der Griffmulde: Außenecken mit 2 mm, Innenecken mit dem Kantenmaß.</summary>
    private static ClosedPolyline? TryRoundRightAngles(Geometry widened, Geometry basis,
        Geometry added, double radius, IReadOnlyList<Geometry> minimumReach)
    {
        IReadOnlyList<ClosedPolyline> contours = PhotoLayoutContours.Read(widened, ToleranceMm, true);
        if (contours.Count != 1) return null;
        ClosedPolyline contour = contours[0];
        int winding = ClosedPolyline.Winding(contour.Vertices);
        Geometry local = Dilate(added, .03);
        Point[] corners = contour.Vertices.Select((vertex, index) =>
        {
            Vector previous = vertex.Position - contour.Vertices[(index + contour.Vertices.Count - 1) % contour.Vertices.Count].Position;
            Vector next = contour.Vertices[(index + 1) % contour.Vertices.Count].Position - vertex.Position;
            // Right angle when the dot product is negligible relative to the edge lengths.
            bool rightAngle = Math.Abs(Vector.Multiply(previous, next)) <= 1e-6 * previous.Length * next.Length;
            return (vertex.Position, rightAngle && local.FillContains(vertex.Position, ToleranceMm, ToleranceType.Absolute));
        })
            .Where(corner => corner.Item2)
            .Select(corner => corner.Item1).ToArray();
        if (corners.Length == 0) return null;
        foreach (Point corner in corners) {
            int index = contour.Vertices.FindIndex(vertex => vertex.Position == corner);
            if (index < 0) return null;
            Point previous = contour.Vertices[(index + contour.Vertices.Count - 1) % contour.Vertices.Count].Position;
            Point next = contour.Vertices[(index + 1) % contour.Vertices.Count].Position;
            bool outer = winding * Vector.CrossProduct(corner - previous, next - corner) > 0;
            // Outer corners get 2 mm, inner corners the edge size; any failed rounding rejects the
            // whole attempt.
            try { contour = PhotoLayoutContours.RoundCorner(contour, index, outer ? OuterCrossCornerRadiusMm : radius); }
            catch (ArgumentException) { return null; }
        }
        PathGeometry rounded = contour.Geometry();
        if (Combine(basis, Dilate(rounded, ToleranceMm), GeometryCombineMode.Exclude).GetArea() > 0.000225
            || minimumReach.Any(strip => CoveredArea(strip, rounded) is null)) return null;
        return contour;
    }

    /// <summary>Überträgt die Anzeigegeometrie eines Objekts in Millimeter auf der Matte.</summary>
    internal static Geometry InBoardMm(ObjectViewModel item, double scale, bool effective = false)
        => Transform(effective ? item.EffectiveDisplayGeometry : item.DisplayGeometry,
            new Matrix(1 / scale, 0, 0, 1 / scale, item.DisplayX / scale, item.DisplayY / scale));

    private static ClosedPolyline RestoreFilletArcs(ClosedPolyline contour, Geometry stepped,
        Geometry added, Geometry transitionZone, Geometry baseWithTolerance,
        double filletRadius,
        Func<Point, Vector, double, bool> arcInside, bool outerOnly = false)
    {
        Point[] points = contour.Vertices.Select(vertex => vertex.Position).ToArray();
        int winding = Math.Sign(points.Select((point, index) =>
            Vector.CrossProduct((Vector)point, (Vector)points[(index + 1) % points.Length])).Sum());
        int reentrant = Array.FindIndex(points, point => !transitionZone.FillContains(point));
        // Rotating the point list to start outside the transition zone keeps a candidate arc from
        // being split across the wrap from the last point back to the first.
        if (reentrant > 0) points = points.Skip(reentrant).Concat(points.Take(reentrant)).ToArray();
        List<ContourVertex> repaired = new();
        for (int start = 0; start < points.Length; start++)
        {
            int end = start; double bulge = 0;
            // An arc must span at least three points and is searched at most 31 points ahead; the
            // end is the last candidate that still fits, so the longest matching arc wins.
            for (int candidate = start + 3; candidate < Math.Min(start + 32, points.Length); candidate++)
            {
                Vector chord = points[candidate] - points[start];
                double length = chord.Length;
                int sideSign = Math.Sign(Vector.CrossProduct(points[(start + candidate) / 2] - points[start], chord));
                if (sideSign == 0) continue;
                bool isOuter = sideSign == winding;
                if (outerOnly && !isOuter) continue;
                double arcRadius = isOuter ? OuterCrossCornerRadiusMm : filletRadius;
                // Only chords between 0.7 and 1.8 times the radius are accepted; the upper bound
                // keeps the square root below positive, e.g. radius 2 allows chords from 1.4 up to
                // 3.6, below the diameter 4.
                if (length < 0.7 * arcRadius || length >= 1.8 * arcRadius) continue;
                Vector across = new Vector(-chord.Y, chord.X) / length;
                Point center = points[start] + chord / 2 + sideSign * across
                    * Math.Sqrt(arcRadius * arcRadius - length * length / 4);
                Vector radius = points[start] - center;
                // Central angle from chord and radius; for chord 2·r·sin(45°) this gives 90°. The
                // bulge stored below is tan(angle/4), signed by the side.
                double angle = 2 * Math.Asin(length / (2 * arcRadius));
                double swept = 0;
                bool occupied = false, arc = true;
                for (int between = start + 1; between < candidate; between++)
                {
                    Vector offset = points[between] - center;
                    double sweep = sideSign * Math.Atan2(Vector.CrossProduct(radius, offset),
                        Vector.Multiply(radius, offset));
                    // Intermediate points must advance monotonically along the arc and lie within
                    // twice the tolerance of the radius, otherwise the run is not a flattened arc.
                    if (sweep <= swept || sweep >= angle
                        || Math.Abs(offset.Length - arcRadius) > ToleranceMm * 2) { arc = false; break; }
                    swept = sweep;
                    // An arc is only restored if at least one intermediate point lies outside the
                    // original object and inside the added area (outer) or the transition zone but
                    // outside the stepped shape (inner), so existing object curves are left alone.
                    occupied |= !baseWithTolerance.FillContains(points[between], 0.005, ToleranceType.Absolute)
                        && (isOuter ? added.FillContains(points[between])
                            : transitionZone.FillContains(points[between]) && !stepped.FillContains(points[between]));
                }
                if (!arc || !occupied || !arcInside(center, radius, sideSign * angle)) continue;
                end = candidate; bulge = sideSign * Math.Tan(angle / 4);
            }
            repaired.Add(new ContourVertex(points[start], bulge));
            // Skips the points covered by the arc; the loop increment then lands on the arc end,
            // which becomes the next vertex.
            if (end > start) start = end - 1;
        }
        ClosedPolyline candidateContour = new(repaired);
        // If the rebuilt contour is invalid, the flattened input is returned unchanged.
        return candidateContour.Validate(out _) ? candidateContour : contour;
    }

    /// <summary>Verlängert jede nicht senkrechte Kante der Fläche senkrecht zwischen den angegebenen Abständen.</summary>
    internal static Geometry SweepAcross(Geometry basis, double minimum, double maximum)
    {
        PathGeometry strips = new() { FillRule = FillRule.Nonzero };
        PathGeometry flattened = basis.GetOutlinedPathGeometry(ToleranceMm, ToleranceType.Absolute).GetFlattenedPathGeometry(ToleranceMm, ToleranceType.Absolute);
        Matrix matrix = flattened.Transform?.Value ?? Matrix.Identity;
        Vector lower = new(0, minimum), upper = new(0, maximum);
        foreach (PathFigure source in flattened.Figures)
        {
            Point figureStart = matrix.Transform(source.StartPoint), previous = figureStart;
            void AddEdge(Point end)
            {
                Point left = previous.X <= end.X ? previous : end, right = previous.X <= end.X ? end : previous;
                previous = end;
                // Vertical edges add no strip because they have no horizontal extent.
                if (right.X - left.X <= 1e-8) return;
                strips.Figures.Add(new PathFigure(left + lower, new[] { new PolyLineSegment(new[] {
                    right + lower, right + upper, left + upper }, true) }, true));
            }
            foreach (PathSegment segment in source.Segments)
            {
                if (segment is LineSegment line) AddEdge(matrix.Transform(line.Point));
                else if (segment is PolyLineSegment polyline) foreach (Point point in polyline.Points) AddEdge(matrix.Transform(point));
            }
            if (source.IsClosed) AddEdge(figureStart);
        }
        return Combine(basis, strips, GeometryCombineMode.Union);
    }

    internal static Geometry Transform(this Geometry geometry, Matrix matrix) =>
        new GeometryGroup { FillRule = FillRule.Nonzero, Children = { geometry },
            Transform = new MatrixTransform(matrix) };
    internal static PathGeometry Combine(Geometry first, Geometry second, GeometryCombineMode mode) =>
        Geometry.Combine(first, second, mode, null, ToleranceMm, ToleranceType.Absolute);
    private static Geometry Rim(Geometry shape, double radius, PenLineJoin join)
    {
        // Flattening tolerance is reduced for small radii so the rim stays accurate.
        double tolerance = Math.Min(ToleranceMm, radius / 8);
        PathGeometry flattened = shape.GetOutlinedPathGeometry(tolerance, ToleranceType.Absolute);
        Pen pen = new(Brushes.Black, 2 * radius) { LineJoin = join };
        return flattened.GetWidenedPathGeometry(pen, tolerance, ToleranceType.Absolute);
    }
    private static Geometry Dilate(Geometry shape, double radius, PenLineJoin join = PenLineJoin.Round) =>
        Combine(shape, Rim(shape, radius, join), GeometryCombineMode.Union);
    private static Geometry Erode(Geometry shape, double radius, PenLineJoin join) =>
        Combine(shape, Rim(shape, radius, join), GeometryCombineMode.Exclude);
}
