using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services
{
    internal static class ManualContourAllowance
    {
        internal const double MinimumWidthMm = 2.7;
        internal const double OutlineWidthMm = .35;
        internal static readonly SolidColorBrush ReducedFill = new(Color.FromRgb(0xD3, 0x4D, 0xFF));
        /// <summary>
        /// The static brush is shared by every caller, so it is frozen once to make it immutable
        /// and usable across threads.
        /// </summary>
        static ManualContourAllowance() => ReducedFill.Freeze();
        internal static Brush OutlineBrush => Brushes.DarkRed;
        /// <summary>
        /// A reduction removes material from both sides, so at most half of the width above
        /// MinimumWidthMm may go. For example, a width of 5.0 allows at most -1.15, so -2 becomes
        /// -1.15. At or below 2.7 the cap is 0. Positive amounts pass unchanged.
        /// </summary>
        internal static double LimitReduction(double widthMm, double amount) => amount >= 0
            ? amount
            : Math.Max(amount, -Math.Max(0, widthMm - MinimumWidthMm) / 2);
        /// <summary>
        /// Amounts under 0.0005 give an empty string. Otherwise the sign is always shown, with up
        /// to three decimals and a German decimal comma, so 0.25 becomes " (+0,25)".
        /// </summary>
        internal static string Annotation(double amount) => Math.Abs(amount) < .0005
            ? ""
            : " (" + amount.ToString("+0.###;-0.###;0", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + ")";
        /// <summary>Verdickt oder verschmälert ein geschlossenes Bauteil um den vorgewählten Betrag.</summary>
        internal static Geometry Apply(Geometry source, double offset, double tolerance, double minimumWidth = 0)
        {
            if (!double.IsFinite(offset) || Math.Abs(offset) < 1e-9) return source;
            // A pen of width 2·|offset| reaches offset on each side of the outline. The round join
            // keeps corners rounded rather than spiked.
            Geometry brush = source.GetWidenedPathGeometry(new Pen(Brushes.Black, 2 * Math.Abs(offset)) { LineJoin = PenLineJoin.Round }, tolerance, ToleranceType.Absolute);
            // Union grows the part by the band, and Exclude cuts the band away to shrink it.
            Geometry changed = Geometry.Combine(source, brush, offset > 0 ? GeometryCombineMode.Union : GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute);
            if (offset < 0 && minimumWidth > 0) changed = MinimumContourWidth.Protect(source, changed, -offset, minimumWidth, tolerance);
            // If the symmetric difference has almost no area (4·tolerance² or less), the change is
            // below the flattening tolerance and the source is kept as is.
            if (Geometry.Combine(source, changed, GeometryCombineMode.Xor, null, tolerance, ToleranceType.Absolute).GetArea(tolerance, ToleranceType.Absolute) <= 4 * tolerance * tolerance) return source;
            var contours = PhotoLayoutContours.Read(changed, tolerance, exterior: true);
            // The result must stay exactly one valid closed contour. A shrink that erases or
            // splits the part is rejected.
            if (changed.IsEmpty() || contours.Count != 1 || !contours[0].Validate(out _))
                throw new ArgumentException("Der Betrag würde die Kontur auflösen oder in mehrere Teile trennen. Wähle einen kleineren Betrag.");
            // The result is frozen before it is returned.
            changed.Freeze();
            return changed;
        }
    }

    internal static class ManualLabelPlacement
    {
        /// <summary>
        /// The coordinates must be finite and within ±10000 before they are used.
        /// </summary>
        internal static bool IsValid(StoredBoardPoint? anchor) =>
            anchor is { X: var x, Y: var y } && double.IsFinite(x) && double.IsFinite(y)
                && Math.Abs(x) <= 10000 && Math.Abs(y) <= 10000;
        /// <summary>
        /// The point is stored as a fraction of the bounds so it can follow a resized part. For
        /// example, (30,20) in bounds x10 y10 w40 h20 is stored as (0.5,0.5). Degenerate bounds
        /// give null.
        /// </summary>
        internal static StoredBoardPoint? Normalize(Point point, Rect bounds) =>
            bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0 ? null
                : new StoredBoardPoint((point.X - bounds.X) / bounds.Width, (point.Y - bounds.Y) / bounds.Height);
        /// <summary>
        /// This is the inverse of Normalize for the current bounds.
        /// </summary>
        internal static Point Resolve(StoredBoardPoint anchor, Rect bounds) =>
            new(bounds.X + anchor.X * bounds.Width, bounds.Y + anchor.Y * bounds.Height);
    }

    internal static class ManualOpeningClosure
    {
        internal sealed record Result(PathGeometry Outline, double Radius);
        internal static Result Create(Geometry source, Point first, Point last, double tolerance, double mmPerUnit, bool convex = false)
        {
            if (!double.IsFinite(mmPerUnit) || mmPerUnit <= 0) throw new ArgumentException("Ein gültiger Bildmaßstab ist erforderlich.");
            var started = System.Diagnostics.Stopwatch.StartNew();
            var contours = PhotoLayoutContours.Read(source, tolerance, exterior: true);
            if (contours.Count != 1) throw new ArgumentException("Eine Öffnung desselben zusammenhängenden Objekts wählen.");
            var points = contours[0].Vertices.Select(vertex => vertex.Position).ToArray();
            // Every candidate attempt checks this 8-second budget, so a complex contour fails with
            // a message instead of hanging.
            void RequireTime()
            {
                if (started.Elapsed.TotalSeconds > 8)
                    throw new ArgumentException("Die Öffnung ist für diesen Ansatz zu aufwendig. Nähere Ansatzpunkte direkt an der Kehle wählen.");
            }
            (int index, double fraction, Point point) NearestProjection(Point pointer)
            {
                double bestDistance = double.PositiveInfinity; var best = (index: 0, fraction: 0d, point: points[0]);
                for (int i = 0; i < points.Length; i++)
                {
                    var segment = points[(i + 1) % points.Length] - points[i];
                    // Zero-length segments are skipped to avoid dividing by zero.
                    if (segment.LengthSquared <= 1e-12) continue;
                    // The projection is clamped to the segment. The fraction lies in 0..1 along
                    // segment i.
                    double f = Math.Clamp(Vector.Multiply(pointer - points[i], segment) / segment.LengthSquared, 0, 1);
                    Point projected = points[i] + segment * f;
                    double distance = (projected - pointer).LengthSquared;
                    if (distance < bestDistance) { bestDistance = distance; best = (i, f, projected); }
                }
                // A click more than 4 tolerances from the contour is refused. The comparison uses
                // squared distances.
                if (bestDistance > 16 * tolerance * tolerance)
                    throw new ArgumentException("Der Fangpunkt liegt nicht mehr auf der Kontur. Bitte erneut wählen.");
                return best;
            }
            var from = NearestProjection(first);
            var to = NearestProjection(last);
            first = from.point;
            last = to.point;
            double axisLength = (last - first).Length;
            // The epsilon lets an opening of exactly 2 mm pass despite rounding.
            if (axisLength * mmPerUnit + 1e-9 < 2) throw new ArgumentException("Die Öffnungsbreite muss mindestens 2 mm betragen.");
            if (axisLength <= 4 * tolerance) throw new ArgumentException("Zwei verschiedene Seiten der Öffnung anklicken.");
            var axis = (last - first) / axisLength;
            List<Point> Path(((int index, double fraction, Point point) a, (int index, double fraction, Point point) b) route)
            {
                var path = new List<Point> { route.a.point };
                // When both ends lie on the same segment in order, no vertices lie between them.
                // Otherwise the walk follows vertex order, bounded by the vertex count so it
                // always ends.
                if (route.a.index != route.b.index || route.a.fraction > route.b.fraction)
                {
                    int index = (route.a.index + 1) % points.Length;
                    for (int visited = 0; visited < points.Length; visited++)
                    {
                        // Near-duplicate points are dropped.
                        if ((points[index] - path[^1]).Length > tolerance / 10) path.Add(points[index]);
                        if (index == route.b.index) break;
                        index = (index + 1) % points.Length;
                    }
                }
                if ((route.b.point - path[^1]).Length > tolerance / 10) path.Add(route.b.point);
                return path;
            }
            double PathLength(IReadOnlyList<Point> path) => Enumerable.Range(1, path.Count - 1).Sum(index => (path[index] - path[index - 1]).Length);
            // The two ways around the contour are tried, shortest first. The second is reversed so
            // that both run from first to last, and the closing edge returns from last to first.
            foreach (var route in (new[] { (source: Path((from, to)), forward: false), (source: Path((to, from)).AsEnumerable().Reverse().ToList(), forward: true) })
                .OrderBy(route => PathLength(route.source)))
            {
                RequireTime();
                var outline = new ClosedPolyline(route.source.Select(point => new ContourVertex(point, 0)));
                var outlineGeometry = outline.Geometry();
                double outlineArea = outlineGeometry.GetArea();
                // Routes with tiny area, routes that mostly overlap the part, and
                // self-intersecting routes are skipped. The wanted route encloses the empty
                // throat.
                if (outlineArea <= 16 * tolerance * tolerance
                    || Geometry.Combine(outlineGeometry, source, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute).GetArea() > .5 * outlineArea
                    || !outline.Validate(out _)) continue;
                // A cross product with the unit axis gives each point's signed distance from the
                // chord.
                var offsets = route.source.Select(point => Vector.CrossProduct(axis, point - first)).ToArray();
                double extreme = offsets.MaxBy(Math.Abs);
                var side = Math.Sign(extreme);
                double gap = Math.Abs(extreme);
                bool Unreachable(double value) => side * value < -2 * tolerance;
                // All points must lie on one side of the chord, within 2 tolerances, and reach
                // deeper than 4 tolerances.
                if (side == 0 || gap <= 4 * tolerance || offsets.Any(Unreachable)) continue;
                // The arc height is limited to half the chord, which makes a semicircle, and to
                // half the gap depth.
                double middleOffsetLimit = Math.Min(axisLength / 2, gap / 2);
                int bendSide = convex ? -side : side;
                // Progressively shallower arcs are tried until one fits.
                foreach (double fraction in new[] { 1d, .75, .5, .25 })
                {
                    RequireTime();
                    double middleOffset = middleOffsetLimit * fraction;
                    if (middleOffset <= tolerance) continue;
                    var pathPoints = route.source.Select(point => new ContourVertex(point, 0)).ToArray();
                    // A bulge of 2·height/chord on the last vertex bends the closing edge. For
                    // example, chord 10 with height 2.5 gives a bulge of 0.5.
                    pathPoints[^1] = pathPoints[^1] with { Bulge = bendSide * 2 * middleOffset / axisLength };
                    var polyline = new ClosedPolyline(pathPoints);
                    if (!polyline.Validate(out _)) continue;
                    var createdGeometry = polyline.Geometry();
                    // A concave arc must stay inside the throat region.
                    if (!convex && !ContourAreaContainment.Contains(outlineGeometry, createdGeometry, tolerance)) continue;
                    // This is the circle through the chord ends at the given height, c²/(8h)+h/2.
                    // For example, 10 and 2.5 give a radius of 6.25.
                    double radius = axisLength * axisLength / (8 * middleOffset) + middleOffset / 2;
                    PathGeometry Bend(Point from, Point to, bool reverse) => new(new[] { new PathFigure(from, new[] { new ArcSegment(to, new System.Windows.Size(radius, radius), 0, false, (reverse ? bendSide : -bendSide) > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true) }, false) });
                    var created = ThreePointCurveJoin.Create(source, Matrix.Identity, first, last, Bend, 4 * tolerance, tolerance, route.forward, mmPerUnit);
                    // This result is accepted only if it still covers the whole source.
                    if (created is PathGeometry covering && ContourAreaContainment.Contains(covering, source, tolerance))
                    {
                        covering.Freeze();
                        return new(covering, radius);
                    }
                    // As a fallback, the part is joined with the slightly expanded arc region.
                    var restoredInnerGeometry = ((Geometry)Geometry.Combine(source, BoardClearanceCheck.Expand(createdGeometry, tolerance * 2, 1), GeometryCombineMode.Union, null, tolerance / 4, ToleranceType.Absolute)).GetOutlinedPathGeometry(tolerance / 4, ToleranceType.Absolute);
                    var restoredContours = PhotoLayoutContours.Read(restoredInnerGeometry, tolerance, exterior: false);
                    if (restoredContours.Count == 1 && restoredContours[0].Validate(out _))
                    {
                        var alternative = ContourNodeReduction.Reduce(restoredInnerGeometry, mmPerUnit);
                        // The node-reduced shape is used only if it has fewer knots, stays within
                        // tolerance and still covers the source.
                        if (PhotoContourNodes.Knots(alternative).Count() < PhotoContourNodes.Knots(restoredInnerGeometry).Count()
                            && DenseContourNodeReduction.WithinTolerance(restoredInnerGeometry, alternative, mmPerUnit)
                            && ContourAreaContainment.Contains(alternative, source, tolerance))
                            restoredInnerGeometry = PathGeometry.CreateFromGeometry(alternative);
                        restoredInnerGeometry.Freeze();
                        return new(restoredInnerGeometry, radius);
                    }
                }
            }
            throw new ArgumentException("Zwischen diesen Punkten wurde keine freie Öffnung erkannt. Beide gegenüberliegenden Konturseiten der Kehle wählen.");
        }
    }

    internal static class ManufacturingFileNames
    {
        static readonly HashSet<string> ColorCodes = new(StringComparer.OrdinalIgnoreCase)
            { "SW", "BL", "GE", "GN", "RT", "GR", "ESD", "SW-BL", "SW-GE", "SW-GN", "SW-RT", "SW-GR", "SW-ESD" };

        internal static string Create(StoredBoard board, int index, string extension = ".nc")
        {
            // Height must be positive and the index must not be negative.
            if (board.Height <= 0 || index < 0) throw new ArgumentOutOfRangeException(nameof(index));
            if (extension is not (".dxf" or ".job" or ".nc")) throw new ArgumentException("Ungültiger Fertigungsdateityp.", nameof(extension));
            string name = DxfExportService.SafeFileStem(board.Name, "Einlage");
            // ESD takes precedence over the colour value. An unmapped colour throws instead of
            // producing an ambiguous name.
            string color = board.IsEsd || board.Color.Equals("Schwarz-ESD", StringComparison.OrdinalIgnoreCase) ? "ESD"
                : board.Color.ToUpperInvariant() switch
                {
                    "#2385B6" => "BL", "#EBC746" => "GE", "#4D9A65" => "GN",
                    "#D85248" => "RT", "#929B9A" => "GR", "#30363B" => "SW",
                    _ => throw new InvalidDataException("Die Boardfarbe hat noch kein Fertigungs-Farbkürzel.")
                };
            // The format is name_heightMM_colour_index, with an index of at least two digits. For
            // example, Board_30MM_SW_03.nc.
            return name + "_" + board.Height.ToString(System.Globalization.CultureInfo.InvariantCulture) + "MM_" + color
                + "_" + index.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + extension;
        }

        internal static bool MatchesMaterialStem(string stem, IReadOnlySet<string> boardNames)
        {
            // Parsing works from the right because board names may contain underscores.
            int colorSeparator = stem.LastIndexOf('_');
            if (colorSeparator <= 0 || !ColorCodes.Contains(stem[(colorSeparator + 1)..])) return false;
            int heightSeparator = stem.LastIndexOf('_', colorSeparator - 1);
            if (heightSeparator <= 0) return false;
            string height = stem[(heightSeparator + 1)..colorSeparator];
            // The height must be plain digits (no sign or spaces), greater than 0, followed by MM.
            // The remaining prefix must be a known board name.
            return height.EndsWith("MM", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(height.AsSpan(0, height.Length - 2), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int millimetre) && millimetre > 0
                && boardNames.Contains(stem[..heightSeparator]);
        }
    }
}
