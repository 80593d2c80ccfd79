using System.Collections.Generic;

namespace ShadowBoardDesigner.Services;

/// <summary>One corner located in the original phone image, not in board millimetres.</summary>
public sealed record ReferenceCorner(double X, double Y);

/// <summary>Four corners and the real reference size needed to correct a phone photo.</summary>
public sealed record PerspectiveCalibration(
    string OriginalPhoto,
    IReadOnlyList<ReferenceCorner> Corners,
    double WidthMm,
    double HeightMm,
    double PixelsPerMm);
