using ShadowBoardDesigner.ViewModels;
using System.Windows;

namespace ShadowBoardDesigner.Services;

internal static class TemporaryCircleArrangement
{
    internal sealed record Group(ObjectViewModel[] Items, bool IsCircleCluster);

    internal static Group[] Build(ObjectViewModel[][] groups, double unitsPerMm)
    {
        // A group counts as circular only if it is non-empty and every item has a positive circle
        // diameter; an empty group is passed through as a non-cluster.
        var circleCluster = groups.Select(group => group.Length > 0 && group.All(item => item.CircleDiameterMm() > 0.0)).ToArray();
        var visited = new HashSet<int>();
        var clusters = new List<Group>();
        for (int firstIndex = 0; firstIndex < groups.Length; firstIndex++)
        {
            if (!visited.Add(firstIndex)) continue;
            if (!circleCluster[firstIndex])
            {
                clusters.Add(new Group(groups[firstIndex], false));
                continue;
            }

            var members = new List<ObjectViewModel>();
            var queue = new Queue<int>();
            queue.Enqueue(firstIndex);
            bool separated = false;
            // Breadth-first walk that merges every still-unvisited circular group reachable
            // through touching pairs into one component.
            while (queue.TryDequeue(out int groupIndex))
            {
                members.AddRange(groups[groupIndex]);
                for (int other = 0; other < groups.Length; other++)
                {
                    if (visited.Contains(other) || !circleCluster[other]) continue;
                    // Groups are joined when any item of one touches any item of the other.
                    if (!groups[groupIndex].Any(a => groups[other].Any(b => Touching(a, b)))) continue;
                    visited.Add(other);
                    queue.Enqueue(other);
                    separated = true;
                }
            }

            // Preserve a true block of directly adjacent circles even if only
            // part of the block is involved in this connected component.
            if (!separated)
                separated = members.SelectMany((a, i) => members.Skip(i + 1).Select(b => (a, b))).Any(pair => Touching(pair.a, pair.b));
            // The cluster flag is true only when some pair of items touches, so a lone group of
            // scattered circles stays flagged false.
            clusters.Add(new Group(members.ToArray(), separated));
        }
        return clusters.ToArray();

        bool Touching(ObjectViewModel a, ObjectViewModel b)
        {
            var ac = new Point(a.DisplayX + a.DisplayWidth / 2, a.DisplayY + a.DisplayHeight / 2);
            var bc = new Point(b.DisplayX + b.DisplayWidth / 2, b.DisplayY + b.DisplayHeight / 2);
            // Circles count as touching when centres are within the sum of radii plus a 30 mm gap;
            // with both diameters 20 mm and 1 unit per mm, the limit is 20 + 30 = 50 units.
            double radius = (Math.Min(a.DisplayWidth, a.DisplayHeight) + Math.Min(b.DisplayWidth, b.DisplayHeight)) / 2 + 30 * unitsPerMm;
            return (ac - bc).Length <= radius + 1e-6;
        }
    }
}
