using System.Windows;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    /// <summary>
    /// An object resize is running while a figure resize thumb or a recess resize thumb is
    /// dragged.
    /// </summary>
    private bool IsObjectResizing => _figureResize is not null || _recessResize is not null;

    /// <summary>
    /// Upper-layer objects stand on the board surface; finger recesses and through cuts lie in
    /// the lower layer.
    /// </summary>
    private static bool IsUpperLayerObject(ObjectViewModel item) => !item.IsFingerRecess && !item.IsThroughCut;

    /// <summary>
    /// Splits objects into placement groups, the units that move, rotate and are arranged
    /// together. Objects sharing a touch group or a cut group always belong together; an
    /// arrangement binding joins them too unless respectGroups or automaticColumns is false (then
    /// the bound columns fall apart into their real placement groups). With includeCircleCandidates
    /// circles are not joined by bindings, so each stays a candidate for a temporary circle
    /// cluster. With requireMember every group that has a member in items is returned whole,
    /// otherwise a group holds only the given items. fixedOnly leaves out finger recesses, which
    /// follow the object they belong to. Groups and members keep the board order.
    /// </summary>
    private static IEnumerable<ObjectViewModel[]> PlacementGroups(BoardViewModel board, IEnumerable<ObjectViewModel> items,
        bool requireMember = false, bool respectGroups = true, bool fixedOnly = false,
        bool includeCircleCandidates = false, bool automaticColumns = true)
    {
        var requested = items as IReadOnlySet<ObjectViewModel> ?? items.ToHashSet();
        var objects = board.Objekte.Where(item => !fixedOnly || !item.IsFingerRecess).ToArray();
        bool joinBindings = respectGroups && automaticColumns;
        bool Linked(ObjectViewModel first, ObjectViewModel second) =>
            first.TouchGroup is { } touch && touch == second.TouchGroup
            || first.CutGroup is { } cut && cut == second.CutGroup
            || joinBindings && first.ArrangementGroup is { } binding && binding == second.ArrangementGroup
                && !(includeCircleCandidates && (first.CircleDiameterMm() > 0 || second.CircleDiameterMm() > 0));
        var assigned = new HashSet<ObjectViewModel>();
        foreach (var start in objects)
        {
            if (assigned.Contains(start) || (!requireMember && !requested.Contains(start))) continue;
            // Breadth-first walk over the links; without requireMember only requested objects
            // are followed, so a group never reaches beyond the given items.
            var members = new HashSet<ObjectViewModel> { start };
            var queue = new Queue<ObjectViewModel>([start]);
            while (queue.TryDequeue(out var current))
                foreach (var other in objects)
                    if (!members.Contains(other) && (requireMember || requested.Contains(other)) && Linked(current, other))
                    {
                        members.Add(other);
                        queue.Enqueue(other);
                    }
            assigned.UnionWith(members);
            if (!members.Any(requested.Contains)) continue;
            yield return objects.Where(members.Contains).ToArray();
        }
    }

    /// <summary>The whole placement group of one object, the object included.</summary>
    private static ObjectViewModel[] PlacementGroup(BoardViewModel board, ObjectViewModel item) =>
        PlacementGroups(board, [item], requireMember: true).FirstOrDefault() ?? [item];

    /// <summary>The union of the objects' display rectangles, in preview units.</summary>
    private static Rect ObjectBounds(IEnumerable<ObjectViewModel> items) => items
        .Select(item => new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight))
        .Aggregate(Rect.Empty, Rect.Union);
}
