using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    internal CadImportedContent ApplyCadObjects(BoardViewModel board, DxfImportService.Result result, IReadOnlyCollection<ObjectViewModel> previousCadObjects, IReadOnlyCollection<BoardLabelViewModel> previousCadLabels, IReadOnlyCollection<StoredBoardLine> previousCadLines)
    {
        // The board could have been closed while the DXF was being read; importing into it would
        // then be lost.
        if (!Boards.Contains(board)) throw new InvalidOperationException("Die gewählte Einlage wurde geschlossen.");
        SelectedBoard = board;
        var previous = CaptureLayout();
        var width = result.HasCadFrame ? result.Board.Length : board.Laenge;
        var depth = result.HasCadFrame ? result.Board.Width : board.Breite;
        // Every imported polygon is marked as an imported contour; the CAD frame replaces the
        // board outline only when the drawing has one.
        var cadBoard = result.Board with { Name = board.Name, Length = width, Width = depth, Height = board.MattenHoehe, Color = board.Farbe, IsEsd = board.IstEsd, Quantity = board.Quantity, BoardContours = result.HasCadFrame ? result.Board.BoardContours : null, Objects = result.Board.Objects.Select(placement => placement with { Object = placement.Object with { Polygons = placement.Object.Polygons.Select(polygon => polygon with { IsImportedContour = true }).ToList() } }).ToList() };
        var frameChanged = Math.Abs(width - board.Laenge) > .0001 || Math.Abs(depth - board.Breite) > .0001;
        // When the frame size changes, the undo snapshot records the old size so undoing restores
        // it while keeping content at its origin.
        if (frameChanged && previous is not null) previous = previous with { BoardSize = new Size(board.Laenge, board.Breite), IsBoardSizeEdit = true, PreserveContentOriginOnResize = true };
        var imported = RestoreBoard(cadBoard, board.Name, true);
        var importedBounds = Rect.Empty;
        foreach (var item in imported.Objekte) importedBounds.Union(BoardRecessProfile.InBoardMm(item, imported.VorschauSkalierung).Bounds);
        foreach (var label in imported.Labels) importedBounds.Union(BoardRecessProfile.Transform(label.Outline, new Matrix(1, 0, 0, 1, label.Label.X, label.Label.Y)).Bounds);
        foreach (var line in imported.DrawingLines) { importedBounds.Union(new Point(line.X1, line.Y1)); importedBounds.Union(new Point(line.X2, line.Y2)); foreach (var control in line.SplineControls ?? []) importedBounds.Union(new Point(control.X, control.Y)); }
        if (!importedBounds.IsEmpty)
        {
            // Existing non-CAD objects already parked to the right of the board (at least 10 mm
            // past its width) push the new content below them, 10 mm further down; with none, it
            // starts at Y 0.
            var existingMaximumX = board.Objekte.Except(previousCadObjects).Select(existing => BoardRecessProfile.InBoardMm(existing, board.VorschauSkalierung).Bounds).Where(bounds => bounds.Left >= width + 10).Select(bounds => bounds.Bottom + 10).DefaultIfEmpty(0).Max();
            // Imported content is shifted so its left edge sits 20 mm right of the board edge,
            // outside the insert.
            CenteredBoardResize.RebaseContents(imported, new(width + 20 - importedBounds.Left, existingMaximumX - importedBounds.Top), imported.VorschauSkalierung);
        }
        var objects = imported.Objekte.ToArray();
        if (result.HasCadFrame) board.ResizeForCad(width, depth, imported.BoardContours); else if (frameChanged) board.ResizeForCad(width, depth);
        // Earlier CAD objects from the same import session are replaced, not accumulated; other
        // board objects are untouched.
        foreach (var item in previousCadObjects) board.Objekte.Remove(item);
        foreach (var item in objects) board.Objekte.Add(item);
        foreach (var label in previousCadLabels) board.Labels.Remove(label);
        var importedLabels = imported.Labels.Select(label => new BoardLabelViewModel(label.Label, board.VorschauSkalierung)).ToArray();
        foreach (var label in importedLabels) board.Labels.Add(label);
        board.SelectedDrawingLine = null;
        var importedLines = imported.DrawingLines.ToArray();
        // Lines are matched by reference, so only the exact line instances from the previous
        // import are removed.
        board.DrawingLines = board.DrawingLines.Where(line => !previousCadLines.Any(previous => ReferenceEquals(previous, line))).Concat(importedLines).ToArray();
        SelectLayoutItems(objects, objects.FirstOrDefault());
        CommitLayoutEdit(previous);
        Status = $"{objects.Length} CAD-Objekt(e), {imported.Labels.Count} Beschriftung(en) und {imported.DrawingLines.Count} Linienabschnitt(e) in die bestehende Einlage übernommen.";
        if (frameChanged) Status += $" Einlage auf {width:0.##} × {depth:0.##} mm angepasst.";
        if (result.HasCadFrame) Status += " CAD-Rahmen als Boardaußenkontur übernommen.";
        if (!importedBounds.IsEmpty) Status += " Zusätzliche CAD-Inhalte rechts außerhalb des Boards mit 20 mm Abstand bereitgestellt.";
        if (result.IgnoredNumericLayers.Length > 0) Status += $" {result.NumericLayerNotice}";
        if (result.Skipped > 0) Status += $" {result.Skipped} offene oder weitere CAD-Elemente verbleiben in der DXF-Arbeitsdatei.";
        return new(objects, importedLabels, importedLines);
    }

    internal void DiscardCadObjects(BoardViewModel board, IReadOnlyCollection<ObjectViewModel> cadObjects, IReadOnlyCollection<BoardLabelViewModel> cadLabels, IReadOnlyCollection<StoredBoardLine> cadLines)
    {
        // A closed board is silently ignored since there is nothing left to discard from.
        if (!Boards.Contains(board)) return;
        SelectedBoard = board;
        var previous = CaptureLayout();
        foreach (var item in cadObjects) board.Objekte.Remove(item);
        foreach (var label in cadLabels) board.Labels.Remove(label);
        board.DrawingLines = board.DrawingLines.Where(line => !cadLines.Any(cadLine => ReferenceEquals(cadLine, line))).ToArray();
        SelectLayoutItems([], null);
        CommitLayoutEdit(previous);
        Status = "CAD-Objekte verworfen. Vorhandene Boardobjekte bleiben erhalten.";
    }
    internal async Task<IReadOnlyList<ObjectViewModel>> PackLayoutCopies(IReadOnlyCollection<ObjectViewModel> selection, double gapX, double gapY, bool allowDiagonal)
    {
        using var activity = OperationActivity.Current.Begin("Boardfläche füllen …");
        var previous = CaptureLayout();
        if (previous is null) return [];
        if (!double.IsFinite(gapX) || !double.IsFinite(gapY) || gapX < 0 || gapY < 0) throw new ArgumentException("Gib in X und Y einen Abstand ab 0 mm ein.");
        var source = previous.Items.Where(state => selection.Contains(state.Item)).ToArray();
        if (source.Length == 0) throw new ArgumentException("Wähle mindestens ein Objekt als Vorlage aus.");
        var board = previous.Board;
        if (gapX > board.Laenge || gapY > board.Breite) return [];
        var scale = board.VorschauSkalierung;
        var selectionBounds = source.Select(state => new Rect(state.Item.DisplayX, state.Item.DisplayY, state.Item.DisplayWidth, state.Item.DisplayHeight)).Aggregate(Rect.Union);
        var selectionCenter = selectionBounds.TopLeft + new Vector(selectionBounds.Width / 2, selectionBounds.Height / 2);
        // Clearance per side is half the requested gap or the largest object frame, whichever is
        // larger, converted to preview units; e.g. gapX 4 mm with a 3 mm frame gives max(2, 3) = 3
        // mm times scale.
        var horizontalClearance = Math.Max(gapX / 2, source.Max(state => BoardClearanceCheck.ObjectFrameMm(state.Item))) * scale;
        var verticalClearance = Math.Max(gapY / 2, source.Max(state => BoardClearanceCheck.ObjectFrameMm(state.Item))) * scale;
        // A single circle looks the same at any angle, so only one orientation is tried; otherwise
        // 4 quarter turns, or 8 in 45° steps when diagonals are allowed.
        var orientationCount = source.Length == 1 && source[0].Item.CircleDiameterMm() > 0 ? 1 : allowDiagonal ? 8 : 4;
        var variants = new (LayoutItem[] Items, Rect Bounds)[orientationCount];
        // The outline of an item in preview units on the board.
        static Geometry Outline(ObjectViewModel item) =>
            BoardRecessProfile.Transform(item.DisplayGeometry.Clone(), new Matrix(1, 0, 0, 1, item.DisplayX, item.DisplayY));
        // Centres are read once, before the variants below move the live items.
        var centers = source.ToDictionary(state => state, state => new Point(state.Item.DisplayX + state.Item.DisplayWidth / 2, state.Item.DisplayY + state.Item.DisplayHeight / 2));
        var shapes = new List<BoardContourPacking.Shape>();
        for (var variant = 0; variant < orientationCount; variant++)
        {
            var delta = variant * (360.0 / orientationCount);
            var turn = new RotateTransform(delta, selectionCenter.X, selectionCenter.Y);
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            var items = source.Select(state =>
            {
                var rotation = state.Rotation + delta;
                var center = turn.Transform(centers[state]);
                var item = state.Item;
                // This mutates the live source items for every variant; their final pose is set
                // again from the reference placement after packing, so the last variant's pose
                // never survives.
                item.Rotation = rotation;
                item.X = center.X - item.DisplayWidth / 2;
                item.Y = center.Y - item.DisplayHeight / 2;
                group.Children.Add(Outline(item));
                return new LayoutItem(item, new(item.X / scale, item.Y / scale), rotation, state.ArrangementGroup);
            }).ToArray();
            var padded = BoardContourPacking.Pad(group, horizontalClearance, verticalClearance, scale);
            // Frozen so the shape can be read from the background packing task.
            padded.Freeze();
            var bounds = padded.Bounds;
            shapes.Add(new(bounds, padded, variant));
            variants[variant] = (items, bounds);
        }
        const double packingMarginMm = 5;
        var margin = packingMarginMm * scale;
        var usable = new Rect(0, 0, board.VorschauBreite, board.VorschauHoehe);
        usable.Inflate(-margin, -margin);
        if (usable.IsEmpty) return [];
        // With no board contour the plain rectangle inset by the 5 mm margin is the only limit;
        // with a contour, its clip is inset by the same margin.
        var material = board.BoardContours.Count == 0 ? null : board.BoardPreviewClip is { } boardShape ? BoardClearanceCheck.Inset(boardShape, margin, scale) : null;
        var sourceItems = source.Select(state => state.Item).ToHashSet();
        var obstacles = board.Objekte.Where(existing => !sourceItems.Contains(existing)).Select(existing =>
            {
                var outline = Outline(existing);
                outline.Freeze();
                return outline;
            })
            .Concat(board.Labels.Select(label =>
            {
                var labelShape = new RectangleGeometry(new(label.Left, label.Top, label.Width, label.Height));
                // Frozen because the obstacles are used on the packing thread.
                labelShape.Freeze();
                return (Geometry)labelShape;
            }))
            .ToArray();
        // Frozen so the geometry can be read from the background packing task.
        material?.Freeze();
        // The gaps are part of the padded shapes; the packed copies are then shifted toward the
        // centre of the usable area.
        var packing = await Task.Run(() => BoardContourPacking.Center(
            BoardContourPacking.Pack(usable, shapes, obstacles, material, scale), usable, shapes, obstacles, material, scale));
        void RestoreSourcePose()
        {
            foreach (var state in source)
            {
                state.Item.Rotation = state.Rotation;
                state.Item.X = state.PositionMm.X * scale;
                state.Item.Y = state.PositionMm.Y * scale;
            }
        }
        // The fill runs off the UI thread; if the user switched boards meanwhile, the result is
        // dropped rather than applied to a board no longer shown.
        if (!ReferenceEquals(SelectedBoard, board)) { RestoreSourcePose(); return []; }
        // A result of one or zero placements adds no copies, so nothing is committed and the
        // layout stays as captured.
        if (packing.Count <= 1) { RestoreSourcePose(); return []; }
        var created = new List<ObjectViewModel>();
        var boardCenter = usable.TopLeft + new Vector(usable.Width / 2, usable.Height / 2);
        // Placements are ordered by squared distance from the usable area's centre, so the
        // originals move to the most central slot and copies spread outward.
        var placements = packing.OrderBy(entry => (entry.Bounds.TopLeft + new Vector(entry.Bounds.Width / 2, entry.Bounds.Height / 2) - boardCenter).LengthSquared).ToArray();
        var reference = placements[0];
        var referenceVariant = variants[reference.Variant];
        // Variants were padded at the selection's own position, so the packed bounds minus the
        // variant bounds give the translation to apply to every item of that variant.
        var referenceShift = reference.Bounds.TopLeft - referenceVariant.Bounds.TopLeft;
        foreach (var state in referenceVariant.Items)
        {
            state.Item.Rotation = state.Rotation;
            state.Item.X = state.PositionMm.X * scale + referenceShift.X;
            state.Item.Y = state.PositionMm.Y * scale + referenceShift.Y;
        }
        foreach (var entry in placements.Skip(1))
        {
            var variant = variants[entry.Variant];
            var shift = entry.Bounds.TopLeft - variant.Bounds.TopLeft;
            foreach (var item in CloneLayoutItems(board, variant.Items))
            {
                item.X += shift.X;
                item.Y += shift.Y;
                created.Add(item);
            }
        }
        foreach (var item in created) board.Objekte.Add(item);
        SelectLayoutItems(source.Select(state => state.Item).Concat(created), source[0].Item);
        CommitLayoutEdit(previous); Status = $"Fläche von der Mitte aus gefüllt · {packing.Count - 1} zusätzliche Position(en) mit {created.Count} Objekt(en).";
        return created;
    }

    public bool CanResumePhoto => _lastPhotoSession?.CanResumePhoto == true && _lastPhotoBoard is { } lastBoard && lastBoard == SelectedBoard && Boards.Contains(lastBoard) ||
                                  !string.IsNullOrEmpty(SelectedBoard?.PhotoEditPath) ||
                                  HasStoredBoardPhotoSources(SelectedBoard);

    public bool IsBoardSurfaceSelected { get => _isBoardSurfaceSelected; internal set => Set(ref _isBoardSurfaceSelected, value); }

    public ObjectViewModel? SelectedBoardObject
    {
        get => _selectedBoardObject;
        set
        {
            // Setting a single object replaces the whole multi-selection; the new value keeps
            // IsSelected so it does not flicker off and on.
            foreach (var item in _selectedBoardObjects)
                if (!ReferenceEquals(item, value)) item.IsSelected = false;
            _selectedBoardObjects.Clear();
            if (value is not null)
            {
                _selectedBoardObjects.Add(value);
                value.IsSelected = true;
            }
            SetActiveBoardObject(value);
        }
    }

    internal IReadOnlySet<ObjectViewModel> SelectedBoardObjects => _selectedBoardObjects;

    internal void ToggleBoardObjectSelection(ObjectViewModel item)
    {
        // HashSet.Add returns false when already present, which turns this into a toggle.
        var selected = _selectedBoardObjects.Add(item);
        if (!selected) _selectedBoardObjects.Remove(item);
        item.IsSelected = selected;
        if (selected) item.ShowRotationGrip();
        if (selected) SetActiveBoardObject(item);
        else if (ReferenceEquals(_selectedBoardObject, item))
            SetActiveBoardObject(_boardSelectionOrder.LastOrDefault(_selectedBoardObjects.Contains));
        else OnPropertyChanged(nameof(SelectedBoardObjects));
    }

    private void SetActiveBoardObject(ObjectViewModel? item)
    {
        // Selection order is pruned first so it only ever lists currently selected objects, with
        // the active one last.
        _boardSelectionOrder.RemoveAll(candidate => !_selectedBoardObjects.Contains(candidate));
        if (item is not null && _selectedBoardObjects.Contains(item))
        {
            _boardSelectionOrder.Remove(item);
            _boardSelectionOrder.Add(item);
        }

        // Choosing an object clears the board-surface and drawing-line selection so only one kind
        // of thing is selected.
        if (item is not null)
        {
            IsBoardSurfaceSelected = false;
            if (SelectedBoard is { } selectedBoard) selectedBoard.SelectedDrawingLine = null;
        }
        // Depths are refreshed only when the active object actually changed.
        if (Set(ref _selectedBoardObject, item, nameof(SelectedBoardObject))) OnPropertyChanged(nameof(SelectedBoardDepths));
        OnPropertyChanged(nameof(SelectedBoardObjects));
    }

    internal void ActivateSelectedBoardObject(ObjectViewModel item)
    {
        // Only an object already in the selection can become active; others are ignored.
        if (_selectedBoardObjects.Contains(item)) SetActiveBoardObject(item);
    }
}
