using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Png holds the encoded image; Width and Height are its pixel size.
/// </summary>
internal sealed record ApprovalBoardImage(byte[] Png, int Width, int Height)
{
    /// <summary>
    /// A frozen drawing plus target size, so rendering to PNG can happen apart from capture.
    /// </summary>
    internal sealed record Snapshot(DrawingGroup Drawing, int Width, int Height)
    {
        internal ApprovalBoardImage Render()
        {
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawDrawing(Drawing);
            }

            // 96 DPI makes one device-independent unit one pixel, so Width and Height are the
            // pixel size.
            var bitmap = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return new ApprovalBoardImage(stream.ToArray(), Width, Height);
        }
    }

    internal static Snapshot CaptureDrawing(
        BoardViewModel board,
        bool usePreparedLabels = false,
        BoardClearanceCheck.Result? clearance = null)
    {
        var width = board.VorschauBreite;
        var height = board.VorschauHoehe;
        // Prepared labels are reused only when they were generated; otherwise fresh placements are
        // computed.
        var badges = usePreparedLabels && board.MeasureBadgesGenerated
            ? board.DepthLabels
            : BoardDepthLabelPlacement.Create(board, true);
        // Badges, dimensions and conflict markers may extend past the board, so the image bounds
        // grow to include them.
        var bounds = new Rect(0, 0, width, height);
        foreach (var badge in badges)
        {
            bounds.Union(badge.Bounds);
        }

        var dimensions = board.Dimensions
            .Select(dimension =>
                BoardDimensionDrawing.Create(
                    BoardDimensionDrawing.AlignCircleDimension(board, dimension),
                    point => (Point)((Vector)point * board.VorschauSkalierung),
                    board.VorschauSkalierung,
                    new Size(width, height),
                    1,
                    board.Farbe,
                    true))
            .ToArray();
        foreach (var dimension in dimensions)
        {
            bounds.Union(dimension.Bounds);
        }

        var clearanceBounds = clearance?.Locations ?? Array.Empty<Geometry>();
        foreach (var location in clearanceBounds)
        {
            bounds.Union(ConflictLocationDrawing.Bounds(location, board.VorschauSkalierung));
        }

        // Fits the content in 1200 by 570 units keeping aspect; for bounds 600 by 300 the scale is
        // 1.9, giving 1156 by 586 with the 8-unit margin each side.
        var scale = Math.Min(1200 / bounds.Width, 570 / bounds.Height);
        var size = new Size(Math.Ceiling(bounds.Width * scale) + 16, Math.Ceiling(bounds.Height * scale) + 16);
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
        context.DrawRectangle(Brushes.White, null, new Rect(size));
        // Shifts content so its bounding top-left lands at the 8-unit margin.
        context.PushTransform(new MatrixTransform(
            scale,
            0,
            0,
            scale,
            8 - bounds.Left * scale,
            8 - bounds.Top * scale));
        var clipGeometry = board.BoardPreviewClip;
        if (clipGeometry is not null)
        {
            context.PushClip(clipGeometry);
            // The clipped board area is filled black first so recesses are drawn over the board
            // colour.
            context.DrawGeometry(Brushes.Black, null, clipGeometry);
        }

        // Draw order: normal recesses, then through-cuts, then finger recesses, so later kinds
        // paint over earlier ones.
        foreach (var item in board.Objekte
            .OrderBy(item => item.IsFingerRecess ? 2 : item.IsThroughCut ? 1 : 0))
        {
            context.PushTransform(new TranslateTransform(item.DisplayX, item.DisplayY));
            // Brush precedence: through-cut white, then reduced contour, recess fill, shallow
            // photo depth grey (unless one colour for all objects), else the board's object brush.
            var objectBrush = item.IsThroughCut
                ? Brushes.White
                : item.IsContourReduced
                    ? ManualContourAllowance.ReducedFill
                    : item.UsesRecessFill
                    ? board.GriffmuldenFarbbuerste
                    : item.HasShallowPhotoDepth && !board.EinheitlicheObjektfarbe
                        ? Brushes.DarkGray
                        : board.ObjektFarbbuerste;
            context.DrawGeometry(objectBrush, null, item.EffectiveDisplayGeometry);
            foreach (var polygon in item.PolygonOutlines
                .Where(p => p.IsInterior || p.IsCutPart))
            {
                // Cut parts that are not interior, through-cut or island get a depth-based shade
                // of the object's brush; others keep their own fill.
                var brush = !polygon.IsInterior && item.IsContourReduced
                    ? ManualContourAllowance.ReducedFill
                    : polygon.IsCutPart && !polygon.IsInterior
                                && !polygon.IsThroughCut
                                && !polygon.IsIsland
                        ? ObjectDisplayColor.ForCutPart(objectBrush, polygon.DepthMm)
                        : polygon.Fill;
                context.DrawGeometry(brush, null, polygon.Outline);
            }
            if (item.HasContourAllowance)
            {
                context.DrawGeometry(
                    null,
                    new Pen(ManualContourAllowance.OutlineBrush, item.ContourAllowanceStrokeWidth)
                    {
                        LineJoin = PenLineJoin.Round,
                    },
                    item.EffectiveDisplayGeometry);
            }
            context.Pop();
        }

        foreach (var label in board.Labels)
        {
            context.PushTransform(new TranslateTransform(label.Left, label.Top));
            var pen = new Pen(label.Stroke, 0.15);
            if (label.StrokeDashes != null)
            {
                pen.DashStyle = new DashStyle(label.StrokeDashes, 0);
            }
            context.DrawGeometry(label.Fill, pen, label.DisplayOutline);
            context.Pop();
        }

        // The clip is popped here so badges, dimensions and conflicts may draw outside the board
        // outline.
        if (clipGeometry is not null)
        {
            context.Pop();
        }

        foreach (var badge in badges)
        {
            var badgeSize = DepthLabelBadge.SizeForInk(
                DepthLabelBadge.MeasureInk(badge.Text, badge.Dimensions),
                badge.FontSize,
                badge.UnitsPerMillimeter,
                badge.IsCircular);
            var center = badge.Bounds.TopLeft
                + new Vector(badge.Bounds.Width / 2, badge.Bounds.Height / 2);
            if (badge.LeaderOffset is { } offset)
            {
                context.DrawLine(
                    new Pen(Brushes.DarkRed, 0.3 * badge.UnitsPerMillimeter),
                    center,
                    center + offset);
            }

            // Badges are drawn centred on their bounds and rotated about that centre; the three
            // pushes need the three pops below.
            context.PushTransform(new TranslateTransform(center.X, center.Y));
            context.PushTransform(new RotateTransform(badge.Angle));
            context.PushTransform(new TranslateTransform(-badgeSize.Width / 2, -badgeSize.Height / 2));
            DepthLabelBadge.Draw(
                context,
                badge.Text,
                badge.Dimensions,
                badge.FontSize,
                badge.UnitsPerMillimeter,
                badge.IsCircular,
                badgeSize,
                badge.IsAutomaticDiameter);
            context.Pop();
            context.Pop();
            context.Pop();
        }

        foreach (var layout in dimensions)
        {
            BoardDimensionDrawing.Draw(context, layout);
        }

        if (clearance is not null)
        {
            // Conflicting objects are outlined in green with a stroke scaled to the preview.
            var activeBrush = Brushes.Green;
            foreach (var conflict in clearance.Conflicts)
            {
                context.PushTransform(new TranslateTransform(conflict.DisplayX, conflict.DisplayY));
                context.DrawGeometry(null, new Pen(activeBrush, 0.5 * board.VorschauSkalierung),
                    conflict.EffectiveDisplayGeometry);
                context.Pop();
            }

            ConflictLocationDrawing.Draw(context, clearance.Locations,
                board.VorschauSkalierung, board.IstRot);
        }

        // Pops the fit-to-image transform pushed before drawing.
        context.Pop();
        }
        // Freezing lets the snapshot be rendered on another thread.
        return new Snapshot((DrawingGroup)drawing.GetCurrentValueAsFrozen(), (int)size.Width, (int)size.Height);
    }

    internal static string ColorDescription(StoredBoard board)
    {
        if (board.IsEsd)
        {
            return "Schwarz ESD";
        }

        // Colour hex is compared case-insensitively; unknown colours are named by their raw value
        // after "Schwarz / ".
        return board.Color.ToUpperInvariant() switch
        {
            "#30363B" or "#000000" => "Schwarz",
            "#2385B6" => "Schwarz / Blau",
            "#EBC746" => "Schwarz / Gelb",
            "#D85248" => "Schwarz / Rot",
            "#4D9A65" => "Schwarz / Grün",
            "#929B9A" => "Schwarz / Grau",
            _ => $"Schwarz / {board.Color}",
        };
    }
}
