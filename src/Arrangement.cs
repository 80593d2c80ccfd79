namespace ShadowBoardDesigner;

/// <summary>
/// Each member names one arrangement command and is numbered from zero in declaration order.
/// </summary>
public enum Arrangement { Left, Right, Top, Bottom, CenterX, CenterY, Center, DistributeX, DistributeY, BoardEdge, Rotate45, PlaceTopLeft, PlaceTopRight, PlaceBottomLeft, PlaceBottomRight }
