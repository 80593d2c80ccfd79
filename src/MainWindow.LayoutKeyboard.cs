using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using LayoutState = ShadowBoardDesigner.ViewModels.MainWindowViewModel.LayoutState;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;

namespace ShadowBoardDesigner;


public partial class MainWindow : Window
{
    private async Task OpenCadBoard(bool step)
    {
        // A running import or a missing model ends the call before the dialog opens.
        if (_importingCadBoard || DataContext is not MainWindowViewModel model) return; string format = step ? "STEP" : "DXF"; OpenFileDialog dialog = new() { Title = format + " öffnen", InitialDirectory = model.PreferredProjectDirectory, Filter = step ? "STEP-Volumenmodell|*.stp;*.step" : "DXF-Zeichnung|*.dxf" };
        if (dialog.ShowDialog(this) != true) return;
        // The flag blocks a second import while one is still running. The finally block always
        // resets it, whether the import succeeded, failed or returned early.
        _importingCadBoard = true; using var activity = OperationActivity.Current.Begin(format + " importieren …");
        try
        {
        model.Status = format + " wird gelesen …"; // Import first, switch on success.
        try
        {
        var path = dialog.FileName;
        var read = step ? await Task.Run(() => StepImportService.Read(path)) : null;
        // A STEP result is used when present. Otherwise the file is read as DXF.
        var result = read?.Board ?? await Task.Run(() => DxfImportService.Read(path));
        // Reading runs off the UI thread, so after the await the window or its model may have
        // changed.
        if (!IsLoaded || !ReferenceEquals(DataContext, model)) return; // The window may have closed meanwhile.
        model.OpenImportedBoard(result, format);
        // These notes are appended after OpenImportedBoard, which sets its own status text.
        if (read is not null && read.RoundedDepths > 0) model.Status += " Frästiefen wurden auf ganze Millimeter gerundet.";
        if (read is not null && read.SeparatedObjects > 0) model.Status += $" {read.SeparatedObjects} überlagerte STEP-Konturen an tieferen Konturen getrennt.";
        // Focus goes to the board so arrow keys and depth digits work straight away.
        ShowBoardLayout(false); BoardSurface.Focusable = true; BoardSurface.Focus();
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or ArgumentException or System.Runtime.InteropServices.COMException { HResult: unchecked((int)0x88980004) })
        { model.Status = format + " konnte nicht geöffnet werden. " + exception.Message; MessageBox.Show(this, exception.Message, format + "-Import", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        finally { _importingCadBoard = false; }
    }

    private void LayoutAction(object sender, RoutedEventArgs e) { if (sender is FrameworkElement element && element.Tag is string action) RunLayoutAction(action); }

    // Direct milling-depth entry: typing digits while board objects are selected
    // sets their depth without a visible input box. Only the top digit row and
    // the keypad count; plain letters keep doing tool shortcuts.
    // Enter confirms, Backspace corrects, Esc cancels.
    private void LayoutDepthKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled || _geometryTool is not null || Keyboard.Modifiers != ModifierKeys.None || e.OriginalSource is TextBoxBase || !BoardSurface.IsKeyboardFocusWithin || BoardSurface.IsMeasuring
            || _recessBoard is not null || _layoutBeforeDrag is not null || IsObjectResizing || _boardSelection is not null
            || DataContext is not MainWindowViewModel model || model.SelectedBoardObjects.Count == 0) return;
        // A changed selection starts a new entry.
        if (!_layoutDepthTargets.All(model.SelectedBoardObjects.Contains) || _layoutDepthTargets.Length != model.SelectedBoardObjects.Count) ClearLayoutDepth();
        // The checks rely on D0–D9 and NumPad0–NumPad9 being consecutive Key values. Any other key
        // gives −1.
        int digit = e.Key switch { >= Key.D0 and <= Key.D9 => e.Key - Key.D0, >= Key.NumPad0 and <= Key.NumPad9 => e.Key - Key.NumPad0, _ => -1 };
        if (digit >= 0)
        {
            e.Handled = true;
            // Key repeat is swallowed, so holding a digit enters it once.
            if (e.IsRepeat) return;
            if (_layoutDepthTargets.Length == 0)
                _layoutDepthTargets = [.. model.SelectedBoardObjects];
            // Digits stop being added after ten characters.
            if (_layoutDepthText.Length < 10) _layoutDepthText += (char)('0' + digit);
        }
        else
        {
            // Non-digit keys only act while an entry is open. Otherwise they pass on to the other
            // handlers.
            if (_layoutDepthTargets.Length == 0) return;
            switch (e.Key)
            {
                case Key.Enter:
                    e.Handled = true; FinishLayoutDepth(); return;
                // Backspace on more than one character removes the last one. On a single character
                // it falls through and cancels the entry like Esc.
                case Key.Back when _layoutDepthText.Length > 1:
                    _layoutDepthText = _layoutDepthText[..^1]; break;
                case Key.Back:
                case Key.Escape:
                    ClearLayoutDepth(); model.Status = "Frästiefeneingabe abgebrochen."; e.Handled = true; return;
                case Key.Subtract or Key.OemMinus:
                    _layoutDepthText += "-"; break;
                case Key.Decimal or Key.OemComma or Key.OemPeriod:
                    _layoutDepthText += "."; break;
                default:
                    return;
            }
        }
        model.Status = $"Frästiefe für {_layoutDepthTargets.Length} Objekt(e): {_layoutDepthText} mm · Enter übernimmt · Esc bricht ab.";
        // Restarting the timer makes the timeout count from the last key pressed.
        _layoutDepthTimer.Stop(); _layoutDepthTimer.Start(); e.Handled = true;
    }

    private void ClearLayoutDepth() { _layoutDepthTimer.Stop(); _layoutDepthTargets = []; _layoutDepthText = ""; }

    // Enter calls FinishLayoutDepth directly; the entry buffer is cleared
    // before the value is applied.
    private void FinishLayoutDepth()
    {
        // The buffer is copied and cleared first, so it is empty even when a check below stops the
        // commit.
        var targets = _layoutDepthTargets; var text = _layoutDepthText; ClearLayoutDepth();
        // Re-check availability at commit time: the buffer can be held long
        // enough for a recess dialog etc. to open while the timer counts down.
        if (targets.Length == 0 || _layoutBeforeDrag is not null || IsObjectResizing || _recessBoard is not null
            || _boardSelection is not null || BoardSurface.IsMeasuring
            || DataContext is not MainWindowViewModel model || targets.Length != model.SelectedBoardObjects.Count || !targets.All(model.SelectedBoardObjects.Contains)) return;
        // No extra message box, just move keyboard focus back to the board.
        if (BoardSurface.IsKeyboardFocusWithin) { BoardSurface.Focusable = true; BoardSurface.Focus(); }
        model.SetDirectLayoutDepth(targets, text);
    }

    // Arrow keys move (or, in rotation mode, turn) the selected objects by one
    // step as a group. A single Up press is applied on key release; a held Up
    // acts on every repeat instead.
    private void LayoutShortcut(object sender, KeyEventArgs e)
    {
        bool editShortcut = !e.Handled && !(e.OriginalSource is TextBoxBase) && Keyboard.Modifiers == ModifierKeys.Control;
        // Ctrl edit shortcuts run before the checks below, so they work even while a geometry tool
        // or recess dialog is open. TextBox sources are still excluded.
        if (editShortcut) editShortcut = e.Key is Key.C or Key.V or Key.Y or Key.Z;
        if (editShortcut)
        {
            // The default arm covers V, the only key left after the filter above.
            RunLayoutAction(e.Key switch { Key.Y => "Redo", Key.C => "Copy", Key.Z => "Undo", _ => "Paste" });
            e.Handled = true; return;
        }

        // Esc and Delete stay with a focused dimension or protection editor.
        if (e.Key is Key.Escape or Key.Delete && (DimensionOverlay.IsKeyboardFocusWithin || ProtectionOverlay.IsKeyboardFocusWithin)) return;

        // While a geometry tool, recess dialog or resize is active, none of the keys below are
        // handled here.
        if (e.Handled || _geometryTool is not null || _recessBoard is not null || IsObjectResizing || e.OriginalSource is TextBoxBase) return;

        Vector direction = e.Key switch { Key.Left => new(-1, 0), Key.Right => new(1, 0), Key.Up => new(0, -1), Key.Down => new(0, 1), _ => default };
        // Ctrl+arrow moves the same way as a plain arrow. Other modifiers skip the arrow handling.
        if (direction.LengthSquared > 0 && Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Control
            && BoardSurface.IsKeyboardFocusWithin && !BoardSurface.IsMeasuring && _labelBoard is null && _layoutBeforeDrag is null && _boardSelection is null
            && DataContext is MainWindowViewModel model && model.SelectedBoard is { } board && model.SelectedBoardObjects.Count > 0)
        {
            if (e.Key == Key.Up)
            {
                if (!e.IsRepeat)
                {
                    // The first Up press only records the board. The move happens on release in
                    // CompleteIncrementalUp or on the next repeat.
                    _pendingIncrementalUp = board; _incrementalUpRepeated = false; e.Handled = true; return;
                }
                // A repeat whose first press was recorded for a different board is swallowed, so
                // switching boards during a hold moves nothing.
                if (!ReferenceEquals(_pendingIncrementalUp, board)) { e.Handled = true; return; }
                _incrementalUpRepeated = true;
            }
            // Selected objects are widened to their placement groups, and Distinct makes an object
            // shared by groups move only once.
            var targets = PlacementGroups(board, model.SelectedBoardObjects, true).SelectMany(group => group).Distinct().ToArray();
            // The sum of X and Y gives the sign of the turn: Left and Up give −1 and turn by minus
            // one step, Right and Down give +1.
            if (ArrowKeysRotate(targets)) RotateTogether(model, board, targets, (direction.X + direction.Y) * KeyboardRotationStep);
            else MoveIncrementally(model, board, targets, direction);
            e.Handled = true; return;
        }

        string? action = Keyboard.Modifiers switch
        {
            ModifierKeys.None => e.Key == Key.Delete ? "Delete" : null,
            ModifierKeys.Control => e.Key switch { Key.Z => "Undo", Key.Y => "Redo", Key.C => "Copy", Key.V => "Paste", _ => null },
            _ => null
        };
        if (action is null) return;
        if (action == "Delete")
        {
            // Delete drops any pending Up, so a later Up release cannot move objects that the
            // delete removed or changed.
            _pendingIncrementalUp = null;
            if (e.IsRepeat) { e.Handled = true; return; }
        }
        RunLayoutAction(action);
        e.Handled = true;
    }

    // Applies a single, unrepeated Up press on release; a repeated Up has
    // already acted on each repeat.
    private void CompleteIncrementalUp(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Up) return;
        var pending = _pendingIncrementalUp; _pendingIncrementalUp = null;
        // After a held Up the repeats have already moved the selection, so the release only resets
        // the flag and swallows the key.
        if (_incrementalUpRepeated) { _incrementalUpRepeated = false; e.Handled = true; return; }
        if (pending is null || !BoardSurface.IsKeyboardFocusWithin || _geometryTool is not null || _recessBoard is not null || _labelBoard is not null || IsObjectResizing || _layoutBeforeDrag is not null || _boardSelection is not null || BoardSurface.IsMeasuring
            || Keyboard.Modifiers is not (ModifierKeys.None or ModifierKeys.Control) || DataContext is not MainWindowViewModel model || !ReferenceEquals(model.SelectedBoard, pending) || model.SelectedBoardObjects.Count == 0) return;
        var targets = PlacementGroups(pending, model.SelectedBoardObjects, true).SelectMany(group => group).Distinct().ToArray();
        if (targets.Length > 0)
        {
            // The negative step matches what a repeated Up press would apply through (X + Y) in
            // LayoutShortcut, so a tap and a hold turn the same way.
            if (ArrowKeysRotate(targets)) RotateTogether(model, pending, targets, -KeyboardRotationStep);
            else MoveIncrementally(model, pending, targets, new Vector(0, -1));
        }
        e.Handled = true;
    }

    private void SetArrowRotationMode(bool rotate)
    {
        ArrowRotationActive = rotate;
        IncrementalRotate.IsChecked = rotate;
        IncrementalMove.IsChecked = !rotate;
    }

    // Rotation only makes sense when at least one object is not a plain circle.
    private bool ArrowKeysRotate(ObjectViewModel[] items) => ArrowRotationActive && items.Any(item => !item.IsRotationInvariantCircle);

    // A click with the orthogonal modifier held toggles the clicked object in
    // the board selection.
    private void BoardSelectionClick(object sender, MouseButtonEventArgs e)
    {
        // Any click drops a pending Up for the same reason, even when the click is not a selection
        // toggle.
        _pendingIncrementalUp = null;
        if (e.Handled || !OrthogonalInput.IsHeld || BoardSurface.IsMeasuring || _geometryTool is not null || _recessBoard is not null || _labelBoard is not null || DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board) return;
        for (Visual? visual = e.OriginalSource as Visual; visual is not null && !ReferenceEquals(visual, BoardSurface); visual = VisualTreeHelper.GetParent(visual) as Visual)
            if (visual is FrameworkElement element && element.DataContext switch { ObjectViewModel item => item, BoardDepthLabel label => label.Item, _ => null } is { } objectModel && board.Objekte.Contains(objectModel))
            { ClearLayoutDepth(); BoardSurface.Focusable = true; BoardSurface.Focus(); model.ToggleBoardObjectSelection(objectModel); if (objectModel.IsSelected) OpenArrangementForObjectSelection(); model.Status = $"{model.SelectedBoardObjects.Count} Objekt(e) ausgewählt."; e.Handled = true; return; }
    }
    private void BoardSizeInputKeyDown(object sender, KeyEventArgs e) => InputFieldNavigation.ConfirmAndAdvance((TextBox)sender, e);
    private void CloseArrangement(object sender, RoutedEventArgs e) => IncrementalPlacement.IsChecked = false;
    // Focus the board so its key bindings (arrows, Ctrl+C/Ctrl+V, Delete) work,
    // and say what the current mode does with them.
    private void StartIncrementalPlacement(object sender, RoutedEventArgs e)
    {
        // The mode follows the checkbox each time placement starts, so it matches the toolbar
        // state.
        ArrowRotationActive = IncrementalRotate.IsChecked == true;
        BoardSurface.Focusable = true; BoardSurface.Focus();
        if (DataContext is MainWindowViewModel model) model.Status = IncrementalRotate.IsChecked == true
            ? $"Inkremental aktiv · ← / ↑ links drehen · → / ↓ rechts drehen · {KeyboardRotationStep:0.##}°."
            : "Inkremental aktiv · Auswahl mit den Pfeiltasten verschieben.";
    }

    private void PlacementStepKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        StartIncrementalPlacement(sender, e);
        e.Handled = true;
    }

    // Moves the selected board objects by exactly one step along the pressed
    // arrow direction, the whole selection as a group. The step is limited to
    // the board size and to an active alignment guide.
    private void MoveIncrementally(MainWindowViewModel model, BoardViewModel board, ObjectViewModel[] items, Vector direction)
    {
        if (!CanMoveSelectedObjects(model)) return;
        // The step must be a positive finite number, and text that does not parse is rejected with
        // a status message.
        if (!double.TryParse(PlacementStep.Text, out var step) || !double.IsFinite(step) || step <= 0)
        {
            model.Status = "Gib für Inkremental eine positive Schrittweite in Millimetern ein.";
            return;
        }
        // The step is capped at the board's longer side and then scaled into preview units. For
        // example, a 500 mm step on a 400 × 300 board moves 400 mm times VorschauSkalierung.
        Vector offset = direction * (Math.Min(step, Math.Max(board.Laenge, board.Breite)) * board.VorschauSkalierung);
        if (board.AlignmentGuide is not null)
            offset = new AlignmentGuideMovementLimit(board, items.Select(item => (item, new Point(item.X, item.Y)))).Clamp(offset);
        // A selection that starts outside the board is moved without conflict checks. Any
        // conflicts stay marked.
        if (StartsOutsideBoard(board, items.Select(item => (item, new Point(item.X, item.Y)))))
        {
            ApplyManualRotation(model, board, items.Select(item => (item, new Point(item.X, item.Y) + offset, item.Rotation, item.RotatedBounds)), "Auswahl aus dem Außenbereich verschoben · Abstandskonflikte bleiben markiert.");
            return;
        }
        // If any finger recess is selected, the whole move goes through the arrangement, which
        // stops at the first conflict.
        if (items.Any(item => item.IsFingerRecess))
        {
            ApplyArrangementUntilConflict(model, board, items.Select(item => (item, new Point(item.X, item.Y) + offset, item.Rotation, item.RotatedBounds)).ToArray(), true, false, !RespectArrangementFrames, false);
            return;
        }
        TranslatePlacement(model, board, items, _ => offset, "Auswahl inkremental verschoben.", false, true);
    }
}
