using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ShadowBoardDesigner.Services;

internal static class BinaryPolygonRecognition
{
    private const double MinimumCircleDiameterMm = 4;
    private const double MinimumInteriorAreaMm2 = 500;
    private const double MinimumRectangleSideMm = 8;

    internal static double RectangleCornerRadius(RectangleShape rectangle, double mmPerPixel) =>
        Math.Min(rectangle.DetectedRadius * mmPerPixel ?? 1.8,
            Math.Min(rectangle.Width, rectangle.Height) * mmPerPixel / 2);

    private static byte[] RemoveSpeckledFringe(
        byte[] original,
        int width,
        int height,
        byte[] gray,
        int darkThreshold,
        double mmPerPixel,
        byte[]? ink)
    {
        // Both passes read original and write updated, so clearing one pixel does not change the
        // decisions for its neighbours.
        var updated = (byte[])original.Clone();
        var columns = new int[width];
        int inkStride = (width + 7) / 8;
        bool IsForeground(int x, int y) =>
            (uint)x < (uint)width && (uint)y < (uint)height && original[y * width + x] == 0;
        bool IsInk(int x, int y) =>
            ink is not null && (ink[y * inkStride + (x >> 3)] & (0x80 >> (x & 7))) != 0;
        bool HasContinuousEdge(int x, int y) =>
            SupportsDirection(x, y, 1, 0) || SupportsDirection(x, y, 0, 1) ||
            SupportsDirection(x, y, 1, 1) || SupportsDirection(x, y, 1, -1);
        bool SupportsDirection(int x, int y, int dx, int dy) =>
            IsForeground(x - dx, y - dy) && IsForeground(x + dx, y + dy);
        void UpdateColumns(int row, int delta)
        {
            for (int column = 0; column < width; column++)
                if (IsForeground(column, row)) columns[column] += delta;
        }
        // The neighbourhood radius is about 0.5 mm in pixels, kept between 1 and 3.
        int radius = (int)Math.Clamp(Math.Round(0.5 / mmPerPixel), 1, 3);
        // columns holds, for each column, the foreground count in the rows of the current window;
        // the window slides down by subtracting the row leaving and adding the row entering.
        for (int row = 0; row < Math.Min(radius + 1, height); row++) UpdateColumns(row, 1);
        for (int y = 0; y < height; y++)
        {
            int coverage = 0;
            for (int column = 0; column < Math.Min(radius + 1, width); column++)
                coverage += columns[column];
            int rowCount = Math.Min(height - 1, y + radius) - Math.Max(0, y - radius) + 1;
            for (int x = 0; x < width; x++)
            {
                int pixels = rowCount * (Math.Min(width - 1, x + radius) - Math.Max(0, x - radius) + 1);
                // A pixel is cleared when under 35 % of its window is foreground, it is not ink,
                // and it does not have foreground on both sides along any of the four directions.
                if (coverage * 100 < pixels * 35 && IsForeground(x, y) && !IsInk(x, y) &&
                    !HasContinuousEdge(x, y))
                    updated[y * width + x] = 255;
                if (x >= radius) coverage -= columns[x - radius];
                if (x + radius + 1 < width) coverage += columns[x + radius + 1];
            }
            if (y >= radius) UpdateColumns(y - radius, -1);
            if (y + radius + 1 < height) UpdateColumns(y + radius + 1, 1);
        }
        for (int y = 1; y < height - 1; y++)
            for (int x = 1; x < width - 1; x++)
            {
                if (!IsForeground(x, y) || IsInk(x, y)) continue;
                int foreground = 0, dark = 0;
                for (int neighborY = y - 1; neighborY <= y + 1; neighborY++)
                    for (int neighborX = x - 1; neighborX <= x + 1; neighborX++)
                    {
                        if (!IsForeground(neighborX, neighborY)) continue;
                        foreground++;
                        if (gray[neighborY * width + neighborX] <= darkThreshold) dark++;
                    }
                bool isDark = gray[y * width + x] <= darkThreshold;
                // A second pass clears pixels with fewer than 3 foreground neighbours in their 3×3
                // block (counting themselves), and light pixels with few foreground and few dark
                // neighbours unless they lie on a continuous edge.
                if (foreground < 3 || (!isDark && foreground < 5 && dark < 3 && !HasContinuousEdge(x, y)))
                    updated[y * width + x] = 255;
            }
        return updated;
    }

    private static Geometry Combine(Geometry a, Geometry b, GeometryCombineMode mode) =>
        Geometry.Combine(a, b, mode, null, 0.01, ToleranceType.Absolute);

    private static Geometry RemoveProtrusions(Geometry outline, double radius, Geometry? brush)
    {
        try
        {
            return OpenGeometry(outline, radius, brush);
        }
        catch (System.Runtime.InteropServices.COMException exception)
            when (exception.HResult == unchecked((int)0x88980004))
        {
            return outline;
        }
    }

    private static Geometry OpenGeometry(Geometry outline, double radius, Geometry? brush)
    {
        // A morphological opening: the outline is shrunk by the pen radius and grown again, which
        // removes protrusions thinner than 2·radius.
        var pen = new Pen(Brushes.Black, 2 * radius) { LineJoin = PenLineJoin.Round };
        Geometry openedPart = Combine(outline,
            outline.GetWidenedPathGeometry(pen, 0.01, ToleranceType.Absolute), GeometryCombineMode.Exclude);
        if (openedPart.IsEmpty()) return outline;
        Geometry opened = Combine(openedPart,
            openedPart.GetWidenedPathGeometry(pen, 0.01, ToleranceType.Absolute), GeometryCombineMode.Union);
        if (brush is not null)
            opened = Combine(opened, Combine(outline, brush, GeometryCombineMode.Exclude),
                GeometryCombineMode.Union);
        // Intersecting with the original keeps the rounded regrowth from extending past the traced
        // shape.
        return Combine(outline, opened, GeometryCombineMode.Intersect);
    }

    internal static IReadOnlyList<RecognizedObject> Recognize(
        BitmapSource image,
        double mmPerPixel,
        byte[] gray,
        out string? potraceNotice,
        bool detectDrawnFrame = true,
        byte[]? ink = null,
        IReadOnlyList<ObjectLabel>? nearbyCircles = null,
        bool refineContours = true,
        bool preserveOutline = false,
        Action<Geometry>? tracedBlackArea = null,
        bool compactPhotoScan = false,
        bool smoothShapeSources = false,
        Action<Geometry>? cornerSourceAvailable = null)
    {
        int width = image.PixelWidth;
        int height = image.PixelHeight;
        int stride = (width + 7) / 8;
        byte[] bitmapData = new byte[stride * height];
        image.CopyPixels(bitmapData, stride, 0);
        var pixels = new byte[gray.Length];
        Array.Fill(pixels, (byte)255);
        var histogram = new int[256];
        int count = 0;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                byte value = gray[index];
                bool isDark = (bitmapData[y * stride + (x >> 3)] & (0x80 >> (x & 7))) == 0;
                if (isDark)
                {
                    pixels[index] = 0;
                    histogram[value]++;
                    count++;
                }
            }
        potraceNotice = null;
        if (count == 0) return [];

        DrawnObjectFrame.Interior? frame = detectDrawnFrame
            ? DrawnObjectFrame.Detect(pixels, width, height) : null;
        RecognizedObject[] frameCrossingObjects = [];
        // Shapes that cross the drawn frame are recognised before everything outside the frame is
        // erased, and the threshold is recomputed from the pixels that remain.
        if (frame is { } recognitionFrame)
        {
            frameCrossingObjects = RecognizeFrameCrossingShapes(
                pixels, width, height, mmPerPixel, gray,
                PhotoFrameDetectionService.OtsuGrenze(histogram, count), recognitionFrame, ink);
            DrawnObjectFrame.KeepInterior(pixels, width, height, recognitionFrame);
            Array.Clear(histogram);
            count = 0;
            for (int index = 0; index < pixels.Length; index++)
            {
                if (pixels[index] != 0) continue;
                histogram[gray[index]]++;
                count++;
            }
            if (count == 0) return frameCrossingObjects;
        }

        int threshold = PhotoFrameDetectionService.OtsuGrenze(histogram, count);
        // preserveOutline skips fringe removal and shape detection, so the traced outline follows
        // the black pixels exactly.
        byte[] tracedPixels = preserveOutline ? pixels
            : RemoveSpeckledFringe(pixels, width, height, gray, threshold, mmPerPixel, ink);
        var raw = Trace(tracedPixels, width, height, mmPerPixel, preserveOutline ? null : gray, threshold,
            false, detectDrawnFrame, detectShapes: !preserveOutline).ToArray();
        var full = new Rect(0, 0, width, height);
        PotraceContours? contours = raw.Length is 0 ? null
            : PotraceContours.Trace(tracedPixels, width, height, out potraceNotice, tracedBlackArea != null);
        if (contours is not null)
            tracedBlackArea?.Invoke(contours.BlackArea);
        for (int index = 0; index < raw.Length; index++)
        {
            var item = raw[index];
            Geometry tracedOriginal = item.Outline;
            if (item.Rectangle is null && item.Label.CircleRadius <= 0)
                cornerSourceAvailable?.Invoke(tracedOriginal);
            if (contours is not null)
            {
                Geometry exterior = item.Rectangle is null && item.Label.CircleRadius <= 0
                    ? contours.Exterior(item.Outline, mmPerPixel) : item.Outline;
                // A smoothed contour that extends past the image keeps the traced outline instead.
                if (!full.Contains(exterior.Bounds)) exterior = item.Outline;
                Geometry? originalOutline = item.OriginalOutline;
                if (smoothShapeSources && originalOutline is not null &&
                    (item.Rectangle is not null || item.Label.CircleRadius > 0))
                {
                    Geometry smoothedExterior = contours.Exterior(originalOutline, mmPerPixel);
                    if (full.Contains(smoothedExterior.Bounds)) originalOutline = smoothedExterior;
                }
                Geometry? interior = item.Interior is { } tracedInterior
                    ? contours.Interior(tracedInterior) : null;
                raw[index] = item with
                {
                    Outline = exterior,
                    Interior = interior,
                    OriginalOutline = originalOutline
                };
                item = raw[index];
            }
            // Only free-form outlines are refined; rectangles and circles keep their fitted
            // geometry.
            if (!refineContours || item.Rectangle is not null || item.Label.CircleRadius > 0) continue;
            Geometry refined = RecognizedContourRefinement.Apply(item.Outline, mmPerPixel, full,
                true, false, compactPhotoScan);
            refined = ScanCornerRetention.Apply(tracedOriginal, refined, mmPerPixel);
            // Refinement that returns the same instance changed nothing, so the object is left
            // alone.
            if (ReferenceEquals(refined, item.Outline)) continue;
            refined.Freeze();
            raw[index] = item with { Outline = refined };
        }
        if (frame is { } frameInterior)
        {
            EllipseGeometry? limit = CreateCircularFrameLimit(frameInterior);
            // Objects that are not fully inside the frame are replaced by the frame-crossing
            // shapes recognised before the frame was cleared.
            raw = raw.Where(item => IsFullyInside(item, frameInterior.Bounds, limit))
                .Concat(frameCrossingObjects)
                .ToArray();
        }
        return RemoveCircleFragments(raw, mmPerPixel, width, height, ink, nearbyCircles);
    }

    private static RecognizedObject[] RemoveCircleFragments(
        RecognizedObject[] objects,
        double mmPerPixel,
        int width,
        int height,
        byte[]? ink,
        IReadOnlyList<ObjectLabel>? nearbyCircles)
    {
        ObjectLabel[] circles = [.. objects.Where(item => item.Label.CircleRadius > 0).Select(item => item.Label),
            .. nearbyCircles ?? []];
        if (circles.Length == 0) return objects;
        double tolerance = 0.08 / mmPerPixel;
        bool InsideCircle(RecognizedObject item)
        {
            if (item.Label.CircleRadius > 0 || item.Rectangle is not null) return false;
            Geometry geometry = item.OriginalOutline ?? item.Outline;
            Rect bounds = geometry.Bounds;
            // Only small free-form pieces (under 17 mm wide and 28 mm² in area) near a circle are
            // tested as fragments of its edge.
            if (bounds.IsEmpty || Math.Max(bounds.Width, bounds.Height) * mmPerPixel > 17) return false;
            ObjectLabel[] candidates = circles.Where(circle =>
                (new Point(Math.Clamp(circle.Position.X, bounds.Left, bounds.Right),
                    Math.Clamp(circle.Position.Y, bounds.Top, bounds.Bottom)) - circle.Position).Length <=
                    circle.CircleRadius + 3 / mmPerPixel).ToArray();
            if (candidates.Length == 0) return false;
            double area = geometry.GetArea(tolerance, ToleranceType.Absolute);
            // Ink inside the piece's bounds shows real material, so such pieces are never removed
            // as fragments.
            if (area <= 0 || area * mmPerPixel * mmPerPixel > 28 ||
                InkSupportsMaterialCircle(bounds)) return false;
            PlanarLineCut.Edge[] edges = [.. PlanarLineCut.Edges(geometry, tolerance)];
            if (edges.Length < 3) return false;
            Point centre = bounds.TopLeft + new Vector(bounds.Width / 2, bounds.Height / 2);
            foreach (ObjectLabel circle in candidates)
            {
                if (area > Math.PI / 4 * circle.CircleRadius * circle.CircleRadius) continue;
                Vector axis = centre - circle.Position;
                if (axis.LengthSquared < tolerance * tolerance) continue;
                axis.Normalize();
                Vector normal = new(-axis.Y, axis.X);
                double nearest = double.PositiveInfinity, farthest = 0,
                    leftTangent = double.PositiveInfinity, rightTangent = double.NegativeInfinity;
                foreach (PlanarLineCut.Edge edge in edges)
                {
                    Vector fromCircle = edge.Start - circle.Position;
                    Vector delta = edge.End - edge.Start;
                    double t = delta.LengthSquared > 0
                        ? Math.Clamp(-Vector.Multiply(fromCircle, delta) / delta.LengthSquared, 0, 1) : 0;
                    nearest = Math.Min(nearest, (fromCircle + t * delta).Length);
                    farthest = Math.Max(farthest, Math.Max(fromCircle.Length,
                        (edge.End - circle.Position).Length));
                    double lateral = Vector.Multiply(fromCircle, normal);
                    leftTangent = Math.Min(leftTangent, lateral);
                    rightTangent = Math.Max(rightTangent, lateral);
                }
                double arcDepth = (farthest - nearest) * mmPerPixel;
                double width = (rightTangent - leftTangent) * mmPerPixel;
                double areaMm = area * mmPerPixel * mmPerPixel;
                double supportedCentreGap = (nearest - circle.CircleRadius) * mmPerPixel;
                // The piece must start between 1.5 mm inside and 3 mm outside the circle's rim.
                if (supportedCentreGap < -1.5 || supportedCentreGap > 3) continue;
                // A fragment is a thin arc: at most 3.5 mm deep, at least 1.45 times as wide as
                // deep, and with an area of no more than 2.25 mm per millimetre of width.
                if (arcDepth <= 3.5 && width >= Math.Max(2, 1.45 * arcDepth) &&
                    areaMm <= 2.25 * width)
                    return true;
            }
            return false;
        }
        bool InkSupportsMaterialCircle(Rect bounds)
        {
            if (ink is null) return false;
            int inkStride = (width + 7) / 8;
            int left = Math.Max(0, (int)Math.Floor(bounds.Left));
            int top = Math.Max(0, (int)Math.Floor(bounds.Top));
            int right = Math.Min(width, (int)Math.Ceiling(bounds.Right));
            int bottom = Math.Min(height, (int)Math.Ceiling(bounds.Bottom));
            for (int row = top; row < bottom; row++)
                for (int column = left; column < right; column++)
                    if ((ink[row * inkStride + (column >> 3)] & (0x80 >> (column & 7))) != 0) return true;
            return false;
        }
        return [.. objects.Where(item => !InsideCircle(item))];
    }

    private static RecognizedObject[] RecognizeFrameCrossingShapes(
        byte[] pixels,
        int width,
        int height,
        double mmPerPixel,
        byte[] gray,
        int threshold,
        DrawnObjectFrame.Interior frame,
        byte[]? ink)
    {
        var thresholded = RemoveSpeckledFringe((byte[])pixels.Clone(), width, height, gray,
            threshold, mmPerPixel, ink);
        EllipseGeometry? circularLimit = CreateCircularFrameLimit(frame);
        return Trace(thresholded, width, height, mmPerPixel, gray, threshold, false, excludeReferenceFrame: true)
            .Where(item => item.Label.CircleRadius > 0 || item.Rectangle is not null)
            .Where(item =>
            {
                Rect bounds = item.Outline.Bounds;
                Point centre = item.Label.CircleRadius > 0
                    ? item.Label.Position
                    : bounds.TopLeft + new Vector(bounds.Width / 2, bounds.Height / 2);
                // A frame-crossing shape must have its centre inside the frame, must not contain
                // the whole frame, and must not already lie fully inside it.
                return frame.Bounds.Contains(centre) &&
                    (circularLimit == null || circularLimit.FillContains(centre)) &&
                    !bounds.Contains(frame.Bounds) &&
                    !IsFullyInside(item, frame.Bounds, circularLimit);
            })
            .ToArray();
    }

    private static EllipseGeometry? CreateCircularFrameLimit(DrawnObjectFrame.Interior frame)
    {
        if (frame.Radius <= 1) return null;
        // The circular limit is 1 pixel smaller than the frame's radius so that objects touching
        // the drawn ring are not counted as inside.
        return new EllipseGeometry(frame.Center, frame.Radius - 1, frame.Radius - 1);
    }

    private static bool IsFullyInside(RecognizedObject item, Rect interior, EllipseGeometry? circularLimit)
    {
        // Bounds must stay 0.01 pixels clear of every frame edge.
        bool InsideBounds(Rect bounds) => !bounds.IsEmpty &&
            bounds.Left > interior.Left + 0.01 && bounds.Top > interior.Top + 0.01 &&
            bounds.Right < interior.Right - 0.01 && bounds.Bottom < interior.Bottom - 0.01;
        return InsideBounds(item.Outline.Bounds) &&
            (item.OriginalOutline is null || InsideBounds(item.OriginalOutline.Bounds)) &&
            (circularLimit == null || circularLimit.FillContains(item.Outline, 0.05, ToleranceType.Absolute) &&
                (item.OriginalOutline is null || circularLimit.FillContains(item.OriginalOutline,
                    0.05, ToleranceType.Absolute)));
    }

    internal static bool IsInsideFrame(RecognizedObject item, Rect interior)
    {
        bool Inside(Rect bounds) => !bounds.IsEmpty &&
            bounds.Left > interior.Left + 0.01 && bounds.Top > interior.Top + 0.01 &&
            bounds.Right < interior.Right - 0.01 && bounds.Bottom < interior.Bottom - 0.01;
        return Inside(item.Outline.Bounds) &&
            (item.OriginalOutline is null || Inside(item.OriginalOutline.Bounds));
    }

    private static readonly (int DeltaX, int DeltaY)[] Steps = [(1, 0), (0, 1), (-1, 0), (0, -1)];
    private static readonly int[] Turns = [1, 0, 3];
    private static readonly (int X, int Y)[] PixelOffsets = [(0, 0), (-1, 0), (-1, -1), (0, -1)];

    private static IReadOnlyList<RecognizedObject> Trace(
        byte[] pixels,
        int width,
        int height,
        double mmPerPixel,
        byte[]? gray,
        int darkThreshold,
        bool circlesOnly,
        bool excludeReferenceFrame = true,
        bool detectShapes = true)
    {
        Geometry CreateOutline(List<Point> points)
        {
            var outline = new StreamGeometry();
            using (StreamGeometryContext context = outline.Open())
            {
                context.BeginFigure(points[0], true, true);
                context.PolyLineTo(points.GetRange(1, points.Count - 1), false, false);
            }
            outline.Freeze();
            return outline;
        }

        RecognizedObject[] darkCores = [];
        if (gray is not null)
        {
            var candidates = new List<RecognizedObject>();
            // Dark cores are traced at the Otsu threshold and at two stricter thresholds, so a
            // dark circle inside a lighter region can separate; near-duplicate cores from
            // different thresholds are kept only once.
            foreach (int threshold in new[] { darkThreshold, darkThreshold - 8, darkThreshold - 18 }
                .Where(value => value >= 0))
            {
                var mask = (byte[])pixels.Clone();
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        if (gray[y * width + x] > threshold) mask[y * width + x] = 255;
                foreach (RecognizedObject candidate in Trace(mask, width, height, mmPerPixel, null, 0, true))
                    if (!candidates.Any(existing => SameDarkCore(existing.Label, candidate.Label)))
                        candidates.Add(candidate);
            }
            darkCores = [.. candidates];
        }

        var shapes = new List<RecognizedObject>();
        var edges = new byte[width * height];
        // minimumPixels is the pixel count of 3 mm²; connected regions smaller than that are
        // cleared before tracing.
        double minimumPixels = 3 / (mmPerPixel * mmPerPixel);
        RemoveSpeckles();
        var objects = new List<(ObjectLabel Core, ObjectLabel? Circle, RectangleShape? Rectangle,
            Geometry Outline, long Area)>();
        var openings = new List<(Point Center, Geometry Outline, double Area)>();
        double quarterMillimetre = Math.Max(1, 0.25 / mmPerPixel);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                if (!IsForeground(x, y)) continue;
                // Bits 1, 2, 4 and 8 mark background above, right, below and left, matching Steps
                // and PixelOffsets indexed by side.
                edges[y * width + x] = (byte)((!IsForeground(x, y - 1) ? 1 : 0) |
                    (IsForeground(x + 1, y) ? 0 : 2) |
                    (IsForeground(x, y + 1) ? 0 : 4) |
                    (IsForeground(x - 1, y) ? 0 : 8));
            }

        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                for (int side = 0; side < 4 && edges[y * width + x] != 0; side++)
                {
                    if ((edges[y * width + x] & (1 << side)) == 0) continue;
                    int startX = x - PixelOffsets[side].X, startY = y - PixelOffsets[side].Y;
                    int currentX = startX, currentY = startY, direction = side;
                    var points = new List<Point> { new(currentX, currentY) };
                    long doubleArea = 0;
                    bool closed = false;
                    while (true)
                    {
                        // Trace walks along pixel edges: each bit in edges marks one open side of
                        // a foreground pixel, and clearing the bit as it is walked ensures every
                        // side is traced once.
                        int offset = Offset(currentX, currentY, direction);
                        if (offset < 0 || (edges[offset] & (1 << direction)) == 0) break;
                        edges[offset] &= (byte)~(1 << direction);
                        (int stepX, int stepY) = Steps[direction];
                        // This sums the shoelace formula for each unit step, giving twice the
                        // signed area; positive for outer outlines and negative for holes because
                        // of the traversal direction.
                        doubleArea += (long)currentX * stepY - (long)currentY * stepX;
                        currentX += stepX;
                        currentY += stepY;
                        closed = currentX == startX && currentY == startY;
                        if (closed) break;
                        bool turned = false;
                        // Turns are tried in the order left (+1), straight (0), right (+3), which
                        // keeps the walk hugging the same region at diagonal pixel contacts.
                        foreach (int turn in Turns)
                        {
                            int nextDirection = direction + turn & 3;
                            int nextOffset = Offset(currentX, currentY, nextDirection);
                            if (nextOffset >= 0 && (edges[nextOffset] & (1 << nextDirection)) != 0)
                            {
                                if (nextDirection != direction)
                                    points.Add(new Point(currentX, currentY));
                                direction = nextDirection;
                                turned = true;
                                break;
                            }
                        }
                        if (!turned) break;
                    }
                    // A trace that does not return to its start, has fewer than three corners or
                    // encloses no area is dropped.
                    if (!closed || points.Count < 3 || doubleArea == 0) continue;

                    if (circlesOnly)
                    {
                        if (doubleArea <= 0) continue;
                        ObjectLabel? fittedArc = DetectCircle(points, doubleArea, true,
                            out bool partialArc);
                        if (fittedArc is null || !IsCircleLargeEnough(fittedArc)) continue;
                        var fittedOnly = new EllipseGeometry(fittedArc.Position, fittedArc.CircleRadius,
                            fittedArc.CircleRadius);
                        fittedOnly.Freeze();
                        shapes.Add(new RecognizedObject(fittedArc, fittedOnly)
                        {
                            OriginalOutline = CreateOutline(points),
                            PartialCoreAnchor = partialArc ? new Point(x + .5, y + .5) : null
                        });
                        continue;
                    }
                    var outline = CreateOutline(points);
                    Rect bounds = outline.Bounds;
                    // Traces under 0.2 mm² that are also smaller than 1 mm in both directions are
                    // skipped as noise.
                    if (doubleArea > 0 &&
                        doubleArea * mmPerPixel * mmPerPixel / 2 < 0.2 &&
                        bounds.Width * mmPerPixel < 1 && bounds.Height * mmPerPixel < 1) continue;
                    RectangleShape? rectangle = detectShapes && doubleArea > 0
                        ? DetectRectangle(points, SimplifyRectangleCandidate(points, doubleArea,
                            quarterMillimetre), doubleArea, MinimumRectangleSideMm / mmPerPixel)
                        : null;
                    // A rounded rectangle that is almost square (sides within 8 %) with a corner
                    // radius of at least 44 % of its short side is nearly a circle, so circle
                    // detection still runs on it.
                    bool fullyRoundedFamily = rectangle?.DetectedRadius is { } familyRadius &&
                        Math.Min(rectangle.Width, rectangle.Height) >=
                            0.92 * Math.Max(rectangle.Width, rectangle.Height) &&
                        familyRadius >= 0.44 * Math.Min(rectangle.Width, rectangle.Height);
                    bool tryCircle = detectShapes &&
                        doubleArea > 0 &&
                        (rectangle?.DetectedRadius is null || fullyRoundedFamily);
                    ObjectLabel? geometricCore = tryCircle ? DetectCircle(points, doubleArea) : null;
                    if (geometricCore is null && tryCircle)
                        geometricCore = DetectCircleAfterDeburring(outline, mmPerPixel);
                    ObjectLabel? circle = geometricCore;
                    if (circle is not null && !IsCircleLargeEnough(circle)) circle = null;
                    // A detected circle takes precedence over a rectangle for the same outline.
                    if (circle is not null) rectangle = null;
                    if (doubleArea > 0)
                        objects.Add((new ObjectLabel(new Point(x + 0.5, y + 0.5), 0), circle, rectangle, outline, doubleArea));
                    else
                    {
                        (int sideX, int sideY) = Steps[side];
                        // A hole is recorded with a sample point one pixel inside its boundary,
                        // found by turning the starting side's step; that point identifies which
                        // solid contains the hole.
                        openings.Add((new Point(x + sideY + 0.5, y - sideX + 0.5),
                            outline, -doubleArea * 0.5 * mmPerPixel * mmPerPixel));
                    }
                }

        if (circlesOnly) return shapes;
        // Each hole belongs to the smallest solid outline whose fill contains its sample point; a
        // hole inside no solid gets a null key.
        ILookup<Geometry, (Point Center, Geometry Outline, double Area)> holesBySolid =
            openings.ToLookup(hole => objects
                .Where(item => item.Outline.Bounds.Contains(hole.Center) && item.Outline.FillContains(hole.Center))
                .OrderBy(item => item.Area)
                .Select(item => item.Outline)
                .FirstOrDefault()!);
        var visibleObjects = objects
            .Where(item => !excludeReferenceFrame || !InsideReferenceFrame(item.Outline, item.Area))
            .ToArray();
        var embeddedCircles = new List<RecognizedObject>();
        // Each dark core is assigned to the smallest visible outline that holds at least 15 of 16
        // sample points at 80 % of its radius, or that contains its partial-arc anchor.
        ILookup<Geometry, RecognizedObject> coresByOutline = darkCores.ToLookup(candidate => visibleObjects
            .Where(item =>
                item.Outline.Bounds.Contains(candidate.Label.Position) && CoreInsideOutline(item.Outline, candidate.Label) ||
                candidate.PartialCoreAnchor is { } anchor && item.Outline.Bounds.Contains(anchor) &&
                    item.Outline.FillContains(anchor))
            .OrderBy(item => item.Area)
            .Select(item => item.Outline)
            .FirstOrDefault()!);
        List<RecognizedObject> recognized = visibleObjects.SelectMany(ClassifyGeometry).ToList();
        recognized.AddRange(embeddedCircles);
        return MergeOverlappingCircles(recognized, mmPerPixel);

        bool IsForeground(int column, int row)
        {
            return (uint)column < (uint)width && (uint)row < (uint)height && pixels[row * width + column] == 0;
        }

        int Offset(int column, int row, int direction)
        {
            column += PixelOffsets[direction].X;
            row += PixelOffsets[direction].Y;
            return (uint)column >= (uint)width || (uint)row >= (uint)height ? -1 : row * width + column;
        }

        bool IsCircleLargeEnough(ObjectLabel circle) =>
            2 * circle.CircleRadius * mmPerPixel >= MinimumCircleDiameterMm;

        void RemoveSpeckles()
        {
            if (minimumPixels <= 1) return;
            var pending = new Queue<int>();
            var smallComponent = new List<int>();
            for (int startY = 0; startY < height; startY++)
                for (int startX = 0; startX < width; startX++)
                {
                    int size = 0;
                    void Mark(int column, int row)
                    {
                        if (!IsForeground(column, row)) return;
                        int index = row * width + column;
                        // edges is reused here as the visited mask and cleared at the end, before
                        // it is filled with side bits.
                        if (edges[index] != 0) return;
                        edges[index] = 1;
                        pending.Enqueue(index);
                        // Only the first minimumPixels indices of a region are recorded, since
                        // only a region smaller than that is erased.
                        if (++size < minimumPixels) smallComponent.Add(index);
                    }
                    Mark(startX, startY);
                    while (pending.TryDequeue(out int current))
                    {
                        int x = current % width;
                        int y = current / width;
                        foreach ((int deltaX, int deltaY) in Steps)
                            Mark(x + deltaX, y + deltaY);
                    }
                    if (size < minimumPixels)
                        foreach (int index in smallComponent)
                            pixels[index] = 255;
                    smallComponent.Clear();
                }
            Array.Clear(edges);
        }

        bool InsideReferenceFrame(Geometry outer, long area)
        {
            Rect bounds = outer.Bounds;
            // A reference frame must span at least 65 % of the image in both directions and have a
            // hole covering 85 % of its extent and at least 35 % of its area.
            if (bounds.Width < width * 0.65 || bounds.Height < height * 0.65) return false;
            foreach (var hole in holesBySolid[outer])
            {
                Rect opening = hole.Outline.Bounds;
                if (opening.Width < bounds.Width * 0.85 || opening.Height < bounds.Height * 0.85 ||
                    hole.Outline.GetArea() < area * 0.35) continue;
                double margin = Math.Max(2 / mmPerPixel, Math.Min(width, height) * 0.05);
                bool touchesEveryPaintedEdge =
                    bounds.Left <= margin && bounds.Top <= margin &&
                    bounds.Right >= width - margin && bounds.Bottom >= height - margin;
                // A frame that does not reach every image edge is accepted only when at least two
                // smaller objects sit inside its opening.
                if (!touchesEveryPaintedEdge && objects.Count(item =>
                    item.Area < area && opening.Contains(item.Outline.Bounds) &&
                    hole.Outline.FillContains(item.Core.Position)) < 2) continue;
                return true;
            }
            return false;
        }

        IEnumerable<RecognizedObject> ClassifyGeometry(
            (ObjectLabel Core, ObjectLabel? Circle, RectangleShape? Rectangle,
                Geometry Outline, long Area) item)
        {
            var inner = holesBySolid[item.Outline];
            Geometry outline = item.Rectangle?.Outline ?? item.Outline;
            ObjectLabel? circle = item.Circle ?? (detectShapes && item.Rectangle?.DetectedRadius is null
                ? InteriorCenter(outline, inner.Select(hole => hole.Outline)) : null);
            if (circle is not null && !IsCircleLargeEnough(circle)) circle = null;
            RecognizedObject[] compatibleCircles = [.. coresByOutline[item.Outline]];
            if (item.Rectangle is null)
            {
                Rect bounds = item.Outline.Bounds;
                double compatibleArea = compatibleCircles.Sum(candidate => candidate.OriginalOutline!.GetArea());
                bool roundedCornersAccountForLongSide = false;
                if (compatibleCircles.Length >= 3 && Math.Max(bounds.Width, bounds.Height) >=
                    2.5 * Math.Min(bounds.Width, bounds.Height))
                {
                    bool vertical = bounds.Height >= bounds.Width;
                    double[] positions = [.. compatibleCircles.Select(candidate =>
                        vertical ? candidate.Label.Position.X : candidate.Label.Position.Y)];
                    double diameter = compatibleCircles.Average(candidate => 2 * candidate.Label.CircleRadius);
                    roundedCornersAccountForLongSide = positions.Max() - positions.Min() <= diameter &&
                        diameter >= 0.48 * Math.Min(bounds.Width, bounds.Height);
                }
                if (circle is null && compatibleCircles.Length > 1 && !compatibleCircles.Any(candidate =>
                    compatibleCircles.Any(other => IsInnerCircle(candidate.Label, other.Label))))
                {
                    double threshold = roundedCornersAccountForLongSide ? 0.35 : 0.65;
                    // compatibleArea is compared with half of item.Area, because Area is twice the
                    // real area. When the cores cover enough of the outline, the outline is
                    // replaced by the cores themselves.
                    if (compatibleArea >= threshold * item.Area / 2)
                        return compatibleCircles.Select(candidate =>
                        {
                            var interior = new GeometryGroup { FillRule = FillRule.Nonzero };
                            foreach (var hole in inner)
                                if (hole.Area >= MinimumInteriorAreaMm2 && candidate.Outline.FillContains(hole.Center))
                                    interior.Children.Add(hole.Outline);
                            interior.Freeze();
                            return candidate with { Interior = interior };
                        });
                }
                if (circle is null && compatibleCircles is [{ } onlyProfile])
                {
                    double longSide = Math.Max(bounds.Width, bounds.Height);
                    double coreDiameter = 2 * onlyProfile.Label.CircleRadius;
                    // The core's share of the outline area; item.Area / 2 turns the doubled area
                    // into a real area.
                    double coreFraction = onlyProfile.OriginalOutline!.GetArea() / (item.Area / 2d);
                    var boundsCenter = bounds.TopLeft + new Vector(bounds.Width / 2, bounds.Height / 2);
                    bool centredAlongThinAxis = (onlyProfile.Label.Position - boundsCenter).Length <= 0.24 * coreDiameter;
                    // A single core replaces the outline only when it spans at least 62 % of the
                    // long side and covers enough of the area, is centred, or matches the bounds
                    // as a partial arc.
                    bool largePartialCircle = coreDiameter >= 0.62 * longSide &&
                        (coreFraction >= 0.55 ||
                            coreFraction >= 0.35 && centredAlongThinAxis && coreDiameter >= 0.7 * longSide ||
                            onlyProfile.PartialCoreAnchor.HasValue &&
                                CircleMatchesBounds(onlyProfile.Label, bounds));
                    if (largePartialCircle)
                        circle = onlyProfile.Label;
                }
            }
            foreach (var candidate in compatibleCircles)
                if ((circle is null || !OverlapCircles(circle, candidate.Label)) &&
                    candidate.OriginalOutline!.GetArea() <= 0.5 * item.Area / 2)
                    embeddedCircles.Add(candidate);
            var interiors = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (var hole in inner)
                if (hole.Area >= MinimumInteriorAreaMm2) interiors.Children.Add(hole.Outline);
            if (circle is not null)
            {
                // The largest of the overlapping circles becomes the object; smaller concentric
                // ones become its openings.
                ObjectLabel largest = compatibleCircles
                    .Select(static candidate => candidate.Label)
                    .Where(candidate => OverlapCircles(circle, candidate))
                    .Append(circle)
                    .MaxBy(static candidate => candidate.CircleRadius)!;
                foreach (ObjectLabel candidate in compatibleCircles.Select(static profile => profile.Label)
                    .Append(circle).OrderByDescending(label => label.CircleRadius))
                    if (IsInnerCircle(candidate, largest))
                        AddInnerCircle(interiors, candidate, mmPerPixel);
                interiors.Freeze();
                var fresh = new EllipseGeometry(largest.Position, largest.CircleRadius, largest.CircleRadius);
                fresh.Freeze();
                return [new RecognizedObject(largest, fresh)
                {
                    Interior = interiors,
                    OriginalOutline = item.Outline
                }];
            }
            interiors.Freeze();
            return item.Rectangle is not null
                ? [new RecognizedObject(item.Core, outline, item.Rectangle)
                    {
                        Interior = interiors,
                        OriginalOutline = item.Outline
                    }]
                : [new RecognizedObject(item.Core, item.Outline)
                {
                    Interior = interiors,
                    OriginalOutline = item.Outline
                }];
        }

        static bool CircleMatchesBounds(ObjectLabel circle, Rect bounds)
        {
            double diameter = 2 * circle.CircleRadius;
            Point center = bounds.Location + new Vector(bounds.Width / 2, bounds.Height / 2);
            double longSide = Math.Max(bounds.Width, bounds.Height);
            return diameter >= 0.8 * longSide && diameter <= 1.2 * longSide &&
                (circle.Position - center).Length <= 0.28 * diameter;
        }

        static bool CoreInsideOutline(Geometry outline, ObjectLabel core)
        {
            int inside = 0;
            for (int step = 0; step < 16; step++)
            {
                double angle = step * Math.PI / 8;
                Point sample = core.Position +
                    new Vector(Math.Cos(angle), Math.Sin(angle)) * (0.8 * core.CircleRadius);
                if (outline.FillContains(sample)) inside++;
            }
            return inside >= 15;
        }

        static ObjectLabel? InteriorCenter(Geometry outer, IEnumerable<Geometry> holes)
        {
            Rect bounds = outer.Bounds;
            double diameter = Math.Min(bounds.Width, bounds.Height);
            // A ring shape is accepted as a circle only when its bounds are at least 4 pixels and
            // no more than about 1.5:1, its area is 78–113 % of the inscribed ellipse, and a hole
            // holding at least 2.5 % of its area covers the centre.
            if (diameter < 4 || diameter < 0.65 * Math.Max(bounds.Width, bounds.Height)) return null;
            Point center = bounds.Location + new Vector(bounds.Width / 2, bounds.Height / 2);
            double ellipseArea = Math.PI * bounds.Width * bounds.Height / 4;
            double area = outer.GetArea();
            if (area < 0.78 * ellipseArea || area > 1.13 * ellipseArea) return null;
            if (!holes.Any(opening => opening.FillContains(center) && opening.GetArea() >= 0.025 * area))
                return null;
            return new ObjectLabel(center, diameter / 2);
        }
    }

    internal static (ObjectLabel Label, Geometry Outline, RectangleShape? Rectangle)?
        FitSelectedShape(Geometry source, double mmPerPixel, bool asCircle)
    {
        double tolerance = Math.Max(0.05, 0.08 / mmPerPixel);
        IReadOnlyList<ClosedPolyline> loops = PhotoLayoutContours.Read(source, tolerance, true);
        // Fitting needs exactly one closed loop.
        if (loops.Count != 1) return null;
        var points = loops[0].Vertices.Select(vertex => vertex.Position).ToList();
        long doubleArea = (long)Math.Round(2 * source.GetArea(tolerance, ToleranceType.Absolute));
        if (asCircle)
        {
            ObjectLabel? circle = DetectCircle(points, doubleArea);
            // Selected circles under 4 mm in diameter are rejected, matching
            // MinimumCircleDiameterMm.
            return circle is null || 2 * circle.CircleRadius * mmPerPixel < MinimumCircleDiameterMm ? null
                : (circle, new EllipseGeometry(circle.Position, circle.CircleRadius, circle.CircleRadius), null);
        }
        RectangleShape? rectangle = DetectRectangle(points,
            SimplifyRectangleCandidate(points, doubleArea, Math.Max(1, 0.25 / mmPerPixel)),
            doubleArea, MinimumRectangleSideMm / mmPerPixel, true);
        if (rectangle is null) return null;
        Rect bounds = rectangle.Outline.Bounds;
        return (new ObjectLabel(bounds.Location + new Vector(bounds.Width / 2, bounds.Height / 2), 0),
            rectangle.Outline, rectangle);
    }

    private static RectangleShape? DetectRectangle(
        List<Point> points,
        List<Point> simplified,
        long doubleArea,
        double minimumSidePixels,
        bool useOriginalDirections = false)
    {
        double bestArea = double.PositiveInfinity;
        Point[]? bestCorners = null;
        double? bestFamilyRadius = null;
        // The 24 longest edges of the simplified outline are the candidate axes; a rectangle's
        // sides are expected to be among its longest edges.
        IEnumerable<Vector> candidateDirections = simplified
            .Select((point, index) => simplified[(index + 1) % simplified.Count] - point)
            .OrderByDescending(edge => edge.LengthSquared).Take(24);
        if (useOriginalDirections)
            candidateDirections = candidateDirections.Concat(points
                .Select((point, index) => points[(index + 1) % points.Count] - point)
                .OrderByDescending(edge => edge.LengthSquared).Take(8));
        foreach (Vector candidateAxis in candidateDirections)
        {
            Vector axis = candidateAxis;
            // Edges shorter than 2 pixels give an unreliable direction and are skipped.
            if (axis.LengthSquared < 4) continue;
            axis.Normalize();
            Vector normal = new(-axis.Y, axis.X);
            double minX = points.Min(point => Vector.Multiply((Vector)point, axis));
            double maxX = points.Max(point => Vector.Multiply((Vector)point, axis));
            double minY = points.Min(point => Vector.Multiply((Vector)point, normal));
            double maxY = points.Max(point => Vector.Multiply((Vector)point, normal));
            double width = maxX - minX, height = maxY - minY, area = width * height;
            // doubleArea is twice the outline area, so 1.62·area asks the outline to fill at least
            // 81 % of this bounding box. Only the smallest box that passes is kept.
            if (area >= bestArea || Math.Min(width, height) < Math.Max(4, minimumSidePixels) ||
                doubleArea < 1.62 * area) continue;
            double tolerance = Math.Max(1.1, Math.Min(width, height) * 0.08);
            Point Corner(double x, double y) => (Point)(axis * x + normal * y);
            Point[] corners = [Corner(minX, minY), Corner(maxX, minY), Corner(maxX, maxY), Corner(minX, maxY)];
            bool FarFromOutline(Point corner) => !points.Any(point => (point - corner).Length <= tolerance);
            // An outline that fills less than 91 % of the box, or leaves a box corner far from
            // every outline point, is tested as a rounded rectangle before it is accepted.
            bool roundedFamilyCandidate = doubleArea < 1.82 * area || corners.Any(FarFromOutline);
            if (roundedFamilyCandidate)
            {
                double edgeTolerance = Math.Max(1, Math.Min(width, height) * .025);
                bool HasEdge(Vector perpendicular, double position, Vector along, double length)
                {
                    for (int index = 0; index < simplified.Count; index++)
                    {
                        Vector start = (Vector)simplified[index], end = (Vector)simplified[(index + 1) % simplified.Count];
                        if (Math.Abs(Vector.Multiply(start, perpendicular) - position) <= edgeTolerance &&
                            Math.Abs(Vector.Multiply(end, perpendicular) - position) <= edgeTolerance &&
                            Math.Abs(Vector.Multiply(end - start, along)) >= length * .23) return true;
                    }
                    return false;
                }
                if (!HasEdge(normal, minY, axis, width) || !HasEdge(normal, maxY, axis, width) ||
                    !HasEdge(axis, minX, normal, height) || !HasEdge(axis, maxX, normal, height)) continue;
                // For a rectangle with four corners of radius r, the missing area is 4·(1 − π/4)·r²,
                // so r = √((box area − shape area)/(4 − π)). Example: a 100 × 60 box whose
                // outline covers 5914.2 px² gives r ≈ 10.
                double fittedRadius = Math.Sqrt(Math.Max(0, area - doubleArea / 2d) / (4 - Math.PI));
                fittedRadius = Math.Min(fittedRadius, Math.Min(width, height) / 2);
                if (fittedRadius < 1) continue;
                double centerX = (minX + maxX) / 2, centerY = (minY + maxY) / 2;
                double allowedError = Math.Max(1.5, Math.Min(width, height) * .04);
                bool TolerateRoundedCornerArc(Point point)
                {
                    double dx = Math.Abs(Vector.Multiply((Vector)point, axis) - centerX) - width / 2 + fittedRadius;
                    double dy = Math.Abs(Vector.Multiply((Vector)point, normal) - centerY) - height / 2 + fittedRadius;
                    // This is the signed distance from a point to a rounded rectangle of radius
                    // fittedRadius; every simplified vertex must lie within allowedError of that
                    // boundary.
                    return Math.Abs(new Vector(Math.Max(0, dx), Math.Max(0, dy)).Length +
                        Math.Min(Math.Max(dx, dy), 0) - fittedRadius) <= allowedError;
                }
                if (simplified.Any(point => !TolerateRoundedCornerArc(point))) continue;
                bestFamilyRadius = fittedRadius;
            }
            bestArea = area;
            bestCorners = corners;
            // The radius is kept only for rounded candidates, so a sharp box found later clears
            // the radius of an earlier rounded one.
            bestFamilyRadius = roundedFamilyCandidate ? bestFamilyRadius : null;
        }
        if (bestCorners is null) return null;
        var outline = new StreamGeometry();
        using (StreamGeometryContext context = outline.Open())
        {
            context.BeginFigure(bestCorners[0], true, true);
            context.PolyLineTo(bestCorners[1..], true, false);
        }
        outline.Freeze();
        var length = bestCorners[1] - bestCorners[0];
        var breadth = bestCorners[2] - bestCorners[1];
        double rotation = Math.Atan2(length.Y, length.X) * 180 / Math.PI;
        // The angle is folded into 0..180 degrees and then into −45..45, with width and height
        // swapped when the first side runs closer to vertical.
        rotation = (rotation + 360) % 180;
        return rotation > 45 && rotation <= 135
            ? new RectangleShape(outline, breadth.Length, length.Length, rotation - 90, bestFamilyRadius)
            : new RectangleShape(outline, length.Length, breadth.Length,
                rotation > 135 ? rotation - 180 : rotation, bestFamilyRadius);
    }

    private static bool OverlapCircles(ObjectLabel first, ObjectLabel second) =>
        (first.Position - second.Position).Length < first.CircleRadius + second.CircleRadius - .00000001;

    /// <summary>
    /// The inner circle must lie completely inside the outer one and be at least 2 pixels, or 5 %
    /// of the outer radius, smaller; nearly equal circles are not treated as nested.
    /// </summary>
    private static bool IsInnerCircle(ObjectLabel inner, ObjectLabel outer) =>
        inner.CircleRadius + (inner.Position - outer.Position).Length <= outer.CircleRadius &&
        outer.CircleRadius - inner.CircleRadius >
            Math.Max(2, 0.05 * outer.CircleRadius);

    /// <summary>
    /// Two cores are the same when their centres are within 65 % of the larger radius and neither
    /// is nested inside the other.
    /// </summary>
    private static bool SameDarkCore(ObjectLabel first, ObjectLabel second) =>
        (first.Position - second.Position).Length <=
            0.65 * Math.Max(first.CircleRadius, second.CircleRadius) &&
        !IsInnerCircle(first, second) && !IsInnerCircle(second, first);

    private static void AddInnerCircle(GeometryGroup interiors, ObjectLabel inner, double mmPerPixel)
    {
        double radiusMm = inner.CircleRadius * mmPerPixel;
        // Openings under 500 mm² are not added.
        if (Math.PI * radiusMm * radiusMm < MinimumInteriorAreaMm2) return;
        var round = ClosedPolyline.CreateCircle(inner.Position, inner.CircleRadius).Geometry();
        // A circle already covered by an existing opening, or matching one within 2 pixels in
        // centre and 4 pixels in size, is not added a second time.
        if (interiors.Children.Any(existing =>
            existing.FillContainsWithDetail(round) == IntersectionDetail.FullyContains ||
            ((existing.Bounds.Location + new Vector(existing.Bounds.Width / 2, existing.Bounds.Height / 2)) -
                inner.Position).Length <= 2 && Math.Abs(existing.Bounds.Width - 2 * inner.CircleRadius) <= 4 &&
                Math.Abs(existing.Bounds.Height - 2 * inner.CircleRadius) <= 4)) return;
        round.Freeze();
        interiors.Children.Add(round);
    }

    private static IReadOnlyList<RecognizedObject> MergeOverlappingCircles(
        List<RecognizedObject> objects,
        double mmPerPixel)
    {
        var kept = new List<int>();
        var removed = new HashSet<int>();
        // Circles are processed largest first, so any circle overlapping an already kept one is
        // removed, and a fully enclosed smaller circle is added to the kept one's openings.
        foreach (int index in Enumerable.Range(0, objects.Count)
            .Where(index => objects[index].Label.CircleRadius > 0)
            .OrderByDescending(index => objects[index].Label.CircleRadius))
        {
            RecognizedObject candidate = objects[index];
            int outerIndex = kept.FindIndex(other =>
                OverlapCircles(objects[other].Label, candidate.Label));
            if (outerIndex < 0)
            {
                kept.Add(index);
                continue;
            }
            removed.Add(index);
            int keptIndex = kept[outerIndex];
            RecognizedObject outer = objects[keptIndex];
            // A removed circle that only partly overlaps the kept one is dropped without becoming
            // an opening.
            if (candidate.Label.CircleRadius >= outer.Label.CircleRadius ||
                candidate.Label.CircleRadius + (candidate.Label.Position - outer.Label.Position).Length >
                    outer.Label.CircleRadius)
                continue;
            var interior = new GeometryGroup { FillRule = FillRule.Nonzero };
            if (outer.Interior is GeometryGroup existing)
                foreach (Geometry child in existing.Children) interior.Children.Add(child);
            else if (outer.Interior is { } shape) interior.Children.Add(shape);
            AddInnerCircle(interior, candidate.Label, mmPerPixel);
            interior.Freeze();
            objects[keptIndex] = outer with { Interior = interior };
        }
        return [.. objects.Where((_, index) => !removed.Contains(index))];
    }

    private static ObjectLabel? DetectCircleAfterDeburring(Geometry original, double mmPerPixel)
    {
        // Burrs up to 0.25 mm are removed before circle detection; the result must stay a single
        // figure and keep at least 90 % of the area.
        PathGeometry flattened = RemoveProtrusions(original, 0.25 / mmPerPixel, null).GetFlattenedPathGeometry();
        if (flattened.Figures.Count != 1 ||
            flattened.GetArea() < 0.9 * original.GetArea()) return null;
        var points = new List<Point> { flattened.Figures[0].StartPoint };
        foreach (PathSegment segment in flattened.Figures[0].Segments)
            if (segment is PolyLineSegment poly) points.AddRange(poly.Points);
            else if (segment is LineSegment line) points.Add(line.Point);
        return points.Count >= 6
            ? DetectCircle(points, (long)Math.Round(2 * flattened.GetArea()))
            : null;
    }

    private static ObjectLabel? DetectCircle(List<Point> points, long doubleArea) =>
        DetectCircle(points, doubleArea, false, out _);

    private static ObjectLabel? DetectCircle(List<Point> points, long doubleArea,
        bool allowPartial, out bool partial)
    {
        partial = false;
        double minimumX = points.Min(static point => point.X), minimumY = points.Min(static point => point.Y);
        double width = points.Max(static point => point.X) - minimumX;
        double height = points.Max(static point => point.Y) - minimumY;
        double radius = (width + height) / 4;
        if (radius < 2) return null;
        Point[] unique = [.. points.Distinct().OrderBy(static point => point.X).ThenBy(static point => point.Y)];
        var hull = new List<Point>();
        void BuildHull(IEnumerable<Point> orderedPoints)
        {
            int minimum = hull.Count;
            foreach (Point candidate in orderedPoints)
            {
                // Points that would make a clockwise or straight turn are removed, which keeps the
                // hull counter-clockwise and free of collinear points.
                while (hull.Count >= minimum + 2 &&
                    Vector.CrossProduct(hull[^1] - hull[^2], candidate - hull[^1]) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(candidate);
            }
        }
        BuildHull(unique);
        // Each pass of the monotone chain ends with the first point of the next pass, so the last
        // point is dropped to avoid listing it twice in the hull.
        hull.RemoveAt(hull.Count - 1);
        BuildHull(Enumerable.Reverse(unique));
        hull.RemoveAt(hull.Count - 1);
        if (hull.Count < 6) return null;
        Point initial = hull[0];
        Vector weightedCenter = new();
        double signedHullArea = 0;
        for (int index = 1; index < hull.Count - 1; index++)
        {
            Vector first = hull[index] - initial, second = hull[index + 1] - initial;
            double cross = Vector.CrossProduct(first, second);
            weightedCenter += (first + second) * cross;
            signedHullArea += cross;
        }
        // The hull is fanned from its first point; each triangle's centroid is weighted by its
        // doubled area, so dividing by 3·signedHullArea gives the area centroid of the hull.
        var center = initial + weightedCenter / (3 * signedHullArea);
        double perimeter = 0, longestEdge = 0, minimumWidth = double.PositiveInfinity;
        double areaScatter = 0, maximumWidth = 0;
        for (int index = 0; index < hull.Count; index++)
        {
            Point edgeStart = hull[index];
            Vector edge = hull[(index + 1) % hull.Count] - edgeStart;
            double length = edge.Length;
            double startRadius = (edgeStart - center).Length - radius;
            double midpointRadius = (edgeStart + edge / 2 - center).Length - radius;
            double endRadius = (edgeStart + edge - center).Length - radius;
            areaScatter += length * (startRadius * startRadius + 4 * midpointRadius * midpointRadius +
                endRadius * endRadius) / 6;
            perimeter += length;
            longestEdge = Math.Max(longestEdge, length);
            // The largest distance of any hull point from this edge's line is the hull's width
            // across the edge; the minimum over all edges is the narrowest width, the maximum is
            // the widest.
            double distance = hull.Max(point => Vector.CrossProduct(edge, point - edgeStart)) / length;
            minimumWidth = Math.Min(minimumWidth, distance);
            maximumWidth = Math.Max(maximumWidth, distance);
        }

        // circularity compares hull area to perimeter squared; signedHullArea is twice the area,
        // so an ideal circle gives 2π·2πr²/(2πr)² = 1.
        double circularity = 2 * Math.PI * signedHullArea / (perimeter * perimeter);
        double roundnessTolerance = Math.Clamp(1 - radius / 10, 0, 1);
        double residualScatter = Math.Sqrt(areaScatter / perimeter);
        double widthRatio = minimumWidth / maximumWidth;
        double fillRatio = doubleArea / signedHullArea;
        // A closed outline counts as a circle when all five tests hold: its widths are nearly
        // equal, its hull area is close to a disc of that perimeter, it fills most of its hull, it
        // has no long straight edge, and its hull stays near the mean radius. The
        // roundnessTolerance term eases the thresholds for radii under 10 pixels, e.g. radius 5
        // gives 0.5 and lowers the width ratio bound from 0.8 to 0.76.
        bool detected = widthRatio >= 0.8 - 0.08 * roundnessTolerance &&
            circularity >= 0.88 - 0.02 * roundnessTolerance &&
            fillRatio >= .75 &&
            longestEdge <= Math.Max(3, 0.7 * minimumWidth) &&
            residualScatter <= Math.Max(.7, radius * .13);
        bool fullyRadial = widthRatio >= .76 - .05 * roundnessTolerance &&
            circularity >= .91 - .02 * roundnessTolerance &&
            fillRatio >= .6 &&
            longestEdge <= Math.Max(2, radius * 1.12) &&
            residualScatter <= Math.Max(.8, radius * .15);
        bool smallClosedArc = radius <= 16 &&
            widthRatio >= .7 && circularity >= .84 && fillRatio >= .72 &&
            longestEdge <= Math.Max(2.5, minimumWidth * .65) &&
            residualScatter <= Math.Max(.9, radius * .18);
        bool RadiallyUniform()
        {
            if (widthRatio < .72 || fillRatio < .62 || circularity < .84 ||
                longestEdge > Math.Max(3, .7 * minimumWidth)) return false;
            var extents = new double[36];
            for (int step = 0; step < 36; step++)
            {
                double angle = 2 * Math.PI * step / 36;
                var direction = new Vector(Math.Cos(angle), Math.Sin(angle));
                extents[step] = hull.Max(point => Vector.Multiply(point - center, direction));
            }
            Array.Sort(extents);
            // Of 36 sorted support extents, the middle two average to the median; a circle must
            // have at least 30 of them within 9.5 % (at least 0.65 pixels) of it.
            double median = (extents[17] + extents[18]) / 2;
            double tolerance = Math.Max(.65, median * .095);
            return extents.Count(extent => Math.Abs(extent - median) <= tolerance) >= 30;
        }
        if (!detected && !fullyRadial && !smallClosedArc && !RadiallyUniform())
        {
            bool roughlyRound = widthRatio >= 0.68 && circularity >= 0.81 && fillRatio >= 0.56;
            ObjectLabel? fittedArc = allowPartial || roughlyRound
                ? FitPartialCircle(hull, doubleArea / 2d) : null;
            if (fittedArc is null) return null;
            if (roughlyRound &&
                fittedArc.CircleRadius >= 0.4 * Math.Max(width, height) &&
                fittedArc.CircleRadius <= 0.58 * Math.Min(width, height) &&
                (fittedArc.Position - center).Length <= .16 * fittedArc.CircleRadius)
                return fittedArc with { CircleRadius = minimumWidth / 2 };
            // A partial arc is returned only when the caller allows it, and partial tells the
            // caller which kind of result it received.
            partial = allowPartial;
            return allowPartial ? fittedArc : null;
        }
        // The radius is half the narrowest width, so a slightly oval outline gets a circle no
        // wider than its thin side.
        return new ObjectLabel(center, minimumWidth / 2);
    }

    private static ObjectLabel? FitPartialCircle(IReadOnlyList<Point> hull, double area)
    {
        if (hull.Count < 8) return null;
        var seed = new Point(hull.Average(static point => point.X), hull.Average(static point => point.Y));
        double xx = 0, xy = 0, yy = 0, xz = 0, yz = 0;
        foreach (Point point in hull)
        {
            Vector offset = point - seed;
            double weight = offset.LengthSquared;
            xx += offset.X * offset.X; xy += offset.X * offset.Y; yy += offset.Y * offset.Y;
            xz += offset.X * weight / 2; yz += offset.Y * weight / 2;
        }
        double determinant = xx * yy - xy * xy;
        if (determinant <= 0) return null;
        // This is the closed-form least-squares circle fit (Kåsa) relative to the point centroid;
        // a zero or negative determinant means the points are collinear and no centre exists.
        Point center = seed + new Vector((yy * xz - xy * yz) / determinant,
            (xx * yz - xy * xz) / determinant);
        double radius = hull.Average(point => (point - center).Length);
        // Arcs shorter than 3 pixels in radius, or whose outline covers less than 12 % of the
        // fitted disc, are rejected as too weak to trust.
        if (radius < 3 || area < Math.PI * Math.Pow(radius, 2) * 0.12) return null;
        var occupied = new bool[16];
        double tolerance = Math.Max(0.85, 0.065 * radius);
        int close = 0;
        foreach (Point point in hull)
        {
            Vector offset = point - center;
            if (Math.Abs(offset.Length - radius) > tolerance) continue;
            double angle = Math.Atan2(offset.Y, offset.X) + Math.PI;
            // Atan2 is shifted into 0..2π and split into 16 sectors; the arc must reach at least
            // 10 of them, about 225 degrees, and 85 % of hull points must lie near the radius.
            occupied[(int)(angle * 16 / (2 * Math.PI)) % 16] = true;
            close++;
        }
        return close >= 0.85 * hull.Count && occupied.Count(static item => item) >= 10 ?
            new ObjectLabel(center, radius) : null;
    }

    private static List<Point> SimplifyRectangleCandidate(
        List<Point> points,
        double originalArea,
        double tolerance)
    {
        if (points.Count < 5 || tolerance < 0.5) return points;
        Point anchor = points[0];
        // Douglas–Peucker simplification on a closed ring: the two seeds are the first point and
        // the point farthest from it, and the ring is closed again by appending the first point.
        int second = Enumerable.Range(1, points.Count - 1)
            .MaxBy(index => (points[index] - anchor).LengthSquared);
        var ring = points.Append(anchor).ToArray();
        var keep = new bool[ring.Length];
        keep[0] = keep[second] = keep[^1] = true;
        var pending = new Stack<(int Start, int End)>();
        pending.Push((0, second));
        pending.Push((second, ring.Length - 1));
        while (pending.TryPop(out var segment))
        {
            Point start = ring[segment.Start];
            Vector span = ring[segment.End] - start;
            double spanSquared = span.LengthSquared;
            int farthest = -1;
            double farthestDistance = tolerance * tolerance;
            for (int index = segment.Start + 1; index < segment.End; index++)
            {
                Vector point = ring[index] - start;
                double t = spanSquared > 0 ?
                    Math.Clamp(Vector.Multiply(point, span) / spanSquared, 0, 1) : 0;
                Vector projected = point - span * t;
                double distance = projected.LengthSquared;
                if (distance <= farthestDistance) continue;
                farthest = index;
                farthestDistance = distance;
            }
            if (farthest < 0) continue;
            keep[farthest] = true;
            pending.Push((segment.Start, farthest));
            pending.Push((farthest, segment.End));
        }
        var simplified = points.Where((_, index) => keep[index]).ToList();
        // Fewer than three kept points makes no polygon, and keeping every point gains nothing, so
        // both cases return the input list.
        if (simplified.Count < 3 || simplified.Count == points.Count) return points;
        double signedSimplifiedArea = 0;
        for (int index = 0; index < simplified.Count; index++)
            signedSimplifiedArea += Vector.CrossProduct((Vector)simplified[index],
                (Vector)simplified[(index + 1) % simplified.Count]);
        // The shoelace sum gives twice the signed area, which is compared directly with
        // originalArea (also doubled); a change of more than 15 % means simplification removed
        // real shape, so the raw points are kept.
        if (Math.Abs(signedSimplifiedArea - originalArea) >
            Math.Abs(originalArea) * 0.15) return points;
        var loop = new ClosedPolyline(simplified.Select(point => new ContourVertex(point, 0)));
        return loop.Validate(out _) ? simplified : points;
    }

    internal sealed record ObjectLabel(Point Position, double CircleRadius);

    internal sealed record RectangleShape(
        Geometry Outline,
        double Width,
        double Height,
        double Angle,
        double? DetectedRadius = null);

    internal sealed record RecognizedObject(ObjectLabel Label, Geometry Outline, RectangleShape? Rectangle = null)
    {
        internal Point ScaleCenter { get; init; } =
            Outline.Bounds.Location + new Vector(Outline.Bounds.Width / 2, Outline.Bounds.Height / 2);
        internal ParametricFigureDefinition Wave { get; init; }
        internal Geometry? Interior { get; init; }
        internal bool HasProtectionFrame { get; init; }
        internal double? ProtectionWidthMm { get; init; }
        internal double? ProtectionHeightMm { get; init; }
        internal double ProtectionOffsetMm { get; init; }
        internal IReadOnlyDictionary<int, int> InteriorDepths { get; init; } = new Dictionary<int, int>();
        internal IReadOnlyDictionary<int, double> InteriorOffsets { get; init; } = new Dictionary<int, double>();
        internal Geometry? OriginalOutline { get; init; }
        internal Vector? OriginalScale { get; init; }
        internal Geometry? OriginalInterior { get; init; }
        internal bool OriginalInteriorCaptured { get; init; }
        internal Point? PartialCoreAnchor { get; init; }
        internal bool RectangleMergePending { get; init; }
        internal bool HasBuiltShape { get; init; }
        internal bool IsGeometricShape { get; init; }
        internal bool IsStamp { get; init; }
        internal bool IsCutPart { get; init; }
        internal Guid? CutGroupId { get; init; }
        internal double? CutDepthOffsetMm { get; init; }
        internal bool IsCutDepthReference { get; init; }
        internal bool IsLocalRecognitionObject { get; init; }
        internal int? PhotoScanAlternativeId { get; init; }
        internal bool IsRecognitionTemplate { get; init; }
        internal bool KeepHandleGapOpen { get; init; }
        internal double? MeasuredCutWidthMm { get; init; }
        internal double? DetectedDiameterMm { get; init; }
        internal double ContourAllowanceMm { get; init; }
        internal double Rotation { get; init; }
        internal Vector? DiameterAxis { get; init; }
    }
}
