using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

/// <summary>One board margin's effective outline: recesses override shallower neighbours,
/// then every deeper passing object gets its narrower tip,
/// transition board and matching shallow shoulder.</summary>
internal sealed class BoardOverlapProfile(BoardViewModel board,
    IReadOnlyList<ObjectViewModel> items,
    IReadOnlyList<ObjectViewModel> recesses)
{
    // Fraction and tapered cutter geometry agree from the nominal tip through 2.2 mm.
    private const double HalfWideningMm = 2.2;
    private static readonly System.Windows.Media.Matrix SwapAxes = new(0, 1, 1, 0, 0, 0);
    private readonly Dictionary<ObjectViewModel, Geometry> _outlines = [];
    private readonly Dictionary<ObjectViewModel, Rect> _bounds = [];
    private readonly Dictionary<ObjectViewModel, BoardClearanceCheck.Result> _clearances = [];
    private readonly Dictionary<ObjectViewModel, int?> _recessDepths = [];
    private readonly BoardClearanceCheck _check = new();

    internal ClosedPolyline? Create(ObjectViewModel shallow, ClosedPolyline? edgeProfile = null)
    {
        // Only a single-outer-contour object without islands gets a merged profile; anything else
        // keeps the edge profile unchanged.
        if (shallow.Polygone.Any(polygon => polygon.IsIsland)
            || shallow.Polygone.Count(polygon => !polygon.IsInterior) != 1)
        {
            return edgeProfile;
        }

        var depth = Depth(shallow);
        // Any tapered conflict uses the shallow transition. A selectively widened edge
        // already provides equivalent clearance without covering unrelated rear material.
        if (recesses.Count == 0 && (depth <= 0 || items.Count < 2))
        {
            return edgeProfile;
        }
        // An existing edge profile is the starting shape; otherwise the object's own outline in
        // board millimetres is.
        var basis = edgeProfile?.Geometry() ?? Outline(shallow);
        var overlap = depth > 0 && items.Count >= 2
            ? CreateDeeperObjectTransition(shallow, basis, depth)
            : null;
        var profile = overlap ?? edgeProfile;
        if (depth > 0)
        {
            // Equal-depth neighbours outside this cut group are joined into one pocket, so no wall
            // remains between them.
            profile = BoardRecessProfile.ExtendObject(basis, profile,
                [.. items.Where(other => other != shallow
                    && !other.Polygone.Any(polygon => polygon.IsIsland)
                    && !SameCut(shallow, other)
                    && Depth(other) == depth
                    && basis.Bounds.IntersectsWith(Bounds(other)))
                    .Select(Outline)],
                board.CrossEdge);
        }
        if (recesses.Count == 0)
        {
            return profile;
        }
        // Recesses are applied last so they override whatever the shallow profile has become.
        return BoardRecessProfile.ExtendObject(basis, profile,
            [.. recesses.Where(recess => basis.Bounds.IntersectsWith(Bounds(recess)))
                .Select(Outline)], board.CrossEdge);
    }

    /// <summary>
    /// Memoised per recess, since Depth calls this for every finger recess on each comparison.
    /// </summary>
    internal int? RecessDepth(ObjectViewModel recess)
        => _recessDepths.TryGetValue(recess, out var depth)
            ? depth
            : _recessDepths[recess] = BoardRecessProfile.AutomaticDepthMm(board, recess, items);

    internal ClosedPolyline? CreateRecess(ObjectViewModel recess, ClosedPolyline edgeProfile)
    {
        // Through cuts, multi-contour recesses and zero-depth recesses keep their edge profile.
        if (recess.IsThroughCut || recess.Polygone.Count(polygon => !polygon.IsInterior) != 1
            || Depth(recess) <= 0)
        {
            return edgeProfile;
        }
        var basis = Outline(recess);
        return BoardRecessProfile.ExtendObject(basis, edgeProfile,
            recesses.Where(other => other != recess && !other.IsThroughCut
                && (!HasContourCut(recess) || !HasContourCut(other))
                && Depth(other) >= Depth(recess)
                && basis.Bounds.IntersectsWith(Bounds(other)))
            .Select(Outline), board.CrossEdge);
    }

    private static bool HasContourCut(ObjectViewModel recess)
        => recess.Polygone.Any(polygon => polygon.HasRecessContourCut || polygon.IsCutPart);

    private ClosedPolyline? CreateDeeperObjectTransition(ObjectViewModel shallow,
        Geometry basis,
        int depth)
    {
        var addition = basis;
        Geometry? removal = null;
        List<Geometry> shoulders = [];
        List<Geometry> spines = [];
        foreach (var deeper in items)
        {
            // Only strictly deeper objects from another cut group whose padded bounds touch this
            // outline can cause a transition.
            if (Depth(deeper) <= depth || SameCut(shallow, deeper) || !basis.Bounds.IntersectsWith(Bounds(deeper)))
            {
                continue;
            }
            var target = Outline(deeper);
            if (!basis.Bounds.IntersectsWith(target.Bounds))
            {
                continue;
            }
            var insideTarget = BoardRecessProfile.Combine(basis, target, GeometryCombineMode.Intersect);
            // Areas up to 0.000225 mm² (0.015 mm squared) count as no contact, so tessellation
            // slivers cause no shoulder.
            if (insideTarget.GetArea() <= 0.000225)
            {
                continue;
            }
            var uncovered = BoardRecessProfile.Combine(basis, target, GeometryCombineMode.Exclude);
            // A deeper object that fully covers the shallow one, or that collides elsewhere, gets
            // no transition.
            if (uncovered.GetArea() <= 0.000225
                || HasOtherConflict(deeper, shallow))
            {
                continue;
            }

            // The direction points from the uncovered part into the overlap; the shoulder grows
            // along it.
            var direction = Center(insideTarget.Bounds) - Center(uncovered.Bounds);
            // Overlap and uncovered centres coincide, so no direction exists; the deeper outline
            // is merged whole instead.
            if (direction.LengthSquared < 1e-8)
            {
                spines.Add(target);
                continue;
            }
            direction.Normalize();
            // Rotates the overlap direction onto +X, so "front" is the largest local X and reach
            // is measured along X.
            var rotation = new Matrix(direction.X, -direction.Y, direction.Y, direction.X, 0, 0);
            var inverse = rotation;
            inverse.Invert();
            var local = BoardRecessProfile.Transform(insideTarget, rotation);
            var cross = board.CrossEdge;
            // A square cross edge needs its size plus 0.03 mm of extra reach; a chamfer needs
            // none.
            var extension = cross.Chamfer ? 0 : cross.SizeMm + 0.03;
            // Half width is at least 2.2 mm, e.g. a 3 mm square edge gives max(2.2, 3.03) = 3.03
            // mm.
            var lateral = Math.Max(HalfWideningMm,
                cross.SizeMm + (cross.Chamfer ? 0 : 0.03));
            var weakened = BoardRecessProfile.SweepAcross(local, -lateral, lateral);
            // Swapping axes lets the sideways sweep extend along X, then swapping back restores
            // local orientation.
            var sectionAlongAxis = BoardRecessProfile.Transform(weakened, SwapAxes);
            var front = local.Bounds.Right;
            var localTarget = BoardRecessProfile.Transform(target, rotation);

            Geometry BuildSection(double reach)
                => BoardRecessProfile.Transform(
                    BoardRecessProfile.SweepAcross(sectionAlongAxis, 0, reach), SwapAxes);

            // The part of the section beyond the front must stay inside the deeper outline.
            bool TipFits(Geometry candidate)
            {
                var tip = candidate.Bounds;
                var markedTip = new RectangleGeometry(
                    new Rect(front, tip.Top, tip.Right - front, tip.Height));
                var unmarkedSpace = BoardRecessProfile.Combine(
                    BoardRecessProfile.Combine(candidate, markedTip,
                        GeometryCombineMode.Intersect), localTarget, GeometryCombineMode.Exclude);
                return unmarkedSpace.GetArea() <= 0.000225;
            }

            var shoulder = BuildSection(cross.BuildMm + extension);
            // Tries the longer reach first; if its tip leaves the deeper outline, falls back to
            // the build length, else skips.
            if (!TipFits(shoulder))
            {
                shoulder = BuildSection(cross.BuildMm);
                if (!TipFits(shoulder))
                {
                    continue;
                }
            }
            var sectionBounds = shoulder.Bounds;
            // Clipping to the deeper outline keeps the shoulder from cutting material outside the
            // deeper pocket.
            var closedShoulder = BoardRecessProfile.Combine(shoulder, localTarget,
                GeometryCombineMode.Intersect);
            addition = BoardRecessProfile.Combine(addition,
                BoardRecessProfile.Transform(closedShoulder, inverse), GeometryCombineMode.Union);
            // A 0.03 mm wide cut whose right edge lies 2.3 mm beyond the front marks where the
            // shoulder ends.
            var zeroThicknessEndCut = new RectangleGeometry(new Rect(
                front + 2.3 - 0.03,
                sectionBounds.Top,
                0.03, sectionBounds.Height));
            shoulders.Add(BoardRecessProfile.Transform(zeroThicknessEndCut, inverse));
            // The deeper outline grown by the cross edge size becomes the removed spine of the
            // transition.
            var overlapSpine = BoardClearanceCheck.Expand(target,
                cross.SizeMm + (cross.Chamfer ? 0 : 0.03), 1);
            removal = removal == null ? overlapSpine
                : BoardRecessProfile.Combine(removal, overlapSpine, GeometryCombineMode.Union);
        }

        // Without any removal no shoulder was built, so the transition is null and the caller
        // falls back.
        var overlap = removal == null ? null : BoardRecessProfile.Complete(basis, addition, removal,
            board.CrossEdge, true, shoulders);
        return spines.Count > 0 ? BoardRecessProfile.ExtendObject(basis, overlap, spines,
            board.CrossEdge) : overlap;
    }

    private Rect Bounds(ObjectViewModel item)
    {
        if (_bounds.TryGetValue(item, out var bounds))
        {
            return bounds;
        }
        var scale = board.VorschauSkalierung;
        bounds = new Rect(item.DisplayX / scale, item.DisplayY / scale,
            item.DisplayWidth / scale, item.DisplayHeight / scale);
        // Bounds are padded by 0.03 mm so touching objects still count as intersecting.
        bounds.Inflate(0.03, 0.03);
        return _bounds[item] = bounds;
    }

    private Geometry Outline(ObjectViewModel item)
        => _outlines.TryGetValue(item, out var outline)
            ? outline
            : _outlines[item] = BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung);

    private bool HasOtherConflict(ObjectViewModel deeper, ObjectViewModel shallower)
    {
        if (!_clearances.TryGetValue(deeper, out var result))
        {
            _clearances[deeper] = result = _check.Check(board, new HashSet<ObjectViewModel> { deeper }, true);
        }
        // A board collision, or a conflict with anything but these two objects that is not a plain
        // deeper item, blocks the transition.
        return result.BoardCollision || result.Conflicts.Any(item =>
            item != deeper && item != shallower
            && (!items.Contains(item) || Depth(item) <= 0
                || item.Polygone.Any(polygon => polygon.IsIsland)
                || BoardRecessProfile.CoveredArea(Outline(deeper), Outline(item)) == null));
    }

    /// <summary>
    /// Finger recesses use their automatic depth when it exists; otherwise the first outer
    /// contour's depth, else 0.
    /// </summary>
    private int Depth(ObjectViewModel item)
        => (item.IsFingerRecess ? RecessDepth(item) : null)
            ?? item.Polygone.FirstOrDefault(polygon => !polygon.IsInterior)?.DepthMm ?? 0;

    private static bool SameCut(ObjectViewModel first, ObjectViewModel second)
        => first.Polygone.FirstOrDefault(polygon => !polygon.IsInterior)?.CutGroupId is Guid group
            && second.Polygone.Any(polygon => polygon.CutGroupId == group);

    private static Point Center(Rect bounds)
        => new(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
}
