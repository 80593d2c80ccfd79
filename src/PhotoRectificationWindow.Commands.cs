using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow
{
    /// <summary>
    /// Sets which commands can run in the current state (photo loaded, reference or corrected
    /// view, objects, selection, a region scan or a busy operation), then refreshes the workflow
    /// colours, the next-steps hint, the stamp fields and the floating commands, which all read
    /// these states.
    /// </summary>
    private void UpdateButtons()
    {
        bool idle = !_busy;
        bool photo = _original is not null;
        bool corrected = _showCorrected && _corrected is not null;
        bool local = _localRecognition is not null;
        bool objects = corrected && _recognizedObjects.Count > 0;
        bool selected = SelectedObject >= 0 && SelectedObject < _recognizedObjects.Count;
        bool selection = selected || _frameSelection.Count > 0;
        bool editing = idle && objects && !local;

        _rectify.Content = _showCorrected ? "Referenz prüfen" : "Bild entzerren";
        _rectify.IsEnabled = idle && photo && (_showCorrected ? _appliedReference is not null : _corners.Count == 4);
        foreach (var reference in new[] { _frame, _clear, _swap, _referenceSize })
            reference.IsEnabled = idle && photo && !_showCorrected;
        _save.IsEnabled = idle && corrected && !local;
        _backToLayout.IsEnabled = idle;
        _layoutExport.IsEnabled = editing && (_transferPhotoSelection is null || selection);
        _recognize.IsEnabled = idle && corrected && _monochrome is not null && !local;
        _undoRecognition.IsEnabled = idle && !local && HasScanUndo;
        _addPhotoObjects.Visibility = _transferPhotoSelection is null ? Visibility.Visible : Visibility.Collapsed;
        _addPhotoObjects.IsEnabled = idle && corrected && !local && ExportLayout is not null;
        _wasteReview.IsEnabled = idle && objects && !local;
        _regionRecognition.IsEnabled = _objectRegionRecognition.IsEnabled = idle && corrected && _monochrome is not null;
        _confirmLocalRecognition.IsEnabled = idle && local && _localRecognitionDrag is null && _localRecognitionResize is null;
        // The scan that opened a waiting region preview stays checked; its next click takes the
        // region over.
        _regionRecognition.IsPreviewActive = local && _returnToRegionRecognition;
        _objectRegionRecognition.IsPreviewActive = local && !_returnToRegionRecognition && _objectRegionRecognition.IsChecked == true;
        _localOptions.Visibility = local ? Visibility.Visible : Visibility.Collapsed;

        // Undo and redo also cover the draft of a running tool and the floating commands.
        _undoObjectEdit.IsEnabled = idle && (_objectHistory.Count > 0 || _tracePoints.Count > 0 || local || CanUndoPhotoFloatingCommand);
        _redoObjectEdit.IsEnabled = idle && (_objectRedo.Count > 0 || _draftRedo.Count > 0 || CanRedoPhotoFloatingCommand);
        _copyObject.IsEnabled = editing && selection;
        _pasteObject.IsEnabled = idle && corrected && !local && _copiedObjects.Count > 0;
        _confirmSelectedDepths.IsEnabled = editing && _frameSelection.Count > 0;
        _cutObject.IsEnabled = editing && _cut is null;
        _fillNarrowContour.IsEnabled = editing && NarrowContourSelection >= 0;
        _subtractShape.IsEnabled = editing && NarrowContourSelection >= 0;
        _mergeShape.IsEnabled = editing && _buildShape.IsChecked == true && _tracePoints.Count >= 3;
        _convexClose.IsEnabled = editing && selection;
        // The handle-gap toggle shows the setting of the selected object; a click recognises the
        // object again with the other setting.
        _keepHandleGapOpen.IsChecked = selected && _recognizedObjects[SelectedObject].KeepHandleGapOpen;
        _undoErase.IsEnabled = idle && corrected && _erasures.Any(stroke => stroke.Count > 0 && !stroke[0].Black);
        _undoInk.IsEnabled = idle && corrected && _erasures.Any(stroke => stroke.Count > 0 && stroke[0].Black);
        _resetErasure.IsEnabled = idle && corrected && HasResettableErasures;
        _waveButton.IsEnabled = _waveDraft is not null || (idle && corrected && !local);
        _waveStretchButton.IsEnabled = editing && selected && _recognizedObjects[SelectedObject].Wave is not null;
        _replaceWithSpline.IsEnabled = editing && _splineReplacement is null;
        _measureSplineWidth.IsEnabled = idle && _splineReplacement is not null;

        // The mask tools work on the black-and-white image; the contour tools need objects.
        _eraser.IsEnabled = _drawOnPhoto.IsEnabled = idle && corrected;
        _measure.IsEnabled = idle && corrected;
        foreach (var tool in new[] { _traceContour, _threePointCurve, _trimSegment, _buildShape, _roundCorner,
                     _insertContourNode, _deleteContourNode, _closeOpening, _photoProtection, _repairContour,
                     _smoothContour, _valleyFill, _selectedCrossSection, _keepHandleGapOpen })
            tool.IsEnabled = tool.IsChecked == true || editing;
        foreach (var tool in new[] { _buildCircle, _buildRectangle, _buildTriangle, _buildPolygon, _stampTool })
            tool.IsEnabled = tool.IsChecked == true || (idle && corrected && !local);

        // The tool folders follow these buttons' visibility; before rectification only the
        // reference tools are shown.
        var correctedVisibility = corrected ? Visibility.Visible : Visibility.Collapsed;
        _traceContour.Visibility = _cutObject.Visibility = _buildCircle.Visibility = correctedVisibility;
        _standardEditActions.Visibility = _measure.Visibility = _selectedCrossSection.Visibility = _confirmSelectedDepths.Visibility = correctedVisibility;
        _thresholdBar.Visibility = photo ? Visibility.Visible : Visibility.Collapsed;
        _threshold.IsEnabled = idle && corrected && (_recognizedObjects.Count == 0 || GlobalMaskEditing || local);

        RefreshWasteReviewButton();
        RefreshNextStepsHint();
        UpdateStampControls();
        RefreshPhotoFloatingCommandVisibility();
    }

    /// <summary>
    /// Shows what the corrected view works on: the black-and-white mask before recognition and
    /// while the mask is edited, the rectified photo once objects stand on it. Nothing is loaded
    /// while the window is hidden.
    /// </summary>
    private void UpdateCorrectedPreview()
    {
        if (!IsVisible || !_showCorrected || _corrected is not { } corrected || _monochrome is not { } prepared)
            return;
        var source = _recognizedObjects.Count == 0 || GlobalMaskEditing ? prepared.Image : corrected.Image;
        if (!ReferenceEquals(_preview.Source, source))
            _preview.Source = source;
        SetPhotoBackgroundVisibility();
    }

    /// <summary>
    /// Ends a region scan without taking anything over: the frame, its temporary erasures and the
    /// fill choice are dropped and the global mask is shown again.
    /// </summary>
    private void CancelLocalRecognition()
    {
        bool active = _localRecognition is not null || _localRecognitionDrag is not null || _localRecognitionResize is not null;
        _localRecognition = null;
        _localRecognitionDrag = null;
        _localRecognitionResize = null;
        _localRecognitionLeftDrag = false;
        if (!active)
            return;
        if (_canvas.IsMouseCaptured)
            _canvas.ReleaseMouseCapture();
        ResetLocalErasures();
        _localRecognitionOverlay.Children.Clear();
        _localMaskPreview.Source = null;
        _localFillPreview.Data = null;
        _localOptions.Visibility = Visibility.Collapsed;
        // The threshold of the global mask applies again; a preview made for the region is
        // recomputed if it differs.
        if (_monochrome is not null && _monochrome.Threshold != (int)_threshold.Value)
            _thresholdTimer.Start();
        UpdateCorrectedPreview();
        UpdateButtons();
    }

    /// <summary>The measurement display toggle is offered only while dimensions are shown.</summary>
    private void UpdateShowPhotoDimensionsButton() =>
        _showDimensions.Visibility = _dimensionVisibility.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Deletes the framed objects, or the single selected one. The step can be undone, unless the
    /// deletion is itself part of an undo or redo (fromHistory).
    /// </summary>
    private void DeleteSelectedObject(bool fromHistory = false)
    {
        if (!fromHistory && !CanDeleteSelectedObjects)
            return;
        var selected = _frameSelection.Count > 0 ? _frameSelection.ToHashSet() : [SelectedObject];
        selected.RemoveWhere(index => index < 0 || index >= _recognizedObjects.Count);
        if (selected.Count == 0)
            return;
        if (!fromHistory)
        {
            var restore = CaptureDeletionState();
            RecordObjectEdit(-1, () => { var redo = CaptureDeletionState(); restore(); return redo; });
        }
        RemoveObjectSlots(selected, -1);
        UpdateButtons();
        if (!fromHistory)
        {
            _status.Text = $"{selected.Count} Objekt(e) gelöscht · Rückgängig möglich.";
            RequestPhotoAutosave();
        }
    }

    /// <summary>
    /// Punched interiors carry the through depth of the board they were punched for; after the
    /// board depth changes they follow the new through depth.
    /// </summary>
    private void RebasePhotoPunchDepths(int previousThroughDepth)
    {
        if (previousThroughDepth == PhotoThroughDepth)
            return;
        for (int index = 0; index < _recognizedObjects.Count; index++)
        {
            var item = _recognizedObjects[index];
            if (!item.InteriorDepths.Values.Contains(previousThroughDepth))
                continue;
            var depths = item.InteriorDepths.ToDictionary(entry => entry.Key,
                entry => entry.Value == previousThroughDepth ? PhotoThroughDepth : entry.Value);
            SetRecognizedObject(index, item with { InteriorDepths = depths }, false);
        }
    }
    /// <summary>
    /// In a cut group with a depth reference, a measured width balances the whole group again
    /// around the reference part's depth: the measured member takes the new width, the others keep
    /// their stored widths. False when the group has no reference or cannot be balanced
    /// automatically; the caller then derives the depth from the stored offset.
    /// </summary>
    private bool TryApplyReferencedPhotoWidth(int index, double width, out int? depth)
    {
        depth = null;
        if (_recognizedObjects[index].CutGroupId is not { } group)
            return false;
        var scope = new CutGroupWidth { window = this, group = group, index = index, width = width };
        var members = Enumerable.Range(0, _recognizedObjects.Count).Where(scope.IsInGroup).ToArray();
        int reference = Array.FindIndex(members, member => _recognizedObjects[member].IsCutDepthReference);
        if (reference < 0 || members.Length < 2)
            return false;
        var assignments = CutSegmentDepths.Calculate(members.Select(PhotoCutOutlineMm).ToArray(), reference,
            _objectDepths[members[reference]], _maximumDepth, members.Select(scope.WidthFor).ToArray());
        if (assignments is null)
            return false;
        var restore = CaptureDeletionState();
        RecordObjectEdit(-1, () => { var redo = CaptureDeletionState(); restore(); return redo; });
        SetRecognizedObject(index, _recognizedObjects[index] with { MeasuredCutWidthMm = width }, true);
        ApplyPhotoDepths(members.Select((member, part) => (member, assignments[part]))
            .ToDictionary(entry => entry.member, entry => entry.Item2), members[reference]);
        depth = assignments[Array.IndexOf(members, index)].Depth;
        return true;
    }

    /// <summary>
    /// The point gap away from from, towards to, but never past the middle between the two, so
    /// handles on a short side keep apart without crossing.
    /// </summary>
    private static Point PointBetween(Point from, Point to, double gap)
    {
        var direction = to - from;
        var length = direction.Length;
        return length > 0 ? from + direction * (Math.Min(gap, length / 2) / length) : from;
    }

    /// <summary>
    /// Draws the reference frame over the original photo: the corners set so far, numbered in
    /// click order, the frame through them and, once all four exist, an orange grip in the middle
    /// of each edge. Sizes are divided by the view scale so they keep their size on screen.
    /// </summary>
    private void DrawReferenceOverlay(double scale)
    {
        _referenceOverlay.Children.Clear();
        double unit = 1 / Math.Max(scale, 1e-9);
        if (_corners.Count > 1)
        {
            Shape frame = _corners.Count == 4
                ? new Polygon { Points = new PointCollection(_corners) }
                : new Polyline { Points = new PointCollection(_corners) };
            frame.Stroke = Brushes.DeepSkyBlue;
            frame.StrokeThickness = 2 * unit;
            _referenceOverlay.Children.Add(frame);
        }
        if (_corners.Count == 4)
        {
            for (int edge = 0; edge < 4; edge++)
            {
                var grip = new Rectangle { Width = 12 * unit, Height = 12 * unit, Fill = Brushes.Orange, Stroke = Brushes.White, StrokeThickness = unit };
                var middle = EdgeMidpoint(edge);
                Canvas.SetLeft(grip, middle.X - 6 * unit);
                Canvas.SetTop(grip, middle.Y - 6 * unit);
                _referenceOverlay.Children.Add(grip);
            }
        }
        for (int index = 0; index < _corners.Count; index++)
        {
            var corner = _corners[index];
            var dot = new Ellipse { Width = 14 * unit, Height = 14 * unit, Fill = Brushes.DodgerBlue, Stroke = Brushes.White, StrokeThickness = 2 * unit };
            Canvas.SetLeft(dot, corner.X - 7 * unit);
            Canvas.SetTop(dot, corner.Y - 7 * unit);
            var number = new TextBlock { Text = $"{index + 1}", FontSize = 16 * unit, FontWeight = FontWeights.Bold, Foreground = Brushes.DodgerBlue, Background = Brushes.White };
            Canvas.SetLeft(number, corner.X + 9 * unit);
            Canvas.SetTop(number, corner.Y + 9 * unit);
            _referenceOverlay.Children.Add(dot);
            _referenceOverlay.Children.Add(number);
        }
    }
}
