using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

#pragma warning disable CA1416

namespace ShadowBoardDesigner;

/// <summary>
/// Provides the application's single main window.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Identifies the <see cref="IsGuideToolActive"/> dependency property.</summary>
    public static readonly DependencyProperty IsGuideToolActiveProperty =
        DependencyProperty.Register(nameof(IsGuideToolActive), typeof(bool), typeof(MainWindow),
            new PropertyMetadata(false));

    /// <summary>Identifies the <see cref="RecessDrawingActive"/> dependency property.</summary>
    public static readonly DependencyProperty RecessDrawingActiveProperty =
        DependencyProperty.Register(nameof(RecessDrawingActive), typeof(bool), typeof(MainWindow),
            new PropertyMetadata(false, (owner, _) => ((MainWindow)owner).RefreshDepthLabelVisibility()));

    /// <summary>Identifies the <see cref="RecessFramesHidden"/> dependency property.</summary>
    public static readonly DependencyProperty RecessFramesHiddenProperty =
        DependencyProperty.Register(nameof(RecessFramesHidden), typeof(bool), typeof(MainWindow),
            new PropertyMetadata(false));

    /// <summary>Identifies the ArrowRotationActive dependency property.</summary>
    public static readonly DependencyProperty ArrowRotationActiveProperty =
        DependencyProperty.Register("ArrowRotationActive", typeof(bool), typeof(MainWindow),
            new PropertyMetadata(false));

    /// <summary>Identifies the <see cref="MeasureBadgeEditing"/> dependency property.</summary>
    public static readonly DependencyProperty MeasureBadgeEditingProperty =
        DependencyProperty.Register(nameof(MeasureBadgeEditing), typeof(bool), typeof(MainWindow),
            new PropertyMetadata(false));

    /// <summary>Identifies the <see cref="DepthAnnotationsVisible"/> dependency property.</summary>
    public static readonly DependencyProperty DepthAnnotationsVisibleProperty =
        DependencyProperty.Register(nameof(DepthAnnotationsVisible), typeof(bool), typeof(MainWindow),
            new PropertyMetadata(true));

    /// <summary>Identifies the <see cref="ObjectColorsVisible"/> dependency property.</summary>
    public static readonly DependencyProperty ObjectColorsVisibleProperty =
        DependencyProperty.Register(nameof(ObjectColorsVisible), typeof(bool), typeof(MainWindow),
            new PropertyMetadata(true));

    /// <summary>Gets the selectable board thicknesses.</summary>
    public static IReadOnlyList<int> BoardThicknessOptions { get; } = Array.AsReadOnly([30, 40, 50, 60]);

    private static readonly ArrangementCommand[] ArrangementCommands =
    [
        new(Arrangement.Left, "Links", "Links bündig", 2),
        new(Arrangement.Right, "Rechts", "Rechts bündig", 2),
        new(Arrangement.Top, "Oben", "Oben bündig", 2),
        new(Arrangement.Bottom, "Unten", "Unten bündig", 2),
        new(Arrangement.CenterX, "Mitte X", "Mittig in X", 2),
        new(Arrangement.CenterY, "Mitte Y", "Mittig in Y", 2),
        new(Arrangement.Center, "Mitte", "Mittig in X und Y", 2),
        new(Arrangement.DistributeX, "Abstand X", "Gleichmäßig in X verteilen", 3),
        new(Arrangement.DistributeY, "Abstand Y", "Gleichmäßig in Y verteilen", 3),
        new(Arrangement.PlaceTopLeft, "Ecke oben links", "In die linke obere Boardecke platzieren", 1),
        new(Arrangement.PlaceTopRight, "Ecke oben rechts", "In die rechte obere Boardecke platzieren", 1),
        new(Arrangement.PlaceBottomLeft, "Ecke unten links", "In die linke untere Boardecke platzieren", 1),
        new(Arrangement.PlaceBottomRight, "Ecke unten rechts", "In die rechte untere Boardecke platzieren", 1),
        new(Arrangement.BoardEdge, "Boardkante", "Objekt richten", 1),
        new(Arrangement.Rotate45, "45°", "45° drehen", 1),
    ];

    /// <summary>Schedules a refresh of the binding tool state once layout has completed.</summary>
    private void ScheduleBindingToolStateRefresh()
    {
        // Loaded priority runs the refresh after pending layout work, so it reads the tool state
        // as it stands once layout has completed.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(RefreshBindingToolState));
    }

    /// <summary>Discards an unfinished wave start point when the pointer leaves the board.</summary>
    /// <param name="sender">The event source.</param>
    /// <param name="e">The event arguments.</param>
    private void BoardSurfaceMouseLeave(object sender, MouseEventArgs e)
    {
        // While the board holds mouse capture, a drag is still running and the pointer may leave
        // the board temporarily, so the wave start point is kept.
        if (BoardSurface.IsMouseCaptured)
        {
            return;
        }
        if (_geometryTool is { Tool: GeometryTool.Wave, First: not null } session)
        {
            // The start point and its screen position are cleared together so that no half-started
            // wave remains. The with-expression keeps the board, tool and button of the session.
            _geometryTool = session with { First = null, ScreenStart = null };
            BoardGeometryPreview.Data = null;
        }
    }

    /// <summary>Updates the geometry preview for the pointer position.</summary>
    /// <param name="sender">The event source.</param>
    /// <param name="e">The event arguments.</param>
    private void BoardSelectionCanvasMouseMove(object sender, MouseEventArgs e)
    {
        UpdateGeometryPreview(e.GetPosition(BoardSelectionCanvas));
    }

    /// <summary>Clears the cut placement preview when the pointer leaves.</summary>
    /// <param name="sender">The event source.</param>
    /// <param name="e">The event arguments.</param>
    private void CutPlacementMouseLeave(object sender, MouseEventArgs e)
    {
        BoardCutPlacement.Clear();
    }

    /// <summary>Returns the rotated bounds of an object at its board position.</summary>
    /// <param name="item">The board object.</param>
    /// <returns>The positioned bounds.</returns>
    internal static Rect PlacedBounds(ObjectViewModel item)
    {
        // RotatedBounds are relative to the object, and offsetting by X and Y places them on the
        // board.
        var bounds = item.RotatedBounds;
        bounds.Offset(item.X, item.Y);
        return bounds;
    }

    /// <summary>Adds a non-interactive shape to the recess overlay.</summary>
    /// <param name="geometry">The shape geometry.</param>
    /// <param name="fill">The fill brush.</param>
    /// <param name="stroke">The stroke brush.</param>
    /// <param name="thickness">The stroke thickness.</param>
    private void AddRecessOverlayShape(Geometry geometry, Brush fill, Brush stroke, double thickness)
    {
        // The overlay shape is not hit-testable, so pointer input reaches the board elements
        // beneath it.
        var path = new System.Windows.Shapes.Path
        {
            Data = geometry,
            Fill = fill,
            Stroke = stroke,
            StrokeThickness = thickness,
            IsHitTestVisible = false,
        };
        // A z-index of 10 draws the shape above overlay children with a lower z-index.
        Panel.SetZIndex(path, 10);
        RecessOverlay.Children.Add(path);
    }

    /// <summary>Handles PropertyChanged events.</summary>
    /// <param name="sender">The event source.</param>
    /// <param name="e">The event arguments.</param>
    private void ViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to the selection or the selected board can change the group count, so other
        // property changes are ignored.
        if (e.PropertyName is nameof(MainWindowViewModel.SelectedBoardObjects)
            or nameof(MainWindowViewModel.SelectedBoard))
        {
            RefreshArrangementButtons();
        }
    }

    /// <summary>Enables the arrangement buttons according to the number of selected placement groups.</summary>
    private void RefreshArrangementButtons()
    {
        // The count is of placement groups, not of single objects. Without a view model or a
        // selected board it is 0, which disables every button that needs at least one group.
        var selectionCount = DataContext is MainWindowViewModel { SelectedBoard: { } board } viewModel
            ? PlacementGroups(board, viewModel.SelectedBoardObjects, false).Count()
            : 0;

        foreach (var button in ArrangementButtons.Children.OfType<Button>())
        {
            if (button.Tag is ArrangementCommand command)
            {
                // Only buttons tagged with an ArrangementCommand change state, and each is enabled
                // once the group count reaches that command's minimum.
                button.IsEnabled = selectionCount >= MinimumArrangementGroups(command);
            }
        }
    }

    private sealed class DragConflictGeometry
    {
        private readonly Dictionary<ObjectViewModel, (Rect Bounds, double ClearanceInset)> _positions;
        private readonly Dictionary<(Geometry Outline, Geometry Body), (Vector Displacement, double Area)> _areas = new();
        private RecessConflictExemption? _recessExemption;

        internal DragConflictGeometry(BoardViewModel board,
            (ObjectViewModel Item, Point Pointer)[] group,
            Vector displacement)
        {
            Board = board;
            Group = group;
            Scale = board.VorschauSkalierung;
            Displacement = displacement;
            Moving = group.Select(member => member.Item).ToHashSet();
            var profileMembers = group.Where(member => !member.Item.IsFingerRecess && !member.Item.IsEdgeRecess)
                .ToArray();
            // When only finger or edge recesses are dragged there is no board photo limit, and
            // BoardLimit stays null.
            BoardLimit = profileMembers.Length == 0
                ? null
                : new BoardPhotoMovementLimit(board, profileMembers, true);
            // Positions are taken once, at the drag displacement passed in, and ToDictionary
            // throws if the board lists the same object twice.
            _positions = board.Objekte.ToDictionary(item => item, item =>
            {
                var bounds = item.RotatedBounds;
                bounds.Offset(item.X, item.Y);
                // The clearance inset is the object's frame in millimetres minus 0.15, never below
                // 0, scaled to preview units. For example, a 2 mm frame at scale 3 gives (2 -
                // 0.15) * 3 = 5.55.
                var clearanceInset = Math.Max(
                    0,
                    BoardClearanceCheck.ObjectFrameMm(item) - 0.15) * Scale;
                return (bounds, clearanceInset);
            });
            Frames = new ArrangementContourCollision(
                Scale,
                item => _positions[item].Bounds,
                item => item.Rotation,
                item => _positions[item].ClearanceInset);
            // Bodies use no clearance inset, so they test the bare outlines, while Frames include
            // each object's clearance.
            Bodies = new ArrangementContourCollision(Scale, item => _positions[item].Bounds, item => item.Rotation, null);
        }

        /// <summary>
        /// The exemption is built on first use and kept for the life of this instance. It reflects
        /// finger recesses and the moving set as they were at that time.
        /// </summary>
        private RecessConflictExemption RecessExemption => _recessExemption ??=
            new RecessConflictExemption(Scale, Board.Objekte.Where(item => item.IsFingerRecess)
                .Select(item => (Bodies.GeometryOf(item), Moving.Contains(item))));

        internal BoardViewModel Board { get; }
        internal (ObjectViewModel Item, Point Pointer)[] Group { get; }
        internal double Scale { get; }
        internal Vector Displacement { get; }
        internal HashSet<ObjectViewModel> Moving { get; }
        internal ArrangementContourCollision Frames { get; }
        internal ArrangementContourCollision Bodies { get; }
        internal BoardPhotoMovementLimit? BoardLimit { get; }

        internal double Frame(ObjectViewModel item)
        {
            return _positions[item].ClearanceInset;
        }

        internal Rect Bounds(ObjectViewModel item, Vector displacement)
        {
            var bounds = _positions[item].Bounds;
            if (Moving.Contains(item))
            {
                // Stored bounds already include Displacement, so only the difference is applied.
                // For example, stored at (10,0) and queried at (12,0), a moving item shifts by
                // (2,0). Items that are not moving keep their bounds.
                bounds.Offset(displacement - Displacement);
            }
            return bounds;
        }

        internal IEnumerable<ObjectViewModel> Items => _positions.Keys;

        internal double IntersectionArea(Geometry first, Geometry second, Vector displacement, double tolerance)
        {
            var key = (first, second);
            // Each geometry pair caches only its latest displacement. A call with another
            // displacement recomputes the area and replaces the entry.
            if (_areas.TryGetValue(key, out var cached) && cached.Displacement == displacement)
            {
                return cached.Area;
            }
            var firstBounds = first.Bounds;
            firstBounds.Offset(displacement);
            var area = 0.0;
            // The bounds test skips the costly geometry combine for pairs that cannot overlap, and
            // their area stays 0.
            if (firstBounds.IntersectsWith(second.Bounds))
            {
                var contact = Geometry.Combine(
                    displacement.LengthSquared < 1e-16
                        ? first
                        : BoardRecessProfile.Transform(first, new Matrix(1, 0, 0, 1, displacement.X, displacement.Y)),
                    second, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute);
                // An empty intersection means no contact and leaves the area at 0.
                if (!contact.Bounds.IsEmpty)
                {
                    // Only the part of the contact that falls outside the finger recess exemption
                    // counts toward the area.
                    area = RecessExemption.Outside(contact, displacement)
                        .GetArea(tolerance, ToleranceType.Absolute);
                }
            }
            // Zero results are cached too, so repeated misses at the same displacement stay cheap.
            _areas[key] = (displacement, area);
            return area;
        }

    }

    private sealed partial record GeometrySession(
        BoardViewModel Board,
        GeometryTool Tool,
        Button Button,
        ObjectViewModel? Object,
        Point? First = null,
        ParametricFigureDefinition? Figure = null,
        Point? ScreenStart = null,
        WaveStretchSelection? Stretch = null,
        Point[]? SplinePoints = null,
        Point? Second = null);
}
