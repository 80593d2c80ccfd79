using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private void MergeSelectedObjects()
    {
        // Sorting makes the lowest selected index the merge target, so no removed slot lies below
        // it and the target keeps its position after the removal.
        int[] selected = _frameSelection.OrderBy(i => i).ToArray();
        // At least two objects are needed, and a purple recognition template has no outline that
        // can be merged yet.
        if (selected.Length < 2 || selected.Any(index => _recognizedObjects[index].IsRecognitionTemplate))
        {
            _status.Text = "Nur erkannte oder erzeugte Objekte verschmelzen. Lila Vorlagen zuerst neu erkennen.";
            return;
        }
        int target = selected[0];
        // Only depths the user actually edited can conflict. Unedited objects adopt whichever
        // single edited depth exists, or none.
        int[] sourceDepths = selected.Where(i => _depthWasEdited[i]).Select(i => _objectDepths[i]).Distinct().ToArray();
        if (sourceDepths.Length > 1)
        {
            _status.Text = "Gib den ausgewählten Objekten dieselbe Außenfrästiefe, bevor du sie verschmilzt.";
            return;
        }
        // This is a 0.025 mm snapping tolerance expressed in photo pixels. At 0.1 mm per pixel it
        // comes to 0.25 px.
        double tolerance = 0.025 / _corrected.MmPerPixel;
        // The inverse of the target's transform maps photo coordinates back into the target's
        // local space. That way every source's interior and the merged outline live in the frame
        // the target will keep.
        var inverse = ObjectTransform(target).Value;
        inverse.Invert();
        var interior = new GeometryGroup { FillRule = FillRule.Nonzero };
        var interiorDepths = new Dictionary<int, int>();
        PathGeometry? outer = null;
        try
        {
            // Each source is placed in photo space through its own transform before the union, so
            // objects with different offsets, scales or rotations line up as shown.
            foreach (int index in selected)
            {
                var source = new GeometryGroup { Transform = ObjectTransform(index) };
                source.Children.Add(ObjectOutline(index));
                outer = outer is null
                    ? PathGeometry.CreateFromGeometry(source)
                    : Geometry.Combine(outer, source, GeometryCombineMode.Union, null, tolerance, ToleranceType.Absolute);
                var recognized = _recognizedObjects[index];
                int contourIndex = 0;
                foreach (Geometry contour in InteriorContours(recognized))
                {
                    var cutout = new GeometryGroup { Transform = new MatrixTransform(inverse) };
                    cutout.Children.Add(OffsetInterior(index, contour, recognized.InteriorOffsets.GetValueOrDefault(contourIndex)));
                    // The contour index advances for every contour, even those without a depth.
                    // Depths are re-keyed by each cutout's position in the combined interior
                    // group, so they still match after several objects are concatenated.
                    if (recognized.InteriorDepths.TryGetValue(contourIndex++, out int depth))
                        interiorDepths[interior.Children.Count] = depth;
                    interior.Children.Add(PathGeometry.CreateFromGeometry(cutout));
                }
            }
        }
        catch (COMException exception) when (exception.HResult == unchecked((int)0x88980004))
        {
            _status.Text = "Die ausgewählten Objekte konnten nicht verschmolzen werden.";
            return;
        }
        // The union must collapse into one closed figure with positive area. Disjoint selections
        // produce several figures and are rejected before anything changes.
        if (outer is null || outer.Figures.Count != 1 || !outer.Figures[0].IsClosed || outer.GetArea() <= 0)
        {
            _status.Text = "Die Auswahl muss einen einzigen geschlossenen Außenumriss ergeben.";
            return;
        }
        // The merged outline may use at most as many nodes as all sources had together. Reduce
        // returns null when it cannot meet that budget.
        int sourceContourNodes = selected.Sum(index => MergedContourBudget.Count(ObjectOutline(index)));
        var reduced = MergedContourBudget.Reduce(outer, sourceContourNodes, _corrected.MmPerPixel);
        if (reduced is null)
        {
            _status.Text = "Die Verschmelzung würde zusätzliche Stützpunkte erfordern. Die Ausgangsobjekte bleiben erhalten.";
            return;
        }
        outer = reduced;
        // The transform is assigned before freezing, because a frozen geometry can no longer be
        // changed.
        outer.Transform = new MatrixTransform(inverse);
        var mergedOutline = outer;
        mergedOutline.Freeze();
        interior.Freeze();
        // The snapshot is taken before any slot is modified. Undo swaps it back in and hands the
        // state from that moment to redo.
        var restoreWork = CaptureDeletionState();
        RecordObjectEdit(-1, () =>
        {
            var redoWork = CaptureDeletionState();
            restoreWork();
            return redoWork;
        });
        var item = _recognizedObjects[target];
        SetRecognizedObject(target, item with
        {
            Outline = mergedOutline,
            Rectangle = null,
            RectangleMergePending = false,
            Wave = null,
            HasBuiltShape = true,
            IsGeometricShape = false,
            DiameterAxis = null,
            Label = item.Label with { CircleRadius = 0 },
            Interior = interior,
            InteriorDepths = interiorDepths,
            InteriorOffsets = new Dictionary<int, double>()
        }, true);
        _useMatColor[target] = selected.Any(i => _useMatColor[i]);
        _hiddenObjectFills[target] = false;
        // If no source depth was edited, the target ends up unedited with the default depth of 0.
        _depthWasEdited[target] = sourceDepths.Length == 1;
        _objectDepths[target] = sourceDepths.FirstOrDefault();
        var removed = selected.Skip(1).ToHashSet();
        _frameSelection.Clear();
        // The index passed is the target's position after the removals. Because the target is the
        // lowest selected index, this equals target.
        RemoveObjectSlots(removed, target - removed.Count(i => i < target));
        UpdateButtons();
        _status.Text = $"{selected.Length} Objekte verschmolzen.";
    }

    private int NarrowContourSelection =>
        _frameSelection.Count == 1 ? _frameSelection.Single() : SelectedObject;

    private void FillNarrowPhotoContour()
    {
        int index = NarrowContourSelection;
        if (!_fillNarrowContour.IsEnabled || index < 0 || _corrected is not RectifiedPhoto corrected) return;
        try
        {
            double mmPerPixel = corrected.MmPerPixel;
            PathGeometry? filled = NarrowContourFill.CreateInPhoto(
                BoardRecessProfile.Transform(ObjectOutline(index), ObjectTransform(index).Value),
                mmPerPixel);
            if (filled is null)
            {
                _status.Text = "Keine auffüllbaren Bereiche unter 2,7 mm gefunden.";
                return;
            }
            var photo = new Rect(0, 0, corrected.Image.PixelWidth, corrected.Image.PixelHeight);
            // The image bounds are widened by the same 0.025 mm tolerance, so a fill that only
            // touches the edge within snapping distance is still accepted.
            photo.Inflate(0.025 / mmPerPixel, 0.025 / mmPerPixel);
            if (!photo.Contains(filled.Bounds))
                throw new ArgumentException("Die Auffüllung würde über den Bildrand hinausragen.");
            var original = _recognizedObjects[index];
            var replacement = CreateCutPart(index, filled, 0.025 / mmPerPixel, false, null).Shape;
            // The previous shape and offset are remembered before the replacement, so the edit can
            // be undone.
            RememberShapeEdit(index, original, _objectOffsets[index]);
            SetRecognizedObject(index, replacement with { CutGroupId = original.CutGroupId }, true);
            // The fill was computed with the object's transform already applied. Offset, scale,
            // height ratio and corner radius are reset so that transform is not applied twice.
            _objectOffsets[index] = new(0, 0);
            _objectScales[index] = _heightRatios[index] = 1;
            _cornerRadii[index] = 0;
            DrawRecognizedObjects();
            UpdateButtons();
            _status.Text = "Schmale Bereiche mit gerundeten Übergängen auf 2,7 mm aufgefüllt.";
        }
        catch (ArgumentException exception) { _status.Text = exception.Message; }
        catch (COMException exception) when (exception.HResult == unchecked((int)0x88980004))
        { _status.Text = "Die schmalen Bereiche dieser Kontur konnten nicht aufgefüllt werden."; }
    }

    private bool TryPhotoWaveCut(bool repeated)
    {
        int[] selected = _frameSelection.Count > 0
            ? _frameSelection.ToArray()
            : SelectedObject >= 0 ? [SelectedObject] : [];
        int[] waves = selected.Where(i => _recognizedObjects[i].Wave is not null).ToArray();
        // A wave cut needs exactly one wave and at most one other object. Returning false lets the
        // caller handle the input some other way.
        if (selected.Length > 2 || waves.Length != 1)
            return false;
        // A repeated invocation claims the input but does not cut again.
        if (repeated)
            return true;
        int wave = waves[0];
        double tolerance = 0.025 / _corrected.MmPerPixel;
        // When an original outline and scale are stored, the scale is applied after the object
        // transform; WPF matrices multiply with row vectors. Otherwise the board profile transform
        // is used.
        Geometry Tool(int index) => _recognizedObjects[index].OriginalOutline is Geometry exact && _recognizedObjects[index].OriginalScale is { } scale
            ? ObjectOutline(index).Clone().Transform(ObjectTransform(index).Value * new Matrix(scale.X, 0, 0, scale.Y, 0, 0))
            : BoardRecessProfile.Transform(ObjectOutline(index), ObjectTransform(index).Value);
        try
        {
            Geometry waveTool = Tool(wave);
            // With two objects selected, the other one is the only candidate. Otherwise every
            // object whose frame meets the wave's bounds is considered, or, for objects without an
            // outline, whose transformed label center lies inside those bounds.
            var candidates = (selected.Length == 2 ? selected : Enumerable.Range(0, _recognizedObjects.Count))
                .Where(index => index != wave && (ObjectOutline(index) is Geometry outline
                    ? ObjectFrame(index).IntersectsWith(waveTool.Bounds)
                    : ObjectTransform(index).Value.Transform(_recognizedObjects[index].Label.Position).X >= waveTool.Bounds.Left &&
                      ObjectTransform(index).Value.Transform(_recognizedObjects[index].Label.Position).X <= waveTool.Bounds.Right &&
                      ObjectTransform(index).Value.Transform(_recognizedObjects[index].Label.Position).Y >= waveTool.Bounds.Top &&
                      ObjectTransform(index).Value.Transform(_recognizedObjects[index].Label.Position).Y <= waveTool.Bounds.Bottom))
                .Select(index => (Index: index, Tool: Tool(index)))
                .Take(2)
                .ToArray();
            if (candidates.Length != 1)
            {
                _status.Text = candidates.Length == 0 ? "Lege die Wellenlinie über den zu ersetzenden Objektabschnitt." : "Wähle die Wellenlinie und genau ein Zielobjekt aus.";
                // Returning true means the input was handled, even though only a hint was shown.
                return true;
            }
            var target = candidates[0];
            var part = _recognizedObjects[wave];
            var result = PlanarLineCut.ReplaceWithWave(target.Tool, waveTool, part.Wave!,
                part.Rotation, tolerance);
            CommitCut(target.Index, [CreateCutPart(target.Index, result.Outline, tolerance, false, result.RetainedSource)], null, false, wave);
        }
        catch (ArgumentException exception) { _status.Text = exception.Message; }
        catch (COMException exception) when (exception.HResult == unchecked((int)0x88980004))
        { _status.Text = "Die Kontur konnte an dieser Stelle nicht mit der Wellenlinie geschnitten werden."; }
        return true;
    }

    private void SubtractGeometricShape()
    {
        int selectedIndex = NarrowContourSelection;
        if (selectedIndex < 0 || selectedIndex >= _recognizedObjects.Count)
            return;
        var shape = new GeometryGroup { Transform = ObjectTransform(selectedIndex) };
        shape.Children.Add(ObjectOutline(selectedIndex));
        double snapTolerance = 0.025 / _corrected.MmPerPixel;
        PathGeometry Combine(Geometry first, Geometry second, GeometryCombineMode mode) =>
            Geometry.Combine(first, second, mode, null, snapTolerance, ToleranceType.Absolute);
        int targetIndex = -1;
        PathGeometry? remaining = null;
        try
        {
            for (int index = 0; index < _recognizedObjects.Count; index++)
            {
                // The bounds test is a cheap pre-filter. The intersection area below decides the
                // actual overlap.
                if (index == selectedIndex || !ObjectFrame(index).IntersectsWith(shape.Bounds))
                    continue;
                var target = new GeometryGroup { Transform = ObjectTransform(index) };
                target.Children.Add(ObjectOutline(index));
                // Shapes that only touch along an edge have zero intersection area and do not
                // count as a target.
                if (Combine(target, shape, GeometryCombineMode.Intersect).GetArea() <= 0)
                    continue;
                if (targetIndex >= 0)
                {
                    _status.Text = "Die Form muss genau ein Zielobjekt überlappen.";
                    return;
                }
                targetIndex = index;
                // The selected shape is removed from the target's outline in photo space.
                remaining = Combine(target, shape, GeometryCombineMode.Exclude);
            }
            if (remaining is null || remaining.GetArea() <= 0)
            {
                _status.Text = "Lege die Form so auf ein Objekt, dass ein Teil seiner Fläche übrig bleibt.";
                return;
            }
            // The figure with the largest area is taken as the outer outline. Every other figure
            // must lie inside it as a hole, otherwise the cut would have split the object.
            var outer = remaining.Figures.MaxBy(figure => new PathGeometry([figure.Clone()]).GetArea())!;
            var outerGeometry = new PathGeometry([outer.Clone()]);
            // The same figure instance is found again here, so reference inequality leaves exactly
            // the non-outer figures.
            var holes = remaining.Figures.Where(figure => figure != remaining.Figures.MaxBy(item => new PathGeometry([item.Clone()]).GetArea())).Select(figure => new PathGeometry([figure.Clone()])).ToArray();
            if (!outer.IsClosed || holes.Any(hole => !outerGeometry.FillContains(hole, 0.025, ToleranceType.Absolute)))
            {
                _status.Text = "Der Ausschnitt muss einen zusammenhängenden Außenumriss ergeben.";
                return;
            }
            var original = _recognizedObjects[targetIndex];
            var inverse = ObjectTransform(targetIndex).Value;
            inverse.Invert();
            PathGeometry Target(PathGeometry geometry) => new PathGeometry(geometry.Figures, geometry.FillRule, new MatrixTransform(inverse));
            // Cut the hole from every interior contour and, therefore, every level chosen for
            // this object. The removed shape is waste, so it does not receive its own depth.
            var replacement = new GeometryGroup { FillRule = FillRule.Nonzero };
            var replacementDepths = new Dictionary<int, int>();
            int contourIndex = 0;
            foreach (Geometry contour in InteriorContours(original))
            {
                var shifted = OffsetInterior(targetIndex, contour, original.InteriorOffsets.GetValueOrDefault(contourIndex));
                // Each interior contour is clipped to the remaining area, so no interior survives
                // inside the removed shape. A contour that is split keeps its depth on every
                // piece.
                foreach (var figure in Combine(shifted, remaining, GeometryCombineMode.Intersect).Figures)
                {
                    if (original.InteriorDepths.TryGetValue(contourIndex, out int depth))
                        replacementDepths[replacement.Children.Count] = depth;
                    replacement.Children.Add(Target(new PathGeometry([figure.Clone()])));
                }
                contourIndex++;
            }
            // Holes come after the contour pieces and get no depth entry, so the depth keys
            // recorded above stay valid.
            foreach (var hole in holes)
                replacement.Children.Add(Target(hole));
            replacement.Freeze();
            var restoreWork = CaptureDeletionState();
            RecordObjectEdit(-1, () =>
            {
                var redoWork = CaptureDeletionState();
                restoreWork();
                return redoWork;
            });
            SetRecognizedObject(targetIndex, original with
            {
                Outline = Target(outerGeometry), Rectangle = null, RectangleMergePending = false,
                DiameterAxis = null, Wave = null, OriginalOutline = original.OriginalOutline ?? original.Outline,
                Label = original.Label with { CircleRadius = 0 }, Interior = replacement,
                InteriorDepths = replacementDepths, InteriorOffsets = new Dictionary<int, double>()
            }, true);
            // The removed shape shifts the target down by one when it lies below it. For example,
            // shape 2 and target 5 give a new target index of 4.
            RemoveObjectSlots([selectedIndex], targetIndex - (selectedIndex < targetIndex ? 1 : 0));
            _status.Text = holes.Length > 0 ? "Innenkontur erstellt. Frästiefe in den Objekteigenschaften eingeben." : "Form aus dem Objekt ausgeschnitten.";
            UpdateButtons();
        }
        catch (COMException exception) when (exception.HResult == unchecked((int)0x88980004))
        {
            _status.Text = "Die Form konnte an dieser Stelle nicht ausgeschnitten werden.";
        }
    }

    private bool MergeGeometricShape(int selectedIndex)
    {
        if (selectedIndex < 0 || selectedIndex >= _recognizedObjects.Count)
            return false;
        bool selectedIsShape = _recognizedObjects[selectedIndex].IsGeometricShape;
        int shapeIndex = -1;
        double tolerance = 0.025 / _corrected.MmPerPixel;
        int targetIndex = -1;
        PathGeometry? merged = null;
        try
        {
            for (int index = 0; index < _recognizedObjects.Count; index++)
            {
                // Exactly one side of each pair has to be a geometric shape. When the selection is
                // a shape, every overlapping object is a candidate.
                if (index == selectedIndex || !(selectedIsShape || _recognizedObjects[index].IsGeometricShape))
                    continue;
                var frame = ObjectFrame(index);
                if (!frame.IntersectsWith(ObjectFrame(selectedIndex)))
                    continue;
                int shape = selectedIsShape ? selectedIndex : index;
                int target = selectedIsShape ? index : selectedIndex;
                var shapeGroup = new GeometryGroup { Transform = ObjectTransform(shape) };
                shapeGroup.Children.Add(ObjectOutline(shape));
                var targetGroup = new GeometryGroup { Transform = ObjectTransform(target) };
                targetGroup.Children.Add(ObjectOutline(target));
                var combined = Geometry.Combine(targetGroup, shapeGroup, GeometryCombineMode.Union, null, tolerance, ToleranceType.Absolute);
                if (combined.Figures.Count == 1 && combined.Figures[0].IsClosed && combined.GetArea() > 0)
                {
                    // The merged outline may not use more nodes than the target and the shape had
                    // together.
                    var reduced = MergedContourBudget.Reduce(combined, MergedContourBudget.Count(targetGroup) + MergedContourBudget.Count(shapeGroup), _corrected.MmPerPixel);
                    if (reduced is null)
                    {
                        _status.Text = "Die Verschmelzung würde zusätzliche Stützpunkte erfordern. Die Ausgangsobjekte bleiben erhalten.";
                        return true;
                    }
                    combined = reduced;
                    // A second valid union makes the choice ambiguous. Nothing has been changed
                    // yet, so the method can stop here.
                    if (targetIndex >= 0)
                    {
                        _status.Text = "Mehrere Verbindungen sind möglich. Wähle die gewünschten Objekte mit ↑ und Linksklick aus und drücke Enter.";
                        return true;
                    }
                    targetIndex = target;
                    shapeIndex = shape;
                    var inverse = ObjectTransform(target).Value;
                    inverse.Invert();
                    // The result is moved into the target's local space so the target's existing
                    // transform still applies.
                    combined.Transform = new MatrixTransform(inverse);
                    merged = combined;
                }
            }
        }
        catch (COMException exception) when (exception.HResult == unchecked((int)0x88980004))
        {
            _status.Text = "Die Form konnte nicht mit dem Objekt verbunden werden.";
            return true;
        }
        if (merged is null || merged.Figures.Count != 1 || !merged.Figures[0].IsClosed || merged.GetArea() <= 0)
        {
            if (selectedIsShape)
                _status.Text = "Schiebe die Form auf das Polygon, sodass beide einen geschlossenen Umriss bilden, und drücke Enter.";
            // For a selection that is not a shape, false lets the caller use Enter for something
            // else.
            return selectedIsShape;
        }
        var restoreWork = CaptureDeletionState();
        RecordObjectEdit(-1, () =>
        {
            var redoWork = CaptureDeletionState();
            restoreWork();
            return redoWork;
        });
        merged.Freeze();
        var item = _recognizedObjects[targetIndex];
        SetRecognizedObject(targetIndex, item with
        {
            Outline = merged, Rectangle = null, RectangleMergePending = false,
            Wave = null, HasBuiltShape = true, IsGeometricShape = false, DiameterAxis = null,
            OriginalOutline = item.OriginalOutline ?? item.Outline,
            Label = item.Label with { CircleRadius = 0 }
        }, true);
        // The shape's slot is removed, and the target's index is corrected the same way as in the
        // subtraction.
        RemoveObjectSlots([shapeIndex], targetIndex - (shapeIndex < targetIndex ? 1 : 0));
        UpdateButtons();
        _status.Text = "Geometrische Form mit dem Objekt verschmolzen.";
        return true;
    }

    private void DrawTracePreview()
    {
        _traceNodeMarkers.Data = null;
        _tracePreview.StrokeDashArray = null;
        if (_splineReplacement is not null)
        {
            DrawSplineReplacementPreview();
            return;
        }
        if (_waveStretch is (_, var stretchSelection))
        {
            // Canvas units per view unit, so the gold preview keeps a constant thickness on screen
            // at any zoom.
            double targetScale = _canvas.Width / Math.Max(1, _view.Width);
            _tracePreview.Data = stretchSelection.Preview(4 * targetScale);
            _tracePreview.Fill = null;
            _tracePreview.Stroke = Brushes.Gold;
            _tracePreview.StrokeThickness = 2 * targetScale;
            return;
        }
        if (_waveDrag is (var waveStart, var waveClick) && _waveDraft is not null)
        {
            try
            {
                var (definition, rotation) = PhotoWavePose(
                    (waveStart, waveClick), Mouse.GetPosition(_canvas), Mouse.GetPosition(this));
                // The wave definition is in millimetres. It is scaled to pixels, rotated, and then
                // moved to the drag start, in that order.
                var matrix = new Matrix(1 / _corrected.MmPerPixel, 0, 0, 1 / _corrected.MmPerPixel, 0, 0);
                matrix.Rotate(rotation);
                matrix.Translate(waveStart.X, waveStart.Y);
                _tracePreview.Data = BoardRecessProfile.Transform(
                    ParametricFigureService.Create(definition).Geometry(), matrix);
                _tracePreview.Stroke = Brushes.DodgerBlue;
                _tracePreview.Fill = ShapeYellow;
                _tracePreview.StrokeThickness = 0.3 / _corrected.MmPerPixel;
                UpdatePhotoWaveInfo(definition);
            }
            catch (ArgumentException) { _tracePreview.Data = null; }
            return;
        }
        else
        {
            _tracePreview.Stroke = _traceContour.IsChecked == true ? Brushes.Green : Brushes.DodgerBlue;
            _shapeCornerLabels.Children.Clear();
            _tracePreview.Fill = _buildShape.IsChecked == true ? ShapeYellow : null;
        }
        if (_tracePoints.Count == 0)
            { _tracePreview.Data = null; return; }
        double viewScale = _canvas.Width / Math.Max(1, _view.Width);
        // Without a corrected photo, a scale of 1 avoids a null dereference.
        _tracePreview.StrokeThickness = 0.3 / (_corrected?.MmPerPixel ?? 1);
        // Point tools are a slightly larger 1.35 mm solid control point. Other polyline
        // guide corners use a smaller radius.
        double nodeRadius = FormPointToolActive ? 0.675 / (_corrected?.MmPerPixel ?? 1)
                            : _threePointCurve.IsChecked == true ? ThreePointGripRadius
                            : 1.0 / (2 * (_corrected?.MmPerPixel ?? 1));
        var nodes = new GeometryGroup();
        foreach (var point in _tracePoints)
            nodes.Children.Add(new EllipseGeometry(point, nodeRadius, nodeRadius));
        _traceNodeMarkers.Fill = _tracePreview.Stroke;
        _traceNodeMarkers.Stroke = FormPointToolActive ? Brushes.Black : null;
        _traceNodeMarkers.StrokeThickness = FormPointToolActive ? 0.15 / (_corrected?.MmPerPixel ?? 1) : 0;
        _traceNodeMarkers.Data = nodes;
        // A triangle with two points so far is previewed as its first side.
        if (_buildTriangle.IsChecked == true && _tracePoints.Count == 2)
            _tracePreview.Data = new LineGeometry(_tracePoints[0], _tracePoints[1]);
        else if (_buildCircle.IsChecked == true || IsPolygonToolActive)
            _tracePreview.Data = null;
        else if (_buildShape.IsChecked == true)
        {
            var form = new GeometryGroup { FillRule = FillRule.Nonzero };
            if (_tracePoints.Count >= 3)
                form.Children.Add(CornerShape().Geometry());
            else if (_tracePoints.Count == 2)
                form.Children.Add(new LineGeometry(_tracePoints[0], _tracePoints[1]));
            for (int index = 0; index < _tracePoints.Count; index++)
            {
                var point = _tracePoints[index];
                var label = new TextBlock
                {
                    Text = (index + 1).ToString(),
                    FontSize = 12 * viewScale, FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White, Background = Brushes.MidnightBlue,
                    Padding = new(3 * viewScale, 0, 3 * viewScale, 0)
                };
                label.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
                // Labels are clamped inside the canvas, so corner numbers near the right or top
                // edge stay visible.
                Canvas.SetLeft(label, Math.Clamp(point.X + 5 * viewScale, 0, Math.Max(0, _canvas.Width - label.DesiredSize.Width)));
                Canvas.SetTop(label, Math.Max(0, point.Y - label.DesiredSize.Height - 3 * viewScale));
                _shapeCornerLabels.Children.Add(label);
            }
            _tracePreview.Data = form;
        }
        else
            _tracePreview.Data = BuildTrace(false);
    }
}
