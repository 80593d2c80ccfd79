using Microsoft.Win32;
using PdfSharp.Pdf;
using ShadowBoardDesigner.Services;
using static ShadowBoardDesigner.Services.BinaryPolygonRecognition;
using ShadowBoardDesigner.ViewModels;
using System.Buffers;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Keyboard = System.Windows.Input.Keyboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Stretch = System.Windows.Media.Stretch;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private void DrawRecognizedObjects()
    {
        // While redraws are paused this only records that one is owed. The pending flag is cleared
        // only when a redraw actually runs.
        if (_photoRedrawPause > 0) { _objectRedrawPending = true; return; } _objectRedrawPending = false; UpdateStampControls();
        // Stamps never keep the rotation frame. A framed stamp index is dropped before any handles
        // are drawn.
        if (_framedObject >= 0 && _framedObject < _recognizedObjects.Count && _recognizedObjects[_framedObject].IsStamp) _framedObject = -1;
        SetPhotoBackgroundVisibility();
        UpdateSelectedCrossSection();
        // The label canvas holds the pending-rectangle layer first, then one layer per object id
        // in order, then the handle layer, so a matching count is ids + 2. The layers are rebuilt
        // when the count or the id order differs.
        if (_polygonLabels.Children.Count != _objectIds.Length + 2 ||
            !_drawnObjectIds.AsSpan().SequenceEqual(_objectIds))
        {
            var active = _objectIds.ToHashSet();
            // Cached drawings for ids that are no longer present are discarded. Kept ids reuse
            // their layer and cached state.
            foreach (var id in _objectDrawings.Keys.Where(id => !active.Contains(id)).ToArray()) _objectDrawings.Remove(id);
            _polygonLabels.Children.Clear(); _polygonLabels.Children.Add(_pendingRectangleLayer);
            foreach (var id in _objectIds)
            {
                if (!_objectDrawings.TryGetValue(id, out var drawing))
                {
                    var transform = new TranslateTransform();
                    var layer = new Canvas { IsHitTestVisible = false, RenderTransform = transform };
                    _objectDrawings.Add(id, drawing = new(layer, transform));
                }
                _polygonLabels.Children.Add(drawing.Layer);
            }
            _polygonLabels.Children.Add(_objectHandles);
            // This is a copy, so a later in-place change to _objectIds still fails the sequence
            // comparison above.
            _drawnObjectIds = (int[])_objectIds.Clone();
        }
        _objectHandles.Children.Clear();

        bool showDimensions = _showDimensions.IsChecked == true;
        int selectedObject = SelectedObject;
        // This is canvas units per view unit. Max(1, …) avoids a division by zero when the view
        // width is 0.
        double unit = _canvas.Width / Math.Max(1, _view.Width);
        double scanUnitsPerMillimeter = 1 / _corrected.MmPerPixel;
        var pendingRectangles = _recognizedObjects.Where(item => item.RectangleMergePending)
            .Select(item => item.OriginalOutline).ToArray();
        // Pending rectangles are rebuilt only when their outlines or the zoom unit change, because
        // their stroke is one unit wide.
        if (!_pendingRectangleOutlines.AsSpan().SequenceEqual(pendingRectangles) ||
            _pendingRectangleUnit != unit)
        {
            _pendingRectangleOutlines = pendingRectangles; _pendingRectangleUnit = unit;
            _pendingRectangleLayer.Children.Clear();
            foreach (var outline in pendingRectangles) _pendingRectangleLayer.Children.Add(new Path
            { Data = outline, Fill = new SolidColorBrush(Color.FromArgb(95, 255, 50, 0)), Stroke = Brushes.DarkRed, StrokeThickness = unit, IsHitTestVisible = false });
        }
        for (int index = 0; index < _recognizedObjects.Count; index++)
        {
            var item = _recognizedObjects[index];
            bool displayObject = !_hiddenObjectFills[index];
            bool framedObject = index == selectedObject || _frameSelection.Contains(index);
            bool traceObject = index == selectedObject && _traceContour.IsChecked == true;
            var (initialLabel, diameter) = item.Label;
            double visualUnitsPerInitialMm = _objectScales[index];
            var drawing = _objectDrawings[_objectIds[index]];
            drawing.Layer.Visibility = PhotoObjectVisibleInReview(index) ? Visibility.Visible : Visibility.Collapsed;
            if (drawing.Layer.Visibility != Visibility.Visible) continue;
            Vector offset = _objectOffsets[index];
            var drawState = new ObjectDrawState(item, visualUnitsPerInitialMm,
                _heightRatios[index], _cornerRadii[index], _corrected.MmPerPixel, showDimensions ? scanUnitsPerMillimeter : 0,
                _objectDepths[index], _depthWasEdited[index], _useMatColor[index], displayObject, index == selectedObject || _frameSelection.Contains(index),
                showDimensions, _matBrush, traceObject, framedObject && _photoArrowRotation);
            // When the state is unchanged, the layer is not rebuilt. Only the zoom-dependent
            // strokes and badges are rescaled, and movement is applied as a translation relative
            // to the offset the layer was drawn at. For example, drawn at (10, 5) and now at (14,
            // 5) gives a translation of (4, 0).
            if (drawing.State == drawState)
            {
                if (drawing.StrokeUnit != unit)
                {
                    // The stroke is a fixed scan-pixel part plus factor × unit. For example, the
                    // highlight is zoomerBefore + 2 × unit.
                    foreach (var (shape, zoomer, factor) in drawing.ZoomStrokes)
                        shape.StrokeThickness = zoomer + factor * unit;
                    // Badges are scaled by the inverse of the zoom unit so they keep a constant
                    // size on screen.
                    foreach (var badge in drawing.Badges) badge.ViewportScale = 1 / unit;
                    drawing.StrokeUnit = unit;
                }
                drawing.Translation.X = offset.X - drawing.DrawnOffset.X;
                drawing.Translation.Y = offset.Y - drawing.DrawnOffset.Y;
                continue;
            }
            drawing.State = drawState; drawing.DrawnOffset = offset;
            // The geometry below is built at the current offset, so any earlier translation must
            // be cleared.
            drawing.Translation.X = drawing.Translation.Y = 0;
            var layer = drawing.Layer; layer.Children.Clear(); drawing.ZoomStrokes.Clear(); drawing.Badges.Clear(); drawing.StrokeUnit = unit;
            var transformer = ObjectTransform(index);
            // The outline is cloned so that composing the object transform does not change the
            // stored outline.
            var outline = ObjectOutline(index).Clone();
            ComposePhotoObjectTransform(outline, transformer);
            var path = (outline as PathGeometry) ?? outline.GetFlattenedPathGeometry().Clone();
            // Every segment is marked stroked, so the outline draws completely even where the
            // source geometry left segments unstroked.
            foreach (var figure in path.Figures) foreach (var segment in figure.Segments) segment.IsStroked = true;
            // The geometry is frozen because several paths on this layer share it.
            path.Freeze();
            // Allowances smaller than 0.0005 mm in magnitude count as none.
            bool allowanceOutline = Math.Abs(item.ContourAllowanceMm) >= 0.0005;
            // The outline width is given in millimetres and converted to scan pixels. At 0.05 mm
            // per pixel, 0.35 mm gives 7 px and 0.1 mm gives 2 px.
            double zoomerBefore = (allowanceOutline ? 0.35 : 0.1) / _corrected.MmPerPixel;
            if (index == selectedObject || _frameSelection.Contains(index))
            {
                var highlight = new Path { Data = path, Stroke = ActiveToolColors.Border, StrokeThickness = zoomerBefore + 2 * unit };
                drawing.ZoomStrokes.Add((highlight, zoomerBefore, 2));
                layer.Children.Add(highlight);
            }
            bool builtShape = item.HasBuiltShape || (item.DiameterAxis.HasValue && diameter > 0);
            // The mat colour shows through only for a positive depth with mat colour enabled. For
            // built shapes it also needs an edited depth or interior depths.
            bool showThroughFill = _objectDepths[index] > 0 && _useMatColor[index] &&
                (!builtShape || _depthWasEdited[index] || item.InteriorDepths.Count > 0);
            Brush fill = showThroughFill ? _matBrush
                : builtShape || diameter > 0 || item.Rectangle != null ? ShapeYellow : RecognitionRed;
            if (showThroughFill && item.IsCutPart)
                fill = ObjectDisplayColor.ForCutPart(fill, _objectDepths[index]);
            layer.Children.Add(new Path
            {
                Data = path,
                Fill = item.IsRecognitionTemplate ? displayObject ? new SolidColorBrush(Color.FromArgb(80, 170, 75, 210)) : null
                    : displayObject ? !framedObject ? item.IsStamp ? Brushes.Red
                        : item.ContourAllowanceMm < -0.0005 ? ManualContourAllowance.ReducedFill : fill : _photoArrowRotation ? PhotoSelectionFill : PhotoMoveFill : null,
                Stroke = framedObject && !_photoArrowRotation ? ActiveToolColors.Border
                    : allowanceOutline ? ManualContourAllowance.OutlineBrush : Brushes.Black,
                StrokeThickness = zoomerBefore
            });
            if (item.HasProtectionFrame && _showPhotoProtectionFrames.IsChecked == true)
                layer.Children.Add(new PhotoProtectionDrawing(PhotoProtectionOutline(index, path),
                    scanUnitsPerMillimeter, 0) { Width = _canvas.Width, Height = _canvas.Height,
                        IsHitTestVisible = false });
            if (displayObject && !framedObject && item.IsCutPart && _depthWasEdited[index] && _objectDepths[index] > 1)
            {
                double horizontal = visualUnitsPerInitialMm * _corrected.MmPerPixel;
                double vertical = horizontal * _heightRatios[index];
                // The cut spline is cached per outline, scale and measured cut width, and
                // recomputed only when one of these changes.
                var cutKey = (item.Outline, horizontal, vertical, item.MeasuredCutWidthMm);
                if (drawing.CutSplineKey is not { } currentKey || currentKey != cutKey)
                {
                    drawing.CutSplineKey = cutKey;
                    var heightScale = new Matrix(horizontal, 0, 0, vertical, 0, 0);
                    drawing.CutSpline = ThinCutSpline.Create(BoardRecessProfile.Transform(item.Outline, heightScale),
                        item.MeasuredCutWidthMm)?.Geometry();
                    drawing.CutSpline?.Freeze();
                }
                if (drawing.CutSpline is { } cutSpline)
                {
                    // This undoes the height scaling used to build the spline, then applies the
                    // object's placement transform.
                    Matrix drawingTransform = new(1 / horizontal, 0, 0, 1 / vertical, 0, 0);
                    drawingTransform.Append(transformer.Value);
                    layer.Children.Add(new Path
                    {
                        Data = BoardRecessProfile.Transform(cutSpline, drawingTransform),
                        Fill = BoardPolygonViewModel.InteriorShade,
                        IsHitTestVisible = false
                    });
                }
            }
            if (displayObject)
            {
                int key = 0;
                foreach (var contour in InteriorContours(item))
                {
                    // Keys number the interior contours in enumeration order. The increment on the
                    // next line makes key one-based after it, so the label text shows key and the
                    // placement id uses key - 1.
                    bool hasDepth = item.InteriorDepths.TryGetValue(key, out int interiorDepth);
                    var drawnContour = OffsetInterior(index, contour, item.InteriorOffsets.GetValueOrDefault(key++));
                    // Interiors shallower than the object's own depth are not drawn.
                    if (hasDepth && interiorDepth < _objectDepths[index]) continue;
                    bool newInterior = hasDepth && interiorDepth == _objectDepths[index];
                    var interior = new Path
                    {
                        Data = drawnContour,
                        Fill = framedObject ? Brushes.Transparent
                            : hasDepth && interiorDepth == PhotoThroughDepth ? Brushes.White
                            : newInterior ? Brushes.Transparent
                            : hasDepth ? BoardPolygonViewModel.InteriorShade : new SolidColorBrush(Color.FromArgb(220, 20, 100, 255)),
                        Stroke = newInterior ? Brushes.DodgerBlue : null,
                        StrokeThickness = unit
                    };
                    if (newInterior) drawing.ZoomStrokes.Add((interior, 0, 1));
                    layer.Children.Add(interior);
                    if (showDimensions)
                    {
                        FrameworkElement label = !hasDepth || newInterior
                            ? new TextBlock { Text = key.ToString(), FontSize = 12 * scanUnitsPerMillimeter, Foreground = Brushes.White,
                                Background = Brushes.DarkSlateBlue }
                            : new DepthLabelBadge { Text = $"t={interiorDepth}",
                                Visibility = _dimensionVisibility.IsChecked == true ? Visibility.Visible : Visibility.Hidden,
                                UnitsPerMillimeter = 1 / _corrected.MmPerPixel };
                        label.IsHitTestVisible = false;
                        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        var contourBounds = drawnContour.Bounds;
                        var labelCenter = contourBounds.TopLeft + new Vector(
                            contourBounds.Width / 2, contourBounds.Height / 2);
                        if (label is DepthLabelBadge intersectedLabel)
                        {
                            // A depth badge that cannot be placed outside the main contour is
                            // omitted rather than drawn overlapping it.
                            if (!PlaceMaterialBadge(
                                intersectedLabel, drawnContour, index, unit, out labelCenter, $"inner:{key - 1}"))
                            {
                                continue;
                            }
                            // Placement can change the badge's content, so it is measured again
                            // before centring.
                            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        }
                        Canvas.SetLeft(label, labelCenter.X - label.DesiredSize.Width / 2);
                        Canvas.SetTop(label, labelCenter.Y - label.DesiredSize.Height / 2);
                        layer.Children.Add(label);
                    }
                }
            }
            if (showDimensions && displayObject && !item.IsStamp && !item.IsRecognitionTemplate)
            {
                var rect = item.Rectangle;
                string depthText = _depthWasEdited[index] ? $"t={_objectDepths[index]}" : null;
                if (diameter > 0 || rect != null || depthText != null ||
                    Math.Abs(item.ContourAllowanceMm) >= 0.0005)
                {
                    // A circle's badge sits at its label point. Other shapes use their scale
                    // centre.
                    Point center = transformer.Transform(diameter > 0 ? initialLabel : item.ScaleCenter);
                    double horizontalUnitsPerMillimeter = _corrected.MmPerPixel;
                    double diameterInMillimeters = ObjectWidthMm(index) * visualUnitsPerInitialMm;
                    double heightInMillimeters = (rect?.Height ?? item.Outline.Bounds.Height) *
                        visualUnitsPerInitialMm * _heightRatios[index] * horizontalUnitsPerMillimeter;
                    bool automaticDiameter = diameter > 0 && item.DetectedDiameterMm.HasValue;
                    string? dimensions = diameter > 0 ? $"⌀{item.DetectedDiameterMm.GetValueOrDefault(diameterInMillimeters):0.0}"
                        : rect != null ? $"{diameterInMillimeters:0.0} × {heightInMillimeters:0.0}" : null;
                    if (Math.Abs(item.ContourAllowanceMm) >= 0.0005)
                        dimensions = (dimensions ?? $"{diameterInMillimeters:0.0} × {heightInMillimeters:0.0}") +
                            ManualContourAllowance.Annotation(item.ContourAllowanceMm);
                    var badge = new DepthLabelBadge { Visibility = _dimensionVisibility.IsChecked == true ? Visibility.Visible : Visibility.Hidden,
                        Text = depthText ?? "", Dimensions = dimensions ?? "", IsAutomaticDiameter = automaticDiameter, IsHitTestVisible = false };
                    if (PlaceMaterialBadge(badge, path, index, unit, out center, "main"))
                    {
                        var size = new Size(double.PositiveInfinity, double.PositiveInfinity);
                        badge.Measure(size);
                        Canvas.SetLeft(badge, center.X - badge.DesiredSize.Width / 2);
                        Canvas.SetTop(badge, center.Y - badge.DesiredSize.Height / 2);
                        layer.Children.Add(badge);
                    }
                }
            }
        }
        if (selectedObject >= 0) DrawContourPoints(selectedObject, unit);
        DrawStampResizeHandles(unit);
        foreach (int frameIndex in _frameSelection)
            if (frameIndex != selectedObject) DrawContourPoints(frameIndex, unit);
        // In waste review the pending rectangles and the frame are hidden. Contour points and
        // stamp handles are already drawn at this point.
        if (_wasteReview.IsChecked == true)
        {
            _pendingRectangleLayer.Visibility = Visibility.Collapsed;
            return;
        }
        _pendingRectangleLayer.Visibility = Visibility.Visible;

        if (_framedObject >= 0)
        {
            var frame = new GeometryGroup();
            var corners = OrientedFrameCorners(_framedObject);
            var rectangle = new PathFigure { StartPoint = corners[0], IsClosed = true };
            // The corners are visited 0, 1, 3, 2, so corner 3 lies between 1 and 2 around the
            // perimeter.
            rectangle.Segments.Add(new PolyLineSegment([corners[1], corners[3], corners[2]], true));
            frame.Children.Add(new PathGeometry([rectangle]));
            var handles = FrameHandles(_framedObject, corners);
            int gripIndex = _objectDrag?.ResizeMode ?? -1;
            for (int index = 0; index < handles.Length; index++)
            {
                // Wave objects show only handles 5, 7 and 8, where 8 is their rotation grip.
                if (_recognizedObjects[_framedObject].Wave != null && index != 5 && index != 7 &&
                    index != 8) continue;
                var point = handles[index];
                bool rotationGrip = index == 8 && _recognizedObjects[_framedObject].Wave != null;
                bool shapeGrip = _recognizedObjects[_framedObject] is { IsGeometricShape: true } or { HasBuiltShape: true } or
                    { Rectangle: not null } or { Label: { CircleRadius: > 0 } } or { IsStamp: true };
                double touchDiameterInMillimeters = shapeGrip ? 3.5 : 2.5;
                // The touch size is given in millimetres and converted to scan pixels. 3.5 mm at
                // 0.1 mm per pixel gives 35 px.
                double touchDiameter = touchDiameterInMillimeters / (_corrected?.MmPerPixel ?? 1);
                // The visible ring is capped at a third of the touch size, so it never fills the
                // grab area.
                double diameter = Math.Min((shapeGrip ? ThreePointGripDiameterMm : 1.0) * unit,
                    touchDiameter / 3);
                // The square is inset so that the centred stroke's outer edge spans the touch
                // size. With touch 35 and ring 5, inset is 15, the square is 30 wide, and 30 + 5 =
                // 35.
                double inset = (touchDiameter - diameter) / 2;
                var circle = new RectangleGeometry(new Rect(point.X - inset, point.Y - inset, 2 * inset, 2 * inset));
                // The white underlay is two units wider than the ring and acts as a halo on dark
                // photos.
                if (shapeGrip)
                    _objectHandles.Children.Add(new Path { Data = circle,
                        Stroke = Brushes.White, StrokeThickness = diameter + 2 * unit });
                _objectHandles.Children.Add(new Path
                {
                    Data = circle,
                    Stroke = shapeGrip ? Brushes.Black : Brushes.DodgerBlue,
                    StrokeThickness = diameter,
                    Fill = shapeGrip ? index == gripIndex ? Brushes.Orange : Brushes.Gold
                        : index == gripIndex ? Brushes.MidnightBlue : rotationGrip ? Brushes.Gold : Brushes.Transparent
                });
            }
            _objectHandles.Children.Add(new Path { Data = frame, Stroke = Brushes.DodgerBlue, StrokeThickness = unit });
            if (HasVisibleRotationGrip(_framedObject))
                {
                    var grip = RotationGrip(_framedObject, unit, corners);
                    var knob = new Border
                    {
                        Background = _photoArrowRotation ? ActiveToolColors.Fill : Brushes.MidnightBlue,
                        BorderBrush = _photoArrowRotation ? ActiveToolColors.Border : Brushes.MidnightBlue,
                        BorderThickness = new Thickness((_photoArrowRotation ? 2 : 1) * unit),
                        CornerRadius = new CornerRadius(9 * unit),
                        Width = 18 * unit, Height = 18 * unit,
                        ToolTip = "Drehen durch Ziehen · ← / ↑ und → / ↓ drehen um 0,2°.",
                        Child = new TextBlock
                        {
                            Text = "↻", Foreground = _photoArrowRotation ? Brushes.Black : Brushes.White,
                            FontSize = 14 * unit, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                            VerticalAlignment = System.Windows.VerticalAlignment.Center
                        }
                    };
                    // The knob is 18 units wide, so offsetting by 9 centres it on the grip point.
                    Canvas.SetLeft(knob, grip.X - 9 * unit);
                    Canvas.SetTop(knob, grip.Y - 9 * unit);
                    _objectHandles.Children.Add(knob);
                }
        }
    }
}
