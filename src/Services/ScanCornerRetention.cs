using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Bewahrt nachweisbar scharfe Bildkanten, nachdem die Spur geglättet wurde.
/// </summary>
internal static class ScanCornerRetention
{
    /// <summary>Übernimmt scharfe Ecken der Quelle in den geglätteten Verlauf, sofern die Kontur gültig bleibt.</summary>
    internal static Geometry Apply(Geometry source, Geometry traced, double mmPerPixel, Rect? cornerBounds = null)
    {
        // A non-finite or non-positive scale would make every millimetre tolerance below
        // meaningless, so the traced outline is returned unchanged.
        if (!double.IsFinite(mmPerPixel) || mmPerPixel <= 0)
            return traced;

        try
        {
            var sourceFigures = new PathGeometry();
            sourceFigures.AddGeometry(source);
            var tracedFigures = new PathGeometry();
            tracedFigures.AddGeometry(traced);
            // Only single-figure outlines are handled, because the splice below rewrites one
            // closed ring.
            if (sourceFigures.Figures.Count != 1 || tracedFigures.Figures.Count != 1) return traced;
            var sourceEdges = PhotoContourNodes.ReadEdges(sourceFigures.Figures[0]);
            // The source must be a straight-edged polygon with at least three nodes, since
            // candidates and the distance checks treat it as point pairs.
            if (sourceEdges.Count < 3 || sourceEdges.Any(edge => edge.Segment is not LineSegment)) return traced;
            var sourcePoints = sourceEdges.Select(edge => edge.Start).ToArray();
            var tracedPoints = PhotoContourNodes.ReadEdges(tracedFigures.Figures[0]).Select(edge => edge.Start).ToArray();
            // The source ring is reversed if its winding differs from the traced ring, so that
            // walking forward from before to after matches the traced direction.
            if (Math.Sign(Signed(sourcePoints)) != Math.Sign(Signed(tracedPoints))) Array.Reverse(sourcePoints);
            var retained = new List<Point>();
            var stopwatch = Stopwatch.StartNew();
            // Candidates are tried lowest error first, and each accepted corner changes the
            // outline that later candidates are checked against.
            foreach (var candidate in BitmapCornerCandidates.Find(sourcePoints, mmPerPixel).OrderBy(candidate => candidate.Error))
            {
                // At most 32 corners are kept and the loop stops after about 450 ms; whatever was
                // accepted by then is returned.
                if (retained.Count >= 32 || stopwatch.ElapsedMilliseconds > 450) break;
                var corner = candidate.Position;
                // A candidate within 0.5 mm of a kept corner is skipped. At 0.1 mm per pixel that
                // is 5 pixels.
                if (retained.Any(point => (point - corner).Length < .5 / mmPerPixel)) continue;
                var before = candidate.Before;
                var after = candidate.After;
                if (cornerBounds is { } validationBounds && (!validationBounds.Contains(corner) || !validationBounds.Contains(before) || !validationBounds.Contains(after))) continue;
                var inVector = corner - before;
                var outVector = after - corner;
                var denominator = inVector.Length * outVector.Length;
                // A zero-length leg has no direction, so the angle cannot be measured.
                if (denominator <= 1e-12) continue;
                var cosine = Vector.Multiply(inVector, outVector) / denominator;
                // A cosine above 0.8 is a turn of less than about 37 degrees and is too shallow.
                // Below -0.87 the path nearly doubles back, which is a spike.
                if (cosine > .8 || cosine < -.87) continue;
                // The edges are read again on each pass because an accepted corner replaces
                // tracedFigures.
                var current = PhotoContourNodes.ReadEdges(tracedFigures.Figures[0]);
                (int edgeIndex, double fraction, Point point) Nearest(Point point)
                {
                    var best = (edgeIndex: 0, fraction: 0.0, point: current[0].Start);
                    var bestDistance = double.PositiveInfinity;
                    for (var edgeIndex = 0; edgeIndex < current.Count; edgeIndex++)
                    {
                        var fraction = PhotoContourNodes.ClosestFraction(current[edgeIndex], Matrix.Identity, point);
                        var candidateNode = PhotoContourNodes.At(current[edgeIndex], fraction);
                        if ((candidateNode - point).LengthSquared < bestDistance)
                        {
                            bestDistance = (candidateNode - point).LengthSquared;
                            best = (edgeIndex, fraction, candidateNode);
                        }
                    }
                    return best;
                }

                var first = Nearest(before);
                var last = Nearest(after);
                const double reachMillimeters = .25;
                var reach = reachMillimeters / mmPerPixel;
                // Both anchors must lie within 0.25 mm of the trace. At 0.1 mm per pixel that is
                // 2.5 pixels.
                if ((first.point - before).Length > reach || (last.point - after).Length > reach) continue;
                // On a shared edge, after must come later than before. Otherwise the splice would
                // wrap around the whole ring.
                if (first.edgeIndex == last.edgeIndex && last.fraction <= first.fraction) continue;

                // The trace between the two anchors is replaced by two straight legs through the
                // corner, followed by the rest of the anchor edge.
                var newSegments = new List<PathSegment>
                {
                    new LineSegment(corner, true),
                    new LineSegment(last.point, true),
                    PhotoContourNodes.Split(current[last.edgeIndex], last.fraction, last.point).Second
                };
                // Edges strictly between the last and first anchor edges are copied unchanged,
                // moving forward around the ring.
                for (var index = (last.edgeIndex + 1) % current.Count; index != first.edgeIndex; index = (index + 1) % current.Count)
                    newSegments.Add((PathSegment)current[index].Segment.CloneCurrentValue());
                newSegments.Add(PhotoContourNodes.Split(current[first.edgeIndex], first.fraction, first.point).First);
                var combined = new PathGeometry(new[] { new PathFigure(first.point, newSegments, true) }, tracedFigures.FillRule, null);
                bool OnTrace(Point start, Point end)
                {
                    // Nine evenly spaced samples per leg must each lie within reach of the source
                    // polygon. This stops a leg from cutting across empty space.
                    for (var sample = 0; sample <= 8; sample++)
                    {
                        var point = start + (end - start) * sample / 8.0;
                        var distance = double.PositiveInfinity;
                        for (var index = 0; index < sourcePoints.Length; index++)
                        {
                            var a = sourcePoints[index];
                            var axis = sourcePoints[(index + 1) % sourcePoints.Length] - a;
                            var t = axis.LengthSquared <= 1e-12 ? 0 : Math.Clamp(Vector.Multiply(point - a, axis) / axis.LengthSquared, 0, 1);
                            distance = Math.Min(distance, (point - (a + axis * t)).LengthSquared);
                        }
                        if (distance > reach * reach) return false;
                    }
                    return true;
                }

                if (!OnTrace(first.point, corner) || !OnTrace(corner, last.point)) continue;
                // Each accepted splice must still read as exactly one valid board contour, checked
                // at a tolerance of 0.01 mm.
                var board = PhotoLayoutContours.Read(combined, .01 / mmPerPixel, false);
                if (board.Count != 1 || !board[0].Validate(out _)) continue;
                tracedFigures = combined;
                retained.Add(corner);
            }
            // When nothing is retained, the caller's original instance is returned.
            if (retained.Count == 0) return traced;
            tracedFigures.Freeze();
            return tracedFigures;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or COMException)
        {
            System.Diagnostics.Trace.TraceWarning("Örtlicher Eckenerhalt: {0}", exception.Message);
            return traced;
        }
    }

    /// <summary>Berechnet die doppelte orientierte Fläche eines Polygons im WPF-Koordinatensystem.</summary>
    internal static double Signed(Point[] ring) => Enumerable.Range(0, ring.Length).Sum(index => Vector.CrossProduct((Vector)ring[index], (Vector)ring[(index + 1) % ring.Length]));
}
