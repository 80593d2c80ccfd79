using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

internal static class Board3DGeometry
{
    internal static Preview Create(BoardViewModel board, CancellationToken cancel)
    {
        double scale = board.VorschauSkalierung;
        // The clip is in display units; dividing by the preview scale brings it back to board
        // units like the recesses.
        var shape = BoardRecessProfile.Transform(board.BoardPreviewClip ?? throw new ArgumentException("Das Board hat keine gültige Außenkontur."), new Matrix(1 / scale, 0, 0, 1 / scale, 0, 0));
        var pockets = new List<Pocket>();
        int unassigned = 0;
        foreach (var item in board.Objekte)
        {
            cancel.ThrowIfCancellationRequested();
            var pose = new Matrix(1 / scale, 0, 0, 1 / scale, item.DisplayX / scale, item.DisplayY / scale);
            var polygons = item.PolygonOutlines;
            foreach (var main in polygons.Where(p => !p.IsIsland))
            {
                // Recesses without a depth that are not through-cuts are left out of the model and
                // only counted for the caller.
                if (main.DepthMm <= 0 && !main.IsThroughCut) { unassigned++; continue; }
                var outer = BoardRecessProfile.Transform(main.Outline, pose);
                // Inseln derselben Ebene werden erhalten.
                foreach (var island in polygons.Where(p => p.IsIsland)) outer = Combine(outer, BoardRecessProfile.Transform(island.Outline, pose), GeometryCombineMode.Exclude);
                // Depths are capped at the board thickness; through-cuts always use the full
                // thickness.
                pockets.Add(new Pocket(outer, main.IsThroughCut ? board.MattenHoehe : Math.Min(main.DepthMm, board.MattenHoehe)));
            }
        }
        Geometry? engraving = null;
        foreach (var label in board.Labels.Where(label => label.Label.Kind == BoardLabelKind.Laser))
        {
            cancel.ThrowIfCancellationRequested();
            // Outline-only laser labels are widened into a 0.1 wide stroke so they have an area
            // that can be cut.
            var mark = BoardRecessProfile.Transform(label.Label.Filled ? label.Outline : label.Outline.GetWidenedPathGeometry(new Pen(Brushes.Black, 0.1), 0.025, ToleranceType.Absolute), new Matrix(1, 0, 0, 1, label.Label.X, label.Label.Y));
            pockets.Add(new Pocket(mark, 0.1));
            engraving = engraving == null ? mark : Combine(engraving, mark, GeometryCombineMode.Union);
        }
        // Every distinct pocket depth plus the board top (0) and bottom (MattenHoehe) becomes a
        // slab boundary; e.g. depths 0.1, 12 and a 30 mm board give levels 0, 0.1, 12, 30 and
        // three slabs.
        var levels = pockets.Select(p => p.Depth).Append(0).Append(board.MattenHoehe).Distinct().Order().ToArray();
        var clipped = shape; Geometry? solid = null;
        var removedSolid = new MeshGeometry3D();
        var surface = new MeshGeometry3D();
        var engravingMesh = new MeshGeometry3D();
        var center = new Point(board.Laenge / 2, board.Breite / 2);
        for (int layer = 0; layer < levels.Length - 1; layer++)
        {
            cancel.ThrowIfCancellationRequested();
            clipped = shape;
            // A slab keeps material only where no pocket reaches deeper than its top level, so
            // deeper pockets are cut from every slab above their floor.
            foreach (var pocket in pockets.Where(p => p.Depth > levels[layer]))
            {
                cancel.ThrowIfCancellationRequested();
                if (clipped.Bounds.IntersectsWith(pocket.Shape.Bounds))
                    clipped = Combine(clipped, pocket.Shape, GeometryCombineMode.Exclude);
            }
            // Only the area newly exposed at this level gets a top face; the part already covered
            // by the previous slab's outline is excluded so floors are not drawn twice.
            var ringSolid = solid == null ? clipped : Combine(clipped, solid, GeometryCombineMode.Exclude);

            // Engraving floors sit exactly at the 0.1 level, so only that slab splits its exposed
            // area into engraving colour and board colour.
            if (engraving != null && levels[layer] == 0.1)
            {
                var region = Combine(ringSolid, engraving, GeometryCombineMode.Intersect);
                AddTop(engravingMesh, region, levels[layer]);
                AddTop(removedSolid, Combine(ringSolid, engraving, GeometryCombineMode.Exclude), levels[layer]);
            }
            else AddTop(layer == 0 ? surface : removedSolid, ringSolid, levels[layer]);

            // Walls follow the outline of what remains in this slab and span from its top level
            // down to the next level.
            foreach (var (a, b) in Edges(clipped))
            {
                AddWall(removedSolid, a, levels[layer], b, levels[layer], b, levels[layer + 1]);
                AddWall(removedSolid, a, levels[layer], b, levels[layer + 1], a, levels[layer + 1]);
            }
            solid = clipped;
        }
        // The remaining outline of the last slab closes the model at the bottom of the board.
        AddTop(removedSolid, clipped, board.MattenHoehe);
        var group = new Model3DGroup();
        AddModel(removedSolid, ((SolidColorBrush)board.Farbbuerste).Color);
        AddModel(surface, Color.FromRgb(22, 22, 24));
        AddModel(engravingMesh, Colors.DarkGray);
        group.Freeze();
        return new Preview(group, board.Laenge, board.Breite, board.MattenHoehe, unassigned);

        void AddModel(MeshGeometry3D mesh, Color color)
        {
            // Empty meshes are skipped so no model without triangles is added.
            if (mesh.Positions.Count == 0) return;
            var material = new DiffuseMaterial(new SolidColorBrush(color));
            // Both sides get the material so faces stay visible whatever their winding.
            group.Children.Add(new GeometryModel3D(mesh, material) { BackMaterial = material });
        }

        void AddWall(MeshGeometry3D mesh, Point a, double za, Point b, double zb, Point c, double zc)
        {
            // The position limit stops the mesh from growing without bound on very detailed
            // contours.
            if (mesh.Positions.Count > 1500000) throw new ArgumentException("Die 3D-Vorschau enthält zu viele Konturdetails. Bitte die Konturen vereinfachen.");
            int offset = mesh.Positions.Count;
            // Y is mirrored and depth runs toward negative Z, with the board centred on the
            // origin.
            mesh.Positions.Add(new Point3D(a.X - center.X, center.Y - a.Y, -za));
            mesh.Positions.Add(new Point3D(b.X - center.X, center.Y - b.Y, -zb));
            mesh.Positions.Add(new Point3D(c.X - center.X, center.Y - c.Y, -zc));
            mesh.TriangleIndices.Add(offset); mesh.TriangleIndices.Add(offset + 1); mesh.TriangleIndices.Add(offset + 2);
        }

        // Fills a region with horizontal trapezoids: between each pair of consecutive edge Y
        // values, the active edges are sorted by X at the band middle and paired left to right
        // (even-odd filling).
        void AddTop(MeshGeometry3D mesh, Geometry shape, double z)
        {
            // Horizontal edges are dropped because X(y) would divide by zero and they add no area
            // to a band.
            var edges = Edges(shape).Where(e => e.MaxY - e.MinY > 1e-9).OrderBy(e => e.MinY).ToArray();
            var ys = edges.SelectMany(e => new[] { e.MinY, e.MaxY }).Distinct().Order().ToArray();
            var active = new List<Edge>(); int index = 0;
            for (int i = 0; i + 1 < ys.Length; i++)
            {
                cancel.ThrowIfCancellationRequested();
                double top = ys[i], bottom = ys[i + 1], mid = (top + bottom) / 2;
                active.RemoveAll(e => e.MaxY <= top);
                while (index < edges.Length && edges[index].MinY <= top) active.Add(edges[index++]);
                var crossings = active.Where(e => e.MaxY > mid).OrderBy(e => e.X(mid)).ToArray();
                for (int k = 0; k + 1 < crossings.Length; k += 2)
                {
                    var left = crossings[k]; var right = crossings[k + 1];
                    var p1 = new Point(left.X(top), top); var p2 = new Point(right.X(top), top);
                    var p3 = new Point(right.X(bottom), bottom); var p4 = new Point(left.X(bottom), bottom);
                    AddWall(mesh, p1, z, p2, z, p3, z); AddWall(mesh, p1, z, p3, z, p4, z);
                }
            }
        }
    }

    internal sealed record Preview(Model3DGroup Model, double Width, double Height, double Thickness, int Unassigned);
    private sealed record Pocket(Geometry Shape, double Depth);

    private static Geometry Combine(Geometry a, Geometry b, GeometryCombineMode mode) =>
        Geometry.Combine(a, b, mode, null, 0.025, ToleranceType.Absolute);

    private sealed record Edge(Point A, Point B)
    {
        internal double MinY => Math.Min(A.Y, B.Y); internal double MaxY => Math.Max(A.Y, B.Y);
        internal double X(double y) => A.X + (B.X - A.X) * (y - A.Y) / (B.Y - A.Y);
    }

    private static IEnumerable<Edge> Edges(Geometry shape)
    {
        // Boolesche Geometry-Operationen liefern Bézier-Kanten, daher Kurven
        // abflachen und mit der PathGeometry-Transformation arbeiten.
        var path = shape.GetOutlinedPathGeometry(0.025, ToleranceType.Absolute).GetFlattenedPathGeometry(0.1, ToleranceType.Absolute);
        var pose = path.Transform?.Value ?? Matrix.Identity;
        foreach (var figure in path.Figures.Where(f => f.IsClosed && f.IsFilled))
            foreach (var edge in PhotoContourNodes.ReadEdges(figure))
                yield return new Edge(pose.Transform(edge.Start), pose.Transform(edge.End));
    }
}
