using System.ComponentModel;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Diagnostics;
using ShadowBoardDesigner.ViewModels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

public partial class MainWindow : Window
{
    private void ObjectLineRightDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.Handled || e.ChangedButton != System.Windows.Input.MouseButton.Right ||
            !BoardSurface.IsMouseOver || _geometryTool is not { Tool: GeometryTool.ObjectLine } ||
            _geometryTool.First is null || DataContext is not MainWindowViewModel model) return;
        _objectLineRightHandled = true; e.Handled = true;
        // Pointer positions are divided by the preview scale so session points are in board units
        // rather than screen pixels.
        var point = (Point)((Vector)e.GetPosition(BoardSelectionCanvas) / _geometryTool.Board.VorschauSkalierung);
        // Right-button press confirms the line and sets this flag so the matching button release
        // is swallowed too; without it the release could reach context menus or other handlers.
        ConfirmObjectLine(model, _geometryTool, point);
    }
    private void ObjectLineRightUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only a release whose press was consumed here is handled; other right releases pass
        // through untouched.
        if (e.ChangedButton != System.Windows.Input.MouseButton.Right || !_objectLineRightHandled) return;
        _objectLineRightHandled = false; e.Handled = true;
    }
    private bool ConfirmObjectLineKey(System.Windows.Input.KeyEventArgs e)
    {
        if (e.Handled || e.Key != System.Windows.Input.Key.Enter || e.OriginalSource is TextBoxBase ||
            _geometryTool is not { Tool: GeometryTool.ObjectLine } || _geometryTool.First is null ||
            DataContext is not MainWindowViewModel model) return false;
        // Auto-repeat Enter is still marked handled but never confirms again, so holding the key
        // adds one line at most.
        if (!e.IsRepeat)
        {
            // The last preview point is preferred when it belongs to the current session, so Enter
            // keeps the snapped point shown to the user instead of the raw mouse position.
            if (_objectLinePreview is { Session: var session, Point: var point } && ReferenceEquals(session, _geometryTool))
                ConfirmObjectLine(model, _geometryTool, point);
            else if (BoardSurface.IsMouseOver)
                ConfirmObjectLine(model, _geometryTool, (Point)((Vector)System.Windows.Input.Mouse.GetPosition(BoardSelectionCanvas) /
                                                               _geometryTool.Board.VorschauSkalierung));
            else model.Status = "Zuerst den Endpunkt der Spanbrechlinie auf dem Board wählen.";
        }
        e.Handled = true; return true;
    }
    private void SetObjectLinePoint(MainWindowViewModel model, GeometrySession session, Point pointer)
    {
        // Snapping is applied to both the start click and the end click, so the stored line
        // matches the preview.
        var point = SnapLinePoint(session, pointer, out _);
        if (session.First is { } start)
        {
            // The object may have been removed or replaced since the start click; the line is then
            // dropped silently.
            if (session.Object is not { } item || !session.Board.Objekte.Contains(item)) return;
            var direction = point - start;
            // Each end is trimmed by 3.5 mm below, so a line of 7 mm or less would vanish or flip
            // direction.
            if (direction.Length <= 7) { model.Status = "Die gezeichnete Linie muss länger als 7 mm sein."; return; }
            direction.Normalize();
            // Example: a 20 mm stroke becomes a stored line of 13 mm, centred on the drawn one.
            var trimmedStart = start + direction * 3.5;
            var trimmedEnd = point - direction * 3.5;
            // The inverted object transform maps board points into the object's unrotated local
            // frame, where polygons and machining lines are stored.
            var transform = BoardGeometryEdit.PolygonTransform(item, session.Board.VorschauSkalierung);
            transform.Invert();
            var localStart = transform.Transform(trimmedStart);
            var localEnd = transform.Transform(trimmedEnd);
            var path = new LineGeometry(localStart, localEnd);
            var polygons = item.Polygone.ToArray();
            // The first polygon whose material holds the trimmed segment with at least 2 mm of
            // contour depth receives the line; array order decides between overlapping polygons.
            int index = Array.FindIndex(polygons, polygon => DrawingPath.MaterialContainsModelPoint(
                polygon.Profilkontur.IsEmpty() ? polygon.Kontur : path, polygon.Profilkontur,
                polygon.Kontur, new Point((path.StartPoint.X + path.EndPoint.X) / 2,
                                          (path.StartPoint.Y + path.EndPoint.Y) / 2))
                && ArrangementMath.LocalSegmentFitsContour(localStart, localEnd, polygon.Kontur, 2));
            if (index < 0)
            {
                model.Status = "Die gekürzte Linie muss vollständig in einer Objektkontur mit mindestens 2 mm Tiefe liegen.";
                return;
            }
            // Polygons are records, so the edit builds a new polygon and a new object, and the
            // original stays unchanged until the replacement is committed.
            polygons[index] = polygons[index] with
            {
                MachiningLines = [.. polygons[index].MachiningLines,
                    new StoredBoardLine(localStart.X, localStart.Y, localEnd.X, localEnd.Y)]
            };
            var edited = new ObjectViewModel(item.Name, item.Kontur, item.X, item.Y,
                item.VorschauBreite, item.VorschauHoehe, item.BreiteMm, item.HoeheMm,
                polygons, item.Quelldatei, item.Referenz, item.MmPerPixel, item.Figure)
            { Rotation = item.Rotation, PhotoOrigin = item.PhotoOrigin,
              TouchGroup = item.TouchGroup, ArrangementGroup = item.ArrangementGroup };
            // If the commit is refused, the tool stays active so the user can try another end
            // point.
            if (!model.CommitBoardObjectReplacement(session.Board, item, edited)) return;
            StopGeometryTool();
            // The layer number shown is the effective depth minus one, two digits; a depth of 5 mm
            // shows as layer 04.
            model.Status = $"Spanbrechlinie: {(trimmedEnd - trimmedStart).Length:0.##} mm · Layer {item.WithEffectiveDepth(polygons[index]).DepthMm - 1:00}_MM_LINE.";
            return;
        }
        // A start point is looked up in this order: the session object, a direct hit on the
        // profile contour or outline, then the topmost object whose outline contains the point.
        var target = session.Object ?? HitGeometryObject(session.Board, point, null) ??
                     session.Board.Objekte.Reverse().FirstOrDefault(item =>
                         BoardRecessProfile.InBoardMm(item, session.Board.VorschauSkalierung).FillContains(point));
        if (target is null) { model.Status = "Die Spanbrechlinie innerhalb eines Objekts beginnen."; return; }
        // The screen position is kept so a click-release on the start point is not taken as the
        // end point by the 4-pixel check below.
        _geometryTool = session with { Object = target, First = point, ScreenStart = System.Windows.Input.Mouse.GetPosition(BoardSurface) }; _objectLinePreview = null;
        BoardSurface.Focusable = true; BoardSurface.Focus();
        model.Status = "Endpunkt links oder rechts anklicken oder mit Enter übernehmen · insgesamt 7 mm kürzer · Strg/↑ fixiert X/Y.";
    }
    private void CompleteObjectLine(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_geometryTool is not { Tool: GeometryTool.ObjectLine, First: not null, ScreenStart: { } start } ||
            DataContext is not MainWindowViewModel model) return;
        // Releases within 4 screen pixels of the start count as part of the start click, not as a
        // confirmation.
        if ((e.GetPosition(BoardSurface) - start).Length < 4) return;
        var pointer = (Point)((Vector)e.GetPosition(BoardSelectionCanvas) / _geometryTool.Board.VorschauSkalierung);
        ConfirmObjectLine(model, _geometryTool, pointer);
        e.Handled = true;
    }
    private void OpenArrangementForObjectSelection()
    {
        if (IsBindingToolActive) return;
        (DataContext as MainWindowViewModel)?.ResumeBoardWorkAfterEdit();
        ObjectArrangementFolder.IsExpanded = true;
    }
    private bool CanMoveSelectedObjects(MainWindowViewModel model)
    {
        // Moving is allowed only while the arrangement panel is open; otherwise the hint is shown
        // and nothing moves.
        if (ObjectArrangementFolder.IsExpanded) return true;
        model.Status = InterfaceLanguage.Current.Text(ObjectMovementLockedHint);
        return false;
    }
    private bool ApplyArrangementUntilConflict(MainWindowViewModel model, BoardViewModel board,
        (ObjectViewModel Object, Point Position, double Rotation, Rect Contour)[] targets,
        bool moveTogether = false, bool coordinateTranslations = false,
        bool allowOutsideBoard = false, bool allowReducingConflicts = false)
    {
        // Targets refer to this board's objects, so a board switch in between cancels the whole
        // operation.
        if (!ReferenceEquals(model.SelectedBoard, board)) return false;
        var scale = board.VorschauSkalierung;
        if (!double.IsFinite(scale) || scale <= 0) return false;
        // ToDictionary throws on duplicate objects in targets; that exception is not among the
        // caught types.
        var requested = targets.ToDictionary(target => target.Object);
        var accepted = new Dictionary<ObjectViewModel, (Point Position, double Rotation, Rect Contour)>();
        var material = board.BoardPreviewClip ?? new RectangleGeometry(
            new Rect(0, 0, board.VorschauBreite, board.VorschauHoehe));
        var clock = Stopwatch.StartNew();
        bool stopped = false;
        var initialContours = new ArrangementContourCollision(scale,
            ContourBounds,
            item => item.Rotation);
        var initialFrames = new ArrangementContourCollision(scale,
            ContourBounds,
            item => item.Rotation, frameMargin);
        var originalOverlaps = new Dictionary<(ObjectViewModel, ObjectViewModel, bool), double>();
        var originalOutside = new Dictionary<ObjectViewModel, double>();
        // The current contour rectangle of an object, in preview units.
        Rect ContourBounds(ObjectViewModel item) => new(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight);
        // The object frame less 0.15 mm, never negative, in preview units; objects that ignore
        // conflicts keep no frame.
        double frameMargin(ObjectViewModel item) =>
            item.IgnoreObjectConflicts ? 0 : Math.Max(0, BoardClearanceCheck.ObjectFrameMm(item) - 0.15) * scale;
        // The trial rules are those of the closure class ej: board edge clearance, labels, other
        // contours and frames; only placements that move an object by more than 0.001 mm or turn
        // it by more than 0.001° are applied.
        var rules = new ej
        {
            scale = scale, requested = requested, coordinateTranslations = coordinateTranslations, clock = clock,
            accepted = accepted, allowOutsideBoard = allowOutsideBoard, material = material,
            allowReducingConflicts = allowReducingConflicts, originalOutside = originalOutside,
            initialContours = initialContours, board = board, moveTogether = moveTogether, window = this,
            initialFrames = initialFrames, originalOverlaps = originalOverlaps
        };
        bool hasMoved(KeyValuePair<ObjectViewModel, (Point Position, double Rotation, Rect Contour)> entry) =>
            rules.HasMoved(entry);
        // Tests the poses together with everything accepted so far.
        bool placementFits((ObjectViewModel Object, (Point Position, double Rotation, Rect Contour) Pose)[] trialPoses)
        {
            var trial = new Dictionary<ObjectViewModel, (Point Origin, double Rotation, Rect Bounds)>(accepted);
            foreach (var (hit, pose) in trialPoses) trial[hit] = pose;
            return rules.IsAcceptable(trial);
        }
        try
        {
            // Each placement group is placed on its own unless everything moves together; the
            // first group that cannot reach its full pose stops the loop, so later groups are
            // never tried.
            var groups = !moveTogether && !coordinateTranslations
                ? PlacementGroups(board, requested.Keys.ToHashSet(), respectGroups: true)
                : [targets.Select(target => target.Object).ToArray()];
            foreach (var group in groups)
            {
                // A time budget of 750 ms covers all groups and searches; objects deleted
                // meanwhile also stop the run.
                if (clock.ElapsedMilliseconds > 750 || group.Any(item => !board.Objekte.Contains(item)))
                { stopped = true; break; }
                var start = group.Select(CaptureRotation).ToArray();
                var center = RotationCenter(group);
                // One group member's requested turn and offset are applied to the whole group, so
                // members keep their relative layout.
                double turn = requested[group[0]].Rotation - group[0].Rotation;
                var rotatedPose = RotatedPlacements(start, center, turn)
                    .ToDictionary(pose => pose.Item);
                var shift = requested[group[0]].Position - rotatedPose[group[0]].Origin;
                // A member whose requested turn differs from the group's common turn cannot be
                // placed by it.
                bool rotationDeviates(ObjectViewModel item) =>
                    Math.Abs(requested[item].Rotation - (item.Rotation + turn)) > .001;
                // The poses after a fraction of the move: coordinated translations move each
                // object a fraction of the way to its own target, otherwise the group turns by the
                // fraction of the common turn and shifts by the fraction of the common offset.
                (ObjectViewModel Object, (Point Position, double Rotation, Rect Contour) Pose)[] poses(double fraction) =>
                    coordinateTranslations
                        ? [.. group.Select(item => (item, (new Point(item.X, item.Y) + (requested[item].Position - new Point(item.X, item.Y)) * fraction,
                            item.Rotation + (requested[item].Rotation - item.Rotation) * fraction,
                            item.BoundsAtRotation(item.Rotation + (requested[item].Rotation - item.Rotation) * fraction))))]
                        : [.. RotatedPlacements(start, center, turn * fraction)
                            .Select(pose => (pose.Item, (pose.Origin + shift * fraction, pose.Angle, pose.Bounds)))];
                // The full move counts only when every member reaches its requested pose.
                bool matchesAccepted() => poses(1).All(entry =>
                    (entry.Pose.Position - requested[entry.Object].Position).Length <= .001 * scale
                    && Math.Abs(entry.Pose.Rotation - requested[entry.Object].Rotation) <= .001);
                // One scan step per millimetre of the longest move or degree of turn, at least one
                // and at most 100 steps.
                int stepCount() => (int)Math.Clamp(Math.Ceiling(Math.Max(Math.Abs(turn),
                    poses(1).Max(entry => (entry.Pose.Position - new Point(entry.Object.X, entry.Object.Y)).Length) / scale)), 1, 100);
                if (!coordinateTranslations && group.Any(rotationDeviates)) { stopped = true; break; }
                if (coordinateTranslations && group.Any(item => double.Abs(item.X - requested[item].Position.X) > .0001 ||
                        double.Abs(item.Y - requested[item].Position.Y) > .0001))
                { stopped = true; break; }
                var achieved = poses(1);
                if (placementFits(achieved) && (!RespectArrangementFrames || matchesAccepted()))
                { foreach (var (hit, pose) in achieved) accepted[hit] = pose; continue; }
                stopped = true;
                // If even the starting pose fails, the group is left where it is, because no
                // fraction can be safe.
                if (!placementFits(poses(0))) break;
                int steps = stepCount();
                double low = 0, high = 1;
                // A coarse forward scan finds the first failing fraction, then ten halvings narrow
                // the last safe fraction down to about 1/1024 of one scan step.
                for (int fraction = 1; fraction <= steps && clock.ElapsedMilliseconds <= 750; fraction++)
                {
                    double probe = (double)fraction / steps;
                    if (!placementFits(poses(probe))) { high = probe; break; }
                    low = probe;
                }
                for (int iteration = 0; iteration < 10 && clock.ElapsedMilliseconds < 750; iteration++)
                {
                    double middle = (low + high) / 2;
                    if (placementFits(poses(middle))) low = middle; else high = middle;
                }
                // Progress too small to see is discarded, so no near-zero undo step is recorded.
                if (low <= .0001) break;
                foreach (var (hit, pose) in poses(low)) accepted[hit] = pose;
                break;
            }
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            Trace.TraceWarning("Teilweise Anordnung: {0}", exception.Message); stopped = true;
        }
        var applied = accepted.Where(hasMoved).ToArray();
        if (applied.Length == 0)
        {
            model.Status = "Anordnung am ersten Konflikt gestoppt. Kein weiterer konfliktfreier Schritt möglich.";
            return false;
        }
        // No layout snapshot is taken during a rotation drag, so repeated drag steps do not each
        // add an undo entry.
        var layout = _rotationDrag is null ? model.CaptureLayout() : null;
        foreach (var (hit, (position, rotation, _)) in applied)
        {
            hit.X = position.X; hit.Y = position.Y; hit.Rotation = rotation; hit.HideIdealFrame();
        }
        model.CommitLayoutEdit(layout);
        ClearanceOverlay.ShowPlacement(board, applied.Select(entry => entry.Key), _rotationDrag is null);
        model.Status = $"{applied.Length} Objekt(e) {(coordinateTranslations ? "gemeinsam verteilt · " : "konfliktfrei angeordnet · ")}{(stopped ? "vor dem nächsten Konflikt bzw. am Suchlimit gestoppt · " : "")}Rückgängig möglich.";
        if (_rotationDrag is null) { BoardSurface.Focusable = true; BoardSurface.Focus(); }
        return true;
    }

    private void InitializeCommandFields()
    {
        // The drag helper is built with an empty panel and no-op callbacks before the catalogs and
        // folders are registered with it.
        _personalToolbarDragging = new(new WrapPanel(), static () => [],
            static _ => Task.CompletedTask);
        Catalog(BoardToolSidebar, "board", "Board IT");
        Catalog(BoardFixedTools, "board", "Board IT");
        Catalog(BoardProjectToolbar, "project", "Projekt");
        Catalog(BoardFileToolbar, "files", "Dateien");
        Catalog(CadToolSidebar, "cad", "CAD");
        foreach (var folder in FindFolders(this)) _personalToolbarDragging.AddFolder(folder);
        InitializeFloatingCommands();
        Loaded += async (_, _) => await LoadFloatingCommands();
        // The contact handler moves with the DataContext and is detached on close, so a replaced
        // or long-lived view model does not keep this window alive.
        DataContextChanged += (_, args) =>
        {
            if (args.OldValue is MainWindowViewModel old) old.PropertyChanged -= PersonalContactChanged;
            if (args.NewValue is MainWindowViewModel current) current.PropertyChanged += PersonalContactChanged;
        };
        Closed += (_, _) =>
        {
            if (DataContext is MainWindowViewModel model)
                model.PropertyChanged -= PersonalContactChanged;
        };
    }

    private async void PersonalContactChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Floating commands depend on the customer details and are reloaded only when those
        // change.
        if (e.PropertyName == nameof(MainWindowViewModel.CustomerDetails))
            await LoadFloatingCommands();
    }
}
