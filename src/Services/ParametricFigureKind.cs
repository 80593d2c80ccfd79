namespace ShadowBoardDesigner.Services;

/// <summary>
/// The underlying values run from zero in declaration order, so inserting a member shifts every
/// member after it.
/// </summary>
public enum ParametricFigureKind { FingerRecess, Wave, Triangle, Hexagon, Circle, Rectangle, RegularPolygon }
