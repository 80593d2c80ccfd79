using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using ComboBox = System.Windows.Controls.ComboBox;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    private void InitializeGeometryTools()
    {
        BoardPolygonSides.ItemsSource = Enumerable.Range(5, 28);
        BoardPolygonSides.SelectedItem = 6;
        BoardSurface.PreviewMouseLeftButtonDown += GeometryPointDown;
        BoardSurface.PreviewMouseLeftButtonUp += CompleteBoardWave;
        BoardSurface.PreviewMouseLeftButtonUp += CompleteObjectLine;
        PreviewMouseDown += ObjectLineRightDown;
        PreviewMouseUp += ObjectLineRightUp;
        BoardSurface.LostMouseCapture += (_, _) => ResetObjectLine();
        BoardSurface.MouseMove += (_, _) => { if (ObjectLinePoints.Count > 0) CanvasHover.Text = ToMm(DateCollector.Resolve(ObjectLineSpan(ToLogical(Mouse.GetPosition(BoardSurface)), null))).ToString("0.0"); };
        BoardSurface.MouseLeave += (_, _) => { if (ObjectLinePoints.Count > 0) CanvasHover.Text = "—"; };
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) ResetObjectLine(); };
    }

    /// <summary>
    /// Tries to put the bottom set in one row centred along the lower edge and pack all other
    /// automatic items above it; returns false and leaves proposed untouched when any step fails,
    /// since results go to trial and are copied back only at the end.
    /// </summary>
    private bool TryPlaceAboveBottomCore(BoardViewModel board, Dictionary<ObjectViewModel, Rect> proposed,
        IReadOnlyDictionary<ObjectViewModel, double> angles, IReadOnlySet<ObjectViewModel> bottom)
    {
        if (bottom.Count == 0) return false;
        var area = new Rect(0, 0, board.VorschauBreite, board.VorschauHoehe);
        var scope = new LayerArrangementScope
        {
            trial = new Dictionary<ObjectViewModel, Rect>(proposed),
            bottom = bottom,
            scale = board.VorschauSkalierung,
            area = area,
            material = board.BoardPreviewClip ?? new System.Windows.Media.RectangleGeometry(area),
            angles = angles
        };
        var scale = scope.scale;
        var material = scope.material;
        var trial = scope.trial;
        scope.lower = PlacementGroups(board, bottom).ToArray();
        var lower = scope.lower;
        // The bottom row only accepts unrotated board objects without through cut, finger or edge
        // recess or interior cutouts; one unsuitable item aborts the whole layout.
        if (lower.Length == 0 || lower.Any(group => group.Any(item => !board.Objekte.Contains(item) || item.IsEdgeRecess || Math.Abs(scope.AngleOf(item) % 360) > 0.01 || item.IsThroughCut || item.IsFingerRecess || item.Polygone.Any(polygon => polygon.IsInterior)))) return false;
        var choices = lower.Select(scope.CreateChoice).ToArray();
        var prepared = choices.Select(scope.PrepareChoice).ToArray();
        var baseline = board.VorschauHoehe - 10 * scale;
        var inset = prepared.Max(value => value.Model.EdgeInset);
        var rawWidth = prepared.Sum(value => value.Model.Size.Width);
        // The tiny tolerance keeps a row that fits exactly, up to floating point error, from being
        // rejected.
        if (rawWidth > area.Width - 2 * inset + 0.000001) return false;
        var order = Enumerable.Range(0, lower.Length).OrderBy(index => prepared[index].Shift.X).ToArray();
        var extraLeft = prepared.Min(value => -value.Shift.X);
        var extraRight = prepared.Max(value => -value.Shift.X + value.Model.Size.Width);
        // Spacing spreads the extra width of the shifted hulls over the gaps, capped so the row
        // stays inside both insets. Example: inset 5, area 200, rawWidth 170, three groups give at
        // most (200-10-170)/2 = 10 per gap.
        var spacing = order.Length < 2 ? 0 : Math.Clamp((extraRight - extraLeft - rawWidth) / (order.Length - 1), 0, Math.Max(0, (area.Width - 2 * inset - rawWidth) / (order.Length - 1)));
        var width = rawWidth + spacing * (order.Length - 1);

        // Centring uses the real body bounds of the first and last group, not the hull sizes, so
        // the visible row sits in the middle.
        var left = prepared[order[0]].Model.Shapes.Min(shape => shape.Body.Bounds.Left);
        var right = width - prepared[order[^1]].Model.Size.Width + prepared[order[^1]].Model.Shapes.Max(shape => shape.Body.Bounds.Right);
        var centered = area.Left + (area.Width - (right - left)) / 2 - left;
        foreach (var index in order)
        {
            var choice = prepared[index];
            // Each group is lifted so its lowest body edge lands on the baseline, 10 mm above the
            // board edge at preview scale.
            var bodyBottom = choice.Model.Shapes.Max(shape => shape.Body.Bounds.Bottom);
            var origin = new Point(centered, baseline - bodyBottom);
            var move = new Matrix(1, 0, 0, 1, origin.X, origin.Y);
            // Every moved clearance must lie inside the board area and outline, within 0.005
            // absolute tolerance; for a shaped board this can fail even when the width check passed.
            var test = new ClearanceTest { move = move, scope = scope };
            if (choice.Model.Shapes.Any(test.IsOutsideMaterial)) return false;
            scope.ApplyTrial(choices[index], choice, origin);
            centered += choice.Model.Size.Width + spacing;
        }

        scope.upperItems = proposed.Keys.Where(scope.IsMovableUpperItem).ToHashSet();
        var upperItems = scope.upperItems;
        // With nothing left to place above, this path reports failure.
        if (upperItems.Count == 0) return false;
        var overlaps = new ArrangementContourCollision(scale, scope.TrialBounds, scope.AngleOf, scope.GapOf);
        foreach (var item in bottom)
        {
            var labelCheck = new UpperLabelCheck { item = item, scope = scope };
            if (board.Labels.Any(labelCheck.OverlapsLabel))
                return false;
            foreach (var other in board.Objekte.Where(value => value != item))
            {
                // Items in the same touch group or cut group may overlap, so those pairs are not
                // checked.
                if (item.TouchGroup is { } group && other.TouchGroup == group) continue;
                if (item.CutGroup is { } cutGroup && other.CutGroup == cutGroup) continue;
                if (!item.IgnoreObjectConflicts && !other.IgnoreObjectConflicts && overlaps.Overlaps(item, other)) return false;
            }
        }

        scope.upper = PlacementGroups(board, upperItems).ToArray();
        var upper = scope.upper;
        // Upper items may be rotated, unlike the bottom row, but still exclude through cuts,
        // finger recesses and interior cutouts.
        if (upper.Any(group => group.Any(item => item.IsThroughCut || item.IsFingerRecess || item.Polygone.Any(polygon => polygon.IsInterior)))) return false;
        var upperChoices = upper.Select(scope.CreateChoice).ToArray();
        var upperPrepared = upperChoices.Select(scope.PrepareUpperChoice).ToArray();
        // Everything not being packed, including the bottom row just placed, plus every label,
        // counts as an obstacle.
        var obstacles = board.Objekte.Where(scope.IsOutsideUpper).Select(scope.ClearanceGeometry)
            .Concat(board.Labels.Select(label => new RectangleGeometry(new Rect(label.Left, label.Top, label.Width, label.Height)))).ToArray();
        var blocks = upperPrepared.Select(scope.CreateBlock).ToArray();
        var layout = IntelligentBoardArrangement.Arrange(area, material, blocks, obstacles, 750, true, scale);
        // Partial packing counts as failure; every block must be placed.
        if (layout.Placed != layout.Total) return false;
        foreach (var placement in layout.Positions)
            scope.ApplyTrial(upperChoices[placement.Block], upperPrepared[placement.Block], placement.Origin);
        scope.upperBounds = upper.Select(scope.GroupBounds).ToArray();
        var upperBounds = scope.upperBounds;
        // Each detected row of upper items is shifted horizontally as a unit so it sits centred on
        // the board.
        foreach (var row in ExistingSelectionGrid.Detect(upperBounds, scale).Rows)
        {
            var rowBounds = row.Select(scope.UpperBoundsAt).Aggregate(Rect.Union);
            var shift = area.Left + (area.Width - rowBounds.Width) / 2 - rowBounds.Left;
            foreach (var index in row)
                foreach (var item in upper[index])
                {
                    var shifted = scope.TrialBounds(item);
                    shifted.Offset(shift, 0);
                    trial[item] = shifted;
                }
        }
        // The stationary check has no frame and applies even to items that ignore object
        // conflicts; the active check adds the frames and honours that flag.
        var stationaryGrid = new ArrangementContourCollision(scale, scope.TrialBounds, scope.AngleOf, null);
        var activeGrid = new ArrangementContourCollision(scale, scope.TrialBounds, scope.AngleOf, scope.FrameGapOf);
        foreach (var item in upperItems)
        {
            // Clearance to the board edge is at least 10 mm, or 5 mm more than the item frame when
            // that is larger, converted by the preview scale.
            var clearance = Math.Max(10, 5 + BoardClearanceCheck.ObjectFrameMm(item)) * scale;
            var labelCheck = new UpperLabelCheck { item = item, scope = scope };
            if (!material.FillContains(BoardClearanceCheck.Expand(stationaryGrid.GeometryOf(item), clearance, scale), 0.005, System.Windows.Media.ToleranceType.Absolute)
                || board.Labels.Any(labelCheck.OverlapsLabel)) return false;
            foreach (var other in board.Objekte)
                if (other != item && !other.IsFingerRecess && !other.IsThroughCut
                    && (item.TouchGroup is not { } group || other.TouchGroup != group)
                    && (item.CutGroup is not { } cutGroup || other.CutGroup != cutGroup)
                    && (stationaryGrid.Overlaps(item, other) || !item.IgnoreObjectConflicts && !other.IgnoreObjectConflicts && activeGrid.Overlaps(item, other))) return false;
        }
        foreach (var (item, rect) in trial)
            proposed[item] = rect;
        return true;
    }
}
