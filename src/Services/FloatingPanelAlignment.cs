using System.Windows;
using System.Windows.Controls;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Snaps a dragged panel to edges, centres or 6-unit gaps beside other visible panels on the same
/// canvas, then keeps it inside the canvas.
/// </summary>
internal static class FloatingPanelAlignment
{
    internal static Point Snap(Canvas canvas, FrameworkElement field, Point position)
    {
        Size size = Size(field);
        double x = position.X;
        double y = position.Y;
        // Only candidates strictly closer than 8 units win; each later match must beat the best so
        // far, so the nearest edge over all panels is taken per axis.
        double bestX = 8;
        double bestY = 8;
        foreach (FrameworkElement other in canvas.Children.OfType<FrameworkElement>())
        {
            if (ReferenceEquals(field, other) || other.Visibility != Visibility.Visible)
            {
                continue;
            }

            double left = Canvas.GetLeft(other);
            double top = Canvas.GetTop(other);
            // Children never placed with Canvas.SetLeft or SetTop report NaN and are skipped.
            if (!double.IsFinite(left) || !double.IsFinite(top))
            {
                continue;
            }

            Size otherSize = Size(other);
            // Candidates: left edges aligned, right edges aligned, centred, placed 6 to the right,
            // placed 6 to the left.
            foreach (double candidateX in new[] { left, left + otherSize.Width - size.Width, left + (otherSize.Width - size.Width) / 2, left + otherSize.Width + 6, left - 6 - size.Width })
            {
                if (Math.Abs(candidateX - position.X) < bestX)
                {
                    bestX = Math.Abs(candidateX - position.X);
                    x = candidateX;
                }
            }

            foreach (double candidateY in new[] { top, top + otherSize.Height - size.Height, top + (otherSize.Height - size.Height) / 2, top + otherSize.Height + 6, top - 6 - size.Height })
            {
                if (Math.Abs(candidateY - position.Y) < bestY)
                {
                    bestY = Math.Abs(candidateY - position.Y);
                    y = candidateY;
                }
            }
        }

        // Max(0, ...) keeps the upper bound valid when the panel is wider or taller than the
        // canvas, pinning it to 0.
        return new Point(Math.Clamp(x, 0, Math.Max(0, canvas.ActualWidth - size.Width)), Math.Clamp(y, 0, Math.Max(0, canvas.ActualHeight - size.Height)));
    }

    /// <summary>
    /// Before the first layout pass RenderSize is zero, so the measured DesiredSize is used
    /// instead.
    /// </summary>
    private static Size Size(FrameworkElement field) => field.RenderSize.Width > 0 && field.RenderSize.Height > 0 ? field.RenderSize : field.DesiredSize;
}
