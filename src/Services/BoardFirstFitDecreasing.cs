namespace ShadowBoardDesigner.Services;

internal static class BoardFirstFitDecreasing
{
    internal static (int[] Items, bool Vertical, bool Fixed)[] BuildRows(
        (int[] Items, bool Vertical, bool Fixed)[] source,
        BoardAutomaticArrangement.Entry[] entries,
        double availableWidth,
        double availableHeight,
        double rowGap)
    {
        // Rows whose Fixed flag is false are kept as they stand, minus items with empty position
        // limits; rows left empty are dropped.
        var fixedRows = source
            .Where(row => !row.Fixed)
            .Select(row => (Items: row.Items.Where(index => !entries[index].PositionLimits.IsEmpty).ToArray(), row.Vertical, row.Fixed))
            .Where(row => row.Items.Length != 0)
            .ToArray();

        // Kept rows use their tallest item when Vertical, otherwise stacked heights plus both
        // neighbours' frame offsets per adjacent pair.
        var usedHeight = fixedRows.Sum(row => row.Vertical
            ? row.Items.Max(index => entries[index].AlignedSize.Height)
            : row.Items.Sum(index => entries[index].AlignedSize.Height) + row.Items.Zip(row.Items.Skip(1), (a, b) => entries[a].FrameOffset + entries[b].FrameOffset).Sum());
        var rows = new List<Row>();

        // Items from rows flagged Fixed are repacked once each, tallest then widest first. Ties
        // fall back to original position and then index, so the order is deterministic.
        foreach (var index in source
            .Where(row => row.Fixed)
            .SelectMany(row => row.Items)
            .Distinct()
            .Where(index => !entries[index].PositionLimits.IsEmpty)
            .OrderByDescending(index => entries[index].AlignedSize.Height)
            .ThenByDescending(index => entries[index].AlignedSize.Width)
            .ThenBy(index => entries[index].Original.Top)
            .ThenBy(index => entries[index].Original.Left)
            .ThenBy(index => index))
        {
            var size = entries[index].AlignedSize;
            // The 1e-6 tolerance keeps exact fits from failing on floating-point rounding.
            if (size.Width > availableWidth + 0.000001 || size.Height > availableHeight + 0.000001)
                continue;

            Row? target = null;
            var targetIndex = 0;
            // Orders a row by original horizontal centre, with index as tiebreak, so BinarySearch
            // never reports an equal item.
            var comparer = Comparer<int>.Create((first, last) => (entries[first].Original.Left + entries[first].Original.Width / 2, first).CompareTo(
                (entries[last].Original.Left + entries[last].Original.Width / 2, last)));
            foreach (var row in rows)
            {
                var insertionIndex = row.Items.BinarySearch(index, comparer);
                if (insertionIndex < 0) insertionIndex = ~insertionIndex;

                var previous = -1;
                var overlap = 0.0;
                for (int item = 0; item <= row.Items.Count; item++)
                {
                    var next = item == insertionIndex ? index : row.Items[item < insertionIndex ? item : item - 1];
                    if (previous >= 0) overlap = Math.Max(overlap, entries[previous].FrameOffset + entries[next].FrameOffset);
                    previous = next;
                }
                // Charges the worst neighbour offset on every gap. For example, 3 items plus the
                // new one give 3 gaps, so an overlap of 2 adds 6.
                if (row.UsedWidth + size.Width + overlap * row.Items.Count <= availableWidth + 0.000001)
                {
                    target = row;
                    targetIndex = insertionIndex;
                    break;
                }
            }

            if (target == null)
            {
                if (usedHeight + size.Height + Math.Max(0, fixedRows.Length + rows.Count) * rowGap > availableHeight + 0.000001)
                    continue;
                rows.Add(target = new());
                // The first item is the row's tallest because of the descending height order.
                usedHeight += size.Height;
                targetIndex = 0;
            }

            target.Items.Insert(targetIndex, index);
            target.UsedWidth += size.Width;
        }

        // Rows are ordered top to bottom by the mean original vertical centre of their items.
        return fixedRows
            .Concat(rows.Select(row => (Items: row.Items.ToArray(), Vertical: true, Fixed: true)))
            .OrderBy(row => row.Items.Average(index => entries[index].Original.Top + entries[index].Original.Height / 2))
            .ToArray();
    }

    private sealed class Row
    {
        internal readonly List<int> Items = new();
        internal double UsedWidth;
    }
}
