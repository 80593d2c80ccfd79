using Microsoft.Win32;
using PdfSharp;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Drawing;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using System.Windows;
using System.Text; using WpfBrushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    /// <summary>
    /// Applies a computed arrangement to the selected board as undoable edits. Returns false
    /// without changes when the board is not the selected one, when there are no placements, or
    /// when any item is not on the board. Paths that fail a check hand the placements to
    /// ApplyArrangementUntilConflict instead of applying them all at once.
    /// </summary>
    private bool ApplyArrangedPlacements(MainWindowViewModel model, BoardViewModel board,
        IEnumerable<(ObjectViewModel Item, Point Top, double Rotation, Rect Bounds)> placements, string status,
        bool keepPhotoMargin = false, bool shiftForPhotoMargin = true, bool alignExportBottom = false,
        double arrangementGapMm = 0, bool centerOut = false,
        ObjectViewModel[][]? groupsForArrangement = null,
        IReadOnlySet<ObjectViewModel>? independentArrangementItems = null,
        bool allowOutsideBoard = false)
    {
        // When arrangement frames are respected, placement outside the board is never allowed,
        // whatever the caller passes.
        allowOutsideBoard = allowOutsideBoard && !RespectArrangementFrames;
        if (!ReferenceEquals(model.SelectedBoard, board)) return false;
        var changes = placements.ToArray();
        if (changes.Length == 0 || changes.Any(change => !board.Objekte.Contains(change.Item))) return false;
        if (allowOutsideBoard)
        {
            // The second flag is true only when no item changes its rotation by more than 1e-8
            // degrees, so a pure move is told apart from a rotation.
            return ApplyArrangementUntilConflict(model, board, changes, true,
                changes.All(change => Math.Abs(change.Rotation - change.Item.Rotation) < 0.00000001),
                true, false);
        }
        // In this mode the placements are written straight away, whatever conflicts exist. The
        // method only continues when bottom-row alignment is requested as well.
        if (_alignWithoutConflictFrames)
        {
            var snapshot = model.CaptureLayout();
            foreach (var change in changes)
            {
                change.Item.X = change.Top.X;
                change.Item.Y = change.Top.Y;
                change.Item.Rotation = change.Rotation;
            }
            model.CommitLayoutEdit(snapshot);
            model.Status = "Auswahl parallel zur Boardkante gerichtet. Bestehende Konflikte verhindern das Richten nicht.";
            if (!alignExportBottom) return true;
        }
        if (alignExportBottom)
        {
            // Bounds are converted from item-relative to board coordinates. For example, bounds at
            // (−5,−3) with a top point of (100,50) become a rect at (95,47).
            // AlignExportedBottomRow updates this dictionary in place.
            var bounds = changes.ToDictionary(change => change.Item, change => { var rect = change.Bounds; rect.Offset((Vector)change.Top); return rect; });
            // This is filled by the callback with the items that form the bottom row. It stays
            // empty if the callback is never called.
            IReadOnlySet<ObjectViewModel> bottom = new HashSet<ObjectViewModel>();
            status += model.AlignExportedBottomRow(board, groupsForArrangement ?? PlacementGroups(board, changes.Select(change => change.Item).ToHashSet(), true).ToArray(), bounds, 0, 0,
                true,
                row => bottom = row);
            var layout = model.CaptureLayout();
            foreach (var change in changes.Where(change => bottom.Contains(change.Item)))
            {
                // This is the offset between the rect's original board position and its aligned
                // position, so the item moves by the same amount as its frame.
                Vector frameVector = bounds[change.Item].TopLeft - (change.Bounds.TopLeft + (Vector)change.Top);
                change.Item.X = change.Top.X + frameVector.X;
                change.Item.Y = change.Top.Y + frameVector.Y;
                change.Item.Rotation = change.Rotation;
            }
            model.CommitLayoutEdit(layout);
            var finalAngles = changes.ToDictionary(change => change.Item, change => change.Rotation);
            // With frames respected, placement above the fixed bottom row is tried as a second
            // option. Without frames, one more pass runs with frame checks turned off.
            bool placed = TightObjectArrangement.TryArrange(board, bounds, finalAngles, null, RespectArrangementFrames) ||
                          RespectArrangementFrames && TryPlaceAboveBottom(board, bounds, finalAngles, bottom);
            bool relaxed = !RespectArrangementFrames && !placed &&
                           TightObjectArrangement.TryArrange(board, bounds, finalAngles, null, false);
            placed |= relaxed;
            // The bottom row is aligned again after arranging, because TryArrange may have moved
            // the row items.
            model.AlignExportedBottomRow(board, groupsForArrangement ?? PlacementGroups(board, changes.Select(change => change.Item).ToHashSet(), true).ToArray(), bounds, 0, 0,
                true, null);
            status += relaxed || !RespectArrangementFrames
                ? " Objekt-Konfliktrahmen für diesen Auftrag ausgesetzt; Konturabstände gleichmäßig verteilt. Boardrand geschützt."
                : " Anschließend anhand der Kontur-Konfliktrahmen platziert.";
            var plannedItems = changes.Select(change => change.Item).ToHashSet();
            // The placements are rebuilt from the arranged bounds. Items that the arrangement
            // moved but that were not in the original request are added with their current
            // rotation and bounds.
            changes = changes
                .Select(change =>
                {
                    Point topLeft = change.Bounds.TopLeft + (Vector)change.Top;
                    return (change.Item, change.Top + (bounds[change.Item].TopLeft - topLeft), change.Rotation, change.Bounds);
                })
                .Concat(bounds.Where(entry => !plannedItems.Contains(entry.Key)).Select(entry =>
                {
                    var item = entry.Key;
                    Vector shift = entry.Value.TopLeft - new Point(item.DisplayX, item.DisplayY);
                    return (item, new Point(item.X + shift.X, item.Y + shift.Y), item.Rotation, item.RotatedBounds);
                }))
                .ToArray();
            if (!placed)
                return ApplyArrangementUntilConflict(model, board, changes, false, false, false, false);
        }
        if (keepPhotoMargin && changes.Any(change => change.Item.IsPhotoImported))
        {
            // The margin is 10 mm, scaled to preview units.
            double margin = 10 * board.VorschauSkalierung;
            // The min and max values give the range of one common shift that keeps every item
            // inside the board. Photo-imported items must also keep the margin. An empty range
            // means no shift can fit all items.
            double minShiftX = changes.Max(change => (change.Item.IsPhotoImported ? margin : 0) - change.Top.X - change.Bounds.Left);
            double minShiftY = changes.Max(change => (change.Item.IsPhotoImported ? margin : 0) - change.Top.Y - change.Bounds.Top);
            double maxShiftX = changes.Min(change => board.VorschauBreite - (change.Item.IsPhotoImported ? margin : 0) - change.Top.X - change.Bounds.Right);
            double maxShiftY = changes.Min(change => board.VorschauHoehe - (change.Item.IsPhotoImported ? margin : 0) - change.Top.Y - change.Bounds.Bottom);
            if (minShiftX > maxShiftX + 1e-6 || minShiftY > maxShiftY + 1e-6 ||
                !shiftForPhotoMargin && (minShiftX > 1e-6 || minShiftY > 1e-6 || maxShiftX < -1e-6 || maxShiftY < -1e-6))
                return ApplyArrangementUntilConflict(model, board, changes, false, false, false, false);
            if (shiftForPhotoMargin)
            {
                // The shift is the smallest one inside the allowed range: zero when zero is
                // allowed, otherwise the nearest end. Math.Max keeps the upper bound from falling
                // below the lower one.
                var shift = new Vector(Math.Clamp(0, minShiftX, Math.Max(minShiftX, maxShiftX)),
                    Math.Clamp(0, minShiftY, Math.Max(minShiftY, maxShiftY)));
                changes = changes.Select(change => (change.Item, change.Top + shift, change.Rotation, change.Bounds)).ToArray();
            }
            if (board.BoardPreviewClip is { } material &&
                changes.Where(change => change.Item.IsPhotoImported).Any(change =>
                {
                    // The outline is checked against the actual board material, not only against
                    // the bounding rect. The expanded geometry must lie fully inside the material.
                    var geometry = BoardRecessProfile.Transform(change.Item.CreateRotatedGeometry(change.Rotation),
                        new System.Windows.Media.Matrix(1, 0, 0, 1, change.Top.X, change.Top.Y));
                    return !material.FillContains(BoardClearanceCheck.Expand(geometry, margin, board.VorschauSkalierung),
                        0.005 * board.VorschauSkalierung, System.Windows.Media.ToleranceType.Absolute);
                }))
                return ApplyArrangementUntilConflict(model, board, changes, false, false, false, false);
        }
        if (changes.Any(change => change.Bounds.Left + change.Top.X < -1e-6 ||
                                  change.Bounds.Top + change.Top.Y < -1e-6 ||
                                  change.Bounds.Right + change.Top.X > board.VorschauBreite + 1e-6 ||
                                  change.Bounds.Bottom + change.Top.Y > board.VorschauHoehe + 1e-6))
            return ApplyArrangementUntilConflict(model, board, changes, false, false, false, false);
        if (alignExportBottom)
        {
            var finalBounds = changes.ToDictionary(change => change.Item, change => { var rect = change.Bounds; rect.Offset((Vector)change.Top); return rect; });
            var finalAngles = changes.ToDictionary(change => change.Item, change => change.Rotation);
            var collision = new ArrangementContourCollision(board.VorschauSkalierung,
                item => finalBounds.GetValueOrDefault(item,
                    new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight)),
                item => finalAngles.GetValueOrDefault(item, item.Rotation), null);
            // Each unordered pair is tested only once. Both orders are recorded because the loop
            // can reach a pair from either side.
            var checkedPairs = new HashSet<(ObjectViewModel, ObjectViewModel)>();
            foreach (var (item, _) in finalBounds)
            {
                foreach (var other in board.Objekte)
                {
                    if (ReferenceEquals(other, item) || other.IsFingerRecess || other.IsThroughCut) continue;
                    if (item.TouchGroup is { } group && other.TouchGroup == group) continue;
                    if (item.CutGroup is { } cutGroup && other.CutGroup == cutGroup) continue;
                    // Members of the same arrangement group are skipped only when neither item is
                    // marked independent.
                    if ((independentArrangementItems == null || !independentArrangementItems.Contains(item)) &&
                        (independentArrangementItems == null || !independentArrangementItems.Contains(other)) &&
                        item.ArrangementGroup is { } arrangementGroup && other.ArrangementGroup == arrangementGroup) continue;
                    if (!checkedPairs.Add((item, other))) continue;
                    checkedPairs.Add((other, item));
                    if (collision.Overlaps(item, other))
                        return ApplyArrangementUntilConflict(model, board, changes, false, false, false, false);
                }
            }
        }
        // Ordinary arrangements of regular items always go through stepwise placement. Only the
        // frame-free bottom alignment, a rotation drag, or placements that include recess or cut
        // items are applied at once.
        if ((!alignExportBottom || RespectArrangementFrames) && _rotationDrag is null &&
            changes.All(change => !change.Item.IsFingerRecess && !change.Item.IsThroughCut && !change.Item.IsEdgeRecess))
            return ApplyArrangementUntilConflict(model, board, changes, false, false, false, false);
        // During a rotation drag no snapshot is taken, so the edit is not committed as a separate
        // undo step here.
        var before = _rotationDrag is null ? model.CaptureLayout() : null;
        foreach (var (item, top, rotation, _) in changes)
        {
            item.X = top.X;
            item.Y = top.Y;
            item.Rotation = rotation;
        }
        model.CommitLayoutEdit(before);
        if (alignExportBottom)
            foreach (var (item, _, _, _) in changes) item.HideIdealFrame();
        ClearanceOverlay.ShowPlacement(board, changes.Select(change => change.Item), _rotationDrag is null);
        model.Status = status;
        // Focus goes back to the board surface so keyboard input reaches it after the edit, but
        // not in the middle of a drag.
        if (_rotationDrag is null) { BoardSurface.Focusable = true; BoardSurface.Focus(); }
        return true;
    }
}
