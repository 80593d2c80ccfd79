using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using ShadowBoardDesigner.Services;
using UserControl = System.Windows.Controls.UserControl;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private Point RotationGrip(int index, double unit, Point[]? border = null)
    {
        // The cache key holds everything the grip depends on except the object's offset, so
        // dragging an object reuses the cached grip and only adds the new offset.
        var key = (_recognizedObjects[index], _objectScales[index], _heightRatios[index], _cornerRadii[index], _corrected?.MmPerPixel ?? 1, unit);
        _objectDrawings.TryGetValue(_objectIds[index], out var drawing);
        if (drawing?.GripKey is var cachedKey && cachedKey.HasValue && cachedKey.Value.Equals(key))
        {
            return drawing.GripPoint + _objectOffsets[index];
        }
        var matrix = ObjectTransform(index).Value;
        // The offset is removed from the matrix so the cached point stays offset-free and valid
        // after moves.
        matrix.OffsetX -= _objectOffsets[index].X;
        matrix.OffsetY -= _objectOffsets[index].Y;
        // The second margin is 10 divided by MmPerPixel, so at 0.5 mm per pixel it is 20 pixels;
        // without a corrected photo the key uses 1.
        var center = ContourGripPlacement.UpperRightCenter(BoardRecessProfile.Transform(ObjectOutline(index), matrix), 18 * unit, 10 / key.Item5);
        if (drawing is not null)
        {
            drawing.GripKey = key;
            drawing.GripPoint = center;
        }
        return center + _objectOffsets[index];
    }
    private Point[] OrientedFrameCorners(int index)
    {
        var item = _recognizedObjects[index];
        var transform = ObjectTransform(index);
        // Wave objects use their outline bounds directly, with no fitted angle.
        if (item.Wave is not null)
        {
            return FrameCorners(item.Outline.Bounds).Select(transform.Transform).ToArray();
        }
        if (item.Rectangle is { } frame)
        {
            var center = item.ScaleCenter;
            var rotation = new RotateTransform(frame.Angle, center.X, center.Y);
            // The rectangle frame is centred on ScaleCenter and turned by its own angle before the
            // object transform is applied.
            var corners = FrameCorners(new Rect(center.X - frame.Width / 2, center.Y - frame.Height / 2, frame.Width, frame.Height));
            return corners.Select(point => transform.Transform(rotation.Transform(point))).ToArray();
        }
        if (item.Label.CircleRadius > 0)
        {
            return FrameCorners(ObjectFrame(index));
        }
        // This branch dereferences _corrected, so it must only run once a corrected photo exists.
        var key = (item, _objectScales[index], _heightRatios[index], _cornerRadii[index], _corrected!.MmPerPixel);
        _objectDrawings.TryGetValue(_objectIds[index], out var drawing);
        if (drawing?.FrameKey is var cachedKey && cachedKey.HasValue && cachedKey.Value.Equals(key) && drawing.FrameCorners is { } cachedCorners)
        {
            return cachedCorners.Select(point => point + _objectOffsets[index]).ToArray();
        }
        var moved = ObjectOutline(index).Clone();
        var localMatrix = transform.Value;
        localMatrix.OffsetX -= _objectOffsets[index].X;
        localMatrix.OffsetY -= _objectOffsets[index].Y;
        ComposePhotoObjectTransform(moved, new MatrixTransform(localMatrix));
        // The angle search tolerance is 0.05 divided by MmPerPixel, a fixed physical size at any
        // photo resolution.
        var angle = OrientedBounds.FindAngle(moved, 0.05 / _corrected.MmPerPixel, false);
        var frameCorners = OrientedBounds.GetCorners(moved, angle);
        if (drawing is not null)
        {
            drawing.FrameKey = key;
            drawing.FrameCorners = frameCorners;
        }
        return frameCorners.Select(point => point + _objectOffsets[index]).ToArray();
    }
    private Point[] FrameHandles(int index, Point[]? corners = null)
    {
        var item = _recognizedObjects[index];
        if (item.DiameterAxis is { } axis && item.Label.CircleRadius > 0)
        {
            var transform = ObjectTransform(index);
            var vector = axis * item.Label.CircleRadius;
            // Corners are read as 0 and 1 along one side and 2 and 3 along the other, matching
            // SideHandles.
            var border = OrientedFrameCorners(index);
            var circleCenter = transform.Transform(item.Label.Position);
            // The gap scales a fixed screen distance into canvas units; Math.Max guards against a
            // zero view width.
            var gap = 16 * _canvas.Width / Math.Max(1, _view.Width);
            var sides = SideHandles(border).Select(point =>
            {
                var direction = point - circleCenter;
                // Side handles are pushed outward from the circle centre so they don't overlap the
                // diameter handles.
                direction.Normalize();
                return point + direction * gap;
            });
            var result = new List<Point>
            {
                transform.Transform(item.Label.Position - vector),
                transform.Transform(item.Label.Position + vector),
                border[2], border[3]
            };
            result.AddRange(sides);
            return result.ToArray();
        }
        corners ??= OrientedFrameCorners(index);
        if (item.Wave is not null)
        {
            var sideHandles = SideHandles(corners);
            var gap = 14 * _canvas.Width / Math.Max(1, _view.Width);
            (sideHandles[1], sideHandles[3]) = (PointBetween(sideHandles[1], sideHandles[3], gap), PointBetween(sideHandles[3], sideHandles[1], gap));
            sideHandles[2] = PointBetween(sideHandles[2], sideHandles[0], gap);
            // The stretch grip, when present, is appended last, after the four corners and four
            // side handles.
            return WaveProfile.StretchWidthGrip(item.Wave, item.Outline) is { } extraGrip
                ? [.. corners, .. sideHandles, ObjectTransform(index).Transform(extraGrip)]
                : [.. corners, .. sideHandles];
        }
        if (item.Rectangle is not { } frame)
        {
            // A plain outline without a built shape gets only its four corners, with no side
            // handles.
            return item.HasBuiltShape ? [.. corners, .. SideHandles(corners)] : corners;
        }
        var center = item.ScaleCenter;
        var rotation = new RotateTransform(frame.Angle, center.X, center.Y);
        var objectTransform = ObjectTransform(index);
        Point Handle(double x, double y) =>
            objectTransform.Transform(rotation.Transform(center + new Vector(x, y)));
        return [
            .. corners, Handle(0,-frame.Height/2), Handle(frame.Width/2,0), Handle(0,frame.Height/2), Handle(-frame.Width/2,0)
        ];
    }
    private static Point[] SideHandles(Point[] corners) =>
    [
        Midpoint(corners[0], corners[1]), Midpoint(corners[1], corners[3]),
        Midpoint(corners[2], corners[3]), Midpoint(corners[0], corners[2])
    ];
    private static Point Midpoint(Point a, Point b) => a + (b - a) / 2;
    private int HitRecognizedObject(Point point)
    {
        // The search runs from last to first so the topmost drawn object wins; the cheap frame
        // test runs before the exact fill test.
        for (var index = _recognizedObjects.Count - 1; index >= 0; index--)
            if (PhotoObjectVisibleInReview(index) && ObjectFrame(index).Contains(point))
            {
                var local = ObjectTransform(index).Inverse.Transform(point);
                if (ObjectOutline(index).FillContains(local))
                {
                    return index;
                }
            }
        // -1 means no visible object contains the point.
        return -1;
    }
    private void QueueObjectRedraw()
    {
        // Repeated requests before the dispatcher runs merge into one redraw.
        if (_objectRedrawPending)
        {
            return;
        }
        _objectRedrawPending = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
        {
            // Clearing the flag elsewhere cancels a redraw that is already queued.
            if (!_objectRedrawPending)
            {
                return;
            }
            _objectRedrawPending = false;
            if (IsVisible && _showCorrected && _corrected is not null)
            {
                DrawRecognizedObjects();
            }
        });
    }
}
