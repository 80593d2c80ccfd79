using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ShadowBoardDesigner.Services;
using WPoint = System.Windows.Point;
using WpfBrush = System.Windows.Media.Brush;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private string _projectName = "";

    private string _status = "Bereit. Lege ein Board an oder erstelle eine Figur.";
    private int _boardNumber = 1;

    private readonly System.Collections.Generic.HashSet<ObjectViewModel>
        _selectedBoardObjects = [];

    private readonly System.Collections.Generic.List<ObjectViewModel>
        _boardSelectionOrder = [];

    public ObservableCollection<BoardViewModel> Boards { get; } = [];
    public ObservableCollection<DetectedObjectViewModel> ErkannteObjekte { get; } = [];
    private bool _distanceMonitoringEnabled = true;
    private readonly Dictionary<BoardViewModel,
        (BoardClearanceCheck Check, HashSet<ObjectViewModel> Conflicts, bool Dimming)>
        _clearanceConflicts = [];
    private readonly HashSet<BoardViewModel> _geometryUpdates = [];
    private readonly HashSet<BoardViewModel> _sizeChangedBoards = [];
    private readonly HashSet<BoardViewModel> _currentBoardProfiles = [];
    internal int NextBoardOrderSequence { get; private set; } = 1;

    private readonly Dictionary<BoardViewModel, string>
        _numberedBoardNames = [];
    private readonly DispatcherTimer _boardGeometryTimer = new(DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromMilliseconds(120)
    };
    private readonly Dictionary<BoardViewModel,
        LayoutHistory> _layoutHistory = [];
    private LayoutItem[] _layoutClipboard = [];

    // Lightweight periodic checkpoints so a power cut, Windows crash or forced
    // restart does not discard the complete unsaved board state.
    private readonly DispatcherTimer _recoveryTimer = new()
    {
        Interval = TimeSpan.FromSeconds(30)
    };
    private readonly Dictionary<(Guid, int, string), StoredPhotoObject>
        _photoObjectSources = [];
    private long _recoverySavedRevision = -1;
    private readonly Stopwatch _boardWorkWatch = new();
    private readonly DispatcherTimer _boardWorkTimer = new(DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromSeconds(1)
    };

    public MainWindowViewModel()
    {
        // A saved name is used only if it has 1 to 120 characters; otherwise the default name is
        // used.
        Boards.Add(new BoardViewModel(
            PhotoWorkspaceStore.ReadRecent()?.Name is { Length: > 0 and <= 120 } savedName
                ? savedName
                : "Einlage 1"));
        SelectedBoard = Boards[0];
        NeuesBoardCommand        = new DelegateCommand(_ => NeuesBoard());
        ObjektEinfuegenCommand   = new DelegateCommand(selection =>
        {
            if (selection is System.Collections.IList selectedItems)
            {
                // The selection order is ignored; objects are inserted in the order of the
                // detected list.
                var selected = selectedItems.OfType<DetectedObjectViewModel>().ToHashSet();
                ObjektEinfuegen(
                    [.. ErkannteObjekte.Where(selected.Contains)]);
                return;
            }

            ObjektEinfuegen(
                AusgewaehltesObjekt is { } selectedObject ? [selectedObject] : []);
        });
        FotoOeffnenCommand       = new DelegateCommand(_ => FotoOeffnen());
        AddPhotoObjectsCommand   = new DelegateCommand(_ => FotoOeffnen(addToCurrentBoard: true));
        LoadBoardTemplateCommand = new DelegateCommand(_ => FotoOeffnen(boardTemplate: true));
        OpenPdfCommand           = new DelegateCommand(_ => FotoOeffnen(pdf: true));
        ResumePhotoCommand       = new DelegateCommand(_ => ResumePhoto());
        OpenPhotoEditCommand     = new DelegateCommand(_ => OpenPhotoEdit());
        FigurErstellenCommand    = new DelegateCommand(_ => FigurErstellen());
        SpeichernCommand         = new DelegateCommand(_ => SaveProject());
        OeffnenCommand           = new DelegateCommand(async _ => await OpenProject());
        ExportCommand            = new DelegateCommand(_ => ExportBoards());
        InitializePersistence();
        InitializeOrderNumbers();
    }

    public string ProjectName
    {
        get => _projectName;
        set => Set(ref _projectName, value);
    }

    internal CustomerProjectDetails CustomerDetails
    {
        get => _customerDetails;
        set
        {
            if (Set(ref _customerDetails, value))
            {
                RefreshBoardOrderNumbers();
            }
        }
    }
    // Selektiertes Board
    public BoardViewModel SelectedBoard
    {
        get => _selectedBoard;
        set
        {
            // Setting the same board again must not clear the selection or the line handles.
            if (_selectedBoard == value) return;
            // Line handles stay tied to their board; switching boards clears
            // them so the red anchors cannot appear around the new board.
            if (_selectedBoard is { } oldBoard)
                oldBoard.SelectedDrawingLine = null;
            _selectedBoard = value;
            RefreshBoardPrice();
            IsBoardSurfaceSelected = false;
            SelectedBoardObject    = null;
            OnPropertyChanged(nameof(SelectedBoard));
            OnPropertyChanged(nameof(HatKeineObjekte));
            OnPropertyChanged(nameof(AnzahlObjekte));
            OnPropertyChanged(nameof(CanResumePhoto));
        }
    }

    // Statustext unten im Fenster
    public string Status { get => _status; set => Set(ref _status, value); }

    public int AnzahlObjekte => SelectedBoard?.Objekte.Count ?? 0;

    // Genuine per-part depths for a selected object; a single Depth control
    // would hide an automatically created seam drop.
    public IReadOnlyList<BoardDepthEntry> SelectedBoardDepths
    {
        get
        {
            if (SelectedBoardObject is not { } selected)
                return [];
            // Each polygon gets one entry with its own index, so parts that share an object show
            // separate depths.
            return [.. selected.Polygone.Select((polygon, index) =>
                new BoardDepthEntry(index,
                    selected.WithEffectiveDepth(polygon).DepthLabel))];
        }
    }

    internal bool PlaceSplineRecess(
        WPoint[] points,
        double width = 24,
        double radius = 12,
        bool easyMode = false)
    {
        if (SelectedBoard is not { } board) return false;
        // The radius may be at most half the width, so the two rounded flanks can meet but never
        // overlap. A width of 24 allows a radius of up to 12.
        if (!double.IsFinite(width) || width <= 0 ||
            !double.IsFinite(radius) || radius < 0 || radius > width / 2)
            throw new ArgumentException(
                "Breite muss positiv sein; der Radius darf "
                + "höchstens der halben Breite entsprechen.");

        // The contour starts at no more than 25 mm or the board's maximum depth; the final depth
        // is set later in PlaceRecessContour.
        var contourDepth = Math.Min(25, board.MaximumDepth);
        var definition = new ParametricFigureDefinition(
            ParametricFigureKind.FingerRecess,
            ParametricFigureService.SpineLength(points) + 2 * radius,
            width,
            contourDepth,
            points,
            radius);
        var contour = ParametricFigureService.Create(definition);
        var endCorrections = new List<string>();
        var endLimits = new List<Geometry>();
        // Easy mode must not move existing objects, so objects are repositioned only for ordinary
        // recesses.
        contour = RecessEndpointContour.Apply(
            board, contour,
            RecessCenterline.Points(definition), width, out var squareEnds,
            out var edgeGap, endRadius: radius, cutNeighbors: !easyMode,
            onAdjusted: endCorrections.Add, onEndLimit: endLimits.Add);
        var placed = PlaceRecessContour(
            board,
            definition,
            contour,
            contourCut: squareEnds,
            neighborDepth: edgeGap,
            drawnPoints: points,
            endLimits: endLimits,
            easyMode: easyMode);
        // Correction notes are added only after a successful placement, and duplicates are
        // dropped.
        if (placed && endCorrections.Count > 0)
            Status += " Hinweis: " +
                      string.Join(" ", endCorrections.Distinct());
        return placed;
    }

    internal bool PlaceCircularRecess(WPoint center, double diameter)
    {
        if (SelectedBoard is not { } board) return false;
        var definition = new ParametricFigureDefinition(
            ParametricFigureKind.FingerRecess,
            diameter,
            diameter,
            Math.Min(25, board.MaximumDepth),
            null,
            diameter / 2,
            EllipticalRecess: true);
        // The circular figure is built with its corner at the origin, so it is shifted by half the
        // diameter to centre it on the clicked point.
        var circular = ParametricFigureService.Create(definition).Vertices.Select(v =>
            v with
            {
                Position = v.Position + new System.Windows.Vector(
                       center.X - (diameter / 2), center.Y - (diameter / 2)),
            });
        var contour = new ClosedPolyline(circular);
        return PlaceRecessContour(
            board,
            definition,
            contour,
            drawnPoints: [center]);
    }

    private bool PlaceRecessContour(
        BoardViewModel board,
        ParametricFigureDefinition definition,
        ClosedPolyline contour,
        bool contourCut = false,
        int? neighborDepth = null,
        WPoint[]? drawnPoints = null,
        IReadOnlyList<Geometry>? endLimits = null,
        bool easyMode = false)
    {
        if (!contour.Validate(out var error))
        {
            Status = error;
            return false;
        }

        // A finished Griffmulde/edge uses the frozen cavity contour at its
        // exact 10–25 mm depth; only ordinary overlapped objects set a floor.
        var overlapping = board.Objekte.Where(objectViewModel =>
            !objectViewModel.IsFingerRecess &&
            !objectViewModel.IsThroughCut).ToArray();
        // The automatic depth comes only from ordinary objects under the contour. Other recesses
        // and through cuts are left out so they do not raise the floor.
        var frozenDepth = BoardRecessProfile.AutomaticDepthForContour(
            board, contour.Geometry(), overlapping, true);
        // A seam depth from the endpoint step can only deepen the recess, never make it shallower
        // than the overlap floor. Example: a floor of 15 with a seam of 20 gives 20; no floor with
        // a seam of 20 also gives 20.
        if (neighborDepth is { } seamDepth)
            frozenDepth = Math.Max(frozenDepth ?? 0, seamDepth);
        var manufacturedDepth = frozenDepth ?? definition.DepthMm;
        definition = definition with
        {
            DepthMm = manufacturedDepth
        };
        var outerPolygon = new ObjectPolygon(
            contour,
            manufacturedDepth)
        {
            DepthStepMm = 5,
            HasRecessContourCut = contourCut
        };
        var placement = BoardGeometryEdit.Placement(
            board,
            "Griffmulde",
            [outerPolygon],
            null,
            definition);
        // Easy mode swaps in the board-edge profile and rebuilds the placement from it. If no edge
        // profile comes back, the drawn contour is kept.
        if (easyMode &&
            BoardEdgeRecessProfile.Create(
                board, placement) is { } easyContour)
        {
            contour = easyContour;
            outerPolygon = outerPolygon with
            {
                Contour = contour,
                IsMergedEdgeRecess = true,
                HasRecessContourCut = true
            };
            placement = BoardGeometryEdit.Placement(
                board,
                "Griffmulde",
                [outerPolygon],
                null,
                definition);
        }
        var detected = new DetectedObjectViewModel(
            "Griffmulde",
            [outerPolygon],
            "",
            figure: definition);
        placement.SetAutomaticRecessDepth(frozenDepth);
        // For a normal curved Griffmulde, connected real objects become
        // cutout contours.  Easy edgeprofiles are deliberately rectangular and
        // must not alter or cut existing objects.
        var connectedObjects = easyMode
            ? Array.Empty<ObjectViewModel>()
            : RecessEndpointContour.ConnectedObjects(
                board,
                contour.Geometry());
        var replacements = new List<ObjectViewModel> { placement };
        var objectSplitNotices = new List<string>();
        // Each connected object splits every piece produced so far, so the pieces are refined one
        // object at a time. A piece is split only where its overlap is at least 35 mm wide.
        if (connectedObjects.Length > 0)
            foreach (var objectItem in connectedObjects)
            {
                var cutArea = BoardRecessProfile.InBoardMm(
                    objectItem,
                    board.VorschauSkalierung);

                var nextReplacements =
                    new List<ObjectViewModel>();
                foreach (var replacement in replacements)
                {
                    var overlap =
                        BoardRecessProfile.CoveredArea(
                            BoardRecessProfile.InBoardMm(
                                replacement,
                                board.VorschauSkalierung),
                            cutArea);
                    // Never split an object at an incidental tangent.
                    const double splitThreshold = 35;
                    if (overlap is null ||
                        RecessOverlapWidth.Measure(
                            cutArea, overlap) < splitThreshold)
                    {
                        nextReplacements.Add(replacement);
                        continue;
                    }

                    var split = BoardGeometryEdit.SplitRecessAtObject(
                        board,
                        replacement,
                        objectItem);
                    nextReplacements.AddRange(split.Item1);
                    if (split.Item3 is not null)
                        objectSplitNotices.Add(split.Item3);
                }

                replacements = nextReplacements;
            }
        if (!easyMode)
            RecessExternalAccess.Validate(
                board, replacements, drawnPoints ?? [], contour.Geometry());
        // Every end limit must contain every final piece; otherwise the whole placement is
        // rejected before the board is changed.
        foreach (var limit in endLimits ?? [])
            foreach (var replacement in replacements)
                if (!ContourAreaContainment.Contains(
                        limit, BoardRecessProfile.InBoardMm(
                            replacement, board.VorschauSkalierung), .015))
                    throw new ArgumentException(
                        "Griffmulde nicht ausgeführt: Ein nachfolgender Schnitt "
                        + "würde das innen gesetzte Ende über die "
                        + "Objektkontur hinausführen.");
        // The layout is captured before any object is added, so a single undo removes all the
        // pieces together.
        var oldHistory = CaptureLayout();
        var firstPlaced = (ObjectViewModel?)null;
        foreach (var replacement in replacements)
        {
            // The recess attaches to whatever object was selected before placement; the selection
            // changes only after the loop.
            var inherited = AttachRecessToObject(
                board, replacement, SelectedBoardObject);
            firstPlaced ??= inherited;
            board.Objekte.Add(replacement);
        }
        ErkannteObjekte.Add(detected);
        SelectLayoutItems(replacements, replacements.FirstOrDefault());
        CommitLayoutEdit(oldHistory);
        // An empty list is still committed, so removing the inner area by splitting stays
        // undoable, as the message says.
        Status = replacements.Count == 0
            ? "Der innenliegende Griffmuldenbereich wurde beim "
              + "automatischen Trennen entfernt · Rückgängig möglich."
            : replacements.Count > 1
                ? "Griffmulde am Objekt getrennt · "
                  + $"{replacements.Count} äußere Teile · je 10 mm innen · R5."
                : firstPlaced is null
                    ? "Griffmulde platziert."
                    : $"Griffmulde „{firstPlaced.Name}“ platziert · "
                      + "unabhängig verschiebbar und drehbar.";
        // In easy mode this replaces the placement message, but split notices are still appended
        // after it.
        if (easyMode)
            Status = "Easy-Griffmulde gesetzt · Boardkonturregel "
                     + "mit 2,5 mm Überstand nach außen · "
                     + "ohne automatische Objektschnitte.";
        if (objectSplitNotices.Count > 0)
            Status += " Hinweis: " +
                      string.Join(" ", objectSplitNotices.Distinct());
        return true;
    }

    internal bool EditRecess(
        ObjectViewModel item,
        ParametricFigureDefinition definition,
        bool rebuildContour,
        bool? monitorConflicts = null,
        double? labelFontSizePt = null)
    {
        if (SelectedBoard is not { } board) return false;
        // Depth is checked before either path, so a rebuild never starts with an invalid depth.
        if (!BoardRecessProfile.IsValidDepth(
                definition.DepthMm, board.MaximumDepth))
            throw new ArgumentException(
                $"Die Griffmuldentiefe muss in 5-mm-Schritten zwischen 10 und "
                + $"{board.MaximumDepth} mm liegen.");

        if (rebuildContour)
        {
            var rebuilt = CreateRecessReplacement(
                board,
                item,
                definition);
            // The Grifffmuldendialog's conflict and font controls still work
            // after the contour is rebuilt through the ordinary replacement.
            if (monitorConflicts is { } monitor)
                rebuilt.ConfigureObjectConflicts(monitor);
            if (labelFontSizePt is { } fontSize)
                rebuilt.ConfigureLabelFont(fontSize);
            return CommitBoardObjectReplacement(
                board, item, rebuilt);
        }

        var oldPolygon = item.Polygone[0];
        // When depth, conflict monitoring and font size are all unchanged, nothing is replaced and
        // no history entry is written. A null option counts as unchanged.
        if (oldPolygon.DepthMm == definition.DepthMm &&
            (monitorConflicts is not { } checkedMonitor ||
             checkedMonitor == !item.IgnoreObjectConflicts) &&
            (labelFontSizePt is not { } checkedFontSize ||
             checkedFontSize == oldPolygon.LabelFontMaximumPt))
            return true;

        var polygons = item.Polygone.ToArray();
        // Only the first polygon gets the new depth. Further polygons keep their own depths, such
        // as an automatic seam drop.
        polygons[0] = oldPolygon with
        {
            DepthMm = definition.DepthMm,
            IgnoreObjectConflicts = monitorConflicts is { } requestedMonitor
                ? !requestedMonitor
                : oldPolygon.IgnoreObjectConflicts
        };
        var oldFigure = item.Figure;
        var adjustedFigure = oldFigure is null
            ? null
            : oldFigure with
            {
                DepthMm = definition.DepthMm
            };
        // Rotation and the photo and group links are copied by hand because the constructor does
        // not take them; leaving one out would detach the recess from its group.
        var replacement = new ObjectViewModel(
            item.Name,
            item.Kontur,
            item.X,
            item.Y,
            item.VorschauBreite,
            item.VorschauHoehe,
            item.BreiteMm,
            item.HoeheMm,
            polygons,
            item.Quelldatei,
            item.Referenz,
            item.MmPerPixel,
            adjustedFigure)
        {
            Rotation = item.Rotation,
            PhotoOrigin = item.PhotoOrigin,
            TouchGroup = item.TouchGroup,
            ArrangementGroup = item.ArrangementGroup
        };
        if (labelFontSizePt is { } directFontSize)
            replacement.ConfigureLabelFont(directFontSize);
        return CommitBoardObjectReplacement(
            board, item, replacement);
    }
    internal static ObjectViewModel CreateRecessReplacement(
        BoardViewModel board,
        ObjectViewModel item,
        ParametricFigureDefinition definition,
        Vector? draggedLengthAxis = null,
        bool closeAtContour = true)
    {
        // Only a length change along a dragged axis takes this path: the width must match the
        // stored width within 0.0001 mm and the length must differ by more than 0.0001 mm. A width
        // change, or no real length change, falls through to a full rebuild.
        if (draggedLengthAxis is { } lengthAxis &&
            item.Figure is { } oldFigure &&
            Math.Abs(
                definition.WidthMm -
                (item.HasCutRecessContour
                    ? item.HoeheMm
                    : oldFigure.WidthMm)) < 0.0001 &&
            Math.Abs(
                definition.LengthMm -
                (item.HasCutRecessContour
                    ? item.BreiteMm
                    : oldFigure.LengthMm)) > 0.0001)
        {
            var pose = BoardGeometryEdit.PolygonTransform(
                item, board.VorschauSkalierung);
            // The delta is measured against the length that is shown: BreiteMm for a cut contour,
            // the figure length otherwise. The two compare clauses above use the same choice.
            var delta = definition.LengthMm -
                        (item.HasCutRecessContour
                            ? item.BreiteMm
                            : oldFigure.LengthMm);
            // The new length never falls below twice the corner radius plus 0.1 mm, so both
            // rounded ends still fit. Example: width 24 with no corner radius gives radius 12, so
            // the floor is 24.1 mm even if the drag shrinks the length further.
            var resizedFigure = oldFigure with
            {
                LengthMm = Math.Max(
                    2 * (oldFigure.CornerRadiusMm ??
                         oldFigure.WidthMm / 2) + 0.1,
                    oldFigure.LengthMm + delta),
                DepthMm = definition.DepthMm
            };
            // The polygons are taken into board millimetres, and every vertex on the dragged half
            // moves out along the axis by the length change, so the opposite end stays in place
            // and the straight middle grows or shrinks.
            var stretch = resizedFigure.LengthMm - oldFigure.LengthMm;
            var extent = BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung).Bounds;
            var middle = extent.TopLeft + new Vector(extent.Width / 2, extent.Height / 2);
            var oldPolygons = item.Polygone.Select(
                polygon => polygon with
                {
                    Contour = new ClosedPolyline(BoardGeometryEdit.TransformPolygon(polygon.Contour, pose).Vertices
                        .Select(vertex => Vector.Multiply(vertex.Position - middle, lengthAxis) > 0
                            ? vertex with { Position = vertex.Position + lengthAxis * stretch }
                            : vertex))
                }).ToArray();
            var modified = BoardGeometryEdit.Placement(
                board, item.Name, oldPolygons, item, resizedFigure);
            modified.SetAutomaticRecessDepth(item.AutomaticRecessDepth);
            return modified;
        }

        // A cut contour or a recess without a figure cannot be regenerated from its parameters, so
        // it is scaled instead, keeping each polygon's own depth.
        if (item.Figure is null || item.HasCutRecessContour)
        {
            if (!double.IsFinite(definition.LengthMm) ||
                !double.IsFinite(definition.WidthMm) ||
                definition.LengthMm <= 0 ||
                definition.WidthMm <= 0 ||
                definition.LengthMm > 2000 ||
                definition.WidthMm > 2000)
                throw new ArgumentException(
                    $"Länge und Breite müssen zwischen 0 und 2000 mm liegen.");
            return CreateScaledBoardObject(
                board,
                item,
                definition.LengthMm,
                definition.WidthMm,
                [.. item.Polygone.Select(source => source.DepthMm)],
                draggedRecessAxis: draggedLengthAxis);
        }

        var contour = ParametricFigureService.Create(definition);
        var detectedFigure = new DetectedObjectViewModel(
            item.Name,
            [item.Polygone[0] with
            {
                Contour = contour,
                DepthMm = definition.DepthMm,
                DepthStepMm = 5
            }],
            "",
            figure: definition);
        var replacement = CreateBoardReplacement(
            board,
            item,
            detectedFigure,
            detectedFigure.FotoKontur.Bounds.Size,
            false,
            false,
            0,
            draggedRecessAxis: draggedLengthAxis);
        // Without closeAtContour the rebuilt ends stay open. Rebuilding through
        // CreateRecessReplacement closes them unless a caller turns this off.
        return closeAtContour
            ? CloseRebuiltRecessEnds(board, replacement, definition)
            : replacement;
    }
}
