using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

//Prüft Rotationsschritte gegen alle anderen Objekte auf reale Flächenüberlappungen.
namespace ShadowBoardDesigner.Services;

internal sealed class AutomaticAlignmentGuard
{
    private readonly (ObjectViewModel Item, Rect Bounds)[] _neighbors;
    private readonly double _tolerance; private readonly Dictionary<ObjectViewModel, Geometry> _shapes = [];
    internal AutomaticAlignmentGuard(BoardViewModel board)
    {
        // Tolerance scales with the preview scale.
        _tolerance = .005 * board.VorschauSkalierung;
        _neighbors = board.Objekte.Select(item => (item, new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight))).ToArray();
    }
    internal bool CanRotate(IReadOnlyCollection<ObjectViewModel> group, Point center, double angle)
    {
        // A full or zero turn leaves the outlines where they are, so it is always allowed.
        if (Math.Abs(Math.IEEERemainder(angle, 360)) < .0001) return true;
        var members = group.ToHashSet();
        var matrix = new RotateTransform(angle, center.X, center.Y).Value;
        foreach (var item in group)
        {
            var area = PathGeometry.CreateFromGeometry(item.IdealFrame).CloneCurrentValue();
            // Figures are forced to filled so the intersection measures area, not just outlines.
            foreach (var figure in area.Figures) figure.IsFilled = true;
            var frame = BoardRecessProfile.Transform(area, new Matrix(1, 0, 0, 1, item.DisplayX, item.DisplayY));
            var rotated = BoardRecessProfile.Transform(frame, matrix);
            // Both the current and the rotated outline must stay clear of every part outside the
            // group.
            foreach (var neighbor in _neighbors) if (!members.Contains(neighbor.Item) && (Overlaps(frame, neighbor) || Overlaps(rotated, neighbor))) return false;
        }
        return true;
    }
    private bool Overlaps(Geometry frame, (ObjectViewModel Item, Rect Bounds) neighbor)
    {
        // The cheap bounding-box test runs first; exact geometry of a neighbor is built and cached
        // only when boxes meet.
        if (!frame.Bounds.IntersectsWith(neighbor.Bounds)) return false;
        if (!_shapes.TryGetValue(neighbor.Item, out var geometry))
        {
            geometry = BoardRecessProfile.Transform(neighbor.Item.EffectiveDisplayGeometry, new Matrix(1, 0, 0, 1, neighbor.Item.DisplayX, neighbor.Item.DisplayY));
            geometry.Freeze(); _shapes.Add(neighbor.Item, geometry);
        }
        // Overlap counts only if the intersection area exceeds the squared tolerance, so outlines
        // that merely touch or share an edge do not block the turn.
        return Geometry.Combine(frame, geometry, GeometryCombineMode.Intersect, null, _tolerance, ToleranceType.Absolute).GetArea(_tolerance, ToleranceType.Absolute) > _tolerance * _tolerance;
    }
}
