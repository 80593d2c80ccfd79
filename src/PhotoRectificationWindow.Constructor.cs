using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow
{
    /// <summary>
    /// Creates the window's controls and timers and wires them. The window opens on the source
    /// page (reference type and size); choosing there loads the photo or PDF page and builds the
    /// editor. Restored sessions skip the page: RestorePhotoEdit builds the editor directly.
    /// startOnSourcePage preselects the PDF page as source; cancelling its file dialog before any
    /// image is loaded closes the window.
    /// </summary>
    public PhotoRectificationWindow(int maximumDepth, Brush matBrush, bool startOnSourcePage = false)
    {
        _maximumDepth = maximumDepth;
        _matBrush = ObjectDisplayColor.ForBoard(matBrush);
        _directPdfImport = startOnSourcePage;
        PhotoSessionId = Guid.NewGuid();
        Title = "Foto entzerren";
        // Each timer is only created here; its Tick handler is attached elsewhere.
        _photoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _constructionAnchorTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        // Typed depth digits are committed once input pauses for 1.2 s, unless a click commits
        // them sooner.
        _depthInputTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        // The threshold slider restarts this timer on every change, so a preview refresh runs only
        // after the slider has rested for 250 ms.
        _thresholdTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Empty until depth digits are typed; the depth timer and a canvas click commit input only
        // while it holds ids.
        _depthInputObjectIds = Array.Empty<int>();
        _depthInput = "";
        // The per-object arrays start empty rather than null, so handlers that run before the
        // first scan find no objects.
        _objectOffsets = Array.Empty<Vector>();
        _objectIds = Array.Empty<int>();
        _cornerRadii = Array.Empty<double>();
        _objectDepths = Array.Empty<int>();
        _depthWasEdited = Array.Empty<bool>();
        _hiddenObjectFills = Array.Empty<bool>();
        _useMatColor = Array.Empty<bool>();
        _objectScales = Array.Empty<double>();
        _heightRatios = Array.Empty<double>();
        // -1 means no framed object, the same sentinel Escape restores.
        _framedObject = -1;
        // Matches the 10 mm shown in the bridge tool's label and the bridge slider's start value.
        _valleyDiameterMm = 10;
        _photoPersonalActions = new();

        // The photo surface: the canvas holds the image and every overlay in photo pixels; the
        // viewbox scales it to the zoom and the scroll viewer pans it.
        _canvas = new Canvas { Background = Brushes.Transparent, Focusable = true, ClipToBounds = true };
        // The canvas is sized in photo pixels; the viewbox stretches it to whatever size the zoom
        // gives the viewbox.
        _view = new Viewbox { Child = _canvas, Stretch = Stretch.Fill };
        _viewport = new ScrollViewer
        {
            Content = _view,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = new SolidColorBrush(Color.FromRgb(230, 233, 236))
        };
        _preview = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };
        // Without interpolation, zoomed-in threshold pixels keep hard edges instead of blurring
        // into grey.
        RenderOptions.SetBitmapScalingMode(_preview, BitmapScalingMode.NearestNeighbor);
        // The overlays ignore hit testing so clicks fall through to the photo canvas beneath them.
        _referenceOverlay = new Canvas { IsHitTestVisible = false };
        _eraserOverlay = new Canvas { IsHitTestVisible = false };
        _measurement = new Canvas { IsHitTestVisible = false };
        _shapeCornerLabels = new Canvas { IsHitTestVisible = false };
        _arcOverlay = new Canvas { IsHitTestVisible = false };
        // Unlike the surrounding overlays, this layer stays hit-testable, so its children can take
        // pointer input.
        _polygonLabels = new Canvas();
        _pendingRectangleLayer = new Canvas { IsHitTestVisible = false };
        _objectHandles = new Canvas { IsHitTestVisible = false };
        _localRecognitionOverlay = new Canvas { IsHitTestVisible = false };
        _localEraserOverlay = new Canvas { IsHitTestVisible = false };
        _localMaskPreview = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };
        _localRecognitionFrame = new Rectangle { Stroke = Brushes.DodgerBlue, StrokeDashArray = [4, 2], IsHitTestVisible = false };
        _localFrameGrips = new Path { Fill = Brushes.White, Stroke = Brushes.DodgerBlue, IsHitTestVisible = false };
        _localFillPreview = new Path { Fill = new SolidColorBrush(Color.FromArgb(90, 30, 144, 255)), IsHitTestVisible = false };
        // The black and white outlines are drawn together so the eraser ring shows on both dark
        // and light pixels.
        _eraserOutline = new Ellipse { Stroke = Brushes.Black, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        _eraserContrastOutline = new Ellipse { Stroke = Brushes.White, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        _openingStartMarker = new Path { Fill = Brushes.OrangeRed, Stroke = Brushes.White, IsHitTestVisible = false };
        _constructionAnchor = new Path { Stroke = Brushes.DeepSkyBlue, IsHitTestVisible = false };
        _tracePreview = new Path { Stroke = Brushes.OrangeRed, IsHitTestVisible = false };
        _traceNodeMarkers = new Path { Fill = Brushes.White, Stroke = Brushes.OrangeRed, IsHitTestVisible = false };
        _repairPreview = new Path
        {
            Stroke = new SolidColorBrush(Color.FromArgb(140, 255, 140, 0)),
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false
        };
        _repairSnap = new Path { Stroke = Brushes.DarkOrange, IsHitTestVisible = false };
        _measurementContourMarker = new Path { Fill = Brushes.DeepSkyBlue, IsHitTestVisible = false };
        _smoothingGuide = new Path { Stroke = Brushes.MediumPurple, IsHitTestVisible = false };
        _smoothingNodes = new Path { Fill = Brushes.MediumPurple, IsHitTestVisible = false };
        _smoothingReferences = new Path { Stroke = Brushes.Plum, IsHitTestVisible = false };
        // The white twin keeps the bridge circle visible on dark pixels.
        _valleyCircle = new Path { Stroke = Brushes.DarkGreen, IsHitTestVisible = false };
        _valleyCircleContrast = new Path { Stroke = Brushes.White, IsHitTestVisible = false };
        _valleyStrokeGuide = new Line { Stroke = Brushes.DarkGreen, IsHitTestVisible = false };
        _photoGrid = new BoardGrid { IsHitTestVisible = false };
        _cutPlacement = new CutPlacementPreview { IsHitTestVisible = false };
        _pastePointer = new PastePointerPosition(_canvas);
        _status = new TextBlock { Margin = new Thickness(3), TextWrapping = TextWrapping.Wrap };
        _nextStepsText = new TextBlock { TextWrapping = TextWrapping.Wrap };

        // Commands. Each button carries its field name, which the personal toolbar catalogue and
        // the floating commands use as the command key.
        _rectify = CommandButton(nameof(_rectify), "Bild entzerren", "Foto mit den vier Referenzecken perspektivisch entzerren.");
        _save = CommandButton(nameof(_save), "Speichern", "Fotobearbeitung als Datei speichern.");
        _frame = CommandButton(nameof(_frame), "Bildrand als Referenz", "Die vier Bildecken als Referenzrahmen setzen.");
        _clear = CommandButton(nameof(_clear), "Ecken löschen", "Alle Referenzecken entfernen und neu setzen.");
        _swap = CommandButton(nameof(_swap), "Breite und Höhe tauschen", "Referenzbreite und -höhe vertauschen.");
        _referenceSize = CommandButton(nameof(_referenceSize), "Referenzmaß …", "Referenzart und -maß neu wählen.");
        _backToLayout = CommandButton(nameof(_backToLayout), "Zurück zum Layout", "Fotobearbeitung verlassen, ohne Objekte zu übernehmen.");
        _layoutExport = CommandButton(nameof(_layoutExport), "Objekt Export", "Bestätigte Fotoobjekte an Mein Layout übergeben.");
        _recognize = CommandButton(nameof(_recognize), "Vorlage scannen", "Werkzeugkonturen im Schwarzweißbild erkennen.");
        _undoRecognition = CommandButton(nameof(_undoRecognition), "Scan rückgängig", "Den letzten Objektscan mit allen späteren Änderungen zurücknehmen.");
        _addPhotoObjects = CommandButton(nameof(_addPhotoObjects), "Weiteres Foto", "Objekte aus einem weiteren Foto zum Board hinzufügen.");
        _undoObjectEdit = CommandButton(nameof(_undoObjectEdit), "Rückgängig", "Letzte Änderung zurücknehmen (Strg+Z).");
        _redoObjectEdit = CommandButton(nameof(_redoObjectEdit), "Wiederholen", "Zurückgenommene Änderung wiederholen (Strg+Y).");
        _copyObject = CommandButton(nameof(_copyObject), "Kopieren", "Ausgewählte Objekte kopieren (Strg+C).");
        _pasteObject = CommandButton(nameof(_pasteObject), "Einfügen", "Kopierte Objekte am Mauszeiger einfügen (Strg+V).");
        _confirmSelectedDepths = CommandButton(nameof(_confirmSelectedDepths), "Frästiefe bestätigen", "Frästiefe der ausgewählten Objekte bestätigen.");
        _cutObject = CommandButton(nameof(_cutObject), "Objekt schneiden", "Schnittlinie mit zwei Punkten über ein Objekt setzen.");
        _fillNarrowContour = CommandButton(nameof(_fillNarrowContour), "Schmale Kontur füllen", "Schmale Bereiche der ausgewählten Kontur füllen.");
        _subtractShape = CommandButton(nameof(_subtractShape), "Form ausstanzen", "Ausgewählte Form aus dem darunterliegenden Objekt ausstanzen.");
        _mergeShape = CommandButton(nameof(_mergeShape), "Form verschmelzen", "Gebaute Form mit dem Objekt verschmelzen.");
        _undoErase = CommandButton(nameof(_undoErase), "Radieren rückgängig", "Letzten Radierstrich zurücknehmen.");
        _undoInk = CommandButton(nameof(_undoInk), "Zeichnen rückgängig", "Letzten Zeichenstrich zurücknehmen.");
        _resetErasure = CommandButton(nameof(_resetErasure), "Radierung zurücksetzen", "Alle Radierungen entfernen; gezeichnete Linien bleiben.");
        _confirmLocalRecognition = CommandButton(nameof(_confirmLocalRecognition), "Bereich übernehmen", "Markierten Fotobereich erkennen und übernehmen. Alternativ Enter.");
        _waveButton = CommandButton(nameof(_waveButton), "Welle", "Wellenschlitz auf das Foto setzen.");
        _waveStretchButton = CommandButton(nameof(_waveStretchButton), "Welle dehnen", "Abschnitt einer Welle rahmen und dehnen.");
        _convexClose = CommandButton(nameof(_convexClose), "Konvex schließen", "Mäuler der ausgewählten Werkzeuge konvex schließen (F9).");
        _replaceWithSpline = CommandButton(nameof(_replaceWithSpline), "Ersatzkurve zeichnen", "Konturabschnitt durch eine gezeichnete Kurve ersetzen.");
        _measureSplineWidth = CommandButton(nameof(_measureSplineWidth), "Breite messen", "Breite für die Ersatzkurve am Foto messen.");

        // Tools that stay active until they are switched off.
        _eraser = ToolButton(nameof(_eraser), "Radierer", "Schwarzweißbild radieren · Esc beendet.");
        _drawOnPhoto = ToolButton(nameof(_drawOnPhoto), "Auf Foto zeichnen", "Schwarze Linien in das Schwarzweißbild zeichnen.");
        _measure = ToolButton(nameof(_measure), "Messen", "Zwei Punkte anklicken · Enter übernimmt das Maß.");
        _selectedCrossSection = ToolButton(nameof(_selectedCrossSection), "Querschnitt", "Querschnitt des ausgewählten Objekts messen.");
        _traceContour = ToolButton(nameof(_traceContour), "Kontur nachzeichnen", "Konturabschnitt neu nachzeichnen · Doppelklick beendet.");
        _threePointCurve = ToolButton(nameof(_threePointCurve), "Dreipunktbogen", "Bogen durch drei Punkte setzen.");
        _trimSegment = ToolButton(nameof(_trimSegment), "Abschnitt kürzen", "Überstehenden Abschnitt abschneiden.");
        _buildShape = ToolButton(nameof(_buildShape), "Form bauen", "Form aus Eckpunkten bauen.");
        _roundCorner = ToolButton(nameof(_roundCorner), "Ecke runden", "Innenecke anklicken und mit dem Radius runden.");
        _buildCircle = ToolButton(nameof(_buildCircle), "Kreis", "Kreis über zwei Durchmesserpunkte.");
        _buildRectangle = ToolButton(nameof(_buildRectangle), "Rechteck", "Rechteck über zwei Ecken.");
        _buildTriangle = ToolButton(nameof(_buildTriangle), "Dreieck", "Dreieck über drei Ecken.");
        _buildPolygon = ToolButton(nameof(_buildPolygon), "Vieleck", "Regelmäßiges Vieleck um einen Mittelpunkt.");
        _insertContourNode = ToolButton(nameof(_insertContourNode), "Knoten einfügen", "Konturlinie anklicken, um einen Knoten einzufügen.");
        _deleteContourNode = ToolButton(nameof(_deleteContourNode), "Knoten löschen", "Knoten anklicken, um ihn zu löschen.");
        _closeOpening = ToolButton(nameof(_closeOpening), "Konkav schließen", "Öffnung mit einem Kreisbogen schließen.");
        _keepHandleGapOpen = ToolButton(nameof(_keepHandleGapOpen), "Griffspalt offen", "Griffspalt des ausgewählten Objekts offen halten.");
        _photoProtection = ToolButton(nameof(_photoProtection), "Schutzrahmen", "Objekt für den Schutzrahmen anklicken.");
        _repairContour = ToolButton(nameof(_repairContour), "Kontur reparieren", "Konturabschnitt mit dem Pinsel neu ziehen.");
        _smoothContour = ToolButton(nameof(_smoothContour), "Kontur glätten", "Kontur mit dem Glättpinsel überfahren.");
        _stampTool = ToolButton(nameof(_stampTool), "Konturstempel", "Kreis oder Rechteck als Stempel setzen.");
        // Its empty tooltip becomes null in ToolButton, so no blank tooltip opens.
        _valleyFill = ToolButton(nameof(_valleyFill), "Brücke · ⌀10 mm", "");
        // The scan toggles share the tool template, whose triggers show the waiting region preview
        // and the delete mode of the remnant review.
        _regionRecognition = new RegionScanButton { Name = nameof(_regionRecognition), Content = "Fotobereich scannen", ToolTip = "Einen Rahmen um einen Fotobereich ziehen und ihn scannen.", Margin = new Thickness(3), Template = CreateToolTemplate(false) };
        _objectRegionRecognition = new RegionScanButton { Name = nameof(_objectRegionRecognition), Content = "Teilbereich scannen", ToolTip = "Einen Teilbereich eines Objekts rahmen und neu erkennen.", Margin = new Thickness(3), Template = CreateToolTemplate(false) };
        _wasteReview = new PixelWasteReviewButton { Name = nameof(_wasteReview), Content = "Pixelreste prüfen", Margin = new Thickness(3), Template = CreateToolTemplate(false) };
        _showDimensions = ViewCheckBox(nameof(_showDimensions), "Messung anzeigen", true);
        _dimensionVisibility = ViewCheckBox(nameof(_dimensionVisibility), "Maße anzeigen", true);
        _alignFloatingButtons = ViewCheckBox(nameof(_alignFloatingButtons), "Befehlsfelder ausrichten", true);
        _measureProtection = ViewCheckBox(nameof(_measureProtection), "Schutzrahmen messen", false);
        _showPhotoProtectionFrames = ViewCheckBox(nameof(_showPhotoProtectionFrames), "Schutzrahmen anzeigen", true);
        _showPhotoBackground = ViewCheckBox(nameof(_showPhotoBackground), "Foto anzeigen", true);
        _showPhotoGrid = ViewCheckBox(nameof(_showPhotoGrid), "Raster anzeigen", false);
        _showPhotoRotation = ViewCheckBox(nameof(_showPhotoRotation), "Drehgriff anzeigen", true);

        // Settings.
        _threshold = new Slider { Minimum = 1, Maximum = 254, Value = 128, Width = 220, IsSnapToTickEnabled = true, TickFrequency = 1, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Schwarzweiß-Schwelle" };
        _thresholdValue = new TextBlock { Width = 32, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, Text = "128" };
        _eraserSize = new Slider { Minimum = 0.5, Maximum = 30, Value = 6, Width = 140, ToolTip = "Radierergröße (mm)" };
        _inkWidth = new Slider { Minimum = 0.2, Maximum = 10, Value = 1, Width = 140, ToolTip = "Linienbreite (mm)" };
        _cutOverlap = new Slider { Minimum = 0, Maximum = 5, Value = 0.5, Width = 110, TickFrequency = 0.1, IsSnapToTickEnabled = true };
        _smoothWidth = new Slider { Minimum = 1, Maximum = 20, Value = 4, Width = 150 };
        _smoothAmount = new Slider { Minimum = 0.01, Maximum = 1, Value = 0.5, Width = 150 };
        _valleyRange = new Slider { Minimum = 1, Maximum = 20, Value = 10, Width = 150, TickFrequency = 1, IsSnapToTickEnabled = true };
        _cornerRadiusInput = new TextBox { Width = 60, Text = "2" };
        _replacementSplineWidth = new TextBox { Width = 60 };
        _stampDiameter = new TextBox { Width = 60 };
        _stampWidth = new TextBox { Width = 60 };
        _stampHeight = new TextBox { Width = 60 };
        _insertName = new TextBox { MinWidth = 140, VerticalContentAlignment = VerticalAlignment.Center };
        _matLength = new TextBox { Width = 60, VerticalContentAlignment = VerticalAlignment.Center };
        _matWidth = new TextBox { Width = 60, VerticalContentAlignment = VerticalAlignment.Center };
        _matThickness = new ComboBox { Width = 60, ItemsSource = MainWindow.BoardThicknessOptions };
        _photoBoardCorners = new BoardCornerControls();
        // The sides offered run from 5 to 12; SelectedItem 6 matches because boxed ints compare by
        // value.
        _polygonSides = new ComboBox { ItemsSource = Enumerable.Range(5, 8).ToArray(), SelectedItem = 6, Margin = new Thickness(3) };
        _stampShapeChoice = new ComboBox { ItemsSource = new[] { "Kreis", "Rechteck" }, SelectedIndex = 0, Margin = new Thickness(3) };
        _localFillMode = new ComboBox { ItemsSource = new[] { "Wie erkannt", "Rechteck füllen", "Ellipse füllen" }, SelectedIndex = 0, Margin = new Thickness(3) };
        _shapeCorners = new ListBox { MaxHeight = 220, Margin = new Thickness(3) };
        _waveInfo = new TextBlock { Margin = new Thickness(3), Visibility = Visibility.Collapsed };

        // Panels that BuildPhotoEditor and the tool pieces fill or place.
        _layoutActions = new StackPanel { Orientation = Orientation.Horizontal, Children = { _backToLayout } };
        _thresholdBar = new DockPanel();
        var thresholdLabel = new TextBlock { Text = "Schwarzweiß-Schwelle", Margin = new Thickness(3, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        var thresholdLine = new StackPanel { Orientation = Orientation.Horizontal, Children = { thresholdLabel, _threshold, _thresholdValue } };
        DockPanel.SetDock(thresholdLine, Dock.Left);
        _thresholdBar.Children.Add(thresholdLine);
        var scanButtons = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var button in new ButtonBase[] { _recognize, _wasteReview, _objectRegionRecognition, _confirmLocalRecognition, _regionRecognition, _undoRecognition, _addPhotoObjects })
            scanButtons.Children.Add(button);
        AddNextStepsHint(scanButtons);
        _thresholdBar.Children.Add(scanButtons);
        _standardEditActions = new StackPanel
        {
            Children =
            {
                _undoObjectEdit, _redoObjectEdit, _copyObject, _pasteObject, _eraser,
                new TextBlock { Text = "Radierergröße (mm)", Margin = new Thickness(3, 0, 3, 0) }, _eraserSize,
                _undoErase, _resetErasure, _fillNarrowContour
            }
        };
        _inkSettings = new StackPanel { Margin = new Thickness(3), Children = { new TextBlock { Text = "Linienbreite (mm)" }, _inkWidth, _undoInk } };
        // The ink settings show only while drawing on the photo is switched on.
        _inkSettings.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("IsChecked") { Source = _drawOnPhoto, Converter = new BooleanToVisibilityConverter() });
        _smoothSettings = new StackPanel { Margin = new Thickness(3) };
        // The smoothing settings show only while the smoothing brush is switched on.
        _smoothSettings.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("IsChecked") { Source = _smoothContour, Converter = new BooleanToVisibilityConverter() });
        _stampSettings = new StackPanel { Margin = new Thickness(3), Visibility = Visibility.Collapsed };
        _localOptions = new StackPanel { Margin = new Thickness(3), Visibility = Visibility.Collapsed };
        _replacementSplineControls = new StackPanel
        {
            Margin = new Thickness(3),
            Visibility = Visibility.Collapsed,
            Children = { new Label { Content = "Ersatzbreite (mm)", Target = _replacementSplineWidth }, _replacementSplineWidth, _measureSplineWidth }
        };
        _photoCommandWorkspace = new Grid();
        // With a null background the canvas itself takes no hits in its empty areas; only the
        // fields placed on it do, and the photo beneath receives the rest.
        _photoCommandFields = new Canvas { Background = null };

        WireCommands();
        WireTools();
        InitializeOpeningClosure();
        InitializePhotoProtection();
        InitializeConstructionAnchor();
        InitializeKeepHandleGapOpen();
        InitializeWorkflowNavigation();
        CompactScanButtons();
        // The general pointer and key handling comes after the tools' own key handlers (F9,
        // protection frames), so those see their keys first.
        WirePhotoSurface();
        // Stops both debounce timers, so no threshold refresh or depth commit runs after the
        // window has closed.
        Closed += (_, _) =>
        {
            _closed = true;
            _thresholdTimer.Stop();
            _depthInputTimer.Stop();
        };
        IsVisibleChanged += (_, _) => UpdatePhotoPreviewVisibility();

        // The source page: the reference options hand their choice to ChoosePhoto and stay shown
        // until the photo is loaded and the editor replaces them.
        var options = new PhotoImportOptionsWindow(ChoosePhoto, startOnSourcePage);
        // The page is borrowed from the options window, which is never shown itself.
        var page = (UIElement)options.Content;
        // The page must leave its old window first: an element that is still another window's
        // content cannot become this window's content.
        options.Content = null;
        // The width is taken from the options window; only the height follows the page.
        SizeToContent = SizeToContent.Height;
        Width = options.Width;
        ResizeMode = ResizeMode.CanResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = page;
    }

    /// <summary>
    /// WPF requires Name to be a valid identifier, which the field names passed in are.
    /// </summary>
    private static Button CommandButton(string name, string label, string toolTip) => new()
    {
        Name = name,
        Content = label,
        ToolTip = toolTip,
        Margin = new Thickness(3),
        Padding = new Thickness(8, 4, 8, 4),
        HorizontalContentAlignment = HorizontalAlignment.Left
    };

    private static ToggleButton ToolButton(string name, string label, string toolTip) => new()
    {
        Name = name,
        Content = label,
        ToolTip = string.IsNullOrEmpty(toolTip) ? null : toolTip,
        Margin = new Thickness(3),
        Padding = new Thickness(7, 5, 7, 5),
        HorizontalContentAlignment = HorizontalAlignment.Left,
        Template = CreateToolTemplate(false)
    };

    private static CheckBox ViewCheckBox(string name, string label, bool isChecked) => new()
    {
        Name = name,
        Content = label,
        IsChecked = isChecked,
        Margin = new Thickness(3)
    };

    private void WireCommands()
    {
        _rectify.Click += async (_, _) =>
        {
            // In the corrected view the button goes back to the reference for review; there it
            // rectifies with the current corners.
            if (_showCorrected) ToggleReferenceReview();
            else if (_corners.Count == 4) await Rectify();
        };
        _save.Click += async (_, _) => await SavePhotoEdit();
        _frame.Click += (_, _) =>
        {
            // Corners are only set in the reference view, with a photo loaded and no work running.
            if (_busy || _original is not { } photo || _showCorrected) return;
            _corners.Clear();
            // Corners run clockwise from top-left at the last pixel indices; a 4000×3000 photo
            // gives (0,0), (3999,0), (3999,2999), (0,2999).
            _corners.AddRange(new[]
            {
                new Point(0, 0), new Point(photo.PixelWidth - 1, 0),
                new Point(photo.PixelWidth - 1, photo.PixelHeight - 1), new Point(0, photo.PixelHeight - 1)
            });
            Redraw();
        };
        _clear.Click += (_, _) =>
        {
            if (_busy || _showCorrected) return;
            _corners.Clear();
            Redraw();
        };
        _swap.Click += (_, _) =>
        {
            if (_busy || _showCorrected) return;
            (_width, _height) = (_height, _width);
            Redraw();
        };
        _referenceSize.Click += (_, _) =>
        {
            if (_busy || _showCorrected) return;
            // Without a callback the options window is a plain dialog that reports its choice.
            var dialog = new PhotoImportOptionsWindow { Owner = this };
            // Cancelling or closing without a choice leaves the current reference untouched.
            if (dialog.ShowDialog() != true || dialog.Auswahl is not { } reference) return;
            // Only references with both dimensions replace the size; the others keep the old size
            // and prompt for it.
            if (reference.BreiteMm is { } width && reference.HoeheMm is { } height)
            {
                _photoReference = reference;
                (_width, _height) = (width, height);
                Redraw();
            }
            else _status.Text = "Diese Referenzart hat kein festes Maß. Bitte Breite und Höhe angeben.";
        };
        _backToLayout.Click += (_, _) => LeavePhotoSession();
        _layoutExport.Click += (_, _) => ExportToLayout();
        _recognize.Click += async (_, _) => await RecognizePolygons();
        _undoRecognition.Click += (_, _) => UndoRecognitionScan();
        _addPhotoObjects.Click += (_, _) => AddObjectsFromPhoto();
        _undoObjectEdit.Click += (_, _) => UndoObjectEdit();
        _redoObjectEdit.Click += (_, _) => RedoObjectEdit();
        _copyObject.Click += (_, _) => CopySelectedObjects();
        _pasteObject.Click += (_, _) => PasteCopiedObjects();
        _confirmSelectedDepths.Click += (_, _) => ConfirmSelectedDepths();
        _cutObject.Click += (_, _) => StartCut();
        _fillNarrowContour.Click += (_, _) => FillNarrowPhotoContour();
        _subtractShape.Click += (_, _) => StampPhotoSelection();
        _mergeShape.Click += (_, _) => MergeBuiltShape();
        _undoErase.Click += (_, _) => UndoMaskStroke(false);
        _undoInk.Click += (_, _) => UndoMaskStroke(true);
        _resetErasure.Click += (_, _) => RestoreErasedPhotoArea();
        _waveButton.Click += (_, _) => BeginPhotoWave();
        _waveStretchButton.Click += (_, _) => BeginPhotoWaveStretch();
        _replaceWithSpline.Click += async (_, _) => await BeginSplineReplacement();
        _measureSplineWidth.Click += (_, _) => ToggleSplineWidthMeasurement();
        _regionRecognition.Click += async (_, _) => await ToggleRegionScan(_regionRecognition);
        _objectRegionRecognition.Click += async (_, _) => await ToggleRegionScan(_objectRegionRecognition);
        _threshold.ValueChanged += (_, _) =>
        {
            // The slider snaps to whole values, so the cast drops nothing.
            _thresholdValue.Text = $"{(int)_threshold.Value}";
            // Stopping before starting restarts the 250 ms countdown, so a drag refreshes once,
            // after it ends.
            _thresholdTimer.Stop();
            _thresholdTimer.Start();
        };
        _thresholdTimer.Tick += async (_, _) =>
        {
            // Stopped first so each burst of slider changes refreshes only once.
            _thresholdTimer.Stop();
            // An open region scan previews its own area instead of the whole photo.
            if (_localRecognition is not null) await RefreshLocalRecognitionPreview();
            else await RefreshThresholdPreview();
        };
        _depthInputTimer.Tick += (_, _) =>
        {
            _depthInputTimer.Stop();
            // The timer may fire after a click has already committed the input; then there is
            // nothing left to commit.
            if (_depthInputObjectIds.Length > 0) CommitDepthInput();
        };
        // Background and grid visibility are derived together, so either toggle recomputes both.
        foreach (var view in new[] { _showPhotoBackground, _showPhotoGrid })
        {
            view.Checked += (_, _) => SetPhotoBackgroundVisibility();
            view.Unchecked += (_, _) => SetPhotoBackgroundVisibility();
        }
        _showPhotoRotation.Checked += (_, _) => DrawRecognizedObjects();
        _showPhotoRotation.Unchecked += (_, _) => DrawRecognizedObjects();
    }

    /// <summary>
    /// Starts or ends one of the two region scans. Checking arms the left-drag frame; unchecking
    /// drops a region that is still open. While the scan's region preview waits, the button stays
    /// checked and a click takes the region over.
    /// </summary>
    private async Task ToggleRegionScan(RegionScanButton button)
    {
        // While the region preview waits, a click takes the region over instead of toggling the
        // scan.
        if (button.IsPreviewActive && _localRecognition is not null)
        {
            await ConfirmLocalRecognition(null);
            return;
        }
        // The two region scans exclude each other: checking one unchecks the other.
        var other = ReferenceEquals(button, _regionRecognition) ? _objectRegionRecognition : _regionRecognition;
        if (button.IsChecked == true)
        {
            other.IsChecked = false;
            // Ends any active drawing tool, so the left drag frames a region instead of drawing.
            ExclusiveToggleTools.DeactivateGroup(_traceContour);
            _canvas.Focus();
            _status.Text = ReferenceEquals(button, _regionRecognition)
                ? "Mit gedrückter linker Maustaste einen Rahmen um den Fotobereich ziehen."
                : "Objekt anklicken oder mit gedrückter linker Maustaste einen Rahmen um den fehlenden Teil ziehen.";
        }
        else if (_localRecognition is not null) CancelLocalRecognition();
        UpdateButtons();
    }

    private void WireTools()
    {
        // Only one drawing tool is active at a time; switching ends the other tool's unfinished
        // draft.
        var editTools = new ToggleButton[]
        {
            _eraser, _drawOnPhoto, _measure, _selectedCrossSection, _traceContour, _threePointCurve, _trimSegment,
            _buildShape, _buildCircle, _buildRectangle, _buildTriangle, _buildPolygon, _insertContourNode,
            _deleteContourNode, _closeOpening, _photoProtection, _repairContour, _smoothContour, _stampTool, _valleyFill
        };
        _ = new ExclusiveToggleTools(editTools, EndPhotoToolDrafts);
        var polygonTools = new fbs { polygonTools = [_buildRectangle, _buildTriangle, _buildPolygon], fbb = new fbb { exb = this } };
        foreach (var tool in polygonTools.polygonTools)
            tool.Checked += new kf { tool = tool, fbs = polygonTools }.OnToolChecked;
        // _roundCorner is outside the exclusive group, so it can be on together with _buildShape;
        // the click handler then gives _buildShape priority.
        foreach (var tool in editTools.Append(_roundCorner))
        {
            // Checking and unchecking a tool both refresh the brush outline and the enabled
            // buttons.
            tool.Checked += (_, _) => { _canvas.Focus(); UpdateBrushOutline(); UpdateButtons(); };
            tool.Unchecked += (_, _) => { UpdateBrushOutline(); UpdateButtons(); };
        }
        _buildCircle.Checked += (_, _) => _status.Text = "Ersten Durchmesserpunkt anklicken.";
        _buildShape.Checked += (_, _) => _status.Text = "Objekt anklicken und Eckpunkte der Form setzen · Doppelklick oder Enter schließt.";
        _traceContour.Checked += (_, _) => _status.Text = "Startpunkt auf der Kontur anklicken · weitere Punkte setzen · Doppelklick beendet.";
        _threePointCurve.Checked += (_, _) => _status.Text = "Start, Mitte und Ende des Bogens anklicken.";
        _trimSegment.Checked += (_, _) => _status.Text = "Überstehenden Abschnitt anklicken.";
        _eraser.Checked += (_, _) => _status.Text = "Radieren · linke Maustaste halten · Strg oder ↑ sperrt die Achse · Esc beendet.";
        _drawOnPhoto.Checked += (_, _) => _status.Text = "Zeichnen · linke Maustaste halten · Strg oder ↑ sperrt die Achse · Esc beendet.";
        _repairContour.Checked += (_, _) => _status.Text = "Kontur reparieren · Verlauf mit gedrückter linker Maustaste ziehen.";
        _smoothContour.Checked += (_, _) => _status.Text = "Kontur glätten · Konturabschnitt mit gedrückter linker Maustaste überfahren.";
        // A fresh measurement starts each time the tool is switched on, and switching it off
        // clears the points and target.
        _measure.Checked += (_, _) => { _measureStart = _measureEnd = null; _measureCommitted = false; DrawMeasurement(); _status.Text = "Ersten Messpunkt anklicken."; };
        _measure.Unchecked += (_, _) => { _measureStart = _measureEnd = null; _measureTargetId = _measureStartSegment = null; DrawMeasurement(); };
        _selectedCrossSection.Checked += (_, _) => UpdateSelectedCrossSection();
        _selectedCrossSection.Unchecked += (_, _) => UpdateSelectedCrossSection();
        _repairContour.Unchecked += (_, _) => CancelRepairStroke();
        _roundCorner.Checked += (_, _) => _status.Text = "Innenecke anklicken · Radius im Feld einstellen.";
        InitializeContourNodeTools(editTools);
        InitializeValleyFill(editTools);
    }

    /// <summary>Ends the drafts of the tool being switched away from.</summary>
    private void EndPhotoToolDrafts()
    {
        // The cut draft's points, targets and placement preview are cleared together so no stale
        // cut remains.
        if (_cut is not null)
        {
            _cut = null;
            _photoCutPoints.Clear();
            _photoCutTargets = null;
            _cutPlacement.Clear();
        }
        // The shape draft is reset only when trace points or shape corners exist.
        if (_tracePoints.Count > 0 || _shapeCorners.Items.Count > 0) ResetShapeDraft();
        if (_repairPoints is not null) CancelRepairStroke();
        // Clearing the eraser position and axis lock makes the next stroke start fresh, not
        // continue from the old tool.
        _erasePosition = null;
        _eraseHorizontal = null;
    }

    private void WirePhotoSurface()
    {
        // Handlers on one event run in subscription order: PhotoMouseDown sees each press before
        // BeginMiddlePan.
        _viewport.PreviewMouseDown += PhotoMouseDown;
        _viewport.PreviewMouseDown += BeginMiddlePan;
        _viewport.PreviewMouseMove += MovePhotoPan;
        _viewport.PreviewMouseUp += PhotoPreviewMouseUp;
        // PhotoPreviewMouseUp runs before EndPhotoPan on every release.
        _viewport.PreviewMouseUp += EndPhotoPan;
        _viewport.PreviewMouseWheel += ZoomPhotoWithWheel;
        _viewport.MouseLeave += ClearPointerOverlays;
        // A resized viewport refits the photo at the current zoom.
        _viewport.SizeChanged += (_, _) => Fit();
        _canvas.PreviewMouseMove += MovePhotoMeasureLabel;
        _canvas.PreviewMouseLeftButtonUp += EndPhotoMeasureLabel;
        _canvas.MouseLeftButtonDown += PhotoCanvasLeftButtonDown;
        _canvas.MouseMove += PhotoMouseMove;
        _canvas.MouseLeftButtonUp += PhotoCanvasLeftButtonUp;
        _canvas.MouseRightButtonUp += PhotoMouseRightButtonUp;
        _canvas.MouseLeave += PhotoMouseLeave;
        PreviewKeyDown += PhotoPreviewKeyDown;
        PreviewKeyUp += PhotoPreviewKeyUp;
    }

    private void PhotoCanvasLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_busy || _original is null) return;
        var point = e.GetPosition(_canvas);
        // Pending depth digits are committed before the click acts, so they go to the objects they
        // were typed for.
        if (_depthInputObjectIds.Length > 0) CommitDepthInput();
        if (!_showCorrected)
        {
            // Reference view: grab a corner or an edge grip, otherwise place the next corner.
            e.Handled = true;
            // Converts a 12-screen-pixel grab radius into photo pixels; a 4000 px wide canvas
            // shown 1000 px wide gives a 48 px reach. Math.Max guards a zero width before layout.
            var reach = 12 * _canvas.Width / Math.Max(1, _view.Width);
            // Picks the nearest corner within reach; the -1 sentinel ranks last, and with no
            // corner in reach the result is -1.
            var corner = Enumerable.Range(0, _corners.Count).Where(index => (_corners[index] - point).Length <= reach)
                .DefaultIfEmpty(-1).MinBy(index => index < 0 ? double.MaxValue : (_corners[index] - point).Length);
            // A corner drag starts only if the canvas gets the mouse capture.
            if (corner >= 0 && _canvas.CaptureMouse()) { _dragCorner = corner; return; }
            // With four corners set, a click never adds a fifth; it can only grab the first
            // edge-midpoint grip within reach.
            if (_corners.Count == 4)
            {
                var edge = Enumerable.Range(0, 4).Where(index => (EdgeMidpoint(index) - point).Length <= reach).DefaultIfEmpty(-1).First();
                // The corners are copied when the edge drag starts, so the drag moves them
                // relative to where they began.
                if (edge >= 0 && _canvas.CaptureMouse()) { _dragEdge = edge; _edgeStart = point; _edgeOriginal = _corners.ToArray(); }
                return;
            }
            // Corners are clamped into the photo.
            _corners.Add(Clamp(point));
            Redraw();
            // The fourth corner rectifies at once; the task is not awaited.
            if (_corners.Count == 4) _ = Rectify();
            return;
        }
        _canvas.Focus();
        // A measurement label drag takes the press before any tool.
        if (BeginPhotoMeasureLabelDrag(e)) { e.Handled = true; return; }
        if (e.ClickCount == 2)
        {
            // Double-click handling tries these in order; the first that applies consumes the
            // click.
            if (HandleStampDoubleClick(point) || TryReturnPlacedPhotoOnDoubleClick(point)) { e.Handled = true; return; }
            if (_buildShape.IsChecked == true && _tracePoints.Count >= 3) { MergeBuiltShape(); e.Handled = true; return; }
            if (_cut is not null) { CutAt(Clamp(point), true); e.Handled = true; return; }
            if (_selectedArc >= 0 && TryMergeOpenCurve()) { e.Handled = true; return; }
            // With the protection tool on, a hit on a protection frame wins over the object
            // beneath it.
            int hit = _photoProtection.IsChecked == true && HitPhotoProtection(point) is var frame and >= 0 ? frame : HitRecognizedObject(point);
            // The properties dialog does not open while tracing, painting the mask or scanning a
            // region.
            if (hit >= 0 && _traceContour.IsChecked != true && !MaskBrushActive && _localRecognition is null)
            {
                EditObjectProperties(hit, PointToScreen(e.GetPosition(this)));
                e.Handled = true;
                return;
            }
        }
        if (HandleTraceContourClick(e)) { e.Handled = true; return; }
        // From here on every path consumes the click, even when no tool acts.
        e.Handled = true;
        if (_localRecognition is not null && BeginLocalRecognitionResize(point)) return;
        // The mask brush paints inside a region scan, before any objects exist, or in global mask
        // editing; otherwise the click falls through to the tools below.
        if (MaskBrushActive && (_localRecognition is not null || _recognizedObjects.Count == 0 || GlobalMaskEditing))
        {
            if (_canvas.CaptureMouse()) BeginMaskStroke(point);
            return;
        }
        if (_regionRecognition.IsChecked == true || _objectRegionRecognition.IsChecked == true)
        {
            int index = HitRecognizedObject(point);
            // Marks the drag as left-button so only the left release ends it.
            _localRecognitionLeftDrag = true;
            BeginLocalRecognitionDrag(index, point, index >= 0);
            return;
        }
        if (_stampTool.IsChecked == true) { BeginStampObject(point, true); return; }
        if (_valleyFill.IsChecked == true) { BeginValleyStroke(point); return; }
        if (_smoothContour.IsChecked == true) { BeginSmoothingStroke(Clamp(point)); return; }
        if (_repairContour.IsChecked == true)
        {
            if (!_canvas.CaptureMouse()) return;
            // Points of an uncommitted stroke are kept, so a new press continues the same repair
            // until Enter, Ctrl or Up commits it.
            _repairPoints ??= new List<Point>();
            _repairDrawing = true;
            _repairPointerMoved = false;
            _repairPointerStart = point;
            _repairAxisOrigin = Clamp(point);
            // The axis lock stays undecided until the pointer moves.
            _repairHorizontal = null;
            ContinueRepairStroke(Clamp(point));
            return;
        }
        if (ContourNodeToolActive) { EditContourNode(point); return; }
        if (_closeOpening.IsChecked == true) { CloseOpeningAt(point); return; }
        // When both tools are on, round corner yields to shape building.
        if (_roundCorner.IsChecked == true && _buildShape.IsChecked != true) { RoundPhotoCorner(point); return; }
        if (_buildShape.IsChecked == true) { AddShapePoint(point); return; }
        if (_buildCircle.IsChecked == true) { AddCirclePoint(point); return; }
        if (IsPolygonToolActive) { AddGeometricPolygonPoint(point); return; }
        if (_threePointCurve.IsChecked == true)
        {
            // Start and end snap to the contour; the arc's middle is then dragged into shape.
            if (BeginArcDrag(point)) return;
            // After the second point the arc is finished; its middle is shaped by dragging.
            _tracePoints.Add(FindThreePointCurveSnap(Clamp(point), out _));
            if (_tracePoints.Count == 2) FinishThreePointCurve();
            DrawTracePreview();
            UpdateButtons();
            return;
        }
        if (_trimSegment.IsChecked == true) { TrimVirtualSegment(point); return; }
        if (_cut is not null) { CutAt(Clamp(point)); return; }
        if (_splineReplacement is not null) { AddSplineReplacementPoint(Clamp(point)); return; }
        if (_waveStretch is not null) { BeginWaveStretchFrame(point); return; }
        if (_waveDraft is not null)
        {
            // A click places the preset wave, a drag sets its length and direction; it is placed
            // on release.
            if (_canvas.CaptureMouse()) _waveDrag = (Clamp(point), e.GetPosition(this));
            DrawTracePreview();
            return;
        }
        if (_measure.IsChecked == true) { AddPhotoMeasurementPoint(point); return; }
        if (_photoProtection.IsChecked == true)
        {
            int target = HitPhotoProtection(point) is var frame and >= 0 ? frame : HitRecognizedObject(point);
            if (target >= 0) SetPhotoProtection(target, true);
            return;
        }
        if (BeginArcDrag(point) || BeginFormPointDrag(point)) return;
        // Holding the orthogonal modifier toggles the hit object in the merge selection instead of
        // dragging it.
        if (OrthogonalInput.IsHeld && HitRecognizedObject(point) is var toggled and >= 0)
        {
            ToggleMergeSelection(toggled);
            return;
        }
        if (BeginObjectDrag(point, e.GetPosition(_viewport))) return;
        // Empty photo: a frame selection starts here and ends on release.
        if (_canvas.CaptureMouse()) _selectionStart = Clamp(point);
    }

    private void PhotoCanvasLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var point = e.GetPosition(_canvas);
        // The left-drag flag keeps a region frame started by another button from being ended here.
        if (_localRecognitionDrag is not null && _localRecognitionLeftDrag)
        {
            _localRecognitionLeftDrag = false;
            EndLocalRecognitionDrag(point, true);
            e.Handled = true;
            return;
        }
        if (_localRecognitionResize is not null) { FinishLocalRecognitionResize(point); e.Handled = true; return; }
        if (_waveStretchFrameStart is not null) { FinishWaveStretchFrame(point); e.Handled = true; return; }
        if (_valleyStroke is not null) { FinishValleyStroke(point); e.Handled = true; return; }
        // Capture is released before placing, so a failed placement cannot leave the mouse
        // captured.
        if (_waveDrag is { } waveDrag && _waveDraft is not null)
        {
            _waveDrag = null;
            _canvas.ReleaseMouseCapture();
            e.Handled = true;
            try
            {
                var (definition, angle) = PhotoWavePose(waveDrag, Clamp(point), e.GetPosition(this));
                PlacePhotoWave(waveDrag.start, definition, angle);
            }
            catch (ArgumentException exception) { _status.Text = exception.Message; }
            DrawTracePreview();
            return;
        }
        if (_repairDrawing) { FinishRepairStroke(Clamp(point)); e.Handled = true; return; }
        // A smoothing stroke runs from one click to the next, so releasing the button keeps it.
        if (_smoothStroke is not null) { e.Handled = true; return; }
        // Either stamp gesture may be running; both finish calls are made.
        if (_stampMove is not null || _stampResize is not null) { FinishStampMove(); FinishStampResize(); e.Handled = true; return; }
        // Sampled before PhotoMouseUp runs, so the steps after it still know whether a stroke or
        // corner drag was in progress.
        bool maskStroke = _erasePosition is not null;
        // A selection frame is finished only when no object is being dragged.
        if (_selectionStart is { } start && _objectDrag is null) FinishSelection(new Rect(start, Clamp(point)), point);
        bool corners = _dragCorner >= 0 || _dragEdge >= 0;
        PhotoMouseUp(sender, e);
        if (_canvas.IsMouseCaptured) _canvas.ReleaseMouseCapture();
        if (maskStroke)
        {
            // A finished stroke changes the mask: the corrected preview and any region preview
            // follow it.
            UpdateCorrectedPreview();
            if (_localRecognition is not null) _thresholdTimer.Start();
            RequestPhotoAutosave();
        }
        // Dragging corners re-rectifies only while no reference has been applied yet.
        if (corners && _corners.Count == 4 && _appliedReference is null) _ = Rectify();
    }

    /// <summary>
    /// First click sets the start, the second the end; a third starts a new measurement. Both
    /// points snap to contours; a measurement touching one object measures that object.
    /// </summary>
    private void AddPhotoMeasurementPoint(Point point)
    {
        // A click after a finished or committed measurement clears it and starts a new one.
        if (_measureEnd is not null || _measureCommitted)
        {
            _measureStart = _measureEnd = null;
            _measureTargetId = _measureStartSegment = null;
            _measureCommitted = _measureForObjectDimensions = false;
        }
        // The start point is passed so the second point can snap with respect to it.
        var snapped = SnapMeasurementPoint(Clamp(point), _measureStart, out int? segment, _measureProtection.IsChecked == true);
        if (_measureStart is not { } start)
        {
            _measureStart = snapped;
            _measureStartSegment = segment;
            _status.Text = "Zweiten Messpunkt anklicken · Strg oder ↑ sperrt die Achse.";
        }
        else
        {
            _measureEnd = snapped;
            // The target object comes from the end point's segment, falling back to the start's.
            _measureTargetId = segment ?? _measureStartSegment;
            // Object dimensions apply only when both ends snap to the same segment; a start on an
            // object and an end off it gives a slot measure.
            _measureForObjectDimensions = _measureTargetId is not null && _measureStartSegment == segment;
            if (_measureTargetId is int id) SelectedObject = Array.IndexOf(_objectIds, id);
            // Distance in pixels times MmPerPixel: 200 px at 0.25 mm per pixel shows 50 mm.
            _status.Text = $"{(snapped - start).Length * _corrected!.MmPerPixel:0.##} mm · Enter übernimmt das Maß"
                + (_measureForObjectDimensions ? " für das Objekt" : " als Schlitzmaß") + " · Esc beendet.";
            DrawRecognizedObjects();
        }
        DrawMeasurement();
        UpdateButtons();
    }

    private void BeginMiddlePan(object sender, MouseButtonEventArgs e)
    {
        // The middle button pans like Space with the left button.
        if (e.ChangedButton != MouseButton.Middle || _original is null || Mouse.Captured is not null || !_viewport.CaptureMouse()) return;
        // Panning moves the photo, so a pending wheel focus no longer matches the pointer.
        _photoWheelFocus = null;
        _panStart = e.GetPosition(_viewport);
        _panOffset = new Point(_viewport.HorizontalOffset, _viewport.VerticalOffset);
        _photoPanButton = e.ChangedButton;
        UpdatePhotoPanCursor();
        e.Handled = true;
    }

    private void MovePhotoPan(object sender, MouseEventArgs e)
    {
        if (_panStart is not { } start) return;
        var delta = e.GetPosition(_viewport) - start;
        // Offsets move opposite to the pointer so the photo follows it: dragging 50 px right
        // lowers the horizontal offset by 50.
        _viewport.ScrollToHorizontalOffset(_panOffset.X - delta.X);
        _viewport.ScrollToVerticalOffset(_panOffset.Y - delta.Y);
        e.Handled = true;
    }

    private void EndPhotoPan(object sender, MouseButtonEventArgs e)
    {
        // Only the button that started the pan ends it.
        if (_panStart is null || e.ChangedButton != _photoPanButton) return;
        _panStart = null;
        _photoPanButton = null;
        _viewport.ReleaseMouseCapture();
        UpdatePhotoPanCursor();
        e.Handled = true;
    }

    private void ZoomPhotoWithWheel(object sender, MouseWheelEventArgs e)
    {
        // The wheel is ignored while _cornerViewHold is set.
        if (_original is null || _cornerViewHold is not null) return;
        e.Handled = true;
        // Wheel steps that follow each other quickly keep the photo point under the pointer
        // they started on, so a fast zoom does not drift.
        var now = Environment.TickCount64;
        // Steps more than 400 ms apart pick up a new focus point under the pointer.
        if (_photoWheelFocus is null || now - _photoWheelFocusTick > 400)
            _photoWheelFocus = e.GetPosition(_canvas);
        _photoWheelFocusTick = now;
        var focus = _photoWheelFocus.Value;
        var screen = e.GetPosition(_viewport);
        // Each notch scales by 1.2 within 1–40; ten notches in from 1 reach about 6.19.
        _zoom = Math.Clamp(_zoom * (e.Delta > 0 ? 1.2 : 1 / 1.2), 1, 40);
        Fit();
        // Layout must update first so TranslatePoint sees the new size.
        _viewport.UpdateLayout();
        // Scrolling by the distance the focus point moved brings it back under the pointer.
        var moved = _canvas.TranslatePoint(focus, _viewport) - screen;
        _viewport.ScrollToHorizontalOffset(_viewport.HorizontalOffset + moved.X);
        _viewport.ScrollToVerticalOffset(_viewport.VerticalOffset + moved.Y);
    }

    private async void PhotoPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled || _original is null) return;
        // While the waste review is on, it takes every key.
        if (_wasteReview.IsChecked == true) { HandleWasteKey(e); return; }
        // These shortcuts run before the text box check, so they also act while a text box has
        // focus.
        if (HandleValleyShortcut(e, true) || HandleStampKey(e) || HandleSplineReplacementKey(e)
            || PreviewSplineAxisChange(e) || TryReplacePlacedPhotoSelection(e) || TryRotatePhotoSelection(e))
        {
            e.Handled = true;
            return;
        }
        if (e.OriginalSource is TextBoxBase) return;
        // Digit keys typed for a depth are consumed here before any other shortcut.
        if (HandleDepthInput(e)) { e.Handled = true; return; }
        // A finished repair stroke is saved with Ctrl or Up as well; while the button is held they
        // lock the axis instead.
        if (_repairPoints is not null && !_repairDrawing && !e.IsRepeat && e.Key is Key.LeftCtrl or Key.RightCtrl or Key.Up) { e.Handled = true; CommitRepairStroke(); return; }
        var control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        switch (e.Key)
        {
            case Key.Z when control: e.Handled = true; UndoObjectEdit(); return;
            case Key.Y when control: e.Handled = true; RedoObjectEdit(); return;
            // Copy, paste and save follow their buttons' enabled state; undo and redo do not.
            case Key.C when control && _copyObject.IsEnabled: e.Handled = true; CopySelectedObjects(); return;
            case Key.V when control && _pasteObject.IsEnabled: e.Handled = true; PasteCopiedObjects(); return;
            case Key.S when control && _save.IsEnabled: e.Handled = true; await SavePhotoEdit(); return;
        }
        // Enter acts on the first pending state in this order; when none applies, the key is left
        // unhandled.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            if (_localRecognition is not null) await ConfirmLocalRecognition(null);
            else if (_repairPoints is not null) CommitRepairStroke();
            else if (_measure.IsChecked == true && _measureStart is { } start && _measureEnd is { } end) ConfirmPhotoMeasurement(end - start);
            else if (_traceContour.IsChecked == true && _tracePoints.Count >= 2) FinishTracedContour();
            else if (_buildShape.IsChecked == true && _tracePoints.Count >= 3) MergeBuiltShape();
            else if (_cut is not null && _photoCutPoints.Count > 0) CutAt(_photoCutPoints[^1], true);
            else if (_selectedCrossSection.IsChecked == true) ConfirmSelectedCrossSectionDepth();
            else if (_smoothStroke is not null) FinishSmoothingStroke();
            else if (SelectedObject >= 0 && _recognizedObjects[SelectedObject].RectangleMergePending) MergeResizedRectangle(SelectedObject);
            else if (_frameSelection.Count >= 2 && _frameSelection.Any(IsCircleOrRectangle)) ConfirmSelectedDepths();
            else if (!TryPhotoWaveCut(e.IsRepeat) && !TryMergeOpenCurve() && !MergeGeometricShape(NarrowContourSelection) && !TryMergeOverlappingPhotoObjects()) e.Handled = false;
            return;
        }
        if (e.Key == Key.Escape)
        {
            // Escape first ends the innermost draft; selection and tools are reset only when no
            // draft is open.
            e.Handled = true;
            if (_localRecognition is not null) { UndoLocalRecognitionDraft(); return; }
            if (_repairPoints is not null) { CancelRepairStroke(); return; }
            if (_waveDraft is not null) { EndPhotoWave(); _status.Text = "Wellenlinie abgebrochen."; UpdateButtons(); return; }
            if (_cut is not null || _tracePoints.Count > 0) { EndPhotoToolDrafts(); DrawTracePreview(); UpdateButtons(); return; }
            if (_roundCorner.IsChecked == true) { _roundCorner.IsChecked = false; return; }
            ExclusiveToggleTools.DeactivateGroup(_traceContour);
            _regionRecognition.IsChecked = _objectRegionRecognition.IsChecked = false;
            _frameSelection.Clear();
            SelectedObject = _framedObject = -1;
            DrawRecognizedObjects();
            UpdateButtons();
            return;
        }
        // Repeats are ignored so holding Delete removes only one item.
        if (e.Key == Key.Delete && !e.IsRepeat)
        {
            e.Handled = true;
            if (_selectedArc >= 0) DeleteOpenArc();
            else if (_traceContour.IsChecked == true && _tracePoints.Count > 0) DeleteTraceDraft();
            else if (_localRecognition is not null) UndoLocalErasure();
            else DeleteSelectedObject();
            return;
        }
        if (e.Key == Key.Back && _tracePoints.Count > 0)
        {
            e.Handled = true;
            if (_buildShape.IsChecked == true) RemoveShapePoint();
            else { ForgetLastTraceSegment(); _tracePoints.RemoveAt(_tracePoints.Count - 1); DrawTracePreview(); }
            UpdateButtons();
        }
    }

    private void PhotoPreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (HandleValleyShortcut(e, false)) { e.Handled = true; return; }
        CompletePhotoRotationUp(e);
    }

    /// <summary>Removes the newest erase or ink stroke of the global mask.</summary>
    private void UndoMaskStroke(bool ink)
    {
        // Inside a region scan this global undo does nothing; the scan has its own erase undo.
        if (_busy || _localRecognition is not null) return;
        // The stack lists newest first; reversing gives oldest first, so pushing back in list
        // order restores the original order.
        var strokes = _erasures.Reverse().ToList();
        // Strokes are told apart by their first sample's colour; empty strokes never match.
        int last = strokes.FindLastIndex(stroke => stroke.Count > 0 && stroke[0].Black == ink);
        if (last < 0) return;
        strokes.RemoveAt(last);
        _erasures.Clear();
        // Removing a stroke from the middle requires redrawing every remaining sample; with ink,
        // erase, ink (oldest first), undoing erasing leaves both ink strokes.
        _eraserOverlay.Children.Clear();
        foreach (var stroke in strokes)
        {
            _erasures.Push(stroke);
            foreach (var sample in stroke) DrawErasure(sample.Position, sample.Radius, sample.Black, _eraserOverlay);
        }
        UpdateCorrectedPreview();
        UpdateButtons();
        RequestPhotoAutosave();
    }
}
