using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Global layout optimizer for irregular tool contours. It repairs small overlaps with
/// local motions around each tool's original location, or, when the original layout is not
/// preferred, seeds that repair with a deterministic best-fit-decreasing packing plan.
/// Unavoidable overlaps are retained for user review rather than causing all previously
/// valid copies to be erased.
/// </summary>
internal static class IntelligentBoardArrangement
{
    private static Result ArrangeWithCirclePatterns(Rect board, Geometry material,
        Block[] blocks, Geometry[] obstacles, int budgetMilliseconds,
        bool preferOriginal, double unitsPerMm) {
        var clock = Stopwatch.StartNew();
        double unit = double.IsFinite(unitsPerMm) && unitsPerMm > 0.0 ? unitsPerMm : 1.0;
        // Only blocks flagged as circles whose primary variant has exactly one shape are treated
        // as pattern holes. Every other block goes to the general arrangement below.
        HashSet<int> circular = Enumerable.Range(0, blocks.Length).Where(
            index => blocks[index].Circle && blocks[index].Variants[0].Shapes.Length == 1).ToHashSet();
        HashSet<int> unpacked = circular.ToHashSet();
        var circlePlan = new List<Position>();
        List<Geometry> circleObstacles = new();
        // Circles are grouped by proximity in their original layout, so an existing cluster
        // keeps its grid while the groups as a whole are packed again.
        int relaxedPatterns = 0, retainedCircles = 0;
        while (unpacked.Count > 0)
        {
            int root = unpacked.Min();
            unpacked.Remove(root);
            List<int> cluster = new() { root };
            for (int read = 0; read < cluster.Count; read++)
            {
                foreach (int other in unpacked.ToArray())
                {
                    Rect current = blocks[cluster[read]].Original;
                    Rect candidate = blocks[other].Original;
                    var currentCenter = current.TopLeft + new Vector(current.Width / 2.0, current.Height / 2.0);
                    var candidateCenter = candidate.TopLeft + new Vector(candidate.Width / 2.0, candidate.Height / 2.0);
                    // Two circles join a cluster when their centres are within half the sum of
                    // their larger extents plus 30 mm. The BFS over the read index makes this
                    // transitive, so chains of nearby circles form one cluster.
                    bool contacting = (currentCenter - candidateCenter).Length
                        <= (Math.Max(current.Width, current.Height)
                            + Math.Max(candidate.Width, candidate.Height)) / 2.0
                        + 30.0 * unit;
                    if (!contacting) continue;
                    unpacked.Remove(other);
                    cluster.Add(other);
                }
            }

            Rect[] cells = cluster.Select(index => blocks[index].Original).ToArray();
            ExistingSelectionGrid grid = ExistingSelectionGrid.Detect(cells, unit);
            Rect originalBounds = cells.Aggregate(Rect.Union);
            double rimWidth = cluster.Max(index => {
                Shape shape = blocks[index].Variants[0].Shapes[0];
                // The hole's rim width is taken as frame size minus body size. The largest value
                // in the cluster sets the full spacing so that every pair keeps at least that
                // separation.
                return Math.Max(shape.Frame.Bounds.Width - shape.Body.Bounds.Width,
                    shape.Frame.Bounds.Height - shape.Body.Bounds.Height);
            });

            // When a cluster does not fit at the full rim separation, relax the spacing
            // (half, then none) before falling back to the original arrangement.
            Position[]? plan = null;
            double usedGap = rimWidth;
            // Distinct removes the duplicate when the rim width is zero, so the zero gap is not
            // tried twice.
            foreach (double gap in new[] {
                rimWidth, rimWidth / 2, 0.0 }.Distinct())
            {
                double[] xs = PackTracks(grid.Columns, horizontal: true, gap);
                double[] ys = PackTracks(grid.Rows, horizontal: false, gap);
                var centers = cells.Select((_, index) => new Point(xs[index], ys[index])).ToArray();
                Rect packed = cells.Select((rect, index) => new Rect(
                    centers[index].X - rect.Width / 2.0,
                    centers[index].Y - rect.Height / 2.0,
                    rect.Width, rect.Height)).Aggregate(Rect.Union);
                // The packed grid is centred on the original cluster's centre, so the group stays
                // where it was and only its internal spacing changes.
                Vector shift = new(
                    originalBounds.Left + originalBounds.Width / 2.0 - packed.Left - packed.Width / 2.0,
                    originalBounds.Top + originalBounds.Height / 2.0 - packed.Top - packed.Height / 2.0);
                Position[] candidate = cluster.Select((index, rank) => new Position(index, 0,
                    blocks[index].Variants[0].OriginalOrigin + (centers[rank] + shift
                        - (cells[rank].TopLeft + new Vector(cells[rank].Width / 2.0, cells[rank].Height / 2.0))))).ToArray();
                Rect allowed = candidate.Select(position => Translate(
                        blocks[position.Block].Variants[0].Shapes[0].Clearance, (Vector)position.Origin))
                    .Select(shape => shape.Bounds).Aggregate(Rect.Union);
                if (allowed.Width > board.Width || allowed.Height > board.Height) continue;
                // Clamping pulls the whole cluster inside the board. It was already rejected above
                // when it is larger than the board, so the clamp range is never inverted.
                Vector correction = new(Math.Clamp(allowed.Left, board.Left, board.Right - allowed.Width) - allowed.Left,
                    Math.Clamp(allowed.Top, board.Top, board.Bottom - allowed.Height) - allowed.Top);
                candidate = candidate.Select(position => position with { Origin = position.Origin + correction }).ToArray();
                if (candidate.All(position => {
                        Vector offset = (Vector)position.Origin;
                        Shape shape = blocks[position.Block].Variants[0].Shapes[0];
                        Geometry clearance = Translate(shape.Clearance, offset);
                        if (!board.Contains(clearance.Bounds)
                            || !material.FillContains(clearance, 0.005 * unit, ToleranceType.Absolute)) return false;
                        Geometry body = Translate(shape.Body, offset);
                        // Only bodies are tested against obstacles and earlier clusters, while
                        // clearance is tested against the material. Frames of earlier clusters are
                        // already in circleObstacles when they kept the full gap.
                        return !obstacles.Concat(circleObstacles).Any(obstacle => Intersects(body, obstacle));
                    })) {
                    plan = candidate;
                    usedGap = gap;
                    break;
                }
            }
            if (plan is null)
            {
                // When no spacing fits, the cluster is left at its original places and counted as
                // unresolved and relaxed, rather than dropped.
                plan = cluster.Select(index => new Position(index, 0,
                    blocks[index].Variants[0].OriginalOrigin)).ToArray();
                retainedCircles += cluster.Count;
                ++relaxedPatterns;
                usedGap = 0.0;
            }
            else if (usedGap < rimWidth - 0.001 * unit)
            {
                ++relaxedPatterns;
            }
            circlePlan.AddRange(plan);
            foreach (Position position in plan)
            {
                Shape shape = blocks[position.Block].Variants[0].Shapes[0];
                circleObstacles.Add(Translate(
                    usedGap < rimWidth ? shape.Body : shape.Frame,
                    (Vector)position.Origin));
            }

            double[] PackTracks(int[][] tracks, bool horizontal, double spacing)
            {
                double[] sizes = tracks.Select(track => track.Max(slot =>
                    horizontal ? cells[slot].Width : cells[slot].Height)).ToArray();
                double[] result = new double[cluster.Count];
                double offset = 0.0;
                for (int track = 0; track < tracks.Length; track++)
                {
                    // Track centres are spaced by half of each neighbour's largest cell plus the
                    // gap. For example, sizes 10 and 14 with gap 4 give the second track at 16.
                    if (track > 0) offset += (sizes[track - 1] + sizes[track]) / 2.0 + spacing;
                    foreach (int slot in tracks[track]) result[slot] = offset;
                }
                return result;
            }
        }

        int[] movable = Enumerable.Range(0, blocks.Length).Where(index => !circular.Contains(index)).ToArray();
        // The time left is passed on, but never less than 100 ms, so the remaining blocks still
        // get a minimum search.
        Result others = movable.Length == 0 ? new(Array.Empty<Position>(), 0, 0, 0, 0, 0)
            : Arrange(board, material, movable.Select(index => blocks[index]).ToArray(),
                obstacles.Concat(circleObstacles).ToArray(),
                Math.Max(100, budgetMilliseconds - (int)clock.ElapsedMilliseconds), preferOriginal, unit);

        // Placed circles act as obstacles for the remaining blocks; circles left at their
        // original places are reported as unresolved.
        return new(others.Positions
            .Select(position => position with { Block = movable[position.Block] })
            .Concat(circlePlan).ToArray(),
            others.Placed + circlePlan.Count - retainedCircles, blocks.Length,
            others.Unresolved + retainedCircles, relaxedPatterns, others.UnalignedRows);

        bool Intersects(Geometry first, Geometry second) =>
            first.Bounds.IntersectsWith(second.Bounds)
            && Geometry.Combine(first, second, GeometryCombineMode.Intersect, null,
                0.005 * unit, ToleranceType.Absolute).GetArea(0.005 * unit, ToleranceType.Absolute) > 0.0001 * unit * unit;
    }

    internal static Result Arrange(Rect board, Geometry material, Block[] blocks,
        Geometry[] obstacles, int budgetMilliseconds = 2500, bool preferOriginal = true, double unitsPerMm = 1.0)
    {
        // Any qualifying circle routes the whole call through pattern packing. That method calls
        // Arrange again with no such blocks, so the recursion ends after one level.
        if (blocks.Any(block => block.Circle && block.Variants[0].Shapes.Length == 1))
            return ArrangeWithCirclePatterns(board, material, blocks, obstacles,
                budgetMilliseconds, preferOriginal, unitsPerMm);
        if (preferOriginal) return RepairNearOriginal(board, material, blocks, obstacles,
            budgetMilliseconds, unitsPerMm);
        Stopwatch clock = Stopwatch.StartNew();
        int budget = Math.Clamp(budgetMilliseconds, 100, 2500);
        // About a third of the budget, at most 750 ms, is reserved for the repair pass that always
        // follows the seed.
        int deadline = Math.Max(50, budget - Math.Min(750, budget / 3));
        Position[] best = Array.Empty<Position>();
        double bestWaste = double.PositiveInfinity;
        // The cache is keyed by block, variant and exact origin and shared across all orders and
        // attempts. It stops growing at 50000 entries to bound memory.
        Dictionary<(int Block, int Variant, Point Origin), bool> candidateCache = new();
        foreach (int[] order in new[]
        {
            Enumerable.Range(0, blocks.Length).OrderByDescending(block => blocks[block].Original.Width * blocks[block].Original.Height).ToArray(),
            Enumerable.Range(0, blocks.Length).OrderBy(block => blocks[block].Circle)
                .ThenByDescending(block => Math.Max(blocks[block].Original.Width, blocks[block].Original.Height)).ToArray(),
            Enumerable.Range(0, blocks.Length).OrderBy(block => blocks[block].Circle)
                .ThenBy(block => blocks[block].Original.Top).ThenBy(block => blocks[block].Original.Left).ToArray()
        })
        {
            for (int attempt = 0; attempt < 3 && clock.ElapsedMilliseconds < deadline; attempt++)
            {
                var free = new List<Rect> { board };
                foreach (Geometry geometry in obstacles) BoardCopyPacking.Split(free, geometry.Bounds);
                var plan = new List<Position>();
                foreach (int index in order)
                {
                    if (clock.ElapsedMilliseconds >= deadline) break;
                    Position? selected = null;
                    var bestRank = (double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
                    for (int variant = 0; variant < blocks[index].Variants.Length; variant++)
                    {
                        // Alternative variants are tried only when the primary variant found no
                        // place.
                        if (variant > 0 && selected?.Variant == 0) break;
                        Variant shape = blocks[index].Variants[variant];
                        foreach (Rect area in free)
                        {
                            if (clock.ElapsedMilliseconds >= deadline) break;
                            double lowX = Math.Max(area.Left, board.Left + shape.EdgeInset);
                            double lowY = Math.Max(area.Top, board.Top + shape.EdgeInset);
                            double highX = Math.Min(area.Right - shape.Size.Width, board.Right - shape.EdgeInset - shape.Size.Width);
                            double highY = Math.Min(area.Bottom - shape.Size.Height, board.Bottom - shape.EdgeInset - shape.Size.Height);
                            // The 1e-6 slack accepts areas that match the variant size exactly.
                            // The following line then collapses rounding-inverted ranges to a
                            // single point.
                            if (highX < lowX - 0.000001 || highY < lowY - 0.000001) continue;
                            highX = Math.Max(lowX, highX); highY = Math.Max(lowY, highY);
                            Rect original = blocks[index].Original;
                            var desired = new Point(original.Left + original.Width / 2.0 - shape.Size.Width / 2.0,
                                original.Top + original.Height / 2.0 - shape.Size.Height / 2.0);
                            foreach (Point origin in new[] { new Point(lowX, lowY), new Point(highX, lowY), new Point(lowX, highY),
                                new Point(highX, highY), new Point(Math.Clamp(desired.X, lowX, highX), Math.Clamp(desired.Y, lowY, highY)) }.Distinct())
                            {
                                double slopX = area.Width - shape.Size.Width, slopY = area.Height - shape.Size.Height;
                                double displacement = (origin - desired).LengthSquared;
                                // The first attempt favours the original place only when
                                // preferOriginal is set. The second favours the tightest fit, and
                                // the third sweeps top-left as a reading order.
                                var rank = attempt == 0 && preferOriginal
                                    ? (displacement, Math.Min(slopX, slopY), Math.Max(slopX, slopY))
                                    : attempt < 2
                                        ? (Math.Min(slopX, slopY), Math.Max(slopX, slopY), displacement)
                                        : (origin.Y, origin.X, displacement);
                                var key = (index, variant, origin);
                                // The rank test comes first, so the costly geometry check runs
                                // only for candidates that could win. The cache lookup is skipped
                                // for those that cannot.
                                if (rank.CompareTo(bestRank) >= 0
                                    || !candidateCache.TryGetValue(key, out bool fits))
                                {
                                    if (rank.CompareTo(bestRank) >= 0) continue;
                                    Matrix candidatePose = new(1, 0, 0, 1, origin.X, origin.Y);
                                    fits = shape.Shapes.All(candidateShape => {
                                        Geometry clearance = BoardRecessProfile.Transform(candidateShape.Clearance, candidatePose); // row-vector convention: p * M places the element at its absolute origin
                                        return board.Contains(clearance.Bounds)
                                            && material.FillContains(clearance, 0.005, ToleranceType.Absolute);
                                    });
                                    if (candidateCache.Count < 50000) candidateCache[key] = fits;
                                }
                                if (!fits) continue;
                                bestRank = rank;
                                selected = new Position(index, variant, origin);
                            }
                        }
                    }
                    if (selected is null) continue;
                    plan.Add(selected);
                    Size placed = blocks[index].Variants[selected.Variant].Size;
                    BoardCopyPacking.Split(free, new Rect(selected.Origin, placed));
                    // This pass is only a feasible seed for local repair, so cap the maximal
                    // rectangles it grows into (it otherwise dominates a large design's runtime).
                    if (free.Count > 1200)
                        free = free.OrderByDescending(rect => rect.Width * rect.Height).Take(1200).ToList();
                }
                double waste = Waste(plan);
                // More placed copies always wins. Waste only breaks ties between plans of equal
                // count.
                if (plan.Count > best.Length || (plan.Count == best.Length && waste < bestWaste)) { best = plan.ToArray(); bestWaste = waste; }
            }
        }
        return RepairNearOriginal(board, material, blocks, obstacles,
            Math.Max(100, budget - (int)clock.ElapsedMilliseconds), unitsPerMm, best);

        double Waste(List<Position> plan)
        {
            double waste = 0.0;
            var placed = plan.Select(position => (position.Block, position.Variant,
                Bounds: new Rect(position.Origin, blocks[position.Block].Variants[position.Variant].Size))).ToArray();
            for (int first = 0; first < placed.Length; first++)
            {
                var current = placed[first];
                Rect original = blocks[current.Block].Original;
                // Displacement counts fifty times more when the original layout is preferred.
                waste += (Center(current.Bounds) - Center(original)).Length * (preferOriginal ? 1.0 : 0.02);
                if (current.Variant > 0) waste += preferOriginal ? 20 : 1;
                for (int second = first + 1; second < placed.Length; second++)
                {
                    var other = placed[second];
                    Rect otherOriginal = blocks[other.Block].Original;
                    // Shared bottom or left edges within 1 unit earn a bonus, favouring tidy rows
                    // and columns.
                    if (Math.Abs(current.Bounds.Bottom - other.Bounds.Bottom) < 1.0
                        || Math.Abs(current.Bounds.Left - other.Bounds.Left) < 1.0)
                        waste -= 20.0;
                    bool sameRow = Math.Abs(original.Bottom - otherOriginal.Bottom)
                        < 0.3 * Math.Min(original.Height, otherOriginal.Height);
                    // Swapping the left-to-right order of two copies from the same original row is
                    // penalised heavily, and the same applies to column order below.
                    if (sameRow && (original.Left - otherOriginal.Left) * (current.Bounds.Left - other.Bounds.Left) < 0.0)
                        waste += preferOriginal ? 1000 : 10;
                    if (Math.Abs(original.Left - otherOriginal.Left) < 0.3 * Math.Min(original.Width, otherOriginal.Width)
                        && (original.Top - otherOriginal.Top) * (current.Bounds.Top - other.Bounds.Top) < 0.0)
                        waste += preferOriginal ? 1000 : 10;
                    if (preferOriginal && sameRow)
                        waste += Math.Abs(current.Bounds.Bottom - other.Bounds.Bottom - (original.Bottom - otherOriginal.Bottom));
                    if (blocks[current.Block].Circle && blocks[other.Block].Circle)
                        waste += (current.Bounds.TopLeft - other.Bounds.TopLeft).Length * 0.01;
                }
            }
            return waste;
        }
    }
    private static Vector[] ConflictExitTranslations(int index, Located[] located, Geometry[] obstacles, double unit) {
        var bounds = Bounds(located[index].Frames);
        var candidates = new HashSet<Vector>();
        // Each exit moves the bounds 0.05 mm past the obstacle's edge, so the result does not
        // count as touching.
        double separation = 0.05 * unit;
        foreach (Geometry obstacle in located.Where((_, other) => other != index)
                     .SelectMany(item => item.Frames).Concat(obstacles))
        {
            Rect rectangle = obstacle.Bounds;
            if (!bounds.IntersectsWith(rectangle)) continue;
            candidates.Add(new(rectangle.Left - bounds.Right - separation, 0));
            candidates.Add(new(rectangle.Right - bounds.Left + separation, 0));
            candidates.Add(new(0, rectangle.Top - bounds.Bottom - separation));
            candidates.Add(new(0, rectangle.Bottom - bounds.Top + separation));
        }
        // Only the 32 shortest nonzero exits are kept, which bounds the later geometry tests.
        return candidates.Where(shift => shift.LengthSquared > 1e-10)
            .OrderBy(shift => shift.LengthSquared).Take(32).ToArray();
    }

    private static Vector[] FreeSpaceTranslations(Rect board, Block[] blocks, Position[] positions,
        Located[] located, Geometry[] obstacles, int[] moving, Stopwatch clock, int deadline)
    {
        HashSet<int> members = moving.ToHashSet();
        Rect bounds = moving.SelectMany(index => located[index].Frames).Select(shape => shape.Bounds)
            .Aggregate(Rect.Union);
        double inset = moving.Max(index => blocks[index].Variants[positions[index].Variant].EdgeInset);
        Rect available = board;
        available.Inflate(-inset, -inset);
        // An empty list is returned when the moving group cannot fit inside the board shrunk by
        // the largest edge inset.
        if (available.IsEmpty || bounds.Width > available.Width || bounds.Height > available.Height)
            return Array.Empty<Vector>();
        var free = new List<Rect> { available };
        foreach (Rect rect in located.Where((_, index) => !members.Contains(index)).SelectMany(item => item.Frames)
                     .Concat(obstacles).Select(shape => shape.Bounds).Where(rect => available.IntersectsWith(rect)))
        {
            if (clock.ElapsedMilliseconds >= deadline) return Array.Empty<Vector>();
            BoardCopyPacking.Split(free, rect);
            // The free rectangles are capped at the 500 largest, which trades completeness for
            // bounded time.
            if (free.Count > 500) free = free.OrderByDescending(rect => rect.Width * rect.Height).Take(500).ToList();
        }
        var origins = new HashSet<Point>();
        foreach (Rect rect in free)
        {
            double maximumX = rect.Right - bounds.Width, maximumY = rect.Bottom - bounds.Height;
            if (maximumX < rect.Left || maximumY < rect.Top) continue;
            // Candidate origins are the clamped current place plus the four corners of each free
            // rectangle that can hold the group's bounds.
            origins.Add(new Point(Math.Clamp(bounds.Left, rect.Left, maximumX), Math.Clamp(bounds.Top, rect.Top, maximumY)));
            origins.Add(new Point(maximumX, rect.Top)); origins.Add(rect.TopLeft);
            origins.Add(new Point(maximumX, maximumY)); origins.Add(new Point(rect.Left, maximumY));
        }
        // Shortest moves come first, and ties prefer upward, then rightward. At most 80 are
        // returned.
        return origins.Select(origin => origin - bounds.TopLeft).Where(offset => offset.LengthSquared > 1e-10)
            .OrderBy(offset => offset.LengthSquared).ThenBy(offset => offset.Y)
            .ThenByDescending(offset => offset.X).Take(80).ToArray();
    }

    private static AlignmentPair[] FindGripPairs(Block[] blocks, Located[] located, double unit) {
        // Group single-contour holes of the same shape class whose edges line up across a
        // small wall. Only groups of exactly two become pairs whose grip axes are centred later;
        // every resulting move is validated against the board, the material and other copies.
        var unused = Enumerable.Range(0, blocks.Length).Where(index => !blocks[index].Circle && located[index].Bodies.Length == 1).ToHashSet();
        var neighborPairs = new List<AlignmentPair>();
        while (unused.Count > 0)
        {
            int seed = unused.Min(); unused.Remove(seed);
            var members = new List<int> { seed };
            for (int read = 0; read < members.Count; read++)
                foreach (int other in unused.ToArray())
                {
                    Rect a = Bounds(located[members[read]].Bodies), b = Bounds(located[other].Bodies);
                    bool tall = a.Height > a.Width * 1.8, wide = a.Width > a.Height * 1.8;
                    // Both hole shapes must fall in the same elongation class at an aspect ratio
                    // of 1.8.
                    if (tall != (b.Height > b.Width * 1.8) || wide != (b.Width > b.Height * 1.8)) continue;
                    bool horizontalNeighbors = tall || (!wide && Math.Abs(a.Left + a.Width / 2.0 - b.Left - b.Width / 2.0) >= Math.Abs(a.Top + a.Height / 2.0 - b.Top - b.Height / 2.0));
                    double shortCrossShift = horizontalNeighbors
                        ? Math.Min(Math.Abs(a.Top - b.Top), Math.Abs(a.Bottom - b.Bottom))
                        : Math.Min(Math.Abs(a.Left - b.Left), Math.Abs(a.Right - b.Right));
                    double gap = horizontalNeighbors
                        ? Math.Max(a.Left, b.Left) - Math.Min(a.Right, b.Right)
                        : Math.Max(a.Top, b.Top) - Math.Min(a.Bottom, b.Bottom);
                    double longSectionOverlap = horizontalNeighbors
                        ? Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top)
                        : Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
                    double overlapDenominator = horizontalNeighbors
                        ? Math.Min(a.Height, b.Height) : Math.Min(a.Width, b.Width);
                    // Neighbours are joined when the wall is at most 30 mm wide and the edges
                    // align within 1 mm, or within 30 mm when at least 60% of the shorter side
                    // runs alongside.
                    if (gap <= 30.0 * unit
                        && (shortCrossShift <= unit
                            || (shortCrossShift <= 30.0 * unit
                                && longSectionOverlap >= 0.6 * overlapDenominator))) { unused.Remove(other); members.Add(other); }
                }
            // Larger groups are ignored because centring a single axis is defined only for two.
            if (members.Count == 2)
            {
                Rect a = Bounds(located[members[0]].Bodies), b = Bounds(located[members[1]].Bodies);
                // The larger body stays as the anchor, and ties go to the first member.
                int anchor = a.Width * a.Height >= b.Width * b.Height ? members[0] : members[1];
                bool horizontalNeighbors = Math.Abs(a.Left + a.Width / 2.0 - b.Left - b.Width / 2.0) >= Math.Abs(a.Top + a.Height / 2.0 - b.Top - b.Height / 2.0);
                neighborPairs.Add(new AlignmentPair(anchor,
                    members.First(index => index != anchor),
                    horizontalNeighbors));
            }
        }
        return neighborPairs.ToArray();
    }

    private static void CenterGripPairs(Rect board, Geometry material, Geometry[] obstacles,
        AlignmentPair[] pairs, Position[] positions, Located[] located,
        Func<Position, Located> locate, double unit)
    {
        var clock = Stopwatch.StartNew();
        foreach (AlignmentPair pair in pairs)
        {
            // Grip centring has a fixed budget of 400 ms, independent of the caller's deadline.
            if (clock.ElapsedMilliseconds >= 400) break;
            int first = pair.Anchor, second = pair.Moving;
            if (located[first].Bodies.Length != 1 || located[second].Bodies.Length != 1) continue;
            Rect a = Bounds(located[first].Bodies), b = Bounds(located[second].Bodies);
            // A pair is centred only if an edge still lines up within 1 mm. Earlier passes may
            // have broken the alignment that FindGripPairs saw.
            if (Math.Min(Math.Abs(pair.HorizontalNeighbors ? a.Top - b.Top : a.Left - b.Left),
                Math.Abs(pair.HorizontalNeighbors ? a.Bottom - b.Bottom : a.Right - b.Right))
                > unit) continue;

            // ShaftMidpoint is given millimetre geometry, so delta is in millimetres and is scaled
            // back by unit along the axis.
            var toMillimetres = new Matrix(1.0 / unit, 0, 0, 1.0 / unit, 0, 0);
            var firstAxis = AutomaticRecessPlanner.ShaftMidpoint(
                BoardRecessProfile.Transform(located[first].Bodies[0], toMillimetres));
            var secondAxis = AutomaticRecessPlanner.ShaftMidpoint(
                BoardRecessProfile.Transform(located[second].Bodies[0], toMillimetres));
            if (firstAxis is null || secondAxis is null) continue;
            double delta = pair.HorizontalNeighbors
                ? secondAxis.Value.Y - firstAxis.Value.Y : secondAxis.Value.X - firstAxis.Value.X;
            if (Math.Abs(delta) < 0.1) continue;

            (Position First, Position Second, Located FirstShape, Located SecondShape)? best = null;
            double bestDisplacement = double.PositiveInfinity;
            // A ratio of 0.5 splits the move evenly, while 0 and 1 move only one member. The
            // smallest total squared move that is feasible wins.
            foreach (double ratio in new[] { 0.5, 0.0, 1.0 })
            {
                Vector axis = pair.HorizontalNeighbors
                    ? new Vector(0, unit) : new Vector(unit, 0);
                Vector firstMove = axis * (delta * ratio);
                Vector secondMove = axis * (delta * (ratio - 1.0));
                Position newFirst = positions[first] with { Origin = positions[first].Origin + firstMove };
                Position newSecond = positions[second] with { Origin = positions[second].Origin + secondMove };
                Located firstShape = locate(newFirst), secondShape = locate(newSecond);
                if (!LocationIsFeasible(firstShape) || !LocationIsFeasible(secondShape)
                    || Conflicts(firstShape.Frames, secondShape.Frames)) continue;
                double displacement = firstMove.LengthSquared + secondMove.LengthSquared;
                if (displacement >= bestDisplacement) continue;
                bestDisplacement = displacement;
                best = (newFirst, newSecond, firstShape, secondShape);
            }
            if (best is not null)
            {
                positions[first] = best.Value.First;
                positions[second] = best.Value.Second;
                located[first] = best.Value.FirstShape;
                located[second] = best.Value.SecondShape;
            }

            bool LocationIsFeasible(Located candidate) =>
                candidate.Clearance.All(shape => board.Contains(shape.Bounds)
                        && material.FillContains(shape, 0.005 * unit, ToleranceType.Absolute))
                && !Conflicts(candidate.Frames, obstacles
                    .Concat(located.Where((_, index) => index != first && index != second)
                        .SelectMany(item => item.Frames)));
        }

        bool Conflicts(Geometry[] first, IEnumerable<Geometry> second) =>
            first.Any(a => second.Any(b => a.Bounds.IntersectsWith(b.Bounds)
                && Geometry.Combine(a, b, GeometryCombineMode.Intersect, null,
                    0.01 * unit, ToleranceType.Absolute).GetArea() > 0.001 * unit * unit));
    }

    private static void ArrangeLayeredRows(Rect board, Geometry material, Block[] blocks,
        Geometry[] obstacles, Position[] positions, Located[] located,
        Func<Position, Located> locate, Stopwatch clock, int deadline, double unit)
    {
        if (blocks.Length < 2 || clock.ElapsedMilliseconds >= deadline) return;
        var indices = Enumerable.Range(0, blocks.Length).ToHashSet();
        var layers = new List<int[]>();
        while (indices.Count > 0)
        {
            int seed = indices.Min(); indices.Remove(seed);
            Rect seedBounds = blocks[seed].Original;
            int orientation = OrientationGroup(seed);
            var layer = new List<int> { seed };
            foreach (int other in indices.ToArray())
            {
                if (OrientationGroup(other) != orientation) continue;
                Rect otherBounds = blocks[other].Original;
                // Tall tools are grouped by a common bottom edge, while other tools are grouped by
                // vertical centre, with a slightly wider tolerance of 35% against 30%.
                double layerOffset = orientation == 1
                    ? Math.Abs(seedBounds.Bottom - otherBounds.Bottom)
                    : Math.Abs(seedBounds.Top + seedBounds.Height / 2.0
                        - otherBounds.Top - otherBounds.Height / 2.0);
                double tolerance = Math.Max(3.0 * unit,
                    Math.Min(seedBounds.Height, otherBounds.Height)
                    * (orientation == 1 ? 0.30 : 0.35));
                if (layerOffset > tolerance) continue;
                indices.Remove(other); layer.Add(other);
            }
            layers.Add(layer.ToArray());
        }

        // Layers are ordered from top to bottom. Within a layer every member is levelled on the
        // shared bottom edge of the bodies (on two lanes when the members already alternate);
        // the layers are then packed against each other as whole silhouettes.
        layers = layers.OrderBy(row => row.Max(index => blocks[index].Original.Bottom)).ToList();
        // The early return comes after sorting and only skips the work. With one layer there is
        // nothing to stack.
        if (layers.Count < 2) return;
        Dictionary<int, Vector> memberShifts = blocks.Select((_, index) => index)
            .ToDictionary(index => index, _ => default(Vector));
        foreach (int[] layer in layers.Where(row => row.Length > 1))
        {
            int[] ranked = layer.OrderBy(index => blocks[index].Original.Left).ToArray();
            int[] lane0 = ranked.Where((_, rank) => rank % 2 == 0).ToArray();
            int[] lane1 = ranked.Where((_, rank) => rank % 2 == 1).ToArray();
            // Two lanes are used only if each alternating subset is already level within 5 units
            // and the two subsets differ by more than 5. Otherwise the whole layer is levelled on
            // one bottom line.
            int[][] lanes = lane0.Length >= 2 && lane1.Length >= 2
                && lane0.Max(index => RowCoordinate(index)) - lane0.Min(index => RowCoordinate(index)) < 5 * unit
                && lane1.Max(index => RowCoordinate(index)) - lane1.Min(index => RowCoordinate(index)) < 5 * unit
                && Math.Abs(CommonCoordinate(lane0) - CommonCoordinate(lane1)) > 5 * unit
                ? new[] { lane0, lane1 } : new[] { ranked };
            foreach (int[] lane in lanes)
            {
                double shift = CommonCoordinate(lane);
                foreach (int index in lane) memberShifts[index] = new Vector(0, shift - RowCoordinate(index));
            }
        }
        Geometry[] silhouettes = layers.Select(layer =>
        {
            var group = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (int index in layer)
                foreach (Geometry shape in located[index].Frames)
                    group.Children.Add(Translate(shape, memberShifts[index]));
            return group;
        }).ToArray();
        var offsets = new Vector[layers.Count];
        var staggered = new Geometry[layers.Count];
        // Layers are processed bottom-up, because each layer's horizontal offset depends on the
        // already offset layer beneath it.
        for (int layer = layers.Count - 1; layer >= 0; layer--)
        {
            Rect boundary = silhouettes[layer].Bounds;
            double offset = 0;
            if (layer < layers.Count - 1)
            {
                Rect lower = silhouettes[layer + 1].Bounds;
                lower.Offset(offsets[layer + 1]);
                // The candidate offsets align the left edge, the right edge or the centre with the
                // layer below. The smallest one is used only if it stays within 10 to 35 units, or
                // 15% of the width, so a layer is never pulled far sideways to stagger.
                double choice = new[] { lower.Left - boundary.Left, lower.Right - boundary.Right,
                    lower.Left + lower.Width / 2.0 - boundary.Left - boundary.Width / 2.0
                }.OrderBy(Math.Abs).First();
                if (Math.Abs(choice) <= Math.Max(10.0 * unit, Math.Min(35.0 * unit, boundary.Width * 0.15)))
                    offset = choice;
            }
            // The offset also moves each silhouette's top to zero, so TryOffsets sees every layer
            // from a common start and returns absolute stacking positions.
            offsets[layer] = new Vector(offset, -boundary.Top);
            staggered[layer] = Translate(silhouettes[layer], offsets[layer]);
        }
        if (!ContourRowSpacing.TryOffsets(staggered,
            Enumerable.Range(0, layers.Count).ToArray(), unit, clock, out double[] packed, false, deadline)) return;
        var runs = new List<(int Start, int End, double Sum, double Weight)>();
        for (int layer = 0; layer < layers.Count; layer++) {
            // Weight is the member count, so a layer with many copies moves less than a sparse one
            // when runs are merged.
            double weight = layer == layers.Count - 1 ? 1e9 : layers[layer].Length;
            // Each run stores the weighted sum of the shift from packed to current top, so Sum /
            // Weight is the mean correction applied to every layer in the run.
            runs.Add((layer, layer, (silhouettes[layer].Bounds.Top - packed[layer]) * weight, weight));
            // Adjacent runs are merged (pool-adjacent-violators) until their weighted mean shifts
            // never decrease downward, so layer offsets stay monotone and rows never swap order.
            // The last layer's weight of 1e9 pins the bottom layer to its packed place, and the
            // others follow it.
            while (runs.Count >= 2 && runs[^2].Sum / runs[^2].Weight
                    > runs[^1].Sum / runs[^1].Weight) {
                var left = runs[^2]; var right = runs[^1];
                runs.RemoveRange(runs.Count - 2, 2);
                runs.Add((left.Start, right.End, left.Sum + right.Sum,
                    left.Weight + right.Weight));
            }
        }
        var layerTops = new double[layers.Count];
        foreach (var run in runs) for (int layer = run.Start; layer <= run.End; layer++)
            layerTops[layer] = packed[layer] + run.Sum / run.Weight;
        Position[] adjusted = positions.ToArray();
        for (int layer = 0; layer < layers.Count; layer++)
            foreach (int index in layers[layer])
                adjusted[index] = positions[index] with { Origin = positions[index].Origin + memberShifts[index] + offsets[layer] + new Vector(0, layerTops[layer]) };
        var shapes = adjusted.Select(locate).ToArray();
        if (shapes.Any(item => item.Clearance.Any(shape => !board.Contains(shape.Bounds)
            || !material.FillContains(shape, 0.005 * unit, ToleranceType.Absolute))))
            return;
        var obstructions = obstacles;
        for (int index = 0; index < shapes.Length; index++)
        {
            if (shapes[index].Frames.Any(shape => obstructions.Any(obstacle =>
                shape.Bounds.IntersectsWith(obstacle.Bounds)
                && Geometry.Combine(shape, obstacle, GeometryCombineMode.Intersect, null,
                    0.01 * unit, ToleranceType.Absolute).GetArea() > 0.001 * unit * unit))) return;
            for (int other = index + 1; other < shapes.Length; other++)
                if (shapes[index].Frames.Any(a => shapes[other].Frames.Any(b =>
                    a.Bounds.IntersectsWith(b.Bounds)
                    && Geometry.Combine(a, b, GeometryCombineMode.Intersect, null,
                        0.01 * unit, ToleranceType.Absolute).GetArea() > 0.001 * unit * unit))) return;
        }
        // Positions are committed only after every clearance, obstacle and pairwise frame check
        // has passed. Any failure above returns early and leaves the input untouched, so the layer
        // pass is all or nothing.
        for (int index = 0; index < positions.Length; index++) { positions[index] = adjusted[index]; located[index] = shapes[index]; }

        int OrientationGroup(int index) {
            Rect rect = blocks[index].Original;
            // 1 means tall, -1 means wide and 0 means neither. This is a 1.8 aspect ratio rule,
            // and only same-group members share a layer.
            return rect.Height > rect.Width * 1.8 ? 1
                : rect.Width > rect.Height * 1.8 ? -1 : 0;
        }
        double RowCoordinate(int index) => Bounds(located[index].Bodies).Bottom;
        double CommonCoordinate(int[] indices) {
            var values = indices.Select(RowCoordinate).Order().ToArray();
            // Lower median: for 4 values this takes index 1, so one outlier cannot move the level
            // line.
            return values[(values.Length - 1) / 2];
        }
    }

    private static Result RepairNearOriginal(Rect board, Geometry material, Block[] blocks,
        Geometry[] obstacles, int budgetMilliseconds, double unitsPerMm,
        Position[]? initial = null)
    {
        var clock = Stopwatch.StartNew();
        // The clamp keeps a negative remainder from the caller within the 100 ms floor.
        int budget = Math.Clamp(budgetMilliseconds, 100, 2500);
        double unit = double.IsFinite(unitsPerMm) && unitsPerMm > 0.0 ? unitsPerMm : 1.0;
        double tolerance = 0.005 * unit, areaTolerance = 0.0001 * unit * unit;
        Position[] positions = blocks.Select((block, index) =>
            new Position(index, 0, block.Variants[0].OriginalOrigin)).ToArray();
        if (initial is not null)
            foreach (Position position in initial) positions[position.Block] = position;
        Located[] located = positions.Select(Locate).ToArray();
        // Bodies that already overlap in the starting layout cannot be separated by moving them.
        // Those pairs are recorded so that the search only resolves new conflicts and merely
        // prices any deepening of an existing one.
        var existingBodyOverlaps = new HashSet<(int, int)>();
        for (int first = 0; first < blocks.Length; first++)
            for (int second = first + 1; second < blocks.Length; second++)
                if (located[first].Bodies.Any(a => located[second].Bodies.Any(b => Overlap(a, b) > areaTolerance)))
                    existingBodyOverlaps.Add((first, second));
        var profiles = new Dictionary<(int, int), LongitudinalProfile?>();
        // Row and pair setup gets at most 750 ms of the budget.
        int[][] staggerRows = BuildStaggerRows(blocks, profiles, clock, Math.Min(budget, 750), unit);
        AlignmentPair[] pairs = BuildObjectPairs(blocks, staggerRows, unit);
        foreach (AlignmentPair pair in pairs)
        {
            if (clock.ElapsedMilliseconds >= Math.Min(budget, 750)) break;
            Settle(new[] { pair.Anchor, pair.Moving });
        }

        for (int pass = 0; pass < 6 && clock.ElapsedMilliseconds < budget; pass++)
        {
            bool moved = false;
            for (int index = 0; index < blocks.Length && clock.ElapsedMilliseconds < budget; index++)
            {
                double current = Penalty(index, located[index], true);
                // Only copies with a conflict or an out-of-material clearance are moved. Direct
                // cost alone never triggers a move.
                if (current == 0) continue;
                Position position = positions[index]; Located shape = located[index];
                // The current place competes with its own displacement cost, so a candidate must
                // beat both penalty and direction cost.
                double best = current + Direct(position);
                bool directRelaxed = false;
                foreach (StaggerProposal proposal in PairAlignmentCandidates(index, pairs, positions, located, unit)
                             .Concat(StaggerCandidates(index, blocks, positions, located,
                                 profiles, staggerRows, clock, Math.Min(budget, 750), unit)))
                {
                    if (clock.ElapsedMilliseconds >= budget) break;
                    Located candidate = Locate(proposal.Position);
                    double penalty = Penalty(index, candidate, true);
                    // Proposal gain is subtracted, so an alignment or area gain can justify a
                    // small extra displacement.
                    double metric = penalty + Direct(proposal.Position) - proposal.Gain;
                    if (metric < best) { position = proposal.Position; shape = candidate; best = metric; directRelaxed = penalty == 0; }
                }
                // Use exit translations past the bounds of the conflicting objects only while
                // no displacement-priced solution exists; they still compete with the current place.
                if (current > 0 && !directRelaxed) foreach (Vector shift in
                         ConflictExitTranslations(index, located, obstacles, unit))
                {
                    if (clock.ElapsedMilliseconds >= budget) break;
                    Position newPosition = positions[index] with { Origin = positions[index].Origin + shift };
                    Located newShape = Locate(newPosition);
                    double penalty = Penalty(index, newShape, true);
                    double metric = penalty + Direct(newPosition);
                    if (metric < best) { position = newPosition; shape = newShape; best = metric; directRelaxed = penalty == 0; if (directRelaxed) break; }
                }
                // Then try corners of the free space that is left around the other copies.
                if (current > 0 && !directRelaxed) foreach (Vector shift in
                         FreeSpaceTranslations(board, blocks, positions, located, obstacles,
                             new[] { index }, clock, budget))
                {
                    if (clock.ElapsedMilliseconds >= budget) break;
                    Position newPosition = positions[index] with { Origin = positions[index].Origin + shift };
                    Located newShape = Locate(newPosition);
                    double penalty = Penalty(index, newShape, true);
                    double metric = penalty + Direct(newPosition);
                    if (metric < best) { position = newPosition; shape = newShape; best = metric; directRelaxed = penalty == 0; if (directRelaxed) break; }
                }
                // A conflict-free candidate is committed directly and skips the nudge search.
                if (directRelaxed) { if (position != positions[index]) { positions[index] = position; located[index] = shape; moved = true; } continue; }
                // Otherwise nudge the copy by growing steps in eight directions, first in its
                // primary variant, then in the alternative ones.
                for (int pattern = 0; pattern < 2 && !directRelaxed && clock.ElapsedMilliseconds < budget; pattern++)
                foreach (double factor in new[] { 0.0, 0.25, 0.5, 1.0, 2.0, 4.0, 8.0, 16.0, 32.0, 64.0 })
                {
                    // Pattern 0 tries only variant 0. Pattern 1 tries every alternative and
                    // re-bases the origin by the difference of the variants' original origins.
                    for (int variant = pattern == 0 ? 0 : 1; variant < (pattern == 0 ? 1 : blocks[index].Variants.Length)
                             && clock.ElapsedMilliseconds < budget; variant++)
                    {
                        foreach (Vector direction in factor == 0 ? new[] { new Vector() } : Directions)
                        {
                            if (clock.ElapsedMilliseconds >= budget) break;
                            Position candidate = new(index, variant, positions[index].Origin
                                + (blocks[index].Variants[variant].OriginalOrigin - blocks[index].Variants[positions[index].Variant].OriginalOrigin)
                                + direction * (factor * unit));
                            double displacementCost = Direct(candidate);
                            Located candidateShape = Locate(candidate);
                            double penalty = Penalty(index, candidateShape, true);
                            if (penalty + displacementCost >= best) continue;
                            position = candidate; shape = candidateShape; best = penalty + displacementCost; directRelaxed = penalty == 0;
                        }
                    }
                    if (directRelaxed || clock.ElapsedMilliseconds >= budget) break;
                }
                if (!(position == positions[index])) { positions[index] = position; located[index] = shape; moved = true; }
            }
            // The search stops early when a whole pass moved nothing, and after at most six
            // passes.
            if (!moved) break;
        }
        ArrangeLayeredRows(board, material, blocks, obstacles, positions, located, Locate, clock, budget, unit);
        StaggerRows(board, material, blocks, obstacles, staggerRows, positions, located, Locate,
            clock, budget, unit);
        int unalignedRows = AlignUpperRows(blocks, board, material, obstacles, staggerRows, positions, located, Locate, unit);
        CenterGripPairs(board, material, obstacles, FindGripPairs(blocks, located, unit),
            positions, located, Locate, unit);
        int unresolved = Enumerable.Range(0, blocks.Length).Count(index => Penalty(index, located[index], true) > 0);
        return new(positions, blocks.Length - unresolved, blocks.Length, unresolved, 0, unalignedRows);

        Located Locate(Position position)
        {
            Matrix pose = new(1, 0, 0, 1, position.Origin.X, position.Origin.Y);
            Shape[] shapes = blocks[position.Block].Variants[position.Variant].Shapes;
            return new(
                shapes.Select(shape => BoardRecessProfile.Transform(shape.Body, pose)).ToArray(),
                shapes.Select(shape => BoardRecessProfile.Transform(shape.Frame, pose)).ToArray(),
                shapes.Select(shape => BoardRecessProfile.Transform(shape.Clearance, pose)).ToArray());
        }

        // Moves the members of a pair together into free space when that lowers their
        // combined cost.
        void Settle(int[] members)
        {
            HashSet<int> ignore = members.ToHashSet();
            // Members ignore each other, so the pair is moved as a unit without colliding with its
            // own old places.
            double before = members.Sum(index => Penalty(index, located[index], true, ignore));
            if (before == 0) return;
            // Include the candidates' unchanged shared-row terms. Otherwise a useless
            // displacement could replace a clean contour with a marginally lower objective.
            double current = before + members.Sum(PositionRowPenalty);
            Position[]? best = null;
            Located[]? bestShapes = null;
            double maximum = Math.Min(budget, 750);
            Vector[] free = FreeSpaceTranslations(board, blocks, positions, located,
                obstacles, members, clock, (int)maximum);
            foreach (Vector shift in free)
            {
                if (clock.ElapsedMilliseconds >= maximum) break;
                Position[] plan = members.Select(index => positions[index] with { Origin = positions[index].Origin + shift }).ToArray();
                Located[] shapes = plan.Select(Locate).ToArray();
                // Existing body overlaps are not allowed here, so Settle never deepens a starting
                // overlap.
                double direct = Enumerable.Range(0, members.Length).Sum(slot => Penalty(members[slot], shapes[slot], false, ignore));
                double metric = direct + plan.Sum(Direct);
                if (metric >= current) continue;
                current = metric; best = plan; bestShapes = shapes;
                if (direct == 0) break;
            }
            if (best is null) return;
            for (int i = 0; i < members.Length; i++) { positions[members[i]] = best[i]; located[members[i]] = bestShapes![i]; }
        }
        double PositionRowPenalty(int index) => Direct(positions[index]);

        // Squared displacement from the original place plus, for stagger-row members beyond the
        // first two, the squared deviation from the lane of the member two places earlier.
        double Direct(Position position)
        {
            double distance = (position.Origin - blocks[position.Block].Variants[position.Variant].OriginalOrigin).Length / unit;
            double laneCost = 0.0;
            foreach (int[] row in staggerRows)
            {
                int rank = Array.IndexOf(row, position.Block);
                if (rank < 2) continue;
                // Lane reference is the first or second member with the same parity. For example,
                // rank 4 compares with row[0] and rank 5 with row[1].
                int reference = row[rank % 2];
                // Lane is the bottom for upright tools and the right edge for lying ones. The
                // error is squared and multiplied by 4.
                bool vertical = blocks[reference].Original.Height >= blocks[reference].Original.Width;
                Rect body = blocks[position.Block].Variants[position.Variant].Shapes
                    .Select(shape => shape.Body.Bounds).Aggregate(Rect.Union);
                body.Offset((Vector)position.Origin);
                Rect referenceBody = Bounds(located[reference].Bodies);
                double error = (vertical ? body.Bottom - referenceBody.Bottom : body.Right - referenceBody.Right) / unit;
                laneCost += 4.0 * error * error;
            }
            // Each variant index adds 0.01, so the primary variant wins ties.
            return distance * distance + position.Variant * 0.01 + laneCost;
        }

        double Penalty(int index, Located candidate, bool allowExistingBodyOverlap,
            IReadOnlySet<int>? ignoreBlocks = null)
        {
            foreach (int[] row in staggerRows)
            {
                int rowIndex = Array.IndexOf(row, index);
                if (rowIndex < 0) continue;
                bool vertical = blocks[row[0]].Original.Height >= blocks[row[0]].Original.Width;
                double coordinate = CenterCoordinate(candidate);
                bool orderBroken = (rowIndex > 0
                        && (ignoreBlocks is null || !ignoreBlocks.Contains(row[rowIndex - 1]))
                        && coordinate <= CenterCoordinate(located[row[rowIndex - 1]]))
                    || (rowIndex + 1 < row.Length
                        && (ignoreBlocks is null || !ignoreBlocks.Contains(row[rowIndex + 1]))
                        && coordinate >= CenterCoordinate(located[row[rowIndex + 1]]));
                // Crossing a stagger-row neighbour's centre is forbidden outright, so the row
                // order is always kept.
                if (orderBroken) return double.PositiveInfinity;

                double CenterCoordinate(Located item)
                {
                    Rect bodyBounds = Bounds(item.Bodies);
                    return vertical ? bodyBounds.Left + bodyBounds.Width / 2.0 : bodyBounds.Top + bodyBounds.Height / 2.0;
                }
            }

            double penalty = 0.0;
            foreach (Geometry item in candidate.Clearance)
                if (!board.Contains(item.Bounds) || !material.FillContains(item, tolerance, ToleranceType.Absolute))
                {
                    double outside = Geometry.Combine(item, material, GeometryCombineMode.Exclude, null,
                        tolerance, ToleranceType.Absolute).GetArea(tolerance, ToleranceType.Absolute);
                    // Clearance outside the material costs 1e9 plus its area, so any overlap-free
                    // place beats it.
                    if (outside > areaTolerance) penalty += 1e9 + outside / (unit * unit);
                }

            // Frame overlaps are priced; body overlaps are forbidden.
            foreach (Geometry frame in candidate.Frames)
            {
                foreach (Geometry obstacle in obstacles) AddFrameCost(frame, obstacle);
                for (int other = 0; other < blocks.Length; other++)
                {
                    if (index == other || (ignoreBlocks is not null
                        && ignoreBlocks.Contains(other))) continue;
                    foreach (Geometry otherShape in located[other].Frames)
                        AddFrameCost(frame, otherShape);
                }
            }

            foreach (Geometry body in candidate.Bodies)
            {
                foreach (Geometry obstacle in obstacles)
                    if (Overlap(body, obstacle) > areaTolerance)
                        return double.PositiveInfinity;
                for (int other = 0; other < blocks.Length; other++)
                {
                    if (other == index || (ignoreBlocks is not null
                        && ignoreBlocks.Contains(other))) continue;
                    foreach (Geometry otherShape in located[other].Bodies)
                    {
                        double conflict = Overlap(body, otherShape);
                        if (conflict <= areaTolerance) continue;
                        // The pair is looked up with the smaller index first, matching how it was
                        // recorded.
                        if (!allowExistingBodyOverlap || !existingBodyOverlaps.Contains((
                                Math.Min(index, other), Math.Max(index, other))))
                            return double.PositiveInfinity;
                        // Bodies that already overlapped in the starting layout keep that
                        // overlap; it is only priced, heavily.
                        penalty += 1e12 + 1e6 * conflict / (unit * unit);
                    }
                }
            }
            return penalty;

            void AddFrameCost(Geometry first, Geometry second)
            {
                double conflict = Overlap(first, second);
                if (conflict <= areaTolerance) return;
                penalty += 1e9 + 1e6 * conflict / (unit * unit);
            }
        }

        double Overlap(Geometry first, Geometry second)
        {
            if (!first.Bounds.IntersectsWith(second.Bounds)) return 0.0;
            return Geometry.Combine(first, second, GeometryCombineMode.Intersect, null,
                tolerance, ToleranceType.Absolute).GetArea(tolerance, ToleranceType.Absolute);
        }
    }

    private static AlignmentPair[] BuildObjectPairs(Block[] blocks, int[][] staggerRows, double unit)
    {
        // Stagger-row members are excluded. Each remaining ordinary (non-circular, single-contour)
        // object is paired with its nearest similar neighbour so that it can later be aligned
        // with its partner.
        HashSet<int> used = staggerRows.SelectMany(row => row).ToHashSet();
        var pairs = new List<AlignmentPair>();
        for (int index = 0; index < blocks.Length; index++)
        {
            // Members of stagger rows and blocks already paired are skipped, so each block ends up
            // in at most one pair.
            if (used.Contains(index) || blocks[index].Circle
                || blocks[index].Variants[0].Shapes.Length != 1) continue;
            Rect a = blocks[index].Original;
            (int Index, Rect Bounds)[] neighbors = Enumerable.Range(index + 1, blocks.Length - index - 1)
                .Where(other => !used.Contains(other) && !blocks[other].Circle
                    && blocks[other].Variants[0].Shapes.Length == 1)
                .Select(other => (other, blocks[other].Original))
                .Where(other =>
                {
                    Rect b = other.Original;
                    bool aVertical = a.Height >= a.Width, bVertical = b.Height >= b.Width;
                    if (aVertical != bVertical) return false;
                    // Sizes must be within a 0.55 ratio on both axes.
                    if (Math.Min(a.Width, b.Width) < Math.Max(a.Width, b.Width) * 0.55
                        || Math.Min(a.Height, b.Height) < Math.Max(a.Height, b.Height) * 0.55)
                        return false;
                    double gapX = Math.Max(0, Math.Max(a.Left, b.Left) - Math.Min(a.Right, b.Right));
                    double gapY = Math.Max(0, Math.Max(a.Top, b.Top) - Math.Min(a.Bottom, b.Bottom));
                    // The check compares 900 with gap², so the bounding boxes must be at most 30
                    // mm apart.
                    return gapX * gapX + gapY * gapY <= 900.0 * unit * unit;
                })
                .OrderBy(other => (Center(a) - Center(other.Original)).LengthSquared)
                .ToArray();
            if (neighbors.Length == 0) continue;
            var neighbor = neighbors[0];
            bool horizontalNeighbors = Math.Abs(Center(a).X - Center(neighbor.Bounds).X)
                >= Math.Abs(Center(a).Y - Center(neighbor.Bounds).Y);
            int anchor = a.Width * a.Height >= neighbor.Bounds.Width * neighbor.Bounds.Height ? index : neighbor.Index;
            pairs.Add(new AlignmentPair(anchor, anchor == index ? neighbor.Index : index, horizontalNeighbors));
            // Pairs are greedy in index order. A later block cannot take a partner that was
            // already used.
            used.Add(index); used.Add(neighbor.Index);
        }
        return pairs.ToArray();
    }

    internal sealed record Shape(Geometry Body, Geometry Frame, Geometry Clearance);
    internal sealed record Variant(Size Size, double EdgeInset, Shape[] Shapes, Point OriginalOrigin);
    internal sealed record Block(Rect Original, bool Circle, Variant[] Variants);
    internal sealed record Position(int Block, int Variant, Point Origin);
    internal sealed record Result(Position[] Positions, int Placed, int Total,
        int Unresolved = 0, int RelaxedCirclePatterns = 0, int UnalignedRows = 0);
    private sealed record Located(Geometry[] Bodies, Geometry[] Frames, Geometry[] Clearance);
    private sealed record AlignmentPair(int Anchor, int Moving, bool HorizontalNeighbors);
    // Length, narrowest middle section and head positions of an elongated contour along its long axis.
    private sealed record LongitudinalProfile(bool Vertical, double Length, double Neck, double[] Heads);
    private sealed record StaggerProposal(Position Position, double Gain);

    // Unit steps for local nudges: the four axis directions, then the four diagonals.
    private static readonly Vector[] Directions =
    {
        new(-1, 0), new(1, 0), new(0, -1), new(0, 1),
        new(-0.7071067812, -0.7071067812), new(0.7071067812, -0.7071067812),
        new(-0.7071067812, 0.7071067812), new(0.7071067812, 0.7071067812)
    };

    internal static Point Center(Rect bounds) => bounds.TopLeft + new Vector(bounds.Width / 2.0, bounds.Height / 2.0);

    private static int[][] BuildStaggerRows(Block[] blocks,
        Dictionary<(int Block, int Variant), LongitudinalProfile?> profiles,
        Stopwatch clock, int budget, double unit)
    {
        var unused = new HashSet<int>();
        for (int index = 0; index < blocks.Length && clock.ElapsedMilliseconds < budget; index++)
        {
            Block block = blocks[index];
            // Only single-contour, non-circular primary variants are profiled. Null means not
            // elongated, with no head.
            LongitudinalProfile? profile = block.Circle || block.Variants[0].Shapes.Length != 1 ? null
                : ReadLongitudinalProfile(block.Variants[0].Shapes[0].Body, unit);
            profiles[(index, 0)] = profile;
            if (profile is not null) unused.Add(index);
        }
        var rows = new List<int[]>();
        while (unused.Count > 0)
        {
            int root = unused.Min(); unused.Remove(root);
            var cluster = new List<int> { root };
            bool vertical = profiles[(root, 0)]!.Vertical;
            for (int read = 0; read < cluster.Count; read++)
                foreach (int other in unused.ToArray())
                {
                    if (profiles[(other, 0)]!.Vertical != vertical) continue;
                    Rect a = blocks[cluster[read]].Original, b = blocks[other].Original;
                    // Members must overlap along the long axis by half the shorter length and sit
                    // at most 30 mm apart across it.
                    bool same = vertical
                        ? Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) >= Math.Min(a.Height, b.Height) * 0.5
                        : Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left) >= Math.Min(a.Width, b.Width) * 0.5;
                    if (!same) continue;
                    double gap = vertical ? Math.Max(a.Left, b.Left) - Math.Min(a.Right, b.Right)
                        : Math.Max(a.Top, b.Top) - Math.Min(a.Bottom, b.Bottom);
                    if (gap > 30.0 * unit) continue;
                    unused.Remove(other); cluster.Add(other);
                }
            // Two elongated tools are not a stagger row. At least three are required.
            if (cluster.Count >= 3)
                rows.Add(cluster.OrderBy(index => vertical ? blocks[index].Original.Left : blocks[index].Original.Top).ToArray());
        }
        return rows.ToArray();
    }

    private static LongitudinalProfile? ReadLongitudinalProfile(Geometry geometry, double unit)
    {
        Rect bounds = geometry.Bounds;
        bool vertical = bounds.Height >= bounds.Width;
        double length = vertical ? bounds.Height : bounds.Width;
        double width = vertical ? bounds.Width : bounds.Height;
        // Contours shorter than 30 mm or less than twice as long as they are wide are not
        // profiled.
        if (length < 30.0 * unit || length < width * 2.0) return null;
        PathGeometry path = geometry.GetFlattenedPathGeometry(0.1 * unit, ToleranceType.Absolute);
        Matrix transform = path.Transform?.Value ?? Matrix.Identity;
        (Point Start, Point End)[] edges = path.Figures.Where(figure => figure.IsFilled && figure.IsClosed)
            .SelectMany(PhotoContourNodes.ReadEdges).Select(edge =>
                (transform.Transform(edge.Start), transform.Transform(edge.End))).ToArray();
        var sections = new List<(double Coordinate, double Span)>();
        double start = vertical ? bounds.Top : bounds.Left;
        // The contour is sampled at 23 inner cross-sections, and the span is the extent of the
        // edge crossings.
        for (int step = 1; step < 24; step++)
        {
            double coordinate = start + length * step / 24.0;
            double minimum = double.PositiveInfinity, maximum = double.NegativeInfinity;
            foreach (var (first, second) in edges)
            {
                double a = vertical ? first.Y : first.X, b = vertical ? second.Y : second.X;
                if (coordinate < Math.Min(a, b) || coordinate > Math.Max(a, b)
                    || Math.Abs(b - a) < 1e-9) continue;
                double crossing = (vertical ? first.X : first.Y) + (vertical ? second.X - first.X : second.Y - first.Y) * (coordinate - a) / (b - a);
                minimum = Math.Min(minimum, crossing); maximum = Math.Max(maximum, crossing);
            }
            if (double.IsFinite(minimum) && maximum > minimum) sections.Add((coordinate, maximum - minimum));
        }
        // The neck is the narrowest section in the middle half, with ties going to the one nearest
        // the centre.
        var middle = sections.Where(section => section.Coordinate >= start + length * 0.25
            && section.Coordinate <= start + length * 0.75).ToArray();
        if (middle.Length == 0) return null;
        var neck = middle.OrderBy(section => section.Span).ThenBy(section => Math.Abs(section.Coordinate - start - length / 2.0)).First();
        var ends = new[] {
            sections.Where(section => section.Coordinate < start + length * 0.35).ToArray(),
            sections.Where(section => section.Coordinate > start + length * 0.65).ToArray()
        }.Where(end => end.Length > 0).Select(end => end.MaxBy(section => section.Span)).ToArray();
        // A head must be at least 15% and 1 mm wider than the neck. Without one, the contour is
        // not staggered.
        double[] heads = ends.Where(head => head.Span > neck.Span * 1.15 && head.Span - neck.Span > unit)
            .Select(head => head.Coordinate).ToArray();
        return heads.Length > 0 ? new LongitudinalProfile(vertical, length, neck.Coordinate, heads) : null;
    }

    private static Rect Bounds(Geometry[] shapes) => shapes.Select(shape => shape.Bounds).Aggregate(Rect.Union);
    private static Geometry Translate(Geometry shape, Vector delta) =>
        BoardRecessProfile.Transform(shape, new Matrix(1, 0, 0, 1, delta.X, delta.Y));

    // Rows above the lowest band are levelled on the median bottom edge of their bodies (the
    // right edge for lying tools) and packed along the row. Returns the number of rows that
    // could not be aligned.
    private static int AlignUpperRows(Block[] blocks, Rect board, Geometry material, Geometry[] obstacles,
        int[][] rows, Position[] positions, Located[] located, Func<Position, Located> locate, double unit)
    {
        var clock = Stopwatch.StartNew();
        int unaligned = 0;
        double lowest = blocks.Max(block => block.Original.Bottom);
        // The lowest band, within 30 mm of the lowest original bottom, is left alone.
        foreach (int[] row in rows.Where(row => row.Max(index => blocks[index].Original.Bottom) < lowest - 30.0 * unit))
        {
            if (clock.ElapsedMilliseconds >= 600) { unaligned++; continue; }
            bool vertical = blocks[row[0]].Original.Height >= blocks[row[0]].Original.Width;
            int[] ordered = row.OrderBy(index => vertical ? blocks[index].Original.Left : blocks[index].Original.Top).ToArray();
            double baseline = ordered.Select(index => vertical ? Bounds(located[index].Bodies).Bottom
                    : Bounds(located[index].Bodies).Right).Order()
                .ElementAt((ordered.Length - 1) / 2);
            var silhouettes = new Geometry[ordered.Length];
            var shifts = new Vector[ordered.Length];
            for (int slot = 0; slot < ordered.Length; slot++)
            {
                int index = ordered[slot];
                Rect frame = Bounds(located[index].Frames);
                // Each member is moved to the start of the row axis and onto the row's median
                // baseline before spacing.
                shifts[slot] = vertical ? new Vector(-frame.Left, baseline - Bounds(located[index].Bodies).Bottom)
                    : new Vector(baseline - Bounds(located[index].Bodies).Right, -frame.Top);
                var group = new GeometryGroup { FillRule = FillRule.Nonzero };
                foreach (Geometry shape in located[index].Frames) group.Children.Add(Translate(shape, shifts[slot]));
                silhouettes[slot] = group;
            }
            if (!ContourRowSpacing.TryOffsets(silhouettes, Enumerable.Range(0, ordered.Length).ToArray(),
                unit, clock, out double[] offsets, vertical, 600)) { unaligned++; continue; }
            double[] starts = ordered.Select((index, slot) => (vertical ? Bounds(located[index].Frames).Left
                    : Bounds(located[index].Frames).Top) - offsets[slot])
                .Order().ToArray();
            // The median start keeps the packed row near its previous horizontal place.
            double start = starts[(starts.Length - 1) / 2];
            Position[] plan = ordered.Select((index, slot) => positions[index] with
                { Origin = positions[index].Origin + shifts[slot] + (vertical
                    ? new Vector(start + offsets[slot], 0) : new Vector(0, start + offsets[slot])) }).ToArray();
            Located[] shapes = plan.Select(locate).ToArray();
            HashSet<int> members = ordered.ToHashSet();
            bool feasible = shapes.All(item => item.Clearance.All(shape => board.Contains(shape.Bounds)
                    && material.FillContains(shape, 0.005 * unit, ToleranceType.Absolute))
                && !Conflicts(item.Frames, obstacles.Concat(located.Where((_, index) => !members.Contains(index))
                    .SelectMany(other => other.Frames))));
            if (!feasible) { unaligned++; continue; }
            for (int first = 0; first < shapes.Length && feasible; first++)
                for (int second = first + 1; second < shapes.Length; second++)
                    if (Conflicts(shapes[first].Frames, shapes[second].Frames)) { feasible = false; break; }
            if (!feasible) { unaligned++; continue; }
            for (int slot = 0; slot < ordered.Length; slot++)
            {
                positions[ordered[slot]] = plan[slot];
                located[ordered[slot]] = shapes[slot];
            }
        }
        return unaligned;

        bool Conflicts(Geometry[] first, IEnumerable<Geometry> second) =>
            first.Any(a => second.Any(b => a.Bounds.IntersectsWith(b.Bounds)
                && Geometry.Combine(a, b, GeometryCombineMode.Intersect, null,
                    0.01 * unit, ToleranceType.Absolute).GetArea() > 0.001 * unit * unit));
    }

    private static IEnumerable<StaggerProposal> PairAlignmentCandidates(int index,
        AlignmentPair[] pairs, Position[] positions, Located[] located, double unit)
    {
        foreach (AlignmentPair pair in pairs.Where(pair => pair.Moving == index))
        {
            Rect anchor = Bounds(located[pair.Anchor].Bodies), moving = Bounds(located[index].Bodies);
            double[] shifts = pair.HorizontalNeighbors
                ? new[] { anchor.Bottom - moving.Bottom, anchor.Top - moving.Top, anchor.Top + anchor.Height / 2.0 - moving.Top - moving.Height / 2.0 }
                : new[] { anchor.Left - moving.Left, anchor.Right - moving.Right, anchor.Left + anchor.Width / 2.0 - moving.Left - moving.Width / 2.0 };
            // A shift is skipped when any edge or centre is already within 0.25 mm.
            if (shifts.Any(shift => Math.Abs(shift) < 0.25 * unit)) continue;
            double maximum = Math.Min(35.0 * unit,
                (pair.HorizontalNeighbors ? moving.Height : moving.Width) * 0.25);
            double[] ranked = shifts.OrderBy(Math.Abs).Where(shift => Math.Abs(shift) <= maximum).Distinct().ToArray();
            for (int rank = 0; rank < ranked.Length; rank++)
            {
                double shift = ranked[rank];
                Vector move = pair.HorizontalNeighbors ? new(0, shift) : new(shift, 0);
                yield return new(positions[index] with { Origin = positions[index].Origin + move },
                    move.LengthSquared / (unit * unit) + 100.0 / (rank + 1));
            }
        }
    }

    private static void StaggerRows(Rect board, Geometry material, Block[] blocks,
        Geometry[] obstacles, int[][] rows, Position[] positions, Located[] located,
        Func<Position, Located> locate, Stopwatch clock, int deadline, double unit)
    {
        foreach (int[] row in rows)
        {
            if (clock.ElapsedMilliseconds >= deadline) break;
            bool vertical = blocks[row[0]].Original.Height >= blocks[row[0]].Original.Width;
            Rect blockRow = row.Select(index => Bounds(located[index].Bodies)).Aggregate(Rect.Union);
            double lane = vertical ? blockRow.Bottom : blockRow.Right;
            int[] ordered = row.OrderBy(index => vertical ? blocks[index].Original.Left : blocks[index].Original.Top).ToArray();
            double gap = Math.Clamp(row.Average(index => vertical ? blocks[index].Original.Width : blocks[index].Original.Height), 15 * unit, 40 * unit);
            Position[]? best = null;
            Located[]? bestShapes = null;
            int[] lane0 = ordered.Where((_, rank) => rank % 2 == 0).ToArray();
            int[] lane1 = ordered.Where((_, rank) => rank % 2 == 1).ToArray();
            // The current arrangement competes only when its members already form two tidy lanes.
            double bestMetric = lane1.Length != 0
                && Math.Abs(lane0.Average(index => RowCoordinate(index)) - lane1.Average(index => RowCoordinate(index))) >= 8.0 * unit
                && lane0.Max(index => RowCoordinate(index)) - lane0.Min(index => RowCoordinate(index)) <= 3.0 * unit
                && lane1.Max(index => RowCoordinate(index)) - lane1.Min(index => RowCoordinate(index)) <= 3.0 * unit
                ? Metric(row.Select(index => positions[index]).ToArray(), row.Select(index => located[index]).ToArray())
                : double.PositiveInfinity;
            // Every second member is moved off the common lane by a trial stagger; the row is then
            // packed along its length, centred on its previous extent, and the cheapest feasible
            // arrangement is kept.
            foreach (double stagger in new[] { -gap, gap, -20.0 * unit, 20.0 * unit, -10.0 * unit, 10.0 * unit, 0.0 }.Distinct())
            {
                if (clock.ElapsedMilliseconds >= deadline) break;
                // The zero stagger is tried only when nothing feasible was found yet.
                if (stagger == 0 && best is not null && bestMetric < 1e8) continue;
                var shifts = new Dictionary<int, Vector>();
                var silhouettes = new Geometry[ordered.Length];
                for (int rank = 0; rank < ordered.Length; rank++)
                {
                    int index = ordered[rank];
                    Rect ownBody = Bounds(located[index].Bodies), ownFrame = Bounds(located[index].Frames);
                    // Even ranks sit on the common lane and odd ranks are offset by the stagger.
                    double normal = lane + (rank % 2 == 0 ? 0 : stagger) - (vertical ? ownBody.Bottom : ownBody.Right);
                    Vector shift = vertical ? new(-ownFrame.Left, normal) : new(normal, -ownFrame.Top);
                    shifts[index] = shift;
                    GeometryGroup shape = new() { FillRule = FillRule.Nonzero };
                    foreach (Geometry frame in located[index].Frames) shape.Children.Add(Translate(frame, shift));
                    silhouettes[rank] = shape;
                }
                if (!ContourRowSpacing.TryOffsets(silhouettes,
                    Enumerable.Range(0, ordered.Length).ToArray(), unit,
                    clock, out double[] packed, vertical, deadline)) break;
                double span = Enumerable.Range(0, ordered.Length).Max(rank => packed[rank] + (vertical
                    ? silhouettes[rank].Bounds.Width : silhouettes[rank].Bounds.Height));
                // The packed row is centred on its previous extent across the lane direction.
                double start = vertical ? blockRow.Left + (blockRow.Width - span) / 2.0 : blockRow.Top + (blockRow.Height - span) / 2.0;
                Position[] plan = ordered.Select((index, rank) => positions[index] with
                    { Origin = positions[index].Origin + shifts[index] + (vertical
                        ? new Vector(start + packed[rank], 0) : new Vector(0, start + packed[rank])) }).ToArray();
                Located[] shapes = plan.Select(locate).ToArray();
                Rect allowed = shapes.SelectMany(shape => shape.Clearance).Select(shape => shape.Bounds).Aggregate(Rect.Union);
                if (allowed.Width > board.Width || allowed.Height > board.Height) continue;
                Vector correction = new(Math.Clamp(allowed.Left, board.Left, board.Right - allowed.Width)
                    - allowed.Left, Math.Clamp(allowed.Top, board.Top, board.Bottom - allowed.Height) - allowed.Top);
                if (correction.LengthSquared > 1e-10)
                {
                    plan = plan.Select(position => position with { Origin = position.Origin + correction }).ToArray();
                    shapes = plan.Select(locate).ToArray();
                }
                double metric = Metric(plan, shapes);
                if (metric >= bestMetric) continue;
                best = plan; bestShapes = shapes; bestMetric = metric;
            }
            if (best is not null)
                for (int i = 0; i < best.Length; i++) { positions[best[i].Block] = best[i]; located[best[i].Block] = bestShapes![i]; }

            double RowCoordinate(int index) => vertical
                ? Bounds(located[index].Bodies).Bottom : Bounds(located[index].Bodies).Right;

            double Metric(Position[] plan, Located[] planShapes)
            {
                double cost = 0.0;
                HashSet<int> members = row.ToHashSet();
                for (int first = 0; first < plan.Length; first++)
                {
                    if (planShapes[first].Clearance.Any(shape => !board.Contains(shape.Bounds)
                        || !material.FillContains(shape, 0.005 * unit, ToleranceType.Absolute)))
                        return double.PositiveInfinity;
                    for (int second = first + 1; second < plan.Length; second++)
                    {
                        if (Conflicts(planShapes[first].Bodies, planShapes[second].Bodies)) return double.PositiveInfinity;
                        if (Conflicts(planShapes[first].Frames, planShapes[second].Frames)) cost += 1e8;
                    }
                    for (int other = 0; other < blocks.Length; other++)
                    {
                        if (members.Contains(other)) continue;
                        if (Conflicts(planShapes[first].Bodies, located[other].Bodies)) return double.PositiveInfinity;
                        if (Conflicts(planShapes[first].Frames, located[other].Frames)) cost += 1e8;
                    }
                    if (Conflicts(planShapes[first].Bodies, obstacles)) return double.PositiveInfinity;
                    if (Conflicts(planShapes[first].Frames, obstacles)) cost += 1e8;
                }
                Rect extent = planShapes.SelectMany(shape => shape.Bodies).Select(shape => shape.Bounds).Aggregate(Rect.Union);
                return cost + extent.Width * extent.Height / (unit * unit) * 0.01
                    + plan.Sum(position => (position.Origin - blocks[position.Block].Variants[position.Variant].OriginalOrigin).Length) / unit * 100.0;
            }
        }

        bool Conflicts(Geometry[] first, IEnumerable<Geometry> second) =>
            first.Any(a => second.Any(b => a.Bounds.IntersectsWith(b.Bounds)
                && Geometry.Combine(a, b, GeometryCombineMode.Intersect, null,
                    0.01 * unit, ToleranceType.Absolute).GetArea() > 0.001 * unit * unit));
    }

    // Proposes positions that slide an elongated contour along its long axis so that a head
    // meets a neighbour's neck (or the contour matches its stagger lane), with the pair packed
    // tightly across the row. The gain is the reduction of the pair's common bounding area.
    private static IEnumerable<StaggerProposal> StaggerCandidates(int index,
        Block[] blocks, Position[] positions, Located[] located,
        Dictionary<(int Block, int Variant), LongitudinalProfile?> profiles, int[][] rows,
        Stopwatch clock, int budget, double unit)
    {
        if (clock.ElapsedMilliseconds >= budget) yield break;
        LongitudinalProfile? own = Profile(index);
        if (own is null) yield break;
        Rect ownBounds = Bounds(located[index].Frames); Point ownOrigin = positions[index].Origin;
        HashSet<Point> translations = new();
        foreach (int other in Enumerable.Range(0, blocks.Length)
                     .Where(other => other != index)
                     .OrderBy(other => (Bounds(located[other].Frames).TopLeft - ownBounds.TopLeft).LengthSquared).Take(6))
        {
            if (clock.ElapsedMilliseconds >= budget) yield break;
            LongitudinalProfile? neighbor = Profile(other);
            if (neighbor is null || neighbor.Vertical != own.Vertical) continue;
            Rect neighborBounds = Bounds(located[other].Frames);
            bool vertical = own.Vertical;
            bool neighborAbove = BodyEdge(ownBounds) + BodyExtent(ownBounds) / 2.0
                >= BodyEdge(neighborBounds) + BodyExtent(neighborBounds) / 2.0;
            if (Math.Abs(BodyEdge(ownBounds) - BodyEdge(neighborBounds))
                > BodyExtent(ownBounds) + BodyExtent(neighborBounds) + 30.0 * unit)
                continue;
            Point neighborOrigin = positions[other].Origin;
            IEnumerable<double> rowOffsets = rows.Where(row => Array.IndexOf(row, index) >= 2).Select(row =>
            {
                int reference = row[Array.IndexOf(row, index) % 2];
                Rect b = Bounds(located[reference].Bodies), c = Bounds(located[index].Bodies);
                return vertical ? b.Bottom - c.Bottom : b.Right - c.Right;
            });
            // The offsets bring own heads to the neighbour's neck, the neighbour's heads to own
            // neck, the lane matches, or no shift. They are limited to 60% of the shorter length
            // and widened by ±2 mm.
            double[] offsets = own.Heads.Select(head => Along(neighborOrigin) + neighbor.Neck - Along(ownOrigin) - head)
                .Concat(neighbor.Heads.Select(head => Along(neighborOrigin) + head - Along(ownOrigin) - own.Neck))
                .Concat(rowOffsets).Append(0.0)
                .Where(offset => Math.Abs(offset) <= Math.Min(own.Length, neighbor.Length) * 0.6)
                .SelectMany(offset => new[] { offset, offset - 2.0 * unit, offset + 2.0 * unit })
                .OrderBy(Math.Abs).ToArray();
            foreach (double shift in offsets)
            {
                if (clock.ElapsedMilliseconds >= budget) yield break;
                Vector move = vertical ? new(0, shift) : new(shift, 0);
                GeometryGroup ownSilhouette = new(), neighborSilhouette = new();
                Vector ownTranslation = move + (vertical ? new Vector(-ownBounds.Left, 0) : new Vector(0, -ownBounds.Top));
                Vector neighborTranslation = vertical ? new(-neighborBounds.Left, 0) : new(0, -neighborBounds.Top);
                foreach (Geometry frame in located[index].Frames) ownSilhouette.Children.Add(Translate(frame, ownTranslation));
                foreach (Geometry frame in located[other].Frames) neighborSilhouette.Children.Add(Translate(frame, neighborTranslation));
                if (!ContourRowSpacing.TryOffsets(neighborAbove ? new Geometry[] { neighborSilhouette, ownSilhouette } : new Geometry[] { ownSilhouette, neighborSilhouette },
                    new[] { 0, 1 }, unit, clock, out double[] packed, vertical, 750)) yield break;
                double neighborPlacement = BodyEdge(neighborBounds)
                    + (neighborAbove ? packed[1] : -packed[1]) - BodyEdge(ownBounds);
                Vector finalMove = move + (vertical ? new Vector(neighborPlacement, 0) : new Vector(0, neighborPlacement));
                Point proposedOrigin = ownOrigin + finalMove;
                // Origins already proposed from another neighbour are not repeated.
                if (!translations.Add(proposedOrigin)) continue;
                Rect proposedBounds = ownBounds; proposedBounds.Offset(finalMove);
                Rect oldPair = Rect.Union(ownBounds, neighborBounds), newPair = Rect.Union(proposedBounds, neighborBounds);
                double gain = (oldPair.Width * oldPair.Height - newPair.Width * newPair.Height) / (unit * unit);
                // Without an area gain, only shifts that restore a stagger lane are proposed.
                if (gain <= 1e-2 && !rowOffsets.Any(value => Math.Abs(value - shift) < 0.01 * unit)) continue;
                yield return new(new(index, positions[index].Variant, proposedOrigin), Math.Max(0.0, gain));
            }

            double Along(Point point) => vertical ? point.Y : point.X;
            double BodyEdge(Rect rect) => vertical ? rect.Left : rect.Top;
            double BodyExtent(Rect rect) => vertical ? rect.Width : rect.Height;
        }

        LongitudinalProfile? Profile(int block)
        {
            // Profiles are cached per variant so that a variant switch gets its own profile.
            var key = (Block: block, Variant: positions[block].Variant);
            if (profiles.TryGetValue(key, out LongitudinalProfile? profile)) return profile;
            Block item = blocks[block];
            profile = !item.Circle && item.Variants[key.Variant].Shapes.Length == 1
                ? ReadLongitudinalProfile(item.Variants[key.Variant].Shapes[0].Body, unit) : null;
            profiles[key] = profile;
            return profile;
        }
    }
}
