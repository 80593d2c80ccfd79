namespace ShadowBoardDesigner.Services;

/// <summary>One widening section from StartMm to EndMm by WidthMm.</summary>
public sealed record WaveWidening(double StartMm, double EndMm, double WidthMm);

/// <summary>Mathematical source shape for a reproducible wave graphic.</summary>
public sealed record ParametricFigureDefinition(
    ParametricFigureKind Kind,
    double LengthMm,
    double WidthMm,
    int DepthMm,
    System.Windows.Point[]? Spine = null,
    double? CornerRadiusMm = null,
    int Sides = 6,
    WaveWidening? Widening = null,
    WaveStretch[]? Stretches = null,
    System.Windows.Point[]? TriangleCorners = null,
    bool EllipticalRecess = false);
