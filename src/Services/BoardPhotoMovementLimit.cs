using System.Windows;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

/// <summary>Range covering the outline of every object that keeps the board connected.</summary>
internal sealed class BoardPhotoMovementLimit
{
    private readonly Rect _limits;
    private readonly double _scale;
    // Photos stop at the editable body edge; actual clearance decides which layouts fit.
    private readonly List<(Point Position, System.Windows.Media.Geometry Shape,
        System.Windows.Media.Geometry Allowed)> _contoured = [];

    internal BoardPhotoMovementLimit(BoardViewModel board,
        IReadOnlyList<(ObjectViewModel Object, Point Position)> items,
        bool includeAllObjects = false)
    {
        _scale = board.VorschauSkalierung;
        // The contour clip applies only with board contours or when every object is limited.
        var allowed = includeAllObjects || board.BoardContours.Count > 0
            ? board.BoardPreviewClip : null;
        Dictionary<double, System.Windows.Media.Geometry> insetByMargin = [];
        var minX = double.NegativeInfinity;
        var maxX = double.PositiveInfinity;
        var minY = double.NegativeInfinity;
        var maxY = double.PositiveInfinity;
        foreach (var (item, position) in items)
        {
            var actual = item.RotatedBounds;
            actual.Offset(position.X, position.Y);
            // Limited objects keep at least 10 mm, or 5 mm plus their frame, from each board edge,
            // in preview units.
            var margin = includeAllObjects || item.IsPhotoImported
                ? Math.Max(10, 5 + BoardClearanceCheck.ObjectFrameMm(item)) * _scale
                : 0;
            minX = Math.Max(minX, margin - actual.Left);
            maxX = Math.Min(maxX, board.VorschauBreite - margin - actual.Right);
            minY = Math.Max(minY, margin - actual.Top);
            maxY = Math.Min(maxY, board.VorschauHoehe - margin - actual.Bottom);
            // Contour checks are skipped for unlimited objects and, on plain boards, where the
            // margin already clears the corner size.
            if (allowed == null || (!includeAllObjects && !item.IsPhotoImported)
                || board.BoardContours.Count == 0
                && margin >= board.Corners.SizeMm * _scale)
            {
                continue;
            }
            // Match the post-drop recess clearance, including round hole radii.
            if (!insetByMargin.TryGetValue(margin, out var insetAllowed))
            {
                insetByMargin[margin] = insetAllowed = BoardClearanceCheck.Inset(allowed, margin, _scale);
            }
            // Photo and item rotation already share one rotated shape basis on the board.
            _contoured.Add((position, item.CreateRotatedGeometry(item.Rotation), insetAllowed));
        }
        // Conflicting limits from several objects leave an empty range, which freezes movement.
        _limits = items.Count > 0 && minX <= maxX && minY <= maxY
            ? new Rect(new Point(minX, minY), new Point(maxX, maxY))
            : Rect.Empty;
    }

    internal Vector Clamp(Vector requested, Vector current)
    {
        if (_limits.IsEmpty)
        {
            return current;
        }
        var target = new Vector(Math.Clamp(requested.X, _limits.Left, _limits.Right),
            Math.Clamp(requested.Y, _limits.Top, _limits.Bottom));
        // A legacy overhanging layout may move back toward legal space, never farther from it.
        if (!_limits.Contains(new Point(current.X, current.Y))
            && !_limits.Contains(new Point(requested.X, requested.Y)))
        {
            var projected = new Vector(Math.Clamp(current.X, _limits.Left, _limits.Right),
                Math.Clamp(current.Y, _limits.Top, _limits.Bottom));
            // From an illegal start, a move is accepted only if it ends no farther from the range
            // than the current position.
            return (requested - target).LengthSquared
                <= (current - projected).LengthSquared + 1e-8
                ? requested : current;
        }
        // Bounding boxes do not model rounded or rotated outlines around islands.
        if (_contoured.Count == 0)
        {
            return target;
        }
        if (!Fits(current))
        {
            // Accept only overlap-area reductions and do not turn a jammed swipe into a corner jump.
            var avoidedOverlap = 1e-4 * _scale * _scale;
            return _contoured.All(entry => Outside(entry, target)
                    <= Outside(entry, current) + avoidedOverlap)
                ? target : current;
        }
        // Walk toward the target so rotated or interior contours cannot be skipped by a jump.
        var movement = target - current;
        // Steps are at most 3 mm long, so a 10 mm move takes 4 steps.
        var steps = Math.Max(1, (int)Math.Ceiling(movement.Length / (3 * _scale)));
        for (var step = 1; step <= steps; step++)
        {
            var fraction = (double)step / steps;
            if (Fits(current + movement * fraction))
            {
                continue;
            }
            var fitting = (step - 1.0) / steps;
            var blocked = fraction;
            // Fourteen halvings narrow the stop point to 1/16384 of one step.
            for (var refinement = 0; refinement < 14; refinement++)
            {
                var middle = (fitting + blocked) / 2;
                if (Fits(current + movement * middle))
                {
                    fitting = middle;
                }
                else
                {
                    blocked = middle;
                }
            }
            return current + movement * fitting;
        }
        return target;
    }

    private bool Fits(Vector offset)
        => _contoured.All(entry =>
        {
            var position = entry.Position + offset;
            var shape = BoardRecessProfile.Transform(entry.Shape,
                new System.Windows.Media.Matrix(1, 0, 0, 1, position.X, position.Y));
            // A full-containment test is tried first; the area test after it forgives up to 2.5e-5
            // mm² of overhang.
            if (entry.Allowed.FillContainsWithDetail(shape,
                    0.005 * _scale, System.Windows.Media.ToleranceType.Absolute)
                == System.Windows.Media.IntersectionDetail.FullyContains)
            {
                return true;
            }
            return System.Windows.Media.Geometry.Combine(shape, entry.Allowed, System.Windows.Media.GeometryCombineMode.Exclude, null,
                    0.005 * _scale, System.Windows.Media.ToleranceType.Absolute)
                .GetArea() <= 2.5e-5 * _scale * _scale;
        });

    private double Outside(
        (Point Position, System.Windows.Media.Geometry Shape, System.Windows.Media.Geometry Allowed) entry,
        Vector offset)
    {
        var position = entry.Position + offset;
        var shape = BoardRecessProfile.Transform(entry.Shape,
            new System.Windows.Media.Matrix(1, 0, 0, 1, position.X, position.Y));
        return System.Windows.Media.Geometry.Combine(shape, entry.Allowed,
            System.Windows.Media.GeometryCombineMode.Exclude, null,
            0.005 * _scale, System.Windows.Media.ToleranceType.Absolute).GetArea();
    }
}
