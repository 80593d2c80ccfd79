using System.Windows;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Bulge defaults to 0, which gives a straight segment.
/// </summary>
public sealed record ContourVertex(Point Position, double Bulge = 0);
