using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

internal static class BoardSplineRecess
{
    private const double Tolerance = 0.025;

    internal static ObjectViewModel Create(BoardViewModel board, StoredBoardLine line)
    {
        // The spline runs from the line's start through its optional control points to its end;
        // missing control points leave just the two endpoints.
        Point[] points = [line.Start, .. line.SplineControls?.Select(point => point.Position) ?? [], line.End];
        PathGeometry Close(IEnumerable<Point> boundary)
        {
            PathGeometry result = PathGeometry.CreateFromGeometry(BoardDrawingSpline.Create(points)).Clone();
            PathFigure figure = result.Figures[0];
            foreach (Point vertex in boundary)
                figure.Segments.Add(new LineSegment(vertex, true));
            figure.IsClosed = true;
            figure.IsFilled = true;
            return result;
        }
        bool isClosed = (line.Start - line.End).Length <= Tolerance;
        // Needs at least one control point, and a closed curve needs two, since its end repeats
        // its start; more than 2048 points are rejected.
        if (points.Length < 3 || isClosed && points.Length < 4 || points.Length > 2048)
            throw new ArgumentException("Für eine geschlossene Spline-Fläche mindestens drei unterschiedliche Kontrollpunkte setzen.");
        Geometry material = BoardEdgeRecessProfile.OuterBoard(board);
        Geometry candidate;
        if (isClosed)
        {
            // Makes the seam exact, so tiny gaps within tolerance don't leave a sliver when the
            // figure is closed.
            points[^1] = points[0];
            candidate = Close([]);
            if (!ContourAreaContainment.Contains(material, candidate, Tolerance))
                throw new ArgumentException("Die geschlossene Kurve muss innerhalb des Boards liegen.");
        }
        else
        {
            // Both open ends must snap onto the board's outer contour within 0.05, or no edge
            // region can be cut off.
            Point? start = BoardEdgeRecessProfile.SnapLineEnd(material, points[0], 0.05);
            Point? end = BoardEdgeRecessProfile.SnapLineEnd(material, points[^1], 0.05);
            if (start is not { } snappedStart || end is not { } snappedEnd)
                throw new ArgumentException("Kurve schließen oder beide Enden an der Boardaußenkontur fangen.");
            points[0] = snappedStart;
            points[^1] = snappedEnd;
            PlanarLineCut.Edge[] edges = [.. PlanarLineCut.Edges(material, Tolerance)];
            double[] lengths = [.. edges.Select(edge => (edge.End - edge.Start).Length)];
            double[] distances = new double[edges.Length + 1];
            for (int index = 0; index < edges.Length; index++)
                distances[index + 1] = distances[index] + lengths[index];
            double perimeter = distances[^1];
            // Wraps any value into [0, perimeter), including negatives; e.g. with perimeter 100,
            // -30 becomes 70.
            double Normalized(double value) => (value % perimeter + perimeter) % perimeter;
            // Returns the arc length along the contour to the point's nearest projection;
            // zero-length edges are skipped to avoid dividing by zero.
            double Distance(Point point)
            {
                double best = double.PositiveInfinity;
                double distance = 0;
                for (int index = 0; index < edges.Length; index++)
                {
                    if (lengths[index] < 1e-9)
                        continue;
                    Vector direction = edges[index].End - edges[index].Start;
                    double factor = Math.Clamp(Vector.Multiply(point - edges[index].Start, direction) / direction.LengthSquared, 0, 1);
                    double error = (point - (edges[index].Start + direction * factor)).LengthSquared;
                    if (error >= best)
                        continue;
                    best = error;
                    distance = distances[index] + factor * lengths[index];
                }
                return distance;
            }
            double startDistance = Distance(snappedStart);
            double endDistance = Distance(snappedEnd);
            List<Geometry> candidates = [];
            // Tries both ways around the contour from the end back to the start, since either side
            // could be the recess.
            foreach (int direction in (int[])[1, -1])
            {
                // Contour length walked from the end to the start in this direction; near zero
                // means both ends coincide, so no area is enclosed.
                double travel = Normalized(direction * (startDistance - endDistance));
                if (travel < Tolerance)
                    continue;
                (Point, double) Along(PlanarLineCut.Edge edge, int index) => (edge.End, Normalized(direction * (distances[index + 1] - endDistance)));
                // Adds the contour corners strictly between end and start, in walking order; the
                // 0.0025 margin drops corners that lie on the snapped ends themselves.
                PathGeometry closed = Close([.. edges.Select(Along).Where(entry => entry.Item2 > 0.0025 && entry.Item2 < travel - 0.0025).OrderBy(entry => entry.Item2).Select(entry => entry.Item1), snappedStart]);
                IReadOnlyList<ClosedPolyline> inspected = PhotoLayoutContours.Read(closed, Tolerance, false);
                // Keeps only a single, valid, non-self-intersecting outline that stays within the
                // board material.
                if (inspected.Count == 1 && inspected[0].Validate(out _) && ContourAreaContainment.Contains(material, closed, Tolerance))
                    candidates.Add(closed);
            }
            if (candidates.Count == 0)
                throw new ArgumentException("Die Kurve muss eine zusammenhängende Randfläche abteilen und darf sich nicht kreuzen.");
            // The smaller of the two sides is taken as the recess, not the rest of the board.
            candidate = candidates.MinBy(candidate => candidate.GetArea());
            Geometry inset = BoardClearanceCheck.Inset(material, 0.05, 1);
            // The part of a 2.5 band around the candidate that reaches beyond a slightly inset
            // board; joining it lets the recess run out over the board edge.
            PathGeometry rim = Geometry.Combine(BoardClearanceCheck.Expand(candidate, 2.5, 1), inset, GeometryCombineMode.Exclude, null, Tolerance, ToleranceType.Absolute);
            candidate = Geometry.Combine(candidate, rim, GeometryCombineMode.Union, null, Tolerance, ToleranceType.Absolute).GetOutlinedPathGeometry(0.00625, ToleranceType.Absolute);
        }
        IReadOnlyList<ClosedPolyline> contours = PhotoLayoutContours.Read(candidate, Tolerance, false);
        if (contours.Count != 1 || !contours[0].Validate(out _))
            throw new ArgumentException("Die Kurve ergibt keine gültige geschlossene Objektfläche.");
        // Depth is capped at 25 and never exceeds the board's maximum depth.
        ObjectPolygon polygon = new(contours[0], Math.Min(25, board.MaximumDepth)) { DepthStepMm = 5, IsMergedEdgeRecess = !isClosed };
        return BoardGeometryEdit.Placement(board, "Spline-Griffmulde", [polygon], null, null, 0, !isClosed, true, default);
    }

    /// <summary>
    /// Whether the spline already encloses an area that Create accepts: a closed curve inside the
    /// board, or open ends on the outer contour that cut off one valid edge region.
    /// </summary>
    internal static bool CanClose(BoardViewModel board, StoredBoardLine line)
    {
        try
        {
            Create(board, line);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or System.Runtime.InteropServices.COMException)
        {
            return false;
        }
    }

    internal static bool IsStrictlyInside(BoardViewModel board, ObjectViewModel item)
    {
        Geometry shape = BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung, false);
        Geometry material = BoardGeometryEdit.Material(new Rect(0, 0, board.Laenge, board.Breite), board.BoardContours, board.Corners);
        // Grows the shape by 0.05 first, so an item touching the board edge does not count as
        // inside.
        return material.FillContains(BoardClearanceCheck.Expand(shape, 0.05, 1), .00625, ToleranceType.Absolute);
    }
}
