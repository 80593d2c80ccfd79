using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow
{
    /// <summary>
    /// Object pairs (lower index kept) that an earlier merge joined, and pairs whose overlap the
    /// user decided not to treat as a bridge.
    /// </summary>
    private readonly HashSet<(int Keep, int Drop)> _mergedObjectBridges = new(), _mergeBridgeDecisions = new();

    /// <summary>
    /// A fresh recognition result carries no raw contour; the first edit of the object stores its
    /// outline as the original again.
    /// </summary>
    internal static BinaryPolygonRecognition.RecognizedObject WithoutRawRecognitionContour(BinaryPolygonRecognition.RecognizedObject item) =>
        item with { OriginalOutline = null };

    /// <summary>The object's outline with its offset, scale and rotation applied, in photo pixels.</summary>
    private Geometry AppliedOutline(int index) =>
        BoardRecessProfile.Transform(ObjectOutline(index), ObjectTransform(index).Value);

    /// <summary>
    /// Merging keeps the lower index (MergeSelectedObjects merges into the lowest selected index),
    /// so a pair is stored in that order.
    /// </summary>
    private static (int Keep, int Drop) OrderedPair(int first, int second) =>
        (Math.Min(first, second), Math.Max(first, second));

    /// <summary>Area in square pixels where two applied outlines overlap.</summary>
    private double BridgeOverlapArea(Geometry keep, Geometry drop)
    {
        // 0.025 mm in pixels, as everywhere the photo objects are combined.
        double tolerance = 0.025 / _corrected!.MmPerPixel;
        if (!keep.Bounds.IntersectsWith(drop.Bounds)) return 0;
        return Geometry.Combine(keep, drop, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute)
            .GetArea(tolerance, ToleranceType.Absolute);
    }
}
