using System.Windows;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

internal static class CenteredBoardResize
{
    /// <summary>
    /// Objects are stored in scaled units, so their shift is multiplied by the previous scale;
    /// labels, guides, lines and dimensions take the shift unscaled.
    /// </summary>
    internal static void RebaseContents(BoardViewModel board, Vector shift, double previousScale)
    {
        if (shift.LengthSquared == 0)
            return;
        foreach (ObjectViewModel item in board.Objekte)
        {
            item.X += shift.X * previousScale;
            item.Y += shift.Y * previousScale;
        }
        for (int index = 0; index < board.Labels.Count; index++)
        {
            StoredBoardLabel label = board.Labels[index].Label;
            // Labels are replaced with new view models rather than changed in place, so the
            // collection reports each replacement.
            board.Labels[index] = new BoardLabelViewModel(label with { X = label.X + shift.X, Y = label.Y + shift.Y }, previousScale);
        }
        if (board.AlignmentGuide is { } guide)
            board.AlignmentGuide = guide with
            {
                X1 = guide.X1 + shift.X,
                X2 = guide.X2 + shift.X,
                Y1 = guide.Y1 + shift.Y,
                Y2 = guide.Y2 + shift.Y,
            };
        board.DrawingLines = [.. board.DrawingLines.Select(line =>
        {
            // The control points are copied into a new array, so the original line's points are
            // left unchanged.
            return line with { X1 = line.X1 + shift.X, X2 = line.X2 + shift.X, Y1 = line.Y1 + shift.Y, Y2 = line.Y2 + shift.Y,
                SplineControls = line.SplineControls?.Select(point => point with { X = point.X + shift.X, Y = point.Y + shift.Y })
                .ToArray() };
        })];
        board.Dimensions = [.. board.Dimensions.Select(dimension => dimension with
        {
            X1 = dimension.X1 + shift.X,
            X2 = dimension.X2 + shift.X,
            Y1 = dimension.Y1 + shift.Y,
            Y2 = dimension.Y2 + shift.Y,
        })];
    }
}
