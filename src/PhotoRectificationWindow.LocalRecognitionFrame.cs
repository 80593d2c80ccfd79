using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    /// <summary>
    /// Starts a resize or move of the marked area when the press lands on a grip, near an edge or
    /// inside the frame; returns false when the press should fall through to other tools.
    /// </summary>
    private bool BeginLocalRecognitionResize(Point point)
    {
        if (_busy || _localRecognition is not { } local)
            return false;
        int index = local.ObjectId is { } objectId ? Array.IndexOf(_objectIds, objectId) : -1;
        // A marked area tied to an object is only editable while that object's fill is hidden; an
        // unknown id (index -1) also refuses.
        if (local.ObjectId is not null && (index < 0 || !_hiddenObjectFills[index]))
            return false;
        Rect area = Bounds(local.Area);
        // The nearest of the grip positions wins, even if it is far away; the distance check below
        // decides whether it really counts.
        Vector direction = LocalGripDirections.MinBy(direction =>
            (LocalGrip(area, direction) - point).LengthSquared);
        // Screen-to-image scale: pixel tolerances below are multiplied by it so they stay the same
        // size on screen at any zoom. Max(1, …) avoids a division by zero for an empty view.
        double zoom = _canvas.Width / Math.Max(1, _view.Width);
        // Half the grip's side: the grip is 2.5 mm wide, so at 0.5 mm per pixel this is 2.5
        // pixels, plus 3 screen pixels of slack.
        double grip = 2.5 / (2 * _corrected!.MmPerPixel);
        Vector offset = point - LocalGrip(area, direction);
        // Missed the grip: try an edge within 8 screen pixels, otherwise a plain move from inside
        // the frame.
        if (Math.Abs(offset.X) > grip + 3 * zoom || Math.Abs(offset.Y) > grip + 3 * zoom)
        {
            var side = new[]
            {
                (new Vector(-1, 0), Math.Abs(point.X - area.Left)),
                (new Vector(1, 0), Math.Abs(point.X - area.Right)),
                (new Vector(0, -1), Math.Abs(point.Y - area.Top)),
                (new Vector(0, 1), Math.Abs(point.Y - area.Bottom))
            }.MinBy(side => side.Item2);
            Rect proximity = area;
            proximity.Inflate(8 * zoom, 8 * zoom);
            // The inflated rectangle keeps a point that is close to an edge's line but beyond the
            // frame's corner from grabbing that edge.
            if (side.Item2 <= 8 * zoom && proximity.Contains(point))
                direction = side.Item1;
            else if (!MaskBrushActive && area.Contains(point))
                direction = default;
            else return false;
        }
        // Without capture the drag would lose moves and the release outside the canvas, so it is
        // not started.
        if (!_canvas.CaptureMouse())
            return false;
        // The mask preview is kept so it can stay pinned at its old place while the frame changes.
        _localRecognitionResize = (area, LocalRecognitionLimits(index), point, direction, _localMaskPreview.Source as BitmapSource);
        return true;
    }

    private void MoveLocalRecognitionResize(Point point)
    {
        if (_localRecognitionResize is not var (area, limits, gripStart, direction, preview))
            return;
        // The preview stays placed on the starting area and is only clipped to the new frame,
        // because it is not recomputed during the drag.
        ShowLocalRecognitionFrame(ResizeLocalFrame(area, limits, direction, point - gripStart), preview,
            previewArea: area);
    }

    /// <summary>
    /// Ends the drag. State and capture are released before anything else so every early return
    /// leaves no drag behind.
    /// </summary>
    private void FinishLocalRecognitionResize(Point point)
    {
        if (_localRecognitionResize is not var (area, limits, gripStart, direction, _) || _localRecognition is not { } local)
            return;
        _localRecognitionResize = null;
        _canvas.ReleaseMouseCapture();
        int index = local.ObjectId is { } objectId ? Array.IndexOf(_objectIds, objectId) : -1;
        Rect target = ResizeLocalFrame(area, limits, direction, point - gripStart);
        // The object may have been shown again or removed during the drag; then the marked area no
        // longer applies.
        if (local.ObjectId is not null && (index < 0 || !_hiddenObjectFills[index]))
        {
            CancelLocalRecognition();
            return;
        }
        // An unchanged frame needs no new recognition, only the normal frame and a refreshed
        // preview.
        if (target == area)
        {
            RestoreLocalRecognitionFrame();
            return;
        }
        StartLocalRecognition(index, target);
    }

    /// <summary>
    /// A zero direction moves the whole area; otherwise each nonzero component moves the matching
    /// edge. Results are rounded to whole pixels and stay inside the limit.
    /// </summary>
    private static Rect ResizeLocalFrame(Rect area, Rect limit, Vector direction, Vector delta)
    {
        if (direction == default)
        {
            // A move is clamped per axis so the area cannot leave the limit; its size never
            // changes.
            area.Offset(
                Math.Clamp(Math.Round(delta.X), limit.Left - area.Left, limit.Right - area.Right),
                Math.Clamp(Math.Round(delta.Y), limit.Top - area.Top, limit.Bottom - area.Bottom));
            return area;
        }

        // Moved edges keep at least 3 pixels to the opposite edge, so the area never collapses or
        // flips.
        double left = direction.X < 0 ? Math.Clamp(Math.Round(area.Left + delta.X), limit.Left, area.Right - 3) : area.Left;
        double right = direction.X > 0 ? Math.Clamp(Math.Round(area.Right + delta.X), area.Left + 3, limit.Right) : area.Right;
        double top = direction.Y < 0 ? Math.Clamp(Math.Round(area.Top + delta.Y), limit.Top, area.Bottom - 3) : area.Top;
        double bottom = direction.Y > 0 ? Math.Clamp(Math.Round(area.Bottom + delta.Y), area.Top + 3, limit.Bottom) : area.Bottom;
        return new Rect(new Point(left, top), new Point(right, bottom));
    }

    /// <summary>
    /// Direction components of -1, 0 and 1 pick the left/top edge, the middle or the right/bottom
    /// edge; (1, 0) gives the middle of the right edge.
    /// </summary>
    private static Point LocalGrip(Rect area, Vector direction) =>
        new(area.Left + (1 + direction.X) * area.Width / 2, area.Top + (1 + direction.Y) * area.Height / 2);

    private void RestoreLocalRecognitionFrame()
    {
        _localRecognitionOverlay.Children.Clear();
        if (_localRecognition is not { } local)
        {
            UpdateCorrectedPreview();
            return;
        }
        // The preview is dropped here and rebuilt by the threshold timer.
        ShowLocalRecognitionFrame(Bounds(local.Area), null);
        _thresholdTimer.Start();
    }

    private void RestorePhotoObjectFill(int index)
    {
        _selectedArc = -1;
        DrawOpenArcs();
        _hiddenObjectFills[index] = false;
        _framedObject = index;
        _eraser.IsChecked = false;
        SelectedObject = index;
        DrawRecognizedObjects();
        _status.Text = "Objektfüllung wieder sichtbar.";
    }

    private void ShowLocalRecognitionFrame(Rect area, BitmapSource? preview, Geometry? fill = null, Rect? previewArea = null)
    {
        // Elements are placed in image coordinates on the overlay canvas.
        void Position(FrameworkElement element, Rect rectangle)
        {
            element.Width = rectangle.Width;
            element.Height = rectangle.Height;
            Canvas.SetLeft(element, rectangle.Left);
            Canvas.SetTop(element, rectangle.Top);
        }

        _localRecognitionOverlay.Children.Clear();
        _localMaskPreview.Source = preview;
        if (preview is not null)
        {
            // The preview can belong to an older area than the frame; it is drawn at its own place
            // and only the part inside the frame stays visible.
            Rect bounds = previewArea ?? area;
            Rect visible = Rect.Intersect(bounds, area);
            // The clip is in the image element's own coordinates, so the intersection is shifted
            // to its origin.
            if (!visible.IsEmpty)
                visible.Offset(-bounds.X, -bounds.Y);
            _localMaskPreview.Clip = new RectangleGeometry(visible);
            Position(_localMaskPreview, bounds);
            _localRecognitionOverlay.Children.Add(_localMaskPreview);
        }
        if (fill is not null)
        {
            _localFillPreview.Data = fill;
            _localRecognitionOverlay.Children.Add(_localFillPreview);
        }
        // The eraser overlay is only shown in the first fill mode, the mode that uses the
        // black-and-white mask.
        if (_localRecognition is not null && _localFillMode.SelectedIndex == 0)
        {
            _localEraserOverlay.Clip = new RectangleGeometry(area);
            _localRecognitionOverlay.Children.Add(_localEraserOverlay);
        }
        Position(_localRecognitionFrame, area);
        double zoom = _canvas.Width / Math.Max(1, _view.Width);
        _localRecognitionFrame.StrokeThickness = 2 * zoom;
        _localRecognitionOverlay.Children.Add(_localRecognitionFrame);
        // Grips are hidden while the area is being dragged.
        if (_localRecognition is not null && _localRecognitionDrag is null)
        {
            var geometry = new GeometryGroup();
            double handle = 2.5 / (_corrected?.MmPerPixel ?? 1);
            // The grip outline is at most a third of the grip size so it cannot swallow small
            // grips at high zoom.
            double stroke = Math.Min(zoom, handle / 3);
            double squareSide = handle - stroke;
            foreach (Vector direction in LocalGripDirections)
            {
                Point grip = LocalGrip(area, direction);
                geometry.Children.Add(new RectangleGeometry(new Rect(
                    grip - new Vector(squareSide / 2, squareSide / 2),
                    new Size(squareSide, squareSide))));
            }
            _localFrameGrips.Data = geometry;
            _localFrameGrips.StrokeThickness = stroke;
            _localRecognitionOverlay.Children.Add(_localFrameGrips);
        }
    }

    /// <summary>
    /// Recomputes the mask preview off the UI thread. Calls arriving during a run are merged into
    /// one later rerun through the threshold timer.
    /// </summary>
    private async Task RefreshLocalRecognitionPreview()
    {
        if (!IsVisible || _busy || _localRecognitionDrag is not null || _localRecognitionResize is not null ||
            _localRecognition is not { } work)
            return;
        if (_refreshingLocalPreview)
        {
            _localPreviewPending = true;
            return;
        }
        // A chosen fill shape is shown instead of a mask.
        if (SelectedFill(work) is { } existing)
        {
            ShowLocalRecognitionFrame(Bounds(work.Area), null, existing);
            return;
        }
        int threshold = (int)_threshold.Value;
        var cancellation = PhotoPreviewToken();
        _refreshingLocalPreview = true;
        using var previewActivity = OperationActivity.Current.Begin("Bereichsvorschau berechnen …");
        try
        {
            var mask = await Task.Run(() => MonochromePhotoService.Binarize(work.Photo, work.Gray, threshold, 0, cancellation), cancellation);
            // Any change during the background work (other area, threshold, mode, drag, busy
            // state, closing) makes the result stale, so it is discarded.
            if (cancellation.IsCancellationRequested || !IsVisible || _closed || !ReferenceEquals(work, _localRecognition) ||
                threshold != (int)_threshold.Value || _localFillMode.SelectedIndex != 0 || _busy ||
                _localRecognitionDrag is not null || _localRecognitionResize is not null)
                return;
            _localPreviewPending = false;
            ShowLocalRecognitionFrame(Bounds(work.Area), ApplyErasures(mask, new Vector(work.Area.X, work.Area.Y), includeLocal: true));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally
        {
            _refreshingLocalPreview = false;
            // A request that came in meanwhile is served once, through the timer, not by a direct
            // recursive call.
            if (_localPreviewPending)
            {
                _localPreviewPending = false;
                if (IsVisible && _localRecognition is not null)
                    _thresholdTimer.Start();
            }
        }
    }

    /// <summary>
    /// Re-recognizes or fills the marked area and merges the result into the object as one undoable
    /// step. The override wins over the area's own choice, which wins over the object's setting.
    /// </summary>
    private async Task ConfirmLocalRecognition(bool? keepHandleGapOpenOverride = null)
    {
        if (_busy || _localRecognition is not { } work || _corrected is not { } photo)
            return;
        using var activity = OperationActivity.Current.Begin("Markierten Bereich neu erkennen …");
        _status.Text = "Markierter Bereich wird neu erkannt …";
        int index = work.ObjectId is { } objectId ? Array.IndexOf(_objectIds, objectId) : -1;
        if (work.ObjectId is null)
        {
            await RecognizeInFreeArea(work, photo.MmPerPixel);
            return;
        }
        // The target must still exist and have its fill hidden, as at the start of the edit.
        if (index < 0 || !_hiddenObjectFills[index])
        {
            CancelLocalRecognition();
            return;
        }
        int threshold = (int)_threshold.Value;
        double mmPerPixel = photo.MmPerPixel;
        var recognized = _recognizedObjects[index];
        bool keepHandleGapOpen =
            keepHandleGapOpenOverride ?? work.KeepHandleGapOpenOverride ?? recognized.KeepHandleGapOpen;

        // Contours are compared in photo coordinates, so the outline is moved into place with the
        // object's current pose.
        Matrix pose = ObjectTransform(index).Value;
        Geometry outline = BoardRecessProfile.Transform(ObjectOutline(index), pose);
        // Geometries are frozen because they are used on worker threads.
        outline.Freeze();
        Geometry? fill = SelectedFill(work);
        fill?.Freeze();
        Rect oldArea = Bounds(work.Area);
        var neighbors = new GeometryGroup { FillRule = FillRule.Nonzero };
        if (fill is null)
        {
            // Neighbors touching the area are passed along only for recognition; a fill ignores
            // them.
            for (int neighbor = 0; neighbor < _recognizedObjects.Count; neighbor++)
            {
                if (neighbor != index && ObjectFrame(neighbor).IntersectsWith(oldArea))
                    neighbors.Children.Add(BoardRecessProfile.Transform(ObjectOutline(neighbor),
                        ObjectTransform(neighbor).Value));
            }
        }
        neighbors.Freeze();
        var interiors = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach ((Geometry interior, int number) in InteriorContours(recognized).Select((contour, number) => (contour, number)))
        {
            // Only interiors that have a depth are kept as obstacles.
            if (recognized.InteriorDepths.ContainsKey(number))
                interiors.Children.Add(OffsetInterior(index, interior,
                    recognized.InteriorOffsets.GetValueOrDefault(number)));
        }
        interiors.Freeze();
        try
        {
            _busy = true;
            _localFillMode.IsEnabled = false;
            UpdateButtons();
            LocalContourRecognition.Replacement? shape;
            if (fill is null)
            {
                // The crop covers both the first and the current area so parts lost by shrinking
                // are still seen.
                Rect editedArea = Rect.Union(InitialLocalRecognitionArea(index), Bounds(work.Area));
                LocalRecognition localWork = CropLocalRecognition(index, editedArea) ?? work;
                var cropped = await Task.Run(() => MonochromePhotoService.Binarize(localWork.Photo, localWork.Gray, threshold, 0));
                // Closing the window or starting another area makes this result obsolete.
                if (_closed || !ReferenceEquals(work, _localRecognition))
                    return;
                byte[] localInk = CreateInkMask(cropped, includeLocal: true);
                var mask = ApplyErasures(cropped, new Vector(localWork.Area.X, localWork.Area.Y),
                    localInk, includeLocal: true);
                mask.Freeze();
                shape = await Task.Run(() => LocalContourRecognition.Replace(outline, mask, localWork.Gray,
                    localWork.Area, work.Area, mmPerPixel, interiors, neighbors, localInk,
                    keepHandleGapOpen, _rejectedFigureContours.ToArray(), work.AddToObject, true));
            }
            else
            {
                shape = await Task.Run(() =>
                {
                    var filled = LocalContourRecognition.Fill(outline, fill!, mmPerPixel);
                    return filled is null ? null : new LocalContourRecognition.Replacement(filled, null, null, true);
                });
            }
            if (_closed || !ReferenceEquals(work, _localRecognition))
                return;
            if (shape is null)
            {
                _status.Text = "Der Ausschnitt ergibt keinen angeschlossenen schwarzen Objektbereich. Weiße Flächen werden nicht hinzugefügt. Passe die Schwelle oder den Bereich an.";
                return;
            }
            // The undo snapshot is taken before any change; applying it returns the redo state.
            var restore = CaptureDeletionState();
            RecordScanEdit(() => { var redo = CaptureDeletionState(); restore(); return redo; });
            using var redraw = new PhotoRedrawBatch(this);
            if (shape.Shape is not null)
            {
                var replacement = WithoutRawRecognitionContour(shape.Shape);
                bool hadInterior = recognized.InteriorDepths.Count > 0 || recognized.InteriorOffsets.Count > 0;
                SetRecognizedObject(index, recognized with
                {
                    Label = replacement.Label,
                    Outline = replacement.Outline,
                    Rectangle = replacement.Rectangle,
                    Wave = null,
                    IsRecognitionTemplate = false,
                    DetectedDiameterMm = replacement.DetectedDiameterMm,
                    OriginalOutline = replacement.OriginalOutline,
                    ScaleCenter = replacement.ScaleCenter,
                    Interior = hadInterior
                        ? LocalContourRecognition.TransformInteriors(recognized.Interior, pose)
                        : replacement.Interior,
                    RectangleMergePending = false,
                    DiameterAxis = null,
                    Rotation = 0,
                    KeepHandleGapOpen = keepHandleGapOpen
                }, false);
                // The new outline already sits in photo coordinates, so offset, scale and rotation
                // are reset.
                _objectOffsets[index] = default;
                _objectScales[index] = _heightRatios[index] = 1;
                _cornerRadii[index] = InitialPhotoCornerRadius(replacement);
                // The depth is only set automatically if the user never chose one.
                if (!_depthWasEdited[index] && !_useMatColor[index] && _objectDepths[index] == 0)
                {
                    _objectDepths[index] = InitialPhotoDepth(replacement);
                    _depthWasEdited[index] = _objectDepths[index] > 0;
                }
            }
            else
            {
                // A fill result is in photo coordinates and is moved back into the object's own
                // frame, keeping its pose.
                pose.Invert();
                var fillOutline = new PathGeometry();
                fillOutline.AddGeometry(BoardRecessProfile.Transform(shape.Outline, pose));
                fillOutline.Freeze();
                SetRecognizedObject(index, recognized with {
                    Label = recognized.Label with { CircleRadius = 0 },
                    Outline = fillOutline,
                    Rectangle = null,
                    Wave = null,
                    IsRecognitionTemplate = false,
                    OriginalOutline = null,
                    RectangleMergePending = false,
                    DiameterAxis = null,
                    KeepHandleGapOpen = keepHandleGapOpen
                }, true);
                _cornerRadii[index] = 0;
            }
            _hiddenObjectFills[index] = false;
            if (fill is null)
                _useMatColor[index] = false;
            var restoredIds = new List<int> { _objectIds[index] };
            foreach (Geometry more in shape.AdditionalObjects ?? [])
            {
                var extra = new BinaryPolygonRecognition.RecognizedObject(
                    new BinaryPolygonRecognition.ObjectLabel(more.Bounds.TopLeft + new Vector(
                        more.Bounds.Width / 2, more.Bounds.Height / 2), 0), more, null)
                { IsLocalRecognitionObject = true };
                // Separate leftovers become new objects with fresh ids.
                int newId = _nextPhotoObjectId++;
                restoredIds.Add(newId);
                AppendTracedOutline(extra, newId, new CopiedObject(extra, new Vector(), 1, 1, false, false, 0, false, 0));
            }
            CancelLocalRecognition();
            DrawRecognizedObjects();
            _status.Text = fill is null && !shape.HasJoinedArea
                ? "Der schwarze Teilbereich hat noch keinen Anschluss an das Zielobjekt. Getrennte Ergebnisse wurden zur Prüfung vorgemerkt."
                : fill is null ? "Ausschnitt neu erkannt und mit der Objektkontur verbunden." : "Markierter Bereich gefüllt und mit der Objektkontur verbunden.";
            _status.Text += " Rückgängig stellt den vorherigen Umriss wieder her.";
            if (fill is null && keepHandleGapOpen)
                _status.Text += " Griffkehle bleibt offen.";
            if (shape.AdditionalObjects is { Count: > 0 })
            {
                if (fill is null)
                {
                    // When adding to the object, the target itself is not put up for review.
                    IEnumerable<int> pending = work.AddToObject ? restoredIds.Skip(1) : restoredIds;
                    ReviewAreaRecognition(pending);
                }
                else
                    _status.Text += $" {shape.AdditionalObjects.Count} getrennte Restobjekt(e) sind einzeln anklickbar und mit Entf entfernbar.";
                // Without a connection this message replaces the earlier status text.
                if (!shape.HasJoinedArea)
                    _status.Text = $"{shape.AdditionalObjects.Count} schwarze Teilfläche(n) ohne Anschluss zum Zielobjekt unter Pixelreste prüfen vorgemerkt. Einen Ausschnitt mit Überlappung zum bestehenden Objekt wählen; weiße Zwischenräume werden nicht aufgefüllt.";
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            Trace.TraceWarning("Nachkorrektur fehlgeschlagen: {0}", exception);
            _status.Text = "Die lokale Kontur konnte nicht verbunden werden.";
        }
        finally
        {
            _busy = false;
            _localFillMode.IsEnabled = true;
            // UpdateButtons can overwrite the status, so the result text is saved and put back.
            string result = _status.Text;
            UpdateButtons();
            _status.Text = result;
        }
    }
}
