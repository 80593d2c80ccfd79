using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

/// <summary>
/// Finds the contour point nearest to a target within a radius, over any number of outlines given
/// one by one to <see cref="Consider"/>. With an axis given, a candidate must keep the target's Y
/// (horizontal) or X (vertical), so an axis-locked point stays on its axis. Without a match,
/// <see cref="Position"/> is the target itself.
/// </summary>
internal sealed class ContourSnap
{
    private readonly Point _target;
    private readonly double _radius;
    private readonly bool? _horizontal;
    private double _bestDistance;
    private bool _bestIsKnot;

    internal ContourSnap(Point target, double radius, bool? horizontal = null)
    {
        _target = target;
        _radius = radius;
        _horizontal = horizontal;
        // Distances are compared squared, so the radius is squared too.
        _bestDistance = radius * radius;
        Position = target;
    }

    internal Point Position { get; private set; }
    internal bool HasMatch { get; private set; }
    /// <summary>The owner passed with the outline that gave the match; null without a match.</summary>
    internal object? Owner { get; private set; }

    /// <summary>
    /// Offers one outline, shifted by offset. With preferKnots, a knot of the outline within the
    /// radius wins over nearer points along its edges, so edits land on existing knots.
    /// </summary>
    internal void Consider(Geometry geometry, Vector offset = default, object? owner = null, bool preferKnots = false)
    {
        if (_radius <= 0 || geometry.IsEmpty()) return;
        // The outline is flattened finely relative to the radius, so a curve deviates from its
        // flattened form by far less than the capture distance.
        double tolerance = Math.Max(1e-6, _radius / 50);
        Point local = _target - offset;
        Rect reach = geometry.Bounds;
        reach.Inflate(_radius, _radius);
        if (!reach.Contains(local)) return;
        if (preferKnots)
        {
            foreach (Point knot in PhotoContourNodes.Knots(geometry))
                if (OnAxis(knot, local)) Take(knot + offset, (knot - local).LengthSquared, owner, true);
        }
        foreach (PlanarLineCut.Edge edge in PlanarLineCut.Edges(geometry, tolerance))
        {
            Vector direction = edge.End - edge.Start;
            if (direction.LengthSquared <= 1e-12) continue;
            double t = Math.Clamp(Vector.Multiply(local - edge.Start, direction) / direction.LengthSquared, 0, 1);
            if (_horizontal is bool isHorizontal)
            {
                // Locked to an axis, the candidate is where the edge crosses that axis; an edge
                // parallel to the axis qualifies only if it lies on it.
                double along = isHorizontal ? local.Y - edge.Start.Y : local.X - edge.Start.X;
                double span = isHorizontal ? direction.Y : direction.X;
                if (Math.Abs(span) <= 1e-9) { if (Math.Abs(along) > 1e-9) continue; }
                else
                {
                    t = along / span;
                    if (t < 0 || t > 1) continue;
                }
            }
            Point candidate = edge.Start + t * direction;
            Take(candidate + offset, (candidate - local).LengthSquared, owner, false);
        }
    }

    private bool OnAxis(Point point, Point local) => _horizontal switch
    {
        true => Math.Abs(point.Y - local.Y) <= 1e-9,
        false => Math.Abs(point.X - local.X) <= 1e-9,
        _ => true,
    };

    private void Take(Point candidate, double distance, object? owner, bool knot)
    {
        if (distance > _radius * _radius) return;
        // A knot match is only replaced by a nearer knot; an edge match by any nearer point.
        if (_bestIsKnot && !knot) return;
        if (HasMatch && distance >= _bestDistance && !(knot && !_bestIsKnot)) return;
        _bestDistance = distance;
        _bestIsKnot = knot;
        Position = candidate;
        Owner = owner;
        HasMatch = true;
    }
}
