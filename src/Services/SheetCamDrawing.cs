using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ShadowBoardDesigner.Services;

sealed class SheetCamDrawing
{
    internal List<Group> Groups { get; } = [];
    internal SheetCamDrawing(string dxf)
    {
        string[] lines = dxf.Replace("\r", "").Split('\n');
        List<(int Code, string Value)> entity = []; List<Shape> shapes = []; bool entities = false;
        // Group codes and values alternate line by line; a trailing odd line is ignored.
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code)) throw new InvalidDataException("Ungültiger interner CAM-DXF-Gruppencode.");
            string value = lines[i + 1].Trim();
            if (code == 2 && value == "ENTITIES") { entities = true; continue; }
            if (!entities) continue;
            // A code 0 starts a new entity, so the one collected so far is finished first; ENDSEC
            // ends entity reading.
            if (code == 0) { if (entity.Count > 0) Entity(entity, shapes); entity.Clear(); if (value == "ENDSEC") { entities = false; continue; } }
            entity.Add((code, value));
        }
        AddGroups(shapes);
        if (Groups.Count == 0) throw new InvalidDataException("Die CAM-Zeichnung enthält keine Konturen.");
    }
    internal SheetCamDrawing(IEnumerable<Shape> shapes) => AddGroups(shapes);
    void AddGroups(IEnumerable<Shape> shapes)
    {
        foreach (var byLayer in shapes.GroupBy(shape => shape.SourceLayer, StringComparer.OrdinalIgnoreCase))
        {
            // Largest area first, so each remaining contour is tested against the biggest
            // candidate outer that could hold it.
            List<Shape> closed = byLayer.Where(shape => shape.Closed)
                .OrderByDescending(shape => new ClosedPolyline(shape.Vertices).Geometry().GetArea()).ToList();
            while (closed.Count > 0)
            {
                Shape outer = closed[0]; closed.RemoveAt(0);
                var region = new ClosedPolyline(outer.Vertices).Geometry();
                // Contours fully inside the outer, within 0.005, become its holes and are removed
                // so they do not start groups of their own.
                Shape[] nested = [.. closed.Where(shape => region.FillContainsWithDetail(new ClosedPolyline(shape.Vertices).Geometry(), 0.005, System.Windows.Media.ToleranceType.Absolute) == System.Windows.Media.IntersectionDetail.FullyContains)];
                foreach (Shape shape in nested) closed.Remove(shape);
                Add(byLayer.Key, [outer, .. nested]);
            }
            // Open contours each form a group of their own on their source layer.
            foreach (Shape line in byLayer.Where(shape => !shape.Closed)) Add(byLayer.Key, [line]);
        }
    }
    internal void Write(string path, IEnumerable<Group>? extras = null)
    {
        // Extras are written after the parsed groups, each on its own layer table entry.
        Group[] groups = [.. Groups, .. extras ?? []];
        var output = new StringBuilder();
        void Pair(int code, object value) => output.Append(code).Append("\r\n")
            .Append(value is double number ? number.ToString("G17", CultureInfo.InvariantCulture) : value).Append("\r\n");
        Pair(0, "SECTION"); Pair(2, "HEADER"); Pair(9, "$ACADVER"); Pair(1, "AC1015"); Pair(9, "$INSUNITS"); Pair(70, 4); Pair(0, "ENDSEC");
        Pair(0, "SECTION"); Pair(2, "TABLES"); Pair(0, "TABLE"); Pair(2, "LAYER"); Pair(70, groups.Length);
        foreach (Group group in groups) { Pair(0, "LAYER"); Pair(2, group.Layer); Pair(70, 0); Pair(62, 7); Pair(6, "CONTINUOUS"); }
        Pair(0, "ENDTAB"); Pair(0, "ENDSEC");
        Pair(0, "SECTION"); Pair(2, "ENTITIES");
        foreach (Group group in groups) foreach (Shape shape in group.Shapes)
        {
            Pair(0, "LWPOLYLINE"); Pair(100, "AcDbEntity"); Pair(8, group.Layer); Pair(100, "AcDbPolyline"); Pair(90, shape.Vertices.Count); Pair(70, shape.Closed ? 1 : 0);
            foreach (ContourVertex vertex in shape.Vertices) { Pair(10, vertex.Position.X); Pair(20, vertex.Position.Y); Pair(42, vertex.Bulge); }
        }
        Pair(0, "ENDSEC"); Pair(0, "EOF");
        // Output is ASCII, so non-ASCII characters in layer names are not kept.
        File.WriteAllText(path, output.ToString(), System.Text.Encoding.ASCII);
    }
    internal static (System.Windows.Point Start, System.Windows.Point End)[] Edges(System.Windows.Media.Geometry geometry)
        => [.. geometry.GetFlattenedPathGeometry(0.005, System.Windows.Media.ToleranceType.Absolute)
            .Figures.SelectMany(PhotoContourNodes.ReadEdges).Select(edge => (edge.Start, edge.End))];
    internal static IEnumerable<(System.Windows.Point Start, System.Windows.Point End)> CrossSections(Group group, double along)
    {
        double angle = group.Angle; var axis = new System.Windows.Vector(Math.Cos(angle), Math.Sin(angle)); var normal = new System.Windows.Vector(-axis.Y, axis.X);
        var area = group.Area(); var edges = Edges(area);
        // The sum of the absolute offsets and extent, plus 100, is a length that reaches past the
        // shape from any origin, so the ray starts outside it.
        double length = System.Math.Abs(area.Bounds.X) + System.Math.Abs(area.Bounds.Y) + area.Bounds.Width + area.Bounds.Height + 100;
        // The ray starts that far back along the negative normal, on the line at distance "along"
        // from the origin along the axis, and runs across the pocket.
        var origin = (System.Windows.Point)(axis * along - normal * length);
        // Even-odd intervals give the material spans between the outer contour and its holes, so
        // each pair yields one inside segment.
        foreach (var interval in RecessContourRay.Intervals(edges, System.Windows.Media.FillRule.EvenOdd, origin, normal))
            yield return (origin + normal * interval.Item1, origin + normal * interval.Item2);
    }
    /// <summary>
    /// Only depths of 20 to 25 or 40 to 48 inclusive take relief cuts.
    /// </summary>
    internal static bool NeedsRelief(double depth) => depth is >= 20 and <= 25 or >= 40 and <= 48;
    internal static IReadOnlyList<Shape> Chipbreakers(Group group)
    {
        double angle = group.Angle; var axis = new System.Windows.Vector(Math.Cos(angle), Math.Sin(angle));
        var points = Edges(group.Area()).SelectMany(edge => new[] { edge.Start, edge.End }).ToArray();
        if (points.Length == 0) return [];
        double first = points.Min(point => (System.Windows.Vector)point * axis), last = points.Max(point => (System.Windows.Vector)point * axis);
        // Pockets shorter than 30 along their main axis get no chip-breakers, which also keeps the
        // first station at or before the last.
        if (last - first < 30) return [];
        List<double> stations = [];
        // Stations start 15 in from each end and repeat every 100 along the axis; e.g. first=0,
        // last=250 gives 15, 115, 215, then 235 is added below.
        for (double along = first + 15; along <= last - 15 + 1e-8; along += 100) stations.Add(along);
        // Add a closing station 15 before the far end unless the last regular one already lies
        // within 0.01 of it; stations is never empty here because the span is at least 30.
        if (last - 15 - stations[^1] > .01) stations.Add(last - 15);
        List<Shape> result = [];
        foreach (double along in stations) foreach (var section in CrossSections(group, along))
        {
            var start = section.Start; var end = section.End; var delta = end - start; var length = delta.Length;
            // A cut must keep 3.25 clear of both walls, so crossings of 6.5 or less leave nothing
            // to cut.
            if (length <= 6.5) continue;
            delta /= length;
            result.Add(new(group.SourceLayer, [new(start + delta * 3.25, 0), new(end - delta * 3.25, 0)], false));
        }
        return result;
    }
    internal static IReadOnlyList<Shape> PreclearBand(Group group, System.Windows.Point point)
    {
        double angle = group.Angle;
        var axis = new System.Windows.Vector(Math.Cos(angle), Math.Sin(angle));
        var normal = new System.Windows.Vector(-axis.Y, axis.X);
        // Offset of the point across the main axis; the band is centred on the line through it,
        // parallel to the axis.
        double along = (System.Windows.Vector)point * normal;
        var area = group.Area();
        double length = Math.Abs(area.Bounds.X) + Math.Abs(area.Bounds.Y) + area.Bounds.Width + area.Bounds.Height + 100;
        var line = (System.Windows.Point)(normal * along);
        // The band is 7 wide (3.5 each side) and long enough to cross the whole pocket.
        var band = new ClosedPolyline([new(line - normal * 3.5 - axis * length, 0), new(line + normal * 3.5 - axis * length, 0),
            new(line + normal * 3.5 + axis * length, 0), new(line - normal * 3.5 + axis * length, 0)]).Geometry();
        var clipped = System.Windows.Media.Geometry.Combine(area, band, System.Windows.Media.GeometryCombineMode.Intersect, null,
            0.005, System.Windows.Media.ToleranceType.Absolute);
        var strict = PhotoLayoutContours.Read(clipped, 0.005, true);
        // The strict read is used only if every contour stays within the pocket to 0.015;
        // otherwise the flattened figures are rebuilt by hand.
        if (strict.Count > 0 && strict.All(contour => ContourAreaContainment.Contains(area, contour.Geometry(), 0.015)))
            return [.. strict.Select(contour => new Shape(group.SourceLayer, [.. contour.Vertices], true))];
        var flattened = clipped.GetFlattenedPathGeometry(
            0.005, System.Windows.Media.ToleranceType.Absolute);
        // Points are mapped through any transform left on the flattened geometry so they match the
        // pocket's coordinates.
        var matrix = flattened.Transform?.Value ?? System.Windows.Media.Matrix.Identity;
        List<ClosedPolyline> result = [];
        foreach (var figure in flattened.Figures)
        {
            if (!figure.IsClosed || !figure.IsFilled) continue;
            List<System.Windows.Point> points = [matrix.Transform(figure.StartPoint)];
            foreach (var edge in PhotoContourNodes.ReadEdges(figure))
            {
                var position = matrix.Transform(edge.End);
                // Points closer than 0.01 to the previous one are dropped, and closing points that
                // repeat the start are trimmed below.
                if ((position - points[^1]).Length >= .01) points.Add(position);
            }
            while (points.Count > 1 && (points[0] - points[^1]).Length < .01) points.RemoveAt(points.Count - 1);
            if (points.Count < 3) continue;
            var raw = new ClosedPolyline(points.Select(position => new ContourVertex(position, 0)));
            // Slivers under 0.005 in area are skipped before validation so they cannot cause an
            // exception.
            if (raw.Geometry().GetArea() < .005) continue;
            if (!raw.Validate(out string reason)) throw new InvalidDataException("Ungültige Ansatz-Vorfräsfläche: " + reason);
            var geometry = raw.Geometry();
            // Only pieces that hold the point, or pass within 0.02 of its border, are kept.
            if (geometry.FillContains(point, .02, System.Windows.Media.ToleranceType.Absolute) || geometry.StrokeContains(
                new System.Windows.Media.Pen(System.Windows.Media.Brushes.Black, 0.04), point,
                0.005, System.Windows.Media.ToleranceType.Absolute)) result.Add(raw);
        }
        // Any kept piece crossing the pocket contour aborts the whole band rather than cutting
        // outside.
        if (result.Any(contour => !ContourAreaContainment.Contains(area, contour.Geometry(), 0.015)))
            throw new InvalidDataException("Eine Ansatz-Vorfräsung würde die Taschenkontur überschreiten.");
        return [.. result.Select(contour => new Shape(group.SourceLayer, [.. contour.Vertices], true))];
    }
    static void Entity(List<(int Code, string Value)> entity, List<Shape> shapes)
    {
        string type = Value(0, ""), layer = Value(8, "0");
        if (type == "HATCH") return;
        if (type == "LINE") { shapes.Add(new(layer, [new(new(Number(10), Number(20)), 0), new(new(Number(11), Number(21)), 0)], false)); return; }
        if (type != "LWPOLYLINE") throw new InvalidDataException("Nicht unterstütztes internes CAM-Element: " + type + ".");
        List<ContourVertex> vertices = [];
        for (int i = 0; i < entity.Count; i++) if (entity[i].Code == 10)
        {
            double x = double.Parse(entity[i].Value, CultureInfo.InvariantCulture); double? y = null; double bulge = 0;
            // Codes 20 and 42 up to the next code 10 belong to this vertex; the bulge stays 0 when
            // absent.
            for (i++; i < entity.Count && entity[i].Code != 10; i++)
            {
                if (entity[i].Code == 20) y = double.Parse(entity[i].Value, CultureInfo.InvariantCulture);
                if (entity[i].Code == 42) bulge = double.Parse(entity[i].Value, CultureInfo.InvariantCulture);
            }
            // Step back one so the outer loop's increment lands on the next code 10, which starts
            // the next vertex.
            i--;
            if (y is null) throw new InvalidDataException("Unvollständiger CAM-Stützpunkt.");
            vertices.Add(new(new(x, y.Value), bulge));
        }
        // Bit 1 of group code 70 marks a closed polyline.
        shapes.Add(new(layer, vertices, (int.Parse(Value(70, "0"), CultureInfo.InvariantCulture) & 1) != 0));

        // Missing codes fall back to the default because the default tuple's Value is null.
        string Value(int code, string fallback = "0") => entity.FirstOrDefault(pair => pair.Code == code).Value ?? fallback;
        double Number(int code) => double.Parse(Value(code), CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Layer names get a four-digit running index, so groups from the same source layer stay on
    /// separate layers.
    /// </summary>
    void Add(string layer, IReadOnlyList<Shape> items) => Groups.Add(new("BI_" + Groups.Count.ToString("0000", CultureInfo.InvariantCulture)
        + "_" + layer, layer, items));
    internal sealed record Shape(string SourceLayer, List<ContourVertex> Vertices, bool Closed);
    internal sealed class Group(string layer, string sourceLayer, IReadOnlyList<Shape> shapes)
    {
        System.Windows.Media.Geometry? _area;
        double? _angle;
        internal string Layer { get; } = layer;
        internal string SourceLayer { get; } = sourceLayer;
        internal IReadOnlyList<Shape> Shapes { get; } = shapes;
        /// <summary>
        /// Recess layers end in "_E" or "_E_LINE", compared case-insensitively.
        /// </summary>
        internal bool IsRecess => SourceLayer.EndsWith("_E", StringComparison.OrdinalIgnoreCase) || SourceLayer.EndsWith("_E_LINE", StringComparison.OrdinalIgnoreCase);
        internal bool IsPocket => System.Text.RegularExpressions.Regex.IsMatch(SourceLayer, @"^\d+_MM(?:_E)?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        internal double Depth
        {
            get
            {
                var parts = SourceLayer.Split('_');
                // Depth is the leading number, or the second part after a "LINE" prefix; e.g.
                // "LINE_30_MM" gives 30, and text that will not parse gives 0.
                return double.TryParse(parts[0].Equals("LINE", StringComparison.OrdinalIgnoreCase) && parts.Length > 1 ? parts[1] : parts[0],
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double depth) ? depth : 0;
            }
        }
        internal System.Windows.Media.Geometry Area()
        {
            if (_area is not null) return _area;
            // Even-odd fill makes nested contours holes in the outer contour.
            var group = new System.Windows.Media.GeometryGroup { FillRule = System.Windows.Media.FillRule.EvenOdd };
            foreach (Shape shape in Shapes.Where(shape => shape.Closed))
                group.Children.Add(new ClosedPolyline(shape.Vertices).Geometry());
            // Frozen and cached, since the area is built on first use and reused by angle and
            // cuts.
            group.Freeze(); return _area = group;
        }
        internal double Angle
        {
            get
            {
                if (_angle is not null) return _angle.Value;
                var geometry = Area(); if (geometry.IsEmpty()) return 0;
                double angle = OrientedBounds.FindAngle(geometry, 0.01, true);
                var reference = geometry.CloneCurrentValue();
                reference.Transform = new System.Windows.Media.RotateTransform(-angle);
                // Adds 90 degrees when the rotated bounds are taller than wide, so the angle
                // follows the longer side.
                double radians = (angle + (reference.Bounds.Height > reference.Bounds.Width ? 90 : 0)) * Math.PI / 180;
                // Folds the angle into [0, π); a direction and its reverse give the same axis.
                return (_angle = (radians % Math.PI + Math.PI) % Math.PI).Value;
            }
        }
    }
}
