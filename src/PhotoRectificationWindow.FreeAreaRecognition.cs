using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ShadowBoardDesigner.Services;
using static ShadowBoardDesigner.Services.BinaryPolygonRecognition;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    /// <summary>
    /// Recognizes new objects inside the marked free area and adds them as local recognition objects.
    /// </summary>
    private async Task RecognizeInFreeArea(LocalRecognition workItem, double mmPerPixel)
    {
        int threshold = (int)_threshold.Value;
        var region = Bounds(workItem.Area);
        _busy = true;
        UpdateButtons();
        try
        {
            var existing = new List<Geometry>();
            var nearbyCircles = new List<ObjectLabel>();
            for (int i = 0; i < _recognizedObjects.Count; i++)
            {
                var frame = ObjectFrame(i);
                var label = _recognizedObjects[i].Label;
                if (label is { CircleRadius: > 0 })
                {
                    var grown = frame;
                    // Circle frames are grown by 3 mm, converted to pixels, so circles just
                    // outside the marked area still reach the pipeline as nearby circles.
                    grown.Inflate(3 / mmPerPixel, 3 / mmPerPixel);
                    if (grown.IntersectsWith(region))
                    {
                        var centre = ObjectTransform(i).Value.Transform(label.Position);
                        // The circle centre is moved into object-to-canvas space and then shifted
                        // by the area origin, so it is relative to the cropped bitmap; the radius
                        // is taken as half the frame width.
                        nearbyCircles.Add(new ObjectLabel(centre - new Vector(workItem.Area.X, workItem.Area.Y), frame.Width / 2));
                    }
                }
                // Circles are collected before this test because a circle can touch the grown
                // frame without its own frame touching the region.
                if (!frame.IntersectsWith(region))
                {
                    continue;
                }
                // Only outlines whose frames intersect the region are passed as existing shapes,
                // in canvas coordinates, so the pipeline can skip objects already on the board.
                var outline = BoardRecessProfile.Transform(ObjectOutline(i), ObjectTransform(i).Value);
                // Frozen so the geometry can be read on the background thread used by the
                // pipeline.
                outline.Freeze();
                existing.Add(outline);
            }
            // The pixel work runs off the UI thread; afterwards the window may have closed or a
            // newer region may have replaced this one, so each await is followed by a staleness
            // check.
            var pixels = await Task.Run(() => SurfaceWithBlackTransparent(workItem.Photo));
            // Results for a superseded or closed region are dropped silently so they never land on
            // the current layer.
            if (_closed || !ReferenceEquals(workItem, _localRecognition))
            {
                return;
            }
            var removal = CreateInkMask(pixels, includeLocal: true);
            var remaining = ApplyErasures(pixels, new Vector(workItem.Area.X, workItem.Area.Y),
                removal, includeLocal: true);
            // Frozen for the same reason: the mask is handed to Task.Run.
            remaining.Freeze();
            // A snapshot of the rejected contours, so later UI-thread changes cannot alter the
            // collection while the pipeline reads it.
            var rejectedFigures = _rejectedFigureContours.ToArray();
            var (recognized, warning, alternativeContours) = await Task.Run(() => PhotoObjectRecognitionPipelines.Area(
                workItem.Photo, workItem.Area, mmPerPixel, threshold, existing, rejectedFigures, removal,
                remaining, nearbyCircles));
            if (_closed || !ReferenceEquals(workItem, _localRecognition))
            {
                return;
            }
            if (recognized.Count == 0)
            {
                _status.Text = "Keine neuen Objekte im Rahmen erkannt. Passe die Schwarzweiß-Schwelle oder den Rahmen an." + (warning == null ? "" : " " + warning);
                return;
            }
            // The state before any object is appended; the undo entry below swaps it back in.
            var restore = CaptureDeletionState();
            _frameSelection.Clear();
            List<int> undoObjects = [];
            List<int> residueObjects = [];
            int scanned = 0;
            foreach (var originalObject in recognized)
            {
                // alternativeContours is indexed in step with recognized, one entry per recognized
                // object, which may be null.
                var geometry = alternativeContours[scanned++];
                var recognizedObject = WithoutRawRecognitionContour(originalObject) with { IsLocalRecognitionObject = true };
                int recognitionDepth = InitialPhotoDepth(recognizedObject);
                int id = _nextPhotoObjectId++;
                undoObjects.Add(id);
                // A circle or rectangle alternative is offered only when the pipeline returned no
                // fragments and the object has a non-empty raw outline to refine.
                bool alternativeOffered = geometry == null
                    && (originalObject.Label.CircleRadius > 0 || originalObject.Rectangle != null)
                    && originalObject.OriginalOutline is { } originalOutline && !originalOutline.IsEmpty();
                // Ids are reserved in order: the main object, then, if offered, its alternative,
                // then any fragments; the two linked objects reference each other through
                // PhotoScanAlternativeId.
                int? alternativeId = alternativeOffered ? _nextPhotoObjectId++ : null;
                recognizedObject = recognizedObject with { PhotoScanAlternativeId = alternativeId };
                AppendTracedOutline(recognizedObject, id, new CopiedObject(
                    recognizedObject, new Vector(), 1, 1, false, false, recognitionDepth, recognitionDepth > 0,
                    InitialPhotoCornerRadius(recognizedObject)));
                // Fragments are residues left beside a circle; they get label radius 0, depth 0
                // and no corner radius.
                foreach (var fragment in geometry ?? [])
                {
                    int fragmentId = _nextPhotoObjectId++;
                    var fragmentObject = new RecognizedObject(new ObjectLabel(
                        fragment.Bounds.TopLeft + new Vector(fragment.Bounds.Width / 2, fragment.Bounds.Height / 2), 0),
                        fragment, null) { IsLocalRecognitionObject = true };
                    residueObjects.Add(fragmentId);
                    undoObjects.Add(fragmentId);
                    AppendTracedOutline(fragmentObject, fragmentId, new CopiedObject(
                        fragmentObject, new Vector(), 1, 1, false, false, 0, false, 0));
                }
                if (alternativeId is int contourCircleId)
                {
                    // The alternative is the refined raw outline, kept next to the fitted shape so
                    // either can be chosen later.
                    var contour = RecognizedContourRefinement.Apply(originalObject.OriginalOutline, mmPerPixel, region, true);
                    contour.Freeze();
                    var circle = new RecognizedObject(new ObjectLabel(
                        contour.Bounds.Location + new Vector(contour.Bounds.Width / 2, contour.Bounds.Height / 2), 0), contour, null)
                    { IsLocalRecognitionObject = true, PhotoScanAlternativeId = id };
                    undoObjects.Add(contourCircleId);
                    AppendTracedOutline(circle, contourCircleId, new CopiedObject(
                        circle, new Vector(), 1, 1, false, false, recognitionDepth, recognitionDepth > 0, 0));
                }
            }
            // Captures the state after all additions, restores the earlier state, and returns the
            // after-state; this is the order RecordScanEdit expects from its callback.
            RecordScanEdit(() =>
            {
                var after = CaptureDeletionState();
                restore();
                return after;
            });
            if (_additionalPhotoRegionScan)
            {
                _additionalPhotoRegionScanCompleted = true;
            }
            // The region work item is cancelled only after the edit is recorded, so a later
            // staleness check in a newer run does not see this item.
            CancelLocalRecognition();
            DrawRecognizedObjects();
            _status.Text = $"{recognized.Count} neue Objekt(e) aus dem markierten Bereich übernommen."
                + (residueObjects.Count > 0
                    ? $" {residueObjects.Count} Kreis-Auswuchsreste zur Pixelprüfung vorgemerkt."
                    : undoObjects.Count > recognized.Count
                        ? " Kreis-/Rechteckformen und Fotokonturen werden gemeinsam ins Board übertragen und sind dort einzeln auswählbar."
                        : "");
            // Review is opened for several objects, otherwise for residue fragments, otherwise
            // when a single object came with an alternative.
            if (recognized.Count > 1)
            {
                ReviewAreaRecognition(undoObjects);
            }
            else if (residueObjects.Count > 0)
            {
                ReviewAreaRecognition(residueObjects);
            }
            else if (undoObjects.Count > 1)
            {
                ReviewAreaRecognition(undoObjects);
            }
            if (warning != null)
            {
                _status.Text += " " + warning;
            }
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or COMException)
        {
            Trace.TraceWarning("Bereichserkennung fehlgeschlagen: {0}", error);
            _status.Text = "Der markierte Bereich konnte nicht erkannt werden.";
        }
        finally
        {
            _busy = false;
            // UpdateButtons may overwrite the status text, so the message from this run is saved
            // and put back.
            string keep = _status.Text;
            UpdateButtons();
            _status.Text = keep;
        }

        // The area's photo at the threshold as a black-and-white mask: dark pixels black, the rest
        // white. No border band is left white, so objects touching the frame stay whole.
        System.Windows.Media.Imaging.BitmapSource SurfaceWithBlackTransparent(System.Windows.Media.Imaging.BitmapSource bitmap) =>
            MonochromePhotoService.Binarize(bitmap, workItem.Gray, threshold, 0);
    }

    /// <summary>Reverses one selection preview without changing the layer.</summary>
    private bool UndoLocalRecognitionDraft()
    {
        var work = _localRecognition;
        if (work is null)
        {
            return false;
        }
        CancelLocalRecognition();
        // A selection drag may still hold the mouse; releasing it stops further moves from
        // reaching a cancelled region.
        if (_canvas.IsMouseCaptured)
        {
            _canvas.ReleaseMouseCapture();
        }
        if (work.ObjectId is int id)
        {
            int index = Array.IndexOf(_objectIds, id);
            if (index >= 0)
            {
                // The object's fill was hidden while its region was being selected; it is shown
                // again.
                _hiddenObjectFills[index] = false;
                DrawRecognizedObjects();
            }
        }
        _status.Text = "Bereichsauswahl rückgängig gemacht.";
        UpdateButtons();
        return true;
    }

    /// <summary>Discards only temporary region-recognition erasures.</summary>
    private void ResetLocalErasures()
    {
        _localErasures.Clear();
        _localEraserOverlay.Children.Clear();
    }

    /// <summary>Removes the most recent temporary eraser stroke.</summary>
    private void UndoLocalErasure()
    {
        if (!_localErasures.TryPop(out var pixels))
        {
            return;
        }
        // Each stroke added one overlay child per pixel entry, so that many children are removed
        // from the end. This relies on strokes being pushed and their children appended in the
        // same order.
        _localEraserOverlay.Children.RemoveRange(_localEraserOverlay.Children.Count - pixels.Count, pixels.Count);
        UpdateButtons();
    }

    /// <summary>Returns the optional temporary fill geometry for the current region.</summary>
    private Geometry? SelectedFill(LocalRecognition work) => _localFillMode.SelectedIndex switch
    {
        1 => new RectangleGeometry(Bounds(work.Area)),
        2 => new EllipseGeometry(Bounds(work.Area)),
        _ => null
    };

    /// <summary>Converts a bitmap Int32Rect into a canvas-space rectangle.</summary>
    private static Rect Bounds(Int32Rect area)
    {
        return new Rect(area.X, area.Y, area.Width, area.Height);
    }

    private void FitLocalRecognitionObject(int index, Rect? selection = null)
    {
        if (!IsVisible || !_showCorrected || _corrected is null
            || (selection is null && (index < 0 || index >= _recognizedObjects.Count))
            || Mouse.Captured is not null || _canvas.Width <= 0 || _canvas.Height <= 0)
        {
            return;
        }
        var rect = selection ?? ObjectFrame(index);
        if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }
        if (selection is null)
        {
            // A single object gets a fixed 2 mm margin; a user selection gets 3 % of its size on
            // each side instead.
            rect.Inflate(2 / _corrected.MmPerPixel, 2 / _corrected.MmPerPixel);
        }
        else
        {
            rect.Inflate(rect.Width * 0.03, rect.Height * 0.03);
        }
        // ViewportWidth/Height can be 0 before layout; the control size is then used, and never
        // less than 1.
        var viewport = new Size(Math.Max(1, _viewport.ViewportWidth > 0 ? _viewport.ViewportWidth : _viewport.ActualWidth),
            Math.Max(1, _viewport.ViewportHeight > 0 ? _viewport.ViewportHeight : _viewport.ActualHeight));
        // 48 pixels of the viewport are kept free around the target. For example a 952 px wide
        // viewport and a 90.4 px wide rect give 904 / 90.4 = 10.
        double fit = Math.Min(Math.Max(1, viewport.Width - 48) / rect.Width,
            Math.Max(1, viewport.Height - 48) / rect.Height);
        if (!double.IsFinite(fit) || FotoFitScale <= 0)
        {
            return;
        }
        // The zoom is relative to the fit-to-window scale and kept between 1 and 100.
        _zoom = Math.Clamp(fit / FotoFitScale, 1, 100);
        _photoWheelFocus = null;
        Fit();
        // Layout must be updated so TranslatePoint and the scroll offsets reflect the new zoom
        // before centring.
        _viewport.UpdateLayout();
        var zoomPoint = rect.TopLeft + new Vector(rect.Width / 2, rect.Height / 2);
        var delta = _canvas.TranslatePoint(zoomPoint, _viewport) - new Point(_viewport.ViewportWidth / 2, _viewport.ViewportHeight / 2);
        _viewport.ScrollToHorizontalOffset(_viewport.HorizontalOffset + delta.X);
        _viewport.ScrollToVerticalOffset(_viewport.VerticalOffset + delta.Y);
        if (_localRecognition is not null)
        {
            RestoreLocalRecognitionFrame();
        }
    }

    /// <summary>Remembers the view when the folder opens and restores it on collapse
    /// unless a tool was chosen meanwhile.</summary>
    private void TrackManualRectificationFolder(Expander folder, Panel tools)
    {
        (bool Corrected, double Zoom, double Horizontal, double Vertical)? previous = null;
        bool chosen = false;
        // Expanded and Collapsed bubble from nested expanders; only events raised by this folder
        // itself are handled.
        folder.Expanded += (_, e) =>
        {
            if (!ReferenceEquals(e.OriginalSource, folder))
            {
                return;
            }
            previous = (_showCorrected, _zoom, _viewport.HorizontalOffset, _viewport.VerticalOffset);
            chosen = false;
        };
        // handledEventsToo is true so button clicks count as a tool choice even when the button
        // already handled them.
        tools.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) => chosen = true), true);
        folder.Collapsed += (_, e) =>
        {
            if (!ReferenceEquals(e.OriginalSource, folder) || previous is not { } state)
            {
                return;
            }
            previous = null;
            if (chosen || _busy)
            {
                return;
            }
            bool redraw = _showCorrected != state.Corrected || _zoom != state.Zoom;
            _showCorrected = state.Corrected;
            _zoom = state.Zoom;
            if (redraw)
            {
                Redraw();
            }
            // Scroll offsets are restored after the redraw has been laid out; earlier they would
            // be clamped to the old extent.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (!_closed)
                {
                    _viewport.ScrollToHorizontalOffset(state.Horizontal);
                    _viewport.ScrollToVerticalOffset(state.Vertical);
                }
            }));
        };
    }

    /// <summary>Starts dragging the measurement or depth badge under the cursor, or toggles
    /// the merge selection while the modifier is held.</summary>
    private bool BeginPhotoMeasureLabelDrag(MouseButtonEventArgs e)
    {
        // Badge dragging is refused while any other photo tool or edit mode is active, so those
        // tools keep the click.
        if (_busy || !_showCorrected || _localRecognition != null || _wasteReview.IsChecked == true
            || _cut != null || MaskBrushActive || _stampTool.IsChecked == true
            || _repairContour.IsChecked == true || _smoothContour.IsChecked == true
            || _valleyFill.IsChecked == true || _selectedCrossSection.IsChecked == true
            || _measure.IsChecked == true || _roundCorner.IsChecked == true || ContourNodeToolActive
            || _trimSegment.IsChecked == true || _traceContour.IsChecked == true
            || _threePointCurve.IsChecked == true || _buildShape.IsChecked == true
            || _buildCircle.IsChecked == true || _buildRectangle.IsChecked == true
            || _buildTriangle.IsChecked == true || _buildPolygon.IsChecked == true
            || _closeOpening.IsChecked == true || _regionRecognition.IsChecked == true
            || _waveDraft != null || _waveStretch != null || _splineReplacement != null)
        {
            return false;
        }
        var screen = e.GetPosition(_canvas);
        // Ids and badges are walked in reverse so the topmost drawn badge wins the hit test.
        foreach (int id in _objectIds.Reverse())
        {
            if (!_objectDrawings.TryGetValue(id, out var drawing)
                || drawing.Layer.Visibility != Visibility.Visible)
            {
                continue;
            }
            foreach (var badge in drawing.Badges.AsEnumerable().Reverse())
            {
                if (badge.Tag is not PhotoBadgePart part
                    || !badge.IsVisible)
                {
                    continue;
                }
                var location = new Point(Canvas.GetLeft(badge), Canvas.GetTop(badge));
                // Badge canvas positions do not include the drawing's translation, so it is added
                // for hit testing.
                var visualLocation = location + new Vector(drawing.Translation.X, drawing.Translation.Y);
                var bounds = new Rect(visualLocation, badge.RenderSize);
                if (!bounds.Contains(screen))
                {
                    continue;
                }
                int slot = Array.IndexOf(_objectIds, part.Id);
                if (slot < 0)
                {
                    continue;
                }
                if (OrthogonalInput.IsHeld)
                {
                    ToggleMergeSelection(slot);
                    return true;
                }
                // Without mouse capture the release could be lost, so the drag is not started.
                if (!_canvas.CaptureMouse())
                {
                    return false;
                }
                _pendingPhotoRotationUp = false;
                _photoMeasureLabelDrag = new PhotoMeasureLabelDrag(badge, drawing, part, screen,
                    e.GetPosition(_viewport), visualLocation + new Vector(
                        badge.RenderSize.Width / 2, badge.RenderSize.Height / 2),
                    location, CaptureDeletionState());
                return true;
            }
        }
        return false;
    }

    /// <summary>Changes only the label's current display offset.</summary>
    private void MovePhotoMeasureLabel(object sender, MouseEventArgs e)
    {
        var drag = _photoMeasureLabelDrag;
        if (drag is null)
        {
            return;
        }
        // Plain-text badges consume the move but are never dragged.
        if (drag.Badge.IsPlainText)
        {
            e.Handled = true;
            return;
        }
        var viewportDelta = e.GetPosition(_viewport) - drag.ScreenStart;
        // Movement below the system drag distance counts as a click, so a click selects without
        // moving the label.
        if (!drag.Moved
            && Math.Abs(viewportDelta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(viewportDelta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            e.Handled = true;
            return;
        }
        drag.Moved = true;
        var delta = e.GetPosition(_canvas) - drag.Start;
        Canvas.SetLeft(drag.Badge, drag.TopLeft.X + delta.X);
        Canvas.SetTop(drag.Badge, drag.TopLeft.Y + delta.Y);
        e.Handled = true;
    }

    /// <summary>Finishes a badge click or drag and stores the moved label anchor.</summary>
    private void EndPhotoMeasureLabel(object sender, MouseButtonEventArgs e)
    {
        var drag = _photoMeasureLabelDrag;
        if (drag is null)
        {
            return;
        }
        var delta = e.GetPosition(_canvas) - drag.Start;
        _photoMeasureLabelDrag = null;
        _canvas.ReleaseMouseCapture();
        int index = Array.IndexOf(_objectIds, drag.Part.Id);
        // The new centre is mapped back into object space and normalized against the outline
        // bounds, so the anchor follows the object through later transforms.
        if (index >= 0 && drag.Moved)
        {
            var objectToCanvas = ObjectTransform(index).Value;
            if (objectToCanvas.HasInverse)
            {
                objectToCanvas.Invert();
                var anchor = ManualLabelPlacement.Normalize(
                    objectToCanvas.Transform(drag.Center + delta),
                    ObjectOutline(index).Bounds);
                // Anchors failing validation are discarded; the badge is then redrawn at its
                // stored place.
                if (ManualLabelPlacement.IsValid(anchor))
                {
                    if (!_photoBadgeAnchors.TryGetValue(drag.Part.Id, out var parts))
                    {
                        _photoBadgeAnchors[drag.Part.Id] = parts = [];
                    }
                    parts[drag.Part.Part] = anchor;
                    RecordObjectEdit(-1, () =>
                    {
                        var after = CaptureDeletionState();
                        // drag.Restore puts back the state captured when the drag began.
                        drag.Restore();
                        return after;
                    });
                    _status.Text = "Maßfeld verschoben · Rückgängig möglich.";
                }
            }
        }
        drag.Drawing.State = null;
        if (index >= 0)
        {
            _frameSelection.Clear();
            _selectedArc = -1;
            _framedObject = index;
            SelectedObject = index;
            _canvas.Focus();
            if (!drag.Moved)
            {
                _status.Text = $"Objekt {index + 1} über Maß-/Tiefenanzeige ausgewählt.";
            }
        }
        DrawRecognizedObjects();
        UpdateButtons();
        e.Handled = true;
    }

    private void UpdateMeasurementContourMarker(Point point)
    {
        if (!_showCorrected || _corrected is not { } projection || !_canvas.IsMouseOver
            || (_measure.IsChecked != true && _splineReplacement is not { MeasuringWidth: true }))
        {
            _measurementContourMarker.Data = null;
            return;
        }
        var end = _measureEnd.HasValue ? null : _measureStart;
        var match = FindPhotoMeasurementSnap(point, end, true);
        if (!match.HasMatch)
        {
            _measurementContourMarker.Data = null;
            return;
        }
        // Despite its name this holds pixels per millimetre, so the marker is 0.1 mm thick with a
        // 0.95 mm radius on the photo.
        double mmPerPixel = 1 / projection.MmPerPixel;
        _measurementContourMarker.StrokeThickness = 0.1 * mmPerPixel;
        _measurementContourMarker.Data = new EllipseGeometry(match.Position, 0.95 * mmPerPixel, 0.95 * mmPerPixel);
    }

    /// <summary>Merges overlapping selected photo objects and reports failures in the status line.</summary>
    private bool TryMergeOverlappingPhotoObjects()
    {
        try
        {
            return TryMergeOverlappingPhotoObjectsCore();
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or COMException)
        {
            _status.Text = "Verschmelzung nicht übernommen: " + error.Message;
            // Returning true means the merge request was handled, even though it failed, so
            // callers do not try another action.
            return true;
        }
    }

    /// <summary>
    /// Merges the selected objects when they form one chain of overlapping objects; a single
    /// selection is paired with its only overlapping neighbour.
    /// </summary>
    private bool TryMergeOverlappingPhotoObjectsCore()
    {
        if (_corrected == null)
        {
            return false;
        }
        var targets = (_frameSelection.Count > 0 ? _frameSelection.ToArray()
            : SelectedObject >= 0 ? [SelectedObject] : Array.Empty<int>())
            .Where(index => (uint)index < _recognizedObjects.Count).ToList();
        if (targets.Count == 0)
        {
            return false;
        }
        var shapes = new Dictionary<int, Geometry>();
        // 0.025 mm in pixels; overlap must exceed its square to count as a bridge.
        double tolerance = 0.025 / _corrected.MmPerPixel;
        if (targets.Count == 1)
        {
            var selectedShape = AppliedOutline(targets[0]);
            var selectedBox = selectedShape.Bounds;
            shapes[targets[0]] = selectedShape;
            // Take(2) is enough to tell whether exactly one neighbour overlaps by bounding box;
            // none or several cancels the merge.
            int[] neighbours = Enumerable.Range(0, _recognizedObjects.Count)
                .Where(candidate => candidate != targets[0]
                    && AppliedOutline(candidate).Bounds.IntersectsWith(selectedBox))
                .Take(2).ToArray();
            if (neighbours.Length != 1)
            {
                return false;
            }
            targets.Add(neighbours[0]);
        }
        foreach (int index in targets.Where(index => !shapes.ContainsKey(index)))
        {
            shapes[index] = AppliedOutline(index);
        }
        // A breadth-first walk over the targets: objects join if an earlier merge linked them, or
        // if they overlap and no recorded decision excludes that pair.
        var component = new HashSet<int> { targets[0] };
        var queue = new Queue<int>();
        queue.Enqueue(targets[0]);
        while (queue.TryDequeue(out int origin))
        {
            foreach (int other in targets)
            {
                var pair = OrderedPair(origin, other);
                if (!component.Contains(other)
                    && (_mergedObjectBridges.Contains(pair)
                        || (BridgeOverlapArea(shapes[pair.Keep], shapes[pair.Drop]) > tolerance * tolerance
                            && !_mergeBridgeDecisions.Contains(pair))))
                {
                    component.Add(other);
                    queue.Enqueue(other);
                }
            }
        }
        // Any target not reachable from the first means the selection is not one chain, and
        // nothing is merged.
        if (component.Count != targets.Count)
        {
            return false;
        }
        _frameSelection.Clear();
        _frameSelection.UnionWith(targets);
        MergeSelectedObjects();
        return true;
    }

    /// <summary>
    /// Starts panning the photo while the space key is held and the left button is pressed.
    /// </summary>
    private bool TryBeginPhotoPan(MouseButtonEventArgs e)
    {
        if (_original == null
            || !_viewport.IsMouseOver || Mouse.Captured != null
            || e.ChangedButton != MouseButton.Left || !Keyboard.IsKeyDown(Key.Space))
        {
            return false;
        }
        if (!_viewport.CaptureMouse())
        {
            return false;
        }
        _cornerViewHold = null;
        _photoWheelFocus = null;
        _panStart = e.GetPosition(_viewport);
        // The start offsets are stored so later moves scroll relative to where the pan began.
        _panOffset = new Point(_viewport.HorizontalOffset, _viewport.VerticalOffset);
        _photoPanButton = e.ChangedButton;
        _canvas.Focus();
        UpdatePhotoPanCursor();
        UpdateBrushOutline();
        e.Handled = true;
        return true;
    }
}
