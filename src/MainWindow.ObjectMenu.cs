using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    /// <summary>Starts a distance measurement on the board from the object menu.</summary>
    private void StartBoardMeasurement()
    {
        PrepareExclusiveBoardTool(BoardMeasureButton);
        ProtectionOverlay.IsDrawing = false;
        UpdateProtectionButton();
        if (BoardSurface.FitKey is BoardViewModel) BoardSurface.StartMeasurement();
    }

    /// <summary>Removes the shown measurement and ends measuring or dimensioning.</summary>
    private void HideMeasurements()
    {
        BoardSurface.ClearMeasurement();
        if (DataContext is MainWindowViewModel model) model.Status = "Boardmessung ausgeblendet.";
    }

    /// <summary>
    /// Asks for an absolute angle for the selected object and turns it, with its bound group, the
    /// same way as the ±45° commands.
    /// </summary>
    private void ShowRotationDialog()
    {
        if (DataContext is not MainWindowViewModel model || model.SelectedBoardObject is not { } item) return;
        var panel = new StackPanel { Margin = new Thickness(16) };
        var angle = DialogTextBox(panel, "Drehwinkel (°)", item.Rotation);
        var error = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(error);
        var ok = new Button { Content = "Drehen", IsDefault = true, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(ok);
        var dialog = new Window
        {
            Owner = this, Title = "Objekt drehen", Width = 280, Content = panel,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
        };
        ok.Click += (_, _) =>
        {
            if (!double.TryParse(angle.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) || !double.IsFinite(value))
            { error.Text = "Gib einen Winkel in Grad ein."; return; }
            dialog.DialogResult = true;
            Rotate(item, value);
        };
        dialog.Loaded += (_, _) => { angle.Focus(); angle.SelectAll(); };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Opens the properties of a board object: finger recesses get the recess dialog, other objects
    /// their size, the depth of each contour, the label font and the conflict monitoring.
    /// </summary>
    private void EditProperties(ObjectViewModel item)
    {
        if (DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board || !board.Objekte.Contains(item)) return;
        if (item.IsFingerRecess) { EditRecessProperties(model, board, item); return; }
        var panel = new StackPanel { Margin = new Thickness(16) };
        // A wave is sized by its figure length and width, as in the wave editor.
        var width = DialogTextBox(panel, item.IsWave ? "Länge (mm)" : "Breite (mm)", item.IsWave ? item.Figure!.LengthMm : item.BreiteMm);
        var height = DialogTextBox(panel, item.IsWave ? "Breite (mm)" : "Höhe (mm)", item.IsWave ? item.Figure!.WidthMm : item.HoeheMm);
        var depths = item.Polygone.Select((polygon, index) => DialogTextBox(panel,
            polygon.IsInterior ? $"Frästiefe Innenkontur {index + 1} (mm)" : "Frästiefe (mm)", polygon.DepthMm)).ToArray();
        var labelFont = DialogTextBox(panel, "Maximale Schriftgröße Maßfeld (pt)", item.Polygone[0].LabelFontMaximumPt);
        var conflictMonitor = AddConflictMonitor(panel, item);
        var error = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(error);
        var ok = new Button { Content = "Übernehmen", IsDefault = true, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(ok);
        var dialog = new Window
        {
            Owner = this, Title = "Objekteigenschaften", Width = 320, Content = panel,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
        };
        ok.Click += (_, _) =>
        {
            try
            {
                if (!model.EditBoardObject(item, double.Parse(width.Text), double.Parse(height.Text),
                        [.. depths.Select(depth => int.Parse(depth.Text))], item.Figure?.Widening!,
                        monitorConflicts: conflictMonitor.IsChecked == true, labelFontSizePt: double.Parse(labelFont.Text)))
                    throw new ArgumentException("Die Auswahl hat sich geändert. Eigenschaften erneut öffnen.");
                dialog.DialogResult = true;
            }
            catch (Exception caught) when (caught is ArgumentException or FormatException or OverflowException
                or System.Runtime.InteropServices.COMException)
            { error.Text = caught.Message; }
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Adds the conflict-monitoring switch to a properties dialog and returns it. It starts as the
    /// object is now; the dialog passes its state on when it is confirmed.
    /// </summary>
    private static CheckBox AddConflictMonitor(Panel panel, ObjectViewModel item)
    {
        var monitor = new CheckBox
        {
            Content = "Abstandskonflikte überwachen",
            IsChecked = !item.IgnoreObjectConflicts,
            Margin = new Thickness(0, 8, 0, 4),
            ToolTip = "Ausgeschaltet blockiert und markiert dieses Objekt keine Abstandskonflikte."
        };
        panel.Children.Add(monitor);
        return monitor;
    }

    /// <summary>
    /// Finger recesses never take part in an arrangement binding (ObjectViewModel.ArrangementGroup
    /// hides it), but a binding stored before an object became a recess stays in the object.
    /// Writing null through the property clears it for the selected recesses, so releasing a
    /// binding leaves no hidden one behind.
    /// </summary>
    private void UnlockFingerArrangements()
    {
        if (DataContext is not MainWindowViewModel model) return;
        foreach (var recess in model.SelectedBoardObjects.Where(item => item.IsFingerRecess))
            recess.ArrangementGroup = null;
    }

    /// <summary>
    /// Shows the result of an automatic arrangement in the status line; it also stays readable as
    /// the tooltip of the arrangement folder after the status line has moved on.
    /// </summary>
    private void SetAutomaticArrangementStatus(string text)
    {
        if (DataContext is MainWindowViewModel model) model.Status = text;
        ObjectArrangementFolder.ToolTip = text;
    }

    /// <summary>Turns the object's ideal frame parallel to the board edges.</summary>
    private void AlignFrame(ObjectViewModel item)
    {
        if (DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board || !board.Objekte.Contains(item)) return;
        RunBoardAlignment(() => RotateSelection(model, board, [PlacementGroup(board, item)], item,
            member => member.CircleDiameterMm() > 0 ? 0 : ParallelAdjustment(member),
            "Idealrahmen parallel zum Board ausgerichtet.", true, true, 0, false, null));
    }

    /// <summary>
    /// Turns the object so the chosen straight edge runs along X (horizontal) or Y (vertical), by
    /// the smallest turn. Example: an edge at 100° aligned to X turns by −80°, aligned to Y by −10°.
    /// </summary>
    private void AlignEdge(ObjectViewModel item, (Point Start, Point End, double Angle, int Polygon, int Vertex) edge, bool alongX)
    {
        var deviation = (edge.Angle - (alongX ? 0 : 90)) % 180;
        if (deviation > 90) deviation -= 180;
        else if (deviation <= -90) deviation += 180;
        Rotate(item, item.Rotation - deviation);
    }
}
