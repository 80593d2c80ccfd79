using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>Schätzt kleine, zugehörige Resträume an einer großen Leuchtfläche ab.</summary>
internal static class PhotoWasteContext
{
    internal static IEnumerable<int> Find(IReadOnlyList<(int OriginalIndex, Geometry Boundary, bool Rejected)> objects,
        IReadOnlySet<int> alreadySuggested, double mmPerPixel)
    {
        // Needs at least two outlines and a positive finite scale.
        if (objects.Count < 2 || !double.IsFinite(mmPerPixel) || mmPerPixel <= 0) yield break;
        var accepted = objects.Select(item => (item.OriginalIndex, item.Boundary, item.Rejected,
            Area: Math.Abs(item.Boundary.GetArea()), Length: Math.Max(item.Boundary.Bounds.Width, item.Boundary.Bounds.Height)))
            .Where(item => !item.Boundary.Bounds.IsEmpty && item.Area > 0 && item.Length > 0).ToArray();
        var candidates = accepted.Where(item => !alreadySuggested.Contains(item.OriginalIndex)).ToArray();
        if (candidates.Length == 0) yield break;
        double maxArea = candidates.Max(item => item.Area), maxLength = candidates.Max(item => item.Length);
        // Main bodies are outlines with at least 25% of the largest area and 40% of the largest
        // extent.
        var main = candidates.Where(item => item.Area >= 0.25 * maxArea && item.Length >= 0.40 * maxLength).ToArray();
        if (main.Length == 0) yield break;
        // Upper median: with 4 bodies, index 2 of the sorted values.
        double typicalArea = main.Select(item => item.Area).Order().ElementAt(main.Length / 2);
        double typicalLength = main.Select(item => item.Length).Order().ElementAt(main.Length / 2);
        // A waste region must be under 10% of the typical area, under 40% of the typical length,
        // and overlap a main body's fill.
        foreach (var item in accepted)
            if (!item.Rejected && !alreadySuggested.Contains(item.OriginalIndex) && !main.Any(body => body.OriginalIndex == item.OriginalIndex) &&
                item.Area < 0.10 * typicalArea && item.Length < 0.40 * typicalLength &&
                main.Any(body => body.Boundary.Bounds.IntersectsWith(item.Boundary.Bounds) &&
                    body.Boundary.FillContainsWithDetail(item.Boundary) != IntersectionDetail.Empty) &&
                PhotoWasteSuggestion.IsCandidate(item.Boundary, mmPerPixel, relativeFragment: true)) yield return item.OriginalIndex;
    }
}
