using System.Windows;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

internal sealed class AlignmentGuideMovementLimit
{
    private readonly Vector _normal;
    private readonly double _minimum = double.NegativeInfinity;
    private readonly double _maximum = double.PositiveInfinity;

    internal AlignmentGuideMovementLimit(
        BoardViewModel board,
        IEnumerable<(ObjectViewModel Item, Point Pivot)> items)
    {
        var guide = board.AlignmentGuide;
        if (guide == null)
        {
            return;
        }

        var direction = new Vector(guide.X2 - guide.X1, guide.Y2 - guide.Y1);
        if (direction.LengthSquared < 1e-12)
        {
            return;
        }

        direction.Normalize();
        _normal = new Vector(-direction.Y, direction.X);
        var origin = new Point(guide.X1 * board.VorschauSkalierung, guide.Y1 * board.VorschauSkalierung);
        // Maps a point to (distance along the normal, distance along the guide), so the X bounds
        // of the transformed geometry give the item's signed extent across the guide.
        var projection = new System.Windows.Media.Matrix(
            _normal.X, direction.X, _normal.Y, direction.Y, 0, 0);
        // The tolerance scales with the preview so items lying exactly on the guide still count as
        // being on one side.
        var tolerance = 1e-6 * board.VorschauSkalierung;
        foreach (var (item, pivot) in items)
        {
            var bounds = BoardRecessProfile.Transform(
                item.CreateRotatedGeometry(item.Rotation),
                projection).Bounds;
            if (bounds.IsEmpty)
            {
                continue;
            }

            // The item's offset from the guide origin along the normal, added so the projected
            // bounds are in guide-relative coordinates.
            var normalMovement = Vector.Multiply(pivot - origin, _normal);
            var left = bounds.Left + normalMovement;
            var right = bounds.Right + normalMovement;
            // An item on the positive side may move toward the guide only until its near edge
            // touches it; Math.Min(0, ...) keeps the limit from ever forcing movement when already
            // overlapping.
            if (left >= -tolerance)
            {
                _minimum = Math.Max(_minimum, Math.Min(0, -left));
            }
            else if (right <= tolerance)
            {
                _maximum = Math.Min(_maximum, Math.Max(0, -right));
            }
        }
    }

    /// <summary>
    /// Only the component along the normal is limited; movement parallel to the guide passes
    /// unchanged.
    /// </summary>
    internal Vector Clamp(Vector requested)
    {
        var normalMovement = Vector.Multiply(requested, _normal);
        var allowed = Math.Clamp(normalMovement, _minimum, _maximum);
        return requested + _normal * (allowed - normalMovement);
    }

    /// <summary>
    /// Instead of projecting, this shortens the step from current toward requested, so the result
    /// stays on that straight path.
    /// </summary>
    internal Vector ClampFromCurrent(Vector requested, Vector current)
    {
        var requestedMovement = Vector.Multiply(requested, _normal);
        var allowed = Math.Clamp(requestedMovement, _minimum, _maximum);
        if (allowed == requestedMovement)
        {
            return requested;
        }

        var currentMovement = Vector.Multiply(current, _normal);
        var delta = requestedMovement - currentMovement;
        // A request that does not change normal movement cannot be scaled; staying at current
        // avoids dividing by zero.
        if (Math.Abs(delta) < 1e-12)
        {
            return current;
        }

        return current + (requested - current) * Math.Clamp(
            (allowed - currentMovement) / delta, 0, 1);
    }
}
