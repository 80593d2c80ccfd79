using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ShadowBoardDesigner.Services;
using WpfPath = System.Windows.Shapes.Path;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private void UpdateSelectedCrossSection()
    {
        var index = _frameSelection.Count == 1 ? _frameSelection.Single() : SelectedObject;
        // Any ineligible selection clears the cached state, so the next eligible one is always
        // measured again.
        if (_selectedCrossSection.IsChecked != true || !_showCorrected || _corrected is null ||
            _frameSelection.Count > 1 || index < 0 || index >= _recognizedObjects.Count ||
            _recognizedObjects[index].IsStamp)
        {
            _crossSectionCanConfirm = false;
            _selectedCrossSectionState = null;
            _selectedCrossSectionWidthMm = 0;
            return;
        }
        var recognition = _recognizedObjects[index];
        var state = (recognition, _objectScales[index], _heightRatios[index], _cornerRadii[index], _corrected.MmPerPixel);
        // The tuple compare caches the measurement. It is recomputed only when the object, its
        // scale, its height ratio, its corner radius or the resolution changes.
        if (state != _selectedCrossSectionState)
        {
            _selectedCrossSectionState = state;
            try
            {
                // Circle labels use the diameter scaled to millimetres. Other objects use the
                // widest span of their cut outline.
                _selectedCrossSectionWidthMm = recognition.Label.CircleRadius > 0
                    ? 2 * recognition.Label.CircleRadius * _objectScales[index] * _corrected.MmPerPixel
                    : CutSegmentDepths.MeasureMaximumWidth(PhotoCutOutlineMm(index));
            }
            catch (Exception exception) when (exception is ArgumentException or COMException { HResult: unchecked((int)0x88980004) })
            {
                Trace.TraceWarning("Fotoquerschnitt konnte nicht ermittelt werden: {0}", exception.Message);
                _selectedCrossSectionWidthMm = 0;
            }
        }
        // Confirmation also needs a positive finite width and a positive maximum depth, and the
        // window must not be busy.
        _crossSectionCanConfirm = !_busy && double.IsFinite(_selectedCrossSectionWidthMm) && _selectedCrossSectionWidthMm > 0 && _maximumDepth > 0;
    }

    private void ConfirmSelectedCrossSectionDepth()
    {
        UpdateSelectedCrossSection();
        var index = _frameSelection.Count == 1 ? _frameSelection.Single() : SelectedObject;
        // The index is already range-checked by UpdateSelectedCrossSection through
        // _crossSectionCanConfirm.
        if (!_crossSectionCanConfirm || index < 0 || _recognizedObjects[index].IsRecognitionTemplate)
        {
            return;
        }
        // The small epsilon keeps floating-point noise from adding a millimetre: a measured
        // 12.0000000001 mm gives 12, while 12.3 mm gives 13. The result is then clamped to between
        // 1 and _maximumDepth.
        var depth = (int)Math.Clamp(Math.Ceiling(_selectedCrossSectionWidthMm - 1e-9), 1, _maximumDepth);
        Dictionary<int, CutSegmentDepths.Assignment> assignments;
        try
        {
            assignments = PhotoCutDepths(index, depth);
        }
        catch (ArgumentException exception)
        {
            _status.Text = exception.Message;
            return;
        }
        CancelDepthInput();
        // The state is captured before ApplyPhotoDepths changes anything. When the undo entry
        // runs, it swaps the live state with the captured one and returns the live state, so the
        // same entry can be used again to redo.
        var restore = CaptureDeletionState();
        RecordObjectEdit(-1, () =>
        {
            var current = CaptureDeletionState();
            restore();
            return current;
        });
        ApplyPhotoDepths(assignments, index);
        _status.Text = $"Größter Querschnitt {_selectedCrossSectionWidthMm:0.0} mm · Frästiefe {assignments[index].Depth} mm bestätigt.";
        ReleaseMeasuredObject(index);
    }

    private void DrawContourPoints(int index, double unit)
    {
        var drawing = _objectDrawings[_objectIds[index]];
        var size = 1.0 / (_corrected?.MmPerPixel ?? 1);
        void AddMarkers(Geometry geometry)
        {
            _objectHandles.Children.Add(new WpfPath
            {
                Data = geometry,
                Fill = System.Windows.Media.Brushes.DodgerBlue,
                RenderTransform = drawing.Translation
            });
        }
        // The cached markers are reused only while both the drawing state and the marker size
        // match those they were built with.
        if (drawing.Markers is { } cachedMarkers &&
            drawing.MarkerState == drawing.State && drawing.MarkerUnit == size)
        {
            AddMarkers(cachedMarkers);
            return;
        }
        var transform = ObjectTransform(index);
        // Markers are built relative to the drawn position and then moved by drawing.Translation.
        var delta = drawing.DrawnOffset - _objectOffsets[index];
        var vertices = new GeometryGroup();
        void AddPoint(Point point)
        {
            var transformed = transform.Transform(point) + delta;
            vertices.Children.Add(new EllipseGeometry(transformed, size / 2, size / 2));
        }
        foreach (var knot in PhotoContourNodes.BoundaryKnots(
            ObjectOutline(index), 0.025 / ((_corrected?.MmPerPixel ?? 1) * _objectScales[index] * Math.Max(1, _heightRatios[index]))))
        {
            AddPoint(knot);
        }
        vertices.FillRule = FillRule.Nonzero;
        vertices.Freeze();
        drawing.Markers = vertices;
        drawing.MarkerState = drawing.State;
        drawing.MarkerUnit = size;
        AddMarkers(vertices);
    }

    /// <summary>
    /// Ink strokes are never thinner than 0.8 pixel in radius. Both sizes are converted from
    /// millimetres to image pixels.
    /// </summary>
    private double MaskBrushRadius =>
        _drawOnPhoto.IsChecked == true
            ? Math.Max(.8, _inkWidth.Value / (2 * _corrected!.MmPerPixel))
            : _eraserSize.Value / (2 * _corrected!.MmPerPixel);

    private void UpdateBrushOutline()
    {
        var smoothing = _smoothContour.IsChecked == true;
        var round = _roundCorner.IsChecked == true;
        var visible = _showCorrected && !_busy && _corrected is not null &&
            (MaskBrushActive || smoothing || round) && _view.IsMouseOver && _panStart is null;
        Point point;
        if (OrthogonalInput.IsHeld && _erasePosition is { } fixedPosition)
        {
            point = fixedPosition;
        }
        else
        {
            point = Mouse.GetPosition(_canvas);
        }
        void Position(Ellipse outline, double size, double thickness)
        {
            outline.Width = outline.Height = 2 * size;
            outline.StrokeThickness = thickness;
            Canvas.SetLeft(outline, point.X - size);
            Canvas.SetTop(outline, point.Y - size);
        }
        if (_localRecognition is { } local)
            visible &= MaskBrushActive && _localFillMode.SelectedIndex == 0 && Bounds(local.Area).Contains(point);
        else
            visible &= _recognizedObjects.Count == 0 || GlobalMaskEditing || smoothing || round;
        // The outline is hidden outside the canvas.
        visible &= point.X >= 0 && point.Y >= 0 && point.X < _canvas.Width && point.Y < _canvas.Height;
        _eraserOutline.Visibility = _eraserContrastOutline.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible)
        {
            return;
        }
        // Corner rounding shows a fixed 4 mm brush; smoothing uses its own width.
        var radius = round ? 4 / (2 * _corrected!.MmPerPixel) : smoothing ? _smoothWidth.Value / (2 * _corrected!.MmPerPixel) : MaskBrushRadius;
        // outlinePixel is the number of canvas units per on-screen pixel, so the outline keeps a
        // constant screen thickness at any zoom.
        var outlinePixel = _canvas.Width / Math.Max(1, _view.Width);
        Position(_eraserContrastOutline, radius + outlinePixel, 3 * outlinePixel);
        Position(_eraserOutline, radius, ThreePointGripDiameterMm * outlinePixel);
    }

    private void BeginMaskStroke(Point point)
    {
        _canvas.Focus();
        if (_localRecognition is null)
        {
            // Once objects are recognized, global mask strokes are only allowed in
            // GlobalMaskEditing.
            if (_recognizedObjects.Count > 0 && !GlobalMaskEditing)
            {
                return;
            }
            // Each stroke gets its own list, so one undo removes the whole stroke.
            _erasures.Push([]);
        }
        else
        {
            _localErasures.Push([]);
        }
        EraseTo(Clamp(point));
        UpdateButtons();
    }

    private void EraseTo(Point point)
    {
        var radius = MaskBrushRadius;
        var localMask = _localRecognition is not null;
        var ink = _drawOnPhoto.IsChecked == true;
        var erasure = (localMask ? _localErasures : _erasures).Peek();
        // On the first call of a stroke, start equals point, so a single dab is drawn.
        var start = _erasePosition ?? point;
        if (!OrthogonalInput.IsHeld)
        {
            _eraseHorizontal = null;
        }
        else if (_erasePosition is { } previous)
        {
            if (_eraseHorizontal is null)
            {
                var delta = point - start;
                // The axis lock waits until the pointer has moved about 3 screen pixels, so the
                // direction of very small moves does not fix the axis.
                var angleMinimum = 3 * _canvas.Width / Math.Max(1, _view.Width);
                if (Math.Max(Math.Abs(delta.X), Math.Abs(delta.Y)) < angleMinimum)
                {
                    UpdateBrushOutline();
                    return;
                }
                _eraseHorizontal = OrthogonalInput.IsHorizontal(delta);
            }
            point = OrthogonalInput.Constrain(point, previous, _eraseHorizontal.Value);
        }
        // A repeated position adds no dabs; only the brush outline is refreshed.
        if (_erasePosition == point)
        {
            UpdateBrushOutline();
            return;
        }
        // Dabs are spaced at most 0.35 radius apart so that a fast drag leaves no gaps. A 10-unit
        // move with radius 4 gives ceil(10 / 1.4) = 8 dabs.
        var steps = Math.Max(1, (int)Math.Ceiling((point - start).Length / (radius * .35)));
        for (var step = 1; step <= steps; step++)
        {
            var center = start + (point - start) * (step / (double)steps);
            erasure.Add((center, radius, ink));
            DrawErasure(center, radius, ink, localMask ? _localEraserOverlay : _eraserOverlay);
        }
        _erasePosition = point;
        UpdateBrushOutline();
    }

    private static void DrawErasure(Point center, double radius, bool black, Canvas overlay)
    {
        var shape = new Ellipse { Width = 2 * radius, Height = 2 * radius, Fill = black ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White };
        Canvas.SetLeft(shape, center.X - radius);
        Canvas.SetTop(shape, center.Y - radius);
        overlay.Children.Add(shape);
    }

    private byte[]? CreateInkMask(BitmapSource image, bool includeLocal = false, bool includeGlobal = true)
    {
        // This returns null only when none of the included stroke sets contains an ink stroke.
        if (!includeGlobal || !_erasures.Any(UsesInk))
        {
            if (!includeLocal || !_localErasures.Any(UsesInk))
            {
                return null;
            }
        }
        // The buffer is one bit per pixel, with each row rounded up to whole bytes. A width of 10
        // gives 2 bytes per row. It is returned empty and is only filled by ApplyErasures.
        return new byte[(image.PixelWidth + 7) / 8 * image.PixelHeight];
    }

    private static bool UsesInk(List<(Point Position, double Radius, bool Black)> stroke) =>
        stroke.Count > 0 && stroke[0].Black;

    private BitmapSource ApplyErasures(
        BitmapSource image, Vector origin = default, byte[]? ink = null,
        bool includeLocal = false, bool includeGlobal = true)
    {
        // If no included set has strokes, the source image is returned unchanged and no copy is
        // made.
        if (!includeGlobal || _erasures.Count == 0)
        {
            if (!includeLocal || _localErasures.Count == 0)
            {
                return image;
            }
        }
        var width = image.PixelWidth;
        var height = image.PixelHeight;
        var stride = (width + 7) / 8;
        var pixels = new byte[stride * height];
        image.CopyPixels(pixels, stride, 0);
        if (includeGlobal)
        {
            Run(_erasures, new Rect(0, 0, width, height));
        }
        if (includeLocal && _localRecognition is { } local)
        {
            var area = Bounds(local.Area);
            area.Offset(-origin.X, -origin.Y);
            area.Intersect(new Rect(0, 0, width, height));
            if (!area.IsEmpty)
            {
                Run(_localErasures, area);
            }
        }
        return BitmapSource.Create(width, height, image.DpiX, image.DpiY,
            System.Windows.Media.PixelFormats.BlackWhite, null, pixels, stride);

        void Run(Stack<List<(Point Position, double Radius, bool Black)>> strokes, Rect area)
        {
        // A Stack enumerates newest first. Reversing it replays strokes oldest first, so a later
        // stroke overrides an earlier one where they overlap.
        foreach (var stroke in strokes.Reverse())
        {
            // A stroke's ink or erase mode is taken from its first dab and applies to every dab in
            // it.
            var black = stroke.Count > 0 && stroke[0].Black;
        foreach (var entry in stroke)
            {
                var hole = entry;
                // Stroke positions are in full-image coordinates. They are shifted into this
                // image's frame, which begins at origin.
                if (origin.X != 0 || origin.Y != 0)
                {
                    hole.Position.Offset(-origin.X, -origin.Y);
                }
                // Dabs entirely outside the target area are skipped.
                if (hole.Position.X + hole.Radius < area.Left || hole.Position.X - hole.Radius > area.Right ||
                    hole.Position.Y + hole.Radius < area.Top || hole.Position.Y - hole.Radius > area.Bottom)
                {
                    continue;
                }
                // The pixel loop bounds are clamped to the image.
                var x0 = Math.Max(0, (int)Math.Floor(hole.Position.X - hole.Radius));
                var x1 = Math.Min(width - 1, (int)Math.Ceiling(hole.Position.X + hole.Radius));
                var y0 = Math.Max(0, (int)Math.Floor(hole.Position.Y - hole.Radius));
                var y1 = Math.Min(height - 1, (int)Math.Ceiling(hole.Position.Y + hole.Radius));
                for (var y = y0; y <= y1; y++)
                {
                    for (var x = x0; x <= x1; x++)
                    {
                        // Pixel centres (x + 0.5) are tested against the circle.
                        var dx = x + .5 - hole.Position.X;
                        var dy = y + .5 - hole.Position.Y;
                        if (dx * dx + dy * dy > hole.Radius * hole.Radius)
                        {
                            continue;
                        }
                        var index = y * stride + (x >> 3);
                        // BlackWhite pixels are packed one bit per pixel with the most significant
                        // bit first, so x = 0 maps to 0x80 and x = 9 to 0x40 in the second byte.
                        var bit = 0x80 >> (x & 7);
                        // A set bit is white and a clear bit is dark, as Binarize writes them:
                        // ink strokes clear the bit and erase strokes set it. With an ink buffer,
                        // ink strokes also set its bit and erase strokes clear it.
                        pixels[index] = black ? (byte)(pixels[index] & ~bit) : (byte)(pixels[index] | bit);
                        if (ink is not null)
                        {
                            if (black) ink[index] |= (byte)bit;
                            else ink[index] &= (byte)~bit;
                        }
                    }
                }
            }
        }
        }
    }
}
