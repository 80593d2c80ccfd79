using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>Shared highlight colors for the guided workflow buttons.</summary>
public static class WorkflowReadyColors
{
    static Brush Create(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes are read-only and can be shared across threads and controls.
        brush.Freeze();
        return brush;
    }

    /// <summary>Fill of a primary workflow step that became available after the previous step.</summary>
    public static Brush Fill { get; } = Create(Color.FromRgb(57, 255, 20));
    /// <summary>Unavailable primary workflow fill.</summary>
    public static Brush Idle { get; } = Create(Color.FromRgb(238, 238, 238));
}
