using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

/// <summary>One operation keeping everything a movement can touch inside the Grundbrett. The
/// Grundbrettgrenze always wins; between recesses the agreed 10 mm margin additionally applies to
/// pockets, workpieces and overhangs, while edge inserts deliberately sit on that margin.</summary>
internal static class BoardInsetPlacement
{
    internal const double MarginMm = 10;

    /// <summary>
    /// Finger and edge recesses do not take part in margin placement.
    /// </summary>
    internal static bool NeedsMargin(ObjectViewModel item) => !item.IsFingerRecess && !item.IsEdgeRecess;

    /// <summary>Classifies one object against the board and returns the shifts that have to
    /// precede the actual movement.</summary>
    internal static bool TryPlan(
        BoardViewModel board,
        IReadOnlyCollection<ObjectViewModel> all,
        IReadOnlySet<ObjectViewModel> movable,
        double length,
        double width,
        IReadOnlyList<ClosedPolyline> boardContours,
        Vector rebase,
        out Dictionary<ObjectViewModel, Vector> corrections)
    {
        corrections = [];
        Entry[] entries = all.Where(NeedsMargin).Select(item =>
        {
            Geometry shape = BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung, false);
            // The rebase moves every shape before any check, so corrections refer to the rebased
            // positions.
            if (rebase != default) shape = Shift(shape, rebase);
            return new Entry(item, shape, shape.Bounds);
        }).Where(entry => !entry.Bounds.IsEmpty).ToArray();
        Entry[] moving = entries.Where(entry => movable.Contains(entry.Item)).ToArray();
        if (moving.Length == 0) return true;

        // Inner area for placement. For length 600, x runs from 10 to 590. Math.Max keeps boards
        // narrower than both margins at zero size.
        Rect inner = new(MarginMm, MarginMm, Math.Max(0, length - 2 * MarginMm), Math.Max(0, width - 2 * MarginMm));
        // A part bigger than the inner area cannot fit under any shift.
        if (moving.Any(entry => entry.Bounds.Width > inner.Width + 1e-6 || entry.Bounds.Height > inner.Height + 1e-6)) return false;

        // With no contours and corners of at most 4, the rectangle test alone decides. Otherwise
        // the material outline is inset by the margin for exact containment.
        bool simpleBoard = boardContours.Count == 0 && board.Corners.SizeMm <= 4;
        Geometry? safe = simpleBoard ? null : BoardClearanceCheck.Inset(BoardGeometryEdit.Material(
            new Rect(0, 0, length, width), boardContours, board.Corners), MarginMm, 1);
        Stopwatch stopwatch = Stopwatch.StartNew();

        bool Fits(Entry entry, Vector shift)
        {
            Rect bounds = entry.Bounds;
            bounds.Offset(shift);
            Rect edge = inner;
            edge.Inflate(1e-6, 1e-6);
            return edge.Contains(bounds) && (safe is null ||
                safe.FillContains(Shift(entry.Shape, shift), .001, ToleranceType.Absolute));
        }

        // 1. A rigid shift is the exact minimal correction when the whole arrangement fits.
        Rect union = moving.Select(entry => entry.Bounds).Aggregate(Rect.Union);
        // The rigid shift only applies if the union of all moving parts fits. Otherwise the parts
        // are placed separately.
        if (union.Width <= inner.Width + 1e-6 && union.Height <= inner.Height + 1e-6)
        {
            Vector shift = Clamp(union, inner);
            if (moving.All(entry => Fits(entry, shift)) &&
                entries.Where(entry => !movable.Contains(entry.Item)).All(fixedEntry =>
                    moving.All(entry => !Overlaps(entry, shift, fixedEntry, default))))
            {
                foreach (Entry entry in moving) corrections[entry.Item] = shift;
                return true;
            }
        }

        // 2. Independent movement: try the full clearance between parts first, then allow them to touch.
        foreach (double gap in new[] { MarginMm, 0.0 })
        {
            Entry[] fixedEntries = entries.Where(entry => !movable.Contains(entry.Item)).ToArray();
            List<(Entry Entry, Vector Shift)> result = fixedEntries.Select(entry => (entry, new Vector())).ToList();
            Dictionary<ObjectViewModel, Vector> chosen = [];

            // Parts are placed top to bottom, then left to right. Each placement becomes an
            // obstacle for the next, so this order decides the result.
            foreach (Entry entry in moving.OrderBy(entry => entry.Bounds.Top).ThenBy(entry => entry.Bounds.Left))
            {
                Rect desired = entry.Bounds;
                Rect clamped = desired;
                clamped.Offset(Clamp(desired, inner));
                // The candidate columns are the clamped spot, both inner edges, and flush against
                // each placed part at the current gap. Only the 28 nearest to the wanted left edge
                // are kept, which limits the grid to 784 points.
                double[] xs = ((double[])[clamped.Left, inner.Left, inner.Right - desired.Width,
                    .. result.SelectMany(other => new[] { other.Entry.Bounds.Right + other.Shift.X + gap,
                        other.Entry.Bounds.Left + other.Shift.X - desired.Width - gap })])
                    .Where(x => x >= inner.Left - 1e-6 && x + desired.Width <= inner.Right + 1e-6)
                    .Distinct()
                    .OrderBy(x => Math.Abs(x - desired.Left))
                    .Take(28)
                    .ToArray();
                double[] ys = ((double[])[clamped.Top, inner.Top, inner.Bottom - desired.Height,
                    .. result.SelectMany(other => new[] { other.Entry.Bounds.Bottom + other.Shift.Y + gap,
                        other.Entry.Bounds.Top + other.Shift.Y - desired.Height - gap })])
                    .Where(y => y >= inner.Top - 1e-6 && y + desired.Height <= inner.Bottom + 1e-6)
                    .Distinct()
                    .OrderBy(y => Math.Abs(y - desired.Top))
                    .Take(28)
                    .ToArray();
                bool found = false;

                // Points are tried nearest first, so the first one that fits is the smallest move
                // found for this part.
                foreach (Point position in xs.SelectMany(x => ys.Select(y => new Point(x, y)))
                    .OrderBy(point => (point - desired.TopLeft).LengthSquared))
                {
                    // The whole search is capped at 750 ms across both gap passes, and running out
                    // counts as failure, so no partial corrections are returned.
                    if (stopwatch.ElapsedMilliseconds > 750) return false;
                    Vector shift = position - desired.TopLeft;
                    if (!Fits(entry, shift) ||
                        result.Any(other => Overlaps(entry, shift, other.Entry, other.Shift, gap)))
                        continue;
                    result.Add((entry, shift));
                    chosen[entry.Item] = shift;
                    found = true;
                    break;
                }
                // One part without a spot ends this pass, and chosen stays short, so the next,
                // smaller gap is tried.
                if (!found) break;
            }

            // Members of one arrangement group must all receive the same shift.
            if (chosen.Count == moving.Length &&
                moving.Where(entry => entry.Item.ArrangementGroup is not null)
                    .GroupBy(entry => entry.Item.ArrangementGroup)
                    .All(group => group.Select(entry => chosen[entry.Item]).Distinct().Count() == 1))
            {
                corrections = chosen;
                return true;
            }
        }
        return false;
    }

    internal static bool Apply(BoardViewModel board, IReadOnlyCollection<ObjectViewModel> items)
    {
        if (!TryPlan(board, [.. board.Objekte], items.ToHashSet(), board.Laenge, board.Breite, board.BoardContours, default,
            out Dictionary<ObjectViewModel, Vector> corrections)) return false;
        foreach ((ObjectViewModel item, Vector shift) in corrections)
        {
            // Shifts are in millimetres, and item positions are in preview scale, so they are
            // scaled back before applying.
            item.X += shift.X * board.VorschauSkalierung;
            item.Y += shift.Y * board.VorschauSkalierung;
        }
        return true;
    }

    /// <summary>
    /// Math.Clamp(0, min, max) picks the smallest shift that brings the bounds inside. With bounds
    /// left 5 and inner left 10, x = 5; bounds already inside give 0.
    /// </summary>
    private static Vector Clamp(Rect bounds, Rect inner) => new(
        Math.Clamp(0, inner.Left - bounds.Left, Math.Max(inner.Left - bounds.Left, inner.Right - bounds.Right)),
        Math.Clamp(0, inner.Top - bounds.Top, Math.Max(inner.Top - bounds.Top, inner.Bottom - bounds.Bottom)));

    private static Geometry Shift(Geometry shape, Vector shift)
        // FillContainsWithDetail has no transform argument, so move a copy for the exact checks.
        => shift == default ? shape : new GeometryGroup
        {
            Transform = new TranslateTransform(shift.X, shift.Y),
            Children = { shape }
        };

    private static bool Overlaps(Entry first, Vector firstShift, Entry second, Vector secondShift, double gap = 0)
    {
        Rect a = first.Bounds, b = second.Bounds;
        a.Offset(firstShift);
        b.Offset(secondShift);
        Rect inflated = a;
        inflated.Inflate(gap, gap);
        if (!inflated.IntersectsWith(b)) return false;
        // Pairs whose unshifted shapes already overlap are not reported as a collision here.
        if (first.Bounds.IntersectsWith(second.Bounds) &&
            first.Shape.FillContainsWithDetail(second.Shape, .001, ToleranceType.Absolute) != IntersectionDetail.Empty) return false;
        // With a positive gap, the inflated bounding boxes overlapping by at least 0.001 is already
        // a conflict, and no exact shape test is made.
        if (gap > 0)
        {
            Rect inflatedOverlap = Rect.Intersect(inflated, b);
            return inflatedOverlap.Width >= .001 && inflatedOverlap.Height >= .001;
        }
        Rect overlap = Rect.Intersect(a, b);
        // Box overlaps thinner than 0.001 count as touching, not overlapping.
        if (overlap.Width < .001 || overlap.Height < .001) return false;
        return Shift(first.Shape, firstShift).FillContainsWithDetail(Shift(second.Shape, secondShift), .001, ToleranceType.Absolute) !=
            IntersectionDetail.Empty;
    }

    private sealed record Entry(ObjectViewModel Item, Geometry Shape, Rect Bounds);
}
