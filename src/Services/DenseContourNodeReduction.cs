using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Merges pairs of short, nearly tangent-continuous contour segments into a
/// single cubic segment. A merge is kept only when the original and the
/// merged path each lie inside a narrow corridor around the other.
/// </summary>
internal static class DenseContourNodeReduction
{
    /// <summary>
    /// Returns null when nothing changed or the result is rejected. Only a single closed figure
    /// with at least 8 edges is handled.
    /// </summary>
    internal static Geometry? Create(Geometry outline, double mmPerUnit)
    {
        if (!double.IsFinite(mmPerUnit) || mmPerUnit <= 0) return null;
        var path = PathGeometry.CreateFromGeometry(outline);
        if (path.Figures.Count != 1 || !path.Figures[0].IsClosed) return null;
        var edges = PhotoContourNodes.ReadEdges(path.Figures[0]);
        if (edges.Count < 8) return null;
        var pose = path.Transform?.Value ?? Matrix.Identity;
        if (!pose.HasInverse) return null;
        var inversePose = pose;
        inversePose.Invert();

        // Tolerances are set in millimetres and converted to path units: 0.005 mm flattening,
        // 0.135 mm corridor.
        var precision = .005 / mmPerUnit;
        var corridor = .135 / mmPerUnit;
        Vector Tangent(PhotoContourNodes.Edge edge, double from, double to)
        {
            var direction = pose.Transform(PhotoContourNodes.At(edge, to)) -
                pose.Transform(PhotoContourNodes.At(edge, from));
            if (direction.LengthSquared > 1e-16) direction.Normalize();
            return direction;
        }

        bool Fits(Geometry source, Geometry candidate)
            => FitsOneWay(source, candidate, precision, corridor);

        var changed = false;
        var budget = 0;
        var clock = Stopwatch.StartNew();
        // Work is capped at 4 passes, 1024 trial merges and about 250 ms, so a dense contour may
        // come back only partly reduced.
        for (var pass = 0; pass < 4 && clock.ElapsedMilliseconds < 250; pass++)
        {
            var passChanged = false;
            // At least 4 edges always remain.
            for (var index = 0; index + 1 < edges.Count
                && edges.Count > 4 && budget < 1024 && clock.ElapsedMilliseconds < 250; index++)
            {
                var first = edges[index]; var second = edges[index + 1];
                var planStart = pose.Transform(first.Start);
                var planJoint = pose.Transform(first.End);
                var planEnd = pose.Transform(second.End);
                // Only pairs where a segment is at most 0.75 mm long and the pair spans at most 6
                // mm are merged.
                if (Math.Min((planJoint - planStart).Length, (planEnd - planJoint).Length)
                    * mmPerUnit > .75) continue;
                if ((planEnd - planStart).Length * mmPerUnit > 6) continue;
                if ((planEnd - planStart).Length <= precision) continue;
                // The joint must be nearly smooth: the unit tangents there must have a dot product
                // of at least 0.94.
                if (Tangent(first, .99, 1).LengthSquared == 0 ||
                    Tangent(second, 0, .01).LengthSquared == 0 ||
                    Vector.Multiply(
                        Tangent(first, .99, 1), Tangent(second, 0, .01)) < .94d) continue;
                var firstTangent = Tangent(first, 0, .01);
                var secondTangent = Tangent(second, .99, 1);
                // Handles are placed along the end tangents at a third of the summed chord
                // lengths, measured in plan space and mapped back through the inverse pose.
                var lengthGuess = ((planJoint - planStart).Length +
                    (planEnd - planJoint).Length) / 3;
                var mergedSegment = new BezierSegment(
                    inversePose.Transform(planStart + firstTangent * lengthGuess),
                    inversePose.Transform(planEnd - secondTangent * lengthGuess),
                    second.End, true);
                var originalPath = new PathGeometry([
                    new PathFigure(first.Start,
                        [first.Segment.CloneCurrentValue(), second.Segment.CloneCurrentValue()], false)
                ], FillRule.Nonzero, path.Transform);
                var candidatePath = new PathGeometry([
                    new PathFigure(first.Start, [mergedSegment], false)
                ], FillRule.Nonzero, path.Transform);
                budget++;
                var originalShape = BoardRecessProfile.Transform(originalPath, Matrix.Identity);
                var candidateShape = BoardRecessProfile.Transform(
                    candidatePath, Matrix.Identity);
                if (!Fits(originalShape, candidateShape) ||
                    !Fits(candidateShape, originalShape)) continue;
                edges[index] = new PhotoContourNodes.Edge(
                    first.Start, second.End, mergedSegment);
                // index is not moved back, so the merged edge is next paired with the following
                // one.
                edges.RemoveAt(index + 1); changed = passChanged = true;
            }
            if (!passChanged) break;
        }
        if (!changed) return null;

        var reduced = new PathGeometry([
            new PathFigure(edges[0].Start,
                edges.Select(edge => (PathSegment)edge.Segment.CloneCurrentValue()),
                true) { IsFilled = path.Figures[0].IsFilled }
        ], path.FillRule, path.Transform);
        // The whole reduced contour is checked once more, since merges that each pass alone can
        // still add up.
        var contours = PhotoLayoutContours.Read(reduced, precision, false);
        if (contours.Count != 1 || !contours[0].Validate(out _) ||
            !Fits(outline, reduced) || !Fits(reduced, outline)) return null;
        reduced.Freeze();
        return reduced;
    }

    /// <summary>Two-sided check that each contour lies within 0.135 mm of the
    /// other.</summary>
    internal static bool WithinTolerance(Geometry source, Geometry candidate,
        double mmPerUnit)
        => FitsOneWay(source, candidate, .005 / mmPerUnit, .135 / mmPerUnit) &&
            FitsOneWay(candidate, source, .005 / mmPerUnit, .135 / mmPerUnit);

    /// <summary>
    /// The last 0.015 mm of the allowed deviation is held back; a limit of 0.015 mm or less always
    /// fails.
    /// </summary>
    internal static bool WithinTolerance(Geometry source, Geometry candidate,
        double mmPerUnit, double maximumDeviationMm)
    {
        if (!double.IsFinite(mmPerUnit) || mmPerUnit <= 0 ||
            !double.IsFinite(maximumDeviationMm) || maximumDeviationMm <= .015)
            return false;
        var corridor = (maximumDeviationMm - .015) / mmPerUnit;

        return FitsOneWay(source, candidate, .005 / mmPerUnit, corridor) &&
            FitsOneWay(candidate, source, .005 / mmPerUnit, corridor);
    }

    /// <summary>
    /// True when the candidate, widened by the flattening precision, lies fully inside the source
    /// widened to a corridor of half-width corridor.
    /// </summary>
    private static bool FitsOneWay(Geometry source, Geometry candidate,
        double precision, double corridor)
    {
        var corridorArea = source.GetWidenedPathGeometry(
            new Pen(Brushes.Black, 2 * corridor)
            {
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            }, precision, ToleranceType.Absolute);
        var outside = candidate.GetWidenedPathGeometry(
            new Pen(Brushes.Black, precision)
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            precision, ToleranceType.Absolute);
        return Geometry.Combine(outside, corridorArea, GeometryCombineMode.Exclude,
            null, precision, ToleranceType.Absolute).IsEmpty();
    }
}
