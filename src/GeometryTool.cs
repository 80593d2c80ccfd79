namespace ShadowBoardDesigner;

public enum GeometryTool { Line, Spline, Circle, Triangle, Polygon, Wave, WaveStretch, Subtract, Island, PunchBoard, Split, ObjectLine, Guide }
