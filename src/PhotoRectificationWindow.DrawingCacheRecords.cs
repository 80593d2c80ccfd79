using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ShadowBoardDesigner.Services;
using static ShadowBoardDesigner.Services.BinaryPolygonRecognition;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private sealed partial record ObjectDrawing
    {
        /// <summary>
        /// Key recording the object and the placement that GripPoint was taken for, stored as a
        /// value tuple so that two keys compare by value.
        /// </summary>
        internal (RecognizedObject Object, double X, double Y, double Width, double Height, double Angle)? GripKey { get; set; }
        internal Point GripPoint { get; set; }
        internal ObjectDrawState State { get; set; }
        internal Vector DrawnOffset { get; set; }
        internal ObjectDrawState MarkerState { get; set; }
        internal Geometry? Markers { get; set; }
        internal double MarkerUnit { get; set; }
        internal List<(Shape Shape, double X, double Y)> ZoomStrokes { get; } = [];
        internal List<DepthLabelBadge> Badges { get; } = [];
        internal double StrokeUnit { get; set; }
        /// <summary>
        /// Null until a cut spline has been built; the key compares by value, and Stroke may be
        /// null inside it.
        /// </summary>
        internal (Geometry Data, double X, double Y, double? Stroke)? CutSplineKey { get; set; }
        internal Geometry? CutSpline { get; set; }
    }
    private sealed record PhotoFloatingCommand(string Id, double X, double Y);
    private sealed record LocalRecognition(
        int? ObjectId,
        Int32Rect Area,
        BitmapSource Photo,
        byte[] Gray,
        bool? KeepHandleGapOpenOverride = null,
        bool AddToObject = false);
    private sealed record PhotoBadgePart(int Id, string Part);
    private sealed partial record PhotoMeasureLabelDrag(
        DepthLabelBadge Badge,
        ObjectDrawing Drawing,
        PhotoBadgePart Part,
        Point Start,
        Point ScreenStart,
        Point Center,
        Point TopLeft,
        Action Restore)
    {
        /// <summary>
        /// Starts false and is the only member that can change after the drag record is created.
        /// </summary>
        internal bool Moved { get; set; }
    }
}
