using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner
{
    public partial class MainWindow : Window
    {
        void ResetBoardEditor(object sender, RoutedEventArgs e)
        {
            // The reset is refused while any CAD edit, drag, frame selection or resize is in
            // progress, so it cannot run in the middle of one of those gestures.
            if (_changingCad || _externalCad != null || _layoutBeforeDrag != null ||
                _boardSelection != null || IsObjectResizing)
                return;
            if (DataContext is not MainWindowViewModel model
                || model.SelectedBoard is not { } board)
                return;
            StopCadTools();
            ClearBoardSelectionFrame();
            ClearanceOverlay.Clear();
            // The layout is captured before everything is cleared and then committed as one edit,
            // so a single undo brings back the whole board.
            var original = model.CaptureLayout();
            model.SelectLayoutItems(Array.Empty<ObjectViewModel>(), null);
            board.SelectedDrawingLine = null;
            board.Objekte.Clear();
            board.Labels.Clear();
            board.BoardContours = Array.Empty<ClosedPolyline>();
            board.AlignmentGuide = null;
            board.DrawingLines = Array.Empty<StoredBoardLine>();
            board.Dimensions = Array.Empty<StoredBoardDimension>();
            model.CommitLayoutEdit(original);
            BoardSurface.Fit();
            model.Status = "Board IT Editor zurückgesetzt. Mit Rückgängig wird das Layout wiederhergestellt.";
        }

        private void RunLayoutAction(string action)
        {
            // Undo and redo are still allowed while a recess or geometry tool is active. The other
            // actions are blocked by the guard below.
            bool interfaceHistoryAction = action is "Undo" or "Redo";
            if (action is "Undo" or "Redo" or "Copy" or "Paste")
            {
                if (_changingCad) return;
                // While an external CAD session is open, the standard commands go to it and not to
                // the board layout.
                if (_externalCad is { } cad)
                {
                    try { cad.ExecuteStandardCommand(action); }
                    catch (Exception ex) when (ex is InvalidOperationException or IOException or Win32Exception)
                    { MessageBox.Show(this, ex.Message, "CAD-Standardfunktion", MessageBoxButton.OK, MessageBoxImage.Warning); }
                    return;
                }
                if (!interfaceHistoryAction && _layoutBeforeDrag == null &&
                    _boardSelection == null && !IsObjectResizing)
                    StopCadTools();
            }
            if (DataContext is not MainWindowViewModel model
                || model.SelectedBoard is not { } board
                || _layoutBeforeDrag != null
                || _boardSelection != null
                || IsObjectResizing
                || !interfaceHistoryAction && (_recessBoard != null || _geometryTool != null))
                return;
            switch (action)
            {
                case "Undo" or "Redo":
                    // When the interface has no history of its own, any open drafts are finished
                    // and the depth and overlay are cleared before moving through the layout
                    // history, so no old preview is left on screen.
                    if (model.HasInterfaceHistory(action == "Redo"))
                        model.TraverseLayoutHistory(action == "Redo");
                    else
                    {
                        ResetRecessDraft();
                        CompleteGeometryDraft();
                        ClearLayoutDepth();
                        ClearanceOverlay.Clear();
                        model.TraverseLayoutHistory(action == "Redo");
                    }
                    break;
                case "Copy":
                    model.CopyLayoutObjects(PlacementGroups(board, model.SelectedBoardObjects, true)
                        .SelectMany(group => group));
                    break;
                case "Paste":
                    var pointer = BoardSurface.ScreenToBoardPoint(_pastePointer.Get());
                    // If the pointer is not over the board, the paste goes to the board centre.
                    // The target is then scaled into preview units.
                    var target = pointer ?? new Point(board.Laenge / 2, board.Breite / 2);
                    var pasted = model.PasteLayoutObjects((Point)((Vector)target * board.VorschauSkalierung));
                    if (pasted.Count > 0)
                        ClearanceOverlay.ShowPlacement(board, pasted, true);
                    break;
                case "Delete":
                    if (_labelBoard != null || _labelDrag != null || BoardSurface.IsMeasuring)
                        break;
                    if (board.SelectedDrawingLine is { } line)
                    {
                        var original = model.CaptureLayout();
                        var lines = board.DrawingLines.ToList();
                        lines.Remove(line);
                        board.DrawingLines = lines;
                        model.CommitLayoutEdit(original);
                        model.Status = line.IsSpline ? "B-Spline entfernt." : "Linie entfernt.";
                    }
                    else RemoveBoardObjects(model, board, model.SelectedBoardObjects);
                    break;
            }
        }

        void RemoveBoardObjects(MainWindowViewModel model, BoardViewModel board,
                                IEnumerable<ObjectViewModel> selection)
        {
            // Objects are removed only from the board that is currently selected, and only those
            // that are still on it. An empty match commits nothing.
            if (!ReferenceEquals(model.SelectedBoard, board))
                return;
            var removed = selection.ToHashSet();
            var objects = board.Objekte.Where(removed.Contains).ToArray();
            if (objects.Length == 0)
                return;
            ClearLayoutDepth();
            ClearanceOverlay.Clear();
            var original = model.CaptureLayout();
            foreach (var item in objects)
                board.Objekte.Remove(item);
            model.CommitLayoutEdit(original);
            model.Status = $"{objects.Length} Objekt(e) von der Einlage entfernt.";
        }

        void ChangeBoardThickness(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (sender is not System.Windows.Controls.ComboBox choice
                || choice.SelectedItem is not int height
                || DataContext is not MainWindowViewModel model
                || model.SelectedBoard is not { } board
                || board.MattenHoehe == height)
                return;
            board.MattenHoehe = height;
            // If the board did not take the new height, the combo box is reset from its binding
            // after the current selection change has finished.
            if (board.MattenHoehe != height)
                Dispatcher.BeginInvoke(new Action(() => choice.GetBindingExpression(
                    System.Windows.Controls.ComboBox.SelectedItemProperty)?.UpdateTarget()));
        }

        void EditRecessProperties(MainWindowViewModel model, BoardViewModel board, ObjectViewModel item)
        {
            var definition = item.Figure ?? new ParametricFigureDefinition(
                ParametricFigureKind.FingerRecess, item.BreiteMm, item.HoeheMm, item.Polygone[0].DepthMm);
            if (item.HasCutRecessContour)
                definition = definition with {
                    LengthMm = item.BreiteMm, WidthMm = item.HoeheMm };
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
            // A parametric recess without a spine and with equal length and width is round. For
            // it, only a diameter field is shown, and the width and radius fields are hidden.
            var circular = item.Figure
                is { Kind: ParametricFigureKind.FingerRecess, Spine: null } parametric
                && Math.Abs(definition.LengthMm - definition.WidthMm) < .001;
            var length = DialogTextBox(panel, circular ? "Durchmesser (mm)" : "Länge (mm)",
                                       definition.LengthMm);
            var width = DialogTextBox(panel, "Breite (mm)", definition.WidthMm);
            var radius = DialogTextBox(panel, "Eckenradius (mm)",
                definition.CornerRadiusMm ?? definition.WidthMm / 2);
            radius.IsEnabled = item.Figure != null;
            if (circular)
                foreach (var field in panel.Children.OfType<FrameworkElement>().Skip(2).ToArray())
                    field.Visibility = Visibility.Collapsed;
            var labelFont = DialogTextBox(panel, "Maximale Schriftgröße Maßfeld (pt)",
                item.Polygone[0].LabelFontMaximumPt);
            var conflictMonitor = AddConflictMonitor(panel, item);
            AddCrossEdgeProperties(panel, board, item);
            AddRecessObjectCut(panel, board, item);
            var originalDimensions = (length.Text, width.Text, radius.Text);
            SuggestRecessRadiusOnWidthChange(width, radius);
            // The fallback depth is the current depth rounded up within the board's maximum. The
            // choices run from 10 mm in 5 mm steps, so a maximum of 40 gives 10, 15, 20, 25, 30,
            // 35 and 40.
            var fallbackDepth = BoardRecessProfile.RoundDepthUp(
                item.Polygone[0].DepthMm, board.MaximumDepth);
            var automaticDepth = item.AutomaticRecessDepth;
            var selectedDepth = automaticDepth ?? fallbackDepth;
            var depth = new System.Windows.Controls.ComboBox {
                ItemsSource = Enumerable.Range(0, (board.MaximumDepth - 10) / 5 + 1)
                    .Select(step => 10 + step * 5).ToArray(),
                SelectedItem = selectedDepth, IsEnabled = automaticDepth == null };
            panel.Children.Add(new System.Windows.Controls.Label {
                Content = automaticDepth == null
                    ? "Frästiefe (mm)" : "Automatische Frästiefe (mm)", Target = depth });
            panel.Children.Add(depth);
            var asBoardObject = new System.Windows.Controls.CheckBox {
                Content = "Als normales Objekt in Boardfarbe", Margin = new Thickness(0, 8, 0, 4),
                ToolTip = "Nur für vollständig innenliegende Formen ohne Kontakt zur Boardaußenkante." };
            // If the inside check fails, the option is turned off and not offered.
            try { asBoardObject.IsEnabled = BoardSplineRecess.IsStrictlyInside(board, item); }
            catch (Exception failure) when (failure is ArgumentException or COMException)
            { asBoardObject.IsEnabled = false; }
            asBoardObject.Checked += (_, _) => depth.IsEnabled = false;
            asBoardObject.Unchecked += (_, _) => depth.IsEnabled = automaticDepth == null;
            panel.Children.Add(asBoardObject);
            var error = new System.Windows.Controls.TextBlock {
                Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(error);
            var ok = new System.Windows.Controls.Button {
                Content = "Übernehmen", IsDefault = true, Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(ok);
            var dialog = new Window { Owner = this, Title = "Griffmulde bearbeiten", Width = 320,
                Content = panel, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false };
            ok.Click += (_, _) => {
                try {
                    // The contour is rebuilt only when a dimension was changed; otherwise only
                    // depth, conflict monitoring and font size are replaced. A round recess keeps
                    // width and radius from its diameter. Any parse or validation error is shown
                    // in the dialog, and the dialog stays open.
                    var rebuild = (length.Text, width.Text, radius.Text) != originalDimensions;
                    var lengthMm = double.Parse(length.Text);
                    var edited = definition with {
                        LengthMm = lengthMm,
                        WidthMm = circular ? lengthMm : double.Parse(width.Text),
                        CornerRadiusMm = circular ? lengthMm / 2 : double.Parse(radius.Text),
                        // The automatic depth is used when there is one, and the chosen depth
                        // when there is not.
                        DepthMm = automaticDepth ?? depth.SelectedItem as int? ?? selectedDepth };
                    var monitor = conflictMonitor.IsChecked == true;
                    var fontSize = double.Parse(labelFont.Text);
                    // A board-colour object is cut as deep as the board allows.
                    var done = asBoardObject.IsChecked == true
                        ? model.ConvertRecessToObject(item, edited with { DepthMm = board.MaximumDepth },
                            rebuild, monitor, fontSize)
                        : model.EditRecess(item, edited, rebuild, monitor, fontSize);
                    if (!done) throw new ArgumentException("Die Auswahl hat sich geändert. Eigenschaften erneut öffnen.");
                    dialog.DialogResult = true;
                } catch (Exception caught) { error.Text = caught.Message; }
            };
            dialog.ShowDialog();
        }

        void RecessResizeStarted(object sender, DragStartedEventArgs e)
        {
            // Waves can only be resized by their length handles and by StretchWidth. Any other
            // handle on a wave is ignored.
            if (sender is not Thumb { DataContext: ObjectViewModel item, Tag: string resizeEdge }
                || DataContext is not MainWindowViewModel model
                || !item.CanDragResize || !(item.IsFingerRecess || item.IsWave)
                || item.IsWave && resizeEdge is not ("Length" or "OppositeLength" or "StretchWidth"))
                return;
            model.SelectedBoardObject = item;
            var original = item.Figure
                ?? new ParametricFigureDefinition(ParametricFigureKind.FingerRecess, item.BreiteMm,
                    item.HoeheMm, item.Polygone[0].DepthMm);
            if (item.HasCutRecessContour)
                original = original with {
                    LengthMm = item.BreiteMm, WidthMm = item.HoeheMm };
            // The Length and OppositeLength handles resize along the length axis, and all other
            // handles along the width axis. The Opposite handles flip the outward direction, so
            // dragging away from the shape always makes it larger.
            var lengthAxis = resizeEdge is "Length" or "OppositeLength";
            var outwardAxis = item.RecessAxis(lengthAxis);
            if (resizeEdge is "OppositeLength" or "OppositeWidth") outwardAxis = -outwardAxis;
            // This stores the state for the whole drag: the item, the start point, the outward
            // axis, whether the length is being changed, the definition before the drag, whether
            // the baseline is kept (OppositeLength on a wave) and whether the end contours are
            // kept (StretchWidth).
            _recessResize = (item, Mouse.GetPosition(RecessResizePreview), outwardAxis, lengthAxis,
                             original, item.IsWave && resizeEdge == "OppositeLength",
                             resizeEdge == "StretchWidth");
            _recessResizeCandidate = null;
            ClearanceOverlay.Clear();
            e.Handled = true;
        }

        void RecessResizeMoved(object sender, DragDeltaEventArgs e)
        {
            if (_recessResize is not var (item, start, outwardAxis, lengthAxis, original,
                                         keepBaseline, keepEndContours)
                || DataContext is not MainWindowViewModel model
                || model.SelectedBoard is not { } board)
                return;
            var pointer = Mouse.GetPosition(RecessResizePreview);
            var outwardGrowth = item.IsWave && !keepEndContours || item.IsFingerRecess && lengthAxis
                ? 1.0 : 2.0;
            // The pointer travel is projected onto the outward axis and turned from preview pixels
            // into millimetres. When growth is 2.0 the amount is doubled, because that edge grows
            // on both sides at once; a 5 mm drag then gives 10 mm.
            var delta = outwardGrowth * Vector.Multiply(pointer - start, outwardAxis)
                      / board.VorschauSkalierung;
            // A movement under 0.01 mm counts as no change, so the candidate and the preview are
            // dropped. Releasing the drag there then commits nothing.
            if (Math.Abs(delta) < .01) { _recessResizeCandidate = null; RecessResizePreview.Children.Clear(); return; }
            // The delta is always measured against the definition captured when the drag started,
            // never against the last preview, so repeated move events do not add up.
            var startDefinition = original;
            // Only the axis being dragged changes; the other dimension keeps the value captured
            // when the drag started.
            var length = lengthAxis ? startDefinition.LengthMm + delta : startDefinition.LengthMm;
            var width = lengthAxis ? startDefinition.WidthMm : startDefinition.WidthMm + delta;
            var radius = startDefinition.CornerRadiusMm ?? startDefinition.WidthMm / 2;
            // Dragging the width of a finger recess also sets the corner radius to half the width,
            // which keeps the ends fully rounded. A width of 30 mm gives a radius of 15 mm.
            if (item.IsFingerRecess && !lengthAxis)
            {
                width = Math.Clamp(width, .1, 2000);
                radius = width / 2;
            }
            // A round recess or an elliptical parametric recess is rebuilt as a non-elliptical
            // one. Both sides are held at no less than the diameter 2 × radius, so the shape
            // cannot be made narrower than its rounded ends.
            if (item.Figure is { Kind: ParametricFigureKind.FingerRecess, Spine: null }
                && (original.EllipticalRecess ||
                    Math.Abs(original.LengthMm - original.WidthMm) < .001))
            {
                original = original with { EllipticalRecess = false };
                length = Math.Clamp(length, 2 * radius, 2000);
                width = Math.Clamp(width, 2 * radius, 2000);
            }
            else if (item.Figure == null || item.HasCutRecessContour)
            {
                length = Math.Clamp(length, .1, 2000);
                width = Math.Clamp(width, .1, 2000);
            }
            else if (item.IsWave)
                length = Math.Clamp(length, 16.25, 2000);
            else if (startDefinition.Spine is not { Length: >= 2 })
                length = Math.Max(length, width);
            else
                length = Math.Max(length, 2 * radius + .1);
            // A parametric finger recess without a cut contour is held at no less than 2 × radius
            // on both sides, whichever clamp ran above.
            if (item.IsFingerRecess && item.Figure != null && !item.HasCutRecessContour)
            {
                width = Math.Max(width, 2 * radius);
                length = Math.Max(length, 2 * radius);
            }
            try
            {
                // A stretch-width wave is rebuilt from the captured definition through the wave
                // profile. Any other wave only takes the new length, and a recess takes all three
                // values.
                _recessResizeCandidate = item.IsWave
                    ? MainWindowViewModel.CreateWaveReplacement(board, item,
                        !keepEndContours ? original with { LengthMm = length }
                        : WaveProfile.ResizeStretchWidth(original, delta),
                        item.Polygone[0].DepthMm, keepBaseline)
                    : MainWindowViewModel.CreateRecessReplacement(board, item,
                        original with { LengthMm = length, WidthMm = width, CornerRadiusMm = radius },
                        outwardAxis);
                ShowResizePreview(_recessResizeCandidate);
            }
            catch (ArgumentException caught)
            {
                // If the geometry rejects a size, the candidate is dropped, so releasing the drag
                // at that size commits nothing.
                _recessResizeCandidate = null; RecessResizePreview.Children.Clear();
                if (DataContext is MainWindowViewModel viewModel)
                    viewModel.Status = "Griffmulde kann auf dieses Maß nicht geändert werden: " + caught.Message;
            }
            catch (COMException caught) when (caught.HResult == unchecked((int)0x88980004))
            { Trace.TraceWarning("Form beim Ziehen: {0}", caught.Message); }
            e.Handled = true;
        }

        void RecessResizeCompleted(object sender, DragCompletedEventArgs e)
        {
            // The drag state is read and then cleared before anything else runs. A failed rebuild
            // or commit therefore never leaves a stale resize or preview behind.
            var resize = _recessResize;
            var candidate = _recessResizeCandidate;
            _recessResize = null; _recessResizeCandidate = null;
            RecessResizePreview.Children.Clear();
            if (!e.Canceled && resize is (var item, _, _, var lengthAxis, _, _, _) && candidate != null
                && DataContext is MainWindowViewModel model
                && model.SelectedBoard is { } board)
            {
                // After a width change on a rebuilt finger recess, the ends must be closed again
                // before committing. If that fails, the old object stays and only the status
                // reports the failure.
                if (!lengthAxis && candidate is { IsFingerRecess: true, Figure: { } rebuilt })
                {
                    try
                    {
                        candidate = MainWindowViewModel.CloseRebuiltRecessEnds(
                            board, candidate, rebuilt);
                    }
                    catch (Exception caught) when (caught is ArgumentException or COMException)
                    {
                        model.Status = "Griffmuldenänderung nicht übernommen: " + caught.Message;
                        e.Handled = true; return;
                    }
                }
                // The clearance placement is shown only when the replacement was actually
                // committed.
                if (model.CommitBoardObjectReplacement(board, item, candidate, false))
                    ClearanceOverlay.ShowPlacement(board, new[] { candidate }, true);
            }
            e.Handled = true;
        }
    }
}
