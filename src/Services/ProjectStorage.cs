using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace ShadowBoardDesigner.Services;

public static class ProjectStorage
{
    public static string RecoveryPath => BoardBackupStorage.ProjectPath;

    public static ProjectState Capture(ViewModels.MainWindowViewModel vm, bool effectiveDepths = false)
    {
        // Work time is captured first so that the snapshot includes the time up to now.
        vm.CaptureBoardWorkTime();
        return new(1, vm.ProjectName,
            vm.ErkannteObjekte.Select(o => Store(o.Name, o.Polygone, o.Quelldatei, o.Referenz, o.MmPerPixel, o.Figure)).ToList(),
            vm.Boards.Select(b => new StoredBoard(b.Name, b.Laenge, b.Breite, b.MattenHoehe, b.Farbe,
                b.Objekte.Select(o =>
                {
                    string name = o.Name;
                    // With effectiveDepths set, each polygon is stored at its effective depth
                    // rather than its stored depth.
                    IReadOnlyList<ObjectPolygon> polygons = effectiveDepths
                        ? o.Polygone.Select(o.WithEffectiveDepth).ToArray() : o.Polygone;
                    var stored = Store(name, polygons, o.Quelldatei, o.Referenz, o.MmPerPixel, o.Figure);
                    // Preview positions are divided by the board's preview scale so the file holds
                    // unscaled coordinates. For example, X = 300 at scale 2 is stored as 150.
                    return new StoredPlacement(stored, o.X / b.VorschauSkalierung, o.Y / b.VorschauSkalierung,
                        o.BreiteMm, o.HoeheMm, o.Rotation, o.TouchGroup,
                        o.PhotoOrigin is { } origin ? new StoredPhotoOrigin(origin.Item1, origin.Item2) : null,
                        o.ArrangementGroup);
                }).ToList(), b.Quantity, b.Labels.Select(label => label.Label).ToList(),
                b.BoardContours.Count == 0 ? null
                    : b.BoardContours.Select(contour => contour.Vertices.Select(vertex =>
                        new StoredVertex(vertex.Position.X, vertex.Position.Y, vertex.Bulge)).ToList()).ToList(),
                b.AlignmentGuide, b.CrossEdge,
                b.DrawingLines.Count == 0 ? null : b.DrawingLines.ToList(), b.IstEsd,
                b.Dimensions.Count == 0 ? null : b.Dimensions.ToList(), b.OrderSequence, b.AllowCadSize,
                b.WorkspaceId, b.DesktopFolderReady, b.Corners,
                b.PhotoEditPath, b.LastImageDirectory,
                b.CreationTimeMilliseconds, b.CreationTimeCompleted)).ToList(),
            vm.CustomerDetails, vm.NextBoardOrderSequence,
            vm.PhotoObjectSources.ToList());
    }

    internal static IReadOnlyList<ClosedPolyline> RestoreBoardContours(StoredBoard board)
    {
        if (board.BoardContours is not { } storedContours)
            return Array.Empty<ClosedPolyline>();
        try
        {
            var contours = storedContours.Select(vertices =>
            {
                if (vertices is null || vertices.Any(vertex => vertex is null))
                    throw new ArgumentException("Die Einlage enthält eine ungültige Stanzkontur.");
                return new ClosedPolyline(vertices.Select(vertex =>
                    new ContourVertex(new Point(vertex.X, vertex.Y), vertex.Bulge)));
            }).ToArray();
            return BoardGeometryEdit.ValidateBoardContours(new Rect(0, 0, board.Length, board.Width), contours);
        }
        catch (ArgumentException ex)
        {
            // Geometry errors are rethrown as InvalidDataException, so callers see a single
            // exception type for damaged files.
            throw new InvalidDataException(ex.Message, ex);
        }
    }

    // Every contour after the outer boundary becomes an independent through-cut object.
    internal static StoredBoard RestoreEditableHoles(StoredBoard board, bool preserveBoardContour = false)
    {
        var raw = RestoreBoardContours(board);
        // With fewer than two contours there are no holes to split off, so the board is returned
        // unchanged.
        if (raw.Count < 2)
            return board;
        var objects = board.Objects.ToList();
        foreach (var hole in raw.Skip(1))
        {
            var bounds = hole.Geometry().Bounds;
            var holeVertices = hole.Vertices.Select(vertex =>
                new StoredVertex(vertex.Position.X, vertex.Position.Y, vertex.Bulge)).ToList();
            // Holes are numbered from the running object count. With 3 objects already present,
            // the next hole becomes "Durchbruch 4". Its polygon depth equals the board height, and
            // it is flagged as a through-cut.
            var stored = new StoredObject($"Durchbruch {objects.Count + 1}",
                new List<StoredPolygon> {
                    new StoredPolygon(board.Height, holeVertices, false, 1, false, null, 5,
                        true, false, null, null, false)
                }, "", null, 1, null);
            // The placement sits at the top-left of the hole's bounds and takes the bounds' size.
            objects.Add(new StoredPlacement(stored, bounds.Left, bounds.Top, bounds.Width, bounds.Height, 0));
        }
        // A plain rectangular outer boundary matching the board size is dropped.
        var outer = raw[0];
        var corners = new[] { new Point(0,0), new Point(board.Length,0),
            new Point(board.Length,board.Width), new Point(0,board.Width) };
        // The boundary counts as the plain board rectangle only if it has exactly four vertices.
        // Each board corner must be matched within 0.001 by a vertex with zero bulge.
        bool axisBoundary = outer.Vertices.Count == 4
            && corners.All(corner => outer.Vertices.Any(vertex => vertex.Bulge == 0
                && (vertex.Position - corner).Length < .001));
        // The outer boundary is always kept when preserveBoardContour is set. Otherwise it is kept
        // only when it differs from the board rectangle.
        var repaired = board with { Objects = objects, BoardContours = axisBoundary && !preserveBoardContour
            ? null
            : new List<List<StoredVertex>> { outer.Vertices.Select(vertex =>
                new StoredVertex(vertex.Position.X, vertex.Position.Y, vertex.Bulge)).ToList() } };
        return repaired;
    }

    private static StoredObject Store(string name, IReadOnlyList<ObjectPolygon> polygons, string source, PhotoReferenceOptions? reference, double? scale, ParametricFigureDefinition? figure) =>
        new(name, polygons.Select(p => new StoredPolygon(p.DepthMm, p.Contour.Vertices.Select(v => new StoredVertex(v.Position.X, v.Position.Y, v.Bulge)).ToList(),
            p.IsInterior, p.DepthStepMm, p.IsCutPart, p.CutGroupId, p.RecessCutRadiusMm, p.IsThroughCut, p.IsIsland,
            p.CutDepthOffsetMm, p.MeasuredCutWidthMm, p.IsMergedEdgeRecess, p.IsStepImport, p.IsImportedContour,
            p.DetectedDiameterMm, p.IgnoreObjectConflicts,
            p.LabelFontSizePt, p.LabelFontIsFixed, p.LabelFontMaximumPt,
            p.MachiningLines.ToList(), p.ContourAllowanceMm, p.IsCutDepthReference, p.DxfLayer, p.LabelAnchor,
            p.HasRecessContourCut)).ToList(),
            source, reference, scale, figure);

    internal static StoredObject StorePhotoSource(ViewModels.DetectedObjectViewModel source) =>
        Store(source.Name, source.Polygone, source.Quelldatei, source.Referenz, source.MmPerPixel, source.Figure);

    public static void Save(string path, ProjectState state, bool manufacturingOnly = false,
        IReadOnlyList<string>? receiptFiles = null)
    {
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary file sits beside the target with a unique name, so the final move stays in
        // the same directory. The finally block removes it whenever the move has not happened.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var archive = ZipFile.Open(temp, ZipArchiveMode.Create))
            {
                // Customer receipts are stored as PDFs below their own names.
                if (receiptFiles is not null)
                {
                    // Receipt names must be unique ignoring case, so "A.pdf" and "a.pdf" collide.
                    // A non-PDF or a duplicate aborts the whole save.
                    var receiptNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var file in receiptFiles)
                    {
                        var name = Path.GetFileName(file);
                        if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                            || !receiptNames.Add(name))
                        {
                            throw new InvalidDataException("Ungültiger oder doppelter Kundenbeleg.");
                        }
                        archive.CreateEntryFromFile(file, "receipts/" + name, CompressionLevel.Fastest);
                    }
                }

                // Source paths are compared case-insensitively, so one photo used by several
                // objects is embedded only once under one entry name.
                var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A missing photo source fails before the prior project is replaced.
                string StoreSource(string source)
                {
                    if (string.IsNullOrEmpty(source)) return source;
                    if (!File.Exists(source))
                        throw new FileNotFoundException(
                            "Quellfoto fehlt; das Projekt wurde nicht überschrieben.", source);
                    if (!sources.TryGetValue(source, out string? entry))
                    {
                        entry = "images/" + Guid.NewGuid().ToString("N")
                            + Path.GetExtension(source);
                        // Image formats are embedded without compression. Every other extension
                        // uses the fastest compression level.
                        var level = Path.GetExtension(source).ToLowerInvariant() is ".png" or ".jpg"
                            or ".jpeg" or ".webp" or ".boarditfoto"
                            ? CompressionLevel.NoCompression : CompressionLevel.Fastest;
                        if (manufacturingOnly && Path.GetExtension(source)
                                .Equals(".boarditfoto", StringComparison.OrdinalIgnoreCase))
                        {
                            // When saving for manufacturing only, a .boarditfoto source is opened
                            // through ProtectedBoardPackage and its readable stream is copied. The
                            // file's raw bytes are not copied.
                            using var payload = ProtectedBoardPackage.OpenRead(source);
                            using var destination = archive.CreateEntry(entry, level).Open();
                            payload.CopyTo(destination);
                        }
                        else
                        {
                            archive.CreateEntryFromFile(source, entry, level);
                        }
                        sources.Add(source, entry);
                    }
                    return entry;
                }

                StoredObject StoreObjectSources(StoredObject item)
                {
                    var reference = item.Reference;
                    var perspective = reference?.Perspective;
                    if (perspective is not null)
                        reference = reference with { Perspective = perspective with
                        {
                            OriginalPhoto = StoreSource(perspective.OriginalPhoto)
                        } };
                    return item with { Source = StoreSource(item.Source), Reference = reference };
                }
                var portableState = state with
                {
                    Library = state.Library.Select(StoreObjectSources).ToList(),
                    Boards = state.Boards.Select(b =>
                    {
                        var board = b with { Objects = b.Objects.Select(o => o with
                        {
                            Object = StoreObjectSources(o.Object)
                        }).ToList(), PhotoEditPath = !string.IsNullOrEmpty(b.PhotoEditPath)
                            ? StoreSource(b.PhotoEditPath) : null };
                        return board;
                    }).ToList(),
                    PhotoObjects = state.PhotoObjects?.Select(item =>
                        item with { Source = StoreObjectSources(item.Source) }).ToList()
                };
                using var statePayload = archive.CreateEntry("project.json", CompressionLevel.Fastest).Open();
                JsonSerializer.Serialize(statePayload, portableState, Json);
            }
            // Encryption happens only after the complete ZIP has been durably written, so a
            // failure cannot replace the prior project.
            using (var durability = new FileStream(temp, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                durability.Flush(true);
            // Protection works on the finished temporary file in place. That is why the ZIP must
            // be closed and flushed before this call.
            ProtectedBoardPackage.ProtectFile(temp, manufacturingOnly);
            // The move overwrites the target only after protection has succeeded. Any earlier
            // exception leaves the previous project file untouched.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static ProjectState Load(string path)
    {
        using var archive = ProtectedBoardPackage.OpenArchive(path);
        ProjectState state;
        using (var payload = (archive.GetEntry("project.json") ?? throw new InvalidDataException("Projektinhalt fehlt."))
            .Open()) state = JsonSerializer.Deserialize<ProjectState>(payload) ?? throw new InvalidDataException("Projektinhalt ist leer.");
        // Only version 1 is accepted. A project needs at least one board, and null entries in the
        // library or board lists are rejected.
        if (state.Version != 1 || state.Name is null || state.Library is null || state.Boards is null
            || state.Boards.Count == 0 || (state.Library.Any(o => o is null) || state.Boards.Any(b => b is null)))
            throw new InvalidDataException("Unbekanntes oder unvollständiges Projektformat.");
        // Each load extracts into its own new GUID folder. The folder is created only when the
        // first photo is actually extracted.
        string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppDistribution.ProfileDirectoryName, "project-cache",
            Guid.NewGuid().ToString("N"));
        var sources = new Dictionary<string, string>();
        string Source(string source)
        {
            if (string.IsNullOrEmpty(source)) return source;
            // Only entries under "images/" are accepted as photo references. Any other path is
            // rejected before an archive lookup.
            if (!source.StartsWith("images/", StringComparison.Ordinal)) throw new InvalidDataException("Ungültiger Quellbildverweis.");
            if (!sources.TryGetValue(source, out string? file))
            {
                var entry = archive.GetEntry(source) ?? throw new InvalidDataException("Ein eingebettetes Quellfoto fehlt.");
                Directory.CreateDirectory(cache);
                // The cache file gets a fresh GUID name. Only the extension is taken from the
                // entry, so entry names never decide where the file is written.
                file = Path.Combine(cache, Guid.NewGuid().ToString("N") + Path.GetExtension(Path.GetFileName(entry.FullName)));
                entry.ExtractToFile(file);
                sources.Add(source, file);
            }
            return file;
        }
        StoredObject RestoreOrigin(StoredObject item)
        {
            // Validate the complete object before extracting attachments.
            RestoreObject(item);
            var reference = item.Reference;
            var perspective = reference?.Perspective;
            if (perspective is not null) reference = reference with { Perspective = perspective with
            {
                OriginalPhoto = Source(perspective.OriginalPhoto)
            } };
            return item with { Source = Source(item.Source), Reference = reference };
        }
        var library = state.Library.Select(RestoreOrigin).ToList();
        var boards = state.Boards.Select(b =>
        {
            if (b.Name is null || b.Objects is null || b.Objects.Any(o => o is null || o.Object is null))
                throw new InvalidDataException("Unvollständige Boarddaten.");
            // The project-wide next sequence is checked with each board. Its upper bound is one
            // more than the largest allowed board sequence.
            int order = state.NextBoardOrderSequence;
            if (b.OrderSequence < 0 || b.OrderSequence > 1_000_000_000
                || order < 1 || order > 1_000_000_001)
                throw new InvalidDataException("Ungültige fortlaufende Auftragsnummer im Projekt.");
            var dimensions = b.Dimensions as IList<StoredBoardDimension>;
            // Each dimension must be valid on its own, and dimension Ids must be unique within the
            // board.
            if (dimensions is not null && (dimensions.Any(d => d is null || !d.IsValid)
                || dimensions.Select(d => d.Id).Distinct().Count() != dimensions.Count))
                throw new InvalidDataException("Ungültige Bemaßungen im Board.");
            // The width cap is disabled only for a full CAD transfer.
            if (!double.IsFinite(b.Length) || !double.IsFinite(b.Width)
                || b.Length < (b.AllowCadSize ? 0.1 : 50) || b.Width < (b.AllowCadSize ? 0.1 : 50)
                || (!b.AllowCadSize && (b.Length > 1000 || b.Width > 680))
                || (b.Height is not 30 and not 40 and not 50 and not 60))
                throw new InvalidDataException(
                    "Ungültige Einlagenmaße. Standardboards erlauben bis 1.000 × 680 mm; "
                    + "CAD-Einlagen dürfen für die vollständige Übernahme größer sein.");
            if (!new[] { "#2385B6", "#EBC746", "#D85248", "#4D9A65", "#929B9A", "#30363B" }.Contains(b.Color)
                || (b.IsEsd && b.Color != "#30363B"))
                throw new InvalidDataException("Ungültige Schaumstofffarbe.");
            var crossEdge = b.CrossEdge;
            if (crossEdge is not null && !crossEdge.IsValid)
                throw new InvalidDataException("Ungültiges Maß für „Kreuzungsecken“.");
            var corners = b.Corners;
            if (corners is not null && !corners.IsValid)
                throw new InvalidDataException("Ungültiges Eckenmaß des Boards.");
            var guide = b.AlignmentGuide;
            if (guide is not null && (!IsFiniteCoordinate(guide.X1, guide.Y1)
                || !IsFiniteCoordinate(guide.X2, guide.Y2)
                || new Vector(guide.X2 - guide.X1, guide.Y2 - guide.Y1).Length < .1))
                throw new InvalidDataException("Ungültige Ausrichtlinie.");
            if (b.Lines is { } lines && lines.Any(line => line is null
                || !IsFiniteCoordinate(line.X1, line.Y1) || !IsFiniteCoordinate(line.X2, line.Y2)
                || (!line.IsSpline && (line.End - line.Start).Length < .1)
                || line.SplineControls?.Any(point => point is null
                    || !IsFiniteCoordinate(point.X, point.Y)) == true))
                throw new InvalidDataException("Ungültige Zeichnungslinie.");
            if (b.Quantity < 1)
                throw new InvalidDataException("Die Boardstückzahl muss positiv sein.");
            var labels = (b.Labels ?? new()).Select(label =>
            {
                if (label is null)
                    throw new InvalidDataException("Ungültige Beschriftung.");
                // 6.5 mm is the smallest fixed large-print size; smaller heights are raised to it.
                var migrated = label.VectorPath is not null
                    || label.Height <= 0 || label.Height >= 6.5 ? label
                    : label with { Height = 6.5 };
                // The geometry is built only to validate the label. Its ArgumentException is
                // surfaced as invalid data.
                try { BoardLabelGeometry.Create(migrated); }
                catch (ArgumentException ex) { throw new InvalidDataException("Ungültige Beschriftung.", ex); }
                return migrated;
            }).ToList();
            var validatedObjects = b.Objects.Select(o =>
            {
                if (!double.IsFinite(o.X) || !double.IsFinite(o.Y)
                    || !double.IsFinite(o.Width) || !double.IsFinite(o.Height)
                    || !double.IsFinite(o.Rotation) || o.Width <= 0 || o.Height <= 0)
                {
                    throw new InvalidDataException("Ungültige Platzierung.");
                }
                return o with { Object = RestoreOrigin(o.Object) };
            }).ToList();
            if (!string.IsNullOrEmpty(b.PhotoEditPath)
                && !string.Equals(Path.GetExtension(b.PhotoEditPath), ".boarditfoto", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Ungültiger Fotobearbeitungsstand im Board.");
            var restored = b with { Objects = validatedObjects, Labels = labels, PhotoEditPath = !string.IsNullOrEmpty(b.PhotoEditPath)
                ? Source(b.PhotoEditPath) : null };
            // Extra board contours are turned back into editable through-cut objects after every
            // other check has passed.
            return RestoreEditableHoles(restored);
        }).ToList();
        // The count is capped before any entry is validated or extracted.
        if (state.PhotoObjects is { Count: > 100_000 })
            throw new InvalidDataException("Zu viele Foto-Quellstände.");
        var photoObjects = state.PhotoObjects?.Select(item =>
            item is null || item.Source is null || item.SessionId == Guid.Empty
            || item.ObjectId < 0 || !double.IsFinite(item.Rotation)
                ? throw new InvalidDataException("Ungültiger Foto-Quellstand.")
                : item with { Source = RestoreOrigin(item.Source) }).ToList();
        var storedState = state with
        {
            Library = library,
            Boards = boards,
            PhotoObjects = photoObjects
        };
        return storedState;
    }

    public static ViewModels.DetectedObjectViewModel RestoreObject(StoredObject item)
    {
        if (string.IsNullOrWhiteSpace(item.Name) || item.Source is null
            || item.Polygons is null || item.Polygons.Count == 0
            || item.Polygons.Any(p => p is null))
            throw new InvalidDataException("Ungültiges Objekt.");
        var polygons = item.Polygons.Select(p =>
        {
            if (p.DepthMm < 0 || p.Vertices is null || p.Vertices.Any(v => v is null)
                || p.IsIsland && (!p.IsInterior || p.IsThroughCut))
                throw new InvalidDataException("Ungültige Polygondaten.");
            if (!double.IsFinite(p.RecessCutRadiusMm) || p.RecessCutRadiusMm < 0)
                throw new InvalidDataException("Ungültiger Schnittradius.");
            if (!double.IsFinite(p.LabelFontSizePt) || p.LabelFontSizePt is < 1 or > 48)
                throw new InvalidDataException("Die Schriftgröße des Maßfelds muss zwischen 10 und 36 pt liegen.");
            var contour = new ClosedPolyline(p.Vertices.Select(v =>
                new ContourVertex(new Point(v.X, v.Y), v.Bulge)));
            if (!contour.Validate(out string message)) throw new InvalidDataException(message);
            // Machining lines must be straight, use finite coordinates, and be longer than 0.001
            // mm.
            if (p.MachiningLines?.Any(line => line is null || line.IsSpline
                    || new[] { line.X1, line.Y1, line.X2, line.Y2 }.Any(v => !double.IsFinite(v))
                    || (line.End - line.Start).Length <= .001) == true)
                throw new InvalidDataException("Ungültige Spanbrechlinie.");
            // Optional values that are not finite or not positive fall back to defaults rather
            // than failing the load. Any step other than 5 becomes 1, and the maximum font size is
            // clamped to 10 through 36.
            return new ObjectPolygon(contour, p.DepthMm)
            {
                MachiningLines = p.MachiningLines?.ToArray() ?? Array.Empty<StoredBoardLine>(),
                ContourAllowanceMm = double.IsFinite(p.ContourAllowanceMm) ? p.ContourAllowanceMm : 0,
                IsCutDepthReference = p.IsCutDepthReference,
                DxfLayer = p.DxfLayer,
                IsInterior = p.IsInterior, DepthStepMm = p.DepthStepMm == 5 ? 5 : 1, IsCutPart = p.IsCutPart,
                CutGroupId = p.CutGroupId, RecessCutRadiusMm = p.RecessCutRadiusMm,
                HasRecessContourCut = p.HasRecessContourCut,
                IsThroughCut = p.IsThroughCut, IsIsland = p.IsIsland, IsMergedEdgeRecess = p.IsMergedEdgeRecess,
                IsStepImport = p.IsStepImport, IsImportedContour = p.IsImportedContour,
                IgnoreObjectConflicts = p.IgnoreObjectConflicts,
                LabelFontSizePt = p.LabelFontSizePt,
                LabelFontMaximumPt = double.IsFinite(p.LabelFontMaximumPt) ? Math.Clamp(p.LabelFontMaximumPt, 10, 36) : 36,
                LabelFontIsFixed = p.LabelFontIsFixed,
                LabelAnchor = ManualLabelPlacement.IsValid(p.LabelAnchor) ? p.LabelAnchor : null,
                DetectedDiameterMm = p.DetectedDiameterMm is > 0 and < double.PositiveInfinity
                    ? p.DetectedDiameterMm : null,
                CutDepthOffsetMm = p.CutDepthOffsetMm is { } offset && double.IsFinite(offset) ? offset : null,
                MeasuredCutWidthMm = p.MeasuredCutWidthMm is > 0 and < double.PositiveInfinity
                    ? p.MeasuredCutWidthMm : null
            };
        }).ToArray();
        // Calibration is optional, but when it is present it must be finite and positive.
        if (item.MmPerPixel is double scale && (!double.IsFinite(scale) || scale <= 0))
            throw new InvalidDataException("Ungültige Kalibrierung.");
        var perspective = item.Reference?.Perspective;
        if (perspective is not null && (string.IsNullOrWhiteSpace(perspective.OriginalPhoto)
            || perspective.Corners is not { Count: 4 } || perspective.Corners.Any(p => p is null
                || !double.IsFinite(p.X) || !double.IsFinite(p.Y))
            || !double.IsFinite(perspective.WidthMm) || !double.IsFinite(perspective.HeightMm)
            || perspective.WidthMm <= 0 || perspective.HeightMm <= 0
            || !double.IsFinite(perspective.PixelsPerMm) || perspective.PixelsPerMm <= 0))
            throw new InvalidDataException("Ungültige Perspektivkalibrierung.");
        // The figure is created only to throw on an invalid definition. The result is discarded.
        if (item.Figure is not null) ParametricFigureService.Create(item.Figure);
        return new(item.Name, polygons, item.Source, item.Reference, item.MmPerPixel, item.Figure);
    }

    /// <summary>
    /// Coordinates must be finite and no more than 10,000 from zero on each axis.
    /// </summary>
    internal static bool IsFiniteCoordinate(double x, double y) =>
        double.IsFinite(x) && double.IsFinite(y) && Math.Abs(x) <= 10_000
        && Math.Abs(y) <= 10_000;
}
