using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using Windows.Devices.Enumeration;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private void PhotoMouseUp(object sender, MouseEventArgs e)
    {
        // Each pending drag is finished in turn and turned into one undo record, but only when its
        // value really changed, so a click with no movement leaves both redo stacks intact. Trace
        // and shape records store the trace point count, which ties them to the draft as it was at
        // that moment. The group offsets are copied with ToArray on both sides, so later drags
        // cannot alter the stored undo and redo states. The preview flag is read before
        // _objectDrag is cleared, because the flag depends on it.
        if (_waveDrag is not null) { _waveDrag = null; DrawTracePreview(); } if (_traceDrag is { } traceDrag) { _traceDrag = null; if (_traceBends.GetValueOrDefault(traceDrag.Group) != traceDrag.Original) { _traceMoves.Push((_tracePoints.Count, traceDrag.Group, traceDrag.Original)); _draftRedo.Clear(); _objectRedo.Clear(); } } if (_shapeDrag is var (vertex, _, originalCorner)) { _shapeDrag = null; if (_tracePoints[vertex] != originalCorner) { _shapeMoves.Push((_tracePoints.Count, vertex, originalCorner)); _draftRedo.Clear(); _objectRedo.Clear(); } } if (_arcDrag >= 0 && _openArcs[_arcDrag].Item2 != _arcDragStart) { int index = _arcDrag; Point previous = _arcDragStart; RecordObjectEdit(null, () => { var arc = _openArcs[index]; _openArcs[index] = (arc.Start, previous, arc.End); DrawOpenArcs(); return () => { _openArcs[index] = arc; DrawOpenArcs(); }; }); } _arcDrag = _dragCorner = _dragEdge = -1; _erasePosition = null; _eraseHorizontal = null; CancelSmoothingStroke(); _selectionStart = null; if (_objectDrag is { } drag && _rectangleDragStart is { } startObject) { if (_recognizedObjects[drag.Target] != startObject) RememberShapeEdit(drag.Target, startObject, drag.Original); _rectangleDragStart = null; _shapeSideDrag = null; } else if (_cutGroupDragOffsets is { } originalGroupOffsets && !_objectOffsets.SequenceEqual(originalGroupOffsets)) { var movedOffsets = _objectOffsets.ToArray(); RecordObjectEdit(-1, new OffsetMoveEdit { originalOffsets = originalGroupOffsets, movedOffsets = movedOffsets, scope = new kc { exb = this } }.Undo); } else if (_objectDrag is { } d && (_objectOffsets[d.Target] != d.Original || _objectScales[d.Target] != d.OriginalScale)) { RememberObjectEdit(d.Target, d.Original, d.OriginalScale, _recognizedObjects[d.Target]); if (_objectScales[d.Target] != d.OriginalScale) ConfirmManualDiameter(d.Target); } bool didPreviewObject = _objectDrag?.ResizeMode is >= 0; _objectDrag = null; _objectDragStarted = false; _rotationPointer = null; _cutGroupDragOffsets = null; if (didPreviewObject) DrawRecognizedObjects(); _selectionFrame.Visibility = Visibility.Collapsed; UpdateButtons();
    }

    private void PhotoMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (HandleStampRightClick(e)) { e.Handled = true; return; }
        if (TryBeginPhotoPan(e)) return;
        if (e.ChangedButton == MouseButton.Right && _view.IsMouseOver && _smoothStroke is not null)
        {
            e.Handled = true;
            if (!_busy) FinishSmoothingStroke();
            return;
        }
        if (_wasteReview.IsChecked == true && e.ChangedButton == MouseButton.Left && _view.IsMouseOver)
        {
            if (!_busy) KeepWasteObjects([HitRecognizedObject(e.GetPosition(_canvas))]);
            e.Handled = true;
            return;
        }
        // A pending depth entry is committed before any other action, so clicking elsewhere
        // applies the typed value instead of discarding it.
        if (_depthInputObjectIds.Length is > 0) CommitDepthInput();
        // Review actions below run only for a right click over the corrected view, while idle, and
        // with no pointer capture held elsewhere.
        if (e.ChangedButton != MouseButton.Right || !_view.IsMouseOver || _busy || !_showCorrected || Mouse.Captured is not null) return;
        var reviewPoint = e.GetPosition(_canvas);
        if (_valleyFill.IsChecked == true) { e.Handled = true; return; }
        int hitObject = HitRecognizedObject(reviewPoint);
        if (_localRecognition is { } active)
        {
            e.Handled = true;
            // The active scope's id is looked up again here because object indices can change
            // after recognition. An id that is no longer present gives -1.
            int activeIndex = active.ObjectId is { } scopeId ? Array.IndexOf(_objectIds, scopeId) : -1;
            BeginLocalRecognitionDrag(activeIndex, reviewPoint, activeIndex >= 0 && hitObject == activeIndex);
            return;
        }
        if (GlobalMaskEditing && _recognizedObjects.Count > 0)
        {
            BeginLocalRecognitionDrag(hitObject, reviewPoint, false);
            e.Handled = true;
            return;
        }
        if (hitObject >= 0 && !_hiddenObjectFills[hitObject])
        {
            ShowPhotoClipboardMenu(hitObject);
        }
        else
        {
            int localTarget = hitObject;
            // With no object under the pointer, a framed object whose fill is hidden still becomes
            // the target when the pointer is inside its recognition limits.
            if (localTarget < 0 && _framedObject >= 0 && _framedObject < _recognizedObjects.Count && _hiddenObjectFills[_framedObject] && LocalRecognitionLimits(_framedObject).Contains(reviewPoint)) localTarget = _framedObject;
            BeginLocalRecognitionDrag(localTarget, reviewPoint, hitObject >= 0);
        }
        e.Handled = true;
    }

    private void PhotoMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_localRecognitionLeftDrag) { e.Handled = true; return; }
        // This swallows the release that matches a right press already used by a stamp, so it does
        // not also end a recognition drag.
        if (_stampRightClickHandled) { _stampRightClickHandled = false; e.Handled = true; return; }
        if (_valleyFill.IsChecked == true) { e.Handled = true; return; }
        if (_wasteReview.IsChecked == true) { e.Handled = true; return; }
        if (_localRecognitionDrag is not null)
        {
            EndLocalRecognitionDrag(e.GetPosition(_canvas), false);
            e.Handled = true;
        }
    }

    private void PhotoMouseLeave(object sender, MouseEventArgs e)
    {
        // A local recognition drag cannot finish once the pointer has left, so it is cancelled. A
        // frame resize is undone by restoring the frame.
        if (_localRecognitionDrag is not null) CancelLocalRecognition();
        if (_localRecognitionResize is not null)
        {
            _localRecognitionResize = null;
            RestoreLocalRecognitionFrame();
        }
    }

    private void PhotoPreviewMouseUp(object sender, MouseEventArgs e)
    {
        if (_photoMeasureLabelDrag is { } measureLabelDrag && !_canvas.IsMouseCaptured)
        {
            // Release of a canvas-captured pointer reaches only the capture owner. Cancel from
            // the source device here, before the viewer's own pan handler can capture it again.
            _photoMeasureLabelDrag = null;
            measureLabelDrag.Drawing.State = null;
            DrawRecognizedObjects();
        }
    }

    private void ClearPointerOverlays(object sender, MouseEventArgs e)
    {
        _cutPlacement.Clear();
        _measurementContourMarker.Data = null;
    }

    private void PhotoMouseMove(object sender, MouseEventArgs e)
    {
        if (_stampResize is not null)
        {
            // When the left button is no longer down, the release happened outside the canvas, so
            // the resize is completed on the next move.
            if (e.LeftButton == MouseButtonState.Pressed) MoveStampResize(e.GetPosition(_canvas)); else FinishStampResize();
            e.Handled = true;
            return;
        }
        if (_stampMove is not null)
        {
            if (e.LeftButton == MouseButtonState.Pressed) MoveStamp(e.GetPosition(_canvas)); else FinishStampMove();
            e.Handled = true;
            return;
        }
        if (_valleyFill.IsChecked == true)
        {
            ActivateValleyTarget(e.GetPosition(_canvas));
            UpdateValleyCircle();
        }
        if (_valleyStroke is not null)
        {
            ContinueValleyStroke(e.GetPosition(_canvas));
            e.Handled = true;
            return;
        }
        UpdateMeasurementContourMarker(e.GetPosition(_canvas));
        if (_repairPoints is not null)
        {
            ContinueRepairStroke(Clamp(e.GetPosition(_canvas)));
            e.Handled = true;
            return;
        }
        if (_cut is not null) { UpdatePhotoCutPreview(Clamp(e.GetPosition(_canvas))); return; }
        if (_erasePosition is not null) { EraseTo(Clamp(e.GetPosition(_canvas))); e.Handled = true; return; }
        if (_localRecognitionResize is not null) { MoveLocalRecognitionResize(e.GetPosition(_canvas)); e.Handled = true; return; }
        if (_localRecognitionDrag is not null) { MoveLocalRecognitionDrag(e.GetPosition(_canvas)); return; }
        if (_splineReplacement is not null) { DrawSplineReplacementPreview(Clamp(e.GetPosition(_canvas))); return; }
        if (_waveStretchFrameStart is not null) { MoveWaveStretchFrame(e.GetPosition(_canvas)); e.Handled = true; return; }
        // The trace bend moves by the pointer travel divided by the screen scale recorded when the
        // drag started, so the bend follows the pointer at any zoom.
        if (_waveDrag is not null) { DrawTracePreview(); e.Handled = true; return; } if (_traceDrag is var (traceGroup, traceStart, traceOriginal, traceScreenScale)) { _traceBends[traceGroup] = traceOriginal + (e.GetPosition(_canvas) - traceStart) / traceScreenScale; DrawTracePreview(); return; } if (_shapeDrag is var (vertex, shapeStart, originalCorner)) {
            var desired = Clamp(originalCorner + (e.GetPosition(_canvas) - shapeStart));
            // Corner drags use the unsnapped pointer position plus the start offset, and then snap
            // within 8 units to nearby correction features of the target object.
            var snapped = FindCorrectionSnap(desired, out _, Array.IndexOf(_objectIds, _shapeTarget), 8);
            // A move that would land on a different corner, within 0.01, is ignored. Two
            // coincident vertices would make an edge of zero length.
            if (!_tracePoints.Where((_, i) => i != vertex).Any(corner => (corner - snapped).Length < 0.01))
            {
                _tracePoints[vertex] = snapped;
                DrawTracePreview();
            }
            // The grab point is held between 5% and 95% of the way along the chord. For example, a
            // raw fraction of 1.2 is pulled back by 0.25 of the axis, so the arc cannot flatten
            // onto an endpoint. A drag with zero travel restores the exact starting point rather
            // than a clamped copy. The chord must have nonzero length here, because it is the
            // divisor of rawAlong.
            return;
        } if (_arcDrag >= 0) { var arc = _openArcs[_arcDrag]; var axis = arc.End - arc.Start; var delta = e.GetPosition(_canvas) - _arcPointerStart; var desiredGrab = _arcGrabPoint + delta; var rawAlong = Vector.Multiply(desiredGrab - arc.Start, axis) / axis.LengthSquared; desiredGrab += axis * (Math.Clamp(rawAlong, .05, .95) - rawAlong); _openArcs[_arcDrag] = (arc.Start, delta.LengthSquared == 0 ? _arcDragStart : desiredGrab, arc.End); DrawOpenArcs(); return; } UpdateBrushOutline(); if (_smoothStroke is not null) { ContinueSmoothingStroke(Clamp(e.GetPosition(_canvas))); return; } if (_objectDrag is { } drag) {
            if (!_objectDragStarted)
            {
                var travel = e.GetPosition(_viewport) - _objectDragStartInViewport;
                // Nothing moves until the pointer has passed the system drag threshold, measured
                // in viewport coordinates. A plain click therefore never shifts or resizes an
                // object.
                if (Math.Abs(travel.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(travel.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                _objectDragStarted = true;
            }
            var delta = e.GetPosition(_canvas) - drag.GrabPointer;
            if (drag.ResizeMode is 5 or 7 or 8 && _rectangleDragStart is { Wave: { } waveProfile } waveStart)
            {
                // The pointer delta is rotated back into the wave's own frame and converted to
                // millimetres, so X runs along the wave's length. Mode 7 drags the opposite end,
                // so its sign is inverted. Mode 8 uses twice Y because the stretch grows on both
                // sides of the centre line.
                var sizeDelta = new RotateTransform(-waveStart.Rotation).Value.Transform(delta) * _corrected!.MmPerPixel;
                var resized = drag.ResizeMode == 8 ? ShadowBoardDesigner.Services.WaveProfile.ResizeStretchWidth(waveProfile, 2 * sizeDelta.Y) : waveProfile with { LengthMm = Math.Clamp(waveProfile.LengthMm + (drag.ResizeMode == 7 ? -sizeDelta.X : sizeDelta.X), 16.25, 2000) };
                if (_recognizedObjects[drag.Target].Wave != resized)
                {
                    // An ArgumentException means the requested size cannot be drawn. The previous
                    // shape then stays on screen for this move.
                    try { var redrawn = ResizePhotoWave(waveStart, resized, drag.Original, drag.ResizeMode == 7); SetRecognizedObject(drag.Target, redrawn.Replacement, preserveOriginal: true); _objectOffsets[drag.Target] = redrawn.Offset; } catch (ArgumentException) { }
                }
            }
            else if (_shapeSideDrag is { } quad && _rectangleDragStart is { } sideStart) StretchDrawnShape(drag.Target, sideStart, quad.Center, quad.Normal, delta);
            else if (drag.ResizeMode == -2 && _rectangleDragStart is { } rotationStart)
            {
                // The pointer offset from the pivot is multiplied by _view.Width over
                // _canvas.Width, which puts the input to TryTurn in view units.
                if (_rotationPointer is { } pointer && pointer.TryTurn((e.GetPosition(_canvas) - (rotationStart.ScaleCenter + drag.Original)) * (_view.Width / _canvas.Width), out double turn)) SetRecognizedObject(drag.Target, rotationStart with { Rotation = rotationStart.Rotation + turn }, preserveOriginal: true);
            }
            else if (_rectangleDragStart is { } startObject) ResizeRectangle(drag.Target, drag.ResizeMode, delta, startObject, drag.Original, drag.OriginalScale);
            else if (drag.ResizeAxis.LengthSquared == 0) { _objectOffsets[drag.Target] = drag.Original + delta; if (_cutGroupDragOffsets is { } groupOffsets) { var groupId = _recognizedObjects[drag.Target].CutGroupId; for (int index = 0; index < groupOffsets.Length; index++) if (_recognizedObjects[index].CutGroupId == groupId) _objectOffsets[index] = groupOffsets[index] + delta; } }
            else _objectScales[drag.Target] = Math.Clamp(drag.OriginalScale * (1 + Vector.Multiply(delta, drag.ResizeAxis) / drag.ResizeAxis.LengthSquared), .01, 100);
            QueueObjectRedraw();
            return;
        } if (_selectionStart is { } start) { var rect = new Rect(start, Clamp(e.GetPosition(_canvas))); _selectionFrame.Visibility = IsSelectionDrag(rect) ? Visibility.Visible : Visibility.Collapsed; _selectionFrame.Width = rect.Width; _selectionFrame.Height = rect.Height; _selectionFrame.StrokeThickness = _canvas.Width / Math.Max(1, _view.Width); Canvas.SetLeft(_selectionFrame, rect.Left); Canvas.SetTop(_selectionFrame, rect.Top); return; } if (_dragEdge >= 0) { MoveEdge(e.GetPosition(_canvas)); return; } if (_dragCorner < 0) return; _corners[_dragCorner] = Clamp(e.GetPosition(_canvas)); Redraw();
    }
}
