using System;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;
public sealed class BoardMeasurementOverlay : FrameworkElement
{
  public static readonly DependencyProperty ViewportProperty = DependencyProperty.Register(nameof(Viewport), typeof(BoardViewport), typeof(BoardMeasurementOverlay), new((d,e)=>{var o=(BoardMeasurementOverlay)d;if(e.OldValue is BoardViewport old)old.ViewChanged-=o.Changed;if(e.NewValue is BoardViewport next)next.ViewChanged+=o.Changed;o.InvalidateVisual();})); public BoardViewport? Viewport{get=>(BoardViewport?)GetValue(ViewportProperty);set=>SetValue(ViewportProperty,value);}
  private void Changed(object? sender, System.EventArgs e)=>InvalidateVisual();
  protected override void OnRender(DrawingContext drawing)
  {
    base.OnRender(drawing);
    // Nothing is drawn while there is no measurement text.
    if(Viewport is not {} viewport||string.IsNullOrEmpty(viewport.MeasurementText))return;
    drawing.PushClip(new RectangleGeometry(new(RenderSize)));
    if(viewport.MeasurementStart is {} a&&viewport.MeasurementEnd is {} b)
    {
      var start=viewport.UnboundedBoardPoint(a);var end=viewport.UnboundedBoardPoint(b);
      // Start and end closer than 0.001 are skipped, since a zero-length line has no direction.
      // The measurement is drawn as a temporary dimension with an empty id, offset 8 and automatic
      // label side.
      if((end-start).Length>.001)BoardDimensionDrawing.Draw(drawing,BoardDimensionDrawing.Create(new(Guid.Empty,start.X,start.Y,end.X,end.Y,8,0),viewport.BoardPointToScreen,viewport.MillimeterScale*viewport.Zoom,RenderSize,VisualTreeHelper.GetDpi(this).PixelsPerDip,(viewport.FitKey as BoardViewModel)?.Farbe,false),true);
    }
    else
    {
      // With no two points, only the text is shown in a fixed box near the top left corner.
      var text=new FormattedText(viewport.MeasurementText,System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new("Segoe UI"),16,Brushes.Black,VisualTreeHelper.GetDpi(this).PixelsPerDip);drawing.DrawRectangle(Brushes.Yellow,new(Brushes.Black,1),new Rect(10,10,text.Width+12,text.Height+8));drawing.DrawText(text,new(16,14));
    }
    if(viewport.MeasurementContourPoint is {} piercePoint)
    {
      // Pierce marker radius in millimetres; it is scaled to screen size together with its 0.1 mm
      // outline.
      double piercingRadiusMillimeters=.95;
      double pierceScale=viewport.MillimeterScale*viewport.Zoom,pierceRadius=piercingRadiusMillimeters*pierceScale;
      drawing.DrawEllipse(Brushes.Yellow,new(Brushes.Black,.1*pierceScale),piercePoint,pierceRadius,pierceRadius);
    }
    drawing.Pop();
  }
}
