using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

/// <summary>Stable markers for the blocking export-clearance locations.</summary>
public sealed class BoardConflictLocationsOverlay : FrameworkElement
{
    public static readonly DependencyProperty BoardProperty =
        DependencyProperty.Register(nameof(Board), typeof(BoardViewModel), typeof(BoardConflictLocationsOverlay),
            new PropertyMetadata(null, (target, args) =>
            {
                var overlay = (BoardConflictLocationsOverlay)target;
                // Moves the handler from the old board to the new one so that a replaced board no
                // longer triggers redraws.
                if (args.OldValue is BoardViewModel old)
                    old.PropertyChanged -= overlay.BoardChanged;
                if (args.NewValue is BoardViewModel board) board.PropertyChanged += overlay.BoardChanged;
                overlay.InvalidateVisual();
            }));
    public static readonly DependencyProperty ViewportProperty =
        DependencyProperty.Register(nameof(Viewport), typeof(BoardViewport), typeof(BoardConflictLocationsOverlay),
            new PropertyMetadata(null, (target, args) =>
            {
                var overlay = (BoardConflictLocationsOverlay)target;
                if (args.OldValue is BoardViewport old) old.ViewChanged -= overlay.ViewChanged;
                if (args.NewValue is BoardViewport current) current.ViewChanged += overlay.ViewChanged;
                overlay.InvalidateVisual();
            }));

    public BoardViewModel? Board { get => (BoardViewModel?)GetValue(BoardProperty); set => SetValue(BoardProperty, value); }
    public BoardViewport? Viewport { get => (BoardViewport?)GetValue(ViewportProperty); set => SetValue(ViewportProperty, value); }
    private void ViewChanged(object? sender, EventArgs args) => InvalidateVisual();
    private void BoardChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    { if (args.PropertyName is nameof(BoardViewModel.ExportConflictLocations)
        or nameof(BoardViewModel.ExportConflictsAccepted) or nameof(BoardViewModel.Farbe)) InvalidateVisual(); }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        if (Board is not { } board || Viewport is not { } viewport) return;
        // Objects with their own export-clearance flag are outlined even when the board has no
        // conflict locations.
        var objectConflicts = board.Objekte.Where(item => item.HasExportClearanceConflict).ToArray();
        if (board.ExportConflictLocations.Count == 0 && objectConflicts.Length == 0) return;
        var origin = viewport.BoardPointToScreen(default);
        // The clip keeps markers that are zoomed or panned out of view from drawing over
        // neighbouring controls.
        drawing.PushClip(new RectangleGeometry(new Rect(RenderSize)));
        drawing.PushTransform(new MatrixTransform(viewport.Zoom, 0, 0, viewport.Zoom, origin.X, origin.Y));
        // Green marks accepted conflicts and takes precedence over the red-board colour.
        var outline = board.ExportConflictsAccepted ? Brushes.Green : board.IstRot ? Brushes.DeepSkyBlue : Brushes.Red;
        foreach (var item in objectConflicts)
        {
            drawing.PushTransform(new TranslateTransform(item.DisplayX, item.DisplayY));
            // The wide white stroke under the thinner coloured one keeps the outline readable on
            // any board colour.
            drawing.DrawGeometry(null,
                new Pen(Brushes.White, 1.1 * board.VorschauSkalierung), item.EffectiveDisplayGeometry);
            drawing.DrawGeometry(null,
                new Pen(outline, 0.5 * board.VorschauSkalierung), item.EffectiveDisplayGeometry);
            drawing.Pop();
        }
        ConflictLocationDrawing.Draw(drawing, board.ExportConflictLocations, board.VorschauSkalierung, board.IstRot,
            board.ExportConflictsAccepted);
        // Pops the zoom transform and then the clip, in reverse order of the pushes.
        drawing.Pop();
        drawing.Pop();
    }
}
