using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    private bool _bindingToolRefreshQueued;

    /// <summary>
    /// Lets sidebar buttons be dropped on the board as free command fields and keeps the placed
    /// fields in step with their buttons and with the size of the board area.
    /// </summary>
    private void InitializeFloatingCommands()
    {
        FloatingCommandVisibility.Track(this, RefreshFloatingCommandVisibility);
        BoardSurface.AllowDrop = true;
        BoardSurface.PreviewDragOver += (_, e) =>
        {
            if (_personalToolbarDragging?.TryReadAction(e.Data, out var id) != true || !_personalActions.ContainsKey(id)) return;
            e.Handled = true;
            e.Effects = e.AllowedEffects.HasFlag(DragDropEffects.Copy) ? DragDropEffects.Copy : DragDropEffects.Move;
        };
        BoardSurface.PreviewDrop += async (_, e) =>
        {
            if (_personalToolbarDragging?.TryReadAction(e.Data, out var id) != true || !_personalActions.ContainsKey(id)) return;
            e.Handled = true;
            e.Effects = e.AllowedEffects.HasFlag(DragDropEffects.Copy) ? DragDropEffects.Copy : DragDropEffects.Move;
            PlaceFloatingCommand(id, e.GetPosition(FloatingBoardCommands));
            await SaveFloatingCommands();
        };
        FloatingBoardCommands.SizeChanged += (_, _) =>
        {
            // Stored positions are fractions of the board area, so each field is placed again
            // from them; the fractions themselves stay unchanged.
            foreach (var (frame, state) in _floatingCommands.Values)
                PositionFloatingFrame(frame, new Point(state.X * FloatingBoardCommands.ActualWidth, state.Y * FloatingBoardCommands.ActualHeight));
            if (_floatingPositionGrid is not null)
            {
                _floatingPositionGrid.Width = FloatingBoardCommands.ActualWidth;
                _floatingPositionGrid.Height = FloatingBoardCommands.ActualHeight;
            }
        };
    }

    /// <summary>
    /// Loads the free command fields of the current contact. Loads run one after another, so a
    /// second load never clears the board while an earlier one is still placing fields.
    /// </summary>
    private async Task LoadFloatingCommands()
    {
        if (_floatingLoadTask is { IsCompleted: false } pending) await pending;
        _floatingLoadTask = LoadFloatingCommandsCore();
        await _floatingLoadTask;
    }

    /// <summary>Saves the free command fields, so a personal layout export holds their places.</summary>
    internal Task<bool> CaptureFloatingLayout() => SaveFloatingCommands();

    /// <summary>
    /// Loads the free command fields again after a personal layout was imported or reset; the
    /// profile is forgotten first, so the same profile is read anew.
    /// </summary>
    internal async Task ReloadFloatingLayout()
    {
        if (_floatingLoadTask is { IsCompleted: false } pending) await pending;
        _floatingProfile = null;
        await LoadFloatingCommands();
    }

    /// <summary>
    /// While a field is dragged and the command grid option is on, the board area shows the
    /// 10-pixel grid the fields snap to.
    /// </summary>
    private void ShowFloatingPositionGrid(bool show)
    {
        if (!show || ShowFloatingCommandGrid.IsChecked != true)
        {
            if (_floatingPositionGrid is not null) FloatingBoardCommands.Children.Remove(_floatingPositionGrid);
            _floatingPositionGrid = null;
            return;
        }
        if (_floatingPositionGrid is not null) return;
        var step = FloatingCommandGridStep;
        var lines = new GeometryGroup();
        lines.Children.Add(new LineGeometry(new Point(0, 0), new Point(step, 0)));
        lines.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, step)));
        var tile = new DrawingBrush(new GeometryDrawing(null, new Pen(Brushes.SlateGray, 0.5), lines))
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, step, step),
            ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, step, step),
            ViewboxUnits = BrushMappingMode.Absolute
        };
        _floatingPositionGrid = new Rectangle
        {
            Width = FloatingBoardCommands.ActualWidth,
            Height = FloatingBoardCommands.ActualHeight,
            Fill = tile,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(_floatingPositionGrid, 0);
        Canvas.SetTop(_floatingPositionGrid, 0);
        // Inserted first, so the grid lies below every command field.
        FloatingBoardCommands.Children.Insert(0, _floatingPositionGrid);
    }

    /// <summary>
    /// Button clicks and key releases may start or end a tool; the check runs once after the
    /// pending input has been handled, however many events asked for it.
    /// </summary>
    private void QueueBindingToolRefresh()
    {
        if (_bindingToolRefreshQueued) return;
        _bindingToolRefreshQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            _bindingToolRefreshQueued = false;
            RefreshBindingToolState();
        }));
    }
}
