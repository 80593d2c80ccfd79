using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace ShadowBoardDesigner;

/// <summary>
/// A free command field on the board mirrors the button it was dragged from: it is shown only
/// while that button is visible in its own right and usable only while the button is enabled.
/// </summary>
internal static class FloatingCommandVisibility
{
    internal static void Update(Border frame, ButtonBase source)
    {
        // The button's own Visibility is read, not IsVisible: a button in a closed folder is
        // hidden by its folder, yet its free field stays on the board.
        frame.Visibility = source.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
        frame.IsEnabled = source.IsEnabled;
        frame.Opacity = source.IsEnabled ? 1 : 0.55;
    }

    /// <summary>
    /// Calls refresh after each layout pass of the window in which button states may have
    /// changed; several passes in a row are folded into one call at background priority.
    /// </summary>
    internal static void Track(Window window, Action refresh)
    {
        bool queued = false;
        void Queue(object? sender, EventArgs e)
        {
            if (queued) return;
            queued = true;
            window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                queued = false;
                refresh();
            }));
        }
        window.LayoutUpdated += Queue;
        window.Loaded += (_, _) => refresh();
        window.Closed += (_, _) => window.LayoutUpdated -= Queue;
    }
}
