using System.Globalization;
using System.Windows;

namespace ShadowBoardDesigner.Services;

/// <summary>Selects representative, disposable spanbreaker positions.</summary>
internal static class SpanbreakerRules
{
    /// <summary>Derives the unique layer from the measured pocket depth.</summary>
    internal static string Layer(double depth, bool recess) =>
        "LINE_" + depth.ToString("0.###", CultureInfo.InvariantCulture) + (recess ? "_E" : "");

    /// <summary>Creates a straight representative line from each chipbreaker's
    /// first to its last vertex for every required relief depth.</summary>
    internal static IReadOnlyList<(string Layer, Point Start, Point End)> Create(
        IReadOnlyList<(string Source, List<ContourVertex> Contour)> contours,
        int thickness,
        IReadOnlyList<(string Layer, Point Start, Point End)> existing)
    {
        SheetCamDrawing reading = new(contours.Select(contour =>
            new SheetCamDrawing.Shape(contour.Source, contour.Contour, Closed: true)));
        // Only pockets at least 20 deep get chipbreaker lines. With none, the settings and
        // template are never read.
        var applicable = reading.Groups.Where(group => group.IsPocket && group.Depth >= 20).ToArray();
        if (applicable.Length == 0) return Array.Empty<(string, Point, Point)>();
        // Recess pockets use the 6 mm tool, all other pockets the 16 mm tool.
        SheetCamTemplate template = new(SheetCamWorker.TemplatePath(SheetCamWorker.ReadSettings(), thickness));
        List<(string Layer, Point Start, Point End)> created = new();
        // Seeding with the existing lines means a rerun adds only missing lines. Duplicates within
        // this call are also dropped.
        HashSet<string> present = existing.Select(line => Key(line.Layer, line.Start, line.End)).ToHashSet(StringComparer.Ordinal);
        foreach (var pocket in applicable)
        {
            // A depth counts only if an enabled pocket or zigzag operation on this layer uses the
            // matching tool and needs relief. Each depth sits 1 above the operation depth, and
            // duplicates are removed.
            double[] reliefDepths = template.Operations.Where(operation =>
                operation.Layer == pocket.SourceLayer &&
                operation.Values.GetValueOrDefault("Enabled") == "1" &&
                operation.Values.GetValueOrDefault("Type") is "PocketOperation" or "ZigzagPocketOperation" &&
                operation.Tool == (pocket.IsRecess ? 6 : 16) &&
                SheetCamDrawing.NeedsRelief(operation.Depth))
                .Select(operation => operation.Depth - 1)
                .Distinct()
                .ToArray();
            if (reliefDepths.Length == 0) continue;
            IReadOnlyList<SheetCamDrawing.Shape> chipbreakers = SheetCamDrawing.Chipbreakers(pocket);
            foreach (double depth in reliefDepths)
            foreach (var chipbreaker in chipbreakers)
            {
                string layer = Layer(depth, pocket.IsRecess);
                // Only the endpoints are kept, so a curved chipbreaker becomes its chord.
                Point start = chipbreaker.Vertices[0].Position;
                Point end = chipbreaker.Vertices[^1].Position;
                if (present.Add(Key(layer, start, end))) created.Add((layer, start, end));
            }
        }
        return created;
    }

    /// <summary>Builds a direction-independent key with coordinates rounded
    /// to a 0.005 grid.</summary>
    internal static string Key(string layer, Point start, Point end)
    {
        // Sorting the two rounded ends makes A→B and B→A give the same key.
        string[] ends = new[] { Round(start), Round(end) };
        Array.Sort(ends, StringComparer.Ordinal);
        return layer + ":" + ends[0] + ":" + ends[1];
    }

    /// <summary>
    /// Snapping to a 0.005 grid is coarser than the 0.001 of the format string. Example: 1.0026
    /// becomes 1.005, and 1.0024 becomes 1.
    /// </summary>
    internal static string Round(Point point) => (Math.Round(point.X / .005) * .005).ToString("0.###", CultureInfo.InvariantCulture) +
        "," + (Math.Round(point.Y / .005) * .005).ToString("0.###", CultureInfo.InvariantCulture);
}
