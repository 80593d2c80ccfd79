using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Schliesst einen halboffenen Griffmulden-Aussenumriss entlang einer eigenstaendigen Geraden.
/// Das Ergebnis muss weiterhin ein geschlossener, ueberlappungsfreier Teilform-Geometriepfad sein.
/// </summary>
internal static class RecessStraightCut
{
    /// <summary>
    /// Replaces each run of edges lying in the cut band by one straight line; returns the closed
    /// shape and the cut lines in project coordinates.
    /// </summary>
    internal static (PathGeometry Shape, Geometry CutEdge) Apply(PathGeometry shape, Geometry cutArea)
    {
        if (shape.Figures.Count != 1 || !shape.Figures[0].IsClosed)
            throw new ArgumentException("Der Griffmuldenteil benötigt einen geschlossenen Außenumriss.");

        Matrix pose = ((Geometry)shape).Transform?.Value ?? Matrix.Identity;
        var edges = PhotoContourNodes.ReadEdges(shape.Figures[0]);
        // The band is 0.07 wide around the cut outline, so edges only near the cut are also
        // caught.
        var band = ((Geometry)cutArea.GetOutlinedPathGeometry(.005, ToleranceType.Absolute))
            .GetWidenedPathGeometry(new Pen(Brushes.Black, .07), .005, ToleranceType.Absolute);
        // An edge counts as removed only if five points along it, ends included, lie in the band.
        bool[] removed = edges.Select(edge => new[] { 0.0, .25, .5, .75, 1 }.All(at =>
            band.FillContains(pose.Transform(PhotoContourNodes.At(edge, at)), .001, ToleranceType.Absolute))).ToArray();
        int firstKept = Array.FindIndex(removed, value => !value);
        // Needs at least one kept edge to start from and one removed edge to replace.
        if (firstKept < 0 || !removed.Any(value => value))
            throw new ArgumentException("Die gerade Griffmuldenschnittkante konnte nicht bestimmt werden. Der Entwurf bleibt erhalten.");

        var figure = new List<PathSegment>();
        var cutLines = new GeometryGroup();
        // Walking from a kept edge means no removed run wraps past the start.
        for (int offset = 0; offset < edges.Count;)
        {
            int source = (firstKept + offset) % edges.Count;
            if (!removed[source]) { figure.Add(edges[source].Segment.CloneCurrentValue()); offset++; continue; }
            Point cutStart = edges[source].Start, cutEnd = edges[source].End;
            // Consecutive removed edges merge into one straight line.
            do { cutEnd = edges[(firstKept + offset) % edges.Count].End; offset++; }
            while (offset < edges.Count && removed[(firstKept + offset) % edges.Count]);
            figure.Add(new LineSegment(cutEnd, true));
            cutLines.Children.Add(new LineGeometry(pose.Transform(cutStart), pose.Transform(cutEnd)));
        }

        var cut = new PathGeometry([new PathFigure(edges[firstKept].Start, figure, true) { IsFilled = true }], shape.FillRule, ((Geometry)shape).Transform);
        var rebuilt = PhotoLayoutContours.Read(cut, .005, false);
        // The rebuilt shape must read back as exactly one valid contour.
        if (rebuilt.Count != 1 || !rebuilt[0].Validate(out _))
            throw new ArgumentException("Die gerade Schnittkante ergibt keinen gültigen Griffmuldenteil. Der Entwurf bleibt erhalten.");
        cut.Freeze(); cutLines.Freeze();
        return (cut, cutLines);
    }
}
