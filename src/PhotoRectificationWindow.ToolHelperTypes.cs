using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Win32;
using ShadowBoardDesigner.Services;
using static ShadowBoardDesigner.Services.BinaryPolygonRecognition;
using Size = System.Windows.Size;
using Windows = System.Windows;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using FillRule = System.Windows.Media.FillRule;
using Geometry = System.Windows.Media.Geometry;
using Matrix = System.Windows.Media.Matrix;
using RotateTransform = System.Windows.Media.RotateTransform;
using Brushes = System.Windows.Media.Brushes;
using DrawingPoint = System.Drawing.Point;
using DrawingRect = System.Drawing.Rectangle;
using DrawingColor = System.Drawing.Color;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Label = System.Windows.Controls.Label;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using Separator = System.Windows.Controls.Separator;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace ShadowBoardDesigner
{
    internal sealed partial class PhotoRectificationWindow : System.Windows.Window
    {
        private sealed record PhotoPersonalAction(
            string Id,
            string Label,
            System.Windows.Controls.Primitives.ButtonBase Source)
        {
            /// <summary>
            /// Lists and combo boxes show the label rather than the record's generated text.
            /// </summary>
            public override string ToString() => Label;
        }
        private sealed partial record PhotoMeasureLabelDrag;

        /// <summary>
        /// Pauses object redraws while it is alive; intended for a using block so the pause is
        /// always released.
        /// </summary>
        private sealed class PhotoRedrawBatch : IDisposable
        {
            private PhotoRectificationWindow? _window;
            internal PhotoRedrawBatch(PhotoRectificationWindow window)
            {
                _window = window;
                window._photoRedrawPause++;
            }
            public void Dispose()
            {
                var window = _window;
                // Clearing the window first makes a repeated Dispose a no-op, so the pause counter
                // is never decremented twice for one batch.
                _window = null;
                if (window == null)
                {
                    return;
                }
                // Only the outermost batch redraws: nested batches decrement the shared counter,
                // and the last one to close draws once if a redraw was requested meanwhile, e.g.
                // two nested batches raise the pause to 2 and only the second Dispose reaches 0.
                if (--window._photoRedrawPause == 0 && window._objectRedrawPending)
                {
                    window.DrawRecognizedObjects();
                }
            }
        }

        private sealed record SavedTemplateSize(
            double Length,
            double? Width);

        private sealed class PhotoProtectionDrawing : System.Windows.FrameworkElement
        {
            private Geometry _outline;
            private double _units;
            private double _diameter;
            public PhotoProtectionDrawing(Geometry outline, double units, double diameter)
            {
                _outline = outline;
                _units = units;
                _diameter = diameter;
            }
            protected override void OnRender(System.Windows.Media.DrawingContext drawing)
            {
                base.OnRender(drawing);
                // Line width and dash are scaled by the units factor, so the outline keeps the
                // same look whatever the drawing scale; the dash array is in multiples of the pen
                // width.
                var pen = new System.Windows.Media.Pen(Brushes.Lime, 0.3 * _units)
                {
                    DashStyle = new System.Windows.Media.DashStyle(new[] { 6.0, 4.0 }, 0),
                    LineJoin = System.Windows.Media.PenLineJoin.Round
                };
                drawing.DrawGeometry(null, pen, _outline);
                // A diameter of zero or less draws the dashed outline alone, without the diameter
                // marking.
                if (_diameter > 0)
                {
                    ProtectionDiameterDrawing.Draw(drawing, _outline.Bounds, _diameter, _units);
                }
            }
        }

        private sealed record SmoothingStroke(
            int Index,
            RecognizedObject Shape,
            RectifiedPhoto Photo,
            TaubinContourBrush Plan,
            Matrix Pose)
        {
            /// <summary>
            /// Starts as the stroke's original shape and is replaced as smoothing proceeds, so
            /// Shape keeps the state before the stroke.
            /// </summary>
            internal RecognizedObject CurrentShape { get; set; } = Shape;
            internal bool Pending { get; set; }
            internal bool FinishRequested { get; set; }
            /// <summary>
            /// Lets the stroke record its undo step at most once even when it is applied many
            /// times.
            /// </summary>
            internal bool UndoRecorded { get; set; }
        }

        private sealed class SplineReplacementDraft
        {
            public SplineReplacementDraft(int objectId)
            {
                ObjectId = objectId;
                Points = new List<System.Windows.Point>();
                StraightEnds = new HashSet<int>();
            }
            internal int ObjectId { get; }
            internal List<System.Windows.Point> Points { get; }
            internal HashSet<int> StraightEnds { get; }
            /// <summary>
            /// Null until the draft's direction has been decided.
            /// </summary>
            internal bool? Horizontal { get; set; }
            internal bool MeasuringWidth { get; set; }
            internal double? TargetLength { get; set; }
            internal System.Windows.Media.PathGeometry? ReferenceCenterline { get; set; }
        }
    }
}
