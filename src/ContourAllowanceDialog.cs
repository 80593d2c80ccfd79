using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

/// <summary>
/// Asks for the contour allowance that "Konturzugabe + / −" adds to the selected objects' outer
/// contours: positive values enlarge them, negative values shrink them.
/// </summary>
internal static class ContourAllowanceDialog
{
    /// <summary>The last confirmed amount is offered again within the same session.</summary>
    private static double _lastAmount;

    /// <summary>Returns the amount in mm per side, or null when the dialog is cancelled.</summary>
    internal static double? Ask(Window owner)
    {
        var input = new TextBox { Text = _lastAmount.ToString("0.###"), Margin = new(0, 4, 0, 8) };
        NumericInputCalculations.SetEnabled(input, true);
        var error = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Margin = new(12) };
        panel.Children.Add(new Label { Content = "Konturzugabe je Seite (mm)", Target = input });
        panel.Children.Add(input);
        panel.Children.Add(new TextBlock
        {
            Text = "Positive Werte vergrößern die Außenkonturen der gewählten Objekte, negative verkleinern sie. "
                + "Innenkonturen bleiben unverändert; schmale Querschnitte bis 2,7 mm werden nicht verkleinert.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(error);
        var ok = new Button { Content = "Übernehmen", IsDefault = true, Margin = new(0, 10, 0, 0) };
        panel.Children.Add(ok);
        var dialog = new Window { Owner = owner, Title = "Konturzugabe + / −", Width = 360, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Content = panel };
        double? result = null;
        ok.Click += (_, _) =>
        {
            // NaN and infinity are rejected even though TryParse can produce them.
            if (!double.TryParse(input.Text, out var amount) || !double.IsFinite(amount))
            {
                error.Text = "Gib die Konturzugabe in mm ein, zum Beispiel 0,5 oder -0,5.";
                return;
            }
            result = _lastAmount = amount;
            dialog.DialogResult = true;
        };
        dialog.PreviewKeyDown += (_, args) => { if (args.Key == Key.Escape) dialog.Close(); };
        dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        return dialog.ShowDialog() == true ? result : null;
    }
}
