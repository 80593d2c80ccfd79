using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    /// <summary>
    /// A press on a board object selects it and prepares a drag; the drag itself starts in
    /// ObjectMove once the pointer has left the system drag distance. A press on an object that is
    /// already selected is remembered, so a release without moving toggles it (ObjectUp).
    /// </summary>
    private void ObjectDown(object sender, MouseButtonEventArgs e)
    {
        if (e.Handled || sender is not FrameworkElement element || element.DataContext is not ObjectViewModel item
            || DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board
            || !board.Objekte.Contains(item) || IsObjectResizing || _rotationDrag is not null
            || _layoutBeforeDrag is not null || _boardSelection is not null
            || BoardSurface.IsMeasuring || _geometryTool is not null || _recessBoard is not null || _labelBoard is not null)
            return;
        ClearLayoutDepth();
        _selectedObjectClick = item.IsSelected ? e.GetPosition(BoardSurface) : null;
        if (!item.IsSelected) model.SelectedBoardObject = item; else model.ActivateSelectedBoardObject(item);
        // Focus goes to the board so the arrow keys and shortcuts act on the new selection.
        BoardSurface.Focusable = true; BoardSurface.Focus();
        // A double click opens the object's properties instead of starting a drag.
        if (e.ClickCount == 2) { EditProperties(item); e.Handled = true; return; }
        if (!CanMoveSelectedObjects(model)) { e.Handled = true; return; }
        // Capture is taken before any drag state is kept; without it the release could be missed.
        if (!element.CaptureMouse()) return;
        _drag = item;
        _dragCanvas = FindAncestor<Canvas>(element);
        _startMouse = e.GetPosition((IInputElement?)_dragCanvas ?? BoardSurface);
        _dragStartInViewport = e.GetPosition(BoardSurface);
        _dragStarted = false;
        _dragAxisLock = null;
        e.Handled = true;
    }

    /// <summary>
    /// Moves the pressed object's placement groups with the pointer. The travel is limited by the
    /// board, an alignment guide and, while arrangement frames count, by the other objects' frames.
    /// Holding the orthogonal modifier locks the drag to the axis it first moved along.
    /// </summary>
    private void ObjectMove(object sender, MouseEventArgs e)
    {
        // A drag from the rotation grip (RotationDown) turns its groups about their common centre.
        if (_rotationDrag is { } rotation && e.LeftButton == MouseButtonState.Pressed)
        {
            if (rotation.Pointer.TryTurn((e.GetPosition(rotation.Canvas) - rotation.Center) * BoardSurface.Zoom, out var turn))
                foreach (var (member, origin, angle, _) in RotatedPlacements(rotation.Items, rotation.Center, turn))
                { member.X = origin.X; member.Y = origin.Y; member.Rotation = angle; }
            e.Handled = true;
            return;
        }
        if (_drag is not { } item || e.LeftButton != MouseButtonState.Pressed || sender is not UIElement element
            || !element.IsMouseCaptured || DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board)
            return;
        var pointer = e.GetPosition(BoardSurface);
        var screenTravel = pointer - _dragStartInViewport;
        if (!_dragStarted)
        {
            if (Math.Abs(screenTravel.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(screenTravel.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            // A real drag is no selection click any more, so the release does not toggle.
            _selectedObjectClick = null;
            _dragStarted = true;
            _layoutBeforeDrag = model.CaptureLayout();
            var members = PlacementGroups(board, model.SelectedBoardObjects.Append(item), requireMember: true)
                .SelectMany(group => group).Distinct().ToArray();
            _dragGroup = members.Select(member => (member, new Point(member.X, member.Y))).ToArray();
            _dragEnteringBoard = StartsOutsideBoard(board, _dragGroup.Select(member => (member.Item1, member.Item2)));
            _dragConflictGeometry = null;
            _depthLabelDragBoard = board;
            board.BeginDepthLabelDrag();
            ClearanceOverlay.Clear();
        }
        // Screen travel is divided by the zoom and the millimetre scale of the view, which gives
        // millimetres, and then scaled into preview units, the units of X and Y.
        var desired = screenTravel / Math.Max(1e-9, BoardSurface.Zoom * BoardSurface.MillimeterScale) * board.VorschauSkalierung;
        if (OrthogonalInput.IsHeld)
        {
            // The axis is chosen once, from the travel when the lock began, so it does not flip
            // while the pointer wanders.
            _dragAxisLock ??= (OrthogonalInput.IsHorizontal(desired), desired);
            desired = _dragAxisLock.Value.Item1 ? new Vector(desired.X, 0) : new Vector(0, desired.Y);
        }
        else _dragAxisLock = null;
        var offset = StopTranslationAtConflict(board, desired);
        foreach (var (member, start) in _dragGroup)
        {
            member.X = start.X + offset.X;
            member.Y = start.Y + offset.Y;
        }
        // Once the whole group stands on the board, the ordinary conflict limits apply again.
        if (_dragEnteringBoard && !StartsOutsideBoard(board, _dragGroup.Select(member => (member.Item1, new Point(member.Item1.X, member.Item1.Y)))))
        {
            _dragEnteringBoard = false;
            _dragConflictGeometry = null;
        }
        board.UpdateDepthLabels();
        ClearanceOverlay.ShowPlacement(board, _dragGroup.Select(member => member.Item1), true);
        e.Handled = true;
    }

    private static T? FindAncestor<T>(DependencyObject element) where T : DependencyObject
    {
        for (var visual = VisualTreeHelper.GetParent(element); visual is not null; visual = VisualTreeHelper.GetParent(visual))
            if (visual is T match) return match;
        return null;
    }

    /// <summary>
    /// The corner grip resizes a drawn figure; the opposite corner stays where it is. Imported
    /// contours, touch groups, finger recesses and waves have their own handles.
    /// </summary>
    private void FigureResizeStarted(object sender, DragStartedEventArgs e)
    {
        if (sender is not Thumb { DataContext: ObjectViewModel item } thumb
            || DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board
            || !item.CanDragResize || item.TouchGroup is not null || item.IsFingerRecess || item.IsWave)
            return;
        model.SelectedBoardObject = item;
        // A grip model in the tag names its direction; the plain thumb sits at the lower right.
        var direction = thumb.Tag is ObjectViewModel.FigureResizeGrip grip ? grip.Direction : new Vector(1, 1);
        _figureResize = (board, item, Mouse.GetPosition(RecessResizePreview), direction);
        _figureResizeCandidate = null;
        ClearanceOverlay.Clear();
        e.Handled = true;
    }

    private void FigureResizeMoved(object sender, DragDeltaEventArgs e)
    {
        if (_figureResize is not var (board, item, start, direction) || DataContext is not MainWindowViewModel model)
            return;
        // The pointer travel is turned into the object's own axes, so a rotated figure grows
        // along its sides, and from preview pixels into millimetres.
        var travel = new RotateTransform(-item.Rotation).Value.Transform(Mouse.GetPosition(RecessResizePreview) - start)
            / board.VorschauSkalierung;
        var width = item.BreiteMm + direction.X * travel.X;
        var height = item.HoeheMm + direction.Y * travel.Y;
        // A circle keeps width and height equal; the larger change wins.
        if (item.CircleDiameterMm() > 0)
            width = height = Math.Abs(width - item.BreiteMm) >= Math.Abs(height - item.HoeheMm) ? width : height;
        if (Math.Abs(width - item.BreiteMm) < .01 && Math.Abs(height - item.HoeheMm) < .01)
        { _figureResizeCandidate = null; RecessResizePreview.Children.Clear(); e.Handled = true; return; }
        try
        {
            _figureResizeCandidate = MainWindowViewModel.CreateScaledBoardObject(board, item,
                Math.Clamp(width, .1, 2000), Math.Clamp(height, .1, 2000),
                [.. item.Polygone.Select(polygon => polygon.DepthMm)], direction);
            ShowResizePreview(_figureResizeCandidate);
        }
        catch (Exception caught) when (caught is ArgumentException or System.Runtime.InteropServices.COMException)
        {
            _figureResizeCandidate = null; RecessResizePreview.Children.Clear();
            model.Status = "Objekt kann auf dieses Maß nicht geändert werden: " + caught.Message;
        }
        e.Handled = true;
    }

    private void FigureResizeCompleted(object sender, DragCompletedEventArgs e)
    {
        // The state is cleared first, so a failed commit never leaves a stale resize behind.
        var resize = _figureResize;
        var candidate = _figureResizeCandidate;
        _figureResize = null; _figureResizeCandidate = null;
        RecessResizePreview.Children.Clear();
        if (!e.Canceled && resize is var (board, item, _, _) && candidate is not null
            && DataContext is MainWindowViewModel model
            && model.CommitBoardObjectReplacement(board, item, candidate, true))
            ClearanceOverlay.ShowPlacement(board, [candidate], true);
        e.Handled = true;
    }

    /// <summary>Draws the outline a resize would give, in screen coordinates over the board.</summary>
    private void ShowResizePreview(ObjectViewModel candidate)
    {
        RecessResizePreview.Children.Clear();
        if (DataContext is not MainWindowViewModel { SelectedBoard: { } board }) return;
        var scale = board.VorschauSkalierung;
        var outline = BoardRecessProfile.InBoardMm(candidate, scale);
        // Board millimetres are scaled by mm-to-screen and offset by the screen position of the
        // board origin.
        var origin = BoardSurface.BoardPointToScreen(new Point());
        var zoom = BoardSurface.MillimeterScale * BoardSurface.Zoom;
        var geometry = BoardRecessProfile.Transform(outline, new Matrix(zoom, 0, 0, zoom, origin.X, origin.Y));
        geometry.Freeze();
        RecessResizePreview.Children.Add(new System.Windows.Shapes.Path
        {
            Data = geometry,
            Fill = ActiveToolColors.Fill,
            Opacity = 0.6,
            Stroke = ActiveToolColors.Border,
            StrokeThickness = 1.5,
            IsHitTestVisible = false
        });
        RecessResizePreview.Visibility = Visibility.Visible;
    }
}
