using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Builds validated outline polylines for the parametric figures and finger recesses; every public
/// result has passed ClosedPolyline validation.
/// </summary>
public static class ParametricFigureService
{
    internal const double DefaultShapeCornerRadiusMm = 2;

    internal static ClosedPolyline RoundCreatedShape(ClosedPolyline contour, double radius)
    {
        // Curved input outlines keep their authored rounding.
        if (radius <= 0 || contour.Vertices.Any(vertex => vertex.Bulge != 0))
            return contour;
        var radii = BoardCornerRadii.Read(contour);
        var trims = new double[contour.Vertices.Count];
        foreach (var corner in radii.Corners)
        {
            var index = corner.Index;
            var incoming = contour.Vertices[index].Position
                - contour.Vertices[(index - 1 + contour.Vertices.Count) % contour.Vertices.Count].Position;
            var outgoing = contour.Vertices[(index + 1) % contour.Vertices.Count].Position
                - contour.Vertices[index].Position;
            // The tangent trim of a fillet is r·tan(θ/2) for turn angle θ; a 90° corner with r = 2
            // trims 2 mm from each adjoining edge.
            trims[index] = radius * Math.Tan(Math.Abs(Math.Atan2(
                Vector.CrossProduct(incoming, outgoing), Vector.Multiply(incoming, outgoing))) / 2);
        }
        // Keep at least 20 um of every source edge after shortening both
        // adjoining corners.
        var factor = 1.0;
        for (var index = 0; index < trims.Length; index++)
        {
            var next = (index + 1) % trims.Length;
            if (trims[index] + trims[next] <= 0)
                continue;
            var available = (contour.Vertices[next].Position
                - contour.Vertices[index].Position).Length - 0.02;
            // Scales every radius by one common factor so the two trims on the shortest edge still
            // fit; a 10 mm edge between two 6 mm trims gives (10 − 0.02) / 12 ≈ 0.83.
            factor = Math.Min(factor, Math.Max(0, available) / (trims[index] + trims[next]));
        }
        if (factor <= 0)
            return contour;
        // Corners whose scaled trim falls below 11 µm get radius 0 and stay sharp.
        return radii.Apply(1, 1, radii.Corners
            .Select(corner => trims[corner.Index] * factor >= 0.011
                ? radius * factor
                : 0d)
            .ToArray());
    }

    /// <summary>
    /// Polyline length of the spine; it needs at least one point, because a count of zero makes
    /// Range throw.
    /// </summary>
    internal static double SpineLength(IReadOnlyList<Point> points) =>
        Enumerable.Range(1, points.Count - 1)
            .Sum(i => (points[i] - points[i - 1]).Length);

    // This precise centerline drives fabrication outlines, opening previews, and DXF export.
    internal static PathGeometry CreateRecessCenterline(
        IReadOnlyList<Point> points, double endExtension = 0)
    {
        if (points.Count < 2)
            throw new ArgumentException("Mindestens zwei unterschiedliche Punkte setzen.");
        var first = points[1] - points[0];
        var last = points[^1] - points[^2];
        if (first.LengthSquared < 1e-8 || last.LengthSquared < 1e-8)
            throw new ArgumentException("Benachbarte Stützpunkte müssen unterschiedlich sein.");
        first.Normalize();
        last.Normalize();
        var figure = new PathFigure
        {
            StartPoint = points[0] - first * endExtension,
            IsFilled = false
        };
        figure.Segments.Add(new LineSegment(points[0], true));
        for (var i = 0; i < points.Count - 1; i++)
        {
            var a = points[i];
            var b = points[i + 1];
            // Missing neighbours at the ends are mirrored through the end point, which gives the
            // end segments a straight tangent.
            var before = i > 0 ? points[i - 1] : a - (b - a);
            var after = i + 2 < points.Count ? points[i + 2] : b + (b - a);
            // Square roots of chord lengths give centripetal Catmull-Rom parameter steps; the 1e-6
            // floor keeps coincident points from dividing by zero.
            var d0 = Math.Sqrt(Math.Max((a - before).Length, 1e-6));
            var d1 = Math.Sqrt(Math.Max((b - a).Length, 1e-6));
            var d2 = Math.Sqrt(Math.Max((after - b).Length, 1e-6));
            var start = ((a - before) / d0 - (b - before) / (d0 + d1) + (b - a) / d1) * d1;
            var end = ((b - a) / d1 - (after - a) / (d1 + d2) + (after - b) / d2) * d1;
            // The Hermite tangents become Bézier handles at one third, so the curve passes through
            // every support point.
            figure.Segments.Add(new BezierSegment(a + start / 3, b - end / 3, b, true));
        }
        figure.Segments.Add(new LineSegment(points[^1] + last * endExtension, true));
        return new PathGeometry { Figures = [figure] };
    }

    internal static ClosedPolyline CreateSplineRecess(
        IReadOnlyList<Point> points, double width = 24, double radius = 12, double endExtension = 0)
    {
        var halfWidth = width / 2;
        var first = points[1] - points[0];
        var last = points[^1] - points[^2];
        first.Normalize();
        last.Normalize();
        // A straight two-point recess with full half-width ends is the plain rectangular finger
        // recess turned onto the spine direction.
        if (points.Count == 2 && radius == halfWidth)
        {
            var recess = Create(new(ParametricFigureKind.FingerRecess,
                (points[1] - points[0]).Length + 2 * (endExtension + radius), 2 * radius, 25));
            var origin = points[0] - first * (endExtension + radius);
            var normal = new Vector(-first.Y, first.X);
            return new(recess.Vertices.Select(vertex => vertex with
            {
                Position = origin + first * vertex.Position.X
                    + normal * (vertex.Position.Y - radius)
            }));
        }
        var centerline = CreateRecessCenterline(points, endExtension);
        var currentFigure = centerline.Figures[0];
        // Only a radius equal to half the width can use the pen's round caps; other radii get flat
        // caps plus added rounded-rectangle caps.
        var capped = Math.Abs(radius - halfWidth) < 1e-6;
        var pen = new Pen(Brushes.Black, width)
        {
            StartLineCap = capped ? PenLineCap.Round : PenLineCap.Flat,
            EndLineCap = capped ? PenLineCap.Round : PenLineCap.Flat,
            LineJoin = PenLineJoin.Round
        };
        var fill = centerline.GetWidenedPathGeometry(pen, 0.05, ToleranceType.Absolute);
        if (radius > 0 && !capped)
        {
            AddCap(currentFigure.StartPoint, -first);
            AddCap(points[^1] + last * endExtension, last);
        }

        void AddCap(Point center, Vector direction)
        {
            var transform = Matrix.Identity;
            transform.Rotate(Math.Atan2(direction.Y, direction.X) * 180 / Math.PI);
            transform.Translate(center.X, center.Y);
            var cap = new RectangleGeometry(
                new(-radius, -halfWidth, 2 * radius, width), radius, radius,
                new MatrixTransform(transform));
            fill = Geometry.Combine(
                fill, cap, GeometryCombineMode.Union, null, 0.05, ToleranceType.Absolute);
        }

        var flattened = fill.GetFlattenedPathGeometry(0.05, ToleranceType.Absolute);
        // A self-crossing or split spine that widens into more than one figure, or an open one,
        // cannot be a single recess outline.
        if (flattened.Figures.Count != 1 || !flattened.Figures[0].IsClosed)
            throw new ArgumentException("Die Punkte müssen eine zusammenhängende Griffmulde ergeben.");
        var figure = flattened.Figures[0];
        var vertices = new List<ContourVertex> { new(figure.StartPoint, 0) };

        // Spatial sampling may deliberately duplicate merely parametric
        // sample points. Consecutive duplicates are zero-length and represent
        // no profile, DXF, or wood geometry.
        void Add(Point point)
        {
            if ((point - vertices[^1].Position).Length >= 0.01)
                vertices.Add(new(point, 0));
        }

        // The flattened geometry holds only line and polyline segments, so no other segment type
        // needs handling.
        foreach (var segment in figure.Segments)
            switch (segment)
            {
                case PolyLineSegment polyline:
                    foreach (var point in polyline.Points) Add(point);
                    break;
                case LineSegment line:
                    Add(line.Point);
                    break;
            }
        return new(vertices);
    }

    /// <summary>
    /// Validates user-entered dimensions once and constructs the requested geometry.
    /// </summary>
    public static ClosedPolyline Create(ParametricFigureDefinition definition)
    {
        var length = definition.LengthMm;
        var width = definition.WidthMm;
        // Enum.IsDefined rejects cast integers, and the finiteness checks reject NaN and infinity
        // before any geometry is built.
        if (!Enum.IsDefined(definition.Kind) ||
            !double.IsFinite(length) || !double.IsFinite(width) ||
            length <= 0 || width <= 0 ||
            length > 2_000 || width > 2_000 || definition.DepthMm is < 0 or > 10_000)
        {
            throw new ArgumentException("Maße müssen positiv und höchstens 2000 mm sein; die Tiefe muss zwischen 0 und 10.000 mm liegen.");
        }

        var contour = definition.Kind switch
        {
            ParametricFigureKind.Circle => Circle(length),
            ParametricFigureKind.Rectangle => new([
                new(new(0, 0)), new(new(length, 0)), new(new(length, width)), new(new(0, width))]),
            ParametricFigureKind.Triangle => definition.TriangleCorners is { Length: 3 } corners
                ? new(corners.Select(point => new ContourVertex(
                    new(point.X * length, point.Y * width))))
                : new([
                    new(new(length / 2, 0)), new(new(length, width)), new(new(0, width))]),
            ParametricFigureKind.Wave => WaveProfile.Create(definition),
            ParametricFigureKind.Hexagon =>
                new(Enumerable.Range(0, 6).Select(i =>
                {
                    // length is the distance across the flats, so the circumradius is length / √3;
                    // vertex 0 lies at angle 0, which keeps flats on top and bottom.
                    var radius = length / Math.Sqrt(3);
                    var angle = i * Math.PI / 3;
                    return new ContourVertex(new(
                        radius + radius * Math.Cos(angle),
                        length / 2 + radius * Math.Sin(angle)));
                })),
            ParametricFigureKind.RegularPolygon when definition.Sides is >= 3 and <= 32 =>
                new(Enumerable.Range(0, definition.Sides).Select(i =>
                {
                    var radius = length / 2;
                    var angle = i * 2 * Math.PI / definition.Sides;
                    return new ContourVertex(new(
                        radius * (1 + Math.Cos(angle)),
                        radius * (1 + Math.Sin(angle))));
                })),
            ParametricFigureKind.RegularPolygon =>
                throw new ArgumentException("Wähle 3 bis 32 Ecken."),
            ParametricFigureKind.FingerRecess when definition.EllipticalRecess =>
                Math.Abs(length - width) < 0.001 ? Circle(length) :
                    PhotoLayoutContours.Read(new EllipseGeometry(
                        new(length / 2, width / 2), length / 2, width / 2), 0.025, true)
                        .Single(),
            ParametricFigureKind.FingerRecess
                when definition.Spine is { Length: >= 2 } =>
                FinishSpline(),
            ParametricFigureKind.FingerRecess => FinishRectangular(),
            _ => throw new ArgumentException("Unbekannte Figur.")
        };

        static ClosedPolyline Circle(double diameter) =>
            ClosedPolyline.CreateCircle(new(diameter / 2, diameter / 2), diameter / 2);

        ClosedPolyline FinishSpline()
        {
            // Nil radius means the default half-width spherical-end capsule.
            var radius = definition.CornerRadiusMm ?? width / 2;
            var spineLength = SpineLength(definition.Spine);
            if (!double.IsFinite(spineLength) || spineLength <= 0 ||
                !double.IsFinite(radius) || radius < 0 || radius > width / 2 ||
                length <= 2 * radius)
                throw new ArgumentException("Länge, Breite oder Eckenradius der Griffmulde sind ungültig.");
            return CreateSplineRecess(RecessCenterline.Points(definition), width, radius);
        }

        ClosedPolyline FinishRectangular()
        {
            if (length < width)
                throw new ArgumentException("Bei der Griffmulde muss die Länge mindestens so groß wie die Breite sein.");
            if (Math.Abs(length - width) < 0.001)
                return Circle(length);
            var radius = definition.CornerRadiusMm ?? width / 2;
            if (!double.IsFinite(radius) || radius < 0 || radius > width / 2)
                throw new ArgumentException("Der Eckenradius muss zwischen 0 und der halben Breite liegen.");
            // Below the half-width, each corner is a quarter arc carried by the bulge of the
            // vertex where the arc starts.
            if (radius < width / 2)
            {
                // Bulge of a quarter-circle corner arc: tan(90° / 4).
                var quarterCircleBulge = Math.Tan(Math.PI / 8);
                return radius == 0
                    ? new([
                        new(new(0, 0)),
                        new(new(length, 0)),
                        new(new(length, width)),
                        new(new(0, width))
                    ])
                    : new([
                        new(new(radius, 0)), new(new(length - radius, 0), quarterCircleBulge),
                        new(new(length, radius)), new(new(length, width - radius), quarterCircleBulge),
                        new(new(length - radius, width)), new(new(radius, width), quarterCircleBulge),
                        new(new(0, width - radius)), new(new(0, radius), quarterCircleBulge)
                    ]);
            }
            // At full half-width each end is a semicircle, which is bulge 1 (tan of 180° / 4).
            return new([
                new(new(radius, 0)),
                new(new(length - radius, 0), 1),
                new(new(length - radius, width)),
                new(new(radius, width), 1)
            ]);
        }

        // Circles, waves and finger recesses get no added rounding.
        if (definition.Kind is ParametricFigureKind.Rectangle or ParametricFigureKind.Triangle
            or ParametricFigureKind.Hexagon or ParametricFigureKind.RegularPolygon
            && definition.CornerRadiusMm is > 0)
        {
            contour = RoundCreatedShape(contour, definition.CornerRadiusMm.Value);
        }
        if (!contour.Validate(out var message))
            throw new ArgumentException(message);
        return contour;
    }
}
