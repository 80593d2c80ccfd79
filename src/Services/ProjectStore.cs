using System.Windows;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Optional members default to null or zero, so readers must handle missing lists and an empty
/// WorkspaceId.
/// </summary>
public record StoredBoard(
    string Name,
    double Length,
    double Width,
    int Height,
    string Color,
    List<StoredPlacement> Objects,
    int Quantity = 1,
    List<StoredBoardLabel>? Labels = null,
    List<List<StoredVertex>>? BoardContours = null,
    StoredBoardGuide? AlignmentGuide = null,
    BoardCrossEdge? CrossEdge = null,
    List<StoredBoardLine>? Lines = null,
    bool IsEsd = false,
    List<StoredBoardDimension>? Dimensions = null,
    int OrderSequence = 0,
    bool AllowCadSize = false,
    Guid WorkspaceId = default,
    bool DesktopFolderReady = true,
    BoardCornerSettings? Corners = null,
    string? PhotoEditPath = null,
    string? LastImageDirectory = null,
    long CreationTimeMilliseconds = 0,
    bool CreationTimeCompleted = false);

public sealed record BoardCornerSettings(bool Chamfer = false, double SizeMm = 4)
{
    /// <summary>
    /// Rejects NaN and infinity, since comparisons with NaN are always false; a size of 0 is
    /// accepted.
    /// </summary>
    internal bool IsValid => double.IsFinite(SizeMm) && SizeMm >= 0 && SizeMm <= 1000;
}

public sealed record StoredBoardDimension(
    Guid Id,
    double X1,
    double Y1,
    double X2,
    double Y2,
    double Offset = 8,
    int TextSide = 0)
{
    /// <summary>
    /// Start and End feed the length check in IsValid.
    /// </summary>
    internal Point Start => new(X1, Y1);
    internal Point End => new(X2, Y2);
    /// <summary>
    /// Rejects an empty Id, any NaN or infinite coordinate, anything beyond ±10000, a TextSide
    /// outside -1..1, and a zero-length line shorter than 0.001.
    /// </summary>
    internal bool IsValid =>
        Id != Guid.Empty
        && new[] { X1, Y1, X2, Y2, Offset }.All(double.IsFinite)
        && Math.Abs(X1) <= 10000
        && Math.Abs(Y1) <= 10000
        && Math.Abs(X2) <= 10000
        && Math.Abs(Y2) <= 10000
        && Math.Abs(Offset) <= 10000
        && (End - Start).Length > 0.001
        && TextSide is >= -1 and <= 1;
}
