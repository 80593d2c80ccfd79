using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner;

public sealed class DepthLabelBadge : FrameworkElement
{
    public const double DefaultFontSizeDip = 48;
    const double ReferenceFontSizeDip = 64;
    const double MinimumDiameterMm = 16, MaximumDiameterMm = 25;
    static readonly Typeface LabelTypeface = new(
        new FontFamily("Segoe UI"),
        FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    static readonly FrameworkPropertyMetadataOptions RenderAndMeasure = FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender;

    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(DepthLabelBadge), new FrameworkPropertyMetadata(string.Empty, RenderAndMeasure));
    public bool ShowDepth { get => (bool)GetValue(ShowDepthProperty); set => SetValue(ShowDepthProperty, value); }
    public Vector? LeaderOffset { get => (Vector?)GetValue(LeaderOffsetProperty); set => SetValue(LeaderOffsetProperty, value); }
    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public string Dimensions { get => (string)GetValue(DimensionsProperty); set => SetValue(DimensionsProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
    public double UnitsPerMillimeter { get => (double)GetValue(UnitsPerMillimeterProperty); set => SetValue(UnitsPerMillimeterProperty, value); }
    public bool IsAutomaticDiameter { get => (bool)GetValue(IsAutomaticDiameterProperty); set => SetValue(IsAutomaticDiameterProperty, value); }
    public double ViewportScale { get => (double)GetValue(ViewportScaleProperty); set => SetValue(ViewportScaleProperty, value); }
    public bool ScaleWithBoard { get => (bool)GetValue(ScaleWithBoardProperty); set => SetValue(ScaleWithBoardProperty, value); }
    public bool IsPlainText { get => (bool)GetValue(IsPlainTextProperty); set => SetValue(IsPlainTextProperty, value); }
    public bool IsEditable { get => (bool)GetValue(IsEditableProperty); set => SetValue(IsEditableProperty, value); }

    internal Rect ResizeGrip => new(
        Math.Max(0, ActualWidth-GripSize),
        Math.Max(0, ActualHeight-GripSize),
        GripSize,GripSize);
    double GripSize => Math.Min(Math.Min(ActualWidth,ActualHeight),2.5*UnitsPerMillimeter);

    public static readonly DependencyProperty ShowDepthProperty = DependencyProperty.Register(nameof(ShowDepth), typeof(bool), typeof(DepthLabelBadge), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty DimensionsProperty = DependencyProperty.Register(nameof(Dimensions), typeof(string), typeof(DepthLabelBadge), new FrameworkPropertyMetadata(string.Empty, RenderAndMeasure));
    public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register(nameof(FontSize), typeof(double), typeof(DepthLabelBadge), new FrameworkPropertyMetadata(DefaultFontSizeDip, RenderAndMeasure, null, (_, value) => value is double size && double.IsFinite(size) && size > 0 ? value : DefaultFontSizeDip));
    public static readonly DependencyProperty UnitsPerMillimeterProperty = DependencyProperty.Register(nameof(UnitsPerMillimeter), typeof(double), typeof(DepthLabelBadge), new FrameworkPropertyMetadata(96 / 25.4, RenderAndMeasure));
    public static readonly DependencyProperty IsAutomaticDiameterProperty = DependencyProperty.Register(nameof(IsAutomaticDiameter), typeof(bool), typeof(DepthLabelBadge), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ViewportScaleProperty = DependencyProperty.Register(nameof(ViewportScale), typeof(double), typeof(DepthLabelBadge), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty LeaderOffsetProperty = DependencyProperty.Register(nameof(LeaderOffset), typeof(Vector?), typeof(DepthLabelBadge), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ScaleWithBoardProperty = DependencyProperty.Register(nameof(ScaleWithBoard), typeof(bool), typeof(DepthLabelBadge), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty IsPlainTextProperty = DependencyProperty.Register(nameof(IsPlainText), typeof(bool), typeof(DepthLabelBadge), new FrameworkPropertyMetadata(false, RenderAndMeasure));
    public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register(nameof(IsEditable), typeof(bool), typeof(DepthLabelBadge), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Ink is laid out at the reference size, so callers scale it by fontSize /
    /// ReferenceFontSizeDip; an empty layout measures as zero.
    /// </summary>
    internal static Size MeasureInk(string text, string dimensions) => Ink(text, dimensions).Bounds is { IsEmpty: false } bounds ? bounds.Size : new();
    internal static Size SizeForInk(Size ink, double fontSize, double unitsPerMillimeter, bool circle)
    {
        double renderScale = fontSize / ReferenceFontSizeDip;
        // The badge is a circle wide enough for the ink diagonal plus 3 mm, kept between 16 and 25
        // mm. Example at 96 DPI (about 3.78 units/mm), font 48 and a 100-unit ink diagonal:
        // 100*0.75 + 11.3 = 86.3, within 60.5 to 94.5.
        double diameter = Math.Clamp(new Vector(ink.Width, ink.Height).Length*renderScale + 3*unitsPerMillimeter, MinimumDiameterMm*unitsPerMillimeter, MaximumDiameterMm*unitsPerMillimeter);
        return new(diameter,diameter);
    }
    protected override Size MeasureOverride(Size availableSize)
    {
        Size ink = MeasureInk(Text,Dimensions);
        // Plain text gets no circle, so its size is just the ink scaled to the font size.
        if (!IsPlainText) return SizeForInk(ink,FontSize,UnitsPerMillimeter,false);
        return new(ink.Width*FontSize/ReferenceFontSizeDip,ink.Height*FontSize/ReferenceFontSizeDip);
    }

    protected override void OnRender(DrawingContext context)
    {
        string depth = ShowDepth ? Text : string.Empty;
        // With depth hidden and no dimensions there is nothing to show, so the leader line is
        // skipped too.
        if (string.IsNullOrEmpty(depth) && string.IsNullOrEmpty(Dimensions)) return;
        if (!IsPlainText && LeaderOffset is { } leader)
        {
            Point center = new(ActualWidth/2,ActualHeight/2);
            context.DrawLine(new(Brushes.DarkRed,.30*UnitsPerMillimeter),center,center+leader);
        }
        // A non-finite or non-positive viewport scale falls back to 1, which avoids a division by
        // zero.
        double viewportScale = double.IsFinite(ViewportScale) && ViewportScale>0 ? ViewportScale : 1;
        // Unless it scales with the board, text is shrunk so its on-screen size stays at most the
        // default font size; it is never enlarged. Example: font 48 at viewport 2 gives 0.5.
        double renderScale = ScaleWithBoard ? 1 : Math.Min(1,DefaultFontSizeDip/(FontSize*viewportScale));
        Draw(context,depth,Dimensions,FontSize,UnitsPerMillimeter,false,
            new(ActualWidth,ActualHeight),IsAutomaticDiameter,IsPlainText,renderScale);
        if (IsEditable && !IsPlainText) context.DrawRectangle(Brushes.White, new(Brushes.DarkRed,.30*UnitsPerMillimeter), ResizeGrip);
    }

    internal static void Draw(DrawingContext context,string depth,string dimensions,double fontSize,double unitsPerMillimeter,bool isCircular,Size size,
        bool isAutomaticDiameter=false,bool plainText=false,double textScale=1)
    {
        Geometry ink = Ink(depth,dimensions);
        if (ink.IsEmpty()) return;
        double border = .5*unitsPerMillimeter;
        // The border pen straddles the outline, so half its width is taken from each side to keep
        // the circle inside the element.
        double radius = Math.Max(0,(Math.Min(size.Width,size.Height)-border)/2);
        if(!plainText) context.DrawEllipse(Brushes.DarkRed, new(Brushes.Black,border), new(size.Width/2,size.Height/2), radius, radius);

        Rect bounds = ink.Bounds;
        double renderScale = fontSize/ReferenceFontSizeDip*textScale;
        if(!plainText)
        {
            double inkDiameter = Math.Max(0,Math.Min(size.Width,size.Height)-3*unitsPerMillimeter);
            double inkDiagonal = new Vector(bounds.Width,bounds.Height).Length;
            // The ink is shrunk further so its diagonal fits inside the circle less a 3 mm margin,
            // whatever the requested scale.
            if (inkDiagonal>0) renderScale = Math.Min(renderScale,inkDiameter/inkDiagonal);
        }
        // Scales the ink and moves its bounds centre to the element centre.
        context.PushTransform(new MatrixTransform(
            renderScale,0,0,renderScale,
            size.Width/2-renderScale*(bounds.Left+bounds.Width/2),
            size.Height/2-renderScale*(bounds.Top+bounds.Height/2)));
        FormattedText layout = Layout(depth, dimensions);
        // A trailing " (+…" or " (-…" in the dimensions marks a tolerance deviation; from the
        // opening parenthesis to the end is highlighted in red.
        int failIndex=dimensions.LastIndexOf(" (",StringComparison.Ordinal);
        if(failIndex>=0 && failIndex+2<dimensions.Length && dimensions[failIndex+2] is '+' or '-')
        {
            // Dimensions come first in the combined layout, so their character indices are valid
            // in it unchanged.
            if (!plainText && layout.BuildHighlightGeometry(new(),failIndex+1,dimensions.Length-failIndex-1) is { } highlight)
                context.DrawRectangle(Brushes.MistyRose,null,Rect.Intersect(highlight.Bounds,bounds));
            layout.SetForegroundBrush(Brushes.DarkRed,failIndex+1,dimensions.Length-failIndex-1);
        }
        context.DrawText(layout, new());
        context.Pop();
    }
    static Geometry Ink(string text,string dimensions) => Layout(text,dimensions).BuildGeometry(new());
    /// <summary>
    /// Dimensions go on the first line and depth below; when either is empty, only the other is
    /// shown, with no blank line.
    /// </summary>
    static FormattedText Layout(string text,string dimensions) => new(
        string.IsNullOrEmpty(dimensions) ? text : string.IsNullOrEmpty(text) ? dimensions : dimensions + "\n" + text,
        System.Globalization.CultureInfo.CurrentUICulture,
        FlowDirection.LeftToRight,
        LabelTypeface,
        ReferenceFontSizeDip,
        Brushes.Black, 1)
    { TextAlignment=TextAlignment.Center };
}
