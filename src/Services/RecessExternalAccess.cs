using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Checks whether a finger recess may reach into neighbouring contours.
///
/// A connection is honoured only for an overlap with at least two contours.
/// </summary>
internal static class RecessExternalAccess
{
    /// <summary>
    /// Returns the indices of the tools the recess overlaps by more than a negligible area; a set
    /// of one is emptied, so callers see either no connection or two or more.
    /// </summary>
    internal static HashSet<int> CoveredConnections(Geometry recess, IReadOnlyList<Geometry> tools)
    {
        var connected = new HashSet<int>();
        for (var index = 0; index < tools.Count; index++)
        {
            // The bounds test skips the costly geometric intersection for tools that cannot
            // overlap.
            if (recess.Bounds.IntersectsWith(tools[index].Bounds) &&
                Geometry.Combine(recess, tools[index], GeometryCombineMode.Intersect,
                    null, .005, ToleranceType.Absolute)
                    .GetArea(.005, ToleranceType.Absolute) > .00001)
                connected.Add(index);
        }
        // Overlapping a single contour connects nothing.
        if (connected.Count < 2) connected.Clear();
        return connected;
    }

    internal static bool WasDrawnThrough(Geometry contour, Point[] points)
    {
        // A point inside the contour, or one that snaps to its line end, counts as drawn through
        // at once.
        if (points.Any(point => contour.FillContains(point, .001, ToleranceType.Absolute) ||
                                BoardEdgeRecessProfile.SnapLineEnd(
                                        contour, point, .005, null) is not null))
            return true;
        // A single point that missed the contour gives no segment to test.
        if (points.Length < 2) return false;

        // Otherwise a drawn segment has to run inside the contour for a noticeable length.
        var sources = PlanarLineCut.Edges(contour, .025)
            .Select(edge => (edge.Start, edge.End)).ToArray();
        foreach (var segment in PlanarLineCut.Edges(
                ParametricFigureService.CreateRecessCenterline(points, 0), .025))
        {
            var direction = segment.End - segment.Start;
            var length = direction.Length;
            // Segments shorter than the tolerance have no usable direction and are skipped.
            if (length < .01) continue;
            direction /= length;
            var intervals = RecessContourRay.Intervals(sources,
                contour.GetFlattenedPathGeometry().FillRule, segment.Start, direction);
            // Each interval is clipped to the segment, from 0 to its length, so only the part of
            // the ray on the drawn segment counts.
            if (intervals.Any(interval =>
                    Math.Min(length, interval.End) - Math.Max(0, interval.Start) > .01))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Throws ArgumentException for the first part that reaches an unintended neighbour or leaves
    /// no grip room outside its owner; returns without change otherwise.
    /// </summary>
    internal static void Validate(BoardViewModel board, IReadOnlyList<ObjectViewModel> parts,
        Point[] drawnPoints, Geometry? connectionOutline = null)
    {
        var tools = board.Objekte.Where(item =>
                item is { IsFingerRecess: false, IsThroughCut: false })
            .Select(item => (item.Name,
                Shape: BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung, true))).ToArray();
        var connected = connectionOutline is null ? new HashSet<int>()
            : CoveredConnections(connectionOutline, tools.Select(tool => tool.Shape).ToArray());
        var intended = tools.Select((tool, index) =>
            connected.Contains(index) || WasDrawnThrough(tool.Shape, drawnPoints)).ToArray();

        var allowed = new Dictionary<int, Geometry>();
        foreach (var part in parts)
        {
            var shape = BoardRecessProfile.InBoardMm(part, board.VorschauSkalierung, false);
            var crossed = Enumerable.Range(0, tools.Length)
                .Where(i => BoardRecessProfile.Touches(shape, tools[i].Shape)).ToArray();
            // Stop at the first part that reaches a contour it was not drawn into.
            if (crossed.Length > 1 && crossed.Any(i => !intended[i]))
                throw new ArgumentException(
                    "Griffmulde nicht ausgeführt: Die Muldenbreite erreicht eine benachbarte Kontur, " +
                    "in die der Verlauf nicht bewusst gezogen wurde.");
            // A part joining two or more intended contours is a deliberate connection and needs no
            // grip room check.
            if (crossed.Count(i => intended[i]) > 1) continue;

            foreach (var owner in crossed)
            {
                // Connected tools are exempt from the grip room rule.
                if (connected.Contains(owner)) continue;
                // The expanded outline is built once per owner and reused for later parts.
                if (!allowed.TryGetValue(owner, out var owned))
                    allowed.Add(owner, owned = BoardClearanceCheck.Expand(
                        tools[owner].Shape, 11.985, 1));
                // What remains after removing the owner grown by about 12 mm and every other
                // crossed contour is the grip room; no area left means the check fails.
                var area = BoardRecessProfile.Combine(shape, owned,
                    GeometryCombineMode.Exclude);
                foreach (var other in crossed.Where(i => i != owner))
                    area = BoardRecessProfile.Combine(area, tools[other].Shape,
                        GeometryCombineMode.Exclude);
                if (area.GetArea(.005, ToleranceType.Absolute) <= .00001)
                    throw new ArgumentException(
                        $"Griffmulde nicht ausgeführt: Außerhalb von „{tools[owner].Name}“ stehen " +
                        "keine 12 mm Griffraum zur Verfügung. " +
                        "Der bisherige Zustand bleibt erhalten.");
            }
        }
    }
}
