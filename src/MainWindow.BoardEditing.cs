using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    /// <summary>
    /// Connects the dimension and protection-frame overlays to the board view. A dimension drawn
    /// with two snapped points is added to the shown board, and each drag or deletion of a
    /// dimension becomes one undoable layout edit.
    /// </summary>
    private void InitializeBoardDimensions()
    {
        DimensionOverlay.Viewport = BoardSurface;
        ProtectionOverlay.Viewport = BoardSurface;
        DimensionOverlay.EditStarted += () => _dimensionEdit = (DataContext as MainWindowViewModel)?.CaptureLayout();
        DimensionOverlay.EditCompleted += () =>
        {
            var before = _dimensionEdit;
            _dimensionEdit = null;
            (DataContext as MainWindowViewModel)?.CommitLayoutEdit(before);
        };
        BoardSurface.DimensionMeasured += (start, end) =>
        {
            if (DataContext is not MainWindowViewModel model || BoardSurface.FitKey is not BoardViewModel board
                || !ReferenceEquals(model.SelectedBoard, board)) return;
            var dimension = new StoredBoardDimension(Guid.NewGuid(), start.X, start.Y, end.X, end.Y);
            if (!dimension.IsValid) return;
            var before = model.CaptureLayout();
            // A dimension between two points on one circle's rim is turned into its diameter.
            board.Dimensions = [.. board.Dimensions, BoardDimensionDrawing.AlignCircleDimension(board, dimension)];
            model.CommitLayoutEdit(before);
            model.Status = $"Bemaßung {(end - start).Length:0.##} mm gesetzt · Ziehen verschiebt sie, Entf löscht die gewählte.";
        };
        ProtectionOverlay.DrawingChanged += UpdateProtectionButton;
    }

    /// <summary>
    /// Called by the view model once a loaded project is shown: every board's depth labels, which
    /// the load left unbuilt, are built now, and the window's folders follow the new selection.
    /// </summary>
    internal void PrepareBoardObjectEditing()
    {
        if (DataContext is not MainWindowViewModel model) return;
        foreach (var board in model.Boards)
        {
            board.SetDepthLabelUpdatesEnabled(true);
            board.UpdateDepthLabels();
        }
        InitializeNewBoardDisplay();
        RefreshDepthLabelVisibility();
        RefreshFolderContext(true);
    }

    /// <summary>
    /// Called by the view model after a board was sent, before the next blank board is shown:
    /// running tools, drafts, measurements and the selection of the sent board are ended, so the
    /// next board starts clean with the photo import.
    /// </summary>
    internal void PrepareNextBoardPhotoImport()
    {
        StopGeometryTool(true);
        if (_recessBoard is not null) FinishRecessPlacement(true);
        if (_labelBoard is not null) FinishLabelPlacement(true);
        CloseLabelEntry();
        ClearLayoutDepth();
        ClearBoardSelectionFrame();
        ProtectionOverlay.IsDrawing = false;
        BoardSurface.ClearMeasurement();
        ClearanceOverlay.Clear();
        if (DataContext is MainWindowViewModel model)
        {
            model.SelectedBoardObject = null;
            model.IsBoardSurfaceSelected = false;
        }
    }

    /// <summary>The chip-breaker line being drawn: its start point, once set, in board millimetres.</summary>
    private IReadOnlyList<Point> ObjectLinePoints =>
        _geometryTool is { Tool: GeometryTool.ObjectLine, First: { } first } ? [first] : [];

    /// <summary>
    /// Drops a started chip-breaker line but keeps the tool active for the next one.
    /// </summary>
    private void ResetObjectLine()
    {
        if (ObjectLinePoints.Count == 0) return;
        _geometryTool = _geometryTool with { First = null, Object = null, ScreenStart = null };
        _objectLinePreview = null;
        BoardGeometryPreview.Data = null;
        CanvasHover.Text = "";
    }

    /// <summary>A point on the board surface in preview units of the board canvas.</summary>
    private Point ToLogical(Point surfacePoint) => BoardSurface.TranslatePoint(surfacePoint, BoardSelectionCanvas);

    /// <summary>
    /// The span from the chip-breaker line's start to the pointer in preview units. The end is
    /// snapped the way the tool snaps it, unless the pointer is taken for the object given as
    /// unsnapped.
    /// </summary>
    private Vector ObjectLineSpan(Point logical, ObjectViewModel? unsnapped)
    {
        if (_geometryTool is not { First: { } start } session) return new Vector();
        var scale = session.Board.VorschauSkalierung;
        var pointer = (Point)((Vector)logical / scale);
        var end = unsnapped is not null && ReferenceEquals(unsnapped, session.Object) ? pointer : SnapLinePoint(session, pointer, out _);
        return (end - start) * scale;
    }

    /// <summary>A length in preview units of the shown board, in millimetres.</summary>
    private double ToMm(double previewLength) =>
        (DataContext as MainWindowViewModel)?.SelectedBoard is { VorschauSkalierung: > 0 } board ? previewLength / board.VorschauSkalierung : previewLength;

    /// <summary>Reads the length of a drawn span for the hover display.</summary>
    private static class DateCollector
    {
        internal static double Resolve(Vector span) => span.Length;
    }
}
