using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner;
public sealed class BoardGrid : FrameworkElement
{
  public static readonly DependencyProperty MillimeterScaleProperty = DependencyProperty.Register(nameof(MillimeterScale), typeof(double), typeof(BoardGrid), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender)); public double MillimeterScale{get=>(double)GetValue(MillimeterScaleProperty);set=>SetValue(MillimeterScaleProperty,value);}
  public static readonly DependencyProperty LineBrushProperty = DependencyProperty.Register(nameof(LineBrush), typeof(Brush), typeof(BoardGrid), new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromArgb(105,190,190,190)), FrameworkPropertyMetadataOptions.AffectsRender)); public Brush LineBrush{get=>(Brush)GetValue(LineBrushProperty);set=>SetValue(LineBrushProperty,value);}
  protected override void OnRender(DrawingContext drawing)
  {
    base.OnRender(drawing);
    // One grid line every 10 mm; with 3.78 px per mm the lines are 37.8 px apart.
    var spacing=10*MillimeterScale;
    // A zero, negative or non-finite spacing would make the loops below never end.
    if(!double.IsFinite(spacing)||spacing<=0)return;
    var pen=new Pen(LineBrush,.55);pen.Freeze();
    // Starts at one spacing, so no line is drawn on the left or top edge.
    for(double x=spacing;x<ActualWidth;x+=spacing)drawing.DrawLine(pen,new(x,0),new(x,ActualHeight));
    for(double y=spacing;y<ActualHeight;y+=spacing)drawing.DrawLine(pen,new(0,y),new(ActualWidth,y));
  }
}
