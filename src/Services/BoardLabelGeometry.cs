using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Builds label outlines in millimetres, with the top-left corner of the outline's bounds at the
/// origin, so X and Y place the label on the board.
/// </summary>
internal static class BoardLabelGeometry
{
    internal const string Layer = "Laser_TEXT";
    internal const double LaserDepthMm = 0.1;
    internal const double MinimumHeightMm = 6.5;
    internal const double DefaultHeightMm = 8;
    internal const int MaximumMillingDepthMm = 6;
    internal const double MinimumMillingCharacterWidthMm = 3.1;
    internal const double MillingToolRadiusMm = 1.5;
    private const double CurveToleranceMm = 0.02;

    internal static Geometry Create(StoredBoardLabel label)
    {
        if (!double.IsFinite(label.Rotation))
            throw new ArgumentException(
                "Der Drehwinkel der Beschriftung muss eine gültige Zahl sein.");
        var outline = CreateUnrotated(label);
        // Whole turns are skipped, so the unrotated outline keeps its exact bounds.
        if (label.Rotation % 360 == 0) return outline;
        var bounds = outline.Bounds;
        // Rotation is about the bounds centre, then the result is shifted back so its bounds again
        // start at the origin.
        var rotated = BoardRecessProfile.Transform(outline,
            new RotateTransform(label.Rotation % 360,
                bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2).Value);
        var rotatedBounds = rotated.Bounds;
        var moved = BoardRecessProfile.Transform(rotated, new Matrix(
            1, 0, 0, 1, -rotatedBounds.Left, -rotatedBounds.Top));
        moved.Freeze();
        return moved;
    }

    private static Geometry CreateUnrotated(StoredBoardLabel label)
    {
        // Milling needs a depth of at least 1 mm; laser labels have no depth check here.
        if (!Enum.IsDefined(label.Kind)
            || (label.Kind == BoardLabelKind.Milling && label.DepthMm < 1))
            throw new ArgumentException(
                "Die Beschriftung hat ein ungültiges Verfahren oder eine ungültige Frästiefe.");
        if (label.Kind == BoardLabelKind.Milling
            && label.MillingCharacterWidthMm is { } characterWidth
            && (!double.IsFinite(characterWidth)
                || characterWidth < MinimumMillingCharacterWidthMm
                || characterWidth > 1000))
            throw new ArgumentException(
                "Die Buchstabenbreite der Fräsbeschriftung muss mindestens 3,1 mm betragen.");
        // Imported outlines skip the text and minimum height checks; only their height must be
        // positive.
        if (label.VectorPath is { } importedOutlines)
        {
            if (!double.IsFinite(label.X) || !double.IsFinite(label.Y)
                || !double.IsFinite(label.Height) || label.Height <= 0)
                throw new ArgumentException("Die importierte Laserbeschriftung hat ungültige Maße.");
            var imported = Geometry.Parse(importedOutlines);
            var importedBounds = imported.Bounds;
            if (importedBounds.IsEmpty || importedBounds.Width <= 0
                || importedBounds.Height <= 0)
                throw new ArgumentException("Die importierte Laserbeschriftung ist leer.");
            // Uniform scale to the requested height, e.g. an outline 50 units tall at Height 8
            // gives 0.16.
            var heightScale = label.Height / importedBounds.Height;
            var placed = BoardRecessProfile.Transform(imported, new Matrix(
                heightScale, 0, 0, heightScale, -importedBounds.Left * heightScale, -importedBounds.Top * heightScale));
            placed.Freeze();
            if (label.Kind == BoardLabelKind.Milling
                && label.MillingCharacterWidthMm is { } importedWidth)
            {
                // Widening is driven by the narrowest contour, so every contour reaches the
                // requested width.
                var contourWidths = PhotoLayoutContours.Read(placed, CurveToleranceMm, true)
                    .Select(contour => contour.Geometry().Bounds.Width)
                    .Where(width => width > 0)
                    .ToArray();
                // Scale never drops below 1, so widening only ever stretches.
                var importedScale = contourWidths.Length == 0
                    ? 1 : Math.Max(1, importedWidth / contourWidths.Min());
                return RoundForMilling(BoardRecessProfile.Transform(placed,
                    new Matrix(importedScale, 0, 0, 1, 0, 0)));
            }
            return placed;
        }
        if (string.IsNullOrWhiteSpace(label.Text) || label.Text.Any(char.IsControl)
            || !double.IsFinite(label.X) || !double.IsFinite(label.Y)
            || !double.IsFinite(label.Height) || label.Height < MinimumHeightMm)
            throw new ArgumentException(
                "Gib einen einzeiligen Text, gültige Koordinaten und mindestens 6,5 mm Schrifthöhe ein.");

        var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
            label.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        // Built at size 100 and scaled afterwards, so only the ratio to the measured bounds
        // matters.
        var formatted = new FormattedText(label.Text, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, typeface, 100, Brushes.Black,
            1);
        var glyphs = formatted.BuildGeometry(new Point());
        var fittedBounds = glyphs.Bounds;
        if (fittedBounds.IsEmpty || fittedBounds.Width <= 0 || fittedBounds.Height <= 0)
            throw new ArgumentException("Die Beschriftung enthält keine sichtbaren Zeichen.");
        // Height is fitted to the visible ink bounds, not the font's line height.
        var scale = label.Height / fittedBounds.Height;
        var horizontalScale = scale;
        if (label.Kind == BoardLabelKind.Milling
            && label.MillingCharacterWidthMm is { } requestedWidth)
        {
            var characterWidths = new List<double>();
            // Text elements keep combining marks and surrogate pairs with their base character.
            var textElements = StringInfo.GetTextElementEnumerator(label.Text);
            while (textElements.MoveNext())
            {
                var character = new FormattedText(textElements.GetTextElement(),
                    CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface,
                    100, Brushes.Black, 1).BuildGeometry(new Point());
                if (!character.Bounds.IsEmpty)
                {
                    // Blank elements such as spaces are skipped so they cannot set the narrowest
                    // width.
                    if (character.Bounds.Width > 0)
                        characterWidths.Add(character.Bounds.Width);
                }
            }
            if (characterWidths.Count > 0)
                horizontalScale = Math.Max(scale, requestedWidth / characterWidths.Min());
        }
        var outline = new GeometryGroup
        {
            Children = { glyphs },
            Transform = new MatrixTransform(horizontalScale, 0, 0, scale,
                -fittedBounds.X * horizontalScale, -fittedBounds.Y * scale)
        };
        outline.Freeze();
        // An overflowing scale makes the bounds infinite, which is rejected here.
        if (!double.IsFinite(outline.Bounds.Width))
            throw new ArgumentException("Die Beschriftung ist zu groß.");
        // Rounding to the cutter radius only applies when a character width is given.
        return label.Kind == BoardLabelKind.Milling
            && label.MillingCharacterWidthMm is not null
            ? RoundForMilling(outline) : outline;
    }

    /// <summary>
    /// Shrinking by the cutter radius and growing back removes corners and strokes the cutter
    /// cannot reach.
    /// </summary>
    private static Geometry RoundForMilling(Geometry outline)
    {
        const double radius = MillingToolRadiusMm;
        // An empty inset means no stroke is wider than the 3 mm cutter diameter.
        var insideCenters = BoardClearanceCheck.Inset(outline, radius, 1);
        if (insideCenters.IsEmpty())
            throw new ArgumentException(
                "Die Schrift ist für R1,5 mm zu fein. Bitte Schrifthöhe oder Fettschrift vergrößern.");
        var cutPath = BoardClearanceCheck.Expand(insideCenters, radius, 1);
        foreach (var contour in PhotoLayoutContours.Read(outline, CurveToleranceMm, true))
        {
            var path = contour.Geometry();
            var original = Geometry.Combine(
                outline, path, GeometryCombineMode.Intersect, null,
                CurveToleranceMm, ToleranceType.Absolute);
            // Each contour must keep at least 80% of its area after rounding, otherwise thin parts
            // would be lost.
            if (Geometry.Combine(cutPath, path, GeometryCombineMode.Intersect, null,
                CurveToleranceMm, ToleranceType.Absolute).GetArea()
                < original.GetArea() * 0.8)
            {
                throw new ArgumentException(
                    "Mit dem 3-mm-Fräser würden Buchstabenteile entfallen. Bitte eine größere oder kräftigere Schrift wählen.");
            }
        }
        var roundedBounds = cutPath.Bounds;
        // Rounding can move the bounds, so the result is shifted back to the origin.
        var rounded = BoardRecessProfile.Transform(cutPath, new Matrix(
            1, 0, 0, 1, -roundedBounds.Left, -roundedBounds.Top));
        rounded.Freeze();
        return rounded;
    }

    internal static bool Fits(StoredBoardLabel label, Geometry outline,
        double width, double height)
        => label.X >= 0 && label.Y >= 0
           && label.X + outline.Bounds.Width <= width + 1e-8
           && label.Y + outline.Bounds.Height <= height + 1e-8;

    internal static IEnumerable<List<ContourVertex>> ReadOutlines(Geometry outline)
    {
        // Strokes become filled outlines and curves become lines within 0.02 mm.
        var flattened = outline.GetOutlinedPathGeometry(
            CurveToleranceMm, ToleranceType.Absolute)
            .GetFlattenedPathGeometry(CurveToleranceMm, ToleranceType.Absolute);
        var geometryTransform = flattened.Transform?.Value ?? Matrix.Identity;
        foreach (var figure in flattened.Figures)
        {
            // Only closed, filled figures become contours.
            if (!figure.IsClosed || !figure.IsFilled) continue;
            var points = new List<ContourVertex> { new(geometryTransform.Transform(figure.StartPoint)) };
            void Add(Point point)
            {
                point = geometryTransform.Transform(point);
                // Points closer than 1e-6 to the previous one are dropped to avoid zero-length
                // edges.
                if ((point - points[^1].Position).Length >= 1e-6) points.Add(new(point));
            }
            foreach (var segment in figure.Segments)
            {
                if (segment is LineSegment line) Add(line.Point);
                else if (segment is PolyLineSegment poly)
                    foreach (var point in poly.Points) Add(point);
            }
            // A closing point that repeats the start is removed, so the polygon is closed
            // implicitly.
            if (points.Count > 1 && (points[^1].Position - points[0].Position).Length < 1e-6)
                points.RemoveAt(points.Count - 1);
            // Fewer than three points cannot enclose an area.
            if (points.Count >= 3) yield return points;
        }
    }
}
