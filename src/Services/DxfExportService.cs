using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

public static class DxfExportService
{
    internal static IReadOnlyList<string> DepthProblems(IEnumerable<StoredBoard> boards)
    {
        List<string> problems = [];
        // The boards are enumerated twice, once for objects and once for labels, so they are
        // materialized first.
        StoredBoard[] materialized = [.. boards];
        foreach (StoredBoard board in materialized)
        foreach (StoredPlacement placement in board.Objects)
        {
            StoredObject stored = placement.Object;
            int material_depth = stored.Polygons
                .Where(polygon => !polygon.IsInterior)
                .Select(polygon => polygon.DepthMm).DefaultIfEmpty(0)
                .Max();
            foreach (StoredPolygon polygon in stored.Polygons)
            {
                int depth = polygon.IsIsland ? material_depth : polygon.DepthMm;
                // Interior contours that are not islands and are no deeper than the outer material
                // depth are not milled separately. The same rule applies in CreateDrawing, so both
                // paths report the same polygons.
                if (polygon.IsInterior && !polygon.IsIsland && depth <= material_depth) continue;
                string? problem = depth == 0
                    ? "Frästiefe noch nicht festgelegt"
                    : polygon.IsThroughCut && (polygon.IsInterior || stored.Polygons.Count != 1)
                        ? "Durchbruch benötigt eine einzelne Außenkontur"
                    : !polygon.IsThroughCut && (depth < 1 || depth > ObjectPolygon.MaximumDepth(board.Height))
                        ? $"{depth} mm Frästiefe; zulässig sind 1–{ObjectPolygon.MaximumDepth(board.Height)} mm"
                        : null;
                if (problem != null) problems.Add($"{board.Name} · {stored.Name}: {problem}.");
            }
        }
        foreach (StoredBoard board in materialized)
        foreach (StoredBoardLabel label in board.Labels ?? [])
        {
            if (label.Kind != BoardLabelKind.Milling) continue;
            // Milling labels must lie between 1 and the smaller of 6 mm and the board's maximum
            // depth.
            if (label.DepthMm is < 1 or > 6
                || label.DepthMm > Math.Min(6, ObjectPolygon.MaximumDepth(board.Height)))
                problems.Add($"{board.Name} · Fräsbeschriftung {label.Text}: {label.DepthMm} mm Frästiefe; zulässig sind 1–6 mm.");
        }
        // Identical messages from repeated objects collapse to one.
        return [.. problems.Distinct()];
    }

    public static IReadOnlyList<DxfExportFile> Prepare(IEnumerable<StoredBoard> boards) =>
        Prepare(boards, null, null);

    internal static DxfExportFile PrepareForCad(StoredBoard board) => new(
        "CAD_Objekte.dxf",
        CreateDrawing(
            board with
            {
                Objects = [],
                Labels = [],
                BoardContours = null
            },
            0,
            null,
            forEditing: true));

    internal static IReadOnlyList<DxfExportFile> Prepare(
        IEnumerable<StoredBoard> boards,
        IReadOnlyDictionary<(int Board, int Object), ClosedPolyline>? boardProfiles,
        IReadOnlySet<(int Board, int Object)>? edgeRecesses = null)
    {
        List<DxfExportFile> files = [];
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (StoredBoard board in boards)
        {
            // The fallback index is one-based, so the first board becomes "Board_01".
            string stem = SanitizeName(board.Name, files.Count + 1);
            string name = stem + ".dxf";
            // Names are compared case-insensitively. Boards named "A" and "a" export as "A.dxf"
            // and "a_2.dxf".
            for (int suffix = 2; !names.Add(name); suffix++) name = $"{stem}_{suffix}.dxf";
            files.Add(new DxfExportFile(
                name,
                CreateDrawing(board, files.Count, boardProfiles, edgeRecesses)));
        }
        return files;
    }

    private static string SanitizeName(string name, int index) =>
        SafeFileStem(name, $"Board_{index:00}", 120, ".dxf");

    internal static string SafeFileStem(
        string name,
        string fallback,
        int maximumLength = 80,
        string? extension = null)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string value = new string(name.Select(
            character => invalid.Contains(character) || char.IsControl(character) ? '_' : character).ToArray())
            .Trim().TrimEnd('.');
        // A trailing extension is removed so the caller's ".dxf" is not doubled: "Tray.DXF"
        // becomes "Tray".
        if (extension is not null && value.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            value = value[..^extension.Length].TrimEnd(' ', '.');
        // The value is trimmed again after truncation because the cut may end on a space or dot.
        if (value.Length > maximumLength) value = value[..maximumLength].TrimEnd(' ', '.');
        if (string.IsNullOrWhiteSpace(value)) value = fallback;
        // Reserved device names are checked on the part before the first dot, so "con.backup"
        // becomes "_con.backup". COM and LPT match only with a single trailing digit, which
        // includes the superscript digits.
        string device = value.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (device is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$"
            || (device.Length == 4 && (device.StartsWith("COM") || device.StartsWith("LPT")) && "123456789¹²³".Contains(device[3])))
            value = "_" + value;
        return value;
    }

    /// <summary>
    /// The depth is padded to two digits. A depth of 5 gives "05_MM".
    /// </summary>
    private static string Layer(int depth) =>
        depth.ToString("00", CultureInfo.InvariantCulture) + "_MM";

    private static string CreateDrawing(
        StoredBoard board,
        int boardIndex,
        IReadOnlyDictionary<(int Board, int Object), ClosedPolyline>? boardProfiles,
        IReadOnlySet<(int Board, int Object)>? edgeRecesses = null,
        bool forEditing = false)
    {
        AppDistribution.RequireManufacturing();
        // double.IsFinite rejects NaN and infinities, which pass the <= 0 comparisons unnoticed.
        if (!double.IsFinite(board.Length) || !double.IsFinite(board.Width)
            || board.Length <= 0 || board.Width <= 0 || board.Height <= 0)
            throw new InvalidDataException($"Board „{board.Name}“ hat ungültige Abmessungen.");

        // The board edge sits at full board thickness: 19 mm gives "19_MM_UR".
        string outline_layer = Layer(board.Height) + "_UR";
        List<(string Layer, List<ContourVertex> Contour)> shapes = [];
        List<(string Layer, List<ContourVertex>[] Contours)> hatches = [];
        List<(string Layer, Point Start, Point End)> lines =
            [];
        for (int index = 0; index < board.Objects.Count; index++)
        {
            StoredPlacement placement = board.Objects[index];
            ClosedPolyline? profile = boardProfiles?.GetValueOrDefault((boardIndex, index));
            // "is true" treats a missing set the same as a missing entry.
            bool has_edge_recess = edgeRecesses?.Contains((boardIndex, index)) is true;
            StoredObject stored = placement.Object;
            if (stored.Polygons.Count == 0) throw new InvalidDataException($"„{stored.Name}“ enthält keine Konturen.");
            if (!double.IsFinite(placement.X) || !double.IsFinite(placement.Y) || !double.IsFinite(placement.Rotation) ||
                !double.IsFinite(placement.Width) || !double.IsFinite(placement.Height) || placement.Width <= 0.0 || placement.Height <= 0.0)
                throw new InvalidDataException($"„{stored.Name}“ hat eine ungültige Platzierung.");
            GeometryGroup group = new();
            List<(string Layer, ClosedPolyline Polygon, bool Interior, bool Island)> geometry = [];
            int material_depth = stored.Polygons
                .Where(polygon => !polygon.IsInterior)
                .Select(polygon => polygon.DepthMm).DefaultIfEmpty(0)
                .Max();
            foreach (StoredPolygon polygon in stored.Polygons)
            {
                ClosedPolyline contour = new(polygon.Vertices.Select(v =>
                    new ContourVertex(new Point(v.X, v.Y), v.Bulge)));
                group.Children.Add(contour.Geometry());
                // Islands inherit the deepest outer depth instead of their own DepthMm. With no
                // outer contour, that depth is 0, and the polygon is then rejected as having an
                // open depth.
                int depth = polygon.IsIsland ? material_depth : polygon.DepthMm;
                // Same selection as in DepthProblems: outer contours, islands, and interiors that
                // go deeper than the material depth.
                if (!polygon.IsInterior || polygon.IsIsland || depth > material_depth)
                {
                    if (depth == 0)
                        throw new InvalidDataException($"Bitte die offene Frästiefe von „{stored.Name}“ auf „{board.Name}“ im Layout festlegen.");
                    int maximum_depth = ObjectPolygon.MaximumDepth(board.Height);
                    if (polygon.IsThroughCut)
                    {
                        if (polygon.IsInterior || stored.Polygons.Count != 1)
                            throw new InvalidDataException($"„{stored.Name}“ braucht für einen Durchbruch eine einzelne geschlossene Außenkontur.");
                    }
                    // In editing mode a depth of 0 is accepted, while manufacturing export needs
                    // at least 1 mm.
                    if (!polygon.IsThroughCut && (depth < (forEditing ? 0 : 1) || depth > maximum_depth))
                        throw new InvalidDataException($"„{stored.Name}“ auf „{board.Name}“ hat {depth} mm Frästiefe. Bei {board.Height} mm Boarddicke sind höchstens {maximum_depth} mm zulässig.");
                    if (!contour.Validate(out string? problem))
                        throw new InvalidDataException($"„{stored.Name}“: {problem}");
                    string layer_name = polygon.IsThroughCut
                        ? Layer(board.Height) + "_DB"
                        : Layer(depth);
                    // The "_E" suffix is added for edge recesses on outer contours or islands, for
                    // 5 mm depth steps, for finger recesses, and for islands inside an object
                    // whose outer contour uses a 5 mm step.
                    if (has_edge_recess && (!polygon.IsInterior || polygon.IsIsland)
                        || polygon.DepthStepMm == 5
                        || stored.Figure?.Kind == ParametricFigureKind.FingerRecess
                        || polygon.IsIsland && stored.Polygons.Any(candidate =>
                            !candidate.IsInterior && candidate.DepthStepMm == 5))
                        layer_name += "_E";
                    // A polygon that names a line layer keeps that layer and overrides the
                    // depth-derived name.
                    if (DxfLayerRules.IsLineLayer(polygon.DxfLayer))
                        layer_name = polygon.DxfLayer!;
                    geometry.Add((layer_name, contour, polygon.IsInterior, polygon.IsIsland));
                }
            }
            Rect bounds = group.Bounds;
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
                throw new InvalidDataException($"„{stored.Name}“ hat keine flächige Kontur.");
            double scale_x = placement.Width / bounds.Width, scale_y = placement.Height / bounds.Height;
            // Arcs are stored as bulges, which cannot stay circular under unequal X and Y scaling,
            // so uneven scaling is rejected only when a drawn contour carries a bulge. The
            // tolerance is relative: at scale 2.0, the two factors may differ by up to 0.000002.
            // Outer contours are ignored when a board profile replaces them.
            if (Math.Abs(scale_x - scale_y) > Math.Max(scale_x, scale_y) * 0.000001
                && geometry.Any(p => profile is null || p.Interior
                    ? p.Polygon.Vertices.Any(vertex => vertex.Bulge != 0)
                    : false))
                throw new InvalidDataException($"„{stored.Name}“ ist ungleichmäßig skaliert. Kreisbögen können so nicht maßtreu exportiert werden.");
            double radians = placement.Rotation * Math.PI / 180.0;
            double cos = Math.Cos(radians), sin = Math.Sin(radians);

            // Height lines are part of the saved object definition and must
            // exactly follow the same placement and edit transform as its
            // drawn contours.
            foreach (StoredPolygon polygon in stored.Polygons.Where(polygon => polygon.DepthMm > 1))
            foreach (StoredBoardLine line in polygon.MachiningLines ?? [])
            {
                // Only straight machining lines longer than 0.001 mm with finite coordinates are
                // exported.
                if (line is null
                    || line.IsSpline
                    || !new[] { line.X1, line.Y1, line.X2, line.Y2 }.All(double.IsFinite)
                    || (line.End - line.Start).Length <= 0.001)
                    throw new InvalidDataException($"„{stored.Name}“ enthält eine ungültige Spanbrechlinie.");
                // Chip-breaker lines go one millimetre above the pocket floor, so only polygons
                // deeper than 1 mm yield lines.
                lines.Add((SpanbreakerRules.Layer(
                        polygon.DepthMm - 1,
                        stored.Figure?.Kind == ParametricFigureKind.FingerRecess
                        || polygon.DepthStepMm == 5),
                    TransformPoint(line.Start), TransformPoint(line.End)));
            }

            Point TransformPoint(Point point)
            {
                // Coordinates are normalised to the bounding box, scaled to the placed size and
                // centred on zero, so the rotation turns about the placement centre. A point at
                // the box centre maps to (X + Width/2, board.Width − (Y + Height/2)).
                double local_x = (point.X - bounds.X) * scale_x - placement.Width / 2.0;
                double local_y = (point.Y - bounds.Y) * scale_y - placement.Height / 2.0;
                // WPF's Y axis points down, while board Y is measured from the
                // back. Mirror only for DXF so board width remains conserved.
                return new(placement.X + placement.Width / 2.0 + cos * local_x - sin * local_y,
                    board.Width - (placement.Y + placement.Height / 2.0 + sin * local_x + cos * local_y));
            }

            ContourVertex TransformVertex(ContourVertex vertex)
            {
                double local_x = (vertex.Position.X - bounds.X) * scale_x - placement.Width / 2;
                double local_y = (vertex.Position.Y - bounds.Y) * scale_y - placement.Height / 2;
                double x = placement.X + placement.Width / 2 + cos * local_x - sin * local_y;
                double y = placement.Y + placement.Height / 2 + sin * local_x + cos * local_y;
                // The Y mirror reverses the turning direction, so the bulge sign is flipped to
                // keep each arc on the same side of its chord.
                return new(new Point(x, board.Width - y), -vertex.Bulge);
            }

            // Without a profile, the first outer contour is the reference for island winding.
            ClosedPolyline? cut = profile ?? geometry.FirstOrDefault(polygon => !polygon.Interior).Polygon;
            foreach ((string layer_name, ClosedPolyline contour, bool interior, bool island) in geometry)
            {
                if (profile is null || interior)
                {
                    List<ContourVertex> drawn = [.. contour.Vertices.Select(TransformVertex)];
                    // When an island winds opposite to the outer cut, it is reversed so that both
                    // share one winding direction.
                    if (island && cut is not null
                        && ClosedPolyline.Winding(contour.Vertices) == -ClosedPolyline.Winding(cut.Vertices))
                        drawn = ClosedPolyline.ReverseWinding(drawn);
                    shapes.Add((layer_name, drawn));
                }
            }

            StoredPolygon? outer_cut = stored.Polygons.FirstOrDefault(polygon => !polygon.IsInterior);
            // Only cut-part pockets deeper than 1 mm get the widened edge, and not through-cuts, 5
            // mm steps or finger recesses. This edge goes on the layer one millimetre shallower
            // than the pocket.
            if (outer_cut is { IsCutPart: true, IsThroughCut: false, DepthMm: > 1, DepthStepMm: not 5 }
                && stored.Figure?.Kind != ParametricFigureKind.FingerRecess)
            {
                // The layout preview draws this finger with thinning
                // compensation. DXF must export the same final edge,
                // otherwise the file differs from what was verified.
                var matrix_before_transform = new System.Windows.Media.Matrix(
                    scale_x, 0, 0, scale_y,
                    -bounds.X * scale_x, -bounds.Y * scale_y);
                System.Windows.Media.Geometry drawn_edge = BoardRecessProfile.Transform(
                    new ClosedPolyline([.. outer_cut.Vertices.Select(vertex =>
                        new ContourVertex(new Point(vertex.X, vertex.Y),
                            vertex.Bulge))]).Geometry(),
                    matrix_before_transform);
                ClosedPolyline? widened = ThinCutSpline.Create(drawn_edge,
                    outer_cut.MeasuredCutWidthMm);
                // When no widened contour is produced, nothing extra is exported for this object.
                if (widened is not null)
                {
                    System.Windows.Media.Matrix pose = System.Windows.Media.Matrix.Identity;
                    // Rotation about the local centre must come before the translation. Reversing
                    // the order would rotate around the board origin.
                    pose.RotateAt(placement.Rotation, placement.Width / 2, placement.Height / 2);
                    pose.Translate(placement.X, placement.Y);
                    shapes.Add((Layer(outer_cut.DepthMm - 1), [.. widened.Vertices
                        .Select(vertex =>
                        {
                            Point transformed = pose.Transform(vertex.Position);
                            return new ContourVertex(
                                new Point(transformed.X,
                                    board.Width - transformed.Y),
                                -vertex.Bulge);
                        })]));
                }
            }

            if (profile is not null)
            {
                // A round/cut board edge is the actual final machining
                // boundary: do not preserve the object's rectangular outer
                // opening or the block-to-board DXF would contain a second,
                // unconnected cut in nearly the same place.
                string? profile_layer = geometry.FirstOrDefault(p => !p.Interior).Layer;
                // The profile takes the layer of the object's first outer contour. If there is
                // none, no profile is written.
                if (profile_layer is not null)
                {
                    shapes.Add((profile_layer, [.. profile.Vertices
                        .Select(vertex => new ContourVertex(new Point(vertex.Position.X, board.Width - vertex.Position.Y), -vertex.Bulge))]));
                }
            }
        }

        foreach (StoredBoardLabel label in board.Labels ?? [])
        {
            if (label.Kind == BoardLabelKind.Auxiliary) continue;
            // Same depth range as in DepthProblems, but here it aborts the export.
            if (label.Kind == BoardLabelKind.Milling
                && (label.DepthMm < 1 || label.DepthMm > Math.Min(6, ObjectPolygon.MaximumDepth(board.Height))))
                throw new InvalidDataException($"Die Fräsbeschriftung „{label.Text}“ benötigt eine Tiefe zwischen 1 und 6 mm.");
            string layer = label.Kind == BoardLabelKind.Milling ? Layer(label.DepthMm) : "Laser_TEXT";
            Geometry geometry = BoardLabelGeometry.Create(label);
            if (!BoardLabelGeometry.Fits(label, geometry, board.Length, board.Width))
                throw new InvalidDataException($"Die Beschriftung „{label.Text}“ liegt außerhalb von „{board.Name}“.");
            List<ContourVertex>[] outlines = [.. BoardLabelGeometry.ReadOutlines(geometry)];
            if (outlines.Length == 0)
                throw new InvalidDataException($"„{label.Text}“ ergibt keine exportierbaren Schriftkonturen.");
            // Label outlines use board coordinates directly and are written with zero bulge, as
            // straight segments.
            List<ContourVertex>[] drawn = outlines
                .Select(glyph => glyph
                    .Select(vertex => new ContourVertex(
                        new Point(label.X + vertex.Position.X,
                            board.Width - label.Y - vertex.Position.Y),
                        0))
                    .ToList())
                .ToArray();
            foreach (List<ContourVertex> contour in drawn) shapes.Add((layer, contour));
            // Filled labels get a hatch in addition to their outlines, built from the same
            // contours.
            if (label.Filled) hatches.Add((layer, drawn));
        }

        IReadOnlyList<ClosedPolyline> board_contours = ProjectStorage.RestoreBoardContours(board);
        // Without stored contours, the default rectangle comes from the board size and corners.
        if (board_contours.Count == 0)
            board_contours = [BoardGeometryEdit.DefaultBoardOutline(
                new Rect(0, 0, board.Length, board.Width), board.Corners)];
        if (!forEditing)
            shapes.AddRange(board_contours.Select((contour, index) => (
                index == 0 ? outline_layer : Layer(board.Height) + "_DB",
                contour.Vertices.Select(vertex => new ContourVertex(
                    new Point(vertex.Position.X, board.Width - vertex.Position.Y), -vertex.Bulge)).ToList())));
        // Chip-breaker lines are generated only after every shape is collected, and they receive
        // the existing lines so they can account for them.
        if (!forEditing)
            lines.AddRange(SpanbreakerRules.Create(
                shapes, board.Height, lines));

        StringBuilder output = new();
        // Handles 1 to 6 are fixed table and block-record handles, so generated handles start
        // above them at 0x100.
        int next_handle = 0x100;

        void Pair(int code, object value)
        {
            output.Append(code.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            // G17 writes a double with full round-trip precision. Zero, including negative zero,
            // is written as "0".
            output.Append(value is double number
                ? number == 0 ? "0" : number.ToString("G17", CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture)).Append("\r\n");
        }

        string Handle()
        {
            int handle = next_handle;
            next_handle++;
            return handle.ToString("X", CultureInfo.InvariantCulture);
        }

        Pair(0, "SECTION"); Pair(2, "HEADER");
        // AC1015 is the DXF 2000 format. $INSUNITS 4 means millimetres, and $MEASUREMENT 1 means
        // metric.
        Pair(9, "$ACADVER"); Pair(1, "AC1015");
        Pair(9, "$INSUNITS"); Pair(70, 4);
        Pair(9, "$MEASUREMENT"); Pair(70, 1);
        Pair(9, "$EXTMIN"); Pair(10, 0.0); Pair(20, 0.0); Pair(30, 0.0);
        Pair(9, "$EXTMAX"); Pair(10, board.Length); Pair(20, board.Width); Pair(30, 0.0);
        Pair(0, "ENDSEC");
        Pair(0, "SECTION"); Pair(2, "TABLES");
        Pair(0, "TABLE"); Pair(2, "LTYPE"); Pair(5, "1");
        Pair(100, "AcDbSymbolTable"); Pair(70, 1);
        Pair(0, "LTYPE"); Pair(5, "2"); Pair(330, "1");
        Pair(100, "AcDbSymbolTableRecord"); Pair(100, "AcDbLinetypeTableRecord");
        Pair(2, "CONTINUOUS"); Pair(70, 0); Pair(3, "Solid line");
        Pair(72, 65); Pair(73, 0); Pair(40, 0.0);
        Pair(0, "ENDTAB");
        // Layer "0" is always declared because the block entities reference it. The count written
        // in group 70 must match the distinct layers that follow.
        string[] used_layers = ["0", .. shapes.Select(shape => shape.Layer),
            .. lines.Select(line => line.Layer)];
        Pair(0, "TABLE"); Pair(2, "LAYER"); Pair(5, "3");
        Pair(100, "AcDbSymbolTable"); Pair(70, used_layers.Distinct().Count());
        foreach (string layer in used_layers.Distinct())
        {
            Pair(0, "LAYER"); Pair(5, Handle()); Pair(330, "3");
            Pair(100, "AcDbSymbolTableRecord"); Pair(100, "AcDbLayerTableRecord");
            Pair(2, layer); Pair(70, 0); Pair(62, 7); Pair(6, "CONTINUOUS");
        }
        Pair(0, "ENDTAB");
        Pair(0, "TABLE"); Pair(2, "BLOCK_RECORD"); Pair(5, "4");
        Pair(100, "AcDbSymbolTable"); Pair(70, 2);
        foreach ((string handle, string name) in new[] { ("5", "*Model_Space"), ("6", "*Paper_Space") })
        {
            Pair(0, "BLOCK_RECORD"); Pair(5, handle); Pair(330, "4");
            Pair(100, "AcDbSymbolTableRecord"); Pair(100, "AcDbBlockTableRecord"); Pair(2, name);
        }
        Pair(0, "ENDTAB"); Pair(0, "ENDSEC");
        Pair(0, "SECTION"); Pair(2, "BLOCKS");
        foreach ((string handle, string name) in new[] { ("5", "*Model_Space"), ("6", "*Paper_Space") })
        {
            Pair(0, "BLOCK"); Pair(5, Handle()); Pair(330, handle);
            Pair(100, "AcDbEntity"); Pair(8, "0"); Pair(100, "AcDbBlockBegin");
            Pair(2, name); Pair(70, 0); Pair(10, 0.0); Pair(20, 0.0); Pair(30, 0.0);
            Pair(3, name); Pair(1, "");
            Pair(0, "ENDBLK"); Pair(5, Handle()); Pair(330, handle);
            Pair(100, "AcDbEntity"); Pair(8, "0"); Pair(100, "AcDbBlockEnd");
        }
        Pair(0, "ENDSEC");
        Pair(0, "SECTION"); Pair(2, "ENTITIES");
        foreach ((string layer, Point start, Point end) in lines)
        {
            Pair(0, "LINE"); Pair(5, Handle()); Pair(330, "5");
            Pair(100, "AcDbEntity"); Pair(8, layer); Pair(100, "AcDbLine");
            Pair(10, start.X); Pair(20, start.Y); Pair(30, 0.0);
            Pair(11, end.X); Pair(21, end.Y); Pair(31, 0.0);
        }
        foreach ((string layer, List<ContourVertex> vertices) in shapes)
        {
            Pair(0, "LWPOLYLINE"); Pair(5, Handle()); Pair(330, "5");
            Pair(100, "AcDbEntity"); Pair(8, layer); Pair(100, "AcDbPolyline");
            // Flag 1 marks the polyline as closed, so the last vertex connects back to the first.
            Pair(90, vertices.Count); Pair(70, 1);
            foreach (ContourVertex vertex in vertices)
            {
                Pair(10, vertex.Position.X); Pair(20, vertex.Position.Y);
                // Group 42 carries the bulge of the segment that starts at this vertex. A value of
                // 0 means a straight segment.
                Pair(42, vertex.Bulge);
            }
        }
        foreach ((string layer, List<ContourVertex>[] contours) in hatches)
        {
            Pair(0, "HATCH"); Pair(5, Handle()); Pair(330, "5");
            Pair(100, "AcDbEntity"); Pair(8, layer); Pair(100, "AcDbHatch");
            Pair(10, 0.0); Pair(20, 0.0); Pair(30, 0.0);
            Pair(210, 0.0); Pair(220, 0.0); Pair(230, 1.0);
            // A solid fill uses one boundary path per glyph contour, and group 91 must equal the
            // number of paths.
            Pair(2, "SOLID"); Pair(70, 1); Pair(71, 0); Pair(91, contours.Length);
            foreach (List<ContourVertex> contour in contours)
            {
                // Each path is a closed polyline boundary without bulges (72 = 0), matching the
                // zero-bulge label outlines.
                Pair(92, 2); Pair(72, 0); Pair(73, 1); Pair(93, contour.Count);
                foreach (ContourVertex vertex in contour)
                {
                    Pair(10, vertex.Position.X); Pair(20, vertex.Position.Y);
                }
                Pair(97, 0);
            }
            Pair(75, 0); Pair(76, 1); Pair(98, 0);
        }
        Pair(0, "ENDSEC"); Pair(0, "EOF");
        return output.ToString();
    }
}
