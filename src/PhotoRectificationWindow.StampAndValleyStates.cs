using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
using static ShadowBoardDesigner.Services.BinaryPolygonRecognition;

namespace ShadowBoardDesigner;

/// <summary>Dialog that rectifies a photo of the board into a true-scale image.</summary>
internal sealed partial class PhotoRectificationWindow : Window
{
    /// <summary>Copied shape moved with the mouse.</summary>
    private sealed record StampMove(int Id, RecognizedObject Shape, Point Pointer, Vector OriginalOffset, Vector StartOffset);

    /// <summary>Copied shape being scaled or turned with its handles.</summary>
    private sealed record StampResize(
        int Id, RecognizedObject OriginalShape, Matrix Pose, int Handle)
    {
        /// <summary>Copied shape after scaling or turning.</summary>
        internal RecognizedObject CurrentShape { get; set; } = OriginalShape;
    }

    /// <summary>
    /// Valley edit in progress on one shape, keeping the photo, outline, inverse matrix and knots
    /// it started with.
    /// </summary>
    private sealed record ValleyStroke(
        int Target, RecognizedObject Shape, RectifiedPhoto Photo, Geometry Outline,
        Matrix Inverse, Point[] Knots, int First, int Side, Point Pointer, Point Screen)
    {
        /// <summary>
        /// Starts equal to First and may change during the stroke, while First stays fixed.
        /// </summary>
        internal int Last { get; set; } = First;
        /// <summary>
        /// Zero until the stroke sets a direction.
        /// </summary>
        internal int Direction { get; set; }
        /// <summary>
        /// False until set, so a stroke that never sets it is told apart from a drag.
        /// </summary>
        internal bool Moved { get; set; }
    }
}
