using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class LengthMatchedSpline
{
    internal const double GeometryToleranceMm = 0.025;

    internal static Curve Create(IReadOnlyList<Point> points, double tolerance, double? target = null, IReadOnlySet<int>? straightEnds = null)
    {
        if (points.Count == 0)
        {
            return new Curve(new PathGeometry(), 0, 0);
        }

        if (target is { } circularTarget)
        {
            return CreateCircular(points, circularTarget, straightEnds);
        }

        var figure = new PathFigure { StartPoint = points[0], IsFilled = false };
        // The tolerance is split across segments so the summed length error stays within the given
        // tolerance.
        var flattening = tolerance / Math.Max(1, points.Count - 1);
        double full = 0;
        double drawn = 0;
        for (var index = 0; index < points.Count - 1; index++)
        {
            var a = points[index];
            var b = points[index + 1];
            var p0 = points[Math.Max(0, index - 1)];
            var p3 = points[Math.Min(points.Count - 1, index + 2)];
            var straight = straightEnds?.Contains(index + 1) == true;
            var chord = b - a;
            // A straight segment places its controls on the chord so the cubic is a line; next to
            // a straight end the control follows that line's direction with a third of this
            // chord's length to keep the join tangent.
            var controlA = straight ? chord / 3 : straightEnds?.Contains(index) == true ? Tangent(a, p0, chord.Length) : (b - p0) / 6;
            var controlB = straight ? chord / 3 : straightEnds?.Contains(index + 2) == true ? Tangent(p3, b, chord.Length) : (p3 - a) / 6;
            var cubic = new Cubic(a, a + controlA, b - controlB, b);
            var length = cubic.Length(flattening);
            full += length;
            if (straight)
            {
                figure.Segments.Add(new LineSegment(cubic.D, true));
            }
            else
            {
                figure.Segments.Add(new BezierSegment(cubic.B, cubic.C, cubic.D, true));
            }
            drawn += length;
        }
        return new Curve(new PathGeometry([figure]), full, drawn);

        static Vector Tangent(Point end, Point origin, double length)
        {
            var chord = end - origin;
            return chord.LengthSquared > 0 ? chord * (length / (3 * chord.Length)) : default;
        }
    }

    private static Curve CreateCircular(IReadOnlyList<Point> points, double target, IReadOnlySet<int>? straightEnds)
    {
        var figure = new PathFigure { StartPoint = points[0], IsFilled = false };
        double full = 0, drawn = 0;
        Vector initialDirection = default;
        Vector endDirection = default;
        for (var index = 1; index < points.Count; index++)
        {
            var start = points[index - 1];
            var end = points[index];
            var chord = end - start;
            if (chord.LengthSquared < 1e-10)
            {
                continue;
            }
            if (straightEnds?.Contains(index) == true)
            {
                Append(new CircularSpan(start, end, 0));
                continue;
            }
            // A neighbour marked as a straight end contributes its own segment direction so the
            // arc leaves tangent to that line; otherwise the tangent is the Catmull-Rom style
            // chord across the neighbours.
            var inTangent = straightEnds?.Contains(index - 1) == true ? start - points[index - 2] : end - points[Math.Max(0, index - 2)];
            var outTangent = straightEnds?.Contains(index + 1) == true ? points[index + 1] - end : points[Math.Min(points.Count - 1, index + 1)] - start;
            // Forward replaces any tangent that points against or across the chord with the chord
            // itself, so both tangents are unit vectors leaning toward the end point.
            inTangent = Forward(inTangent, chord);
            outTangent = Forward(outTangent, chord);
            var tangentCosine = Vector.Multiply(inTangent, outTangent);
            var dot = Vector.Multiply(chord, inTangent + outTangent);
            // Tangent length along the unit in/out tangents so the two arcs meet at a shared
            // corner point; equal to |chord|²/(√(dot² + 2(1−tangentCosine)|chord|²) + dot), which
            // stays finite for a straight chord where dot is 2|chord| and the result is |chord|/2.
            var tangentLength = chord.LengthSquared / (Math.Sqrt(dot * dot + 2 * (1 - Math.Clamp(tangentCosine, -1, 1)) * chord.LengthSquared) + dot);
            var corner = start + (chord + (inTangent - outTangent) * tangentLength) / 2;
            Append(CircularSpan.FromTangent(start, corner, inTangent));
            // The second arc is built backwards from the end point with the reversed out tangent,
            // then flipped by negating the sweep so it runs from corner to end.
            var second = CircularSpan.FromTangent(end, corner, -outTangent);
            Append(new CircularSpan(corner, end, -second.Sweep));
        }
        return new Curve(new PathGeometry([figure]), full, drawn, initialDirection, endDirection);

        void Append(CircularSpan span)
        {
            var length = span.Length;
            if (length < 1e-8)
            {
                return;
            }
            var total = full + length;
            // Every span adds to the full length, but only the part before the target is drawn;
            // spans past the target still count in full and emit nothing.
            var remaining = target - drawn;
            full = total;
            if (remaining <= 0)
            {
                return;
            }
            if (initialDirection.LengthSquared == 0)
            {
                initialDirection = span.Tangent(0);
            }
            // A span crossing the target is cut at the matching fraction, e.g. 4 mm left of a 10
            // mm span draws fraction 0.4.
            var fraction = Math.Min(1, remaining / length);
            var point = span.PointAt(fraction);
            if (span.Sweep == 0)
            {
                figure.Segments.Add(new LineSegment(point, true));
            }
            else
            {
                var radius = span.Radius;
                // The large-arc flag must follow the trimmed sweep, not the whole span, or WPF
                // picks the wrong of the two possible arcs.
                figure.Segments.Add(new ArcSegment(point, new Size(radius, radius), 0, Math.Abs(span.Sweep * fraction) > Math.PI, span.Sweep > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true));
            }
            endDirection = span.Tangent(fraction);
            drawn += length * fraction;
        }

        static Vector Forward(Vector tangent, Vector chord)
        {
            if (Vector.Multiply(tangent, chord) <= 1e-8)
            {
                tangent = chord;
            }
            tangent.Normalize();
            return tangent;
        }
    }

    internal static PathGeometry Outline(Curve curve, double width, double tolerance)
    {
        var pen = new Pen(Brushes.Black, width) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat, LineJoin = PenLineJoin.Round };
        return curve.Path.GetWidenedPathGeometry(pen, tolerance, ToleranceType.Absolute);
    }

    internal static PathGeometry OutlineWithRoundedEnds(Curve curve, double width, double radius, double tolerance)
    {
        var outline = Outline(curve, width, tolerance);
        // The widened path must be one closed figure; a self-overlapping curve splits into several
        // figures and cannot take rounded ends.
        if (outline.Figures.Count != 1 || !outline.Figures[0].IsClosed)
        {
            throw new ArgumentException("Die gewählte Breite ergibt keinen einzelnen geschlossenen Kurvenumriss.");
        }

        var figure = curve.Path.Figures[0];
        var source = figure.StartPoint;
        var target = figure.Segments[^1] switch
        {
            ArcSegment arc => arc.Point,
            LineSegment line => line.Point,
            _ => throw new InvalidOperationException("Unbekanntes Kurvensegment.")
        };
        var edges = PlanarLineCut.Edges(outline, tolerance).ToArray();
        Dictionary<int, IReadOnlyList<ContourVertex>> caps = [];
        Dictionary<int, Point> joins = [];

        AddCap(source, -curve.StartDirection);
        AddCap(target, curve.EndDirection);

        List<ContourVertex> polygon = [];
        for (var index = 0; index < edges.Length; index++)
        {
            if (caps.TryGetValue(index, out var cap))
            {
                // The last cap vertex is left out because the next edge's start, redirected
                // through joins, supplies it.
                polygon.AddRange(cap.Take(cap.Count - 1));
            }
            else
            {
                polygon.Add(new ContourVertex(joins.GetValueOrDefault(index, edges[index].Start)));
            }
        }

        ClosedPolyline result = new(polygon);
        return result.Validate(out var error) ? result.Geometry() : throw new ArgumentException(error);

        void AddCap(Point endpoint, Vector outward)
        {
            if (outward.LengthSquared < 1e-10)
            {
                throw new ArgumentException("Die Richtung des Kurvenendes konnte nicht bestimmt werden.");
            }
            outward.Normalize();
            var normal = new Vector(-outward.Y, outward.X);
            var half = width / 2;
            var first = endpoint - normal * half;
            var second = endpoint + normal * half;
            var radiusTolerance = 3 * tolerance;
            var selected = -1;
            var reversed = false;
            for (var index = 0; index < edges.Length; index++)
            {
                // Edges already taken by the first cap are skipped so both ends never claim the
                // same edge.
                if (caps.ContainsKey(index))
                {
                    continue;
                }
                // An edge matches the flat end cap when its endpoints sit within three tolerances
                // of the two cap corners in either order; the closest match wins and its distance
                // tightens the limit.
                var straight = Math.Max((edges[index].Start - first).Length, (edges[index].End - second).Length);
                var swapped = Math.Max((edges[index].Start - second).Length, (edges[index].End - first).Length);
                if (Math.Min(straight, swapped) >= radiusTolerance)
                {
                    continue;
                }
                radiusTolerance = Math.Min(straight, swapped);
                selected = index;
                reversed = swapped < straight;
            }
            if (selected < 0)
            {
                throw new ArgumentException("Das Kurvenende überschneidet sich. Die R2-Rundung passt dort nicht.");
            }

            List<ContourVertex> cap = [];
            void Add(double x, double y, double bulge = 0)
                => cap.Add(new ContourVertex(endpoint + outward * x + normal * y, bulge));
            // Width no more than twice the radius: one bulge of 1 makes a half circle across the
            // end, with straight sides of length radius − half added only when longer than the
            // tolerance.
            if (half <= radius)
            {
                var flat = radius - half;
                if (flat > tolerance)
                {
                    Add(0, -half);
                }
                Add(flat, -half, 1);
                if (flat > tolerance)
                {
                    Add(flat, half);
                }
                Add(0, half);
            }
            else
            {
                // tan(π/8) is the bulge of a quarter circle, so a wide end gets two rounded
                // corners of the given radius joined by a straight edge.
                var bulge = Math.Tan(Math.PI / 8);
                Add(0, -half, bulge);
                Add(radius, -half + radius);
                Add(radius, half - radius, bulge);
                Add(0, half);
            }
            if (reversed)
            {
                cap = ClosedPolyline.ReverseWinding(cap);
            }
            // The vertex after the replaced edge starts at the cap's last point so the polygon
            // joins without a gap.
            joins[(selected + 1) % edges.Length] = cap[^1].Position;
            caps.Add(selected, cap);
        }
    }

    private readonly record struct CircularSpan(Point Start, Point End, double Sweep)
    {
        private Vector Chord => End - Start;
        /// <summary>
        /// Radius from chord and sweep: a 10 mm chord with a half-turn sweep gives 10 /
        /// (2·sin(π/2)) = 5 mm.
        /// </summary>
        internal double Radius => Chord.Length / (2 * Math.Sin(Math.Abs(Sweep) / 2));
        internal double Length => Sweep == 0 ? Chord.Length : Radius * Math.Abs(Sweep);

        internal static CircularSpan FromTangent(Point start, Point end, Vector tangent)
        {
            var chord = end - start;
            // The sweep is twice the angle between the tangent and the chord, the tangent-chord
            // angle rule of a circle.
            var sweep = 2 * Math.Atan2(Vector.CrossProduct(tangent, chord), Vector.Multiply(tangent, chord));
            return new CircularSpan(start, end, Math.Abs(sweep) < 1e-6 ? 0 : sweep);
        }

        internal Point PointAt(double fraction)
        {
            if (fraction >= 1)
            {
                return End;
            }
            if (Sweep == 0)
            {
                return Start + Chord * fraction;
            }
            // The centre lies on the chord's perpendicular bisector at half chord divided by
            // tan(sweep/2).
            var center = Start + Chord / 2 + new Vector(-Chord.Y, Chord.X) * (0.5 / Math.Tan(Sweep / 2));
            return center + Rotate(Start - center, Sweep * fraction);
        }

        internal Vector Tangent(double fraction) => Rotate(Chord, Sweep * (fraction - 0.5));

        private static Vector Rotate(Vector vector, double angle)
            => new(vector.X * Math.Cos(angle) - vector.Y * Math.Sin(angle), vector.X * Math.Sin(angle) + vector.Y * Math.Cos(angle));
    }

    private readonly record struct Cubic(Point A, Point B, Point C, Point D)
    {
        internal (Cubic Left, Cubic Right) Split(double fraction)
        {
            Point Mix(Point start, Point end) => start + (end - start) * fraction;
            var ab = Mix(A, B);
            var bc = Mix(B, C);
            var cd = Mix(C, D);
            var abc = Mix(ab, bc);
            var bcd = Mix(bc, cd);
            var split = Mix(abc, bcd);
            return (new Cubic(A, ab, abc, split), new Cubic(split, bcd, cd, D));
        }

        internal double Length(double tolerance, int depth = 0)
        {
            var chord = (D - A).Length;
            var polygon = (B - A).Length + (C - B).Length + (D - C).Length;
            // Length is averaged from chord and control polygon once they agree within twice the
            // tolerance; depth 20 caps the recursion on degenerate curves.
            if (polygon - chord <= 2 * tolerance || depth == 20)
            {
                return (polygon + chord) / 2;
            }
            var (left, right) = Split(0.5);
            return left.Length(tolerance / 2, depth + 1) + right.Length(tolerance / 2, depth + 1);
        }
    }

    internal sealed record Curve(PathGeometry Path, double Length, double DrawnLength, Vector StartDirection = default, Vector EndDirection = default);
}
