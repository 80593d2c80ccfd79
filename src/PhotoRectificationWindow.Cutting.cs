using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ShadowBoardDesigner.Services;
using static ShadowBoardDesigner.Services.BinaryPolygonRecognition;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window {
    private void CutAt(Point point, bool finish = false) {
        if (_cut is not { } cutState) {
            return;
        }

        if (cutState.First is null) {
            if (finish) {
                // Ein einfacher linker Doppelklick (ohne linkes Ende) beendet eine bereits begonnene
                // Punktejagd. Ohne Start darf er weder einen Punkt noch ein Objekt setzen.
                return;
            }

            _photoCutPoints.Clear();
            _photoCutPoints.Add(point);
            _cut = (-1, point);
            _photoCutTargets = null;
            UpdatePhotoCutPreview(point);
            _status.Text = "Schnittpunkte setzen · innerhalb des Objekts fortsetzen · außen oder mit Enter/Doppelklick abschließen · Strg oder ↑ sperrt X/Y.";
            return;
        }

        UpdatePhotoCutPreview(point);
        cutState = _cut.Value;
        var first = cutState.First!.Value;
        // The constraint is applied after the preview update, so the stored point is locked to the
        // first point's X or Y when the modifier is held.
        if (OrthogonalInput.IsHeld) {
            point = OrthogonalInput.Constrain(point, first, OrthogonalInput.IsHorizontal(point - first));
        }

        // Points closer than 0.01 to the previous one are dropped, so a double click does not add
        // a duplicate point at the same place.
        if (_photoCutPoints.Count == 0 || (point - _photoCutPoints[^1]).Length >= 0.01) {
            _photoCutPoints.Add(point);
        }

        // The point limit is checked after adding, so the 257th point is removed again and the
        // list never holds more than 256.
        if (_photoCutPoints.Count > 256) {
            _status.Text = "Höchstens 256 Schnittpunkte sind möglich.";
            _photoCutPoints.RemoveAt(_photoCutPoints.Count - 1);
            return;
        }

        // A negative target id means no object has been hit yet; the point is only recorded as the
        // new end of the polyline.
        if (cutState.TargetId < 0) {
            _cut = (cutState.TargetId, point);
            _status.Text = "Weitere Schnittpunkte setzen; die Linie muss ein Objekt kreuzen.";
            return;
        }

        // The cut stores the object's id rather than its slot index, because slot indexes shift
        // when objects are removed; if the id is no longer present, the cut is abandoned.
        var index = Array.IndexOf(_objectIds, cutState.TargetId);
        if (index < 0) {
            _cut = null;
            UpdateButtons();
            return;
        }

        var localGeometry = new GeometryGroup { Transform = ObjectTransform(index) };
        localGeometry.Children.Add(ObjectOutline(index));
        _cut = (cutState.TargetId, point);
        if (!finish && localGeometry.FillContains(point)) {
            UpdatePhotoCutPreview(point);
            // Only a point inside the object's filled outline keeps the polyline open; a point
            // outside it, or a finishing click, tries to split the object.
            _status.Text = "Schnittpunkt gesetzt · weitere Punkte, Enter oder linker Doppelklick beendet den Schnitt.";
            return;
        }

        double millimetersPerPixel = _corrected.MmPerPixel;
        // The split tolerance is a fixed 0.025 mm expressed in pixels; at 0.5 mm per pixel that is
        // 0.05 px.
        double tolerance = 0.025 / millimetersPerPixel;
        // The overlap between neighbouring parts is set in millimetres and converted to pixels, so
        // 2 mm at 0.5 mm per pixel becomes 4 px.
        var parts = PlanarLineCut.Split(localGeometry, _photoCutPoints, CutOverlapMm / millimetersPerPixel, tolerance);
        // A null result means the polyline does not yet split the outline into two connected
        // parts; the points and the open cut are kept so more points can be added.
        if (parts is null) {
            _cut = (cutState.TargetId, point);
            UpdatePhotoCutPreview(point);
            _status.Text = "Der Linienzug ergibt noch keine zwei zusammenhängenden Teile. Weitere Punkte setzen oder Esc drücken.";
            return;
        }

        CommitCut(index, parts.Select(part => CreateCutPart(index, part.Outline, tolerance)).ToArray());
        _photoCutPoints.Clear();
    }

    private void UpdatePhotoCutPreview(Point point) {
        if (_cut is not { } cutState || _corrected is null) {
            _photoCutTargets = null;
            _cutPlacement.Clear();
            return;
        }

        if (cutState.First is { } first && OrthogonalInput.IsHeld) {
            point = OrthogonalInput.Constrain(point, first, OrthogonalInput.IsHorizontal(point - first));
        }

        if (cutState.First is { } previewFirst) {
            UpdatePhotoCutTarget(previewFirst, point);
        }

        _cutPlacement.Update(cutState.First, point, 1 / _corrected.MmPerPixel,
            cutState.First is null ? null : _photoCutPoints);
    }

    private CopiedObject CreateCutPart(int index, PathGeometry outline, double tolerance, bool isCutPart = true,
                                       Geometry? retainedSource = null) {
        var item = _recognizedObjects[index];
        var interior = new GeometryGroup { FillRule = FillRule.Nonzero };
        var depths = new Dictionary<int, int>();
        // Each interior contour is offset and clipped to the part, or to the retained source when
        // one is given. Depths are keyed by the position of the clipped figure in the new group,
        // because one contour can produce several figures.
        foreach (var (geometry, number) in InteriorContours(item).Select((geometry, number) => (geometry, number))) {
            foreach (var figure in Geometry.Combine(OffsetInterior(index, geometry, item.InteriorOffsets.GetValueOrDefault(number)),
                     retainedSource ?? outline, GeometryCombineMode.Intersect, null, tolerance,
                     ToleranceType.Absolute).Figures.Where(figure => figure.IsClosed)) {
                if (item.InteriorDepths.TryGetValue(number, out var depth)) {
                    depths[interior.Children.Count] = depth;
                }
                interior.Children.Add(new PathGeometry([figure.Clone()]));
            }
        }

        // Both geometries are frozen before they are stored in the new object, so later edits
        // cannot change a part that has already been committed.
        interior.Freeze();
        outline.Freeze();
        // Produktrand und Innenobjekt werden getrennt weitergepflegt. Ein alter Kreisradius eines
        // großen Rechtecks darf deshalb nicht an einen kleinen Randbereich vererbt werden.
        var label = item.Label with { CircleRadius = 0 };
        return new CopiedObject(new RecognizedObject(label, outline) { Interior = interior, InteriorDepths = depths, IsCutPart = isCutPart || item.IsCutPart,
            // Ein angeklickter Rand muss an seiner ursprünglichen Stelle weiter anklickbar bleiben.
            // Die Zielaufteilung darf daher nicht als neue originale Geometrie gespeichert werden.
            OriginalOutline = item.OriginalOutline ?? item.Outline,
            OriginalInterior = item.OriginalInteriorCaptured ? item.OriginalInterior : item.Interior,
            OriginalInteriorCaptured = true }, default, 1, 1, _hiddenObjectFills[index], _useMatColor[index], _objectDepths[index], _depthWasEdited[index], 0);
    }

    private void CommitCut(int index, IReadOnlyList<CopiedObject> parts, int? arcIndex = null, bool trimBoundary = false, int? waveIndex = null) {
        using var _ = new PhotoRedrawBatch(this);
        var trimSegment = trimBoundary || waveIndex.HasValue;
        var source = _recognizedObjects[index];
        // Shared depths are only worked out for a real split into several parts, and only when the
        // user has set a depth above zero. Boundary trims and wave replacements keep the depth
        // they have.
        if (!trimSegment && parts.Count > 1 && (source.CutGroupId is null || source.CutDepthOffsetMm is not null) && _depthWasEdited[index] && _objectDepths[index] > 0) {
            try {
                double millimetersPerPixel = _corrected.MmPerPixel;
                var matrix = new ScaleTransform(millimetersPerPixel, millimetersPerPixel).Value;
                var transfer = new CutGroupTransfer { matrix = matrix };
                var groupParts = parts.Select(transfer.TransformedOutline).ToArray();
                Guid groupId = source.CutGroupId.GetValueOrDefault();
                // Siblings are computed only when the source already belongs to a depth-offset
                // group, so the new parts are balanced against the other parts of that group.
                int[]? siblingIndexes = source.CutGroupId is null || source.CutDepthOffsetMm is null ? null : Enumerable.Range(0, _recognizedObjects.Count).Where(candidate =>
                    candidate != index && _recognizedObjects[candidate].CutGroupId == groupId &&
                    _recognizedObjects[candidate].CutDepthOffsetMm is not null).ToArray();
                var siblingOutlines = siblingIndexes?.Select(PhotoCutOutlineMm).ToArray();
                var depths = CutSegmentDepths.Calculate(groupParts, -1, _objectDepths[index], _maximumDepth,
                    null, source.CutDepthOffsetMm, siblingOutlines is null ? null : [.. groupParts, .. siblingOutlines], siblingOutlines, siblingIndexes?.Select(candidate => _recognizedObjects[candidate].CutDepthOffsetMm).ToArray());
                // Without shared depths (a part too wide to balance) the parts keep the source depth.
                if (depths is not null)
                    parts = parts.Select((part, number) => part with
                    {
                        Depth = depths[number].Depth, DepthEdited = true,
                        Shape = part.Shape with { CutDepthOffsetMm = depths[number].DepthOffsetMm }
                    }).ToArray();
            } catch (ArgumentException exception) {
                _status.Text = exception.Message;
                return;
            }
        }

        // The state is captured before removal and appending; the undo lambda swaps it with the
        // current state, so each run of undo or redo returns the opposite state.
        var restore = CaptureDeletionState();
        // Parts of an object that was already cut stay in its group. A trim without a group gets
        // no new group.
        Guid? partGroup = _recognizedObjects[index].CutGroupId ?? (trimSegment ? null : Guid.NewGuid());
        var originalId = _objectIds[index];
        // For a wave replacement, both bounding objects are removed, and then the single
        // replacement part is appended.
        RemoveObjectSlots(waveIndex is int lastIndex ? new HashSet<int> { index, lastIndex } : [index], -1);
        foreach (var part in parts) {
            var shape = part.Shape with { CutGroupId = partGroup };
            // Eine Randkorrektur behält die Nummer des Ausgangsobjekts.
            // Neue Schnittteile bekommen dagegen eine neue Objektnummer.
            int addedId = trimSegment ? originalId : _nextPhotoObjectId++;
            AppendTracedOutline(shape, addedId, part);
        }
        // An arc that trimmed the boundary is consumed: it is no longer open nor drawn.
        var merge = new ArcMergeUndo { index = index, owner = this, restore = restore, arcIndex = arcIndex };
        merge.SetConsumed(true);
        RecordObjectEdit(-1, merge.Undo);
        if (!trimSegment) {
            _cut = (-1, null);
        }

        UpdateButtons();
        _status.Text = waveIndex is not null
            ? "Objektabschnitt zwischen den beiden Schnitten durch die Wellenlinie ersetzt."
            : trimBoundary
                ? "Angeklickten Polygonrand durch die Korrekturlinie ersetzt."
                : $"Schnitt mit {CutOverlapMm:0.#} mm Überlappung erstellt. Nächstes Objekt anklicken oder Schneiden beenden.";
        if (!trimSegment && parts.Any(part => part.Shape.CutDepthOffsetMm is not null)) {
            _status.Text += " Frästiefen auf die gemeinsame Mittellinie berechnet.";
        }
    }

    private void RestoreOffsets(Vector[] offsets) {
        _objectOffsets = [.. offsets];
        DrawRecognizedObjects();
    }

    private void CopySelectedObjects() {
        // Ein Klick kopiert (Kontext-)Auswahl; ein Ziehrahmen kopiert alle berührten Objekte.
        _copiedObjects.Clear();
        var indexes = _frameSelection.Count > 0
            ? _frameSelection.OrderBy(index => index).ToArray()
            : [SelectedObject];
        foreach (var index in indexes) {
            _copiedObjects.Add(new CopiedObject(_recognizedObjects[index], _objectOffsets[index], _objectScales[index], _heightRatios[index], _hiddenObjectFills[index], _useMatColor[index], _objectDepths[index], _depthWasEdited[index], _cornerRadii[index]));
        }

        _status.Text = $"{_copiedObjects.Count} Objekt(e) kopiert.";
        UpdateButtons();
    }

    private void PasteCopiedObjects() {
        if (_copiedObjects.Count == 0 || _busy || !_showCorrected) {
            return;
        }

        var restore = CaptureDeletionState();
        // New objects are appended, so the pasted items occupy the slots from this index up to the
        // end.
        int first = _recognizedObjects.Count;
        var display = Rect.Empty;
        foreach (var copy in _copiedObjects) {
            var center = copy.Shape.ScaleCenter;
            var matrix = Matrix.Identity;
            // Scale, rotation and offset are applied in the same order the drawing uses, so the
            // union gives the on-screen bounds of the whole clipboard.
            matrix.ScaleAt(copy.Scale, copy.Scale * copy.HeightRatio, center.X, center.Y);
            matrix.RotateAt(copy.Shape.Rotation, center.X, center.Y);
            matrix.Translate(copy.Offset.X, copy.Offset.Y);
            display.Union(new MatrixTransform(matrix).TransformBounds(copy.Shape.Outline.Bounds));
        }
        // Eine Mehrfachauswahl wird als Einheit zum Zeiger bewegt.
        var shift = _pastePointer.Get() - (display.TopLeft + new Vector(display.Width / 2, display.Height / 2));
        // The pasted group is only clamped inside the canvas along an axis where it fits; a wider
        // or taller group is centred on the pointer without clamping.
        if (display.Width <= _canvas.Width) {
            shift.X = Math.Clamp(shift.X, -display.Left, _canvas.Width - display.Right);
        }
        if (display.Height <= _canvas.Height) {
            shift.Y = Math.Clamp(shift.Y, -display.Top, _canvas.Height - display.Bottom);
        }

        // Each original cut group is mapped to one fresh id, so pasted parts stay grouped with
        // each other and never join the group of the source.
        var groupIds = _copiedObjects.Select(copy => copy.Shape.CutGroupId).OfType<Guid>().Distinct()
            .ToDictionary(group => group, _ => Guid.NewGuid());
        foreach (var copy in _copiedObjects) {
            var shape = copy.Shape with { RectangleMergePending = false, PhotoScanAlternativeId = null,
                CutGroupId = copy.Shape.CutGroupId is { } group ? groupIds[group] : null };
            AppendTracedOutline(shape, _nextPhotoObjectId++, copy with { Offset = copy.Offset + shift });
        }
        // A single pasted object stays selected by the append; several are frame-selected together
        // instead.
        if (_copiedObjects.Count > 1) {
            SelectedObject = -1;
            _framedObject = -1;
            for (int index = first; index < _recognizedObjects.Count; index++) {
                _frameSelection.Add(index);
            }
            DrawRecognizedObjects();
        }

        RecordObjectEdit(-1, () => {
            var undo = CaptureDeletionState();
            restore();
            return undo;
        });
        _status.Text = $"{_copiedObjects.Count} Objekt(e) eingefügt.";
        UpdateButtons();
    }

    private void AppendTracedOutline(RecognizedObject item, int id, CopiedObject? copy = null) {
        var old = _recognizedObjects;
        // Every per-object array grows by exactly one entry, so all of them stay aligned with the
        // object list by index.
        _recognizedObjects = [.. old, item];
        _objectIds = [.. _objectIds, id];
        _objectOffsets = [.. _objectOffsets, copy?.Offset ?? default];
        _objectScales = [.. _objectScales, copy?.Scale ?? 1];
        _heightRatios = [.. _heightRatios, copy?.HeightRatio ?? 1];
        _hiddenObjectFills = [.. _hiddenObjectFills, copy?.Hidden ?? false];
        // Objects without copied settings default to mat colour, no depth and no depth edit.
        _useMatColor = [.. _useMatColor, copy?.MatColor ?? true];
        _objectDepths = [.. _objectDepths, copy?.Depth ?? 0];
        _depthWasEdited = [.. _depthWasEdited, copy?.DepthEdited ?? false];
        _cornerRadii = [.. _cornerRadii, copy?.Radius ?? 0];
        _framedObject = _recognizedObjects.Count - 1;
        SelectedObject = _framedObject;
        UpdateCorrectedPreview();
    }

}
