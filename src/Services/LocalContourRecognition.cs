using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ShadowBoardDesigner.Services;

internal static class LocalContourRecognition
{
    /// <summary>
    /// Re-traces the outline inside area and merges it with the part of original outside it.
    /// Returns null when nothing is recognised there, when the result no longer fills the
    /// interiors, or when appending adds no area and yields only one outline.
    /// </summary>
    internal static Replacement? Replace(Geometry original, BitmapSource bitmap, byte[] gray, Int32Rect crop, Int32Rect area, double mmPerPixel, Geometry interiors, Geometry neighbors, byte[] ink, bool keepHandleGapOpen = false, IReadOnlyList<Geometry>? rejectedFigures = null, bool appendOriginal = false, bool exteriorOnly = false)
    {
        // Combine tolerance is a fixed 0.025 mm expressed in pixels; at 0.1 mm per pixel it is
        // 0.25 px.
        double tolerance = 0.025 / mmPerPixel;
        RectangleGeometry region = new(new Rect(area.X, area.Y, area.Width, area.Height));
        // Recognition works in crop-local pixels, so every traced shape is shifted by the crop
        // origin before it meets original, region or neighbors.
        Matrix translation = new(1, 0, 0, 1, crop.X, crop.Y);
        Geometry? smoothBlackArea = null;
        var cornerSources = new List<Geometry>();
        var objects = BinaryPolygonRecognition.Recognize(bitmap, mmPerPixel, gray, out string scanNotice, false, ink, null, false, false, traced => smoothBlackArea = LocalBlackPixelArea.FromTrace(traced, crop, area), cornerSourceAvailable: source => cornerSources.Add(BoardRecessProfile.Transform(source, translation)));
        Geometry localBlackArea = smoothBlackArea ?? LocalBlackPixelArea.Read(bitmap, crop, area);
        if (exteriorOnly) objects = ExteriorObjects(objects, mmPerPixel);
        // Part of the existing outline inside area; in the default mode neighbours are trimmed
        // against this rather than the whole area.
        Geometry enclosed = Geometry.Combine(original, region, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute);
        Geometry neighborReplacement = !neighbors.IsEmpty()
            ? (keepHandleGapOpen
                ? Geometry.Combine(neighbors, region, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute)
                : Geometry.Combine(neighbors, enclosed, GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute))
            : Geometry.Empty;
        var replacement = new GeometryGroup { FillRule = FillRule.Nonzero };
        BinaryPolygonRecognition.RecognizedObject? shape = null;
        foreach (var item in objects)
        {
            Rect bounds = item.Outline.Bounds;
            Geometry? unadjustedOutline = item.OriginalOutline;
            if (unadjustedOutline is not null) bounds.Union(unadjustedOutline.Bounds);
            bounds.Offset(crop.X, crop.Y);
            // Bounds include the pre-adjustment outline, so an object whose adjusted outline left
            // the area is still kept when its earlier outline reached in.
            if (!region.Bounds.IntersectsWith(bounds)) continue;
            var displayItem = RejectedFigureRecognition.Apply(item, rejectedFigures ?? Array.Empty<Geometry>(), mmPerPixel, translation);
            Geometry outline = displayItem.Outline;
            if (displayItem.Rectangle is { } rectangle)
            {
                double radius = BinaryPolygonRecognition.RectangleCornerRadius(rectangle, mmPerPixel) / mmPerPixel;
                Point center = displayItem.ScaleCenter; Rect rect = new(center.X - rectangle.Width / 2, center.Y - rectangle.Height / 2, rectangle.Width, rectangle.Height);
                outline = new RectangleGeometry(rect, radius, radius, new RotateTransform(rectangle.Angle, center.X, center.Y));
            }
            Geometry translatedOutline = BoardRecessProfile.Transform(outline, translation);
            // Intersecting with the region is skipped when the shape already lies inside it.
            // translatedOutline then stays the same instance, which the reference check further
            // down relies on.
            Geometry filled = region.Bounds.Contains(translatedOutline.Bounds) ? translatedOutline : Geometry.Combine(translatedOutline, region, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute);
            filled = LocalBlackPixelArea.Constrain(filled, localBlackArea);
            if (!neighborReplacement.IsEmpty())
            {
                Rect fillBounds = neighborReplacement.Bounds;
                // The exclusion runs only when CoveredArea reports overlap, so a shape that merely
                // shares bounds with a neighbour keeps its reference identity.
                if (fillBounds.IntersectsWith(filled.Bounds) && BoardRecessProfile.CoveredArea(neighborReplacement, filled) is not null)
                    filled = Geometry.Combine(filled, neighborReplacement, GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute);
            }
            if (exteriorOnly) filled = Exterior(filled, tolerance);
            foreach (var component in SplitComponents(filled, tolerance).Where(g => !g.IsEmpty()))
            {
                replacement.Children.Add(component);
                // Only a shape that came through every step untouched keeps its recognised
                // metadata; a clipped or split shape leaves shape null and takes the merge path.
                if (ReferenceEquals(component, translatedOutline))
                    shape = TranslateShape(displayItem with { Outline = outline }, translation);
            }
        }
        if (replacement.Children.Count == 0) return null;
        var originalOutside = Geometry.Combine(original, region, GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute);
        // Fast path: a whole-crop re-trace with nothing of the original outside the area, exactly
        // one component and intact interiors replaces the outline outright and keeps the
        // recognised shape.
        if (!appendOriginal && area == crop && originalOutside.IsEmpty() && replacement.Children.Count == 1 && shape is not null
            && (interiors.IsEmpty() || replacement.Children[0].FillContains(interiors, tolerance, ToleranceType.Absolute)))
        {
            // Rectangles and circles are already exact primitives, so only free-form traces are
            // refined and given back their traced corners.
            Geometry singleOutline = shape.Rectangle is not null || shape.Label.CircleRadius > 0
                ? replacement.Children[0]
                : RecognizedContourRefinement.Apply(replacement.Children[0], mmPerPixel, new Rect(crop.X, crop.Y, crop.Width, crop.Height), includePartialRectangles: !RejectedFigureRecognition.Matches(replacement.Children[0], rejectedFigures ?? Array.Empty<Geometry>(), mmPerPixel), keepHandleGapOpen: keepHandleGapOpen);
            if (exteriorOnly) singleOutline = Exterior(singleOutline, tolerance);
            singleOutline = LocalContourNodeReduction.Apply(singleOutline, mmPerPixel);
            if (shape.Rectangle is null && shape.Label.CircleRadius <= 0) singleOutline = RetainCornerSources(singleOutline);
            // Refinement or node reduction may have cut into an interior, so containment is
            // checked again before freezing.
            if (!interiors.IsEmpty() && !singleOutline.FillContains(interiors, tolerance, ToleranceType.Absolute)) return null;
            singleOutline.Freeze();
            shape.Outline.Freeze();
            shape.OriginalOutline?.Freeze();
            shape.Interior?.Freeze();
            shape.Rectangle?.Outline.Freeze();
            return new(singleOutline, shape with { Outline = singleOutline }, HasJoinedArea: true);
        }
        // When appending, the whole original is kept and the trace only adds to it; otherwise only
        // the original outside the area survives and the inside is replaced.
        Geometry originalOutline = appendOriginal ? original : originalOutside;
        PathGeometry activeReplacement = Geometry.Combine(originalOutline, replacement, GeometryCombineMode.Union, null, tolerance, ToleranceType.Absolute);
        var contourAwareReplacement = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var component in SplitComponents(activeReplacement, tolerance))
            contourAwareReplacement.Children.Add(RecognizedContourRefinement.Apply(component, mmPerPixel, new Rect(crop.X, crop.Y, crop.Width, crop.Height), includePartialRectangles: !RejectedFigureRecognition.Matches(component, rejectedFigures ?? Array.Empty<Geometry>(), mmPerPixel), keepHandleGapOpen: keepHandleGapOpen));
        // Refinement may spread a component past the area, so it is clipped back before neighbours
        // are removed and the outside part is joined back in.
        activeReplacement = Geometry.Combine(contourAwareReplacement, region, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute);
        if (!neighborReplacement.IsEmpty())
            activeReplacement = Geometry.Combine(activeReplacement, neighborReplacement, GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute);
        activeReplacement = Geometry.Combine(originalOutline, activeReplacement, GeometryCombineMode.Union, null, tolerance, ToleranceType.Absolute);
        if (exteriorOnly) activeReplacement = PathGeometry.CreateFromGeometry(Exterior(activeReplacement, tolerance));
        if (!interiors.IsEmpty() && !activeReplacement.FillContains(interiors, tolerance, ToleranceType.Absolute)) return null;
        // Separate components are allowed here; each still has to be closed and pass contour
        // validation.
        PathGeometry? validated = ValidOutline(activeReplacement, tolerance, allowComponents: true);
        if (validated is null) return null;
        // The component sharing the most area with the original comes first and becomes the main
        // outline; the rest are returned as extra objects.
        Geometry[] outlines = SplitComponents(validated, tolerance).OrderByDescending(component => Geometry.Combine(component, original, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute).GetArea()).ToArray();
        if (outlines.Length == 0) return null;
        if (!interiors.IsEmpty())
        {
            int interiorIndex = Array.FindIndex(outlines, component => component.FillContains(interiors, tolerance, ToleranceType.Absolute));
            if (interiorIndex < 0) return null;
            (outlines[0], outlines[interiorIndex]) = (outlines[interiorIndex], outlines[0]);
        }
        for (int i = 0; i < outlines.Length; i++)
        {
            Geometry reduced = LocalContourNodeReduction.Apply(outlines[i], mmPerPixel);
            reduced = RetainCornerSources(reduced);
            // The reduced main outline is accepted only if it still holds the interiors; otherwise
            // the unreduced one is kept.
            if (i != 0 || interiors.IsEmpty() || reduced.FillContains(interiors, tolerance, ToleranceType.Absolute)) outlines[i] = reduced;
            outlines[i].Freeze();
        }
        // Appending counts as joined only when the main outline adds more than a negligible area
        // outside the original.
        bool hasJoinedArea = !appendOriginal || Geometry.Combine(outlines[0], original, GeometryCombineMode.Exclude, null, .001, ToleranceType.Absolute).GetArea(.001, ToleranceType.Absolute) > .000000001;
        if (!hasJoinedArea && outlines.Length == 1) return null;
        return new(outlines[0], AdditionalObjects: outlines.Skip(1).ToArray(), HasJoinedArea: hasJoinedArea);
        // Applies every traced corner source whose bounds touch the target; sources are in board
        // coordinates.
        Geometry RetainCornerSources(Geometry target)
        {
            foreach (var source in cornerSources)
                if (source.Bounds.IntersectsWith(target.Bounds))
                    target = ScanCornerRetention.Apply(source, target, mmPerPixel, region.Bounds);
            return target;
        }
    }

    internal sealed record Replacement(Geometry Outline, BinaryPolygonRecognition.RecognizedObject? Shape = null, IReadOnlyList<Geometry>? AdditionalObjects = null, bool HasJoinedArea = true);

    /// <summary>
    /// Finds objects in area that existing outlines do not already mostly cover; results are in
    /// board coordinates and reduced to exterior outlines.
    /// </summary>
    internal static IReadOnlyList<BinaryPolygonRecognition.RecognizedObject> RecognizeFreeArea(BitmapSource bitmap, byte[] gray, Int32Rect area, double mmPerPixel, out string scanNotice, IReadOnlyList<Geometry> existing, IReadOnlyList<BinaryPolygonRecognition.ObjectLabel>? nearbyCircles, byte[] ink, IReadOnlyList<Geometry>? rejectedFigures = null)
    {
        var matrix = new Matrix(1, 0, 0, 1, area.X, area.Y);
        var objects = BinaryPolygonRecognition.Recognize(bitmap, mmPerPixel, gray, out scanNotice, false, ink, nearbyCircles, true, false, null).Select(item => TranslateShape(item, matrix));
        return ExteriorObjects(objects.Select(item =>
        {
            var recognized = RejectedFigureRecognition.Apply(item, rejectedFigures ?? Array.Empty<Geometry>(), mmPerPixel, Matrix.Identity);
            if (recognized.Rectangle is not null || recognized.Label.CircleRadius > 0) return recognized;
            // Only outlines changed by rejected-figure matching are refined again; an untouched
            // trace keeps its instance.
            Geometry outline = ReferenceEquals(recognized.Outline, item.Outline)
                ? recognized.Outline
                : RecognizedContourRefinement.Apply(recognized.Outline, mmPerPixel, new Rect(area.X, area.Y, area.Width, area.Height), includePartialRectangles: false, keepHandleGapOpen: false);
            return ReferenceEquals(outline, recognized.Outline) ? recognized : recognized with { Outline = outline };
        }).Where(item => !item.Outline.IsEmpty()).Where(item => !Covered(item.Outline)).ToArray(), mmPerPixel);
        // A candidate counts as covered when one existing outline overlaps at least 90% of its
        // area. The bounds test only screens out cases before the costlier Combine. An empty
        // candidate counts as covered.
        bool Covered(Geometry candidate)
        {
            double tolerance = 0.025 / mmPerPixel, area = candidate.GetArea(tolerance, ToleranceType.Absolute);
            if (area <= 0) return true;
            foreach (var item in existing)
            {
                Rect intersection = Rect.Intersect(item.Bounds, candidate.Bounds);
                if (!intersection.IsEmpty && intersection.Width * intersection.Height >= .9 * area && Geometry.Combine(item, candidate, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute).GetArea(tolerance, ToleranceType.Absolute) >= .9 * area) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Drops holes and interior data, then removes any object that lies wholly inside a larger one.
    /// </summary>
    private static IReadOnlyList<BinaryPolygonRecognition.RecognizedObject> ExteriorObjects(IReadOnlyList<BinaryPolygonRecognition.RecognizedObject> objects, double mmPerPixel)
    {
        double tolerance = 0.025 / mmPerPixel;
        var candidates = objects.Select(item => item with
        {
            Outline = Exterior(item.Outline, tolerance),
            OriginalOutline = item.OriginalOutline is { } original ? Exterior(original, tolerance) : null,
            Interior = null,
            OriginalInterior = null,
            OriginalInteriorCaptured = false,
            InteriorDepths = new Dictionary<int, int>(),
            InteriorOffsets = new Dictionary<int, double>()
        }).Select(item => (Item: item, Bounds: item.Outline.Bounds, Area: item.Outline.GetArea())).ToArray();
        return candidates.Where(candidate => !candidates.Any(other => other.Area > candidate.Area && other.Bounds.Contains(candidate.Bounds) && other.Item.Outline.FillContains(candidate.Item.Outline, tolerance, ToleranceType.Absolute))).Select(candidate => candidate.Item).ToArray();
    }

    /// <summary>
    /// Keeps only closed, filled figures not enclosed by a larger figure, which removes holes. An
    /// outline with at most one such figure is returned unchanged, even when that figure is open.
    /// </summary>
    private static Geometry Exterior(Geometry outline, double tolerance)
    {
        var path = PathGeometry.CreateFromGeometry(outline);
        var figures = path.Figures.Where(figure => figure.IsClosed && figure.IsFilled)
            .Select(figure => new PathGeometry([figure.CloneCurrentValue()], FillRule.Nonzero, path.Transform))
            .Select(shape => (Shape: shape, Bounds: shape.Bounds, Area: shape.GetArea())).ToArray();
        if (figures.Length <= 1) return outline;
        // The source transform is copied because the figures are cloned untransformed.
        var exterior = new PathGeometry { FillRule = FillRule.Nonzero, Transform = path.Transform };
        foreach (var figure in figures.Where(figure => !figures.Any(other => other.Area > figure.Area && other.Bounds.Contains(figure.Bounds) && other.Shape.FillContains(figure.Shape, tolerance, ToleranceType.Absolute))))
            exterior.Figures.Add(figure.Shape.Figures[0].CloneCurrentValue());
        exterior.Freeze();
        return exterior;
    }

    private static BinaryPolygonRecognition.RecognizedObject TranslateShape(BinaryPolygonRecognition.RecognizedObject item, Matrix translation)
    {
        Geometry outline = BoardRecessProfile.Transform(item.Outline, translation);
        Geometry? originalOutline = item.OriginalOutline is { } original ? BoardRecessProfile.Transform(original, translation) : null;
        var rectangle = item.Rectangle is { } it ? it with { Outline = BoardRecessProfile.Transform(it.Outline, translation) } : null;
        outline.Freeze(); originalOutline?.Freeze(); rectangle?.Outline.Freeze();
        // The with expression copies the label, scale centre, interiors and anchor unchanged, so
        // they are moved explicitly here.
        return item with
        {
            Outline = outline,
            OriginalOutline = originalOutline,
            Rectangle = rectangle,
            Label = item.Label with { Position = translation.Transform(item.Label.Position) },
            ScaleCenter = translation.Transform(item.ScaleCenter),
            Interior = TransformInteriors(item.Interior, translation),
            PartialCoreAnchor = item.PartialCoreAnchor is { } p ? translation.Transform(p) : null
        };
    }

    /// <summary>
    /// Transforms each child of a group separately, so the separate interior pieces survive as
    /// separate children.
    /// </summary>
    internal static Geometry? TransformInteriors(Geometry? original, Matrix matrix)
    {
        if (original is null) return null;
        var transformed = new GeometryGroup { FillRule = FillRule.Nonzero };
        if (original is GeometryGroup group)
            foreach (var child in group.Children) transformed.Children.Add(BoardRecessProfile.Transform(child, matrix));
        else transformed.Children.Add(BoardRecessProfile.Transform(original, matrix));
        transformed.Freeze();
        return transformed;
    }

    /// <summary>
    /// Groups figures into components made of one outermost figure and every figure it encloses,
    /// including nested ones. A geometry with at most one figure is returned as the same instance.
    /// </summary>
    private static IEnumerable<Geometry> SplitComponents(Geometry geometry, double tolerance)
    {
        var path = geometry as PathGeometry ?? PathGeometry.CreateFromGeometry(geometry);
        if (path.Figures.Count <= 1) { yield return geometry; yield break; }
        var figures = path.Figures
            .Select(figure => new PathGeometry([figure.CloneCurrentValue()], path.FillRule, path.Transform))
            .Select(shape => (Shape: shape, Area: shape.GetArea(), Bounds: shape.Bounds)).ToArray();
        foreach (var figure in figures.Where(figure => !figures.Any(other => Encloses(other, figure))))
        {
            var component = figure.Shape.CloneCurrentValue();
            foreach (var inner in figures.Where(inner => Encloses(figure, inner)))
                component.Figures.Add(inner.Shape.Figures[0].CloneCurrentValue());
            yield return component;
        }

        bool Encloses((PathGeometry Shape, double Area, Rect Bounds) outer, (PathGeometry Shape, double Area, Rect Bounds) inner)
        {
            if (ReferenceEquals(outer.Shape, inner.Shape) || outer.Area <= inner.Area) return false;
            Rect bounds = outer.Bounds;
            // Slack of twice the tolerance so a hole touching its outer edge still counts as
            // enclosed.
            bounds.Inflate(2 * tolerance, 2 * tolerance);
            return bounds.Contains(inner.Bounds) && outer.Shape.FillContains(inner.Shape, tolerance, ToleranceType.Absolute);
        }
    }

    /// <summary>
    /// Joins fill to original only when they overlap; the result must come out as a single valid
    /// closed outline or null.
    /// </summary>
    internal static PathGeometry? Fill(Geometry original, Geometry fill, double mmPerPixel)
    {
        if (BoardRecessProfile.CoveredArea(original, fill) is null) return null;
        double tolerance = 0.025 / mmPerPixel;
        var combined = Geometry.Combine(original, fill, GeometryCombineMode.Union, null, tolerance, ToleranceType.Absolute);
        return ValidOutline(PathGeometry.CreateFromGeometry(LocalContourNodeReduction.Apply(combined, mmPerPixel)), tolerance);
    }

    /// <summary>
    /// Freezes and returns the path only when every figure is closed and every contour validates;
    /// without allowComponents exactly one figure and contour are required.
    /// </summary>
    private static PathGeometry? ValidOutline(PathGeometry result, double tolerance, bool allowComponents = false)
    {
        if (result.Figures.Count == 0 || (!allowComponents && result.Figures.Count != 1) || result.Figures.Any(figure => !figure.IsClosed))
            return null;
        var contours = PhotoLayoutContours.Read(result, tolerance);
        if (contours.Count == 0 || (!allowComponents && contours.Count != 1) || contours.Any(contour => !contour.Validate(out _)))
            return null;
        result.Freeze();
        return result;
    }
}
