using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ShadowBoardDesigner;

public partial class MainWindow : Window
{
    /// <summary>
    /// A release toggles the selection only when the press recorded a selection click. During a
    /// rotation drag it just releases capture, and the capture-lost handler ends the drag.
    /// </summary>
    private void ObjectUp(object sender, MouseButtonEventArgs e)
    {
        // The rotation drag is not cleared here; ObjectCaptureLost commits and resets it once
        // capture is gone.
        if (_rotationDrag is not null)
        {
            ((UIElement)sender).ReleaseMouseCapture();
            e.Handled = true;
            return;
        }
        if (_drag is not { } item)
        {
            return;
        }

        // Read this before releasing capture, because ObjectCaptureLost resets
        // _selectedObjectClick to null.
        bool clickedSelectedObject = _selectedObjectClick.HasValue;
        ((UIElement)sender).ReleaseMouseCapture();
        e.Handled = true;
        if (DataContext is not MainWindowViewModel model)
        {
            return;
        }

        if (clickedSelectedObject)
        {
            model.ToggleBoardObjectSelection(item);
        }
    }

    private void RotationDown(object sender, MouseButtonEventArgs e)
    {
        if (
            sender is not FrameworkElement element
            || element.DataContext is not ObjectViewModel item
            || VisualTreeHelper.GetParent(element) is not FrameworkElement relativeTo
            || DataContext is not MainWindowViewModel model
            || model.SelectedBoard is not { } board
        )
        {
            return;
        }
        // Walk up to the enclosing Canvas so the pointer and the rotation center share canvas
        // coordinates.
        DependencyObject? visual = relativeTo;
        while (visual is not null && visual is not Canvas)
        {
            visual = VisualTreeHelper.GetParent(visual);
        }
        if (visual is not Canvas canvas)
        {
            return;
        }
        // Select the pressed object first so the groups below include it.
        if (!item.IsSelected)
        {
            model.SelectedBoardObject = item;
        }
        // Only fixed placement groups rotate. With none, no rotation mode or capture starts.
        var items = PlacementGroups(board, model.SelectedBoardObjects, fixedOnly: true)
            .SelectMany(group => group)
            .ToArray();
        if (items.Length == 0)
        {
            return;
        }

        SetArrowRotationMode(true);
        model.Status =
            $"Drehen mit Richtungstasten aktiv · Schritt {KeyboardRotationStep:0.##}° · Objekt anklicken für Verschieben.";
        var center = RotationCenter(items);
        // The pointer vector is scaled by the zoom so it is measured in screen pixels. The angle
        // is unchanged because both axes use the same factor.
        var vector =
            e.GetPosition(canvas)
            - center;
        e.Handled = true;
        relativeTo.Focus();
        // If capture fails, no drag state or snapshot is created, so no edit is committed later.
        if (!relativeTo.CaptureMouse())
        {
            return;
        }
        ClearLayoutDepth();
        // The snapshot is taken before any change so the whole rotation undoes in one step.
        _layoutBeforeDrag = model.CaptureLayout();
        _rotationDrag = new RotationDrag(
            board,
            canvas,
            center,
            new RotationPointer(vector * BoardSurface.Zoom),
            items.Select(CaptureRotation).ToArray()
        );
    }

    /// <summary>
    /// Handles every kind of drag ending: rotation, object drag and depth-label drag. Board
    /// references and flags are copied first because the reset below clears them.
    /// </summary>
    private void ObjectCaptureLost(object sender, MouseEventArgs e)
    {
        var rotatedBoard = _rotationDrag?.Board;
        var depthLabelBoard = _depthLabelDragBoard;
        bool enteredBoard = _dragEnteringBoard;
        _depthLabelDragBoard?.EndDepthLabelDrag();
        _depthLabelDragBoard = null;
        if (depthLabelBoard is not null && DataContext is MainWindowViewModel depthModel)
        {
            depthModel.CompleteBoardObjectDrag(depthLabelBoard);
        }
        // This runs for every ended drag so the layout snapshot from the press becomes one
        // undoable edit.
        if (DataContext is MainWindowViewModel model)
        {
            model.CommitLayoutEdit(_layoutBeforeDrag);
        }
        _layoutBeforeDrag = null;
        _rotationDrag = null;
        _drag = null;
        _dragCanvas = null;
        _dragStarted = false;
        _dragEnteringBoard = false;
        _dragGroup = [];
        _dragConflictGeometry = null;
        _dragGuideLimit = null;
        _selectedObjectClick = null;
        _dragAxisLock = null;
        ClearanceOverlay.Clear();
        // Clearance is refreshed only while the board that was edited is still the selected one.
        if (
            rotatedBoard is not null
            && DataContext is MainWindowViewModel viewModel
            && ReferenceEquals(viewModel.SelectedBoard, rotatedBoard)
        )
        {
            viewModel.RefreshArrangementClearance(rotatedBoard);
        }
        else if (
            enteredBoard
            && depthLabelBoard is not null
            && DataContext is MainWindowViewModel labelBoardModel
            && ReferenceEquals(labelBoardModel.SelectedBoard, depthLabelBoard)
        )
        {
            labelBoardModel.RefreshArrangementClearance(depthLabelBoard);
        }
    }

    /// <summary>
    /// Returns false and leaves the position untouched when the rotated bounds are wider or taller
    /// than the board. Otherwise it moves X and Y so the bounds lie inside it. Bounds are offsets
    /// from the object's origin. Example: board width 500, bounds Left −20 and Right 80, X 450
    /// gives X 420, so the right edge sits at 500.
    /// </summary>
    private bool Clamp(ObjectViewModel item)
    {
        if (
            DataContext is not MainWindowViewModel model
            || model.SelectedBoard is not { } board
        )
        {
            return false;
        }
        var bounds = item.RotatedBounds;
        if (
            bounds.Width > board.VorschauBreite
            || bounds.Height > board.VorschauHoehe
        )
        {
            return false;
        }

        item.X = Math.Clamp(
            item.X,
            -bounds.Left,
            board.VorschauBreite - bounds.Right
        );
        item.Y = Math.Clamp(
            item.Y,
            -bounds.Top,
            board.VorschauHoehe - bounds.Bottom
        );
        return true;
    }

    /// <summary>
    /// The angle is absolute. Group paths pass angle − item.Rotation as the delta to apply.
    /// </summary>
    private void Rotate(ObjectViewModel item, double angle)
    {
        var model = DataContext as MainWindowViewModel;
        if (!_alignWithoutConflictFrames && model?.SelectedBoard is BoardViewModel board)
        {
            RotateTogether(model, board, PlacementGroup(board, item), angle - item.Rotation);
            return;
        }
        if (model?.SelectedBoard is { } selectedBoard)
        {
            bool group =
                item.TouchGroup is not null
                || item.ArrangementGroup is not null
                || item.CutGroup is not null;
            if (group)
            {
                RotateSelection(
                    model,
                    selectedBoard,
                    [PlacementGroup(selectedBoard, item)],
                    item,
                    _ => angle - item.Rotation,
                    "Gebundene Objekte gemeinsam gedreht."
                );
                return;
            }
        }
        // The layout is captured before the rotation changes so the commit covers it, including a
        // rotation that was rolled back.
        var before = model?.CaptureLayout();
        var old = item.Rotation;
        item.Rotation = angle;
        // If the rotated object no longer fits, the old angle is restored and only a status
        // message is shown.
        if (!_alignWithoutConflictFrames && !Clamp(item))
        {
            item.Rotation = old;
            if (model is not null)
            {
                model.Status =
                    "Das gedrehte Objekt passt nicht vollständig auf das Board.";
            }
        }
        else if (item.Rotation != old
            && DataContext is MainWindowViewModel rotatedModel
            && rotatedModel.SelectedBoard is { } rotatedBoard)
        {
            ClearanceOverlay.ShowPlacement(rotatedBoard, [item], true);
        }
        model?.CommitLayoutEdit(before);
    }

    private void ObjectMenu(object sender, MouseButtonEventArgs e)
    {
        if (
            sender is not FrameworkElement element
            || element.DataContext is not ObjectViewModel item
            || DataContext is not MainWindowViewModel model
            || model.SelectedBoard is not { } board
        )
        {
            return;
        }
        // An unselected object becomes the selection so the commands below act on it.
        if (!item.IsSelected)
        {
            model.SelectedBoardObject = item;
        }

        var menu = new ContextMenu();
        Add(
            "Kopieren",
            () => CopySelection(),
            model.SelectedBoardObjects.Count > 0
        );
        Add("Einfügen", () => PasteSelection(), model.HasLayoutClipboard);
        Add(
            "Löschen",
            () => DeleteSelection(),
            model.SelectedBoardObjects.Count > 0
        );
        Add(
            "Bindung lösen",
            () =>
            {
                UnlockFingerArrangements();
                foreach (
                    var selected in model.SelectedBoardObjects
                    .Where(selected => selected.ArrangementGroup is not null)
                    .ToArray()
                )
                {
                    model.DetachObjectFromArrangement(board, selected);
                }
                model.RefreshArrangementClearance(board);
                model.Status = "Auswahl unabhängig bewegbar.";
            },
            model.SelectedBoardObjects.Any(selected => selected.ArrangementGroup is not null)
        );
        if (item.PhotoOrigin is not null)
        {
            Add(
                "Aus Objektbearbeitung wiederherstellen",
                () => model.RestorePhotoObject(board, item),
                model.CanRestorePhotoObject(item)
            );
        }
        menu.Items.Add(new Separator());
        Add("Abstand am Board messen …", StartBoardMeasurement, true);
        Add("Boardmessung ausblenden", HideMeasurements, true);
        if (model.SelectedBoardObjects.Count == 1 && !item.IsFingerRecess)
        {
            Add("Als Boardaußenkontur definieren", DefineBoardOutline, true);
        }
        // With several objects selected, only the shared and arrangement commands are shown. The
        // single-object commands below are skipped.
        if (model.SelectedBoardObjects.Count > 1)
        {
            menu.Items.Add(new Separator());
            AddArrangementCommands(menu, model, board, item);
            ShowActionMenu();
            return;
        }
        Add("Drehen …", ShowRotationDialog, true);
        Add("Eigenschaften …", () => EditProperties(item), true);

        var removeCutoutItem = new MenuItem { Header = "Innenkontur entfernen" };
        // Labels are one-based. The captured index refers to the position in Polygone when the
        // menu was built.
        foreach (var (polygon, index) in item.Polygone.Select((polygon, index) => (polygon, index)))
        {
            if (!polygon.IsInterior)
            {
                continue;
            }
            var menuItem = new MenuItem
            {
                Header = polygon.IsIsland
                    ? $"Insel {index + 1}"
                    : $"Innenkontur {index + 1} · {polygon.DepthLabel}",
            };
            menuItem.Click += (_, _) =>
            {
                if (!model.RemoveBoardInterior(board, item, index)) return;
                model.Status =
                    "Insel gelöscht.";
            };
            removeCutoutItem.Items.Add(menuItem);
        }
        if (removeCutoutItem.HasItems)
        {
            menu.Items.Add(removeCutoutItem);
        }

        if (item.Polygone.Any(polygon => polygon.IsInterior && !polygon.IsIsland))
            Add("Außenkontur entfernen", () =>
            {
                try { model.RemoveBoardExterior(board, item); }
                catch (ArgumentException ex) { model.Status = ex.Message; }
            }, true);
        if (item.CanDetachCutPart)
        {
            Add("Schnittteil lösen", () => DetachCutPart(item), true);
        }
        Add("+45° drehen", () => Rotate(item, item.Rotation + 45), true);
        Add("−45° drehen", () => Rotate(item, item.Rotation - 45), true);
        Add("Idealrahmen parallel zum Board ausrichten", () => AlignFrame(item), true);
        // The edge is looked up at the click position. Without a nearby straight edge, both align
        // commands explain that in their labels.
        var edge = FindAlignmentEdge(
            item,
            element,
            e.GetPosition(BoardSurface)
        );
        menu.Items.Add(new Separator());
        var edgeLabel = edge is { } alignmentEdge
            ? $" (P{alignmentEdge.Polygon}, K{alignmentEdge.Vertex})"
            : " (nahe einer geraden Kante klicken)";
        Add(
            "Kante an X ausrichten" + edgeLabel,
            () => AlignEdge(item, edge!.Value, true),
            edge is not null
        );
        Add(
            "Kante an Y ausrichten" + edgeLabel,
            () => AlignEdge(item, edge!.Value, false),
            edge is not null
        );
        // The highlighted edge stays visible only while the menu is open.
        if (edge is { } selectedEdge && element is Grid grid)
        {
            var line = new Line
            {
                X1 = selectedEdge.Start.X,
                Y1 = selectedEdge.Start.Y,
                X2 = selectedEdge.End.X,
                Y2 = selectedEdge.End.Y,
                Stroke = Brushes.Gold,
                StrokeThickness = 2,
                IsHitTestVisible = false,
            };
            grid.Children.Add(line);
            menu.Closed += (_, _) => grid.Children.Remove(line);
        }
        menu.Items.Add(new Separator());
        ShowActionMenu();
        void ShowActionMenu()
        {
            menu.IsOpen = true;
            e.Handled = true;
        }
        // The clipboard commands act on the selection as the board's own menu does.
        void CopySelection() => RunLayoutAction("Copy");
        void PasteSelection() => RunLayoutAction("Paste");
        void DeleteSelection() => RunLayoutAction("Delete");
        void DetachCutPart(ObjectViewModel part) => model.DetachBoardCutPart(board, part);
        // A shape under 100 x 100 mm is refused with an ArgumentException; its message goes to
        // the status line.
        void DefineBoardOutline()
        {
            try { model.DefineBoardContour(item); }
            catch (ArgumentException ex) { model.Status = ex.Message; }
        }
        // Every command stays clickable. A command whose condition is false reports the
        // requirement in the status line instead of running.
        void Add(
            string header,
            Action action,
            bool enabled
        )
        {
            // A command that cannot act should still explain the requirement.
            var command = new MenuItem { Header = header, IsEnabled = true };
            command.Click += (_, _) =>
            {
                if (!enabled)
                {
                    model.Status =
                        "Diese Aktion benötigt genau eine ausgewählte Kontur.";
                    return;
                }
                action();
            };
            menu.Items.Add(command);
        }
    }
    /// <summary>
    /// Builds one button per arrangement command. They start disabled and get their state from the
    /// selection handler.
    /// </summary>
    private void InitializeArrangementButtons()
    {
        AlignmentReferenceSwitch.Checked +=
            (_, _) =>
            {
                AlignmentReferenceSwitch.Content = "Ausrichten: Board";
                RefreshArrangementButtons();
            };
        AlignmentReferenceSwitch.Unchecked +=
            (_, _) =>
            {
                AlignmentReferenceSwitch.Content = "Ausrichten: Objekte";
                RefreshArrangementButtons();
            };
        foreach (var command in ArrangementCommands)
        {
            var button = new Button
            {
                Content = command.ShortLabel,
                Tag = command,
                ToolTip = command.Label,
                Margin = new Thickness(1),
                Padding = new Thickness(2, 5, 2, 5),
                FontSize = 11,
                IsEnabled = false,
            };
            // Show the tooltip on disabled buttons too, so the command stays explained.
            ToolTipService.SetShowOnDisabled(button, true);
            // Only the 45° rotation uses the action content template.
            if (command.Action == Arrangement.Rotate45)
            {
                button.ContentTemplate = (DataTemplate)FindResource("ActionContentTemplate");
            }
            AutomationProperties.SetName(button, command.Label);
            button.Click += (_, _) =>
            {
                if (
                    DataContext is MainWindowViewModel model
                    && model.SelectedBoard is { } board
                    && model.SelectedBoardObject is { } item
                )
                {
                    ExecuteArrangement(command, model, board, item);
                    // Keyboard input reaches the board only while it has focus;
                    // move it there after a click on an arrangement button.
                    BoardSurface.Focusable = true;
                    BoardSurface.Focus();
                }
            };
            ArrangementButtons.Children.Add(button);
        }
        // The selection handler moves with the DataContext, and is removed on close, so an old
        // model does not keep calling into this window.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is MainWindowViewModel oldModel)
            {
                oldModel.PropertyChanged -= ArrangementSelectionChanged;
            }
            if (e.NewValue is MainWindowViewModel newModel)
            {
                newModel.PropertyChanged += ArrangementSelectionChanged;
            }
            RefreshArrangementButtons();
        };
        Closed += (_, _) =>
        {
            if (DataContext is MainWindowViewModel model)
            {
                model.PropertyChanged -= ArrangementSelectionChanged;
            }
        };
        // A model assigned before this runs raises no DataContextChanged, so it is subscribed
        // here.
        if (DataContext is MainWindowViewModel initialModel)
        {
            initialModel.PropertyChanged += ArrangementSelectionChanged;
        }
        RefreshArrangementButtons();
    }

    /// <summary>The arrangement buttons follow every change of the board or object selection.</summary>
    private void ArrangementSelectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or nameof(MainWindowViewModel.SelectedBoard) or nameof(MainWindowViewModel.SelectedBoardObject) or nameof(MainWindowViewModel.SelectedBoardObjects))
            RefreshArrangementButtons();
    }
    private void AddArrangementCommands(
        ContextMenu menu,
        MainWindowViewModel model,
        BoardViewModel board,
        ObjectViewModel referenceItem
    )
    {
        // A command is enabled only when there are at least as many placement groups as it needs.
        int groupCount = PlacementGroups(board, model.SelectedBoardObjects).Count();
        foreach (var command in ArrangementCommands)
        {
            // These commands start new sections of the menu.
            if (command.Action is Arrangement.DistributeX or Arrangement.PlaceTopLeft or Arrangement.BoardEdge)
            {
                menu.Items.Add(new Separator());
            }
            var item = new MenuItem
            {
                Header = command.Label,
                IsEnabled = groupCount >= MinimumArrangementGroups(command),
            };
            item.Click += (_, _) => ExecuteArrangement(command, model, board, referenceItem);
            menu.Items.Add(item);
        }
    }

    private void ExecuteArrangement(
        ArrangementCommand command,
        MainWindowViewModel model,
        BoardViewModel board,
        ObjectViewModel referenceItem
    )
    {
        // The menu may outlive a board switch; commands then do nothing.
        if (!ReferenceEquals(model.SelectedBoard, board))
        {
            return;
        }
        // The current primary selection wins over the object the menu was opened on, as long as it
        // is still selected.
        if (model.SelectedBoardObject is { } selectedReference
            && model.SelectedBoardObjects.Contains(selectedReference))
        {
            referenceItem = selectedReference;
        }
        var groups = PlacementGroups(board, model.SelectedBoardObjects).ToArray();
        if (groups.Length < MinimumArrangementGroups(command))
        {
            return;
        }
        if (
            AlignmentReferenceSwitch.IsChecked == true
            && IsBoardPositionCommand(command.Action)
        )
        {
            // Distinct keeps an object that belongs to several groups from being moved twice.
            AlignSelectionToBoard(command.Action, model, board, groups.SelectMany(group => group).Distinct().ToArray());
            return;
        }
        // A reference outside every group leaves nothing to align to.
        int reference = Array.FindIndex(groups, group => group.Contains(referenceItem));
        if (reference < 0)
        {
            return;
        }
        // Moves each group as a whole so that the chosen edge of its combined bounds matches the
        // reference group's edge. Example: reference Left 100, group Left 160 gives a shift of −60
        // on X for every member.
        void Delta(Func<Rect, double> edge, bool horizontal)
        {
            double target = edge(ObjectBounds(groups[reference]));
            var pairs = groups.SelectMany(group =>
            {
                var bounds = ObjectBounds(group);
                var delta = horizontal
                    ? new Vector(target - edge(bounds), 0)
                    : new Vector(0, target - edge(bounds));
                return group.Select(item => (Item: item, Point: new Point(item.X, item.Y) + delta, Rotation: item.Rotation, Bounds: item.RotatedBounds));
            });
            // Positions are applied until a conflict occurs rather than all at once.
            ApplyArrangementUntilConflict(model, board, pairs.ToArray());
        }
        switch (command.Action)
        {
            case Arrangement.Left: Delta(bounds => bounds.Left, true); break;
            case Arrangement.Right: Delta(bounds => bounds.Right, true); break;
            case Arrangement.Top: Delta(bounds => bounds.Top, false); break;
            case Arrangement.Bottom: Delta(bounds => bounds.Bottom, false); break;
            case Arrangement.CenterX: Delta(bounds => bounds.Left + bounds.Width / 2, true); break;
            case Arrangement.CenterY: Delta(bounds => bounds.Top + bounds.Height / 2, false); break;
            // Both axes shift together so the group centers meet the reference center.
            case Arrangement.Center:
                var target = ObjectBounds(groups[reference]);
                var centered = groups.SelectMany(group =>
                {
                    var bounds = ObjectBounds(group);
                    var offset = new Vector(
                        target.Left + target.Width / 2 - bounds.Left - bounds.Width / 2,
                        target.Top + target.Height / 2 - bounds.Top - bounds.Height / 2
                    );
                    return group.Select(item => (Item: item, Point: new Point(item.X, item.Y) + offset, Rotation: item.Rotation, Bounds: item.RotatedBounds));
                });
                ApplyArrangementUntilConflict(model, board, centered.ToArray(), false, true);
                break;
            case Arrangement.DistributeX:
                DistributeBetweenAnchors(horizontal: true); break;
            case Arrangement.DistributeY:
                DistributeBetweenAnchors(horizontal: false); break;
            // Corner placement moves the bounds flush with the board corner. Example: bounds Right
            // 430 on a 500-wide board gives a +70 X shift for top right.
            case Arrangement.PlaceTopLeft: Place(bounds => new Vector(-bounds.Left, -bounds.Top)); break;
            case Arrangement.PlaceTopRight: Place(bounds => new Vector(board.VorschauBreite - bounds.Right, -bounds.Top)); break;
            case Arrangement.PlaceBottomLeft: Place(bounds => new Vector(-bounds.Left, board.VorschauHoehe - bounds.Bottom)); break;
            case Arrangement.PlaceBottomRight: Place(bounds => new Vector(board.VorschauBreite - bounds.Right, board.VorschauHoehe - bounds.Bottom)); break;
            case Arrangement.BoardEdge:
                RunBoardAlignment(AlignSelectedToBoardEdges);
                break;
            case Arrangement.Rotate45:
                RotateTogether(model, board, groups.SelectMany(group => group).ToArray(), 45);
                break;
        }

        // The outermost groups along the axis stay where they are; the groups between them are
        // spaced evenly, by their contours where that fits, otherwise by their bounds.
        void DistributeBetweenAnchors(bool horizontal)
        {
            var offsets = ContourDistributionOffsets(board, groups, horizontal, out _)
                ?? DistributionOffsets([.. groups.Select(ObjectBounds)], horizontal);
            if (offsets is null) { model.Status = "Die Auswahl lässt sich nicht gleichmäßig verteilen."; return; }
            var placements = groups.SelectMany((group, index) => group.Select(item => (item,
                new Point(item.X, item.Y) + (horizontal ? new Vector(offsets[index], 0) : new Vector(0, offsets[index])),
                item.Rotation, item.RotatedBounds))).ToArray();
            ApplyArrangementUntilConflict(model, board, placements, false, true);
        }

        // The whole selection moves as one block, so its members keep their spacing.
        void Place(Func<Rect, Vector> offset) =>
            TranslatePlacement(model, board, groups.SelectMany(group => group).Distinct().ToArray(), offset,
                "Auswahl in die Boardecke platziert.");

        // Each group is turned parallel to the board edges; circles stay as they are.
        void AlignSelectedToBoardEdges() => RotateSelection(model, board, groups, referenceItem,
            item => item.CircleDiameterMm() > 0 ? 0 : ParallelAdjustment(item),
            "Auswahl parallel zu den Boardkanten ausgerichtet.", true, true, 0, false, null);
    }
}
