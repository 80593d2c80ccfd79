using ShadowBoardDesigner.Services;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.ViewModels;

public sealed class ObjectViewModel : ObservableObject
{
    /// <summary>
    /// A tolerance of 0.0005 mm treats tiny floating-point allowances as zero; only outer contours
    /// are counted.
    /// </summary>
    public bool IsContourReduced =>
        Polygone.Any(polygon =>
            !polygon.IsInterior &&
            polygon.ContourAllowanceMm < -0.0005);
    public bool HasContourAllowance =>
        Polygone.Any(polygon =>
            !polygon.IsInterior &&
            Math.Abs(polygon.ContourAllowanceMm) >= 0.0005);
    public double ContourAllowanceStrokeWidth =>
        0.35 * VorschauBreite / BreiteMm;
    internal (Guid SessionId, int ObjectId)? PhotoOrigin { get; init; }
    internal bool IsPhotoImported =>
        PhotoOrigin.HasValue ||
        Referenz is not null && !string.IsNullOrWhiteSpace(Quelldatei);
    /// <summary>
    /// With an automatic recess depth set, it overrides the outer depths; otherwise the deepest
    /// outer contour counts, or 0 when none exists. Depths strictly between 0 and 5 mm are flagged.
    /// </summary>
    public bool HasShallowPhotoDepth => IsPhotoImported &&
        (AutomaticRecessDepth ??
            Polygone.Where(polygon => !polygon.IsInterior).Select(polygon => polygon.DepthMm).DefaultIfEmpty(0).Max()) is > 0 and < 5;
    public bool HasZeroOuterDepth =>
        !IsFingerRecess &&
        Polygone.Any(polygon => !polygon.IsInterior) &&
        Polygone.Where(polygon => !polygon.IsInterior).All(polygon => WithEffectiveDepth(polygon).DepthMm == 0);
    public Brush OriginalRecognitionFill =>
        Figure is null && CircleDiameterMm() <= 0 ? Brushes.Red : Brushes.Yellow;
    internal Guid? TouchGroup { get; set; }
    private Guid? _arrangementGroup;
    internal Guid? ArrangementGroup
    {
        // Finger recesses never belong to an arrangement group, both on read and on write, so a
        // value set before the object became a recess is hidden.
        get => IsFingerRecess ? null : _arrangementGroup;
        set => _arrangementGroup = IsFingerRecess ? null : value;
    }
    internal Guid? CutGroup =>
        Polygone.FirstOrDefault(polygon => polygon.CutGroupId.HasValue)?.CutGroupId;
    internal bool IsDetachedCutPart =>
        CutGroup is null && Polygone.Any(polygon => polygon.IsCutPart);
    internal bool CanDetachCutPart => CutGroup.HasValue ||
        (TouchGroup.HasValue && IsDetachedCutPart);
    private bool _idealFrameVisible = true;
    private Point[] _recessSpineDisplay = [];
    private IReadOnlyList<BoardPolygonViewModel> _polygonOutlines = [];

    public ObjectViewModel(
        string name,
        Geometry kontur,
        double x,
        double y,
        double vorschauBreite,
        double vorschauHoehe,
        double breiteMm,
        double hoeheMm,
        IReadOnlyList<ObjectPolygon> polygone,
        string quelldatei,
        PhotoReferenceOptions? referenz,
        double? mmPerPixel = null,
        ParametricFigureDefinition? figure = null)
    {
        Name = name;
        Kontur = kontur;
        X = x;
        Y = y;
        VorschauBreite = vorschauBreite;
        VorschauHoehe = vorschauHoehe;
        BreiteMm = breiteMm;
        HoeheMm = hoeheMm;
        // Polygons are copied so that depth and font edits below never change the caller's list.
        _polygone = polygone.Select(p => p.Copy()).ToArray();
        Quelldatei = quelldatei;
        Referenz = referenz;
        MmPerPixel = mmPerPixel;
        Figure = figure;
    }

    public string Name { get; }
    public ParametricFigureDefinition? Figure { get; }
    public Geometry Kontur { get; }
    private readonly ObjectPolygon[] _polygone;
    public IReadOnlyList<ObjectPolygon> Polygone => _polygone;
    internal int? AutomaticRecessDepth { get; private set; }

    /// <summary>
    /// The automatic recess depth replaces the depth of outer polygons only; interior polygons keep
    /// their own depth.
    /// </summary>
    internal ObjectPolygon WithEffectiveDepth(ObjectPolygon polygon) =>
        AutomaticRecessDepth is { } depth && !polygon.IsInterior
            ? polygon with { DepthMm = depth }
            : polygon;

    internal void SetAutomaticRecessDepth(int? depth)
    {
        if (AutomaticRecessDepth == depth)
            return;
        AutomaticRecessDepth = depth;
        InvalidateLayout();
        OnPropertyChanged(nameof(AutomaticRecessDepth));
        OnPropertyChanged(nameof(HasZeroOuterDepth));
        OnPropertyChanged(nameof(HasShallowPhotoDepth));
    }

    /// <summary>
    /// A copy at a preview position of the target board, with the given name, polygons, rotation
    /// and groups; its preview size follows that board's scale, and the automatic recess depth is
    /// carried over.
    /// </summary>
    internal ObjectViewModel Clone((string Quelldatei, double Scale) content, double x, double y,
        string name, IReadOnlyList<ObjectPolygon> polygons, double rotation, Guid? touchGroup,
        Guid? arrangementGroup)
    {
        var clone = new ObjectViewModel(name, Kontur, x, y, BreiteMm * content.Scale,
            HoeheMm * content.Scale, BreiteMm, HoeheMm, polygons, content.Quelldatei, Referenz,
            MmPerPixel, Figure)
        {
            Rotation = rotation,
            TouchGroup = touchGroup,
            ArrangementGroup = arrangementGroup
        };
        clone.SetAutomaticRecessDepth(AutomaticRecessDepth);
        return clone;
    }

    internal void SetPolygonDepth(int index, int depth)
    {
        if (_polygone[index].DepthMm == depth)
            return;
        _polygone[index] = _polygone[index] with { DepthMm = depth };
        InvalidateLayout();
        OnPropertyChanged(nameof(Polygone));
        OnPropertyChanged(nameof(HasZeroOuterDepth));
        OnPropertyChanged(nameof(HasShallowPhotoDepth));
    }

    internal void UpdateThroughCutDepth(int depth)
    {
        for (int index = 0; index < Polygone.Count; index++)
        {
            if (Polygone[index].IsThroughCut)
                SetPolygonDepth(index, depth);
        }
    }

    public string Quelldatei { get; }
    public PhotoReferenceOptions? Referenz { get; }

    public double X
    {
        get => _x;
        set { if (Set(ref _x, value, nameof(X))) OnPropertyChanged(nameof(DisplayX)); }
    }

    public double Y
    {
        get => _y;
        set { if (Set(ref _y, value, nameof(Y))) OnPropertyChanged(nameof(DisplayY)); }
    }

    public double Rotation
    {
        get => _rotation;
        // Rotation is normalised to [0, 360); for example -90 becomes 270 and 450 becomes 90, so
        // equal angles compare equal and do not rebuild the layout.
        set { if (Set(ref _rotation, ((value % 360) + 360) % 360, nameof(Rotation))) InvalidateLayout(); }
    }

    public bool IdealFrameVisible => _idealFrameVisible;

    internal void HideIdealFrame() =>
        Set(ref _idealFrameVisible, false, nameof(IdealFrameVisible));

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!Set(ref _isSelected, value, nameof(IsSelected)))
                return;
            OnPropertyChanged(nameof(RecessCurveEditable));
            if (!value)
                Set(ref _rotationGripVisible, false, nameof(RotationGripVisible));
        }
    }
    private bool _isSelected;

    public bool RotationGripVisible =>
        _rotationGripVisible && !IsRotationInvariantCircle;
    public Point RotationGripPosition
    {
        get
        {
            if (!RotationGripVisible)
                return default;

            Geometry outline = EffectiveDisplayGeometry;
            // The grip position is recomputed only when the outline object changes; outlines are
            // replaced, not mutated, on layout rebuild or profile change.
            if (!ReferenceEquals(outline, _rotationGripOutline))
            {
                _rotationGripOutline = outline;
                _rotationGripPosition = ContourGripPlacement.UpperRightCenter(
                    outline,
                    18,
                    10 * VorschauBreite / BreiteMm) - new Vector(9, 9);
            }
            return _rotationGripPosition;
        }
    }
    internal bool IsRotationInvariantCircle =>
        Math.Abs(BreiteMm - HoeheMm) <= 0.01 && CircleDiameterMm() > 0;
    private bool _rotationGripVisible;
    private Geometry? _rotationGripOutline;
    private Point _rotationGripPosition;

    public bool HasProtectionFrame
    {
        get => !IsFingerRecess && _hasProtectionFrame;
        internal set =>
            Set(ref _hasProtectionFrame, value && !IsFingerRecess, nameof(HasProtectionFrame));
    }

    internal void ShowRotationGrip()
    {
        if (IsSelected)
            Set(ref _rotationGripVisible, true, nameof(RotationGripVisible));
        OnPropertyChanged(nameof(RotationGripPosition));
    }

    public bool IgnoreObjectConflicts =>
        Polygone.Any(polygon => polygon.IgnoreObjectConflicts);

    internal void ConfigureLabelFont(double points)
    {
        // Only finite sizes from 10 to 36 pt are accepted; anything else throws instead of being
        // clamped.
        if (!double.IsFinite(points) || points is < 10 or > 36)
            throw new ArgumentException(
                "Die Schriftgröße des Maßfelds muss zwischen 10 und 36 pt liegen.");
        for (int index = 0; index < _polygone.Length; index++)
        {
            _polygone[index] = _polygone[index] with
            {
                LabelFontSizePt = points,
                LabelFontMaximumPt = points,
                LabelFontIsFixed = true
            };
        }
    }

    internal void RememberPlacedLabelFont(int polygonIndex, double points)
    {
        // The unsigned cast rejects negative and too-large indices in one comparison; bad input is
        // ignored rather than thrown.
        if ((uint)polygonIndex >= (uint)_polygone.Length ||
            !double.IsFinite(points))
            return;
        _polygone[polygonIndex] = _polygone[polygonIndex] with
        {
            LabelFontSizePt = Math.Clamp(points, 10, 36),
            LabelFontIsFixed = true
        };
    }

    internal void ConfigureObjectConflicts(bool enabled)
    {
        for (int index = 0; index < _polygone.Length; index++)
            _polygone[index] = _polygone[index] with { IgnoreObjectConflicts = !enabled };
        OnPropertyChanged(nameof(IgnoreObjectConflicts));
        OnPropertyChanged(nameof(Polygone));
    }

    public bool HasExportClearanceConflict
    {
        get => _hasExportClearanceConflict;
        private set => Set(
            ref _hasExportClearanceConflict,
            value,
            nameof(HasExportClearanceConflict));
    }

    public bool HasPlacementClearanceConflict
    {
        get => _hasPlacementClearanceConflict;
        private set => Set(
            ref _hasPlacementClearanceConflict,
            value,
            nameof(HasPlacementClearanceConflict));
    }

    public bool HasMillingDepthConflict
    {
        get => _hasMillingDepthConflict;
        internal set => Set(
            ref _hasMillingDepthConflict,
            value,
            nameof(HasMillingDepthConflict));
    }

    internal void SetClearanceConflict(bool hasConflict, bool forDxf = false)
    {
        // At most one of the two flags is set; the forDxf argument decides whether a conflict
        // counts for export or for placement, and the other flag is cleared.
        HasExportClearanceConflict = hasConflict && forDxf;
        HasPlacementClearanceConflict = hasConflict && !forDxf;
    }

    private bool _hasProtectionFrame;
    private bool _hasExportClearanceConflict;
    private bool _hasPlacementClearanceConflict;
    private bool _hasMillingDepthConflict;

    public bool IsFingerRecess =>
        Figure?.Kind == ParametricFigureKind.FingerRecess ||
        Polygone.FirstOrDefault()?.DepthStepMm == 5;
    public bool IsWave => Figure?.Kind == ParametricFigureKind.Wave && Polygone.Count == 1;
    public bool IsThroughCut => Polygone.Any(polygon => polygon.IsThroughCut);
    internal bool AcceptsDirectDepth => Polygone.Any(polygon => !polygon.IsInterior);

    internal double CircleDiameterMm()
    {
        if (Figure?.Kind == ParametricFigureKind.Circle)
            return BreiteMm;
        var outerContours = Polygone.Where(polygon => !polygon.IsInterior)
            .Take(2).ToArray();
        // Only a single outer contour of exactly four vertices on a square bounding box can
        // qualify; Take(2) is enough to tell one outer contour from several.
        if (outerContours.Length != 1
            || outerContours[0].Contour.Vertices is not [var first, .., var last] vertices
            || vertices.Count != 4
            || Math.Abs(BreiteMm - HoeheMm) > 0.01)
            return 0;
        // A circle stored as four arcs has a bulge of tan(22.5°) ≈ 0.4142 on each vertex, since
        // bulge is tan of a quarter of the 90° arc angle.
        double quarterBulge = Math.Tan(Math.PI / 8);
        double bulge = first.Bulge;
        if (Math.Abs(Math.Abs(bulge) - quarterBulge) > 1E-6 ||
            vertices.Any(vertex => Math.Abs(vertex.Bulge - bulge) > 1E-6))
            return 0;
        double firstEdge = (vertices[1].Position - first.Position).Length;
        // All four chord lengths must match the first within a relative 1e-6; equal bulges alone
        // would also accept a rounded rectangle.
        if (!vertices.Select((vertex, index) => Math.Abs(
                (vertices[(index + 1) % 4].Position - vertex.Position).Length - firstEdge))
            .All(error => error <= firstEdge * 1E-6))
            return 0;
        return BreiteMm;
    }
    public double ResizeGripSize => 2.5 * VorschauBreite / BreiteMm;
    internal bool HasImportedContour =>
        IsPhotoImported || Polygone.Any(polygon => polygon.IsStepImport || polygon.IsImportedContour);
    public bool CanDragResize => !HasImportedContour;
    public bool UseHairlineContours =>
        !IsPhotoImported && Polygone.Any(
            polygon => polygon.IsImportedContour || polygon.IsStepImport);

    public IReadOnlyList<FigureResizeGrip> FigureResizeGrips
    {
        get
        {
            if (!CanDragResize || TouchGroup is not null || IsFingerRecess || IsWave)
                return [];
            var center = new Point(VorschauBreite / 2, VorschauHoehe / 2);
            var rotation = new RotateTransform(Rotation, center.X, center.Y);
            var bounds = RotatedBounds;
            // Circles get only the four corner grips so resizing keeps width and height equal;
            // other shapes also get four edge grips.
            Vector[] directions = CircleDiameterMm() > 0
                ? [new(-1, -1), new(1, -1), new(1, 1), new(-1, 1)]
                : [
                    new(-1, -1), new(1, -1), new(1, 1), new(-1, 1),
                    new(-1, 0), new(1, 0), new(0, -1), new(0, 1)
                ];
            var gripSize = 3.5 * VorschauBreite / BreiteMm;
            return directions.Select(direction => new FigureResizeGrip(
                rotation.Transform(
                    center + new Vector(direction.X * center.X, direction.Y * center.Y))
                - new Vector(bounds.Left + gripSize / 2, bounds.Top + gripSize / 2),
                direction,
                gripSize)).ToArray();
        }
    }

    public Point RecessLengthGrip => RecessGrip(RecessAxis(true));
    public Point RecessWidthGrip => RecessGrip(RecessAxis(false));
    public Point RecessOppositeLengthGrip => RecessGrip(-RecessAxis(true));
    public Point RecessOppositeWidthGrip => RecessGrip(-RecessAxis(false));
    public Point WaveStartGrip => WaveGrip(-RecessAxis(true));
    public Point WaveEndGrip => WaveGrip(RecessAxis(true));
    public bool HasWaveStretch => IsWave && Figure!.Stretches is { Length: > 0 };

    public Point WaveStretchWidthGrip
    {
        get
        {
            if (!HasWaveStretch ||
                WaveProfile.StretchWidthGrip(Figure!, Polygone[0].Contour.Geometry()) is not { } mm)
                return default;
            double scale = VorschauBreite / BreiteMm;
            return (Point)((Vector)BoardGeometryEdit.PolygonTransform(
                this, scale).Transform(mm) * scale)
                - new Vector(DisplayX + ResizeGripSize / 2, DisplayY + ResizeGripSize / 2);
        }
    }

    private Point WaveGrip(Vector direction) =>
        new Point(DisplayWidth / 2, DisplayHeight / 2)
        + direction * (VorschauBreite / 2 + 10)
        - new Vector(ResizeGripSize / 2, ResizeGripSize / 2);
    internal bool HasCutRecessContour =>
        IsFingerRecess && Polygone.Any(polygon => polygon.HasRecessContourCut);

    internal Vector RecessAxis(bool length)
    {
        Point[]? spine = HasCutRecessContour ? null : Figure?.Spine;
        // The length axis runs from the first to the last spine point; without a usable spine, or
        // for an almost-zero axis, it falls back to the X axis. The width axis is that vector
        // turned by 90°.
        var axis = spine is { Length: >= 2 }
            ? spine[^1] - spine[0]
            : new Vector(1, 0);
        if (axis.LengthSquared < 1E-8)
            axis = new(1, 0);
        axis.Normalize();
        if (!length)
            axis = new(-axis.Y, axis.X);
        Matrix matrix = Matrix.Identity;
        matrix.Rotate(Rotation);
        return matrix.Transform(axis);
    }

    private Point RecessGrip(Vector axis)
    {
        if (!HasCutRecessContour && Figure is
            {
                Kind: ParametricFigureKind.FingerRecess,
                Spine: { Length: >= 2 }
            } board)
        {
            BuildLayout();
            Point[] spine = _recessSpineDisplay;
            var travel = spine[^1] - spine[0];
            // A closed or looping spine whose ends coincide uses the direction at its middle
            // instead.
            if (travel.LengthSquared < 1E-12)
                travel = _recessSpineMiddle.Direction;
            travel.Normalize();
            double scale = VorschauBreite / BreiteMm;
            Point spineEndpoint;
            // Axes within 60° of the spine direction put the grip beyond a spine end by the corner
            // radius, or half the width when no radius is set; other axes put it half the width to
            // the side of the spine middle.
            if (Math.Abs(Vector.Multiply(axis, travel)) > 0.5)
            {
                bool atEnd = Vector.Multiply(axis, travel) > 0;
                Point end = atEnd ? spine[^1] : spine[0];
                Vector outward = atEnd
                    ? end - spine[^2]
                    : end - spine[1];
                outward.Normalize();
                spineEndpoint = end + outward * ((board.CornerRadiusMm ?? board.WidthMm / 2) * scale);
            }
            else
                spineEndpoint = _recessSpineMiddle.Point + axis * (board.WidthMm * scale / 2);
            return spineEndpoint
                - new Vector(ResizeGripSize / 2, ResizeGripSize / 2);
        }

        Point center = new(
            DisplayWidth / 2,
            DisplayHeight / 2);
        // Without a recess spine, the grip sits where the axis ray from the centre leaves the
        // display box; a zero component is treated as never reaching that side.
        double horizontalFactor = Math.Abs(axis.X) < 1E-8
            ? double.PositiveInfinity
            : center.X / Math.Abs(axis.X);
        double verticalFactor = Math.Abs(axis.Y) < 1E-8
            ? double.PositiveInfinity
            : center.Y / Math.Abs(axis.Y);
        double distance = Math.Min(horizontalFactor, verticalFactor);
        return center + axis * distance
            - new Vector(ResizeGripSize / 2, ResizeGripSize / 2);
    }

    internal Point RecessAnchor(Vector axis) =>
        RecessGrip(axis) + new Vector(
            DisplayX + ResizeGripSize / 2,
            DisplayY + ResizeGripSize / 2);
    public Geometry RecessCurveDisplay
    {
        get
        {
            BuildLayout();
            return _recessCurveDisplay ?? Geometry.Empty;
        }
    }
    public bool RecessCurveEditable => IsSelected
        && Figure is { Kind: ParametricFigureKind.FingerRecess, Spine: not null }
        && Figure.Spine.Length >= 2;
    public double RecessCurveGripWidth => 3.0 * VorschauBreite / BreiteMm;
    internal IReadOnlyList<Point> RecessSpineDisplay
    {
        get
        {
            BuildLayout();
            return _recessSpineDisplay;
        }
    }
    private Geometry? _recessCurveDisplay;
    private (Point Point, Vector Direction) _recessSpineMiddle;

    internal double IdealFrameAngle
    {
        get
        {
            BuildLayout();
            return (_idealAngle ?? 0) + Rotation;
        }
    }

    internal Rect BoundsAtRotation(double angle) =>
        CreateRotatedGeometry(angle).Bounds;

    internal GeometryGroup CreateRotatedGeometry(double angle)
    {
        Matrix matrix = Matrix.Identity;
        matrix.Scale(VorschauBreite / 100, VorschauHoehe / 100);
        matrix.RotateAt(angle, VorschauBreite / 2, VorschauHoehe / 2);
        return new GeometryGroup
        {
            Transform = new MatrixTransform(matrix),
            Children = { Kontur }
        };
    }

    private void BuildLayout()
    {
        // A non-null display geometry marks the whole cached layout as valid; InvalidateLayout
        // clears only this field, so every cached layout value must be rebuilt together here.
        if (_displayGeometry is not null)
            return;
        GeometryGroup rotated = CreateRotatedGeometry(Rotation);
        _rotatedBounds = rotated.Bounds;
        GeometryGroup translated = new()
        {
            Transform = new TranslateTransform(-_rotatedBounds.Left, -_rotatedBounds.Top)
        };
        translated.Children.Add(rotated);
        translated.Freeze();
        GeometryGroup oriented = new()
        {
            Transform = new ScaleTransform(VorschauBreite / 100, VorschauHoehe / 100)
        };
        oriented.Children.Add(Kontur);
        // The ideal-frame angle is computed once per instance from the unrotated contour and
        // cached; later layout rebuilds only add Rotation, so a new rotation never triggers a new
        // search.
        double angle = _idealAngle ??= OrientedBounds.FindAngle(
            oriented,
            0.05 * VorschauBreite / BreiteMm,
            true);
        var transform = Matrix.Identity;
        transform.RotateAt(Rotation, VorschauBreite / 2, VorschauHoehe / 2);
        transform.Translate(-_rotatedBounds.Left, -_rotatedBounds.Top);
        Point[] corners = OrientedBounds.GetCorners(oriented, _idealAngle.Value)
            .Select(transform.Transform)
            .ToArray();
        PathFigure figure = new()
        {
            StartPoint = corners[0],
            IsClosed = true,
            IsFilled = false
        };
        // Corners are joined in the order 0, 1, 3, 2, so GetCorners evidently returns them in an
        // order where 2 and 3 are swapped relative to the outline; drawing 0-1-2-3 would give a
        // crossed frame.
        figure.Segments.Add(new PolyLineSegment([corners[1], corners[3], corners[2]], true));
        _idealFrame = new PathGeometry([figure]);
        _idealFrame.Freeze();

        GeometryGroup source = new();
        foreach (ObjectPolygon polygon in Polygone)
            source.Children.Add(polygon.Contour.Geometry());
        Rect bounds = source.Bounds;
        var polygonMatrix = Matrix.Identity;
        polygonMatrix.Translate(-bounds.Left, -bounds.Top);
        // Polygon contours are mapped from their own combined bounds onto the preview box, so the
        // polygon space needs no known unit; a zero-width or zero-height bound would divide by
        // zero here.
        polygonMatrix.Scale(
            VorschauBreite / bounds.Width,
            VorschauHoehe / bounds.Height);
        // Scale happens before RotateAt so that rotation turns about the preview centre in preview
        // pixels, matching CreateRotatedGeometry and keeping outlines aligned with the Kontur
        // shape.
        polygonMatrix.RotateAt(Rotation, VorschauBreite / 2, VorschauHoehe / 2);
        polygonMatrix.Translate(-_rotatedBounds.Left, -_rotatedBounds.Top);
        _recessSpineDisplay = Figure is
            {
                Kind: ParametricFigureKind.FingerRecess,
                Spine: { Length: >= 2 }
            } recess
            ? RecessCenterline.Points(recess)
                .Select(polygonMatrix.Transform).ToArray()
            : [];
        _recessCurveDisplay = _recessSpineDisplay.Length >= 2
            ? ParametricFigureService.CreateRecessCenterline(_recessSpineDisplay, 0)
            : null;
        _recessCurveDisplay?.Freeze();
        if (_recessSpineDisplay.Length >= 2)
            _recessSpineMiddle = RecessCenterline.Middle(_recessSpineDisplay);
        double mmScale = VorschauBreite / BreiteMm;
        int outerDepth = Polygone
            .Where(polygon => !polygon.IsInterior)
            .Select(polygon => WithEffectiveDepth(polygon).DepthMm)
            .DefaultIfEmpty(0)
            .Max();

        _polygonOutlines = Polygone
            .Select((polygonSource, index) => (
                Polygon: WithEffectiveDepth(polygonSource),
                Index: index))
            .Where(entry => entry.Polygon.IsIsland ||
                !entry.Polygon.IsInterior ||
                entry.Polygon.DepthMm >= outerDepth)
            .Select(entry =>
            {
                ObjectPolygon polygon = entry.Polygon;
                int index = entry.Index;
                // A polygon counts as standard when it is an island or an interior pocket exactly
                // as deep as the outer contour; only non-standard ones get a milling depth in the
                // tooltip.
                bool standard = polygon.IsIsland ||
                    (polygon.IsInterior && polygon.DepthMm == outerDepth);
                var outline = polygon.Contour.Geometry();
                outline.Transform = new MatrixTransform(polygonMatrix);
                outline.Freeze();
                string tooltip = $"{Name}\nPolygon {index + 1}" +
                    (standard ? "" : $" · Frästiefe {polygon.DepthLabel}") +
                    $"\nBreite {outline.Bounds.Width / mmScale:0.00} mm · " +
                    $"Höhe {outline.Bounds.Height / mmScale:0.00} mm" +
                    $"\nDrehung {Rotation:0.0}°";
                return new BoardPolygonViewModel(
                    outline,
                    tooltip,
                    polygon.DepthMm,
                    polygon.IsInterior,
                    standard,
                    polygon.DepthStepMm == 5 || Figure?.Kind == ParametricFigureKind.FingerRecess,
                    polygon.IsCutPart,
                    polygon.IsIsland,
                    polygon.IsThroughCut)
                {
                    PolygonIndex = index
                };
            })
            .OrderBy(p => p.IsInterior)
            .ThenByDescending(p => p.Outline.Bounds.Width * p.Outline.Bounds.Height)
            .ToArray();

        // With interior polygons present, the displayed shape is the union of outer outlines only,
        // using Nonzero so overlapping outer outlines do not cancel each other out.
        if (Polygone.Any(p => p.IsInterior))
        {
            var combined = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (BoardPolygonViewModel polygon in _polygonOutlines.Where(p => !p.IsInterior))
                combined.Children.Add(polygon.Outline);
            combined.Freeze();
            _displayGeometry = combined;
        }
        else
        {
            _displayGeometry = translated;
        }
    }

    public sealed record FigureResizeGrip(Point Position, Vector Direction, double Size);

    private void InvalidateLayout()
    {
        _displayGeometry = null;
        OnPropertyChanged(nameof(RecessCurveDisplay));
        OnPropertyChanged(nameof(RecessCurveGripWidth));
        OnPropertyChanged(nameof(ContourAllowanceStrokeWidth));
        OnPropertyChanged(nameof(RotationGripVisible));
        OnPropertyChanged(nameof(RotationGripPosition));
        foreach (string property in new[]
        {
            "DisplayGeometry",
            "CutSplineDisplay",
            "MachiningLineDisplay",
            "MachiningLineThickness",
            nameof(EffectiveDisplayGeometry),
            nameof(IdealFrame),
            nameof(PolygonOutlines),
            nameof(RotatedBounds),
            nameof(DisplayX),
            nameof(DisplayY),
            nameof(DisplayWidth),
            nameof(DisplayHeight),
            nameof(BoundingWidthMm),
            nameof(BoundingHeightMm),
            nameof(RecessLengthGrip),
            nameof(RecessWidthGrip),
            nameof(RecessOppositeLengthGrip),
            nameof(RecessOppositeWidthGrip),
            nameof(WaveStartGrip),
            nameof(WaveEndGrip),
            nameof(WaveStretchWidthGrip),
            nameof(FigureResizeGrips),
            nameof(ResizeGripSize),
            nameof(Listentext)
        })
        {
            OnPropertyChanged(property);
        }
    }

    public Geometry MachiningLineDisplay
    {
        get
        {
            if (Polygone.All(polygon => polygon.MachiningLines.Count == 0))
                return Geometry.Empty;
            var lines = new GeometryGroup();
            double scale = VorschauBreite / BreiteMm;
            Matrix transform = BoardGeometryEdit.PolygonTransform(this, scale);
            transform.Scale(scale, scale);
            transform.Translate(-DisplayX, -DisplayY);
            foreach (ObjectPolygon polygon in Polygone.Where(polygon =>
                     WithEffectiveDepth(polygon).DepthMm > 1))
            {
                foreach (StoredBoardLine line in polygon.MachiningLines)
                {
                    lines.Children.Add(new LineGeometry(
                        transform.Transform(line.Start),
                        transform.Transform(line.End)));
                }
            }
            lines.Freeze();
            return lines;
        }
    }

    public double MachiningLineThickness => 0.3 * VorschauBreite / BreiteMm;

    public Geometry? CutSplineDisplay
    {
        get
        {
            ObjectPolygon? outer = Polygone.FirstOrDefault(polygon => !polygon.IsInterior);
            if (outer is null || !outer.IsCutPart || outer.IsThroughCut ||
                outer.DepthMm <= 1 || IsFingerRecess)
                return null;
            // The cut spline is built once and cached for the instance, including a failed result;
            // a degenerate bounding box returns null before the spline is set.
            if (!_cutSplineResolved)
            {
                _cutSplineResolved = true;
                Rect outerBounds = Polygone.Select(polygon => polygon.Contour.Geometry().Bounds)
                    .Aggregate(Rect.Empty, Rect.Union);
                if (outerBounds.Width <= 0 || outerBounds.Height <= 0)
                    return null;
                Matrix realMmMatrix = Matrix.Identity;
                realMmMatrix.Translate(-outerBounds.X, -outerBounds.Y);
                // Contour coordinates are rescaled into real millimetres from the combined bounds
                // of all polygons before the measured cut width is applied.
                realMmMatrix.Scale(
                    BreiteMm / outerBounds.Width,
                    HoeheMm / outerBounds.Height);
                _cutSpline = ThinCutSpline.Create(
                    BoardRecessProfile.Transform(outer.Contour.Geometry(), realMmMatrix),
                    outer.MeasuredCutWidthMm);
            }
            if (_cutSpline is null)
                return null;
            double scale = VorschauBreite / BreiteMm;
            Matrix central = new(scale, 0, 0, scale, 0, 0);
            central.RotateAt(Rotation, VorschauBreite / 2, VorschauHoehe / 2);
            central.Translate(-RotatedBounds.X, -RotatedBounds.Y);
            return BoardRecessProfile.Transform(_cutSpline.Geometry(), central);
        }
    }
    private bool _cutSplineResolved;
    private ClosedPolyline? _cutSpline;
    private Geometry? _boardProfileOutline;

    public Geometry DisplayGeometry
    {
        get
        {
            BuildLayout();
            return _displayGeometry;
        }
    }
    internal ClosedPolyline? BoardProfile { get; private set; }

    public Geometry EffectiveDisplayGeometry => _boardProfileOutline ?? DisplayGeometry;
    internal bool IsEdgeRecess { get; private set; }
    public bool UsesRecessFill => IsFingerRecess || IsEdgeRecess;

    internal void SetBoardProfile(
        ClosedPolyline? profile, double scale, bool isEdgeRecess = false)
    {
        if (IsEdgeRecess != isEdgeRecess)
        {
            IsEdgeRecess = isEdgeRecess;
            OnPropertyChanged(nameof(UsesRecessFill));
        }
        // When both old and new profiles are null nothing changes, but the edge-recess flag above
        // is still updated.
        if (profile is null && BoardProfile is null)
            return;
        BoardProfile = profile;
        PathGeometry? geometry = profile?.Geometry();
        if (geometry is not null)
        {
            // The profile is given in millimetres times scale and is moved into the display box
            // origin.
            geometry.Transform = new MatrixTransform(
                scale, 0, 0, scale, -DisplayX, -DisplayY);
            geometry.Freeze();
        }
        _boardProfileOutline = geometry;
        OnPropertyChanged(nameof(RotationGripPosition));
        OnPropertyChanged(nameof(EffectiveDisplayGeometry));
        OnPropertyChanged(nameof(PolygonOutlines));
    }

    public Geometry IdealFrame
    {
        get
        {
            BuildLayout();
            return _idealFrame;
        }
    }
    internal IReadOnlyList<BoardPolygonViewModel> BasePolygonOutlines
    {
        get
        {
            BuildLayout();
            return _polygonOutlines;
        }
    }
    public IReadOnlyList<BoardPolygonViewModel> PolygonOutlines
    {
        get
        {
            BuildLayout();
            if (_boardProfileOutline is null)
                return _polygonOutlines;
            var regions = new List<BoardPolygonViewModel>
            {
                _polygonOutlines.First(polygon => !polygon.IsInterior)
                    with { Outline = _boardProfileOutline }
            };
            regions.AddRange(_polygonOutlines.Where(polygon => polygon.IsInterior));
            return regions;
        }
    }
    public Rect RotatedBounds
    {
        get
        {
            BuildLayout();
            return _rotatedBounds;
        }
    }
    public double DisplayX => X + RotatedBounds.Left;
    public double DisplayY => Y + RotatedBounds.Top;
    public double DisplayWidth => RotatedBounds.Width;
    public double DisplayHeight => RotatedBounds.Height;

    private double _x;
    private double _y;
    public double BoundingWidthMm => DisplayWidth / (VorschauBreite / BreiteMm);
    public double BoundingHeightMm => DisplayHeight / (VorschauHoehe / HoeheMm);

    public string ScaleNote => Figure is null
        ? MmPerPixel.HasValue ? "Maßstab vorhanden – vor Fertigung prüfen" : "Vorläufige Einpassgröße"
        : "Parametrische Figur · Maße in mm";

    public double? MmPerPixel { get; }
    private double _rotation;
    public double VorschauBreite { get; private set; }
    public double VorschauHoehe { get; private set; }

    public void UpdatePreviewScale(double scale)
    {
        // Positions are kept in the same millimetre place: with old scale 2 and new scale 3, X =
        // 100 becomes 150.
        double oldScale = VorschauBreite / BreiteMm;
        X = X / oldScale * scale;
        Y = Y / oldScale * scale;
        VorschauBreite = BreiteMm * scale;
        VorschauHoehe = HoeheMm * scale;
        OnPropertyChanged(nameof(VorschauBreite));
        OnPropertyChanged(nameof(VorschauHoehe));
        InvalidateLayout();
    }
    private Geometry? _displayGeometry;
    private Geometry? _idealFrame;
    private Rect _rotatedBounds;
    private double? _idealAngle;
    public double BreiteMm { get; }
    public double HoeheMm { get; }
    /// <summary>
    /// An asterisk marks sizes without a known millimetre scale.
    /// </summary>
    public string Listentext => $"{Name} · {BoundingWidthMm:0} × {BoundingHeightMm:0} mm{(MmPerPixel.HasValue ? "" : "*")} · {string.Join(" / ", Polygone.Select(p => WithEffectiveDepth(p).DepthLabel))}";
}
