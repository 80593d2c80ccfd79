using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
namespace ShadowBoardDesigner;
public partial class MainWindow : Window
{
    /// <summary>
    /// Adds the entered allowance to every selected object's outer contours, leaving interior
    /// contours unchanged. The replacements are committed as one undoable layout edit, and only if
    /// at least one object actually changed.
    /// </summary>
    private void ApplyBoardContourAllowance(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel ||
            viewModel.SelectedBoard is not { } board)
        {
            return;
        }

        ObjectViewModel[] selected = [.. board.Objekte.Where(viewModel.SelectedBoardObjects.Contains)];
        if (selected.Length == 0)
        {
            viewModel.Status = "Wähle ein oder mehrere Objekte für die Konturzugabe.";
            return;
        }

        double? entered = ContourAllowanceDialog.Ask(this);
        // Zero or near-zero input is treated as a cancel, so no edit is recorded.
        if (entered is not { } amount || Math.Abs(amount) < 0.000000001)
        {
            return;
        }

        try
        {
            (ObjectViewModel Original, ObjectViewModel Replacement)[] changes = [.. selected.Select(item =>
            {
                // Contours are transformed into board space with the object's current pose, so the
                // replacement keeps its placement without a separate pose.
                Matrix pose = BoardGeometryEdit.PolygonTransform(item, board.VorschauSkalierung);
                ObjectPolygon[] transformed = [.. item.Polygone.Select(polygon =>
                {
                    ClosedPolyline contour = BoardGeometryEdit.TransformPolygon(polygon.Contour, pose);
                    double applied = polygon.IsInterior ? 0 : amount;
                    if (!polygon.IsInterior)
                    {
                        double diameter = item.CircleDiameterMm();
                        if (diameter > 0)
                        {
                            // Circles are rebuilt from the bounding-box centre with a new radius
                            // instead of being offset, which keeps them exact. For example, a
                            // diameter of 10 with an allowance of -2 gives a radius of 3.
                            applied = ManualContourAllowance.LimitReduction(diameter, amount);
                            double enlarged = diameter / 2 + applied;
                            if (enlarged <= 0)
                            {
                                throw new ArgumentException("Die Verkleinerung würde einen Kreis vollständig entfernen.");
                            }
                            Rect circle = contour.Geometry().Bounds;
                            contour = ClosedPolyline.CreateCircle(
                                circle.TopLeft + new Vector(circle.Width / 2, circle.Height / 2),
                                enlarged);
                        }
                        else
                        {
                            PathGeometry original = contour.Geometry();
                            Geometry offset = ManualContourAllowance.Apply(original, amount, 0.025, 2.7);
                            // An unchanged geometry instance means the offset was refused, in this
                            // case for narrow sections up to 2.7 mm. The applied amount is then
                            // reset so that the object counts as unchanged.
                            if (ReferenceEquals(original, offset))
                            {
                                applied = 0;
                            }
                            var offsetContours = PhotoLayoutContours.Read(offset, 0.025, true);
                            // An offset that splits or merges the outline into several loops is
                            // rejected, because the polygon holds exactly one contour.
                            if (offsetContours.Count != 1)
                            {
                                throw new ArgumentException("Die Konturzugabe muss einen zusammenhängenden Umriss ergeben.");
                            }
                            contour = offsetContours[0];
                        }
                    }
                    return polygon with
                    {
                        Contour = contour,
                        DetectedDiameterMm = null,
                        ContourAllowanceMm = polygon.ContourAllowanceMm + applied,
                        MachiningLines = [.. polygon.MachiningLines.Select(line =>
                        {
                            // Machining lines are moved into board space with the same pose as the
                            // contours, so they stay aligned.
                            Point start = pose.Transform(line.Start);
                            Point end = pose.Transform(line.End);
                            return new StoredBoardLine(start.X, start.Y, end.X, end.Y);
                        })]
                    };
                })];
                // If no polygon's allowance changed, the original instance is returned, and the
                // reference comparison further down leaves it out.
                if (transformed.Select((polygon, index) =>
                        polygon.ContourAllowanceMm == item.Polygone[index].ContourAllowanceMm)
                    .All(equal => equal))
                {
                    return (item, item);
                }
                GeometryGroup closedShapes = new() { FillRule = FillRule.Nonzero };
                foreach (ObjectPolygon outer in transformed.Where(polygon => !polygon.IsInterior))
                {
                    closedShapes.Children.Add(outer.Contour.Geometry());
                }
                foreach (ObjectPolygon inner in transformed.Where(polygon => polygon.IsInterior))
                {
                    // Every interior contour must stay inside the union of the new outer contours;
                    // otherwise a shrink would cut into it.
                    if (!closedShapes.FillContains(inner.Contour.Geometry(), 0.025, ToleranceType.Absolute))
                    {
                        throw new ArgumentException("Die verkleinerte Außenkontur würde eine Innenkontur abschneiden.");
                    }
                }
                return (item, BoardGeometryEdit.Placement(board, item.Name, transformed, item));
            })];

            (ObjectViewModel Original, ObjectViewModel Replacement)[] changed = [.. changes.Where(pair => pair.Original != pair.Replacement)];
            if (changed.Length == 0)
            {
                viewModel.Status = "Keine Verkleinerung: Schmale Querschnitte bis 2,7 mm bleiben unverändert.";
                return;
            }
            MainWindowViewModel.LayoutState before = viewModel.CaptureLayout();
            // Depth label updates are paused while items are swapped, so they do not run once for
            // each replaced object.
            using (board.PauseDepthLabelUpdates())
            {
                foreach (var pair in changed)
                {
                    // Replacement in place keeps each object's index and stacking order.
                    board.Objekte[board.Objekte.IndexOf(pair.Original)] = pair.Replacement;
                }
            }
            viewModel.SelectedBoardObject = changed[0].Replacement;
            viewModel.CommitLayoutEdit(before);
            viewModel.Status = $"{changed.Length} Objekt(e): Konturzugabe angewendet · schmale Querschnitte bis 2,7 mm geschützt.";
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or COMException)
        {
            viewModel.Status = exception.Message;
        }
    }
    /// <summary>
    /// Computes per-group offsets that spread the groups evenly along one axis between the
    /// outermost groups' current extents. Returns null when no attempt fits or the time budget runs
    /// out. Fewer than two groups yield all-zero offsets, and relaxed is set only when the
    /// frameless attempt succeeded.
    /// </summary>
    private static double[]? ContourDistributionOffsets(
        BoardViewModel board,
        ObjectViewModel[][] groups,
        bool horizontal,
        out bool relaxed)
    {
        Func<Rect, double> along = horizontal
            ? rect => rect.Left
            : rect => rect.Top;
        Func<Rect, double> span = horizontal
            ? rect => rect.Width
            : rect => rect.Height;
        relaxed = false;
        if (groups.Length < 2)
        {
            return new double[groups.Length];
        }
        double scale = board.VorschauSkalierung;
        Stopwatch stopwatch = Stopwatch.StartNew();
        (bool UseRecesses, bool UseFrames)[] attempts;
        // The first attempt keeps recesses and frames in the collision shapes; the second drops
        // both, so the result is reported as relaxed.
        attempts = [(true, true), (false, false)];
        foreach (var (useRecesses, useFrames) in attempts)
        {
            Geometry[] shapes = [.. groups.Select(group =>
                ContourPacking.BoundedShape(group, scale, useRecesses, useFrames))];
            // Groups are ranked by their current leading edge, so distribution keeps their order.
            int[] order = [.. Enumerable.Range(0, groups.Length)
                .OrderBy(index => along(shapes[index].Bounds))];
            // Die uneingeschränkte Erstberechnung darf hier nicht laufen. Die
            // Frist bezieht sich auf den gesamten Interaktionsvorgang.
            if (!ContourRowSpacing.TryOffsets(
                    shapes,
                    order,
                    scale,
                    stopwatch,
                    out double[] packed,
                    horizontal,
                    750))
            {
                return null;
            }
            // The span covered by the groups before packing: from the lowest leading edge to the
            // furthest trailing edge.
            double floor = order.Min(index => along(shapes[index].Bounds));
            double range = order.Max(index => along(shapes[index].Bounds) + span(shapes[index].Bounds)) - floor;
            double packedLength = order.Max(index => packed[index] + span(shapes[index].Bounds));
            // If the tightly packed row is longer than the original span, with a tolerance of
            // 0.001 per preview scale unit, this attempt cannot fit and the next, looser one is
            // tried.
            if (packedLength > range + 0.001 * scale)
            {
                continue;
            }
            // The free length is shared equally between the n-1 gaps. For example, a span of 100
            // with a packed length of 70 and four groups gives a gap of 10 after each group.
            double gap = Math.Max(0, range - packedLength) /
                (groups.Length - 1);
            double[] offsets = new double[groups.Length];
            for (int rank = 0; rank < order.Length; rank++)
            {
                int index = order[rank];
                // Offset relative to the group's current position: the packed position is shifted
                // to the floor and widened by one gap per rank.
                offsets[index] = floor + packed[index] + rank * gap - along(shapes[index].Bounds);
            }
            relaxed = !useFrames;
            return offsets;
        }
        return null;
    }
    private void AddCrossEdgeProperties(Panel panel, BoardViewModel board, ObjectViewModel item)
    {
        double scale = board.VorschauSkalierung;
        bool overlaps;
        try
        {
            Geometry contour = BoardRecessProfile.InBoardMm(item, scale, false);
            // The cross-edge button is offered only when this outline actually overlaps another
            // one. A bounds check comes first, so the area test runs only for nearby objects.
            overlaps = board.Objekte.Where(other => !ReferenceEquals(other, item)).Any(other =>
            {
                Geometry shape = BoardRecessProfile.InBoardMm(other, scale, false);
                return contour.Bounds.IntersectsWith(shape.Bounds) && BoardRecessProfile.CoveredArea(contour, shape) is not null;
            });
        }
        catch (COMException)
        {
            return;
        }
        if (!overlaps)
        {
            return;
        }
        Button command = new()
        {
            Content = "Kreuzungsecken",
            Margin = new Thickness(0, 8, 0, 4),
            ToolTip = "Radius oder Fase für die überlappenden Konturen einstellen."
        };
        command.Click += EditCrossEdge;
        panel.Children.Add(command);
    }
    private void DownloadCustomerOrders(object sender, RoutedEventArgs e)
    {
        if (AppDistribution.IsCustomer)
        {
            return;
        }
        new CustomerOrdersWindow { Owner = this }.ShowDialog();
    }
    private void ManageCustomerCodes(object sender, RoutedEventArgs e)
    {
        if (AppDistribution.IsCustomer || DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }
        new CustomerCodesWindow(viewModel.CustomerDetails) { Owner = this }.ShowDialog();
    }
    private void InitializeCustomerUpdates()
    {
        CustomerUpdatesButton.Visibility = AppDistribution.IsCustomerTest
            ? Visibility.Visible : Visibility.Collapsed;
        if (!AppDistribution.IsCustomerTest) { return; }
        // Loaded can fire more than once; the flag limits the automatic check to the first time.
        Loaded += async (_, _) =>
        {
            if (_initialCustomerUpdateChecked) { return; }
            _initialCustomerUpdateChecked = true;
            await CheckCustomerUpdates(false);
        };
        // Closing the window cancels a running update request.
        Closed += (_, _) => _updateClosing.Cancel();
    }
    private async void CustomerUpdatesClick(object sender, RoutedEventArgs e)
    {
        // A stored result is reused, so the server is queried again only when no update was found
        // earlier.
        if (_customerUpdate is null) { await CheckCustomerUpdates(true); }
        CustomerProgramUpdates.Release? update = _customerUpdate;
        // The window may have closed during the await.
        if (update is null || !IsLoaded) { return; }
        StackPanel notes = new() { Margin = new Thickness(20) };
        notes.Children.Add(new TextBlock
        {
            Text = $"Neuer Teststand: {update.Version}",
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        notes.Children.Add(new TextBlock
        {
            Text = update.Notes,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 12)
        });
        notes.Children.Add(new TextBlock
        {
            Text = "Bitte die Arbeit speichern. Der Download startet im Browser; die laufende Bearbeitung wird nicht automatisch beendet.",
            TextWrapping = TextWrapping.Wrap
        });
        Button download = new()
        {
            Content = "Testversion herunterladen",
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 15, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Window window = new()
        {
            Owner = this,
            Title = "Board IT · Updateinformationen",
            Width = 550,
            SizeToContent = SizeToContent.Height,
            MaxHeight = 700,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = notes, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        download.Click += (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo(update.DownloadUrl) { UseShellExecute = true });
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
            {
                if (DataContext is MainWindowViewModel viewModel)
                {
                    viewModel.Status = "Update-Download konnte nicht geöffnet werden.";
                }
            }
        };
        notes.Children.Add(download);
        window.ShowDialog();
    }
    private async Task CheckCustomerUpdates(bool manual)
    {
        // The flag prevents overlapping checks from the automatic start and a button click.
        if (_checkingCustomerUpdates || !AppDistribution.IsCustomerTest) { return; }
        _checkingCustomerUpdates = true;
        CustomerUpdatesButton.IsEnabled = false;
        try
        {
            _customerUpdate = await CustomerProgramUpdates.Check(_updateClosing.Token);
            // After closing, the controls are no longer updated.
            if (!IsLoaded) { return; }
            CustomerUpdatesButton.Content = _customerUpdate is null ? "Updates" : "Update verfügbar";
            CustomerUpdatesButton.ToolTip = _customerUpdate is null
                ? "Nach neuen Testständen suchen."
                : $"{_customerUpdate.Version} · Änderungen ansehen";
            if (manual && _customerUpdate is null && DataContext is MainWindowViewModel viewModel)
            {
                viewModel.Status = "Kein neuerer veröffentlichter Teststand verfügbar.";
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or
            JsonException or InvalidOperationException or OperationCanceledException)
        {
            if (IsLoaded)
            {
                CustomerUpdatesButton.ToolTip = "Updateablage noch nicht eingerichtet oder derzeit nicht erreichbar. Die Bearbeitung bleibt uneingeschränkt möglich.";
                if (manual && DataContext is MainWindowViewModel viewModel)
                {
                    viewModel.Status = "Updateablage noch nicht eingerichtet oder derzeit nicht erreichbar.";
                }
            }
        }
        finally
        {
            _checkingCustomerUpdates = false;
            if (IsLoaded) { CustomerUpdatesButton.IsEnabled = true; }
        }
    }
    private GeometrySession UpdateBoardCutTarget(GeometrySession session, Point end)
    {
        if (session.First is not { } start)
        {
            return session;
        }

        // A spline cut that already has a target keeps it.
        if (session.SplinePoints is { Length: > 1 } && session.Object is not null)
        {
            return session;
        }

        BoardViewModel board = session.Board;
        // The hit-test targets are built lazily in reverse stacking order, presumably so that the
        // topmost object wins. The cached result is reused on later moves.
        _boardCutTargets ??= new(
            [.. board.Objekte.Reverse().Select(item => (item, BoardRecessProfile.InBoardMm(
                item, board.VorschauSkalierung, true)))],
            0.025);
        ObjectViewModel? target = _boardCutTargets.TryFind(start, end, out ObjectViewModel? found)
            ? found
            : null;
        // Returning early when the target is unchanged avoids repeated selection and status
        // updates while the mouse moves.
        if (ReferenceEquals(session.Object, target))
        {
            return session;
        }
        session = _geometryTool = session with { Object = target };
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.SelectedBoardObject = target;
            viewModel.Status = target is null
                ? "Schnittlinie über das gewünschte Objekt führen."
                : "Schnittziel aktiv · Zweiten Punkt zum Schneiden anklicken.";
        }
        return session;
    }
    private bool DeleteLayoutSelection(KeyEventArgs e)
    {
        // Delete is handled only when no drag, edit, text input or overlay is active and no
        // modifier key is held.
        if (e.Key != Key.Delete || e.Handled ||
            e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase ||
            Keyboard.Modifiers != ModifierKeys.None || _externalCad is not null || _changingCad ||
            IsObjectResizing || _layoutBeforeDrag is not null || _boardSelection is not null ||
            _labelBoard is not null || _labelDrag is not null ||
            DimensionOverlay.IsKeyboardFocusWithin || ProtectionOverlay.IsKeyboardFocusWithin ||
            DataContext is not MainWindowViewModel viewModel ||
            viewModel.SelectedBoard is not { } board)
        {
            return false;
        }

        bool recessSelection = _recessBoard == board && _recessPoints.Count > 0;
        ObjectViewModel[] objects = [.. viewModel.SelectedBoardObjects];
        if (!recessSelection && objects.Length == 0)
        {
            return false;
        }
        // The key is marked as handled before the repeat check, so a held Delete key deletes only
        // once and is not passed on.
        e.Handled = true;
        _pendingIncrementalUp = null;
        if (e.IsRepeat)
        {
            return true;
        }
        if (recessSelection)
        {
            ResetStartedRecess();
        }
        else
        {
            RemoveBoardObjects(viewModel, board, objects);
            // Recess points are redrawn, since removing objects can change them.
            if (_recessBoard == board) { DrawRecessPoints(); }
        }
        return true;
    }
}
