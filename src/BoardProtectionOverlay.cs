using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

/// <summary>
/// Overlay that draws dashed clearance frames around board objects; frame membership is kept per
/// board, so switching boards and back restores that board's frames.
/// </summary>
public sealed class BoardProtectionOverlay : FrameworkElement
{
    public static readonly DependencyProperty ViewportProperty =
        DependencyProperty.Register(nameof(Viewport), typeof(BoardViewport), typeof(BoardProtectionOverlay), new((d, e) =>
        {
            var control = (BoardProtectionOverlay)d;
            if (e.OldValue is BoardViewport oldViewport) oldViewport.ViewChanged -= control.ViewChanged;
            if (e.NewValue is BoardViewport viewport) viewport.ViewChanged += control.ViewChanged;
            control.ViewChanged(null, EventArgs.Empty);
        }));

    private sealed class FrameSettings
    {
        internal double OffsetMm;
        internal double CachedOffset;
        internal double CachedScale;
        internal Geometry[]? Sources;
        internal Geometry? Outline;
    }

    /// <summary>
    /// Weak tables let boards and objects that are no longer referenced be collected together with
    /// their frame sets and settings, without explicit cleanup.
    /// </summary>
    private readonly ConditionalWeakTable<BoardViewModel, HashSet<ObjectViewModel>> _frames = [];
    private readonly ConditionalWeakTable<ObjectViewModel, FrameSettings> _settings = [];
    private BoardViewModel? _board;
    private ObjectViewModel? _selected;
    private bool _drawing;

    internal event Action? DrawingChanged;

    internal bool IsDrawing
    {
        get => _drawing;
        set
        {
            if (_drawing == value) return;
            _drawing = value;
            Cursor = value ? Cursors.Cross : Cursors.Arrow;
            InvalidateVisual();
            DrawingChanged?.Invoke();
        }
    }

    public BoardViewport? Viewport { get => (BoardViewport?)GetValue(ViewportProperty); set => SetValue(ViewportProperty, value); }

    private HashSet<ObjectViewModel>? Frames => _board is null ? null : _frames.GetOrCreateValue(_board);

    private void ViewChanged(object? sender, EventArgs e)
    {
        // Viewport events also fire for zoom and pan; handlers are moved only when the fitted
        // board instance actually changes.
        if (!ReferenceEquals(_board, Viewport?.FitKey))
        {
            if (_board is not null)
            {
                _board.Objekte.CollectionChanged -= ObjectsChanged;
                // Unhook from the old board's framed objects so they stop invalidating this
                // overlay after the switch.
                foreach (var item in Frames!) item.PropertyChanged -= ObjectChanged;
            }
            _board = Viewport?.FitKey as BoardViewModel;
            _selected = null;
            if (_board is not null)
            {
                _board.Objekte.CollectionChanged += ObjectsChanged;
                foreach (var item in Frames!) item.PropertyChanged += ObjectChanged;
            }
        }
        InvalidateVisual();
    }

    private void ObjectChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

    private void ObjectsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (Frames is not { } frames || _board is null) return;
        // A single-item Replace with a framed object carries the frame and its clearance over to
        // the new object; finger recesses never get frames.
        if (e.Action == NotifyCollectionChangedAction.Replace && e.OldItems is { Count: 1 } && e.NewItems is { Count: 1 } && e.OldItems[0] is ObjectViewModel oldItem && frames.Contains(oldItem) && e.NewItems[0] is ObjectViewModel newItem && !newItem.IsFingerRecess && frames.Add(newItem))
        {
            newItem.PropertyChanged += ObjectChanged;
            newItem.HasProtectionFrame = true;
            _settings.GetOrCreateValue(newItem).OffsetMm = _settings.GetOrCreateValue(oldItem).OffsetMm;
        }
        // ToArray is needed because the loop removes from the set it enumerates; any framed object
        // no longer on the board loses its frame.
        foreach (var item in frames.Where(item => !_board.Objekte.Contains(item)).ToArray())
        {
            item.PropertyChanged -= ObjectChanged;
            item.HasProtectionFrame = false;
            frames.Remove(item);
            if (_selected == item) _selected = null;
        }
        _board.UpdateDepthLabels();
        InvalidateVisual();
    }

    private Geometry ScreenOutline(ObjectViewModel item)
    {
        var viewport = Viewport!;
        var settings = _settings.GetOrCreateValue(item);
        var outerOutlines = item.PolygonOutlines.Where(polygon => !polygon.IsInterior).Select(polygon => polygon.Outline).ToArray();
        // The expanded outline is rebuilt only when the outer polygons, the clearance or the
        // millimetre scale change; zoom and pan are applied afterwards as a transform, so they
        // never force a rebuild.
        if (settings.Outline is null || settings.Sources is null || !outerOutlines.SequenceEqual(settings.Sources) ||
            settings.CachedOffset != settings.OffsetMm || settings.CachedScale != viewport.MillimeterScale)
        {
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (var geometry in outerOutlines) group.Children.Add(geometry);
            // The clearance is converted to board units, e.g. 5 mm at a scale of 4 units/mm
            // expands by 20 units; zero clearance draws the bare outline.
            settings.Outline = settings.OffsetMm > 0
                ? BoardClearanceCheck.Expand(group, settings.OffsetMm * viewport.MillimeterScale, viewport.MillimeterScale)
                : group;
            // Frozen so the cached geometry can be reused across renders and transforms.
            settings.Outline.Freeze();
            settings.Sources = outerOutlines;
            settings.CachedOffset = settings.OffsetMm;
            settings.CachedScale = viewport.MillimeterScale;
        }
        var origin = viewport.BoardPointToScreen(new());
        // Order matters: object position in board units first, then zoom, then the screen offset
        // of the board origin.
        var transform = Matrix.Identity;
        transform.Translate(item.DisplayX, item.DisplayY);
        transform.Scale(viewport.Zoom, viewport.Zoom);
        transform.Translate(origin.X, origin.Y);
        return BoardRecessProfile.Transform(settings.Outline, transform);
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        if (Viewport is null || Frames is not { } frames) return;
        // Pen width tracks scale and zoom so the frame line stays 0.3 mm wide on the board.
        var pen = new Pen(Brushes.Lime, 0.3 * Viewport.MillimeterScale * Viewport.Zoom)
        {
            DashStyle = new([6, 4], 0), LineJoin = PenLineJoin.Round
        };
        // Clip so frames around objects partly outside the visible area do not draw past the
        // control.
        drawing.PushClip(new RectangleGeometry(new(RenderSize)));
        foreach (var item in frames)
        {
            if (item.IsFingerRecess) continue;
            var geometry = ScreenOutline(item);
            drawing.DrawGeometry(null, pen, geometry);
        }
        drawing.Pop();
    }

    private ObjectViewModel? Find(Point point, bool existingOnly)
    {
        if (Viewport?.IsMeasuring == true || _board is null) return null;
        // A 12 px stroke gives a tolerance of about 6 px on either side of the frame line,
        // matching the 6 px bounds inflation below.
        var stroke = new Pen(Brushes.Black, 12);
        // Reversed so the topmost object wins when outlines overlap.
        foreach (var item in _board.Objekte.Reverse())
        {
            if (item.IsFingerRecess || existingOnly && Frames?.Contains(item) != true) continue;
            var geometry = ScreenOutline(item);
            var bounds = geometry.Bounds;
            bounds.Inflate(6, 6);
            // Outside drawing mode only the frame line of an existing frame is hit, so clicks
            // inside frames fall through to controls below; in drawing mode the filled outline
            // also counts.
            if (bounds.Contains(point) && ((!existingOnly && geometry.FillContains(point)) || geometry.StrokeContains(stroke, point))) return item;
        }
        return null;
    }

    /// <summary>
    /// Returning null makes the overlay transparent to mouse input wherever no frame or candidate
    /// object lies under the pointer.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters parameters) =>
        Find(parameters.HitPoint, !IsDrawing) is null ? null : new PointHitTestResult(this, parameters.HitPoint);

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (Frames is not { } frames) return;
        var item = Find(e.GetPosition(this), !IsDrawing);
        if (item is null) return;
        if (frames.Add(item)) item.PropertyChanged += ObjectChanged;
        item.HasProtectionFrame = true;
        _board?.UpdateDepthLabels();
        _selected = item;
        // Made focusable here so Delete and Escape reach OnKeyDown once a frame is selected.
        Focusable = true;
        Focus();
        e.Handled = true;
        InvalidateVisual();
        // The first click of the double click has already added and selected the frame, so the
        // dialog edits an existing frame.
        if (e.ClickCount == 2) EditOffset(item);
    }

    private void EditOffset(ObjectViewModel item)
    {
        var settings = _settings.GetOrCreateValue(item);
        var input = new TextBox { Text = settings.OffsetMm.ToString("0.###"), Margin = new(0, 4, 0, 8) };
        NumericInputCalculations.SetEnabled(input, true);
        var error = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Margin = new(12) };
        panel.Children.Add(new Label { Content = "Konturzugabe je Seite (mm)", Target = input });
        panel.Children.Add(input);
        panel.Children.Add(new TextBlock { Text = "5 mm = umlaufend 5 mm Abstand zur Objektkontur.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(error);
        var ok = new Button { Content = "Übernehmen", IsDefault = true, Margin = new(0, 10, 0, 0) };
        panel.Children.Add(ok);
        var dialog = new Window { Owner = Window.GetWindow(this), Title = "Schutzrahmen-Eigenschaften", Width = 330, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Content = panel };
        ok.Click += (_, _) =>
        {
            // Accepts 0 to 1000 mm; NaN and infinity are rejected even though TryParse can produce
            // them.
            if (!double.TryParse(input.Text, out var offset) || !double.IsFinite(offset) || offset is < 0 or > 1_000)
            {
                error.Text = "Gib einen Konturabstand von 0 bis 1000 mm ein.";
                return;
            }
            settings.OffsetMm = offset;
            // Clearing the cached outline forces a rebuild on the next render.
            settings.Outline = null;
            InvalidateVisual();
            dialog.DialogResult = true;
        };
        dialog.PreviewKeyDown += (_, args) => { if (args.Key == Key.Escape) dialog.Close(); };
        dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        dialog.ShowDialog();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Delete && _selected is { } item && Frames?.Remove(item) == true)
        {
            item.PropertyChanged -= ObjectChanged;
            item.HasProtectionFrame = false;
            _board?.UpdateDepthLabels();
            _selected = null;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            IsDrawing = false;
            e.Handled = true;
        }
        InvalidateVisual();
    }
}
