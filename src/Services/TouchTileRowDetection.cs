using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Finds the objects that lay side by side along the lower seam of the photo (the bottom row),
/// from their bottom edges and horizontal spans as measured in the photo, in millimetres.
/// </summary>
internal static class TouchTileRowDetection
{
    /// <summary>Bottoms within this distance of the lowest bottom count as on the seam.</summary>
    internal const double SeamToleranceMm = 3;

    /// <summary>
    /// The groups of the board that belong to the bottom row: a member lies on the seam and no
    /// other measured object lies lower within its horizontal span. Groups keep their order.
    /// </summary>
    internal static ObjectViewModel[][] IdentifyAtBottomSeam(BoardViewModel board,
        IReadOnlyList<ObjectViewModel[]> groups, IReadOnlyDictionary<ObjectViewModel, double> bottoms,
        double lowest, IReadOnlyDictionary<ObjectViewModel, (double Left, double Right)> spans)
    {
        bool OnSeam(ObjectViewModel item)
        {
            if (!board.Objekte.Contains(item) || !bottoms.TryGetValue(item, out var bottom) ||
                bottom < lowest - SeamToleranceMm || !spans.TryGetValue(item, out var span))
                return false;
            // An object lower down under the same stretch of the seam hides this one from it.
            return !bottoms.Any(other => !ReferenceEquals(other.Key, item) &&
                other.Value > bottom + SeamToleranceMm &&
                spans.TryGetValue(other.Key, out var otherSpan) &&
                otherSpan.Left < span.Right && span.Left < otherSpan.Right);
        }
        return [.. groups.Where(group => group.Length > 0 && group.Any(OnSeam))];
    }
}
