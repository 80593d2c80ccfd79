using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private sealed partial class kf
    {
        /// <summary>
        /// Only one drawing tool may be active: unchecks every other polygon tool and every other
        /// mode button, then shows the prompt for the first click of the chosen tool.
        /// </summary>
        internal void OnToolChecked(object sender, RoutedEventArgs e)
        {
            foreach (var button in fbs.polygonTools)
                if (!ReferenceEquals(button, tool))
                    button.IsChecked = false;
            var owner = fbs.fbb.exb;
            owner._buildCircle.IsChecked = owner._buildShape.IsChecked = owner._traceContour.IsChecked = owner._threePointCurve.IsChecked = owner._measure.IsChecked = owner._eraser.IsChecked = false;
            // Rectangle and triangle start from a corner; every other polygon tool starts from a
            // centre point.
            fbs.fbb.exb._status.Text = ReferenceEquals(tool, fbs.fbb.exb._buildRectangle) ? "Erste Rechteckecke anklicken." : ReferenceEquals(tool, fbs.fbb.exb._buildTriangle) ? "Erste Ecke des Dreiecks anklicken." : "Mittelpunkt anklicken.";
        }
    }

    private sealed class ArcMiddleEdit
    {
        public int index;
        public Point previous;
        public kc scope;

        /// <summary>
        /// Replaces only the middle point of an open arc and keeps its start and end. The returned
        /// action puts back the whole arc captured before the change.
        /// </summary>
        internal Action Apply()
        {
            var previousArc = scope.exb._openArcs[index];
            scope.exb._openArcs[index] = (previousArc.Start, previous, previousArc.End);
            scope.exb.DrawOpenArcs();
            return () =>
            {
                scope.exb._openArcs[index] = previousArc;
                scope.exb.DrawOpenArcs();
            };
        }
    }

    private sealed class ArcRestore
    {
        public (Point Start, Point Middle, Point End) arc;
        public ArcMiddleEdit edit;

        internal void Restore()
        {
            edit.scope.exb._openArcs[edit.index] = arc;
            edit.scope.exb.DrawOpenArcs();
        }
    }

    private sealed class OffsetMoveEdit
    {
        public Vector[] originalOffsets;
        public Vector[] movedOffsets;
        public kc scope;
        public Action redo;

        /// <summary>
        /// Undo and redo call each other, so an undo stack can flip the same edit back and forth
        /// without capturing new state.
        /// </summary>
        internal Action Undo()
        {
            scope.exb.RestoreOffsets(originalOffsets);
            return Redo;
        }

        internal void Redo() => scope.exb.RestoreOffsets(movedOffsets);
    }

    private sealed class HitTest
    {
        public Point position;
        public double hitRadius;
        public kc scope;

        /// <summary>
        /// Strict comparison: a point exactly one hit radius away does not count as a hit.
        /// </summary>
        internal bool HitsPoint(Point point) => (point - position).Length < hitRadius;

        internal bool HitsEdge(int index) => (position - scope.exb.EdgeMidpoint(index)).Length < hitRadius;
    }

    private sealed class ShapeDragFilter
    {
        public (int Shape, Point Corner, Point Other) shapeDrag;

        /// <summary>
        /// The corner argument is ignored; only the shape index decides, so every corner of the
        /// dragged shape is excluded.
        /// </summary>
        internal bool IsOtherShape(Point corner, int i) => i != shapeDrag.Shape;
    }

    private sealed class CornerMatch
    {
        public Point point;

        /// <summary>
        /// Corners within 0.01 units of the point count as the same corner, which absorbs rounding
        /// from repeated transforms.
        /// </summary>
        internal bool Matches(Point corner) => (corner - point).Length < 0.01;
    }

    private sealed class FoundPoints
    {
        public IReadOnlyList<Point> found;

        internal void Store(IReadOnlyList<Point> points) => found = points;
    }

    private sealed class RecognitionScan
    {
        public PhotoRectificationWindow window;
        public MonochromePhotoService.Result monochrome;
        public Action scanRestore;

        /// <summary>
        /// Captures the current scan state before restoring the earlier one, so the returned action
        /// redoes what this undo reverts.
        /// </summary>
        internal Action Undo()
        {
            var current = window.CaptureRecognitionScanState();
            scanRestore();
            return current;
        }
    }

    private sealed class RejectedMatch
    {
        public BinaryPolygonRecognition.RecognizedObject item;
        public RecognitionScan scan;

        /// <summary>
        /// Compares in millimetres through the corrected photo's scale, so a rejected figure still
        /// matches after the pixel scale changes.
        /// </summary>
        internal bool Matches(Geometry outline) => RejectedFigureRecognition.Matches(item.Outline, [outline], scan.window._corrected.MmPerPixel);
    }

    private sealed class RecognitionRun
    {
        public BitmapSource image;
        public double mmPerPixel;
        public bool boardTemplate;
        public byte[] ink;
        public Geometry[] rejectedFigures;
        public IReadOnlyList<BinaryPolygonRecognition.RecognizedObject> result;
        public RecognitionScan scan;
        public Func<BinaryPolygonRecognition.RecognizedObject, BinaryPolygonRecognition.RecognizedObject> cleanup;

        internal (IReadOnlyList<BinaryPolygonRecognition.RecognizedObject> Items, string Warning) Recognize()
        {
            // A board template switches the two flags passed as !boardTemplate off and the last
            // flag on, so template scans and object scans are recognised differently.
            var recognized = BinaryPolygonRecognition.Recognize(image, mmPerPixel, scan.monochrome.Gray, out var warning, !boardTemplate, ink, null, !boardTemplate, boardTemplate);
            // The cleanup delegate is created once and cached. Each recognised object has rejected
            // figures applied and its raw contour dropped before it is returned.
            return (recognized.Select(cleanup ??= Clean).ToArray(), warning);
        }

        internal BinaryPolygonRecognition.RecognizedObject Clean(BinaryPolygonRecognition.RecognizedObject item) => ShadowBoardDesigner.PhotoRectificationWindow.WithoutRawRecognitionContour(RejectedFigureRecognition.Apply(item, rejectedFigures, mmPerPixel, Matrix.Identity));

        internal double Area(int i) => result[i].Outline.GetArea();
    }

    private sealed class PolygonBuilder
    {
        public MatrixTransform transform;
        public BinaryPolygonRecognition.RecognizedObject item;
        public List<ObjectPolygon> polygons;
        public int depth;

        internal ContourVertex TransformVertex(ContourVertex vertex) => vertex with { Position = transform.Transform(vertex.Position) };

        /// <summary>
        /// Outer polygons take the object's contour allowance. Manual label anchors and font sizes
        /// are looked up by object id and part name, so a part without its own entry keeps the
        /// automatic label.
        /// </summary>
        internal ObjectPolygon ApplyBadge(ObjectPolygon polygon, string part, ref kv scope, ref kw loop)
        {
            if (!polygon.IsInterior)
                polygon = polygon with { ContourAllowanceMm = item.ContourAllowanceMm };
            if (scope.fcz._photoBadgeAnchors.TryGetValue(scope.fcz._objectIds[loop.i], out var anchors) && anchors.TryGetValue(part, out var anchor))
            {
                // The anchor is stored relative to the object outline's bounds. It is resolved
                // there, moved into layout space, then normalised against the new polygon's
                // bounds.
                var center = scope.fcz.ObjectTransform(loop.i).Transform(ManualLabelPlacement.Resolve(anchor, scope.fcz.ObjectOutline(loop.i).Bounds));
                polygon = polygon with { LabelAnchor = ManualLabelPlacement.Normalize(center, polygon.Contour.Geometry().Bounds) };
            }
            if (!scope.fcz._photoBadgeFonts.TryGetValue(scope.fcz._objectIds[loop.i], out var sizes) || !sizes.TryGetValue(part, out var size))
                return polygon;
            // Stored font sizes are forced into 10–36 pt and marked fixed, so automatic label
            // sizing leaves them alone.
            return polygon with { LabelFontSizePt = Math.Clamp(size, 10, 36), LabelFontIsFixed = true };
        }

        /// <summary>
        /// A null interiorDepth means the outer contour. Only the outer contour gets the photo
        /// object transform, cut-part data and the arc-preserving reader; interiors take the given
        /// depth and no cut data.
        /// </summary>
        internal void Add(Geometry geometry, [Optional] int? interiorDepth, [Optional, DefaultParameterValue("main")] string badgePart, ref kv scope, ref kw loop)
        {
            var transformed = geometry.Clone();
            if (interiorDepth is null)
                PhotoRectificationWindow.ComposePhotoObjectTransform(transformed, transform);
            // Outlines with arc segments are first read as exact line/arc contours. If that result
            // fails validation, the flattened reader below is used instead.
            var arcContour = interiorDepth is null && transformed is PathGeometry path && path.Figures.Any(f => f.Segments.Any(s => s is ArcSegment))
                ? PhotoLayoutContours.ReadLineArc(path, transformed.Transform?.Value ?? Matrix.Identity) : null;
            // The flattening tolerance is 0.025 mm in pixels; at 0.1 mm per pixel that is 0.25 px.
            foreach (var contour in arcContour is not null && arcContour.Validate(out _) ? new[] { arcContour }
                : PhotoLayoutContours.Read(transformed, 0.025 / scope.mmPerPixel, interiorDepth is null))
                polygons.Add(ApplyBadge(new ObjectPolygon(contour, interiorDepth ?? depth) { IsInterior = interiorDepth is not null,
                    IsCutPart = item.IsCutPart && interiorDepth is null, CutGroupId = interiorDepth is null ? item.CutGroupId : null,
                    CutDepthOffsetMm = interiorDepth is null ? item.CutDepthOffsetMm : null,
                    IsCutDepthReference = interiorDepth is null && item.IsCutDepthReference,
                    MeasuredCutWidthMm = interiorDepth is null ? item.MeasuredCutWidthMm : null }, badgePart, ref scope, ref loop));
        }
    }

    private sealed class CutGroupWidth
    {
        public PhotoRectificationWindow window;
        public Guid group;
        public int index;
        public double width;

        internal bool IsInGroup(int member) => window._recognizedObjects[member].CutGroupId == group;

        /// <summary>
        /// The member being edited reports the width just typed; all other group members keep their
        /// stored measured width.
        /// </summary>
        internal double? WidthFor(int member) => member == index ? width : window._recognizedObjects[member].MeasuredCutWidthMm;
    }

    private sealed class DeletionScope
    {
        public PhotoRectificationWindow window;
        public List<int> restored;

        /// <summary>
        /// A position is restorable only if it is inside the object id array and its id is not
        /// marked as waste.
        /// </summary>
        internal bool IsRestorable(int position) => position >= 0 && position < window._objectIds.Length && !window._wasteIds.Contains(window._objectIds[position]);

        /// <summary>
        /// Assumes restored is non-empty and sorted ascending, so its first entry is the lowest
        /// restored position.
        /// </summary>
        internal bool IsBeforeFirstRestored(int i) => i < restored[0];
    }

    private sealed class DeletionUndo
    {
        public Action restore;
        public DeletionScope scope;

        internal Action Undo()
        {
            var forward = scope.window.CaptureDeletionState();
            restore();
            return forward;
        }
    }

    private sealed class SelectionFilter
    {
        public HashSet<int> selected;

        /// <summary>
        /// Filters by position in the sequence, not by value. Item n is dropped when n is in the
        /// selected set.
        /// </summary>
        internal T[] WithoutSelected<T>(IEnumerable<T> items) => items.Where((_, position) => !selected.Contains(position)).ToArray();
    }

    private sealed class ObjectDialog
    {
        public PhotoRectificationWindow window;
        public TextBlock error;
        public int? removedInterior;
        public Window dialog;
        public int index;
        public bool updatingScale;
        public TextBox percent;
        public bool updatingRadius;
        public TextBox radius;
        public TextBox width;
        public TextBox height;
        public TextBox depth;
        public BinaryPolygonRecognition.RecognizedObject item;
        public bool removedExterior;
        public bool detachCutPart;
        public bool refitted;
        public WaveWideningEditor widening;
        public double baseHeight;
        public double baseWidth;
        public bool circle;
        public bool remembered;
        public Point screenPoint;
        public Action deferredClose;

        internal void CloseDialog()
        {
            if (dialog.IsVisible)
                dialog.Close();
        }

        internal void OnPercentChanged(object sender, TextChangedEventArgs e)
        {
            if (updatingScale)
                return;
            // Text that does not parse becomes NaN, which the range check below rejects. For
            // example, 150 gives a scale of 1.5.
            double scale = double.TryParse(percent.Text, out var value) ? value / 100 : double.NaN;
            var current = window._recognizedObjects[index];
            var targetWidth = window.ObjectWidthMm(index) * scale;
            var targetHeight = (current.Rectangle?.Height ?? current.Outline.Bounds.Height) * window._corrected.MmPerPixel * scale * window._heightRatios[index];
            // The check uses the target size in millimetres, so a percentage that would push
            // either side past 10,000 mm is refused before any state changes.
            if (!double.IsFinite(scale) || scale <= 0 || Math.Max(targetWidth, targetHeight) > 10000)
            {
                error.Text = "Gib einen positiven Prozentwert für ein Zielmaß bis 10.000 mm ein.";
                return;
            }
            RememberEdit();
            // A real change of scale confirms the manual diameter first; re-entering the current
            // scale does not.
            if (scale != window._objectScales[index])
                window.ConfirmManualDiameter(index);
            window._objectScales[index] = scale;
            UpdateFields();
            error.Text = "";
            ShowFill();
        }

        internal void OnRadiusChanged(object sender, TextChangedEventArgs e)
        {
            if (updatingRadius)
                return;
            var currentMmPerPixel = window._corrected.MmPerPixel * window._objectScales[index];
            var rectangle = window._recognizedObjects[index].Rectangle!;
            // The radius may be at most half the shorter rectangle side in current millimetres. A
            // 40 × 20 px rectangle at 0.5 mm/px and scale 1 allows 5 mm. The tiny tolerance
            // accepts a value typed from the rounded display, and Math.Min below clamps it.
            var maximum = Math.Min(rectangle.Width, rectangle.Height) * currentMmPerPixel / 2;
            if (!double.TryParse(radius.Text, out var value) || !double.IsFinite(value) || value < 0 || value > maximum + 0.00000001)
            {
                error.Text = $"Der Eckenradius muss zwischen 0 und {maximum:0.###} mm liegen.";
                return;
            }
            RememberEdit();
            window._cornerRadii[index] = Math.Min(value, maximum);
            error.Text = "";
            ShowFill();
        }

        internal void OnWidthChanged(object sender, TextChangedEventArgs e)
        {
            ApplySize(width, false);
        }

        internal void OnHeightChanged(object sender, TextChangedEventArgs e)
        {
            ApplySize(height, true);
        }

        internal void OnApplyWave(object sender, RoutedEventArgs e)
        {
            ApplyWave();
        }

        internal bool ApplyDepth()
        {
            if (!window.TryParseOuterDepth(depth.Text, out var value))
            {
                // An ArgumentException from depth planning or applying is shown in the dialog
                // rather than thrown. Nothing is remembered for undo before the target depths are
                // computed.
                error.Text = $"Gib eine ganzzahlige Tiefe von 0 bis {window._maximumDepth} mm ein.";
                return false;
            }
            try
            {
                var target = window.PhotoCutDepths(index, value);
                RememberEdit();
                error.Text = "";
                window.ApplyPhotoDepths(target, index);
                // Depth planning may raise the requested depth so that all cut parts sit on a
                // support; the status line tells the user about the change.
                if (target[index].Depth != value)
                    window._status.Text = $"Vorgabe auf {target[index].Depth} mm angepasst, damit alle Schnittteile aufliegen.";
                return true;
            }
            catch (ArgumentException thrown)
            {
                error.Text = thrown.Message;
                return false;
            }
        }

        internal bool AllowsMatColor()
        {
            // Mat colour is allowed unless the depth was edited while mat colour is on. Objects in
            // a cut group always allow it.
            return !(window._depthWasEdited[index] && window._useMatColor[index]) || item.CutGroupId.HasValue;
        }

        internal bool HasEditedDepth()
        {
            return window._depthWasEdited[index] && window._objectDepths[index] > 0 && !window._useMatColor[index];
        }

        internal void BindField(TextBox field, Func<bool> apply, Func<bool>? confirmUnchanged = null, bool closeOnEnter = false, Func<bool>? confirmOnClose = null)
        {
            var binding = new ll
            {
                ffp = this,
                field = field,
                confirmUnchanged = confirmUnchanged,
                apply = apply,
                closeOnEnter = closeOnEnter,
                confirmOnClose = confirmOnClose
            };
            // Keeps the last applied text so the field's handlers can tell whether the user
            // changed anything.
            binding.appliedText = binding.field.Text;
            binding.field.LostKeyboardFocus += binding.ffr;
            binding.field.PreviewKeyDown += binding.ffs;
            binding.field.PreviewMouseLeftButtonDown += binding.fft;
            dialog.Closing += binding.ffu;
        }

        internal bool ApplyWave()
        {
            if (!double.TryParse(width.Text, out var lengthMm) || !double.TryParse(height.Text, out var widthMm))
            {
                error.Text = "Gib Länge und Schlitzmaß in Millimetern ein.";
                return false;
            }
            try
            {
                var item = window._recognizedObjects[index];
                var wave = item.Wave with { LengthMm = lengthMm, WidthMm = widthMm, Widening = widening?.Read() };
                // If nothing changed, no undo entry is recorded and the object is not rebuilt.
                if (wave == item.Wave)
                {
                    error.Text = "";
                    return true;
                }
                // Resizing can throw ArgumentException. It runs before RememberEdit so a rejected
                // size leaves no undo entry.
                var (resized, offset) = window.ResizePhotoWave(item, wave, window._objectOffsets[index], false);
                RememberEdit();
                window.SetRecognizedObject(index, resized, true);
                window._objectOffsets[index] = offset;
                error.Text = "";
                ShowFill();
                return true;
            }
            catch (ArgumentException thrown)
            {
                error.Text = thrown.Message;
                return false;
            }
        }

        internal void ApplySize(TextBox field, bool isHeight)
        {
            if (updatingScale)
                return;
            if (!double.TryParse(field.Text, out var value) || !double.IsFinite(value) || value <= 0 || value > 10000)
            {
                error.Text = "Gib ein positives Maß bis 10.000 mm ein.";
                return;
            }
            RememberEdit();
            // For rectangles the typed millimetres become pixel dimensions at the current scale.
            // Other shapes change the scale or height ratio instead.
            if (window._recognizedObjects[index].Rectangle is { } rectangle)
            {
                var rectangleScale = value / (window._corrected.MmPerPixel * window._objectScales[index]);
                window.SetRectangleDimensions(index, window._recognizedObjects[index], isHeight ? rectangle.Width : rectangleScale, isHeight ? rectangleScale : rectangle.Height, false);
            }
            else if (isHeight) window._heightRatios[index] = value / (baseHeight * window._objectScales[index]);
            else
            {
                var newScale = value / baseWidth;
                if (circle && Math.Abs(newScale - window._objectScales[index]) > 0.00000001)
                    window.ConfirmManualDiameter(index);
                // For non-circles the height ratio is adjusted in inverse proportion to the new
                // scale, so a width change keeps the displayed height. Circles scale evenly.
                if (!circle)
                    window._heightRatios[index] *= window._objectScales[index] / newScale;
                window._objectScales[index] = newScale;
            }
            UpdateFields(field);
            error.Text = "";
            ShowFill();
        }

        internal void UpdateFields(TextBox? active = null)
        {
            // The guard flags stop the text changes below from re-entering the change handlers.
            // The field being typed in is left alone so the caret does not jump.
            updatingScale = true;
            var scale = window._objectScales[index]; var current = window._recognizedObjects[index];
            if (!ReferenceEquals(active, width)) width.Text = $"{window.ObjectWidthMm(index) * scale:0.###}";
            if (!ReferenceEquals(active, height)) height.Text = $"{(current.Rectangle?.Height ?? current.Outline.Bounds.Height) * window._corrected.MmPerPixel * scale * window._heightRatios[index]:0.###}";
            if (active is not null) percent.Text = $"{scale * 100:0.###}";
            updatingScale = false;
            updatingRadius = true;
            radius.Text = $"{window._cornerRadii[index]:0.###}";
            updatingRadius = false;
        }

        /// <summary>
        /// Records at most one undo entry per dialog session. Objects in a cut group save the whole
        /// deletion state, because an edit can affect other group members.
        /// </summary>
        internal void RememberEdit()
        {
            if (remembered)
                return;
            if (item.CutGroupId.HasValue)
            {
                var restore = window.CaptureDeletionState();
                window.RecordObjectEdit(-1, () => { var forward = window.CaptureDeletionState(); restore(); return forward; });
            }
            else window.RememberObjectEdit(index, window._objectOffsets[index], window._objectScales[index], item);
            remembered = true;
        }

        internal void ShowFill()
        {
            window.ShowBoardFill(index);
        }

        internal void RemoveExterior()
        {
            try { if ((removedExterior = window.RemovePhotoExterior(index))) dialog.Close(); }
            catch (ArgumentException thrown) { error.Text = thrown.Message; }
        }

        internal void DetachCutPart()
        {
            detachCutPart = true;
            dialog.Close();
        }

        internal void EncloseAsCircle()
        {
            Enclose(true);
        }

        internal void EncloseAsRectangle()
        {
            Enclose(false);
        }

        internal void FitTeeth()
        {
            if (window.FitToothContour(index)) dialog.Close(); else error.Text = "Keine passende Folge von Zackenspitzen für eine Kurve erkannt.";
        }

        internal void FitAsCircle()
        {
            Fit(true);
        }

        internal void FitAsRectangle()
        {
            Fit(false);
        }

        internal void OnDialogLoaded(object sender, RoutedEventArgs e)
        {
            DialogPlacement.PlaceNearPoint(dialog, screenPoint);
            width.Focus(); width.SelectAll();
        }

        internal void EditProperties()
        {
            window.EditObjectProperties(index, screenPoint);
        }

        internal void Fit(bool asCircle)
        {
            if (!window.EncloseObject(index, asCircle, true))
            {
                error.Text = asCircle ? "Die Kontur lässt sich nicht als Kreis erkennen." : "Die Kontur lässt sich nicht als Rechteck erkennen.";
                return;
            }
            refitted = true;
            dialog.Close();
        }

        internal void Enclose(bool asCircle)
        {
            if (window.EncloseObject(index, asCircle, false))
                dialog.Close();
            else
                error.Text = "Das Polygon hat keinen gültigen Außenumriss.";
        }
    }

    private sealed class InteriorScope
    {
        public int interiorIndex;
        public Geometry contour;
        public ObjectDialog editor;

        internal void Remove()
        {
            // The dialog's owner reads removedInterior after closing to remove the interior.
            editor.removedInterior = interiorIndex;
            editor.dialog.Close();
        }
    }

    private sealed partial class lk
    {
        public TextBox depthField;
        public TextBox offsetField;
        public InteriorScope interior;
        public Action focusDepth;

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Focusing is deferred through the dispatcher so it runs after loading ends and is not
            // taken by the default focus.
            interior.editor.window.Dispatcher.BeginInvoke(focusDepth ??= FocusDepth);
        }

        internal void FocusDepth()
        {
            depthField.Focus();
        }

        internal bool ApplyDepth()
        {
            var hasDepth = !string.IsNullOrWhiteSpace(depthField.Text);
            var depth = 0;
            // Valid depths are 0 to the maximum, or exactly the through depth. An empty field
            // clears the interior's own depth.
            if (hasDepth && (!int.TryParse(depthField.Text, out depth) || depth < 0 || depth > interior.editor.window._maximumDepth && depth != interior.editor.window.PhotoThroughDepth))
            {
                interior.editor.error.Text = $"Gib 0–{interior.editor.window._maximumDepth} mm oder {interior.editor.window.PhotoThroughDepth} mm für einen Durchbruch ein.";
                return false;
            }
            // A depth of 0 removes the interior. Closing is deferred and checked for visibility,
            // because this may run inside the dialog's own closing handler.
            if (hasDepth && depth == 0)
            {
                interior.editor.removedInterior = interior.interiorIndex;
                interior.editor.window.Dispatcher.BeginInvoke(interior.editor.deferredClose ??= () => { if (interior.editor.dialog.IsVisible) interior.editor.dialog.Close(); });
                return true;
            }
            interior.editor.RememberEdit();
            var item = interior.editor.window._recognizedObjects[interior.editor.index];
            var interiorDepths = new Dictionary<int, int>(item.InteriorDepths);
            if (hasDepth) interiorDepths[interior.interiorIndex] = depth;
            else interiorDepths.Remove(interior.interiorIndex);
            interior.editor.window.SetRecognizedObject(interior.editor.index, item with { InteriorDepths = interiorDepths }, true);
            interior.editor.error.Text = "";
            if (hasDepth) interior.editor.ShowFill(); else interior.editor.window.DrawRecognizedObjects();
            interior.editor.window.UpdateButtons();
            return true;
        }

        internal void MakeThrough()
        {
            // The closing binding is expected to apply the through depth from this text when the
            // dialog closes.
            depthField.Text = interior.editor.window.PhotoThroughDepth.ToString();
            interior.editor.dialog.Close();
        }
    }
}
