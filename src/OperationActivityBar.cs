using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

/// <summary>
/// Status strip for long operations: while OperationActivity reports work, it shows a running
/// bar and the caption of the newest operation; otherwise it stays collapsed.
/// </summary>
internal sealed class OperationActivityBar : Border
{
    public OperationActivityBar()
    {
        Padding = new Thickness(6, 3, 6, 3);
        Margin = new Thickness(3);
        CornerRadius = new CornerRadius(4);
        Background = new SolidColorBrush(Color.FromRgb(235, 243, 250));
        var progress = new ProgressBar { IsIndeterminate = true, Width = 120, Height = 10, VerticalAlignment = VerticalAlignment.Center };
        var caption = new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        caption.SetBinding(TextBlock.TextProperty, new Binding(nameof(OperationActivity.Caption)) { Source = OperationActivity.Current });
        Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { progress, caption } };
        SetBinding(VisibilityProperty, new Binding(nameof(OperationActivity.IsBusy))
        {
            Source = OperationActivity.Current,
            Converter = new BooleanToVisibilityConverter()
        });
    }
}
