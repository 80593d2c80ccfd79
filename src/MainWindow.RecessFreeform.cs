using System.Windows.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class MainWindow : Window
{
    private void InitializeRecessFreeform()
    {
        BoardSurface.PreviewMouseLeftButtonDown += BeginRecessCurveDrag;
        BoardSurface.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (_recessCurveDrag is { } curveDrag)
            {
                var position = BoardSurface.UnboundedBoardPoint(e.GetPosition(BoardSurface));
                // With the orthogonal modifier held, the axis is chosen from the dominant
                // direction of the move and the pointer is locked to it.
                if (OrthogonalInput.IsHeld)
                {
                    position = OrthogonalInput.Constrain(position, curveDrag.Pointer,
                        OrthogonalInput.IsHorizontal(position - curveDrag.Pointer));
                }
                // The original spine stays untouched. Each move builds a fresh copy offset by the
                // total pointer travel, so Esc or a tiny release can drop the preview without
                // undoing anything.
                var candidate = (Point[])curveDrag.Points.Clone();
                candidate[curveDrag.Index] += position - curveDrag.Pointer;
                curveDrag.Preview = candidate;
                DrawFreeformPreview(candidate, curveDrag.Item.Figure!.WidthMm);
                e.Handled = true;
            }
            else if (_recessFreehand && _recessPoints.Count > 0)
            {
                var point = SnapRecessPlacement(BoardSurface.UnboundedBoardPoint(e.GetPosition(BoardSurface)), out var _);
                // Freehand points are only added 2 mm apart, up to 1024 points. This keeps mouse
                // jitter and long strokes from flooding the point list. The preview is still
                // queued on every move.
                if ((point - _recessPoints[^1]).Length >= 2 &&
                    _recessPoints.Count < 1024)
                    _recessPoints.Add(point);
                QueueRecessPreview();
                e.Handled = true;
            }
        };
        BoardSurface.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (_recessCurveDrag is { } finishedDrag)
            {
                _recessCurveDrag = null;
                BoardSurface.ReleaseMouseCapture();
                RecessResizePreview.Children.Clear();
                // A release that moved the grabbed vertex by 0.02 mm or less is treated as a click
                // and commits nothing.
                if (finishedDrag.Preview is { } path &&
                    (path[finishedDrag.Index] - finishedDrag.Points[finishedDrag.Index]).Length > 0.02)
                    CommitRecessCurve(finishedDrag, path);
                e.Handled = true;
            }
            else if (_recessFreehand)
            {
                EndFreehandRecess();
                e.Handled = true;
            }
        };
        // Losing capture, for example through Alt-Tab, aborts a drag without committing it and
        // ends freehand mode.
        BoardSurface.LostMouseCapture += (_, _) =>
        {
            if (_recessCurveDrag is not null) { _recessCurveDrag = null; RecessResizePreview.Children.Clear(); }
            _recessFreehand = false;
        };
    }

    private void StartFreehandRecess()
    {
        if (!_recessSpline || _recessPoints.Count <= 0 || _recessCurveDrag is not null) return;
        _recessFreehand = BoardSurface.CaptureMouse();
    }

    private void EndFreehandRecess()
    {
        _recessFreehand = false;
        if (BoardSurface.IsMouseCaptured) BoardSurface.ReleaseMouseCapture();
        RecessResizePreview.Children.Clear();
        // Freehand strokes are thinned to a 0.25 mm deviation before they become placement points.
        var reduced = ReduceFreeform(_recessPoints.ToArray(), 0.25);
        _recessPoints.Clear(); _recessPoints.AddRange(reduced);
        DrawRecessPoints();
    }

    private void BeginRecessCurveDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.Handled || BoardSurface.IsMeasuring || _geometryTool is not null || _labelBoard is not null ||
            _recessPoints.Count > 0 || e.OriginalSource is not System.Windows.Shapes.Path grip ||
            grip.Tag as string != "RecessCurveGrip" ||
            grip.DataContext is not ObjectViewModel item || item.Figure is not { Kind: ParametricFigureKind.FingerRecess } recessFigure ||
            recessFigure.Spine is not { Length: >= 2 } ||
            DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board) return;
        try
        {
            var points = VisibleRecessSpine(board, item);
            if (points.Length < 2) return;
            var pointer = BoardSurface.UnboundedBoardPoint(e.GetPosition(BoardSurface));
            // Takes the vertex nearest the pointer. If that vertex is more than 2 mm away, a new
            // vertex is inserted at the projection onto the nearest segment, so grabbing the
            // middle of a segment bends it at that spot.
            var grabbedVertex = points.Index().MinBy(vertex => (vertex.Item - pointer).LengthSquared).Index;
            // The 1024-vertex cap matches the freehand limit and stops repeated grabs from growing
            // the spine without bound.
            if ((points[grabbedVertex] - pointer).Length > 2 && points.Length < 1024)
            {
                var insertAfter = Enumerable.Range(0, points.Length - 1)
                    .MinBy(index => (Project(pointer, points[index], points[index + 1]) - pointer).LengthSquared);
                var inserted = Project(pointer, points[insertAfter], points[insertAfter + 1]);
                var withVertex = points.ToList(); withVertex.Insert(insertAfter + 1, inserted);
                points = [.. withVertex];
                grabbedVertex = insertAfter + 1;
            }
            // The drag state is only set up after capture succeeds. Without capture, the move and
            // up events could be missed and the drag would never end.
            if (!BoardSurface.CaptureMouse()) return;
            model.SelectedBoardObject = item;
            SetArrowRotationMode(false);
            _recessCurveDrag = new CurveDrag(board, item, pointer, points, grabbedVertex);
            model.Status = "Griffmuldenverlauf ziehen · Breite und Radien bleiben erhalten · Loslassen übernimmt · Esc verwirft.";
            e.Handled = true;
        }
        catch (Exception error) when (error is ArgumentException or System.Runtime.InteropServices.COMException)
        {
            model.Status = "Der Griffmuldenverlauf kann hier nicht gegriffen werden: " + error.Message;
            e.Handled = true;
        }
    }

    private void DrawFreeformPreview(IReadOnlyList<Point> points, double width)
    {
        RecessResizePreview.Children.Clear();
        if (points.Count < 2) return;
        // The preview is built in screen coordinates, so its stroke thickness has to be the width
        // scaled by millimetre scale and zoom.
        var path = ParametricFigureService.CreateRecessCenterline([.. points.Select(BoardSurface.BoardPointToScreen)], 0);
        path.Freeze();
        RecessResizePreview.Children.Add(new System.Windows.Shapes.Path
        {
            Data = path,
            Stroke = ActiveToolColors.Fill,
            StrokeThickness = width * BoardSurface.MillimeterScale * BoardSurface.Zoom,
            Opacity = 0.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false
        });
        RecessResizePreview.Children.Add(new System.Windows.Shapes.Path
        {
            Data = path,
            Stroke = ActiveToolColors.Border,
            StrokeThickness = 1.5,
            IsHitTestVisible = false
        });
    }

    private void CommitRecessCurve(CurveDrag drag, Point[] points)
    {
        // The board or item may have changed while dragging. In that case nothing is committed.
        if (DataContext is not MainWindowViewModel model || model.SelectedBoard != drag.Board ||
            !drag.Board.Objekte.Contains(drag.Item) || drag.Item.Figure is not { } figure) return;
        try
        {
            // With no corner radius stored, the ends use half the width, which gives fully rounded
            // ends. The stored length is the spine plus both end caps, so a 40 mm spine with width
            // 10 stores 50 mm.
            var cornerRadius = figure.CornerRadiusMm ?? figure.WidthMm / 2;
            var length = ParametricFigureService.SpineLength(points) + 2 * cornerRadius;
            // Width and corner radius come from the existing figure, so only the path changes.
            var candidateFigure = figure with { Spine = points, LengthMm = length };
            var candidate = ParametricFigureService.Create(candidateFigure);
            candidate = RecessEndpointContour.Apply(drag.Board, candidate, points, figure.WidthMm,
                out var recessCut, out _, cornerRadius);
            var updated = drag.Item.Polygone.First(polygon => !polygon.IsInterior) with
                { Contour = candidate, HasRecessContourCut = recessCut };
            var replacement = BoardGeometryEdit.Placement(drag.Board, drag.Item.Name, [updated], drag.Item,
                candidateFigure);
            // Passing the old item lets the replacement go in as one undoable step.
            if (model.CommitBoardObjectReplacement(drag.Board, drag.Item, replacement, false))
                model.Status = "Griffmuldenverlauf geändert · Breite und Abschlussradien unverändert · Rückgängig möglich.";
        }
        catch (Exception error) when (error is ArgumentException or System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            model.Status = "Verlauf nicht übernommen; die bisherige Griffmulde bleibt erhalten. " + error.Message;
        }
    }

    /// <summary>
    /// After a contour cut, the stored centreline can run past the cut contour. It is sampled about
    /// every 2 mm, with 32 to 1024 samples. The longest unbroken run of samples inside the profile
    /// is returned as the spine the user can actually see and grab.
    /// </summary>
    private static Point[] VisibleRecessSpine(BoardViewModel board, ObjectViewModel item)
    {
        var contourSpine = RecessCenterline.InBoardMm(item, board.VorschauSkalierung);
        if (!item.HasCutRecessContour) return contourSpine;
        var profile = BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung);
        var path = ParametricFigureService.CreateRecessCenterline(contourSpine, 0);
        var samples = Math.Clamp((int)Math.Ceiling(ParametricFigureService.SpineLength(contourSpine) / 2), 32,
            1024);
        var current = new List<Point>(); var best = new List<Point>();
        for (var index = 0; index <= samples; index++)
        {
            path.GetPointAtFractionLength((double)index / samples, out var point, out _);
            if (profile.FillContains(point, 0.01, ToleranceType.Absolute))
                current.Add(point);
            else
            {
                // A sample outside the profile ends the current run. Only a strictly longer run
                // replaces the best one, so on a tie the earlier run wins.
                if (current.Count > best.Count) best = current;
                current = [];
            }
        }
        // The final run is never closed by an outside sample, so it has to be compared here as
        // well.
        if (current.Count > best.Count) best = current;
        return ReduceFreeform([.. best], 0.25);
    }

    /// <summary>
    /// Douglas–Peucker simplification without recursion: a range is split at its farthest interior
    /// point until every dropped point lies within tolerance of its chord. The first and last
    /// points are always kept, and inputs with fewer than three points come back unchanged.
    /// </summary>
    private static Point[] ReduceFreeform(Point[] points, double tolerance)
    {
        if (points.Length < 3) return points;
        // The sorted set keeps the surviving indices in their original order, whatever order the
        // stack pops the ranges in.
        var keep = new SortedSet<int> { 0, points.Length - 1 };
        var pending = new Stack<(int First, int Last)>();
        pending.Push((0, points.Length - 1));
        while (pending.TryPop(out var range))
        {
            // Squared distances are compared so no square root is needed. A point exactly at the
            // tolerance is dropped, since only a strictly greater distance is kept.
            var worst = -1; var worstDistance = tolerance * tolerance;
            for (var index = range.First + 1; index < range.Last; index++)
            {
                var distance = (points[index] - Project(points[index], points[range.First], points[range.Last])).LengthSquared;
                if (distance > worstDistance) { worst = index; worstDistance = distance; }
            }
            if (worst < 0) continue;
            keep.Add(worst); pending.Push((range.First, worst)); pending.Push((worst, range.Last));
        }
        return [.. keep.Select(index => points[index])];
    }

    /// <summary>
    /// Closest point on the segment from first to last. The parameter is clamped to 0..1, so points
    /// beyond an end snap to that end. A degenerate segment returns first and avoids dividing by
    /// zero.
    /// </summary>
    private static Point Project(Point point, Point first, Point last)
    {
        var line = last - first;
        return line.LengthSquared < 1e-12
            ? first
            : first + line * Math.Clamp(Vector.Multiply(point - first, line) / line.LengthSquared, 0, 1);
    }

    private void AddRecessObjectCut(Panel panel, BoardViewModel board, ObjectViewModel recess)
    {
        var button = new Button
        {
            Content = "Am Objektrand trennen …",
            ContentTemplate = (DataTemplate)FindResource("ActionContentTemplate"),
            Margin = new Thickness(0, 8, 0, 4),
            ToolTip = "Inneren Griffmuldenabschnitt löschen, äußere Enden ins Objekt verlängern und neue Ecken mit R5 runden."
        };
        panel.Children.Add(button);
        button.Click += (_, _) =>
        {
            if (DataContext is not MainWindowViewModel model ||
                model.SelectedBoard != board || !board.Objekte.Contains(recess)) return;
            ObjectViewModel[] covered;
            try
            {
                var recessShape = BoardRecessProfile.InBoardMm(recess, board.VorschauSkalierung);
                covered = [.. board.Objekte.Where(item => item != recess && !item.IsFingerRecess && !item.IsThroughCut &&
                    BoardRecessProfile.CoveredArea(recessShape, BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung)) is not null)];
            }
            catch (Exception error) when (error is ArgumentException or System.Runtime.InteropServices.COMException)
            {
                model.Status = "Die Überdeckung konnte nicht bestimmt werden. Griffmulde oder Objekt prüfen."; return;
            }
            if (covered.Length == 0) { model.Status = "Die Griffmulde überdeckt kein geeignetes Objekt."; return; }
            var content = new StackPanel { Margin = new Thickness(16) };
            var choice = new ComboBox { ItemsSource = covered, DisplayMemberPath = nameof(ObjectViewModel.Name), SelectedIndex = 0 };
            content.Children.Add(new Label { Content = "Trennen an Objekt", Target = choice });
            content.Children.Add(choice);
            content.Children.Add(new TextBlock
            {
                Text = "Der Abschnitt unter dem Objekt wird gelöscht. Beide äußeren Teile reichen ab der Objektaußenkante " +
                    "jeweils 10 mm ins Objekt. Neue Schnittenden: R5.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 4)
            });
            var message = new TextBlock { Foreground = System.Windows.Media.Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };
            content.Children.Add(message);
            var apply = new Button
            {
                Content = "Trennen",
                ContentTemplate = (DataTemplate)FindResource("ActionContentTemplate"),
                IsDefault = true, Margin = new Thickness(0, 8, 0, 0)
            };
            content.Children.Add(apply);
            var dialog = new Window
            {
                Owner = Window.GetWindow(button) ?? this,
                Title = "Griffmulde am Objektrand trennen", Width = 350, Content = content,
                SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            apply.Click += (_, _) =>
            {
                try
                {
                    if (choice.SelectedItem is not ObjectViewModel covering)
                        throw new ArgumentException("Ein überdecktes Objekt wählen.");
                    // The dialog is modal, but the model can still have changed since the button
                    // was clicked, so the board and both objects are checked again before editing.
                    if (model.SelectedBoard != board || !board.Objekte.Contains(recess) ||
                        !board.Objekte.Contains(covering))
                        throw new ArgumentException("Die Auswahl hat sich geändert. Eigenschaften erneut öffnen.");
                    var (pieces, rounding, note) = BoardGeometryEdit.SplitRecessAtObject(board, recess, covering, true);
                    // Validation runs before any list change. If it throws, the board is left
                    // untouched.
                    RecessExternalAccess.Validate(board, pieces, RecessCenterline.InBoardMm(recess, board.VorschauSkalierung),
                        BoardRecessProfile.InBoardMm(recess, board.VorschauSkalierung));
                    // The layout is captured before removal so one undo restores the original
                    // recess.
                    var before = model.CaptureLayout();
                    var index = board.Objekte.IndexOf(recess);
                    board.Objekte.RemoveAt(index);
                    foreach (var piece in pieces)
                    {
                        model.AttachRecessToObject(board, piece, covering);
                        // The pieces are inserted where the recess was, in their own order, so
                        // drawing order stays the same. With no pieces, the recess is simply
                        // removed.
                        board.Objekte.Insert(index++, piece);
                    }
                    model.SelectLayoutItems(pieces, pieces.FirstOrDefault());
                    model.CommitLayoutEdit(before);
                    model.Status = pieces.Length == 0
                        ? "Innenliegende Griffmulde entfernt · Rückgängig möglich."
                        : $"Innerer Griffmuldenabschnitt gelöscht · {pieces.Length} äußere Teile · Innenzugabe je 10 mm · " +
                          (rounding < 4.999 ? $"Platzbedingt kleinster Radius R{rounding:0.###}." : "R5 an den Schnittenden.");
                    if (note is not null) model.Status += " Hinweis: " + note;
                    dialog.DialogResult = true;
                    Window.GetWindow(button)?.Close();
                }
                catch (ArgumentException error)
                {
                    message.Text = error.Message;
                    model.Status = error.Message;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    message.Text = "Die Schnittkontur konnte nicht berechnet werden. Bitte Lage oder Verlauf ändern.";
                    model.Status = message.Text;
                }
            };
            dialog.ShowDialog();
        };
    }

    private void DrawRecessSnapMarker(Point point, bool matched)
    {
        // A matched snap is drawn about 3 mm across on screen, clamped to 20–30 pixels in
        // diameter, so it stays visible at any zoom. An unmatched snap is a fixed 4-pixel dot.
        var screen = BoardSurface.BoardPointToScreen(point); var size = matched ? Math.Clamp(3 * BoardSurface.MillimeterScale * BoardSurface.Zoom, 20, 30) / 2 : 4;
        var dot = new System.Windows.Media.EllipseGeometry(screen, size, size); dot.Freeze();
        DrawRecessOverlay(dot, null, Brushes.Black, matched ? 6 : 2);
        DrawRecessOverlay(dot, null, matched ? Brushes.Lime : Brushes.LightGray, matched ? 3 : 1);
        if (!matched) return;
        DrawRecessOverlay(new System.Windows.Media.EllipseGeometry(screen, 4, 4), Brushes.Yellow, Brushes.Black, 1.5);
        var reticle = new System.Windows.Media.GeometryGroup();
        reticle.Children.Add(new System.Windows.Media.LineGeometry(screen + new System.Windows.Vector(-size - 4, 0), screen + new System.Windows.Vector(-size + 2, 0)));
        reticle.Children.Add(new System.Windows.Media.LineGeometry(screen + new System.Windows.Vector(size - 2, 0), screen + new System.Windows.Vector(size + 4, 0)));
        reticle.Children.Add(new System.Windows.Media.LineGeometry(screen + new System.Windows.Vector(0, -size - 4), screen + new System.Windows.Vector(0, -size + 2)));
        reticle.Children.Add(new System.Windows.Media.LineGeometry(screen + new System.Windows.Vector(0, size - 2), screen + new System.Windows.Vector(0, size + 4)));
        reticle.Freeze(); DrawRecessOverlay(reticle, null, Brushes.Black, 4); DrawRecessOverlay(reticle, null, Brushes.Yellow, 2);
    }

    /// <summary>Adds one shape in screen coordinates to the recess overlay.</summary>
    private void DrawRecessOverlay(System.Windows.Media.Geometry geometry, Brush? fill, Brush stroke, double thickness) =>
        RecessOverlay.Children.Add(new System.Windows.Shapes.Path
        { Data = geometry, Fill = fill, Stroke = stroke, StrokeThickness = thickness, IsHitTestVisible = false });

    /// <summary>
    /// Preview redraws are coalesced to at most one about every 33 ms, at Background priority, so
    /// fast mouse moves do not redraw the recess on every event.
    /// </summary>
    private void QueueRecessPreview()
    {
        if (_recessBoard is null || !IsVisible) return;
        if (_recessPreviewTimer is null)
        {
            _recessPreviewTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(33) };
            _recessPreviewTimer.Tick += (_, _) => { _recessPreviewTimer.Stop(); if (_recessBoard is not null && IsVisible) DrawRecessPoints(); };
        }
        if (!_recessPreviewTimer.IsEnabled) _recessPreviewTimer.Start();
    }

    /// <summary>
    /// A new valid width that differs from the last one sets the radius to half the width.
    /// Non-positive, non-finite and unparsable entries are ignored, so a half-typed value leaves
    /// the radius alone.
    /// </summary>
    private static void SuggestRecessRadiusOnWidthChange(TextBox width, TextBox radius)
    {
        var previousWidth = double.TryParse(width.Text, out var initial) ? initial : double.NaN;
        width.TextChanged += (_, _) =>
        {
            if (!double.TryParse(width.Text, out var current) || !double.IsFinite(current) || current <= 0 || current == previousWidth) return;
            previousWidth = current; radius.Text = (current / 2).ToString("G");
        };
    }

    private void RecessRightDown(object sender, MouseButtonEventArgs e)
    {
        // A right click first discards a recess that has been started. Only when none was started
        // does it finish placement.
        if (e.Handled || e.ChangedButton != MouseButton.Right || _recessBoard is null || !BoardSurface.IsMouseOver) return;
        _recessRightClickHandled = true; e.Handled = true;
        if (!ResetStartedRecess()) FinishRecessPlacement(true);
        BoardSurface.Focus();
    }

    /// <summary>
    /// The matching button-up is swallowed only when the down was handled here, so no context menu
    /// opens after finishing.
    /// </summary>
    private void RecessRightUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Right || !_recessRightClickHandled) return;
        _recessRightClickHandled = false; e.Handled = true;
    }

    public bool ArrowRotationActive { get => (bool)GetValue(ArrowRotationActiveProperty); private set => SetValue(ArrowRotationActiveProperty, value); }
}
