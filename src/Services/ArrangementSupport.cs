using System.Windows;
using System.Windows.Media;
using MediaMatrix = System.Windows.Media.Matrix;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

internal sealed class ArrangementContourCollision
{
    private readonly double _scale;
    private readonly Func<ObjectViewModel, Rect> _bounds;
    private readonly Func<ObjectViewModel, double> _angle;
    private readonly Func<ObjectViewModel, double>? _expansion;
    private readonly Dictionary<ObjectViewModel, Geometry> _shapes = new();
    public ArrangementContourCollision(double scale, Func<ObjectViewModel, Rect> bounds, Func<ObjectViewModel, double> angle, Func<ObjectViewModel, double>? expansion = null) { _scale = scale; _bounds = bounds; _angle = angle; _expansion = expansion; }
    internal Geometry GeometryOf(ObjectViewModel item) => Shape(item);
    internal bool Overlaps(ObjectViewModel first, ObjectViewModel second)
    {
        Rect bounds = _bounds(first), otherBounds = _bounds(second);
        if (_expansion != null) { bounds.Inflate(_expansion(first), _expansion(first)); otherBounds.Inflate(_expansion(second), _expansion(second)); }
        // Cheap bounding-box rejection before the costly geometry intersection; touching edges
        // within 1e-6 count as apart.
        if (Math.Min(bounds.Right, otherBounds.Right) - Math.Max(bounds.Left, otherBounds.Left) <= 1e-6 || Math.Min(bounds.Bottom, otherBounds.Bottom) - Math.Max(bounds.Top, otherBounds.Top) <= 1e-6) return false;
        // Tolerance scales with preview scale so flattening error stays about 0.001 mm, with a
        // floor of 1e-6.
        double tolerance = Math.Max(1e-6, 0.001 * _scale);
        Geometry intersection = Geometry.Combine(Shape(first), Shape(second), GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute);
        // An overlap must exceed tolerance squared in area, so edge contact from flattening does
        // not count as a collision.
        return intersection.GetArea(tolerance, ToleranceType.Absolute) > tolerance * tolerance;
    }
    private Geometry Shape(ObjectViewModel item)
    {
        if (_shapes.TryGetValue(item, out Geometry? shape)) return shape;
        Geometry geometry = item.CreateRotatedGeometry(_angle(item));
        Rect bounds = _bounds(item);
        // Rotated geometry is shifted so its bounds' top-left matches the item's bounds, placing
        // the outline at the item's position.
        Vector offset = bounds.TopLeft - geometry.Bounds.TopLeft;
        shape = BoardRecessProfile.Transform(geometry, new MediaMatrix(1, 0, 0, 1, offset.X, offset.Y));
        if (_expansion != null && _expansion(item) > 0) shape = BoardClearanceCheck.Expand(shape, _expansion(item), _scale);
        // Shapes are cached per item for the lifetime of this instance, so later changes to
        // bounds, angle or expansion are not seen.
        shape.Freeze(); _shapes[item] = shape; return shape;
    }
}

internal static class ArrangementNeighborSpacing
{
    internal static string Equalize(
        BoardViewModel board,
        ObjectViewModel[][] seedGroups,
        Dictionary<ObjectViewModel, Rect> proposed,
        double gapX,
        double gapY,
        IReadOnlySet<ObjectViewModel>? independentArrangementItems = null,
        Action? onBlocked = null)
    {
        double scale = board.VorschauSkalierung;
        // Without a positive scale or any proposed positions there is nothing to space, and the
        // status text is empty.
        if (scale <= 0 || proposed.Count == 0) return "";

        var seedMembership = seedGroups.SelectMany((group, index) => group.Select(item => (item, index))).ToLookup(entry => entry.item, entry => entry.index);
        ObjectViewModel[] objects = board.Objekte.Where(item => !item.IsFingerRecess && !item.IsThroughCut).ToArray();
        var remaining = objects.ToHashSet();
        var groups = new List<ObjectViewModel[]>();
        foreach (ObjectViewModel first in objects)
            if (remaining.Remove(first))
            {
                var members = new List<ObjectViewModel> { first };
                for (int current = 0; current < members.Count; current++)
                    foreach (var other in objects)
                        if (remaining.Contains(other) && ItemsAreNeighbors(members[current], other))
                        {
                            remaining.Remove(other);
                            members.Add(other);
                        }
                // Groups touching a finger recess are left out entirely, so their positions are
                // never redistributed.
                if (!board.Objekte.Any(item => item.IsFingerRecess && members.Any(member => ItemsAreNeighbors(member, item)))) groups.Add([.. members]);
            }

        // Edge margin is 5 mm plus the frame, with at least 10 mm for photo-imported objects, in
        // preview units.
        double Size(ObjectViewModel item) { double frame = BoardClearanceCheck.ObjectFrameMm(item); return Math.Max(item.IsPhotoImported ? 10 : 0, 5 + frame) * scale; }
        // The required gap is the larger of the configured gap and the sum of both groups' largest
        // frames minus 0.3 mm, converted to preview units by scale.
        double Gap(ObjectViewModel[] a, ObjectViewModel[] b, bool horizontal) => Math.Max(horizontal ? gapX : gapY, a.Max(BoardClearanceCheck.ObjectFrameMm) + b.Max(BoardClearanceCheck.ObjectFrameMm) - 0.3) * scale;
        Rect Box(ObjectViewModel item) => proposed.GetValueOrDefault(item, new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight));
        Rect Bounds(ObjectViewModel[] group) => group.Select(Box).Aggregate(Rect.Union);
        bool AreNeighbors(ObjectViewModel[] a, ObjectViewModel[] b)
        {
            if (a.All(item => item.IgnoreObjectConflicts) || b.All(item => item.IgnoreObjectConflicts)) return false;
            Rect first = Bounds(a);
            first.Inflate(Gap(a, b, true), Gap(a, b, false));
            return Overlaps(first, Bounds(b));
        }
        bool ItemsAreNeighbors(ObjectViewModel a, ObjectViewModel b)
        {
            // Items that both come from seed blocks are neighbours only when they belong to
            // exactly the same set of blocks; geometric proximity is not used for them.
            if (seedMembership.Contains(a) && seedMembership.Contains(b))
            {
                var aSeedBlocks = seedMembership[a].ToHashSet();
                var bSeedBlocks = seedMembership[b].ToHashSet();
                return aSeedBlocks.SetEquals(bSeedBlocks);
            }
            return AreNeighbors([a], [b]);
        }
        double Along(Rect bounds, bool horizontal) => horizontal ? bounds.Left + bounds.Width / 2 : bounds.Top + bounds.Height / 2;
        bool CrossOverlap(Rect a, Rect b, bool horizontal) => horizontal ? Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) > 1e-6 : Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left) > 1e-6;
        bool Overlaps(Rect a, Rect b) => Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left) > 1e-6 && Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) > 1e-6;
        bool Fits(Dictionary<ObjectViewModel, Rect> trial)
        {
            Rect area = new(0, 0, board.VorschauBreite, board.VorschauHoehe);
            foreach (var (item, bounds) in trial)
            {
                Rect box = bounds; double size = Size(item); box.Inflate(size, size);
                var shape = board.BoardPreviewClip;
                // A moved item must keep its margin inside the board rectangle and inside the
                // board outline (as a rounded rectangle), and its unexpanded box must not touch
                // any label.
                if (!area.Contains(box) || shape != null && !shape.FillContains(new RectangleGeometry(box, size, size), 0.005 * scale, ToleranceType.Absolute) || board.Labels.Any(label => Overlaps(bounds, new Rect(label.Left, label.Top, label.Width, label.Height)))) return false;
                // Objects being moved in the same trial are not checked against each other here;
                // only stationary objects are.
                foreach (var other in objects.Where(other => !trial.ContainsKey(other) && !item.IgnoreObjectConflicts && !other.IgnoreObjectConflicts))
                {
                    Rect separated = bounds; separated.Inflate(Gap([item], [other], true), Gap([item], [other], false));
                    if (Overlaps(separated, Box(other))) return false;
                }
            }
            return true;
        }

        int distributed = 0, blockedGaps = 0, limitedGroups = 0;
        HashSet<int> processed = [];
        for (int seedIndex = 0; seedIndex < groups.Count; seedIndex++)
        {
            // Only components containing at least one proposed item are processed; each group is
            // handled in one component at most.
            if (processed.Contains(seedIndex) || !groups[seedIndex].Any(proposed.ContainsKey)) continue;
            HashSet<int> component = [seedIndex];
            Queue<int> pending = new();
            pending.Enqueue(seedIndex);
            while (pending.TryDequeue(out int currentIndex))
                for (int index = 0; index < groups.Count; index++)
                    if (!component.Contains(index) && !processed.Contains(index) && AreNeighbors(groups[currentIndex], groups[index]))
                    { component.Add(index); pending.Enqueue(index); }
            processed.UnionWith(component);
            // A single group has no neighbour to space against.
            if (component.Count < 2) continue;

            var best = ((Dictionary<ObjectViewModel, Rect>?)null, double.PositiveInfinity, false);
            foreach (bool horizontal in new[] { true, false })
            {
                var row = component.Select(index => groups[index]).OrderBy(group => Along(Bounds(group), horizontal)).ToArray();
                // Only groups whose boxes overlap pairwise across the row direction form a row; a
                // staggered arrangement skips this orientation.
                if (row.Zip(row.Skip(1), (a, b) => CrossOverlap(Bounds(a), Bounds(b), horizontal)).Any(overlap => !overlap)) continue;
                Rect[] boxes = row.Select(Bounds).ToArray();
                double objectSize = boxes.Sum(box => horizontal ? box.Width : box.Height);
                double plannedGap = row.Zip(row.Skip(1), (a, b) => Gap(a, b, horizontal)).Max();
                double boundaryMargin = row.SelectMany(group => group).Max(Size);
                // First keep free positions aligned. Manufacturing clearance is
                // a minimum separation, not permission to stretch a neat grid.
                // Shrink the local gap only if its ideal line cannot stay inside
                // the usable board area.
                double availableSpan = (horizontal ? board.VorschauBreite : board.VorschauHoehe) - 2 * boundaryMargin;
                // If the objects alone exceed the usable length, no even spacing exists in this
                // direction.
                if (availableSpan < objectSize - 1e-6) continue;
                // Spreads the free span evenly over the n-1 gaps; e.g. span 300, objects 240, 4
                // groups gives (300-240)/3 = 20 per gap. Zero when the objects exactly fill the
                // span.
                double gap = Math.Max(0, (availableSpan - objectSize) / (row.Length - 1));
                // The gap never exceeds the planned clearance, so a roomy board keeps a tight row
                // instead of stretching it; it only shrinks below plan when the span is too short.
                double localGap = Math.Min(plannedGap, gap);
                double rowSpan = objectSize + localGap * (row.Length - 1);
                double fixedCenter = (boxes.Min(box => horizontal ? box.Left : box.Top) + boxes.Max(box => horizontal ? box.Right : box.Bottom)) / 2;
                // Keeps the row centred on its current middle, but clamps it so it starts at or
                // after the margin and ends at or before the far margin.
                double target = Math.Clamp(fixedCenter - rowSpan / 2, boundaryMargin, Math.Max(boundaryMargin, (horizontal ? board.VorschauBreite : board.VorschauHoehe) - boundaryMargin - rowSpan));
                var changes = new Dictionary<ObjectViewModel, Rect>();
                double movement = 0;
                for (int index = 0; index < row.Length; index++)
                {
                    double delta = target - (horizontal ? boxes[index].Left : boxes[index].Top);
                    Vector offset = horizontal ? new Vector(delta, 0) : new Vector(0, delta);
                    foreach (var item in row[index])
                    {
                        Rect result = Box(item); result.Offset(offset);
                        changes[item] = result; movement += offset.LengthSquared;
                    }
                    target += (horizontal ? boxes[index].Width : boxes[index].Height) + localGap;
                }
                // Of the two orientations, the one with the smaller summed squared displacement
                // wins; a cheaper layout that fails Fits is discarded.
                if (movement >= best.Item2 || !Fits(changes)) continue;
                // The third value records that the gap had to fall below the planned clearance,
                // which the status text reports as a visible conflict.
                best = (changes, movement, localGap + 1e-6 < plannedGap);
            }
            if (best.Item1 == null) limitedGroups++;
            else
            {
                foreach (var (item, bounds) in best.Item1) proposed[item] = bounds;
                distributed++;
                if (best.Item3) blockedGaps++;
            }
        }
        if (limitedGroups > 0) onBlocked?.Invoke();
        return (distributed > 0 ? $" {distributed} betroffene Nachbarreihe(n) mit gleichem freien Abstand eingepasst." : "") +
               (blockedGaps > 0 ? " Platzbedingt unterschrittene Objektabstände bleiben als Konflikt sichtbar; der Boardrand wird eingehalten." : "") +
               (limitedGroups > 0 ? " Einzelne Nachbargruppen lassen sich dort nicht gleichmäßig einpassen." : "");
    }
}
