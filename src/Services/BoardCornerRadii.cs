using System.Windows;

namespace ShadowBoardDesigner.Services;

/// <summary>Liest und schreibt Eckenradien geschlossener Konturen. Kreisbögen werden als solche erkannt und
/// als ihr Pfeilhöhenverhältnis <c>Tan(Winkel/4)</c> bearbeitet.</summary>
internal sealed class BoardCornerRadii
{
    private readonly ContourVertex[] vertices;
    internal IReadOnlyList<Corner> Corners { get; }

    internal sealed record Corner(int Index, Point Position, double Radius);

    private BoardCornerRadii(ContourVertex[] vertices, IReadOnlyList<Corner> corners)
    {
        this.vertices = vertices;
        Corners = corners;
    }

    /// <summary>Übernimmt auch ältere, genau zentrierte Bogen-Ausrundungen: ein isolierter Bogen zwischen
    /// geraden Kanten wird wieder als Kreisbogenecke geführt.</summary>
    internal static BoardCornerRadii Read(ClosedPolyline contour)
    {
        var source = contour.Vertices;
        int count = source.Count;
        // Arcs are recognised before any topology change, so later collinear points keep their identity.
        var recovered = new ContourVertex?[count];
        var arcRadii = new Dictionary<Point, double>();
        var skip = new bool[count];
        for (int i = 0; i < count; i++)
        {
            ContourVertex previous = source[(i + count - 1) % count], vertex = source[i],
                          next = source[(i + 1) % count], afterNext = source[(i + 2) % count];
            // Only an isolated arc, with straight neighbours on both sides, is a candidate for a
            // fillet corner.
            if (vertex.Bulge == 0 || previous.Bulge != 0 || next.Bulge != 0) continue;
            var incoming = vertex.Position - previous.Position;
            var outgoing = afterNext.Position - next.Position;
            double turn = Turn(incoming, outgoing);
            // The arc sweep 4·atan(bulge) must match the turn between the neighbouring edges
            // within 0.001 rad, so the arc is tangent to both.
            if (Math.Abs(4 * Math.Atan(vertex.Bulge) - turn) > 0.001 || !IsCorner(turn)) continue;
            // Solves for where the incoming line meets the outgoing line; this is the sharp corner
            // the fillet replaced.
            double parameter = Vector.CrossProduct(next.Position - vertex.Position, outgoing)
                             / Vector.CrossProduct(incoming, outgoing);
            var intersection = vertex.Position + incoming * parameter;
            // Chord-to-radius from the bulge: chord 10 with bulge 1 (a half circle) gives 10·2/4 =
            // 5.
            double radius = (next.Position - vertex.Position).Length * (1 + vertex.Bulge * vertex.Bulge)
                            / (4 * Math.Abs(vertex.Bulge));
            double tangent = radius * Math.Tan(Math.Abs(turn) / 2);
            // Both arc ends must lie one tangent length from the corner within 0.01, meaning the
            // arc is centred in the corner.
            if (tangent <= 0 || (intersection - vertex.Position - incoming / incoming.Length * tangent).Length > 0.01 ||
                (next.Position - intersection - outgoing / outgoing.Length * tangent).Length > 0.01) continue;
            recovered[i] = new ContourVertex(intersection, 0);
            arcRadii[intersection] = radius;
            // The arc end vertex is dropped because the recovered corner stands in for both ends.
            skip[(i + 1) % count] = true;
        }
        var vertices = source
            .Select((vertex, index) => (Vertex: recovered[index] ?? vertex, Skip: skip[index]))
            .Where(entry => !entry.Skip).Select(entry => entry.Vertex).ToList();
        // Collinear straight points are removed from the end, so earlier indices stay valid, while
        // more than three vertices remain.
        for (int i = vertices.Count - 1; i >= 0 && vertices.Count > 3; i--)
        {
            ContourVertex previous = vertices[(i + vertices.Count - 1) % vertices.Count];
            ContourVertex vertex = vertices[i];
            ContourVertex next = vertices[(i + 1) % vertices.Count];
            // A centered arc tangent corner remains the arc's own filleted end; no split tolerance touches it.
            if (previous.Bulge != 0 || vertex.Bulge != 0
                || Math.Abs(Turn(vertex.Position - previous.Position, next.Position - vertex.Position)) >= 0.001
                || arcRadii.ContainsKey(vertex.Position)) continue;
            vertices.RemoveAt(i);
        }
        var corners = new List<Corner>();
        for (int i = 0; i < vertices.Count; i++)
        {
            ContourVertex previous = vertices[(i + vertices.Count - 1) % vertices.Count];
            ContourVertex vertex = vertices[i];
            ContourVertex next = vertices[(i + 1) % vertices.Count];
            // Corner indices refer to the reduced vertex list, which Apply uses directly.
            if (previous.Bulge == 0 && vertex.Bulge == 0 && IsCorner(Turn(vertex.Position - previous.Position, next.Position - vertex.Position)))
                corners.Add(new(i, vertex.Position, arcRadii.GetValueOrDefault(vertex.Position)));
        }
        return new(vertices.ToArray(), corners);
    }

    /// <summary>
    /// Arcs only scale correctly when uniform; non-uniform scaling is allowed only for all-straight
    /// contours.
    /// </summary>
    internal bool CanResize(double sx, double sy) =>
        Math.Abs(sx - sy) < 1e-8 || vertices.All(vertex => vertex.Bulge == 0);

    internal ClosedPolyline Apply(double sx, double sy, IReadOnlyList<double> radii)
    {
        if (radii.Count != Corners.Count || radii.Any(radius => !double.IsFinite(radius) || radius < 0))
            throw new ArgumentException("Gib für jede Ecke einen Radius ab 0 mm ein.");
        var scaled = vertices.Select(vertex => vertex with { Position = new(vertex.Position.X * sx, vertex.Position.Y * sy) }).ToArray();
        var filletCuts = new double[scaled.Length];
        var filletArcs = new (ContourVertex Start, ContourVertex End)?[scaled.Length];
        for (int i = 0; i < Corners.Count; i++)
        {
            // Radius 0 keeps a sharp corner, including one that was read as rounded.
            if (radii[i] == 0) continue;
            int vertex = Corners[i].Index;
            var corner = scaled[vertex].Position;
            var incoming = corner - scaled[(vertex + scaled.Length - 1) % scaled.Length].Position;
            var outgoing = scaled[(vertex + 1) % scaled.Length].Position - corner;
            double turn = Turn(incoming, outgoing);
            // Tangent length r·tan(θ/2): radius 5 at a 90° turn cuts 5 from each edge.
            double tangentLength = radii[i] * Math.Tan(Math.Abs(turn) / 2);
            if (!IsCorner(turn) || tangentLength < 0.01)
                throw new ArgumentException($"Der Radius an Ecke {i + 1} ist zu klein für diese Kontur.");
            filletCuts[vertex] = tangentLength;
            // The start bulge tan(turn/4) keeps its sign, so the arc bends the same way the corner
            // turns.
            filletArcs[vertex] = (new(corner - incoming / incoming.Length * tangentLength, Math.Tan(turn / 4)),
                                  new(corner + outgoing / outgoing.Length * tangentLength, 0));
        }
        var cut = new List<ContourVertex>();
        for (int i = 0; i < scaled.Length; i++)
        {
            int next = (i + 1) % scaled.Length;
            if (filletCuts[i] + filletCuts[next] > 0)
            {
                double edgeLength = (scaled[i].Position - scaled[next].Position).Length;
                // At least 0.011 of straight edge must remain between two fillets on the same
                // edge, otherwise they would overlap or touch.
                if (edgeLength - filletCuts[i] - filletCuts[next] < 0.011)
                    throw new ArgumentException("Die gewählten Eckenradien sind für eine gemeinsame Kante zu groß.");
            }
            if (filletArcs[i] is var (start, end)) { cut.Add(start); cut.Add(end); }
            else cut.Add(scaled[i]);
        }
        var result = new ClosedPolyline(cut);
        // Final geometry check catches self-intersections that the per-edge checks cannot see.
        if (!result.Validate(out string error)) throw new ArgumentException(error);
        return result;
    }

    private static double Turn(Vector incoming, Vector outgoing)
        => Math.Atan2(Vector.CrossProduct(incoming, outgoing), Vector.Multiply(incoming, outgoing));
    /// <summary>
    /// Turns within 1e-3 rad of straight or of a full reversal are not corners.
    /// </summary>
    private static bool IsCorner(double turn) => Math.Abs(turn) is > 1e-3 and < Math.PI - 1e-3;
}
