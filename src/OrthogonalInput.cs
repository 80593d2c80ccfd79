using System.Windows;
using System.Windows.Input;

namespace ShadowBoardDesigner;

/// <summary>
/// Ctrl or the up-arrow key ("Strg oder ↑") locks pointer input to the horizontal or vertical line
/// through an anchor point, in the layout and in the photo window alike.
/// </summary>
internal static class OrthogonalInput
{
    public static bool IsHeld => (Keyboard.Modifiers & ModifierKeys.Control) != 0 || Keyboard.IsKeyDown(Key.Up);

    // The larger component decides; an exact diagonal counts as horizontal.
    public static bool IsHorizontal(Vector delta) => Math.Abs(delta.X) >= Math.Abs(delta.Y);

    public static Point Constrain(Point point, Point anchor, bool horizontal) =>
        horizontal ? new Point(point.X, anchor.Y) : new Point(anchor.X, point.Y);
}
