using Microsoft.Win32;
using System.Buffers;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner
{
    public partial class MainWindow : Window
    {
        private async Task PlanAutomaticRecesses(MainWindowViewModel model, BoardViewModel board)
        {
            using var activity = OperationActivity.Current.Begin("Passende Griffmulden nach Werkzeugform und Freiraum suchen …");
            model.Status = "Automatische Griffmuldensuche läuft. Die Objektpositionierung ist ein eigener Schritt; vorhandene Griffmulden bleiben bis zur geprüften Übernahme erhalten.";
            var state = new RecessPlanState { scale = board.VorschauSkalierung, board = board };
            // Snapshot positions, sizes, outlines and effective depths now so the post-planning
            // check can detect any change made while the search runs.
            var original = board.Objekte.Select(item => (item, item.X, item.Y, item.Rotation, item.BreiteMm, item.HoeheMm, item.Kontur,
                item.Polygone.Select(polygon => item.WithEffectiveDepth(polygon).DepthMm).ToArray())).ToArray();
            var contours = board.BoardContours;
            var size = (board.Laenge, board.Breite, board.MattenHoehe, board.Corners);
            // Falls back to 24 when the field is empty, not a finite number, or outside 10 to 100.
            double width = double.TryParse(RecessPlacementWidth.Text, out var value) && double.IsFinite(value) && value is >= 10.0 and <= 100.0 ? value : 24;
            var labels = board.Labels.ToArray();
            // Label state is copied by value here because the label instances themselves may stay
            // the same while their text, position or size changes.
            var labelStates = labels.Select(label => label.Label).ToArray();
            // Label outlines are placed at their position on the board, in millimetres.
            var exclusions = labels.Select(label => BoardRecessProfile.Transform(label.Outline,
                new Matrix(1, 0, 0, 1, label.Label.X, label.Label.Y))).ToArray();
            // Contours are cloned so the background planner never shares mutable geometry with the
            // UI thread.
            state.input = new AutomaticRecessPlanner.Input(
                board.Laenge,
                board.Breite,
                board.MattenHoehe,
                board.Corners,
                [.. contours.Select(contour => contour.Clone())],
                original.Select(state.CreateSource).ToArray(),
                exclusions,
                width);
            var result = await Task.Run(state.Plan);
            // The planner ran off the UI thread against snapshots, so before committing, every
            // input is compared with the live board: same selected board, same contour instance,
            // same size and corners, same object count, same label instances and label contents,
            // and each object's position, rotation, size, outline and depths. Any difference
            // discards the whole result rather than merging it.
            if (model.SelectedBoard != board || !ReferenceEquals(contours, board.BoardContours) || size != (board.Laenge, board.Breite, board.MattenHoehe, board.Corners) || original.Length != board.Objekte.Count || !labels.SequenceEqual(board.Labels) || !labelStates.SequenceEqual(board.Labels.Select(label => label.Label)) || original.Any(state.HasChanged))
            {
                model.Status = "Das Board wurde während der Griffmuldensuche verändert. Bitte erneut starten; keine automatische Mulde übernommen.";
                return;
            }
            // Commit happens in one model call, so placed parts and replaced recesses form a
            // single undo step.
            model.CommitAutomaticRecesses(board, result.Parts, result.ReplacedRecesses);
            model.Status = $"Automatische Griffmulden: {result.Parts.Length} Teil(e) gesetzt · {result.Existing} bereits versorgte Objekte beibehalten · {(result.Notices.Length > 0 ? string.Join(" ", result.Notices) : "Abstände geprüft.")}" + (result.Parts.Length > 0 ? " Rückgängig möglich; Mulden bleiben einzeln bearbeitbar." : "");
        }
        /// <summary>
        /// Returns true if any non-recess item, placed at its proposed position, leaves the board
        /// rectangle or the board outline clip.
        /// </summary>
        private static bool StartsOutsideBoard(BoardViewModel board, IEnumerable<(ObjectViewModel Item, Point Position)> items)
        {
            var boardArea = new Rect(0, 0, board.VorschauBreite, board.VorschauHoehe);
            foreach (var (item, position) in items)
            {
                // Finger recesses are allowed to reach the edge, so only tool objects are checked.
                if (item.IsFingerRecess) continue;
                var outerBounds = item.RotatedBounds;
                outerBounds.Offset(position.X, position.Y);
                // The cheap rectangle test runs first; the exact clip test only runs for items
                // whose bounds already fit.
                if (!boardArea.Contains(outerBounds)) return true;
                var clip = board.BoardPreviewClip;
                // Tolerance is 0.005 mm converted to preview units; anything short of full
                // containment counts as outside.
                if (clip is not null && clip.FillContainsWithDetail(BoardRecessProfile.Transform(item.CreateRotatedGeometry(item.Rotation), new Matrix(1, 0, 0, 1, position.X, position.Y)), .005 * board.VorschauSkalierung, ToleranceType.Absolute) != IntersectionDetail.FullyContains) return true;
            }
            return false;
        }
        private static bool IsBoardPositionCommand(Arrangement command) => command is Arrangement.Left or Arrangement.Right or Arrangement.Top or Arrangement.Bottom or Arrangement.Center or Arrangement.CenterX or Arrangement.CenterY or Arrangement.PlaceTopLeft or Arrangement.PlaceTopRight or Arrangement.PlaceBottomLeft or Arrangement.PlaceBottomRight;

        /// <summary>
        /// With board reference switched on, board position commands work on a single group instead
        /// of the command's usual minimum.
        /// </summary>
        private int MinimumArrangementGroups(ArrangementCommand command) => AlignmentReferenceSwitch.IsChecked == true && IsBoardPositionCommand(command.Action) ? 1 : command.MinimumGroups;

        private void AlignSelectionToBoard(Arrangement command, MainWindowViewModel model, BoardViewModel board, ObjectViewModel[] items)
        {
            var bounds = ObjectBounds(items);
            if (bounds.IsEmpty) return;

            // Board objects stay inside with the same 10 mm safety distance used
            // elsewhere.
            var margin = 10 * board.VorschauSkalierung;
            double deltaX = 0, deltaY = 0;
            if (command is Arrangement.Left or Arrangement.PlaceTopLeft or Arrangement.PlaceBottomLeft) deltaX = margin - bounds.Left;
            if (command is Arrangement.Right or Arrangement.PlaceTopRight or Arrangement.PlaceBottomRight) deltaX = board.VorschauBreite - margin - bounds.Right;
            if (command is Arrangement.Top or Arrangement.PlaceTopLeft or Arrangement.PlaceTopRight) deltaY = margin - bounds.Top;
            if (command is Arrangement.Bottom or Arrangement.PlaceBottomLeft or Arrangement.PlaceBottomRight) deltaY = board.VorschauHoehe - margin - bounds.Bottom;
            // Centering uses no margin; only edge and corner placements keep the 10 mm distance.
            if (command is Arrangement.CenterX or Arrangement.Center) deltaX = board.VorschauBreite / 2 - bounds.Left - bounds.Width / 2;
            if (command is Arrangement.CenterY or Arrangement.Center) deltaY = board.VorschauHoehe / 2 - bounds.Top - bounds.Height / 2;

            // One shared shift moves every item, so the relative layout of the selection is kept.
            var shift = LimitPhotoTranslation(board, items, new Vector(deltaX, deltaY));
            var placements = items.Select(item => (item, new Point(item.X, item.Y) + shift, item.Rotation, item.RotatedBounds)).ToArray();

            // Board edge touching is disallowed here, so an arrangement that would reach the edge
            // stops at the first conflict.
            if (ApplyArrangementUntilConflict(model, board, placements, moveTogether: true, allowOutsideBoard: false))
                model.Status += " Ausrichtung am Board · relative Anordnung erhalten.";
        }

        private void BoardSizeEditStarted(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (DataContext is not MainWindowViewModel model || model.CaptureLayout() is not { } layout) return;
            // Initialize spinner text commits allow leaving a valid value in edit
            // mode, keeping the whole final edit ("1" then "10") as one undo step.
            _boardSizeBeforeEdit = layout with { BoardSize = new(layout.Board.Laenge, layout.Board.Breite), IsBoardSizeEdit = true };
        }

        private void BoardSizeEditCompleted(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Cleared before any early return so a stale snapshot can never be committed by a
            // later focus change.
            var layout = _boardSizeBeforeEdit;
            _boardSizeBeforeEdit = null;
            // Skips the commit if the selected board changed while the field had focus.
            if (layout is null || sender is not TextBox textBox || DataContext is not MainWindowViewModel model || !ReferenceEquals(layout.Board, model.SelectedBoard))
                return;
            // Pushes the typed text to the model now, because the commit below reads the updated
            // size.
            textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            if (Validation.GetHasError(textBox))
            {
                model.Status = string.Join(" ", Validation.GetErrors(textBox).Select(error => error.ErrorContent?.ToString()));
                // On a validation error the field is reset to the model value, and nothing enters
                // the undo history.
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                return;
            }
            model.CommitLayoutEdit(layout);
            // The shrink message is shown only when either dimension got smaller than it was at
            // edit start.
            if (layout.BoardSize is { } size && (layout.Board.Laenge < size.Width || layout.Board.Breite < size.Height))
                model.Status = "Board verkleinert · Objektpositionen mit 10 mm Randabstand angepasst · Werkzeugmaße unverändert · Rückgängig möglich.";
        }

        private void InitializeNewBoardDisplay()
        {
            // Display defaults are applied once per board instance, and never to boards whose
            // desktop folder is already ready.
            if (DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board || !_displayInitializedBoards.Add(board) || board.DesktopFolderReady) return;
            ShowBoardGrid.IsChecked = true;
            ShowBoardTopLayer.IsChecked = true;
            ShowBoardObjectColors.IsChecked = true;
            model.PlacementControlEnabled = false;
        }

        internal void ShowImportedBoardTemplate()
        {
            // New patterns should show their actual edges immediately, even when
            // the title-bar checkbox was switched off while browsing the list.
            ShowBoardTopLayer.IsChecked = true;
            BoardSurface.Fit();
        }

        #region LibreCAD board interface

        private void InitializeCadWorkspace()
        {
            if (AppDistribution.IsCustomer)
            {
                CadModeSwitch.Visibility = Visibility.Collapsed;
                CadModeSwitch.IsEnabled = false;
                CadToolSidebar.Visibility = Visibility.Collapsed;
                CadFileToolbar.Visibility = Visibility.Collapsed;
                return;
            }
            CadToolSidebar.IsEnabled = false;
            // F8 toggles CAD mode; key repeats and toggles during a running switch are swallowed
            // but still marked handled.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.F8) return;
                if (!e.IsRepeat && !_changingCad) CadModeSwitch.IsChecked = !(CadModeSwitch.IsChecked == true);
                e.Handled = true;
            };
            // Returning to this window triggers a reload so saves made in LibreCAD are picked up.
            Activated += (_, _) => ScheduleCadReload();
            Closed += (_, _) =>
            {
                StopCadExitWatching();
                StopCadWatching();
                _externalCad?.Dispose();
            };
        }

        private async void CadModeChanged(object sender, RoutedEventArgs e)
        {
            if (AppDistribution.IsCustomer)
            {
                CadModeSwitch.IsChecked = false;
                return;
            }
            if (BoardToolSidebar is null) return;
            // A re-entrant change during a running switch is reverted to the state already being
            // applied.
            if (_changingCad)
            {
                CadModeSwitch.IsChecked = _cadRequestedState;
                return;
            }
            _cadRequestedState = CadModeSwitch.IsChecked == true;
            _changingCad = true;
            try
            {
                if (CadModeSwitch.IsChecked == true)
                {
                    var model = DataContext as MainWindowViewModel ?? throw new InvalidOperationException("Wähle zuerst eine Einlage aus.");
                    var board = model.SelectedBoard ?? throw new InvalidOperationException("Wähle zuerst eine Einlage aus.");
                    var executable = ExternalCadSession.FindExecutable();
                    if (executable is null)
                    {
                        var dialog = new OpenFileDialog
                        {
                            Title = "LibreCAD.exe auswählen",
                            Filter = "LibreCAD|LibreCAD.exe",
                            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                        };
                        if (dialog.ShowDialog(this) != true)
                        {
                            _cadRequestedState = false;
                            CadModeSwitch.IsChecked = false;
                            return;
                        }
                        executable = dialog.FileName;
                    }
                    // In-app tools are finished before the view swaps, so no half-done edit
                    // survives into CAD mode.
                    StopCadTools();
                    SetCadView(true);
                    CadToolSidebar.IsEnabled = false;
                    model.Status = "CAD-Arbeitsdatei und Sicherung werden vorbereitet …";
                    var drawing = await model.PrepareCadDrawing(board);
                    var state = ProjectStorage.Capture(model, false);
                    // Preparing the working copy and backup runs off the UI thread; the project
                    // state is captured first on the UI thread.
                    var session = await Task.Run(() => ExternalCadSession.Prepare(drawing, state));
                    session.Start(executable);
                    // The previous session is disposed only after the new one has started.
                    _externalCad?.Dispose();
                    _externalCad = session;
                    _cadBoard = board;
                    _cadObjects = Array.Empty<ObjectViewModel>();
                    _cadLabels = Array.Empty<BoardLabelViewModel>();
                    _cadLines = Array.Empty<StoredBoardLine>();
                    StartCadWatching();
                    StartCadExitWatching(session);
                    ShowCadWorkingFile(session);
                    SetCadView(true);
                    model.Status = "LibreCAD zum Zeichnen geöffnet. Strg+S übernimmt die Objekte, schließt LibreCAD und kehrt zu Board IT zurück.";
                    return;
                }
                // When switching off, saved drawings are imported first; only if something was
                // imported is the session closed through the completion path.
                if (await ImportSavedCadDrawing())
                {
                    await CompleteSavedCadSession();
                    return;
                }
                else if (DataContext is MainWindowViewModel model)
                    model.Status = "CAD-Bearbeitung beendet. Es liegen keine neuen gespeicherten CAD-Objekte vor.";
                ReleaseCadMode();
            }
            catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or System.Text.Json.JsonException or System.ComponentModel.Win32Exception or System.Runtime.InteropServices.COMException)
            {
                // After a failure the switch reflects whether a session still exists, not what was
                // requested.
                _cadRequestedState = _externalCad is not null;
                CadModeSwitch.IsChecked = _cadRequestedState;
                SetCadView(_cadRequestedState);
                MessageBox.Show(this, exception.Message, "CAD-Verbindung", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _changingCad = false;
                // Both CAD toolbars are enabled only while a session object is held.
                CadToolSidebar.IsEnabled = CadFileToolbar.IsEnabled = _externalCad is not null;
                // Runs on every exit path so a LibreCAD process that has already closed is always
                // handled.
                await ReturnFromClosedCad();
            }
        }

        private void StopCadTools()
        {
            // Finish the active in-app tool before the shared preview controls
            // move to another editor mode. Measurements are not design data and
            // would otherwise stay visible above the board during CAD editing.
            BoardSurface.PanModeEnabled = false;
            StopGeometryTool(true);
            FinishRecessPlacement(true);
            FinishLabelPlacement(true);
            CloseLabelEntry();
            ClearLayoutDepth();
            BoardSurface.ClearMeasurement();
            ProtectionOverlay.IsDrawing = false;
        }

        private void SetCadView(bool active)
        {
            BoardToolSidebar.IsEnabled = !active;
            BoardToolSidebar.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
            CadToolSidebar.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            CadToolSidebar.IsEnabled = active;
            BoardFileToolbar.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
            CadFileToolbar.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            CadFileToolbar.IsEnabled = active && !_changingCad;
            BoardFileToolbar.IsEnabled = BoardSurface.IsEnabled = BoardProjectToolbar.IsEnabled = !active;
            DimensionOverlay.IsEnabled = ProtectionOverlay.IsEnabled = !active;
            CadModeSwitch.Content = active ? "CAD aktiv · F8 zurück" : "CAD-Modus · F8";
        }

        private void ReleaseCadMode()
        {
            StopCadExitWatching();
            StopCadWatching();
            SetCadView(false);
            _externalCad?.Dispose();
            _externalCad = null;
            _cadBoard = null;
            _cadObjects = Array.Empty<ObjectViewModel>();
            _cadLabels = Array.Empty<BoardLabelViewModel>();
            _cadLines = Array.Empty<StoredBoardLine>();
            BoardSurface.Fit();
            BoardSurface.Focus();
        }

        private void ReturnToBoardEditor()
        {
            _cadRequestedState = false;
            CadModeSwitch.IsChecked = false;
            ReleaseCadMode();
            // The process has just exited; bring Board IT back in front using the
            // normal window lifecycle rather than leaving a hidden top-most state.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Maximized;
            Activate();
            BoardSurface.Focus();
        }

        private async Task CompleteSavedCadSession()
        {
            var session = _externalCad;
            if (session is null) return;
            // Watching stops before closing, so the final save does not trigger a second import.
            StopCadWatching();
            bool closed = false;
            try
            {
                // LibreCAD commonly remains open with Strg+S saves after Board IT
                // has finished the drawing. Closing its main window is the
                // explicit back-navigation.
                closed = await session.CloseAfterImport();
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException)
            {
                Trace.TraceWarning("LibreCAD schließen: {0}", exception.Message);
            }
            ReturnToBoardEditor();
            // Objects are already imported even if LibreCAD did not close, so only the status line
            // mentions it.
            if (!closed && DataContext is MainWindowViewModel model)
                model.Status += " LibreCAD wartet noch auf das Schließen oder eine Rückfrage; die gespeicherten Objekte wurden übernommen.";
        }

        private void ShowExternalCad(object sender, RoutedEventArgs e)
        {
            try { _externalCad?.Focus(); }
            catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
            { MessageBox.Show(this, exception.Message, "LibreCAD", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void ShowCadWorkingFile(ExternalCadSession session)
        {
            CadFileInfo.Text = (session.SourcePath is null ? "" : $"Vorlage (unverändert):\n{session.SourcePath}\n\n")
                + $"Arbeitskopie:\n{session.DrawingPath}\n\n"
                + $"Sicherung:\n{session.BackupPath}";
        }

        #endregion
    }
}
