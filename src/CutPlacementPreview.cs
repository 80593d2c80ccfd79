using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner;

/// <summary>
/// Draws the in-progress cut path as a yellow line over a black outline, with a marker at each
/// placed point, the start and the pointer; all sizes are in millimetres times the
/// units-per-millimetre scale.
/// </summary>
public sealed class CutPlacementPreview : FrameworkElement
{
    private Point? _start;
    private Point _pointer;
    private double _units;
    private bool _visible;

    internal void Update(Point? start,Point pointer,double unitsPerMm,IReadOnlyList<Point>? points=null) { _start=start; _pointer=pointer; _units=unitsPerMm; _points=points?.ToArray()??Array.Empty<Point>(); _visible=true; InvalidateVisual(); }
    internal void Clear() { _visible=false; InvalidateVisual(); }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        // A non-finite, zero or negative scale would give unusable pen widths and radii, so
        // nothing is drawn.
        if (!_visible || !double.IsFinite(_units) || _units<=0) return;
        for (int i=1;i<_points.Length;i++)
        {
            drawing.DrawLine(new Pen(Brushes.Black,.30*_units),_points[i-1],_points[i]);
            drawing.DrawLine(new Pen(Brushes.Yellow,.16*_units),_points[i-1],_points[i]);
            // Each segment marks only its first point; the last placed point gets its marker from
            // the start segment or the pointer.
            Marker(_points[i-1]);
        }
        if(_start is { } start)
        {
            drawing.DrawLine(new Pen(Brushes.Black,.30*_units),start,_pointer);
            drawing.DrawLine(new Pen(Brushes.Yellow,.16*_units),start,_pointer);
            Marker(start);
        }
        Marker(_pointer);

        void Marker(Point point) => drawing.DrawEllipse(Brushes.Yellow,new Pen(Brushes.Black,.05*_units),point,.975*_units,.975*_units);
    }
    Point[] _points=Array.Empty<Point>();
}
