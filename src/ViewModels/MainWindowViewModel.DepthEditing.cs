using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using ShadowBoardDesigner.Services;
using IOPath = System.IO.Path;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    internal void SetDirectLayoutDepth(IReadOnlyList<ObjectViewModel> selection, string input)
    {
        if (SelectedBoard is not { } board || selection.Any(item => !board.Objekte.Contains(item))) return;
        // Objects with an automatic recess depth are left out; their depth stays automatic, and
        // the status message reports this.
        var items = selection.Where(static item => item.AcceptsDirectDepth && !item.AutomaticRecessDepth.HasValue).ToArray();
        if (items.Length == 0)
        {
            Status = "Die ausgewählten Objekte haben keine manuell einstellbare Außenfrästiefe.";
            return;
        }
        var fingerRecess = items.Any(static item => item.IsFingerRecess);
        // NumberStyles.None rejects signs, spaces and separators, so only plain digits are
        // accepted, for example "25".
        if (!int.TryParse(input, NumberStyles.None, CultureInfo.InvariantCulture, out var depth) ||
            depth < 0 || depth > board.MaximumDepth || (fingerRecess && !BoardRecessProfile.IsValidDepth(depth, board.MaximumDepth)))
        {
            Status = fingerRecess
                ? $"Für die ausgewählten Griffmulden gilt eine Frästiefe in 5-mm-Schritten von 10 bis {board.MaximumDepth} mm."
                : $"Gib eine ganzzahlige Tiefe von 0 bis {board.MaximumDepth} mm ein.";
            return;
        }

        var assignments = items.ToDictionary(static item => item, item => new CutSegmentDepths.Assignment(depth, null));
        if (items.Length == 1)
        {
            // The group calculation must see the new depth, so it runs on a copy carrying it; the
            // copy is null when nothing changes, and then the item itself is used.
            var reference = WithBoardOuterDepth(items[0], depth) ?? items[0];
            try
            {
                // The calculation may overwrite the typed depth of the selected item as well, so
                // the applied depth is read back from the assignments rather than taken from the
                // input.
                foreach (var (item, assignment) in BoardCutDepths(board, items[0], reference))
                    assignments[item] = assignment;
            }
            catch (ArgumentException exception)
            {
                Status = exception.Message;
                return;
            }
        }

        var replacements = new Dictionary<ObjectViewModel, ObjectViewModel>();
        foreach (var (item, assignment) in assignments)
        {
            // Only a lone item that pulled other segments into its cut group becomes the depth
            // reference; multi-selections and ungrouped single items get the flag cleared.
            var updated = WithBoardOuterDepth(item, assignment.Depth, assignment.DepthOffsetMm, depthReference: items.Length == 1 && assignments.Count > 1 && ReferenceEquals(item, items[0]));
            if (updated is not null) replacements.Add(item, updated);
        }
        if (replacements.Count > 0)
        {
            // The layout is captured before any replacement so that one commit covers every object
            // changed by this edit.
            var state = CaptureLayout();
            var previousFocus = SelectedBoardObject;
            foreach (var (old, updated) in replacements)
                board.Objekte[board.Objekte.IndexOf(old)] = updated;
            // Selection and focus are remapped to the replacement instances, because objects are
            // records replaced in place rather than mutated.
            SelectLayoutItems(selection.Select(item => replacements.TryGetValue(item, out var updated) ? updated : item),
                previousFocus is null ? null : replacements.GetValueOrDefault(previousFocus, previousFocus));
            CommitLayoutEdit(state);
        }

        // The item may have received a different depth from the group calculation; this is
        // reported below as an adjusted value.
        var appliedDepth = assignments[items[0]].Depth;
        Status = $"Frästiefe {appliedDepth} mm für {items.Length} Objekt(e).";
        if (assignments.Count > items.Length) Status += " Schnittsegmente auf gemeinsame Mittellinie berechnet.";
        if (appliedDepth != depth) Status += " Vorgabe angepasst, damit alle Teile aufliegen und die Tiefengrenzen eingehalten werden.";
        if (items.Length != selection.Count) Status += " Automatische Griffmuldentiefen bleiben aktiv.";
    }

    internal void ApplyMeasuredBoardWidth(ObjectViewModel item, double width)
    {
        if (width <= 0 || SelectedBoard is not { MaximumDepth: >= 1 } board || !board.Objekte.Contains(item)) return;
        var polygon = item.Polygone.FirstOrDefault(static polygon => !polygon.IsInterior);
        if (polygon is null || polygon.CutGroupId is null || polygon.IsThroughCut) return;
        // A width given for a referenced segment is handled elsewhere and ends processing here.
        if (TryApplyReferencedBoardWidth(board, item, width)) return;

        var offset = polygon.CutDepthOffsetMm;
        if (offset is not null)
        {
            // The measured item goes first so that its profile and new width line up at index 0
            // with the other group members.
            var members = GetCutDepthMembers(board, polygon.CutGroupId!.Value, item).Prepend(item).ToArray();
            var profiles = members.Select(member => BoardRecessProfile.InBoardMm(member, board.VorschauSkalierung)).ToArray();
            var widths = members.Select(member => member == item
                ? (double?)width
                : member.Polygone.FirstOrDefault(static polygon => !polygon.IsInterior)?.MeasuredCutWidthMm).ToArray();
            // A centre-line depth needs measured widths for the whole group; if the calculation
            // cannot derive one, the width is only stored and the current depth is kept.
            if (!CutSegmentDepths.CanDeriveFromMeasurement(profiles, widths)) offset = null;
        }
        if (offset is { } centerOffset && !CutSegmentDepths.FitsWidth(width, centerOffset, board.MaximumDepth))
        {
            Status = "Diese Breite passt bei gleicher Mittellinie nicht in die zulässige Frästiefe.";
            return;
        }
        var depth = offset is { } derivedOffset
            ? CutSegmentDepths.FromWidth(width, derivedOffset, board.MaximumDepth)
            : polygon.DepthMm;
        if (WithBoardOuterDepth(item, depth, polygon.CutDepthOffsetMm, width) is { } updated)
        {
            var state = CaptureLayout();
            var selected = SelectedBoardObjects.Select(selected => ReferenceEquals(selected, item) ? updated : selected).ToArray();
            var focus = ReferenceEquals(SelectedBoardObject, item) ? updated : SelectedBoardObject;
            board.Objekte[board.Objekte.IndexOf(item)] = updated;
            SelectLayoutItems(selected, focus);
            CommitLayoutEdit(state);
        }
        Status = offset is null
            ? $"{item.Name} · Breite {width:0.##} mm für die Tiefenberechnung gespeichert."
            : $"{item.Name} · Breite {width:0.##} mm · Frästiefe {depth} mm";
    }

    private static Dictionary<ObjectViewModel, CutSegmentDepths.Assignment> BoardCutDepths(BoardViewModel board, ObjectViewModel original, ObjectViewModel reference)
    {
        var polygon = reference.Polygone.FirstOrDefault(static polygon => !polygon.IsInterior);
        // Finger recesses, through cuts, ungrouped outlines and zero depths take no part in shared
        // centre-line depths.
        if (polygon is not { DepthMm: > 0, IsThroughCut: false, CutGroupId: { } group } || reference.IsFingerRecess) return [];
        var members = GetCutDepthMembers(board, group, original).ToArray();
        if (members.Length == 0) return [];
        var profiles = members.Prepend(reference).Select(item => BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung)).ToArray();
        var widths = members.Prepend(reference)
            .Select(static item => item.Polygone.FirstOrDefault(static polygon => !polygon.IsInterior)?.MeasuredCutWidthMm).ToArray();
        var depths = CutSegmentDepths.Calculate(
            profiles, 0, polygon.DepthMm, board.MaximumDepth, widths);
        // The result is indexed in the same order as the profiles: index 0 belongs to the edited
        // object (computed from its reference copy), followed by the members in board order.
        return depths is null
            ? []
            : members.Prepend(original).Select((item, index) => (item, depths[index])).ToDictionary(static entry => entry.item, static entry => entry.Item2);
    }

    private static IEnumerable<ObjectViewModel> GetCutDepthMembers(BoardViewModel board, Guid group, ObjectViewModel excluded) =>
        board.Objekte.Where(item => !ReferenceEquals(item, excluded) && item.CutGroup == group && !item.IsThroughCut && !item.IsFingerRecess);

    private static ObjectViewModel? WithBoardOuterDepth(ObjectViewModel item, int depth, double? depthOffsetMm = null, double? measuredWidthMm = null, bool? depthReference = null, bool preserveAbsentInterior = true)
    {
        // Returns null when no outer polygon would change, so callers skip the replacement and no
        // undo step is recorded for a no-op. A null measuredWidthMm means "keep the stored width"
        // and is not compared; a null depthReference likewise leaves the reference flag out of the
        // comparison.
        if (!item.Polygone.Any(polygon => !polygon.IsInterior && (polygon.DepthMm != depth ||
                polygon.CutDepthOffsetMm != depthOffsetMm || measuredWidthMm is not null && polygon.MeasuredCutWidthMm != measuredWidthMm ||
                depthReference is not null && polygon.IsCutDepthReference != depthReference.Value))) return null;
        // An interior that is no island and no deeper than the new outer depth is not milled (as in
        // the DXF export); without preserveAbsentInterior it is dropped instead of kept.
        var polygons = item.Polygone.Select(polygon => polygon.IsInterior ? polygon : polygon with
        {
            DepthMm = depth,
            IsThroughCut = false,
            CutDepthOffsetMm = depthOffsetMm,
            IsCutDepthReference = depthReference ?? depthOffsetMm is not null && polygon.IsCutDepthReference,
            MeasuredCutWidthMm = measuredWidthMm ?? polygon.MeasuredCutWidthMm
        }).Where(polygon => preserveAbsentInterior || !polygon.IsInterior || polygon.IsIsland || polygon.DepthMm > depth).ToArray();
        var figure = item.Figure is { } current ? current with { DepthMm = depth } : null;
        return new(item.Name, item.Kontur, item.X, item.Y, item.VorschauBreite, item.VorschauHoehe, item.BreiteMm, item.HoeheMm, polygons, item.Quelldatei, item.Referenz, item.MmPerPixel, figure)
        {
            Rotation = item.Rotation,
            PhotoOrigin = item.PhotoOrigin,
            TouchGroup = item.TouchGroup,
            ArrangementGroup = item.ArrangementGroup
        };
    }

    internal void SetBoardDepth(ObjectViewModel item, int polygonIndex, int depth)
    {
        if (SelectedBoard is not { } board || !board.Objekte.Contains(item) || polygonIndex < 0 || polygonIndex >= item.Polygone.Count) return;
        // Setting depth 0 on a non-island interior removes that interior instead of giving it a
        // depth.
        if (depth == 0 && item.Polygone[polygonIndex] is { IsInterior: true, IsIsland: false })
        {
            RemoveBoardInterior(board, item, polygonIndex);
            return;
        }
        var step = item.Polygone[polygonIndex].DepthStepMm;
        var minimum = item.IsFingerRecess ? 10 : step;
        // The depth must be a multiple of the polygon's own step. Finger recesses start at 10 mm;
        // with a 5 mm step, valid values are 10, 15, 20 and so on up to the board maximum.
        if (depth < minimum || depth > board.MaximumDepth || depth % step != 0)
        {
            Status = $"Die Frästiefe muss in {step}-mm-Schritten zwischen {minimum} und {board.MaximumDepth} mm liegen.";
            return;
        }
        item.SetPolygonDepth(polygonIndex, depth);
        Status = $"{item.Name} · Polygon {polygonIndex + 1} · Frästiefe {depth} mm";
    }

    public DetectedObjectViewModel? AusgewaehltesObjekt
    {
        get => _ausgewaehltesObjekt;
        set => Set(ref _ausgewaehltesObjekt, value);
    }

    /// <summary>
    /// Only true when every kind of board content is empty, including guides and dimensions, not
    /// just objects.
    /// </summary>
    public bool HatKeineObjekte => SelectedBoard is null || SelectedBoard.Objekte.Count == 0 && SelectedBoard.Labels.Count == 0 && SelectedBoard.BoardContours.Count == 0 && SelectedBoard.DrawingLines.Count == 0 && SelectedBoard.Dimensions.Count == 0 && !SelectedBoard.HasAlignmentGuide;

    public ICommand NeuesBoardCommand { get; }
    public ICommand ObjektEinfuegenCommand { get; }
    public ICommand FotoOeffnenCommand { get; }
    public ICommand AddPhotoObjectsCommand { get; }
    public ICommand LoadBoardTemplateCommand { get; }
    public ICommand OpenPdfCommand { get; }
    public ICommand ResumePhotoCommand { get; }
    public ICommand OpenPhotoEditCommand { get; }
    public ICommand FigurErstellenCommand { get; }
    public ICommand SpeichernCommand { get; }
    public ICommand OeffnenCommand { get; }
    public ICommand ExportCommand { get; }

    private void NeuesBoard()
    {
        var board = new BoardViewModel($"Board {++_boardNumber}");
        Boards.Add(board);
        SelectedBoard = board;
        Status = $"{board.Name} wurde angelegt.";
    }

    private bool ObjektEinfuegen(IReadOnlyList<DetectedObjectViewModel> sources, bool photoExport = false, bool stageOutsideBoard = false) => ObjektEinfuegen(out _, sources, photoExport, stageOutsideBoard);
}
