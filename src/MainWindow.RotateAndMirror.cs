using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class MainWindow : Window
{
    private void PersonalSurfaceMenuClick(object sender, RoutedEventArgs args)
    {
        var menu = PersonalSurfaceOptionsMenu;
        menu.PlacementTarget = ResetPersonalLayoutButton;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        // Handlers and extra items are attached only on the first open; repeating this would add
        // duplicate entries and double event calls.
        if (_personalSurfaceMenuInitialized)
        {
            menu.IsOpen = true;
            return;
        }
        _personalSurfaceMenuInitialized = true;
        foreach (var option in new[] { AlignFloatingButtons, ShowFloatingCommandGrid })
        {
            option.Checked += (_, _) => SurfaceOptionChanged();
            option.Unchecked += (_, _) => SurfaceOptionChanged();
        }
        var sendLayout = new MenuItem { Header = "Anordnung speichern / weitergeben", Icon = new TextBlock { Text = "⇧" } };
        var loadLayout = new MenuItem { Header = "Anordnung laden", Icon = new TextBlock { Text = "⇩" } };
        var reset = new MenuItem { Header = "Grundstellung wiederherstellen", Icon = new TextBlock { Text = "↺" } };
        sendLayout.Click += async (_, _) => await TransferSurfaceLayout(true);
        loadLayout.Click += async (_, _) => await TransferSurfaceLayout(false);
        reset.Click += (_, _) => ResetPersonalArrangementClick(ResetPersonalLayoutButton, new RoutedEventArgs());
        menu.Items.Add(new Separator());
        menu.Items.Add(sendLayout);
        menu.Items.Add(loadLayout);
        menu.Items.Add(new Separator());
        menu.Items.Add(reset);
        menu.IsOpen = true;
    }

    private void SurfaceOptionChanged()
    {
        // Unchecking the command grid also hides the position grid that depends on it.
        if (ShowFloatingCommandGrid.IsChecked is not true) ShowFloatingPositionGrid(false);
        if (Application.Current is App { UserPreferences: { } preferences })
            preferences.SurfaceOptionsChanged();
    }

    private async Task TransferSurfaceLayout(bool save)
    {
        if (Application.Current is not App { UserPreferences: { } preferences }
            || DataContext is not MainWindowViewModel model) return;
        const string filter = "Board IT-Anordnung|*.boarditlayout";
        string? path;
        if (save)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Persönliche Anordnung speichern und weitergeben",
                Filter = filter, DefaultExt = ".boarditlayout",
                FileName = "Persönliche_Anordnung.boarditlayout"
            };
            if (dialog.ShowDialog(this) != true) return;
            path = dialog.FileName;
        }
        else
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Persönliche Anordnung laden", Filter = filter, CheckFileExists = true
            };
            if (dialog.ShowDialog(this) != true) return;
            path = dialog.FileName;
        }
        // Disabled during file I/O so a second transfer cannot start while one is running.
        ResetPersonalLayoutButton.IsEnabled = false;
        try
        {
            if (save) await preferences.ExportSurfaceLayout(path);
            else await preferences.ImportSurfaceLayout(path);
            model.Status = save
                ? $"Persönliche Anordnung gespeichert; diese Datei kann weitergegeben werden: {path}"
                : "Persönliche Anordnung für den aktuellen Ansprechpartner geladen.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or ArgumentException or InvalidOperationException
            or System.Runtime.InteropServices.COMException)
        {
            model.Status = $"Persönliche Anordnung konnte nicht {(save ? "gespeichert" : "geladen")} werden: {ex.Message}";
        }
        finally { ResetPersonalLayoutButton.IsEnabled = true; }
    }

    private void CancelActiveBoardTool(object sender, KeyEventArgs e)
    {
        // Respects an earlier handler that has already used Escape.
        if (e.Key != Key.Escape || e.Handled) return;
        // Escape cancels the innermost activity first: an active recess curve drag or freehand
        // stroke, then a started recess, then the general tools.
        if (_recessCurveDrag != null || _recessFreehand)
        {
            _recessCurveDrag = null; _recessFreehand = false;
            RecessResizePreview.Children.Clear();
            if (BoardSurface.IsMouseCaptured) BoardSurface.ReleaseMouseCapture();
            e.Handled = true;
        }
        else if (ResetStartedRecess()) e.Handled = true;
        else if (_recessBoard == null && _geometryTool == null && _labelBoard == null
            && !BoardSurface.IsMeasuring && !BoardSurface.PanModeEnabled
            && !ProtectionOverlay.IsDrawing && !MeasureBadgeEditing)
            return;
        else
        {
            if (_measureLabelDrag != null) CancelMeasureLabelDrag();
            MeasureBadgeEditing = false;
            StopCadTools();
            UpdateProtectionButton();
            BoardSurface.Focus();
            if (DataContext is MainWindowViewModel model) model.Status = "Aktives Werkzeug beendet.";
            e.Handled = true;
        }
    }

    private void PrepareExclusiveBoardTool(System.Windows.Controls.Primitives.ButtonBase selected)
    {
        BoardSurface.PanModeEnabled = false;
        // Switching tools stops every other exclusive tool; the selected tool's own state is left
        // alone so a second click on it can toggle it.
        if (_geometryTool is { } tool && tool.Button != selected) StopGeometryTool(true);
        if (selected != RecessButton) FinishRecessPlacement(true);
        if (selected != LabelButton) { FinishLabelPlacement(true); CloseLabelEntry(); }
        // Measure and dimension share the measurement state, so neither one clears it.
        if (selected != BoardMeasureButton && selected != BoardDimensionButton) BoardSurface.ClearMeasurement();
        if (selected != ProtectionFrameButton) { ProtectionOverlay.IsDrawing = false; UpdateProtectionButton(); }
    }

    private void ApplyManualRotation(MainWindowViewModel model, BoardViewModel board,
        IEnumerable<(ObjectViewModel Object, Point Pivot, double Angle, Rect ClearanceAnchor)> placements, string status)
    {
        // Ignores results that arrive after the user switched boards.
        if (model.SelectedBoard != board) return;
        var changes = placements.ToArray();
        // A single stale object or non-finite angle or pivot rejects the whole batch, so a group
        // is never half rotated.
        if (changes.Length == 0 || changes.Any(change => !board.Objekte.Contains(change.Object)
            || !double.IsFinite(change.Angle)
            || !double.IsFinite(change.Pivot.X) || !double.IsFinite(change.Pivot.Y)))
            return;
        // Any real angle change under arrangement frames goes through the conflict-checked path
        // instead of being applied directly; 1e-8 treats float noise as no rotation.
        if (RespectArrangementFrames && changes.Any(change => Math.Abs(change.Angle - change.Object.Rotation) > 1e-8))
        {
            ApplyArrangementUntilConflict(model, board, changes, true, false, false, true);
            return;
        }
        if (RespectArrangementFrames)
        {
            var movable = changes.Where(change => !change.Object.IsFingerRecess && !change.Object.IsEdgeRecess)
                .Select(change => (
                    Object: change.Object,
                    Original: new Point(change.Object.X, change.Object.Y)))
                .ToArray();
            // The requested translation is taken from the first change only; every pivot is then
            // shifted by the same clamped difference so the group moves rigidly.
            var requested = changes[0].Pivot - new Point(changes[0].Object.X, changes[0].Object.Y);
            if (movable.Length > 0)
            {
                // Finger and edge recesses are excluded from the movement limit, so they follow
                // the clamped move without constraining it. If every object is a recess, the
                // pivots stay unclamped.
                var requiredMove = new BoardPhotoMovementLimit(board, movable, true).Clamp(requested, default);
                changes = changes.Select(change => (change.Object, change.Pivot + requiredMove - requested,
                    change.Angle, change.ClearanceAnchor)).ToArray();
            }
        }
        // Undo start is captured only when no rotation drag is active; during a drag the drag owns
        // the undo step, so CommitLayoutEdit receives null here.
        MainWindowViewModel.LayoutState? rotationStart = _rotationDrag is null ? model.CaptureLayout() : null;
        // The old clearance display is cleared before objects move so it never shows positions
        // from before the edit.
        ClearanceOverlay.Clear();
        foreach (var change in changes)
        {
            change.Object.X = change.Pivot.X;
            change.Object.Y = change.Pivot.Y;
            change.Object.Rotation = change.Angle;
        }
        model.CommitLayoutEdit(rotationStart);
        model.Status = status;
        ClearanceOverlay.ShowPlacement(board, changes.Select(change => change.Object), false);
        // During a drag the full clearance refresh is skipped; it is left until the drag ends.
        if (_rotationDrag is null) model.RefreshArrangementClearance(board);
    }

    /// <summary>
    /// Falls back to 0.2 degrees when the step text is not a positive finite number, and caps it at
    /// 360, so "720" rotates by 360.
    /// </summary>
    private double ArrangementRotationDegrees
        => double.TryParse(PlacementStep.Text, out var value) && double.IsFinite(value) && value > 0
            ? Math.Min(value, 360) : 0.2;

    /// <summary>
    /// Keyboard rotation uses the typed step only when incremental placement and incremental
    /// rotation are both on; otherwise it uses the fine 0.2 degree step.
    /// </summary>
    private double KeyboardRotationStep => IncrementalPlacement.IsChecked == true
        && IncrementalRotate.IsChecked == true ? ArrangementRotationDegrees : 0.2;

    private void RotateByArrangementStep(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board
            || sender is not Button { Tag: string button }) return;
        var selected = PlacementGroups(board, model.SelectedBoardObjects, requireMember: true)
            .SelectMany(group => group).Distinct().ToArray();
        if (selected.Length == 0)
        {
            model.Status = "Wähle die zu drehenden Objekte.";
            return;
        }
        RotateTogether(model, board, selected, button == "TurnLeftStep" ? -ArrangementRotationDegrees : ArrangementRotationDegrees);
        BoardSurface.Focusable = true;
        BoardSurface.Focus();
    }

    private void RotateBy45(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board
            || sender is not Button { Tag: string button })
        {
            return;
        }
        // Unlike the step rotation, this list is not passed through Distinct, so an object in two
        // groups appears twice.
        RotateTogether(model, board, PlacementGroups(board, model.SelectedBoardObjects,
            requireMember: true).SelectMany(group => group).ToArray(),
            button == "TurnLeft45" ? -45 : 45);
        BoardSurface.Focusable = true;
        BoardSurface.Focus();
    }

    private void MirrorBoardSelection(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel { SelectedBoard: { } board } model
            || sender is not Button { Tag: string axis }) return;
        var originals = PlacementGroups(board, model.SelectedBoardObjects, requireMember: true)
            .SelectMany(group => group).Distinct().ToArray();
        if (originals.Length == 0)
        {
            model.Status = "Wähle die zu spiegelnden Objekte.";
            return;
        }
        // The mirror axis runs through the centre of the combined bounds, so the selection flips
        // in place; for bounds at (10,20) sized 40×60 the centre is (30,50).
        var cluster = ObjectBounds(originals);
        var axisCenter = cluster.TopLeft + new Vector(cluster.Width / 2d, cluster.Height / 2d);
        var reflect = Matrix.Identity;
        // The centre is in preview pixels and is divided by the board's preview scale, because the
        // reflection is appended to poses in polygon units.
        reflect.ScaleAt(axis == "MirrorX" ? -1 : 1, axis == "MirrorY" ? -1 : 1,
            axisCenter.X / board.VorschauSkalierung, axisCenter.Y / board.VorschauSkalierung);
        try
        {
            // All replacements are built before the board is touched, so an exception leaves the
            // board unchanged.
            var replacements = originals.Select(item =>
            {
                var pose = BoardGeometryEdit.PolygonTransform(item, board.VorschauSkalierung);
                pose.Append(reflect);
                var polygons = item.Polygone.Select(polygon => polygon with
                {
                    Contour = BoardGeometryEdit.TransformPolygon(polygon.Contour, pose),
                    MachiningLines = polygon.MachiningLines.Select(line =>
                    {
                        var start = pose.Transform(line.Start);
                        var end = pose.Transform(line.End);
                        return new StoredBoardLine(start.X, start.Y, end.X, end.Y);
                    }).ToArray()
                }).ToArray();
                return (original: item, replacement: BoardGeometryEdit.Placement(board, item.Name,
                    polygons, item, null, 0, true, true, default));
            }).ToArray();
            var start = model.CaptureLayout();
            // Depth label updates are paused while each object is swapped in its own slot, which
            // keeps list order and avoids a relabel per item.
            using (board.PauseDepthLabelUpdates())
                foreach (var (original, replacement) in replacements)
                    board.Objekte[board.Objekte.IndexOf(original)] = replacement;
            // Selection moves to the first replacement because the originals are no longer on the
            // board.
            model.SelectedBoardObject = replacements[0].replacement;
            model.CommitLayoutEdit(start);
            model.Status = "Auswahl gespiegelt.";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or
            System.Runtime.InteropServices.COMException)
        {
            model.Status = ex.Message;
        }
        BoardSurface.Focusable = true;
        BoardSurface.Focus();
    }

    private void ShowUserGuide(object sender, RoutedEventArgs e) => UserGuideWindow.Open(this);

    public bool MeasureBadgeEditing
    {
        get => (bool)GetValue(MeasureBadgeEditingProperty);
        set => SetValue(MeasureBadgeEditingProperty, value);
    }

    private void EditMeasureBadges(object sender, RoutedEventArgs e)
    {
        // Only generates when editing is on and badges are not yet generated, so repeated edit
        // clicks do not regenerate.
        if (!MeasureBadgeEditing || DataContext is not MainWindowViewModel { SelectedBoard: { } board }
            || board.MeasureBadgesGenerated)
            return;
        GenerateMeasureBadges(sender, e);
    }

    private async void GenerateMeasureBadges(object sender, RoutedEventArgs e)
    {
        // The flag blocks reentry while the awaited render yield lets other clicks through.
        if (_generatingMeasureBadges || DataContext is not MainWindowViewModel model
            || model.SelectedBoard is not { } board || board.IsObjectDragActive || board.Objekte.Count == 0) return;
        _generatingMeasureBadges = true;
        using var activity = OperationActivity.Current.Begin("Maßbuttons nach Platzierungsregeln erzeugen …");
        if (sender is Button button) button.IsEnabled = false;
        try
        {
            // Yield heavy bitmap rendering, but keep the busy flag around the work.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            // Stops if the board changed during the yield.
            if (model.SelectedBoard != board) return;
            ShowBoardDimensions.IsChecked = true;
            board.GenerateMeasureBadges();
            model.Status = "Maßbuttons erzeugt · weitere Objektänderungen schalten wieder auf schwarze Zahlen um.";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or System.Runtime.InteropServices.COMException)
        {
            // A failure resets partly generated badges and restores the plain depth labels.
            board.ResetGeneratedMeasureBadges();
            board.UpdateDepthLabels();
            model.Status = $"Maßbuttons konnten nicht erzeugt werden: {ex.Message}";
        }
        finally
        {
            _generatingMeasureBadges = false;
            if (sender is Button b) b.IsEnabled = true;
            RefreshMeasureBadgeButton();
            _folderCommandStrip?.RefreshAvailability();
        }
    }
}
