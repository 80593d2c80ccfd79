using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    private void RotateSelection(
        MainWindowViewModel model,
        BoardViewModel board,
        ObjectViewModel[][] groups,
        ObjectViewModel reference,
        Func<ObjectViewModel, double> turn,
        string status,
        bool keepPhotoMargin = false,
        bool spaceObjects = false,
        double arrangementGapMm = 0,
        bool centerOut = false,
        IReadOnlySet<ObjectViewModel>? independentArrangementItems = null)
    {
        // Each group turns rigidly about its own leader's center, so members keep their relative
        // layout while separate groups rotate in place rather than about one shared point.
        var placements = groups
            .SelectMany(group =>
            {
                // The reference leads only if it is in this group and is not a circle. Otherwise
                // the widest non-circle item leads, and a group of only circles falls back to its
                // first item.
                var leader = group.Contains(reference) && reference.CircleDiameterMm() <= 0
                    ? reference
                    : group.Where(item => item.CircleDiameterMm() <= 0)
                        .OrderByDescending(item => Math.Max(item.DisplayWidth, item.DisplayHeight))
                        .FirstOrDefault() ?? group[0];
                // The turn is computed once from the leader and applied to every member, so all
                // items in the group change angle by the same delta.
                var delta = turn(leader);
                var center = new Point(
                    leader.X + leader.VorschauBreite / 2,
                    leader.Y + leader.VorschauHoehe / 2);
                return RotatedPlacements(group.Select(CaptureRotation), center, delta);
            })
            .ToArray();
        var arranged = ApplyArrangedPlacements(
            model,
            board,
            placements,
            status,
            keepPhotoMargin,
            true,
            spaceObjects,
            arrangementGapMm,
            centerOut,
            groups,
            independentArrangementItems);
        // The retry runs only on a top-level call, because the recursive call passes non-null
        // independent items. This stops the fallback from recursing more than once.
        if (!arranged &&
            spaceObjects &&
            independentArrangementItems == null &&
            UpperAlignmentFallback(board, groups, placements, out var blockingItems) is { } fallbackGroups)
        {
            RotateSelection(
                model,
                board,
                fallbackGroups,
                reference,
                turn,
                status + " Blockierende obere Anordnungsgruppen für diesen Auftrag einzeln gerichtet.",
                keepPhotoMargin,
                spaceObjects,
                arrangementGapMm,
                centerOut,
                blockingItems);
            return;
        }
        // Clearance is reported only when the status still begins with this call's text, so a
        // status replaced during apply is not given a spacing suffix.
        if (spaceObjects && model.Status.StartsWith(status, StringComparison.Ordinal))
        {
            var unresolved = model.RefreshArrangementClearance(board);
            model.Status += unresolved == 0
                ? " Mindestabstände eingehalten."
                : $" Bei {unresolved} Objekt(en) verbleiben Abstandskonflikte; Platz oder Abstände prüfen.";
        }
    }

    private void RotateTogether(MainWindowViewModel model, BoardViewModel board, ObjectViewModel[] items, double delta)
    {
        if (items.Length == 0)
        {
            return;
        }
        var center = RotationCenter(items);
        var placements = RotatedPlacements(items.Select(CaptureRotation), center, delta);
        ApplyManualRotation(model, board, placements, $"Auswahl um {delta:0.#}° gedreht.");
    }

    private static RotationStart CaptureRotation(ObjectViewModel item) =>
        new(item, new Point(item.X, item.Y), item.Rotation);

    /// <summary>
    /// A single item turns about its own center. For example, with X=10 and width 40 the center X
    /// is 30. Several items turn about the center of their combined bounds.
    /// </summary>
    private static Point RotationCenter(ObjectViewModel[] items)
    {
        if (items.Length == 1)
        {
            var item = items[0];
            return new Point(item.X + item.VorschauBreite / 2, item.Y + item.VorschauHoehe / 2);
        }
        var bounds = ObjectBounds(items);
        return new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
    }

    private static IEnumerable<(ObjectViewModel Item, Point Origin, double Angle, Rect Bounds)> RotatedPlacements(
        IEnumerable<RotationStart> items,
        Point center,
        double delta)
    {
        var rotation = new RotateTransform(delta, center.X, center.Y);
        foreach (var start in items)
        {
            var item = start.Item;
            var centerOffset = new Vector(item.VorschauBreite / 2, item.VorschauHoehe / 2);
            // The item's center, not its top-left, is rotated, and the half-size is then
            // subtracted back. This keeps the stored origin consistent for an unrotated preview
            // box.
            var topLeft = rotation.Transform(start.Origin + centerOffset) - centerOffset;
            var angle = start.Angle + delta;
            yield return (item, topLeft, angle, item.BoundsAtRotation(angle));
        }
    }
}
