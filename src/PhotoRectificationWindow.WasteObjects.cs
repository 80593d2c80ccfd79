using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ShadowBoardDesigner;
using ShadowBoardDesigner.Services;
using Microsoft.Win32;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private static readonly Brush PhotoSelectionFill =
        new SolidColorBrush(Color.FromArgb(70, 186, 85, 211));
    private static readonly Brush PhotoMoveFill =
        new SolidColorBrush(Color.FromArgb(100, 184, 143, 214));
    private static readonly Brush ShapeYellow = CreatePreviewBrush(255, 230, 0);
    private static readonly Brush RecognitionRed = CreatePreviewBrush(255, 0, 0);
    private static readonly Vector[] LocalGripDirections =
    [
        new(-1, -1),
        new(0, -1),
        new(1, -1),
        new(1, 0),
        new(1, 1),
        new(0, 1),
        new(-1, 1),
        new(-1, 0)
    ];
    private static bool IsUnderSixMillimeters(Geometry outline,
        double mmPerPixel)
    {
        // Outline bounds are in photo pixels; mmPerPixel converts them, so a non-positive or
        // non-finite scale gives no answer and the speck is kept.
        var bounds = outline.Bounds;
        if (bounds.IsEmpty || !double.IsFinite(mmPerPixel) || mmPerPixel <= 0)
            return false;
        // Fast accept: if the axis-aligned box is already under 6 mm both ways, no rotated box can
        // be larger. The tolerance keeps a box of exactly 6 mm from passing through rounding.
        if (bounds.Width * mmPerPixel < 5.999999 &&
            bounds.Height * mmPerPixel < 5.999999)
            return true;
        // Fast reject: a shape that fits a 6 × 6 mm rotated square can span at most its diagonal,
        // 6·√2 ≈ 8.49 mm, along either axis.
        if (Math.Max(bounds.Width, bounds.Height) * mmPerPixel >=
            6 * Math.Sqrt(2))
            return false;
        try
        {
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            // The tolerance 0.025 / mmPerPixel is 0.025 mm expressed in pixels; at 0.1 mm per
            // pixel that is 0.25 px.
            foreach (var contour in PhotoLayoutContours.Read(outline,
                0.025 / mmPerPixel,
                true))
                group.Children.Add(contour.Geometry());
            if (group.Children.Count == 0)
                return false;
            // Between the fast checks, the speck counts as small only if its tightest rotated box
            // is under 6 mm on both sides, so a thin diagonal sliver still qualifies.
            var angle = OrientedBounds.FindAngle(group,
                0.025 / mmPerPixel, false);
            var corners = OrientedBounds.GetCorners(group, angle);
            return (corners[1] - corners[0]).Length * mmPerPixel < 5.999999 &&
                (corners[2] - corners[0]).Length * mmPerPixel < 5.999999;
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidOperationException or COMException)
        {
            // Geometry failures are logged and treated as not small, so a broken outline is never
            // offered as a speck.
            Trace.TraceWarning("Kleine Pixelreste prüfen: {0}", exception.Message);
            return false;
        }
    }
    private void KeepWasteObjects(IEnumerable<int> indices)
    {
        var candidates = indices.ToArray();
        // A restore point is captured only when a kept object was still awaiting area review, so
        // undo can put that review flag back.
        var restorePending = candidates.Any(index => index >= 0 && index < _objectIds.Length &&
            _pendingAreaReviewIds.Contains(_objectIds[index]))
            ? CaptureDeletionState() : null;
        var kept = 0;
        foreach (var index in candidates)
            if (index >= 0 && index < _objectIds.Length && _wasteIds.Remove(_objectIds[index]))
            {
                _keptWasteIds.Add(_objectIds[index]);
                _pendingAreaReviewIds.Remove(_objectIds[index]);
                kept++;
            }
        if (kept == 0)
        {
            _status.Text =
                "Keinen vorgeschlagenen Pixelrest getroffen. Mit links direkt in die sichtbare Objektfläche klicken.";
            return;
        }
        if (restorePending != null)
            RecordObjectEdit(-1, () =>
            {
                var current = CaptureDeletionState();
                restorePending();
                return current;
            });
        RequestPhotoAutosave();
        // Once no suggestions remain, review mode is switched off instead of selecting an empty
        // set.
        if (_wasteIds.Count == 0)
        {
            _wasteReview.IsChecked = false;
            _status.Text = "Vorgeschlagene Pixelreste zurückgeholt · alle Objekte wieder sichtbar.";
        }
        else
        {
            SelectWasteSuggestions();
            _status.Text = $"{kept} Objekt(e) als gültig übernommen · " +
                $"{_wasteIds.Count} mögliche Pixelreste verbleiben · Esc zeigt alle Objekte.";
        }
        UpdateButtons();
        _canvas.Focus();
    }
    private void HandleWasteKey(KeyEventArgs e)
    {
        if (e.OriginalSource is TextBox)
            return;
        // Every key is consumed during waste review, except keys aimed at a text box, so canvas
        // shortcuts cannot fire underneath.
        e.Handled = true;
        if (_busy || e.IsRepeat)
            return;
        if (e.Key == Key.Escape)
        {
            _wasteReview.IsChecked = false;
            return;
        }
        // Only selected objects that are still waste suggestions are acted on; ordinary objects in
        // the frame are ignored.
        var selected = _frameSelection.Where(i => i >= 0 && i < _objectIds.Length &&
            _wasteIds.Contains(_objectIds[i])).ToHashSet();
        if (e.Key == Key.Enter)
            KeepWasteObjects(selected);
        else if (e.Key == Key.Delete && selected.Count > 0)
            DeleteWasteObjects(selected);
    }
    private void DeleteWasteObjects(HashSet<int> selected)
    {
        // The set is filtered again because this method may be called with indices that are no
        // longer waste suggestions.
        selected.RemoveWhere(index => index < 0 || index >= _objectIds.Length ||
            !_wasteIds.Contains(_objectIds[index]));
        if (selected.Count == 0)
            return;
        var objectIds = selected.Select(index => _objectIds[index]).ToArray();
        // The undo state must be captured before the slots are removed, or undo would restore the
        // state after deletion.
        var restore = CaptureDeletionState();
        RecordObjectEdit(-1, () =>
        {
            var current = CaptureDeletionState();
            restore();
            return current;
        });
        // Slots are removed before the id sets shrink, while the indices in selected still map to
        // the same objects.
        RemoveObjectSlots(selected, -1);
        _wasteIds.ExceptWith(objectIds);
        _pendingAreaReviewIds.ExceptWith(objectIds);
        if (_wasteIds.Count == 0)
        {
            _wasteReview.IsChecked = false;
        }
        else
        {
            SelectWasteSuggestions();
        }
        UpdateButtons();
        RequestPhotoAutosave();
        if (_contourCorrectionFolder is { } folder)
            folder.IsExpanded = true;
        _status.Text = $"{objectIds.Length} Pixelrest(e) gelöscht · {_wasteIds.Count} verbleiben · Rückgängig möglich.";
        _canvas.Focus();
    }

    private void BeginWaveStretchFrame(Point point)
    {
        if (_waveStretch == null || !_canvas.CaptureMouse())
            return;
        _waveStretchFrameStart = Clamp(point);
    }
    private void MoveWaveStretchFrame(Point point)
    {
        if (_waveStretchFrameStart is not { } start)
            return;
        var frame = new Rect(start, Clamp(point));
        Canvas.SetLeft(_selectionFrame, frame.Left);
        Canvas.SetTop(_selectionFrame, frame.Top);
        _selectionFrame.Width = frame.Width;
        _selectionFrame.Height = frame.Height;
        // The stroke is one screen pixel in canvas units, so the frame looks the same at any zoom;
        // Max(1, …) avoids dividing by zero before layout.
        _selectionFrame.StrokeThickness = _canvas.Width / Math.Max(1, _view.Width);
        _selectionFrame.Visibility = Visibility.Visible;
    }
    private void CancelWaveStretchFrame()
    {
        if (_waveStretchFrameStart == null)
            return;
        _waveStretchFrameStart = null;
        _selectionFrame.Visibility = Visibility.Collapsed;
        if (_canvas.IsMouseCaptured)
            _canvas.ReleaseMouseCapture();
    }
    private void FinishWaveStretchFrame(Point point)
    {
        if (_waveStretchFrameStart is not { } start ||
            _waveStretch is not (_, var selection))
            return;
        var end = Clamp(point);
        var unit = _canvas.Width / Math.Max(1, _view.Width);
        // The frame is cleared and mouse capture released before picking or marking, on every
        // path.
        CancelWaveStretchFrame();
        // A drag of no more than 4 screen pixels counts as a click and picks the wave stretch
        // under the pointer.
        if ((end - start).Length <= 4 * unit)
        {
            PickPhotoWaveStretch(end);
            return;
        }
        if (!selection.TryMarkFrame(new Rect(start, end)))
        {
            _status.Text =
                "Der Rahmen muss beide Wellenflanken eines zusammenhängenden Abschnitts von mindestens 1 mm Länge umschließen.";
            return;
        }
        DrawTracePreview();
        EditPhotoWaveStretchSelection();
    }
    private void InitializeWorkflowNavigation()
    {
        foreach (ButtonBase button in new ButtonBase[]
        {
            _recognize, _wasteReview, _objectRegionRecognition, _regionRecognition,
            _confirmLocalRecognition, _addPhotoObjects, _measure, _layoutExport
        })
        {
            if (button == null)
                continue;
            button.Click += (_, _) =>
            {
                // The measure button advances the workflow only when it is the step already
                // suggested, so an early click does not skip ahead.
                if (button == _measure &&
                    (!_workflowChoiceMade || _nextWorkflowButton != _measure))
                    return;
                _workflowChoiceMade = true;
                _nextWorkflowButton = NextWorkflowButton(button);
                RefreshWasteReviewButton();
            };
        }
    }
    private ButtonBase NextWorkflowButton(ButtonBase button)
    {
        // Recognition goes to waste review only when no local recognition is active; otherwise it
        // goes on to measure or export.
        if (button == _recognize && _localRecognition == null)
            return _wasteReview;
        if (button == _wasteReview || button == _addPhotoObjects)
            return _objectRegionRecognition;
        // Region recognition stays the next step, since the user may repeat it for several
        // regions.
        if (button == _regionRecognition)
            return _regionRecognition;
        if (button == _objectRegionRecognition)
            return _confirmLocalRecognition;
        if (button == _confirmLocalRecognition || button == _recognize)
            return _useMatColor.Any(value => value) ? _layoutExport : _measure;
        if (button == _measure)
            return _measure.IsChecked == true ? _measure : _layoutExport;
        // Buttons not listed return null, which leaves no step marked as next.
        return null;
    }
    private static readonly Brush WorkflowLightGreen = CreateWorkflowLightGreen();
    private static readonly Brush WorkflowWasteFill =
        new SolidColorBrush(Color.FromArgb(255, 215, 234, 249));
    private static readonly Brush WorkflowWasteBorder =
        new SolidColorBrush(Color.FromArgb(255, 107, 143, 172));
    private static readonly Brush WorkflowScanFill =
        new SolidColorBrush(Color.FromArgb(255, 235, 244, 252));
    private static readonly Brush WorkflowPhotoAreaFill =
        new SolidColorBrush(Color.FromArgb(255, 216, 238, 252));
    private static readonly Brush WorkflowPhotoAreaBorder =
        new SolidColorBrush(Color.FromArgb(255, 89, 143, 180));
    private static readonly Brush WorkflowAdditionalPhotoFill =
        new SolidColorBrush(Color.FromArgb(255, 255, 220, 162));
    private static readonly Brush WorkflowAdditionalPhotoBorder =
        new SolidColorBrush(Color.FromArgb(255, 169, 103, 12));
    private static readonly Brush WorkflowExportFill =
        new SolidColorBrush(Color.FromArgb(255, 57, 255, 20));
    private static readonly Brush[] ScanButtonFills = CreateScanPalette(
        Color.FromArgb(255, 215, 234, 249),
        Color.FromArgb(255, 220, 195, 174));
    private static readonly Brush[] ScanButtonBorders = CreateScanPalette(
        Color.FromArgb(255, 107, 143, 172),
        Color.FromArgb(255, 157, 121, 93));

    private void FinishLeavingPhotoSession()
    {
        try
        {
            if (_closed)
                return;
            // Pending depth input is committed before the window hides or closes, so a typed value
            // is not lost.
            if (_depthInputObjectIds.Length > 0)
                CommitDepthInput();
            if (IsMouseCaptureWithin)
                Mouse.Capture(null);
            // A resumable session is only hidden, which keeps its state; otherwise the window is
            // closed.
            if (CanResumePhoto)
                Hide();
            else
                Close();
            if (Owner is { } owner)
                owner.Activate();
        }
        finally
        {
            // The flag is reset in finally, so an exception while leaving cannot block the next
            // attempt.
            _leavingPhotoSession = false;
        }
    }
    private static void AddCloseableVertex(Point point, List<ContourVertex> vertices)
    {
        // Points closer than 0.01 to the last vertex are dropped to avoid zero-length edges. The
        // list must not be empty.
        if ((point - vertices[vertices.Count - 1].Position).Length >= 0.01)
            vertices.Add(new ContourVertex(point, 0));
    }
    private sealed partial record PhotoSaveStamp(
            object Original, object Corrected, object Objects,
            int History, int Redo, int Erasures, int Threshold,
            double Width, double Height, int Corners,
            string Name, double Length, double BoardWidth,
            bool DesktopReady, int Arcs, int Merged, int Deleted, int OrderSequence);
    private static Point PlaceOutside(Point edge, Point opposite, double gap)
    {
        var direction = edge - opposite;
        // A zero or NaN direction returns the edge point unchanged instead of dividing by zero.
        if (!(direction.LengthSquared > 0))
            return edge;
        return edge + direction * (gap / direction.Length);
    }
    private bool PlaceMaterialBadge(DepthLabelBadge badge, Geometry target, int index,
        double unit, out Point center, string part = "main")
    {
        center = default;
        var units = 1 / _corrected.MmPerPixel;

        // Converts a size in typographic points to pixels: 18 pt = 18 × 25.4 / 72 ≈ 6.35 mm,
        // divided by the mm per pixel.
        double MillimetersAsUnits(double points) =>
            points * 25.4 / 72 * units;
        var measured = DepthLabelBadge.MeasureInk(badge.Text, badge.Dimensions);
        var plainText = MeasureBadgePlacement.FindPlainText(target,
            measured,
            MillimetersAsUnits(18), null, 0, null);

        // If there is no free spot for plain text, the badge is not added and center stays at its
        // default.
        if (plainText == null)
            return false;
        badge.IsPlainText = true;
        badge.FontSize = plainText?.Item2 ??
            MillimetersAsUnits(18);
        badge.UnitsPerMillimeter = units;
        badge.ViewportScale = 1 / unit;
        _objectDrawings[_objectIds[index]].Badges.Add(badge);
        center = plainText?.Item1 ?? default;
        badge.Tag = new PhotoBadgePart(_objectIds[index], part);
        return true;
    }
    private static void RasterizePathSet(IEnumerable<List<(Point, double, bool)>> strokes,
        Rect clip, Point origin, int stride, byte[] pixels, byte[] ink)
    {
        // Strokes are applied newest first, so older strokes paint last and win where strokes
        // overlap.
        foreach (var stroke in strokes.Reverse())
        {
            foreach (var (point, radius, erase) in stroke)
            {
                var centre = point - origin;
                for (var y = Math.Max((int)clip.Top,
                    (int)Math.Ceiling(centre.Y - radius - 0.5));
                    y < clip.Bottom && y + 0.5 <= centre.Y + radius; y++)
                {
                    var d = y + 0.5 - centre.Y;
                    var half = Math.Sqrt(Math.Max(0, radius * radius - d * d));
                    for (var x = Math.Max((int)clip.Left,
                        (int)Math.Ceiling(centre.X - half - 0.5));
                        x < clip.Right && x + 0.5 <= centre.X + half; x++)
                    {
                        // The bitmaps are 1 bit per pixel, with the most significant bit leftmost:
                        // x = 10 is byte 1, mask 0x20.
                        var byteIndex = y * stride + (x >> 3);
                        int mask = 128 >> (x & 7);
                        pixels[byteIndex] = (byte)(erase
                            ? pixels[byteIndex] & ~mask
                            : pixels[byteIndex] | mask);
                        // The ink mask is the inverse of the change: erasing sets the ink bit,
                        // painting clears it.
                        if (ink != null)
                            ink[byteIndex] = (byte)(erase
                                ? ink[byteIndex] | mask
                                : ink[byteIndex] & ~mask);
                    }
                }
            }
        }
    }
    internal static Geometry Frozen(Geometry geometry) =>
        geometry.IsFrozen ? geometry : (Geometry)geometry.GetCurrentValueAsFrozen();
    internal static bool TryDepth(TextBox box, out double value)
    {
        // A depth must be a finite number with 0 < value ≤ 2000, parsed in the current culture.
        return double.TryParse(box.Text, out value) && double.IsFinite(value) &&
            value > 0 && value <= 2000;
    }
}
