using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

public static class ActiveToolColors
{
    private static Brush Frozen(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        // A frozen brush is immutable and can be shared across threads and by every static use
        // without copying.
        brush.Freeze();
        return brush;
    }

    public static Brush Fill { get; } = Frozen(184, 143, 214);
    public static Brush Border { get; } = Frozen(0, 153, 255);
}
