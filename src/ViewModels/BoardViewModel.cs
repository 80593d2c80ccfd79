using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner.ViewModels;

public sealed class BoardViewModel : ObservableObject
{
    internal const int MinimumSizeMm = 100;
    internal const int MaximumLengthMm = 1000;
    internal const int MaximumWidthMm = 680;
    private string _name;
    private int _orderSequence;
    public IReadOnlyList<Geometry> ExportConflictLocations => _exportConflictLocations;

    public bool ExportConflictsAccepted
    {
        get => _exportConflictsAccepted;
        internal set => Set(ref _exportConflictsAccepted, value);
    }

    private bool _exportConflictsAccepted;
    private Geometry[] _exportConflictLocations = [];
    private string _lastImageDirectory;

    internal const int DefaultMattenHoehe = 30;
    public const string SchwarzEsd = "Schwarz-ESD";
    internal const string Schwarz = "#30363B";

    private (string Color, Brush Brush)? _boardBrushCache;
    private (string Color, Brush Brush)? _recessBrushCache;
    private StoredBoardGuide _alignmentGuide;
    private StoredBoardLine _selectedDrawingLine;
    private (double Length, double Width, double Scale, IReadOnlyList<ClosedPolyline> Contours,
        BoardCornerSettings Corners)? _previewClipKey;
    private Geometry _previewClip;
    private bool _measureBadgesGenerated;
    private (BoardDepthLabel Item, Point Center)[] _depthLabelsDuringDrag;

    internal void SetExportConflictLocations(Geometry[] locations)
    {
        ExportConflictsAccepted = false;
        Set(ref _exportConflictLocations, locations, nameof(ExportConflictLocations));
    }

    internal bool DesktopFolderReady { get; set; }
    internal string PhotoEditPath { get; set; }
    internal long CreationTimeMilliseconds { get; set; }
    internal bool CreationTimeCompleted { get; set; }

    internal string LastImageDirectory
    {
        get => _lastImageDirectory;
        set => Set(ref _lastImageDirectory, value);
    }

    internal bool AllowCadSize { get; set; }

    internal Guid WorkspaceId { get; set; } = Guid.NewGuid();
    internal int OrderSequence
    {
        get => _orderSequence;
        set
        {
            if (Set(ref _orderSequence, value)) OnPropertyChanged(nameof(OrderNumber));
        }
    }

    internal string OrderStem
    {
        get => _orderStem;
        set
        {
            if (Set(ref _orderStem, value)) OnPropertyChanged(nameof(OrderNumber));
        }
    }

    public string OrderNumber => BoardOrderNumber.Format(OrderStem, OrderSequence);

    private string _orderStem = "";
    private double _laenge = 500;
    private double _breite = 500;
    internal bool HasStoredCornerChoice { get; private set; }

    internal BoardCornerSettings Corners
    {
        get => _corners;
        set
        {
            if (!value.IsValid) throw new ArgumentException("Eckenmaß zwischen 0 und 1000 mm eingeben.");
            HasStoredCornerChoice = true;
            if (!Set(ref _corners, value)) return;
            OnPropertyChanged(nameof(BoardCornerChamfer));
            OnPropertyChanged(nameof(BoardCornerSizeMm));
            OnPropertyChanged(nameof(BoardPreviewClip));
            OnPropertyChanged(nameof(BoardContours));
        }
    }

    public bool BoardCornerChamfer
    {
        get => Corners.Chamfer;
        set => Corners = Corners with { Chamfer = value };
    }

    public double BoardCornerSizeMm
    {
        get => Corners.SizeMm;
        set => Corners = Corners with { SizeMm = value };
    }

    private BoardCornerSettings _corners = new(false, 4);
    private int _mattenHoehe = DefaultMattenHoehe;
    private int _quantity = 1;
    private string _farbe = "#2385B6";
    private BoardCrossEdge _crossEdge = BoardCrossEdge.Default;
    private IReadOnlyList<StoredBoardDimension> _dimensions = [];
    private IReadOnlyList<StoredBoardLine> _drawingLines = [];
    private IReadOnlyList<ClosedPolyline> _boardContours = [];

    public ObservableCollection<ObjectViewModel> Objekte { get; } = new BulkObservableCollection<ObjectViewModel>();
    private IReadOnlyList<BoardDepthLabel> _depthLabels = [];
    private bool _depthLabelUpdatesEnabled = true;

    public ObservableCollection<BoardLabelViewModel> Labels { get; } = [];

    public BoardViewModel(string name)
    {
        _name = name;
        Labels.CollectionChanged += (_, args) =>
        {
            if (args.NewItems is not null)
                foreach (BoardLabelViewModel label in args.NewItems) label.UpdateBoardColor(Farbbuerste);
        };
    }

    public string Name
    {
        get => _name;
        set
        {
            if (Set(ref _name, value)) OnPropertyChanged(nameof(Beschreibung));
        }
    }

    public int Quantity
    {
        get => _quantity;
        set
        {
            if (value < 1) throw new ArgumentOutOfRangeException(nameof(value), "Gib eine positive ganze Stückzahl ein.");
            Set(ref _quantity, value);
        }
    }

    public double Laenge { get => _laenge; set => ResizeTemplate(value, _breite); }
    public double Breite { get => _breite; set => ResizeTemplate(_laenge, value); }

    /// <summary>
    /// A template resize lets objects overhang, scales only the outer contour, keeps contents
    /// centred and, by default, moves objects to keep their margin.
    /// </summary>
    internal void ResizeTemplate(double length, double width, bool fitObjects = true) =>
        ResizeBoard(length, width, false, true, true, true, fitObjects);

    /// <summary>
    /// Same as a template resize but without centring or object fitting. Objects keep their
    /// positions and may overhang.
    /// </summary>
    internal void ResizeForPhotoAddition(double length, double width) =>
        ResizeBoard(length, width, false, true, true, false, false);

    internal void ResizeForCad(
        double length, double width, IReadOnlyList<ClosedPolyline> replacementContours = null)
    {
        // If ResizeBoard or the contour assignment throws, the CAD flag and the previous contours
        // are restored. The exception still propagates.
        bool wasAllowed = AllowCadSize;
        IReadOnlyList<ClosedPolyline> previousContours = BoardContours;
        // Replacement contours are cleared first so the old outlines are not scaled and validated
        // against the new CAD size.
        if (replacementContours is not null) BoardContours = [];
        AllowCadSize = true;
        try
        {
            ResizeBoard(length, width, forCad: true);
            if (replacementContours is not null) BoardContours = replacementContours;
        }
        catch
        {
            AllowCadSize = wasAllowed;
            BoardContours = previousContours;
            throw;
        }
    }

    private void ResizeBoard(
        double length, double width, bool forCad = false, bool allowObjectOverhang = false,
        bool exteriorOnly = false, bool centered = false, bool fitObjects = false)
    {
        if (!double.IsFinite(length) || !double.IsFinite(width)) throw new ArgumentException("Gib gültige Einlagenmaße ein.");
        // Outside CAD sizing, each side is clamped to 100..1000 mm for length and 100..680 mm for
        // width. CAD sizing keeps only the 100 mm floor. A request outside the range is clamped
        // rather than rejected, so setting Laenge to 1200 stores 1000.
        length = AllowCadSize ? Math.Max(length, MinimumSizeMm) : Math.Clamp(length, MinimumSizeMm, MaximumLengthMm);
        width = AllowCadSize ? Math.Max(width, MinimumSizeMm) : Math.Clamp(width, MinimumSizeMm, MaximumWidthMm);
        // This early return runs after clamping. A request that clamps back to the current size
        // makes no change and raises no notifications.
        if (length == _laenge && width == _breite) return;
        var boardBounds = new Rect(0, 0, length, width);
        double scale = VorschauSkalierung;
        // A centred resize moves the old origin by half the growth on each side. Growing 500 × 500
        // to 600 × 540 gives a shift of (50, 20). Shrinking gives negative shifts.
        Vector originShift = centered
            ? new Vector((length - _laenge) / 2, (width - _breite) / 2)
            : default;
        IReadOnlyList<ClosedPolyline> contours = BoardContours;
        if (contours.Count > 0)
        {
            // The outer contour is scaled independently per axis by the size ratio. 500 → 600 in
            // length gives an X factor of 1.2. The current _laenge and _breite must still hold the
            // old size here, which is why they are assigned only after validation.
            var resize = new Matrix(length / _laenge, 0, 0, width / _breite, 0, 0);
            contours = BoardGeometryEdit.ValidateBoardContours(
                boardBounds,
                [.. contours.Select((contour, index) =>
                {
                    // Inner contours keep their size and only follow a centred origin.
                    if (exteriorOnly && index > 0)
                    {
                        if (!centered) return contour;
                        return new ClosedPolyline(contour.Vertices.Select(
                            vertex => vertex with { Position = vertex.Position + originShift }));
                    }
                    PathGeometry path = contour.Geometry();
                    // A line-and-arc outline is rebuilt exactly when possible. Otherwise the
                    // transformed path is re-flattened with a 0.025 tolerance, and an outline that
                    // yields no polyline aborts the whole resize.
                    ClosedPolyline lineArc = PhotoLayoutContours.ReadLineArc(path, resize);
                    if (lineArc is not null) return lineArc;
                    path.Transform = new MatrixTransform(resize);
                    return PhotoLayoutContours.Read(path, 0.025, false).FirstOrDefault()
                        ?? throw new ArgumentException("Der Einlagenumriss lässt sich nicht auf die neuen Maße bringen.");
                })]);
        }

        var offsets = new Dictionary<ObjectViewModel, Vector>();
        // Fitting runs only when at least one side shrinks. Only objects that need a margin and
        // still overlap the old board are planned. Offsets come back in millimetres.
        if (fitObjects && (length < _laenge || width < _breite))
        {
            var oldBounds = new Rect(0, 0, _laenge, _breite);
            HashSet<ObjectViewModel> insetObjects = Objekte
                .Where(BoardInsetPlacement.NeedsMargin)
                .Where(item => oldBounds.IntersectsWith(BoardRecessProfile.InBoardMm(item, scale, false).Bounds))
                .ToHashSet();
            if (!BoardInsetPlacement.TryPlan(this, Objekte.ToArray(), insetObjects, length, width,
                    contours, originShift, out offsets))
                throw new ArgumentException("Die Objekte passen mit 10 mm Sicherheitsabstand nicht auf die kleinere Boardfläche. Bitte weniger stark verkleinern oder die Anordnung vorher ändern. Objektmaße bleiben unverändert.");
        }

        Rect allowedBounds = boardBounds;
        // The 0.001 mm inflation keeps objects lying exactly on the new edge from failing the
        // containment test through rounding.
        allowedBounds.Inflate(0.001, 0.001);
        // All checks run before any field is written. A thrown ArgumentException therefore leaves
        // size, contours and objects unchanged.
        if (!forCad && !allowObjectOverhang && (Objekte.Any(item => !allowedBounds.Contains(
                BoardRecessProfile.InBoardMm(item, scale, false).Bounds))
            || Labels.Any(label => !BoardLabelGeometry.Fits(
                label.Label, label.Outline, length, width))))
            throw new ArgumentException("Objekte oder Beschriftungen würden über die neuen Einlagenmaße hinausragen.");
        // With edge outlines, objects and labels must also lie in board material, not merely
        // inside the rectangle. Corners are passed as null here, so rounded or chamfered corners
        // are not part of this test.
        if (contours.Count > 0 && !forCad && !allowObjectOverhang)
        {
            var allowedMaterial = BoardGeometryEdit.Material(boardBounds, contours, null);
            if (Objekte.Any(item => !allowedMaterial.FillContains(
                    BoardRecessProfile.InBoardMm(item, scale, false), 0.001, ToleranceType.Absolute))
                || Labels.Any(label => !allowedMaterial.FillContains(
                    BoardRecessProfile.Transform(label.Outline, new Matrix(1, 0, 0, 1, label.Label.X, label.Label.Y)),
                    0.001, ToleranceType.Absolute)))
                throw new ArgumentException("Ein Objekt oder eine Beschriftung würde in einer Randaussparung liegen.");
        }

        bool lengthChanged = _laenge != length, widthChanged = _breite != width;
        _laenge = length;
        _breite = width;
        // Contents are rebased only after the new size is stored, and before the planned offsets
        // are applied.
        if (centered) CenteredBoardResize.RebaseContents(this, originShift, scale);
        foreach ((ObjectViewModel item, Vector offset) in offsets)
        {
            // Offsets are in millimetres, while object positions are in preview units. They are
            // multiplied by the preview scale taken before the resize.
            item.X += offset.X * scale;
            item.Y += offset.Y * scale;
        }
        BoardContours = contours;
        if (lengthChanged) OnPropertyChanged(nameof(Laenge));
        if (widthChanged) OnPropertyChanged(nameof(Breite));
        OnPropertyChanged(nameof(Beschreibung)); OnPropertyChanged(nameof(VorschauSkalierung));
        OnPropertyChanged(nameof(VorschauBreite)); OnPropertyChanged(nameof(VorschauHoehe));
        OnPropertyChanged(nameof(BoardPreviewClip));
        OnPropertyChanged(nameof(AlignmentGuidePreview));
        OnPropertyChanged(nameof(DrawingLinePreview));
        OnPropertyChanged(nameof(SelectedDrawingLinePreview));
        OnPropertyChanged(nameof(DrawingLineStrokeThickness));
    }

    public int MattenHoehe
    {
        get => _mattenHoehe;
        set
        {
            if (value == _mattenHoehe) return;
            // A residual floor cannot cross the nominal stock limit, including after the board becomes shallower.
            if (Objekte.Any(item =>
                item.Polygone.Any(polygon => !polygon.IsThroughCut &&
                    polygon.DepthMm > ObjectPolygon.MaximumDepth(value))))
            {
                MattenHoeheAbgewiesen?.Invoke(value);
                return;
            }
            if (Set(ref _mattenHoehe, value))
            {
                // Through-cut objects follow the new thickness only after the value is stored.
                foreach (ObjectViewModel item in Objekte.Where(item => item.IsThroughCut))
                    item.UpdateThroughCutDepth(value);
                OnPropertyChanged(nameof(Beschreibung));
                OnPropertyChanged(nameof(MaximumDepth));
                OnPropertyChanged(nameof(Hoehe30));
                OnPropertyChanged(nameof(Hoehe40));
                OnPropertyChanged(nameof(Hoehe50));
                OnPropertyChanged(nameof(Hoehe60));
            }
        }
    }
    public int MaximumDepth => ObjectPolygon.MaximumDepth(MattenHoehe);
    internal event Action<int> MattenHoeheAbgewiesen;

    public string Materialauswahl
    {
        get => _farbe;
        set
        {
            // Null or empty input is ignored, so the material always keeps a value.
            if (!string.IsNullOrEmpty(value) && Set(ref _farbe, value))
            {
                OnPropertyChanged(nameof(Farbe));
                OnPropertyChanged(nameof(Farbbuerste));
                OnPropertyChanged(nameof(ObjektFarbbuerste));
                OnPropertyChanged(nameof(EinheitlicheObjektfarbe));
                OnPropertyChanged(nameof(GriffmuldenFarbbuerste));
                foreach (BoardLabelViewModel label in Labels) label.UpdateBoardColor(Farbbuerste);
                OnPropertyChanged(nameof(IstBlau));
                OnPropertyChanged(nameof(IstGelb));
                OnPropertyChanged(nameof(IstRot));
                OnPropertyChanged(nameof(IstGruen));
                OnPropertyChanged(nameof(IstGrau));
                OnPropertyChanged(nameof(IstSchwarz));
            }
        }
    }

    // ESD is a black material variant, not a separate board colour.
    public string Farbe { get => IstEsd ? Schwarz : Materialauswahl; set => Materialauswahl = value; }
    internal bool IstEsd => Materialauswahl == SchwarzEsd;
    public Brush Farbbuerste
    {
        get
        {
            // Each brush is cached per effective colour, and the cache is rebuilt only when Farbe
            // changes. Frozen brushes can be shared across the UI.
            if (_boardBrushCache is { } cached && cached.Color == Farbe) return cached.Brush;
            // This throws if Farbe is not a colour string WPF can parse. Materialauswahl does not
            // validate its value.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Farbe));
            brush.Freeze();
            _boardBrushCache = (Farbe, brush);
            return brush;
        }
    }

    public Brush ObjektFarbbuerste => ObjectDisplayColor.ForBoard(Farbbuerste);
    public bool EinheitlicheObjektfarbe => IstSchwarz;

    // Board colour blended with 18% of the violet accent, then darkened to 75%.
    public Brush GriffmuldenFarbbuerste
    {
        get
        {
            if (_recessBrushCache is { } cached && cached.Color == Farbe) return cached.Brush;
            var baseColour = (Color)ColorConverter.ConvertFromString(Farbe);
            var accent = Color.FromRgb(124, 58, 237);
            // White 255 with accent 124 gives 0.75 × (209.1 + 22.32) ≈ 174.
            byte Mix(byte board, byte purple) => (byte)Math.Round(0.75 * (0.82 * board + 0.18 * purple));
            var brush = new SolidColorBrush(Color.FromRgb(
                Mix(baseColour.R, accent.R), Mix(baseColour.G, accent.G), Mix(baseColour.B, accent.B)));
            brush.Freeze();
            _recessBrushCache = (Farbe, brush);
            return brush;
        }
    }
    public string Beschreibung => $"{Laenge:0} × {Breite:0} mm   ·   {MattenHoehe} mm stark";
    /// <summary>
    /// The preview fits in 900 × 500 units. A 1000 × 680 board gives min(0.9, 0.735) ≈ 0.735, so
    /// the width limits the scale.
    /// </summary>
    public double VorschauSkalierung => Math.Min(900.0 / Laenge, 500.0 / Breite);
    /// <summary>
    /// Content copied onto this board keeps its source file and is sized at this board's preview
    /// scale, which may differ from the scale of the board it was copied from.
    /// </summary>
    internal (string Quelldatei, double Scale) CopyContentToFurtherBoard(string quelldatei) =>
        (quelldatei, VorschauSkalierung);
    public double VorschauBreite => Laenge * VorschauSkalierung;
    public double VorschauHoehe => Breite * VorschauSkalierung;
    internal IReadOnlyList<StoredBoardDimension> Dimensions { get => _dimensions; set => Set(ref _dimensions, value); }
    internal BoardCrossEdge CrossEdge { get => _crossEdge; set => Set(ref _crossEdge, value); }

    internal StoredBoardGuide AlignmentGuide
    {
        get => _alignmentGuide;
        set
        {
            if (!Set(ref _alignmentGuide, value)) return;
            OnPropertyChanged(nameof(HasAlignmentGuide));
            OnPropertyChanged(nameof(AlignmentGuidePreview));
        }
    }

    public bool HasAlignmentGuide => AlignmentGuide is not null;

    public Geometry AlignmentGuidePreview => AlignmentGuide is { } guide
        ? GuidePreview(new Point(guide.X1, guide.Y1), new Point(guide.X2, guide.Y2)) : null;

    internal Geometry GuidePreview(Point first, Point second)
    {
        Vector direction = second - first;
        // Guides shorter than 0.1 mm have no usable direction and produce no preview.
        if (direction.Length < 0.1) return null;
        double scale = VorschauSkalierung;
        // The line extends far past both board sides in each direction, so it crosses the whole
        // preview wherever the first point lies.
        double extent = Math.Max(Laenge, Breite) * 2 + ((Vector)first).Length;
        Vector unit = direction * (extent / direction.Length);
        return new LineGeometry(
            (Point)((Vector)(first - unit) * scale),
            (Point)((Vector)(first + unit) * scale));
    }

    internal IReadOnlyList<StoredBoardLine> DrawingLines
    {
        get => _drawingLines;
        set
        {
            if (!Set(ref _drawingLines, value)) return;
            // A new line list drops the selection, because the old selected line may no longer be
            // in it.
            SelectedDrawingLine = null;
            OnPropertyChanged(nameof(DrawingLinePreview));
        }
    }

    internal StoredBoardLine SelectedDrawingLine
    {
        get => _selectedDrawingLine;
        set
        {
            if (Set(ref _selectedDrawingLine, value)) OnPropertyChanged(nameof(SelectedDrawingLinePreview));
        }
    }

    public Geometry DrawingLinePreview
    {
        get
        {
            var group = new GeometryGroup();
            foreach (StoredBoardLine line in DrawingLines) group.Children.Add(DrawingPath(line));
            return group;
        }
    }

    public double DrawingLineStrokeThickness => 0.3 * VorschauSkalierung;

    public Geometry SelectedDrawingLinePreview => SelectedDrawingLine is { } line ? DrawingPath(line) : null;

    internal Geometry DrawingPath(StoredBoardLine line) => line.IsSpline
        ? DrawingSpline([line.Start, .. line.SplineControls.Select(control => control.Position), line.End])
        : DrawingSegment(line.Start, line.End);

    internal Geometry DrawingSpline(IEnumerable<Point> controls) => BoardDrawingSpline.Create(
        [.. controls.Select(point => (Point)((Vector)point * VorschauSkalierung))]);

    internal LineGeometry DrawingSegment(Point first, Point second) => new(
        (Point)((Vector)first * VorschauSkalierung),
        (Point)((Vector)second * VorschauSkalierung));

    internal IReadOnlyList<ClosedPolyline> BoardContours
    {
        get => _boardContours;
        set
        {
            if (!Set(ref _boardContours, value)) return;
            OnPropertyChanged(nameof(BoardPreviewClip));
            OnPropertyChanged(nameof(CanSetBoardCorners));
        }
    }
    public bool CanSetBoardCorners => BoardContours.Count == 0;

    public Geometry BoardPreviewClip
    {
        get
        {
            var key = (Laenge, Breite, VorschauSkalierung, BoardContours, Corners);
            // The key compares contour lists by reference. Edited outlines must be assigned as a
            // new list to refresh the clip.
            if (_previewClipKey == key && _previewClip is not null) return _previewClip;
            var clip = BoardRecessProfile.Transform(
                BoardGeometryEdit.Material(new Rect(0, 0, Laenge, Breite), BoardContours, Corners),
                new Matrix(VorschauSkalierung, 0, 0, VorschauSkalierung, 0, 0));
            clip.Freeze();
            _previewClipKey = key;
            return _previewClip = clip;
        }
    }
    /// <summary>
    /// This cast relies on Objekte being created as a BulkObservableCollection in its initializer.
    /// </summary>
    internal void AddObjects(IEnumerable<ObjectViewModel> items) =>
        ((BulkObservableCollection<ObjectViewModel>)Objekte).AddRange(items);

    public bool MeasureBadgesGenerated => _measureBadgesGenerated;

    internal void ResetGeneratedMeasureBadges()
    {
        if (!_measureBadgesGenerated) return;
        _measureBadgesGenerated = false;
        OnPropertyChanged(nameof(MeasureBadgesGenerated));
    }

    internal void GenerateMeasureBadges()
    {
        _measureBadgesGenerated = true;
        OnPropertyChanged(nameof(MeasureBadgesGenerated));
        UpdateDepthLabels();
    }

    /// <summary>
    /// Disposing restores the enabled state captured at creation, so nested pauses unwind
    /// correctly. A second Dispose does nothing.
    /// </summary>
    internal IDisposable PauseDepthLabelUpdates() => new DepthLabelPause(this);

    internal void SetDepthLabelUpdatesEnabled(bool enabled)
    {
        if (_depthLabelUpdatesEnabled == enabled) return;
        _depthLabelUpdatesEnabled = enabled;
        // Re-enabling recomputes labels once to catch up on changes made while paused.
        if (enabled) UpdateDepthLabels();
    }

    internal bool IsObjectDragActive => _depthLabelsDuringDrag is not null;

    private sealed class DepthLabelPause : IDisposable
    {
        private BoardViewModel _board;
        private readonly bool _enabled;

        internal DepthLabelPause(BoardViewModel board)
        {
            _board = board;
            _enabled = board._depthLabelUpdatesEnabled;
            board.SetDepthLabelUpdatesEnabled(false);
        }

        public void Dispose()
        {
            BoardViewModel board = _board;
            _board = null;
            if (board is not null) board.SetDepthLabelUpdatesEnabled(_enabled);
        }
    }
    public IReadOnlyList<BoardDepthLabel> DepthLabels => _depthLabels;

    /// <summary>
    /// Generated badges are cleared and recomputed before the grab, so the snapshot holds ordinary
    /// labels.
    /// </summary>
    internal void BeginDepthLabelDrag()
    {
        if (MeasureBadgesGenerated)
        {
            ResetGeneratedMeasureBadges();
            UpdateDepthLabels();
        }
        // Labels without an object are not tracked during the drag.
        _depthLabelsDuringDrag = [.. _depthLabels
            .Where(label => label.Item is not null)
            .Select(label => (label, new Point(label.Item.X, label.Item.Y)))];
    }

    internal void EndDepthLabelDrag()
    {
        if (_depthLabelsDuringDrag is not null)
            foreach ((BoardDepthLabel label, _) in _depthLabelsDuringDrag)
            {
                // Drag offsets are zeroed before the recompute so the new labels do not start
                // displaced.
                label.DragTranslation.X = 0;
                label.DragTranslation.Y = 0;
            }
        _depthLabelsDuringDrag = null;
        UpdateDepthLabels();
    }

    // Only notify when the labels changed. During a drag, labels follow their objects relative
    // to the positions recorded at grab time.
    internal void UpdateDepthLabels()
    {
        if (!_depthLabelUpdatesEnabled) return;
        if (_depthLabelsDuringDrag is not null)
        {
            foreach ((BoardDepthLabel label, Point center) in _depthLabelsDuringDrag)
            {
                label.DragTranslation.X = label.Item.X - center.X;
                label.DragTranslation.Y = label.Item.Y - center.Y;
            }
            return;
        }
        IReadOnlyList<BoardDepthLabel> labels = BoardDepthLabelPlacement.Create(this, false);
        // Notification is skipped when the new label sequence equals the current one.
        if (_depthLabels.SequenceEqual(labels)) return;
        _depthLabels = labels;
        OnPropertyChanged(nameof(DepthLabels));
    }

    public bool Hoehe30
    {
        get => MattenHoehe == DefaultMattenHoehe;
        set
        {
            if (value) MattenHoehe = DefaultMattenHoehe;
        }
    }

    public bool Hoehe40
    {
        get => MattenHoehe == 40;
        set
        {
            if (value) MattenHoehe = 40;
        }
    }

    public bool Hoehe50
    {
        get => MattenHoehe == 50;
        set
        {
            if (value) MattenHoehe = 50;
        }
    }

    public bool Hoehe60
    {
        get => MattenHoehe == 60;
        set
        {
            if (value) MattenHoehe = 60;
        }
    }

    public bool IstBlau
    {
        get => Farbe == "#2385B6";
        set
        {
            if (value) Farbe = "#2385B6";
        }
    }

    public bool IstGelb
    {
        get => Farbe == "#EBC746";
        set
        {
            if (value) Farbe = "#EBC746";
        }
    }

    public bool IstRot
    {
        get => Farbe == "#D85248";
        set
        {
            if (value) Farbe = "#D85248";
        }
    }

    public bool IstGruen
    {
        get => Farbe == "#4D9A65";
        set
        {
            if (value) Farbe = "#4D9A65";
        }
    }

    public bool IstGrau
    {
        get => Farbe == "#929B9A";
        set
        {
            if (value) Farbe = "#929B9A";
        }
    }

    public bool IstSchwarz
    {
        get => Farbe == Schwarz;
        set
        {
            // Setting black again is skipped while already black. Writing Schwarz while ESD is
            // selected would replace the ESD material with plain black, since ESD also shows as
            // Schwarz.
            if (value && !IstSchwarz) Farbe = Schwarz;
        }
    }
}
