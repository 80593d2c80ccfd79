using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text.Json;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using Point = System.Windows.Point;
using Path = System.Windows.Shapes.Path;

namespace ShadowBoardDesigner
{
    public partial class MainWindow : Window
    {
        void ToggleRecessPlacement(object sender, RoutedEventArgs e)
        {
            if (_recessBoard != null)
            {
                FinishRecessPlacement();
                return;
            }

            if (DataContext is not ViewModels.MainWindowViewModel vm ||
                vm.SelectedBoard is not { } board) return;

            PrepareExclusiveBoardTool(RecessButton);
            StopGeometryTool(true);
            if (_labelBoard is not null) FinishLabelPlacement(true);
            _recessBoard = board;
            // The corner radius defaults to half the width, giving fully rounded ends; invalid
            // widths leave the radius field unchanged.
            if (double.TryParse(RecessPlacementWidth.Text, out var placementWidth)
                && double.IsFinite(placementWidth) && placementWidth > 0)
                RecessPlacementRadius.Text = (placementWidth / 2).ToString("G");
            SetValue(RecessDrawingActiveProperty, true);
            _recessSpline = RecessCurveMode.SelectedIndex == 1;
            RecessModePanel.Visibility = Visibility.Visible;
            BoardSurface.ClearMeasurement();
            BoardSurface.Focusable = true;
            BoardSurface.Cursor = DrawingCursors.SubtleCrosshair;
            BoardSurface.Focus();
            RecessButton.Content = "Griffmulden beenden";
            LastUsedButton.SetIsLastUsed(RecessButton, true);
            vm.Status = RecessCurveMode.SelectedIndex == 1
                ? "B-Spline-Griffmulde: Zwei Punkte setzen, weitere sind möglich · linker Doppelklick oder Enter übernimmt · Esc oder Rechtsklick setzt den Entwurf zurück."
                : RecessCurveMode.SelectedIndex == 2
                    ? "Kreis-Griffmulde: Durchmesser eingeben und Mittelpunkt anklicken."
                    : "Gerade Griffmulde: Startpunkt setzen · Endpunkt links anklicken oder mit Enter übernehmen.";
        }

        void RecessCurveModeChanged(object sender, SelectionChangedEventArgs e)
        {
            var circle = RecessCurveMode.SelectedIndex == 2;
            if (RecessPlacementWidthLabel != null)
            {
                RecessPlacementWidthLabel.Content = circle ? "Durchmesser (mm)" : "Breite (mm)";
                RecessPlacementRadiusLabel.Visibility = RecessPlacementRadius.Visibility =
                    circle ? Visibility.Collapsed : Visibility.Visible;
            }
            if (_recessBoard == null) return;
            // The curve type cannot change once points exist; the combo box is set back to the
            // draft's mode.
            if (_recessPoints.Count > 0 && RecessCurveMode.SelectedIndex != (_recessSpline ? 1 : 0))
            {
                RecessCurveMode.SelectedIndex = _recessSpline ? 1 : 0;
                if (DataContext is ViewModels.MainWindowViewModel viewModel)
                    viewModel.Status = "Die begonnene Kurve zuerst mit Enter übernehmen oder mit Esc beenden.";
                return;
            }
            _recessSpline = RecessCurveMode.SelectedIndex == 1;
            if (DataContext is ViewModels.MainWindowViewModel vm)
                vm.Status = _recessSpline
                    ? "B-Spline: Weitere Stützpunkte setzen · letzten Punkt links anklicken, Doppelklick oder Enter übernimmt."
                    : circle ? "Kreis-Griffmulde: Durchmesser eingeben und Mittelpunkt anklicken."
                    : "Gerade Griffmulde: Startpunkt setzen · Endpunkt links anklicken oder mit Enter übernehmen.";
            DrawRecessPoints();
            BoardSurface.Focus();
        }

        /// <summary>
        /// A double-click arrives as a second MouseDown with ClickCount 2 after the first click has
        /// already added a point, so the double-click path only adds the final point if it lies
        /// beyond a small screen tolerance.
        /// </summary>
        void RecessPointDown(object sender, MouseButtonEventArgs e)
        {
            if (_recessBoard == null) return;
            e.Handled = true;
            if (e.ClickCount >= 2)
            {
                if (_recessPoints.Count == 0 || RecessCurveMode.SelectedIndex == 2 ||
                    BoardSurface.MillimeterScale <= 0 || BoardSurface.Zoom <= 0)
                    return;
                var mouse = BoardSurface.UnboundedBoardPoint(e.GetPosition(BoardSurface));
                var finalPoint = SnapRecessPlacement(mouse, out _);
                // Tolerance is 6 screen pixels converted to board units, never below 0.5; e.g.
                // scale 4 px/mm at zoom 1 gives max(0.5, 1.5) = 1.5.
                var finalTolerance = Math.Max(0.5, 6 / (BoardSurface.MillimeterScale * BoardSurface.Zoom));
                // With one point the final point is always added, because a recess needs two
                // points.
                if (_recessPoints.Count == 1 || (finalPoint - _recessPoints[^1]).Length > finalTolerance)
                    AddRecessPoint(finalPoint, _recessSpline);
                if (_recessPoints.Count == 0) return;
                ConfirmRecessPlacement();
                return;
            }
            if (BoardSurface.MillimeterScale <= 0 || BoardSurface.Zoom <= 0) return;
            var point = BoardSurface.UnboundedBoardPoint(e.GetPosition(BoardSurface));
            // Circle mode: each click replaces the draft with a single centre point and places
            // immediately.
            if (RecessCurveMode.SelectedIndex == 2)
            {
                _recessPoints.Clear();
                _recessPoints.Add(SnapRecessPlacement(point, out _));
                ConfirmRecessPlacement(false);
                return;
            }
            // A straight recess already holding two points is confirmed by the next click instead
            // of taking a third point.
            if (!_recessSpline && _recessPoints.Count == 2)
            {
                ConfirmRecessPlacement();
                return;
            }
            var snapped = SnapRecessPlacement(point, out var matched);
            // Ctrl on the first click switches the draft to B-spline mode and syncs the combo box
            // to match.
            var startCurve = _recessPoints.Count == 0 && (RecessCurveMode.SelectedIndex == 1 ||
                                                          Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
            if (startCurve) RecessCurveMode.SelectedIndex = 1;
            AddRecessPoint(snapped, startCurve);
            if (_recessSpline && _recessPoints.Count > 0) StartFreehandRecess();
            // In straight mode, snapping onto a matched target finishes the recess at once.
            if (!_recessSpline && matched && _recessPoints.Count >= 2) ConfirmRecessPlacement(false);
        }

        Point SnapRecessPlacement(Point point, out bool matched)
        {
            point = ConstrainRecessPlacement(point);
            return BoardSurface.SnapRecessPoint(point, _recessPlacementHorizontal, out matched, 2);
        }

        /// <summary>
        /// While the orthogonal key is held, the axis chosen from the first movement away from the
        /// last point is kept until a point is added or the key is released. Movements under 0.1 mm
        /// (squared length 0.01) return the anchor itself so that jitter does not pick an axis.
        /// </summary>
        Point ConstrainRecessPlacement(Point point)
        {
            if (_recessPoints.Count == 0 || !OrthogonalInput.IsHeld)
            {
                _recessPlacementHorizontal = null;
                return point;
            }
            var anchor = _recessPoints[^1];
            var vector = point - anchor;
            if (vector.LengthSquared < 0.01) return anchor;
            var horizontal = _recessPlacementHorizontal ?? OrthogonalInput.IsHorizontal(vector);
            _recessPlacementHorizontal = horizontal;
            return OrthogonalInput.Constrain(point, anchor, horizontal);
        }

        void AddRecessPoint(Point point, bool spline)
        {
            // Points within 0.1 mm of any existing point are dropped as duplicates. Clicking the
            // last point again in straight mode confirms instead.
            if (_recessPoints.Any(existing => (existing - point).Length < 0.1))
            {
                if (!_recessSpline && !spline && _recessPoints.Count >= 2 &&
                    (_recessPoints[^1] - point).Length < 0.1)
                    ConfirmRecessPlacement();
                return;
            }
            _recessPoints.Add(point);
            _recessPlacementHorizontal = null;
            if (spline && !_recessSpline)
            {
                _recessSpline = true;
                if (DataContext is ViewModels.MainWindowViewModel vm)
                    vm.Status = "Griffmulde als B-Spline: Linksklick setzt Stützpunkte · nur linker Doppelklick oder Enter übernimmt.";
            }
            // The second straight point confirms at once; if placement fails, the draft stays and
            // is redrawn.
            if (!_recessSpline && _recessPoints.Count == 2)
            {
                if (ConfirmRecessPlacement(false)) return;
            }
            else if (!_recessSpline && DataContext is ViewModels.MainWindowViewModel vm)
                vm.Status = "Endpunkt links anklicken oder Enter übernimmt die Vorschau · Strg oder ↑ sperrt die Achse.";
            BoardSurface.Focus();
            DrawRecessPoints();
        }

        /// <summary>
        /// The live preview point is appended only while the draft is open, meaning spline mode or
        /// fewer than two points, and only when the mouse is over the surface; a duplicate of an
        /// existing point is skipped.
        /// </summary>
        Point[] RecessDraftPoints(bool includePreview, Point? knownPreview = null)
        {
            var result = _recessPoints.ToList();
            if (includePreview && result.Count > 0 && (_recessSpline || result.Count < 2) && BoardSurface.IsMouseOver &&
                BoardSurface.MillimeterScale > 0 && BoardSurface.Zoom > 0)
            {
                var point = knownPreview ?? SnapRecessPlacement(
                    BoardSurface.UnboundedBoardPoint(Mouse.GetPosition(BoardSurface)), out _);
                if (!result.Any(existing => (existing - point).Length < 0.1)) result.Add(point);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Returns false without placing when the selected board is no longer the board the tool
        /// started on.
        /// </summary>
        bool ConfirmRecessPlacement(bool includePreview = false)
        {
            if (DataContext is not ViewModels.MainWindowViewModel vm ||
                vm.SelectedBoard is not { } board || board != _recessBoard) return false;
            var circular = RecessCurveMode.SelectedIndex == 2;
            var points = RecessDraftPoints(includePreview && !circular);
            // A rejected two-point straight recess clears the draft so the user starts anew; for
            // other modes the draft is kept and only the status changes.
            var fixedStraight = !circular && !_recessSpline && _recessPoints.Count == 2;
            void Reject(string reason)
            {
                if (fixedStraight)
                {
                    ResetRecessDraft();
                    BoardSurface.Focus();
                    vm.Status = "Zweipunkt-Griffmulde nicht ausführbar · Entwurf gelöscht. Griffmulde bleibt aktiv; neuen Startpunkt setzen. " + reason;
                }
                else vm.Status = reason;
            }
            if (points.Length < (circular ? 1 : 2))
            {
                vm.Status = circular
                    ? "Mittelpunkt der Kreis-Griffmulde anklicken."
                    : "Zum Übernehmen der Griffmulde mindestens zwei Punkte setzen.";
                return false;
            }
            try
            {
                // Radius is parsed even for circles, so an unparsable radius field also blocks
                // circle placement.
                if (!double.TryParse(RecessPlacementWidth.Text, out var width) ||
                    !double.TryParse(RecessPlacementRadius.Text, out var radius))
                    throw new ArgumentException("Bitte Breite und Eckenradius der Griffmulde in Millimetern eingeben.");
                var placed = circular
                    ? vm.PlaceCircularRecess(points[0], width)
                    : vm.PlaceSplineRecess(points, width, radius, RecessEasyMode.IsChecked == true);
                if (!placed)
                {
                    // On failure the view model has written its reason into Status, so that text
                    // is passed on.
                    Reject(vm.Status);
                    return false;
                }
                ResetRecessDraft();
                if (circular)
                {
                    vm.Status += " Kreis-Griffmulde übernommen · an den Griffpunkten zum Oval ziehen.";
                    BoardSurface.Focus();
                    return true;
                }
                vm.Status += " Ersten Punkt für die nächste Griffmulde setzen · Verlauf: Gerade oder B-Spline.";
                BoardSurface.Focus();
                return true;
            }
            catch (ArgumentException ex)
            {
                Reject(ex.Message);
                return false;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                Reject("Die Griffmuldenkontur konnte nicht berechnet werden.");
                return false;
            }
        }

        void RecessKeyDown(object sender, KeyEventArgs e)
        {
            if (DeleteLayoutSelection(e)) return;
            // Keys typed into text boxes are ignored, except Enter in the width and radius fields,
            // which confirms the recess.
            if (_recessBoard == null || e.Handled ||
                (e.OriginalSource is TextBox textBox && (e.Key != Key.Enter ||
                 (textBox != RecessPlacementWidth && textBox != RecessPlacementRadius)))) return;
            switch (e.Key)
            {
                case Key.Escape:
                    // The first Esc discards a started draft; only Esc with no draft ends the
                    // tool.
                    if (!ResetStartedRecess()) FinishRecessPlacement();
                    break;
                case Key.Delete:
                    // Delete is left to other handlers while text is being edited, modifiers are
                    // held, or a resize, drag or board selection is active.
                    if (e.OriginalSource is TextBoxBase || Keyboard.Modifiers != ModifierKeys.None ||
                        IsObjectResizing || _layoutBeforeDrag != null || _boardSelection != null) return;
                    if (e.IsRepeat) break;
                    if (_recessPoints.Count > 0)
                        ResetStartedRecess();
                    else if (DataContext is ViewModels.MainWindowViewModel viewModel &&
                        viewModel.SelectedBoard is { } board && board == _recessBoard)
                    {
                        var holes = viewModel.SelectedBoardObjects.Where(item => item.IsFingerRecess).ToArray();
                        if (holes.Length == 0) return;
                        RemoveBoardObjects(viewModel, board, holes);
                        DrawRecessPoints();
                    }
                    break;
                case Key.Back:
                    _recessPlacementHorizontal = null;
                    if (_recessPoints.Count > 0) _recessPoints.RemoveAt(_recessPoints.Count - 1);
                    // When Backspace empties the draft, spline mode reverts to the combo box
                    // choice, undoing a Ctrl-started spline.
                    if (_recessPoints.Count == 0)
                        _recessSpline = RecessCurveMode.SelectedIndex == 1;
                    DrawRecessPoints();
                    break;
                case Key.Enter:
                    if (e.IsRepeat) break;
                    ConfirmRecessPlacement(true);
                    break;
                // The axis keys only redraw so that the constrained preview updates; the key
                // release is handled in RecessAxisKeyUp.
                case Key.Up or Key.LeftCtrl or Key.RightCtrl:
                    if (_recessPoints.Count == 0) return;
                    DrawRecessPoints();
                    break;
                default:
                    return;
            }
            e.Handled = true;
        }

        void RecessAxisKeyUp(object sender, KeyEventArgs e)
        {
            if (_recessBoard != null && e.Key is Key.Up or Key.LeftCtrl or Key.RightCtrl &&
                !OrthogonalInput.IsHeld)
            {
                _recessPlacementHorizontal = null;
                DrawRecessPoints();
            }
        }

        /// <summary>
        /// Redraws the whole overlay from scratch. Freehand drawing uses its own preview and
        /// returns early.
        /// </summary>
        void DrawRecessPoints()
        {
            _recessPreviewTimer?.Stop();
            if (_recessFreehand)
            {
                if (double.TryParse(RecessPlacementWidth.Text, out var freehandWidth) && freehandWidth > 0)
                    DrawFreeformPreview(_recessPoints, freehandWidth);
                return;
            }
            // When the surface now shows a different board, the tool ends instead of drawing onto
            // the wrong board.
            if (_recessBoard != null && BoardSurface.FitKey != _recessBoard)
                FinishRecessPlacement(true);
            RecessOverlay.Children.Clear();
            if (_recessBoard == null) return;
            if (RecessCurveMode.SelectedIndex == 2)
            {
                // Diameters outside (0, 2000] mm draw no preview.
                if (!double.TryParse(RecessPlacementWidth.Text, out var diameter) ||
                    !double.IsFinite(diameter) || diameter <= 0 || diameter > 2000) return;
                // Before the first click the marker follows the cursor; afterwards it stays at the first point.
                if (!BoardSurface.IsMouseOver && _recessPoints.Count == 0) return;
                var mouse = BoardSurface.UnboundedBoardPoint(Mouse.GetPosition(BoardSurface));
                var center = SnapRecessPlacement(mouse, out var centerMatched);
                if (_recessPoints.Count > 0) { center = _recessPoints[0]; centerMatched = false; }
                var screenCenter = BoardSurface.BoardPointToScreen(center);
                // Radius converts millimetres to screen pixels; e.g. 30 mm at 4 px/mm and zoom 1.5
                // gives 15 × 6 = 90 px.
                var screenRadius = diameter / 2 * BoardSurface.MillimeterScale * BoardSurface.Zoom;
                RecessOverlay.Children.Add(new Path
                {
                    Data = new EllipseGeometry(screenCenter, screenRadius, screenRadius),
                    Fill = _recessBoard.GriffmuldenFarbbuerste,
                    Opacity = 0.4, Stroke = Brushes.Gold,
                    StrokeThickness = 0.3 * BoardSurface.MillimeterScale * BoardSurface.Zoom
                });
                DrawRecessSnapMarker(center, centerMatched);
                return;
            }
            Point? preview = null;
            if (BoardSurface.IsMouseOver && BoardSurface.MillimeterScale > 0 && BoardSurface.Zoom > 0)
            {
                var mouse = BoardSurface.UnboundedBoardPoint(Mouse.GetPosition(BoardSurface));
                preview = SnapRecessPlacement(mouse, out var previewMatched);
                DrawRecessSnapMarker(preview.Value, previewMatched);
            }
            if (_recessPoints.Count == 0) return;
            var points = RecessDraftPoints(true, preview);
            if (points.Length >= 2)
            {
                // The centreline geometry is in board millimetres, so it is scaled by mm-to-screen
                // and offset by the screen position of the board origin.
                var origin = BoardSurface.BoardPointToScreen(new Point(0, 0));
                var scale = BoardSurface.MillimeterScale * BoardSurface.Zoom;
                var geometry = Services.ParametricFigureService.CreateRecessCenterline(points, 0);
                geometry.Transform = new MatrixTransform(scale, 0, 0, scale, origin.X, origin.Y);
                RecessOverlay.Children.Add(new Path
                {
                    Data = geometry,
                    Stroke = _recessBoard.GriffmuldenFarbbuerste,
                    Opacity = 0.4,
                    StrokeThickness = (double.TryParse(RecessPlacementWidth.Text,
                        out var drawn) && double.IsFinite(drawn) && drawn > 0 ? drawn : 24) * scale,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                });
            }
            var polyline = new Polyline
            {
                Stroke = Brushes.Gold,
                StrokeThickness = 0.3 * BoardSurface.MillimeterScale * BoardSurface.Zoom
            };
            RecessOverlay.Children.Add(polyline);
            foreach (var p in _recessPoints.Select(BoardSurface.BoardPointToScreen))
            {
                polyline.Points.Add(p);
                // Markers are 7 px regardless of zoom and are centred by offsetting half their
                // size.
                var marker = new Ellipse { Width = 7, Height = 7, Fill = Brushes.Gold };
                Canvas.SetLeft(marker, p.X - 3.5);
                Canvas.SetTop(marker, p.Y - 3.5);
                RecessOverlay.Children.Add(marker);
            }
            if (preview is Point hover)
            {
                var from = BoardSurface.BoardPointToScreen(_recessPoints[^1]);
                var to = BoardSurface.BoardPointToScreen(hover);
                RecessOverlay.Children.Add(new Line
                {
                    X1 = from.X, Y1 = from.Y, X2 = to.X, Y2 = to.Y,
                    Stroke = Brushes.Gold,
                    StrokeThickness = 0.3 * BoardSurface.MillimeterScale * BoardSurface.Zoom
                });
            }
        }

        void ToggleBoardMeasurement(object sender, RoutedEventArgs e)
        {
            PrepareExclusiveBoardTool(BoardMeasureButton);
            ProtectionOverlay.IsDrawing = false;
            UpdateProtectionButton();
            // A second press ends a plain measurement, while an active dimensioning measurement is
            // kept and measuring is restarted instead. Measuring only starts when a board is
            // shown.
            if (BoardSurface.IsMeasuring && !BoardSurface.IsDimensioning) BoardSurface.ClearMeasurement();
            else if (BoardSurface.FitKey is BoardViewModel) BoardSurface.StartMeasurement();
        }

        void ResetRecessDraft()
        {
            _recessFreehand = false;
            // Mouse capture is kept while a curve drag owns it.
            if (BoardSurface.IsMouseCaptured && _recessCurveDrag == null) BoardSurface.ReleaseMouseCapture();
            RecessResizePreview.Children.Clear();
            _recessPoints.Clear();
            _recessSpline = RecessCurveMode.SelectedIndex == 1;
            _recessPlacementHorizontal = null;
            RecessOverlay.Children.Clear();
        }

        bool ResetStartedRecess()
        {
            if (_recessBoard == null || _recessPoints.Count == 0) return false;
            ResetRecessDraft();
            BoardSurface.Focus();
            if (DataContext is ViewModels.MainWindowViewModel vm)
                vm.Status = "Angefangene Griffmulde zurückgesetzt · neuen Startpunkt setzen · erneutes Esc beendet das Werkzeug.";
            return true;
        }

        void FinishRecessPlacement(bool resetCursor = true)
        {
            _recessPreviewTimer?.Stop();
            _recessBoard = null;
            SetValue(RecessDrawingActiveProperty, false);
            RecessModePanel.Visibility = Visibility.Collapsed;
            ResetRecessDraft();
            if (resetCursor) BoardSurface.Cursor = null;
            RecessButton.Content = "Griffmulde platzieren";
            LastUsedButton.SetIsLastUsed(RecessButton, false);
        }

        /// <summary>
        /// Deferred close: the first Closing call always cancels, runs the async saves, then
        /// re-closes through the dispatcher with _closingAfterPreferences set so the second pass
        /// goes straight through. _closingSession stops a repeated close request from starting a
        /// second save sequence while one is awaiting.
        /// </summary>
        async void OnClosing(object sender, CancelEventArgs e)
        {
            if (_closingAfterPreferences) return;
            e.Cancel = true;
            if (_closingSession) return;
            _closingSession = true;
            try
            {
                // Each save step is asked in turn; answering anything but Yes aborts the close and
                // leaves the window open, with the finally block clearing _closingSession so a
                // later close can retry.
                if (!await SaveFloatingCommands() && MessageBox.Show(this,
                    "Die Positionen der freien Schaltflächen konnten nicht gespeichert werden. Trotzdem schließen?",
                    "Schaltflächenpositionen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                if (DataContext is ViewModels.MainWindowViewModel vm)
                {
                    try
                    {
                        // Only the listed I/O and serialization failures become a "close anyway?"
                        // prompt; any other exception escapes this async void handler.
                        await vm.FlushSessionRecovery();
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                        or ArgumentException or InvalidOperationException or JsonException)
                    {
                        if (MessageBox.Show(this, "Der letzte Zwischenstand konnte nicht gesichert werden. " + ex.Message +
                            "\nTrotzdem schließen?", "Sitzung sichern", MessageBoxButton.YesNo,
                            MessageBoxImage.Warning) != MessageBoxResult.Yes)
                            return;
                    }
                    // ConfirmClose runs after the recovery flush, so declining here keeps the
                    // window open with the session already flushed.
                    if (!vm.ConfirmClose()) return;
                }
                var preferences = Application.Current is App app ? app.UserPreferences : null;
                if (preferences is not null && !await preferences.Flush() && MessageBox.Show(this,
                    "Die Benutzereinstellungen konnten nicht gespeichert werden. Trotzdem schließen?",
                    "Benutzerprofil", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                // The flag must be set before Close is queued; otherwise the re-entrant Closing
                // would cancel again and loop through the saves.
                _closingAfterPreferences = true;
                // BeginInvoke rather than a direct Close call, because closing from inside the
                // Closing handler that is still running is not allowed.
                Dispatcher.BeginInvoke(new Action(Close));
            }
            finally
            {
                _closingSession = false;
            }
        }

        async void OpenDxf(object sender, RoutedEventArgs e)
        {
            await OpenCadBoard(false);
        }

        async void OpenStep(object sender, RoutedEventArgs e)
        {
            await OpenCadBoard(true);
        }
    }
}
