using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class PhotoHandwritingSuggestion
{
    /// <summary>
    /// One traced contour that passed the size filters; Thin marks stroke-like ink, Word marks a
    /// single contour that already looks like a written word.
    /// </summary>
    private sealed record Ink(int Index, Rect Bounds, bool Thin, bool Word);

    internal static HashSet<int> Find(IReadOnlyList<(int Index, Geometry Shape)> contours, double mmPerPixel)
    {
        var ink = new List<Ink>();
        foreach (var (index, shape) in contours)
        {
            var box = shape.Bounds;
            // Skips contours taller than 18 mm or with extreme aspect ratios, since marks are kept
            // to letter-sized shapes.
            if (box.IsEmpty || box.Width <= 0 || box.Height <= 0 || box.Height * mmPerPixel > 18 || box.Height > 3.5 * box.Width || box.Width > 15 * box.Height)
                continue;
            var longSide = Math.Max(box.Width, box.Height) * mmPerPixel;
            // A long contour with no more nodes than its length in mm is too smooth to be
            // handwriting.
            if (longSide > 20 && PhotoWasteSuggestion.CountNodes(shape) <= longSide)
                continue;
            var area = Math.Abs(shape.GetArea());
            var edges = PlanarLineCut.Edges(shape, .08 / mmPerPixel).ToArray();
            var edgeLength = edges.Sum(edge => (edge.End - edge.Start).Length);
            // Twice the area over the perimeter approximates stroke width; a 10 px² ring with 20
            // px perimeter gives 1 px.
            var thin = area < .58 * box.Width * box.Height && edgeLength > 0 && 2 * area / edgeLength < Math.Min(2.2 / mmPerPixel, .25 * box.Height);
            // Counts the 15 vertical stations where at least four edges cross, meaning two or more
            // strokes stacked, as in cursive letters.
            var word = Enumerable.Range(1, 15).Count(station =>
            {
                var x = box.Left + box.Width * station / 16;
                return edges.Count(edge => edge.Start.X > x != edge.End.X > x) >= 4;
            });
            ink.Add(new(index, box, thin, thin && (box.Width >= 2.5 * box.Height) && word is >= 5));
        }

        var parents = Enumerable.Range(0, ink.Count).ToArray();
        // Union-find root lookup with path halving.
        int Find(int index) { while (parents[index] != index) { parents[index] = parents[parents[index]]; index = parents[index]; } return index; }
        var order = Enumerable.Range(0, ink.Count).OrderBy(i => ink[i].Bounds.Left).ToArray();
        for (var left = 0; left < order.Length; left++)
        {
            for (var right = left + 1; right < order.Length; right++)
            {
                var a = order[left];
                var b = order[right];
                var first = ink[a].Bounds;
                var second = ink[b].Bounds;
                var height = Math.Max(first.Height, second.Height);
                // Items are sorted by left edge, so once the gap exceeds this bound for the left
                // item, later items are even farther away.
                if (second.Left - first.Right > 2.5 * Math.Max(first.Height, 18 / mmPerPixel))
                    break;
                // Joins neighbours with a small gap, comparable heights and roughly shared
                // vertical centres into one line of writing.
                if (second.Left - first.Right <= 2.5 * height &&
                    Math.Min(first.Height, second.Height) >= .25 * height &&
                    Math.Abs(first.Top + first.Height / 2 - second.Top - second.Height / 2) <= .65 * height)
                    parents[Find(a)] = Find(b);
            }
        }

        var selected = new HashSet<int>();
        foreach (var group in Enumerable.Range(0, ink.Count).GroupBy(Find))
        {
            var members = group.Select(i => ink[i]).ToArray();
            var height = members.Max(item => item.Bounds.Height);
            var span = members.Max(item => item.Bounds.Right) - members.Min(item => item.Bounds.Left);
            // At least 60% of a group must be thin; for 4 members that is 3.
            var thin = members.Count(item => item.Thin) >= Math.Ceiling(members.Length * .6);
            // A line of three or more mostly thin marks is selected as a whole; otherwise only
            // members that look like words on their own are kept.
            if (members.Length >= 3 && thin && span >= 2.5 * height)
                foreach (var item in members)
                    selected.Add(item.Index);
            else
                foreach (var item in members.Where(item => item.Word))
                    selected.Add(item.Index);
        }
        return selected;
    }
}
