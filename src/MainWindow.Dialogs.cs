using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    /// <summary>
    /// Adds a label bound to its text box, so the access key focuses the box; the box is returned
    /// so the caller can read it.
    /// </summary>
    private static TextBox PropertyField(Panel panel, string label, string value)
    {
        var box = new TextBox { Text = value, Margin = new Thickness(0, 0, 0, 5) };
        panel.Children.Add(new Label { Content = label, Target = box });
        panel.Children.Add(box);
        return box;
    }

    /// <summary>A property field for a number, written in the current culture as the dialogs parse it.</summary>
    private static TextBox DialogTextBox(Panel panel, string label, double value) =>
        PropertyField(panel, label, value.ToString("G", CultureInfo.CurrentCulture));

    /// <summary>
    /// Arranges existing groups at their current place in the given number of columns and binds
    /// them; the view model records the move as one undoable step, and the new places are shown
    /// with their clearance frames.
    /// </summary>
    private async Task ArrangeExistingGroups(MainWindowViewModel model, BoardViewModel board,
        ObjectViewModel[][] groups, int columns, double gap)
    {
        var placed = await model.ArrangeExistingLayout(groups, columns, gap, gap);
        ClearanceOverlay.ShowPlacement(board, placed, true);
    }
}
