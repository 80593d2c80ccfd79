using System.Windows;
using System.Windows.Input;

namespace ShadowBoardDesigner.Services;

internal sealed class PastePointerPosition
{
    private readonly FrameworkElement _surface;
    private Point? _last;

    internal PastePointerPosition(FrameworkElement surface)
    {
        _surface = surface;
        // handledEventsToo is true, so moves and clicks still count after child elements handle
        // them.
        surface.AddHandler(Mouse.PreviewMouseMoveEvent,
            new MouseEventHandler((_, args) => Remember(args.GetPosition(surface))), true);
        surface.AddHandler(Mouse.PreviewMouseDownEvent,
            new MouseButtonEventHandler((_, args) => Remember(args.GetPosition(surface))), true);
    }

    internal Point Get()
    {
        // Reads the pointer again in case no move event arrived since the last one.
        if (_surface.IsMouseOver)
            Remember(Mouse.GetPosition(_surface));
        // Falls back to the surface centre until the pointer has been seen inside it.
        return _last ?? new Point(_surface.ActualWidth / 2, _surface.ActualHeight / 2);
    }

    private void Remember(Point position)
    {
        if (!double.IsFinite(position.X) || !double.IsFinite(position.Y))
            return;
        // Only positions inside the surface bounds are kept, so a stale off-surface point never
        // replaces a good one.
        if (new Rect(0, 0, _surface.ActualWidth, _surface.ActualHeight).Contains(position))
            _last = position;
    }
}
