using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class MainWindow : Window
{
    private void RefreshFolderContext(bool updateGroups)
    {
        var bindingCandidates = DataContext is MainWindowViewModel workspace && workspace.SelectedBoard is { } board
            ? BindingCandidates(workspace, board)
            : Array.Empty<ObjectViewModel>();
        // Shown only when at least two candidates exist and binding them would change something:
        // one is still ungrouped, the candidates span several groups, or a focused finger recess
        // shares a group with an object outside the candidates.
        QuickCreateBindingButton.Visibility = !IsBindingToolActive &&
            bindingCandidates.Length > 1 &&
            (bindingCandidates.Any(item => item.ArrangementGroup is null) ||
             bindingCandidates.Select(item => item.ArrangementGroup).Distinct().Count() > 1 ||
             DataContext is MainWindowViewModel focusedWorkspace &&
                focusedWorkspace.SelectedBoard is { } focusedBoard &&
                focusedWorkspace.SelectedBoardObject is { IsFingerRecess: true } &&
                focusedBoard.Objekte.Any(item => !bindingCandidates.Contains(item) && item.ArrangementGroup is Guid group &&
                    bindingCandidates.Any(candidate => candidate.ArrangementGroup == group)))
            ? Visibility.Visible
            : Visibility.Collapsed;
        QuickReleaseBindingButton.Visibility = HasMarkedBinding() ? Visibility.Visible : Visibility.Collapsed;
        if (updateGroups)
        {
            RefreshDepthLabelVisibility();
        }

        // The folder group count is recomputed only on a group refresh; CanUseFolderCommand reads
        // this cached value for arrangement commands instead of recounting.
        if (updateGroups)
        {
            _folderSelectionGroups = DataContext is MainWindowViewModel groupWorkspace && groupWorkspace.SelectedBoard is { } groupBoard
                ? PlacementGroups(groupBoard, groupWorkspace.SelectedBoardObjects, false).Count()
                : 0;
        }
        // Runs last so availability sees the updated button state and group count.
        _folderCommandStrip?.RefreshAvailability();
    }

    /// <summary>
    /// True only when some selected object belongs to the selected board and carries a group, and
    /// the board surface itself is not the selection.
    /// </summary>
    private bool HasMarkedBinding() =>
        DataContext is MainWindowViewModel workspace &&
        workspace.SelectedBoard is { } board &&
        workspace.SelectedBoardObject is not null &&
        !workspace.IsBoardSurfaceSelected &&
        workspace.SelectedBoardObjects.Any(item => item.IsSelected && board.Objekte.Contains(item) && item.ArrangementGroup is not null);

    /// <summary>
    /// Keeps exactly one board subscribed to DepthLabelBoardChanged; on a board switch the old
    /// board is unsubscribed and its depth label updates are switched off before the new board is
    /// attached.
    /// </summary>
    private void RefreshDepthLabelVisibility()
    {
        RefreshMeasureBadgeButton();
        var board = (DataContext as MainWindowViewModel)?.SelectedBoard;
        if (!ReferenceEquals(board, _depthLabelDisplayBoard))
        {
            // Badge editing belongs to the previous board, so it ends on any board switch.
            MeasureBadgeEditing = false;
            if (_depthLabelDisplayBoard is not null)
            {
                _depthLabelDisplayBoard.PropertyChanged -= DepthLabelBoardChanged;
                _depthLabelDisplayBoard.SetDepthLabelUpdatesEnabled(false);
            }

            if (board is not null)
            {
                board.PropertyChanged += DepthLabelBoardChanged;
            }
        }

        _depthLabelDisplayBoard = board;
        SetValue(DepthAnnotationsVisibleProperty,
            ShowBoardDimensions.IsChecked == true && !ObjectArrangementFolder.IsExpanded);
        SetValue(RecessFramesHiddenProperty, RecessDrawingActive);
        // Label updates run only while the window is shown and not minimized, annotations are on
        // and no recess is being drawn.
        board?.SetDepthLabelUpdatesEnabled(
            IsVisible &&
            WindowState != WindowState.Minimized &&
            DepthAnnotationsVisible &&
            !RecessDrawingActive);
    }

    private void DepthLabelBoardChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BoardViewModel.HasAlignmentGuide))
        {
            _folderCommandStrip?.RefreshAvailability();
        }

        if (e.PropertyName == nameof(BoardViewModel.MeasureBadgesGenerated))
        {
            // While badge editing is on, badges cleared on the board are rebuilt, but deferred to
            // background priority so the current change finishes first.
            if (MeasureBadgeEditing && sender is BoardViewModel board && !board.MeasureBadgesGenerated)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // Every condition is checked again because window, board or editing state may
                    // have changed before the deferred call runs; an empty board gets no badges.
                    if (MeasureBadgeEditing && IsVisible && DepthAnnotationsVisible && !RecessDrawingActive &&
                        ReferenceEquals(board, _depthLabelDisplayBoard) && !board.MeasureBadgesGenerated &&
                        board.Objekte.Count > 0)
                    {
                        board.GenerateMeasureBadges();
                    }
                }));
            }
            RefreshMeasureBadgeButton();
            _folderCommandStrip?.RefreshAvailability();
        }
    }

    private bool CanUseFolderCommand(ButtonBase button)
    {
        // Protection frame commands are always disabled, before any board check.
        if (ReferenceEquals(button, ProtectionFrameButton) ||
            ReferenceEquals(button, ShowBoardProtectionFrames))
        {
            return false;
        }

        if (DataContext is not MainWindowViewModel workspace || workspace.SelectedBoard is not { } board)
        {
            return false;
        }

        var selected = workspace.SelectedBoardObject;
        var count = workspace.SelectedBoardObjects.Count;
        // The active geometry tool's own button stays enabled so the tool can always be toggled
        // off.
        if (ReferenceEquals(_geometryTool?.Button, button))
        {
            return true;
        }
        if (button.Tag is ArrangementCommand arrangement)
        {
            return _folderSelectionGroups >= MinimumArrangementGroups(arrangement);
        }

        // Buttons with a string Tag are matched by tag; the rest fall back to their German content
        // text. Unknown buttons stay enabled.
        return button.Tag is string tag
            ? tag switch
            {
                "QuickCreateBinding" => !IsBindingToolActive && BindingCandidates(workspace, board).Length >= 2,
                "QuickReleaseBinding" => HasMarkedBinding(),
                "WaveStretch" => selected?.IsWave == true,
                "Subtract" or "Island" => board.Objekte.Count(BoardGeometryEdit.IsMergeable) >= 2,
                "PunchBoard" => board.Objekte.Any(BoardGeometryEdit.IsMergeable),
                "Split" => board.Objekte.Count > 0,
                "ObjectLine" => board.Objekte.Any(item => item.Polygone.Any(polygon => item.WithEffectiveDepth(polygon).DepthMm > 1)),
                _ => true,
            }
            : button.Content?.ToString() switch
            {
                "Maßbuttons erzeugen" => board.Objekte.Count > 0 && !board.MeasureBadgesGenerated,
                "Auswahl anordnen" => board.Objekte.Count >= 2,
                "Objekte binden" => !IsBindingToolActive && BindingCandidates(workspace, board).Length >= 2,
                "Bindung lösen" => HasMarkedBinding(),
                "Objekte vermehren" or "Boardfläche füllen" => board.Objekte.Count > 0,
                "Objekte intelligent platzieren" => !_intelligentArrangementRunning && board.Objekte.Any(item =>
                    !item.IsFingerRecess && !item.IsThroughCut && !item.IsEdgeRecess),
                "An Ausrichtlinie richten" => board.HasAlignmentGuide && count > 0,
                "Ausrichtlinie löschen" => board.HasAlignmentGuide,
                "Inkremental" => count > 0,
                "Schutzrahmen zeichnen" => false,
                "Form verschmelzen" => count >= 1 && workspace.SelectedBoardObjects.All(BoardGeometryEdit.CanMergeObjects) &&
                    workspace.SelectedBoardObjects.SelectMany(item => item.Polygone.Where(polygon => !polygon.IsInterior))
                        .Select(polygon => polygon.DepthMm).Where(depth => depth != 0).Distinct().Take(2).Count() <= 1,
                _ => true,
            };
    }

    private async void MergeFolderShapes(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel workspace &&
            workspace.SelectedBoard is { } board &&
            await TryMergeBoardShapes(workspace, board))
        {
            BoardSurface.Focus();
        }
    }

    /// <summary>
    /// Depth-first over the logical tree: each expander is yielded before any expanders nested
    /// inside it.
    /// </summary>
    private static IEnumerable<Expander> FindFolders(DependencyObject parent)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
        {
            if (child is Expander expander)
            {
                yield return expander;
            }

            foreach (var nested in FindFolders(child))
            {
                yield return nested;
            }
        }
    }

    private bool TryPlaceAboveBottom(
        BoardViewModel board, Dictionary<ObjectViewModel, Rect> proposed,
        IReadOnlyDictionary<ObjectViewModel, double> angles, IReadOnlySet<ObjectViewModel> bottom)
    {
        try
        {
            return TryPlaceAboveBottomCore(board, proposed, angles, bottom);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or COMException)
        {
            Trace.TraceWarning("Freie obere Konfliktrahmen-Platzierung: {0}", error.Message);
            return false;
        }
    }
}
