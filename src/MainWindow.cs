using System.Windows;
using System.Windows.Input;
using SWM = System.Windows.Media;
using SWS = System.Windows.Shapes;

using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    private void GeometryPointDown(object sender, MouseButtonEventArgs e)
    {
        if (e.Handled || _geometryTool is not { } tool
            || DataContext is not MainWindowViewModel model || !ReferenceEquals(model.SelectedBoard, tool.Board))
        {
            return;
        }

        e.Handled = true;
        BoardSurface.Focus();
        // Clicks arrive in preview pixels; dividing by the board's preview scale gives board
        // millimetres, e.g. 300 px at scale 2 is 150 mm.
        var point = (Point)((Vector)e.GetPosition(BoardSelectionCanvas) / tool.Board.VorschauSkalierung);
        // Clicks outside the board rectangle are swallowed: the event is already marked handled,
        // so no other handler sees them.
        if (!new Rect(0, 0, tool.Board.Laenge, tool.Board.Breite).Contains(point)) return;
        try
        {
            switch (tool.Tool)
            {
                case GeometryTool.PunchBoard:
                    if (HitGeometryObject(tool.Board, point) is { } punchCutter)
                        PunchBoard(model, tool.Board, punchCutter);
                    break;
                case GeometryTool.Subtract:
                case GeometryTool.Island:
                    SubtractAt(model, tool, point);
                    break;
                case GeometryTool.Split:
                    SplitAt(model, tool, point, e.ClickCount > 1);
                    break;
                case GeometryTool.WaveStretch:
                    PickBoardWaveStretch(model, tool, point);
                    break;
                case GeometryTool.Line:
                case GeometryTool.Guide:
                    SetLinePoint(model, tool, point);
                    break;
                case GeometryTool.ObjectLine:
                    SetObjectLinePoint(model, tool, point);
                    break;
                case GeometryTool.Spline:
                    if (e.ClickCount > 1)
                    {
                        // Only the second click of a double click finishes the spline; higher
                        // click counts are ignored, and so is a double click before any point
                        // exists.
                        if (e.ClickCount == 2 && tool.SplinePoints is { Length: > 0 })
                            FinishDrawingSpline(model, tool, closed: false);
                    }
                    else
                    {
                        if (tool.SplinePoints is { Length: >= 3 } spline)
                        {
                            // The close tolerance is about 6 screen pixels converted to
                            // millimetres and never below 0.5 mm; the inner Max keeps a zero scale
                            // or zoom from dividing by zero.
                            var closeTolerance = Math.Max(0.5, 6 / Math.Max(1e-6, BoardSurface.MillimeterScale * BoardSurface.Zoom));
                            if ((point - spline[0]).Length <= closeTolerance)
                            {
                                // Clicking near the first point appends a copy of it so the point
                                // list ends where it started, yet it is still passed as not
                                // closed.
                                FinishDrawingSpline(model, tool with { SplinePoints = [.. spline, spline[0]] }, closed: false);
                                break;
                            }
                            if ((point - spline[^1]).Length <= closeTolerance)
                            {
                                FinishDrawingSpline(model, tool, closed: false);
                                break;
                            }
                        }
                        var start = SnapLinePoint(tool, point, out _);
                        // A click within 0.1 mm of the previous point adds no control point, so
                        // repeated clicks cannot stack duplicates.
                        if (tool.First is { } previous && (start - previous).Length < 0.1) break;
                        _geometryTool = tool with
                        {
                            First = start,
                            SplinePoints = [.. tool.SplinePoints ?? [], start]
                        };
                        UpdateLinePreview(_geometryTool, e.GetPosition(BoardSelectionCanvas));
                        // After every added point, a shape that can already close against the
                        // board is finished at once, without waiting for Enter or a double click.
                        if (_geometryTool.SplinePoints is { Length: >= 3 } drawn)
                        {
                            var closing = new StoredBoardLine(drawn[0].X, drawn[0].Y, drawn[^1].X, drawn[^1].Y,
                                drawn[1..^1].Select(p => new StoredBoardPoint(p.X, p.Y)).ToArray());
                            if (BoardSplineRecess.CanClose(tool.Board, closing))
                            {
                                FinishDrawingSpline(model, _geometryTool, closed: false);
                                break;
                            }
                        }
                        model.Status = "Weitere Kontrollpunkte anklicken · Rücktaste entfernt den letzten · Enter, Linksklick auf den letzten Punkt oder linker Doppelklick schließt ab.";
                    }
                    break;
                case GeometryTool.Wave:
                    // The wave is drawn by dragging, so it only starts once the surface holds the
                    // mouse capture; CompleteBoardWave checks that capture before it places the
                    // shape.
                    if (BoardSurface.CaptureMouse())
                    {
                        _geometryTool = tool with { First = point, ScreenStart = e.GetPosition(BoardSurface) };
                        UpdateGeometryPreview(e.GetPosition(BoardSelectionCanvas));
                    }
                    break;
                case GeometryTool.Triangle:
                    SetTrianglePoint(model, tool, point);
                    break;
                default:
                    // The remaining tools need two clicks: the first click only stores the anchor,
                    // and the second builds and places the shape.
                    if (tool.First is not { } first)
                    {
                        _geometryTool = tool with { First = point };
                        model.Status = tool.Tool switch
                        {
                            GeometryTool.Circle
                                => "Gegenüberliegenden Punkt des Kreisdurchmessers anklicken.",
                            GeometryTool.Polygon
                                => "Eckpunkt des Mehrecks anklicken.",
                            _ => "Gegenüberliegende Ecke der umschließenden Fläche anklicken."
                        };
                        break;
                    }
                    var (name, definition, contour) = DrawBoardShape(tool, first, point);
                    PlaceBoardShape(model, tool.Board, name, definition, contour);
                    break;
            }
        }
        catch (ArgumentException ex)
        {
            model.Status = ex.Message;
        }
        catch (System.Runtime.InteropServices.COMException ex) when (unchecked((uint)ex.HResult) == 0x88980004)
        {
            model.Status = "Die Schnittgeometrie konnte nicht aufgebaut werden. Ändere den Schnitt oder den Radius.";
        }
    }

    private void SetTrianglePoint(MainWindowViewModel model, GeometrySession session, Point point)
    {
        if (session.First is not { } first)
        {
            _geometryTool = session with { First = point };
            model.Status = "Zweite Ecke des Dreiecks anklicken.";
            return;
        }
        if (session.Second is not { } second)
        {
            // A second corner within 0.01 mm of the first is ignored, because it cannot define a
            // triangle.
            if ((point - first).Length < .01) return;
            _geometryTool = session with { Second = point };
            model.Status = "Dritte Ecke des Dreiecks anklicken.";
            return;
        }

        Point[] corners = [first, second, point];
        var contour = new ClosedPolyline(corners.Select(corner => new ContourVertex(corner)));
        if (!contour.Validate(out var invalid))
            throw new ArgumentException("Wähle die dritte Ecke außerhalb der Geraden durch die ersten beiden Ecken.");
        var bounds = contour.Geometry().Bounds;
        // Corners are stored relative to the bounding box, from 0 to 1 on each axis, e.g. (10,20)
        // in a box at (10,10) of size 20×20 becomes (0,0.5). A zero width or height would divide
        // by zero, so this relies on Validate rejecting collinear corners first.
        var definition = new ParametricFigureDefinition(ParametricFigureKind.Triangle, bounds.Width, bounds.Height, 0, null, 2, 6, null, null,
            corners
                .Select(corner => new Point((corner.X - bounds.Left) / bounds.Width, (corner.Y - bounds.Top) / bounds.Height))
                .ToArray(),
            false);
        PlaceBoardShape(model, session.Board, "Dreieck", definition, contour);
    }

    private void PlaceBoardShape(MainWindowViewModel model, BoardViewModel board, string name,
        ParametricFigureDefinition definition, ClosedPolyline contour, double angle = 0)
    {
        // Corner rounding applies only to rectangles, triangles and regular polygons with a
        // positive radius; the other kinds keep their contour as drawn.
        if (definition.Kind is ParametricFigureKind.Rectangle or ParametricFigureKind.Triangle or ParametricFigureKind.RegularPolygon
            && definition.CornerRadiusMm is > 0)
            contour = ParametricFigureService.RoundCreatedShape(contour, definition.CornerRadiusMm.Value);
        // The figure is stored with depth 0; the user enters the milling depth afterwards.
        var item = BoardGeometryEdit.Placement(board, name, [new ObjectPolygon(contour, 0)], null, definition with { DepthMm = 0 }, angle, true, true);
        // The layout is captured before the object is added, so a single undo step removes the new
        // shape.
        var history = model.CaptureLayout();
        board.Objekte.Add(item);
        model.SelectedBoardObject = item;
        model.CommitLayoutEdit(history);
        // The tool stops after the history entry is committed, and focus returns to the board so
        // Enter and typed depth input reach it.
        StopGeometryTool(true);
        BoardSurface.Focusable = true;
        BoardSurface.Focus();
        model.Status = definition.Kind == ParametricFigureKind.Wave
            ? "Wellenlinie gezeichnet · über ein Objekt legen und mit Enter schneiden."
            : $"{name} gezeichnet · bei Überlappung mit Enter verschmelzen · Frästiefe direkt eingeben.";
    }

    private void CompleteBoardWave(object? sender, MouseButtonEventArgs e)
    {
        if (_geometryTool is not { Tool: GeometryTool.Wave, First: { } start,
                ScreenStart: { } screenStart, Figure: { } figure } session
            || DataContext is not MainWindowViewModel model || !BoardSurface.IsMouseCaptured) return;
        e.Handled = true;
        // The wave spans from the press point to the release point, both in board millimetres.
        var end = (Point)((Vector)e.GetPosition(BoardSelectionCanvas) / session.Board.VorschauSkalierung);
        var (definition, angle) = WaveProfile.FromDrag(
            figure, end - start, IsBoardSelectionDrag(screenStart, e.GetPosition(BoardSurface)));
        // Capture is released before placement, so a failed placement cannot leave the mouse
        // captured.
        BoardSurface.ReleaseMouseCapture();
        try
        {
            PlaceBoardShape(model, session.Board, "Wellenlinie", definition,
                new ClosedPolyline(ParametricFigureService.Create(definition).Vertices
                    .Select(vertex => vertex with { Position = vertex.Position + (Vector)start })),
                angle);
            if (ReferenceEquals(_measuredBoardSlot?.Item1, session.Board)) _measuredBoardSlot = null;
        }
        catch (ArgumentException ex)
        {
            model.Status = ex.Message;
        }
    }

    private void UpdateBoardWaveInfo(ParametricFigureDefinition definition) => BoardWaveInfo.Text =
        $"Aktiv · Länge {definition.LengthMm:0.##} mm\nSchlitzmaß {definition.WidthMm:0.##} mm";

    private void PunchBoard(MainWindowViewModel model, BoardViewModel board, ObjectViewModel cutter)
    {
        try
        {
            var punched = BoardGeometryEdit.PunchBoard(board, cutter);
            // When the punch returns the cutter object itself, nothing is replaced; a replacement
            // that fails to commit leaves the draft untouched.
            if (!ReferenceEquals(punched, cutter)
                && !model.CommitBoardObjectReplacement(board, cutter, punched, false))
                return;
            CompleteGeometryDraft();
            model.Status = $"Durchbruch mit {board.MattenHoehe} mm Tiefe · Doppelklick öffnet die Eigenschaften, Ziehen verschiebt ihn.";
        }
        catch (ArgumentException ex)
        {
            model.Status = ex.Message;
        }
        catch (System.Runtime.InteropServices.COMException ex) when (unchecked((uint)ex.HResult) == 0x88980004)
        {
            model.Status = "Der Ausschnitt konnte nicht berechnet werden. Prüfe die Stanzform.";
        }
    }

    private void SplitAt(MainWindowViewModel model, GeometrySession session, Point point, bool finish = false)
    {
        switch (session.First)
        {
            // A finishing double click before the first cut point has nothing to finish.
            case null when finish:
                return;
            case null:
                // Earlier cut targets are cleared so a new cut line starts without a target.
                _boardCutTargets = null;
                _geometryTool = session with { First = point, SplinePoints = [point] };
                UpdateGeometryPreview((Point)((Vector)point * session.Board.VorschauSkalierung));
                model.Status = "Schnittpunkte setzen · innerhalb fortsetzen · außen oder mit Enter/Doppelklick abschließen · Strg oder ↑ sperrt X/Y.";
                return;
            default:
                break;
        }

        // The previous point is the anchor for CutEnd, which may constrain the new point, e.g.
        // lock it to X or Y.
        point = CutEnd(session.First.Value, point);
        session = UpdateBoardCutTarget(session, point);

        var points = session.SplinePoints ?? [session.First.Value];
        // Points within 0.01 mm of the last one are not added again, so a finishing double click
        // does not duplicate the final point.
        if ((point - points[^1]).Length > .01) points = [.. points, point];
        // The list is capped at 256 points; a click that would exceed the cap is rejected and the
        // earlier points are kept.
        if (points.Length > 256)
        {
            model.Status = "Höchstens 256 Schnittpunkte sind möglich.";
            return;
        }
        _geometryTool = session with { First = point, SplinePoints = points };
        if (session.Object is not { } target || !session.Board.Objekte.Contains(target))
        {
            model.Status = "Weitere Schnittpunkte setzen; die Linie muss ein Objekt kreuzen.";
            return;
        }
        // A point inside the target keeps the cut open; a point outside the target, or a finish
        // request, performs the split.
        if (!finish && BoardRecessProfile.InBoardMm(target, session.Board.VorschauSkalierung, effective: true).FillContains(point))
        {
            UpdateGeometryPreview((Point)((Vector)point * session.Board.VorschauSkalierung));
            model.Status = "Schnittpunkt gesetzt · weitere Punkte, Enter oder linker Doppelklick beendet den Schnitt.";
            return;
        }

        var overlap = CutOverlap.Value;
        var parts = BoardGeometryEdit.Split(session.Board, target, points, overlap);
        CommitCut(model, session.Board, target, parts);
        StopGeometryTool(true);
        model.Status = overlap > 0
            ? $"Zwei verbundene Schnittteile mit {overlap:0.#} mm Überlappung erstellt."
            : "Zwei verbundene Schnittteile ohne Überlappung erstellt.";
        // The message is extended only when the first part carries per-polygon depth offsets.
        if (parts[0].Polygone.Any(polygon => polygon.CutDepthOffsetMm is not null))
            model.Status += " Frästiefen auf die gemeinsame Mittellinie berechnet.";
    }

    private void SubtractAt(MainWindowViewModel model, GeometrySession session, Point point)
    {
        if (session.Object is not { } selectedCutter || !session.Board.Objekte.Contains(selectedCutter))
        {
            // Finger recesses cannot be used as cutters.
            if (HitGeometryObject(session.Board, point) is not { } hitCutter || hitCutter.IsFingerRecess)
            {
                model.Status = "Eine Schneidform auf der Einlage anklicken.";
                return;
            }
            model.SelectedBoardObject = hitCutter;
            _geometryTool = session with { Object = hitCutter };
            model.Status = "Überlapptes Zielobjekt anklicken.";
            return;
        }
        var cutter = selectedCutter;

        var scale = session.Board.VorschauSkalierung;
        var tool = BoardRecessProfile.InBoardMm(cutter, scale);
        // The layout is walked in reverse, topmost first, so the first target whose fill contains
        // the click is the topmost overlapped object.
        var overlapping = session.Board.Objekte.Reverse().Where(item => !ReferenceEquals(item, cutter))
            .Select(item => (Item: item, Geometry: BoardRecessProfile.InBoardMm(item, scale)))
            .Where(entry => BoardRecessProfile.CoveredArea(tool, entry.Geometry) is not null)
            .ToArray();
        var target = overlapping.FirstOrDefault(entry => entry.Geometry.FillContains(point)).Item
            ?? (overlapping is [{ } fallback] && tool.FillContains(point) ? fallback.Item : null);
        if (target is null)
        {
            model.Status = overlapping.Length == 0
                ? "Die Schneidform muss das Zielobjekt überlappen."
                : "Das gewünschte überlappte Zielobjekt anklicken.";
            return;
        }
        var island = session.Tool == GeometryTool.Island;
        var result = island
            ? BoardGeometryEdit.CreateIsland(session.Board, target, cutter)
            : BoardGeometryEdit.Subtract(session.Board, target, cutter);
        // The cutter is passed along, so CommitCut removes it from the layout in the same undo
        // step.
        CommitCut(model, session.Board, target, [result], cutter);
        CompleteGeometryDraft();
        model.Status = island
            ? "Stehenbleibende Insel erstellt."
            : "Form aus dem Zielobjekt ausgeschnitten.";
    }

    private static void CommitCut(MainWindowViewModel model, BoardViewModel board,
        ObjectViewModel target, IReadOnlyList<ObjectViewModel> parts, ObjectViewModel? cutter = null)
    {
        var history = model.CaptureLayout();
        // The first part takes the target's index and the rest follow it, so the split keeps the
        // target's z-order. The target must still be in the layout, or the index is -1.
        var index = board.Objekte.IndexOf(target);
        board.Objekte[index] = parts[0];
        for (var part = 1; part < parts.Count; ++part)
            board.Objekte.Insert(index + part, parts[part]);
        if (cutter is not null) board.Objekte.Remove(cutter);
        model.SelectedBoardObject = parts[0];
        model.CommitLayoutEdit(history);
    }

    private static ObjectViewModel? HitGeometryObject(BoardViewModel board, Point point,
        ObjectViewModel? except = null)
    {
        // Layout order is the z-order; the topmost selected object wins when objects overlap.
        return board.Objekte.Reverse().OrderByDescending(item => item.IsSelected)
            .FirstOrDefault(item => !ReferenceEquals(item, except)
                && BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung, effective: true).FillContains(point));
    }

    private void PickBoardWaveStretch(MainWindowViewModel model, GeometrySession session, Point point)
    {
        if (session.Stretch is not { } mode || session.Object is not { Figure: { } wave } item
            || !session.Board.Objekte.Contains(item))
        {
            StopGeometryTool(true);
            return;
        }
        var scale = session.Board.VorschauSkalierung;
        var zoom = scale * BoardSurface.Zoom;
        // The hit tolerance is about 8 screen pixels in board millimetres.
        if (!mode.TryMark(point, 8 / zoom))
        {
            model.Status = "Klicke auf die passende Wellenflanke. " + mode.Hint;
            return;
        }
        BoardGeometryPreview.Data = BoardRecessProfile.Transform(mode.Preview(4 / zoom), new SWM.Matrix(scale, 0, 0, scale, 0, 0));
        // All four flank marks must be set before the length can be edited; until then only the
        // hint is shown.
        if (mode.Count < 4)
        {
            model.Status = mode.Hint;
            return;
        }
        try
        {
            mode.EditLength(this, section =>
            {
                var waveDefinition = WaveProfile.WithStretch(wave, section);
                var replacement = MainWindowViewModel.CreateWaveReplacement(
                    session.Board, item, waveDefinition, item.Polygone[0].DepthMm, false);
                if (model.CommitBoardObjectReplacement(session.Board, item, replacement, false))
                    model.Status = "Gelben Griff quer zur Welle ziehen, um die Breite beidseitig zu ändern.";
            });
        }
        finally
        {
            // The tool stops even when the length edit throws.
            StopGeometryTool(true);
        }
    }
}
