using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow
{
    /// <summary>
    /// Builds the whole editor layout in code and assigns it to Content. Folder ordering,
    /// folder-drag tracking, floating commands and preference restore all run after the tree
    /// exists, because each of them needs the finished folders or root.
    /// </summary>
    private void BuildPhotoEditor()
    {
        // Called before any controls are created, so the canvas drawing text is preserved across
        // the rebuild.
        InterfaceLanguage.PreserveDrawingText(_canvas);
        // The source page sized the window to its content; the editor takes the full window.
        SizeToContent = SizeToContent.Manual;
        var toolbar = new PhotoToolbar { owner = this };
        (System.Windows.Application.Current as App)?.UserPreferences?.PrepareToolLayoutRebuild(this);
        var root = new DockPanel { Margin = new Thickness(10) };
        var tools = new WrapPanel();
        ToolFolderColors.Enable(tools);
        var guide = new Button
        {
            Content = "Anleitung öffnen",
            Width = 38,
            Height = 38,
            Margin = new Thickness(3),
            ContentTemplate = (DataTemplate)FindResource("ToolbarIconTemplate"),
            Padding = new Thickness(0),
            FontWeight = System.Windows.FontWeights.Bold,
            Background = new SolidColorBrush(Color.FromRgb(228, 237, 247)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(84, 122, 154)),
            ToolTip = "Anleitung öffnen"
        };
        AutomationProperties.SetName(guide, "Anleitung öffnen");
        guide.Click += toolbar.OnHelpClick;
        tools.Children.Add(new LanguageSelector());
        tools.Children.Add(guide);
        tools.Children.Add(_rectify);
        tools.Children.Add(InsertNameField());
        var boardTimer = new TextBlock
        {
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            ToolTip = "Aktive Bearbeitungszeit dieses Boards · wird im Board IT Editor und in der Objektbearbeitung gemeinsam gezählt."
        };
        // Bound to the main window's data context, so the time shown is the same counter the main
        // editor shows. If there is no main window or data context, the binding has no source and
        // shows nothing.
        boardTimer.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("BoardCreationTimeText")
        {
            Source = System.Windows.Application.Current.MainWindow?.DataContext
        });
        var boardTimerBorder = new Border
        {
            Child = boardTimer,
            Height = 38,
            MinWidth = 130,
            Margin = new Thickness(3),
            Padding = new Thickness(10, 7, 10, 7),
            Background = new SolidColorBrush(Color.FromRgb(238, 242, 243)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(221, 229, 225)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = boardTimer.ToolTip
        };
        var manualTools = new StackPanel { Children = { _frame, _clear, _referenceSize, _swap } };
        var manualFolder = new Expander
        {
            Header = "Manuelle Entzerrung",
            Tag = "ManualRectificationFolder",
            Margin = new Thickness(3),
            VerticalAlignment = VerticalAlignment.Top,
            Content = manualTools
        };
        _rectify.VerticalAlignment = VerticalAlignment.Top;
        // Placement is applied on Loaded because it depends on the folder already being part of
        // the visual tree.
        toolbar.manualFolder = manualFolder;
        manualFolder.Loaded += toolbar.OnManualFolderLoaded;
        TrackManualRectificationFolder(manualFolder, manualTools);
        // Index 2 is counted after the language selector and the guide button. This places the
        // manual folder directly before the rectify button added earlier.
        tools.Children.Insert(2, manualFolder);
        var focusHeader = new DockPanel();
        // The board timer sits at the front of the layout actions, so it ends up docked at the
        // right edge of the header.
        _layoutActions.Children.Insert(0, boardTimerBorder);
        DockPanel.SetDock(_layoutActions, Dock.Right);
        focusHeader.Children.Add(_layoutActions);
        var appHeader = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Height = 38,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(3, 3, 13, 3)
        };
        appHeader.Children.Add(new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(7),
            Background = new SolidColorBrush(Color.FromRgb(22, 125, 112)),
            Child = new TextBlock
            {
                Text = "B",
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        appHeader.Children.Add(new TextBlock
        {
            Text = "Board IT-Creator",
            FontSize = 14,
            FontWeight = System.Windows.FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(7, 0, 0, 0)
        });
        DockPanel.SetDock(appHeader, Dock.Left);
        focusHeader.Children.Add(appHeader);
        // Added last and left undocked, so the tool row fills the width left between the app
        // header on the left and the layout actions on the right.
        focusHeader.Children.Add(tools);
        DockPanel.SetDock(focusHeader, Dock.Top);
        var bottom = new StackPanel();
        bottom.Children.Add(new OperationActivityBar());
        bottom.Children.Add(_status);
        DockPanel.SetDock(bottom, Dock.Bottom);
        // DockPanel sizes its children in insertion order. The header must come first so it spans
        // the full width above everything else.
        root.Children.Add(focusHeader);
        InitializePhotoCommandFields();
        // The threshold bar fills the command bar, left of the right-docked save and export
        // commands.
        _thresholdBar.Margin = new Thickness(0);
        var topPanel = new DockPanel();
        var commands = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Save copies the export button's height and alignment so the two commands line up.
        _save.Height = _layoutExport.Height;
        _save.VerticalAlignment = _layoutExport.VerticalAlignment;
        commands.Children.Add(_save);
        commands.Children.Add(_layoutExport);
        DockPanel.SetDock(commands, Dock.Right);
        topPanel.Children.Add(commands);
        topPanel.Children.Add(_thresholdBar);
        var commandBar = new Border
        {
            Child = topPanel,
            Background = new SolidColorBrush(Color.FromRgb(245, 247, 250)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(221, 229, 237)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(8, 4, 8, 4)
        };
        DockPanel.SetDock(commandBar, Dock.Top);
        root.Children.Add(commandBar);
        var folderHost = new ContentControl { HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left };
        var folderTitle = new TextBlock();
        var folderHeader = new DockPanel();
        folderHeader.Children.Add(folderTitle);
        folderHeader.Children.Add(new ScrollViewer
        {
            Content = folderHost,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        var folderBar = new Border
        {
            Child = folderHeader,
            Visibility = Visibility.Collapsed,
            Background = System.Windows.Media.Brushes.WhiteSmoke,
            BorderBrush = System.Windows.Media.Brushes.LightGray,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 3, 6, 3),
            Margin = new Thickness(3)
        };
        DockPanel.SetDock(folderBar, Dock.Top);
        (toolbar.folderHost, toolbar.folderBar, toolbar.folderTitle) = (folderHost, folderBar, folderTitle);
        root.Children.Add(folderBar);
        AddSavedTemplateActions(root);
        // The bottom area docks after the folder bar and saved-template actions, so it is placed
        // before the sidebar is docked left. The sidebar then ends above it instead of running the
        // full window height.
        root.Children.Add(bottom);
        var tabs = new StackPanel { Name = "PhotoToolSidebar" };
        ToolFolderColors.Enable(tabs);
        _showDimensions.ContentTemplate = (DataTemplate)FindResource("ActionContentTemplate");
        _showDimensions.Checked += toolbar.OnCorrectionDisplayChecked;
        _showDimensions.Unchecked += toolbar.OnCorrectionDisplayUnchecked;
        // Hidden here. UpdateShowPhotoDimensionsButton, driven by the dimension-visibility toggle,
        // controls whether this button is shown.
        _showDimensions.Visibility = Visibility.Collapsed;
        tabs.Children.Add(_showDimensions);
        _dimensionVisibility.Checked += toolbar.OnDimensionVisibilityChanged;
        _dimensionVisibility.Unchecked += toolbar.OnDimensionVisibilityChanged;
        _dimensionVisibility.Checked += (_, _) => UpdateShowPhotoDimensionsButton();
        _dimensionVisibility.Unchecked += (_, _) => UpdateShowPhotoDimensionsButton();
        UpdateShowPhotoDimensionsButton();
        _wasteReview.DeleteRemaining = DeleteRemainingWaste;
        _wasteReview.Checked += toolbar.OnWasteReviewChecked;
        _wasteReview.Unchecked += toolbar.OnWasteReviewUnchecked;
        tabs.Children.Add(_standardEditActions);
        InitializeLocalRecognitionOptions(tabs);
        tabs.Children.Add(_measure);
        tabs.Children.Add(_selectedCrossSection);
        tabs.Children.Add(_measureProtection);
        tabs.Children.Add(_confirmSelectedDepths);
        var editMaterial = new StackPanel();
        editMaterial.Children.Add(_cutObject);
        var overlapPanel = new StackPanel { Margin = new Thickness(4, 2, 4, 6) };
        overlapPanel.Children.Add(new TextBlock { Text = "Überlappung (mm)" });
        var overlapLine = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        overlapLine.Children.Add(_cutOverlap);
        overlapLine.Children.Add(new TextBox
        {
            Width = 45,
            Margin = new Thickness(4, 0, 0, 0)
        });
        ((TextBox)overlapLine.Children[1]).SetBinding(TextBox.TextProperty,
            new System.Windows.Data.Binding("Value")
            {
                Source = _cutOverlap,
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus,
                StringFormat = "0.0",
                ValidatesOnExceptions = true
            });
        overlapPanel.Children.Add(overlapLine);
        editMaterial.Children.Add(overlapPanel);
        editMaterial.Children.Add(_trimSegment);
        editMaterial.Children.Add(_subtractShape);
        var editMaterialFolder = new Expander
        {
            Header = "Schneiden",
            Margin = new Thickness(3),
            Content = editMaterial
        };
        // The folder shows or hides together with _cutObject, so the cutting tools share one
        // visibility source.
        editMaterialFolder.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(Visibility))
        {
            Source = _cutObject
        });
        var shapeTools = new StackPanel();
        shapeTools.Children.Add(StampControls());
        shapeTools.Children.Add(CornerRadiusControls());
        shapeTools.Children.Add(SmoothingControls());
        shapeTools.Children.Add(_repairContour);
        shapeTools.Children.Add(_drawOnPhoto);
        shapeTools.Children.Add(_inkSettings);
        shapeTools.Children.Add(_traceContour);
        shapeTools.Children.Add(_threePointCurve);
        shapeTools.Children.Add(_insertContourNode);
        shapeTools.Children.Add(_deleteContourNode);
        shapeTools.Children.Add(_mergeShape);
        shapeTools.Children.Add(_convexClose);
        shapeTools.Children.Add(_closeOpening);
        shapeTools.Children.Add(_keepHandleGapOpen);
        shapeTools.Children.Add(ValleyFillControls());
        var shapeSettings = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(3) };
        var radiusPanel = new StackPanel();
        radiusPanel.Children.Add(new TextBlock { Text = "Eckenradius (mm)", Margin = new Thickness(0, 0, 0, 5) });
        radiusPanel.Children.Add(_shapeCorners);
        Popup? radiusPopup = null;
        // The popup variable is captured before it is assigned. The button can only be clicked
        // after CreateToolSettingsPopup has filled it, so the null-forgiving access holds.
        var radiusButton = ActionButton("Eckenradien …", () => toolbar.OpenRadiusPopup());
        radiusButton.ToolTip = "Radien der einzelnen Ecken im aufklappbaren Einstellfenster bearbeiten.";
        radiusPopup = CreateToolSettingsPopup(radiusButton, radiusPanel);
        shapeSettings.Children.Add(radiusButton);
        shapeSettings.Children.Add(radiusPopup);
        toolbar.radiusPopup = radiusPopup;
        toolbar.shapeSettings = shapeSettings;
        // The corner radii belong to the shape being built: its settings show while the tool is
        // on, and the radius popup opens with it.
        _buildShape.Checked += (_, _) => { shapeSettings.Visibility = Visibility.Visible; toolbar.OpenRadiusPopup(); };
        _buildShape.Unchecked += toolbar.OnRadiusPopupClosed;
        var birthSpecials = new StackPanel();
        birthSpecials.Children.Add(_buildCircle);
        birthSpecials.Children.Add(_buildRectangle);
        birthSpecials.Children.Add(_buildTriangle);
        birthSpecials.Children.Add(_buildPolygon);
        birthSpecials.Children.Add(new Label { Content = "Eckenzahl", Target = _polygonSides });
        birthSpecials.Children.Add(_polygonSides);
        birthSpecials.Children.Add(_buildShape);
        birthSpecials.Children.Add(_photoProtection);
        birthSpecials.Children.Add(shapeSettings);
        _contourCorrectionFolder = new Expander
        {
            Header = "Konturkorrektur",
            Margin = new Thickness(3),
            Content = shapeTools
        };
        // Contour correction, line replacement and the special-function folder all follow
        // _traceContour's visibility, so hiding that button hides all three.
        _contourCorrectionFolder.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(Visibility))
        {
            Source = _traceContour
        });
        DockPanel.SetDock(tabs, Dock.Left);
        // The sidebar is docked after the top and bottom bars, so it only spans the height between
        // them.
        root.Children.Add(tabs);
        var birthFolder = new Expander
        {
            Header = "Form erzeugen",
            Margin = new Thickness(3),
            Content = birthSpecials
        };
        // The shape folder follows _buildCircle's visibility.
        birthFolder.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(Visibility))
        {
            Source = _buildCircle
        });
        tabs.Children.Add(_contourCorrectionFolder);
        var specialActions = new StackPanel();
        specialActions.Children.Add(_replaceWithSpline);
        specialActions.Children.Add(_replacementSplineControls);
        Popup? lineReplacementPopup = null;
        // Same capture-then-assign pattern as the radius popup. Here the popup holds the spline
        // replacement controls so the command bar stays compact.
        var lineReplacementButton = ActionButton("Als Linie ersetzen", () => toolbar.OpenLineReplacementPopup());
        lineReplacementButton.ToolTip = "Ersatzkurve und Breitenmessung öffnen, ohne die Befehlsleiste zu vergrößern.";
        lineReplacementPopup = CreateToolSettingsPopup(lineReplacementButton, specialActions);
        toolbar.lineReplacementPopup = lineReplacementPopup;
        lineReplacementButton.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(Visibility))
        {
            Source = _traceContour
        });
        var contourSpecials = new StackPanel();
        contourSpecials.Children.Add(lineReplacementButton);
        contourSpecials.Children.Add(lineReplacementPopup);
        contourSpecials.Children.Add(_waveButton);
        contourSpecials.Children.Add(_waveStretchButton);
        contourSpecials.Children.Add(_waveInfo);
        var contourSpecialFolder = new Expander
        {
            Header = "Spezialfunktion",
            Margin = new Thickness(3),
            Content = contourSpecials
        };
        contourSpecialFolder.SetBinding(VisibilityProperty, new System.Windows.Data.Binding(nameof(Visibility))
        {
            Source = _traceContour
        });
        tabs.Children.Add(editMaterialFolder);
        tabs.Children.Add(birthFolder);
        _showPhotoBackground.ContentTemplate = (DataTemplate)FindResource("ActionContentTemplate");
        var gridPanel = new StackPanel();
        _showPhotoGrid.ContentTemplate = _showPhotoRotation.ContentTemplate = (DataTemplate)FindResource("ActionContentTemplate");
        gridPanel.Children.Add(_showPhotoGrid);
        gridPanel.Children.Add(_showPhotoBackground);
        gridPanel.Children.Add(_showPhotoRotation);
        _alignFloatingButtons.ContentTemplate = (DataTemplate)FindResource("ActionContentTemplate");
        gridPanel.Children.Add(_alignFloatingButtons);
        gridPanel.Children.Add(ActionButton("Schaltflächenpositionen speichern", () => _ = SavePhotoCommandPositions()));
        gridPanel.Children.Add(_showPhotoProtectionFrames);
        gridPanel.Children.Add(_dimensionVisibility);
        var viewFolder = new Expander
        {
            Header = "Ansicht",
            Content = gridPanel,
            Margin = new Thickness(3)
        };
        tabs.Children.Add(viewFolder);
        tabs.Children.Add(contourSpecialFolder);
        // This array is the single list that reordering, drag tracking and the closed-folder start
        // iterate over. A folder left out of it takes part in none of these.
        _toolFolders = [_contourCorrectionFolder, editMaterialFolder, birthFolder, viewFolder, contourSpecialFolder];
        foreach (var folder in _toolFolders)
            ToolFolderReordering.Enable(tabs, folder);
        _photoCommandWorkspace.Children.Add(_viewport);
        // Keeps the command fields above the viewport inside the shared workspace panel, so they
        // stay clickable over the photo.
        Panel.SetZIndex(_photoCommandFields, 6);
        _photoCommandWorkspace.Children.Add(_photoCommandFields);
        // Added last because a DockPanel fills its remaining space with the last child. The
        // workspace therefore takes everything the docked header, command bar, folder bar, bottom
        // area and sidebar leave over.
        root.Children.Add(_photoCommandWorkspace);
        Content = root;
        CatalogPhotoPersonalActions(root);
        // Runs only after Content is set and the personal actions are catalogued. When
        // _photoToolbarDragging is null, the folders are simply not registered for dragging.
        foreach (var folder in _toolFolders)
            _photoToolbarDragging?.AddFolder(folder);
        toolbar.CreateFolderCommands();
        InitializePhotoFloatingCommands();
        LoadPhotoFloatingCommands();
        // Centering sets the restore bounds, with 1300×900 preferred and 850×620 as the minimum.
        // The window still opens maximized.
        DialogPlacement.CenterOnOwner(this, 1300, 900, 850, 620);
        WindowState = System.Windows.WindowState.Maximized;
        (System.Windows.Application.Current as App)?.UserPreferences?.Restore(this);
        // A one-shot request: all tool folders start collapsed, then the flag is reset so a later
        // rebuild keeps whatever the user or the restored preferences chose.
        if (StartWithClosedFolders)
        {
            foreach (var folder in _toolFolders)
                folder.IsExpanded = false;
            StartWithClosedFolders = false;
        }
        // Deferred to Loaded priority so the guide prompt appears only once the window has been
        // laid out and shown, not while the tree is still being built.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            UserGuideWindow.ShowAfterLanguageChangeOnce(this));
    }
}
