using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Glättet Bitmap-Konturen mit Potrace. Geschlossene Figuren werden als Außen- oder Lochkonturen abgelegt
/// und den Originalkonturen über ihre Flächenüberdeckung zugeordnet.
/// </summary>
internal sealed class PotraceContours
{
    private readonly List<Ring> _exteriors = new();
    private readonly List<Ring> _interiors = new();
    private readonly GeometryGroup _blackArea = new()
    {
        FillRule = FillRule.Nonzero
    };
    private const double Unit = 10d;

    private sealed record Ring(PathGeometry Outline, Rect Bounds, double Area)
    {
        internal bool Used { get; set; }
    }

    internal Geometry BlackArea => _blackArea;

    internal static PotraceContours? Trace(
        byte[] pixels,
        int width,
        int height,
        out string? notice,
        bool includeBlackArea = false)
    {
        notice = null;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var local = Path.Combine(appData, "ShadowBoardDesigner", "Tools", "Potrace", "potrace.exe");
        var beside = Path.Combine(AppContext.BaseDirectory, "Tools", "Potrace", "potrace.exe");
        // A copy next to the program wins over one in the local application data folder; PATH is
        // searched only when neither exists.
        var executable = File.Exists(beside) ? beside : File.Exists(local) ? local : null;
        foreach (var directory in executable is null
                     ? (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                     : [])
        {
            var trimmed = directory.Trim().Trim('"');
            // Relative PATH entries are skipped so the result never depends on the current
            // directory.
            if (!Path.IsPathFullyQualified(trimmed))
                continue;
            var candidate = Path.Combine(trimmed, "potrace.exe");
            if (File.Exists(candidate))
            {
                executable = candidate;
                break;
            }
        }
        if (executable is null)
        {
            notice = "Potrace fehlt. Konturen wurden aus der Bitmap übernommen.";
            return null;
        }

        try
        {
            // The asynchronous trace is waited on synchronously, so this call blocks its thread
            // until Potrace finishes.
            var svg = MonochromePhotoExport.TraceSvg(pixels, width, height, executable).GetAwaiter().GetResult();
            return Read(svg, height, includeBlackArea);
        }
        catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception
                                               or UnauthorizedAccessException or TimeoutException
                                               or XmlException or FormatException or ArgumentException
                                               or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            System.Diagnostics.Trace.TraceWarning("Potrace-Glättung fehlgeschlagen: {0}", exception.Message);
            notice = "Potrace-Glättung fehlgeschlagen. Konturen wurden aus der Bitmap übernommen.";
            return null;
        }
    }

    private static PotraceContours Read(string svg, int height, bool includeBlackArea)
    {
        using var text = new StringReader(svg);
        using var reader = XmlReader.Create(text, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
        var document = XDocument.Load(reader);
        if (document.Root?.Name != Svg + "svg")
            throw new FormatException("Potrace-Ausgabe ist kein SVG.");

        var contours = new PotraceContours();
        // Potrace writes coordinates scaled by Unit with the y axis pointing up; dividing by 10
        // and negating y, then shifting by the bitmap height, maps them back to pixel rows from
        // the top, e.g. (50, 300) with height 40 becomes (5, 10).
        var yFlip = new MatrixTransform(new Matrix(1d / Unit, 0, 0, -1d / Unit, 0, height));
        foreach (var item in document.Root.Descendants(Svg + "path"))
        {
            if ((string?)item.Attribute("d") is not { } data || data.Length == 0)
                continue;
            // Clone keeps the transform assignment off the parsed instance, so only the copy is
            // changed.
            var geometry = Geometry.Parse(data).Clone();
            geometry.Transform = yFlip;
            var whole = new PathGeometry();
            whole.AddGeometry(geometry);
            whole.FillRule = FillRule.Nonzero;
            if (includeBlackArea)
                contours._blackArea.Children.Add(whole.CloneCurrentValue());
            for (var index = 0; index < whole.Figures.Count; index++)
            {
                var figure = whole.Figures[index];
                if (!figure.IsClosed)
                    continue;
                var outline = new PathGeometry([figure]);
                var area = outline.GetArea(MatchTolerancePx, ToleranceType.Absolute);
                // Figures with no enclosed area cannot be matched by overlap and are dropped.
                if (area <= 0)
                    continue;
                outline.Freeze();
                (index == 0 ? contours._exteriors : contours._interiors).Add(new Ring(outline, outline.Bounds, area));
            }
        }
        // Freezing the group here is done even when it stays empty, so BlackArea is always a
        // frozen geometry.
        contours._blackArea.Freeze();
        return contours;
    }

    internal Geometry Exterior(Geometry original, double mmPerPixel)
    {
        var outline = FindMatch(original, _exteriors);
        return outline is null
            ? original
            : ScanCornerRetention.Apply(original, outline, mmPerPixel);
    }

    internal Geometry Interior(Geometry original)
    {
        if (original is not GeometryGroup group)
            return FindMatch(original, _interiors) ?? original;
        var rebuilt = new GeometryGroup { FillRule = group.FillRule };
        foreach (var child in group.Children)
            rebuilt.Children.Add(FindMatch(child, _interiors) ?? child);
        // Children are rebuilt one by one because each hole is matched separately, keeping the
        // group's fill rule.
        rebuilt.Freeze();
        return rebuilt;
    }

    private static Geometry? FindMatch(Geometry original, List<Ring> candidates)
    {
        var originalBounds = original.Bounds;
        var originalArea = original.GetArea(MatchTolerancePx, ToleranceType.Absolute);
        if (originalArea <= 0)
            return null;
        Ring? best = null;
        var bestOverlap = 0d;
        foreach (var ring in candidates)
        {
            // A candidate must have at least 80 percent of the original's area and the reverse,
            // e.g. an original of 100 accepts rings between 80 and 125.
            if (ring.Used || ring.Area < originalArea * MinimumCoverage || originalArea < ring.Area * MinimumCoverage)
                continue;
            var bounds = Rect.Intersect(originalBounds, ring.Bounds);
            // The bounding box overlap is a cheap upper limit on the shared area, so rings that
            // cannot reach 80 percent skip the costly combine.
            if (bounds.IsEmpty || bounds.Width * bounds.Height < Math.Max(originalArea, ring.Area) * MinimumCoverage)
                continue;
            var intersection = Geometry.Combine(
                original,
                ring.Outline,
                GeometryCombineMode.Intersect,
                null,
                MatchTolerancePx,
                ToleranceType.Absolute);
            var shared = intersection.GetArea(MatchTolerancePx, ToleranceType.Absolute);
            if (shared < Math.Max(originalArea, ring.Area) * MinimumCoverage)
                continue;
            // Intersection over union, e.g. areas 100 and 110 sharing 95 give 95 / 115 ≈ 0.83.
            var overlap = shared / (ring.Area + originalArea - shared);
            if (overlap <= bestOverlap)
                continue;
            best = ring;
            bestOverlap = overlap;
        }
        if (best is null)
            return null;
        // A ring taken once is marked so it is never given to a second original.
        best.Used = true;
        return best.Outline;
    }

    private const double MatchTolerancePx = 0.15;
    private const double MinimumCoverage = 0.8;
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";
}
