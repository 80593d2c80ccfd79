using System;
using System.Windows;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// One crossEdge allocation stored beside the persisted line (§11.2x).
/// ``Chamfer`` selects the §12.1 recipe; ``SizeMm`` is the cutter-offset /
/// notch depth it carves into the neighbouring prong; the builder restores the
/// §12.1 minimum at read time per §11.2x · LineCrossEdge rule 9.
/// </summary>
public sealed record BoardCrossEdge(bool Chamfer, double SizeMm)
{
    /// <summary>
    /// Stored default is 2 mm, below the build floor, so BuildMm still yields 2.3 mm for it.
    /// </summary>
    internal static BoardCrossEdge Default { get; } = new(false, 2);

    /// <summary>§12.1 floor for both recipes.</summary>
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
