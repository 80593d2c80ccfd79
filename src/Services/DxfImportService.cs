using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Reads DXF drawings (text or binary) into board layouts. Layer names carry depths: "NN_MM_UR"
/// marks the board outline at NN mm thickness, "NN_MM_DB" a through-hole in it, "NN_MM" and
/// "NN_MM_E" milling pockets; "Laser_TEXT" holds text outlines. Malformed entities throw
/// InvalidDataException and are counted as skipped, not fatal.
/// </summary>
internal static class DxfImportService
{
    /// <summary>
    /// Endpoint snapping grid in drawing millimetres: PointKey rounds to this, so endpoints within
    /// about 0.0005 mm of each other are treated as the same point when closing or joining
    /// contours.
    /// </summary>
    private const double JoinTolerance = 0.001;

    /// <summary>
    /// Imports a drawing as a board. When numeric layers were dropped and nothing usable remains,
    /// the error names those layers instead of reporting an empty file.
    /// </summary>
    internal static Result Read(string path)
    {
        using var stream = File.OpenRead(path);
        var ignoredNumericLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var (outlines, skipped) = ReadOutlines(stream, ignoredNumericLayers: ignoredNumericLayers);
        if (outlines.Count == 0 && ignoredNumericLayers.Count > 0) { throw new InvalidDataException("Keine übernehmbaren Konturen. Numerisch benannte Layer wurden ausgelassen: " + string.Join(", ", ignoredNumericLayers) + "."); }
        return CreateBoard(Path.GetFileNameWithoutExtension(path), outlines, skipped, allowBoardConflicts: true) with { IgnoredNumericLayers = ignoredNumericLayers.Order(StringComparer.OrdinalIgnoreCase).ToArray() };
    }

    internal static Result ReadFromCad(string path) { using var stream = File.OpenRead(path); return ReadFromCad(stream, Path.GetFileNameWithoutExtension(path)); }

    internal static Result ReadFromCad(Stream stream, string name)
    {
        var (outlines, skipped) = ReadOutlines(stream);
        // Text outlines are discarded for this entry point; only shapes become part of the board.
        outlines.RemoveAll(outline => string.Equals(outline.Layer, "Laser_TEXT", StringComparison.OrdinalIgnoreCase));
        return CreateBoard(name, outlines, skipped, preserveBoardContour: true, allowBoardConflicts: true);
    }

    /// <summary>
    /// Imports a CAD drawing as board objects plus open line work. Length and width are the
    /// requested board size, raised to at least 100 mm, and are replaced by the frame size when a
    /// frame is found.
    /// </summary>
    internal static Result ReadCadObjects(Stream stream, string name, double length, double width, int thickness)
    {
        var edges = new List<Edge>();
        var ignoredNumericLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var (outlines, skipped) = ReadOutlines(stream, edges, ignoredNumericLayers);
        var frameIndex = FindCadFrame(outlines);
        length = Math.Max(length, 100); width = Math.Max(width, 100);
        // A frame smaller than 100 mm either way cannot be a board, so it is demoted to layer "0"
        // and handled as ordinary content.
        if (frameIndex >= 0) { var frame = outlines[frameIndex].Contour.Geometry().Bounds; if (frame.Width < 100 || frame.Height < 100) { outlines[frameIndex] = outlines[frameIndex] with { Layer = "0" }; frameIndex = -1; } }
        var displayBounds = Rect.Empty;
        foreach (var outline in outlines) displayBounds.Union(outline.Contour.Geometry().Bounds);
        foreach (var edge in edges) displayBounds.Union(CadEdgeGeometry(edge).Bounds);
        var edgeTransform = Matrix.Identity;
        if (!displayBounds.IsEmpty)
        {
            // A portrait drawing is turned 90° so the long side runs along X; open edges receive
            // the same rotation through edgeTransform, which is applied later.
            var pose = Matrix.Identity; if (displayBounds.Height > displayBounds.Width) { pose.Rotate(90); edgeTransform.Rotate(90); outlines = [.. outlines.Select(outline => outline with { Contour = new ClosedPolyline(TransformVertices(outline.Contour.Vertices, pose, true)) })]; displayBounds = Rect.Empty; foreach (var outline in outlines) displayBounds.Union(outline.Contour.Geometry().Bounds); foreach (var edge in edges) displayBounds.Union(BoardRecessProfile.Transform(CadEdgeGeometry(edge), pose).Bounds); }
            // Without a frame the board grows to leave at least 10 mm margin on each side, e.g.
            // 500 × 300 content on a 400 × 400 request gives 520 × 400.
            if (frameIndex >= 0) { displayBounds = outlines[frameIndex].Contour.Geometry().Bounds; length = displayBounds.Width; width = displayBounds.Height; }
            else if (displayBounds.Width + 20 > length || displayBounds.Height + 20 > width) { length = Math.Max(length, displayBounds.Width + 20); width = Math.Max(width, displayBounds.Height + 20); }
            // Centres the content on the board: the bounds' left/top move to half the spare
            // length/width.
            pose = Matrix.Identity; pose.Translate((length - displayBounds.Width) / 2 - displayBounds.Left, (width - displayBounds.Height) / 2 - displayBounds.Top); edgeTransform.Append(pose);
            outlines = [.. outlines.Select(outline => outline with { Contour = new ClosedPolyline(TransformVertices(outline.Contour.Vertices, pose, true)) })];
        }
        var materialLayer = thickness.ToString("00", CultureInfo.InvariantCulture) + "_MM_UR";
        // The frame, or a synthesised rectangle of the final size, becomes the board outline on
        // the "NN_MM_UR" layer; the thickness is formatted to two digits, e.g. 40 gives
        // "40_MM_UR".
        if (frameIndex >= 0) outlines[frameIndex] = outlines[frameIndex] with { Layer = materialLayer }; else outlines.Add(new Outline(materialLayer, new ClosedPolyline([new ContourVertex(new(0, 0), 0), new ContourVertex(new(length, 0), 0), new ContourVertex(new(length, width), 0), new ContourVertex(new(0, width), 0)])));
        var result = CreateBoard(name, outlines, skipped, preserveBoardContour: frameIndex >= 0, allowBoardConflicts: true, allowCadSize: true);
        // Board coordinates have Y pointing down, so open edges are mirrored about the board
        // height after the pose is applied.
        edgeTransform.Append(new Matrix(1, 0, 0, -1, 0, width));
        var lines = new List<StoredBoardLine>();
        foreach (var edge in edges)
        {
            // Open edges are stored only as straight pieces, flattened to within 0.025 mm.
            var geometry = BoardRecessProfile.Transform(CadEdgeGeometry(edge), edgeTransform)
                .GetFlattenedPathGeometry(0.025, ToleranceType.Absolute);
            var mapping = geometry.Transform?.Value ?? Matrix.Identity;
            foreach (var figure in geometry.Figures)
            {
                var start = mapping.Transform(figure.StartPoint);
                foreach (var segment in figure.Segments)
                {
                    IEnumerable<Point> points = segment is PolyLineSegment polyline
                        ? polyline.Points
                        : segment is LineSegment line
                            ? new[] { line.Point }
                            : Array.Empty<Point>();
                    foreach (var sourceEnd in points)
                    {
                        var end = mapping.Transform(sourceEnd);
                        lines.Add(new StoredBoardLine(start.X, start.Y, end.X, end.Y));
                        start = end;
                    }
                }
            }
        }
        return result with
        {
            HasCadFrame = frameIndex >= 0,
            Board = result.Board with { Lines = lines },
            IgnoredNumericLayers = [.. ignoredNumericLayers.Order(StringComparer.OrdinalIgnoreCase)]
        };
    }

    /// <summary>
    /// Turns an open edge into WPF geometry. The radius from the bulge b and chord c is
    /// c·(1+b²)/(4|b|); for c = 10, b = 1 that gives 5, a semicircle. |b| &gt; 1 means the arc
    /// sweeps more than 180°.
    /// </summary>
    private static Geometry CadEdgeGeometry(Edge edge)
    {
        var figure = new PathFigure { StartPoint = edge.Start, IsClosed = false, IsFilled = false };
        if (Math.Abs(edge.Bulge) < 0.00000001) figure.Segments.Add(new LineSegment(edge.End, true));
        else
        {
            // Bulge is tan(sweep/4), so this is the circle through both ends with that sweep.
            var radius = (edge.End - edge.Start).Length * (1 + edge.Bulge * edge.Bulge) / (4 * Math.Abs(edge.Bulge));
            figure.Segments.Add(new ArcSegment(edge.End, new Size(radius, radius), 0, Math.Abs(edge.Bulge) > 1, edge.Bulge > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true));
        }
        return new PathGeometry([figure]);
    }

    /// <summary>
    /// Picks the outline that can serve as the board frame: it must cover the bounds of every valid
    /// non-DB outline and fully contain each of them. A single lone shape qualifies only on a UR
    /// layer, and two shapes only if the frame is a rectangle or UR. Returns -1 if none fits.
    /// </summary>
    private static int FindCadFrame(IReadOnlyList<Outline> outlines)
    {
        var candidates = outlines
            .Select((outline, index) => (outline, index))
            .Where(entry => LayerDepth(entry.outline.Layer, "_MM_DB") == 0 && entry.outline.Contour.Validate(out _))
            .Select(entry => (entry.outline, entry.index, geometry: entry.outline.Contour.Geometry()))
            .OrderByDescending(entry => entry.geometry.GetArea()).ToArray();
        var area = Rect.Empty; foreach (var candidate in candidates) area.Union(candidate.geometry.Bounds);
        foreach (var candidate in candidates)
        {
            if (!candidate.geometry.Bounds.Contains(area)) continue;
            var others = candidates.Where(entry => entry.index != candidate.index).ToArray();
            if (LayerDepth(candidate.outline.Layer, "_MM_UR") > 0 ||
                (others.Length != 0 && (others.Length != 1 || BoardEdgeRecessProfile.IsRectangle(candidate.outline.Contour))))
                if (others.All(other => candidate.geometry.Bounds.Contains(other.geometry.Bounds) && candidate.geometry.FillContains(other.geometry, JoinTolerance, ToleranceType.Absolute)))
                    return candidate.index;
        }
        return -1;
    }

    /// <summary>
    /// Loads one closed shape as a template. Insert shapes prefer UR layers and other shapes prefer
    /// non-UR, non-DB layers; if none match, any closed shape is used. The largest by area is
    /// returned.
    /// </summary>
    internal static ClosedPolyline ReadTemplate(Stream stream, bool insertShape)
    {
        var closed = ReadOutlines(stream).outlines.Where(outline => outline.Contour.Validate(out _)).ToArray();
        var filtered = closed.Where(outline => (LayerDepth(outline.Layer, "_MM_UR") > 0) == insertShape && LayerDepth(outline.Layer, "_MM_DB") == 0).ToArray();
        return (filtered.Length > 0 ? filtered : closed).MaxBy(outline => outline.Contour.Geometry().GetArea())?.Contour ?? throw new InvalidDataException("Die DXF-Datei enthält keine unterstützte geschlossene Kontur.");
    }

    /// <summary>
    /// Parses all supported entities, converts them to millimetres and closes loose edges per
    /// layer. Passing openEdges switches to CAD-object mode: text, solids, dimensions and
    /// "HauptNummern" layers are kept, and unjoined edges are returned instead of counted as
    /// skipped.
    /// </summary>
    private static (List<Outline> outlines, int skipped) ReadOutlines(Stream stream, List<Edge>? openEdges = null, HashSet<string>? ignoredNumericLayers = null)
    {
        var entities = ReadEntities(ReadGroups(stream), out var units, out var blocks);
        var factor = UnitFactor(units);
        var outlines = new List<Outline>();
        var edges = new List<Edge>();
        var skipped = 0;
        // Model-space entities start on layer "0" with no enclosing blocks; an entity on layer "0"
        // inherits its block reference's layer.
        Process(entities, Matrix.Identity, "0", new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        foreach (var group in edges.GroupBy(edge => edge.Layer, StringComparer.OrdinalIgnoreCase))
            JoinEdges(group.Key, group.ToArray(), outlines, ref skipped, openEdges);
        return (outlines, skipped);

        void Process(IReadOnlyList<Entity> entities, Matrix transform, string inheritedLayer, HashSet<string> activeBlocks)
        {
            for (var index = 0; index < entities.Count; index++)
            {
                var entity = entities[index];
                var entityLayer = Text(entity, 8) ?? "0";
                if (entityLayer == "0") entityLayer = inheritedLayer;
                var vertices = new List<Entity>();
                // An old-style POLYLINE is followed by its VERTEX entities and a SEQEND; they are
                // consumed here, before any skip below, so a skipped polyline never leaves its
                // vertices to be read as separate entities.
                if (entity.Type == "POLYLINE") { while (index + 1 < entities.Count && entities[index + 1].Type == "VERTEX") vertices.Add(entities[++index]); if (index + 1 < entities.Count && entities[index + 1].Type == "SEQEND") index++; }
                // Numeric layer names are recorded and their entities dropped entirely, not
                // counted as skipped.
                if (ignoredNumericLayers is not null && IsNumericLayer(entityLayer)) { ignoredNumericLayers.Add(entityLayer); continue; }
                if (openEdges is null && IsMainNumberLayer(entityLayer)) { skipped++; continue; }
                try
                {
                    // Code 67 = 1 marks paper space; code 410 names the layout. The layout check
                    // applies only at top level, because block contents are placed by their
                    // reference.
                    if (Number(entity, 67, 0) != 0 || (activeBlocks.Count == 0 && Text(entity, 410) is { } drawingSpace && !string.Equals(drawingSpace, "Model", StringComparison.OrdinalIgnoreCase))) continue;
                    var normalX = Number(entity, 210, 0); var normalY = Number(entity, 220, 0); var normalZ = Number(entity, 230, 1);
                    // Only an extrusion direction of (0,0,1) is accepted, or one whose Z component
                    // is zero; any X or Y tilt rejects the entity.
                    if (Math.Abs(normalX) > 0.000000001 || Math.Abs(normalY) > 0.000000001 || (Math.Abs(normalZ) > 0.000000001 && Math.Abs(normalZ - 1) > 0.000000001)) throw new InvalidDataException("Nur Konturen in der XY-Ebene werden unterstützt.");
                    switch (entity.Type)
                    {
                        case "TEXT":
                        case "MTEXT":
                            if (openEdges is null) { skipped++; break; }
                            AddText(entity, transform);
                            break;
                        case "SOLID":
                        case "TRACE":
                            if (openEdges is null) { skipped++; break; }
                            // DXF SOLID corners are stored in the order 1-2-4-3, so the third and
                            // fourth points are swapped to keep the outline from crossing itself;
                            // Distinct turns a triangle's repeated corner into three vertices.
                            AddVertices(entityLayer, [.. new[] { ReadPoint(entity, 10, 20), ReadPoint(entity, 11, 21), ReadPoint(entity, 13, 23), ReadPoint(entity, 12, 22) }.Distinct().Select(point => new ContourVertex(point, 0))], true, transform);
                            break;
                        case "LWPOLYLINE": AddVertices(entityLayer, LightweightVertices(entity, factor), (Flags(entity) & 1) != 0, transform); break;
                        case "POLYLINE":
                            // Polyline flags 2 to 64 cover curve-fit, spline-fit, 3D, mesh and
                            // polyface forms, none of which is a plain 2D outline.
                            if ((Flags(entity) & (2 | 4 | 8 | 16 | 32 | 64)) != 0) { skipped++; break; }
                            AddVertices(entityLayer, [.. vertices.Select(VertexWithBulge)], (Flags(entity) & 1) != 0, transform);
                            break;
                        case "CIRCLE":
                            AddVertices(entityLayer, ClosedPolyline.CreateCircle(ReadPoint(entity, 10, 20), ReadRadius(entity)).Vertices, true, transform);
                            break;
                        case "SPLINE":
                            var splineClosed = (Flags(entity) & 3) != 0; AddVertices(entityLayer, SplineVertices(entity, factor, splineClosed), splineClosed, transform);
                            break;
                        case "ELLIPSE":
                            // A nonzero code 31 is taken as a Z offset at the ellipse's end point
                            // and rejected.
                            if (Number(entity, 31, 0) != 0) { skipped++; break; }
                            var (ellipsePoints, ellipseClosed) = EllipseVertices(entity, factor);
                            AddVertices(entityLayer, ellipsePoints, ellipseClosed, transform);
                            break;
                        case "DIMENSION":
                        case "INSERT":
                            if (entity.Type == "DIMENSION" && openEdges is null) { skipped++; break; }
                            // Rejects unknown blocks, nesting deeper than 32, column/row arrays
                            // (codes 70/71 > 1) and a block that references itself; activeBlocks
                            // guards the recursion and is restored in the finally.
                            if (Text(entity, 2) is not { } blockName || !blocks.TryGetValue(blockName, out var block) || activeBlocks.Count >= 32 || Number(entity, 70, 1) > 1 || Number(entity, 71, 1) > 1 || !activeBlocks.Add(blockName)) throw new InvalidDataException("Die Blockreferenz wird nicht unterstützt.");
                            try
                            {
                                var scaleX = Number(entity, 41, 1); var scaleY = Number(entity, 42, 1);
                                if (scaleX == 0 || scaleY == 0) throw new InvalidDataException("Ungültige Blockskalierung.");
                                var matrix = Matrix.Identity;
                                // Order follows the DXF insert rule: move the block base point to
                                // the origin, scale, rotate, then move to the insertion point, and
                                // only then apply the enclosing transform. Base and insertion
                                // points are converted by the unit factor; scale and rotation are
                                // not.
                                matrix.Translate(-Number(block.Header, 10, 0) * factor, -Number(block.Header, 20, 0) * factor);
                                matrix.Scale(scaleX, scaleY);
                                matrix.Rotate(Number(entity, 50, 0));
                                matrix.Translate(Number(entity, 10, 0) * factor, Number(entity, 20, 0) * factor);
                                matrix.Append(transform);
                                Process(block.Entities, matrix, entityLayer, activeBlocks);
                            }
                            finally { activeBlocks.Remove(blockName); }
                            break;
                        default:
                            skipped++;
                            break;
                        case "LINE":
                            // A LINE whose start Z (30) differs from its end Z (31) does not lie
                            // flat and is skipped.
                            if (Number(entity, 30, 0) != Number(entity, 31, 0)) { skipped++; break; }
                            AddVertices(entityLayer, [new(ReadPoint(entity, 10, 20), 0), new(ReadPoint(entity, 11, 21), 0)], false, transform);
                            break;
                        case "ARC":
                            // Angles are normalised into 0..360, so an end angle below the start
                            // wraps around: 350° to 10° gives a 20° sweep. A full 360° sweep
                            // normalises to 0 and is rejected as empty.
                            var center = ReadPoint(entity, 10, 20); var radius = ReadRadius(entity); var start = Number(entity, 50) % 360; var sweep = ((Number(entity, 51) % 360 - start) % 360 + 360) % 360;
                            if (sweep <= 0) throw new InvalidDataException("Leerer Kreisbogen.");
                            // Arcs are split into pieces of at most 180°; each piece's bulge is
                            // tan(step/4). Example: a 270° arc becomes two 135° pieces with bulge
                            // tan(33.75°) ≈ 0.668.
                            var sections = (int)Math.Ceiling(sweep / 180); var step = sweep / sections;
                            Point ArcPoint(double degrees) { var angle = degrees * Math.PI / 180; return center + radius * new Vector(Math.Cos(angle), Math.Sin(angle)); }
                            // The last vertex carries bulge 0 because an open chain does not use
                            // the end vertex's bulge.
                            var arc = Enumerable.Range(0, sections + 1).Select(section => new ContourVertex(ArcPoint(start + section * step), section == sections ? 0 : Math.Tan(step * Math.PI / 720))).ToList();
                            AddVertices(entityLayer, arc, false, transform);
                            break;
                    }
                }
                catch (InvalidDataException) { skipped++; }
            }
        }

        ContourVertex VertexWithBulge(Entity vertex) => new(ReadPoint(vertex, 10, 20), Number(vertex, 42, 0));

        Point ReadPoint(Entity entity, int xCode, int yCode) => CheckedPoint(Number(entity, xCode) * factor, Number(entity, yCode) * factor);

        double ReadRadius(Entity entity)
        {
            var radius = Number(entity, 40) * factor;
            if (!(radius > 0) || !double.IsFinite(radius)) throw new InvalidDataException("Ungültiger Radius.");
            return radius;
        }

        void AddText(Entity entity, Matrix transform)
        {
            // Text comes from codes 1 and 3, where code 3 holds overflow text; \P becomes a line
            // break, and the %% codes become degree, plus/minus and diameter signs.
            var text = string.Concat(entity.Groups.Where(group => group.Code is 1 or 3).Select(group => group.Value));
            text = text.Replace("\\P", "\n").Replace("%%d", "°").Replace("%%p", "±").Replace("%%c", "Ø");
            if (string.IsNullOrWhiteSpace(text)) return;
            var letterHeight = Number(entity, 40) * factor;
            if (!double.IsFinite(letterHeight) || letterHeight <= 0) throw new InvalidDataException("Ungültige CAD-Schrifthöhe.");
            // Glyphs are built at a fixed 100-unit Arial size, then scaled so the ink height
            // equals the DXF letter height; the Y axis is flipped because WPF points downward.
            var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 100, Brushes.Black, 1);
            var glyphs = formatted.BuildGeometry(new Point());
            var bounds = glyphs.Bounds;
            if (bounds.IsEmpty || bounds.Height <= 0) return;
            // Scale uses the measured ink bounds, not the font em size, so a 5 mm height gives 5
            // mm tall glyph outlines.
            var fontScale = letterHeight / bounds.Height;
            var widthFactor = entity.Type == "TEXT" ? Number(entity, 41, 1) : 1;
            var local = new Matrix(fontScale * widthFactor, 0, 0, -fontScale, -bounds.Left * fontScale * widthFactor, bounds.Bottom * fontScale);
            local.Rotate(Number(entity, 50, 0));
            var anchor = ReadPoint(entity, 10, 20);
            local.Translate(anchor.X, anchor.Y);
            local.Append(transform);
            var flattened = BoardRecessProfile.Transform(glyphs, local).GetFlattenedPathGeometry(0.02, ToleranceType.Absolute);
            var mapping = flattened.Transform?.Value ?? Matrix.Identity;
            foreach (var figure in flattened.Figures)
            {
                var points = new List<ContourVertex> { new(figure.StartPoint, 0) };
                foreach (var segment in figure.Segments)
                {
                    if (segment is PolyLineSegment poly) points.AddRange(poly.Points.Select(point => new ContourVertex(point, 0)));
                    else if (segment is LineSegment line) points.Add(new ContourVertex(line.Point, 0));
                }
                // Each glyph figure becomes a closed outline on "Laser_TEXT", whatever the source
                // layer; figures with fewer than three points enclose nothing and are dropped.
                if (points.Count >= 3) outlines.Add(new("Laser_TEXT", new ClosedPolyline(points.Select(vertex => new ContourVertex(mapping.Transform(vertex.Position), 0)))));
            }
        }

        // Routes a polyline either into outlines (when the closed flag is set or the ends
        // coincide) or into loose edges for later joining. Fewer than two vertices fails.
        void AddVertices(string layer, List<ContourVertex> vertices, bool closedFlag, Matrix transform)
        {
            if (vertices.Count < 2) throw new InvalidDataException("Leere Polylinie.");
            var closed = closedFlag || PointKey(vertices[0].Position) == PointKey(vertices[^1].Position);
            if (!transform.IsIdentity) vertices = TransformVertices(vertices, transform, closed);
            // The end check is repeated after transforming, since flattening can change which
            // points end up at the ends.
            if (closed || PointKey(vertices[0].Position) == PointKey(vertices[^1].Position))
            {
                var contour = new ClosedPolyline(vertices);
                // A closed ring of two arc vertices is split into four so the contour has enough
                // vertices.
                if (contour.Vertices.Count == 2 && contour.Vertices.Any(vertex => vertex.Bulge != 0))
                    contour = new ClosedPolyline(SplitTwoSegmentContour(contour.Vertices));
                outlines.Add(new Outline(layer, contour));
                return;
            }
            // Each edge keeps the bulge of its starting vertex.
            for (var i = 0; i < vertices.Count - 1; i++) edges.Add(new Edge(layer, vertices[i].Position, vertices[i + 1].Position, vertices[i].Bulge));
        }
    }

    /// <summary>
    /// Applies a block or pose matrix to a polyline. Bulges stay valid only under similarity
    /// transforms (equal-length perpendicular axes); otherwise the arcs would turn elliptical, so
    /// the path is flattened into straight segments.
    /// </summary>
    private static List<ContourVertex> TransformVertices(List<ContourVertex> vertices, Matrix transform, bool closed)
    {
        var xAxis = transform.Transform(new Vector(1, 0)); var yAxis = transform.Transform(new Vector(0, 1));
        var uniformRotation = Math.Abs(xAxis.Length - yAxis.Length) <= 0.00000001 && Math.Abs(Vector.Multiply(xAxis, yAxis)) <= 0.00000001;
        // A negative determinant mirrors the shape, which reverses every arc's turning direction,
        // so bulges are multiplied by this sign.
        var direction = Math.Sign(transform.Determinant);
        if (direction == 0) throw new InvalidDataException("Die Blocktransformation hat keine Fläche.");
        if (uniformRotation || vertices.All(vertex => vertex.Bulge == 0)) return [.. vertices.Select(vertex => new ContourVertex(transform.Transform(vertex.Position), direction * vertex.Bulge))];
        var figure = new PathFigure { StartPoint = vertices[0].Position, IsClosed = closed };
        for (var index = 0; index < (closed ? vertices.Count : vertices.Count - 1); index++)
        {
            var source = vertices[index]; var end = vertices[(index + 1) % vertices.Count].Position;
            if (Math.Abs(source.Bulge) < 0.00000001) figure.Segments.Add(new LineSegment(end, true));
            else
            {
                var radius = (end - source.Position).Length * (1 + source.Bulge * source.Bulge) / (4 * Math.Abs(source.Bulge));
                figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, Math.Abs(source.Bulge) > 1, source.Bulge > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true));
            }
        }
        Geometry geometry = new PathGeometry([figure]);
        geometry.Transform = new MatrixTransform(transform);
        // Flattens to within 0.025 mm; the result vertices all carry bulge 0.
        var flattened = geometry.GetFlattenedPathGeometry(0.025, ToleranceType.Absolute);
        // Only the first figure is read; the source path is built as a single figure.
        var path = flattened.Figures[0];
        var mapping = flattened.Transform?.Value ?? Matrix.Identity;
        var result = new List<ContourVertex>();
        void AddPoint(Point point)
        {
            point = mapping.Transform(point);
            // Drops points closer than 0.01 mm to the previous one so flattening does not produce
            // near-duplicate vertices.
            if (result.Count == 0 || (point - result[^1].Position).Length >= 0.01) result.Add(new ContourVertex(point, 0));
        }
        AddPoint(path.StartPoint);
        foreach (var segment in path.Segments)
        {
            if (segment is PolyLineSegment polyline) { foreach (var point in polyline.Points) AddPoint(point); }
            else if (segment is LineSegment line) AddPoint(line.Point);
        }
        return result;
    }

    /// <summary>
    /// Samples an ellipse or elliptic arc. Parameters are radians from codes 41/42 (default a full
    /// 2π); the minor axis is the major axis turned 90° and scaled by the ratio.
    /// </summary>
    private static (List<ContourVertex> vertices, bool closed) EllipseVertices(Entity entity, double factor)
    {
        var center = CheckedPoint(Number(entity, 10) * factor, Number(entity, 20) * factor);
        var major = new Vector(Number(entity, 11) * factor, Number(entity, 21) * factor);
        var ratio = Number(entity, 40);
        if (!double.IsFinite(major.Length) || major.Length <= 0 || ratio <= 0 || ratio > 1) throw new InvalidDataException("Ungültige Ellipsenachsen.");
        var minor = new Vector(-major.Y, major.X) * ratio;
        var start = Number(entity, 41, 0);
        var sweep = Number(entity, 42, 2 * Math.PI) - start;
        var closed = Math.Abs(sweep) >= 2 * Math.PI - 0.00000001;
        sweep = closed ? 2 * Math.PI : (sweep % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        if (sweep <= 0.00000001) throw new InvalidDataException("Leerer Ellipsenbogen.");
        // Step angle keeping the chord-to-arc deviation near 0.025 mm on the major radius; e.g. a
        // 100 mm radius gives about 2.6°, so roughly 140 sections for a full ellipse.
        var maxStep = 2 * Math.Acos(Math.Clamp(1 - 0.025 / major.Length, -1, 1));
        // At least 8 points for a closed ellipse, and never more than 8,192.
        var sections = (int)Math.Clamp(Math.Ceiling(sweep / maxStep), closed ? 8 : 1, 8_192);
        var result = new List<ContourVertex>();
        for (var section = 0; section <= sections; section++)
        {
            if (closed && section == sections) break;
            var angle = start + sweep * section / sections;
            var point = center + major * Math.Cos(angle) + minor * Math.Sin(angle);
            if (result.Count == 0 || (point - result[^1].Position).Length >= 0.01) result.Add(new ContourVertex(point, 0));
        }
        // A closed ring drops an end point that repeats the start.
        if (closed && result.Count > 1 && (result[^1].Position - result[0].Position).Length < 0.01) result.RemoveAt(result.Count - 1);
        return (result, closed);
    }

    /// <summary>
    /// Spline control points must all share one Z; the spread is checked after unit conversion
    /// against JoinTolerance.
    /// </summary>
    private static List<ContourVertex> SplineVertices(Entity entity, double factor, bool closed)
    {
        var xValues = Values(10); var yValues = Values(20); var zValues = Values(30);
        if (xValues.Length != yValues.Length || (zValues.Length != 0 && (zValues.Length != xValues.Length || zValues.Any(z => Math.Abs(z - zValues[0]) * factor > JoinTolerance)))) throw new InvalidDataException("Die Spline-Kontur liegt nicht in einer Ebene parallel zum Board.");
        return DxfSpline.Flatten(xValues.Select((x, index) => CheckedPoint(x * factor, yValues[index] * factor)).ToArray(), Values(40), Values(41), (int)Number(entity, 71), closed);

        double[] Values(int key) => entity.Groups.Where(group => group.Code == key).Select(group => ParseNumber(group.Value)).ToArray();
    }

    /// <summary>
    /// Yields DXF group code/value pairs. Binary DXF is recognised by its 22-byte sentinel; any
    /// other file is reread from the start as text.
    /// </summary>
    private static IEnumerable<(int code, string value)> ReadGroups(Stream stream)
    {
        if (stream.Length >= 22 && stream.ReadByte() == 'A' && stream.ReadByte() == 'u' && stream.ReadByte() == 't' && stream.ReadByte() == 'o' && stream.ReadByte() == 'C' && stream.ReadByte() == 'A' && stream.ReadByte() == 'D' && stream.ReadByte() == ' ' && stream.ReadByte() == 'D' && stream.ReadByte() == 'X' && stream.ReadByte() == 'F'
            && stream.ReadByte() == ' ' && stream.ReadByte() == 'B' && stream.ReadByte() == 'i' && stream.ReadByte() == 'n' && stream.ReadByte() == 'a' && stream.ReadByte() == 'r' && stream.ReadByte() == 'y'
            && stream.ReadByte() == '\r' && stream.ReadByte() == '\n' && stream.ReadByte() == '\x1a' && stream.ReadByte() == '\0')
        {
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
            // Binary group codes are 16-bit, and the loop only ends when the reader runs out of
            // data; an end of stream mid-group throws EndOfStreamException.
            while (true) { var code = reader.ReadUInt16(); yield return (code, ReadBinaryValue(reader, code)); }
        }
        stream.Position = 0;
        using var textReader = new StreamReader(stream, ManualEncoding.Decoding(stream), leaveOpen: true);
        var culture = CultureInfo.GetCultureInfo("de-DE");
        while (true)
        {
            var codeLine = textReader.ReadLine();
            if (codeLine is null) yield break;
            if (!int.TryParse(codeLine.Trim(), NumberStyles.Integer, culture, out var code)) throw new InvalidDataException("DXF-Gruppencode ist ungültig.");
            var value = textReader.ReadLine();
            if (value is null) yield break;
            // Code 999 is a comment and carries no data.
            if (code == 999) continue;
            if (code is < 0 or > 1071) throw new InvalidDataException("DXF-Gruppencode liegt außerhalb des erlaubten Bereichs.");
            yield return (code, value.Trim());
        }
    }

    private static string ReadBinaryString(BinaryReader reader)
    {
        var bytes = new List<byte>();
        while (true) { var value = reader.ReadByte(); if (value == 0) break; bytes.Add(value); }
        return Encoding.UTF8.GetString(bytes.ToArray()).Trim();
    }

    /// <summary>
    /// Reads one binary value in the form its group code defines and returns it as text.
    /// </summary>
    private static string ReadBinaryValue(BinaryReader reader, int code) => code switch
    {
        (>= 310 and <= 319) or 1004 => ReadBinaryChunk(reader),
        (>= 10 and <= 59) or (>= 110 and <= 149) or (>= 210 and <= 239) or (>= 460 and <= 469) or (>= 1010 and <= 1059) => reader.ReadDouble().ToString("R", CultureInfo.InvariantCulture),
        (>= 60 and <= 79) or (>= 170 and <= 179) or (>= 270 and <= 289) or (>= 370 and <= 389) or (>= 400 and <= 409) or (>= 1060 and <= 1070) => reader.ReadInt16().ToString(CultureInfo.InvariantCulture),
        (>= 90 and <= 99) or (>= 420 and <= 429) or (>= 440 and <= 459) or 1071 => reader.ReadInt32().ToString(CultureInfo.InvariantCulture),
        >= 160 and <= 169 => reader.ReadInt64().ToString(CultureInfo.InvariantCulture),
        >= 290 and <= 299 => reader.ReadByte().ToString(CultureInfo.InvariantCulture),
        _ => ReadBinaryString(reader)
    };

    /// <summary>
    /// Binary chunk values are returned as hex text with a one-byte length prefix; a
    /// truncated chunk fails.
    /// </summary>
    private static string ReadBinaryChunk(BinaryReader reader)
    {
        var length = reader.ReadByte();
        var bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new EndOfStreamException("Die binäre DXF-Datei endet mitten in einer Gruppe.");
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Splits the group stream into top-level and block entities and reads $INSUNITS from the
    /// header. A missing ENTITIES section is an error, even if blocks exist.
    /// </summary>
    private static List<Entity> ReadEntities(IEnumerable<(int code, string value)> groups, out int units, out Dictionary<string, Block> blocks)
    {
        units = 0;
        var section = ""; var expectSection = false; var readUnits = false; var entitiesFound = false;
        var entities = new List<Entity>(); var blockEntities = new List<Entity>(); blocks = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);
        Entity? current = null;
        foreach (var group in groups)
        {
            if (group.code == 0 && group.value == "SECTION") { expectSection = true; continue; }
            if (expectSection && group.code == 2) { section = group.value; entitiesFound |= section == "ENTITIES"; expectSection = false; continue; }
            if (group.code == 0 && group.value is "ENDSEC" or "EOF") { section = ""; current = null; if (group.value == "EOF") break; }
            if (section == "HEADER")
            {
                if (group.code == 9) readUnits = group.value == "$INSUNITS";
                else if (readUnits && group.code == 70) { if (!int.TryParse(group.value, NumberStyles.Integer, CultureInfo.InvariantCulture, out units)) throw new InvalidDataException("Die Zeichnungseinheit ist ungültig."); readUnits = false; }
            }
            if (section is not "ENTITIES" and not "BLOCKS") continue;
            // Group code 0 starts a new entity; later groups attach to it. Groups before the first
            // entity in a section are dropped.
            if (group.code == 0) { current = new Entity(group.value, []); (section == "BLOCKS" ? blockEntities : entities).Add(current); }
            else current?.Groups.Add((group.code, group.value));
        }
        if (!entitiesFound) throw new InvalidDataException("Die Zeichnung enthält keinen ENTITIES-Abschnitt.");
        Block? currentBlock = null;
        foreach (var item in blockEntities)
        {
            // Entities between BLOCK and ENDBLK belong to that block; a repeated block name keeps
            // its first definition.
            if (item.Type == "BLOCK") { currentBlock = new Block(item, []); var name = Text(item, 2); if (name is not null) blocks.TryAdd(name, currentBlock); continue; }
            if (item.Type == "ENDBLK") { currentBlock = null; continue; }
            currentBlock?.Entities.Add(item);
        }
        return entities;
    }

    /// <summary>
    /// Reads LWPOLYLINE vertices. Each code 10 starts a new vertex, so a bulge (42) attaches to the
    /// vertex before it; a missing Y fails.
    /// </summary>
    private static List<ContourVertex> LightweightVertices(Entity entity, double factor)
    {
        var vertices = new List<ContourVertex>();
        double? px = null, py = null; var pb = 0.0;
        void Add() { if (px is not { } x) return; if (py is not { } y) throw new InvalidDataException("Y-Koordinate fehlt."); vertices.Add(new ContourVertex(CheckedPoint(x * factor, y * factor), pb)); }
        foreach (var (code, value) in entity.Groups)
        {
            if (code == 42) { pb = ParseNumber(value); continue; }
            if (code is not (10 or 20)) continue;
            var number = ParseNumber(value);
            if (code == 10) { Add(); px = number; py = null; pb = 0; }
            else py = number;
        }
        Add();
        return vertices;
    }

    /// <summary>
    /// Chains loose edges of one layer into closed outlines. A walk only continues through points
    /// shared by exactly two edge ends, so branches, T-junctions and dangling ends stop it and
    /// leave the edges unassigned.
    /// </summary>
    private static void JoinEdges(string layer, Edge[] edges, List<Outline> outlines, ref int skipped, List<Edge>? openEdges = null)
    {
        var endpoints = new Dictionary<(double x, double y), List<int>>();
        void Register(Point point, int index) { var key = PointKey(point); if (!endpoints.TryGetValue(key, out var list)) endpoints[key] = list = []; list.Add(index); }
        var used = new bool[edges.Length]; var assigned = new bool[edges.Length];
        for (var i = 0; i < edges.Length; i++) { Register(edges[i].Start, i); Register(edges[i].End, i); }
        for (var start = 0; start < edges.Length; start++)
        {
            if (used[start]) continue;
            var component = PointKey(edges[start].Start);
            var current = component;
            var index = start;
            var vertices = new List<ContourVertex>();
            var members = new List<int>();
            // Stops at the first endpoint touched by anything other than exactly two edge ends, or
            // at an edge already consumed by an earlier walk.
            while (!used[index] && endpoints[current].Count == 2)
            {
                used[index] = true; members.Add(index);
                var edge = edges[index];
                var firstEnd = PointKey(edge.Start) == current;
                // Walking an edge backwards reverses its arc, so the bulge changes sign when the
                // edge is entered from its End.
                vertices.Add(new ContourVertex(firstEnd ? edge.Start : edge.End, firstEnd ? edge.Bulge : -edge.Bulge));
                current = PointKey(firstEnd ? edge.End : edge.Start);
                if (current == component) break;
                var list = endpoints[current];
                // Takes the other edge at this shared point; for an edge whose two ends share one
                // key the list holds it twice, which the Count check covers.
                index = list[0] == index && list.Count > 1 ? list[1] : list[0];
            }
            if (current == component && vertices.Count >= 2)
            {
                // Two straight edges between the same two points enclose no area and are skipped;
                // a two-vertex ring with arcs is split so ClosedPolyline gets at least four
                // vertices.
                if (vertices.Count == 2) { if (vertices.All(vertex => vertex.Bulge == 0)) { skipped++; continue; } vertices = SplitTwoSegmentContour(vertices); }
                outlines.Add(new Outline(layer, new ClosedPolyline(vertices)));
                foreach (var member in members) assigned[member] = true;
            }
            else if (openEdges is null) skipped++;
        }
        // Only edges never placed into a closed outline are handed back; edges visited by a walk
        // that failed to close are still included.
        if (openEdges is not null) for (var index = 0; index < edges.Length; index++) if (!assigned[index]) openEdges.Add(edges[index]);
    }

    /// <summary>
    /// Layer names that parse as a finite number with either '.' or ',' decimals, such as "3" or
    /// "2,5", count as numeric.
    /// </summary>
    private static bool IsNumericLayer(string layer) => double.TryParse(layer.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var invariant) && double.IsFinite(invariant) || double.TryParse(layer.Trim(), NumberStyles.Float, CultureInfo.GetCultureInfo("de-DE"), out var german) && double.IsFinite(german);

    /// <summary>
    /// Ignores punctuation and spacing, so "Haupt-Nummern" and "HAUPT NUMMERN 2" both match.
    /// </summary>
    private static bool IsMainNumberLayer(string layer) =>
        new string(layer.Where(char.IsLetterOrDigit).ToArray()).StartsWith("HauptNummern", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits each bulged segment at its arc midpoint into two halves. The half bulge is
    /// tan(atan(b)/2): a semicircle with b = 1 becomes two quarter arcs with b ≈ 0.4142. The
    /// midpoint sits at sagitta b·chord/2 off the chord, perpendicular to it.
    /// </summary>
    private static List<ContourVertex> SplitTwoSegmentContour(List<ContourVertex> vertices)
    {
        var result = new List<ContourVertex>(4);
        for (var index=0;index<vertices.Count;index++)
        {
            var start = vertices[index]; var vector=vertices[(index+1)%vertices.Count].Position-start.Position;
            var halfBulge=Math.Tan(Math.Atan(start.Bulge)/2);
            result.Add(start with { Bulge = halfBulge });
            var midpoint = start.Position + vector/2 + new Vector(vector.Y,-vector.X)*(start.Bulge/2);
            result.Add(new(midpoint,halfBulge));
        }
        return result;
    }

    /// <summary>
    /// Builds the stored board from outlines. UR layers give the board outline and thickness; DB
    /// layers give holes inside it; other layers become pocket profiles nested into objects.
    /// allowBoardConflicts skips the overhang checks, and allowCadSize lifts the 1000 × 680 mm
    /// limit.
    /// </summary>
    internal static Result CreateBoard(string name, List<Outline> outlines, int skipped,
        bool preserveBoardContour = false, bool allowBoardConflicts = false, bool allowCadSize = false)
    {
        Rect? boardBounds = null;
        var contours = new List<ClosedPolyline>();
        var holes = new List<ClosedPolyline>();
        var boardHeight = 0;
        var profiles = new List<Profile>();
        var textContours = new List<ClosedPolyline>();
        foreach (var outline in outlines)
        {
            if (string.Equals(outline.Layer, "Laser_TEXT", StringComparison.OrdinalIgnoreCase)) { textContours.Add(outline.Contour); continue; }
            var depth = LayerDepth(outline.Layer, "_MM_UR");
            var recessDepth = LayerDepth(outline.Layer, "_MM_DB");
            if (!outline.Contour.Validate(out _))
            {
                // An invalid UR or DB contour fails the whole import because it would change the
                // board shape; invalid pockets are only skipped.
                if (depth > 0 || recessDepth > 0) throw new InvalidDataException("Eine Einlagenkontur auf dem UR- oder DB-Layer ist ungültig.");
                skipped++; continue;
            }
            var geometry = outline.Contour.Geometry();
            var stockDepth = LayerDepth(outline.Layer, "_MM");
            var edgeDepth = LayerDepth(outline.Layer, "_MM_E");
            if (depth > 0 || recessDepth > 0)
            {
                var sourceDepth = depth > 0 ? depth : recessDepth;
                if (boardHeight != 0 && boardHeight != sourceDepth) throw new InvalidDataException("UR- und DB-Konturen müssen dieselbe Boarddicke haben.");
                (depth > 0 ? contours : holes).Add(outline.Contour);
                boardHeight = sourceDepth;
            }
            else
            {
                // Edge layers ("_MM_E") step in 5 mm increments, others in 1 mm.
                profiles.Add(new(outline.Contour, geometry, Math.Max(stockDepth, edgeDepth), edgeDepth > 0 ? 5 : 1, geometry.GetArea(), outline.Layer, outline.CutGroupId));
            }
        }
        if (contours.Count > 0)
        {
            var exterior = contours.MaxBy(contour => contour.Geometry().GetArea())!.Geometry();
            boardBounds = exterior.Bounds;
            // Holes are checked against the largest UR contour, and each must be strictly smaller
            // than it.
            if (holes.Any(hole => !exterior.FillContains(hole.Geometry(), JoinTolerance, ToleranceType.Absolute) || hole.Geometry().GetArea() >= exterior.GetArea())) throw new InvalidDataException("Die DB-Konturen müssen innerhalb des Boardumrisses liegen.");
            contours.AddRange(holes);
        }
        else if (holes.Count > 0)
        {
            throw new InvalidDataException("Für DB-Konturen fehlt ein Boardumriss auf dem UR-Layer.");
        }
        if (profiles.Count == 0 && textContours.Count == 0 && boardBounds is null) throw new InvalidDataException("Die DXF-Datei enthält keine unterstützte geschlossene Kontur.");
        var thicknesses = new[] { 30, 40, 50, 60 };
        var maximumDepth = profiles.Select(profile => profile.Depth).DefaultIfEmpty().Max();
        // Without a UR layer, the thinnest board leaving at least 5 mm under the deepest pocket is
        // chosen: a 32 mm pocket gives 40. If none fits, 0 results and fails the check below.
        if (boardHeight == 0) boardHeight = thicknesses.FirstOrDefault(height => height - 5 >= maximumDepth);
        if (!thicknesses.Contains(boardHeight) || (!allowBoardConflicts && maximumDepth > boardHeight - 5)) throw new InvalidDataException("Boarddicke oder Frästiefen liegen außerhalb der unterstützten Werte.");
        Rect bounds;
        if (boardBounds is { } exteriorBounds) bounds = exteriorBounds;
        else
        {
            bounds = Rect.Empty;
            foreach (var profile in profiles) bounds.Union(profile.Geometry.Bounds);
            foreach (var textContour in textContours) bounds.Union(textContour.Geometry().Bounds);
            // Without an outline, the board is the content bounds grown by up to 5 mm per side
            // without passing 1000 × 680, and then at least to 100 × 100.
            var maximumExpansionX = Math.Clamp((1000 - bounds.Width) / 2, 0, 5);
            var maximumExpansionY = Math.Clamp((680 - bounds.Height) / 2, 0, 5);
            bounds.Inflate(Math.Max(maximumExpansionX, (100 - bounds.Width) / 2), Math.Max(maximumExpansionY, (100 - bounds.Height) / 2));
        }
        if (bounds.Width < 100 || bounds.Height < 100 || (!allowCadSize && (bounds.Width > 1000 || bounds.Height > 680))) throw new InvalidDataException("Die Einlage muss mindestens 100 × 100 mm groß sein. Standardboards dürfen höchstens 1.000 × 680 mm groß sein.");
        var contentBounds = bounds; contentBounds.Inflate(JoinTolerance, JoinTolerance);
        if (boardBounds.HasValue && !allowBoardConflicts)
            skipped += profiles.RemoveAll(profile => profile.Depth == 0 && !contentBounds.Contains(profile.Geometry.Bounds));
        // Edge recesses may extend up to 2.5 mm past the board edge if they still cover material.
        var edgeRecessBounds = bounds; edgeRecessBounds.Inflate(2.501, 2.501);
        var material = BoardGeometryEdit.Material(bounds, contours, null);
        if (!allowBoardConflicts)
        {
            var offending = profiles.FirstOrDefault(profile => !contentBounds.Contains(profile.Geometry.Bounds)
                && (profile.DepthStep != 5 || !edgeRecessBounds.Contains(profile.Geometry.Bounds) || BoardRecessProfile.CoveredArea(profile.Geometry, material) is null));
            if (offending is not null)
            {
                var offendingBounds = offending.Geometry.Bounds;
                var overhang = Math.Max(Math.Max(bounds.Left - offendingBounds.Left, offendingBounds.Right - bounds.Right), Math.Max(bounds.Top - offendingBounds.Top, offendingBounds.Bottom - bounds.Bottom));
                throw new InvalidDataException($"Eine Kontur mit {offending.Depth} mm Frästiefe ragt {overhang:0.###} mm über den Boardumriss hinaus.");
            }
        }
        var winding = profiles.ToDictionary(profile => profile, profile => ClosedPolyline.Winding(profile.Contour.Vertices));
        // A profile's parent is the smallest deeper-than-zero profile that fully encloses it:
        // either same depth and step with opposite winding (an island), or shallower when it is
        // not an edge recess.
        var parents = profiles.Select(profile => profiles
            .Where(other => !ReferenceEquals(other, profile) && other.Depth > 0 && other.Area > profile.Area
                && ((other.Depth == profile.Depth && other.DepthStep == profile.DepthStep && winding[other] != 0 && winding[other] == -winding[profile]) || (profile.DepthStep != 5 && other.Depth < profile.Depth))
                && other.Geometry.Bounds.Contains(profile.Geometry.Bounds)
                && other.Geometry.FillContainsWithDetail(profile.Geometry, JoinTolerance, ToleranceType.Absolute) == IntersectionDetail.FullyContains)
            .MinBy(other => other.Area)).ToArray();
        var groups = new Dictionary<Profile, List<StoredPolygon>>();
        for (var index = 0; index < profiles.Count; index++)
        {
            var profile = profiles[index];
            var root = profile;
            var ancestor = parents[index];
            // Every profile is grouped under its outermost ancestor, forming one placed object.
            while (ancestor is not null) { root = ancestor; ancestor = parents[profiles.IndexOf(root)]; }
            if (!groups.TryGetValue(root, out var polygons)) groups[root] = polygons = [];
            // Stored coordinates are relative to the board's top-left corner with Y flipped
            // downward; flipping Y also reverses arc direction, so the bulge sign changes.
            var vertices = profile.Contour.Vertices.Select(vertex => new StoredVertex(vertex.Position.X - bounds.Left, bounds.Bottom - vertex.Position.Y, -vertex.Bulge)).ToList();
            var parent = parents[index];
            var sharesParentDepth = parent is not null && parent.Depth == profile.Depth && ReferenceEquals(parent, root);
            var polygon = new StoredPolygon(profile.Depth, vertices, !ReferenceEquals(profile, root), sharesParentDepth ? 1 : profile.DepthStep, profile.CutGroupId.HasValue, profile.CutGroupId,
                5, false, sharesParentDepth, null, null, false, false, false, null, false, 36, false, 36, null, 0, false, profile.Layer, null, false);
            // The root polygon is kept first in its group.
            if (polygon.IsInterior) polygons.Add(polygon); else polygons.Insert(0, polygon);
        }
        var placements = groups.Select((entry, index) =>
        {
            var objectBounds = entry.Key.Geometry.Bounds;
            return new StoredPlacement(new StoredObject("Objekt " + (index + 1), entry.Value, "", null, 1, null), objectBounds.Left - bounds.Left, bounds.Bottom - objectBounds.Bottom,
                objectBounds.Width, objectBounds.Height, 0, null, null, null);
        }).ToList();
        // A plain rectangular outline matching the board bounds is not stored as a laser core
        // unless preserveBoardContour is set.
        var laserCore = contours.Count == 0 || (!preserveBoardContour && contours.Count == 1 && IsBoardRectangle(contours[0], bounds))
            ? null
            : contours.Select(contour => contour.Vertices.Select(vertex => new StoredVertex(vertex.Position.X - bounds.Left, bounds.Bottom - vertex.Position.Y, -vertex.Bulge)).ToList()).ToList();
        return new Result(ProjectStorage.RestoreEditableHoles(new StoredBoard(name, bounds.Width, bounds.Height, boardHeight,
            "#2385B6", placements, 1, DxfLaserLabels.Create(textContours, bounds), laserCore, null, null, null, false, null, 0, allowCadSize, default, true, null, null, null, 0, false), preserveBoardContour), skipped);
    }

    private static bool IsBoardRectangle(ClosedPolyline contour, Rect bounds)
    {
        if (contour.Vertices.Count != 4 || contour.Vertices.Any(vertex => vertex.Bulge != 0)) return false;
        var corners = new[] { bounds.TopLeft, bounds.TopRight, bounds.BottomLeft, bounds.BottomRight };
        return corners.All(corner => contour.Vertices.Any(vertex => (vertex.Position - corner).Length <= JoinTolerance));
    }

    /// <summary>
    /// Returns the integer in front of the suffix, or 0 when the name does not end with it or the
    /// prefix is not plain digits: "40_MM_UR" with "_MM_UR" gives 40.
    /// </summary>
    internal static int LayerDepth(string layer, string suffix) =>
        layer.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && int.TryParse(layer.AsSpan(0, layer.Length - suffix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var depth) ? depth : 0;
    /// <summary>
    /// Only the first group with the code is used.
    /// </summary>
    private static string? Text(Entity entity, int code) => entity.Groups.FirstOrDefault(group => group.Code == code).Value;

    private static double Number(Entity entity, int code, double? fallback = null)
    {
        var value = Text(entity, code);
        return value is null ? fallback ?? throw new InvalidDataException("DXF-Koordinate fehlt.") : ParseNumber(value);
    }

    private static int Flags(Entity entity) => (int)Number(entity, 70, 0);

    private static double ParseNumber(string value)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number)) throw new InvalidDataException("Ungültige DXF-Zahl.");
        return number;
    }

    private static Point CheckedPoint(double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y)) throw new InvalidDataException("DXF-Koordinate außerhalb des Wertebereichs.");
        return new Point(x, y);
    }

    /// <summary>
    /// Buckets a point onto the JoinTolerance grid. Example: (12.34449, 5.0) becomes (12344, 5000),
    /// so any point rounding to the same thousandth matches it exactly as a dictionary key.
    /// </summary>
    private static (double x, double y) PointKey(Point point) => (Math.Round(point.X / JoinTolerance), Math.Round(point.Y / JoinTolerance));

    /// <summary>
    /// Converts $INSUNITS codes to millimetres; 0 (unitless) is treated as millimetres.
    /// </summary>
    private static double UnitFactor(int units) => units switch
    {
        0 or 4 => 1,
        1 => 25.4,
        2 => 304.8,
        3 => 1609344,
        5 => 10,
        6 => 1000,
        7 => 1000000,
        8 => 0.0000254,
        9 => 0.0254,
        10 => 914.4,
        11 => 0.0000001,
        12 => 0.000001,
        13 => 0.001,
        14 => 100,
        15 => 10000,
        16 => 100000,
        17 => 1000000000000,
        18 => 149597870700000,
        19 => 9460730472580800000,
        20 => 3.085677581491367E+19,
        21 => 304.80060960121920,
        22 => 25.400050800101600,
        23 => 914.40182880365760,
        24 => 1609347.2186944373,
        _ => throw new InvalidDataException("Diese DXF-Zeichnungseinheit wird nicht unterstützt.")
    };

    private sealed record Entity(string Type, List<(int Code, string Value)> Groups);
    private sealed record Block(Entity Header, List<Entity> Entities);
    internal sealed record Outline(string Layer, ClosedPolyline Contour, Guid? CutGroupId = null);
    private sealed record Edge(string Layer, Point Start, Point End, double Bulge);
    private sealed record Profile(ClosedPolyline Contour, Geometry Geometry, int Depth, int DepthStep, double Area, string Layer, Guid? CutGroupId);
    internal sealed record Result(StoredBoard Board, int Skipped, bool HasCadFrame = false)
    {
        internal string[] IgnoredNumericLayers { get; init; } = [];
        internal string NumericLayerNotice => IgnoredNumericLayers.Length == 0 ? "" : "Numerisch benannte Layer wurden nicht übernommen: " + string.Join(", ", IgnoredNumericLayers) + ".";
    }
}
