using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    private sealed partial class dz
    {
        internal IntelligentChoice[] IntelligentChoices(ObjectViewModel[] group)
        {
            // Items with a positive circle diameter are left out, so the anchor is the largest
            // non-circular item; if every item is circular there is no anchor and the adjustment
            // is 0.
            var anchor = group.Where(item => item.CircleDiameterMm() <= 0).MaxBy(item => Math.Max(item.DisplayWidth, item.DisplayHeight));
            double anchorAdjustment = anchor is null ? 0 : ParallelAdjustment(anchor);
            // A parallel adjustment larger than 7.5 degrees either way is dropped and 0 is used
            // instead, so only small turns are ever tried.
            double selectedAdjustment = Math.Abs(anchorAdjustment) <= 7.5 ? anchorAdjustment : 0;
            // Extra turns of ±0.1, ±0.5 and ±1 degree around the adjustment are tried only when
            // there is an anchor and at least one member is in conflicts.
            double[] angles = anchor is null || !group.Any(conflicts.Contains)
                ? [selectedAdjustment, 0]
                : [selectedAdjustment, 0,
                    selectedAdjustment - 0.1, selectedAdjustment + 0.1,
                    selectedAdjustment - 0.5, selectedAdjustment + 0.5,
                    selectedAdjustment - 1, selectedAdjustment + 1];

            // Distinct drops repeated angles, so an adjustment of 0 gives a single variant instead
            // of two identical ones.
            return angles.Distinct().ToArray().Select(turn =>
            {
                // Every variant starts again from the captured rotations, so turns never add up
                // across variants.
                var starts = group.Select(CaptureRotation).ToArray();
                var poses = RotatedPlacements(starts, RotationCenter(group), turn).ToArray();
                var shapes = poses.Select(pose =>
                {
                    var geometry = BoardRecessProfile.Transform(pose.Item.CreateRotatedGeometry(pose.Angle),
                        new(1, 0, 0, 1, pose.Origin.X, pose.Origin.Y));
                    geometry.Freeze();
                    return geometry;
                }).ToArray();
                // The matrix is symmetric. An item is marked as touching itself whenever it has a
                // touch or cut group.
                var touching = new bool[group.Length, group.Length];
                for (int first = 0; first < group.Length; first++)
                {
                    for (int second = 0; second < group.Length; second++)
                    {
                        touching[first, second] = group[first].TouchGroup is { } left && Equals(left, group[second].TouchGroup)
                            || group[first].CutGroup is { } leftCut && Equals(leftCut, group[second].CutGroup);
                    }
                }

                // Clearance is the object frame less 0.15 mm, never negative, scaled to board
                // units. For example, a 2 mm frame at scale 3 gives 1.85 × 3 = 5.55. Items that
                // ignore conflicts get 0.
                double[] margins = [.. group.Select(item => item.IgnoreObjectConflicts ? 0
                    : Math.Max(0, BoardClearanceCheck.ObjectFrameMm(item) - 0.15) * scale)];
                // The label margin is at least 10 mm. A 3 mm frame gives max(10, 8) = 10, and a 7
                // mm frame gives 12.
                double[] labelMargins = [.. group.Select(item => Math.Max(10, 5 + BoardClearanceCheck.ObjectFrameMm(item)) * scale)];
                return new IntelligentChoice(poses, [.. shapes], margins, labelMargins, touching);
            }).ToArray();
        }

        /// <summary>
        /// Finger recesses never block the arrangement, and neither do members of the group being
        /// arranged.
        /// </summary>
        internal bool IsFixedObstacle(ObjectViewModel item) => !members.Contains(item) && !item.IsFingerRecess;

        internal (Geometry, double) FixedShape(ObjectViewModel item)
        {
            var body = BoardRecessProfile.Transform(item.CreateRotatedGeometry(item.Rotation),
                new Matrix(1, 0, 0, 1, item.X, item.Y));
            body.Freeze();
            // This uses the same frame-less-0.15 rule as the group margins, so fixed and moving
            // items keep matching clearance.
            return (body, item.IgnoreObjectConflicts ? 0
                : Math.Max(0, BoardClearanceCheck.ObjectFrameMm(item) - 0.15) * scale);
        }

        internal (PreparedChoice[][], IntelligentBoardArrangement.Result) ArrangeChoices()
        {
            PreparedChoice[][] prepared = [.. choices.Select(PrepareVariants)];
            IntelligentBoardArrangement.Block[] blocks = [.. prepared.Select(CreateBlock)];
            Geometry[] obstacles = [.. fixedShapes.Select(ExpandFixed).Concat(labelBounds.Select(bounds => (Geometry)new RectangleGeometry(bounds)))];
            return (prepared, IntelligentBoardArrangement.Arrange(area, material, blocks, obstacles, 2500, preferOriginal, scale));
        }

        internal PreparedChoice[] PrepareVariants(IntelligentChoice[] variants) =>
            [.. variants.Select(choice => Prepare(choice, scale))];

        internal IntelligentBoardArrangement.Block CreateBlock(PreparedChoice[] variants, int index) =>
            new(originals[index], circles[index], [.. variants.Select(variant => variant.Model)]);

        /// <summary>
        /// A margin of zero or less uses the body as it is and skips the expansion.
        /// </summary>
        internal Geometry ExpandFixed((Geometry, double) shape) =>
            shape.Item2 <= 0 ? shape.Item1 : BoardClearanceCheck.Expand(shape.Item1, shape.Item2, scale);

        internal IEnumerable<(ObjectViewModel, Point, double, Rect)> PlannedPoses(IntelligentChoice[] variants, int index)
        {
            if (positions.TryGetValue(index, out var position))
            {
                var choice = variants[position.Variant];
                // The final offset is the chosen variant's own shift plus the origin the
                // arrangement assigned to it.
                Vector shift = calculated.Item1[index][position.Variant].Shift + (Vector)position.Origin;
                return choice.Poses.Select(pose => (pose.Item, pose.Origin + shift, pose.Rotation, pose.Bounds));
            }
            // Blocks the arrangement did not place keep the first variant unshifted. That variant
            // uses the selected adjustment turn, which is not always 0.
            return variants[0].Poses.Select(pose => (pose.Item, pose.Origin, pose.Rotation, pose.Bounds));
        }

        internal void ApplyPlanned()
        {
            dnz.layoutApplied = dnz.owner.ApplyArrangedPlacements(dnz.model, dnz.board, planned,
                "KI-Anordnung nahe der vorhandenen Platzierung ausgeführt.", false, true, false, 0, false, null, null, false);
        }

        /// <summary>
        /// Position tolerance is 0.001 mm scaled to board units. Rotation tolerance is 0.001
        /// degrees and is not scaled.
        /// </summary>
        internal bool HasMoved((ObjectViewModel, double, double, double, double, double, Geometry) start) =>
            members.Contains(start.Item1)
            && (Math.Abs(start.Item2 - start.Item1.X) > 0.001 * scale
                || Math.Abs(start.Item3 - start.Item1.Y) > 0.001 * scale
                || Math.Abs(start.Item4 - start.Item1.Rotation) > 0.001);
    }

    private sealed class PreparationScope
    {
        public IntelligentChoice choice;
        public double scale;
        public Matrix pose;
        public Geometry[] frames;

        internal Geometry FrameOf(Geometry body, int index) =>
            choice.Frames[index] <= 0 ? body : BoardClearanceCheck.Expand(body, choice.Frames[index], scale);

        internal Geometry Placed(Geometry geometry)
        {
            var placed = BoardRecessProfile.Transform(geometry, pose);
            placed.Freeze();
            return placed;
        }

        internal IntelligentBoardArrangement.Shape ShapeOf(Geometry body, int index) =>
            new(Placed(body), Placed(frames[index]), Placed(BoardClearanceCheck.Expand(body, choice.Margins[index], scale)));

        /// <summary>
        /// The frame is already part of the shape, so only the rest of the label margin is added,
        /// never below 0.
        /// </summary>
        internal double LabelMargin(double margin, int index) => Math.Max(0, margin - choice.Frames[index]);
    }

    private sealed class LabelDialogScope
    {
        public TextBlock laserDepth;
        public ComboBox kind;
        public TextBox text;
        public TextBox height;
        public StoredBoardLabel initial;
        public BoardViewModel board;
        public TextBlock error;
        public TextBox rotation;
        public MainWindowViewModel model;
        public CheckBox bold;
        public ComboBox fill;
        public BoardLabelViewModel existing;
        public Window dialog;
        public StackPanel panel;

        internal void OnKindChanged(object sender, SelectionChangedEventArgs e)
        {
            laserDepth.Visibility = kind.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void OnDialogLoaded(object sender, RoutedEventArgs e)
        {
            text.Focus();
            text.SelectAll();
        }

        internal void OnSave(object sender, RoutedEventArgs e)
        {
            // Text without a vector path must be at least 6.5 mm high, and a vector path at least
            // 0.01. Neither may be taller than the board width.
            if (!double.TryParse(height.Text, out double textHeight) || !double.IsFinite(textHeight)
                || textHeight < (initial.VectorPath == null ? 6.5 : 0.01) || textHeight > board.Breite)
            {
                error.Text = initial.VectorPath == null
                    ? "Gib eine Schrifthöhe ab 6,5 mm ein, die auf die Einlage passt."
                    : "Gib eine positive Höhe ein, die auf die Einlage passt.";
                return;
            }
            // Rotation and storing errors are reported through ArgumentException in the error
            // text, and the dialog stays open.
            try
            {
                if (!double.TryParse(rotation.Text, out double angle) || !double.IsFinite(angle))
                {
                    throw new ArgumentException("Gib einen gültigen Drehwinkel in Grad ein.");
                }
                StoreBoardLabel(model, board, initial with
                {
                    Text = text.Text.Trim(),
                    Height = textHeight,
                    Bold = bold.IsChecked == true,
                    Kind = kind.SelectedIndex == 1 ? BoardLabelKind.Milled : BoardLabelKind.Laser,
                    Filled = fill.SelectedIndex == 1,
                    DepthMm = 1,
                    MillingCharacterWidthMm = null,
                    Rotation = angle % 360
                }, existing);
                model.Status = "Beschriftung auf der Einlage gespeichert.";
                dialog.DialogResult = true;
            }
            catch (ArgumentException exception)
            {
                error.Text = exception.Message;
            }
        }

        internal TextBox AddField(string title, string value)
        {
            var box = new TextBox { Text = value };
            panel.Children.Add(new Label { Content = title, Target = box });
            panel.Children.Add(box);
            return box;
        }
    }

    private sealed class PathScope
    {
        public Point point;
        public ObjectViewModel item;
        public LineGeometry path;

        /// <summary>
        /// The path only counts when it lies fully inside a non-island polygon whose effective
        /// depth exceeds 1 mm. A line has no area, so it is widened by a hairline pen first.
        /// </summary>
        internal bool ContainsPath(ObjectPolygon polygon) =>
            !polygon.IsIsland
            && item.WithEffectiveDepth(polygon).DepthMm > 1
            && polygon.Contour.Geometry().FillContainsWithDetail(
                path.GetWidenedPathGeometry(new Pen(Brushes.Black, 0.001)), 0.0001, ToleranceType.Absolute)
                == IntersectionDetail.FullyContains;
    }

    private sealed class ScaledPathScope
    {
        public double scale;
        public PathScope pathScope;
    }

    private sealed partial class ej
    {
        public double scale;
        public Dictionary<ObjectViewModel, (ObjectViewModel Item, Point Origin, double Rotation, Rect Bounds)> requested;
        public bool coordinateTranslations;
        public Stopwatch clock;
        public Dictionary<ObjectViewModel, (Point Origin, double Rotation, Rect Bounds)> accepted;
        public bool allowOutsideBoard;
        public Geometry material;
        public bool allowReducingConflicts;
        public Dictionary<ObjectViewModel, double> originalOutside;
        public ArrangementContourCollision initialContours;
        public BoardViewModel board;
        public bool moveTogether;
        public MainWindow window;
        public ArrangementContourCollision initialFrames;
        public Dictionary<(ObjectViewModel, ObjectViewModel, bool), double> originalOverlaps;

        internal double ObstacleMargin(ObjectViewModel item) =>
            item.IgnoreObjectConflicts ? 0 : Math.Max(0, BoardClearanceCheck.ObjectFrameMm(item) - 0.15) * scale;

        internal bool IsUnrequested(ObjectViewModel item) => !requested.ContainsKey(item);

        internal bool RotationChanged(ObjectViewModel item) => Math.Abs(requested[item].Rotation - item.Rotation) > 0.001;

        internal bool HasMoved(KeyValuePair<ObjectViewModel, (Point Origin, double Rotation, Rect Bounds)> entry) =>
            (entry.Value.Origin - new Point(entry.Key.X, entry.Key.Y)).Length > 0.001 * scale
            || Math.Abs(entry.Value.Rotation - entry.Key.Rotation) > 0.001;

        /// <summary>
        /// The first item that breaks any rule rejects the whole trial.
        /// </summary>
        internal bool IsAcceptable(Dictionary<ObjectViewModel, (Point Origin, double Rotation, Rect Bounds)> trial)
        {
            var trialScope = new en { dql = this, trial = trial };
            var contours = new ArrangementContourCollision(scale, trialScope.dqn, trialScope.dqo, null);
            var frames = new ArrangementContourCollision(scale, trialScope.dqn, trialScope.dqp, FrameMargin);
            foreach (ObjectViewModel item in trialScope.trial.Keys)
            {
                var itemScope = new eo { dqq = trialScope, item = item };
                if (coordinateTranslations)
                {
                    // When only translations are coordinated, items that did not move (offset
                    // under 1e-6 scaled) are not checked again.
                    Vector offset = trialScope.dqm(item).Item1 - new Point(item.X, item.Y);
                    if (offset.Length < 1e-6 * scale)
                    {
                        continue;
                    }
                }
                // Finger recesses need no margin. Edge finger recesses and boards that allow going
                // outside skip the material check.
                double margin = item.IsFingerRecess ? 0 : Math.Max(10, 5 + BoardClearanceCheck.ObjectFrameMm(item)) * scale;
                Geometry? clearance = allowOutsideBoard || item.IsFingerRecess && item.IsEdgeRecess ? null
                    : BoardClearanceCheck.Expand(contours.GeometryOf(item), margin, scale);
                if (clearance is not null && !material.FillContains(clearance, 0.005 * scale, ToleranceType.Absolute))
                {
                    // In strict mode any clearance past the material rejects the trial. Otherwise
                    // it is enough not to make things worse than the start.
                    if (!coordinateTranslations && !allowReducingConflicts)
                    {
                        return false;
                    }
                    // The starting outside area is worked out once per item and cached for later
                    // trials.
                    if (!originalOutside.TryGetValue(item, out double outside))
                    {
                        originalOutside[item] = outside = OutsideArea(
                            BoardClearanceCheck.Expand(initialContours.GeometryOf(item), margin, scale));
                    }
                    // The trial is rejected if the clearance reaches further outside than at the
                    // start by more than 0.001 mm² scaled.
                    if (OutsideArea(clearance) > outside + 0.001 * scale * scale)
                    {
                        return false;
                    }
                }
                if (board.Labels.Any(itemScope.dqr))
                {
                    return false;
                }
                foreach (ObjectViewModel other in board.Objekte)
                {
                    // Other items moving together, finger recesses and through cuts are never
                    // treated as collisions.
                    if (ReferenceEquals(other, item)
                        || moveTogether && trialScope.trial.ContainsKey(other)
                        || other.IsFingerRecess || other.IsThroughCut)
                    {
                        continue;
                    }
                    if (item.TouchGroup is { } touch && touch == other.TouchGroup)
                    {
                        continue;
                    }
                    if (item.CutGroup is { } cut && cut == other.CutGroup)
                    {
                        continue;
                    }
                    // A finger recess may overlap the object it belongs to.
                    if (item.IsFingerRecess && contours.Overlaps(item, other))
                    {
                        continue;
                    }
                    // Frame overlaps count only when frames are respected and neither item ignores
                    // conflicts.
                    if (Overlaps(contours, initialContours, item, other, false)
                        || window.RespectArrangementFrames && !item.IgnoreObjectConflicts && !other.IgnoreObjectConflicts
                            && Overlaps(frames, initialFrames, item, other, true))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        internal double FrameMargin(ObjectViewModel item) =>
            item.IgnoreObjectConflicts ? 0 : Math.Max(0, BoardClearanceCheck.ObjectFrameMm(item) - 0.15) * scale;

        /// <summary>The shared area of two shapes, measured with a tolerance of 0.001 mm scaled.</summary>
        internal double dqb(Geometry first, Geometry second) =>
            Geometry.Combine(first, second, GeometryCombineMode.Intersect, null, 0.001 * scale, ToleranceType.Absolute)
                .GetArea(0.001 * scale, ToleranceType.Absolute);

        internal bool Overlaps(ArrangementContourCollision current, ArrangementContourCollision original,
            ObjectViewModel first, ObjectViewModel second, bool frame)
        {
            if (!current.Overlaps(first, second))
            {
                return false;
            }
            // Without coordinated translations or conflict reduction, any overlap is a failure.
            if (!coordinateTranslations && !allowReducingConflicts)
            {
                return true;
            }
            var key = (first, second, frame);
            if (!originalOverlaps.TryGetValue(key, out double overlap))
            {
                // The starting overlap is cached per pair and per contour or frame kind.
                originalOverlaps[key] = overlap = dqb(original.GeometryOf(first), original.GeometryOf(second));
            }
            // An overlap is allowed if it grows by no more than 0.001 mm² scaled compared with the
            // start.
            return dqb(current.GeometryOf(first), current.GeometryOf(second)) > overlap + 0.001 * scale * scale;
        }

        /// <summary>
        /// This is the area of the shape that lies outside the material, measured with a tolerance
        /// of 0.001 mm scaled.
        /// </summary>
        internal double OutsideArea(Geometry shape) =>
            Geometry.Combine(shape, material, GeometryCombineMode.Exclude, null, 0.001 * scale, ToleranceType.Absolute)
                .GetArea(0.001 * scale, ToleranceType.Absolute);
    }
    /// <summary>One trial of the arrangement: the poses tried so far, over the current objects.</summary>
    private sealed class en
    {
        public ej dql;
        public Dictionary<ObjectViewModel, (Point Origin, double Rotation, Rect Bounds)> trial;

        /// <summary>The trial pose of an object, or its current one when it is not in the trial.</summary>
        internal (Point Origin, double Rotation, Rect Bounds) dqm(ObjectViewModel item) =>
            trial.TryGetValue(item, out var pose) ? pose : (new Point(item.X, item.Y), item.Rotation, item.RotatedBounds);

        /// <summary>The contour rectangle of an object in the trial, in preview units.</summary>
        internal Rect dqn(ObjectViewModel item) => trial.TryGetValue(item, out var pose)
            ? new Rect(pose.Origin + (Vector)pose.Bounds.TopLeft, pose.Bounds.Size)
            : new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight);

        internal double dqo(ObjectViewModel item) => trial.TryGetValue(item, out var pose) ? pose.Rotation : item.Rotation;

        internal double dqp(ObjectViewModel item) => dqo(item);
    }

    /// <summary>One object checked within a trial.</summary>
    private sealed class eo
    {
        public en dqq;
        public ObjectViewModel item;

        /// <summary>Whether the object's trial rectangle meets a board label.</summary>
        internal bool dqr(BoardLabelViewModel label) =>
            dqq.dqn(item).IntersectsWith(new Rect(label.Left, label.Top, label.Width, label.Height));
    }
}
