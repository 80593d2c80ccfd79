using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class PhotoLayoutContours
{
    /// <summary>Rundet eine Ecke mit einem exakten Bogen statt mit mehreren Kontursegmenten.</summary>
    internal static ClosedPolyline RoundCorner(ClosedPolyline outline, int index, double radius)
    {
        var corner = outline.Vertices[index].Position;
        // Keeps the chosen vertex plus every vertex that carries or ends an arc, reverses
        // direction, or bends measurably, so collinear interior points drop out and the corner's
        // neighbours are the real edge ends.
        var vertices = outline.Vertices.Where((vertex, position) => position == index || vertex.Bulge is not 0 || outline.Vertices[(position + outline.Vertices.Count - 1) % outline.Vertices.Count].Bulge is not 0 || Vector.Multiply(vertex.Position - outline.Vertices[(position + outline.Vertices.Count - 1) % outline.Vertices.Count].Position, outline.Vertices[(position + 1) % outline.Vertices.Count].Position - vertex.Position) <= 0 || Math.Abs(Vector.CrossProduct(vertex.Position - outline.Vertices[(position + outline.Vertices.Count - 1) % outline.Vertices.Count].Position, outline.Vertices[(position + 1) % outline.Vertices.Count].Position - vertex.Position)) > 1e-8 * (vertex.Position - outline.Vertices[(position + outline.Vertices.Count - 1) % outline.Vertices.Count].Position).Length * (outline.Vertices[(position + 1) % outline.Vertices.Count].Position - vertex.Position).Length).ToList();
        // The index shifts after filtering, so it is found again by position; the chosen vertex is
        // always kept.
        index = vertices.FindIndex(vertex => vertex.Position == corner);
        var count = vertices.Count;
        var previous = (index + count - 1) % count;
        var next = (index + 1) % count;
        if (vertices[previous].Bulge is not 0 || vertices[index].Bulge is not 0)
            throw new ArgumentException("Wähle einen Stützpunkt zwischen zwei geraden Kanten.");

        var incoming = corner - vertices[previous].Position;
        var outgoing = vertices[next].Position - corner;
        // Signed turn angle between the edges, from -π to π; its sign sets the arc direction.
        var turn = Math.Atan2(Vector.CrossProduct(incoming, outgoing), Vector.Multiply(incoming, outgoing));
        if (Math.Abs(turn) is < .001 or > Math.PI - .001)
            throw new ArgumentException("Der gewählte Stützpunkt bildet keine rundbare Ecke.");

        // Tangent distance from the corner is r·tan(θ/2); a 90° turn with radius 5 gives 5.
        var tangentLength = radius * Math.Tan(Math.Abs(turn) / 2);
        // Leaves a 0.01 margin so the new points stay strictly inside both edges.
        var available = Math.Min(incoming.Length, outgoing.Length) - .01;
        if (tangentLength < .01 || tangentLength >= available)
            throw new ArgumentException("Der Radius passt an dieser Ecke nicht auf beide angrenzenden Kanten.");

        var result = new ClosedPolyline([
            .. vertices.Take(index),
            new(corner - incoming / incoming.Length * tangentLength, Math.Tan(turn / 4)),
            new(corner + outgoing / outgoing.Length * tangentLength, 0),
            .. vertices.Skip(index + 1)
        ]);
        // Rejects results that the polyline rules refuse, for example self-intersections the arc
        // creates.
        if (!result.Validate(out var error)) throw new ArgumentException(error);
        return result;
    }

    /// <summary>Liest eine geschlossene Figur aus Linien und Kreisbögen als Kontur mit exakten Bögen.</summary>
    internal static ClosedPolyline? ReadLineArc(PathGeometry path, Matrix transform)
    {
        if (path.Figures.Count is not 1 || path.Figures[0] is not { IsClosed: true, IsFilled: true } figure)
            return null;
        var local = transform;
        var axisX = local.Transform(new Vector(1, 0));
        var axisY = local.Transform(new Vector(0, 1));
        // Exact arcs survive only a transform that scales both axes equally and keeps them
        // perpendicular; otherwise circles turn into ellipses.
        var orthogonal = Math.Abs(axisX.Length - axisY.Length) < 1e-8 && Math.Abs(Vector.Multiply(axisX, axisY)) < 1e-8;
        var vertices = new List<ContourVertex> { new(local.Transform(figure.StartPoint), 0) };
        var previous = figure.StartPoint;
        foreach (var segment in figure.Segments)
        {
            if (segment is LineSegment line)
                Add(line.Point, 0);
            else if (segment is PolyLineSegment lines)
                foreach (var point in lines.Points)
                    Add(point, 0);
            else if (segment is ArcSegment { Size.Width: > 0 } arc && orthogonal && Math.Abs(arc.Size.Width - arc.Size.Height) < 1e-8)
            {
                // The central angle comes from the chord: 2·asin(chord/2r), with the ratio clamped
                // to 1 so rounding error cannot produce NaN.
                var central = 2 * Math.Asin(Math.Min(1, (arc.Point - previous).Length / (2 * arc.Size.Width)));
                if (arc.IsLargeArc) central = 2 * Math.PI - central;
                var direction = arc.SweepDirection is SweepDirection.Clockwise ? 1 : -1;
                // A mirroring transform (negative determinant) reverses the sweep, so the bulge
                // sign flips.
                Add(arc.Point, Math.Tan(central / 4) * direction * Math.Sign(local.Determinant));
            }
            else return null;
        }
        return new(vertices);

        void Add(Point point, double bulge)
        {
            var position = local.Transform(point);
            previous = point;
            // Points closer than 0.001 are merged; the bulge goes on the segment's start vertex,
            // which is the last one kept.
            if ((position - vertices[^1].Position).Length >= .001)
            {
                vertices[^1] = vertices[^1] with { Bulge = bulge };
                vertices.Add(new(position, 0));
            }
        }
    }

    /// <summary>Liest geschlossene Konturen; sind nicht alle gültig, werden sie aus dem Umriss neu gebildet und von größeren Konturen umschlossene entfernt.</summary>
    internal static IReadOnlyList<ClosedPolyline> Read(Geometry outline, double tolerance, bool exterior = false)
    {
        var contours = ReadRings(outline.GetFlattenedPathGeometry(tolerance, ToleranceType.Absolute)).ToArray();
        if (contours.Length == 0 || contours.All(contour => contour.Validate(out _)))
            return contours;

        // Interior contours are never rebuilt; only the valid ones are returned.
        if (!exterior)
            return contours.Where(contour => contour.Validate(out _)).ToArray();

        // The stroked outline of the shape yields clean border rings, which are then split where
        // they touch themselves.
        var borders = ReadRings(outline.GetOutlinedPathGeometry(tolerance, ToleranceType.Absolute).GetFlattenedPathGeometry(tolerance, ToleranceType.Absolute))
            .SelectMany(SplitAtContacts).ToArray();
        if (borders.Length == 0 || borders.Any(contour => !contour.Validate(out _))) return [];
        var shapes = borders.Select(contour =>
        {
            var geometry = contour.Geometry();
            return (Contour: contour, Geometry: geometry, Area: geometry.GetArea());
        }).ToArray();
        // Drops a ring when a larger ring's bounds contain it and subtracting that ring leaves
        // nothing.
        return shapes.Where(shape => !shapes.Any(other =>
            other.Area > shape.Area &&
            other.Geometry.Bounds.Contains(shape.Geometry.Bounds) &&
            Geometry.Combine(shape.Geometry, other.Geometry, GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute).IsEmpty())).Select(shape => shape.Contour).ToArray();
    }

    private static IEnumerable<ClosedPolyline> ReadRings(PathGeometry outline)
    {
        var transform = outline.Transform?.Value ?? Matrix.Identity;
        foreach (var figure in outline.Figures)
        {
            if (!figure.IsClosed || !figure.IsFilled) continue;
            var vertices = new List<ContourVertex> { new(transform.Transform(figure.StartPoint), 0) };
            foreach (var segment in figure.Segments)
            {
                if (segment is LineSegment line) Add(line.Point);
                else if (segment is PolyLineSegment lines) foreach (var point in lines.Points) Add(point);
            }

            // Drops a closing point that repeats the start, so the closure is implied rather than
            // stored twice.
            if (vertices.Count > 1 && (vertices[0].Position - vertices[^1].Position).Length < .01)
                vertices.RemoveAt(vertices.Count - 1);
            yield return new(vertices);

            void Add(Point point)
            {
                point = transform.Transform(point);
                if ((point - vertices[^1].Position).Length >= .01) vertices.Add(new(point, 0));
            }
        }
    }

    private static IEnumerable<ClosedPolyline> SplitAtContacts(ClosedPolyline contour)
    {
        if (contour.Vertices.Count < 3) yield break;
        List<ContourVertex> chain = [];
        Dictionary<Point, int> positions = [];
        foreach (var vertex in contour.Vertices.Append(contour.Vertices[0]))
        {
            // Rounding to 7 decimals lets positions that meet again be found as equal keys.
            var key = new Point(Math.Round(vertex.Position.X, 7), Math.Round(vertex.Position.Y, 7));
            // When a position comes back, the vertices since its first visit form a loop; loops of
            // three or more are emitted, and the loop is cut out of the chain so tracing continues
            // from the shared point.
            if (!positions.TryGetValue(key, out var previous)) { positions.Add(key, chain.Count); chain.Add(vertex); continue; }
            var count = chain.Count - previous;
            if (count >= 3) yield return new(chain.GetRange(previous, count));
            for (var position = chain.Count - 1; position > previous; position--)
            {
                var removed = chain[position].Position;
                positions.Remove(new(Math.Round(removed.X, 7), Math.Round(removed.Y, 7)));
            }
            chain.RemoveRange(previous + 1, count - 1);
        }
    }
}
