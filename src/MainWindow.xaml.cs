using System.IO;
using System.Text.Json;
using System.Threading;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ShadowBoardDesigner;

public partial class MainWindow : Window
{
    private bool _alignWithoutConflictFrames;
    private (BoardViewModel Board, (ObjectViewModel, Point)[] Group, StoredBoardGuide Guide, double Scale,
        AlignmentGuideMovementLimit Limit)? _dragGuideLimit;
    private bool _dragEnteringBoard;
    private MainWindowViewModel.LayoutState _boardSizeBeforeEdit;
    private ExternalCadSession _externalCad;
    private BoardViewModel? _cadBoard;
    private bool _changingCad;
    private bool _cadRequestedState;
    private LibreCadDocumentMonitor _cadDocumentMonitor;
    private DispatcherTimer? _cadDocumentTimer;
    private (int ProcessId, string Title, bool Saved)? _cadDocumentHint;
    private (int ProcessId, bool Modified)? _previousCadDocumentTitle;
    private CancellationTokenSource? _cadExitCancellation;
    private ExternalCadSession _closedCadSession;
    private FileSystemWatcher? _cadWatcher;
    private DispatcherTimer? _cadReloadTimer;
    private bool _cadSaveDetected;
    private DragConflictGeometry _dragConflictGeometry;
    private CustomerProgramUpdates.Release _customerUpdate;
    private bool _checkingCustomerUpdates;
    private bool _initialCustomerUpdateChecked;
    private CutTargetSelection<ObjectViewModel> _boardCutTargets;
    private MainWindowViewModel.LayoutState _dimensionEdit;
    private (BoardViewModel, ObjectViewModel, Point, Vector)? _figureResize;
    private ObjectViewModel? _figureResizeCandidate;
    private const double FloatingCommandGridStep = 10;
    private Rectangle? _floatingPositionGrid;
    private string? _floatingProfile;
    private Task? _floatingLoadTask;
    private FolderCommandStrip _folderCommandStrip;
    private int _folderSelectionGroups;
    private BoardViewModel? _depthLabelDisplayBoard;
    private bool _bindingToolActive;
    private GeometrySession _geometryTool;
    private bool _boardMergeBusy;
    private (BoardViewModel, double)? _measuredBoardSlot;
    private bool _intelligentArrangementRunning;
    private BoardViewModel? _labelBoard;
    private LabelDrag _labelDrag;
    private LabelEntry _labelEntry;
    private MeasureLabelDrag _measureLabelDrag;
    private (GeometrySession Session, Point Point)? _objectLinePreview;
    private bool _objectLineRightHandled;
    private const string ObjectMovementLockedHint = "Zum Verschieben den Ordner „Objekte anordnen“ öffnen.";
    private PersonalToolbarReordering _personalToolbarDragging;
    private bool _recessFreehand;
    private CurveDrag _recessCurveDrag;
    private DispatcherTimer? _recessPreviewTimer;
    private bool _recessRightClickHandled;
    private bool _personalSurfaceMenuInitialized;
    private bool _generatingMeasureBadges;
    private const double PhotoAlignmentMarginMm = 10;
    private readonly Services.PastePointerPosition _pastePointer;

    private (BoardViewModel Board, Point Start, Point End, bool FullBoard)? _boardSelection;
    private bool _importingCadBoard;
    private MainWindowViewModel.LayoutState _layoutBeforeDrag;
    private (ObjectViewModel, Point, Vector, bool, ParametricFigureDefinition, bool, bool)? _recessResize;
    private ObjectViewModel? _recessResizeCandidate;
    private ObjectViewModel? _drag;
    private Canvas? _dragCanvas;
    private Point _startMouse;
    private Point _dragStartInViewport;
    private bool _dragStarted;
    private BoardViewModel? _depthLabelDragBoard;
    private Point? _selectedObjectClick;
    private BoardViewModel? _pendingIncrementalUp;
    private (bool, Vector)? _dragAxisLock;
    private RotationDrag _rotationDrag;
    private BoardViewModel? _recessBoard;
    private bool _recessSpline;
    private bool? _recessPlacementHorizontal;
    private bool _closingAfterPreferences;
    private bool _closingSession;
    private bool _incrementalUpRepeated;

    /// <summary>
    /// Conflict frames count only when both distance monitoring and placement control are on and no
    /// board alignment is running.
    /// </summary>
    private bool RespectArrangementFrames => !_alignWithoutConflictFrames &&
                                             DataContext is MainWindowViewModel main &&
                                             main.DistanceMonitoringEnabled &&
                                             main.PlacementControlEnabled;
    private void RunBoardAlignment(Action align)
    {
        // Old state is saved so a nested alignment call restores the outer mode rather than
        // switching frames back on.
        bool oldAlignmentMode = _alignWithoutConflictFrames;
        Visibility oldClearanceVisibility = ClearanceOverlay.Visibility;
        _alignWithoutConflictFrames = true;
        ClearanceOverlay.SetCurrentValue(VisibilityProperty, Visibility.Hidden);
        try { align(); }
        finally
        {
            _alignWithoutConflictFrames = oldAlignmentMode;
            ClearanceOverlay.SetCurrentValue(VisibilityProperty, oldClearanceVisibility);
            // The overlay is cleared even if the alignment throws, so no clearance shapes from the
            // skipped frames stay visible.
            ClearanceOverlay.Clear();
        }
    }

    /// <summary>
    /// Returns null when nothing needs splitting; callers then keep their original groups.
    /// </summary>
    private ObjectViewModel[][]? UpperAlignmentFallback(
        BoardViewModel board,
        ObjectViewModel[][] groups,
        (ObjectViewModel Object, Point Offset, double Angle, Rect Bounds)[] placements,
        out HashSet<ObjectViewModel> independent)
    {
        independent = [];
        var topObjects = board.Objekte.Where(item =>
            !item.IsFingerRecess && !item.IsThroughCut).ToArray();
        // A board holding only finger recesses and through cuts has no upper layer to correct.
        if (topObjects.Length == 0) return null;
        // Lowest bottom edge of the upper layer, in display units.
        double lowest = topObjects.Max(item => item.DisplayY + item.DisplayHeight);
        var correctedGroups = groups.ToList();
        var movingObjects = correctedGroups.SelectMany(group => group).ToHashSet();
        // Each placement's bounds are shifted by its offset, giving the area the group will occupy
        // after the move.
        var movedBounds = placements.Select(placement =>
        { var bounds = placement.Bounds; bounds.Offset(placement.Offset.X, placement.Offset.Y); return bounds; }).ToArray();
        foreach (var candidate in PlacementGroups(board,
            board.Objekte.ToHashSet(), automaticColumns: true))
        {
            // Groups already being moved, or holding lower-layer objects, are not added a second
            // time.
            if (candidate.Any(movingObjects.Contains) || !candidate.All(IsUpperLayerObject)) continue;
            var bounds = ObjectBounds(candidate);
            // The largest frame of the group, scaled to the preview and doubled, since both the
            // standing and the moving object keep their own frame; a 3 mm frame at scale 2
            // inflates by 12 on each side.
            double clearance = candidate.Max(BoardClearanceCheck.ObjectFrameMm) * board.VorschauSkalierung * 2;
            bounds.Inflate(clearance, clearance);
            // Standing upper groups that the moved bounds would touch join the correction so they
            // can shift too.
            if (movedBounds.Any(bounds.IntersectsWith)) correctedGroups.Add(candidate);
        }

        var upperGroups = new List<ObjectViewModel[]>();
        foreach (var group in correctedGroups)
        {
            // Mixed groups are passed through unchanged and never marked independent.
            if (!group.All(IsUpperLayerObject)) { upperGroups.Add(group); continue; }
            // A single upper object is already as small as a group can be, so it counts as
            // independent as it is.
            if (group.Length == 1) { upperGroups.Add(group); independent.UnionWith(group); continue; }
            // Without automatic columns a group may fall apart into its real placement groups;
            // only a split into two or more marks its members independent.
            var splitGroups = PlacementGroups(board, group.ToHashSet(),
                automaticColumns: false).ToArray();
            if (splitGroups.Length >= 2)
            {
                upperGroups.AddRange(splitGroups);
                independent.UnionWith(group);
            }
            else upperGroups.Add(group);
        }
        return independent.Count > 0 ? upperGroups.ToArray() : null;
    }

    private Vector StopTranslationAtGuide(BoardViewModel board, Vector desired, Vector? current = null)
    {
        var guide = board.AlignmentGuide;
        // No guide or an empty drag group drops the cached limit, so a later guide is never
        // checked against a stale group.
        if (guide is null || _dragGroup.Length == 0)
        {
            _dragGuideLimit = null;
            return desired;
        }
        // Rebuilding the movement limit is skipped only while board, group array instance, guide
        // and preview scale are unchanged; the group comparison is by reference, so a new group
        // array always forces a fresh limit.
        if (_dragGuideLimit is not { } cached || !ReferenceEquals(cached.Board, board) ||
            cached.Group != _dragGroup || cached.Guide != guide || cached.Scale != board.VorschauSkalierung)
            _dragGuideLimit = (board, _dragGroup, guide, board.VorschauSkalierung,
                new AlignmentGuideMovementLimit(board, _dragGroup));
        var limit = _dragGuideLimit.Value.Limit;
        // With a current position the clamp is taken from where the group already stands,
        // otherwise from the drag start.
        return current is { } position ? limit.ClampFromCurrent(desired, position) : limit.Clamp(desired);
    }
}
