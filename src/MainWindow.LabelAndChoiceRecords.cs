using Microsoft.Win32;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents.Serialization;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using WPath = System.Windows.Shapes.Path;
using WPoint = System.Windows.Point;
using System.Runtime.CompilerServices;
using System.Windows.Shapes;
using System.Windows.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ShadowBoardDesigner;

public partial class MainWindow : Window
{
    private sealed partial record GeometrySession;

    /// <summary>
    /// Holds one candidate layout: each part's pose with its rotation and area, plus arrays that
    /// appear to be indexed in the same order as Poses, and Connected as a part-by-part matrix.
    /// </summary>
    private sealed record IntelligentChoice(
        (ObjectViewModel Item, Point Origin, double Rotation, Rect Bounds)[] Poses,
        Geometry[] Bodies,
        double[] Frames,
        double[] Margins,
        bool[,] Connected);

    private sealed record PreparedChoice(IntelligentBoardArrangement.Variant Model, Vector Shift);

    /// <summary>
    /// State of one text-label drag. Start and ScreenStart are captured when the drag begins, and
    /// Offset carries the displacement.
    /// </summary>
    private sealed record LabelDrag(
        BoardViewModel Board,
        BoardLabelViewModel Label,
        FrameworkElement Element,
        Point Start,
        Point ScreenStart,
        TranslateTransform Offset);

    /// <summary>
    /// Pending label input at a board position; Kind, Filled and DepthMm are kept alongside the
    /// editor so the label can be created from it later.
    /// </summary>
    private sealed record LabelEntry(BoardViewModel Board, Point Position, TextBox Editor, BoardLabelKind Kind, bool Filled, int DepthMm);
}
