using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Rekonstruiert aus einer bereits robust extrahierten, an ihren Ecken getreu anliegenden
/// Pixelkontur tangentiale Bézier-Segmente. Echte Ecken werden nicht verrundet;
/// besteht keine Glättungsstufe die Prüfung, bleibt die ursprüngliche Kontur unverändert.
/// </summary>
internal static class ScanContourCurveSmoothing
{
    internal static Geometry Apply(Geometry outline, double mmPerPixel)
    {
        // An unusable scale leaves the outline unchanged.
        if (!double.IsFinite(mmPerPixel) || mmPerPixel <= 0) return outline;
        try
        {
            var source = PathGeometry.CreateFromGeometry(outline);
            // Von der stärksten zur schwächsten Glättung; die erste gültige Stufe gewinnt.
            foreach (double strength in new[] { 1.0, .5, .25 })
            {
            var smooth = new PathGeometry { FillRule = source.FillRule, Transform = source.Transform };
            bool changed = false;
            foreach (PathFigure figure in source.Figures)
            {
                var edges = PhotoContourNodes.ReadEdges(figure);
                // Open, unfilled, very short (under 4 edges) or very dense (over 8192 edges)
                // figures are copied unchanged.
                if (!figure.IsClosed || !figure.IsFilled || edges.Count < 4 || edges.Count > 8192)
                { smooth.Figures.Add(figure.CloneCurrentValue()); continue; }

                // Erkannte Ecken behalten an beiden Seiten die Richtung ihrer Kante.
                var anchors = ContourCornerAnchors.Find(
                    edges.Select(edge => edge.Start).Append(edges[0].Start).ToArray(),
                    .1 / mmPerPixel);
                var segments = new List<PathSegment>();
                for (int index = 0; index < edges.Count; index++)
                {
                    PhotoContourNodes.Edge edge = edges[index];
                    // Existing curves are kept; only straight pixel edges are turned into Béziers.
                    if (edge.Segment is not LineSegment) { segments.Add(edge.Segment.CloneCurrentValue()); continue; }
                    Vector delta = edge.End - edge.Start;
                    if (delta.Length < 1e-8) { segments.Add(edge.Segment.CloneCurrentValue()); continue; }
                    Vector unit = delta; unit.Normalize();
                    Vector previous = edge.Start - PhotoContourNodes.At(edges[(index + edges.Count - 1) % edges.Count], .95);
                    Vector following = PhotoContourNodes.At(edges[(index + 1) % edges.Count], .05) - edge.End;
                    // An anchored corner keeps the edge's own direction on that side, so the
                    // corner stays sharp.
                    Vector tangentA = anchors.Contains(index) ? unit : Tangent(previous, unit);
                    Vector tangentB = anchors.Contains((index + 1) % edges.Count)
                        ? unit : Tangent(following, unit);
                    double cross = Math.Abs(Vector.CrossProduct(tangentA, unit));
                    // Edges whose tangents already run along them stay straight lines.
                    if (cross < 1e-5 && Math.Abs(Vector.CrossProduct(tangentB, unit)) < 1e-5)
                    { segments.Add(edge.Segment.CloneCurrentValue()); continue; }
                    // Kontrollpunkte bei einem Drittel der Kantenlänge, skaliert mit der Stufe.
                    double factor = delta.Length * strength / 3;
                    segments.Add(new BezierSegment(edge.Start + tangentA * factor,
                        edge.End - tangentB * factor, edge.End, true));
                    changed = true;
                }
                smooth.Figures.Add(new PathFigure(figure.StartPoint, segments, true)
                    { IsFilled = true });
            }
            // Returns here if the first strength changes nothing; weaker strengths could not
            // change more.
            if (!changed) return outline;
            // Der geglättete Pfad muss innerhalb der Toleranz der erkannten Kontur bleiben.
            if (!DenseContourNodeReduction.WithinTolerance(outline, smooth, mmPerPixel, .25)) continue;
            var rings = PhotoLayoutContours.Read(smooth, .01 / mmPerPixel, false);
            // Die Glättung darf die Zahl der geschlossenen Ringe nicht ändern, und
            // jeder Ring muss gültig bleiben.
            if (rings.Count != source.Figures.Count(figure => figure.IsClosed && figure.IsFilled)
                || rings.Any(ring => !ring.Validate(out _))) continue;
            smooth.Freeze();
            return smooth;
            }
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException
            or System.Runtime.InteropServices.COMException)
        {
            Trace.TraceWarning("Tangentiale Scankontur: {0}", e.Message);
        }
        return outline;
    }

    private static Vector Tangent(Vector neighbor, Vector direction)
    {
        if (neighbor.LengthSquared < 1e-16) return direction;
        neighbor.Normalize();
        // Averaging the neighbour's direction with the edge direction gives the tangent at the
        // shared point.
        Vector bisector = neighbor + direction;
        // Turns sharper than 60° (dot product below 0.5) or reversals keep the edge direction
        // instead of bending across a corner.
        if (bisector.LengthSquared < 1e-16
            || Vector.Multiply(neighbor, direction) < .5) return direction;
        bisector.Normalize();
        return bisector;
    }
}
