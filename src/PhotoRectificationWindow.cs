using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private Button _addPhotoObjects;
    private Func<int[], string> _transferPhotoSelection;
    private PhotoRectificationWindow _additionalPhotoSession;
    /// <summary>
    /// Step size for photo rotation. It has the same value as PhotoKeyboardRotationStep, so
    /// changing one alone gives pointer rotation and keyboard rotation different increments.
    /// </summary>
    const double PhotoRotationStep = 0.2;
    bool _pendingPhotoRotationUp, _pendingPhotoArrowRotation, _photoUpRepeated, _photoArrowRotation;
    private const double PhotoKeyboardRotationStep = 0.2;
    readonly System.Windows.Threading.DispatcherTimer _photoSaveTimer;
    bool _photoSavesCompleted, _photoSaveInitialized, _photoSaveDirty;
    System.Threading.Tasks.Task _photoSaveTask;
    /// <summary>
    /// Created with an initial and maximum count of one, so at most one holder of the gate runs at
    /// a time. Every WaitAsync or Wait must be paired with exactly one Release, or later saves
    /// block forever.
    /// </summary>
    readonly SemaphoreSlim _photoSaveGate = new(1, 1);
    PhotoSaveStamp _photoSaveStamp;
    BitmapSource _savedPhotoOriginal, _savedPhotoCorrected;
    string _savedPhotoImagePath;
    bool _initialContourCleanupDone, _contourCleanupQueued;
    /// <summary>
    /// Held as a compile-time constant, so any assembly that reads it gets the value baked in when
    /// it is built.
    /// </summary>
    internal const int CurrentContourCleanupVersion = 33;
    private readonly ToggleButton _closeOpening;
    private readonly Path _openingStartMarker;
    /// <summary>
    /// Null while no opening start has been picked. When set, it pairs the dot index with the world
    /// position captured at that moment.
    /// </summary>
    private (int dot, Point world)? _openingStart;
    bool _manualConvexOpening;
    private const double ThreePointGripDiameterMm = 1.5;
    private readonly Path _constructionAnchor;
    private readonly DispatcherTimer _constructionAnchorTimer;
    private readonly ToggleButton _insertContourNode;
    private readonly ToggleButton _deleteContourNode;
    private readonly Button _convexClose;
    private readonly TextBox _cornerRadiusInput;
    private const double CornerSelectionDiameterMm = 4;
    private CornerViewHold _cornerViewHold;
    private readonly Canvas _canvas;
    private readonly ScrollViewer _viewport;
    private readonly Canvas _referenceOverlay;
    private readonly Viewbox _view;
    private readonly TextBlock _status;
    private readonly ToggleButton _selectedCrossSection;
    private double _selectedCrossSectionWidthMm;
    private bool _crossSectionCanConfirm;
    private (BinaryPolygonRecognition.RecognizedObject objectData, double left, double right, double unitDistance, double unitLeft)? _selectedCrossSectionState;
    private readonly List<Point> _corners = new();
    private (Point[] Corners, double Width, double Height)? _appliedReference;
    private readonly Button _rectify, _save, _frame, _clear, _swap, _referenceSize, _backToLayout;
    private readonly StackPanel _layoutActions;
    private BitmapSource _original;
    private RectifiedPhoto _corrected;
    private MonochromePhotoService.Result _monochrome;
    private readonly Image _preview;
    private readonly Slider _threshold;
    private readonly TextBlock _thresholdValue;
    private readonly DispatcherTimer _depthInputTimer;
    private int[] _depthInputObjectIds;
    private string _depthInput;
    private System.Threading.CancellationTokenSource _previewCancellation;
    private readonly DispatcherTimer _thresholdTimer;
    private bool _updatingPreview;
    private readonly DockPanel _thresholdBar;
    private readonly StackPanel _standardEditActions;
    private readonly ToggleButton _eraser;
    private readonly Slider _eraserSize;
    private readonly ToggleButton _drawOnPhoto;
    private readonly Slider _inkWidth;
    /// <summary>
    /// Each entry is one undoable erase or ink stroke, so undo pops a whole stroke rather than
    /// single points. The Black flag tells drawing (ink) from erasing within the same history.
    /// </summary>
    private readonly Stack<List<(Point Position, double Radius, bool Black)>> _erasures = new();
    private readonly Canvas _eraserOverlay;
    private readonly Ellipse _eraserOutline, _eraserContrastOutline;
    private Point? _erasePosition;
    private bool? _eraseHorizontal;
    /// <summary>
    /// Holds indices into _recognizedObjects, not object ids. An empty set means the single
    /// SelectedObject is the selection, as AdditionalPhotoSelection shows.
    /// </summary>
    private readonly HashSet<int> _frameSelection = new();
    private Rect? _deletionSelectionFrame;
    private Point? _selectionStart;
    private bool[] _hiddenObjectFills;
    private bool[] _useMatColor;
    private Brush _matBrush;
    private readonly CheckBox _showDimensions;
    private FolderCommandStrip _photoFolderCommands;
    private readonly CheckBox _dimensionVisibility;
    private readonly ToggleButton _measure;
    private Point? _measureStart, _measureEnd;
    private int? _measureStartSegment, _measureTargetId;
    private bool _measureForObjectDimensions, _measureCommitted;
    private readonly Canvas _measurement;
    private readonly ToggleButton _traceContour;
    private readonly List<Point> _tracePoints = new();
    private readonly Dictionary<int, Vector> _traceBends = new();
    private bool _traceSelected;
    private (int Group, Point Start, Vector Original, double ScreenScale)? _traceDrag;
    private readonly Stack<(int Point, int Bend, Vector Previous)> _traceMoves = new();
    private readonly ToggleButton _buildShape;
    private readonly ListBox _shapeCorners; private readonly ToggleButton _roundCorner; private readonly Canvas _shapeCornerLabels;
    private readonly List<double> _shapeRadii = new();
    private int _shapeTarget;
    private readonly ToggleButton _buildCircle, _buildRectangle, _buildTriangle, _buildPolygon;
    private readonly ComboBox _polygonSides;
    private readonly Button _waveButton;
    private readonly TextBlock _waveInfo;
    private ParametricFigureDefinition _waveDraft;
    private (int targetId, WaveStretchSelection selection)? _waveStretch;
    private readonly Button _waveStretchButton;
    private double? _measuredPhotoSlot;
    private (Point start, Point end)? _waveDrag;
    private (int part, Point start, Point grab)? _shapeDrag;
    private readonly Stack<(int Point, int Vertex, Point Previous)> _shapeMoves = new();
    private readonly List<(Point Start, Point Middle, Point End)> _openArcs = new();
    private readonly HashSet<int> _mergedArcs = new(), _deletedArcs = new();
    /// <summary>
    /// -1 means no arc is selected. Any valid value must be an index into _openArcs.
    /// </summary>
    private int _selectedArc = -1;
    private readonly Canvas _arcOverlay;
    /// <summary>
    /// -1 means no arc drag is in progress. It uses the same index space as _selectedArc.
    /// </summary>
    private int _arcDrag = -1;
    private Point _arcDragStart, _arcPointerStart, _arcGrabPoint; private readonly ToggleButton _threePointCurve;
    private readonly Path _tracePreview, _traceNodeMarkers;
    private Vector[] _objectOffsets;
    /// <summary>
    /// The ordinal comparer matches keys by exact characters and case, with no culture rules.
    /// </summary>
    private readonly Dictionary<string, int> _recognitionIds = new(StringComparer.Ordinal);
    int _nextPhotoObjectId;
    private int[] _objectIds;
    private double[] _cornerRadii;
    /// <summary>
    /// History is a list while redo is a stack. Each entry stores a factory that, when invoked,
    /// performs the inverse and returns the action that reapplies it. The optional object id ties
    /// the step to one object, and null marks a step that is not bound to an object.
    /// </summary>
    private readonly List<(int? ObjectId, Func<Action> Undo)> _objectHistory = new();
    private readonly Stack<(int? ObjectId, Func<Action> Undo, Action Restore)> _objectRedo = new();
    private readonly Stack<Action> _draftRedo = new();
    private readonly Button _undoObjectEdit, _redoObjectEdit, _copyObject, _pasteObject, _confirmSelectedDepths, _cutObject, _fillNarrowContour, _subtractShape, _mergeShape;
    private readonly ToggleButton _trimSegment;
    private readonly Slider _cutOverlap;
    private (int TargetId, Point? First)? _cut;
    private readonly CutPlacementPreview _cutPlacement;
    private readonly List<CopiedObject> _copiedObjects = new();
    private int[] _objectDepths;
    private bool[] _depthWasEdited;
    private int _maximumDepth, _framedObject;
    private (int Target, Point GrabPointer, Vector Original, double OriginalScale, Vector ResizeAxis, int ResizeMode)? _objectDrag;
    private Point _objectDragStartInViewport;
    private bool _objectDragStarted;
    private BinaryPolygonRecognition.RecognizedObject _rectangleDragStart;
    private RotationPointer _rotationPointer; private Vector[] _cutGroupDragOffsets; private (Point Center, Vector Normal)? _shapeSideDrag;
    /// <summary>
    /// The fill alpha of 36 out of 255 is about 14 % opacity, so the photo stays visible under the
    /// frame. With hit testing off, the frame never takes pointer input from the canvas beneath it.
    /// </summary>
    private readonly Rectangle _selectionFrame = new()
    {
        Stroke = System.Windows.Media.Brushes.DodgerBlue,
        StrokeThickness = 2,
        Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb( 36, 30, 144, 255)),
        Visibility = Visibility.Collapsed,
        IsHitTestVisible = false,
    };
    private readonly Button _undoErase, _undoInk;
    private readonly StackPanel _inkSettings;
    private readonly Button _recognize, _undoRecognition, _layoutExport;
    private PhotoReferenceOptions _photoReference;
    /// <summary>
    /// -1 means no object is selected. Callers that index _recognizedObjects must filter it out, as
    /// AdditionalPhotoSelection does.
    /// </summary>
    private int _selectedObject = -1;
    /// <summary>
    /// Starts as an empty list rather than null, so Count and index checks work before any
    /// recognition has run.
    /// </summary>
    private IReadOnlyList<BinaryPolygonRecognition.RecognizedObject> _recognizedObjects = new List<BinaryPolygonRecognition.RecognizedObject>();
    private double[] _objectScales;
    private double[] _heightRatios;
    private readonly Canvas _polygonLabels;
    private readonly Canvas _pendingRectangleLayer;
    /// <summary>
    /// Starts empty rather than null, so drawing code can loop over it without a null check.
    /// </summary>
    private Geometry[] _pendingRectangleOutlines = Array.Empty<Geometry>();
    private double _pendingRectangleUnit;
    private readonly Canvas _objectHandles;
    private readonly Dictionary<int, ObjectDrawing> _objectDrawings = new();
    private readonly Dictionary<int, Dictionary<string, double>> _photoBadgeFonts = new();
    int[] _drawnObjectIds = Array.Empty<int>();
    bool _objectRedrawPending;
    private bool _showCorrected;
    private bool _busyValue;
    private IDisposable _busyActivity;
    /// <summary>
    /// The zoom starts at 1, meaning no scaling. A zero zoom would make any division by it invalid.
    /// </summary>
    private double _width, _height, _zoom = 1;
    /// <summary>
    /// -1 means no corner or edge is being dragged. When a drag is active, the value is an index
    /// into _corners.
    /// </summary>
    private int _dragCorner = -1, _dragEdge = -1;
    private Point _edgeStart; private Point[] _edgeOriginal; private Point? _panStart; private Point _panOffset;
    private string _file;
    private bool _exportedInVisit;
    private bool _discardOnClose;
    private bool _closed;
    private bool _photoDialogOpen;
    private readonly bool _directPdfImport;
    private Expander[] _toolFolders;
    private Expander _contourCorrectionFolder;
    private bool _leavingPhotoSession;
    private bool _correctionNodeLimitReached;
    private CutTargetSelection<int>? _photoCutTargets;
    private readonly List<Point> _photoCutPoints = new();
    private Button _resetErasure;
    private readonly CheckBox _alignFloatingButtons;
    private readonly Grid _photoCommandWorkspace;
    private readonly Canvas _photoCommandFields;
    private bool _photoFloatingInitialized;
    /// <summary>
    /// The case-insensitive comparer makes command keys that differ only in letter case refer to
    /// the same floating command.
    /// </summary>
    private readonly Dictionary<string, (Border Frame, PhotoFloatingCommand Position)> _photoFloatingCommands = new(StringComparer.OrdinalIgnoreCase);
    string _photoFloatingProfile;
    Task _photoFloatingLoadTask;
    private readonly Dictionary<Func<Action>, string> _photoFloatingHistoryProfiles = new();
    bool _selectingImage;
    string _lastImageDirectory;
    private readonly TextBox _insertName;
    string _restoredInsertName;
    int? _restoredOrderSequence;
    string _restoredOrderStem;
    BoardViewModel _photoBoard;
    double? _restoredBoardLength, _restoredBoardWidth;
    BoardCornerSettings _restoredBoardCorners;
    private readonly BoardCornerControls _photoBoardCorners;
    private readonly TextBox _matLength, _matWidth;
    private readonly ComboBox _matThickness;
    private readonly ToggleButton _keepHandleGapOpen;
    private LocalRecognition _localRecognition;
    private (int? id, Point start, bool includeOnDrag)? _localRecognitionDrag;
    private (Rect original, Rect current, Point grab, Vector crop, BitmapSource source)? _localRecognitionResize;
    private bool _restoreLocalThreshold;
    private readonly Canvas _localRecognitionOverlay;
    private readonly Stack<List<(Point Position, double Radius, bool Black)>> _localErasures = new();
    private readonly Canvas _localEraserOverlay;
    private readonly Image _localMaskPreview;
    private readonly Rectangle _localRecognitionFrame;
    private readonly Path _localFrameGrips;
    private readonly ComboBox _localFillMode;
    private readonly StackPanel _localOptions;
    private readonly Button _confirmLocalRecognition;
    private readonly Path _localFillPreview;
    bool _refreshingLocalPreview, _localPreviewPending;
    private readonly Dictionary<int, Dictionary<string, StoredBoardPoint>> _photoBadgeAnchors = new();
    private PhotoMeasureLabelDrag _photoMeasureLabelDrag;
    private readonly Path _measurementContourMarker;
    private Point? _photoWheelFocus;
    private long _photoWheelFocusTick;
    private MouseButton? _photoPanButton;
    private readonly TextBlock _nextStepsText;
    private readonly PastePointerPosition _pastePointer;
    private string _sourceName;
    private string _photoEditPath;
    private readonly Dictionary<string, PhotoPersonalAction> _photoPersonalActions;
    private PersonalToolbarReordering _photoToolbarDragging;
    private readonly ToggleButton _photoProtection;
    private readonly CheckBox _measureProtection;
    private readonly CheckBox _showPhotoProtectionFrames;
    int _photoRedrawPause;
    bool _photoAreaScanAvailable;
    bool _additionalPhotoRegionScan, _additionalPhotoRegionScanCompleted, _returnToAdditionalPhotoRegionScan;
    private readonly RegionScanButton _objectRegionRecognition, _regionRecognition;
    bool _localRecognitionLeftDrag, _returnToRegionRecognition;
    private readonly List<Geometry> _rejectedFigureContours = new();
    private const double RepairWidthMm = 2.7;
    private readonly ToggleButton _repairContour;
    private readonly Path _repairPreview, _repairSnap;
    private List<Point> _repairPoints;
    private bool _repairDrawing, _repairPointerMoved;
    private Point _repairPointerStart;
    private int? _repairTargetId;
    private bool? _repairHorizontal;
    private Point _repairAxisOrigin;
    private bool _replacingPlacedPhotoObject;
    private Window _photoPropertiesDialog;
    private bool _placedPhotoReplacementQueued;
    private bool _articleIsInsert;
    private SavedTemplateSize _articleSize;
    private bool _templateLoaded;
    /// <summary>
    /// The table holds its keys weakly. An entry disappears once its history delegate is no longer
    /// referenced elsewhere, so it never keeps undo steps alive on its own.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Func<Action>, object> _scanEdits = new();
    private readonly ToggleButton _smoothContour;
    private readonly Slider _smoothAmount, _smoothWidth;
    private readonly StackPanel _smoothSettings;
    bool _smoothCalculationRunning;
    private SmoothingStroke _smoothStroke;
    private readonly Path _smoothingGuide, _smoothingNodes, _smoothingReferences;
    private readonly TextBox _replacementSplineWidth;
    private readonly StackPanel _replacementSplineControls;
    private readonly Button _replaceWithSpline, _measureSplineWidth;
    private SplineReplacementDraft _splineReplacement;
    private const double StampRectangleRadiusMm = 1.7;
    /// <summary>
    /// Twice the corner radius, so 2 × 1.7 = 3.4 mm. Any smaller side could not hold both rounded
    /// corners.
    /// </summary>
    private const double StampRectangleMinimumMm = StampRectangleRadiusMm * 2;
    private readonly ToggleButton _stampTool;
    private readonly ComboBox _stampShapeChoice;
    private readonly TextBox _stampDiameter, _stampWidth, _stampHeight;
    private readonly StackPanel _stampSettings;
    private FrameworkElement _stampDiameterRow, _stampWidthRow, _stampHeightRow;
    private bool _updatingStampControls;
    private bool _stampRightClickHandled;
    private StampMove _stampMove;
    private StampResize _stampResize;
    private readonly ToggleButton _valleyFill;
    private readonly Path _valleyCircle, _valleyCircleContrast;
    private double _valleyDiameterMm;
    private readonly Slider _valleyRange;
    private bool _valleyShortcutDown;
    /// <summary>
    /// Starts empty rather than null, so shortcut handling can loop over it before the tools are
    /// assigned.
    /// </summary>
    private ToggleButton[] _valleyShortcutTools = Array.Empty<ToggleButton>();
    private ValleyStroke _valleyStroke;
    private readonly Line _valleyStrokeGuide;
    private readonly CheckBox _showPhotoBackground, _showPhotoGrid, _showPhotoRotation;
    private readonly BoardGrid _photoGrid;
    private readonly PixelWasteReviewButton _wasteReview;
    private readonly HashSet<int> _wasteIds = new(), _keptWasteIds = new(), _pendingAreaReviewIds = new();
    private bool _areaReviewOnly, _restoringWasteReview;
    private bool _pixelReviewCompleted;
    private bool _returnedFromLayout;
    private bool _correctionColorConfirmed;
    private Point? _waveStretchFrameStart;
    private bool _workflowChoiceMade, _workflowAuxiliaryStyled;
    private System.Windows.Controls.Primitives.ButtonBase _nextWorkflowButton;
}
