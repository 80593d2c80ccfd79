using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>Nearest authored contour touched by one work-area segment.</summary>
internal sealed class CutTargetSelection<T>
{
    private readonly Entry[] _entries;
    private readonly double _tolerance;

    public CutTargetSelection(
        IEnumerable<(T Owner, Geometry Outline)> targets, double tolerance)
    {
        _tolerance = tolerance;
        _entries = targets
            .Select(target => new Entry(target.Owner, target.Outline))
            .ToArray();
    }

    /// <summary>
    /// Returns the outline containing start, else the one whose edge the segment from start to end
    /// crosses first. A zero-length segment can only match by containment. Ties keep the earlier
    /// target.
    /// </summary>
    internal bool TryFind(Point start, Point end, out T owner)
    {
        owner = default!;
        var direction = end - start;
        var searchBounds = new Rect(start, end);
        searchBounds.Inflate(_tolerance, _tolerance);
        var best = double.PositiveInfinity;
        var found = false;
        foreach (var entry in _entries)
        {
            if (!searchBounds.IntersectsWith(entry.Bounds)) continue;
            var distance = double.PositiveInfinity;
            if (entry.Bounds.Contains(start) &&
                entry.Outline.FillContains(start, _tolerance, ToleranceType.Absolute))
                distance = 0;
            else if (direction.LengthSquared > 1e-12)
            {
                // Edges are built on first use and cached per entry.
                entry.Edges ??= PlanarLineCut.Edges(entry.Outline, _tolerance)
                    .ToArray();
                foreach (var edge in entry.Edges)
                {
                    var edgeVector = edge.End - edge.Start;
                    var cross = Vector.CrossProduct(direction, edgeVector);
                    // Parallel or near-parallel edges are skipped; the limit scales with both
                    // lengths.
                    if (Math.Abs(cross) <= 1e-10 * direction.Length * edgeVector.Length)
                        continue;
                    var offset = edge.Start - start;
                    // along is the fraction of the segment to the crossing, so it serves as the
                    // distance used for ranking.
                    var along = Vector.CrossProduct(offset, edgeVector) / cross;
                    var upon = Vector.CrossProduct(offset, direction) / cross;
                    if (along is >= 0 and <= 1 && upon is >= 0 and <= 1)
                        distance = Math.Min(distance, along);
                }
            }
            if (distance >= best) continue;
            best = distance;
            owner = entry.Owner;
            found = true;
        }
        return found;
    }

    private sealed class Entry
    {
        internal readonly T Owner;
        internal readonly Geometry Outline;
        internal readonly Rect Bounds;
        internal PlanarLineCut.Edge[]? Edges;

        public Entry(T owner, Geometry outline)
        {
            Owner = owner;
            Outline = outline;
            Bounds = outline.Bounds;
        }
    }
}
