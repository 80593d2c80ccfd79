using System;
using System.Windows;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// One cross-edge setting stored beside the persisted line.
/// ``Chamfer`` selects the chamfer recipe; ``SizeMm`` is the cutter-offset /
/// notch depth it carves into the neighbouring prong; the builder raises it to at least
/// MinimumBuildMm at build time.
/// </summary>
public sealed record BoardCrossEdge(bool Chamfer, double SizeMm)
{
    /// <summary>
    /// Stored default is 2 mm, below the build floor, so BuildMm still yields 2.3 mm for it.
    /// </summary>
    internal static BoardCrossEdge Default { get; } = new(false, 2);

    /// <summary>Build floor for both recipes.</summary>
    internal const double MinimumBuildMm = 2.3;

    /// <summary>
    /// Floor applies only at build time; a stored 1.5 builds as 2.3, a stored 3 stays 3, and SizeMm
    /// itself is kept unchanged.
    /// </summary>
    internal double BuildMm => Math.Max(MinimumBuildMm, SizeMm);

    /// <summary>
    /// Zero, negative, NaN and infinite sizes are rejected, so a stored 0 counts as invalid rather
    /// than being raised to the floor.
    /// </summary>
    internal bool IsValid => double.IsFinite(SizeMm) && SizeMm > 0;
}
