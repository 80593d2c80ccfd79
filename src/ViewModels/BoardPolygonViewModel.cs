using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ShadowBoardDesigner.ViewModels;

/// <summary>
/// One closed board polygon ready to draw, with the cut / recess / island state and its
/// per-polygon depth resolved. Pure data + presentation (Fill/DepthText).
///
/// Rendering vocabulary:
///   Exterior: plain board, transparent.
///   Interior (not at the outer depth): a fixed translucent shade.
///   Cut part: a black shade whose strength grows with the depth.
///   Island: a solid black block, distinct from a partial recess.
///   Through cut: a white block that punches through the board.
/// </summary>
public sealed record BoardPolygonViewModel(Geometry Outline, string Tooltip, int DepthMm,
    bool IsInterior = false, bool SameAsOuterDepth = false, bool IsFingerRecess = false,
    bool IsCutPart = false, bool IsIsland = false, bool IsThroughCut = false)
{
    /// <summary>Neutral translucent shade for interiors that are not at the outer depth.
    /// Frozen.</summary>
    internal static readonly Brush InteriorShade = CreateInteriorShade();

    private static Brush CreateInteriorShade()
    {
        // Alpha 52 of 255 gives about 20% black, lighter than the cut-part shade from a depth of
        // 40 mm up.
        var brush = new SolidColorBrush(Color.FromArgb(52, 0, 0, 0));
        // Freezing makes the shared static brush read-only, so it can be used across threads and
        // by every polygon at once.
        brush.Freeze();
        return brush;
    }

    /// <summary>Shade opacity for a cut part <paramref name="depth"/> mm deep:
    /// <c>12 + depth</c> (negative depths count as 0), clamped to <c>[12, 90]</c>.</summary>
    internal static byte CutShadeAlpha(int depth) =>
        (byte)Math.Clamp(12 + Math.Max(0, depth), 12, 90);

    /// <summary>Position of this polygon in the board's polygon list.</summary>
    internal int PolygonIndex { get; init; }

    /// <summary>
    /// Precedence is through cut, then island, then cut part, then interior, so a polygon with
    /// several flags set takes only the first match. A cut part gets a fresh unfrozen brush on
    /// every read; a depth of 30 gives alpha 42.
    /// </summary>
    public Brush Fill => IsThroughCut ? Brushes.White
        : IsIsland ? Brushes.Black
        : IsCutPart ? new SolidColorBrush(Color.FromArgb(CutShadeAlpha(DepthMm), 0, 0, 0))
        : IsInterior && !SameAsOuterDepth ? InteriorShade
        : Brushes.Transparent;

    /// <summary>The numeric depth mark; empty for islands, for polygons at the outer depth
    /// and for a depth of 0.</summary>
    public string DepthText => IsIsland || SameAsOuterDepth || DepthMm == 0 ? "" : $"t={DepthMm}";
}

/// <summary>One row of the property panel's depth list: the depth setting the user assigns to
/// a polygon, identified by its 0-based index and shown as a 1-based label.</summary>
public sealed record BoardDepthEntry(int Index, string DepthLabel)
{
    /// <summary>
    /// Index is 0-based, so index 0 is labelled "Polygon 1".
    /// </summary>
    public string PolygonLabel => $"Polygon {Index + 1}";
}
