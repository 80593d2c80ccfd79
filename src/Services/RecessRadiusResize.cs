using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Homogenisiert nur runde Pfade und legt diese anschließend auf den neuen Außenbezug zurück,
/// sofern ihre Enden weiterhin auf derselben Fläche aufsetzen.
/// </summary>
internal static class RecessRadiusResize
{
    /// <summary>
    /// Groups vertices joined by arcs; a group with a half-circle cap of uniform radius is scaled
    /// uniformly to the new height, every other group is only moved. Throws if the result does not
    /// validate.
    /// </summary>
    internal static ClosedPolyline Apply(ClosedPolyline contour, double sx, double sy)
    {
        ContourVertex[] vertices = contour.Vertices.ToArray();
        int[] groups = Enumerable.Range(0, vertices.Length).ToArray();
        // Union-find without path compression; each bulged vertex joins its successor, so a run of
        // arcs forms one group.
        int Find(int i) { while (groups[i] != i) i = groups[i]; return i; }
        for (int i = 0; i < vertices.Length; i++)
            if (vertices[i].Bulge != 0) groups[Find((i + 1) % vertices.Length)] = Find(i);

        Rect outer = contour.Geometry().Bounds;
        var corners = vertices.Select(vertex => vertex with { Position = new Point(vertex.Position.X * sx, vertex.Position.Y * sy) }).ToArray();
        foreach (var group in Enumerable.Range(0, vertices.Length).GroupBy(Find).Where(group => group.Count() > 1))
        {
            int[] indices = group.ToArray();
            Rect bounds = new(vertices[indices[0]].Position, vertices[indices[0]].Position);
            foreach (int index in indices) bounds.Union(vertices[index].Position);
            double sweep = indices.Where(index => vertices[index].Bulge != 0)
                .Sum(index => 4 * Math.Atan(Math.Abs(vertices[index].Bulge)));
            double[] capRadii = indices.Where(index => vertices[index].Bulge != 0).Select(index =>
            {
                double b = Math.Abs(vertices[index].Bulge);
                // Radius from chord c and bulge b is c(1+b²)/(4b); chord 10 and b=1 give 5.
                return (vertices[(index + 1) % vertices.Length].Position - vertices[index].Position).Length
                    * (1 + b * b) / (4 * b);
            }).ToArray();
            double capRadius = capRadii.Length == 0 ? 0 : capRadii.Average();
            bool radiusCap = capRadius > 0.001 &&
                capRadii.All(radius => Math.Abs(radius - capRadius) < 0.025) &&
                sweep is >= System.Math.PI - 0.02 and <= System.Math.PI + 0.02;
            // A 5 mm cap on a contour taller than 10.05 is left at its radius and only shifted.
            bool negativeMountingCap = Math.Abs(capRadius - 5) < 0.025 && outer.Height > 10.05;

            if (Math.Abs(sy - 1) > 1e-8 && radiusCap && !negativeMountingCap)
            {
                // New radius equals half the scaled outer height, for example height 20 at sy=0.8
                // gives radius 8 from 10, scale 0.8.
                double scale = outer.Height * sy / (2 * capRadius);
                Rect before = bounds;
                // Arc bounds are added because vertex positions alone miss the bulge of the arc.
                foreach (int index in indices.Where(index => vertices[index].Bulge != 0))
                    before.Union(new ClosedPolyline([
                        vertices[index], vertices[(index + 1) % vertices.Length] with { Bulge = 0 }
                    ]).Geometry().Bounds);
                Point beforeCenter = new((before.Left + before.Right) / 2, (before.Top + before.Bottom) / 2);
                // A group touching the left or right outer edge stays on that edge after scaling;
                // otherwise its centre moves with sx.
                double targetCenterX = Math.Abs(before.Left - outer.Left) < 0.01
                    ? outer.Left * sx - (beforeCenter.X + (before.Left - beforeCenter.X) * scale)
                    : Math.Abs(before.Right - outer.Right) < 0.01
                    ? outer.Right * sx - (beforeCenter.X + (before.Right - beforeCenter.X) * scale)
                    : beforeCenter.X * (sx - 1);
                Vector centerShift = new(targetCenterX, beforeCenter.Y * (sy - 1));
                foreach (int index in indices)
                    corners[index] = vertices[index] with
                    {
                        Position = beforeCenter + (vertices[index].Position - beforeCenter) * scale + centerShift
                    };
                // A scaled group skips the plain shift below.
                continue;
            }

            var delta = new Vector(
                Shift(bounds.Left, bounds.Right, outer.Left, outer.Right, sx),
                Shift(bounds.Top, bounds.Bottom, outer.Top, outer.Bottom, sy)
            );
            foreach (int index in indices)
                corners[index] = vertices[index] with { Position = vertices[index].Position + delta };
        }

        ClosedPolyline resized = new(corners);
        if (!resized.Validate(out string reason)) throw new ArgumentException(reason);
        return resized;

        // Moves a group so that whichever side touches the outer edge follows it; a free group
        // follows its centre.
        double Shift(double low, double high, double outerLow, double outerHigh, double factor)
        {
            bool pinnedLow = Math.Abs(low - outerLow) < 0.01;
            bool pinnedHigh = Math.Abs(high - outerHigh) < 0.01;
            // A group touching both sides cannot follow a stretch without changing its radius, so
            // this throws.
            if (pinnedLow && pinnedHigh && Math.Abs(factor - 1) > 1e-8)
                throw new ArgumentException(
                    "Diese zusammenhängende Rundung lässt sich ohne Änderung des Radius nicht weiter stauchen oder dehnen.");
            return (pinnedLow ? outerLow : pinnedHigh ? outerHigh : (low + high) / 2) * (factor - 1);
        }
    }
}
