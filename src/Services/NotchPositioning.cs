using System.Windows;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// One stored guide segment, in persisted board millimetres.
/// </summary>
public sealed record StoredBoardGuide(double X1, double Y1, double X2, double Y2);

/// <summary>
/// One author-placed spline control point (§13.4.19) as persisted, board
/// millimetres with Y down. The absence of a point list is the one-segment
/// line; the presence of one is a spline with one or more interior points.
/// </summary>
public sealed record StoredBoardPoint(double X, double Y)
{
    /// <summary>
    /// Converts without scaling, so the point stays in board millimetres with Y down.
    /// </summary>
    internal Point Position => new(X, Y);
}

/// <summary>
/// One editable guide/line as persisted, board millimetres with Y down.
/// </summary>
public sealed record StoredBoardLine(
    double X1,
    double Y1,
    double X2,
    double Y2,
    StoredBoardPoint[]? SplineControls = null)
{
    /// <summary>
    /// Start and End map straight to stored millimetres; no axis flip, since storage already uses Y
    /// down.
    /// </summary>
    internal Point Start => new(X1, Y1);
    /// <summary>
    /// For a spline, End is the final anchor; the interior points come only from SplineControls.
    /// </summary>
    internal Point End => new(X2, Y2);

    // A spline carries at least one interior control point; a stave with none
    // is the single straight segment that simply did not opt into the tool.
    internal bool IsSpline => SplineControls is { Length: > 0 };
}

/// <summary>
/// One editable text area as persisted. Coordinates are the block's nominal
/// top-left corner in board coordinates (Y down), height and rotation in mm /
/// degrees around that same corner. For boards, ``VectorPath`` is the optional
/// machine vector origin (Y down).
/// </summary>
/// <param name="DepthMm">
/// Machining depth in mm. Defaults to 1.
/// </param>
/// <param name="MillingCharacterWidthMm">Optional character width.</param>
/// <param name="VectorBounds">Optional bounds of the vector outline; carried over with it.</param>
public record StoredBoardLabel(
    string Text,
    double X,
    double Y,
    double Height,
    bool Bold = false,
    string? VectorPath = null,
    BoardLabelKind Kind = BoardLabelKind.Laser,
    bool Filled = true,
    int DepthMm = 1,
    double? MillingCharacterWidthMm = null,
    double Rotation = 0,
    Rect? VectorBounds = null);
