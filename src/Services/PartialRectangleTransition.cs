using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class PartialRectangleTransition
{
    /// <summary>
    /// Tries widths of 3, 5, 8 and 12 mm and returns the closed shape with the lowest score, or
    /// null when no width fits the sampled section.
    /// </summary>
    internal static PathGeometry? Create(double startX, int direction, double top, double bottom,
        double mmPerPixel, Func<double, (double Upper, double Lower)?> section)
    {
        PathGeometry? best = null;
        double bestResidual = double.PositiveInfinity;
        foreach (double width in new[] { 3, 5, 8, 12 })
        {
            double dx = direction * width / mmPerPixel;
            // Samples about every 0.25 mm; a 3 mm width gives 12 intervals and 13 samples.
            int count = (int)Math.Ceiling(width / 0.25);
            var samples = Enumerable.Range(0, count + 1).Select(i => section(startX + dx * i / count)).ToArray();
            if (samples.Any(sample => !sample.HasValue))
                continue;
            var values = samples.Select(sample => sample!.Value).ToArray();
            // Skips a width only when neither edge changes slope enough across it or either one
            // kinks too sharply.
            if (!UsableLimit(values.Select(value => value.Upper).ToArray(), dx, count) &&
                !UsableLimit(values.Select(value => value.Lower).ToArray(), dx, count))
                continue;
            var target = values[^1];
            // Start slope and curvature are measured at the far end so the blend joins the outline
            // smoothly there.
            var upper = End(true, startX, dx, target, mmPerPixel, section);
            var lower = End(false, startX, dx, target, mmPerPixel, section);
            if (upper is null || lower is null)
                continue;
            // Derivatives are per pixel, so they are scaled by dx and dx squared to match the
            // blend's 0..1 parameter.
            var upperBlend = new Blend(top, target.Upper, upper.Value.Slope * dx, upper.Value.Curvature * dx * dx);
            var lowerBlend = new Blend(bottom, target.Lower, lower.Value.Slope * dx, lower.Value.Curvature * dx * dx);
            double upperRequired = 0;
            double lowerRequired = 0;
            for (int i = 1; i < count; i++)
            {
                double t = i / (double)count;
                // Finds the smallest bump that keeps the upper blend from crossing into the
                // outline; Bump is zero at both ends, so the joins stay put.
                upperRequired = Math.Max(upperRequired, (upperBlend.Value(t) - values[i].Upper) / Bump(t));
                lowerRequired = Math.Max(lowerRequired, (values[i].Lower - lowerBlend.Value(t)) / Bump(t));
            }

            // The bulge is capped at 2 mm and at 15% of the rectangle height, whichever is
            // smaller.
            double maximumBulge = Math.Min(2 / mmPerPixel, 0.15 * (bottom - top));
            if (upperRequired > maximumBulge || lowerRequired > maximumBulge)
                continue;

            upperBlend.Bulge = -upperRequired;
            lowerBlend.Bulge = lowerRequired;
            double residual = 0;
            bool ordered = true;
            for (int i = 0; i <= count; i++)
            {
                double t = i / (double)count;
                // Allows 0.005 mm of overlap and rejects any sample where the edges touch or
                // cross.
                if (upperBlend.Value(t) > values[i].Upper + 0.005 / mmPerPixel ||
                    lowerBlend.Value(t) < values[i].Lower - 0.005 / mmPerPixel ||
                    upperBlend.Value(t) >= lowerBlend.Value(t))
                {
                    ordered = false;
                    break;
                }

                foreach (var blend in new[] { upperBlend, lowerBlend })
                {
                    double normalized = blend.First(t) / dx;
                    // This is the curvature magnitude of the edge in millimetres, so the score
                    // keeps the worst bend along either edge.
                    residual = Math.Max(residual,
                        Math.Abs(blend.Second(t) / (dx * dx)) / Math.Pow(1 + normalized * normalized, 1.5) / mmPerPixel);
                }
            }

            // Small penalties favour narrower widths and smaller bulges when the curvature scores
            // are close.
            residual += 0.005 * width + 0.1 * (upperRequired + lowerRequired) * mmPerPixel;
            if (!ordered || residual >= bestResidual)
                continue;

            var segments = new List<PathSegment>();
            AddBlend(upperBlend, false);
            segments.Add(new LineSegment(new Point(startX + dx, lowerBlend.Value(1)), true));
            AddBlend(lowerBlend, true);
            best = new PathGeometry(new[] { new PathFigure(new Point(startX, top), segments, true) });
            bestResidual = residual;

            void AddBlend(Blend blend, bool reverse)
            {
                // Each blend becomes eight cubic Béziers whose control points come from the
                // blend's derivatives, scaled to a third of each step.
                for (int i = 0; i < 8; i++)
                {
                    double t0 = reverse ? 1 - i / 8.0 : i / 8.0;
                    double t1 = reverse ? 1 - (i + 1) / 8.0 : (i + 1) / 8.0;
                    double step = (t1 - t0) / 3;
                    var start = new Point(startX + dx * t0, blend.Value(t0));
                    var end = new Point(startX + dx * t1, blend.Value(t1));
                    segments.Add(new BezierSegment(
                        start + new Vector(dx * step, blend.First(t0) * step),
                        end - new Vector(dx * step, blend.First(t1) * step),
                        end, true));
                }
            }
        }

        return best;
    }

    private static (double Slope, double Curvature)? End(bool upperSide, double startX, double dx,
        (double Upper, double Lower) target, double mmPerPixel,
        Func<double, (double Upper, double Lower)?> section)
    {
        // Least-squares fit of y = s*x + (q/2)*x^2 through the target point, using samples 0.5 mm
        // apart on both sides.
        double a = 0, b = 0, c = 0, d = 0, e = 0;
        int n = 0;
        double targetY = upperSide ? target.Upper : target.Lower;
        for (int k = -3; k <= 3; k++)
        {
            if (k == 0)
                continue;
            double x = k * 0.5 / mmPerPixel;
            var value = section(startX + dx + x);
            if (!value.HasValue)
                continue;
            double y = (upperSide ? value.Value.Upper : value.Value.Lower) - targetY;
            a += x * x;
            b += x * x * x;
            c += x * x * x * x;
            d += x * y;
            e += x * x * y;
            n++;
        }

        double det = a * c - b * b;
        // Needs at least four of the six samples and a non-singular system.
        if (n < 4 || Math.Abs(det) < 1e-12)
            return null;
        return ((d * c - e * b) / det, 2 * (e * a - d * b) / det);
    }

    private static double Bump(double t)
    {
        // Scaled so the peak at t = 0.5 is exactly 1.
        return 64 * Math.Pow(t * (1 - t), 3);
    }

    private static bool UsableLimit(double[] ordinates, double dx, int count)
    {
        double[] slopes = ordinates.Zip(ordinates.Skip(1), (a, b) => (b - a) / (dx / count))
            .ToArray();
        int side = Math.Max(1, count / 3);
        // Near-equal mean slopes at the two ends mean the edge is nearly straight here.
        if (Math.Abs(slopes.Take(side).Average() - slopes.TakeLast(side).Average()) <= 0.01)
            return false;
        return slopes.Zip(slopes.Skip(1), (a, b) => Math.Abs(a - b)).All(change => change < 0.6);
    }

    private sealed class Blend
    {
        private readonly double _start;
        private readonly double _a;
        private readonly double _b;
        private readonly double _c;

        internal double Bulge;

        public Blend(double start, double end, double derivative, double curvature)
        {
            _start = start;
            // Quintic coefficients start flat at t = 0 and match the end value, slope and
            // curvature at t = 1.
            _a = 10 * (end - _start) - 4 * derivative + curvature / 2;
            _b = -15 * (end - _start) + 7 * derivative - curvature;
            _c = 6 * (end - _start) - 3 * derivative + curvature / 2;
        }

        internal double Value(double t)
        {
            return _start + _a * t * t * t + _b * Math.Pow(t, 4) + _c * Math.Pow(t, 5) +
                   Bulge * Bump(t);
        }

        internal double First(double t)
        {
            return 3 * _a * t * t + 4 * _b * Math.Pow(t, 3) + 5 * _c * Math.Pow(t, 4) +
                   Bulge * 192 * (t * t - 4 * Math.Pow(t, 3) + 5 * Math.Pow(t, 4) - 2 * Math.Pow(t, 5));
        }

        internal double Second(double t)
        {
            return 6 * _a * t + 12 * _b * t * t + 20 * _c * Math.Pow(t, 3) +
                   Bulge * 192 * (2 * t - 12 * t * t + 20 * Math.Pow(t, 3) - 10 * Math.Pow(t, 4));
        }
    }
}
