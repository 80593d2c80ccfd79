using System; using System.Collections.Generic; using System.Windows; using System.Windows.Media; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Linq; namespace ShadowBoardDesigner.Services { public static class ToolFolderColors { public static readonly DependencyProperty IsFolderCommandProperty = DependencyProperty.RegisterAttached("IsFolderCommand",typeof(bool),typeof(ToolFolderColors),new PropertyMetadata(false)); static readonly Dictionary<string,Color> FolderColors=new(StringComparer.Ordinal); static readonly HashSet<Color> UsedButtonColors=new(); static readonly Dictionary<Color,int> ButtonCounts=new(); static int _standaloneButtonCount; static readonly DependencyProperty FolderAccentProperty=DependencyProperty.RegisterAttached("FolderAccent",typeof(Color),typeof(ToolFolderColors),new FrameworkPropertyMetadata(Colors.Transparent,FrameworkPropertyMetadataOptions.Inherits)); static readonly DependencyProperty EnabledProperty=DependencyProperty.RegisterAttached("Enabled",typeof(bool),typeof(ToolFolderColors),new FrameworkPropertyMetadata(false,FrameworkPropertyMetadataOptions.Inherits)); static readonly DependencyProperty AssignedProperty=DependencyProperty.RegisterAttached("Assigned",typeof(bool),typeof(ToolFolderColors),new PropertyMetadata(false)); static readonly DependencyProperty AssignedAccentProperty=DependencyProperty.RegisterAttached("AssignedAccent",typeof(Color),typeof(ToolFolderColors),new PropertyMetadata(Colors.Transparent)); public static readonly DependencyProperty IsColoredProperty=DependencyProperty.RegisterAttached("IsColored",typeof(bool),typeof(ToolFolderColors),new FrameworkPropertyMetadata(false,FrameworkPropertyMetadataOptions.Inherits)); public static readonly DependencyProperty ButtonFillProperty=DependencyProperty.RegisterAttached("ButtonFill",typeof(Brush),typeof(ToolFolderColors),new FrameworkPropertyMetadata(null,FrameworkPropertyMetadataOptions.Inherits)); public static readonly DependencyProperty ButtonBorderProperty=DependencyProperty.RegisterAttached("ButtonBorder",typeof(Brush),typeof(ToolFolderColors),new PropertyMetadata(null)); public static readonly DependencyProperty PreserveFillWhenActiveProperty=DependencyProperty.RegisterAttached("PreserveFillWhenActive",typeof(bool),typeof(ToolFolderColors),new PropertyMetadata(false)); public static bool GetIsFolderCommand(DependencyObject target)=>(bool)target.GetValue(IsFolderCommandProperty); public static void SetIsFolderCommand(DependencyObject target,bool value)=>target.SetValue(IsFolderCommandProperty,value); public static bool GetPreserveFillWhenActive(DependencyObject target)=>(bool)target.GetValue(PreserveFillWhenActiveProperty); public static void SetPreserveFillWhenActive(DependencyObject target,bool value)=>target.SetValue(PreserveFillWhenActiveProperty,value); public static bool GetIsColored(DependencyObject target)=>(bool)target.GetValue(IsColoredProperty); public static void SetIsColored(DependencyObject target,bool value)=>target.SetValue(IsColoredProperty,value); public static Brush GetButtonFill(DependencyObject target)=>(Brush)target.GetValue(ButtonFillProperty); public static void SetButtonFill(DependencyObject target,Brush value)=>target.SetValue(ButtonFillProperty,value); public static Brush GetButtonBorder(DependencyObject target)=>(Brush)target.GetValue(ButtonBorderProperty); public static void SetButtonBorder(DependencyObject target,Brush value)=>target.SetValue(ButtonBorderProperty,value); static ToolFolderColors(){EventManager.RegisterClassHandler(typeof(Expander),FrameworkElement.LoadedEvent,new RoutedEventHandler((sender,_)=>Apply((Expander)sender)));EventManager.RegisterClassHandler(typeof(ButtonBase),FrameworkElement.LoadedEvent,new RoutedEventHandler((sender,_)=>ApplyButton((ButtonBase)sender)));} internal static void Initialize() {} internal static void Enable(FrameworkElement sidebar)=>sidebar.SetValue(EnabledProperty,true); internal static void PreserveFolderPalette(Expander folder,FrameworkElement content)=>content.SetValue(FolderAccentProperty,folder.GetValue(FolderAccentProperty));
/// <summary>
/// A folder is coloured only inside an enabled sidebar, and only once. Its colour is keyed by
/// header text, falling back to the element name, so folders with the same name share a tint. A new
/// name gets hue 210° plus 137.5° for each name already stored.
/// </summary>
static void Apply(Expander folder){if(!(bool)folder.GetValue(EnabledProperty)||(bool)folder.GetValue(AssignedProperty))return;string name=(folder.Header is ContentControl header?header.Content?.ToString():folder.Header?.ToString())??folder.Name;if(!FolderColors.TryGetValue(name,out var color)){color=Hue((210+FolderColors.Count*137.507764)%360);FolderColors.Add(name,color);}folder.SetValue(AssignedProperty,true);folder.SetCurrentValue(Control.TemplateProperty,(ControlTemplate)folder.FindResource("ToolFolderTemplate"));folder.SetValue(FolderAccentProperty,color);
SetIsColored(folder,true); SetButtonFill(folder,Tint(color,.82));
Brush closedBackground=Tint(color,.93), closedBorder=Tint(color,.30);
folder.SetCurrentValue(Control.BackgroundProperty,closedBackground); folder.SetCurrentValue(Control.BorderBrushProperty,closedBorder); folder.SetCurrentValue(Control.BorderThicknessProperty,new Thickness(1)); folder.SetCurrentValue(Control.PaddingProperty,new Thickness(4)); folder.SetCurrentValue(Control.ForegroundProperty,System.Windows.Media.Brushes.Black);
var title=folder.Header as ContentControl;
// A header that is not a ContentControl is wrapped in one so that it can carry a background and
// border. The header template moves to the wrapper so it is not applied twice.
if(title==null){title=new ContentControl{Content=folder.Header,ContentTemplate=folder.HeaderTemplate};folder.HeaderTemplate=null;folder.Header=title;}
title.Background=Tint(color,.58); title.Foreground=System.Windows.Media.Brushes.Black; title.Padding=new Thickness(6,5,6,5); title.HorizontalContentAlignment=HorizontalAlignment.Stretch;
// The open or closed look is rebuilt on every change from the saved closed brushes, so collapsing
// a folder restores its original tint.
void UpdateState(){bool open=folder.IsExpanded;title.Background=open?ActiveToolColors.Fill:Tint(color,.58);title.BorderBrush=open?ActiveToolColors.Border:System.Windows.Media.Brushes.Transparent;title.BorderThickness=new Thickness(open?2:0);title.FontWeight=open?FontWeights.Bold:FontWeights.SemiBold;title.ToolTip=open?"Ordner geöffnet":"Ordner geschlossen";folder.SetCurrentValue(Control.BackgroundProperty,open?ActiveToolColors.Fill:closedBackground);folder.SetCurrentValue(Control.BorderBrushProperty,open?ActiveToolColors.Border:closedBorder);folder.SetCurrentValue(Control.BorderThicknessProperty,new Thickness(open?2:1));}
// Expanded and Collapsed bubble up from nested expanders. The source check keeps a child folder
// from switching its parent's look.
folder.Expanded+=(_,args)=>{if(args.OriginalSource==folder)UpdateState();};folder.Collapsed+=(_,args)=>{if(args.OriginalSource==folder)UpdateState();};UpdateState();
// The folder's content tree is walked right away, because Loaded may already have run for the
// buttons inside.
if(folder.Content is DependencyObject content)ColorFolderContent(content,color);}
/// <summary>
/// Buttons flagged PreserveFillWhenActive only get IsColored and keep their own fill. Check boxes,
/// radio buttons and toggle buttons inside a template are never recoloured. A button is skipped
/// again only while its stored accent still matches, so moving it to a folder with another accent
/// gives it a new colour.
/// </summary>
static void ColorFolderContent(DependencyObject element,Color accent){if(element is Expander nested){Apply(nested);return;}if(element is ButtonBase button)ApplyButton(button,accent);foreach(var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())ColorFolderContent(child,accent);} static void ApplyButton(ButtonBase button,Color? folderAccent=null){ if (GetPreserveFillWhenActive(button)) { SetIsColored(button, true); return; } if (button is CheckBox || button is RadioButton || (button is ToggleButton && button.TemplatedParent != null)) return; Color accent=folderAccent ?? (Color)button.GetValue(FolderAccentProperty); if((bool)button.GetValue(AssignedProperty)&&(Color)button.GetValue(AssignedAccentProperty)==accent)return; string name=(((button.Tag as string)??(button.Content as string)??"").Trim().ToLowerInvariant());
bool isUndoRedoCopy=name is "undo"or"redo"or"copy"or"rückgängig"or"wiederherstellen"or"kopieren"or"einfügen"or"paste";
Color? area = name switch{"circle" or "kreis" or "kreis bilden"=>Colors.Crimson,"rectangle" or "rechteck" or "rechteck bilden"=>Colors.RoyalBlue,"triangle" or "dreieck" or "dreieck bilden"=>Colors.Gold,"mehrkant bilden" or "polygon" or "mehreck"=>Colors.ForestGreen,"linie zeichnen" or "line"=>Colors.MediumOrchid,"spline" or "b-spline zeichnen" or "kontur nachzeichnen"=>Colors.SaddleBrown,"wave" or "wellenlinie"=>Colors.DarkBlue,_=>null};
var pair=name switch{"objekterkennung" or "vorlage scannen" or "objekt scannen"=>((Color,Color)?)(Colors.Green,Colors.DarkGreen),"bereich übernehmen"=>(Colors.DarkGreen,Colors.DarkGreen),"pixelreste prüfen"=>(Color.FromRgb(220,195,174),Color.FromRgb(157,121,93)),"bereichskorrektur" or "bereichserkennung" or "bereich dem objekt hinzufügen" or "teilbereich scannen"=>(Colors.White,Colors.Black),"fotobereich scannen" or "bereich erkennen" or "fotobereich erkennung" or "bereich erkennen und übernehmen"=>(Color.FromRgb(216,238,252),Color.FromRgb(89,143,180)),"objekte binden"=>(Color.FromArgb(96,186,120,220),Color.FromRgb(125,72,160)),"bindung lösen"=>(Colors.Red,Colors.Black),"board verschieben"=>(Color.FromRgb(184,184,184),Color.FromRgb(102,102,102)),"foto import"=>(Color.FromRgb(215,234,249),Color.FromRgb(107,143,172)),"+ objekt import" or "+ objekt(e) import" or "dxf + fotoobjekt"=>(Color.FromRgb(216,228,238),Color.FromRgb(114,140,161)),"board laden"=>(Color.FromRgb(216,223,228),Color.FromRgb(121,137,149)),"boardvorlage laden" or "boardkontur laden" or "bildvorlage laden"=>(Color.FromRgb(217,217,217),Color.FromRgb(128,134,138)),"dxf importieren" or "dxf import"=>(Color.FromRgb(219,212,206),Color.FromRgb(136,130,127)),"pdf importieren"=>(Color.FromRgb(219,206,195),Color.FromRgb(143,127,116)),"step importieren" or "step import"=>(Color.FromRgb(219,201,185),Color.FromRgb(150,124,104)),"3d-vorschau"=>(Color.FromRgb(220,195,174),Color.FromRgb(157,121,93)),"objekte aus weiterem foto"=>(Color.FromRgb(255,220,162),Color.FromRgb(169,103,12)),"dein layout" or "mein layout"=>(Color.FromRgb(255,245,190),Color.FromRgb(185,155,50)),"scan rückgängig" or "objektscan rückgängig" or "objekterkennung rückgängig"=>(Color.FromRgb(255,201,201),Color.FromRgb(184,47,55)),"bild einpassen" or "einpassen"=>(Color.FromRgb(167,222,168),Color.FromRgb(42,124,59)),"arbeit speichern" or "bearbeitung speichern"=>(Color.FromRgb(198,239,206),Color.FromRgb(106,168,123)),"zwischenstand laden"=>(Color.FromRgb(228,231,247),Color.FromRgb(166,173,207)),"board-zwischenstand speichern"=>(Color.FromRgb(236,236,236),Color.FromRgb(160,160,160)),"rückgängig" or "undo"=>(Color.FromRgb(255,201,201),Color.FromRgb(184,47,55)),"wiederherstellen" or "redo"=>(Color.FromRgb(194,237,203),Color.FromRgb(34,124,67)),"copy" or "kopieren"=>(Color.FromRgb(190,222,255),Color.FromRgb(31,93,162)),"resetboard"=>(Color.FromRgb(231,204,248),Color.FromRgb(112,52,153)),"grundstellung" or "persönliche oberfläche"=>(Color.FromRgb(242,242,242),Color.FromRgb(128,128,128)),"einfügen" or "paste"=>(Color.FromRgb(255,220,162),Color.FromRgb(169,103,12)),"quickreleasebinding"=>(Colors.Red,Colors.Black),"quickcreatebinding"=>(Color.FromRgb(92,45,130),Color.FromRgb(65,25,98)),"messen beenden" or "messen" or "measure"=>(Color.FromRgb(204,232,255),Colors.Black),"beschriftungen" or "beschriftung"=>(Color.FromRgb(255,228,92),Color.FromRgb(185,141,0)),_=>default((Color,Color)?)};
// Shape names take a fixed fill, and their border is each channel times 0.65. For Crimson
// (220,20,60) that gives (143,13,39). A table pair is used only when the button sits under a
// folder accent (alpha not zero) and its name is in the listed set. Every other button gets a
// generated colour.
Color bg; Color border; if(area is Color areaFill){bg=areaFill;border=Color.FromRgb((byte)(bg.R*.65),(byte)(bg.G*.65),(byte)(bg.B*.65));}else if(pair is (var fill,var fixedBorder)&&accent.A!=0&&name is "vorlage scannen" or "objekterkennung" or "dxf importieren" or "objekt scannen" or "bild einpassen"or "messen beenden"or "objekte binden"or "boardkontur laden"or "bereichskorrektur"or "bereichserkennung"or "pixelreste prüfen"or "bildvorlage laden"or "objektscan rückgängig"or "fotobereich erkennung"or "bearbeitung speichern"or "teilbereich scannen"or "fotobereich scannen"or "quickreleasebinding"or "board laden"or "dein layout" or "mein layout"or "bereich übernehmen"or "quickcreatebinding"or "boardvorlage laden" or "bereich dem objekt hinzufügen"or "undo"or "redo"or "copy"or "rückgängig"or "dxf import"or "wiederherstellen"or "bereich erkennen"or "arbeit speichern"or "kopieren"or "einfügen"or "paste"or "objekte aus weiterem foto"or "bereich erkennen und übernehmen"or "objekterkennung rückgängig"or "einpassen" or "grundstellung"or "bindung lösen" or "messen"or"measure"){bg=fill;border=fixedBorder;}else
{int attempts=0;do{
// This loop repeats until fill and border differ and neither has been handed out before, or until
// it has tried as many candidates as there are used colours. Each pass
// moves a counter forward, so every retry yields a new candidate.
if(accent.A!=0)
{
    // Each accent keeps its own count of buttons. The count feeds the tint amount and a small
    // shift of the red and green channels.
    ButtonCounts.TryGetValue(accent,out int family);
    ButtonCounts[accent]=family+1;
    // The golden-ratio step spreads the white share over 0.38 to 0.74. Family 0 gives 0.38, and
    // family 1 gives about 0.38+0.618*0.36, roughly 0.60.
    double white=.38+((family*0.61803398875)%1)*.36;
    // Red shifts by -6 to +6 once every 40 buttons, and green does the same once every 520.
    // Clamping keeps each channel in 0..255, and blue is left as it is.
    var baseColor=Color.FromRgb((byte)Math.Clamp(accent.R+((family/40)%13)-6,0,255),
                               (byte)Math.Clamp(accent.G+((family/520)%13)-6,0,255),
                               accent.B);
    // The border is taken 0.35 less toward white than the fill, never below 0, so it always sits
    // darker than the fill.
    bg=TintColor(baseColor,white);border=TintColor(baseColor,Math.Max(0,white-.35));
}
else
{
    // Buttons outside a coloured folder draw from one shared counter. Every sixth button moves to
    // a new tone step.
    int standalone=_standaloneButtonCount++,tone=standalone/6;
    // The golden angle, about 137.5°, spreads the fills evenly around the hue wheel, starting at
    // 25°. The border tint then lies between 0.37 and 0.50.
    double white=.72+((tone*0.41421356237)%1)*.13;bg=Hue((25+standalone*137.507764)%360);border=TintColor(bg,Math.Max(0,white-.35));
}
}while(bg==border || (++attempts<=UsedButtonColors.Count && (UsedButtonColors.Contains(bg) || UsedButtonColors.Contains(border))));}
// Fixed-table and shape colours are recorded here too, so later generated colours will not repeat
// them.
UsedButtonColors.Add(bg);
// Undo, redo, copy and paste use their fill as the border. Below, they get a 3px frame in that
// colour.
if(isUndoRedoCopy)border=bg;
if(name=="bemaßen")border=Colors.LightCoral;bool isCadModeSwitch=button.Name=="CadModeSwitch"||name=="objekt bearbeitung"||name=="objektbearbeitung"||name=="dein layout"||name=="mein layout"||name=="cad-modus · f8"||name=="cad aktiv · f8 zurück";
// Brushes are frozen before sharing because frozen WPF brushes cannot change and can be used
// across threads.
if(isCadModeSwitch)border=System.Windows.Media.Colors.Black;UsedButtonColors.Add(border);SolidColorBrush backgroundBrush=new SolidColorBrush(bg),borderBrush=new SolidColorBrush(border);backgroundBrush.Freeze();borderBrush.Freeze();
// The assigned flag and assigned accent stop repeated Loaded events from recolouring the button
// while its accent stays the same.
button.SetValue(AssignedProperty,true);button.SetValue(AssignedAccentProperty,accent);button.SetValue(FolderAccentProperty,accent);SetButtonFill(button,backgroundBrush);SetButtonBorder(button,borderBrush);SetIsColored(button,true);
button.Background=backgroundBrush;
// Rec. 601 luma decides the text colour. Fills below 145 out of 255 get white text, all others get
// black. Border width is 3px for undo, redo, copy and paste, 2px for the mode switch, measure and
// bind-release buttons, and 1px otherwise.
button.Foreground=(0.299*bg.R+0.587*bg.G+0.114*bg.B)<145?System.Windows.Media.Brushes.White:System.Windows.Media.Brushes.Black;button.BorderBrush=borderBrush;button.BorderThickness=new Thickness(isUndoRedoCopy?3:isCadModeSwitch||name=="bemaßen"||name=="messen"||name=="messen beenden"||name=="measure"||name=="bindung lösen"||name=="quickreleasebinding"?2:1);}
/// <summary>
/// The tint blends each channel toward 255 by the white share. With white 0.5, a red channel of 100
/// gives 177.
/// </summary>
static Brush Tint(Color color,double white){var brush=new SolidColorBrush(TintColor(color,white));brush.Freeze();return brush;} static Color TintColor(Color color,double white)=>Color.FromRgb((byte)(color.R*(1-white)+255*white),(byte)(color.G*(1-white)+255*white),(byte)(color.B*(1-white)+255*white));
/// <summary>
/// This is a fully saturated hue mapped into 35..205 per channel, so no generated colour is pure
/// black or pure white. At 0° it gives (205,35,35).
/// </summary>
static Color Hue(double hue){double c=1,x=1-Math.Abs((hue/60)%2-1),r=0,g=0,b=0;switch((int)(hue/60)){case 0:(r,g,b)=(c,x,0);break;case 1:(r,g,b)=(x,c,0);break;case 2:(r,g,b)=(0,c,x);break;case 3:(r,g,b)=(0,x,c);break;case 4:(r,g,b)=(x,0,c);break;default:(r,g,b)=(c,0,x);break;}return Color.FromRgb((byte)(35+170*r),(byte)(35+170*g),(byte)(35+170*b));}
}}
