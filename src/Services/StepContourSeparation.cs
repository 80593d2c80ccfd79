using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Splits deeper STEP pockets where they overlap pockets of higher depth, so each outline can be
/// cut as its own valid contour.
/// </summary>
internal static class StepContourSeparation
{
    internal sealed record Result(List<DxfImportService.Outline> Outlines, int Separated);

    internal static Result Apply(List<DxfImportService.Outline> originals)
    {
        var profiles = originals.Select(outline => (Outline: outline,
            Depth: DepthOf(outline.Layer),
            Geometry: outline.Contour.Geometry())).ToArray();
        var swept = new Dictionary<Geometry, Geometry>();
        var result = new List<DxfImportService.Outline>();
        var separated = 0;
        foreach (var profile in profiles)
        {
            // Outlines without depth and those with negative winding pass through untouched; only
            // positive-winding pockets are split.
            if (profile.Depth <= 0 || ClosedPolyline.Winding(profile.Outline.Contour.Vertices) < 0)
            {
                result.Add(profile.Outline);
                continue;
            }

            Geometry union = profile.Geometry;
            // Only positive-winding profiles with a larger depth value and overlapping bounds can
            // cut into this one.
            foreach (var upper in profiles.Where(other => other.Depth > profile.Depth
                && ClosedPolyline.Winding(other.Outline.Contour.Vertices) > 0
                && other.Geometry.Bounds.IntersectsWith(profile.Geometry.Bounds)))
            {
                if (BoardRecessProfile.CoveredArea(profile.Geometry, upper.Geometry) is null)
                    continue;

                // A profile lying wholly inside a deeper pocket vanishes, so it yields no contours
                // at all.
                if (upper.Geometry.FillContains(profile.Geometry, 0.015, ToleranceType.Absolute))
                {
                    union = Geometry.Empty;
                    break;
                }
                // Each cutter is built once per upper geometry and reused across every profile it
                // overlaps.
                if (!swept.TryGetValue(upper.Geometry, out var cutter))
                {
                    // The 0.06 pen widens by 0.03 on each side; excluding that band from the upper
                    // shape leaves it shrunk inward by about 0.03.
                    var expanded = upper.Geometry.GetWidenedPathGeometry(new Pen(Brushes.Black, 0.06), 0.015, ToleranceType.Absolute);
                    var combined = Geometry.Combine(upper.Geometry, expanded, GeometryCombineMode.Exclude, null, 0.015, ToleranceType.Absolute);
                    cutter = combined;
                    swept[upper.Geometry] = combined;
                }
                if (!cutter.IsEmpty())
                    union = Geometry.Combine(union, cutter, GeometryCombineMode.Exclude, null, 0.015, ToleranceType.Absolute);
            }
            // Reference equality means no cutter changed the shape, so the original outline is
            // kept unchanged.
            if (ReferenceEquals(union, profile.Geometry))
            {
                result.Add(profile.Outline);
                continue;
            }

            var contours = union.IsEmpty()
                ? []
                : PhotoLayoutContours.Read(union, 0.015, true);
            // A non-empty remainder with no contours, or any invalid contour, rejects the whole
            // import rather than dropping pieces.
            if (!union.IsEmpty() && contours.Count == 0 || contours.Any(contour => !contour.Validate(out _)))
                throw new ArgumentException("Eine STEP-Überlagerung ergibt keine gültigen Schnittkonturen.");
            // All pieces split from one outline share a cut group, reusing an existing id when
            // present.
            var group = profile.Outline.CutGroupId ?? Guid.NewGuid();
            result.AddRange(contours.Select(contour => profile.Outline with { Contour = contour, CutGroupId = group }));
            separated++;
        }
        return new Result(result, separated);
    }

    internal static int DepthOf(string layer) =>
        Math.Max(DxfImportService.LayerDepth(layer, "_MM"), DxfImportService.LayerDepth(layer, "_MM_DB"));
}
