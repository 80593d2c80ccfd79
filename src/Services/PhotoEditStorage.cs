using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ShadowBoardDesigner.Services;

internal static class PhotoEditStorage
{
    internal const string Filter = "Board IT-Fotobearbeitung|*.boarditfoto";
    internal const string Extension = ".boarditfoto";
    internal const string ArchiveFileName = "Objektbearbeitung.boarditfoto";
    internal const int Version = 1;

    internal static void Save(
        string path,
        State state,
        BitmapSource original,
        BitmapSource? corrected,
        string? reuseImagesFrom = null)
    {
        string temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // Nur die freigegebenen Handhabungsmetadaten ändern sich nach der
            // Rektifizierung. Die bereits berechneten PNGs stammen exklusiv aus
            // der geöffneten, noch referenzierten Zwischendatei und müssen nicht
            // erneut dekodiert und neu komprimiert werden.
            using ZipArchive? previous = reuseImagesFrom is not null && File.Exists(reuseImagesFrom)
                ? ProtectedBoardPackage.OpenArchive(reuseImagesFrom)
                : null;
            // Entries go into a temporary file next to the target, so a failed save never leaves a
            // half-written archive at the destination path.
            using (ZipArchive archive = ZipFile.Open(temporaryPath, ZipArchiveMode.Create))
            {
                void writeOrCopyImage(string name, BitmapSource image)
                {
                    // An image is copied byte for byte only when the previous archive holds an
                    // entry of the same name; otherwise it is encoded from the bitmap.
                    ZipArchiveEntry? source = previous?.GetEntry(name);
                    if (source is null)
                    {
                        WriteImage(archive, name, image);
                        return;
                    }

                    using Stream input = source.Open();
                    using Stream output = archive.CreateEntry(name, CompressionLevel.NoCompression).Open();
                    input.CopyTo(output);
                }

                using (Stream metadata = archive.CreateEntry("bearbeitung.json", CompressionLevel.Fastest).Open())
                    JsonSerializer.Serialize(metadata, state);
                writeOrCopyImage("original.png", original);
                if (corrected is not null)
                    writeOrCopyImage("entzerrt.png", corrected);
            }
            // The source archive is closed before the move below, in case the same file is both
            // the image source and the save target.
            previous?.Dispose();

            // Forces the finished archive onto disk before it replaces the old file, so the rename
            // never exposes data that is still only buffered.
            using (FileStream stream = new(temporaryPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                stream.Flush(flushToDisk: true);
            ProtectedBoardPackage.ProtectFile(temporaryPath);
            // The rename with overwrite swaps the complete file in at once; once it succeeds, the
            // cleanup in the finally block finds nothing left to delete.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    internal static Loaded Load(string path)
    {
        using var archive = ProtectedBoardPackage.OpenArchive(path);
        State state;
        using (Stream stream = Require(archive, "bearbeitung.json").Open())
            state = JsonSerializer.Deserialize<State>(stream) ?? throw new InvalidDataException("Bearbeitungsdaten fehlen.");
        // Rejects other format versions, an empty session id and any missing collection, so later
        // code can read these members without null checks. Up to four corners are allowed here
        // because an unfinished session may have fewer.
        if (state.Version != Version || state.SessionId == Guid.Empty || state.Reference is null
            || state.SourceName is null || state.Corners is null || state.Corners.Length > 4
            || state.Items is null || state.Erasures is null || state.RecognitionIds is null
            || state.Arcs is null || state.MergedArcs is null || state.DeletedArcs is null)
            throw new InvalidDataException("Unbekannte oder ungültige Board IT-Fotobearbeitung.");
        // Every item id must lie in 0 to NextId-1 and appear only once, so new ids handed out from
        // NextId never clash with a stored one. For example, NextId 3 allows ids 0, 1 and 2.
        if (state.Threshold is < 0 or > 255 || state.NextId < 0
            || state.Erasures.Any(stroke => stroke is null || stroke.Any(mark =>
                mark is null || mark.Center is null || mark.Radius < 0)) || state.Arcs.Any(arc => arc is null
                || arc.Start is null || arc.Middle is null || arc.End is null)
            || state.Items.Any(item => item is null || item.Shape is null
                || item.Id < 0 || item.Id >= state.NextId || !PositiveFinite(item.Scale) || !PositiveFinite(item.HeightRatio))
            || state.Items.Select(item => item.Id).Distinct().Count() != state.Items.Length)
            throw new InvalidDataException("Unbekannte oder ungültige Board IT-Fotobearbeitung.");

        ZipArchiveEntry originalEntry = Require(archive, "original.png");
        BitmapSource original = ReadImage(originalEntry);
        Calibration? calibration = state.Applied;
        // Without an applied calibration there is no straightened image, so a session that shows
        // the straightened view or already holds items cannot be valid.
        if (calibration is null)
        {
            if (state.ShowCorrected || state.Items.Length > 0)
                throw new InvalidDataException("Die Entzerrungsdaten fehlen.");
            return new(state, ExtractToCache(), original, null, null);
        }
        if (calibration.Corners?.Length != 4 || !PositiveFinite(calibration.MmPerPixel)
            || !PositiveFinite(calibration.Width) || !PositiveFinite(calibration.Height))
            throw new InvalidDataException("Ungültige Entzerrungsdaten.");
        BitmapSource corrected = ReadImage(Require(archive, "entzerrt.png"));
        // The bounds are in straightened pixels. For example, a width of 600 mm at 0.5 mm per
        // pixel gives 1200 pixels.
        RectifiedPhoto photo = new(corrected, calibration.MmPerPixel,
            new Rect(0, 0, calibration.Width / calibration.MmPerPixel, calibration.Height / calibration.MmPerPixel));
        MonochromePhotoService.Result monochrome = MonochromePhotoService.Prepare(
            corrected, photo.MmPerPixel, state.Threshold);
        // Freezing makes the black-and-white image readable from other threads, such as the UI
        // thread after a background load.
        monochrome.Image.Freeze();
        return new(state, ExtractToCache(), original, photo, monochrome);

        // Each load extracts into its own new folder, so two open sessions never overwrite each
        // other's cached original.
        string ExtractToCache()
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppDistribution.ProfileDirectoryName, "project-cache", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string target = Path.Combine(directory, "original.png");
            originalEntry.ExtractToFile(target);
            return target;
        }
    }

    /// <summary>
    /// Copies the session file into the directory under the fixed archive name and returns that
    /// path. If the source already is that file, nothing is copied.
    /// </summary>
    internal static string Preserve(string source, string directory)
    {
        string target = Path.Combine(directory, ArchiveFileName);
        // Paths are compared ignoring case, so the same file written with different casing is not
        // copied onto itself.
        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
        {
            if (!File.Exists(target)) throw new FileNotFoundException("Die zugehörige Objektbearbeitung fehlt.", target);
            return target;
        }
        Directory.CreateDirectory(directory);
        // The copy goes to a staging name first, so an interrupted copy never replaces a target
        // that already exists.
        string stagedPath = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.Copy(source, stagedPath); File.Move(stagedPath, target, overwrite: true); }
        finally { File.Delete(stagedPath); }
        return target;
    }

    /// <summary>
    /// Reads only the session id from the JSON without loading the images or checking the rest of
    /// the state.
    /// </summary>
    internal static Guid ReadSessionId(string path)
    {
        using var archive = ProtectedBoardPackage.OpenArchive(path);
        using Stream stream = (archive.GetEntry("bearbeitung.json")
            ?? throw new InvalidDataException("Die Fotobearbeitung fehlt.")).Open();
        using JsonDocument document = JsonDocument.Parse(stream);
        return document.RootElement.GetProperty(nameof(State.SessionId)).GetGuid();
    }

    private static bool PositiveFinite(double value) => double.IsFinite(value) && value > 0;

    private static ZipArchiveEntry Require(ZipArchive archive, string name) =>
        archive.GetEntry(name) ?? throw new InvalidDataException("Eintrag fehlt (" + name + ").");

    private static BitmapSource ReadImage(ZipArchiveEntry entry)
    {
        using Stream stream = entry.Open();
        using MemoryStream copy = new();
        // The entry stream is copied into memory first because the decoder needs a seekable
        // stream.
        stream.CopyTo(copy);
        copy.Position = 0;
        // OnLoad decodes all pixels now, so the frame stays valid after the memory stream is
        // disposed.
        BitmapFrame frame = BitmapFrame.Create(copy, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        frame.Freeze();
        return frame;
    }

    private static void WriteImage(ZipArchive archive, string name, BitmapSource image)
    {
        using MemoryStream png = new();
        PngBitmapEncoder encoder = new();
        // Some viewers do not persist DPI metadata reliably. The rectification
        // metrics remain authoritative; the file itself stays an exact pixel map.
        int stride = checked((int)(((long)image.PixelWidth * image.Format.BitsPerPixel + 7) / 8));
        // Stride is the bytes per row, rounded up to whole bytes. For example, 1001 pixels at 1
        // bit per pixel give (1001 + 7) / 8 = 126 bytes. The checked arithmetic throws instead of
        // wrapping around on very large images.
        byte[] pixels = new byte[checked(stride * image.PixelHeight)];
        image.CopyPixels(pixels, stride, 0);
        // Re-creating the bitmap from raw pixels keeps the exact pixel format, palette and DPI of
        // the source.
        BitmapSource normalized = BitmapSource.Create(image.PixelWidth, image.PixelHeight, image.DpiX, image.DpiY,
            image.Format, image.Palette, pixels, stride);
        normalized.Freeze();
        encoder.Frames.Add(BitmapFrame.Create(normalized));
        encoder.Save(png);
        png.Position = 0;
        using Stream entry = archive.CreateEntry(name, CompressionLevel.NoCompression).Open();
        png.CopyTo(entry);
    }

    internal sealed record Calibration(
        ReferenceCorner[] Corners, double Width, double Height, double MmPerPixel);
    internal sealed record Erasure(ReferenceCorner Center, double Radius, bool Black = false);
    internal sealed record Arc(ReferenceCorner Start, ReferenceCorner Middle, ReferenceCorner End);
    internal sealed record RectangleData(OutlineData Outline, double Width, double Height, double Angle, double? DetectedRadius);
    internal sealed record Shape(OutlineData Outline, ReferenceCorner Label, double CircleRadius,
        ReferenceCorner Center, RectangleData? Rectangle, ParametricFigureDefinition? Wave,
        OutlineData Interior, IReadOnlyDictionary<int, int> InteriorDepths,
        IReadOnlyDictionary<int, double> InteriorOffsets, OutlineData OriginalOutline,
        ReferenceCorner PartialCoreAnchor, bool RectangleMergePending, bool HasBuiltShape,
        bool IsGeometricShape, bool IsCutPart, Guid? CutGroupId, double? CutDepthOffsetMm, double Rotation,
        ReferenceCorner DiameterAxis, double? MeasuredCutWidthMm = null,
        double? DetectedDiameterMm = null,
        OutlineData? OriginalInterior = null, bool OriginalInteriorCaptured = false,
        double ContourAllowanceMm = 0, bool IsCutDepthReference = false,
        bool IsLocalRecognitionObject = false, bool IsStamp = false,
        bool KeepHandleGapOpen = false, bool IsRecognitionTemplate = false,
        int? PhotoScanAlternativeId = null);
    internal sealed record OutlineData(string? Path, OutlineData[]? Children, FillRule FillRule, double[]? Transform)
    {
        internal static OutlineData Capture(Geometry source)
        {
            // The geometry's own transform is stored apart from its path, so Restore can put it
            // back as a separate transform instead of merging it into the points.
            Matrix matrix = source.Transform?.Value ?? Matrix.Identity;
            double[]? transform = matrix.IsIdentity ? null :
                [matrix.M11, matrix.M12, matrix.M21, matrix.M22, matrix.OffsetX, matrix.OffsetY];
            if (source is GeometryGroup group)
                return new OutlineData(null, group.Children.Select(Capture).ToArray(), group.FillRule, transform);

            Geometry native = source.CloneCurrentValue();
            // The transform is cleared on a copy only, so the path text holds untransformed
            // coordinates and the caller's geometry is left unchanged.
            native.Transform = System.Windows.Media.Transform.Identity;
            PathGeometry path = PathGeometry.CreateFromGeometry(native);
            // The invariant culture keeps decimal points in the path text independent of the
            // machine's locale, which Geometry.Parse needs when reading it back.
            return new OutlineData(path.ToString(CultureInfo.InvariantCulture), null, path.FillRule, transform);
        }

        internal Geometry Restore()
        {
            Geometry geometry;
            if (Children is not null)
            {
                GeometryGroup group = new() { FillRule = FillRule };
                foreach (OutlineData child in Children)
                    group.Children.Add(child?.Restore() ?? throw new InvalidDataException("Eine Teilkontur fehlt."));
                geometry = group;
            }
            else if (Path is null)
                throw new InvalidDataException("Konturdaten fehlen.");
            else
            {
                // An empty path string stands for an empty figure and is rebuilt as an empty
                // PathGeometry.
                PathGeometry path = string.IsNullOrEmpty(Path) ? new PathGeometry() :
                    PathGeometry.CreateFromGeometry(Geometry.Parse(Path)).Clone();
                path.FillRule = FillRule;
                geometry = path;
            }
            if (Transform is not null)
            {
                if (Transform.Length != 6) throw new InvalidDataException("Ungültige Konturtransformation.");
                geometry.Transform = new MatrixTransform(Transform[0], Transform[1], Transform[2], Transform[3],
                    Transform[4], Transform[5]);
            }
            // The restored geometry is frozen, so it can be shared across threads; callers that
            // need to change it must clone it first.
            geometry.Freeze();
            return geometry;
        }
    }
    internal sealed record Item(int Id, Shape Shape, ReferenceCorner Offset, double Scale,
        double HeightRatio, bool Hidden, bool MatColor, int Depth, bool DepthEdited,
        double Radius, IReadOnlyDictionary<string, double>? BadgeFonts = null,
        IReadOnlyDictionary<string, StoredBoardPoint>? BadgeAnchors = null);
    internal sealed record ArticleTemplate(bool InsertShape, double? Length, double? Width);
    internal sealed record State(int Version, Guid SessionId, string SourceName, PhotoReferenceOptions Reference,
        ReferenceCorner[] Corners, double Width, double Height, Calibration? Applied,
        bool ShowCorrected, int Threshold, double EraserSize, double Zoom, double? MeasuredSlot,
        Erasure[][] Erasures, Item[] Items, int NextId,
        IReadOnlyDictionary<string, int> RecognitionIds, Arc[] Arcs, int[] MergedArcs, int[] DeletedArcs,
        ArticleTemplate? Template = null, string? InsertName = null,
        int? BoardThickness = null, double? BoardLength = null, double? BoardWidth = null,
        int? OrderSequence = null, string? OrderStem = null,
        bool ContoursCleaned = false, int CleanupVersion = 0,
        int[]? PendingAreaReviewIds = null, int[]? AcceptedWasteIds = null,
        BoardCornerSettings? BoardCorners = null,
        OutlineData[]? RejectedFigureContours = null,
        string? LastImageDirectory = null,
        bool PhotoAreaScanAvailable = false,
        bool AdditionalPhotoRegionScan = false,
        bool AdditionalPhotoRegionScanCompleted = false);
    internal sealed record Loaded(State State, string SourcePath, BitmapSource Original,
        RectifiedPhoto? Corrected, MonochromePhotoService.Result? Monochrome);
}
