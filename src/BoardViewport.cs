using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

/// <summary>
/// Decorator that shows its child in board pixels under a scale-then-translate transform; board
/// millimetres map to child pixels through MillimeterScale, then to screen through Zoom and pan.
/// </summary>
public sealed class BoardViewport:Decorator
{
 readonly ScaleTransform _scale=new ScaleTransform();
 readonly TranslateTransform _pan=new TranslateTransform();
 readonly TransformGroup _transform=new TransformGroup();
 static readonly DependencyPropertyKey ZoomPropertyKey=DependencyProperty.RegisterReadOnly(nameof(Zoom),typeof(double),typeof(BoardViewport),new PropertyMetadata(1.0));
 public static readonly DependencyProperty ZoomProperty=ZoomPropertyKey.DependencyProperty;
 static readonly DependencyPropertyKey FitZoomPropertyKey=DependencyProperty.RegisterReadOnly(nameof(FitZoom),typeof(double),typeof(BoardViewport),new PropertyMetadata(1.0));
 public static readonly DependencyProperty FitZoomProperty=FitZoomPropertyKey.DependencyProperty;
 public static readonly DependencyProperty MillimeterScaleProperty=DependencyProperty.Register(nameof(MillimeterScale),typeof(double),typeof(BoardViewport),new PropertyMetadata(1.0,(d,_)=>((BoardViewport)d).Changed()));
 public static readonly DependencyProperty FitKeyProperty=DependencyProperty.Register(nameof(FitKey),typeof(object),typeof(BoardViewport),new PropertyMetadata(null,(d,_)=>{var v=(BoardViewport)d;v.ClearMeasurement();v.Fit();}));
 bool _fit=true;
 internal event Action? PanModeChanged;
 internal bool PanModeEnabled
 {
   get=>_panModeEnabled; set
   {
     if(_panModeEnabled==value)return;
     _panModeEnabled=value;
     // Turning pan mode off ends only a left-button pan; middle and right drags pan regardless of
     // the mode.
     if(!value&&_panButton==MouseButton.Left)EndPan();
     RestorePointer();
     PanModeChanged?.Invoke();
   }
 }
 bool _panModeEnabled;
 MouseButton? _panButton;
 Point? _rightPanStart;
 Point _start,_origin;
 Size _sourceSize,_viewSize;
 bool _measuring,_dimensioning;
 Point? _measureStart,_measureEnd,_measurementContourPoint;
 ObjectViewModel? _measureStartSegment;
 internal bool IsMeasuring=>_measuring;
 internal bool IsDimensioning=>_dimensioning;
 internal event Action<Point,Point>? DimensionMeasured;
 public double Zoom=>(double)GetValue(ZoomProperty);
 public double FitZoom=>(double)GetValue(FitZoomProperty);
 internal Point? MeasurementContourPoint=>_measurementContourPoint is { } point?ToScreen(point):null;
 Point? _wheelFocus;
 long _wheelFocusTick;
 internal event Action<ObjectViewModel,double>? SegmentWidthMeasured;
 public double MillimeterScale {get=>(double)GetValue(MillimeterScaleProperty);set=>SetValue(MillimeterScaleProperty,value);}
 public object? FitKey {get=>GetValue(FitKeyProperty);set=>SetValue(FitKeyProperty,value);}
 public event EventHandler? ViewChanged;
 public Point? MeasurementStart=>_measureStart is { } point?ToScreen(point):null;
 public Point? MeasurementEnd=>_measureEnd is { } point?ToScreen(point):null;
 internal double? MeasuredDistanceMm=>_measureStart is { } start&&_measureEnd is { } end?(end-start).Length:null;
 public string MeasurementText=>_measureStart is not {} start||_measureEnd is not {} end
  ?(_measuring?(_measureStart is null?"Ersten Maßpunkt wählen · Esc beendet":"Zweiten Maßpunkt wählen · Strg oder ↑ sperrt die Achse"):"")
  :string.Create(CultureInfo.CurrentCulture,$"{(end-start).Length:0.0} mm · Enter: Schlitzmaß");
 Point ToScreen(Point mm)=>new Point(mm.X*MillimeterScale*_scale.ScaleX+_pan.X,mm.Y*MillimeterScale*_scale.ScaleY+_pan.Y);
 internal Point BoardPointToScreen(Point mm)=>ToScreen(mm);
 internal Point? ScreenToBoardPoint(Point screen)
 {
  if(_scale.ScaleX<=0||MillimeterScale<=0)return null;
  var source=_transform.Inverse.Transform(screen);
  return new Rect(_sourceSize).Contains(source)?(Point)((Vector)source/MillimeterScale):null;
 }
 void Changed()
 {
  if(Zoom!=_scale.ScaleX)SetValue(ZoomPropertyKey,_scale.ScaleX);
  ViewChanged?.Invoke(this,EventArgs.Empty);
 }
 public void StartMeasurement()
 {
  PanModeEnabled=false;_dimensioning=false;
  _measureStart=_measureEnd=_measurementContourPoint=null;
  _measuring=true;Focusable=true;Cursor=Cursors.Cross;ForceCursor=true;Focus();
  // Focus is requested again after the current input has been processed, because the menu item
  // that started measuring may still take focus back; it is skipped if measuring ended meanwhile.
  Dispatcher.BeginInvoke(()=>{if(_measuring)Focus();});
  Changed();
 }
 public void ClearMeasurement()
 {
  _measureStart=_measureEnd=_measurementContourPoint=null;
  _measuring=_dimensioning=false;
  Cursor=null;ForceCursor=false;Changed();
 }
 internal void StartDimensioning(){StartMeasurement();_dimensioning=true;Changed();}
 internal Point UnboundedBoardPoint(Point screen)=>new Point((screen.X-_pan.X)/(MillimeterScale*Zoom),(screen.Y-_pan.Y)/(MillimeterScale*Zoom));
 internal Point SnapDimensionPoint(Point screen)
 {
  var fallback=UnboundedBoardPoint(screen);
  if(FitKey is not BoardViewModel board)return fallback;
  // Snapping works in child pixels; the fallback is not limited to the board, so points outside it
  // are still returned.
  var snap=new ContourSnap((Point)((Vector)fallback*MillimeterScale),8/Zoom);
  var border=(Child as Border)?.BorderThickness??new Thickness();
  snap.Consider(board.BoardPreviewClip??new RectangleGeometry(new Rect(_sourceSize)));
  foreach(var item in board.Objekte)
   foreach(var polygon in item.PolygonOutlines)
    snap.Consider(polygon.Outline,new Vector(item.DisplayX+border.Left,item.DisplayY+border.Top));
  return (Point)((Vector)snap.Position/MillimeterScale);
 }
 internal Point SnapRecessPoint(Point point,bool? horizontal,out bool matched,double radiusMm=2)
 {
  matched=false;
  if(FitKey is not BoardViewModel board||MillimeterScale<=0||Zoom<=0)return point;
  // The recess snap radius is in millimetres (2 mm default), not screen pixels, so it stays the
  // same size at any zoom.
  var snap=new ContourSnap((Point)((Vector)point*MillimeterScale),radiusMm*MillimeterScale,horizontal);
  var border=(Child as Border)?.BorderThickness??new Thickness();
  // Finger recesses are skipped so a recess does not snap to itself or other recesses.
  foreach(var item in board.Objekte.Where(item=>!item.IsFingerRecess))
   foreach(var polygon in item.PolygonOutlines.Where(polygon=>!polygon.IsInterior))
    snap.Consider(polygon.Outline,new Vector(item.DisplayX+border.Left,item.DisplayY+border.Top));
  if(board.BoardPreviewClip is {} outline)
   snap.Consider(outline,new Vector(border.Left,border.Top));
  matched=snap.HasMatch;
  return (Point)((Vector)snap.Position/MillimeterScale);
 }
 internal Point SnapObjectPoint(Point point,bool? horizontal,out bool matched)
 {
  matched=false;
  if(FitKey is not BoardViewModel board||MillimeterScale<=0||Zoom<=0)return point;
  var snap=new ContourSnap((Point)((Vector)point*MillimeterScale),8/Zoom,horizontal);
  var border=(Child as Border)?.BorderThickness??new Thickness();
  foreach(var item in board.Objekte)
   foreach(var polygon in item.PolygonOutlines.Where(polygon=>!polygon.IsInterior))
    snap.Consider(polygon.Outline,new Vector(item.DisplayX+border.Left,item.DisplayY+border.Top));
  matched=snap.HasMatch;
  return (Point)((Vector)snap.Position/MillimeterScale);
 }
 void MeasurementClick(Point screen)
 {
  Focus();
  if(_scale.ScaleX<=0||MillimeterScale<=0)return;
  // This point is in child pixels, not millimetres; it is divided by MillimeterScale only after
  // snapping, because the outlines are in child pixels too.
  var point=new Point((screen.X-_pan.X)/_scale.ScaleX,(screen.Y-_pan.Y)/_scale.ScaleY);
  if(!double.IsFinite(point.X)||!double.IsFinite(point.Y))return;
  // A click after a finished measurement starts a new one instead of moving the old end.
  if(_measureEnd is not null)_measureEnd=_measureStart=null;
  bool? horizontal=null;
  // Axis locking applies only while placing the second point; the start is converted to child
  // pixels so both points share one space.
  if(_measureStart is {} lockStart&&OrthogonalInput.IsHeld)
  {
   var childStart=(Point)((Vector)lockStart*MillimeterScale);
   horizontal=OrthogonalInput.IsHorizontal(point-childStart);
   point=OrthogonalInput.Constrain(point,childStart,horizontal.Value);
  }
  var snap=FindMeasurementSnap(point,horizontal);
  var mm=(Point)((Vector)snap.Position/MillimeterScale);
  _measurementContourPoint=snap.HasMatch?mm:null;
  if(_measureStart is not {} start){_measureStart=mm;_measureStartSegment=snap.Owner as ObjectViewModel;Changed();return;}
  _measureEnd=mm;
  // A segment width is reported only when both ends snapped to the same non-interior outline of
  // one object; dimensioning never reports it.
  if(!_dimensioning&&snap.Owner is ObjectViewModel item&&ReferenceEquals(item,_measureStartSegment))SegmentWidthMeasured?.Invoke(item,(mm-start).Length);
  // A dimension needs the two points more than 0.001 mm apart; a second click at the same spot
  // leaves the start set so the user can click again.
  if(_dimensioning&&(mm-start).Length>.001)
  {DimensionMeasured?.Invoke(start,mm);_measureStart=_measureEnd=null;}
  Changed();
 }
 ContourSnap FindMeasurementSnap(Point world,bool? horizontal)
 { 
  // The snap radius is 8 screen pixels, expressed in child pixels by dividing by the zoom.
  var snap=new ContourSnap(world,8/_scale.ScaleX,horizontal);
  if(FitKey is BoardViewModel board)
  {
   snap.Consider(board.BoardPreviewClip??new RectangleGeometry(new Rect(_sourceSize)));
   var border=(Child as Border)?.BorderThickness??new Thickness();
   foreach(var item in board.Objekte)
   {
    var offset=new Vector(item.DisplayX+border.Left,item.DisplayY+border.Top);
    // Interior outlines snap but carry no owner, so they never count as a segment for width
    // measurement.
    foreach(var polygon in item.PolygonOutlines)snap.Consider(polygon.Outline,offset,polygon.IsInterior?null:item);
   }
  } else snap.Consider(new RectangleGeometry(new Rect(_sourceSize)));
  return snap;
 }
 void UpdateMeasurementContourPoint(Point screen)
 {
  if(!_measuring||MillimeterScale<=0||Zoom<=0)return;
  var source=_transform.Inverse.Transform(screen);Point? match=null;
  if(double.IsFinite(source.X)&&double.IsFinite(source.Y))
  {
   bool? horizontal=null;
   if(_measureEnd is null&&_measureStart is {} anchor&&OrthogonalInput.IsHeld)
   {
    var childAnchor=(Point)((Vector)anchor*MillimeterScale);
    horizontal=OrthogonalInput.IsHorizontal(source-childAnchor);
    source=OrthogonalInput.Constrain(source,childAnchor,horizontal.Value);
   }
   var snap=FindMeasurementSnap(source,horizontal);
   if(snap.HasMatch)match=(Point)((Vector)snap.Position/MillimeterScale);
  }
  // Change notification is skipped when the snapped point is unchanged, so mouse moves do not
  // redraw the overlay needlessly.
  if(_measurementContourPoint==match)return;
  _measurementContourPoint=match;
  Changed();
 }
 public BoardViewport()
 {
  ClipToBounds=true;
  _transform.Children.Add(_scale);_transform.Children.Add(_pan);
  PreviewMouseWheel+=(_,e)=>{
   // Ctrl+wheel is left to other handlers.
   if(Keyboard.Modifiers.HasFlag(ModifierKeys.Control))return;
   var p=e.GetPosition(this);var zoom=_scale.ScaleX;
   // One wheel notch (Delta 120) multiplies zoom by 1.2; the result is clamped to 0.02..20.
   var next=Math.Clamp(zoom*Math.Pow(1.2,e.Delta/120.0),.02,20);
   var tick=Environment.TickCount64;
   if(e.Delta>0&&next>zoom)
   {
    // The focus is kept while wheel notches arrive within 800 ms of each other, so a fast zoom-in
    // keeps aiming at the first point under the cursor instead of chasing the shifted content.
    if(_wheelFocus is null||tick-_wheelFocusTick>800)
     _wheelFocus=new Point((p.X-_pan.X)/zoom,(p.Y-_pan.Y)/zoom);
    var focus=_wheelFocus.Value;
    var focusScreen=new Point(focus.X*zoom+_pan.X,focus.Y*zoom+_pan.Y);
    var center=new Point(ActualWidth/2,ActualHeight/2);
    // Zooming in drifts the remembered focus point toward the view centre: the fraction moved is
    // 1-zoom/next, so one 1.2× notch moves it about 17% of the way, and repeated notches converge
    // on the centre.
    var target=focusScreen+(center-focusScreen)*(1-zoom/next);
    _pan.X=target.X-focus.X*next;
    _pan.Y=target.Y-focus.Y*next;
   }
   else
   {
    _wheelFocus=null;
    // Zooming out or at a clamp keeps the board point under the cursor fixed: the cursor offset
    // from pan scales by next/zoom.
    _pan.X=p.X-(p.X-_pan.X)*next/zoom;
    _pan.Y=p.Y-(p.Y-_pan.Y)*next/zoom;
   }
   _wheelFocusTick=tick;
   _scale.ScaleX=_scale.ScaleY=next;_fit=false;Changed();e.Handled=true;
  };
  PreviewMouseDown+=(_,e)=>{
   if(HandleMeasurementDown(e))return;
   HandlePanDown(e);
  };
  PreviewMouseMove+=(_,e)=>{if(!HandlePanMove(e))UpdateMeasurementContourPoint(e.GetPosition(this));};PreviewMouseUp+=(_,e)=>HandlePanUp(e);
  MouseLeave+=(_,_)=>{_rightPanStart=null;if(_measurementContourPoint is null)return;_measurementContourPoint=null;Changed();};
  // Clears the pan when capture is taken away without a button release, for example by focus loss.
  LostMouseCapture+=(_,_)=>{if(_panButton is null||IsMouseCaptured)return;_panButton=null;RestorePointer();};
  MouseRightButtonUp+=(_,e)=>{
   var menu=new ContextMenu();var fit=new MenuItem{Header="Board einpassen"};
   fit.Click+=(_,_)=>Fit();menu.Items.Add(fit);menu.PlacementTarget=this;e.Handled=true;
   var measure=new MenuItem{Header="Abstand am Board messen …"};
   measure.Click+=(_,_)=>StartMeasurement();menu.Items.Add(measure);
   var clear=new MenuItem{Header="Messung ausblenden",IsEnabled=_measureStart is not null||_measuring};
   clear.Click+=(_,_)=>ClearMeasurement();menu.Items.Add(clear);
   menu.IsOpen=true;};
  PreviewKeyDown+=(_,e)=>{if(e.Key!=Key.Escape)return;
   if(_panButton is not null||PanModeEnabled){EndPan();PanModeEnabled=false;e.Handled=true;}
   else if(_measuring){ClearMeasurement();e.Handled=true;}
  };
 }

 internal void AttachPanSurface(UIElement surface)
 {
  if(ReferenceEquals(surface,this))return;
  surface.PreviewMouseDown+=(_,args)=>{if(!HandleMeasurementDown(args))HandlePanDown(args);};
  surface.PreviewMouseMove+=(_,args)=>{if(!HandlePanMove(args)&&_measuring){UpdateMeasurementContourPoint(args.GetPosition(this));args.Handled=true;}};
  surface.PreviewMouseUp+=(_,args)=>HandlePanUp(args);
 }
 static bool IsPanControl(DependencyObject? source)
 {
  // Walks the visual tree and falls back to the logical tree for non-visual elements such as text
  // content, so clicks on buttons, text boxes, combo boxes and scrollbars are never taken as pan
  // or measurement input.
  for(var current=source;current!=null;current=current is Visual?VisualTreeHelper.GetParent(current):LogicalTreeHelper.GetParent(current))
   if(current is ButtonBase or TextBoxBase or ComboBox or ScrollBar)return true;
  return false;
 }
 bool HandleMeasurementDown(MouseButtonEventArgs args)
 {
  if(args.Handled||!_measuring||args.ChangedButton!=MouseButton.Left||IsPanControl(args.OriginalSource as DependencyObject))return false;
  var position=args.GetPosition(this);
  if(!new Rect(RenderSize).Contains(position))return false;
  MeasurementClick(position);
  args.Handled=true;
  return true;
 }
 bool HandlePanDown(MouseButtonEventArgs args)
 {
  if(args.Handled||IsPanControl(args.OriginalSource as DependencyObject))return false;
  if(args.ChangedButton==MouseButton.Right)
  {
   // A right press only records a candidate start; the pan begins once the drag passes the system
   // drag distance, so a plain right click still opens the context menu.
   if(Mouse.Captured==null)_rightPanStart=args.GetPosition(this);
   return false;
  }
  if((args.ChangedButton!=MouseButton.Left&&args.ChangedButton!=MouseButton.Middle)||(args.ChangedButton==MouseButton.Left&&!PanModeEnabled))return false;
  // Double middle click fits the board instead of panning.
  if(args.ChangedButton==MouseButton.Middle&&args.ClickCount==2)Fit();
  else if(_panButton==null&&Mouse.Captured==null&&CaptureMouse())
  {
   Focusable=true;Focus();
   BeginPan(args.ChangedButton,args.GetPosition(this));
  }
  args.Handled=true;
  return true;
 }
 bool HandlePanMove(MouseEventArgs args)
 {
  if(args.Handled)return false;
  var position=args.GetPosition(this);
  if(args.RightButton!=MouseButtonState.Pressed)_rightPanStart=null;
  else if(_panButton==null&&_rightPanStart is {} rightStart)
  {
   var rightDelta=position-rightStart;
   if(Math.Abs(rightDelta.X)<SystemParameters.MinimumHorizontalDragDistance&&
      Math.Abs(rightDelta.Y)<SystemParameters.MinimumVerticalDragDistance)
    return false;
   _rightPanStart=null;
   // The pan starts from the press position, not the current one, so the content does not jump by
   // the drag threshold.
   if(Mouse.Captured==null&&CaptureMouse())BeginPan(MouseButton.Right,rightStart);
  }
  if(_panButton is null)return false;
  // If the button that started the pan was released outside the capture, the next move ends the
  // pan.
  if((_panButton switch
  {
   MouseButton.Left=>args.LeftButton,
   MouseButton.Right=>args.RightButton,
   _=>args.MiddleButton
  })!=MouseButtonState.Pressed)
  {
   EndPan();
   return false;
  }
  MovePan(position);
  args.Handled=true;
  return true;
 }
 void HandlePanUp(MouseButtonEventArgs args)
 {
   if(args.ChangedButton==MouseButton.Right)_rightPanStart=null;
   if(args.ChangedButton!=_panButton)return;
   EndPan();
   args.Handled=true;
 }
 void EndPan()
 {
  _panButton=null;_rightPanStart=null;
  if(IsMouseCaptured)ReleaseMouseCapture();
  RestorePointer();
 }
 void RestorePointer()
 {
  Cursor=_panButton is not null||PanModeEnabled?Cursors.Hand:_measuring?Cursors.Cross:null;
  ForceCursor=_panButton is not null||PanModeEnabled||_measuring;
 }
 void BeginPan(MouseButton button,Point start)
 {
  _wheelFocus=null;
  Focusable=true;Focus();_fit=false;_panButton=button;_start=start;_origin=new Point(_pan.X,_pan.Y);
  Cursor=Cursors.Hand;ForceCursor=true;
 }
 void MovePan(Point position){var d=position-_start;_pan.X=_origin.X+d.X;_pan.Y=_origin.Y+d.Y;Changed();}
 public void Fit(){_wheelFocus=null;_reviewFitBounds=null;_fit=true;InvalidateArrange();}
 Rect? _reviewFitBounds;
 internal void FitReviewBounds(Rect bounds)
 {
  if(bounds.IsEmpty||bounds.Width<=0||bounds.Height<=0)return;
  _wheelFocus=null;_reviewFitBounds=bounds;_fit=true;InvalidateArrange();
 }
 /// <summary>
 /// The child is measured unconstrained so it keeps its full board size; the viewport takes what
 /// its parent offers.
 /// </summary>
 protected override Size MeasureOverride(Size constraint){Child?.Measure(new Size(double.PositiveInfinity,double.PositiveInfinity));return new Size(double.IsInfinity(constraint.Width)?Child?.DesiredSize.Width??0:constraint.Width,double.IsInfinity(constraint.Height)?Child?.DesiredSize.Height??0:constraint.Height);}
 protected override Size ArrangeOverride(Size size)
 {
  if(Child==null)return size;var content=Child.DesiredSize;
  Child.Arrange(new Rect(new Point(),content));
  Child.RenderTransformOrigin=new Point();Child.RenderTransform=_transform;
  // A new content size forces a refit so a changed board is never shown at the old pan and zoom.
  if(content!=_sourceSize)_fit=true;
  if(content.Width>0&&content.Height>0&&size.Width>0&&size.Height>0)
  {
   // Fit padding is 10 mm plus 20 pixels on each side; with MillimeterScale 4 that is 60 pixels
   // per side.
   var reviewPadding=10*Math.Max(0,MillimeterScale)+20;
   var review=_reviewFitBounds ?? new Rect(new Point(),content);
   var fit=Math.Min(size.Width/(review.Width+2*reviewPadding),size.Height/(review.Height+2*reviewPadding));
   if(FitZoom!=fit)SetValue(FitZoomPropertyKey,fit);
  }
  if(content.Width>0&&content.Height>0&&_fit)
  {
   _scale.ScaleX=_scale.ScaleY=FitZoom;
   var review=_reviewFitBounds ?? new Rect(new Point(),content);
   _pan.X=(size.Width-review.Width*_scale.ScaleX)/2-review.Left*_scale.ScaleX;
   _pan.Y=(size.Height-review.Height*_scale.ScaleY)/2-review.Top*_scale.ScaleY;
  }
  else if(!_fit){_pan.X+=(size.Width-_viewSize.Width)/2;_pan.Y+=(size.Height-_viewSize.Height)/2;}
  _sourceSize=content;_viewSize=size;
  Changed();
  return size;
 }
 /// <summary>
 /// A transparent fill makes the whole area hit-testable, so wheel and mouse input reach the
 /// viewport where no child is drawn.
 /// </summary>
 protected override void OnRender(DrawingContext drawing){drawing.DrawRectangle(Brushes.Transparent,null,new Rect(RenderSize));base.OnRender(drawing);}
}
