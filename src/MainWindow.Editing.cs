using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using MediaBrushes = System.Windows.Media.Brushes;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    private async Task<bool> TryMergeBoardShapes(MainWindowViewModel model, BoardViewModel board)
    {
        // A merge already in progress swallows the request (true means handled) so a second Enter
        // cannot start an overlapping merge.
        if (_boardMergeBusy) return true;
        // Objects sharing a TouchGroup with any selected object are pulled in as well, so a touch
        // group is always merged as a whole.
        var contacts = model.SelectedBoardObjects.Select(item => item.TouchGroup).OfType<Guid>().ToHashSet();
        var selection = board.Objekte.Where(item =>
            model.SelectedBoardObjects.Contains(item) || item.TouchGroup is { } group && contacts.Contains(group)).ToArray();
        if (selection.Length == 0) return false;
        try
        {
            // With a single selected object the partner is found automatically, but only when
            // exactly one other mergeable object touches it; Take(2) is enough to tell none, one
            // and several apart.
            if (selection.Length == 1)
            {
                var shape = selection[0];
                if (!BoardGeometryEdit.CanMergeObjects(shape)) return false;
                var outline = BoardGeometryEdit.MergeOutline(board, shape);
                var touching = board.Objekte
                    .Where(item => item != shape && BoardGeometryEdit.CanMergeObjects(item) &&
                                   RoundedObjectMerge.CanTouch(outline, BoardGeometryEdit.MergeOutline(board, item), 0.025))
                    .Take(2)
                    .ToArray();
                if (touching.Length == 0)
                {
                    model.Status = "Zum Verschmelzen muss das ausgewählte Objekt ein anderes berühren oder überlappen.";
                    return true;
                }
                if (touching.Length > 1)
                {
                    model.Status = "Wähle die gewünschten Formen gemeinsam mit Strg oder ↑ aus und drücke Enter.";
                    return true;
                }
                selection = [shape, touching[0]];
            }
            // The expansion by TouchGroup is repeated because the automatically found partner may
            // bring its own group members.
            var joinedContacts = selection.Select(item => item.TouchGroup).OfType<Guid>().ToHashSet();
            selection = board.Objekte.Where(item =>
                selection.Contains(item) || item.TouchGroup is { } group && joinedContacts.Contains(group)).ToArray();
            // Snapshot of position, rotation, size and polygon list per object, used after the
            // await to detect concurrent edits.
            var snapshot = selection.Select(item =>
                (Item: item, item.X, item.Y, item.Rotation, item.BreiteMm, item.HoeheMm, item.Polygone)).ToArray();
            var boardSize = new Size(board.Laenge, board.Breite);
            // Set only after all early returns; the finally block clears it on every path,
            // including the early returns above.
            _boardMergeBusy = true;
            model.Status = "Objekte verschmelzen und R2 an den Übergängen bilden …";
            using var _ = OperationActivity.Current.Begin("Objekte mit R2 verschmelzen …");
            var sources = selection.Select(item => BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung)).ToArray();
            (PathGeometry Geometry, int Corners) rounded;
            try
            {
                // Merge with radius 2 at the joins and a contact tolerance of 0.025, the same
                // tolerance used by CanTouch above.
                rounded = await StampProcess.CalculateMerge(sources, 2, 0.025);
            }
            catch (ArgumentException) when (selection.Any(item => BoardEdgeRecessProfile.Create(board, item) is not null))
            {
                rounded = await StampProcess.CalculateMerge(
                    selection.Select(item => BoardGeometryEdit.MergeOutline(board, item)).ToArray(),
                    2, 0.025);
            }
            // The merge geometry is computed asynchronously, so the board, its size or any
            // involved object may have changed meanwhile; the result is applied only if every
            // snapshotted value still matches, and Polygone is compared by reference.
            if (!IsLoaded || !ReferenceEquals(model.SelectedBoard, board) ||
                board.Laenge != boardSize.Width || board.Breite != boardSize.Height ||
                snapshot.Any(state => !board.Objekte.Contains(state.Item) || state.Item.X != state.X ||
                                      state.Item.Y != state.Y || state.Item.Rotation != state.Rotation ||
                                      state.Item.BreiteMm != state.BreiteMm || state.Item.HoeheMm != state.HoeheMm ||
                                      !ReferenceEquals(state.Item.Polygone, state.Polygone)))
            {
                model.Status = "Die Auswahl wurde inzwischen geändert. Verschmelzung bitte erneut starten.";
                return true;
            }
            // Layout is captured before any mutation so CommitLayoutEdit can record one undo step
            // for the whole merge.
            var before = model.CaptureLayout();
            var merged = BoardGeometryEdit.MergeShapes(board, selection, rounded.Geometry, rounded.Corners);
            // The merged object takes the list position of the first selected object, keeping its
            // order in Objekte; the others are removed.
            board.Objekte[board.Objekte.IndexOf(selection[0])] = merged;
            foreach (var old in selection.Skip(1)) board.Objekte.Remove(old);
            model.SelectedBoardObject = merged;
            model.CommitLayoutEdit(before);
            model.Status = $"{selection.Length} Objekte verschmolzen · {rounded.Corners} R2-Übergänge · Rückgängig möglich.";
        }
        catch (ArgumentException exception) { model.Status = exception.Message; }
        catch (COMException exception) when (exception.HResult == -0x7767FFFC)
        { model.Status = "Die Formen konnten an dieser Stelle nicht verschmolzen werden."; }
        catch (InvalidOperationException exception) { model.Status = exception.Message; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { model.Status = "Verschmelzung nicht übernommen. Die Objekte bleiben erhalten. " + exception.Message; }
        finally { _boardMergeBusy = false; }
        // Returns true whenever a selection existed, even on failure, because the status line
        // already reports the outcome.
        return true;
    }

    /// <summary>
    /// Applies only when the selection holds exactly one wave line and at most one other object;
    /// otherwise returns false so other handlers can take the key.
    /// </summary>
    private static bool TryBoardWaveCut(MainWindowViewModel model, BoardViewModel board)
    {
        var selected = model.SelectedBoardObjects.ToArray();
        var waves = selected.Where(item => item.Figure?.Kind == ParametricFigureKind.Wave).ToArray();
        if (selected.Length > 2 || waves.Length != 1) return false;
        var wave = waves[0];
        try
        {
            var scale = board.VorschauSkalierung;
            var tool = BoardRecessProfile.InBoardMm(wave, scale);
            // With two objects selected the target is the other one; with only the wave selected,
            // every board object covered by the wave is a candidate and it must be unique.
            var targets = (selected.Length == 2 ? selected : board.Objekte.AsEnumerable()).Where(item =>
                item != wave && BoardRecessProfile.CoveredArea(tool, BoardRecessProfile.InBoardMm(item, scale)) is not null)
                .Take(2).ToArray();
            if (targets.Length != 1)
            {
                model.Status = targets.Length == 0
                    ? "Lege die Wellenlinie über den zu ersetzenden Objektabschnitt."
                    : "Wähle die Wellenlinie und genau ein Zielobjekt aus.";
                return true;
            }
            var target = targets[0];
            var replacement = BoardGeometryEdit.ReplaceWithWave(board, target, wave);
            CommitCut(model, board, target, [replacement], wave);
            model.Status = "Objektabschnitt zwischen den beiden Schnitten durch die Wellenlinie ersetzt.";
        }
        catch (ArgumentException exception) { model.Status = exception.Message; }
        catch (COMException exception) when (exception.HResult == -0x7767FFFC)
        { model.Status = "Die Kontur konnte an dieser Stelle nicht mit der Wellenlinie geschnitten werden."; }
        return true;
    }

    private void FillNarrowBoardContour(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board) return;
        if (model.SelectedBoardObjects.Count != 1 || model.SelectedBoardObject is not { } shape)
        {
            model.Status = "Wähle ein Objekt zum Auffüllen schmaler Bereiche.";
            return;
        }
        // Any running drawing tool is stopped first so its session cannot act on the object being
        // replaced.
        StopGeometryTool();
        try
        {
            if (BoardGeometryEdit.FillNarrowContour(board, shape) is not { } filled)
            {
                model.Status = "Keine auffüllbaren Bereiche unter 2,7 mm gefunden.";
                return;
            }
            // The status is set only when the replacement was committed.
            if (model.CommitBoardObjectReplacement(board, shape, filled, false))
                model.Status = "Schmale Bereiche mit gerundeten Übergängen auf 2,7 mm aufgefüllt.";
        }
        catch (ArgumentException exception) { model.Status = exception.Message; }
        catch (COMException exception) when (exception.HResult == -0x7767FFFC)
        {
            model.Status = "Die schmalen Bereiche dieser Kontur konnten nicht aufgefüllt werden.";
        }
    }

    private void ConfirmBoardSlotWidth(double distance)
    {
        if (DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board) return;
        // Non-positive measurements and those above 2000 mm are rejected.
        if (!WaveProfile.TryMeasuredSlotWidth(distance, out var width))
        {
            model.Status = "Das gemessene Schlitzmaß muss positiv und höchstens 2000 mm sein.";
            return;
        }
        // With exactly one wave selected the measured width is applied to it directly; otherwise
        // it is stored as the default for the next wave drawn on this board.
        if (model.SelectedBoardObjects.Count == 1 &&
            model.SelectedBoardObject is { } selected &&
            selected.Figure is { Kind: ParametricFigureKind.Wave } wave)
        {
            try
            {
                // Edits only when the width actually changes; the existing length, per-polygon
                // depths and widening are passed unchanged.
                if (width != wave.WidthMm &&
                    !model.EditBoardObject(selected, wave.LengthMm, width,
                        selected.Polygone.Select(polygon => polygon.DepthMm).ToArray(), wave.Widening))
                    return;
                model.Status = $"Schlitzmaß der Wellenlinie: {width:0.##} mm";
            }
            catch (ArgumentException exception) { model.Status = exception.Message; }
            // The stored default is left untouched when a selected wave was edited.
            return;
        }
        _measuredBoardSlot = (board, width);
        model.Status = $"Schlitzmaß für die nächste Wellenlinie: {width:0.##} mm";
    }

    private void StartGeometryTool(object sender, RoutedEventArgs e)
    {
        // No tool starts while an object drag, recess resize or label drag is in progress.
        if (sender is not Button button || button.Tag is not string value ||
            !Enum.TryParse(value, out GeometryTool tool) ||
            DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board ||
            _layoutBeforeDrag is not null ||
            _recessResize is not null ||
            _labelDrag is not null)
            return;

        // Toggle: stop the active tool; if it was this one, do not start it again.
        var wasActive = _geometryTool?.Tool == tool;
        StopGeometryTool();
        if (wasActive) return;

        PrepareExclusiveBoardTool(button);
        // Pending recess or label placements are finished before the tool takes over the board
        // surface.
        if (_recessBoard is not null) FinishRecessPlacement(true);
        if (_labelBoard is not null) FinishLabelPlacement(true);
        CloseLabelEntry();
        ClearLayoutDepth();
        BoardSurface.ClearMeasurement();

        var currentPreset = tool == GeometryTool.Wave
            ? WaveProfile.PlacementPreset(board.MaximumDepth,
                _measuredBoardSlot is (var slotBoard, var slotWidth) && ReferenceEquals(slotBoard, board)
                    ? slotWidth : null)
            : null;

        var selectedObject = model.SelectedBoardObjects.Count == 1 ? model.SelectedBoardObject : null;
        WaveStretchSelection? waveStretch = null;
        if (tool == GeometryTool.WaveStretch)
        {
            if (selectedObject is not { IsWave: true, Figure: { } figure })
            {
                model.Status = "Wähle eine Wellenlinie für die Abschnittsverformung aus.";
                return;
            }
            waveStretch = new WaveStretchSelection(figure, BoardRecessProfile.InBoardMm(selectedObject, board.VorschauSkalierung),
                selectedObject.Rotation);
        }
        // With an object selected, punching runs at once and no tool session is started.
        if (tool == GeometryTool.PunchBoard && selectedObject is not null)
        {
            PunchBoard(model, board, selectedObject);
            return;
        }
        // Finger recesses are never preselected as the cutting or island shape for Subtract and
        // Island.
        if (tool is GeometryTool.Subtract or GeometryTool.Island && selectedObject?.IsFingerRecess == true)
            selectedObject = null;
        _boardCutTargets = null;
        // Only WaveStretch, Subtract and Island keep the selected object in the session; the other
        // tools start without one.
        _geometryTool = new GeometrySession(board, tool, button,
            tool is GeometryTool.WaveStretch or GeometryTool.Subtract or GeometryTool.Island ? selectedObject : null,
            Figure: currentPreset, Stretch: waveStretch);
        SetValue(IsGuideToolActiveProperty, tool == GeometryTool.Guide);

        // Split works on any object or empty board area: clear the object selection.
        if (tool == GeometryTool.Split) model.SelectedBoardObject = null;

        button.Background = ActiveToolColors.Fill;
        LastUsedButton.SetIsLastUsed(button, true);
        if (currentPreset is { } placementPreset)
        {
            BoardWaveInfo.Visibility = Visibility.Visible;
            UpdateBoardWaveInfo(placementPreset);
        }

        EmptyBoardNotice.Opacity = 0;
        BoardSurface.Cursor = Cursors.Cross;
        BoardSurface.Focusable = true;
        // The surface must be focusable and focused to receive keys such as Enter while drawing.
        BoardSurface.Focus();
        BoardGeometryPreview.StrokeThickness = board.DrawingLineStrokeThickness;
        BoardGeometryPreview.StrokeDashArray = null;

        model.Status = tool switch
        {
            GeometryTool.WaveStretch => waveStretch!.Hint,
            GeometryTool.Guide => "Ersten Punkt der Ausrichtlinie anklicken · Stützpunktfang aktiv.",
            GeometryTool.Line => "Startpunkt der Linie anklicken · Stützpunktfang aktiv.",
            GeometryTool.ObjectLine => "Spanbrechlinie im Objekt ziehen · je Ende 3,5 mm kürzer · Tiefe automatisch 1 mm geringer.",
            GeometryTool.Spline => "Kontrollpunkte des B-Splines anklicken · Enter, Linksklick auf den letzten Punkt oder linker Doppelklick schließt ab.",
            GeometryTool.Split => "Ersten Punkt der Schnittlinie setzen, auch im freien Bereich.",
            GeometryTool.Subtract => selectedObject is null ? "Schneidform anklicken." : "Überlapptes Zielobjekt anklicken.",
            GeometryTool.Island => selectedObject is null ? "Inselform anklicken." : "Umgebendes Zielobjekt anklicken.",
            GeometryTool.PunchBoard => "Stanzform auf der Einlage anklicken.",
            GeometryTool.Circle => "Ersten Punkt des Kreisdurchmessers anklicken.",
            GeometryTool.Triangle => "Erste Ecke des Dreiecks anklicken.",
            GeometryTool.Polygon => "Mittelpunkt des regelmäßigen Mehrecks anklicken.",
            GeometryTool.Wave => "Wellenlinie aktiv · Klick setzt das Vorgabemaß · Ziehen wählt Länge und Richtung.",
            _ => "Erste Ecke der umschließenden Fläche anklicken.",
        };
    }

    private void StopGeometryTool(bool resetCursor = true)
    {
        // Reset even when no session exists, so the guide flag can never stay set.
        SetValue(IsGuideToolActiveProperty, false);
        if (_geometryTool is not { } session) return;
        _geometryTool = null;
        _objectLinePreview = null;
        _boardCutTargets = null;
        // A wave being dragged holds the mouse capture, which must be released or the surface
        // keeps receiving all mouse input.
        if (session.Tool == GeometryTool.Wave && session.First is not null &&
            BoardSurface.IsMouseCaptured)
            BoardSurface.ReleaseMouseCapture();
        session.Button.ClearValue(Control.BackgroundProperty);
        LastUsedButton.SetIsLastUsed(session.Button, false);
        BoardWaveInfo.Visibility = Visibility.Collapsed;
        EmptyBoardNotice.Opacity = 1;
        BoardGeometryPreview.Data = null;
        // Callers that set their own cursor afterwards pass false to avoid flicker.
        if (resetCursor) BoardSurface.Cursor = null;
        BoardCutPlacement.Clear();
        BoardNodeMarkers.Data = null;
    }

    private void CompleteGeometryDraft()
    {
        if (_geometryTool is not { } session) return;
        // Keep the tool active for the next shape: clear only the drawn first/second points and any
        // transient previews, but leave the tool type (and its button highlight) untouched.
        _geometryTool = session with
        {
            First = null, Second = null, SplinePoints = null, ScreenStart = null, Object = null
        };
        _objectLinePreview = null;
        _boardCutTargets = null;
        BoardGeometryPreview.Data = null;
        BoardNodeMarkers.Data = null;
        BoardCutPlacement.Clear();
    }
}
