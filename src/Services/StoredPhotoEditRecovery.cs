using System.IO;
using System.Windows.Media.Imaging;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

internal static class StoredPhotoEditRecovery
{
    internal static PhotoEditStorage.Loaded Create(StoredBoard board,
        IReadOnlyList<StoredPhotoObject> sources, int cleanupVersion)
    {
        // The primary source must be a regular outline with a positive scale and a photo path. It
        // fixes the session, reference and scale for everything else.
        var primary = sources.FirstOrDefault(source => !source.ThroughCut
                && source.Source.MmPerPixel is > 0
                && !string.IsNullOrWhiteSpace(source.Source.Source))
            ?? throw new InvalidDataException("Keine gespeicherten Fotoquellkonturen vorhanden.");
        var reference = primary.Source.Reference
            ?? throw new InvalidDataException("Die Maßreferenz des Fotos fehlt.");
        var mmPerPixel = primary.Source.MmPerPixel!.Value;
        double width = reference.BreiteMm ?? reference.Perspective?.WidthMm ?? 0;
        double height = reference.HoeheMm ?? reference.Perspective?.HeightMm ?? 0;
        // Limits the recovered image to 6000 px per side; for example, 600 mm at 0.1 mm/px is
        // exactly at the limit. Non-finite or non-positive sizes are rejected as well.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0
            || height <= 0 || !double.IsFinite(mmPerPixel) || mmPerPixel <= 0
            || width / mmPerPixel > 6000 || height / mmPerPixel > 6000)
            throw new InvalidDataException("Die gespeicherten Referenzmaße reichen für die Fotowiederherstellung nicht aus.");

        string sourcePath = reference.Perspective?.OriginalPhoto ?? primary.Source.Source;
        var source = new BitmapImage();
        source.BeginInit();
        // OnLoad reads the file completely during EndInit, and Freeze lets the bitmap be shared
        // across threads.
        source.CacheOption = BitmapCacheOption.OnLoad;
        // The rotation is applied while loading, so stored or detected corners are in the rotated
        // image's coordinates.
        if (reference.Typ == PhotoReferenceType.PapierEigeneMasse)
            source.Rotation = Rotation.Rotate180;
        source.UriSource = new Uri(Path.GetFullPath(sourcePath));
        source.EndInit();
        source.Freeze();
        IReadOnlyList<System.Windows.Point> corners = reference.Perspective?.Corners
            .Select(point => new System.Windows.Point(point.X, point.Y)).ToArray()
            ?? Array.Empty<System.Windows.Point>();
        // Stored corners are used only when there are exactly four. Otherwise light-area detection
        // is tried first for light-table and own-size paper references, with paper detection as
        // the fallback.
        if (corners.Count != 4)
        {
            var detector = new PhotoFrameDetectionService();
            if (reference.Typ is PhotoReferenceType.PapierEigeneMasse or PhotoReferenceType.Leuchttisch)
                detector.LeuchtflaecheErkennen(source, null, null, null,
                    found => corners = found);
            if (corners.Count != 4)
                detector.PapierBereichErkennen(source, null, null, null, reference,
                    found => corners = found);
        }
        if (corners.Count != 4)
            throw new InvalidDataException("Die Fotoausrichtung fehlt und konnte nicht wiedergefunden werden. Die gespeicherten Konturen bleiben erhalten.");

        var rectified = PerspectiveCorrectionService.Rectify(source, corners, width, height);
        var transformed = new TransformedBitmap(rectified.Image,
            new System.Windows.Media.ScaleTransform(
                rectified.MmPerPixel / mmPerPixel, rectified.MmPerPixel / mmPerPixel));
        transformed.Freeze();
        var recoveredRectified = new RectifiedPhoto(transformed, mmPerPixel,
            new System.Windows.Rect(0, 0, width / mmPerPixel, height / mmPerPixel));
        var items = new List<PhotoEditStorage.Item>();
        foreach (var group in sources.Where(source => source.SessionId == primary.SessionId)
            .GroupBy(source => source.ObjectId))
        {
            // Groups that hold only through-cuts have no outline to attach to and are dropped.
            var normal = group.FirstOrDefault(source => !source.ThroughCut);
            if (normal == null) continue;
            var restored = ProjectStorage.RestoreObject(normal.Source);
            // Each object may have been saved at its own resolution. This factor maps its contour
            // onto the primary scale; for example, an object at 0.2 mm/px with a primary scale of
            // 0.1 gives 2. An object with no scale of its own is taken as already at the primary
            // scale.
            double actualToRecovered = (restored.MmPerPixel ?? mmPerPixel) / mmPerPixel;
            var scale = new System.Windows.Media.Matrix(actualToRecovered, 0,
                0, actualToRecovered, 0, 0);
            var normalizedPolygons = restored.Polygone.Where(polygon => !polygon.IsInterior).ToArray();
            // Exactly one non-interior polygon is required; zero or several make the outline
            // ambiguous.
            if (normalizedPolygons.Length != 1)
                throw new InvalidDataException("Ein gespeichertes Fotoobjekt enthält keine eindeutige Außenkontur.");
            var stored = normalizedPolygons[0];
            var outer = BoardGeometryEdit.TransformPolygon(stored.Contour, scale);
            var outerGeometry = outer.Geometry();
            var outerBounds = outerGeometry.Bounds;
            var center = outerBounds.TopLeft
                + new System.Windows.Vector(outerBounds.Width / 2, outerBounds.Height / 2);
            double recoveredRadius = IsCircle(outer) ? outerBounds.Width / 2 : 0;
            PhotoEditStorage.RectangleData? recoveredRectangle = null;
            if (recoveredRadius == 0 && BoardEdgeRecessProfile.IsRectangle(outer))
            {
                var vertices = outer.Vertices;
                // The first straight edge gives the rectangle's angle. Rotating back by it makes
                // the bounds yield the true width and height.
                int first = vertices.FindIndex(vertex => vertex.Bulge == 0);
                if (first >= 0)
                {
                    double angle = System.Windows.Vector.AngleBetween(new System.Windows.Vector(1, 0),
                        vertices[(first + 1) % vertices.Count].Position - vertices[first].Position);
                    var aligned = BoardRecessProfile.Transform(outerGeometry,
                        new System.Windows.Media.RotateTransform(-angle, center.X, center.Y).Value);
                    var alignedBounds = aligned.Bounds;
                    recoveredRectangle = new(PhotoEditStorage.OutlineData.Capture(outerGeometry),
                        alignedBounds.Width, alignedBounds.Height, angle, null);
                }
            }
            var interiors = new System.Windows.Media.GeometryGroup();
            var interiorDepths = new Dictionary<int, int>();
            foreach (var polygon in restored.Polygone.Where(polygon => polygon.IsInterior))
            {
                // Depth keys are child indices in interiors, so the depth is recorded before Add,
                // under the index that child is about to get.
                interiorDepths[interiors.Children.Count] = polygon.DepthMm;
                interiors.Children.Add(BoardRecessProfile.Transform(polygon.Contour.Geometry(), scale));
            }
            foreach (var saved in group.Where(saved => saved.ThroughCut))
                foreach (var cutObject in ProjectStorage.RestoreObject(saved.Source).Polygone)
                {
                    // Through-cuts go through the whole board, so their depth is the board height.
                    interiorDepths[interiors.Children.Count] = board.Height;
                    interiors.Children.Add(BoardRecessProfile.Transform(cutObject.Contour.Geometry(),
                        new System.Windows.Media.Matrix(
                            saved.Source.MmPerPixel.GetValueOrDefault(mmPerPixel) / mmPerPixel, 0, 0,
                            saved.Source.MmPerPixel.GetValueOrDefault(mmPerPixel) / mmPerPixel, 0, 0)));
                }
            var shape = new PhotoEditStorage.Shape(PhotoEditStorage.OutlineData.Capture(outerGeometry),
                PointData(center), recoveredRadius, PointData(center), recoveredRectangle,
                restored.Figure, interiors.Children.Count > 0
                    ? PhotoEditStorage.OutlineData.Capture(interiors) : null, interiorDepths,
                new Dictionary<int, double>(), null, null, false, false,
                false, stored.IsCutPart, stored.CutGroupId, stored.CutDepthOffsetMm,
                0, null, stored.MeasuredCutWidthMm, stored.DetectedDiameterMm, null,
                false, stored.ContourAllowanceMm, stored.IsCutDepthReference,
                false, false, false, false, null);
            items.Add(new PhotoEditStorage.Item(
                group.Key, shape, new ReferenceCorner(0, 0), 1, 1, false,
                true, stored.DepthMm, stored.DepthMm > 0, 0, null,
                stored.LabelAnchor == null ? null : new Dictionary<string, StoredBoardPoint>
                {
                    ["main"] = stored.LabelAnchor
                }));
        }
        // This also guarantees that the Max call below has items to work on.
        if (items.Count == 0)
            throw new InvalidDataException("Keine wiederherstellbaren Fotoobjekte gefunden.");

        var recoveredCorners = corners.Select(PointData).ToArray();
        var state = new PhotoEditStorage.State(1, primary.SessionId,
            Path.GetFileName(sourcePath), reference with { Perspective = null },
            recoveredCorners, width, height,
            new PhotoEditStorage.Calibration(recoveredCorners, width, height, mmPerPixel),
            true, 128, 12.0, 1.0, null, Array.Empty<PhotoEditStorage.Erasure[]>(),
            items.ToArray(), items.Max(item => item.Id) + 1, new Dictionary<string, int>(),
            Array.Empty<PhotoEditStorage.Arc>(), Array.Empty<int>(), Array.Empty<int>(),
            null, board.Name, board.Height, board.Length, board.Width, board.OrderSequence,
            null, true, cleanupVersion, null, null, board.Corners, null, null,
            false, false, false);
        var bitmap = MonochromePhotoService.Prepare(transformed, mmPerPixel, 128);
        return new PhotoEditStorage.Loaded(state, sourcePath, source, recoveredRectified, bitmap);
    }

    private static ReferenceCorner PointData(System.Windows.Point point)
        => new(point.X, point.Y);

    private static bool IsCircle(ClosedPolyline contour)
    {
        var vertices = contour.Vertices;
        // An arc segment's bulge is tan of a quarter of its sweep, so a 90° arc has bulge tan(π/8)
        // ≈ 0.4142. Only four equal quarter arcs with equal chords and square bounds count as a
        // circle.
        const double halfRightAngle = Math.PI / 4;
        if (vertices.Count != 4
            || vertices.Any(vertex => Math.Abs(vertex.Bulge - vertices[0].Bulge) > 1e-6)
            || Math.Abs(Math.Abs(vertices[0].Bulge) - Math.Tan(halfRightAngle / 2)) > 1e-6)
            return false;
        double edge = (vertices[1].Position - vertices[0].Position).Length;
        if (edge <= 0 || vertices.Where((vertex, index) => Math.Abs(
                (vertices[(index + 1) % vertices.Count].Position - vertex.Position).Length
                - edge) > edge * 1e-6).Any())
            return false;
        var bounds = contour.Geometry().Bounds;
        return Math.Abs(bounds.Width - bounds.Height) < 0.001;
    }
}
