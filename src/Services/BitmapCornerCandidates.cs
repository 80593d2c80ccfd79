using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Scans a closed outline, where the last point joins back to the first, and yields corner
/// candidates lazily; all distances are in pixels, scaled from millimetres by mmPerPixel.
/// </summary>
internal static class BitmapCornerCandidates
{
    internal readonly record struct Corner(Point Position, Point Before, Point After, double Error);

    internal static IEnumerable<Corner> Find(Point[] points, double mmPerPixel)
    {
        if (points.Length < 3)
            yield break;

        // Cumulative arc length with one extra slot for the closing segment, so distances[^1] is
        // the full perimeter.
        var distances = new double[points.Length + 1];
        for (var index = 0; index < points.Length; index++)
            distances[index + 1] = distances[index] + (points[(index + 1) % points.Length] - points[index]).Length;
        var perimeter = distances[^1];
        var pathTolerance = 0.25 / mmPerPixel;
        var timer = Stopwatch.StartNew();
        var previousDistance = double.NegativeInfinity;

        Point Position(double distance)
        {
            // Wraps any distance, including negatives, into [0, perimeter); for perimeter 100, -10
            // becomes 90.
            distance = (distance % perimeter + perimeter) % perimeter;
            var index = Array.BinarySearch(distances, distance);
            if (index >= 0) return points[index % points.Length];
            // The entry just below the insertion point, so distance falls inside segment index.
            index = ~index - 1;
            var segment = distances[index + 1] - distances[index];
            return points[index] + (points[(index + 1) % points.Length] - points[index]) * ((distance - distances[index]) / segment);
        }

        bool Line(Point[] samples, out Point center, out Vector direction, out double error)
        {
            center = new Point(samples.Average(point => point.X), samples.Average(point => point.Y));
            double xx = 0, xy = 0, yy = 0;
            foreach (var sample in samples)
            {
                var offset = sample - center;
                xx += offset.X * offset.X;
                xy += offset.X * offset.Y;
                yy += offset.Y * offset.Y;
            }

            // Principal axis of the covariance; the half-angle of atan2 gives the
            // total-least-squares line direction.
            var angle = 0.5 * Math.Atan2(2 * xy, xx - yy);
            direction = new Vector(Math.Cos(angle), Math.Sin(angle));
            // Orients the fitted direction along the walk from the first sample to the last.
            if (direction * (samples[^1] - samples[0]) < 0) direction = -direction;
            error = 0;
            foreach (var sample in samples) error = Math.Max(error, Math.Abs(Vector.CrossProduct(direction, sample - center)));
            // Accepts the fit when the largest perpendicular deviation is within 0.07 mm, but
            // never tighter than 0.55 px.
            return error <= Math.Max(0.55, 0.07 / mmPerPixel);
        }

        for (var index = 0; index < points.Length; index++)
        {
            // Stops yielding after 150 ms; callers see only the corners found so far.
            if (timer.ElapsedMilliseconds > 150) yield break;
            // Skips points closer than 0.08 mm along the outline to the last point examined.
            if (distances[index] - previousDistance < 0.08 / mmPerPixel) continue;
            previousDistance = distances[index];

            foreach (var reachMillimetres in new[] { 1.3, 2.5 })
            {
                var reach = reachMillimetres / mmPerPixel;
                if (perimeter < 6 * reach) continue;
                var previous = Position(distances[index] - reach);
                var next = Position(distances[index] + reach);
                var inbound = points[index] - previous;
                var outbound = next - points[index];
                if (inbound.LengthSquared < 1e-10 || outbound.LengthSquared < 1e-10) continue;

                var turn = inbound * outbound / (inbound.Length * outbound.Length);
                // Keeps only turns between about 37° and 150°; gentler bends and near-reversals
                // are rejected.
                if (turn > 0.8 || turn < -0.87) continue;

                // Five samples from 0.38 to 1.0 of reach on one side, leaving out the rounded tip
                // itself.
                Point[] Sides(int direction) => Enumerable.Range(0, 5)
                    .Select(sample => Position(distances[index] + direction * reach * (0.38 + 0.62 * sample / 4)))
                    .ToArray();
                if (!Line(Sides(-1), out var before, out var inDirection, out var inError) ||
                    !Line(Sides(1), out var after, out var outDirection, out var outError)) continue;
                // Flips the inbound line to point away from the corner, matching the orientation
                // the intersection below assumes.
                inDirection = -inDirection;

                var denominator = Vector.CrossProduct(inDirection, outDirection);
                // Requires the two lines to cross at roughly 27° or more, so the intersection is
                // well conditioned.
                if (Math.Abs(denominator) < 0.45) continue;
                var position = before + inDirection * (Vector.CrossProduct(after - before, outDirection) / denominator);
                if ((position - points[index]).Length > 0.65 / mmPerPixel ||
                    (position - previous) * inDirection < 0.2 / mmPerPixel ||
                    (next - position) * outDirection < 0.2 / mmPerPixel) continue;

                var straight = true;
                // Checks that the outline between previous and next stays within 0.25 mm of the
                // two-segment corner path.
                for (var sample = 0; sample <= 20; sample++)
                {
                    var point = Position(distances[index] - reach + 2 * reach * sample / 20);
                    if (Math.Min(Distance(point, previous, position), Distance(point, position, next)) > pathTolerance)
                    {
                        straight = false;
                        break;
                    }
                }
                if (!straight) continue;

                yield return new Corner(position, previous, next, inError + outError);
            }
        }
    }

    private static double Distance(Point point, Point a, Point b)
    {
        var span = b - a;
        var t = span.LengthSquared <= 1e-12 ? 0 : Math.Clamp(Vector.Multiply(point - a, span) / span.LengthSquared, 0, 1);
        return (point - (a + span * t)).Length;
    }
}
