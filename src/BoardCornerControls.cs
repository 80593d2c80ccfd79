using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace ShadowBoardDesigner;

/// <summary>The complete routed-board corner editor for the board and module dialogs.</summary>
public sealed class BoardCornerControls : StackPanel
{
    public BoardCornerControls()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        Margin = new Thickness(8, 0, 0, 0);
        // The whole editor follows the data context's CanSetBoardCorners flag.
        SetBinding(IsEnabledProperty, new Binding("CanSetBoardCorners"));
        ToolTip = "Vier Boardecken: Radius oder 45°-Fase. Das Fasenmaß " +
            "ist die Schenkellänge. Importierte freie Boardkonturen behalten ihre Form.";
        Children.Add(new Label { Content = "Boardecken" });
        var corners = new ComboBox
        {
            Width = 112,
            DisplayMemberPath = nameof(KeyValuePair<bool, string>.Value),
            SelectedValuePath = nameof(KeyValuePair<bool, string>.Key),
            ItemsSource = new[]
            {
                new KeyValuePair<bool, string>(false, "◜ Radius"),
                new KeyValuePair<bool, string>(true, "◩ 45°-Fase")
            }
        };
        corners.SetBinding(Selector.SelectedValueProperty,
            new Binding(nameof(ViewModels.BoardViewModel.BoardCornerChamfer)) { Mode = BindingMode.TwoWay });
        Children.Add(corners);
        var size = new TextBox
        {
            Width = 48,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        size.SetBinding(TextBox.TextProperty, new Binding(nameof(ViewModels.BoardViewModel.BoardCornerSizeMm))
        { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus, ValidatesOnExceptions = true,
          StringFormat = "0.###" });
        // Do not let the enclosing dialog consume Enter before the explicit source update runs.
        size.PreviewKeyDown += (_, args) =>
        {
            if (args.Key != Key.Return) return;
            // The size is normally committed on focus loss; Enter commits it at once.
            size.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // The key is marked handled so the dialog's default button does not act on Enter.
            args.Handled = true;
        };
        Children.Add(size);
        Children.Add(new TextBlock { Text = " mm", VerticalAlignment = VerticalAlignment.Center });
    }
}
