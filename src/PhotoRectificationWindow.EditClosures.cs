using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
using ContourHit = (int Segment, double Fraction, System.Windows.Point Point, double Distance);

namespace ShadowBoardDesigner {
    internal sealed partial class PhotoRectificationWindow {
        private sealed partial class InteriorOffsetEditor {
            /// <summary>
            /// Returns false and leaves the object untouched unless the text parses as a finite
            /// number from −1000 to +1000 inclusive. NaN and infinity are rejected even though
            /// TryParse can produce them.
            /// </summary>
            internal bool ApplyOffset() {
                if (!double.TryParse(offsetField.Text, out double offset)
                    || !double.IsFinite(offset) || Math.Abs(offset) > 1000) {
                    ffi.ffg.error.Text = "Gib einen Konturversatz zwischen −1000 und +1000 mm ein.";
                    return false;
                }
                // Only a non-null result is checked here; a null from OffsetInterior falls through
                // and the offset is still stored. A non-null result must be exactly one closed
                // figure with positive area.
                if (ffi.ffg.fee.OffsetInterior(ffi.ffg.index, ffi.contour, offset) is PathGeometry result
                    && (result.Figures.Count != 1 || !result.Figures[0].IsClosed
                        || result.GetArea() <= 0)) {
                    ffi.ffg.error.Text = "Der Versatz muss eine zusammenhängende, geschlossene Innenkontur ergeben.";
                    return false;
                }
                ffi.ffg.fet();
                BinaryPolygonRecognition.RecognizedObject item = ffi.ffg.fee._recognizedObjects[ffi.ffg.index];
                // Copies the map so the record handed to SetRecognizedObject gets a new dictionary
                // rather than a changed version of the one it already holds.
                var offsets = new Dictionary<int, double>(item.InteriorOffsets);
                // An offset of zero is stored as a missing key, not as 0, so "no offset" always
                // looks the same in the map.
                if (offset == 0)
                    offsets.Remove(ffi.interiorIndex);
                else
                    offsets[ffi.interiorIndex] = offset;
                // The `with` expression yields a new record; the old item stays intact for
                // anything that still refers to it.
                ffi.ffg.fee.SetRecognizedObject(ffi.ffg.index, item with { InteriorOffsets = offsets }, true);
                ffi.ffg.error.Text = "";
                ffi.ffg.fee.DrawRecognizedObjects();
                ffi.ffg.fee.UpdateButtons();
                return true;
            }
        }

        private sealed class ObjectFieldEditor {
            public TextBox field;
            public string appliedText;
            public Func<bool>? confirmUnchanged;
            public Func<bool> apply;
            public bool closeOnEnter;
            public Func<bool>? confirmOnClose;
            public li owner;

            internal bool Commit(bool explicitConfirmation = false) {
                // While a removal or detachment is pending, a commit does nothing and reports
                // success, so no edit is applied to an object being taken away.
                if (owner.removedInterior.HasValue || owner.removedExterior || owner.detachCutPart)
                    return true;
                // Unchanged text is not applied again, unless the commit was confirmed explicitly
                // and confirmUnchanged returns true.
                if (field.Text == appliedText
                    && (!explicitConfirmation || confirmUnchanged?.Invoke() != true))
                    return true;
                if (!apply())
                    return false;
                // The applied text is recorded only after a successful apply. Rejected text stays
                // pending and is tried again on the next commit.
                appliedText = field.Text;
                return true;
            }

            internal void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e) {
                Commit(false);
            }

            internal void OnKeyDown(object sender, KeyEventArgs args) {
                if (args.Key != Key.Enter)
                    return;
                args.Handled = true;
                if (Commit(true) && closeOnEnter)
                    owner.dialog.Close();
            }

            internal void OnDoubleClick(object sender, MouseButtonEventArgs args) {
                if (args.ClickCount != 2)
                    return;
                args.Handled = true;
                if (!Commit(true))
                    return;
                if (closeOnEnter) {
                    owner.dialog.Close();
                    // After closing by double-click, a shape using the mat colour loses both frame
                    // and selection.
                    if ((owner.item.IsGeometricShape || owner.item.HasBuiltShape)
                        && owner.fee._useMatColor[owner.index]) {
                        owner.fee._framedObject = -1;
                        owner.fee.SelectedObject = -1;
                    }
                }
            }

            internal void OnClosing(object sender, CancelEventArgs e) {
                if (owner.removedInterior.HasValue || owner.removedExterior
                    || owner.detachCutPart || owner.refitted)
                    return;
                // On close, unchanged text is applied again when confirmOnClose agrees, and the
                // result is ignored. No path here sets e.Cancel, so closing always goes ahead.
                if (field.Text == appliedText && (confirmOnClose?.Invoke() ?? false)) {
                    apply();
                    return;
                }
                Commit(false);
            }
        }

        private sealed class DeletionRestore {
            public Action restore;
            public li owner;

            internal Action Undo() {
                // Captures the current state before restoring, so the returned action can redo the
                // deletion.
                Action redo = owner.fee.CaptureDeletionState();
                restore();
                return redo;
            }
        }

        private sealed class IndexRemoval {
            public int removed;

            /// <summary>
            /// Drops the removed key and moves every higher key down by one, so the keys keep
            /// matching positions after a list removal. Example: removed = 2 turns {0:a, 2:b, 3:c}
            /// into {0:a, 2:c}.
            /// </summary>
            internal Dictionary<int, T> Shift<T>(IReadOnlyDictionary<int, T> values) {
                return values
                    .Where(entry => entry.Key != removed)
                    .ToDictionary(entry => entry.Key > removed ? entry.Key - 1 : entry.Key,
                        entry => entry.Value);
            }
        }

        private sealed class RotatedVertexBuilder {
            public RotateTransform rotation;
            public BinaryPolygonRecognition.RecognizedObject item;
            public ContourVertex[] vertices;

            internal ContourVertex CreateVertex(double px, double py, double arc = 0) {
                // The point is taken relative to ScaleCenter and then rotated.
                return new ContourVertex(rotation.Transform(item.ScaleCenter + new Vector(px, py)), arc);
            }

            internal bool IsDistinctFromNext(ContourVertex vertex, int i) {
                // The last vertex is compared with vertex 0. Vertices closer than 0.001 count as
                // the same.
                return (vertex.Position - vertices[(i + 1) % vertices.Length].Position).Length >= 0.001;
            }
        }

        private sealed class CutPartSplit {
            public PhotoRectificationWindow owner;
            public double flatness;
            public Func<Point, Point, bool, PathGeometry?> build;
            public int? arcIndex;

            internal bool IsOtherObject(int i) {
                return i != owner.SelectedObject;
            }

            internal void OnCorrectionNodeLimitReached() {
                owner._correctionNodeLimitReached = true;
            }

            internal void OnSplitNodeLimitReached() {
                owner._correctionNodeLimitReached = true;
            }
        }

        private sealed class CutPartCreation {
            public int index;
            public CutPartSplit split;

            internal CopiedObject CreatePart(PathGeometry part) {
                return split.owner.CreateCutPart(index, part, split.flatness, true, null);
            }
        }

        private sealed class ContourMerge {
            public ContourHit end;
            public ContourHit start;
            public List<Point> forward;
            public List<Point> backward;
            public int id;
            public BinaryPolygonRecognition.RecognizedObject previous;
            public BinaryPolygonRecognition.RecognizedObject mergedObject;
            public List<Point> points;
            public CutPartCreation creation;

            internal PathGeometry? BuildMergedGeometry(bool reversed) {
                PathGeometry? geometry = reversed
                    ? creation.split.build(end.Point, start.Point, true)
                    : creation.split.build(start.Point, end.Point, false);
                if (geometry == null)
                    return null;
                // The trace used is the opposite of the build direction: forward for reversed,
                // backward otherwise.
                List<Point> trace = reversed ? forward : backward;
                PathFigure figure = geometry.Figures[0];
                Point last = trace[0];
                // The first and last trace points are left out. A point is also left out if it
                // lies within 0.01 of the previous point added or of the figure's start, so no
                // zero-length edges are made. The trace must not be empty, because trace[0] is
                // read.
                foreach (Point point in trace.Skip(1).SkipLast(1)) {
                    if ((point - last).Length < 0.01 || (point - figure.StartPoint).Length < 0.01)
                        continue;
                    figure.Segments.Add(new LineSegment(point, true));
                    last = point;
                }
                figure.IsClosed = true;
                figure.IsFilled = true;
                PathFigure flattened = geometry
                    .GetFlattenedPathGeometry(creation.split.flatness, ToleranceType.Absolute)
                    .Figures[0];
                lz collector;
                collector.vertices = new List<ContourVertex> { new ContourVertex(flattened.StartPoint, 0) };
                foreach (PathSegment segment in flattened.Segments) {
                    if (segment is PolyLineSegment polyline) {
                        foreach (Point point in polyline.Points)
                            bqu(point, ref collector);
                    } else if (segment is LineSegment line) {
                        bqu(line.Point, ref collector);
                    }
                }
                // Drops a closing vertex that repeats the first one, so the polyline is not closed
                // twice before validation.
                if (collector.vertices.Count > 1
                    && (collector.vertices[^1].Position - collector.vertices[0].Position).Length < 0.01)
                    collector.vertices.RemoveAt(collector.vertices.Count - 1);
                // The flattened vertices are only used for validation. The curved geometry is what
                // gets returned.
                if (!new ClosedPolyline(collector.vertices).Validate(out string _))
                    return null;
                return geometry;
            }

            internal Action Undo() {
                PhotoRectificationWindow owner = creation.split.owner;
                // Finds the index by id at undo time, because positions can shift between edits.
                // IndexOf gives -1 if the id is gone.
                owner.SetRecognizedObject(Array.IndexOf(owner._objectIds, id), previous, true);
                if (creation.split.arcIndex is int arc)
                    owner._mergedArcs.Remove(arc);
                owner.DrawRecognizedObjects();
                owner.DrawOpenArcs();
                return Redo;
            }

            internal void Redo() {
                PhotoRectificationWindow owner = creation.split.owner;
                owner.SetRecognizedObject(Array.IndexOf(owner._objectIds, id), mergedObject, true);
                if (creation.split.arcIndex is int arc)
                    owner._mergedArcs.Add(arc);
                owner.DrawRecognizedObjects();
                owner.DrawOpenArcs();
            }

            internal ContourHit Nearest(Point point) {
                ContourHit nearest = (0, 0, point, double.PositiveInfinity);
                for (int i = 0; i < points.Count; i++) {
                    Point from = points[i];
                    Vector edge = points[(i + 1) % points.Count] - from;
                    // Zero-length edges are skipped. If every edge has zero length, the result
                    // keeps segment 0, the query point itself and an infinite distance.
                    if (edge.LengthSquared == 0)
                        continue;
                    // Projects onto the edge and clamps the result to the segment. Example: from
                    // (0,0), edge (10,0), point (4,3) gives fraction 0.4, projected (4,0) and
                    // distance 3.
                    double fraction = Math.Clamp(Vector.Multiply(point - from, edge) / edge.LengthSquared, 0, 1);
                    Point projected = from + edge * fraction;
                    double distance = (point - projected).Length;
                    if (distance < nearest.Distance)
                        nearest = (i, fraction, projected, distance);
                }
                return nearest;
            }

            internal void AppendPath(List<Point> result, ContourHit from, ContourHit to) {
                // If both hits lie on the same edge and the start comes first, only the end point
                // is added. Otherwise the loop walks the vertices from from.Segment+1 to
                // to.Segment inclusive, wrapping round. With 5 points, from segment 3 to segment 1
                // adds points 4, 0 and 1. On the same edge with from.Fraction > to.Fraction, the
                // do-while goes once round the whole loop.
                if (from.Segment != to.Segment || from.Fraction > to.Fraction) {
                    int i = (from.Segment + 1) % points.Count;
                    int stop = (to.Segment + 1) % points.Count;
                    do {
                        // Skips a vertex that equals the last point already added. This needs
                        // result to hold at least one point on entry.
                        if (result[^1] != points[i])
                            result.Add(points[i]);
                        i = (i + 1) % points.Count;
                    } while (i != stop);
                }
                if (result[^1] != to.Point)
                    result.Add(to.Point);
            }
        }

        private sealed class OverlapTrim {
            public PathGeometry overlap;
            public double originalArea;
            public ContourMerge merge;

            internal PathGeometry Unite(PathGeometry part) {
                return Geometry.Combine(part, overlap, GeometryCombineMode.Union, null,
                    merge.creation.split.flatness, ToleranceType.Absolute);
            }

            internal bool IsRejected(PathGeometry part) {
                // A trim counts only if it leaves one closed figure with a smaller area than
                // before; equal or larger area is rejected.
                return part.Figures.Count != 1 || !part.Figures[0].IsClosed
                    || part.GetArea() >= originalArea;
            }
        }

        private sealed class ObjectPlacement {
            public MatrixTransform transform;
            public PhotoRectificationWindow owner;
            public int index;

            internal Point OffsetPoint(Point point) {
                return point + owner._objectOffsets[index];
            }

            internal Point OffsetOutlinePoint(Point point) {
                return point + owner._objectOffsets[index];
            }
        }

        private sealed class RotatedPlacement {
            public RotateTransform rotation;
            public ObjectPlacement placement;

            internal Point Transform(Point point) {
                return placement.transform.Transform(rotation.Transform(point));
            }
        }

        private sealed class ActiveFilter {
            public HashSet<int> active;

            internal bool IsInactive(int id) {
                return !active.Contains(id);
            }
        }

        private sealed class PhotoToolbar {
            public PhotoRectificationWindow owner;
            public Expander manualFolder;
            public Popup radiusPopup;
            public StackPanel shapeSettings;
            public Popup lineReplacementPopup;
            public ContentControl folderHost;
            public Border folderBar;
            public TextBlock folderTitle;

            internal void OnHelpClick(object sender, RoutedEventArgs e) {
                UserGuideWindow.Open(owner);
            }

            internal void OnManualFolderLoaded(object sender, RoutedEventArgs e) {
                manualFolder.ApplyTemplate();
                if (manualFolder.Template.FindName("FolderToggle", manualFolder) is FrameworkElement toggle) {
                    toggle.MinHeight = 38;
                    owner._rectify.ClearValue(FrameworkElement.HeightProperty);
                    // The rectify control's height is cleared so it can grow to match the toggle,
                    // but never below 38.
                    owner._rectify.MinHeight = Math.Max(38, toggle.ActualHeight);
                    owner._rectify.Margin = new Thickness(3,
                        manualFolder.Margin.Top + manualFolder.Padding.Top + manualFolder.BorderThickness.Top,
                        3, 3);
                }
            }

            internal void OnCorrectionDisplayChecked(object sender, RoutedEventArgs e) {
                RedrawCorrection();
            }

            internal void OnCorrectionDisplayUnchecked(object sender, RoutedEventArgs e) {
                RedrawCorrection();
            }

            internal void OnDimensionVisibilityChanged(object sender, RoutedEventArgs e) {
                foreach (DepthLabelBadge badge in owner._objectDrawings.Values
                    .SelectMany(drawing => drawing.Layer.Children.OfType<DepthLabelBadge>())) {
                    badge.Visibility = owner._dimensionVisibility.IsChecked == true
                        ? Visibility.Visible : Visibility.Hidden;
                }
            }

            internal void OnWasteReviewChecked(object sender, RoutedEventArgs e) {
                owner.ToggleWasteReview();
            }

            internal void OnWasteReviewUnchecked(object sender, RoutedEventArgs e) {
                owner.ToggleWasteReview();
            }

            internal void RedrawCorrection() {
                // Objects are redrawn only in corrected view when there are objects; the
                // measurement only once a corrected image exists.
                if (owner._showCorrected && owner._recognizedObjects.Count > 0)
                    owner.DrawRecognizedObjects();
                if (owner._corrected != null)
                    owner.DrawMeasurement();
            }

            internal void OpenRadiusPopup() {
                radiusPopup.IsOpen = true;
            }

            internal void OnRadiusPopupOpened(object sender, RoutedEventArgs e) {
                shapeSettings.Visibility = Visibility.Visible;
            }

            internal void OnRadiusPopupClosed(object sender, RoutedEventArgs e) {
                radiusPopup.IsOpen = false;
                shapeSettings.Visibility = Visibility.Collapsed;
            }

            internal void OpenLineReplacementPopup() {
                lineReplacementPopup.IsOpen = true;
            }

            internal void CreateFolderCommands() {
                // The command strip is built at most once and never after the window has closed.
                if (owner._closed || owner._photoFolderCommands != null)
                    return;
                owner._photoFolderCommands = new FolderCommandStrip(
                    [.. owner._toolFolders, manualFolder],
                    folderHost, folderBar, folderTitle,
                    command => command.IsEnabled);
            }
        }

        private sealed class WaveOverlap {
            public PhotoRectificationWindow owner;
            public int wave;
            public double tolerance;

            internal bool HasWave(int index) {
                return owner._recognizedObjects[index].Wave != null;
            }

            internal (int Index, Geometry Geometry) WithGeometry(int index) {
                return (index, PlacedOutline(index));
            }

            internal Geometry PlacedOutline(int index) {
                return new GeometryGroup {
                    Transform = owner.ObjectTransform(index),
                    Children = { owner.ObjectOutline(index) }
                };
            }
        }

        private sealed class ToolOverlap {
            public Geometry tool;
            public WaveOverlap overlap;

            internal bool IsCandidate(int index) {
                return index != overlap.wave
                    && overlap.owner.ObjectFrame(index).IntersectsWith(tool.Bounds);
            }

            internal bool Intersects((int Index, Geometry Geometry) target) {
                // An overlap counts only if its area is above tolerance squared, so contact along
                // an edge of about tolerance width is ignored.
                return Geometry.Combine(target.Geometry, tool, GeometryCombineMode.Intersect, null,
                        overlap.tolerance, ToleranceType.Absolute)
                    .GetArea(overlap.tolerance, ToleranceType.Absolute)
                    > overlap.tolerance * overlap.tolerance;
            }
        }

        private sealed class GeometryCombiner {
            public double tolerance;
            public PhotoRectificationWindow owner;

            internal PathGeometry Combine(Geometry first, Geometry second, GeometryCombineMode mode) {
                return Geometry.Combine(first, second, mode, null, tolerance, ToleranceType.Absolute);
            }
        }

        private sealed class HoleExtraction {
            public PathFigure outer;
            public PathGeometry outerGeometry;
            public Action restore;
            public Matrix inverse;
            public GeometryCombiner combiner;

            internal bool IsNotOuter(PathFigure figure) {
                return figure != outer;
            }

            internal bool ExtendsOutside(PathGeometry hole) {
                // A hole counts as outside if more than tolerance squared of its area lies outside
                // the outer contour.
                return combiner.Combine(hole, outerGeometry, GeometryCombineMode.Exclude).GetArea()
                    > combiner.tolerance * combiner.tolerance;
            }

            internal Action Undo() {
                Action redo = combiner.owner.CaptureDeletionState();
                restore();
                return redo;
            }

            /// <summary>
            /// Sets the Transform on the geometry passed in, so the caller's object is changed. The
            /// flattened copy returned is frozen and can't be edited afterwards.
            /// </summary>
            internal PathGeometry ToLocal(PathGeometry geometry) {
                geometry.Transform = new MatrixTransform(inverse);
                PathGeometry flattened = geometry.GetFlattenedPathGeometry(combiner.tolerance, ToleranceType.Absolute);
                flattened.Freeze();
                return flattened;
            }
        }

        private sealed class ObjectContextMenu {
            public PhotoRectificationWindow owner;
            public int index;
            public ContextMenu menu;

            internal void BeginRegionCorrection() {
                owner.BeginObjectRegionCorrection(index);
            }

            internal void ReviewRecognition() {
                // A frame selection takes priority over the clicked object. Indices outside
                // _objectIds are dropped before mapping to ids.
                int[] selection = owner._frameSelection.Count > 0
                    ? owner._frameSelection.ToArray()
                    : new[] { index };
                owner.ReviewAreaRecognition(selection.Where(IsValidIndex).Select(ObjectId).ToArray());
            }

            internal bool IsValidIndex(int i) {
                return i >= 0 && i < owner._objectIds.Length;
            }

            internal int ObjectId(int i) {
                return owner._objectIds[i];
            }

            internal void AddItem(string label, Action action, bool enabled, string gesture = "") {
                var item = new MenuItem {
                    Header = label,
                    IsEnabled = enabled,
                    InputGestureText = gesture,
                    HeaderTemplate = (DataTemplate)owner.FindResource("ActionContentTemplate")
                };
                // Canvas focus is restored before the action runs, so keyboard handling goes back
                // to the canvas after the menu closes.
                item.Click += (_, _) => {
                    owner._canvas.Focus();
                    action();
                };
                menu.Items.Add(item);
            }
        }

        private sealed class KeepOpenToggle {
            public MenuItem keepOpen;
            public ObjectContextMenu menu;

            internal async void OnClick(object sender, RoutedEventArgs e) {
                menu.owner._canvas.Focus();
                await menu.owner.SetKeepHandleGapOpen(keepOpen.IsChecked);
            }
        }

        private sealed class MenuAction {
            public Action action;
            public ObjectContextMenu menu;

            internal void OnClick(object sender, RoutedEventArgs e) {
                menu.owner._canvas.Focus();
                action();
            }
        }

        private sealed class ArcDeletion {
            public PhotoRectificationWindow owner;
            public int index;

            internal Action Undo() {
                SetDeleted(false);
                return Redo;
            }

            internal void Redo() {
                SetDeleted(true);
            }

            internal void SetDeleted(bool deleted) {
                if (deleted)
                    owner._deletedArcs.Add(index);
                else
                    owner._deletedArcs.Remove(index);
                // Undoing a deletion selects the restored arc; deleting it clears the selection.
                owner._selectedArc = deleted ? -1 : index;
                owner.DrawOpenArcs();
            }
        }

        private sealed class ArcMergeUndo {
            public int index;
            public PhotoRectificationWindow owner;
            public Action restore;
            public int? arcIndex;

            internal double? MeasuredCutWidth(int member) {
                return owner._recognizedObjects[member].MeasuredCutWidthMm;
            }

            internal Action Undo() {
                Action redo = owner.CaptureDeletionState();
                restore();
                SetConsumed(false);
                // Redo reapplies the captured state first, then marks the arc as consumed again,
                // mirroring the order used in Undo.
                return () => {
                    redo();
                    SetConsumed(true);
                };
            }

            internal void SetConsumed(bool consumed) {
                if (arcIndex is not int arc)
                    return;
                if (consumed)
                    owner._mergedArcs.Add(arc);
                else
                    owner._mergedArcs.Remove(arc);
                // Marking the arc as consumed clears the arc selection; releasing it selects the
                // arc again.
                owner._selectedArc = consumed ? -1 : arc;
                owner.DrawOpenArcs();
            }
        }

        private sealed partial class CutGroupTransfer {
            public Matrix matrix;
            public Guid groupId;
            public CutSegmentDepths.Assignment[] depths;
            public ArcMergeUndo merge;

            internal Geometry TransformedOutline(CopiedObject part) {
                return BoardRecessProfile.Transform(part.Shape.Outline, matrix);
            }

            internal bool IsGroupMember(int member) {
                // The object being merged is left out even when it shares the group id.
                return member != merge.index
                    && merge.owner._recognizedObjects[member].CutGroupId == groupId;
            }
        }
    }
}
