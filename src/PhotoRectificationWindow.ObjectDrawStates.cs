using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using RecognizedObject = ShadowBoardDesigner.Services.BinaryPolygonRecognition.RecognizedObject;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private sealed partial record PhotoSaveStamp;

    /// <summary>
    /// Holds the view steady while a corner moves: records where the anchor sits on screen and the
    /// view size at creation, and on Dispose restores that size and scrolls so the anchor lands on
    /// the same screen point.
    /// </summary>
    private sealed class CornerViewHold : IDisposable
    {
        private readonly PhotoRectificationWindow _window;
        private readonly object _photo;
        private readonly Point _anchor;
        private readonly Point _screen;
        private readonly double _width;
        private readonly double _height;

        internal CornerViewHold(PhotoRectificationWindow window, Point anchor)
        {
            _window = window;
            _photo = window._corrected;
            _anchor = anchor;
            _screen = window._canvas.TranslatePoint(anchor, window);
            _width = window._view.Width;
            _height = window._view.Height;
            // Registering itself as the window's current hold lets a later hold supersede this
            // one; only the registered hold restores the view.
            window._cornerViewHold = this;
        }

        public void Dispose()
        {
            var window = _window;
            if (!ReferenceEquals(window._cornerViewHold, this))
                return;

            try
            {
                // Skips the restore if the window has closed or the corrected photo was replaced,
                // since the captured size and anchor belong to the old photo.
                if (window._closed || !ReferenceEquals(_photo, window._corrected))
                    return;

                window._view.Width = _width;
                window._view.Height = _height;
                // Layout must update after resizing so the next TranslatePoint reports the
                // anchor's new position.
                window._viewport.UpdateLayout();

                // Shift is the anchor's drift on screen, e.g. anchor moved from (200,150) to
                // (230,140) gives a scroll of +30 and -10.
                Vector shift = window._canvas.TranslatePoint(_anchor, window) - _screen;
                window._viewport.ScrollToHorizontalOffset(window._viewport.HorizontalOffset + shift.X);
                window._viewport.ScrollToVerticalOffset(window._viewport.VerticalOffset + shift.Y);
                window._viewport.UpdateLayout();

                // Zoom is recomputed from the restored width relative to the fit scale; a
                // non-positive fit scale would make this division meaningless.
                if (window.FotoFitScale > 0d)
                    window._zoom = _width / window._canvas.Width / window.FotoFitScale;
            }
            finally
            {
                // Always clears the registration, even on early return, so a stale hold cannot
                // block later ones.
                window._cornerViewHold = null;
                if (!window._closed)
                    window.UpdateBrushOutline();
            }
        }
    }

    private sealed record CopiedObject(
        RecognizedObject Shape, Vector Offset, double Scale,
        double HeightRatio, bool Hidden, bool MatColor,
        int Depth, bool DepthEdited, double Radius);
    private sealed record ObjectDrawState(
        RecognizedObject Item,
        double Scale,
        double HeightRatio,
        double Radius,
        double MmPerPixel,
        double LabelUnit,
        int Depth,
        bool DepthEdited,
        bool UseMatColor,
        bool ShowFill,
        bool Highlight,
        bool ShowDimensions,
        Brush MatBrush,
        bool TraceEditing,
        bool RotationActive);


    private sealed partial record ObjectDrawing(Canvas Layer, TranslateTransform Translation)
    {
        internal (RecognizedObject, double, double, double, double)? FrameKey { get; set; }
        internal Point[] FrameCorners { get; set; }
        internal (RecognizedObject, double, double, double, double, double)? FrameState { get; set; }
        internal Point FrameOffset { get; set; }
        internal ObjectDrawState? FrameSignature { get; set; }
        internal Vector SignatureOffset { get; set; }
        internal ObjectDrawState? ShapeSignature { get; set; }
        internal Geometry? ShapeGeometry { get; set; }
        internal double ShapeScale { get; set; }

        internal readonly List<(Shape Shape, double Length, double Width)> Stretches = [];
        internal readonly List<DepthLabelBadge> Labels = [];
        internal double LabelScale;
        internal (Geometry Outline, double Size, double ScaleX, double? ScaleY)? StretchKey;
        internal Geometry? StretchGeometry;
    }
}
