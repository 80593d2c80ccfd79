using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Computes depth/size label placements for every recess outline on a board, reusing the last
/// preview result while the board's inputs are unchanged.
/// </summary>
internal static class BoardDepthLabelPlacement
{
    /// <summary>
    /// Weak keys let a board's cached layout be collected with the board; a board never keeps
    /// itself alive through this table.
    /// </summary>
    private static readonly ConditionalWeakTable<BoardViewModel, CachedLayout> Layouts = new();

    internal static IReadOnlyList<BoardDepthLabel> Create(
        BoardViewModel board,
        bool forExport = false)
    {
        // Export always uses the detailed circular badges; the preview only does so once measure
        // badges have been generated.
        var detailed = forExport || board.MeasureBadgesGenerated;
        // The snapshot compared against the cache. Export skips it and never reads or writes the
        // cache.
        var inputs = forExport
            ? Array.Empty<LabelInput>()
            : board.Objekte
            .Select(
                item => new LabelInput(
                    item,
                    item.EffectiveDisplayGeometry,
                    item.BasePolygonOutlines,
                    item.DisplayX,
                    item.DisplayY,
                    item.BreiteMm,
                    item.HoeheMm,
                    item.AutomaticRecessDepth,
                    string.Join(
                        ";",
                        item.Polygone.Select(
                            polygon => polygon.LabelFontMaximumPt.ToString(
                                "R",
                                System.Globalization.CultureInfo.InvariantCulture)))))
            .ToArray();
        // Only preview calls get a cache entry; an export result must not overwrite the preview
        // layout.
        var cached = forExport ? null : Layouts.GetOrCreateValue(board);
        // The cached labels are reused only when the mode, scale, preview size and every
        // per-object input match the previous call.
        if (cached?.Labels is { } result &&
            cached.Detailed == detailed &&
            cached.Units == board.VorschauSkalierung &&
            cached.Width == board.VorschauBreite &&
            cached.Height == board.VorschauHoehe &&
            cached.Inputs.AsSpan().SequenceEqual(inputs))
        {
            return result;
        }

        var labels = new List<BoardDepthLabel>();
        var badges = new List<MeasureBadgePlacement.ReservedBadge>();
        var layoutContext = new MeasureBadgePlacement.LayoutContext();
        var units = board.VorschauSkalierung;
        // Converts typographic points to preview units: 72 pt equals 25.4 mm, so 36 pt at 2 units
        // per mm is 36 × 25.4 / 72 × 2 = 25.4 units.
        static double Points(double points, double units)
        {
            return points * 25.4 / 72.0 * units;
        }

        // Board-space outlines of possible obstacles, so a label can avoid neighbouring recesses.
        // In plain mode only finger recesses count.
        var fingerGeometries = board.Objekte
            .Where(item => detailed || item.IsFingerRecess)
            .ToDictionary(
                item => item,
                item => (Geometry)new GeometryGroup
                {
                    // Each outline is moved by the object's display offset, because placement
                    // works in board coordinates.
                    Children = [item.EffectiveDisplayGeometry],
                    Transform = new TranslateTransform(item.DisplayX, item.DisplayY)
                });

        foreach (var item in board.Objekte)
        {
            foreach (var linePolygon in item.PolygonOutlines)
            {
                var depth = linePolygon.DepthText;
                var polygon = item.Polygone.ElementAtOrDefault(
                    linePolygon.PolygonIndex);

                // Polygons on line layers carry no label.
                if (DxfLayerRules.IsLineLayer(polygon?.DxfLayer))
                {
                    continue;
                }

                var outline = linePolygon.Outline;
                // An empty outline, or one with no depth text and no contour allowance (within
                // half a micrometre), has nothing to show.
                if (outline.Bounds.IsEmpty ||
                    depth.Length == 0 &&
                    Math.Abs(polygon?.ContourAllowanceMm ?? 0.0) < 0.0005)
                {
                    continue;
                }

                // Only the outer contour of a non-finger object can get an automatic diameter;
                // holes and finger recesses get zero.
                var autoDiameter = linePolygon.IsInterior
                    || item.IsFingerRecess
                    ? 0.0
                    : item.CircleDiameterMm();
                // A diameter detected on the first outer polygon takes precedence over the
                // computed one in the label text.
                var detected = autoDiameter > 0.0
                    ? item.Polygone.FirstOrDefault(
                        polygon => !polygon.IsInterior)
                        ?.DetectedDiameterMm
                    : null;
                // A circle shows "⌀" plus its diameter, a hole shows nothing, and any other outer
                // contour shows its rectangle size when one can be found.
                var dimensions = autoDiameter > 0.0
                    ? $"⌀{detected ?? autoDiameter:0.0}"
                    : linePolygon.IsInterior
                    ? ""
                    : RectangleDimensions(item, units);
                if (polygon is not null)
                {
                    var allowance = polygon.ContourAllowanceMm;
                    // A nonzero allowance is appended to the size text; when no size text exists
                    // yet, the object's width × height is used as the base.
                    if (Math.Abs(allowance) >= 0.0005)
                    {
                        dimensions = string.Concat(
                            dimensions.Length > 0
                                ? dimensions
                                : $"{item.BreiteMm:0.0} × {item.HoeheMm:0.0}",
                            ManualContourAllowance.Annotation(allowance));
                    }
                }

                // The per-polygon font ceiling is limited to 10–36 pt, with 36 pt when there is no
                // polygon.
                var maximumPoints = Math.Clamp(
                    polygon?.LabelFontMaximumPt ?? 36.0,
                    10.0,
                    36.0);
                var ink = DepthLabelBadge.MeasureInk(depth, dimensions);
                // Badge width in preview units for a font size in points, used by the search to
                // test candidate sizes.
                double Ink(double points)
                    => DepthLabelBadge.SizeForInk(
                        ink,
                        Points(points, units),
                        units,
                        true).Width;
                var group = new GeometryGroup
                {
                    Children = [linePolygon.Outline],
                    Transform = new TranslateTransform(
                        item.DisplayX,
                        item.DisplayY)
                };
                // A valid manual anchor replaces the automatic search. In this mode it is honoured
                // only for detailed labels.
                if (detailed)
                {
                    var manualAnchor = polygon?.LabelAnchor;
                    if (manualAnchor is not null &&
                        ManualLabelPlacement.IsValid(manualAnchor))
                    {
                        var anchorCenter = ManualLabelPlacement.Resolve(
                            manualAnchor,
                            polygon!.Contour.Geometry().Bounds);
                        var transform = BoardGeometryEdit.PolygonTransform(
                            item,
                            units);
                        var transformedCenter = transform.Transform(anchorCenter);
                        // The anchor is resolved within the contour's own bounds, moved by the
                        // polygon transform, then scaled to preview units.
                        var manualCenter = (Point)(
                            (Vector)transformedCenter * units);
                        var manualFontSize = Points(
                            detailed
                                ? Math.Clamp(
                                    polygon!.LabelFontSizePt,
                                    10.0,
                                    maximumPoints)
                                : Math.Min(maximumPoints, 18.0),
                            units);
                        var manualSize = detailed
                            ? DepthLabelBadge.SizeForInk(
                                ink,
                                manualFontSize,
                                units,
                                true)
                            : new Size(
                                ink.Width * manualFontSize / 64.0,
                                ink.Height * manualFontSize / 64.0);
                        labels.Add(new BoardDepthLabel(
                            depth,
                            new Rect(
                                manualCenter.X - manualSize.Width / 2.0,
                                manualCenter.Y - manualSize.Height / 2.0,
                                manualSize.Width,
                                manualSize.Height))
                        {
                            Item = item,
                            PolygonIndex = linePolygon.PolygonIndex,
                            Dimensions = dimensions,
                            FontSize = manualFontSize,
                            UnitsPerMillimeter = units,
                            IsCircular = detailed,
                            IsPlainText = !detailed,
                            IsAutomaticDiameter = detected.HasValue,
                            LeaderOffset = detailed
                                ? ManualLeader(group, manualCenter, layoutContext)
                                : null
                        });
                        // The manual badge is reserved so that automatic badges placed later avoid
                        // it.
                        if (detailed)
                        {
                            badges.Add(
                                new MeasureBadgePlacement.ReservedBadge(
                                    manualCenter,
                                    manualSize.Width / 2.0));
                        }

                        continue;
                    }
                }

                // Plain mode shows unboxed text at no more than 18 pt, and a polygon gets no label
                // when no position is found.
                if (!detailed)
                {
                    // Keep the text inside this hole (or hole-in-hole) shape.
                    var fallbackSize = Points(
                        Math.Min(maximumPoints, 18.0),
                        units);
                    var placed = MeasureBadgePlacement.FindPlainText(
                        group,
                        ink,
                        fallbackSize,
                        fingerGeometries.Where(
                                pair => !ReferenceEquals(pair.Key, item))
                            .Select(pair => pair.Value),
                        units,
                        layoutContext);
                    if (placed is { } plain)
                    {
                        // Plain text dimensions scale the ink measurement linearly, taking 64 as
                        // the font size the ink was measured at.
                        var plainBadgeSize = new Size(
                            ink.Width * plain.FontSize / 64.0,
                            ink.Height * plain.FontSize / 64.0);
                        labels.Add(new BoardDepthLabel(
                            depth,
                            new Rect(
                                plain.Center.X - plainBadgeSize.Width / 2.0,
                                plain.Center.Y - plainBadgeSize.Height / 2.0,
                                plainBadgeSize.Width,
                                plainBadgeSize.Height))
                        {
                            Item = item,
                            PolygonIndex = linePolygon.PolygonIndex,
                            Dimensions = dimensions,
                            FontSize = plain.FontSize,
                            UnitsPerMillimeter = units,
                            IsPlainText = true
                        });
                    }

                    continue;
                }

                // Searches for a free badge position up to the font ceiling, avoiding other
                // objects' outlines, badges already reserved and the board's preview bounds.
                var placement = MeasureBadgePlacement.Find(
                    group,
                    fingerGeometries.Where(pair => !ReferenceEquals(pair.Key, item))
                        .Select(pair => pair.Value),
                    units,
                    Ink,
                    null,
                    maximumPoints,
                    !linePolygon.IsInterior,
                    new Rect(0, 0, board.VorschauBreite, board.VorschauHoehe),
                    badges,
                    layoutContext);
                // When no position fits, this polygon is left without a label.
                if (placement is null)
                {
                    continue;
                }

                // The object records the font size that was placed for this polygon.
                item.RememberPlacedLabelFont(
                    linePolygon.PolygonIndex,
                    placement.FontPoints);
                var fontSize = Points(placement.FontPoints, units);
                // Circular badges are square, so width and height both take the ink width.
                var size = new Size(
                    Ink(placement.FontPoints),
                    Ink(placement.FontPoints));
                var center = placement.Center;
                badges.Add(
                    new MeasureBadgePlacement.ReservedBadge(
                        center,
                        size.Width / 2.0));
                labels.Add(new BoardDepthLabel(
                    depth,
                    new Rect(
                        center.X - size.Width / 2.0,
                        center.Y - size.Height / 2.0,
                        size.Width,
                        size.Height))
                {
                    Item = item,
                    PolygonIndex = linePolygon.PolygonIndex,
                    Dimensions = dimensions,
                    FontSize = fontSize,
                    UnitsPerMillimeter = units,
                    IsCircular = true,
                    IsAutomaticDiameter = detected.HasValue,
                    LeaderOffset = placement.LeaderOffset
                });
            }
        }

        // The cache is written after the full layout is built, so a partial result is never
        // stored.
        if (cached is not null)
        {
            cached.Inputs = inputs;
            cached.Units = units;
            cached.Width = board.VorschauBreite;
            cached.Height = board.VorschauHoehe;
            cached.Detailed = detailed;
            cached.Labels = labels;
        }

        return labels;
    }

    // Where the center sits outside the shape, the offset to the nearest
    // point of the outline; inside it, no indicator is drawn at all.
    private static Vector? ManualLeader(
        Geometry outline,
        Point center,
        MeasureBadgePlacement.LayoutContext context)
    {
        if (outline.FillContains(center))
        {
            return null;
        }

        Point? nearest = null;
        var nearestDistance = double.PositiveInfinity;
        // Finds the nearest point on any edge by projecting the centre onto each segment and
        // clamping t to 0–1. Zero-length edges are skipped.
        foreach (var (start, end) in context.Get(outline).Edges)
        {
            var direction = end - start;
            if (direction.LengthSquared <= 0)
            {
                continue;
            }

            var t = Math.Clamp(
                Vector.Multiply(center - start, direction) / direction.LengthSquared,
                0.0,
                1.0);
            var point = start + direction * t;
            var distance = (point - center).LengthSquared;
            if (distance < nearestDistance)
            {
                nearest = point;
                nearestDistance = distance;
            }
        }

        // Returns null when the outline has no usable edges.
        return nearest is { } value ? value - center : null;
    }

    /// <summary>
    /// Returns "width × height" for parametric rectangles and for rectangular free contours.
    /// Returns an empty string for finger recesses and any other shape.
    /// </summary>
    private static string RectangleDimensions(
        ObjectViewModel item,
        double scale)
    {
        if (item.IsFingerRecess)
        {
            return "";
        }

        if (item.Figure?.Kind == ParametricFigureKind.Rectangle)
        {
            return $"{item.BreiteMm:0.0} × {item.HoeheMm:0.0}";
        }

        if (item.Figure is null)
        {
            var rectangle = item.Polygone
                .FirstOrDefault(polygon => !polygon.IsInterior);
            if (rectangle is not null &&
            BoardEdgeRecessProfile.IsRectangle(rectangle.Contour))
            {
                var vertices = rectangle.Contour.Vertices;
                // When the first vertex carries a bulge, its edge is an arc, so the side
                // measurement starts at the next vertex.
                var first = vertices[0].Bulge == 0.0 ? 0 : 1;
                var polygonMatrix = BoardGeometryEdit.PolygonTransform(
                    item,
                    scale);
                var edge = polygonMatrix.Transform(
                    vertices[first + 1].Position -
                    vertices[first].Position);
                // Rotating by the negative angle of that side makes the rectangle axis-aligned, so
                // its bounds give the true side lengths and not a rotated bounding box.
                var alignment = ((Transform)new RotateTransform(
                    -Vector.AngleBetween(new Vector(1.0, 0.0), edge)))
                    .Value;
                polygonMatrix.Append(alignment);
                var bounds = BoardRecessProfile
                    .Transform(rectangle.Contour.Geometry(), polygonMatrix)
                    .Bounds;
                return $"{bounds.Width:0.0} × {bounds.Height:0.0}";
            }
        }

        return "";
    }

    private sealed class CachedLayout
    {
        internal LabelInput[] Inputs = [];
        internal double Units;
        internal double Width;
        internal double Height;
        internal bool Detailed;
        internal IReadOnlyList<BoardDepthLabel>? Labels;
    }

    /// <summary>
    /// Value equality makes each record in the cache comparison check the object reference, its
    /// geometry references, position, size, automatic depth and font limits together.
    /// </summary>
    private sealed record LabelInput(
        ObjectViewModel Item,
        Geometry Outline,
        IReadOnlyList<BoardPolygonViewModel> Polygons,
        double X,
        double Y,
        double Width,
        double Height,
        int? AutomaticDepth,
        string FontLimits);
}
