using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Bildet die Fläche jenseits der Kontaktkante eines bestehenden Nachbarobjekts,
/// an der der Griffmuldenschnitt endet.
/// </summary>
internal static class RecessNeighborBoundary
{
    internal static Geometry Create(Geometry recess, Geometry neighbor)
    {
        // The neighbour outline is flattened to straight segments so every edge can be projected
        // onto and swept as a line.
        var boardNeighbor = neighbor.GetFlattenedPathGeometry(0.01, ToleranceType.Absolute);
        var pose = boardNeighbor.Transform?.Value ?? Matrix.Identity;
        var neighborEdges = boardNeighbor.Figures.Where(figure => figure.IsClosed && figure.IsFilled).SelectMany(PhotoContourNodes.ReadEdges).Select(edge => (Start: pose.Transform(edge.Start), End: pose.Transform(edge.End))).ToArray();
        // Falls back to the centre of the recess bounds when the recess and neighbour share no
        // area.
        var contact = new Point(recess.Bounds.X + recess.Bounds.Width / 2d, recess.Bounds.Y + recess.Bounds.Height / 2d);
        var intersection = BoardRecessProfile.Combine(recess, neighbor, GeometryCombineMode.Intersect).Bounds;
        if (!intersection.IsEmpty) contact = new Point(intersection.X + intersection.Width / 2d, intersection.Y + intersection.Height / 2d);
        // Zur räumlich nächstgelegenen Nachbarkante drehen, nicht nur ihre Richtung
        // verwenden, wenn ein anderer Teil desselben Nachbarobjekts näher liegt.
        var nearest = neighborEdges.Select(edge =>
        {
            var delta = edge.End - edge.Start;
            // Degenerate edges project to their start point, which avoids dividing by a near-zero
            // length.
            var parameter = delta.LengthSquared > 1e-12 ? Math.Clamp((contact - edge.Start) * delta / delta.LengthSquared, 0, 1) : 0;
            return (Point: edge.Start + delta * parameter, Edge: edge);
        }).OrderBy(candidate => (candidate.Point - contact).LengthSquared).First();
        var tangent = nearest.Edge.End - nearest.Edge.Start;
        if (tangent.LengthSquared < 1e-12) throw new ArgumentException("Die benachbarte Schnittkontur ist ungültig.");
        tangent.Normalize();
        var direction = new Vector(-tangent.Y, tangent.X);
        // The normal must point into the neighbour, so it is tested at 0.02 beside the contact
        // point and flipped if that point lies outside.
        if (!neighborShape(direction)) direction = -direction;
        // The tangent is rebuilt from the final normal so the local frame keeps one handedness
        // after a flip.
        tangent = new Vector(-direction.Y, direction.X);
        bool neighborShape(Vector normal) => neighbor.FillContains(nearest.Point + normal * 0.02, 0.001, ToleranceType.Absolute);
        // In the local frame x runs into the neighbour and y along the contact edge; edges with
        // almost no extent in y are dropped because they cannot be crossed by a horizontal level.
        var localEdges = neighborEdges.Select(edge => (Start: transform(edge.Start), End: transform(edge.End))).Where(edge => Math.Abs(edge.End.Y - edge.Start.Y) > 1e-5).ToArray();
        var box = recess.Bounds;
        var corners = new[] { box.TopLeft, box.TopRight, box.BottomLeft, box.BottomRight }.Select(transform).ToArray();
        // The sweep spans the recess bounds plus one unit of margin at each end.
        var low = corners.Min(point => point.Y) - 1d;
        var high = corners.Max(point => point.Y) + 1d;
        // Every edge endpoint inside the span becomes a level, so between two neighbouring levels
        // each crossing edge is a single straight piece.
        var levels = localEdges.SelectMany(edge => new[] { edge.Start.Y, edge.End.Y })
            .Where(y => y > low && y < high)
            .Append(low).Append(high)
            .Distinct().Order().ToArray();
        var points = new List<Point>();
        for (var index = 0; index + 1 < levels.Length; index++)
        {
            var mid = (levels[index] + levels[index + 1]) / 2d;
            // Within each band the edge with the smallest x is taken, which is the neighbour
            // contour nearest the contact side.
            var crossing = localEdges.Where(edge => mid > Math.Min(edge.Start.Y, edge.End.Y) && mid < Math.Max(edge.Start.Y, edge.End.Y))
                .OrderBy(edge => intersectionX(edge.Start, edge.End, mid)).FirstOrDefault();
            // If no edge spans the band, the nearest edge by y is extended instead, so every band
            // still gets a boundary.
            if (crossing == default)
                crossing = localEdges.OrderBy(edge => Math.Min(Math.Abs(mid - edge.Start.Y), Math.Abs(mid - edge.End.Y)))
                    .ThenBy(edge => intersectionX(edge.Start, edge.End, Math.Clamp(mid, Math.Min(edge.Start.Y, edge.End.Y), Math.Max(edge.Start.Y, edge.End.Y)))).First();
            points.Add(outside(intersectionX(crossing.Start, crossing.End, levels[index]), levels[index]));
            points.Add(outside(intersectionX(crossing.Start, crossing.End, levels[index + 1]), levels[index + 1]));
        }
        // The outer side lies well beyond both shapes; for a 10 by 20 recess beside a 30 by 40
        // neighbour it is (10+20+30+40+100)*4 = 800.
        var outerX = (box.Width + box.Height + neighbor.Bounds.Width + neighbor.Bounds.Height + 100) * 4;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(points[0], isFilled: true, isClosed: true);
            context.PolyLineTo(points.Skip(1).ToArray(), isStroked: true, isSmoothJoin: false);
            context.LineTo(outside(outerX, high), isStroked: true, isSmoothJoin: false);
            context.LineTo(outside(outerX, low), isStroked: true, isSmoothJoin: false);
        }
        // Frozen so the geometry can be shared and read from other threads.
        geometry.Freeze();
        return geometry;

        Point transform(Point point) => new(Vector.Multiply(point - nearest.Point, direction), Vector.Multiply(point - nearest.Point, tangent));
        Point outside(double x, double y) => nearest.Point + direction * x + tangent * y;
    }

    /// <summary>
    /// Callers only pass edges with a y span, so the denominator is not zero.
    /// </summary>
    internal static double intersectionX(Point a, Point b, double y) => a.X + (b.X - a.X) * (y - a.Y) / (b.Y - a.Y);
}
