using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// A board-depth label: its text, its bounds, its drag offset, and the data its
/// leader line is drawn from.
/// </summary>
public sealed record BoardDepthLabel(string Text, Rect Bounds)
{
    /// <summary>
    /// Each newly constructed label gets its own transform, but a copy made with `with` shares this
    /// same instance, so moving one moves the other unless a new transform is assigned. Because the
    /// transform compares by reference, two labels with identical text and bounds are equal only
    /// when they hold the same transform instance.
    /// </summary>
    public TranslateTransform DragTranslation { get; init; } = new();

    /// <summary>The item whose label this is; null for a free-standing text label.</summary>
    internal ShadowBoardDesigner.ViewModels.ObjectViewModel? Item { get; init; }

    /// <summary>The outline this label belongs to.</summary>
    internal int PolygonIndex { get; init; }

    /// <summary>Rotation of the label text relative to the board.</summary>
    public double Angle { get; init; }

    /// <summary>The reported dimensions line; empty when the item has nothing to report.</summary>
    public string Dimensions { get; init; } = "";

    /// <summary>True for circular items.</summary>
    public bool IsCircular { get; init; }

    /// <summary>The glyph height the text is measured at.</summary>
    public double FontSize { get; init; }

    /// <summary>The board's resolution: drawing units per millimetre.</summary>
    public double UnitsPerMillimeter { get; init; }

    /// <summary>True when the label shows the item's automatic diameter.</summary>
    public bool IsAutomaticDiameter { get; init; }

    /// <summary>The leader's offset from the item, if one has been recorded.</summary>
    public Vector? LeaderOffset { get; init; }

    /// <summary>True for a free-standing text label.</summary>
    public bool IsPlainText { get; init; }
}
