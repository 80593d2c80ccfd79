namespace ShadowBoardDesigner;

internal sealed class ContourSnap { }
