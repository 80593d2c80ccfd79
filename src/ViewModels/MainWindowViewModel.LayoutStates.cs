using Microsoft.Win32;
using ShadowBoardDesigner.Services;
using System.Windows;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    internal sealed record LayoutItem(ObjectViewModel Item, Point PositionMm, double Rotation, Guid? ArrangementGroup = null);

    /// <summary>
    /// Undo and redo stacks kept together so one history holds both directions; a new edit after an
    /// undo is expected to clear the redo side.
    /// </summary>
    private sealed record LayoutHistory(Stack<LayoutState> Undo, Stack<LayoutState> Redo);

    internal sealed record LayoutState(
        BoardViewModel Board,
        LayoutItem[] Items,
        BoardLabelViewModel[] Labels,
        IReadOnlyList<ClosedPolyline> BoardContours,
        StoredBoardGuide? AlignmentGuide,
        IReadOnlyList<StoredBoardLine> DrawingLines,
        BoardCrossEdge CrossEdge,
        IReadOnlyList<StoredBoardDimension> Dimensions,
        ObjectViewModel[] Selection,
        ObjectViewModel? Active,
        Size? BoardSize = null,
        BoardCornerSettings? Corners = null)
    {
        /// <summary>
        /// Optional callbacks let a snapshot carry interface changes beyond the layout data;
        /// CanRestoreInterface gates whether RestoreInterface may run.
        /// </summary>
        internal Action? RestoreInterface { get; init; }
        internal Action? ReverseInterface { get; init; }
        internal Func<bool>? CanRestoreInterface { get; init; }
        internal bool IsBoardSizeEdit { get; init; }
        internal bool PreserveContentOriginOnResize { get; init; }
    }

    /// <summary>
    /// Bundles everything computed before writing files, so conflicts and depth problems can be
    /// reported first.
    /// </summary>
    private sealed record ExportPreparation(ProjectState State, IReadOnlyList<DxfExportFile> Files, ApprovalBoardImage.Snapshot[] Images, ExportConflict[] Conflicts, IReadOnlyList<string> DepthProblems);
}
