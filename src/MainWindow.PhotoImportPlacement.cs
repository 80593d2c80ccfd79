using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Shapes;
using Microsoft.Win32;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class MainWindow : Window
{
    private void Catalog(DependencyObject root, string prefix, string category)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is ButtonBase button && child is not RadioButton)
            {
                // Protection-frame buttons and the undo, redo, copy and paste commands are never
                // offered on the personal toolbar.
                if (button == ProtectionFrameButton || button == ShowBoardProtectionFrames)
                {
                    continue;
                }

                if (button.Tag as string is "Undo" or "Redo" or "Copy" or "Paste")
                {
                    continue;
                }

                var label = button.Content?.ToString() ?? button.Name;
                // Identity prefers the control name, then a string Tag, then the label text.
                var identity = !string.IsNullOrEmpty(button.Name)
                    ? "name:" + button.Name
                    : button.Tag is string customId
                    ? "tag:" + customId
                    : "text:" + (label switch
                    {
                        "Objekt richten" => "An Boardkante richten",
                        "An Ausrichtlinie richten" => "An Hilfslinie richten",
                        "Ausrichtlinie löschen" => "Hilfslinie löschen",
                        "+ Objekt Import" or "+ Objekt(e) Import" => "DXF + Fotoobjekt",
                        _ => label
                    });
                // These three buttons keep fixed identifiers independent of their section prefix,
                // so stored toolbars still find them.
                var identifier = button.Name switch
                {
                    "BoardSendButton" => "files/text:Board senden",
                    "BoardFitButton" => "files/text:Einpassen",
                    "AddObjectImportButton" => "files/text:DXF + Fotoobjekt",
                    _ => prefix + "/" + identity
                };
                // General commands are handled elsewhere and skipped here.
                if (PersonalToolbarStore.IsGeneralCommand(identifier))
                {
                    continue;
                }
                // TryAdd keeps the first button found for an identifier; later duplicates are
                // ignored.
                _personalActions.TryAdd(identifier, new PersonalAction(identifier, category + " · " + label, button));
                _personalToolbarDragging?.AddSource(button, identifier);
                continue;
            }
            // Only non-button children are searched further, so content nested inside a button is
            // never catalogued.
            Catalog(child, prefix, category);
        }
    }

    private CustomerProjectDetails? PersonalContact => (DataContext as MainWindowViewModel)?.CustomerDetails;

    private Button CreateToolbarButton(PersonalAction action)
    {
        var button = new Button
        {
            ToolTip = action.Label,
            Margin = new Thickness(2),
            Padding = new Thickness(7, 5, 7, 5)
        };
        PersonalToolbarReordering.Identify(button, action.Id);
        // Content and enabled state follow the source button, so the copy mirrors label changes
        // and disabling.
        button.SetBinding(ContentControl.ContentProperty, new Binding("Content") { Source = action.Source });
        button.SetBinding(IsEnabledProperty, new Binding("IsEnabled") { Source = action.Source });
        if (ReferenceEquals(action.Source, QuickReleaseBindingButton))
        {
            button.SetBinding(VisibilityProperty, new Binding("Visibility") { Source = action.Source });
        }
        button.SetBinding(LastUsedButton.IsLastUsedProperty, new Binding
        {
            Path = new PropertyPath(LastUsedButton.IsLastUsedProperty),
            Source = action.Source,
            Mode = BindingMode.OneWay
        });
        if (action.Source is ToggleButton)
        {
            // For toggle sources this binding replaces the previous one, so the highlight shows
            // the checked state instead.
            button.SetBinding(LastUsedButton.IsLastUsedProperty, new Binding("IsChecked")
            {
                Source = action.Source,
                Mode = BindingMode.OneWay
            });
        }
        button.Click += (_, _) =>
        {
            // Re-checked on click because the enabled binding may lag behind the source state.
            if (!action.Source.IsEnabled)
            {
                return;
            }
            if (action.Source is ToggleButton sourceToggle)
            {
                // Toggles the source and raises its Click so its handlers run as if it were
                // clicked directly.
                sourceToggle.SetCurrentValue(ToggleButton.IsCheckedProperty, !sourceToggle.IsChecked.GetValueOrDefault());
                sourceToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, sourceToggle));
                return;
            }
            // Command buttons execute their command directly, honouring CanExecute, because
            // raising Click on a copy does not invoke the command.
            if (action.Source is Button commandButton && commandButton.Command is { } command)
            {
                if (command.CanExecute(commandButton.CommandParameter))
                {
                    command.Execute(commandButton.CommandParameter);
                }
                return;
            }
            action.Source.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, action.Source));
        };
        return button;
    }

    internal void FitBoardAndObjects(BoardViewModel board)
    {
        // Starts from the board preview area and grows to include objects and labels lying outside
        // it.
        var preview = new Rect(0, 0, board.VorschauBreite, board.VorschauHoehe);
        foreach (var item in board.Objekte)
        {
            preview.Union(new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight));
        }
        foreach (var label in board.Labels)
        {
            preview.Union(new Rect(label.Left, label.Top, label.Width, label.Height));
        }
        BoardSurface.FitReviewBounds(preview);
    }

    internal async void ArrangeImportedPhotoObjects(BoardViewModel board, ObjectViewModel[] items)
    {
        if (DataContext is not MainWindowViewModel model || items.Length == 0)
        {
            return;
        }

        // Snapshot of position and rotation before any change; used both to detect edits during
        // the yield and to restore the placement when the inset check fails.
        var before = items.Select(CaptureRotation).ToArray();
        var size = (board.Laenge, board.Breite);
        using var _ = OperationActivity.Current.Begin("Exportierte Objekte richten und nach Abstandsregeln anordnen …");
        // Yields at ContextIdle so the import finishes rendering and the status activity shows
        // before the arrangement starts.
        await Dispatcher.Yield(DispatcherPriority.ContextIdle);
        // After the yield the user may have moved, rotated, deselected or removed the items, or
        // switched or resized the board; any such change cancels the automatic arrangement so user
        // edits are never overwritten.
        if (!IsLoaded ||
            !IsVisible ||
            model.SelectedBoard != board ||
            size != (board.Laenge, board.Breite) ||
            items.Any(item => !board.Objekte.Contains(item)) ||
            before.Any(start => start.Item.X != start.Origin.X || start.Item.Y != start.Origin.Y || start.Item.Rotation != start.Angle) ||
            !model.SelectedBoardObjects.SetEquals(items))
        {
            return;
        }

        try
        {
            var imported = items.ToHashSet();
            var eligible = model.ExportArrangementCandidates(board, items);
            var circleGroups = TemporaryCircleArrangement.Build(
                PlacementGroups(board, imported, includeCircleCandidates: true)
                    .Where(group => group.All(imported.Contains))
                    .ToArray(),
                board.VorschauSkalierung);
            var groups = circleGroups
                .Where(group => group.IsCircleCluster || group.Items.All(eligible.Contains))
                .Select(group => group.Items)
                .OrderBy(group => Math.Abs(ObjectBounds(group).Left + ObjectBounds(group).Width / 2 - board.VorschauBreite / 2))
                .ToArray();
            if (groups.Length == 0)
            {
                model.Status = "Exportiert. Kreise oberhalb der untersten Reihe und mit vorhandenen Objekten verbundene Gruppen behalten ihre Lage.";
                return;
            }

            var alignmentGuard = new AutomaticAlignmentGuard(board);
            var blockedRotations = new HashSet<ObjectViewModel>();
            var placements = groups.SelectMany(group =>
            {
                // The largest non-circle item anchors the group rotation; a group made only of
                // circles falls back to its first item and gets no rotation.
                var anchor = group.Where(item => item.CircleDiameterMm() <= 0)
                    .OrderByDescending(item => Math.Max(item.DisplayWidth, item.DisplayHeight))
                    .FirstOrDefault() ?? group[0];
                var adjustment = anchor.CircleDiameterMm() > 0 ? 0 : ParallelAdjustment(anchor);
                var center = new Point(anchor.X + anchor.VorschauBreite / 2, anchor.Y + anchor.VorschauHoehe / 2);
                // A group whose rotation would overlap another ideal frame keeps its angle; its
                // members are also excluded from parallel adjustment in the later alignment.
                if (!alignmentGuard.CanRotate(group, center, adjustment))
                {
                    blockedRotations.UnionWith(group);
                    adjustment = 0;
                }
                return RotatedPlacements(group.Select(CaptureRotation), center, adjustment);
            })
            .ToArray();
            // Captured before the rotation pass so the whole pass is committed as one layout edit.
            var layoutStart = model.CaptureLayout();
            foreach (var placement in placements)
            {
                placement.Item.X = placement.Origin.X;
                placement.Item.Y = placement.Origin.Y;
                placement.Item.Rotation = placement.Angle;
                placement.Item.HideIdealFrame();
            }
            model.CommitLayoutEdit(layoutStart);
            // If the board already held other objects, only the per-group rotation is applied; the
            // full board alignment would also move existing objects.
            if (board.Objekte.Any(item => !imported.Contains(item)))
            {
                model.SelectLayoutItems(items, items[0]);
                model.Status = "Neue Fotoobjekte übernommen und soweit möglich gerichtet. Bestehende Objekte behalten Position und Drehung. Abstände der neuen Objekte bitte prüfen.";
                return;
            }
            RunBoardAlignment(() =>
            {
                RotateSelection(model, board, groups, groups[0][0], item =>
                    blockedRotations.Contains(item) || item.CircleDiameterMm() > 0 ? 0 : ParallelAdjustment(item),
                    "Exportierte Objekte von der Boardmitte nach außen angeordnet. Kreisgruppen bis 30 mm Nachbarabstand vorübergehend gemeinsam behandelt; einzelne Kreise nur in der untersten Reihe.",
                    true,
                    true,
                    board.Objekte
                        .Where(item => !item.IsFingerRecess && !item.IsThroughCut)
                        .Select(BoardClearanceCheck.ObjectFrameMm)
                        .DefaultIfEmpty(5)
                        .Max() * 2,
                    true,
                    null);
            });
            model.Status = "Übernommene Objekte mit freiem Idealrahmen automatisch gerichtet. " + model.Status;
            if (blockedRotations.Count > 0)
            {
                model.Status += $" {blockedRotations.Count} Objekt(e) wegen Idealrahmenüberdeckung nicht automatisch gedreht.";
            }
            model.SelectLayoutItems(items, items[0]);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            System.Diagnostics.Trace.TraceWarning("Automatische Anordnung nach Fotoexport: {0}", ex.Message);
            model.Status = "Objekte übernommen. Automatische Anordnung konnte nicht abgeschlossen werden: " + ex.Message;
        }
        finally
        {
            // Runs even after a return or a caught exception, so the inset check, clearance
            // refresh and persistence always happen once the guards have passed.
            var layoutStart = model.CaptureLayout();
            // When the arranged items do not fit inside the board inset, every item goes back to
            // its snapshot position and angle, recorded as its own undoable layout edit.
            if (!BoardInsetPlacement.Apply(board, items))
            {
                foreach (var placement in before)
                {
                    placement.Item.X = placement.Origin.X;
                    placement.Item.Y = placement.Origin.Y;
                    placement.Item.Rotation = placement.Angle;
                }
                model.Status += " Die vorherige Platzierung mit 10 mm Randabstand bleibt erhalten; für die gerichtete Anordnung fehlt Platz.";
            }
            model.CommitLayoutEdit(layoutStart);
            model.RefreshArrangementClearance(board);
            model.PersistPhotoArrangement();
        }
    }

    private void InitializePhotoImportColor()
    {
        // Moves the property-change subscription to each new view model so the colour follows the
        // current model only.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is MainWindowViewModel oldModel)
            {
                oldModel.PropertyChanged -= PhotoImportStateChanged;
            }
            if (e.NewValue is MainWindowViewModel newModel)
            {
                newModel.PropertyChanged += PhotoImportStateChanged;
            }
            RefreshPhotoImportColor();
        };
        if (DataContext is MainWindowViewModel model)
        {
            model.PropertyChanged += PhotoImportStateChanged;
        }
        // Unsubscribes on close so the view model does not keep the window alive.
        Closed += (_, _) =>
        {
            if (DataContext is MainWindowViewModel current)
            {
                current.PropertyChanged -= PhotoImportStateChanged;
            }
        };
        Loaded += (_, _) => RefreshPhotoImportColor();
        RefreshPhotoImportColor();
    }

    private void PhotoImportStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainWindowViewModel.CanResumePhoto) or nameof(MainWindowViewModel.SelectedBoard))
        {
            RefreshPhotoImportColor();
        }
    }

    private void RefreshPhotoImportColor()
    {
        var folderButtons = BoardFileToolbar.Children.OfType<WrapPanel>()
            .SelectMany(panel => panel.Children.OfType<Button>())
            .Append(Board3DPreviewButton)
            .ToArray();
        for (var index = 0; index < folderButtons.Length; index++)
        {
            // Fraction runs from 0 on the first button to 1 on the last; with one button Math.Max
            // keeps the divisor at 1, so fraction is 0. For five buttons it steps 0, 0.25, 0.5,
            // 0.75, 1.
            var fraction = index / (double)Math.Max(1, folderButtons.Length - 1);
            var fill = new SolidColorBrush(Blend(Color.FromRgb(215, 234, 249), Color.FromRgb(220, 195, 174), fraction));
            var border = new SolidColorBrush(Blend(Color.FromRgb(107, 143, 172), Color.FromRgb(157, 121, 93), fraction));
            // Frozen brushes are shared by the background and the ToolFolderColors attached
            // values.
            fill.Freeze(); border.Freeze();
            var button = folderButtons[index];
            button.Background = fill;
            button.Foreground = Brushes.Black;
            button.BorderBrush = border;
            ToolFolderColors.SetPreserveFillWhenActive(button, true);
            ToolFolderColors.SetButtonFill(button, fill);
            ToolFolderColors.SetButtonBorder(button, border);
        }
        // The ready colour marks the next workflow step: resuming the import when a photo can be
        // resumed, otherwise the photo import itself. It is applied after the gradient and
        // overrides it.
        var readyButton = DataContext is MainWindowViewModel { CanResumePhoto: true } ? AddObjectImportButton : PhotoImportButton;
        readyButton.Background = WorkflowReadyColors.Fill;
        readyButton.Foreground = Brushes.Black;
        readyButton.BorderBrush = Brushes.Black;
        ToolFolderColors.SetButtonFill(readyButton, WorkflowReadyColors.Fill);
        ToolFolderColors.SetButtonBorder(readyButton, Brushes.Black);

        static Color Blend(Color first, Color last, double fraction) => Color.FromRgb(
            (byte)Math.Round(first.R + (last.R - first.R) * fraction),
            (byte)Math.Round(first.G + (last.G - first.G) * fraction),
            (byte)Math.Round(first.B + (last.B - first.B) * fraction));
    }

    private void ShowBoard3DPreview(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel { SelectedBoard: not null, IsEditorAvailable: true } model)
        {
            new Board3DPreviewWindow(model) { Owner = this }.ShowDialog();
        }
    }

    private void RecessSplineDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A left double-click adds a recess point only while a spline recess is being drawn and
        // already has a point.
        if (!e.Handled &&
            e.ChangedButton == MouseButton.Left &&
            e.ClickCount == 2 &&
            _recessBoard is not null &&
            _recessSpline &&
            _recessPoints.Count > 0 &&
            BoardSurface.IsMouseOver)
        {
            RecessPointDown(BoardSurface, e);
        }
    }

    public bool RecessDrawingActive => (bool)GetValue(RecessDrawingActiveProperty);
    public bool RecessFramesHidden => (bool)GetValue(RecessFramesHiddenProperty);
}
