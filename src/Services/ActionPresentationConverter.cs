using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

public sealed class ActionPresentationConverter : IValueConverter
{
    /// <summary>
    /// Icon outlines as path markup in a 16-unit design box; a few reach 17 or dip below 0. Keys
    /// are the glyph names returned by Describe, and the lookup is case-sensitive. Each entry is
    /// parsed once when the type is first used, so a malformed string fails the type initialiser
    /// and takes down every use of the converter.
    /// </summary>
    private static readonly Dictionary<string, Geometry> GeometryIcons = new Dictionary<string, string>
    {
        ["circle"] = "M 2,8 A 6,6 0 1 1 14,8 A 6,6 0 1 1 2,8 Z",
        ["user-guide-book"] = "M 1,3 Q 4.5,1 8,3 Q 11.5,1 15,3 L 15,14 Q 11.5,12 8,14 Q 4.5,12 1,14 Z " +
            "M 8,3 L 8,14 M 3,5 L 6,5.5 M 3,8 L 6,8.5 M 10,5.5 L 13,5 M 10,8.5 L 13,8",
        ["project-open"] = "M 1,4 L 1,2 6,2 8,4 15,4 15,7 M 1,4 L 1,14 14,14 17,7 4,7 1,14 M 10,1 L 10,6 M 7.5,3.5 L 10,6 12.5,3.5",
        ["project-save"] = "M 1,1 L 12,1 15,4 15,15 1,15 Z M 4,1 L 4,6 11,6 11,1 M 4,10 L 12,10 12,15 4,15 Z M 8,7 L 8,12 M 6,10 L 8,12 10,10",
        ["board-3d"] = "M 1,5 L 10,1 15,4 6,8 Z M 1,5 L 1,11 6,15 15,10 15,4 M 6,8 L 6,15 M 5,5 L 9,3 12,5 8,7 Z",
        ["opening-close"] = "M 1,2 L 1,14 M 15,2 L 15,14 M 1,5 Q 8,15 15,5 M 1,5 A 1,1 0 1 1 1,5.01 M 15,5 A 1,1 0 1 1 15,5.01",
        ["convex-close"] = "M 1,6 L 1,15 M 15,6 L 15,15 M 1,6 Q 8,-3 15,6 M 1,6 L 15,6",
        ["open-handle-gap"] = "M 1,15 L 4,3 Q 8,0 12,3 L 15,15 M 4,15 L 6,6 Q 8,4 10,6 L 12,15 M 7,11 L 7,15 M 9,11 L 9,15",
        ["recognize-region"] = "M 1,6 L 1,1 6,1 M 10,1 L 15,1 15,6 M 15,10 L 15,15 10,15 M 6,15 L 1,15 1,10 M 5,8 A 3,3 0 1 1 11,8 A 3,3 0 1 1 5,8 M 10,10 L 13,13",
        ["multiple-layout"] = "M 1,1 L 5,1 5,5 1,5 Z M 7,1 L 11,1 11,5 7,5 Z M 13,1 L 17,1 17,5 13,5 Z M 1,7 L 5,7 5,11 1,11 Z M 7,7 L 11,7 11,11 7,11 Z M 13,7 L 17,7 17,11 13,11 Z M 1,13 L 5,13 5,17 1,17 Z M 7,13 L 11,13 11,17 7,17 Z M 13,13 L 17,13 17,17 13,17 Z",
        ["link-arrangement"] = "M 7,2 L 4,2 A 3,3 0 0 0 1,5 L 1,8 A 3,3 0 0 0 4,11 L 7,11 M 9,5 L 12,5 A 3,3 0 0 1 15,8 L 15,11 A 3,3 0 0 1 12,14 L 9,14 M 5,8 L 11,8",
        ["unlink-arrangement"] = "M 6,2 L 4,2 A 3,3 0 0 0 1,5 L 1,8 A 3,3 0 0 0 4,11 L 6,11 M 10,5 L 12,5 A 3,3 0 0 1 15,8 L 15,11 A 3,3 0 0 1 12,14 L 10,14 M 5,6 L 7,8 M 9,8 L 11,10 M 7,2 L 8,4 M 8,12 L 9,14",
        ["transform-folder"] = "M 8,1 L 8,15 M 1,12 L 6,3 6,12 Z M 10,12 L 15,3 15,12 Z M 3,2 A 6,6 0 0 1 14,5 M 11,4 L 14,5 15,2",
        ["mirror-x"] = "M 8,1 L 8,15 M 1,13 L 6,3 6,13 Z M 10,13 L 10,3 15,13 Z",
        ["mirror-y"] = "M 1,8 L 15,8 M 3,1 L 13,6 3,6 Z M 3,10 L 13,10 3,15 Z",
        ["turn-left-45"] = "M 3,7 A 6,6 0 1 1 6,14 M 1,3 L 3,7 7,5 M 6,8 L 10,4",
        ["turn-right-45"] = "M 13,7 A 6,6 0 1 0 10,14 M 9,5 L 13,7 15,3 M 6,4 L 10,8",
        ["turn-left-step"] = "M 3,7 A 6,6 0 1 1 6,14 M 1,3 L 3,7 7,5",
        ["turn-right-step"] = "M 13,7 A 6,6 0 1 0 10,14 M 9,5 L 13,7 15,3",
        ["rectangle"] = "M 2,3 L 14,3 14,13 2,13 Z",
        ["triangle"] = "M 8,2 L 15,14 1,14 Z",
        ["polygon"] = "M 5,2 L 11,2 15,8 11,14 5,14 1,8 Z",
        ["recess"] = "M 5,4 L 11,4 A 4,4 0 0 1 11,12 L 5,12 A 4,4 0 0 1 5,4 Z",
        ["cutter"] = "M 1,14 L 4,8 10,2 14,6 8,12 Z M 4,8 L 8,12 M 6,6 L 10,10 M 10,2 L 13,1 15,3 14,6 M 2,12 L 4,13",
        ["cad-draft"] = "M 1,14 L 7,2 13,14 Z M 5,11 L 7,7 9,11 Z M 10,3 L 15,8 M 12,1 L 15,4",
        ["toolbar"] = "M 1,3 L 15,3 15,13 1,13 Z M 4,6 L 6,6 6,10 4,10 Z M 9,6 L 11,6 11,10 9,10 Z",
        ["undo-action"] = "M 1,6 L 7,1 7,4 C 14,3 17,10 12,15 L 10,13 C 13,10 12,7 7,7 L 7,10 Z",
        ["redo-action"] = "M 15,6 L 9,1 9,4 C 2,3 -1,10 4,15 L 6,13 C 3,10 4,7 9,7 L 9,10 Z",
        ["copy-action"] = "M 1,1 L 10,1 10,11 1,11 Z M 5,5 L 15,5 15,15 5,15 Z",
        ["reset-board"] = "M 2,6 A 6,6 0 1 1 3,12 M 2,2 L 2,6 6,6 M 6,8 L 11,8 11,12 6,12 Z",
        ["settings"] = "M 2,4 L 5,4 M 9,4 L 14,4 M 5,2 L 9,2 9,6 5,6 Z M 2,11 L 8,11 M 12,11 L 14,11 M 8,9 L 12,9 12,13 8,13 Z",
        ["customer-project"] = "M 1,3 L 15,3 15,14 1,14 Z M 3,7 A 1.5,1.5 0 1 1 6,7 A 1.5,1.5 0 1 1 3,7 Z " +
            "M 2.5,12 C 2.5,9 6.5,9 6.5,12 M 9,6 L 13,6 M 9,9 L 13,9 M 9,12 L 12,12",
        ["load-checkpoint"] = "M 1,5 L 1,3 6,3 8,5 15,5 15,14 1,14 Z M 8,6 L 8,11 M 5.5,8.5 L 8,11 10.5,8.5",
        ["paste-action"] = "M 2,3 L 14,3 14,15 2,15 Z M 5,1 L 11,1 11,5 5,5 Z M 6,8 L 10,8 10,12 6,12 Z",
        ["view-options"] = "M 1,8 Q 8,-2 15,8 Q 8,18 1,8 Z M 5,8 A 3,3 0 1 1 11,8 A 3,3 0 1 1 5,8 Z",
        ["dimension"] = "M 2,2 L 2,14 M 14,2 L 14,14 M 2,9 L 14,9 M 5,7 L 2,9 5,11 M 11,7 L 14,9 11,11",
        ["depth-label"] = "M 1,4 L 1,13 15,13 15,4 M 4,4 L 4,9 12,9 12,4 M 8,1 L 8,7 M 6,5 L 8,7 10,5",
        ["protect-frame"] = "M 2,5 L 2,2 5,2 M 11,2 L 14,2 14,5 M 14,11 L 14,14 11,14 M 5,14 L 2,14 2,11 " +
            "M 8,4 L 11,6 11,9 8,12 5,9 5,6 Z",
        ["conflict-frame"] = "M 1,5 L 1,1 5,1 M 11,1 L 15,1 15,5 M 15,11 L 15,15 11,15 M 5,15 L 1,15 1,11 " +
            "M 4,4 L 12,4 12,12 4,12 Z M 8,6 L 8,9 M 8,10.5 L 8,11",
        ["punch"] = "M 3,8 L 3,14 13,14 13,8 M 8,2 L 8,11 M 5,8 L 8,11 11,8",
        ["island"] = "M 1,2 L 15,2 15,14 1,14 Z M 8,4 L 12,8 8,12 4,8 Z M 6,8 L 10,8",
        ["cut-island"] = "M 1,2 L 15,2 15,14 1,14 Z M 9,5 L 12,8 9,11 6,8 Z M 1,11 L 5,7 M 1,5 L 5,9",
        ["lines"] = "M 1,4 L 15,4 M 1,9 C 5,2 10,15 15,9 M 1,14 L 6,11 10,14 15,11",
        ["draw-line"] = "M 2,14 L 14,2",
        ["chipbreaker-line"] = "M 1,2 L 15,2 15,14 1,14 Z M 4,8 L 6,8 7,5 9,11 10,8 12,8",
        ["draw-spline"] = "M 2,12 C 3,1 12,1 14,12 M 1,11 L 3,11 3,13 1,13 Z M 6,2 L 8,2 8,4 6,4 Z M 13,11 L 15,11 15,13 13,13 Z",
        ["curve"] = "M 1,12 C 5,1 10,1 15,11 M 1,12 L 2,12 M 14,11 L 15,11",
        ["trace-contour"] = "M 1,13 C 2,6 6,16 7,10 C 8,5 2,7 4,3 C 6,-1 11,3 10,6 C 9,10 15,5 15,10 C 15,14 10,12 12,16",
        ["replace-line"] = "M 1,3 L 4,1 7,4 10,1 13,3 M 8,5 L 8,9 M 6,7 L 8,9 10,7 M 1,14 C 4,9 11,9 15,14",
        ["close-gap"] = "M 1,12 L 5,8 M 11,8 L 15,4 M 5,8 L 11,8 M 5,6 L 5,10 M 11,6 L 11,10",
        ["cleanup-notches"] = "M 1,4 L 5,4 6,10 9,10 10,4 15,4 M 5,4 L 10,4 M 3,14 L 13,14 M 11,12 L 13,14 11,16",
        ["fill-valley"] = "M 1,8 A 7,7 0 1 1 15,8 A 7,7 0 1 1 1,8 Z M 3,6 L 6,11 10,11 13,6 M 3,6 L 13,6",
        ["cross-section-depth"] = "M 1,3 L 15,3 M 2,1 L 2,5 M 14,1 L 14,5 M 5,2 L 2,3 5,4 M 11,2 L 14,3 11,4 M 8,6 L 8,13 M 5,10 L 8,13 11,10 M 3,15 L 13,15",
        ["photo-add"] = "M 1,2 L 12,2 12,12 1,12 Z M 2,10 L 5,6 8,9 10,7 12,9 M 7,5 A 1,1 0 1 1 9,5 A 1,1 0 1 1 7,5 Z M 10,13 L 16,13 M 13,10 L 13,16",
        ["photo-view"] = "M 1,2 L 15,2 15,14 1,14 Z M 2,12 L 6,7 10,11 12,8 15,11 M 9,5 A 1,1 0 1 1 11,5 A 1,1 0 1 1 9,5 Z",
        ["photo-board-add"] = "M 1,1 L 11,1 11,11 1,11 Z M 2,9 L 5,5 9,9 M 10,14 L 16,14 M 13,11 L 13,17 M 3,13 L 3,16 8,16",
        ["board-template"] = "M 2,5 L 5,2 12,2 15,5 15,12 11,15 4,15 2,12 Z M 5,6 L 11,6 M 8,4 L 8,10 M 5,8 L 8,11 11,8",
        ["board-size"] = "M 4,4 L 12,4 12,12 4,12 Z M 1,1 L 6,1 M 1,1 L 1,6 M 1,1 L 5,5 M 15,15 L 10,15 M 15,15 L 15,10 M 15,15 L 11,11",
        ["contour-offset"] = "M 2,2 L 11,2 11,11 2,11 Z M 5,5 L 8,5 8,8 5,8 Z M 11,13 L 15,13 M 13,11 L 13,15 M 1,14 L 5,14",
        ["brush"] = "M 2,14 C 3,11 3,10 6,10 L 8,12 C 7,15 4,15 2,14 Z M 6,10 L 12,3 14,5 8,12",
        ["repair-stroke"] = "M 2,12 C 5,12 5,4 9,4 L 12,4 M 1,10 L 3,10 3,14 1,14 Z M 9,10 L 15,10 M 12,7 L 12,13",
        ["wave-stretch"] = "M 1,8 C 3,4 5,4 8,8 C 11,12 13,12 15,8 M 1,2 L 15,2 M 1,4 L 1,1 M 15,4 L 15,1",
        ["cad-step"] = "M 8,1 L 15,5 15,11 8,15 1,11 1,5 Z M 1,5 L 8,9 15,5 M 8,9 L 8,15",
        ["cad-dxf"] = "M 2,14 L 2,7 6,7 6,2 13,2 13,14 Z M 4,11 L 10,11",
        ["wave"] = "M 1,8 C 3,2 6,2 8,8 C 10,14 13,14 15,8",
        ["corner"] = "M 2,13 L 2,7 A 5,5 0 0 1 7,2 L 14,2 M 6,13 L 6,8 8,6 14,6",
        ["inner-corner"] = "M 2,1 L 2,8 A 6,6 0 0 0 8,14 L 15,14 M 5,3 L 11,3 11,9 M 11,3 L 6,8",
        ["node-insert"] = "M 1,12 L 6,12 M 10,12 L 15,12 M 6,10 L 10,10 10,14 6,14 Z M 5,5 L 11,5 M 8,2 L 8,8",
        ["node-delete"] = "M 1,12 L 6,12 M 10,12 L 15,12 M 6,10 L 10,10 10,14 6,14 Z M 5,5 L 11,5",
        ["nodes"] = "M 2,13 L 5,5 10,10 14,2 M 4,4 L 6,4 6,6 4,6 Z M 9,9 L 11,9 11,11 9,11 Z",
        ["eraser"] = "M 2,9 L 9,2 15,8 9,14 7,14 Z M 5,6 L 11,12 M 8,14 L 15,14",
        ["recycle-bin"] = "M 2,5 L 14,5 M 4,5 L 5,15 12,15 13,5 M 6,5 L 6,2 10,2 10,5 M 6,10 A 3,3 0 1 1 9,13 M 6,7 L 6,10 9,10",
        ["copy-grid"] = "M 3,4 A 1,1 0 1 1 5,4 A 1,1 0 1 1 3,4 Z M 7,4 A 1,1 0 1 1 9,4 A 1,1 0 1 1 7,4 Z M 11,4 A 1,1 0 1 1 13,4 A 1,1 0 1 1 11,4 Z M 3,12 A 1,1 0 1 1 5,12 A 1,1 0 1 1 3,12 Z M 7,12 A 1,1 0 1 1 9,12 A 1,1 0 1 1 7,12 Z M 11,12 A 1,1 0 1 1 13,12 A 1,1 0 1 1 11,12 Z",
        ["arrange-existing"] = "M 1,2 L 5,2 5,6 1,6 Z M 11,2 L 15,2 15,6 11,6 Z M 1,10 L 5,10 5,14 1,14 Z M 11,10 L 15,10 15,14 11,14 Z M 6,4 L 10,4 M 8,2 L 10,4 8,6 M 6,12 L 10,12 M 8,10 L 10,12 8,14",
        ["top-layer"] = "M 1,5 L 8,1 15,5 8,9 Z M 1,9 L 8,13 15,9 M 1,12 L 8,16 15,12",
        ["grid"] = "M 2,2 L 14,2 14,14 2,14 Z M 6,2 L 6,14 M 10,2 L 10,14 M 2,6 L 14,6 M 2,10 L 14,10",
        ["pack-rectangles"] = "M 1,1 L 15,1 15,15 1,15 Z M 3,3 L 8,3 8,9 3,9 Z M 10,3 L 13,3 13,6 10,6 Z M 10,8 L 13,8 13,13 10,13 Z M 3,11 L 8,11 8,13 3,13 Z",
        ["text"] = "M 2,4 L 14,4 M 8,4 L 8,13 M 5,13 L 11,13",
        ["shapes"] = "M 1,2 L 7,2 7,8 1,8 Z M 11,6 L 15,14 7,14 Z",
        ["corner-top-left"] = "M 2,14 L 2,2 14,2 M 12,12 L 5,5 M 5,10 L 5,5 10,5",
        ["corner-top-right"] = "M 14,14 L 14,2 2,2 M 4,12 L 11,5 M 11,10 L 11,5 6,5",
        ["corner-bottom-left"] = "M 2,2 L 2,14 14,14 M 12,4 L 5,11 M 5,6 L 5,11 10,11",
        ["corner-bottom-right"] = "M 14,2 L 14,14 2,14 M 4,4 L 11,11 M 11,6 L 11,11 6,11",
        ["align-left"] = "M 2,1 L 2,15 M 4,4 L 13,4 M 4,8 L 10,8 M 4,12 L 15,12",
        ["align-right"] = "M 14,1 L 14,15 M 3,4 L 12,4 M 6,8 L 12,8 M 1,12 L 12,12",
        ["align-top"] = "M 1,2 L 15,2 M 4,4 L 4,13 M 8,4 L 8,10 M 12,4 L 12,15",
        ["align-bottom"] = "M 1,14 L 15,14 M 4,3 L 4,12 M 8,6 L 8,12 M 12,1 L 12,12",
        ["center-x"] = "M 8,1 L 8,15 M 3,4 L 13,4 M 5,8 L 11,8 M 2,12 L 14,12",
        ["center-y"] = "M 1,8 L 15,8 M 4,3 L 4,13 M 8,5 L 8,11 M 12,2 L 12,14",
        ["center-xy"] = "M 8,1 L 8,5 M 8,11 L 8,15 M 1,8 L 5,8 M 11,8 L 15,8 M 5,5 L 11,5 11,11 5,11 Z",
        ["reference-board"] = "M 1,1 L 15,1 15,15 1,15 Z M 5,5 L 11,5 11,11 5,11 Z M 8,2 L 8,4 M 2,8 L 4,8",
        ["reference-object"] = "M 1,2 L 7,2 7,8 1,8 Z M 9,8 L 15,8 15,14 9,14 Z M 9,3 L 14,3 14,6 M 8,12 L 3,12 3,10",
        ["distribute-x"] = "M 2,3 L 2,13 M 8,3 L 8,13 M 14,3 L 14,13 M 4,8 L 6,8 M 10,8 L 12,8",
        ["distribute-y"] = "M 3,2 L 13,2 M 3,8 L 13,8 M 3,14 L 13,14 M 8,4 L 8,6 M 8,10 L 8,12",
        ["incremental"] = "M 8,2 L 8,14 M 2,8 L 14,8 M 6,4 L 8,2 10,4 M 6,12 L 8,14 10,12 M 4,6 L 2,8 4,10 M 12,6 L 14,8 12,10"
    }
    .ToDictionary(pair => pair.Key, pair =>
    {
        // Scaling in CreateIcon relies on the parsed Bounds, which cover only the outline and not
        // the stroke width.
        var geometry = Geometry.Parse(pair.Value);
        // A frozen geometry can be shared as Data by many Path elements and read from any thread.
        // Without freezing, the single shared instance would be tied to the thread that first
        // touched the type.
        geometry.Freeze();
        return geometry;
    });

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or a non-string value becomes an empty caption, which then falls through to the
        // default icon and an empty tooltip.
        var raw = (value as string ?? "").Trim();
        // Only leading decorative symbols are stripped, so captions written with a prefix symbol
        // match the same rules as plain ones. Symbols inside or at the end of the caption stay.
        var text = raw.Trim().TrimStart('＋', '♧', '↓', '▧', '←', '↔', '╱', '∿').Trim();
        // Icon and tooltip are always resolved together, even when only the plain text is
        // requested.
        var (glyph, tooltip) = Describe(text);
        // The converter parameter picks the output. Any unknown or missing parameter returns the
        // cleaned caption, so a binding without a parameter shows the caption minus its prefix
        // symbol.
        return (parameter as string) switch
        {
            "IconVisual" or "MenuIcon" => CreateIcon(glyph),
            "ToolTip" => tooltip ?? text.TrimEnd(' ', '…'),
            _ => text
        };
    }

    /// <summary>
    /// Builds a 20×20 icon. Hand-drawn special cases are checked before the dictionary lookup, so
    /// they win even when the same key also exists there, as "repair-stroke" does. Keys found in
    /// neither place are shown as a character in the Segoe MDL2 Assets font.
    /// </summary>
    private static FrameworkElement CreateIcon(string glyph)
    {
        // Fixed colours are used here, so this icon does not follow the button background.
        if (glyph == "repair-stroke")
        {
            var icon = new Grid { Width = 20, Height = 20 };
            icon.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 4,11 L 12,3 Q 13,2 14,3 L 17,6 Q 18,7 17,8 L 9,16 Z M 11,4 L 16,9"),
                Fill = Brushes.LightSlateGray,
                Stroke = Brushes.Black,
                StrokeThickness = 1.3,
                StrokeLineJoin = PenLineJoin.Round
            });
            icon.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 3,12 L 8,17 L 5,19 L 1,15 Z"),
                Fill = Brushes.Black,
                Stroke = Brushes.Black,
                StrokeThickness = 1.0,
                StrokeLineJoin = PenLineJoin.Round
            });
            return icon;
        }
        // Drawn from an 18-unit white circle plus a filled left half-disc of radius 9 centred at
        // (10,10). Colours are fixed.
        if (glyph == "black-white-scan")
        {
            var icon = new Grid { Width = 20, Height = 20 };
            icon.Children.Add(new System.Windows.Shapes.Ellipse { Width = 18, Height = 18, Fill = Brushes.White, Stroke = Brushes.Black, StrokeThickness = 1.5 });
            icon.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M 10,1 A 9,9 0 0 0 10,19 Z"), Fill = Brushes.Black, Stroke = Brushes.Black, StrokeThickness = 0.5 });
            return icon;
        }
        if (glyph == "blue-beacon")
        {
            // Canvas places children at their absolute coordinates with no centring, so the path
            // numbers are positions within the 20×20 box.
            var icon = new Canvas { Width = 20, Height = 20 };
            icon.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 4,15 L 4,10 A 6,6 0 0 1 16,10 L 16,15 Z"),
                Fill = Brushes.DodgerBlue,
                Stroke = Brushes.DarkBlue,
                StrokeThickness = 1.2
            });
            icon.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 2,17 L 18,17 M 10,0 L 10,3 M 1,4 L 4,6 M 16,6 L 19,4"),
                Stroke = Brushes.RoyalBlue,
                StrokeThickness = 1.8
            });
            return icon;
        }
        // Ring and number take their colour from the background-contrast binding, so this badge
        // stays legible on dark and light buttons. The visible badge variant below uses fixed
        // colours instead.
        if (glyph == "measure-badge-hide")
        {
            var icon = new Grid { Width = 20, Height = 20 };
            var ring = new System.Windows.Shapes.Ellipse
            {
                Width = 18,
                Height = 18,
                Fill = Brushes.Transparent,
                StrokeThickness = 1.4
            };
            // Each element gets its own binding instance from IconContrast.
            ring.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, IconContrast());
            var number = new TextBlock
            {
                Text = "19",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            number.SetBinding(TextBlock.ForegroundProperty, IconContrast());
            icon.Children.Add(ring);
            icon.Children.Add(number);
            return icon;
        }
        if (glyph == "measure-badge")
        {
            // Canvas needs explicit offsets: the 18-unit ring at (1,1) is centred in the 20-unit
            // box, and the 18-wide text block at the same left offset centres the digit over it.
            var icon = new Canvas { Width = 20, Height = 20 };
            var ring = new System.Windows.Shapes.Ellipse
            {
                Width = 18,
                Height = 18,
                Fill = Brushes.DarkRed,
                Stroke = Brushes.Black,
                StrokeThickness = 1.4
            };
            Canvas.SetLeft(ring, 1);
            Canvas.SetTop(ring, 1);
            icon.Children.Add(ring);
            var number = new TextBlock
            {
                Text = "9", FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = Brushes.Black, Width = 18, TextAlignment = TextAlignment.Center
            };
            Canvas.SetLeft(number, 1);
            Canvas.SetTop(number, 0);
            icon.Children.Add(number);
            return icon;
        }
        if (glyph == "object-colors")
        {
            // Three overlapping 11-unit discs. Later additions draw on top, so the gold disc
            // covers parts of the other two.
            var circles = new Canvas { Width = 20, Height = 20 };
            void AddCircle(double left, double top, Brush fill)
            {
                var circle = new System.Windows.Shapes.Ellipse
                {
                    Width = 11, Height = 11,
                    Fill = fill,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1
                };
                Canvas.SetLeft(circle, left);
                Canvas.SetTop(circle, top);
                circles.Children.Add(circle);
            }
            AddCircle(2, 1, Brushes.Crimson);
            AddCircle(8, 5, Brushes.RoyalBlue);
            AddCircle(1, 9, Brushes.Gold);
            return circles;
        }
        // IsHitTestVisible = false keeps mouse clicks on the hosting button instead of on the
        // drawn shapes. The same setting appears on the other decorative overlays.
        if (glyph == "contour-correction")
        {
            var icon = new Canvas { Width = 20, Height = 20 };
            icon.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 2,15 L 6,5 12,11 17,2"),
                Stroke = Brushes.Green,
                StrokeThickness = 2,
                IsHitTestVisible = false
            });
            icon.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 4.5,3.5 L 7.5,3.5 7.5,6.5 4.5,6.5 Z M 10.5,9.5 L 13.5,9.5 13.5,12.5 10.5,12.5 Z"),
                Fill = Brushes.White,
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                IsHitTestVisible = false
            });
            return icon;
        }
        // This key is a font character code, yet it is drawn from shapes here, so the font glyph
        // with this code is never used for it.
        if (glyph == "\uE8C6")
        {
            var icon = new Canvas { Width = 20, Height = 20 };
            icon.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 6,13 L 16,2 M 14,13 L 4,2"),
                Stroke = Brushes.Black,
                StrokeThickness = 1.8,
                IsHitTestVisible = false
            });
            // Two identical ellipses at left offsets 1 and 11, both 12 units from the top.
            foreach (var left in new[] { 1.0, 11.0 })
            {
                var bar = new System.Windows.Shapes.Ellipse
                {
                    Width = 8,
                    Height = 7,
                    Fill = Brushes.Transparent,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1.4,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(bar, left);
                Canvas.SetTop(bar, 12);
                icon.Children.Add(bar);
            }
            return icon;
        }
        if (!GeometryIcons.TryGetValue(glyph, out var geometry))
        {
            var box = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            box.SetBinding(TextBlock.ForegroundProperty, IconContrast());
            return box;
        }

        // The outline is scaled to fit an 18-unit square while keeping its aspect ratio. Example:
        // bounds 16×12 give scale 16, so the path is 18 by 13.5.
        var bounds = geometry.Bounds;
        var scale = Math.Max(bounds.Width, bounds.Height);
        var path = new System.Windows.Shapes.Path
        {
            Data = geometry,
            Width = scale > 0 ? Math.Max(2, 18 * bounds.Width / scale) : 18,
            Height = scale > 0 ? Math.Max(2, 18 * bounds.Height / scale) : 18,
            Stretch = Stretch.Fill,
            StrokeThickness = glyph is "undo-action" or "redo-action" or "copy-action" or "paste-action" ? 2 : 1.9,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The 20-unit grid centres the path at most 18 units wide, leaving at least one unit of
        // margin on each side.
        var container = new Grid
        {
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { path }
        };
        if (glyph == "view-options")
        {
            // Centred green pupil drawn over the eye outline.
            container.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 6, Height = 6, Fill = Brushes.Green,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            });
        }
        if (glyph == "shapes")
        {
            // The dictionary outline is collapsed rather than removed, so the coloured copies
            // below draw alone. The early return skips the contrast binding at the end of the
            // method.
            path.Visibility = Visibility.Collapsed;
            foreach (var piece in new[]
            {
                ("M 1,2 L 7,2 7,8 1,8 Z", Brushes.Red),
                ("M 11,6 L 15,14 7,14 Z", Brushes.Yellow)
            })
            {
                // Each piece fills the whole grid minus a 2-unit margin. There is no Stretch
                // setting, so the pieces draw at their raw coordinates from the grid's top-left
                // corner.
                container.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(piece.Item1),
                    Fill = piece.Item2,
                    Stroke = Brushes.Black,
                    StrokeThickness = 1.2,
                    Margin = new Thickness(2),
                    IsHitTestVisible = false
                });
            }
            return container;
        }
        if (glyph == "turn-left-45" || glyph == "turn-right-45")
        {
            // Squeezes the arrow into the top 12 units so the "45°" label fits underneath.
            // Stretch.Fill then flattens the arrow, because the width keeps its fitted value.
            path.Height = 12;
            path.VerticalAlignment = VerticalAlignment.Top;
            var label = new TextBlock
            {
                Text = "45°",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            label.SetBinding(TextBlock.ForegroundProperty, IconContrast());
            container.Children.Add(label);
        }
        // Filled icons get a fixed black outline and a fixed fill instead of the contrast binding.
        // Their colours therefore do not adapt to the button background.
        if (glyph == "undo-action" || glyph == "redo-action" || glyph == "copy-action"
            || glyph == "paste-action" || glyph == "project-open" || glyph == "project-save")
        {
            // The fallback arm covers "paste-action", the only listed glyph without an explicit
            // case.
            path.Fill = glyph switch
            {
                "undo-action" => Brushes.Salmon,
                "redo-action" => Brushes.LightGreen,
                "copy-action" or "project-open" => Brushes.LightSkyBlue,
                "project-save" => Brushes.LightGreen,
                _ => Brushes.SandyBrown
            };
            path.Stroke = Brushes.Black;
            path.StrokeThickness = 1.1;
            return container;
        }
        // The remaining outline icons take their stroke from the background-contrast binding. This
        // is only reached by icons that did not return earlier.
        path.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, IconContrast());
        return container;
    }

    /// <summary>
    /// Chooses black or white for an icon from the nearest Control ancestor. The ToolFolderColors
    /// button fill is listed first and Background second. The converter takes the first
    /// SolidColorBrush among them, so a solid folder fill wins over the control's Background.
    /// </summary>
    private static MultiBinding IconContrast()
    {
        // FallbackValue gives black while no ancestor Control is found, for example before the
        // icon is placed in the visual tree.
        var binding = new MultiBinding
        {
            Converter = IconContrastConverter.Instance,
            FallbackValue = Brushes.Black
        };
        binding.Bindings.Add(new Binding
        {
            Path = new PropertyPath(ToolFolderColors.ButtonFillProperty),
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(System.Windows.Controls.Control), 1)
        });
        binding.Bindings.Add(new Binding(nameof(System.Windows.Controls.Control.Background))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(System.Windows.Controls.Control), 1)
        });
        return binding;
    }

    /// <summary>
    /// Picks black or white text for a background colour, using sRGB relative luminance with the
    /// alpha channel composited over white.
    /// </summary>
    private sealed class IconContrastConverter : IMultiValueConverter
    {
        /// <summary>
        /// One shared instance is enough because the converter keeps no state between calls.
        /// </summary>
        internal static readonly IconContrastConverter Instance = new();

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // OfType skips null, UnsetValue and non-solid brushes such as gradients. When none of
            // the values is solid, white is assumed, which yields a black icon.
            var color = values.OfType<System.Windows.Media.SolidColorBrush>().FirstOrDefault()?.Color ?? Colors.White;
            // Alpha scaled to 0–1. Example: A = 128 gives about 0.502.
            var alpha = color.A / 255.0;
            // Translucent colours are blended over white.
            double Linear(byte channel)
            {
                // Blend over white, then scale to 0–1. Example: channel 0 at alpha 0.5 becomes (0
                // + 127.5) / 255 = 0.5, a mid grey.
                var value = (channel * alpha + 255.0 * (1.0 - alpha)) / 255.0;
                // Standard sRGB decoding into linear light: a linear segment up to 0.04045, then
                // the 2.4 power curve.
                return value <= 0.04045
                    ? value / 12.92
                    : Math.Pow((value + 0.055) / 1.055, 2.4);
            }
            // Rec. 709 luminance weights on linear values, so green counts most and blue least.
            var luminance = 0.2126 * Linear(color.R)
                + 0.7152 * Linear(color.G)
                + 0.0722 * Linear(color.B);
            // Near 0.179, black and white text have about equal contrast. Above it, black is
            // chosen. Examples: pure white has luminance 1 and gets black. DarkRed (139,0,0)
            // linearises red to about 0.258, giving a luminance of about 0.055, and gets white.
            // Pure red at 0.2126 gets black.
            return luminance > 0.179 ? Brushes.Black : Brushes.White;
        }

        /// <summary>
        /// The conversion is one-way; every source is left unchanged.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => targetTypes.Select(_ => Binding.DoNothing).ToArray();
    }

    /// <summary>
    /// Maps a caption to an icon key (a dictionary or special-case name, or a font character code)
    /// and a German tooltip. A null tooltip makes Convert fall back to the caption. Rules are
    /// tested top to bottom and the first match wins, so a Contains or StartsWith rule hides every
    /// later rule it also matches. Exact captions must stay above broader rules that would catch
    /// them, as "knoten löschen" sits above the general "löschen" rule.
    /// </summary>
    private static (string Glyph, string? ToolTip) Describe(string text)
    {
        // Matching is case-insensitive through invariant lowercasing. Umlauts and ß must still
        // appear exactly as in the caption; no spelling variants are folded.
        var normalized = text.ToLowerInvariant();
        if (normalized == "anleitung öffnen") return ("user-guide-book", "Anleitung öffnen");
        if (normalized == "projekt öffnen") return ("project-open", "Gespeichertes Board IT-Projekt öffnen.");
        if (normalized == "projekt sichern") return ("project-save", "Aktuelles Board IT-Projekt speichern.");
        if (normalized == "kunden- und projektdaten") return ("customer-project", "Kundenkontakt, Adressen und Projektdaten bearbeiten.");
        if (normalized == "kundenaufträge") return ("\uE896", "Empfangene Kundenaufträge herunterladen und lokal sichern; Onlinekopien bleiben erhalten.");
        if (normalized == "freischaltcodes") return ("\uE8D7", "Persönliche Auftrags- und Stammkundencodes verwalten.");
        if (normalized == "zwischenstand laden") return ("load-checkpoint", "Einen gespeicherten Bearbeitungsstand laden und weiterbearbeiten.");
        if (normalized == "spezialfunktion") return ("blue-beacon", "Besondere Werkzeuge: Als Linie ersetzen und Wellenlinie.");
        if (normalized == "objektfarbe anzeigen") return ("object-colors", "Farbfüllungen der Objekte anzeigen oder ausblenden.");
        if (normalized == "pixelreste löschen") return ("\uE74D", "Alle verbliebenen vorgeschlagenen Pixelreste löschen; zurückgeholte Objekte bleiben erhalten.");
        if (normalized == "pixelreste prüfen" || normalized == "müll prüfen") return ("\uE74D", "Mögliche Pixelreste prüfen; anschließend Pixelreste löschen anklicken, Enter behält die Auswahl.");
        if (normalized == "papierkorb") return ("recycle-bin", "Gelöschte Objekte dieser Bearbeitung wiederherstellen.");
        if (normalized == "linie zeichnen" || normalized == "gerade (2 punkte)") return ("draw-line", "Eine Gerade zwischen zwei Endpunkten zeichnen.");
        if (normalized == "kerben und schlitze bereinigen") return ("cleanup-notches", "Vorhandene Objektkonturen bereinigen, ohne erneute Bilderkennung. Rückgängig möglich.");
        // StartsWith also catches captions that carry a value or extra words after these prefixes.
        if (normalized.StartsWith("brücke") || normalized.StartsWith("tal füllen")) return ("fill-valley", "Strg oder ↑ schaltet die Brücke. Regler: Aktivbereich 1–20 mm, Vorgabe 10 mm. Linksklick bildet die Brücke.");
        if (normalized == "querschnitt als tiefe" || normalized == "größter querschnitt als tiefe") return ("cross-section-depth", "Aktivieren und ein Objekt anklicken, um seinen größten Querschnitt als Frästiefe zu übernehmen.");
        if (normalized == "konturzugabe + / −") return ("contour-offset", "Manueller Konturversatz je Seite in Millimetern: Plus vergrößert, Minus verkleinert.");
        if (normalized == "spiegeln und drehen") return ("transform-folder", "Spiegeln, in 45°-Schritten drehen und zur Außenkante richten.");
        if (normalized == "horizontal spiegeln") return ("mirror-x", "Auswahl links/rechts spiegeln.");
        if (normalized == "vertikal spiegeln") return ("mirror-y", "Auswahl oben/unten spiegeln.");
        if (normalized == "45° links drehen") return ("turn-left-45", "Auswahl um 45° gegen den Uhrzeigersinn drehen.");
        if (normalized == "45° rechts drehen") return ("turn-right-45", "Auswahl um 45° im Uhrzeigersinn drehen.");
        // A bare "45°" or an unsigned "45° drehen" rotates clockwise, the same as "+45°".
        if (normalized == "45°" || normalized == "45° drehen" || normalized == "+45° drehen") return ("turn-right-45", "Auswahl um 45° im Uhrzeigersinn drehen.");
        // Both the typographic minus and the ASCII hyphen are accepted.
        if (normalized == "−45° drehen" || normalized == "-45° drehen") return ("turn-left-45", "Auswahl um 45° gegen den Uhrzeigersinn drehen.");
        if (normalized == "links drehen" || normalized == "turnleftstep") return ("turn-left-step", "Auswahl um den gewählten Drehschritt nach links drehen.");
        if (normalized == "rechts drehen" || normalized == "turnrightstep") return ("turn-right-step", "Auswahl um den gewählten Drehschritt nach rechts drehen.");
        if (normalized == "spanbrechlinie" || normalized == "objekt-fräslinie") return ("chipbreaker-line", "Spanbrechlinie im Objekt: 7 mm kürzer und 1 mm weniger tief, ohne eigene Eigenschaften.");
        if (normalized == "b-spline zeichnen" || normalized == "b-spline") return ("draw-spline", "Eine geschwungene Kurve über Stützpunkte zeichnen.");
        if (normalized == "rückgängig") return ("undo-action", "Letzte Änderung rückgängig machen (Strg+Z).");
        if (normalized == "3d-vorschau") return ("board-3d", "Boarddicke, Farbe und Frästiefen vor dem Senden räumlich prüfen.");
        if (normalized == "wiederherstellen") return ("redo-action", "Rückgängig gemachte Änderung wiederherstellen (Strg+Y).");
        if (normalized == "kopieren") return ("copy-action", "Ausgewählte Objekte kopieren (Strg+C).");
        if (normalized == "board it editor zurücksetzen") return ("reset-board", "Aktuelles Board leeren; mit Rückgängig wiederherstellbar.");
        if (normalized == "grundstellung") return ("reset-board", "Persönliche Anordnung mit Rückfrage auf die Grundstellung zurücksetzen.");
        if (normalized == "persönliche oberfläche") return ("settings", "Persönliche Ordner- und Schaltflächenanordnung speichern, weitergeben, laden oder zurücksetzen.");
        if (normalized == "einfügen") return ("paste-action", "Kopierte Objekte einfügen (Strg+V).");
        if (normalized is "ecke oben links" or "in die linke obere boardecke platzieren") return ("corner-top-left", null);
        if (normalized is "ecke oben rechts" or "in die rechte obere boardecke platzieren") return ("corner-top-right", null);
        if (normalized is "ecke unten links" or "in die linke untere boardecke platzieren") return ("corner-bottom-left", null);
        if (normalized is "ecke unten rechts" or "in die rechte untere boardecke platzieren") return ("corner-bottom-right", null);
        if (normalized == "automatisch anordnen") return ("grid", null);
        if (normalized == "2d-packung (rectpack)") return ("pack-rectangles", "Unterschiedliche Objektgruppen mit MaxRects in freie Boardflächen packen.");
        if (normalized == "ki-richten" || normalized == "ki-anordnung") return ("nodes", "Geordnete Platzierungen mit Konfliktrahmen und optionalen Drehungen vergleichen.");
        if (normalized == "objekte intelligent platzieren") return ("grid", "Beste vollständige Packung aus mehreren geordneten Varianten übernehmen.");
        if (normalized == "griffmulden intelligent setzen") return ("recess", "Fehlende Griffmulden nach Werkzeugform und Freiraum ergänzen.");
        if (normalized == "frästiefe ein oder ausblenden") return ("measure-badge-hide", "Frästiefen und Objektmaße gemeinsam ein- oder ausblenden.");
        if (normalized == "maße ausblenden" || normalized == "maßbuttons ausblenden") return ("measure-badge-hide", "Maß- und Tiefenangaben sowie Bemaßungen ausblenden.");
        if (normalized == "maße anzeigen" || normalized == "maßbuttons anzeigen") return ("measure-badge", "Maß- und Tiefenangaben sowie Bemaßungen anzeigen.");
        if (normalized == "maßbuttons erzeugen") return ("measure-badge", "Vollständige Maßbuttons erst bei Bedarf berechnen.");
        if (normalized == "nur zahlen anzeigen") return ("dimension", "Leichte Bearbeitungsansicht ohne Maßbutton-Platzsuche.");
        if (normalized == "schnell anordnen") return ("copy-grid", "Direkte Reihenanordnung ohne zusätzliche Optimierung.");
        if (normalized == "schneiden beenden") return ("\uE71A", "Den Schneidemodus beenden.");
        // Any caption containing "abbrechen" ends here, whatever else it says.
        if (normalized.Contains("abbrechen")) return ("\uE711", "Diesen Vorgang abbrechen und zum vorherigen Arbeitsstand zurückkehren.");
        if (normalized == "scan rückgängig") return ("undo-action", "Letzten Vorlagen-, Teilbereichs- oder Fotobereichsscan zurücknehmen.");
        if (normalized == "bemaßung ausblenden")
            return ("dimension", "Maß- und Tiefenangaben ausblenden; Werte bleiben erhalten.");
        if (normalized == "ohne übernahme zurück") return ("\uE72B", "Board IT ohne Änderung weiterverwenden; die CAD-Datei bleibt erhalten.");
        if (normalized == "anordnung zurücksetzen" || normalized == "anordnungen zurücksetzen") return ("\uE777", "Nur persönliche Ordner- und Schaltflächenpositionen dieses Benutzers zurücksetzen.");
        // This broad rule catches every later caption containing "zurück" or "rückgängig". The
        // tooltip then branches: "punkt" is checked first, then "rückgängig", then a generic back
        // text.
        if (normalized.Contains("zurück") || normalized.Contains("rückgängig"))
            return ("\uE7A7", normalized.Contains("punkt")
                ? "Den zuletzt digitalisierten Punkt zurücknehmen (Rücktaste)."
                : normalized.Contains("rückgängig") ? "Die letzte Bearbeitung zurücknehmen (Strg+Z)."
                : "Zur vorherigen Ansicht zurückkehren.");
        if (normalized.Contains("ausblenden")) return ("\uE8F4", "Die aktuelle Messung aus der Zeichnung entfernen.");
        // && binds tighter than ||, so this matches either the exact caption or an "innenkontur…"
        // caption that contains "stanzen".
        if (normalized == "form stanzen" || normalized.StartsWith("innenkontur") && normalized.Contains("stanzen"))
            return ("punch", "Eine Form abziehen oder die gewählte Innenkontur durch die Boarddicke stanzen.");
        if (normalized == "insel bilden" || normalized == "insel erzeugen")
            return ("island", "Eine stehenbleibende Fläche innerhalb des Zielobjekts markieren.");
        if (normalized == "schneiden und insel") return ("cut-island", "Schneide-, Stanz- und Inselfunktionen öffnen.");
        if (normalized == "bearbeitung wiederherstellen" || normalized == "bildbearbeitung wiederherstellen")
            return ("\uE8E5", "Eine gespeicherte Fotobearbeitung öffnen.");
        if (normalized == "bemaßung anzeigen" || normalized == "bemaßungen anzeigen")
            return ("dimension", "Maßlinien, Maßpfeile und Maßzahlen ein- oder ausblenden.");
        if (normalized == "tiefenangaben anzeigen")
            return ("depth-label", "Bearbeitungstiefen der Objekte ein- oder ausblenden.");
        if (normalized == "als linie ersetzen") return ("replace-line", "Eine Objektkontur durch eine maßhaltige Kurve ersetzen.");
        if (normalized == "breite messen") return ("\uE9D0", "Einen Abstand als Breite der Ersatzkurve übernehmen.");
        if (normalized == "linie als kurve" || normalized == "ersetzen als linie") return ("curve", "Schnittteil durch eine gleich lange Kurve ersetzen.");
        if (normalized == "zacken als kurve") return ("curve", null);
        if (normalized == "glättpinsel" || normalized == "glättungspinsel") return ("brush", "Bestehende Knoten im Kreis in Fahrtrichtung als Spline nach außen ziehen, maximal 1 mm; Linksklick startet und beendet.");
        if (normalized == "kreuzungsecken") return ("corner", "Radius oder Fase an überlappenden Konturen einstellen.");
        if (normalized == "wellenabschnitt dehnen") return ("wave-stretch", "Die Länge eines ausgewählten Wellenabschnitts ändern.");
        if (normalized == "schmale bereiche auffüllen") return ("nodes", null);
        if (normalized == "wellenlinie") return ("wave", "Eine Wellenlinie mit festen Höckerabständen zeichnen.");
        if (normalized == "board stanzen") return ("punch", "Einen durchgehenden Ausschnitt in der Einlage erzeugen.");
        if (normalized == "schnittteil lösen") return ("\uE8D0", "Das ausgewählte Schnittteil einzeln verschieben und bearbeiten.");
        if (normalized == "schneiden") return ("\uE8C6", "Ein Objekt entlang einer Schnittlinie teilen.");
        if (normalized == "trennen" || normalized.Contains("am objektrand trennen")) return ("\uE8C6", "Griffmulde an der Objektkontur trennen.");
        if (normalized.Contains("verschmelzen")) return ("\uE8A7", "Die beteiligten Konturen zu einem Objekt verbinden.");
        // A misspelt caption variant is also accepted here.
        if (normalized == "innenecke runden" || normalized == "innencke runden" || normalized == "innenecken bilden")
            return ("inner-corner", "Radius vorgeben und Konturlinie im Inneneckenbereich anklicken. Ein vorhandener Knoten ist nicht nötig; Zwischenknoten werden durch den Radius ersetzt.");
        if (normalized == "stützpunkt abrunden" || normalized == "eckenradius" || normalized == "eckenradius bilden")
            return ("corner", "Inneren Eckknoten anklicken: konkaven Bogen oder eine passende Kurve zwischen den Seiten bilden.");
        if (normalized == "knoten einfügen") return ("node-insert", "Auf einen Konturabschnitt klicken und dort einen Stützpunkt setzen.");
        if (normalized == "knoten löschen") return ("node-delete", "Einen Stützpunkt mit der linken Maustaste löschen und seine Nachbarn direkt verbinden.");
        // Catch-all for deleting captions without their own rule. These get the delete glyph and
        // keep the caption as their tooltip.
        if (normalized.Contains("löschen") || normalized.Contains("entfernen")) return ("\uE74D", null);
        if (normalized == "linien schließen") return ("close-gap", null);
        if (normalized == "radierer") return ("eraser", "Teile der Schwarzweißmaske mit der Maus entfernen.");
        if (normalized == "schmale stellen nachzeichnen") return ("repair-stroke", "2,7 mm breit mit runden Enden ergänzen. Ansatz fängt die lokale Mittellinie; Strg sperrt die Achse.");
        if (normalized == "kontur nachzeichnen") return ("trace-contour", "Eine Kontur mit einer frei geführten Linie nachzeichnen.");
        if (normalized.Contains("nachzeichnen") || normalized.Contains("punkte-kurve")) return ("curve", null);
        if (normalized.Contains("konturkorrektur")) return ("contour-correction", null);
        if (normalized == "form bilden" || normalized.Contains("ecken neu markieren")) return ("nodes", null);
        if (normalized.Contains("griffmulde")) return ("recess", "Eine Griffmulde auf der Einlage platzieren.");
        if (normalized.Contains("beschriftung")) return ("text", "Eine Laserbeschriftung auf der Einlage platzieren.");
        if (normalized.Contains("geometrische formen") || normalized == "form erzeugen") return ("shapes", null);
        if (normalized == "linien") return ("lines", "Gerade Linien, B-Splines und Wellenlinien zeichnen und bearbeiten.");
        if (normalized.StartsWith("cad-modus") || normalized.StartsWith("cad aktiv"))
            return ("cad-draft", "Vollständiges LibreCAD öffnen oder gespeicherte CAD-Änderungen zurückübernehmen. F8 schaltet in Board IT um.");
        if (normalized == "cad-fenster anzeigen") return ("\uE737", "Zum geöffneten LibreCAD wechseln.");
        if (normalized == "cad-änderungen übernehmen") return ("\uE8B5", "Die gespeicherte DXF-Arbeitsdatei ins Board zurückübernehmen.");
        if (normalized == "andere cad-dxf wählen") return ("cad-dxf", "Eine unter anderem Namen gespeicherte CAD-Zeichnung auswählen.");
        if (normalized == "eigene leiste" || normalized == "leiste speichern") return ("toolbar", "Persönliche Befehlsleiste für den Ansprechpartner auswählen und sortieren.");
        if (normalized == "positionen speichern") return ("\uE74E", "Schaltflächen- und Ordnerpositionen für diesen Benutzer speichern.");
        if (normalized == "konturstempel" || normalized == "stempel") return ("\uE932", "Roten Kreis oder rotes Rechteck ohne Maßanzeige platzieren und links ziehen · Enter oder Rechtsklick verschmilzt mit R2, bei Platzmangel kleiner.");
        if (normalized == "aus objektbearbeitung wiederherstellen") return ("\uE72C", "Dieses Objekt durch seinen Quellstand aus der Objektbearbeitung ersetzen.");
        if (normalized.StartsWith("bemaßen")) return ("dimension", "Zwei Konturpunkte bemaßen; Maßlinie und Endpunkte anschließend ziehen.");
        if (normalized == "abstandsüberwachung" || normalized == "bei mindestabstand stoppen" || normalized == "aktiv kontrolle")
            return ("conflict-frame", "Konturabstände überwachen; vor Board senden wird immer geprüft.");
        if (normalized.Contains("konfliktrahmen")) return ("conflict-frame", "Konfliktrahmen zur Abstandskontrolle der Objekte verwenden.");
        if (normalized == "schutzrahmen anzeigen") return ("conflict-frame", "Schutz- und Konfliktrahmen gemeinsam ein- oder ausblenden; die Abstandsvorgaben bleiben erhalten.");
        if (normalized.StartsWith("schutzrahmen") || normalized == "als schutzrahmen") return ("protect-frame", "Temporären Schutzrahmen ohne Speicherung und Konfliktprüfung zeichnen.");
        if (normalized == "ansicht") return ("view-options", "Raster, Bemaßungen, Tiefenangaben und Deckschicht ein- oder ausblenden.");
        if (normalized == "deckschicht anzeigen") return ("top-layer", "Die Deckschicht in der Boardansicht ein- oder ausblenden.");
        // These shape rules use Contains, so any caption mentioning the word, for example a
        // "kreis" inside a longer word, gets that icon.
        if (normalized.Contains("rechteck")) return ("rectangle", null);
        if (normalized.Contains("dreieck")) return ("triangle", null);
        if (normalized.Contains("mehrkant") || normalized.Contains("mehreck")) return ("polygon", null);
        if (normalized.Contains("kreis")) return ("circle", null);
        if (normalized.Contains("raster")) return ("grid", null);
        // Short single-word captions are listed alongside the longer wording so both forms map to
        // the same icon.
        if (normalized is "links" or "links bündig" or "kante links" or "an linke boardkante platzieren") return ("align-left", null);
        if (normalized is "rechts" or "rechts bündig" or "kante rechts" or "an rechte boardkante platzieren") return ("align-right", null);
        if (normalized is "oben" or "oben bündig" or "kante oben" or "an obere boardkante platzieren") return ("align-top", null);
        if (normalized is "unten" or "unten bündig" or "kante unten" or "an untere boardkante platzieren") return ("align-bottom", null);
        if (normalized is "mitte x" or "mittig in x") return ("center-x", null);
        if (normalized is "mitte y" or "mittig in y") return ("center-y", null);
        if (normalized is "mitte" or "mittig in x und y") return ("center-xy", "Auswahl waagerecht und senkrecht mittig ausrichten.");
        if (normalized == "ausrichten: board") return ("reference-board", "Die Auswahl gemeinsam am Board ausrichten. Klicken wechselt zur Objektausrichtung.");
        if (normalized == "ausrichten: objekte") return ("reference-object", "Die Auswahl am Referenzobjekt ausrichten. Klicken wechselt zur Boardausrichtung.");
        if (normalized is "abstand x" or "gleichmäßig in x verteilen") return ("distribute-x", null);
        if (normalized is "abstand y" or "gleichmäßig in y verteilen") return ("distribute-y", null);
        if (normalized is "öffnung schließen" or "konkav schließen") return ("opening-close", "Beide Konturseiten links anklicken: Kreisbogen zur Kehle bilden und mit dem Objekt verschmelzen. Fangpunkte 1,5 mm.");
        if (normalized == "konvex schließen") return ("convex-close", "Ausgewählte Werkzeugmäuler konvex schließen. Auch mit F9.");
        if (normalized is "kehle öffnen" or "griffkehle bleibt offen") return ("open-handle-gap", "Ausgewähltes Objekt aus der Fotovorlage neu erkennen und die automatische Griffkehlenschließung für dieses Objekt aussetzen.");
        if (normalized is "bereich erkennen" or "fotobereich erkennung" or "fotobereich scannen") return ("recognize-region", "Linken Mausrahmen über einen Fotobereich ziehen, Bitmap anpassen und fehlende Objekte ergänzen.");
        if (normalized == "bereich übernehmen") return ("\uE73E", "Markierten Fotobereich erkennen und übernehmen; bei Teilbereich scannen mit dem gewählten Objekt verschmelzen. Alternativ Enter.");
        if (normalized is "bereichskorrektur" or "bereichserkennung" or "bereich dem objekt hinzufügen" or "teilbereich scannen") return ("\uE8B9", "Gewähltes Objekt wie mit Bereich erneut erkennen im Fotoausschnitt korrigieren und mit Enter oder Bereich übernehmen bestätigen.");
        if (normalized == "mehrfachanordnen") return ("multiple-layout", null);
        if (normalized == "auswahl anordnen") return ("arrange-existing", "Auswahl an ihrer bisherigen Lage anordnen und als gemeinsam bewegliche Gruppe binden.");
        if (normalized == "bindung lösen") return ("unlink-arrangement", "Anordnungsbindung lösen, ohne die Objekte zu verschieben.");
        if (normalized == "objekte binden" || normalized == "bindung erstellen") return ("link-arrangement", "Mehrere ausgewählte Objekte gemeinsam beweglich binden, ohne sie zu verschieben.");
        if (normalized == "boardfläche füllen") return ("shapes", "Nur die vorhandenen Objekte auf dem Board verteilen, ohne sie zu vermehren.");
        if (normalized == "mehrfachanordnung" || normalized == "objekte vermehren") return ("copy-grid", "Ausgewählte Objekte in Spalten und Zeilen vervielfältigen.");
        if (normalized == "objekte anordnen") return ("align-left", "Ausricht- und Verteilfunktionen ein- oder ausblenden.");
        if (normalized == "inkremental") return ("incremental", "Ausgewählte Objekte in festen Schritten verschieben.");
        if (normalized is "dein layout" or "mein layout" or "objekt bearbeitung" or "zum board it-editor") return ("\uE8AB", null);
        if (normalized == "+ objekte hinzufügen" || normalized == "objekte aus weiterem foto")
            return ("photo-add", "Ein oder mehrere Objekte aus einem weiteren Foto zur bisherigen Bearbeitung hinzufügen.");
        if (normalized is "+ objekt import" or "+ objekt(e) import" or "dxf + fotoobjekt" or "fotoobjekte hinzufügen" or "zum board hinzufügen") return ("photo-board-add", "Erkannte und bestätigte Fotoobjekte auf dem bestehenden Board ergänzen.");
        if (normalized == "bild anzeigen") return ("photo-view", "Hintergrundbild ein- oder ausblenden; erkannte Konturen bleiben sichtbar.");
        if (normalized == "board laden") return ("\uE8E5", "Ein abgelegtes Board aus einer .boardit-Datei im Board IT Editor öffnen.");
        if (normalized == "boardkontur laden" || normalized == "boardvorlage laden" || normalized == "boardvorlage übernehmen") return ("board-template", "Einen freien Außenumriss als Boardkontur mit automatisch ermittelten Maßen übernehmen.");
        if (normalized == "boardmaße / skalieren") return ("board-size", "Boardkontur über Länge, Breite oder einen Prozentwert anpassen.");
        if (normalized == "auswahl übernehmen") return ("\uE73E", "Nur die ausgewählten Objekte zur bisherigen Fotobearbeitung hinzufügen.");
        if (normalized == "foto import" || normalized.Contains("bilddatei") || normalized.Contains("foto auswählen")) return ("\uEB9F", null);
        if (normalized == "objekt export") return ("\uE8B9", null);
        if (normalized.Contains("begrenzungen prüfen")) return ("nodes", null);
        if (normalized.Contains("tauschen")) return ("\uE8AB", null);
        if (normalized == "objekterkennung" || normalized == "objekt scannen" || normalized == "vorlage scannen") return ("black-white-scan", "Objektkonturen in der vorbereiteten Schwarzweißvorlage scannen.");
        if (normalized.Contains("bestätigen")) return ("\uE73E", null);
        if (normalized == "schließen") return ("\uE711", null);
        if (normalized == "pdf importieren") return ("\uE8A5", "Eine PDF-Seite zur Objektbearbeitung öffnen.");
        if (normalized == "step importieren") return ("cad-step", "Ein STEP-Modell mit Außenkontur und Frästiefen als Einlage öffnen.");
        if (normalized == "dxf importieren") return ("cad-dxf", "Eine DXF-Zeichnung als bearbeitbares Board öffnen.");
        // Apart from "board senden", any caption still mentioning "dxf" at this point gets the
        // export icon and tooltip.
        if (normalized == "board senden" || normalized.Contains("dxf")) return ("\uE896", "Alle Boards als eigene DXF-Dateien exportieren. Frästiefen bilden gemeinsame mm-Layer; der Boardumriss liegt auf dem UR-Layer.");
        if (normalized.Contains("figur")) return ("shapes", "Eine geometrische Figur mit Abmessungen in Millimetern erstellen.");
        if (normalized == "hilfslinie setzen" || normalized == "ausrichtlinie setzen") return ("\uE710", null);
        if (normalized == "an hilfslinie richten" || normalized == "an ausrichtlinie richten") return ("\uE8E3", null);
        if (normalized == "ausrichtlinie löschen") return ("\uE74D", null);
        if (normalized == "objekt richten" || normalized == "an boardkante richten" || normalized == "boardkante")
            return ("\uE8E3", "Die Idealrahmen parallel zu den Boardkanten drehen.");
        if (normalized.Contains("ausrichten"))
            return ("\uE8E3", "Das gesamte Objekt so drehen, dass die angeklickte gerade Polygonkante parallel zur gewählten Boardachse liegt. Bögen sind keine Richtungskanten.");
        if (normalized == "seitenlängen ändern") return ("rectangle", "Länge und Tiefe der Referenzfläche in Millimetern eingeben.");
        if (normalized.Contains("entzerren")) return ("\uE7AD", "Vier Innenecken und bekannte Innenmaße verwenden, um das Foto auf eine rechteckige Draufsicht zu entzerren.");
        if (normalized.Contains("sichern") || normalized.Contains("speichern")) return ("\uE74E", "Das Projekt mit Boards, Platzierungen, Konturen, Tiefen und Originalfotos speichern.");
        if (normalized.Contains("öffnen")) return ("\uE8E5", "Ein gespeichertes Board IT-Projekt einschließlich Quellfotos öffnen.");
        if (normalized.Contains("messen")) return ("\uE8A3", "Zwei Punkte in der Zeichnung anklicken. Der Abstand wird in Millimetern angezeigt.");
        if (normalized == "maße eingeben" || normalized.StartsWith("skalierungsfaktor") || normalized.Contains("in mm eingeben")) return ("\uE9A6", "Das aktive Objekt proportional über einen Faktor, die Breite oder die Höhe skalieren.");
        if (normalized.Contains("einpassen")) return ("\uE9A6", "Die gesamte Zeichnung in den verfügbaren Zeichenbereich einpassen.");
        // Caption containing "drehen" or "90°" that reaches this point; the 45° and step rotations
        // above have already been taken.
        if (normalized.Contains("drehen") || normalized.Contains("90°")) return ("\uE7AD", "Das ausgewählte Objekt um seinen Mittelpunkt drehen.");
        if (normalized == "bild verschieben") return ("\uE7C9", "Die Bildansicht mit gedrückter linker Maustaste verschieben; alternativ Leertaste + linke Maustaste oder mittlere Maustaste.");
        if (normalized == "board verschieben") return ("\uE7C9", "Die Boardansicht mit linker Maustaste ziehen; Esc oder erneuter Klick beendet den Modus.");
        if (normalized.Contains("verschieben")) return ("\uE759", "Die neue Position des ausgewählten Stützpunkts in der Zeichnung anklicken.");
        if (normalized.Contains("erkennen")) return ("\uE721", "Kreisförmige Linienketten als Bögen vorschlagen. Ergebnis anschließend prüfen.");
        if (normalized.Contains("board") && normalized.Contains("neues")) return ("\uE710", "Eine weitere Schaumstoffeinlage zum Projekt hinzufügen.");
        if (normalized == "alle auswählen") return ("\uE73E", "Alle Objekte im Vorrat auswählen. In der Liste geht das auch mit Strg+A.");
        if (normalized.Contains("platzieren") || normalized == "objekt einfügen" || normalized == "objekte einfügen") return ("\uE8B9", "Die Auswahl auf das aktuelle Board übernehmen. Jedes Objekt bleibt einzeln verschiebbar und drehbar.");
        if (normalized == "übernehmen") return ("\uE73E", "Den eingegebenen Wert übernehmen.");
        // Default when no rule matches: this font code as the icon and the cleaned caption as the
        // tooltip.
        return ("\uE10C", null);
    }

    /// <summary>
    /// One-way converter; edits never flow back to the source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
