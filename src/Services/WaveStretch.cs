using System.Windows;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Stretches outlines along X so the segment between StartMm and EndMm becomes LengthMm long;
/// points before it stay put and points after it shift by Delta.
/// </summary>
public sealed record WaveStretch(double StartMm, double EndMm, double LengthMm, double WidthDeltaMm = 0)
{
    /// <summary>
    /// Extra length added past EndMm, e.g. start 100, end 200, length 150 gives Delta 50.
    /// </summary>
    internal double Delta => LengthMm - (EndMm - StartMm);
    internal double Map(double station)
    {
        if (station <= StartMm) return station;
        if (station >= EndMm) return station + Delta;
        var span = EndMm - StartMm;
        var t = (station - StartMm) / span;
        var total = LengthMm / span;
        // Ramp takes at most a fifth of the span at each end, so the stretch eases in and out
        // instead of kinking.
        var ramp = Math.Min(.2, total / 2);
        // Middle slope chosen so the two ramps plus the linear part cover exactly the total ratio
        // at t = 1.
        var slope = (total - ramp) / (1 - ramp);
        // Cubic ease whose slope goes from 1 at the ramp start to the middle slope at its end, so
        // the mapping is smooth at both joins.
        double Lead(double position) { var u = position / ramp; return position + (slope - 1) * ramp * u * u * u * (1 - u / 2); }
        var length = t < ramp ? Lead(t) : t > 1 - ramp ? total - Lead(1 - t) : ramp * (1 + slope) / 2 + slope * (t - ramp);
        return StartMm + span * length;
    }
    internal double Unmap(double station)
    {
        if (station <= StartMm) return station;
        // Mapped region ends at EndMm + Delta, so anything beyond it only needs the constant shift
        // removed.
        if (station >= EndMm + Delta) return station - Delta;
        var low = StartMm; var high = EndMm;
        // Bisection over the original span assumes Map is increasing there; 40 halvings shrink the
        // bracket far below any useful millimetre resolution.
        for (var i = 0; i < 40; i++) { var mid = (low + high) / 2; if (Map(mid) < station) low = mid; else high = mid; }
        return (low + high) / 2;
    }
    internal ClosedPolyline Apply(ClosedPolyline outline)
    {
        var source = outline.Vertices;
        var result = new List<ContourVertex>();
        for (var i = 0; i < source.Count; i++)
        {
            var p = source[i]; var next = source[(i + 1) % source.Count].Position; var start = p.Position; var chord = next - start;
            var bulge = p.Bulge; var sweep = 4 * Math.Atan(bulge);
            // Arc centre from chord and bulge; a straight segment leaves the centre unused.
            var center = bulge == 0 ? new() : start + chord / 2 + new Vector(-chord.Y, chord.X) * ((1 - bulge * bulge) / (4 * bulge));
            var radial = start - center;
            Point At(double by) { if (by == 0) return start; if (by == 1) return next; if (bulge == 0) return start + chord * by; var angle = sweep * by; var c = Math.Cos(angle); var s = Math.Sin(angle); return center + new Vector(radial.X * c - radial.Y * s, radial.X * s + radial.Y * c); }
            // Finds the arc parameter where X crosses station, flipping the comparison when the
            // segment runs toward smaller X.
            double AtStation(double station) { var low = 0d; var high = 1d; for (var n = 0; n < 32; n++) { var mid = (low + high) / 2; if (At(mid).X < station == start.X < next.X) low = mid; else high = mid; } return (low + high) / 2; }
            void AddSpan(double a, double b)
            {
                var mid = At((a + b) / 2);
                // Spans wholly outside the stretched range keep their shape, so the arc is kept
                // with a bulge for the sub-sweep.
                if (mid.X <= StartMm || mid.X >= EndMm) { result.Add(new(MapPoint(At(a)), Math.Tan((sweep * (b - a)) / 4))); return; }
                Split(a, MapPoint(At(a)), b, MapPoint(At(b)));
            }
            void Split(double a, Point left, double b, Point right)
            {
                var mid = (a + b) / 2; var middle = MapPoint(At(mid)); var linear = left + (right- left) / 2;
                // Subdivides until chords are short or flat enough, never below about 0.011 on
                // either side, which bounds recursion depth.
                if ((right - left).Length > .08 && ((right - left).Length > 1 || (middle - linear).Length > .02) && (middle - left).Length >= .011 && (right - middle).Length >= .011) { Split(a, left, mid, middle); Split(mid, middle, b, right); }
                else result.Add(new(left, 0));
            }
            var a = source[i].Position;
            var lowX = Math.Min(a.X, next.X); var highX = Math.Max(a.X, next.X);
            // Segments entirely outside the range only move, keeping their original bulge.
            if (highX <= StartMm || lowX >= EndMm) { result.Add(p with { Position = MapPoint(a) }); continue; }
            var previous = 0d;
            // Cuts the segment at the range limits in travel order so the pieces are added in
            // sequence.
            foreach (var station in a.X <= next.X ? new[] { StartMm, EndMm } : new[] { EndMm, StartMm })
            {
                if (station <= lowX || station >= highX) continue;
                var b = AtStation(station);
                // Skips cuts that fall on an endpoint, avoiding zero-length pieces.
                if (b - previous > 1e-10 && 1 - b > 1e-10) { AddSpan(previous, b); previous = b; }
            }
            AddSpan(previous, 1);
        }
        return new(result);
        Point MapPoint(Point point) => new(Map(point.X), point.Y);
    }
}
