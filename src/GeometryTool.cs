namespace ShadowBoardDesigner;

/// <summary>
/// Members are numbered from zero in declaration order, so inserting one renumbers later ones.
/// </summary>
public enum GeometryTool { Line, Spline, Rectangle, Circle, Triangle, Polygon, Wave, WaveStretch, Subtract, Island, PunchBoard, Split, ObjectLine, Guide }
