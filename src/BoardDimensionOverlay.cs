using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;
public sealed class BoardDimensionOverlay : FrameworkElement
{
  public static readonly DependencyProperty ViewportProperty = DependencyProperty.Register(nameof(Viewport), typeof(BoardViewport), typeof(BoardDimensionOverlay), new((d,e)=>{var o=(BoardDimensionOverlay)d;if(e.OldValue is BoardViewport old)old.ViewChanged-=o.Changed;if(e.NewValue is BoardViewport next)next.ViewChanged+=o.Changed;o.Changed(null,System.EventArgs.Empty);})); public BoardViewport? Viewport{get=>(BoardViewport?)GetValue(ViewportProperty);set=>SetValue(ViewportProperty,value);}
  internal event System.Action? EditStarted; internal event System.Action? EditCompleted;
  private BoardViewModel? _board; private Guid? _selected; private (StoredBoardDimension Original,Point Anchor,int Kind)? _drag; private readonly List<(StoredBoardDimension Stored,BoardDimensionDrawing.Layout Layout)> _layouts=new();
  private void Changed(object? sender, System.EventArgs e){
    var next=Viewport?.FitKey as BoardViewModel;
    // Selection and hit layouts belong to one board; switching boards clears them and moves the
    // property listener.
    if(!ReferenceEquals(next,_board)){if(_board!=null)_board.PropertyChanged-=BoardChanged;_board=next;_selected=null;_layouts.Clear();if(_board!=null)_board.PropertyChanged+=BoardChanged;}
    InvalidateVisual();
  }
  private void BoardChanged(object? sender,System.ComponentModel.PropertyChangedEventArgs e){if(e.PropertyName is "Dimensions" or "Farbe")InvalidateVisual();}
  /// <summary>
  /// A zero or negative scale gives nothing to draw and would break hit testing, so rendering stops
  /// before any layout is stored.
  /// </summary>
  protected override void OnRender(DrawingContext drawing){base.OnRender(drawing);_layouts.Clear();var v=Viewport;if(v==null||v.MillimeterScale*v.Zoom<=0)return;var scale=v.MillimeterScale*v.Zoom;drawing.PushClip(new RectangleGeometry(new(RenderSize)));
    foreach(var dimension in _board?.Dimensions??Array.Empty<StoredBoardDimension>()){
      var aligned=BoardDimensionDrawing.AlignCircleDimension(_board,dimension);
      var layout=BoardDimensionDrawing.Create(aligned,v.BoardPointToScreen,scale,RenderSize,VisualTreeHelper.GetDpi(this).PixelsPerDip,_board?.Farbe,true);_layouts.Add((aligned,layout));BoardDimensionDrawing.Draw(drawing,layout,false);
      // Handle circles for the selected dimension: ring width 0.2 mm and outer diameter 2.5 mm,
      // both scaled, so the radius is (2.5 - 0.2) / 2 = 1.15 mm at the stroke centre.
      if(_selected==dimension.Id)foreach(var point in new[]{layout.OriginalStart,layout.OriginalEnd}){double d=.2*scale,r=(2.5*scale-d)/2;drawing.DrawEllipse(Brushes.Yellow,new(Brushes.Black,d),point,r,r);}
    }
    drawing.Pop();
  }
  private (StoredBoardDimension Stored,BoardDimensionDrawing.Layout Layout)? Find(Point point){
    // Walks the layouts last-drawn first so the dimension drawn on top wins. t is the projection
    // of the point onto the dimension line, clamped to 0..1 so distance is measured to the
    // segment, not the infinite line.
    if(Viewport?.IsMeasuring??false)return null;foreach(var hit in _layouts.AsEnumerable().Reverse()){var layout=hit.Layout;var v=layout.End-layout.Start;var t=Math.Clamp(Vector.Multiply(point-layout.Start,v)/v.LengthSquared,0,1);
      // Hit zones: the label box, 7 px from the dimension line, or 9 px from either original end
      // point; the end point radius matches the drag kinds chosen on mouse down.
      if(layout.TextBounds.Contains(point)||(point-(layout.Start+v*t)).Length<7||(point-layout.OriginalStart).Length<9||(point-layout.OriginalEnd).Length<9)return hit;}return null;
  }
  protected override HitTestResult? HitTestCore(PointHitTestParameters parameters)=>Find(parameters.HitPoint)==null?null:new PointHitTestResult(this,parameters.HitPoint);
  protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
  {
    base.OnMouseLeftButtonDown(e);var point=e.GetPosition(this);if(Viewport is not{} viewport||Find(point)is not var(stored,layout))return;Focusable=true;Focus();_selected=stored.Id;
    if(CaptureMouse()){
    // Drag kind: 1 and 2 move an end point, 3 drags the label, 0 moves only the offset. End points
    // are tested first, so a click inside both an end zone and the label moves the end.
    int kind=(point-layout.OriginalStart).Length<9?1:(point-layout.OriginalEnd).Length<9?2:layout.TextBounds.Contains(point)?3:0;
    _drag=(stored,viewport.UnboundedBoardPoint(point),kind);EditStarted?.Invoke();}
    e.Handled=true;InvalidateVisual();
  }
  protected override void OnMouseMove(MouseEventArgs e)
  {
    // Every move starts again from the dimension as it was at mouse down plus the total pointer
    // travel, so rounding does not add up over many events.
    base.OnMouseMove(e);if(_drag is not var(original,anchor,kind)||Viewport is not{} viewport||_board==null)return;
    var point=viewport.UnboundedBoardPoint(e.GetPosition(this));var d=original;
    if(kind is 1 or 2){var snapped=viewport.SnapDimensionPoint(e.GetPosition(this));d=kind==1?d with{X1=snapped.X,Y1=snapped.Y}:d with{X2=snapped.X,Y2=snapped.Y};}
    else{var direction=BoardDimensionDrawing.BoardDirection(d);d=d with{Offset=d.Offset+Vector.Multiply(point-anchor,new Vector(-direction.Y,direction.X))};if(kind==3){double s=Vector.Multiply(point-d.Start,direction);d=d with{TextSide=s<0?-1:s>Math.Abs(Vector.Multiply(d.End-d.Start,direction))?1:0};}}
    // Invalid intermediate shapes are skipped, so the board keeps the last valid state until the
    // pointer reaches a valid one again.
    if(d.IsValid)Replace(BoardDimensionDrawing.AlignCircleDimension(_board,d));e.Handled=true;
  }
  private void Replace(StoredBoardDimension dimension){if(_board!=null)_board.Dimensions=_board.Dimensions.Select(item=>item.Id==dimension.Id?dimension:item).ToArray();}
  protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
  {
    // Only releases capture; the drag ends in OnLostMouseCapture, which also covers capture lost
    // in other ways.
    if(_drag==null)return;ReleaseMouseCapture();e.Handled=true;
  }
  protected override void OnLostMouseCapture(MouseEventArgs e)
  {
    // EditCompleted fires once for each EditStarted of a drag, however the capture ends.
    base.OnLostMouseCapture(e);if(_drag==null)return;_drag=null;EditCompleted?.Invoke();
  }
  protected override void OnKeyDown(KeyEventArgs e)
  {
    // Escape restores the dimension saved at mouse down, then releases capture, which ends the
    // drag and raises EditCompleted.
    base.OnKeyDown(e);if(e.Key==Key.Escape&&_drag is var(dimension,_,_)){Replace(dimension);ReleaseMouseCapture();e.Handled=true;return;}
    if(e.Key==Key.Delete&&_selected is {} id&&_board!=null)
    {
      // Delete is wrapped in its own start/complete pair so it forms one edit.
      EditStarted?.Invoke();_board.Dimensions=_board.Dimensions.Where(item=>item.Id!=id).ToArray();EditCompleted?.Invoke();_selected=null;e.Handled=true;
    }
  }
  protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
  {
    base.OnMouseRightButtonUp(e);if(Find(e.GetPosition(this))is not {} hit)return;_selected=hit.Stored.Id;
    var menu=new ContextMenu{PlacementTarget=this};
    foreach(var(header,side)in new[]{("Maßzahl automatisch platzieren",0),("Maßzahl links platzieren",-1),("Maßzahl rechts platzieren",1)})
    {
      var item=new MenuItem{Header=header,IsCheckable=true,IsChecked=hit.Stored.TextSide==side};
      item.Click+=(_,_)=>{EditStarted?.Invoke();Replace(hit.Stored with{TextSide=side});EditCompleted?.Invoke();};menu.Items.Add(item);
    }
    menu.IsOpen=true;e.Handled=true;InvalidateVisual();
  }
}
