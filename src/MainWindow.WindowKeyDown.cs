using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using ShadowBoardDesigner.ViewModels;
namespace ShadowBoardDesigner;
public partial class MainWindow : Window, IComponentConnector, IStyleConnector
{
    /// <summary>
    /// Enter is handled in a fixed order: split, object-line confirm, spline finish, measured slot
    /// width, then recess, wave cut or merge. Each branch that claims the key marks it handled and
    /// returns, so a later branch never sees the same press.
    /// </summary>
    private async void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (!e.Handled && e.Key == Key.Return && !(e.OriginalSource is TextBoxBase))
        {
            GeometrySession? splitTool = _geometryTool;
            if (splitTool != null && splitTool.Tool == GeometryTool.Split)
            {
                Point[] splinePoints = splitTool.SplinePoints;
                if (splinePoints != null && splinePoints.Length >= 2 && DataContext is MainWindowViewModel splitViewModel)
                {
                    if (!e.IsRepeat)
                    {
                        try
                        {
                            // The split always runs at the last spline point, which needs at least
                            // two points to form a cut line.
                            SplitAt(splitViewModel, splitTool, splitTool.SplinePoints[^1], true);
                        }
                        catch (ArgumentException ex)
                        {
                            splitViewModel.Status = ex.Message;
                        }
                    }
                    // The key is marked handled even on auto-repeat, so holding Enter splits only
                    // once and never falls through to the recess or merge branches.
                    e.Handled = true;
                    return;
                }
            }
        }

        if (ConfirmObjectLineKey(e))
        {
            return;
        }

        if (!e.Handled)
        {
            GeometrySession? splineTool = _geometryTool;
            if (splineTool != null && splineTool.Tool == GeometryTool.Spline)
            {
                Point[] splinePoints = splineTool.SplinePoints;
                if (splinePoints != null && splinePoints.Length > 0 && BoardSurface.IsKeyboardFocusWithin
                    && DataContext is MainWindowViewModel splineViewModel)
                {
                    Key key = e.Key;
                    if (key == Key.Back || key == Key.Return)
                    {
                        // Backspace is allowed to repeat so holding it keeps removing points,
                        // while Enter finishes the curve only on the first press.
                        if (!e.IsRepeat && e.Key == Key.Return)
                        {
                            FinishDrawingSpline(splineViewModel, splineTool, true);
                        }
                        else if (e.Key == Key.Back)
                        {
                            Point[] points = splineTool.SplinePoints;
                            if (points != null && points.Length > 0)
                            {
                                // This drops only the last point. First becomes the new last
                                // point, or null when the array is empty, so the preview line
                                // restarts from the right anchor.
                                Point[] remaining = points[..^1];
                                _geometryTool = splineTool with
                                {
                                    SplinePoints = remaining,
                                    First = (remaining.Length != 0) ? remaining[remaining.Length - 1] : (Point?)null
                                };
                                UpdateLinePreview(_geometryTool, Mouse.GetPosition(BoardSelectionCanvas));
                            }
                        }
                        e.Handled = true;
                        return;
                    }
                }
            }
        }

        // This check only looks at TextBox, unlike the TextBoxBase checks elsewhere.
        if (e.Key == Key.Return && !e.Handled && !(e.OriginalSource is TextBox) && BoardSurface.IsMeasuring)
        {
            double? measuredDistanceMm = BoardSurface.MeasuredDistanceMm;
            if (measuredDistanceMm.HasValue)
            {
                double distanceMm = measuredDistanceMm.GetValueOrDefault();
                if (!e.IsRepeat)
                {
                    ConfirmBoardSlotWidth(distanceMm);
                }
                e.Handled = true;
                return;
            }
        }

        bool confirm = e.Key == Key.Return && !e.Handled && !(e.OriginalSource is TextBoxBase)
            && (BoardSurface.IsKeyboardFocusWithin || ObjectArrangementFolder.IsKeyboardFocusWithin)
            && !BoardSurface.IsMeasuring;
        // While a line or spline tool is active, Enter confirms only when no segment is in
        // progress, meaning First has no value. A half-drawn line therefore keeps Enter for
        // itself.
        if (confirm && _geometryTool != null)
        {
            GeometrySession? lineTool = _geometryTool;
            confirm = lineTool != null
                && (lineTool.Tool == GeometryTool.Line || lineTool.Tool == GeometryTool.Spline)
                && !lineTool.First.HasValue;
        }

        // The confirm actions are skipped during any drag, resize, selection or depth edit,
        // because a recess or merge would act on state that is still changing.
        if (confirm && _recessBoard == null && _labelBoard == null && _layoutBeforeDrag == null
            && !_recessResize.HasValue && !_boardSelection.HasValue && _layoutDepthTargets.Length == 0
            && DataContext is MainWindowViewModel mainWindowViewModel)
        {
            BoardViewModel? selectedBoard = mainWindowViewModel.SelectedBoard;
            if (selectedBoard != null)
            {
                if (e.IsRepeat)
                {
                    e.Handled = true;
                    return;
                }
                if (TryCreateLineRecess(mainWindowViewModel, selectedBoard)
                    || (_geometryTool == null && TryBoardWaveCut(mainWindowViewModel, selectedBoard)))
                {
                    e.Handled = true;
                    return;
                }
                if (_geometryTool == null && mainWindowViewModel.SelectedBoardObjects.Count > 0)
                {
                    // The key is marked handled before the await, because the routed event
                    // finishes as soon as the handler yields.
                    e.Handled = true;
                    await TryMergeBoardShapes(mainWindowViewModel, selectedBoard);
                }
                return;
            }
        }

        if (_geometryTool != null && e.Key == Key.Escape && !e.Handled)
        {
            StopGeometryTool(true);
            if (DataContext is MainWindowViewModel statusViewModel)
            {
                statusViewModel.Status = "Geometriewerkzeug beendet.";
            }
            e.Handled = true;
        }
    }
}
