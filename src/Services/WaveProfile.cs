using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>Builds the outline of a wave-shaped slot.</summary>
internal static class WaveProfile
{
    internal const double PitchMm = 32.5;
    internal const double HeightMm = 3.0;
    internal const double MaximumSlotWidthMm = 2000;
    const double CrownRadiusMm = 65;

    internal static ParametricFigureDefinition PlacementPreset(int maximumDepth, double? measuredWidth) =>
        new(ParametricFigureKind.Wave, CrownRadiusMm, measuredWidth ?? 2.8, Math.Min(10, maximumDepth), null, null, 6, null, null, null, false);

    internal static bool TryMeasuredSlotWidth(double distance, out double width)
    {
        width = Math.Round(distance, 2, MidpointRounding.AwayFromZero);
        return width is > 0 and <= MaximumSlotWidthMm;
    }

    internal static (ParametricFigureDefinition Preset, double RotationDegrees) FromDrag(
        ParametricFigureDefinition preset, Vector travelMm, bool dragged) =>
        !dragged || travelMm.LengthSquared < 1e-8
            ? (preset, 0)
            : (preset with { LengthMm = Math.Clamp(travelMm.Length, PitchMm / 2, MaximumSlotWidthMm) },
                Math.Atan2(travelMm.Y, travelMm.X) * 180 / Math.PI);

    internal static bool HasLocalWidthChanges(ParametricFigureDefinition wave) =>
        wave.Widening is not null || wave.Stretches?.Any(section => section.WidthDeltaMm != 0) == true;

    internal static ParametricFigureDefinition ResizeStretchWidth(ParametricFigureDefinition wave, double change)
    {
        var sections = wave.Stretches;
        if (sections is null || sections.Length == 0) return wave;

        var previous = sections[..^1];
        // The latest section may shrink only until the total of all shrinking deltas leaves 0.02
        // mm of slot width.
        var minimum = 0.02 - wave.WidthMm - previous.Sum(section => Math.Min(0, section.WidthDeltaMm));
        // Growth is capped so the widest point, the widening if present, plus all growing deltas
        // stays within the maximum slot width.
        var maximum = MaximumSlotWidthMm - (wave.Widening?.WidthMm ?? wave.WidthMm)
            - previous.Sum(section => Math.Max(0, section.WidthDeltaMm));
        var latest = sections[^1];
        // If the bounds cross, the minimum wins, so the result never goes under the width floor.
        var width = Math.Clamp(latest.WidthDeltaMm + change, minimum, Math.Max(minimum, maximum));
        // Returns the same instance when nothing changes, so callers can detect a no-op by
        // reference.
        return Math.Abs(width - latest.WidthDeltaMm) < 1e-8
            ? wave : wave with { Stretches = [.. previous, latest with { WidthDeltaMm = width }] };
    }

    internal static Point? StretchWidthGrip(ParametricFigureDefinition wave, Geometry outline)
    {
        var sections = wave.Stretches;
        if (sections is null || sections.Length == 0) return null;

        var latest = sections[^1];
        var bounds = outline.Bounds;
        // Maps the middle of the latest stretch from millimetres along the wave to the outline's x
        // range.
        var x = bounds.Left + (latest.StartMm + latest.LengthMm / 2) * bounds.Width / wave.LengthMm;
        var offset = 0.025 * bounds.Width / wave.LengthMm;
        // Crossing edges of the flattened outline at x; the grip sits halfway between the highest
        // and lowest crossing.
        var crossings = PlanarLineCut.Edges(outline, offset)
            .Where(edge => (edge.Start.X <= x) != (edge.End.X <= x))
            .Select(edge => edge.Start.Y + (edge.End.Y - edge.Start.Y) * (x - edge.Start.X) / (edge.End.X - edge.Start.X))
            .ToArray();
        return crossings.Length < 2 ? null : new(x, (crossings.Min() + crossings.Max()) / 2);
    }

    static List<ContourVertex> WidenEdge(
        List<ContourVertex> edge, WaveWidening section, double increase,
        bool gradualStretchTransition = false)
    {
        var length = section.EndMm - section.StartMm;
        // The taper is based on at least 5 mm, so small changes still ease in gently.
        var declared = Math.Max(5, Math.Abs(increase));
        // Stretch transitions use a longer taper, up to 45% of the section, than the usual
        // widening, which is capped at a third.
        var taper = gradualStretchTransition ? Math.Min(0.45 * length, 1.5 * declared) : Math.Min(length / 3, declared);
        var boundaries = new[] { section.StartMm, section.StartMm + taper, section.EndMm - taper, section.EndMm };
        var result = new List<ContourVertex>();
        for (var index = 1; index < edge.Count; index++)
        {
            var start = edge[index - 1];
            var end = edge[index].Position;
            var chord = end - start.Position;
            var sweep = 4 * Math.Atan(start.Bulge);
            var heading = Math.Atan2(chord.Y, chord.X) - sweep / 2;
            // Signed arc radius from chord and sweep; zero marks a straight segment.
            var radius = sweep == 0 ? 0 : chord.Length / (2 * Math.Sin(sweep / 2));

            double HeadingAt(double x) => radius == 0
                ? heading : Math.Asin(Math.Clamp(Math.Sin(heading) + (x - start.Position.X) / radius, -1, 1));
            Point At(double x)
            {
                // Exact endpoints are returned as-is so adjacent spans join without rounding gaps.
                var baseHeight = x == end.X ? end.Y
                    : x == start.Position.X ? start.Position.Y
                    : radius == 0 ? start.Position.Y + chord.Y * ((x - start.Position.X) / chord.X)
                    : start.Position.Y + radius * (Math.Cos(heading) - Math.Cos(HeadingAt(x)));
                var amount = Math.Clamp(Math.Min(x - section.StartMm, section.EndMm - x) / taper, 0, 1);
                // Smoothstep 3a² − 2a³ gives zero slope at both taper ends; e.g. a = 0.5 adds half
                // the increase.
                return new(x, baseHeight + increase * amount * amount * (3 - 2 * amount));
            }
            void AddSpan(double first, double last)
            {
                var middle = (first + last) / 2;
                // Spans within a taper no longer follow an arc and are split into straight pieces;
                // flat middle parts keep a shifted arc.
                if (boundaries.Any(x => x > first && x < last)
                    || middle > boundaries[0] && middle < boundaries[1]
                    || middle > boundaries[2] && middle < boundaries[3])
                {
                    AddTransition(At(first), first, At(last), last);
                }
                else
                {
                    result.Add(new(At(first),
                        Math.Tan((HeadingAt(last) - HeadingAt(first)) / 4)));
                }
            }
            void AddTransition(Point left, double leftX, Point right, double rightX)
            {
                var center = (leftX + rightX) / 2;
                var centre = At(center);
                var span = rightX - leftX;
                // Subdivides spans over 0.5 mm, and spans of at least 0.05 mm whose quarter points
                // leave the chord by more than 0.025 mm.
                var subdivide = span > 0.5 || span >= 0.05
                    && (Math.Abs(At((leftX + span / 4)).Y - (left.Y * 0.75 + right.Y * 0.25)) > 0.025
                        || Math.Abs(At((rightX - span / 4)).Y - (left.Y * 0.25 + right.Y * 0.75)) > 0.025);
                if (subdivide)
                {
                    AddTransition(left, leftX, centre, center);
                    AddTransition(centre, center, right, rightX);
                }
                else result.Add(new(left, 0));
            }

            if (end.X <= section.StartMm || start.Position.X >= section.EndMm)
            {
                result.Add(start);
                continue;
            }
            var currentX = start.Position.X;
            foreach (var boundary in boundaries)
            {
                // Skips boundaries within 0.02 mm of either end so no sliver spans are produced.
                if (boundary - currentX <= 0.02 || end.X - boundary <= 0.02) continue;
                AddSpan(currentX, boundary);
                currentX = boundary;
            }
            AddSpan(currentX, end.X);
        }
        result.Add(edge[^1]);
        return result;
    }

    internal static (double StartMm, double EndMm) FlankRange(ParametricFigureDefinition wave) =>
        Build(wave, deform: false).FlankRange;

    internal static ClosedPolyline Create(ParametricFigureDefinition wave) => Build(wave, deform: true).Outline;

    static (ClosedPolyline Outline, (double StartMm, double EndMm) FlankRange)
        Build(ParametricFigureDefinition wave, bool deform)
    {
        var stretches = wave.Stretches ?? [];
        if (stretches.Any(section => section is null || !double.IsFinite(section.StartMm)
            || !double.IsFinite(section.EndMm) || !double.IsFinite(section.LengthMm)
            || !double.IsFinite(section.WidthDeltaMm) || section.EndMm - section.StartMm < 1 || section.LengthMm < 1))
            throw new ArgumentException("Der Wellenabschnitt und seine neue Länge müssen mindestens 1 mm betragen.");

        // Widening and stretch ranges are stored in stretched coordinates; the base wave is built
        // unstretched and each stretch is applied afterward.
        var baseLength = wave.LengthMm - stretches.Sum(section => section.Delta);
        var widening = wave.Widening;
        if (widening is not null)
            foreach (var section in Enumerable.Reverse(stretches))
                widening = widening with { StartMm = section.Unmap(widening.StartMm), EndMm = section.Unmap(widening.EndMm) };

        var adjustments = new List<WaveWidening>();
        if (deform)
            for (var index = 0; index < stretches.Length; index++)
            {
                var section = stretches[index];
                if (section.WidthDeltaMm == 0) continue;
                var start = section.StartMm;
                var end = section.EndMm;
                // A stretch's range only goes back through the earlier stretches, since later ones
                // were applied after it.
                for (var before = index - 1; before >= 0; before--)
                {
                    start = stretches[before].Unmap(start);
                    end = stretches[before].Unmap(end);
                }
                adjustments.Add(new(start, end, section.WidthDeltaMm));
            }

        var outline = Create(baseLength, wave.WidthMm, widening, adjustments, out var range);
        foreach (var section in stretches)
        {
            // Every stretch must lie between the rounded ends, allowing 0.001 mm of tolerance.
            if (section.StartMm < range.Item1 - 0.001 || section.EndMm > range.Item2 + 0.001)
                throw new ArgumentException("Der verformte Abschnitt muss zwischen den gerundeten Wellenenden liegen.");
            if (deform && section.Delta != 0) outline = section.Apply(outline);
            // The flank range follows each stretch, so it matches the final outline's coordinates.
            range = (section.Map(range.Item1), section.Map(range.Item2));
        }
        return (outline, range);
    }

    internal static ParametricFigureDefinition WithStretch(ParametricFigureDefinition wave, WaveStretch section) =>
        wave with
        {
            LengthMm = wave.LengthMm + section.Delta,
            Widening = wave.Widening is null ? null : wave.Widening with
            { StartMm = section.Map(wave.Widening.StartMm), EndMm = section.Map(wave.Widening.EndMm) },
            Stretches = [.. wave.Stretches ?? [], section]
        };

    static ClosedPolyline Create(double length, double width, WaveWidening? widening,
        IReadOnlyList<WaveWidening> adjustments, out (double StartMm, double EndMm) flankRange)
    {
        const double halfPitch = PitchMm / 2;
        if (!double.IsFinite(length) || length < halfPitch || length > MaximumSlotWidthMm)
            throw new ArgumentException($"Die Wellenlinie braucht eine Grundlänge zwischen {halfPitch:0.##} und 2000 mm.");

        const double startHeading = 0;
        // Crown tangent angle where a 65 mm arc rises 2 mm.
        var crownHeading = Math.Asin((2.5 - 0.5) / CrownRadiusMm);
        var crownCenterHeight = CrownRadiusMm * (1 - Math.Cos(crownHeading));
        // Heading toward the wave's midpoint at height 1.5; twice the turn from the crown gives
        // the middle arc's sweep.
        var middleHeading = Math.Atan2(1.5 - crownCenterHeight, halfPitch / 2 - 2);
        var spanHeading = 2 * (middleHeading - crownHeading);
        var headings = new[] { startHeading, crownHeading, crownHeading + spanHeading, crownHeading, 0 };
        var nodes = new[]
        {
            new Point(0, 0),
            new(2, crownCenterHeight),
            new(halfPitch / 2, 1.5),
            new(halfPitch - 2, HeightMm - crownCenterHeight),
            new(halfPitch, HeightMm)
        };

        double HeadingAt(double position)
        {
            // The wave repeats every half pitch; odd halves are mirrored, so their tangent heading
            // flips sign.
            var half = (int)(position / halfPitch);
            var local = position - half * halfPitch;
            for (var index = 0; index < nodes.Length - 1; index++)
            {
                if (local <= nodes[index + 1].X)
                {
                    var segmentHeading = headings[index];
                    var spanning = headings[index + 1] - segmentHeading;
                    // Radius of the arc through the segment's two nodes whose heading turns from
                    // segmentHeading by spanning; a straight segment would divide by zero, but
                    // every segment here has a nonzero turn.
                    var reach = (nodes[index + 1] - nodes[index]).Length / (2 * Math.Sin(spanning / 2));
                    var tangent = Math.Asin(Math.Clamp(Math.Sin(segmentHeading) + (local - nodes[index].X) / reach, -1, 1));
                    return half % 2 == 0 ? tangent : -tangent;
                }
            }
            return 0;
        }
        Point InHalf(Point point, int half, int sign) =>
            new(point.X + half * halfPitch, sign > 0 ? point.Y : HeightMm - point.Y);

        // Each end flank takes half the slot width, but never more than a quarter of the length,
        // so the wave keeps at least half the length.
        var flank = Math.Min(width / 2, length / 4);
        var low = length - flank - flank; var high = length - flank;
        // Bisects the wave depth so that flank + depth + the rounded end's horizontal reach (flank
        // · cos of the end heading) meets the total length; 40 halvings shrink the interval by
        // about 2^-40.
        for (var i = 0; i < 40; i++)
        {
            var mid = (low + high) / 2;
            var outer = flank + mid + flank * Math.Cos(HeadingAt(mid));
            if (outer < length) low = mid; else high = mid;
        }
        var depth = (low + high) / 2;
        // The flanks span from the left rounded end to where the wave stops; callers map this
        // range through each stretch.
        flankRange = (flank, flank + depth);
        var endHeading = HeadingAt(depth);

        var points = new List<ContourVertex>();
        for (var half = 0; half * halfPitch < depth; half++)
        {
            var sign = half % 2 == 0 ? 1 : -1;
            for (var index = 0; index < nodes.Length - 1; index++)
            {
                var segmentStart = InHalf(nodes[index], half, sign);
                if (segmentStart.X >= depth) break;
                var segmentEnd = InHalf(nodes[index + 1], half, sign);
                var baseHeading = headings[index] * sign;
                var sweep = (headings[index + 1] - headings[index]) * sign;
                if (segmentEnd.X > depth)
                {
                    var reach = (segmentEnd - segmentStart).Length / (2 * Math.Sin(sweep / 2));
                    var end = Math.Asin(Math.Clamp(Math.Sin(baseHeading) + (depth - segmentStart.X) / reach, -1, 1));
                    segmentEnd = new(depth, segmentStart.Y + reach * (Math.Cos(baseHeading) - Math.Cos(end)));
                    sweep = end - baseHeading;
                }
                // A tail shorter than 0.01 mm is closed with a straight vertex instead of a
                // degenerate arc.
                if ((segmentEnd - segmentStart).Length < 0.01 && points.Count > 0) { points.Add(new(segmentEnd, 0)); break; }
                // Bulge is tan(sweep/4), the usual encoding of an arc segment's included angle.
                points.Add(new(segmentStart, Math.Tan(sweep / 4)));
                if (segmentEnd.X >= depth) points.Add(new(segmentEnd, 0));
            }
        }
        var shift = new Vector(flank, 0);
        for (var index = 0; index < points.Count; index++)
            points[index] = points[index] with { Position = points[index].Position + shift };

        var trailingX = points[^1].Position.X;
        var trailingY = points[^1].Position.Y;
        var outerEdge = points;
        var innerEdge = points.Select(vertex => vertex with { Position = vertex.Position + new Vector(0, width) }).ToList();

        if (widening is not null)
        {
            if (!double.IsFinite(widening.StartMm) || !double.IsFinite(widening.EndMm)
                || !double.IsFinite(widening.WidthMm) || widening.StartMm < flank
                || widening.EndMm > trailingX || widening.EndMm - widening.StartMm < 0.3
                || widening.WidthMm <= width || widening.WidthMm > MaximumSlotWidthMm)
                throw new ArgumentException($"Die Verbreiterung muss zwischen {flank:0.###} und {trailingX:0.###} mm liegen, mindestens 0,3 mm lang und breiter als das Schlitzmaß sein.");
            var grow = (widening.WidthMm - width) / 2;
            outerEdge = WidenEdge(outerEdge, widening, -grow);
            innerEdge = WidenEdge(innerEdge, widening, grow);
        }
        // Only shrinking adjustments can add up; the slot must stay at least 0.02 mm wide, with a
        // small tolerance for rounding.
        if (adjustments.Count > 0 && width + adjustments.Sum(section => Math.Min(0, section.WidthMm)) < 0.01999999)
            throw new ArgumentException("Der gedehnte Abschnitt darf nicht schmaler als 0,02 mm werden.");
        foreach (var adjustment in adjustments)
        {
            // A stretch adjustment is clipped to the wave part between the flanks before widening.
            var start = Math.Max(adjustment.StartMm, flank);
            var end = Math.Min(adjustment.EndMm, trailingX);
            if (end - start < 0.05)
                throw new ArgumentException("Der Dehnbereich ist für die Breitenänderung zu kurz.");
            var section = adjustment with { StartMm = start, EndMm = end };
            outerEdge = WidenEdge(outerEdge, section, -section.WidthMm / 2, gradualStretchTransition: true);
            innerEdge = WidenEdge(innerEdge, section, section.WidthMm / 2, gradualStretchTransition: true);
        }

        var inner = ClosedPolyline.ReverseWinding(innerEdge);
        var clockwiseDirection = Math.Sin(endHeading);
        var clockwiseNormal = Math.Cos(endHeading);

        var trailing = length - trailingX;
        // Extends the outer edge to the right boundary along the end heading so the rounded exit
        // meets x = length.
        var firstExit = new Point(
            length, trailingY + trailing * clockwiseNormal / (1 - clockwiseDirection));
        var lastExit = new Point(
            length, trailingY + width - trailing * clockwiseNormal / (1 + clockwiseDirection));

        // tan(π/8) is the bulge of a quarter-circle arc.
        var straightEnd = Math.Tan(Math.PI / 8);
        var firstGapBulge = Math.Tan((Math.PI / 2 - endHeading) / 4);
        var lastGapBulge = Math.Tan((Math.PI / 2 + endHeading) / 4);
        outerEdge[^1] = outerEdge[^1] with { Bulge = firstGapBulge };
        inner[^1] = inner[^1] with { Bulge = straightEnd };

        var outline = new List<ContourVertex>(outerEdge);
        void AddFlankEnd(Point first, Point last, double exitBulge)
        {
            // Exit points closer than 0.01 mm merge into one midpoint to avoid a zero-length
            // segment.
            if ((first - last).Length < 0.01) { outline.Add(new(first + (last - first) / 2, exitBulge)); return; }
            outline.Add(new(first, 0)); outline.Add(new(last, exitBulge));
        }
        // Below 0.02 mm the two edges nearly coincide, so each end closes with a half circle
        // (bulge 1) instead of separate flank points.
        if (width < 0.02)
        {
            outline[^1] = outline[^1] with { Bulge = 1.0 };
            inner[^1] = inner[^1] with { Bulge = 1.0 };
        }
        else
        {
            AddFlankEnd(firstExit, lastExit, lastGapBulge);
        }
        outline.AddRange(inner);
        if (width >= 0.02) AddFlankEnd(new Point(0, width - flank), new Point(0, flank), straightEnd);
        return new ClosedPolyline(outline);
    }
}
