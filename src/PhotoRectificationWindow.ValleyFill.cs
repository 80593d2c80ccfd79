using System;
using System.Collections.Generic;
using System.Collections;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using ShadowBoardDesigner.Services;
using Colors = System.Windows.Media.Colors;
using Image = System.Windows.Controls.Image;
using Size = System.Windows.Size;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private void ActivateValleyTarget(Point point)
    {
        // Hover targeting stays inactive while a stroke, a local recognition or a capture is in
        // progress, or while the raw photo is shown.
        if (_busy || _valleyStroke is not null || _localRecognition is not null || !_showCorrected ||
            _corrected is not { } photo || ((UIElement)_canvas).IsMouseCaptured)
        {
            return;
        }
        var target = FindValleyTarget(point, _valleyDiameterMm / (2 * photo.MmPerPixel));
        if (target < 0)
        {
            return;
        }
        SelectValleyTarget(target);
    }

    private void SelectValleyTarget(int target)
    {
        // When the target is already the only selection, nothing changes. If it is primary but
        // other objects are framed, the framing is cleared and the view redrawn explicitly,
        // because setting SelectedObject to its same value may not trigger a redraw.
        var alreadyPrimary = SelectedObject == target;
        if (alreadyPrimary && _frameSelection.Count == 0 && _framedObject < 0)
        {
            return;
        }
        _frameSelection.Clear();
        _framedObject = -1;
        SelectedObject = target;
        if (alreadyPrimary)
        {
            DrawRecognizedObjects();
        }
    }

    private async void FillValleyAt(Point point)
    {
        if (_busy || _corrected is not { } photo || _localRecognition is not null)
        {
            return;
        }
        // The busy flag blocks re-entry and the other valley actions until the finally block
        // clears it, even when the operation returns early.
        _busy = true;
        UpdateButtons();
        using var activity = OperationActivity.Current.Begin("Konturbrücke bilden …");
        try
        {
            var radius = _valleyDiameterMm / (2 * photo.MmPerPixel);
            var target = FindValleyTarget(point, radius);
            if (target < 0)
            {
                _status.Text = "Keine sichtbare Objektkontur im Kreis. Kreis über eine Vertiefung führen.";
                return;
            }
            var previous = _recognizedObjects[target];
            var pose = ObjectTransform(target).Value;
            var outline = BoardRecessProfile.Transform(ObjectOutline(target), pose);
            outline.Freeze();
            // The pose is inverted only after the outline has been built in view space; the result
            // from the worker is mapped back through this inverse into object space.
            pose.Invert();
            var filled = await Task.Run(() => ContourValleyFill.Apply(
                outline,
                point,
                radius,
                0.025 / photo.MmPerPixel));
            // The photo or the object may have been replaced, removed or edited while the fill ran
            // on the worker thread. Compare by reference so a stale result is dropped rather than
            // written over newer data.
            if (_closed || !ReferenceEquals(photo, _corrected) || target >= _recognizedObjects.Count ||
                !ReferenceEquals(previous, _recognizedObjects[target]))
            {
                return;
            }
            if (filled is null)
            {
                _status.Text = "Keine schließbare Vertiefung im Kreis. Kreis so verschieben oder anpassen, dass er die Vertiefung und beide Konturflanken erfasst.";
                return;
            }
            var filledOutline = BoardRecessProfile.Transform(filled, pose);
            filledOutline.Freeze();
            RememberShapeEdit(target, previous, _objectOffsets[target]);
            // The new outline makes the detected rectangle, wave, label circle and diameter
            // invalid, so they are cleared. The previous shape is recorded first so undo can
            // restore it.
            SetRecognizedObject(target, previous with
            {
                Outline = filledOutline,
                Rectangle = null,
                RectangleMergePending = false,
                Wave = null,
                Label = previous.Label with { CircleRadius = 0 },
                DetectedDiameterMm = null,
                DiameterAxis = null
            }, preserveOriginal: true);
            SelectedObject = target;
            DrawRecognizedObjects();
            _status.Text = "Äußere Knoten auf der passenden Objektseite gerade verbunden · Tal gefüllt · Rückgängig möglich.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or COMException)
        {
            _status.Text = "Brücke konnte nicht erzeugt werden: " + exception.Message;
        }
        finally
        {
            _busy = false;
            // After the window has closed, the controls are no longer refreshed.
            if (!_closed)
            {
                UpdateButtons();
                UpdateValleyCircle();
            }
        }
    }

    private void BeginValleyStroke(Point point)
    {
        if (_busy || _corrected is not { } photo || _localRecognition is not null)
        {
            return;
        }
        try
        {
            var radius = _valleyDiameterMm / (2 * photo.MmPerPixel);
            var target = FindValleyTarget(point, radius);
            if (target < 0)
            {
                _status.Text = "Kreis über eine Objektkontur führen.";
                return;
            }
            SelectValleyTarget(target);
            var outline = BoardRecessProfile.Transform(ObjectOutline(target), ObjectTransform(target).Value);
            outline.Freeze();
            var knots = PhotoContourNodes.Knots(outline).ToArray();
            var bounds = outline.Bounds;
            // Normalises the pointer against the outline's bounds so -1..1 spans each half-width;
            // the 1e-06 floor keeps a zero-width or zero-height outline from dividing by zero.
            // Example: bounds 100 px wide, pointer 25 px left of centre gives -0.5.
            var centerX = (point.X - bounds.Left - bounds.Width / 2) / Math.Max(bounds.Width / 2, 1e-06);
            var centerY = (point.Y - bounds.Top - bounds.Height / 2) / Math.Max(bounds.Height / 2, 1e-06);
            // Side codes: 0 top, 1 bottom, 2 left, 3 right, picked by whichever normalised axis
            // dominates. OuterStrokeKnot and ContourStrokeStraightening both read this code, so
            // the numbering must stay in step.
            var side = Math.Abs(centerX) > Math.Abs(centerY)
                ? centerX < 0 ? 2 : 3
                : centerY < 0 ? 0 : 1;
            var first = OuterStrokeKnot(knots, point, radius, side);
            // If no knot lies in the circle there is nothing to drag along, so the action falls
            // back to filling the valley at once.
            if (first < 0)
            {
                FillValleyAt(point);
                return;
            }
            var inverse = ObjectTransform(target).Value;
            inverse.Invert();
            // A stroke is only started when the canvas gets mouse capture; otherwise no move or up
            // events would reach it.
            if (!((UIElement)_canvas).CaptureMouse())
            {
                return;
            }
            _valleyStroke = new ValleyStroke(target, _recognizedObjects[target], photo, outline, inverse, knots, first, side, point,
                ((Visual)_canvas).PointToScreen(point));
            ((UIElement)_canvas).Focus();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or COMException)
        {
            _status.Text = "Konturabschnitt konnte nicht begonnen werden: " + exception.Message;
        }
    }

    /// <summary>
    /// Among knots inside the circle, picks the one furthest toward the chosen side (smallest Y for
    /// top, largest Y for bottom, smallest X for left, largest X for right), ties broken by
    /// nearness to the pointer. Returns -1 when no knot lies in the circle.
    /// </summary>
    private static int OuterStrokeKnot(Point[] knots, Point point, double radius, int side) =>
        Enumerable.Range(0, knots.Length)
            .Where(index => (knots[index] - point).LengthSquared <= radius * radius)
            .OrderBy(index => side == 0 ? knots[index].Y
                : side == 1 ? -knots[index].Y
                : side == 2 ? knots[index].X
                : -knots[index].X)
            .ThenBy(index => (knots[index] - point).LengthSquared)
            .DefaultIfEmpty(-1)
            .First();

    private void ContinueValleyStroke(Point point)
    {
        var stroke = _valleyStroke;
        if (stroke is null)
        {
            return;
        }
        var screenPoint = ((Visual)_canvas).PointToScreen(point);
        var screenMovement = screenPoint - stroke.Screen;
        // Movement below the system drag threshold, measured in screen pixels, is not treated as a
        // drag. A plain click therefore ends up in FinishValleyStroke as a fill at the original
        // pointer.
        if (!stroke.Moved &&
            Math.Abs(screenMovement.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(screenMovement.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        stroke.Moved = true;
        var radius = _valleyDiameterMm / (2 * stroke.Photo.MmPerPixel);
        var last = OuterStrokeKnot(stroke.Knots, point, radius, stroke.Side);
        if (last < 0 || last == stroke.Last)
        {
            return;
        }
        var span = (stroke.Knots[last] - stroke.Knots[stroke.First]).Length * stroke.Photo.MmPerPixel;
        // The straight-line distance between end knots may not exceed the circle diameter; the
        // 0.0001 mm slack absorbs rounding when the span exactly equals it. Knots beyond that are
        // ignored, and Last keeps its previous value.
        if (span > _valleyDiameterMm + .0001)
        {
            return;
        }
        // Direction is fixed by the first distinct knot the drag reaches and never changes for the
        // rest of the stroke, so a later move across the halfway point cannot flip which arc is
        // straightened.
        if (stroke.Direction == 0 && last != stroke.First)
        {
            // Index distance forward around the closed knot ring; adding Length before the modulo
            // keeps it non-negative. Example: 100 knots, First 95, last 3 gives 8, which is at
            // most half the ring, so Direction is +1.
            var distance = (last - stroke.First + stroke.Knots.Length) % stroke.Knots.Length;
            stroke.Direction = distance <= stroke.Knots.Length / 2 ? 1 : -1;
        }
        stroke.Last = last;
        if (last == stroke.First)
        {
            _valleyStrokeGuide.Visibility = Visibility.Collapsed;
            return;
        }
        // The guide always runs forward around the ring from its start to its end, so for a
        // backward stroke the two ends are swapped before the knots in between are collected.
        var guideStart = stroke.Direction < 0 ? last : stroke.First;
        var guideEnd = stroke.Direction < 0 ? stroke.First : last;
        var guideDistance = (guideEnd - guideStart + stroke.Knots.Length) % stroke.Knots.Length;
        var guidePoints = Enumerable.Range(0, guideDistance + 1)
            .Select(offset => stroke.Knots[(guideStart + offset) % stroke.Knots.Length])
            .ToArray();
        var guide = ContourStrokeStraightening.OuterLine(guidePoints);
        _valleyStrokeGuide.X1 = guide.Item1.X;
        _valleyStrokeGuide.Y1 = guide.Item1.Y;
        _valleyStrokeGuide.X2 = guide.Item2.X;
        _valleyStrokeGuide.Y2 = guide.Item2.Y;
        // Keeps the guide about 2 screen pixels thick whatever the zoom, by scaling with canvas
        // units per view pixel; Math.Max avoids division by zero before layout.
        _valleyStrokeGuide.StrokeThickness = 2 * _canvas.Width / Math.Max(1, _view.Width);
        _valleyStrokeGuide.Visibility = Visibility.Visible;
    }

    private void CancelValleyStroke()
    {
        _valleyStroke = null;
        _valleyStrokeGuide.Visibility = Visibility.Collapsed;
        if (((UIElement)_canvas).IsMouseCaptured)
        {
            ((UIElement)_canvas).ReleaseMouseCapture();
        }
    }

    private async void FinishValleyStroke(Point point)
    {
        // The last move is applied before reading the stroke, so the release point counts as the
        // stroke's end.
        ContinueValleyStroke(point);
        var stroke = _valleyStroke;
        if (stroke is null)
        {
            return;
        }
        // Capture and guide are released before any early return, so no path leaves the canvas
        // captured.
        CancelValleyStroke();
        if (!stroke.Moved)
        {
            FillValleyAt(stroke.Pointer);
            return;
        }
        if (stroke.First == stroke.Last)
        {
            FillValleyAt(point);
            return;
        }
        // Re-checked here because ContinueValleyStroke only skips over-long knots and does not
        // report them. This gives the user a message.
        var span = (stroke.Knots[stroke.Last] - stroke.Knots[stroke.First]).Length * stroke.Photo.MmPerPixel;
        if (span > _valleyDiameterMm + .0001)
        {
            _status.Text = $"Die Brücke darf höchstens {_valleyDiameterMm:0} mm lang sein.";
            return;
        }
        _busy = true;
        UpdateButtons();
        using var activity = OperationActivity.Current.Begin("Konturabschnitt geradlinig nach außen richten …");
        try
        {
            var maximumSpan = _valleyDiameterMm / stroke.Photo.MmPerPixel;
            var aligned = await Task.Run(() => ContourStrokeStraightening.Apply(
                stroke.Outline,
                stroke.First,
                stroke.Last,
                stroke.Direction,
                0.025 / stroke.Photo.MmPerPixel,
                stroke.Side,
                maximumSpan));
            // Same staleness check as in FillValleyAt: the stroke kept references to the photo and
            // shape from when it began.
            if (_closed || !ReferenceEquals(stroke.Photo, _corrected) || stroke.Target >= _recognizedObjects.Count ||
                !ReferenceEquals(stroke.Shape, _recognizedObjects[stroke.Target]))
            {
                return;
            }
            if (aligned is null)
            {
                _status.Text = "Keine passende gegenüberliegende Konturstelle innerhalb des Brückenbereichs. Die Anschlüsse bleiben auf der vorhandenen Kontur.";
                return;
            }
            var alignedOutline = BoardRecessProfile.Transform(aligned, stroke.Inverse);
            alignedOutline.Freeze();
            RememberShapeEdit(stroke.Target, stroke.Shape, _objectOffsets[stroke.Target]);
            SetRecognizedObject(stroke.Target, stroke.Shape with
            {
                Outline = alignedOutline,
                Rectangle = null,
                RectangleMergePending = false,
                Wave = null,
                Label = stroke.Shape.Label with { CircleRadius = 0 },
                DetectedDiameterMm = null,
                DiameterAxis = null
            }, preserveOriginal: true);
            SelectedObject = stroke.Target;
            DrawRecognizedObjects();
            _status.Text = "Brücke an vorhandener Außenkontur angedockt · bei Bedarf Anschlussknoten auf dem Konturbogen gebildet · Rückgängig möglich.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or COMException)
        {
            _status.Text = "Konturabschnitt konnte nicht gerichtet werden: " + exception.Message;
        }
        finally
        {
            _busy = false;
            if (!_closed)
            {
                UpdateButtons();
                UpdateValleyCircle();
            }
        }
    }

    private void SetPhotoBackgroundVisibility()
    {
        var gridBackground = _showCorrected && _corrected is not null && _showPhotoGrid.IsChecked == true;
        _showPhotoGrid.IsEnabled = _showCorrected && _corrected is not null;
        _showPhotoBackground.IsEnabled = !gridBackground;
        _preview.Visibility = _showPhotoBackground.IsChecked == true && _wasteReview.IsChecked != true &&
                              !gridBackground
            ? Visibility.Visible
            : Visibility.Hidden;
        _photoGrid.Visibility = gridBackground && _wasteReview.IsChecked != true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private static Brush[] CreateScanPalette(
        Color first,
        Color last) =>
        Enumerable.Range(0, 6).Select(index =>
        {
            // Six evenly spaced steps from first to last inclusive; index 5 gives ratio 1, so the
            // last colour is reached exactly.
            var ratio = index / 5d;
            var brush = new SolidColorBrush(Color.FromRgb(
                (byte)Math.Round(first.R + (last.R - first.R) * ratio),
                (byte)Math.Round(first.G + (last.G - first.G) * ratio),
                (byte)Math.Round(first.B + (last.B - first.B) * ratio)));
            brush.Freeze();
            return (Brush)brush;
        }).ToArray();

    /// <summary>
    /// Returns false for buttons that are not scan buttons, so the caller can apply the general
    /// workflow colouring. The index matches ScanButtonFills and ScanButtonBorders.
    /// </summary>
    private bool ApplyScanButtonColor(ButtonBase button)
    {
        var index = button == _recognize ? 0
            : button == _addPhotoObjects ? 1
            : button == _objectRegionRecognition ? 2
            : button == _confirmLocalRecognition ? 3
            : button == _regionRecognition ? 4
            : button == _undoRecognition ? 5 : -1;
        if (index < 0)
        {
            return false;
        }
        var rescanRequested = button == _addPhotoObjects && _recognizedObjects.Count > 0 && !_additionalPhotoRegionScan;
        var initialRequested = button == _recognize && _recognizedObjects.Count == 0 && !_additionalPhotoRegionScan;
        var regionAdjustmentRequested = button == _confirmLocalRecognition && !_busy && _localRecognition is not null &&
                                        _localRecognitionDrag is null && _localRecognitionResize is null && _erasePosition is null;
        var requested = rescanRequested || initialRequested || regionAdjustmentRequested;
        var fill = requested ? WorkflowReadyColors.Fill
            : button == _recognize ? WorkflowScanFill
            : ScanButtonFills[index];
        var border = requested ? Brushes.Black : ScanButtonBorders[index];
        button.Background = fill;
        button.Foreground = Brushes.Black;
        button.BorderBrush = border;
        ToolFolderColors.SetButtonFill(button, fill);
        ToolFolderColors.SetButtonBorder(button, border);
        ToolFolderColors.SetPreserveFillWhenActive(button, true);
        return true;
    }

    private static Brush CreateWorkflowLightGreen()
    {
        var brush = new SolidColorBrush(Color.FromRgb(221, 239, 216));
        brush.Freeze();
        return brush;
    }

    private void SetWorkflowColor(
        ButtonBase button,
        bool next,
        Brush inactive,
        Brush? inactiveBorder = null)
    {
        if (ApplyScanButtonColor(button))
        {
            return;
        }
        // The waste review button ignores the passed flag. Once a workflow choice exists, only the
        // chosen next button is highlighted.
        next = button == _wasteReview
            ? _recognizedObjects.Count > 0 && !_pixelReviewCompleted
            : _workflowChoiceMade ? button == _nextWorkflowButton : next;
        var fill = next ? WorkflowReadyColors.Fill : inactive;
        button.Background = fill;
        button.Foreground = Brushes.Black;
        var border = button == _layoutExport ? Brushes.Black : next ? Brushes.Black : inactiveBorder ?? Brushes.DarkGreen;
        button.BorderBrush = border;
        ToolFolderColors.SetButtonFill(button, fill);
        ToolFolderColors.SetButtonBorder(button, border);
    }

    private void RefreshWasteReviewButton()
    {
        var deleteModeRequested = _wasteReview.IsChecked == true && _wasteIds.Count > 0;
        _wasteReview.SetValue(PixelWasteReviewButton.IsDeleteModeProperty, deleteModeRequested);
        _wasteReview.Content = deleteModeRequested ? "Pixelreste löschen" : "Pixelreste prüfen";
        var loadedRecognition = _recognizedObjects.Count > 0;
        // A loaded recognition that uses mat colour marks colour recognition as already confirmed;
        // this flag stays set.
        var restoredColorRecognition = loadedRecognition && _useMatColor.Any(value => value);
        if (restoredColorRecognition)
        {
            _correctionColorConfirmed = true;
        }
        var colorRecognitionAvailable = restoredColorRecognition || (loadedRecognition && _returnedFromLayout && _correctionColorConfirmed);
        SetWorkflowColor(_wasteReview, loadedRecognition && !_pixelReviewCompleted && !restoredColorRecognition,
            WorkflowWasteFill, WorkflowWasteBorder);
        if (_recognize is not null)
        {
            SetWorkflowColor(_recognize, !loadedRecognition, WorkflowLightGreen);
        }
        SetWorkflowColor(_objectRegionRecognition, (loadedRecognition && _pixelReviewCompleted) || colorRecognitionAvailable,
            Brushes.White, Brushes.Black);
        SetWorkflowColor(_regionRecognition, restoredColorRecognition && _returnedFromLayout,
            WorkflowPhotoAreaFill, WorkflowPhotoAreaBorder);
        SetWorkflowColor(_confirmLocalRecognition, true, WorkflowLightGreen);
        if (_addPhotoObjects is not null)
        {
            SetWorkflowColor(_addPhotoObjects, _returnedFromLayout,
                WorkflowAdditionalPhotoFill, WorkflowAdditionalPhotoBorder);
        }
        if (_undoRecognition is not null)
        {
            ApplyScanButtonColor(_undoRecognition);
        }
        if (_workflowChoiceMade || _workflowAuxiliaryStyled)
        {
            SetWorkflowColor(_measure, false, Brushes.LightBlue, Brushes.Black);
            _workflowAuxiliaryStyled = _workflowChoiceMade;
        }
        RefreshObjectExportColor();
        _wasteReview.ToolTip = deleteModeRequested
            ? $"Die {_wasteIds.Count} verbliebenen Pixelreste löschen. Gewünschte Objekte vorher mit Linksklick oder Enter zurückholen. Rückgängig stellt gelöschte Reste wieder her."
            : "Mögliche Pixelreste prüfen. Gewünschte Objekte mit Linksklick oder Enter zurückholen; anschließend Pixelreste löschen anklicken. Esc beendet die Prüfung.";
    }

    private void RefreshObjectExportColor()
    {
        if (_layoutExport is null)
        {
            return;
        }
        var fill = _layoutExport.IsEnabled ? WorkflowExportFill : WorkflowReadyColors.Idle;
        _layoutExport.Background = fill;
        _layoutExport.Foreground = Brushes.Black;
        _layoutExport.BorderBrush = Brushes.Black;
        ToolFolderColors.SetButtonFill(_layoutExport, fill);
        ToolFolderColors.SetButtonBorder(_layoutExport, Brushes.Black);
    }

    private void DeleteRemainingWaste()
    {
        if (_busy || _wasteReview.IsChecked != true)
        {
            return;
        }
        DeleteWasteObjects(Enumerable.Range(0, _objectIds.Length)
            .Where(index => _wasteIds.Contains(_objectIds[index]))
            .ToHashSet());
    }

    private void ReviewAreaRecognition(IEnumerable<int> ids)
    {
        var originalIds = _objectIds.ToHashSet();
        // Only ids that still exist are kept, and duplicates are removed. These objects are shown
        // again in review even if the user had kept them before.
        var reviewIds = ids.Where(originalIds.Contains).Distinct().ToArray();
        _pendingAreaReviewIds.UnionWith(reviewIds);
        _keptWasteIds.ExceptWith(reviewIds);
        _areaReviewOnly = true;
        // If review is already on, setting IsChecked would not toggle it, so the refresh is run
        // directly.
        if (_wasteReview.IsChecked == true)
        {
            ToggleWasteReview();
        }
        else
        {
            _wasteReview.IsChecked = true;
        }
        _status.Text = $"{reviewIds.Length} Objekte aus der Bereichserkennung unter Pixelreste prüfen vorgemerkt · gewünschte Objekte links anklicken oder auswählen und Enter drücken · Entf löscht unerwünschte Ergebnisse.";
        RequestPhotoAutosave();
    }

    private void ToggleWasteReview()
    {
        if (_restoringWasteReview)
        {
            return;
        }
        if (_corrected is null || !_showCorrected)
        {
            if (_wasteReview.IsChecked == true)
            {
                _wasteReview.IsChecked = false;
            }
            _wasteIds.Clear();
            _areaReviewOnly = false;
            return;
        }
        if (_wasteReview.IsChecked == true)
        {
            _wasteIds.Clear();
            // Pending ids of objects deleted since they were marked are dropped.
            _pendingAreaReviewIds.IntersectWith(_objectIds);
            if (_areaReviewOnly)
            {
                _wasteIds.UnionWith(_pendingAreaReviewIds);
                _pixelReviewCompleted = true;
                SelectWasteSuggestions();
                UpdateButtons();
                ((UIElement)_canvas).Focus();
                return;
            }
            var neighbors = new List<(int Index, Geometry Outline)>();
            var waveInputs = new List<(int Index, Geometry Outline, bool IsProtected)>();
            if (_corrected is not null)
            {
                for (var index = 0; index < _recognizedObjects.Count; index++)
                {
                    var recognition = _recognizedObjects[index];
                    // Protected objects are still checked for the under-six-millimetre size rule
                    // but are kept out of the neighbour and candidate rules. Rectangles and circle
                    // labels also count as protected for the context pass.
                    var protectedObject = _useMatColor[index] || _depthWasEdited[index] ||
                                          recognition.IsGeometricShape || recognition.HasBuiltShape ||
                                          recognition.IsCutPart || recognition.Wave is not null ||
                                          recognition.InteriorDepths.Count > 0;
                    var underSixOutline = BoardRecessProfile.Transform(ObjectOutline(index), ObjectTransform(index).Value);
                    if (IsUnderSixMillimeters(underSixOutline, _corrected.MmPerPixel))
                    {
                        _wasteIds.Add(_objectIds[index]);
                    }
                    waveInputs.Add((index, underSixOutline,
                        protectedObject || recognition.Rectangle is not null ||
                        recognition.Label.CircleRadius > 0));
                    if (protectedObject)
                    {
                        continue;
                    }
                    var original = recognition.OriginalOutline ?? ObjectOutline(index);
                    neighbors.Add((index, BoardRecessProfile.Transform(original, ObjectTransform(index).Value)));
                    if (recognition.Rectangle is null && recognition.Label.CircleRadius <= 0 &&
                        PhotoWasteSuggestion.IsCandidate(underSixOutline, _corrected.MmPerPixel, false))
                    {
                        _wasteIds.Add(_objectIds[index]);
                    }
                }
            }
            if (_corrected is not null)
            {
                foreach (var index in PhotoHandwritingSuggestion.Find(neighbors, _corrected.MmPerPixel))
                {
                    _wasteIds.Add(_objectIds[index]);
                }
            }
            if (_corrected is not null)
            {
                var markedIndices = Enumerable.Range(0, _objectIds.Length)
                    .Where(index => _wasteIds.Contains(_objectIds[index]))
                    .ToHashSet();
                // The context pass runs after the size, candidate and handwriting marks because it
                // extends from the objects already marked.
                foreach (var index in PhotoWasteContext.Find(waveInputs, markedIndices, _corrected.MmPerPixel))
                {
                    _wasteIds.Add(_objectIds[index]);
                }
            }
            // Objects the user kept before stay unmarked, while pending area-review ids are always
            // included. The order of these two steps lets area review override an earlier keep.
            _wasteIds.ExceptWith(_keptWasteIds);
            _wasteIds.UnionWith(_pendingAreaReviewIds);
            _pixelReviewCompleted = true;
            SelectWasteSuggestions();
        }
        else
        {
            _areaReviewOnly = false;
            _wasteIds.Clear();
            _frameSelection.Clear();
            _framedObject = -1;
            SelectedObject = -1;
            _status.Text = "Prüfung der Pixelreste beendet · alle verbliebenen Objekte sichtbar.";
        }
        DrawRecognizedObjects();
        UpdateButtons();
        ((UIElement)_canvas).Focus();
    }

    /// <summary>
    /// During review only marked objects are shown; outside review, objects still pending area
    /// review stay hidden.
    /// </summary>
    private bool PhotoObjectVisibleInReview(int index) =>
        _wasteReview.IsChecked == true
            ? _wasteIds.Contains(_objectIds[index])
            : !_pendingAreaReviewIds.Contains(_objectIds[index]);

    private void SelectWasteSuggestions()
    {
        _framedObject = -1;
        SelectedObject = -1;
        _frameSelection.Clear();
        for (var index = 0; index < _objectIds.Length; index++)
        {
            if (_wasteIds.Contains(_objectIds[index]))
            {
                _frameSelection.Add(index);
            }
        }
        DrawRecognizedObjects();
        RefreshWasteReviewButton();
        _status.Text = $"{_frameSelection.Count} mögliche Pixelreste · Pixelreste löschen entfernt die verbliebenen Reste · Linksklick oder Enter holt gewünschte Objekte zurück · Esc zeigt wieder alle.";
    }

}
