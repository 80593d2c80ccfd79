using System.Windows;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Places tool outlines on a board in rows and bands while keeping their relative order
/// and the required clearances to the board edge, to each other and to obstacles.
/// </summary>
internal static class BoardAutomaticArrangement
{
    /// <summary>
    /// One tool to place. AlignedSize is the footprint that gets placed, PositionLimits bounds its
    /// top-left corner, and CanPlace tests a top-left corner. FrameOffset is this tool's half of
    /// the clearance to a neighbour.
    /// </summary>
    internal sealed record Entry(
        Rect Original,
        Size AlignedSize,
        bool IsCircle,
        double FrameOffset,
        Rect PositionLimits,
        Func<Point, bool> CanPlace);

    /// <summary>
    /// Fixed area on the board. The tools' own original rectangles are also turned into this shape
    /// when candidate spots are built.
    /// </summary>
    internal sealed record Obstacle(Rect Bounds, double FrameOffset);

    /// <summary>
    /// Tally built by AddOverlap: conflicts counts clearance checks that fall short by more than
    /// 1e-6, shortfall sums by how much they fall short.
    /// </summary>
    private struct OverlapCost
    {
        public int conflicts;
        public double shortfall;
    }

    /// <summary>
    /// Returns one entry per tool: the new top-left corner, or null where the tool keeps its
    /// original rectangle. Circles get a value only through band alignment. With rectanglePacking
    /// the whole job goes to BoardRectanglePacking, after circle bands are found.
    /// </summary>
    internal static Point?[] Arrange(
        Rect area,
        Entry[] entries,
        Obstacle[] obstacles,
        double boardOffset,
        double unitsPerMm,
        bool firstFitDecreasing = false,
        bool rectanglePacking = false,
        bool keepOriginalLayout = false)
    {
        var originals = entries.Select(entry => entry.Original).ToArray();
        var centers = originals.Select(Center).ToArray();
        // Neighbours that candidate spots are computed against: every tool's original rectangle
        // plus the obstacles. These rectangles stay fixed while tools move.
        var nearby = entries.Select(entry => new Obstacle(entry.Original, entry.FrameOffset))
            .Concat(obstacles).ToArray();
        var targets = centers.ToArray();
        // Order rules per tool. Rules come in mirrored pairs: (other, axis, -1) on the earlier
        // tool and (other, axis, +1) on the later one, so each side can check its own centre
        // against the other's.
        var priorities = new List<(int Entry, bool Horizontal, int Direction)>[entries.Length];
        for (var index = 0; index < priorities.Length; index++)
            priorities[index] = [];
        var nonCircularEntries = Enumerable.Range(0, entries.Length)
            .Where(index => !entries[index].IsCircle).ToArray();
        var linearBands = BuildLinearBands(nonCircularEntries, horizontal: true);
        var bands = FindCircleBands().ToArray();
        if (rectanglePacking)
            return BoardRectanglePacking.Arrange(area, entries, obstacles, unitsPerMm, bands);
        (int[] Indices, bool Horizontal, bool FirstFit)[] rows =
            linearBands.Select(band => (Indices: band, Horizontal: true, FirstFit: true))
            .Concat(bands.Select(band => (Indices: band.Indices, Horizontal: band.Horizontal, FirstFit: false)))
            .OrderBy(row => row.Indices.Average(index => centers[index].Y)).ToArray();
        // Inset from every board edge: the board offset plus the largest tool clearance, or just
        // the board offset when there are no tools.
        var margin = boardOffset + entries.Select(entry => entry.FrameOffset).DefaultIfEmpty(0).Max();
        if (firstFitDecreasing)
        {
            // Spacing between packed tools is twice the largest clearance, which is enough for any
            // two tools side by side.
            var separation = Math.Max(0, 2 * entries.Select(entry => entry.FrameOffset).DefaultIfEmpty(0).Max());
            rows = BoardFirstFitDecreasing.BuildRows(rows, entries,
                area.Width - 2 * margin, area.Height - 2 * margin, separation);
        }
        // Row of each tool, -1 when no row holds it. After first-fit packing, tools it leaves out
        // keep -1 and are excluded from order rules and moves.
        var rowOf = Enumerable.Repeat(-1, entries.Length).ToArray();
        for (var row = 0; row < rows.Length; row++)
            foreach (var index in rows[row].Indices)
                rowOf[index] = row;

        var y = area.Top + margin;
        var availableHeight = Math.Max(0, area.Height - 2 * margin);
        // Horizontal rows are as tall as their tallest tool. Vertical circle bands stack their
        // tools, so their height is the sum of heights plus both clearances for each adjacent
        // pair.
        var rowHeights = rows.Select(row => row.Horizontal
                ? row.Indices.Max(index => entries[index].AlignedSize.Height)
                : row.Indices.Sum(index => entries[index].AlignedSize.Height) +
                    row.Indices.Zip(row.Indices.Skip(1),
                        (first, last) => entries[first].FrameOffset + entries[last].FrameOffset).Sum())
            .ToArray();
        // Rows share the free height evenly. Example: 300 available, rows 80+100, three rows give
        // a gap of (300-180)/2 = 60. This value can go negative, and then rows overlap their
        // targets.
        var rowGap = rows.Length > 1
            ? (availableHeight - rowHeights.Sum()) / (rows.Length - 1)
            : 0;
        // A lone row is centred in the height it has.
        if (rows.Length == 1)
            y += (availableHeight - rowHeights[0]) / 2;
        for (var rowIndex = 0; !keepOriginalLayout && rowIndex < rows.Length; rowIndex++)
        {
            var row = rows[rowIndex];
            // Largest combined clearance of any adjacent pair in the row, or 0 for a single tool.
            var pairClearance = row.Indices.Skip(1).Select((index, position) =>
                    entries[row.Indices[position]].FrameOffset + entries[index].FrameOffset)
                .DefaultIfEmpty().Max();
            var lineLength = row.Indices.Sum(index => Length(index, row.Horizontal));
            // A strip at least 19 mm wide is kept free at the left and right ends of horizontal
            // rows. It falls back to the margin when the row plus clearances would not fit.
            // Example: 10 units per mm gives 190 units.
            var knurlLength = Math.Max(19 * unitsPerMm, margin);
            var preserveOuterKnurling = row.Horizontal;
            if (preserveOuterKnurling && lineLength + pairClearance * (row.Indices.Length - 1) >
                    area.Width - 2 * knurlLength)
                knurlLength = margin;
            // Horizontal rows run from edge strip to edge strip. Vertical bands run within their
            // own row's height.
            var start = preserveOuterKnurling
                ? area.Left + knurlLength
                : y;
            var end = preserveOuterKnurling
                ? area.Right - knurlLength
                : y + rowHeights[rowIndex];
            var gap = row.Indices.Length > 1
                ? (end - start - lineLength) / (row.Indices.Length - 1) : 0;
            if (row.Indices.Length == 1)
                start += (end - start - lineLength) / 2;
            // First-fit rows use the row's bottom edge as their across position, so tools line up
            // on their lower edge. Other horizontal rows use the row centre, and vertical bands
            // use the board's horizontal centre.
            var acrossCenter = row.FirstFit
                ? y + rowHeights[rowIndex]
                : preserveOuterKnurling ? y + rowHeights[rowIndex] / 2 : area.Left + area.Width / 2;
            // Pulls the gap and start into what every tool's limits allow. The gap is never made
            // smaller than the clearance, or the spread gap if that is smaller.
            if (row.FirstFit)
                FitRow(row.Indices, true, Math.Min(pairClearance, gap), ref gap, ref start, ref acrossCenter);

            for (var i = 0; i < row.Indices.Length; i++)
            {
                var entry = row.Indices[i];
                var along = start + Length(entry, row.Horizontal) / 2;
                // In first-fit rows the target centre is lifted by half the height from the bottom
                // edge.
                targets[entry] = row.Horizontal
                    ? new Point(along, row.FirstFit ? acrossCenter - entries[entry].AlignedSize.Height / 2 : acrossCenter)
                    : new Point(acrossCenter, along);
                start += Length(entry, row.Horizontal) + gap;
                // Neighbours in a row must keep their left-to-right or top-to-bottom order.
                if (i > 0) AddPriority(row.Indices[i - 1], entry, row.Horizontal);
            }
            y += rowHeights[rowIndex] + rowGap;
        }
        // Row order is tied from the first tool of each linear row to the next, top to bottom.
        for (var row = 1; row < linearBands.Length; row++)
            AddPriority(linearBands[row - 1][0], linearBands[row][0], horizontal: false);

        var placements = originals.ToArray();
        var moved = new Point?[entries.Length];
        // Circle bands that run the same way and are more than 3 mm apart across their axis keep
        // that order, judged by the centres of their first tools.
        for (var first = 0; first < bands.Length; first++)
            for (var second = first + 1; second < bands.Length; second++)
        {
            var (firstBand, firstHorizontal) = bands[first];
            var (secondBand, secondHorizontal) = bands[second];
            if (firstHorizontal != secondHorizontal)
                continue;
            var horizontal = !firstHorizontal;
            var firstEntry = firstBand[0];
            var secondEntry = secondBand[0];
            if (Math.Abs(Along(centers[firstEntry], horizontal) -
                    Along(centers[secondEntry], horizontal)) <= 3 * unitsPerMm)
                continue;
            if (Along(centers[firstEntry], horizontal) < Along(centers[secondEntry], horizontal))
                AddPriority(firstEntry, secondEntry, horizontal);
            else
                AddPriority(secondEntry, firstEntry, horizontal);
        }
        // First alignment of circle bands. It runs before the rules from overlapping neighbours
        // are added, so only row and band rules limit it.
        foreach (var (band, horizontal) in bands)
            AlignBand(band, horizontal);
        // Each entry keeps its order relative to the nearest overlapping neighbour
        // that follows it along each axis.
        for (var first = 0; first < entries.Length; first++)
            foreach (var horizontal in new[] { true, false })
            {
                // Nearest later tool along this axis whose original extent across the axis
                // overlaps by at least 15% of the smaller tool's extent. Tools that touch only
                // slightly impose no order.
                var nearest = Enumerable.Range(0, entries.Length)
                    .Where(other => other != first &&
                        Along(centers[other], horizontal) > Along(centers[first], horizontal) + 1e-6 &&
                        Math.Min(horizontal ? originals[first].Bottom : originals[first].Right,
                            horizontal ? originals[other].Bottom : originals[other].Right) -
                        Math.Max(horizontal ? originals[first].Top : originals[first].Left,
                            horizontal ? originals[other].Top : originals[other].Left) >=
                        0.15 * Math.Min(horizontal ? originals[first].Height : originals[first].Width,
                            horizontal ? originals[other].Height : originals[other].Width))
                    .OrderBy(other => Along(centers[other], horizontal) - Along(centers[first], horizontal))
                    .FirstOrDefault(-1);
                if (nearest >= 0)
                    AddPriority(first, nearest, horizontal);
            }
        // First-fit packing: a target corner is taken directly when it lies within the limits and
        // CanPlace accepts it.
        if (firstFitDecreasing)
            for (var index = 0; index < entries.Length; index++)
            {
                if (entries[index].IsCircle || rowOf[index] < 0) continue;
                var topLeft = targets[index] -
                    new Vector(entries[index].AlignedSize.Width / 2, entries[index].AlignedSize.Height / 2);
                if (entries[index].PositionLimits.Contains(topLeft) &&
                        entries[index].CanPlace(topLeft))
                {
                    placements[index] = new Rect(topLeft, entries[index].AlignedSize);
                    moved[index] = topLeft;
                }
            }

        var candidatePositions = Enumerable.Range(0, entries.Length)
            .Select(index => entries[index].IsCircle ? Array.Empty<Point>() : CandidatePositions(index))
            .ToArray();
        var largestFirst = Enumerable.Range(0, entries.Length)
            .OrderByDescending(index => originals[index].Width * originals[index].Height).ToArray();
        // At most five rounds of improvement, switching between largest-first and smallest-first
        // order each round. The loop stops early once a round changes nothing.
        for (var round = 0; round < 5; round++)
        {
            var changed = false;
            foreach (var index in round % 2 == 0 ? largestFirst : Enumerable.Reverse(largestFirst))
            {
                if (entries[index].IsCircle) continue;
                // A tool that has not moved starts with the worst possible cost, so any allowed
                // candidate wins. A moved tool must beat its current spot.
                var bestCost = moved[index] is null
                    ? (Conflicts: int.MaxValue, Shortfall: double.PositiveInfinity,
                        Cost: double.PositiveInfinity)
                    : Evaluate(index, placements[index]);
                Point? best = moved[index];
                foreach (var position in candidatePositions[index])
                {
                    var bounds = new Rect(position, entries[index].AlignedSize);
                    if (!SatisfiesPriorities(index, bounds)) continue;
                    var cost = Evaluate(index, bounds);
                    // Tuples compare in member order: fewer conflicts first, then less shortfall
                    // (rounded to 6 places), then distance to the target.
                    if (cost.CompareTo(bestCost) >= 0) continue;
                    bestCost = cost;
                    best = position;
                }
                if (best != moved[index])
                {
                    moved[index] = best;
                    if (best is { } value)
                        placements[index] = new Rect(value, entries[index].AlignedSize);
                    changed = true;
                }
            }
            if (!changed)
                break;
        }

        // Bands are aligned again against the final spots of the other tools.
        foreach (var (band, horizontal) in bands)
            AlignBand(band, horizontal);
        // Moves that break an order preference are undone until none is left.
        for (var pass = 0; pass < entries.Length; pass++)
        {
            var removedConflict = false;
            for (var entry = 0; entry < entries.Length; entry++)
                foreach (var rule in priorities[entry])
                {
                    var delta = rule.Direction * (
                        Along(Center(placements[entry]), rule.Horizontal) -
                        Along(Center(placements[rule.Entry]), rule.Horizontal));
                    // A rule holds only when the later tool is ahead by at least 1e-6. Equal
                    // centres count as broken.
                    if (delta >= 1e-6) continue;
                    foreach (var conflicted in new[] { entry, rule.Entry })
                        if (moved[conflicted] is not null)
                        {
                            moved[conflicted] = null;
                            placements[conflicted] = originals[conflicted];
                            removedConflict = true;
                        }
                }
            if (!removedConflict)
                return moved;
        }
        return moved;

        double Length(int index, bool horizontal) =>
            horizontal ? entries[index].AlignedSize.Width : entries[index].AlignedSize.Height;

        void FitRow(int[] band, bool horizontal, double minimumGap, ref double gap, ref double start, ref double across)
        {
            // Leaves gap, start and across as they are when any tool has no allowed position.
            if (band.Any(index => entries[index].PositionLimits.IsEmpty))
                return;
            var spans = new (double Low, double High)[band.Length];
            var offset = 0.0;
            var crossLow = double.NegativeInfinity;
            var crossHigh = double.PositiveInfinity;
            for (var i = 0; i < band.Length; i++)
            {
                var index = band[i];
                var limits = entries[index].PositionLimits;
                var size = Length(index, !horizontal);
                // The allowed range for the start of each tool, shifted back by the lengths of the
                // tools before it. This makes all ranges refer to the row start, with gaps not yet
                // counted.
                spans[i] = (Along(limits.TopLeft, horizontal) - offset, Along(limits.BottomRight, horizontal) - offset);
                // Bounds for the across value, which is the bottom edge. Each tool adds its own
                // height to its top limit, and the bounds are intersected across the row.
                crossLow = Math.Max(crossLow, Along(limits.TopLeft, !horizontal) + size);
                crossHigh = Math.Min(crossHigh, Along(limits.BottomRight, !horizontal) + size);
                offset += Length(index, horizontal);
            }
            if (crossLow <= crossHigh)
                across = Math.Clamp(across, crossLow, crossHigh);
            var lowestGap = minimumGap;
            var highestGap = double.PositiveInfinity;
            for (var first = 0; first < spans.Length; first++)
            {
                if (spans[first].Low > spans[first].High)
                    return;
                for (var second = first + 1; second < spans.Length; second++)
                {
                    // Two tools i and j apart need gap*(j-i) to lie between low[j]-high[i] and
                    // high[j]-low[i]. Dividing by the distance gives the bounds on the gap.
                    lowestGap = Math.Max(lowestGap, (spans[second].Low - spans[first].High) / (second - first));
                    highestGap = Math.Min(highestGap, (spans[second].High - spans[first].Low) / (second - first));
                }
            }
            if (lowestGap > highestGap)
                return;
            gap = Math.Clamp(gap, lowestGap, highestGap);
            var selectedGap = gap;
            var earliest = spans.Select((span, index) => span.Low - index * selectedGap).Max();
            var latest = spans.Select((span, index) => span.High - index * selectedGap).Min();
            // The start is kept in the range where every tool fits with the chosen gap. If the
            // range is empty, the earliest start wins.
            start = Math.Clamp(start, earliest, Math.Max(earliest, latest));
        }

        int[][] BuildLinearBands(int[] indices, bool horizontal)
        {
            double Low(int index) => horizontal ? originals[index].Top : originals[index].Left;
            double High(int index) => horizontal ? originals[index].Bottom : originals[index].Right;
            double Extent(int index) => horizontal ? originals[index].Height : originals[index].Width;

            var result = new List<List<int>>();
            foreach (var index in indices.OrderBy(index => Along(centers[index], !horizontal)))
            {
                var last = result.LastOrDefault();
                // A tool joins the current row when its extent across the row overlaps every
                // member's by at least 22% of the smallest extent.
                if (last is not null &&
                    Math.Min(High(index), last.Min(High)) - Math.Max(Low(index), last.Max(Low)) >=
                        0.22 * Math.Min(Extent(index), last.Min(Extent)))
                    last.Add(index);
                else
                    result.Add([index]);
            }
            return result.Select(band => band.OrderBy(index => Along(centers[index], horizontal)).ToArray()).ToArray();
        }

        IEnumerable<(int[] Indices, bool Horizontal)> FindCircleBands()
        {
            var remaining = Enumerable.Range(0, entries.Length).Where(index => entries[index].IsCircle).ToHashSet();
            while (remaining.Count >= 2)
            {
                var chosen = new[] { true, false }.SelectMany(horizontal => remaining.Select(seed =>
                {
                    var seedCenter = centers[seed];
                    var diameter = Length(seed, horizontal);
                    // Circles whose across offset from the seed is within 35% of the seed's
                    // diameter, limited to between 2 mm and 6 mm.
                    var line = remaining.Where(index =>
                        Math.Abs(Along(centers[index], !horizontal) - Along(seedCenter, !horizontal)) <=
                        Math.Clamp(0.35 * diameter, 2 * unitsPerMm, 6 * unitsPerMm)).OrderBy(
                        index => Along(centers[index], horizontal)).ToArray();

                    bool Adjacent(int left, int right)
                    {
                        var distance = Along(centers[right], horizontal) - Along(centers[left], horizontal);
                        var clearance = distance - (Length(left, horizontal) + Length(right, horizontal)) / 2;
                        var offset = Math.Abs(Along(centers[right], !horizontal) - Along(centers[left], !horizontal));
                        // Neighbours stay in a band only when the line between them is mostly
                        // along the axis (more than 1.5 times the offset) and the gap between
                        // their edges is at most the larger of 12 mm and the seed diameter.
                        return distance > 1.5 * offset && clearance <= Math.Max(12 * unitsPerMm, diameter);
                    }

                    var from = Array.IndexOf(line, seed);
                    var to = from;
                    while (from > 0 && Adjacent(line[from - 1], line[from])) from--;
                    while (to < line.Length - 1 && Adjacent(line[to], line[to + 1])) to++;
                    var selected = line[from..(to + 1)];
                    var across = selected.Average(index => Along(centers[index], !horizontal));
                    var spread = selected.Sum(index => Math.Abs(Along(centers[index], !horizontal) - across));
                    return (Indices: selected, Horizontal: horizontal, Spread: spread);
                })).OrderByDescending(choice => choice.Indices.Length).ThenBy(choice => choice.Spread)
                    .ThenBy(choice => choice.Indices[0]).First();
                if (chosen.Indices.Length < 2)
                    break;
                remaining.ExceptWith(chosen.Indices);
                yield return (chosen.Indices, chosen.Horizontal);
            }
            // Circles that are left over become single bands, ordered by position.
            foreach (var index in remaining
                .OrderBy(index => centers[index].Y).ThenBy(index => centers[index].X))
                yield return ([index], true);
        }

        void AddPriority(int first, int last, bool horizontal)
        {
            // In first-fit mode, tools with no row take part in no order rules.
            if (firstFitDecreasing && (rowOf[first] < 0 || rowOf[last] < 0))
                return;
            // Rows from first-fit packing set the order: the tool in the lower-numbered row must
            // come first along the vertical axis, whatever their centres are.
            if (firstFitDecreasing && rowOf[first] != rowOf[last])
            {
                if (rowOf[first] > rowOf[last])
                    (first, last) = (last, first);
                horizontal = false;
            }
            else if (Along(centers[last], horizontal) - Along(centers[first], horizontal) < 1e-6)
                return;
            // Only the earlier side is checked because pairs are always added together.
            if (priorities[first].Contains((last, horizontal, -1)))
                return;
            priorities[first].Add((last, horizontal, -1));
            priorities[last].Add((first, horizontal, 1));
        }

        bool SatisfiesPriorities(int index, Rect bounds)
        {
            var center = Center(bounds);
            return priorities[index].All(rule => rule.Direction * (Along(center, rule.Horizontal) -
                Along(Center(placements[rule.Entry]), rule.Horizontal)) >= 1e-6);
        }

        Point[] CandidatePositions(int index)
        {
            if (firstFitDecreasing && rowOf[index] < 0)
                return [];
            var size = entries[index].AlignedSize;
            var limits = entries[index].PositionLimits;
            if (limits.IsEmpty) return [];
            var half = new Vector(size.Width / 2, size.Height / 2);
            var current = centers[index];
            var points = new HashSet<Point>();
            void add(Point goal)
            {
                // Outside the original layout mode a tool stays on its row axis.
                if (!keepOriginalLayout)
                    goal.Y = targets[index].Y;
                var point = new Point(
                    Math.Clamp(goal.X - half.X, limits.Left, limits.Right),
                    Math.Clamp(goal.Y - half.Y, limits.Top, limits.Bottom));
                if (!keepOriginalLayout &&
                    Math.Abs(point.Y + half.Y - targets[index].Y) > 1e-6)
                    return;
                if (!points.Contains(point) && entries[index].CanPlace(point))
                    points.Add(point);
            }
            add(current);
            add(targets[index]);
            add(current + (targets[index] - current) / 2);
            // Seventeen evenly spaced points across the horizontal limits, giving coverage where
            // no neighbour offers a spot.
            for (var step = 0; step <= 16; step++)
                add(new Point(limits.Left + limits.Width * step / 16 + half.X, targets[index].Y));
            add(new Point(targets[index].X, current.Y));
            add(new Point(current.X, targets[index].Y));
            // Positions just clear of each neighbouring tool or obstacle.
            foreach (var other in nearby)
            {
                // The tool's own original rectangle is skipped. Another tool with an identical
                // rectangle is skipped as well.
                if (other.Bounds == originals[index])
                    continue;
                var gap = entries[index].FrameOffset + other.FrameOffset;
                add(new Point(other.Bounds.Left - gap - half.X, targets[index].Y));
                add(new Point(other.Bounds.Right + gap + half.X, targets[index].Y));
                if (keepOriginalLayout)
                {
                    add(new Point(targets[index].X, other.Bounds.Top - gap - half.Y));
                    add(new Point(targets[index].X, other.Bounds.Bottom + gap + half.Y));
                }
            }
            // Nearest to the target first. This order only affects which of two equal-cost spots
            // is kept.
            return points.OrderBy(point => (point + half - targets[index]).LengthSquared).ToArray();
        }

        bool AlignBand(int[] band, bool horizontal)
        {
            if (firstFitDecreasing && band.Any(index => rowOf[index] < 0))
                return false;
            if (band.Any(index => entries[index].PositionLimits.IsEmpty))
                return false;
            var minimumGap = band.Zip(band.Skip(1), (a, b) =>
                entries[a].FrameOffset + entries[b].FrameOffset).DefaultIfEmpty().Max();
            // Every member gets the same across centre: the average of the members' target
            // centres.
            var crossAxis = band.Average(index => Along(targets[index], !horizontal));
            var previous = band.Select(index => placements[index]).ToArray();
            var members = band.ToHashSet();
            var bestCost = (HasConflicts: true, Conflicts: int.MaxValue, Shortfall: double.PositiveInfinity,
                Error: double.PositiveInfinity);
            Rect[]? best = null;
            var candidate = new Rect[band.Length];
            var firstMinimum = Along(targets[band[0]], horizontal) - Length(band[0], horizontal) / 2;
            var lastEnd = Along(targets[band[^1]], horizontal) + Length(band[^1], horizontal) / 2;
            var firstPreferred = (firstMinimum + lastEnd) / 2;
            // Gap between the targets of the first and last members, never below the clearance.
            var originalGap = band.Length > 1 ? Math.Max(minimumGap,
                (lastEnd - firstMinimum - band.Sum(index => Length(index, horizontal))) / (band.Length - 1)) : 0;
            // Tries gaps from the original gap down to the clearance in five steps, then zero. It
            // stops at the first gap where a layout has no conflicts.
            foreach (var preferredGap in Enumerable.Range(0, 5)
                .Select(step => minimumGap + (originalGap - minimumGap) * step / 4)
                .Reverse().Append(0).Distinct())
            {
                if (!bestCost.HasConflicts)
                    break;
                var offsets = new double[band.Length];
                for (var i = 1; i < offsets.Length; i++)
                    offsets[i] = offsets[i - 1] + Length(band[i - 1], horizontal) + preferredGap;
                var low = double.NegativeInfinity;
                var high = double.PositiveInfinity;
                var crossLow = double.NegativeInfinity;
                var crossHigh = double.PositiveInfinity;
                for (var i = 0; i < band.Length; i++)
                {
                    var index = band[i];
                    var limits = entries[index].PositionLimits;
                    var objectHalf = Length(index, !horizontal) / 2;
                    // Range for the start of the band: intersect each member's limits after
                    // subtracting its offset.
                    low = Math.Max(low, Along(limits.TopLeft, horizontal) - offsets[i]);
                    high = Math.Min(high, Along(limits.BottomRight, horizontal) - offsets[i]);
                    crossLow = Math.Max(crossLow, Along(limits.TopLeft, !horizontal) + objectHalf);
                    crossHigh = Math.Min(crossHigh, Along(limits.BottomRight, !horizontal) + objectHalf);
                }
                if (low > high || crossLow > crossHigh)
                    continue;
                var lineLength = offsets[^1] + Length(band[^1], horizontal);
                var desired = firstPreferred - lineLength / 2;
                foreach (var first in Samples(low, high, desired))
                {
                    foreach (var across in Samples(crossLow, crossHigh, crossAxis))
                    {
                        var feasible = true;
                        for (var i = 0; i < band.Length; i++)
                        {
                            var index = band[i];
                            var offset = first + offsets[i];
                            var cross = across - Length(index, !horizontal) / 2;
                            var position = horizontal ? new Point(offset, cross) : new Point(cross, offset);
                            candidate[i] = new Rect(position, entries[index].AlignedSize);
                            // Order rules are checked only against tools outside the band. The
                            // band's internal order comes from how it is laid out.
                            if (!entries[index].CanPlace(position) ||
                                !priorities[index].Where(rule => !members.Contains(rule.Entry)).All(
                                    rule => rule.Direction * (Along(Center(candidate[i]), rule.Horizontal) -
                                        Along(Center(placements[rule.Entry]), rule.Horizontal)) >= 1e-6))
                            {
                                feasible = false;
                                break;
                            }
                        }
                        if (!feasible)
                            continue;
                        // Candidates are written into placements before cost is evaluated, so
                        // members are measured against each other. The saved previous spots are
                        // put back at the end when nothing was feasible.
                        for (var i = 0; i < band.Length; i++)
                            placements[band[i]] = candidate[i];
                        var costs = band.Select((index, number) => Evaluate(index, candidate[number])).ToArray();
                        var conflictSum = costs.Sum(cost => cost.Conflicts);
                        var candidateCost = (HasConflicts: conflictSum > 0, Conflicts: conflictSum,
                            Shortfall: costs.Sum(cost => cost.Shortfall),
                            Error: Math.Pow(first - desired, 2) +
                                4 * Math.Pow(across - crossAxis, 2) +
                                Math.Pow(originalGap - preferredGap, 2));
                        if (candidateCost.CompareTo(bestCost) < 0)
                        {
                            bestCost = candidateCost;
                            best = candidate.ToArray();
                        }
                    }
                }
            }
            for (var i = 0; i < band.Length; i++)
            {
                placements[band[i]] = best is null ? previous[i] : best[i];
                if (best is not null) moved[band[i]] = best[i].TopLeft;
            }
            return best is not null;
        }

        (int Conflicts, double Shortfall, double Cost) Evaluate(int index, Rect candidate)
        {
            OverlapCost cost;
            cost.conflicts = 0;
            cost.shortfall = 0;
            var gap = entries[index].FrameOffset;
            // Edge shortfall uses the edge that is closest.
            AddOverlap(boardOffset + gap -
                Math.Min(Math.Min(candidate.Left - area.Left, area.Right - candidate.Right),
                    Math.Min(candidate.Top - area.Top, area.Bottom - candidate.Bottom)), ref cost);
            for (var other = 0; other < placements.Length; other++)
                if (other != index)
                    AddOverlap(gap + entries[other].FrameOffset - Distance(candidate,
                        entries[index].IsCircle, placements[other], entries[other].IsCircle), ref cost);
            foreach (var obstacle in obstacles)
                AddOverlap(gap + obstacle.FrameOffset - Distance(candidate, entries[index].IsCircle,
                    obstacle.Bounds, false), ref cost);
            var center = Center(candidate);
            return (cost.conflicts,
                Math.Round(cost.shortfall, 6),
                (center - targets[index]).LengthSquared +
                    4 * Math.Pow(Math.Max(0, 19 * unitsPerMm - (candidate.Left - area.Left)), 2) +
                    4 * Math.Pow(Math.Max(0, 19 * unitsPerMm - (area.Right - candidate.Right)), 2));
        }
    }

    /// <summary>
    /// Clearance between two outlines, negative when they overlap. Circles use their width as the
    /// diameter. For two overlapping rectangles the result is the larger, which is the less
    /// negative, of the two axis separations.
    /// </summary>
    internal static double Distance(Rect a, bool aIsCircle, Rect b, bool bIsCircle)
    {
        if (aIsCircle && bIsCircle)
            return (Center(a) - Center(b)).Length - (a.Width + b.Width) / 2;
        if (aIsCircle || bIsCircle)
        {
            var circle = aIsCircle ? a : b;
            var rectangle = aIsCircle ? b : a;
            var center = Center(circle);
            var nearest = new Point(Math.Clamp(center.X, rectangle.Left, rectangle.Right),
                Math.Clamp(center.Y, rectangle.Top, rectangle.Bottom));
            return (center - nearest).Length - circle.Width / 2;
        }
        var dx = Math.Max(a.Left - b.Right, b.Left - a.Right);
        var dy = Math.Max(a.Top - b.Bottom, b.Top - a.Bottom);
        // Separated on both axes gives the corner distance. Example: dx 3 and dy 4 give 5.
        return dx > 0 || dy > 0 ? new Vector(Math.Max(0, dx), Math.Max(0, dy)).Length : Math.Max(dx, dy);
    }

    private static double Along(Point point, bool horizontal) =>
        horizontal ? point.X : point.Y;

    private static Point Center(Rect bounds) =>
        bounds.TopLeft + new Vector(bounds.Width / 2, bounds.Height / 2);

    /// <summary>
    /// The preferred value, clamped into range, followed by nine evenly spaced points from low to
    /// high inclusive, with repeats removed.
    /// </summary>
    internal static IEnumerable<double> Samples(double low, double high, double preferred) =>
        Enumerable.Range(0, 9).Select(i => low + (high - low) * i / 8).Prepend(Math.Clamp(preferred, low, high)).Distinct();

    private static void AddOverlap(double overlap, ref OverlapCost a)
    {
        if (overlap > 1e-6) { a.conflicts++; a.shortfall += overlap; }
    }
}
