using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;
namespace ShadowBoardDesigner.Services;
/// <summary>Builds edge recesses that reach past the board outline by a fixed overhang.</summary>
internal static class BoardEdgeRecessProfile
{
    /// <summary>Fixed outward overhang promised for template edge cutouts.</summary>
    internal const double OverhangMm = 2.5;
    private const double Tolerance = 0.015;
    /// <summary>Existing outer production contour of the board.</summary>
    internal static Geometry OuterBoard(BoardViewModel board) =>
        (board.BoardContours.Count > 0
            ? board.BoardContours[0] : BoardGeometryEdit.DefaultBoardOutline(
            new Rect(0, 0, board.Laenge, board.Breite), board.Corners)).Geometry();
    /// <summary>Snaps a free line end to the nearest ideal board-outline edge.</summary>
    internal static Point? SnapLineEnd(Geometry outline, Point point, double radius,
        bool? horizontal = null)
    {
        Point? best = null;
        // Distances are compared squared, so the search radius is squared too. Ties go to the edge
        // visited later.
        double bestDistance = radius * radius;
        foreach (PlanarLineCut.Edge edge in PlanarLineCut.Edges(outline, .0075))
        {
            Vector direction = edge.End - edge.Start;
            if (direction.LengthSquared <= 1e-12)
                continue;
            double t = Math.Clamp(Vector.Multiply(point - edge.Start, direction) /
                direction.LengthSquared, 0, 1);
            // With an axis given, the snap point must keep the free end's Y (horizontal) or X
            // (vertical), instead of being the closest point on the edge.
            if (horizontal is bool isHorizontal)
            {
                double offset = isHorizontal ? point.Y - edge.Start.Y : point.X - edge.Start.X;
                double span = isHorizontal ? direction.Y : direction.X;
                // For an edge parallel to the fixed axis, the point qualifies only if it lies on
                // the edge line. In that case the closest-point parameter is kept.
                if (Math.Abs(span) <= 1e-9)
                {
                    if (Math.Abs(offset) > 1e-9)
                        continue;
                }
                else
                {
                    t = offset / span;
                    if (t < 0 || t > 1)
                        continue;
                }
            }
            Point candidate = edge.Start + t * direction;
            double distance = (candidate - point).LengthSquared;
            if (distance <= bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }
        return best;
    }
    /// <summary>Builds a stepped edge recess from a cut line whose ends touch the board outline.</summary>
    internal static ObjectViewModel CreateFromLine(BoardViewModel board, StoredBoardLine line)
    {
        Geometry outline = OuterBoard(board);
        Point start = SnapLineEnd(outline, line.Start, .03) ??
            throw new ArgumentException("Beide Linienenden müssen die Boardaußenkontur berühren.");
        Point end = SnapLineEnd(outline, line.End, .03) ??
            throw new ArgumentException("Beide Linienenden müssen die Boardaußenkontur berühren.");
        PlanarLineCut.Part[] actual = PlanarLineCut.Split(outline, start, end, 0, Tolerance);
        PlanarLineCut.Part[] overhang = PlanarLineCut.Split(BoardClearanceCheck.Expand(
            outline, OverhangMm), start, end, 0, Tolerance);
        if (actual is null || overhang is null)
            throw new ArgumentException("Die Linie muss eine geschlossene Randfläche vom Board abteilen.");
        // The smaller part of the board is the one removed. The same index is then taken from the
        // overhanging split, which assumes both splits list their parts in the same order.
        int removed = actual[0].Outline.GetArea() <= actual[1].Outline.GetArea() ? 0 : 1;
        IReadOnlyList<ClosedPolyline> contours = PhotoLayoutContours.Read(
            overhang[removed].Outline, Tolerance, false);
        if (contours.Count != 1)
            throw new ArgumentException("Die Griffmulde braucht einen geschlossenen Außenumriss.");
        // The depth is capped at 25 mm and the board maximum, and is stepped in 5 mm increments.
        ObjectPolygon polygon = new(contours[0], Math.Min(25, board.MaximumDepth))
        { DepthStepMm = 5, IsMergedEdgeRecess = true };
        return BoardGeometryEdit.Placement(board, "Griffmulde", [polygon], null);
    }
    /// <summary>Extends an edge recess past the touched board edges by the fixed overhang.</summary>
    internal static ClosedPolyline? Create(BoardViewModel board, ObjectViewModel item)
    {
        ParametricFigureDefinition? figure = item.Figure;
        if (item.IsThroughCut)
            return null;
        double scale = board.VorschauSkalierung;
        Rect boardRect = new(0, 0, board.Laenge, board.Breite);
        double clearance = 9.7;
        // A board without stored contours is treated as a rectangle. An item lying fully inside
        // the rectangle shrunk by the clearance cannot touch any edge.
        if (board.BoardContours.Count == 0)
        {
            Rect inset = boardRect;
            inset.Inflate(-clearance, -clearance);
            Rect edgeBounds = new(item.DisplayX / scale, item.DisplayY / scale,
                item.DisplayWidth / scale, item.DisplayHeight / scale);
            if (inset.Contains(edgeBounds))
                return null;
        }
        ObjectPolygon[] visible = [.. item.Polygone.Where(polygon => !polygon.IsInterior)];
        if (visible.Length != 1)
            return null;
        if (figure is null && visible[0].IsStepImport && !visible[0].IsMergedEdgeRecess)
            return null;
        // A wave figure, or a free shape that is not a plain rectangle, keeps its outline. Only
        // the part beyond the edge is added, with no bar cut at a station.
        bool keepShape = figure?.Kind == ParametricFigureKind.Wave ||
            figure is null && !item.IsFingerRecess && !IsRectangle(visible[0].Contour);
        bool keepContour = keepShape || visible[0].IsMergedEdgeRecess;
        Geometry outline = BoardRecessProfile.InBoardMm(item, scale);
        ClosedPolyline boardContour = board.BoardContours.Count > 0
            ? board.BoardContours[0] : new ClosedPolyline([
                new ContourVertex(boardRect.TopLeft, 0),
                new ContourVertex(boardRect.TopRight, 0),
                new ContourVertex(boardRect.BottomRight, 0),
                new ContourVertex(boardRect.BottomLeft, 0)]);
        // The winding sign flips the left-hand normal so that it always points into the board.
        int winding = ClosedPolyline.Winding(boardContour.Vertices);
        List<EdgeCandidate> candidates = [];
        for (int i = 0; i < boardContour.Vertices.Count; i++)
        {
            ContourVertex vertex = boardContour.Vertices[i];
            // Arc edges are skipped. Overhangs are built only along straight edges.
            if (vertex.Bulge != 0)
                continue;
            Vector edge = boardContour.Vertices[(i + 1) % boardContour.Vertices.Count].Position
                - vertex.Position;
            double length = edge.Length;
            if (length <= Tolerance)
                continue;
            edge /= length;
            Vector normal = winding * new Vector(-edge.Y, edge.X);
            // Maps board coordinates into an edge frame: X is the distance along the inward normal
            // (negative is outside the board), Y is the distance along the edge from the vertex. A
            // recess crossing the edge therefore has a Left at or below zero in this frame.
            Matrix align = new(normal.X, edge.X, normal.Y, edge.Y,
                -Vector.Multiply((Vector)vertex.Position, normal),
                -Vector.Multiply((Vector)vertex.Position, edge));
            Rect aligned = BoardRecessProfile.Transform(outline, align).Bounds;
            // Keeps an edge only if the recess comes within the clearance band of it, overlaps it
            // in X and Y, and, for shapes kept as drawn, actually reaches the edge.
            if (aligned.Left >= clearance || keepShape && aligned.Left > Tolerance ||
                aligned.Right <= Tolerance ||
                aligned.Bottom <= Tolerance || aligned.Top >= length - Tolerance)
                continue;
            candidates.Add(new(i, align, length, aligned));
        }
        if (candidates.Count == 0)
            return null;
        Geometry material = BoardGeometryEdit.Material(boardRect, board.BoardContours, board.Corners);
        if (BoardRecessProfile.CoveredArea(outline, material) is null)
            return null;
        Geometry? insetMaterial = null;
        ClosedPolyline? TryExtend(EdgeCandidate first, EdgeCandidate? second = null)
        {
            Geometry? extended = Extend(outline, first, figure, keepContour);
            if (extended is null)
                return null;
            if (second is not null)
            {
                Geometry? both = Extend(extended, second, figure, keepContour);
                // The order in which the two edges are extended matters, because the second
                // extension can cover up the first edge's overhang. If that happens, the reverse
                // order is tried.
                if (both is null || !HasOverhang(both, first))
                {
                    Geometry? reversed = Extend(outline, second, figure, keepContour);
                    reversed = reversed is null ? null : Extend(reversed, first, figure, keepContour);
                    if (reversed is null || !HasOverhang(reversed, second))
                        return null;
                    extended = reversed;
                }
                else
                    extended = both;
            }
            if (board.BoardContours.Count > 0 || second is not null)
            {
                insetMaterial ??= BoardClearanceCheck.Inset(material, clearance, 1);
                // For a corner, the first edge's band is lengthened past its end by the overhang
                // plus how far the second edge begins outside the first edge's line. This lets the
                // overhang wrap around the corner.
                double firstAfter = second is null ? 0 : OverhangMm + Math.Max(0,
                    second.Align.Transform(first.ToBoard.Transform(new Point(0, first.Length))).X);
                Geometry allowed = BoardRecessProfile.Combine(insetMaterial,
                    first.AllowedBand(0, firstAfter), GeometryCombineMode.Union);
                if (second is not null)
                {
                    double secondBefore = OverhangMm + Math.Max(0,
                        first.Align.Transform(second.ToBoard.Transform(new Point())).X);
                    allowed = BoardRecessProfile.Combine(allowed,
                        second.AllowedBand(secondBefore, 0), GeometryCombineMode.Union);
                }
                // Any part of the extended recess outside the inset material and the edge bands is
                // rejected. The tolerance is 225e-6 mm², the area of a 0.015 mm square.
                if (BoardRecessProfile.Combine(extended, allowed,
                        GeometryCombineMode.Exclude).GetArea() > 225 * .000001)
                    return null;
            }
            IReadOnlyList<ClosedPolyline> contours = PhotoLayoutContours.Read(extended, .01, true);
            if (contours.Count != 1 || !contours[0].Validate(out _))
                return null;
            return contours[0];
        }
        // A finger recess counts as touching an edge when it reaches the edge line within
        // tolerance and actually overlaps a thin strip along it.
        bool BridgeReaches(EdgeCandidate edge) =>
            edge.Bounds.Left <= Tolerance &&
            BoardRecessProfile.CoveredArea(
                BoardRecessProfile.Transform(outline, edge.Align),
                new RectangleGeometry(new Rect(-Tolerance, 0, .03, edge.Length))) is not null;
        if (item.IsFingerRecess)
        {
            EdgeCandidate[] bridgeTouches = [.. candidates.Where(BridgeReaches)];
            if (bridgeTouches.Length > 0)
            {
                Geometry extendedBridge = outline;
                foreach (EdgeCandidate edge in bridgeTouches)
                    extendedBridge = RecessBoardOpening.Extend(item, scale, extendedBridge, edge.Align) ??
                        Extend(extendedBridge, edge, figure, true, true) ??
                        throw new ArgumentException("Die Griffmulde kann an dieser Boardkante nicht verlängert werden.");
                // With several touched edges, a later extension can cover an earlier overhang.
                // Every edge is therefore checked again on the final shape.
                if (bridgeTouches.Any(edge => !HasOverhang(extendedBridge, edge)))
                    throw new ArgumentException("Der 2,5-mm-Überstand konnte nicht an allen berührten Boardkanten gebildet werden.");
                IReadOnlyList<ClosedPolyline> bridgeContours = PhotoLayoutContours.Read(extendedBridge, .01, true);
                if (bridgeContours.Count != 1 || !bridgeContours[0].Validate(out _))
                    throw new ArgumentException("Die verlängerte Griffmulde braucht eine zusammenhängende Außenkontur.");
                return bridgeContours[0];
            }
        }
        foreach (EdgeCandidate first in candidates.OrderBy(candidate => candidate.Bounds.Left))
        {
            int next = (first.Index + 1) % boardContour.Vertices.Count;
            if (boardContour.Vertices[next].Bulge != 0)
                next = (next + 1) % boardContour.Vertices.Count;
            EdgeCandidate? second = candidates.FirstOrDefault(candidate => candidate.Index == next);
            // Pairs the edge with the next straight edge, skipping a single arc vertex. The pair
            // is kept only if the two inward normals form a 90° turn in the board's winding sense.
            if (second is null || winding * Vector.CrossProduct(first.Inward, second.Inward) < .999999)
                continue;
            ClosedPolyline? corner = TryExtend(first, second);
            if (corner is not null)
                return corner;
        }
        foreach (EdgeCandidate edge in candidates.OrderBy(candidate => candidate.Bounds.Left))
        {
            // A lone edge is used only when the recess lies at least the clearance away from both
            // ends of the edge. Recesses nearer a corner are handled only through the corner pairs
            // above.
            if (edge.Bounds.Top < clearance - Tolerance ||
                edge.Bounds.Bottom > edge.Length - clearance + Tolerance)
                continue;
            ClosedPolyline? single = TryExtend(edge);
            if (single is not null)
                return single;
        }
        return null;
    }
    private static Geometry? Extend(Geometry outline, EdgeCandidate edge,
        ParametricFigureDefinition? figure, bool keepContour, bool fullRecessWidth = false)
    {
        Geometry local = BoardRecessProfile.Transform(outline, edge.Align);
        Rect bounds = local.Bounds;
        if (bounds.Right <= Tolerance)
            return null;
        // Decides where the recess is cut open toward the edge. A kept contour opens at most 2.5
        // mm in, or at half its depth. Otherwise it opens at its middle.
        double station = keepContour ? Math.Min(OverhangMm, bounds.Right / 2)
            : bounds.Left + bounds.Width / 2;
        if (figure is not null && figure.Kind == ParametricFigureKind.FingerRecess)
            station = bounds.Left + Math.Min((figure.CornerRadiusMm ?? figure.WidthMm / 2) + .05,
                bounds.Width / 2);
        if (fullRecessWidth)
            station = FullWidthStation(local, bounds, figure);
        station = Math.Clamp(station, 0, bounds.Right - Tolerance);
        // Kept contours retain everything from the overhang line inward. Other shapes are trimmed
        // at the station, so the part between the edge and the station is replaced by straight
        // extension bars.
        double start = keepContour ? -OverhangMm : station;
        Geometry extended = BoardRecessProfile.Combine(local, new RectangleGeometry(new Rect(
            start, bounds.Top - 1, bounds.Right - start + 1, bounds.Height + 2)),
            GeometryCombineMode.Intersect);
        // Finds where the recess outline crosses the vertical line X = station, in sorted order.
        // The crossings must come in entry/exit pairs, which is why an odd count or fewer than two
        // is rejected.
        double[] scan = [.. PlanarLineCut.Edges(local, 0.01)
            .Where(segment => segment.Start.X <= station != segment.End.X <= station)
            .Select(segment => segment.Start.Y + (segment.End.Y - segment.Start.Y) *
                (station - segment.Start.X) / (segment.End.X - segment.Start.X))
            .Order()];
        if (scan.Length < 2 || scan.Length % 2 != 0)
            return null;
        for (int i = 0; i < scan.Length; i += 2)
        {
            if (scan[i + 1] - scan[i] <= Tolerance)
                continue;
            // Each inside span becomes a bar from -2.5 mm (outside the edge) up to the station.
            // The extra 0.005 overlaps the remaining shape so the union stays connected.
            RectangleGeometry part = new(new Rect(-OverhangMm, scan[i],
                station + OverhangMm + .005, scan[i + 1] - scan[i]));
            extended = BoardRecessProfile.Combine(extended, part, GeometryCombineMode.Union);
        }
        // The result must reach exactly the overhang line. A larger reach means the recess already
        // stuck out further, and a smaller one means no bar was added.
        if (Math.Abs(extended.Bounds.Left + OverhangMm) > Tolerance)
            return null;
        return BoardRecessProfile.Transform(extended, edge.ToBoard);
    }
    private static double FullWidthStation(Geometry local, Rect bounds,
        ParametricFigureDefinition? figure)
    {
        if (figure is not null && figure.EllipticalRecess)
            return bounds.Left + bounds.Width / 2;
        if (figure is not null && figure.Kind == ParametricFigureKind.FingerRecess)
            return bounds.Left + Math.Min((figure.CornerRadiusMm ?? figure.WidthMm / 2) + .05,
                bounds.Width / 2);
        PathGeometry path = PathGeometry.CreateFromGeometry(local);
        ClosedPolyline? contour = PhotoLayoutContours.ReadLineArc(path,
            path.Transform?.Value ?? Matrix.Identity);
        if (contour is not null)
        {
            double arcEnd = bounds.Left;
            foreach (PhotoContourNodes.Edge edge in PhotoContourNodes.ReadEdges(contour.Geometry().Figures[0]))
            {
                if (edge.Segment is not ArcSegment)
                    continue;
                PathGeometry arc = new([new PathFigure(edge.Start,
                    [edge.Segment.CloneCurrentValue()], false)]);
                // Collects the arcs that start at the edge-side boundary. The opening is placed
                // just past them so that the rounded ends are replaced by straight bars.
                if (arc.Bounds.Left <= bounds.Left + .05)
                    arcEnd = Math.Max(arcEnd, arc.Bounds.Right);
            }
            if (arcEnd > bounds.Left + Tolerance)
                return Math.Min(arcEnd + .05, bounds.Left + bounds.Width / 2);
        }
        // Without such arcs, the opening is placed at half the smaller extent of the shape.
        return bounds.Left + Math.Min(bounds.Width, bounds.Height) / 2;
    }
    private static bool HasOverhang(Geometry outline, EdgeCandidate edge) =>
        Math.Abs(BoardRecessProfile.Transform(outline, edge.Align).Bounds.Left + OverhangMm) <= Tolerance;
    /// <summary>Whether a contour is a rectangle, optionally with quarter-circle rounded corners.</summary>
    internal static bool IsRectangle(ClosedPolyline contour)
    {
        List<ContourVertex> vertices = contour.Vertices;
        if (vertices.Count is not (4 or 8))
            return false;
        double quarterCircle = Math.Tan(Math.PI / 8);
        // A quarter circle has a bulge of tan(π/8) ≈ 0.4142. With 8 vertices, straight sides and
        // arcs must alternate, and every arc must be a quarter circle.
        if (vertices.Count == 4 && vertices.Any(vertex => vertex.Bulge != 0) ||
            vertices.Count == 8 && vertices
                .Where((vertex, i) => (i & 1) == (vertices[0].Bulge == 0 ? 1 : 0))
                .Any(vertex => Math.Abs(Math.Abs(vertex.Bulge) - quarterCircle) > 1e-6))
            return false;
        Vector[] sides = [.. vertices
            .Select((vertex, i) => (vertex.Bulge,
                Side: vertices[(i + 1) % vertices.Count].Position - vertex.Position))
            .Where(segment => segment.Bulge == 0)
            .Select(segment => segment.Side)];
        if (sides.Length != 4 || sides.Any(side => side.Length <= 1e-6))
            return false;
        for (int i = 0; i < sides.Length; i++)
            sides[i].Normalize();
        double turn = Vector.CrossProduct(sides[0], sides[1]);
        // All four turns must be ±90° and have the same sign. This rules out a self-crossing
        // quadrilateral.
        return Math.Abs(turn) >= .999999 && Enumerable.Range(1, 3).All(i =>
            Math.Abs(Vector.CrossProduct(sides[i], sides[(i + 1) % 4]) - turn) <= 1e-6);
    }
    /// <summary>Whether an already applied edge cutout has its required 2.5-mm outside overhang.</summary>
    internal static bool IsImportedOverhang(BoardViewModel board, ObjectViewModel item)
    {
        if (item.IsThroughCut || item.Figure is not null ||
            !item.IsFingerRecess && !item.Polygone.Any(p => p.IsMergedEdgeRecess))
            return false;
        Geometry recess = BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung);
        Rect outer = new(0, 0, board.Laenge, board.Breite);
        // The recess must lie within the board rectangle grown by the overhang, and must overlap
        // the board.
        outer.Inflate(OverhangMm + Tolerance, OverhangMm + Tolerance);
        if (!outer.Contains(recess.Bounds) || BoardRecessProfile.CoveredArea(recess,
                OuterBoard(board)) is null)
            return false;
        PathGeometry outside = BoardRecessProfile.Combine(recess,
            OuterBoard(board), GeometryCombineMode.Exclude);
        // Some material must lie outside the outline. None of it may reach past the overhang plus
        // tolerance.
        if (outside.GetArea() <= 225 * .000001)
            return false;
        return BoardRecessProfile.Combine(outside, BoardClearanceCheck.Expand(OuterBoard(board),
            OverhangMm + Tolerance), GeometryCombineMode.Exclude).GetArea() <= 225 * .000001;
    }
    private sealed record EdgeCandidate(int Index, Matrix Align, double Length, Rect Bounds)
    {
        /// <summary>
        /// The first column of Align is the inward normal.
        /// </summary>
        internal Vector Inward => new(Align.M11, Align.M21);
        internal Matrix ToBoard
        {
            get { Matrix matrix = Align; matrix.Invert(); return matrix; }
        }
        internal Geometry AllowedBand(double before, double after) => BoardRecessProfile.Transform(
            new RectangleGeometry(new Rect(-OverhangMm - Tolerance, -before - Tolerance,
            9.7 + OverhangMm + 2 * Tolerance,
            Length + before + after + 2 * Tolerance)), ToBoard);
    }
}
