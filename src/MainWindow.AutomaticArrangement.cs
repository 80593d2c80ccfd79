using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PdfSharp.Pdf;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using ComboBox = System.Windows.Controls.ComboBox;
using Geometry = System.Windows.Media.Geometry;
using Image = System.Windows.Controls.Image;
using Line = System.Windows.Shapes.Line;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace ShadowBoardDesigner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only selections that contain a photo-imported item are clamped; for all others the requested
    /// vector passes through unchanged.
    /// </summary>
    private static Vector LimitPhotoTranslation(
        BoardViewModel board,
        ObjectViewModel[] items,
        Vector requested) => items.Any(item => item.IsPhotoImported)
            ? new BoardPhotoMovementLimit(
                board,
                [.. items.Select(item => (Item: item, InitialPoint: new Point(item.X, item.Y)))],
                false).Clamp(requested, default)
            : requested;

    private void TranslatePlacement(
        MainWindowViewModel model,
        BoardViewModel board,
        ObjectViewModel[] items,
        Func<Rect, Vector> getOffset,
        string status,
        bool keepPhotoMargin = false,
        bool allowOutsideBoard = false)
    {
        // Arrangement frames override the caller: while they are respected, moves are always
        // limited to the allowed area, even if the caller asked for free placement.
        allowOutsideBoard &= !RespectArrangementFrames;
        var placements = items
            .Select(item =>
            {
                // Geometry bounds are relative to the item's display origin; shifting by
                // DisplayX-X and DisplayY-Y makes them relative to X/Y, so adding InitialPoint
                // later gives board coordinates.
                var bounds = item.EffectiveDisplayGeometry.Bounds;

                if (!bounds.IsEmpty)
                {
                    bounds.Offset(item.DisplayX - item.X, item.DisplayY - item.Y);
                }

                return (Item: item,
                    InitialPoint: new Point(item.X, item.Y),
                    item.Rotation,
                    Bounds: bounds);
            })
            .Where(placement => !placement.Bounds.IsEmpty)
            .ToArray();

        // Items with empty geometry are dropped; if none remain there is nothing to measure and
        // nothing moves.
        if (placements.Length == 0)
        {
            return;
        }

        var combined = Rect.Empty;

        foreach (var placement in placements)
        {
            var translated = placement.Bounds;
            translated.Offset((Vector)placement.InitialPoint);
            combined.Union(translated);
        }

        // The offset is computed once from the union of all bounds, so the selection moves as one
        // rigid block and keeps its internal spacing.
        var offset = allowOutsideBoard
            ? getOffset(combined)
            : LimitPhotoTranslation(board, items, getOffset(combined));

        // A near-zero offset is skipped to avoid a no-op update, unless the photo margin must
        // still be reapplied.
        if (offset.LengthSquared <= 1e-12 && !keepPhotoMargin)
        {
            return;
        }

        ApplyArrangedPlacements(
            model,
            board,
            placements.Select(placement => (placement.Item, placement.InitialPoint + offset, placement.Rotation, placement.Bounds)),
            status,
            keepPhotoMargin,
            true,
            false,
            0,
            false,
            null,
            null,
            allowOutsideBoard: allowOutsideBoard);
    }

    private void AlignObjectsToGuide(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel model ||
            model.SelectedBoard is not { AlignmentGuide: { } guide } board)
        {
            return;
        }

        var reference = model.SelectedBoardObject ?? model.SelectedBoardObjects.FirstOrDefault();

        if (reference is null)
        {
            model.Status = "Wähle die Objekte aus, die an der Ausrichtlinie ausgerichtet werden sollen.";
            return;
        }

        StopGeometryTool(true);
        var scale = board.VorschauSkalierung;
        var start = new Point(guide.X1 * scale, guide.Y1 * scale);
        var axis = new Vector(guide.X2 - guide.X1, guide.Y2 - guide.Y1);
        axis.Normalize();
        // Guide direction in degrees, in the range -180 to 180, compared against each target's
        // ideal frame angle.
        var angle = Math.Atan2(axis.Y, axis.X) * 180 / Math.PI;
        var placements = PlacementGroups(board, model.SelectedBoardObjects, true).SelectMany(group =>
        {
            // Circles are rotation-invariant, so they never serve as the rotation reference; the
            // largest non-circle item is used instead, and group[0] only when every item is a
            // circle.
            var target = group.Contains(reference) && reference.CircleDiameterMm() <= 0
                ? reference
                : group.Where(item => item.CircleDiameterMm() <= 0)
                    .OrderByDescending(item => Math.Max(item.DisplayWidth, item.DisplayHeight))
                    .FirstOrDefault() ?? group[0];
            var bounds = target.IdealFrame.Bounds;
            var anchor = new Point(
                target.DisplayX + bounds.X + bounds.Width / 2,
                target.DisplayY + bounds.Y + bounds.Height / 2);
            // Projects the anchor onto the guide line; the offset is the perpendicular step from
            // the anchor to its foot point. Example: start (0,0), axis (1,0), anchor (5,3) gives
            // offset (0,-3).
            var offset = start + axis * Vector.Multiply(anchor - start, axis) - anchor;
            double delta = angle - target.IdealFrameAngle;
            // The remainder with 180 picks the smallest turn, in the range -90 to 90, because a
            // frame turned by 180 degrees lies on the same line. Example: a delta of 170 becomes
            // -10.
            delta = Math.IEEERemainder(delta, 180);

            // Rotation runs around the anchor, so the anchor stays fixed and the translation
            // computed before rotating still puts it on the guide.
            return RotatedPlacements(group.Select(CaptureRotation), anchor, delta)
                .Select(placement => (placement.Item, placement.Origin + offset, placement.Angle, placement.Bounds));
        });

        ApplyArrangedPlacements(
            model,
            board,
            placements,
            "Auswahl an der Ausrichtlinie ausgerichtet.",
            true,
            false,
            false,
            0,
            false,
            null,
            null,
            allowOutsideBoard: false);
        BoardSurface.Focus();
    }

    private void ArrangePhotoObjectsAutomatically(object sender, RoutedEventArgs e)
    {
        // Finger recesses and through-cuts are never moved automatically; edge recesses are moved
        // only when they come from a photo.
        static bool CanArrange(ObjectViewModel item) =>
            !item.IsFingerRecess && !item.IsThroughCut &&
            (item.IsPhotoImported || !item.IsEdgeRecess);

        if (DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board)
        {
            return;
        }

        var eligible = board.Objekte.Where(CanArrange).ToHashSet();
        // Grouping can pull in linked items that are not eligible, so groups are kept when at
        // least one member can be arranged.
        var groups = PlacementGroups(board, eligible, true)
            .Where(group => group.Any(CanArrange))
            .ToArray();

        if (groups.Length == 0)
        {
            SetAutomaticArrangementStatus(
                "Auf dieser Einlage gibt es keine automatisch anordenbaren Objekte.");
            return;
        }

        var original = groups.Select(ObjectBounds).ToArray();
        var alignmentGuard = new ShadowBoardDesigner.Services.AutomaticAlignmentGuard(board);

        // Each group is first turned parallel to the board edges about its own centre, as far as
        // the guard finds no overlap with the other objects; otherwise it keeps its angle. Circles
        // never serve as the reference, so a group of circles stays as it is.
        var aligned = groups
            .Select(group =>
            {
                var anchor = group.Where(item => item.CircleDiameterMm() <= 0)
                    .MaxBy(item => Math.Max(item.DisplayWidth, item.DisplayHeight));
                var turn = anchor is null ? 0 : ParallelAdjustment(anchor);
                var center = RotationCenter(group);
                if (!alignmentGuard.CanRotate(group, center, turn)) turn = 0;
                return RotatedPlacements(group.Select(CaptureRotation), center, turn)
                    .Select(change => (change.Item, InitialPoint: change.Origin, Rotation: change.Angle, change.Bounds))
                    .ToArray();
            })
            .ToArray();
        var alignedBounds = aligned
            .Select(group => group.Select(change =>
            {
                var bounds = change.Bounds;
                bounds.Offset((Vector)change.InitialPoint);
                return bounds;
            }).Aggregate(Rect.Empty, Rect.Union))
            .ToArray();

        var moving = groups.SelectMany(group => group).ToHashSet();
        var scale = board.VorschauSkalierung;
        // Edge spacing in millimetres, converted to preview units by the preview scale.
        var boardOffset = 4.85 * scale;
        // Everything not being moved, including labels, acts as a fixed obstacle; empty bounds are
        // dropped because they cannot block anything.
        var obstacles = board.Objekte
            .Where(item => !moving.Contains(item))
            .Select(item => new BoardAutomaticArrangement.Obstacle(
                new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight),
                item.IgnoreObjectConflicts ? 0 : BoardClearanceCheck.ObjectFrameMm(item) * scale))
            .Concat(board.Labels.Select(label => new BoardAutomaticArrangement.Obstacle(
                new Rect(label.Left, label.Top, label.Width, label.Height), 0)))
            .Where(obstacle => !obstacle.Bounds.IsEmpty)
            .ToArray();
        var area = new Rect(0, 0, board.VorschauBreite, board.VorschauHoehe);
        // Without board contours the packing area is the plain rectangle; otherwise the contour
        // clip limits it.
        Geometry? material = board.BoardContours.Count > 0
            ? board.BoardPreviewClip
            : null;
        // Each group is placed as its aligned rectangle; its half of the clearance is its widest
        // object frame, and a spot counts only when the rectangle lies in the material.
        var entries = groups.Select((group, index) => new BoardAutomaticArrangement.Entry(
                original[index],
                alignedBounds[index].Size,
                group.All(item => item.CircleDiameterMm() > 0),
                group.Max(BoardClearanceCheck.ObjectFrameMm) * scale,
                area,
                point => material is null || material.FillContains(
                    new RectangleGeometry(new Rect(point, alignedBounds[index].Size)), 0.005 * scale, ToleranceType.Absolute)))
            .ToArray();
        // The packing strategy is chosen by the Tag of the button that was clicked; any other
        // sender falls back to the default method.
        bool firstFitDecreasing =
            (sender as Button)?.Tag as string == "FirstFitDecreasing";
        bool rectpack =
            (sender as Button)?.Tag as string == "RectanglePacking";
        var points = BoardAutomaticArrangement.Arrange(area, entries, obstacles, boardOffset, scale, firstFitDecreasing, rectpack, false);

        // Nothing is changed unless at least one group could be placed; groups that do not fit
        // keep their old position and are only counted in the status.
        if (points.All(point => point is null))
        {
            SetAutomaticArrangementStatus(
                "Auf der Einlage ist keine passende Anordnung innerhalb des Außenrands möglich.");
            return;
        }

        StopGeometryTool(true);
        // The returned point is the group's new origin, and each member keeps its offset inside
        // the group.
        var placements = aligned.SelectMany((items, index) => points[index] is { } point
            ? items.Select(item => (item.Item, item.InitialPoint + (point - alignedBounds[index].TopLeft), item.Rotation, item.Bounds))
            : Array.Empty<(ObjectViewModel, Point, double, Rect)>());
        var method = rectpack
            ? "2D-Packung nach dem rectpack-/MaxRects-Prinzip abgeschlossen. Objektgruppen flächensparend angeordnet."
            : (firstFitDecreasing
                ? "KI-Anordnung mit First Fit Decreasing abgeschlossen. "
                : string.Empty) +
              "Objekte auf der Boardfläche verteilt, seitlich möglichst 19 mm Randabstand " +
              "und Werkzeugreihen unten bündig ausgerichtet.";
        var failedCount = points.Count(point => point is null);
        var status = method +
            (failedCount > 0
                ? rectpack
                    ? $" {failedCount} Objektgruppe(n) konnten mit dieser Packung nicht neu platziert werden."
                    : $" {failedCount} Objektgruppe(n) konnten innerhalb des Außenrands nicht neu platziert werden."
                : string.Empty);

        ApplyArrangedPlacements(model, board, placements, status,
            false,
            true,
            true,
            0,
            false,
            null,
            null,
            allowOutsideBoard: false);
        // The status is mirrored from the model after applying, so it may include text set by
        // ApplyArrangedPlacements.
        SetAutomaticArrangementStatus(model.Status);
        BoardSurface.Focusable = true;
        BoardSurface.Focus();
    }

    private void AlignObjectsToBoard(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board)
        {
            return;
        }

        var reference = model.SelectedBoardObject;

        if (reference is null)
        {
            model.Status = "Wähle die Objekte, die parallel zur Boardkante ausgerichtet werden sollen.";
            return;
        }

        // Circle groups are merged for the duration of this alignment so that they rotate
        // together.
        var groups = TemporaryCircleArrangement
            .Build([.. PlacementGroups(board, model.SelectedBoardObjects, true)],
                board.VorschauSkalierung)
            .Select(group => group.Items)
            .ToArray();

        // Circles get no parallel adjustment, because turning them changes nothing.
        RunBoardAlignment(() => RotateSelection(
            model,
            board,
            groups,
            reference,
            item => item.CircleDiameterMm() > 0 ? 0 : ParallelAdjustment(item),
            "Auswahl parallel zu den Boardkanten ausgerichtet. Kreisgruppen vorübergehend gemeinsam behandelt.",
            true, true, 0, false, null));
        BoardSurface.Focusable = true;
        BoardSurface.Focus();
    }
}
