using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class MainWindow : Window
{
    readonly HashSet<BoardViewModel> _displayInitializedBoards = new();
    ObjectViewModel[] _cadObjects = Array.Empty<ObjectViewModel>();
    BoardLabelViewModel[] _cadLabels = Array.Empty<BoardLabelViewModel>();
    StoredBoardLine[] _cadLines = Array.Empty<StoredBoardLine>();
    readonly CancellationTokenSource _updateClosing = new();
    readonly Dictionary<string, (Border frame, FloatingCommand state)> _floatingCommands = new();
    readonly Dictionary<string, PersonalAction> _personalActions = new();
    (ObjectViewModel, Point)[] _dragGroup = Array.Empty<(ObjectViewModel, Point)>();
    readonly List<Point> _recessPoints = new();
    readonly DispatcherTimer _layoutDepthTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };
    ObjectViewModel[] _layoutDepthTargets = Array.Empty<ObjectViewModel>();
    string _layoutDepthText = "";

    public bool DepthAnnotationsVisible => (bool)GetValue(DepthAnnotationsVisibleProperty);

    public bool ObjectColorsVisible => (bool)GetValue(ObjectColorsVisibleProperty);

    public MainWindow()
    {
        InitializeComponent();
        CustomerCodesButton.Visibility = AppDistribution.IsCustomer ? Visibility.Collapsed : Visibility.Visible;
        CustomerOrdersButton.Visibility = AppDistribution.IsCustomer ? Visibility.Collapsed : Visibility.Visible;
        InitializeCustomerUpdates();
        if (AppDistribution.IsCustomer)
            BoardSendButton.ToolTip = "Freigabe-PDF und geschützte Boarddatei speichern; verschlüsselten Auftrag an Nordwerk Service übergeben.";
        InterfaceLanguage.PreserveDrawingText(BoardSurface);
        PreviewKeyDown += CancelActiveBoardTool;
        Loaded += (_, _) => (DataContext as MainWindowViewModel)?.StartBoardWorkTiming();
        Closed += (_, _) => (DataContext as MainWindowViewModel)?.StopBoardWorkTiming();
        BoardSurface.PreviewMouseLeftButtonDown += BeginMeasureLabelDrag;

        // Der Ordner „Ansicht“ steht immer am Ende der Werkzeugleiste.
        if (BoardToolSidebar.Children.OfType<Expander>().FirstOrDefault(folder => Equals(folder.Header, "Ansicht")) is { } viewFolder)
        {
            // Removing and re-adding moves the folder to the end of the sidebar children.
            BoardToolSidebar.Children.Remove(viewFolder);
            BoardToolSidebar.Children.Add(viewFolder);
        }

        _pastePointer = new PastePointerPosition(BoardSurface);
        Style editButtonStyle = (Style)FindResource("StandardEditButtonStyle");
        foreach (Button button in StandardCommandBar.Children.OfType<Button>()
            .Where(button => button.Tag is "Undo" or "Redo" or "Copy" or "Paste"))
        {
            button.Style = editButtonStyle;
            button.ClearValue(FrameworkElement.WidthProperty);
            button.ClearValue(FrameworkElement.HeightProperty);
            button.ClearValue(FrameworkElement.MarginProperty);
        }

        LastUsedButton.Enable(this);
        ToolFolderColors.Enable(BoardToolSidebar);
        ToolFolderColors.Enable(BoardFixedTools);
        InitializePhotoImportColor();
        (Application.Current as App)?.UserPreferences?.Track(this, "BoardEditor");
        // Reordering is enabled after the folder is moved so it starts from the final order.
        foreach (Expander folder in BoardToolSidebar.Children.OfType<Expander>())
            ToolFolderReordering.Enable(BoardToolSidebar, folder);
        InitializeArrangementButtons();
        InitializeGeometryTools();
        InitializeBoardDimensions();
        SuggestRecessRadiusOnWidthChange(RecessPlacementWidth, RecessPlacementRadius);
        if (BoardSurface.Parent is UIElement panSurface) BoardSurface.AttachPanSurface(panSurface);
        InitializeCadWorkspace();
        InitializeCommandFields();
        InitializeFolderCommandStrip();
        InitializeRecessFreeform();

        BoardSurface.PreviewMouseLeftButtonDown += RecessPointDown;
        PreviewMouseDown += RecessSplineDoubleClick;
        PreviewMouseDown += RecessRightDown;
        PreviewMouseUp += RecessRightUp;
        Deactivated += (_, _) => _recessRightClickHandled = false;
        BoardSurface.PreviewMouseLeftButtonDown += LabelPointDown;
        BoardSurface.PreviewMouseLeftButtonDown += BoardSelectionClick;
        BoardSurface.MouseLeftButtonDown += BeginBoardSelection;
        BoardSurface.MouseMove += MoveBoardSelection;
        BoardSurface.MouseLeftButtonUp += EndBoardSelection;
        // Registered on the board content so it runs before the viewport's own menu, which marks the
        // click handled.
        BoardSurface.Child.MouseRightButtonUp += BoardClipboardMenu;
        BoardSurface.LostMouseCapture += (_, _) =>
        {
            // Capture lost by other means, such as focus change, drops the frame; the check skips
            // the case where the surface still holds capture.
            if (!BoardSurface.IsMouseCaptured) ClearBoardSelectionFrame();
        };
        BoardSurface.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not MainWindowViewModel vm) return;
            // Escape first cancels an open selection frame and only on a second press clears
            // object, line and surface selection.
            if (_boardSelection.HasValue)
            {
                ClearBoardSelectionFrame();
                BoardSurface.ReleaseMouseCapture();
                e.Handled = true;
                return;
            }

            BoardViewModel? board = vm.SelectedBoard;
            // Leaves Escape unhandled when nothing is selected so other handlers can use it.
            if (vm.SelectedBoardObjects.Count == 0 && !vm.IsBoardSurfaceSelected && board?.SelectedDrawingLine == null) return;
            if (board != null) board.SelectedDrawingLine = null;
            vm.IsBoardSurfaceSelected = false;
            vm.SelectedBoardObject = null;
            e.Handled = true;
        };
        BoardSurface.MouseMove += (_, _) => QueueRecessPreview();
        BoardSurface.MouseLeave += (_, _) => QueueRecessPreview();
        ClearanceOverlay.Viewport = BoardSurface;
        BoardSurface.SegmentWidthMeasured += (item, width) => (DataContext as MainWindowViewModel)?.ApplyMeasuredBoardWidth(item, width);
        BoardSurface.ViewChanged += (_, _) =>
        {
            // Any view change while measuring ends recess placement; label and geometry tools also
            // stop when the fitted board changes.
            if (_recessBoard != null && BoardSurface.IsMeasuring) FinishRecessPlacement(false);
            if (_labelBoard != null && (!ReferenceEquals(_labelBoard, BoardSurface.FitKey) || BoardSurface.IsMeasuring))
                FinishLabelPlacement(!BoardSurface.IsMeasuring);
            if (_geometryTool is { } tool && (!ReferenceEquals(tool.Board, BoardSurface.FitKey) || BoardSurface.IsMeasuring))
                StopGeometryTool(!BoardSurface.IsMeasuring);
            PositionLabelEntry();
            QueueRecessPreview();
            ClearanceOverlay.ViewChanged();
            BoardMeasureButton.Content = BoardSurface.IsMeasuring && !BoardSurface.IsDimensioning ? "Messen beenden" : "Messen";
            if (BoardSurface.IsMeasuring && !BoardSurface.IsDimensioning)
                BoardMeasureButton.Background = ActiveToolColors.Fill;
            else
                BoardMeasureButton.SetCurrentValue(Control.BackgroundProperty,
                    ToolFolderColors.GetButtonFill(BoardMeasureButton) ?? Brushes.LightBlue);
            LastUsedButton.SetIsLastUsed(BoardMeasureButton, BoardSurface.IsMeasuring && !BoardSurface.IsDimensioning);
            BoardDimensionButton.Content = BoardSurface.IsDimensioning ? "Bemaßen beenden" : "Bemaßen";
        };

        // Registered with handledEventsToo so recess keys still arrive after other handlers mark
        // the event handled.
        AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(RecessKeyDown), true);
        PreviewKeyDown += LabelKeyDown;
        PreviewKeyDown += LayoutDepthKeyDown;
        PreviewKeyDown += LayoutShortcut;
        PreviewKeyUp += CompleteIncrementalUp;
        PreviewKeyUp += RecessAxisKeyUp;
        Deactivated += (_, _) => _pendingIncrementalUp = null;
        _layoutDepthTimer.Tick += (_, _) => FinishLayoutDepth();
        Closed += (_, _) => ClearLayoutDepth();
        Closing += OnClosing;
    }

    void ToggleMeasureBadges(object sender, RoutedEventArgs e)
    {
        // The guard stops re-entry while badge generation toggles the button itself.
        if (_generatingMeasureBadges || DataContext is not MainWindowViewModel { SelectedBoard: { } board }) return;
        bool visible = MeasureBadgeVisibilityButton.IsChecked == true;
        ShowBoardDimensions.IsChecked = visible;
        // Badges are generated lazily on first show, and only for boards that have objects.
        if (visible && !board.MeasureBadgesGenerated && board.Objekte.Count > 0) GenerateMeasureBadges(sender, e);
        RefreshMeasureBadgeButton();
    }

    void RefreshMeasureBadgeButton() => MeasureBadgeVisibilityButton.Content = "Frästiefe ein oder ausblenden";

    void ObjectColorVisibilityChanged(object sender, RoutedEventArgs e) =>
        SetValue(ObjectColorsVisibleProperty, sender is CheckBox { IsChecked: true });

    void EditCustomerDetails(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm) new CustomerWelcomeWindow(vm, false) { Owner = this }.ShowDialog();
    }

    internal void ShowBoardLayout(bool showObjectAnnotations = false)
    {
        WindowState = WindowState.Maximized;
        if (showObjectAnnotations)
        {
            (DataContext as MainWindowViewModel)?.EnableDistanceMonitoringAfterImport();
            ShowBoardDimensions.IsChecked = true;
            ObjectArrangementFolder.IsExpanded = true;
        }
        RefreshDepthLabelVisibility();
        if (DataContext is MainWindowViewModel { SelectedBoard: { } board })
        {
            // Depth label updates are switched on before the refresh so the labels are built for
            // the selected board.
            board.SetDepthLabelUpdatesEnabled(true);
            board.UpdateDepthLabels();
        }
        BoardSurface.Fit();
        Activate();
    }

    internal void ShowExportConflictReview(BoardViewModel board)
    {
        ShowBoardLayout(false);
        // The review area always includes the whole preview board and grows to take in conflicting
        // objects and conflict locations beyond its edges.
        Rect bounds = new(0d, 0d, board.VorschauBreite, board.VorschauHoehe);
        foreach (ObjectViewModel item in board.Objekte.Where(item => item.HasExportClearanceConflict))
        {
            Rect itemBounds = item.EffectiveDisplayGeometry.Bounds;
            // Object geometry is local, so it is offset by the display position before the union.
            itemBounds.Offset(item.DisplayX, item.DisplayY);
            bounds.Union(itemBounds);
        }
        foreach (Geometry location in board.ExportConflictLocations)
            bounds.Union(ConflictLocationDrawing.Bounds(location, board.VorschauSkalierung));
        BoardSurface.FitReviewBounds(bounds);
    }

    void FitBoardClick(object sender, RoutedEventArgs e)
    {
        BoardSurface.Fit();
        BoardSurface.Focusable = true;
        BoardSurface.Focus();
        if (DataContext is MainWindowViewModel vm) vm.Status = "Board vollständig und mittig in die Arbeitsfläche eingepasst.";
    }

    void BeginBoardSelection(object sender, MouseButtonEventArgs e)
    {
        // Frame selection starts only when no other board tool (recess, resize, geometry, label,
        // measuring) is active and nothing holds the mouse capture.
        if (_recessBoard != null || IsObjectResizing || _geometryTool != null || _labelBoard != null ||
            BoardSurface.IsMeasuring || Mouse.Captured != null ||
            DataContext is not MainWindowViewModel { SelectedBoard: { } board } vm) return;

        Point start = e.GetPosition(BoardSurface);
        bool adding = OrthogonalInput.IsHeld;
        // Without the add modifier the old selection, layout depth entry and selected line are
        // cleared on press, so a plain click on empty board deselects everything.
        if (!adding)
        {
            ClearLayoutDepth();
            vm.SelectLayoutItems(Array.Empty<ObjectViewModel>(), null);
            board.SelectedDrawingLine = null;
        }
        // If capture fails no selection state is stored, so move and up events are ignored.
        if (!BoardSurface.CaptureMouse()) return;
        BoardSurface.Focusable = true;
        BoardSurface.Focus();
        // The start point is stored twice: in canvas coordinates for drawing the frame and in
        // surface coordinates for the drag threshold test.
        _boardSelection = (board, e.GetPosition(BoardSelectionCanvas), start, adding);
        e.Handled = true;
    }

    void MoveBoardSelection(object sender, MouseEventArgs e)
    {
        if (_boardSelection is not { } selection) return;
        Point current = e.GetPosition(BoardSurface);
        bool dragging = IsBoardSelectionDrag(selection.Item3, current);
        Rect frame = new(selection.Item2, e.GetPosition(BoardSelectionCanvas));
        BoardSelectionFrame.Visibility = dragging ? Visibility.Visible : Visibility.Collapsed;
        // Der Rahmen bleibt unabhängig vom Zoom eine Vorschaueinheit breit.
        double unit = BoardSurface.BoardPointToScreen(new Point(1d / selection.Item1.VorschauSkalierung, 0d)).X
            - BoardSurface.BoardPointToScreen(default).X;
        // Clamping the screen size of one preview unit at 0.02 caps the stroke at 50 units when
        // zoomed far out; at unit 0.5 the stroke is 2 so it still shows as one preview unit on
        // screen.
        BoardSelectionFrame.StrokeThickness = 1d / Math.Max(0.02, unit);
        BoardSelectionFrame.Stroke = Brushes.DeepSkyBlue;
        BoardSelectionFrame.Fill = new SolidColorBrush(Color.FromArgb(43, 0, 191, 255));
        BoardSelectionFrame.Width = frame.Width;
        BoardSelectionFrame.Height = frame.Height;
        Canvas.SetLeft(BoardSelectionFrame, frame.Left);
        Canvas.SetTop(BoardSelectionFrame, frame.Top);
        e.Handled = true;
    }

    void EndBoardSelection(object sender, MouseButtonEventArgs e)
    {
        if (_boardSelection is not { } selection) return;
        Point current = e.GetPosition(BoardSelectionCanvas);
        // The frame is cleared and capture released before any early return so a stale frame never
        // stays on screen.
        ClearBoardSelectionFrame();
        BoardSurface.ReleaseMouseCapture();
        e.Handled = true;
        // The board may have changed while the mouse was captured; in that case the frame is
        // dropped without touching the selection.
        if (DataContext is not MainWindowViewModel vm || vm.SelectedBoard != selection.Item1) return;

        // A release within the drag threshold is a click: with the add modifier held it changes
        // nothing, otherwise it hit-tests drawing lines and then the board surface.
        if (!IsBoardSelectionDrag(selection.Item3, e.GetPosition(BoardSurface)))
        {
            if (selection.Item4) return;
            vm.SelectedBoardObject = null;
            // Point-in-board testing uses the clip in BoardSelectionCanvas coordinates, which is
            // why current is taken from that canvas and not from BoardSurface.
            bool onBoard = selection.Item1.BoardPreviewClip?.FillContains(current) ?? false;
            // The hit pen is 12 screen pixels wide whatever the zoom; at Zoom 4 it is 3 board
            // units.
            Pen hitPen = new(Brushes.Black, 12d / BoardSurface.Zoom);
            StoredBoardLine? line = onBoard
                ? selection.Item1.DrawingLines.LastOrDefault(item => selection.Item1.DrawingPath(item).StrokeContains(hitPen, current))
                : null;
            selection.Item1.SelectedDrawingLine = line;
            vm.IsBoardSurfaceSelected = onBoard && line is null;
            if (line is not null)
            {
                vm.Status = line.IsSpline
                    ? "B-Spline ausgewählt · Entf löscht."
                    : $"Linie ausgewählt · {(line.End - line.Start).Length:0.##} mm · Entf löscht.";
                return;
            }
            if (vm.IsBoardSurfaceSelected) vm.Status = selection.Item1.Name + " ausgewählt.";
            return;
        }

        vm.IsBoardSurfaceSelected = false;
        selection.Item1.SelectedDrawingLine = null;
        Rect box = new(selection.Item2, current);
        ObjectViewModel[] hits = selection.Item1.Objekte.Where(item => IsInBoardSelection(item, box)).ToArray();
        // In add mode hits are merged with the existing selection; the last hit becomes the
        // primary item, or the old primary stays when nothing new was hit.
        IEnumerable<ObjectViewModel> chosen = selection.Item4 ? vm.SelectedBoardObjects.Union(hits) : hits;
        vm.SelectLayoutItems(chosen, hits.LastOrDefault() ?? (selection.Item4 ? vm.SelectedBoardObject : null));
        foreach (ObjectViewModel item in hits) item.ShowRotationGrip();
        vm.Status = $"{vm.SelectedBoardObjects.Count} Objekt(e) ausgewählt.";
    }

    void ClearBoardSelectionFrame()
    {
        _boardSelection = null;
        BoardSelectionFrame.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Uses the system drag thresholds so a small jitter during a click counts as a click, which
    /// selects lines or the board surface, not as a frame drag.
    /// </summary>
    static bool IsBoardSelectionDrag(Point start, Point current) =>
        Math.Abs(current.X - start.X) >= SystemParameters.MinimumHorizontalDragDistance ||
        Math.Abs(current.Y - start.Y) >= SystemParameters.MinimumVerticalDragDistance;

    internal static bool IsInBoardSelection(ObjectViewModel item, Rect box)
    {
        Rect bounds = item.EffectiveDisplayGeometry.Bounds;
        // Objects with empty geometry are never frame-selected; the check runs before Offset
        // because offsetting an empty Rect throws.
        if (bounds.IsEmpty) return false;
        bounds.Offset(item.DisplayX, item.DisplayY);
        // A zero-width or zero-height box never selects anything, and an object is only picked
        // when its whole offset bounds lie inside the box, not when they merely touch it.
        return box.Width > 0d && box.Height > 0d && box.Contains(bounds);
    }
}
