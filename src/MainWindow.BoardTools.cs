using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    /// <summary>
    /// Starts dimensioning on the shown board; a second press ends it. Each pair of snapped points
    /// becomes a dimension line (BoardViewport.DimensionMeasured); the button's caption follows
    /// BoardSurface.ViewChanged.
    /// </summary>
    private void ToggleBoardDimensioning(object sender, RoutedEventArgs e)
    {
        PrepareExclusiveBoardTool(BoardDimensionButton);
        ProtectionOverlay.IsDrawing = false;
        UpdateProtectionButton();
        if (BoardSurface.IsDimensioning) BoardSurface.ClearMeasurement();
        else if (BoardSurface.FitKey is BoardViewModel)
        {
            BoardSurface.StartDimensioning();
            if (DataContext is MainWindowViewModel model)
                model.Status = "Bemaßen: zwei Punkte an Konturen anklicken · Strg oder ↑ sperrt die Achse · Esc beendet.";
        }
    }

    /// <summary>
    /// Switches the protection-frame drawing on the board: while it is on, a click on an object
    /// gives it a protection frame, a double click edits its clearance, Delete removes it.
    /// </summary>
    private void ToggleProtectionFrame(object sender, RoutedEventArgs e)
    {
        var drawing = !ProtectionOverlay.IsDrawing;
        PrepareExclusiveBoardTool(ProtectionFrameButton);
        ProtectionOverlay.IsDrawing = drawing && BoardSurface.FitKey is BoardViewModel;
        UpdateProtectionButton();
        if (DataContext is MainWindowViewModel model)
            model.Status = ProtectionOverlay.IsDrawing
                ? "Schutzrahmen: Objekt anklicken setzt den Rahmen · Doppelklick ändert den Abstand · Entf entfernt · Esc beendet."
                : "Schutzrahmen-Werkzeug beendet.";
    }

    /// <summary>Shows on the protection-frame button whether frame drawing is active.</summary>
    private void UpdateProtectionButton()
    {
        bool active = ProtectionOverlay.IsDrawing;
        if (active) ProtectionFrameButton.Background = ActiveToolColors.Fill;
        else
            ProtectionFrameButton.SetCurrentValue(Control.BackgroundProperty,
                ToolFolderColors.GetButtonFill(ProtectionFrameButton) ?? Brushes.LightBlue);
        LastUsedButton.SetIsLastUsed(ProtectionFrameButton, active);
    }
}
