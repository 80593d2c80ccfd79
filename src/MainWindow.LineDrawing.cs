using Microsoft.Win32;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Windows.Graphics.Printing;

namespace ShadowBoardDesigner;

public partial class MainWindow : Window
{
    private void EditCrossEdge(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board) return;
        BoardCrossEdge edge = board.CrossEdge;
        StackPanel panel = new() { Margin = new Thickness(16) };
        ComboBox mode = new() { ItemsSource = new[] { "Radius", "Fase" }, SelectedIndex = edge.Chamfer ? 1 : 0 };
        TextBox input = new() { Text = edge.SizeMm.ToString("0.###") };
        TextBlock error = new() { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };
        Button apply = new() { Content = "Übernehmen", IsDefault = true, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(new Label { Content = "Übergang", Target = mode });
        panel.Children.Add(mode);
        panel.Children.Add(new Label { Content = "Radius oder Fasenmaß (mm)", Target = input });
        panel.Children.Add(input);
        panel.Children.Add(error);
        panel.Children.Add(apply);
        // The dialog is owned by the window that hosts the sender, falling back to this window, so
        // it centres over and stays in front of the right window.
        Window dialog = new() { Owner = sender is DependencyObject owner ? Window.GetWindow(owner) ?? this : this, Title = "Kreuzungsecken", Width = 310, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Content = panel };
        dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        dialog.PreviewKeyDown += (_, key) => { if (key.Key == Key.Escape) dialog.Close(); };
        apply.Click += (_, _) => {
            // Input is parsed with the current culture. The size must satisfy BoardCrossEdge's own
            // validity check and may not exceed the longer board side; for a 400 × 300 board the
            // limit is 400 mm.
            if (!double.TryParse(input.Text, out double size) || !new BoardCrossEdge(mode.SelectedIndex == 1, size).IsValid || size > Math.Max(board.Laenge, board.Breite)) {
                error.Text = "Gib ein positives Maß bis zur längsten Einlagenseite ein.";
                return;
            }
            // Capturing before and committing after the change records it as one undoable layout
            // edit.
            MainWindowViewModel.LayoutState before = model.CaptureLayout();
            board.CrossEdge = new BoardCrossEdge(mode.SelectedIndex == 1, size);
            model.CommitLayoutEdit(before);
            model.Status = $"Kreuzungsecken · {mode.SelectedItem} {size:0.###} mm";
            dialog.DialogResult = true;
        };
        dialog.ShowDialog();
    }

    private void SetLinePoint(MainWindowViewModel model, GeometrySession session, Point pointer)
    {
        Point end = SnapLinePoint(session, pointer, out bool _);
        if (session.First is not { } first)
        {
            _geometryTool = session with { First = end };
            model.Status = "Endpunkt anklicken · Strg oder ↑ richtet die Linie achsparallel aus.";
            return;
        }
        // Endpoints closer than 0.1 mm are rejected so no zero-length line or guide is stored.
        if ((end - first).Length < 0.1) { model.Status = "Wähle einen zweiten Punkt mit mindestens 0,1 mm Abstand."; return; }
        MainWindowViewModel.LayoutState before = model.CaptureLayout();
        if (session.Tool == GeometryTool.Line)
        {
            BoardViewModel target = session.Board;
            target.DrawingLines = [.. session.Board.DrawingLines, new StoredBoardLine(first.X, first.Y, end.X, end.Y)];
            model.SelectedBoardObject = null;
            model.IsBoardSurfaceSelected = false;
            // The line appended above is the last entry, so it becomes the selection.
            target.SelectedDrawingLine = session.Board.DrawingLines[^1];
            model.CommitLayoutEdit(before);
            StopGeometryTool(true);
            model.Status = $"Linie gezeichnet · {(end - first).Length:0.##} mm · Enter bildet eine Griffmulde bei Randkontakt.";
        }
        else
        {
            // A board holds a single alignment guide; setting a new one replaces the previous
            // guide.
            session.Board.AlignmentGuide = new StoredBoardGuide(first.X, first.Y, end.X, end.Y);
            model.CommitLayoutEdit(before);
            StopGeometryTool(true);
            RefreshFolderContext(false);
            model.Status = "Ausrichtlinie gesetzt. Objekte daran ausrichten oder verschieben; anschließend „Ausrichtlinie löschen“ wählen.";
        }
    }

    private bool TryCreateLineRecess(MainWindowViewModel model, BoardViewModel board)
    {
        if (board.SelectedDrawingLine is not { } line) return false;
        try
        {
            // The recess is built before the layout is captured, so an ArgumentException or
            // geometry COM error leaves the board and undo history untouched.
            ObjectViewModel recess = line.IsSpline
                ? BoardSplineRecess.Create(board, line)
                : BoardEdgeRecessProfile.CreateFromLine(board, line);
            MainWindowViewModel.LayoutState before = model.CaptureLayout();
            List<StoredBoardLine> lines = [.. board.DrawingLines];
            lines.Remove(line);
            board.DrawingLines = lines;
            board.Objekte.Add(recess);
            model.SelectedBoardObject = recess;
            model.CommitLayoutEdit(before);
            CompleteGeometryDraft();
            model.Status = "Griffmulde mit 2,5 mm Überstand gebildet.";
        }
        catch (ArgumentException exception)
        {
            model.Status = exception.Message;
        }
        catch (COMException exception) when (exception.HResult == unchecked((int)0x88980004))
        {
            model.Status = "Aus dieser Linie konnte keine Griffmulde gebildet werden.";
        }
        // Returns true whenever a drawing line was selected, even if forming the recess failed,
        // because the key press was handled and the reason is shown in the status.
        return true;
    }

    private void FinishDrawingSpline(MainWindowViewModel model, GeometrySession session, bool includePreviewEndpoint = false, bool closed = false)
    {
        try
        {
            if (includePreviewEndpoint && BoardSurface.IsMouseOver && session.SplinePoints is { Length: >= 2 } points)
            {
                // The mouse position is in preview units; dividing by the preview scale turns it
                // into board millimetres.
                Point candidate = (Point)((Vector)System.Windows.Input.Mouse.GetPosition(BoardSelectionCanvas) / session.Board.VorschauSkalierung);
                Point endpoint = SnapLinePoint(session, candidate, out bool snapped);
                Geometry board = BoardEdgeRecessProfile.OuterBoard(session.Board);
                // The hovered point is added as a final control point only when it snapped, is
                // more than 0.025 mm from the last point, and either closes onto the first point
                // (with at least three points) or both spline ends lie within 0.05 mm of the outer
                // board edge.
                if (snapped
                    && (endpoint - points[^1]).Length > 0.025
                    && ((points.Length >= 3 && (endpoint - points[0]).Length <= 0.025)
                        || (BoardEdgeRecessProfile.SnapLineEnd(board, points[0], 0.05) is not null
                            && BoardEdgeRecessProfile.SnapLineEnd(board, endpoint, 0.05) is not null)))
                    session = session with { First = endpoint, SplinePoints = [.. points, endpoint] };
            }
        }
        catch (Exception exception) when (exception is ArgumentException or COMException)
        {
            model.Status = "Spline-Endpunkt nicht übernommen: " + exception.Message;
            return;
        }
        // A closed spline ends where it started: its first point is appended as the last one.
        if (closed && session.SplinePoints is [var origin, ..] open) session = session with { SplinePoints = [.. open, origin] };
        // A B-spline needs at least three control points; the start and end become the line's
        // endpoints and everything between is stored as interior control points.
        if (session.SplinePoints is not { Length: >= 3 } controlPoints)
        {
            model.Status = "Setze mindestens drei Kontrollpunkte für den B-Spline.";
            return;
        }
        Point start = controlPoints[0], end = controlPoints[^1];
        StoredBoardLine line = new(start.X, start.Y, end.X, end.Y, controlPoints[1..^1]
            .Select(point => new StoredBoardPoint(point.X, point.Y)).ToArray());
        ObjectViewModel? recess = null;
        try
        {
            // A spline that can form a closed area becomes a recess object; otherwise it is kept
            // as a plain drawing line.
            if (BoardSplineRecess.CanClose(session.Board, line))
                recess = BoardSplineRecess.Create(session.Board, line);
        }
        catch (Exception exception) when (exception is ArgumentException or COMException)
        {
            model.Status = "Spline-Fläche nicht übernommen: " + exception.Message;
            return;
        }
        // The layout is captured only after all fallible geometry work, so a failure never leaves
        // a half-recorded undo step.
        MainWindowViewModel.LayoutState before = model.CaptureLayout();
        if (recess is null)
            session.Board.DrawingLines = [.. session.Board.DrawingLines, line];
        else
            session.Board.Objekte.Add(recess);
        model.SelectedBoardObject = recess;
        model.IsBoardSurfaceSelected = false;
        session.Board.SelectedDrawingLine = recess is null ? line : null;
        model.CommitLayoutEdit(before);
        StopGeometryTool(true);
        model.Status = recess is null
            ? "B-Spline gezeichnet · Werkzeug beendet."
            : "B-Spline als Griffmulde übernommen · Innenliegende Formen können in Eigenschaften zum Boardobjekt werden.";
    }

    private void UpdateLinePreview(GeometrySession session, Point previewPoint)
    {
        double units = session.Board.VorschauSkalierung;
        Point pointer = (Point)((Vector)previewPoint / units);
        Point end = SnapLinePoint(session, pointer, out bool snapped);
        if (session is { Tool: GeometryTool.ObjectLine, First: not null })
            _objectLinePreview = (session, end);
        GeometryGroup preview = new(), markers = new();
        // Marker radius is half a millimetre expressed in preview units.
        double markerSize = units / 2;
        if (session.Tool == GeometryTool.Spline && session.SplinePoints is { Length: > 0 } controlPoints)
        {
            // The hovered point is shown as a provisional extra control point unless it
            // practically coincides with the last placed point.
            IEnumerable<Point> displayed = (controlPoints[^1] - end).Length > 0.01
                ? [.. controlPoints, end]
                : controlPoints;
            preview.Children.Add(session.Board.DrawingSpline(displayed));
            foreach (Point point in controlPoints) markers.Children.Add(new EllipseGeometry((Point)((Vector)point * units), markerSize, markerSize));
        }
        else if (session.First is { } first)
        {
            markers.Children.Add(new EllipseGeometry((Point)((Vector)first * units), markerSize, markerSize));
            // Object-line previews are shortened by 3.5 mm at each end and hidden entirely at 7 mm
            // or less, where nothing would remain between the trimmed ends.
            Geometry? stroke = session.Tool == GeometryTool.ObjectLine
                ? ((end - first) is var direction && direction.Length > 7
                    ? new LineGeometry((Point)((Vector)(first + direction / direction.Length * 3.5) * units),
                        (Point)((Vector)(end - direction / direction.Length * 3.5) * units))
                    : null)
                : (session.Tool == GeometryTool.Guide ? session.Board.GuidePreview(first, end) : session.Board.DrawingSegment(first, end));
            if (stroke is not null) preview.Children.Add(stroke);
        }
        if (snapped) markers.Children.Add(new EllipseGeometry((Point)((Vector)end * units), markerSize, markerSize));
        BoardGeometryPreview.Data = preview;
        BoardNodeMarkers.Data = markers;
    }

    /// <summary>
    /// Snaps a pointer position (board millimetres) to the nearest candidate point within 8 screen
    /// pixels, so the capture radius stays constant on screen whatever the preview scale and zoom.
    /// Returns the pointer itself, or its axis-constrained form, when nothing is close enough;
    /// snapped reports whether a candidate was taken.
    /// </summary>
    private Point SnapLinePoint(GeometrySession session, Point pointer, out bool snapped)
    {
        BoardViewModel board = session.Board;
        double units = board.VorschauSkalierung;
        const double Threshold = 8.0;
        double threshold = Threshold / (units * BoardSurface.Zoom);
        double bestDistance = threshold * threshold;
        Rect bounds = new(0, 0, board.Laenge, board.Breite);
        Point? axisOrigin = session.First;
        // Axis locking applies only once a first point exists and the orthogonal modifier is held;
        // horizontal stays null otherwise, which disables the axis filter in Consider.
        bool? horizontal = axisOrigin is { } first && OrthogonalInput.IsHeld ? OrthogonalInput.IsHorizontal(pointer - first) : null;
        Point best = axisOrigin is { } axis && horizontal is { } isHorizontal ? OrthogonalInput.Constrain(pointer, axis, isHorizontal) : pointer;
        bool found = false;

        void Consider(Point candidate)
        {
            // Candidates outside the board rectangle are ignored, and while the axis is locked a
            // candidate must already lie on the locked axis (squared deviation at most 1e-12 mm²),
            // so snapping never breaks the orthogonal constraint.
            if (!bounds.Contains(candidate)
                || (horizontal is { } alongHorizontal && (candidate - OrthogonalInput.Constrain(candidate, axisOrigin!.Value, alongHorizontal)).LengthSquared > 0.000000000001)) return;
            double distance = (candidate - pointer).LengthSquared;
            // Strict comparison keeps the first candidate on a tie, so earlier sources win over
            // later ones at equal distance.
            if (distance >= bestDistance) return;
            bestDistance = distance; best = candidate; found = true;
        }

        if (session.Tool is GeometryTool.Line or GeometryTool.Spline)
        {
            // Offering the first spline control point only from three points on lets the spline be
            // closed onto its start without snapping back after one segment.
            if (session.Tool == GeometryTool.Spline && session.SplinePoints is { Length: >= 3 })
                Consider(session.SplinePoints[0]);
            foreach (StoredBoardLine line in board.DrawingLines) { Consider(line.Start); Consider(line.End); }
        }
        // Board edges are a fallback: they are tried only when no line endpoint was found, and a
        // hit replaces the best point outright instead of going through Consider. The condition
        // reads as (!found && Line) or Spline, so for splines the edge is tried even after an
        // endpoint matched.
        if (!found && session.Tool is GeometryTool.Line or GeometryTool.Spline)
            if (BoardEdgeRecessProfile.SnapLineEnd(BoardEdgeRecessProfile.OuterBoard(board), best, threshold, horizontal)
                is { } boardEdge)
            {
                bestDistance = (boardEdge - pointer).LengthSquared; best = boardEdge; found = true;
            }
        foreach (ObjectViewModel existing in board.Objekte)
        {
            // While drawing an object line bound to an object, only that object's vertices and
            // edges are candidates.
            if (session.Tool == GeometryTool.ObjectLine && session.Object is not null && !ReferenceEquals(existing, session.Object)) continue;
            // The display rectangle is inflated by the snap radius so objects whose vertices sit
            // just outside the pointer's reach are still searched; other objects are skipped
            // cheaply.
            Rect displayed = new(existing.DisplayX / units, existing.DisplayY / units, existing.DisplayWidth / units, existing.DisplayHeight / units);
            displayed.Inflate(threshold, threshold);
            if (!displayed.Contains(pointer)) continue;
            var transform = BoardGeometryEdit.PolygonTransform(existing, units);
            foreach (ContourVertex vertex in existing.Polygone.SelectMany(polygon => polygon.Contour.Vertices)) Consider(transform.Transform(vertex.Position));
            // Object edges are searched from the current best point, so an axis-constrained or
            // already snapped position is projected onto the recess outline.
            if (session.Tool == GeometryTool.ObjectLine
                && BoardEdgeRecessProfile.SnapLineEnd(BoardRecessProfile.InBoardMm(existing, units), best, threshold, horizontal)
                    is { } recessEdge)
                Consider(recessEdge);
        }
        snapped = found;
        return best;
    }

    private void RemoveAlignmentGuide(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel model || model.SelectedBoard is not { HasAlignmentGuide: true } board) return;
        if (_geometryTool?.Tool == GeometryTool.Guide)
            StopGeometryTool(true);
        MainWindowViewModel.LayoutState before = model.CaptureLayout();
        board.AlignmentGuide = null;
        model.CommitLayoutEdit(before);
        RefreshFolderContext(false);
        model.Status = "Ausrichtlinie entfernt. Objektpositionen bleiben erhalten.";
    }

    private void UpdateGeometryPreview(Point previewPoint)
    {
        // Node markers are cleared for tools that do not draw them, so stale markers from a
        // previous tool disappear.
        if (_geometryTool?.Tool is not (GeometryTool.Line or GeometryTool.ObjectLine or GeometryTool.Spline))
            BoardNodeMarkers.Data = null;
        if (_geometryTool is { Tool: GeometryTool.Split } split)
        {
            double units = split.Board.VorschauSkalierung;
            Point pointer = (Point)((Vector)previewPoint / units);
            // With a first cut point set, the pointer is passed through CutEnd before it is used
            // for the cut target and placement.
            if (split.First is { } first) pointer = CutEnd(first, pointer);
            UpdateBoardCutTarget(split, pointer);
            BoardGeometryPreview.Data = null;
            BoardCutPlacement.Update(split.First is { } source ? (Point)((Vector)source * units) : null,
                (Point)((Vector)pointer * units), units, split.SplinePoints?.Select(point => (Point)((Vector)point * units)).ToArray());
            return;
        }

        BoardCutPlacement.Clear();
        if (_geometryTool is { Tool: GeometryTool.Line or GeometryTool.Spline or GeometryTool.Guide or GeometryTool.ObjectLine } line)
        {
            UpdateLinePreview(line, previewPoint);
            return;
        }
        if (_geometryTool?.First is not { } start) return;
        double scale = _geometryTool.Board.VorschauSkalierung;
        Point end = (Point)((Vector)previewPoint / scale);
        try
        {
            Geometry? previewGeometry;
            // Wave previews rotate the generated figure about its origin and then move it to the
            // drag start; the drag vector and whether the drag is still within selection distance
            // choose the seed and rotation.
            if (_geometryTool is { Tool: GeometryTool.Wave, Figure: { } seed, ScreenStart: { } screenStart })
            {
                var (waveSeed, rotation) = WaveProfile.FromDrag(
                    seed, end - start,
                    IsBoardSelectionDrag(screenStart, System.Windows.Input.Mouse.GetPosition(BoardSurface)));
                Matrix placement = new RotateTransform(rotation).Value;
                placement.Translate(start.X, start.Y);
                previewGeometry = BoardRecessProfile.Transform(
                    ParametricFigureService.Create(waveSeed).Geometry(), placement);
                UpdateBoardWaveInfo(waveSeed);
            }
            else if (_geometryTool.Tool == GeometryTool.Triangle)
                previewGeometry = _geometryTool.Second is { } control
                    ? new PathGeometry([
                        new PathFigure(start, [ new PolyLineSegment([control, end], true) ], true) ])
                    : new LineGeometry(start, end);
            else previewGeometry = _geometryTool.Tool == GeometryTool.Split ? new LineGeometry(start, CutEnd(start, end)) : DrawBoardShape(_geometryTool, start, end).Item3.Geometry();
            // Preview geometry is built in millimetres and scaled to preview units in a single
            // step here.
            BoardGeometryPreview.Data = BoardRecessProfile.Transform(previewGeometry, new Matrix(scale, 0, 0, scale, 0, 0));
        }
        catch (ArgumentException)
        {
            BoardGeometryPreview.Data = null;
        }
    }
}
