using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using System.IO;
using System.IO.Compression;
using System.Net.Mail;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using WPoint = System.Windows.Point;
using WSize = System.Windows.Size;
using Wpf2DPath = System.Windows.Shapes.Path;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    /// <summary>
    /// Captures everything a depth-label drag needs up front, so pointer moves only update the
    /// preview transform and scale; Moved and FontPoints are the only state that changes during the
    /// gesture.
    /// </summary>
    private sealed record MeasureLabelDrag(BoardViewModel Board, BoardDepthLabel Label, DepthLabelBadge Badge, FrameworkElement Presenter, Canvas Canvas, WPoint Start, WPoint ScreenStart, TranslateTransform Preview, bool Editable, bool Resizing, ScaleTransform Scale)
    {
        internal bool Moved { get; set; }
        internal double FontPoints { get; set; }
    }

    private sealed record PersonalAction(string Id, string Label, ButtonBase Source)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Points is the curve as it was when the drag started, and Index picks the point being
    /// reshaped; Preview holds the edited copy.
    /// </summary>
    private sealed record CurveDrag(BoardViewModel Board, ObjectViewModel Item, WPoint Pointer, WPoint[] Points, int Index)
    {
        internal WPoint[] Preview { get; set; }
    }

    /// <summary>
    /// Each item keeps its own starting origin and angle.
    /// </summary>
    private sealed record RotationStart(ObjectViewModel Item, WPoint Origin, double Angle);
    private sealed record RotationDrag(BoardViewModel Board, Canvas Canvas, WPoint Center, RotationPointer Pointer, RotationStart[] Items);

    /// <summary>
    /// MinimumGroups is how many groups must be selected before this arrangement applies.
    /// </summary>
    private sealed record ArrangementCommand(Arrangement Action, string ShortLabel, string Label, int MinimumGroups);
}
