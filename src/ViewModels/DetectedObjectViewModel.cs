using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner.ViewModels;

public sealed class DetectedObjectViewModel
{
    internal (Guid SessionId, int ObjectId)? PhotoOrigin { get; init; }
    internal double WaveRotation { get; init; }

    public DetectedObjectViewModel(string name, ClosedPolyline polylinie)
        : this(name, new[] { new ObjectPolygon(polylinie, 10) })
    {
    }

    public DetectedObjectViewModel(
        string name,
        IEnumerable<ObjectPolygon> polygone,
        string quelldatei = "",
        PhotoReferenceOptions? referenz = null,
        double? mmPerPixel = null,
        ParametricFigureDefinition? figure = null)
    {
        Name = name;
        Figure = figure;
        // The polygons are copied, so later changes to the caller's objects do not reach the
        // frozen contours.
        Polygone = polygone.Select(p => p.Copy()).ToArray();
        Quelldatei = quelldatei;
        Referenz = referenz;
        MmPerPixel = mmPerPixel;

        var foto = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var polygon in Polygone) foto.Children.Add(polygon.Contour.Geometry());
        FotoKontur = foto;
        // Freezing makes the geometry read-only and usable from other threads.
        FotoKontur.Freeze();
        var bounds = FotoKontur.Bounds;
        // Sizes are rounded up and kept at least 1, so an empty or sub-pixel outline still gets a
        // usable size.
        BreitePixel = Math.Max(1, (int)Math.Ceiling(bounds.Width));
        HoehePixel = Math.Max(1, (int)Math.Ceiling(bounds.Height));

        var normalisiert = FotoKontur.Clone();
        // Guarding against 0.001 keeps a zero-width or zero-height outline from dividing by zero,
        // so a flat shape is stretched hugely along that axis rather than failing.
        double scaleX = 100.0 / Math.Max(0.001, bounds.Width);
        double scaleY = 100.0 / Math.Max(0.001, bounds.Height);
        // Each axis is scaled on its own, so the aspect ratio is not kept. A 200x50 box maps to
        // 100x100 with scale 0.5 and 2, and the offset moves its top-left corner to the origin.
        normalisiert.Transform = new MatrixTransform(
            scaleX, 0, 0, scaleY,
            -bounds.X * scaleX,
            -bounds.Y * scaleY);
        normalisiert.Freeze();
        ObjektKontur = normalisiert;
    }

    public string Name { get; }
    public ParametricFigureDefinition? Figure { get; }
    public IReadOnlyList<ObjectPolygon> Polygone { get; }
    public string Quelldatei { get; }
    public PhotoReferenceOptions? Referenz { get; }
    public double? MmPerPixel { get; }
    public string Listentext =>
        $"{Name} · {Polygone.Count} Polygon(e) · {string.Join(" / ", Polygone.Select(p => p.DepthLabel))}";
    public int BreitePixel { get; }
    public int HoehePixel { get; }
    public Geometry FotoKontur { get; }
    public Geometry ObjektKontur { get; }
}
