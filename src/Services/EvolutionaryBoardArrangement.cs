using System.Collections.Concurrent;
using System.Windows;

namespace ShadowBoardDesigner.Services;

internal static class EvolutionaryBoardArrangement
{
    internal sealed record Item(Rect Original, Size Size, bool Circle, double Margin, Point[] Candidates);
    internal sealed record Input(Rect Board, Item[] Items, BoardAutomaticArrangement.Obstacle[] Obstacles, double BoardMargin, double Units);
    private sealed record Genome(int[] Genes, (int Conflicts, double Shortfall, double Visual) Score);

    internal static Point[] Optimize(Input input, CancellationToken cancellation)
    {
        var items = input.Items;
        var random = new Random(71287);
        var timer = System.Diagnostics.Stopwatch.StartNew();

        // Universal pairwise relations. Existing object order is not semantic; visual relations
        // like "left of" are derived from the pair's actual expected sides.
        var rules = new List<(int First, int Second, bool Horizontal)>();
        for (var first = 0; first < items.Length; first++)
        {
            foreach (var horizontal in new[] { true, false })
            {
                var origin = items[first].Original;
                // For each item and axis, the rule targets the nearest item whose center lies
                // further along that axis and whose extent across the axis overlaps by at least
                // 15% of the smaller of the two sizes; an item with no such neighbour gets no
                // rule.
                var nearest = Enumerable.Range(0, items.Length)
                    .Where(j => j != first && Along(Center(items[j].Original), horizontal) > Along(Center(origin), horizontal) + 1e-6 &&
                        Math.Min(horizontal ? origin.Bottom : origin.Right, horizontal ? items[j].Original.Bottom : items[j].Original.Right) -
                        Math.Max(horizontal ? origin.Top : origin.Left, horizontal ? items[j].Original.Top : items[j].Original.Left) >=
                        0.15 * Math.Min(horizontal ? origin.Height : origin.Width, horizontal ? items[j].Original.Height : items[j].Original.Width))
                    .OrderBy(j => Along(Center(items[j].Original), horizontal)).FirstOrDefault(-1);
                if (nearest >= 0) rules.Add((first, nearest, horizontal));
            }
        }

        var zero = new int[items.Length];
        // If the candidate-0 layout already breaks a rule, no perturbation can be accepted, so it
        // is returned unchanged.
        if (!Feasible(zero)) return Layout(zero);
        var best = new Genome(zero, Fitness(zero));
        var population = new List<Genome> { best };
        for (var i = 1; i < 20 && timer.Elapsed.TotalSeconds < 0.5; i++)
        {
            var genes = Perturb(zero, 3);
            var genome = new Genome(genes, Fitness(genes));
            population.Add(genome);
            if (genome.Score.CompareTo(best.Score) < 0) best = genome;
        }
        for (var generation = 0; generation < 30 && timer.Elapsed.TotalSeconds < 1.5; generation++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Tuple comparison orders by conflicts, then shortfall, then visual score, and the
            // four best survive unchanged.
            population.Sort((a, b) => a.Score.CompareTo(b.Score));
            var next = population.Take(4).ToList();
            while (next.Count < 20 && timer.Elapsed.TotalSeconds < 1.5)
            {
                var father = Tournament();
                var mother = Tournament();
                var genes = father.Genes.Select((gene, i) => random.Next(2) == 0 ? gene : mother.Genes[i]).ToArray();
                // Uniform crossover can break ordering rules even when both parents keep them; the
                // father is then copied instead.
                if (!Feasible(genes)) genes = father.Genes.ToArray();
                genes = Perturb(genes, 2);
                var child = new Genome(genes, Fitness(genes));
                next.Add(child);
                if (child.Score.CompareTo(best.Score) < 0) best = child;
            }
            population = next;
        }

        var current = best;
        for (var step = 0; step < 800 && timer.Elapsed.TotalSeconds < 3.0; step++)
        {
            cancellation.ThrowIfCancellationRequested();
            var genes = Perturb(current.Genes, 1);
            var candidate = new Genome(genes, Fitness(genes));
            // The temperature decays geometrically from 30 at step 0 to 0.03 at step 799.
            var temperature = 30.0 * Math.Pow(0.001, step / 799.0);
            var delta = Energy(candidate.Score) - Energy(current.Score);
            // Worse candidates are sometimes accepted to escape local minima, but best only ever
            // takes strict lexicographic improvements.
            if (delta <= 0 || random.NextDouble() < Math.Exp(-delta / temperature)) current = candidate;
            if (candidate.Score.CompareTo(best.Score) < 0) best = candidate;
        }
        cancellation.ThrowIfCancellationRequested();
        return Layout(best.Genes);

        Genome Tournament()
        {
            var champion = population[random.Next(population.Count)];
            for (var i = 0; i < 2; i++)
            {
                var challenger = population[random.Next(population.Count)];
                if (challenger.Score.CompareTo(champion.Score) < 0) champion = challenger;
            }
            return champion;
        }

        int[] Perturb(int[] source, int count)
        {
            var genes = source.ToArray();
            for (var i = 0; i < count && items.Length > 0; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                var index = random.Next(items.Length);
                var old = genes[index];
                genes[index] = random.Next(items[index].Candidates.Length);
                // A mutation that breaks an ordering rule is reverted, so a feasible input always
                // yields a feasible result.
                if (!Feasible(genes)) genes[index] = old;
            }
            return genes;
        }

        Point[] Layout(int[] genes) => genes.Select((gene, i) => items[i].Candidates[gene]).ToArray();
        Rect Box(int[] genes, int index) => new(items[index].Candidates[genes[index]], items[index].Size);

        // Both centers must differ by more than 1e-6 along the axis, so ties count as violations.
        bool Feasible(int[] genes) => rules.All(rule =>
            Along(Center(Box(genes, rule.First)), rule.Horizontal) + 1e-6 <
            Along(Center(Box(genes, rule.Second)), rule.Horizontal));

        // Lexicographic objective: boring feasible layouts first, visual polish second.
        (int Conflicts, double Shortfall, double Visual) Fitness(int[] genes)
        {
            var rectangles = Enumerable.Range(0, items.Length).Select(i => Box(genes, i)).ToArray();
            var conflicts = 0;
            var shortfall = 0.0;
            // Each violated clearance counts as one conflict, and the missing distance adds to
            // shortfall in board units.
            void Floor(double missing) { if (missing > 1e-6) { conflicts++; shortfall += missing / input.Units; } }
            var visual = 0.0;
            for (var i = 0; i < items.Length; i++)
            {
                if ((i & 15) == 0) cancellation.ThrowIfCancellationRequested();
                var rect = rectangles[i];
                Floor(input.BoardMargin + items[i].Margin - Math.Min(Math.Min(rect.Left - input.Board.Left, input.Board.Right - rect.Right),
                    Math.Min(rect.Top - input.Board.Top, input.Board.Bottom - rect.Bottom)));
                for (var j = 0; j < i; j++)
                    Floor(items[i].Margin + items[j].Margin - BoardAutomaticArrangement.Distance(rect, items[i].Circle, rectangles[j], items[j].Circle));
                foreach (var obstacle in input.Obstacles)
                    Floor(items[i].Margin + obstacle.FrameOffset - BoardAutomaticArrangement.Distance(rect, items[i].Circle, obstacle.Bounds, false));

                // Do not pull toward reflow-table slots here: those are only a first feasible cell.
                // Moderate travel preserves stable automatic dodges; edge pressure selects the layouts
                // that are visually well distributed without refusing to leave an uncrowded board.
                var move = items[i].Candidates[genes[i]] - items[i].Candidates[0];
                // Squared travel from candidate 0 costs only 0.002 per square unit, so a 10-unit
                // move costs 0.2.
                visual += 0.002 * move.LengthSquared / (input.Units * input.Units);
                // Any horizontal board edge closer than 19 units costs the square of the gap; 4
                // units from the left edge costs 225.
                visual += Math.Pow(Math.Max(0, 19 - (rect.Left - input.Board.Left) / input.Units), 2) +
                    Math.Pow(Math.Max(0, 19 - (input.Board.Right - rect.Right) / input.Units), 2);
            }
            // Rounding the shortfall stops float noise from deciding the comparison before the
            // visual term gets a say.
            return (conflicts, Math.Round(shortfall, 6), visual);
        }
    }

    /// <summary>
    /// Energy folds the lexicographic score into one number for annealing; capping the visual term
    /// at 10000 keeps it below the weight of one conflict.
    /// </summary>
    private static double Energy((int Conflicts, double Shortfall, double Visual) score) =>
        score.Conflicts * 100000 + score.Shortfall * 100 + Math.Min(score.Visual, 10000);
    private static Point Center(Rect box) => box.TopLeft + new Vector(box.Width / 2, box.Height / 2);
    private static double Along(Point point, bool horizontal) => horizontal ? point.X : point.Y;
}
