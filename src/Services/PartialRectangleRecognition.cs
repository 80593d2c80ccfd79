using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Conservatively finds partial-length straight sections in an enclosed
/// profile and replaces them with fitted outlines.
/// </summary>
internal static class PartialRectangleRecognition
{
    // Only sections spanning at least 50 mm are eligible.
    private const double MinimumSectionLengthMm = 50;

    /// <summary>
    /// Returns null whenever no section qualifies or the result leaves tolerance, so callers keep
    /// the source.
    /// </summary>
    internal static Geometry Create(Geometry source, double mmPerPixel)
    {
        if (!double.IsFinite(mmPerPixel) || mmPerPixel <= 0 ||
            source.Bounds.IsEmpty || Math.Max(source.Bounds.Width, source.Bounds.Height) * mmPerPixel < MinimumSectionLengthMm)
        {
            return null;
        }
        // A tolerance of 25 µm, converted to pixels.
        var cut = 0.025 / mmPerPixel;
        var angle = OrientedBounds.FindAngle(source, cut, true);
        var transform = new RotateTransform(-angle).Value;
        var rotated = BoardRecessProfile.Transform(source, transform);
        // Turns the profile so its long axis runs along X, which is the axis the scan lines step
        // along.
        if (rotated.Bounds.Height > rotated.Bounds.Width)
        {
            transform.Rotate(90);
            rotated = BoardRecessProfile.Transform(source, transform);
        }
        var bounds = rotated.Bounds;
        if (bounds.Width * mmPerPixel < MinimumSectionLengthMm)
            return null;
        var edges = PlanarLineCut.Edges(rotated, cut).ToArray();
        // Roughly one scan line per millimetre of length, at least 50 and at most 1024.
        var count = Math.Clamp((int)Math.Ceiling(bounds.Width * mmPerPixel), (int)Math.Ceiling(MinimumSectionLengthMm), 1024);
        int SlotIndex(double x) => Math.Clamp((int)((x - bounds.Left) / bounds.Width * count), 0, count);
        // Each scan line tests only its horizontal span, instead of every wall.
        var buckets = Enumerable.Range(0, count + 1).Select(_ => new List<int>()).ToArray();
        for (var e = 0; e < edges.Length; e++)
        {
            var edge = edges[e];
            for (var b = SlotIndex(Math.Min(edge.Start.X, edge.End.X));
                 b <= SlotIndex(Math.Max(edge.Start.X, edge.End.X)); b++)
            {
                buckets[b].Add(e);
            }
        }
        var cache = new Dictionary<double, double[]>();
        double[] Crossings(double x)
        {
            if (cache.TryGetValue(x, out var known))
                return known;
            var result = new List<double>();
            foreach (var e in buckets[SlotIndex(x)])
            {
                var edge = edges[e];
                if (edge.Start.X <= x && edge.End.X > x || edge.End.X <= x && edge.Start.X > x)
                {
                    result.Add(edge.Start.Y + (edge.End.Y - edge.Start.Y) * (x - edge.Start.X)
                        / (edge.End.X - edge.Start.X));
                }
            }
            result.Sort();
            return cache[x] = [.. result];
        }
        var samples = new (double X, double Low, double High, double Opening)?[count + 1];
        for (var i = 0; i <= count; i++)
        {
            // Scan lines stay one cut width inside the bounds so the end walls are never sampled.
            var x = bounds.Left + cut + (bounds.Width - 2 * cut) * i / count;
            var xs = Crossings(x);
            // Only scan lines crossing the wall exactly twice, at least 8 mm apart, qualify.
            if (xs.Length != 2 || (xs[1] - xs[0]) * mmPerPixel < 8)
                continue;
            samples[i] = (x, xs[0], xs[1], xs[1] - xs[0]);
        }
        var step = (bounds.Width - 2 * cut) / count;
        // minimum is the number of scan steps that together span 50 mm; the 1e-9 keeps an exact
        // multiple from rounding up by one.
        var minimum = Math.Clamp(
            (int)Math.Ceiling((MinimumSectionLengthMm / mmPerPixel - 2 * cut) / step - 1e-9),
            1, count);
        var maximum = count - minimum;
        var wall = edges.SelectMany(edge => new[] { edge.Start, edge.End }).ToArray();

        var candidates = new List<(int Start, int End, double Low, double High)>();
        for (var i = 0; i <= maximum; i++)
        {
            if (samples[i] is not { } start)
                continue;
            var low = start.Low;
            var high = start.High;
            var minimumSpan = start.Opening;
            var end = i;
            for (var j = i + 1; j <= Math.Min(count, i + minimum); j++)
            {
                if (samples[j] is not { } next)
                    break;
                var improvedLow = Math.Min(low, next.Low);
                var improvedHigh = Math.Max(high, next.High);
                var improvedMinimum = Math.Min(minimumSpan, next.Opening);
                // A run stays straight only while its narrowest opening is at least 85 % of the
                // band it sweeps out.
                if (improvedMinimum < 0.85 * (improvedHigh - improvedLow))
                    break;
                low = improvedLow;
                high = improvedHigh;
                minimumSpan = improvedMinimum;
                end = j;
            }
            if (end == i || samples[end] is not { } final)
                continue;
            if ((final.X - start.X + 2 * cut) * mmPerPixel < MinimumSectionLengthMm)
                continue;
            // Wall vertices between the samples also widen the band, so bumps missed between scan
            // lines still reject the run.
            var section = wall.Where(point => point.X >= start.X && point.X <= final.X).ToArray();
            var low0 = section.Select(point => point.Y).Append(low).Min();
            var high0 = section.Select(point => point.Y).Append(high).Max();
            if (minimumSpan < 0.85 * (high0 - low0))
                continue;
            candidates.Add((i, end, low0, high0));
            if (i == maximum)
                break;
            // Resume halfway through the accepted run so overlapping runs are
            // still found.
            i = Math.Min(maximum, i + Math.Max(1, (end - i) / 2)) - 1;
        }

        if (candidates.Count == 0)
            return null;
        var regions = new List<(int Start, int End)>();
        foreach (var candidate in candidates.OrderBy(candidate => candidate.Start))
        {
            // Overlapping or touching runs merge into one region.
            if (regions.Count > 0 && regions[^1].End >= candidate.Start)
            {
                regions[^1] = (regions[^1].Start, Math.Max(regions[^1].End, candidate.End));
            }
            else
            {
                regions.Add((candidate.Start, candidate.End));
            }
        }
        var result = new GeometryGroup { FillRule = FillRule.Nonzero };
        var sections = new GeometryGroup { FillRule = FillRule.Nonzero };
        var produced = false;
        foreach (var region in regions)
        {
            // Fit pieces of about half the minimum section length.
            var piece = Math.Max(1, minimum / 2);
            for (var start = region.Start; start < region.End; start += piece)
            {
                var end = Math.Min(region.End, start + piece);
                if (samples[start] is not { } first || samples[end] is not { } last)
                    continue;
                // Every wall vertex inside the piece becomes a sample, so the fit keeps the actual
                // corners.
                var valid = new[] { first.X }
                    .Concat(wall.Select(point => point.X).Where(x => x > first.X && x < last.X))
                    .Append(last.X).Distinct().Order().ToArray();
                var lowFlank = new List<Point>();
                var highFlank = new List<Point>();
                foreach (var x in valid)
                {
                    var xs = Crossings(x);
                    if (xs.Length != 2)
                    {
                        lowFlank.Clear();
                        break;
                    }
                    lowFlank.Add(new(x, xs[0]));
                    highFlank.Add(new(x, xs[1]));
                }
                if (lowFlank.Count < 2)
                    continue;
                // The lower flank runs forward and the upper flank backward, which closes one
                // outline.
                var boundary = new PathFigure { StartPoint = lowFlank[0], IsClosed = true, IsFilled = true };
                foreach (var segment in ContourFlankFit.Fit([.. lowFlank], 0.15 / mmPerPixel, false, null))
                    boundary.Segments.Add(segment);
                highFlank.Reverse();
                boundary.Segments.Add(new LineSegment(highFlank[0], true));
                foreach (var segment in ContourFlankFit.Fit([.. highFlank], 0.15 / mmPerPixel, false, null))
                    boundary.Segments.Add(segment);
                var pathClosed = new PathGeometry([boundary]);
                // The strip reaches past the bounds, so the cut removes the full height of the
                // profile there.
                var rectangle = new RectangleGeometry(new(first.X, bounds.Top - cut, last.X - first.X, bounds.Height + 2 * cut));
                result.Children.Add(rectangle);
                sections.Children.Add(pathClosed);
                produced = true;
            }
        }
        if (!produced)
            return null;
        // Replace each recognised section of the profile with its fitted outline.
        var neutral = Geometry.Combine(
            Geometry.Combine(rotated, result, GeometryCombineMode.Exclude, null, cut, ToleranceType.Absolute),
            sections, GeometryCombineMode.Union, null, cut, ToleranceType.Absolute);
        // Undoes the alignment rotation, returning the result to the source coordinates.
        transform.Invert();
        var geometry = BoardRecessProfile.Transform(neutral, transform);
        // The result must stay within 0.25 of the source.
        if (!DenseContourNodeReduction.WithinTolerance(source, geometry, mmPerPixel, 0.25))
            return null;
        var contours = PhotoLayoutContours.Read(geometry, cut, true);
        if (contours.Count != 1 || !contours[0].Validate(out _))
            return null;
        geometry.Freeze();
        return geometry;
    }
}
