using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Clipboard = System.Windows.Clipboard;
using Path = System.Windows.Shapes.Path;
using Rect = System.Windows.Rect;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    /// <summary>
    /// Returns per-input offsets that space the middle items evenly between the outermost two, or
    /// null when there are fewer than three items or they overlap too much to fit.
    /// </summary>
    internal static double[] DistributionOffsets(Rect[] bounds, bool horizontal)
    {
        if (bounds.Length < 3)
        {
            return null;
        }

        // Sorting by start then end fixes which items stay put as the first and last, while the
        // original index maps each offset back to its input slot.
        var spans = bounds
            .Select((rectangle, index) => horizontal
                ? (Start: rectangle.Left, End: rectangle.Right, Index: index)
                : (Start: rectangle.Top, End: rectangle.Bottom, Index: index))
            .OrderBy(span => span.Start)
            .ThenBy(span => span.End)
            .ToArray();
        var span = spans[^1].End - spans[0].Start;
        var size = spans.Sum(span => span.End - span.Start);
        // The small tolerance keeps items that exactly fill the span from being rejected by
        // rounding error.
        if (span + 0.000001 < size)
        {
            return null;
        }

        // Example: a span of 100 with sizes summing to 70 over four items gives three gaps of 10.
        var gap = Math.Max(0, (span - size) / (spans.Length - 1));
        var offsets = new double[spans.Length];
        var position = spans[0].End + gap;
        // The first and last items never move, so their offsets stay at zero.
        foreach (var current in spans.Skip(1).SkipLast(1))
        {
            offsets[current.Index] = position - current.Start;
            position += current.End - current.Start + gap;
        }
        return offsets;
    }

    private static double ParallelAdjustment(ObjectViewModel item)
    {
        // Folds the frame angle into the range from -45 up to but not including 45 and returns the
        // rotation that brings it back to a multiple of 90; C# remainder keeps the sign, so
        // negative results are shifted by 90. Example: 100 gives delta 55 and a return of -10.
        var delta = (item.IdealFrameAngle + 45) % 90;
        return 45 - (delta < 0 ? delta + 90 : delta);
    }

    private (Point Start, Point End, double Angle, int Polygon, int Vertex)? FindAlignmentEdge(
        ObjectViewModel item, FrameworkElement element, Point pointer)
    {
        var geometry = new GeometryGroup();
        foreach (var polygon in item.Polygone)
        {
            geometry.Children.Add(polygon.Contour.Geometry());
        }
        var bounds = geometry.Bounds;
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return null;
        }
        // The steps mirror the preview layout: normalise the outline to its bounds, scale it to
        // the preview size, rotate about the preview centre, then shift into the rotated bounds.
        var transform = Matrix.Identity;
        transform.Translate(-bounds.Left, -bounds.Top);
        transform.Scale(item.VorschauBreite / bounds.Width, item.VorschauHoehe / bounds.Height);
        transform.RotateAt(item.Rotation, item.VorschauBreite / 2, item.VorschauHoehe / 2);
        transform.Translate(-item.RotatedBounds.Left, -item.RotatedBounds.Top);
        var elementTransform = element.TransformToAncestor(BoardSurface);
        (Point Start, Point End, double Angle, int Polygon, int Vertex)? edge = null;
        // Only edges within 12 units of the pointer in board coordinates count.
        var nearest = 12.0;
        for (var polygonIndex = 0; polygonIndex < item.Polygone.Count; polygonIndex++)
        {
            var vertices = item.Polygone[polygonIndex].Contour.Vertices;
            for (var index = 0; index < vertices.Count; index++)
            {
                // Vertices with a bulge start arcs, which cannot serve as straight alignment
                // edges.
                if (Math.Abs(vertices[index].Bulge) > 0.00000001)
                {
                    continue;
                }
                var start = transform.Transform(vertices[index].Position);
                var end = transform.Transform(vertices[(index + 1) % vertices.Count].Position);
                var transformedStart = elementTransform.Transform(start);
                var direction = elementTransform.Transform(end) - transformedStart;
                if (direction.LengthSquared < 0.00000001)
                {
                    continue;
                }
                var ratio = Math.Clamp(Vector.Multiply(pointer - transformedStart, direction) / direction.LengthSquared, 0, 1);
                var distance = (pointer - (transformedStart + direction * ratio)).Length;
                if (distance < nearest)
                {
                    nearest = distance;
                    // The angle is taken from preview coordinates, before the element-to-board
                    // transform.
                    var vector = end - start;
                    // Polygon and vertex numbers are one-based.
                    edge = (start, end, Math.Atan2(vector.Y, vector.X) * 180 / Math.PI, polygonIndex + 1, index + 1);
                }
            }
        }
        return edge;
    }

    private void ObjectWheel(object sender, MouseWheelEventArgs e)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ||
            sender is not FrameworkElement { DataContext: ObjectViewModel item } ||
            DataContext is not MainWindowViewModel { SelectedBoard: { } board } model)
        {
            return;
        }
        var direction = Math.Sign(e.Delta) * 5;
        // A wheel over a selected object turns the whole selection together when more than one
        // object is selected.
        if (item.IsSelected && model.SelectedBoardObjects.Count > 1)
        {
            RotateTogether(model, board, PlacementGroups(board, model.SelectedBoardObjects, true).SelectMany(group => group).ToArray(), direction);
        }
        else
        {
            Rotate(item, item.Rotation + direction);
        }
        e.Handled = true;
    }
}
