using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using system = System;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using NetPath = System.IO.Path;
using WpfAlign = System.Windows.HorizontalAlignment;
using WpfColor = System.Windows.Media.Color;
using WpfPanel = System.Windows.Controls.StackPanel;
using WpfPoint = System.Windows.Point;
using WpfShapes = System.Windows.Shapes;
using WpfVector = System.Windows.Vector;
using WpfVAlign = System.Windows.VerticalAlignment;

namespace ShadowBoardDesigner;

public partial class MainWindow : Window
{
    private (string Label, ParametricFigureDefinition Figure, ClosedPolyline Contour) DrawBoardShape(GeometrySession session, WpfPoint first, WpfPoint second)
    {
        Rect drag = new(first, second);
        WpfVector direction = second - first;
        double span = direction.Length;
        WpfPoint origin = drag.TopLeft;
        double rotation = 0;
        ParametricFigureDefinition figure;
        string label;
        switch (session.Tool)
        {
            case GeometryTool.Circle:
                label = "Kreis";
                // The circle's diameter is the drag length, centred on the middle of the drag.
                // Dragging from (0,0) to (30,40) gives span 50, centre (15,20) and origin
                // (-10,-5).
                origin = first + direction / 2 - new WpfVector(span / 2, span / 2);
                figure = new(ParametricFigureKind.Circle, span, span, 0);
                break;
            case GeometryTool.Polygon:
                label = "Mehreck";
                // The first point is the centre and the drag length is the radius, so the figure
                // is 2·span wide. The drag direction sets the rotation: dragging straight right
                // gives 0°.
                origin = first - new WpfVector(span, span);
                rotation = Math.Atan2(direction.Y, direction.X) * 180 / Math.PI;
                // If no side count is selected, six sides are used.
                figure = new(ParametricFigureKind.RegularPolygon, 2 * span, 2 * span, 0, CornerRadiusMm: 2, Sides: (int)(BoardPolygonSides.SelectedItem ?? 6));
                break;
            default:
                label = "Rechteck";
                figure = new(ParametricFigureKind.Rectangle, drag.Width, drag.Height, 0, CornerRadiusMm: 2);
                break;
        }
        return (label, figure, BoardGeometryEdit.Draw(figure, origin, rotation));
    }

    /// <summary>
    /// While the orthogonal modifier is held, the end point snaps to the axis that the drag is
    /// closer to.
    /// </summary>
    private static WpfPoint CutEnd(WpfPoint first, WpfPoint end) => OrthogonalInput.IsHeld
        ? OrthogonalInput.Constrain(end, first, OrthogonalInput.IsHorizontal(end - first))
        : end;

    public bool IsGuideToolActive => (bool)GetValue(IsGuideToolActiveProperty);

    private void CommitInsertName(object sender, RoutedEventArgs e)
    {
        // Pushes the pending text into the binding first, so the commit sees the typed name even
        // before the box loses focus.
        BoardName.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (DataContext is MainWindowViewModel { SelectedBoard: { } board } model)
        {
            model.CommitBoardName(board);
        }
    }

    private void InsertNameKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        CommitInsertName(sender, e);
        // Marks Enter as handled so it does not trigger anything else, such as a default button.
        e.Handled = true;
    }

    private async void ArrangeIntelligently(object sender, RoutedEventArgs e)
    {
        if (_intelligentArrangementRunning
            || sender is not Button button
            || DataContext is not MainWindowViewModel model
            || model.SelectedBoard is not { } board)
        {
            return;
        }

        // Finger recesses follow the object they belong to, so only fixed placement groups are
        // arranged.
        ObjectViewModel[][] groups = PlacementGroups(
                board,
                board.Objekte.ToHashSet(),
                true,
                fixedOnly: true)
            .ToArray();
        if (groups.Length == 0)
        {
            model.Status = "Keine beweglichen Objekte für die KI-Anordnung vorhanden.";
            return;
        }

        // The handler is async void, so this flag together with the disabled button blocks a
        // second run while the first is still awaiting.
        _intelligentArrangementRunning = true;
        button.IsEnabled = false;
        var applied = new LayoutApplyState { board = board, owner = this, model = model };
        using System.IDisposable? activity = OperationActivity.Current.Begin(
            "KI-Anordnung · Packungen und geordnete Varianten vergleichen …");
        try
        {
            model.Status = "KI-Anordnung läuft: vorhandene Positionen, Ausrichtung und Konturabstände werden geprüft …";
            // Yield at ContextIdle so the status text is rendered before the heavy preparation
            // starts.
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            // Without a captured layout nothing is changed. The finally block still clears the
            // running flag and re-enables the button.
            if (model.CaptureLayout() is null)
            {
                return;
            }

            double scale = board.VorschauSkalierung;
            if (!double.IsFinite(scale) || scale <= 0)
            {
                throw new ArgumentException("Für die KI-Anordnung fehlt ein gültiger Boardmaßstab.");
            }
            (double Length, double Width) boardSize = (board.Laenge, board.Breite);
            var boardCorners = board.Corners;
            var boardContours = board.BoardContours.ToArray();
            var saved = board.Objekte.Select(o => (o, o.X, o.Y, o.Rotation, o.VorschauBreite, o.VorschauHoehe, o.Kontur)).ToArray();
            Rect area = new(0, 0, board.VorschauBreite, board.VorschauHoehe);
            Geometry material = board.BoardPreviewClip?.CloneCurrentValue() ?? new RectangleGeometry(area);
            // Freezing makes the geometry immutable, which WPF requires before a Geometry may be
            // read from another thread.
            material.Freeze();
            // Everything the background arrangement reads is copied into the state first: the
            // variants of each group, the fixed obstacles and the label areas.
            var state = new dz
            {
                scale = scale,
                members = groups.SelectMany(g => g).ToHashSet(),
                conflicts = new BoardClearanceCheck().Check(board).Conflicts,
                originals = groups.Select(ObjectBounds).ToArray(),
                circles = groups.Select(g => g.All(item => item.CircleDiameterMm() > 0)).ToArray(),
                labelBounds = board.Labels.Select(label => new Rect(label.Left, label.Top, label.Width, label.Height)).ToArray(),
                area = area,
                material = material,
                preferOriginal = IntelligentKeepPlacement.IsChecked == true,
                dnz = applied,
            };
            state.choices = groups.Select(state.IntelligentChoices).ToArray();
            state.fixedShapes = board.Objekte.Where(state.IsFixedObstacle).Select(state.FixedShape).ToArray();
            HashSet<ObjectViewModel> members = state.members;
            bool[] circles = state.circles;
            bool preferOriginal = state.preferOriginal;

            state.calculated = await Task.Run(state.ArrangeChoices);

            // The board may have been edited or switched while the arrangement ran in the
            // background. Compare every snapshot taken before the await, and discard the result if
            // anything differs, so positions computed for a stale layout are never written back.
            if (model.SelectedBoard != board
                || boardSize != (board.Laenge, board.Breite)
                || boardCorners != board.Corners
                || !boardContours.SequenceEqual(board.BoardContours)
                || saved.Length != board.Objekte.Count
                || saved.Any(applied.HasChanged)
                || !state.labelBounds.SequenceEqual(board.Labels.Select(label => new Rect(label.Left, label.Top, label.Width, label.Height))))
            {
                model.Status = "Das Layout wurde während der KI-Anordnung verändert. Bitte erneut starten.";
                return;
            }

            IntelligentBoardArrangement.Result result = state.calculated.Item2;
            state.positions = result.Positions.ToDictionary(position => position.Block);
            state.planned = state.choices.SelectMany(state.PlannedPoses).ToArray();
            RunBoardAlignment(state.ApplyPlanned);

            if (!applied.layoutApplied)
            {
                model.Status = "KI-Anordnung nicht übernommen: Es konnte keine aktuelle Objektplatzierung angewandt werden. Die bisherige Anordnung bleibt erhalten.";
                return;
            }
            // Read before SelectLayoutItems and the clearance refresh run, because the status may
            // change afterwards and this text is appended to the final summary.
            string placementSummary = model.Status;
            model.SelectLayoutItems(members, members.First());
            foreach (ObjectViewModel item in members)
            {
                item.HideIdealFrame();
            }
            model.RefreshArrangementClearance(board);
            model.PersistPhotoArrangement();
            int adjusted = saved.Count(state.HasMoved);
            model.Status = $"KI-Anordnung: {members.Count} vorhandene Objekte geprüft · {adjusted} angepasst · " +
                (preferOriginal ? "vorhandene Platzierung bevorzugt · " : "") +
                "Kopf/Schaft-Versatz mit bevorzugt zwei bündigen Wechselreihen · " +
                "passende Paare bündig/mittig ausgerichtet, soweit konfliktfrei möglich · " +
                "Ausrichtung beibehalten, Feindrehungen nur bei Bedarf · " +
                (circles.Any(circle => circle) ? "Kreise in vorgegebenen Reihen/Spalten mit unveränderter Zuordnung · " : "") +
                (result.RelaxedCirclePatterns > 0 ? $"Bei {result.RelaxedCirclePatterns} Kreismuster(n) reicht der Platz nicht für die Mindestabstände; Abstandsüberwachung für deren Platzierung ausgesetzt, Konflikte bitte prüfen · " : "") +
                (result.Unresolved > 0 ? $"{result.Unresolved} Gruppe(n) mit verbleibendem Konflikt; Zeitlimit/Platz prüfen · " : "") +
                (result.UnalignedRows > 0 ? $"{result.UnalignedRows} obere Reihe(n) noch nicht bündig; Platz/Abstände prüfen · " : "") +
                $"{placementSummary} Rückgängig möglich.";

            if (IntelligentAddRecesses.IsChecked == true)
            {
                // Kept so the placement summary survives the status messages written during recess
                // planning.
                string placementNotice = model.Status;
                try
                {
                    await PlanAutomaticRecesses(model, board);
                }
                catch (system::Exception ex)
                    when (ex is ArgumentException or InvalidOperationException or COMException)
                {
                    model.Status = $"KI-Objektanordnung übernommen. Automatische Griffmulden konnten nicht abgeschlossen werden: {ex.Message} {placementNotice}";
                    return;
                }
                string recessSummary = model.Status;
                // Incompleteness is detected by this exact marker text in the status. Changing the
                // wording where the status is produced breaks this check.
                bool recessPlanningIncomplete = recessSummary.Contains("Nicht vollständig:", StringComparison.Ordinal);
                int clearanceConflicts = model.RefreshArrangementClearance(board);
                model.Status = $"{(recessPlanningIncomplete || clearanceConflicts > 0 || result.UnalignedRows > 0 ? "KI-Anordnung noch nicht vollständig" : "KI-Anordnung abgeschlossen")} · {clearanceConflicts} Abstandskonflikt(e) · {recessSummary} {placementNotice}";
            }
            BoardSurface.Focus();
        }
        catch (system::Exception ex)
            when (ex is ArgumentException or InvalidOperationException or COMException)
        {
            model.Status = (applied.layoutApplied
                ? "KI-Anordnung übernommen; Abschluss prüfen: "
                : "KI-Anordnung nicht übernommen: ") + ex.Message;
        }
        finally
        {
            _intelligentArrangementRunning = false;
            button.IsEnabled = true;
        }
    }

    private static PreparedChoice Prepare(IntelligentChoice choice, double scale)
    {
        var scope = new PreparationScope { choice = choice, scale = scale };
        Geometry[] frames = choice.Bodies.Select(scope.FrameOf).ToArray();
        // Every pair of bodies that are not connected must not overlap. The tolerance of .005
        // controls curve flattening, and areas up to .0001 count as mere touching rather than a
        // conflict.
        for (int a = 0; a < frames.Length; a++)
        {
            for (int b = a + 1; b < frames.Length; b++)
            {
                if (!choice.Connected[a, b]
                    && frames[a].Bounds.IntersectsWith(frames[b].Bounds)
                    && Geometry.Combine(frames[a], frames[b], GeometryCombineMode.Intersect, null, .005, ToleranceType.Absolute).GetArea() > .0001)
                {
                    throw new ArgumentException("Eine gebundene Gruppe enthält einen Abstandskonflikt. Bindung lösen oder den Abstand innerhalb der Gruppe korrigieren.");
                }
            }
        }
        // Aggregate throws InvalidOperationException when there are no bodies, so a choice needs
        // at least one body. The same holds for Margins.Max below.
        Rect bounds = frames.Select(frame => frame.Bounds).Aggregate(Rect.Union);
        // The pose moves the group so its combined bounds start at (0, 0). The arrangement works
        // in that normalized frame.
        Vector shift = -(WpfVector)bounds.TopLeft;
        scope.pose = new Matrix(1, 0, 0, 1, shift.X, shift.Y);
        scope.frames = frames;
        var shapes = choice.Bodies.Select(scope.ShapeOf).ToArray();
        double margin = choice.Margins.Select(scope.LabelMargin).Max();
        return new(new(bounds.Size, margin, shapes, bounds.TopLeft), shift);
    }

    private async void SaveBoardInterimClick(object sender, RoutedEventArgs args)
    {
        if (DataContext is not MainWindowViewModel model || sender is not Button button)
        {
            return;
        }

        // SetCurrentValue leaves the IsEnabled binding in place. UpdateTarget in the finally block
        // restores the bound value even if saving throws.
        button.SetCurrentValue(UIElement.IsEnabledProperty, false);
        try
        {
            await model.SaveBoardInterim();
        }
        finally
        {
            button.GetBindingExpression(UIElement.IsEnabledProperty)?.UpdateTarget();
        }
    }

    private void ToggleLabelPlacement(object sender, RoutedEventArgs e)
    {
        // A second click cancels both an active placement and an open text entry, instead of
        // starting a new placement.
        if (_labelBoard is not null || _labelEntry is not null)
        {
            FinishLabelPlacement();
            CloseLabelEntry();
            return;
        }
        if (DataContext is not MainWindowViewModel { SelectedBoard: { } board } model)
        {
            return;
        }
        // Other board tools and any recess placement are ended first, so only one tool reacts to
        // clicks on the surface.
        PrepareExclusiveBoardTool(LabelButton);
        StopGeometryTool();
        if (_recessBoard is not null) FinishRecessPlacement();
        BoardSurface.ClearMeasurement();
        ClearLayoutDepth();
        _labelBoard = board;
        LabelPlacementOptions.Visibility = Visibility.Visible;
        LabelButton.Content = "Beschriftung abbrechen";
        LastUsedButton.SetIsLastUsed(LabelButton, true);
        BoardSurface.Cursor = System.Windows.Input.Cursors.Cross;
        BoardSurface.Focusable = true;
        BoardSurface.Focus();
        model.Status = "Position der Beschriftung auf der Einlage anklicken · Esc bricht ab.";
    }

    private void FinishLabelPlacement(bool resetCursor = true)
    {
        _labelBoard = null;
        LabelPlacementOptions.Visibility = Visibility.Collapsed;
        LabelButton.Content = "Beschriftung";
        LastUsedButton.SetIsLastUsed(LabelButton, false);
        // Pass false when another tool is about to set its own cursor.
        if (resetCursor) BoardSurface.Cursor = null;
    }

    private void LabelKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the innermost state first: the open text entry, then a running drag, then
        // placement mode itself.
        if (e.Key == Key.Escape && _labelEntry is not null)
        {
            CloseLabelEntry();
            if (DataContext is MainWindowViewModel entryModel)
            {
                entryModel.Status = "Beschriftung abgebrochen.";
            }
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && _labelDrag is { } drag)
        {
            ClearLabelDrag();
            // The drag state is cleared before releasing capture, so any handler that fires on
            // lost capture no longer sees an active drag.
            drag.Element.ReleaseMouseCapture();
            e.Handled = true;
            return;
        }
        if (e.Key != Key.Escape || _labelBoard is null)
        {
            return;
        }

        FinishLabelPlacement();
        if (DataContext is MainWindowViewModel model)
        {
            model.Status = "Beschriftung abgebrochen.";
        }
        e.Handled = true;
    }
}
