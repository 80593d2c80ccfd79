using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Finds the reference frame of a photo: the inner edges of a light table or the edges of a paper
/// sheet. Detection runs on a downscaled grey copy; the four corners are reported in the photo's
/// own pixels, top-left first and then clockwise.
/// </summary>
internal sealed class PhotoFrameDetectionService
{
    /// <summary>Long side of the working copy in pixels.</summary>
    private const int WorkingSize = 1200;

    /// <summary>
    /// Otsu's threshold: the grey value that separates the histogram into the two classes with
    /// the largest between-class variance. Values up to and including it form the dark class.
    /// </summary>
    internal static int OtsuGrenze(int[] histogram, int count)
    {
        double total = 0;
        for (int value = 0; value < histogram.Length; value++) total += (double)value * histogram[value];
        double sumBelow = 0, best = -1;
        long below = 0;
        int threshold = 0;
        for (int value = 0; value < histogram.Length; value++)
        {
            below += histogram[value];
            sumBelow += (double)value * histogram[value];
            if (below == 0) continue;
            long above = count - below;
            // When every pixel lies at or below this value no split is left; a histogram with a
            // single grey value keeps that value as its threshold.
            if (above <= 0) { if (best < 0) threshold = value; break; }
            double difference = sumBelow / below - (total - sumBelow) / above;
            double variance = (double)below * above * difference * difference;
            if (variance > best) { best = variance; threshold = value; }
        }
        return threshold;
    }

    internal void LeuchtflaecheErkennen(BitmapSource photo, Action<string>? log = null, Action<string>? reportStatus = null,
        CancellationToken? cancellation = null, Action<IReadOnlyList<Point>>? reportProgress = null)
    {
        reportStatus?.Invoke("Leuchtfläche wird gesucht …");
        Working image = Prepare(photo);
        var (labels, regions) = BrightRegions(image, cancellation.GetValueOrDefault());
        // The lit surface is the largest bright area in most photos; a bright wall or window can
        // be larger, so the next two candidates are tried as well.
        foreach (Region region in regions.Take(3))
        {
            cancellation?.ThrowIfCancellationRequested();
            IReadOnlyList<Point> corners = ReferenceBoundaryDetectionService.Fit(
                Filled(labels, image, region), image.Width, image.Height, log);
            if (corners.Count != 4) continue;
            reportStatus?.Invoke("Leuchtfläche erkannt.");
            reportProgress?.Invoke(corners.Select(image.ToSource).ToArray());
            return;
        }
        reportStatus?.Invoke("Keine Leuchtfläche mit vier geraden Innenkanten gefunden.");
    }

    internal void PapierBereichErkennen(BitmapSource photo, Action<string>? log = null, Action<string>? reportStatus = null,
        CancellationToken? cancellation = null, PhotoReferenceOptions? reference = null,
        Action<IReadOnlyList<Point>>? reportProgress = null)
    {
        reportStatus?.Invoke("Papierbogen wird gesucht …");
        Working image = Prepare(photo);
        var (_, regions) = BrightRegions(image, cancellation.GetValueOrDefault());
        IEnumerable<Region> candidates = regions;
        // With known sheet dimensions, the bright area whose box has the sheet's side ratio is
        // tried first; otherwise the largest bright area.
        if (reference is { BreiteMm: double length and > 0, HoeheMm: double depth and > 0 })
        {
            double expected = Math.Log(Math.Max(length, depth) / Math.Min(length, depth));
            candidates = regions.OrderBy(region => Math.Abs(expected - Math.Log(
                Math.Max(region.Bounds.Width, region.Bounds.Height) / Math.Max(1, Math.Min(region.Bounds.Width, region.Bounds.Height)))));
        }
        byte[] gray = image.Gray;
        int width = image.Width;
        foreach (Region region in candidates.Take(3))
        {
            cancellation?.ThrowIfCancellationRequested();
            // The box of the bright area is the rough sheet outline; the edges are then found by
            // the brightness step across each side.
            IReadOnlyList<Point> corners = ReferenceBoundaryDetectionService.FitPaper(region.Bounds, image.Width, image.Height,
                (x, y) => gray[y * width + x], log);
            if (corners.Count != 4) continue;
            reportStatus?.Invoke("Papierbogen erkannt.");
            reportProgress?.Invoke(corners.Select(image.ToSource).ToArray());
            return;
        }
        reportStatus?.Invoke("Kein Papierbogen mit vier geraden Kanten gefunden. Bitte die vier Ecken setzen.");
    }

    private sealed record Working(byte[] Gray, int Width, int Height, double ScaleX, double ScaleY)
    {
        /// <summary>Maps a working pixel centre back onto the photo's pixel centres.</summary>
        internal Point ToSource(Point point) => new((point.X + .5) / ScaleX - .5, (point.Y + .5) / ScaleY - .5);
    }

    private sealed record Region(int Label, int Count, Rect Bounds);

    private static Working Prepare(BitmapSource photo)
    {
        double scale = Math.Min(1, (double)WorkingSize / Math.Max(photo.PixelWidth, photo.PixelHeight));
        BitmapSource scaled = scale < 1 ? new TransformedBitmap(photo, new ScaleTransform(scale, scale)) : photo;
        var gray = new FormatConvertedBitmap(scaled, PixelFormats.Gray8, null, 0);
        int width = gray.PixelWidth, height = gray.PixelHeight;
        byte[] pixels = new byte[width * height];
        gray.CopyPixels(pixels, width, 0);
        return new(pixels, width, height, (double)width / photo.PixelWidth, (double)height / photo.PixelHeight);
    }

    /// <summary>
    /// Labels the 4-connected areas brighter than the Otsu threshold and returns those covering at
    /// least one percent of the picture, largest first.
    /// </summary>
    private static (int[] Labels, List<Region> Regions) BrightRegions(Working image, CancellationToken cancellation)
    {
        byte[] gray = image.Gray;
        int width = image.Width, height = image.Height;
        int[] histogram = new int[256];
        foreach (byte value in gray) histogram[value]++;
        int threshold = OtsuGrenze(histogram, gray.Length);
        int[] labels = new int[gray.Length];
        var regions = new List<Region>();
        var stack = new Stack<int>();
        for (int start = 0; start < gray.Length; start++)
        {
            if (labels[start] != 0 || gray[start] <= threshold) continue;
            cancellation.ThrowIfCancellationRequested();
            int label = regions.Count + 1, count = 0, left = width, top = height, right = 0, bottom = 0;
            labels[start] = label;
            stack.Push(start);
            while (stack.TryPop(out int index))
            {
                int x = index % width, y = index / width;
                count++;
                left = Math.Min(left, x); right = Math.Max(right, x);
                top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                if (x > 0) Visit(index - 1);
                if (x < width - 1) Visit(index + 1);
                if (y > 0) Visit(index - width);
                if (y < height - 1) Visit(index + width);

                void Visit(int next)
                {
                    if (labels[next] != 0 || gray[next] <= threshold) return;
                    labels[next] = label;
                    stack.Push(next);
                }
            }
            regions.Add(new Region(label, count, new Rect(left, top, right - left, bottom - top)));
        }
        return (labels, regions.Where(region => region.Count >= gray.Length / 100).OrderByDescending(region => region.Count).ToList());
    }

    /// <summary>
    /// The pixels of the region together with everything it encloses, so tools lying on the light
    /// table or sheet count as part of the surface.
    /// </summary>
    private static List<Point> Filled(int[] labels, Working image, Region region)
    {
        int width = image.Width, height = image.Height;
        bool[] outside = new bool[labels.Length];
        var stack = new Stack<int>();
        // Everything outside the region that connects to the picture border is background.
        for (int x = 0; x < width; x++) { Seed(x); Seed((height - 1) * width + x); }
        for (int y = 0; y < height; y++) { Seed(y * width); Seed(y * width + width - 1); }
        while (stack.TryPop(out int index))
        {
            int x = index % width, y = index / width;
            if (x > 0) Seed(index - 1);
            if (x < width - 1) Seed(index + 1);
            if (y > 0) Seed(index - width);
            if (y < height - 1) Seed(index + width);
        }
        var points = new List<Point>();
        for (int index = 0; index < labels.Length; index++)
            if (!outside[index]) points.Add(new Point(index % width, index / width));
        return points;

        void Seed(int index)
        {
            if (outside[index] || labels[index] == region.Label) return;
            outside[index] = true;
            stack.Push(index);
        }
    }
}
