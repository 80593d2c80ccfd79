using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

internal static class PhotoPlacementGroups
{
    private const double ContactToleranceMm = 0.02;
    private const double PathTolerance = 0.005;

    /// <summary>
    /// Assigns a shared TouchGroup to every placement connected to another by contact or a common
    /// cut group. Placements with no link keep their TouchGroup untouched, and fewer than two
    /// placements change nothing.
    /// </summary>
    internal static void LinkTouchingObjects(
        IReadOnlyList<ObjectViewModel> placements,
        double scale)
    {
        if (placements.Count < 2) return;

        var profiles = placements.Select(item =>
        {
            var profile = BoardRecessProfile.InBoardMm(item, scale, false);
            Rect bounds = profile.Bounds;
            // Growing each box by 0.02 mm on every side lets shapes up to 0.04 mm apart pass the
            // cheap box test; an empty box stays empty and never intersects.
            if (!bounds.IsEmpty) bounds.Inflate(ContactToleranceMm, ContactToleranceMm);
            return (Profile: profile, Bounds: bounds, item.CutGroup);
        }).ToArray();
        var neighbours = placements.Select(_ => new List<int>()).ToArray();

        for (int first = 0; first < profiles.Length; first++)
        {
            // The widened outline depends only on the first profile, so it is built once per first
            // item and reused for every later second.
            System.Windows.Media.Geometry? insetFirst = null;
            for (int second = first + 1; second < profiles.Length; second++)
            {
                // Through-cut items never link, not even within the same cut group.
                if (placements[first].IsThroughCut || placements[second].IsThroughCut) continue;
                var left = profiles[first];
                var right = profiles[second];
                // Objects of the same cut group are always linked.
                if (!(left.CutGroup.HasValue
                    && left.CutGroup == right.CutGroup))
                {
                    if (!left.Bounds.IntersectsWith(right.Bounds)) continue;
                    // Profiles without any overlap only count as touching
                    // when the outline grown by the contact tolerance
                    // reaches the other profile.
                    if (left.Profile.FillContainsWithDetail(right.Profile,
                            PathTolerance, ToleranceType.Absolute)
                            == IntersectionDetail.Empty)
                    {
                        // A round-joined pen of width 0.04 mm reaches 0.02 mm to either side of
                        // the outline, matching the contact tolerance.
                        insetFirst ??= left.Profile
                            .GetOutlinedPathGeometry(PathTolerance,
                                ToleranceType.Absolute)
                            .GetWidenedPathGeometry(
                                new Pen(Brushes.Black, 2 * ContactToleranceMm)
                                { LineJoin = PenLineJoin.Round },
                                PathTolerance,
                                ToleranceType.Absolute);
                        if (insetFirst.FillContainsWithDetail(right.Profile,
                                PathTolerance, ToleranceType.Absolute)
                                == IntersectionDetail.Empty) continue;
                    }
                }
                neighbours[first].Add(second);
                neighbours[second].Add(first);
            }
        }

        var visited = new HashSet<int>();
        for (int seed = 0; seed < neighbours.Length; seed++)
        {
            // Isolated items are skipped, so every group written has at least two members.
            if (neighbours[seed].Count == 0 || !visited.Add(seed)) continue;

            Guid group = Guid.NewGuid();
            var stack = new Stack<int>();
            stack.Push(seed);
            // Depth-first walk over links; marking visited on push keeps each index on the stack
            // at most once.
            while (stack.TryPop(out int index))
            {
                placements[index].TouchGroup = group;
                foreach (int neighbour in neighbours[index])
                {
                    if (visited.Add(neighbour)) stack.Push(neighbour);
                }
            }
        }
    }
}
