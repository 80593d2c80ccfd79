using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

/// <summary>Outlines the objects that are still involved in the current placement conflict.</summary>
public sealed class BoardClearanceOverlay : FrameworkElement
{
    private bool _refreshPending;
    private BoardViewModel? _board;
    private double _scale;
    private readonly BoardClearanceCheck _check = new();
    private readonly DispatcherTimer _placementTimer = new(DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(150) };
    private readonly HashSet<ObjectViewModel> _observedObjects = [];
    private Geometry[] _warning = [];
    private bool _fullCheckRequired = true;
    private readonly HashSet<ObjectViewModel> _changedObjects = [];
    private readonly HashSet<(ObjectViewModel A, ObjectViewModel B)> _conflictPairs = [];
    private readonly HashSet<ObjectViewModel> _boardConflicts = [];

    public BoardClearanceOverlay()
    {
        _placementTimer.Tick += (_, _) =>
        {
            _placementTimer.Stop();
            // The timer can fire after the overlay was hidden or the refresh was already handled,
            // so a tick alone is not enough to recompute.
            if (!IsVisible || !_refreshPending) return;
            _refreshPending = false;
            // The result is only drawn while the viewport still shows this board; a tick that
            // arrives after a board switch is dropped.
            if (_board is { } board && ReferenceEquals(board, Viewport?.FitKey))
            {
                // Geometry and rendering failures are logged and the previous outlines stay, so a
                // bad shape cannot break the designer.
                try { DrawPlacement(board); }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or COMException)
                { Trace.TraceWarning("Konfliktrahmenanzeige: {0}", ex.Message); }
            }
        };
        // Binds to the viewport's board once the element is loaded, because the timer only starts
        // while it is loaded and visible.
        Loaded += (_, _) => ViewChanged();
        Unloaded += (_, _) => ObserveBoard(null);
        IsVisibleChanged += (_, _) =>
        { if (!IsVisible) _placementTimer.Stop(); else if (_refreshPending) RequestRefresh(); };
    }

    internal BoardViewport? Viewport { get; set; }
    public static readonly DependencyProperty IsMonitoringEnabledProperty =
        DependencyProperty.Register(nameof(IsMonitoringEnabled), typeof(bool), typeof(BoardClearanceOverlay),
                new PropertyMetadata(true, (target, _) => ((BoardClearanceOverlay)target).RequestRefresh()));
    /// <summary>Whether the overlap indicators are computed and drawn.</summary>
    public bool IsMonitoringEnabled { get => (bool)GetValue(IsMonitoringEnabledProperty); set => SetValue(IsMonitoringEnabledProperty, value); }
    /// <summary>Marks the given objects as changed and schedules the clearance check.</summary>
    internal void ShowPlacement(BoardViewModel board, IEnumerable<ObjectViewModel> objects,
        bool transient = false)
    {
        ObserveBoard(board);
        _changedObjects.UnionWith(objects);
        RequestRefresh();
    }

    private void DrawPlacement(BoardViewModel board)
    {
        _scale = board.VorschauSkalierung;
        if (!IsMonitoringEnabled)
        { _warning = []; InvalidateVisual(); return; }
        // An incremental check re-tests only the moved objects; conflicts between two unmoved
        // objects keep their stored result.
        if (_fullCheckRequired || _changedObjects.Count > 0)
        {
            // Objects removed from the board since they were marked are dropped so they are never
            // checked or outlined.
            var changed = _changedObjects.Where(board.Objekte.Contains).ToHashSet();
            // A null object set asks the check to test the whole board.
            var near = _check.Check(board, _fullCheckRequired ? null : changed);
            if (_fullCheckRequired) { _conflictPairs.Clear(); _boardConflicts.Clear(); }
            else
            {
                // Every pair touching a changed object is replaced by the new result, including
                // pairs whose partner did not move.
                _conflictPairs.RemoveWhere(pair => changed.Contains(pair.A) || changed.Contains(pair.B));
                _boardConflicts.ExceptWith(changed);
            }
            _conflictPairs.UnionWith(near.ObjectPairs);
            _boardConflicts.UnionWith(near.BoardObjects);
            _fullCheckRequired = false;
            _changedObjects.Clear();
        }
        // An object in several pairs, or in a pair and at the edge, is outlined only once.
        var highlighted = _conflictPairs.SelectMany(pair => new[] { pair.A, pair.B })
            .Concat(_boardConflicts).Distinct();
        _warning = highlighted
            .Select(item => BoardRecessProfile.Transform(item.EffectiveDisplayGeometry,
                new Matrix(1, 0, 0, 1, item.DisplayX, item.DisplayY)))
            .ToArray();
        InvalidateVisual();
    }

    internal void Clear() { ObserveBoard(Viewport?.FitKey as BoardViewModel); RequestRefresh(); }
    internal void ViewChanged()
    {
        ObserveBoard(Viewport?.FitKey as BoardViewModel);
        // Only a change of preview scale needs a new check; pan and zoom just redraw the stored
        // outlines.
        if (_board is not null && _scale != _board.VorschauSkalierung) RequestRefresh();
        InvalidateVisual();
    }

    private void ObserveBoard(BoardViewModel? board)
    {
        // Calling again with the same board keeps the subscriptions and the cached conflicts.
        if (ReferenceEquals(_board, board)) return;
        _placementTimer.Stop();
        if (_board is not null)
        {
            _board.Objekte.CollectionChanged -= ObjectsChanged;
            _board.PropertyChanged -= BoardChanged;
        }
        // Object handlers are removed before the board is swapped so that objects of the old board
        // stop scheduling refreshes.
        foreach (var obsolete in _observedObjects) obsolete.PropertyChanged -= ObjectChanged;
        _observedObjects.Clear();
        _board = board;
        _fullCheckRequired = true;
        _changedObjects.Clear();
        _conflictPairs.Clear();
        _boardConflicts.Clear();
        _warning = [];
        // Cached check state belongs to one board and is reset with the pairs, so no result
        // crosses over to another board.
        _check.Clear();
        if (board is not null)
        {
            board.Objekte.CollectionChanged += ObjectsChanged;
            board.PropertyChanged += BoardChanged;
            ObserveObjects();
            RequestRefresh();
        }
        InvalidateVisual();
    }

    private void ObserveObjects()
    {
        var current = _board?.Objekte.ToHashSet() ?? [];
        foreach (var obsolete in _observedObjects.Except(current).ToArray())
        { obsolete.PropertyChanged -= ObjectChanged; _observedObjects.Remove(obsolete); }
        foreach (var added in current.Except(_observedObjects))
        { added.PropertyChanged += ObjectChanged; _observedObjects.Add(added); }
    }
    private void ObjectsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Adding, removing or reordering objects makes the stored pairs incomplete, so the next
        // check covers the whole board.
        ObserveObjects(); _fullCheckRequired = true; RequestRefresh();
    }
    private void ObjectChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property may have changed and is treated like
        // a geometry change.
        if (e.PropertyName is null or "" or nameof(ObjectViewModel.AutomaticRecessDepth) or nameof(ObjectViewModel.EffectiveDisplayGeometry)
            or nameof(ObjectViewModel.IgnoreObjectConflicts) or nameof(ObjectViewModel.Polygone)
            or nameof(ObjectViewModel.Rotation) or nameof(ObjectViewModel.X) or nameof(ObjectViewModel.Y))
        {
            if (sender is ObjectViewModel changed)
            {
                // A finger recess triggers a full check rather than an incremental one.
                if (changed.IsFingerRecess) _fullCheckRequired = true;
                else _changedObjects.Add(changed);
            }
            RequestRefresh();
        }
    }
    private void BoardChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The board outline and the preview scale affect every edge distance, so these changes
        // force a full check.
        if (e.PropertyName is null or "" or nameof(BoardViewModel.BoardContours) or nameof(BoardViewModel.Breite)
            or nameof(BoardViewModel.Corners) or nameof(BoardViewModel.Laenge)
            or nameof(BoardViewModel.VorschauSkalierung))
        { _fullCheckRequired = true; RequestRefresh(); }
    }
    private void RequestRefresh()
    {
        _refreshPending = true;
        // With nothing to check, outlines are cleared now and a full check is required once there
        // is something again.
        if (!IsMonitoringEnabled || _board is null || _board.Objekte.Count == 0)
        { _fullCheckRequired = true; _placementTimer.Stop(); _warning = []; InvalidateVisual(); return; }
        // A running timer is not restarted, so rapid moves are merged into one check 150 ms after
        // the first request.
        if (_board is not null && IsLoaded && IsVisible && !_placementTimer.IsEnabled) _placementTimer.Start();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        if (Viewport is not { } viewport || _board is null || _scale <= 0 || _warning.Length == 0) return;
        var origin = viewport.BoardPointToScreen(default);
        // The size on screen of one preview unit; outlines are stored in preview units and are
        // scaled back by this value.
        var unit = viewport.BoardPointToScreen(new Point(1 / _scale, 1 / _scale)) - origin;
        void Draw(Geometry[] geometries, Brush brush, double thickness)
        {
            if (geometries.Length == 0) return;
            // The pen width is divided by the scale, so the stroke stays 2 device units wide at
            // any zoom.
            var pen = new Pen(brush, thickness / unit.X) { LineJoin = PenLineJoin.Round };
            foreach (var geometry in geometries) drawing.DrawGeometry(null, pen, geometry);
        }
        if (unit.X <= 0 || unit.Y <= 0) return;
        var border = (viewport.Child as System.Windows.Controls.Border)?.BorderThickness ?? default;
        // Offsets by the viewport's border, scaled, so the outlines line up with the board inside
        // the border.
        drawing.PushTransform(new MatrixTransform(unit.X, 0, 0, unit.Y,
            origin.X + border.Left * unit.X, origin.Y + border.Top * unit.Y));
        Draw(_warning, Brushes.Red, 2);
        drawing.Pop();
    }
}
