using System.Windows;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>
    /// The clipboard is an array, and empty means nothing has been copied.
    /// </summary>
    internal bool HasLayoutClipboard => _layoutClipboard.Length != 0;

    /// <summary>
    /// Stores the layout before an interface-level change, along with the undo and redo actions and
    /// a check for whether it can still be restored. A new edit clears redo.
    /// </summary>
    internal void RecordInterfaceEdit(Action undo, Action redo, Func<bool> canRestore)
    {
        var previous = CaptureLayout();
        if (previous is null) return;
        if (!_layoutHistory.TryGetValue(previous.Board, out var history)) _layoutHistory[previous.Board] = history = new(new(), new());
        history.Undo.Push(previous with { RestoreInterface = undo, ReverseInterface = redo, CanRestoreInterface = canRestore });
        history.Redo.Clear();
    }

    internal bool HasInterfaceHistory(bool redo) => SelectedBoard is { } board
        && _layoutHistory.TryGetValue(board, out var history)
        && (redo ? history.Redo : history.Undo).TryPeek(out var state)
        && state.RestoreInterface is not null;

    /// <summary>
    /// Positions are divided by the preview scale, so the stored coordinates do not depend on the
    /// zoom level.
    /// </summary>
    internal LayoutState? CaptureLayout()
    {
        if (SelectedBoard is not { } board) return null;
        var scale = board.VorschauSkalierung;
        var items = board.Objekte.Select(item => new LayoutItem(item, new(item.X / scale, item.Y / scale), item.Rotation, item.ArrangementGroup)).ToArray();
        var labels = board.Labels.ToArray();
        var contours = board.BoardContours;
        var guide = board.AlignmentGuide;
        var lines = board.DrawingLines;
        var corner = board.CrossEdge;
        var dimensions = board.Dimensions;
        var selected = SelectedBoardObjects.ToArray();
        var activeObject = SelectedBoardObject;
        var corners = board.Corners;
        return new(board, items, labels, contours, guide, lines, corner, dimensions, selected, activeObject, null, corners);
    }

    /// <summary>
    /// Takes one object out of its arrangement binding; the other members stay bound and nothing
    /// moves. The change is one undo step.
    /// </summary>
    internal void DetachObjectFromArrangement(BoardViewModel board, ObjectViewModel item)
    {
        if (!ReferenceEquals(SelectedBoard, board) || !board.Objekte.Contains(item) || item.ArrangementGroup is null) return;
        var previous = CaptureLayout();
        item.ArrangementGroup = null;
        CommitLayoutEdit(previous);
    }

    internal void CommitLayoutEdit(LayoutState? previous)
    {
        var current = CaptureLayout();
        // No undo entry is recorded when the board changed or nothing differs. Contours are
        // compared by reference, so a rebuilt but equal contour list still counts as a change.
        // BoardSize is only compared when the previous state recorded it.
        if (previous is null || current is null || previous.Board != current.Board
            || previous.Items.SequenceEqual(current.Items)
            && previous.Labels.SequenceEqual(current.Labels)
            && ReferenceEquals(previous.BoardContours, current.BoardContours)
            && previous.AlignmentGuide == current.AlignmentGuide
            && previous.DrawingLines.SequenceEqual(current.DrawingLines)
            && previous.CrossEdge == current.CrossEdge
            && previous.Dimensions.SequenceEqual(current.Dimensions)
            && previous.Corners == current.Corners
            && (previous.BoardSize is null || previous.BoardSize == new Size(current.Board.Laenge, current.Board.Breite))) return;
        if (!_layoutHistory.TryGetValue(previous.Board, out var history))
            _layoutHistory.Add(previous.Board, history = new(new(), new()));
        history.Undo.Push(previous);
        history.Redo.Clear();
    }
}
