using System.Windows;

namespace ShadowBoardDesigner.Services;

/// <summary>Maximale rechteckige Auslegung einer Richtung.</summary>
internal static class BoardCopyPacking
{
    internal sealed record Orientation(Size Size, int Variant);
    internal sealed record Placement(Rect Bounds, int Variant);

    /// <summary>
    /// Bottom-left/best-area backfilling. It deliberately does not shrink copies below their size from the tool
    /// editor: any size change must also resize pockets and scale the saved design file.
    /// External orientations may use a finer corner grid so uniform pitches can interlock; a custom active
    /// contour tests the copy against real triangles.
    /// </summary>
    internal static IReadOnlyList<Placement> Pack(Rect usable,
                                                   IReadOnlyList<Orientation> orientations,
                                                   IReadOnlyList<Rect> obstacles,
                                                   Func<Rect, bool>? fitsMaterial = null)
    {
        // An empty board or no orientations yields no placements rather than an error.
        if (usable.IsEmpty || orientations.Count == 0) return [];

        var initialFree = new List<Rect> { usable };
        // Existing copies are a hard exclusion; never shrink them or move material under an obstacle to fit more.
        foreach (Rect obstacle in obstacles) Split(initialFree, obstacle);

        var layouts = new List<Placement>();
        var materialFits = new Dictionary<Rect, bool>();
        void Consider(List<Placement> candidate)
        {
            if (Prefer(candidate, layouts)) layouts = candidate;
        }

        var variantLayouts = orientations.Select(orientation => new[] { orientation }).Cast<IReadOnlyList<Orientation>>();
        // Each orientation is tried alone first and then all together, so Prefer can favour a
        // layout that uses a single variant when it places as many copies.
        foreach (var orientationSet in variantLayouts.Append(orientations))
        for (int pass = 0; pass < 4; pass++)
        {
            // Every pass restarts from the obstacle-split free list; placements from one pass
            // never leak into another.
            var free = initialFree.ToList();
            var placements = new List<Placement>();
            while (true)
            {
                Placement? best = null;
                (double, double, double) bestKey = (double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
                foreach (Rect space in free)
                {
                    foreach (var orientation in orientationSet)
                    {
                        Size size = orientation.Size;
                        if (size.Width > space.Width || size.Height > space.Height) continue;
                        double dx = space.Width - size.Width, dy = space.Height - size.Height;
                        foreach (Point origin in CandidateCorners(space, dx, dy, fitsMaterial is not null))
                        {
                            (double, double, double) key = pass switch
                            {
                                0 => (origin.Y, origin.X, Math.Min(dx, dy)),
                                1 => (origin.X, origin.Y, Math.Min(dx, dy)),
                                2 => (Math.Min(dx, dy), Math.Max(dx, dy), origin.Y),
                                _ => (size.Width * size.Height, origin.Y, origin.X),
                            };
                            // Keys compare element by element, so the cheap key check runs before
                            // the costlier material test; a tie keeps the earlier candidate.
                            if (key.CompareTo(bestKey) >= 0) continue;
                            var bounds = new Rect(origin, size);
                            if (fitsMaterial is not null)
                            {
                                // Results are cached per bounds across all passes and orders
                                // because the same corners recur and the material test may be
                                // expensive.
                                if (!materialFits.TryGetValue(bounds, out bool fits))
                                    materialFits[bounds] = fits = fitsMaterial(bounds);
                                if (!fits) continue;
                            }
                            bestKey = key;
                            best = new Placement(bounds, orientation.Variant);
                        }
                    }
                }
                // The greedy loop ends once no free space holds any orientation at any candidate
                // corner.
                if (best is null) break;
                placements.Add(best);
                Split(free, best.Bounds);
            }
            Consider(placements);
        }
        return layouts;
    }

    /// <summary>
    /// More copies always win; on equal count fewer distinct variants win, then fewer copies using
    /// a variant other than 0.
    /// </summary>
    internal static bool Prefer(IReadOnlyList<Placement> candidate, IReadOnlyList<Placement> current)
        => candidate.Count != current.Count ? candidate.Count > current.Count
           : candidate.Select(item => item.Variant).Distinct().Count()
                is var candidateMixes && candidateMixes != current.Select(item => item.Variant).Distinct().Count()
           ? candidateMixes < current.Select(item => item.Variant).Distinct().Count()
           : candidate.Count(item => item.Variant != 0) < current.Count(item => item.Variant != 0);

    // Extremal bays are the useful corners; interior corners vastly enlarge the search without adding bays.
    internal static IEnumerable<Point> CandidateCorners(Rect space, double dx, double dy, bool customBoard)
    {
        yield return space.TopLeft;
        yield return space.TopLeft + new Vector(dx, 0);
        yield return space.TopLeft + new Vector(0, dy);
        yield return space.TopLeft + new Vector(dx, dy);
        // Without a custom board only the four extreme corners are tried; with one, a 3 by 3 grid
        // at quarter steps adds nine points, for example dx 8 gives offsets 2, 4 and 6.
        if (!customBoard) yield break;
        for (int x = 1; x < 4; x++)
        for (int y = 1; y < 4; y++)
            yield return space.TopLeft + new Vector(dx * x / 4, dy * y / 4);
    }

    // Overlaps are split, zero-area slivers are dropped and contained spaces removed.
    internal static void Split(List<Rect> free, Rect filled)
    {
        void Add(Rect space)
        {
            // Slivers up to 1e-8 wide or high are dropped so rounding remnants never become
            // placement spaces.
            if (space.Width > 1e-8 && space.Height > 1e-8) free.Add(space);
        }
        for (int i = free.Count - 1; i >= 0; i--)
        {
            Rect space = free[i], cut = Rect.Intersect(space, filled);
            // Touching edges produce a zero-width intersection and must not split the space.
            if (cut.IsEmpty || cut.Width <= 1e-8 || cut.Height <= 1e-8) continue;
            free.RemoveAt(i);
            // The four pieces overlap one another by design, forming maximal rectangles rather
            // than a partition.
            Add(new(space.Left, space.Top, cut.Left - space.Left, space.Height));
            Add(new(cut.Right, space.Top, space.Right - cut.Right, space.Height));
            Add(new(space.Left, space.Top, space.Width, cut.Top - space.Top));
            Add(new(space.Left, cut.Bottom, space.Width, space.Bottom - cut.Bottom));
        }
        // Runs after all splits so spaces contained in others are pruned; two identical spaces
        // contain each other, so only one of them survives.
        for (int i = free.Count - 1; i >= 0; i--)
            if (free.Where((_, index) => index != i).Any(other => other.Contains(free[i]))) free.RemoveAt(i);
    }
}
