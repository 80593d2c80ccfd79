using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PdfSharp.Drawing;
using ShadowBoardDesigner.Services;
using IOPath = System.IO.Path;
using MessageBox = System.Windows.MessageBox;

namespace ShadowBoardDesigner;

sealed partial class PhotoRectificationWindow : Window
{
    async void CleanRecognizedContours()
    {
        if (_busy || !_showCorrected || _corrected is not { } photo || _localRecognition is not null) return;
        if (_depthInputObjectIds.Length > 0) CommitDepthInput();
        var original = _recognizedObjects;
        _busy = true;
        UpdateButtons();
        _status.Text = "Kerben und Schlitze der vorhandenen Objekte bereinigen …";
        using var activity = OperationActivity.Current.Begin("Vorhandene Objektkonturen bereinigen …");
        try
        {
            // Circles, rectangles, waves and geometric shapes carry parametric geometry that
            // freehand contour cleaning would destroy, so only traced outlines are queued.
            var jobs = Enumerable.Range(0, original.Count)
                .Where(index => original[index].Label.CircleRadius <= 0 && original[index].Rectangle is null &&
                                original[index].Wave is null && !original[index].IsGeometricShape)
                .Select(index =>
                {
                    // Cleaning works in photo pixels so that MmPerPixel applies directly; the pose
                    // is inverted afterwards so results can be mapped back into board coordinates.
                    var pose = ObjectTransform(index).Value;
                    var outline = BoardRecessProfile.Transform(original[index].Outline, pose);
                    // Freezing makes the geometry usable from the Task.Run worker thread below.
                    outline.Freeze();
                    var recognitionOutline = original[index].OriginalOutline is { } originalOutline
                        ? BoardRecessProfile.Transform(originalOutline, pose)
                        : null;
                    recognitionOutline?.Freeze();
                    // Inverted only after both outlines were transformed; inverting earlier would
                    // map them the wrong way.
                    pose.Invert();
                    return (index, outline, recognitionOutline, pose);
                })
                .ToArray();
            if (jobs.Length == 0)
            {
                _status.Text = "Keine bereinigbaren Objektkonturen vorhanden.";
                return;
            }
            var cleaned = await Task.Run(() =>
            {
            var result = new List<(int Index, Geometry Outline)>();
            foreach (var job in jobs)
            {
                var keepOpen = original[job.index].KeepHandleGapOpen;
                // When the handle gap must stay open, no closure is attempted; otherwise the
                // original recognition outline is preferred as the reference and a fresh jaw
                // closure is only the fallback.
                var restored = keepOpen || job.recognitionOutline is null
                    ? null
                    : ToolJawClosure.RestoreHandleClosure(job.outline, job.recognitionOutline, photo.MmPerPixel);
                if (!keepOpen && restored is null) restored = ToolJawClosure.Create(job.outline, photo.MmPerPixel);
                var closedMouths = ToolJawClosure.CloseToolMouths(restored ?? job.outline, photo.MmPerPixel);
                // Each stage keeps the previous result when it returns null, so restored stays
                // null only if no stage changed anything.
                restored = closedMouths ?? restored;
                try
                {
                    // A failing narrow-spot fill only skips that step for this object; the other
                    // jobs still run.
                    restored = NarrowContourFill.CreateInPhoto(restored ?? job.outline, photo.MmPerPixel) ?? restored;
                }
                catch (ArgumentException exception)
                {
                    Trace.TraceWarning("Schmalstellen dieses Objekts nicht ergänzt: {0}", exception.Message);
                }
                var bounded = restored ?? job.outline;
                var reduced = LocalContourNodeReduction.Apply(bounded, photo.MmPerPixel);
                // Node reduction signals "no change" by returning the same instance, so a new
                // PathGeometry is built only for a real reduction.
                if (!ReferenceEquals(reduced, bounded)) restored = PathGeometry.CreateFromGeometry(reduced);
                if (restored is not null)
                { var boardOutline = BoardRecessProfile.Transform(restored, job.pose); boardOutline.Freeze(); result.Add((job.index, boardOutline)); }
            }
            return result;
            });
            // The await may return after the photo was replaced, the object list edited or the
            // window closed; the cleaned outlines then refer to stale indices and poses, so they
            // are dropped rather than merged.
            if (_closed || !ReferenceEquals(photo, _corrected) || !ReferenceEquals(original, _recognizedObjects)) return;
            if (cleaned.Count == 0) { _status.Text = "Keine weiteren schließbaren Kerben oder Schlitze gefunden."; return; }
            var restore = CaptureDeletionState();
            var next = original.ToArray();
            foreach (var (index, outline) in cleaned)
            {
                var previous = original[index];
                // The first-ever outline and interior are kept on repeated cleanings, so a later
                // restore still reaches the recognised shape.
                next[index] = previous with { Outline = outline,
                    OriginalOutline = previous.OriginalOutline ?? previous.Outline,
                    OriginalInterior = previous.OriginalInteriorCaptured ? previous.OriginalInterior : previous.Interior,
                    OriginalInteriorCaptured = true };
            }
            _recognizedObjects = next;
            // The undo entry captures the redo state at undo time and then restores the snapshot
            // taken before the list was replaced.
            RecordObjectEdit(-1, () => { var redo = CaptureDeletionState(); restore(); return redo; });
            using (new PhotoRedrawBatch(this)) { DrawRecognizedObjects(); UpdateCorrectedPreview(); }
            _status.Text = $"{cleaned.Count} vorhandene Objektkontur(en) bereinigt · ohne erneute Bilderkennung.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or COMException)
        {
            // Clearing this flag lets the initial automatic cleanup be attempted again after a
            // failure.
            _initialContourCleanupDone = false;
            _status.Text = "Konturbereinigung nicht übernommen: " + exception.Message;
        }
        finally { _busy = false; if (!_closed) UpdateButtons(); }
    }

    void ShowPhotoClipboardMenu(int index)
    {
        if (_busy || !_showCorrected) return;
        /* Standardkontextmenü eines Arbeitsbilds: Kopieren, Einfügen, dann
        (nur auf einem Objekt) die zu diesem Objekt passenden Flächenwerkzeuge. */
        if (index >= 0 && SelectedObject != index && !_frameSelection.Contains(index))
        {
            // Right-clicking an unselected object selects it alone, so the menu entries act on the
            // clicked object and not on a previous selection.
            _frameSelection.Clear(); SelectedObject = _framedObject = index; DrawRecognizedObjects(); UpdateButtons();
        }
        var menu = new ContextMenu { PlacementTarget = _canvas, Placement = PlacementMode.MousePoint };
        var entries = new ObjectContextMenu { owner = this, index = index, menu = menu };
        entries.AddItem("Kopieren", CopySelectedObjects, _copyObject.IsEnabled, "Strg+C");
        entries.AddItem("Einfügen", PasteCopiedObjects, _pasteObject.IsEnabled, "Strg+V");
        if (index >= 0)
        {
            menu.Items.Add(new Separator());
            entries.AddItem("Bereich erneut erkennen", entries.BeginRegionCorrection, true);
            entries.AddItem("Als Pixelrest vormerken", entries.ReviewRecognition, true);
            var menuObject = _recognizedObjects[index];
            // The handle-gap option only affects freehand tool contours, matching the filter used
            // when cleaning.
            if (!menuObject.IsGeometricShape && !menuObject.IsStamp && menuObject.Label.CircleRadius <= 0 && menuObject.Rectangle is null)
            {
                var keepOpen = new MenuItem { Header = "Kehle öffnen", IsCheckable = true, IsChecked = menuObject.KeepHandleGapOpen,
                    HeaderTemplate = (DataTemplate)FindResource("ActionContentTemplate") };
                // The object stays selected while the menu is open, so the option is applied to it
                // by recognising it again with the handle gap kept open or closed.
                keepOpen.Click += new KeepOpenToggle { keepOpen = keepOpen, menu = entries }.OnClick;
                menu.Items.Add(keepOpen);
            }
        }
        menu.IsOpen = true;
    }

    void InitializeOpeningClosure()
    {
        InitializeConvexClosure();
        _closeOpening.Checked += (_, _) =>
        {
            ResetOpeningStart(); _canvas.Focus();
            _status.Text = "Konkav schließen · erste Seite der Öffnung links anklicken · Fangpunkte 1,5 mm.";
        };
        _closeOpening.Unchecked += (_, _) => { ResetOpeningStart(); _manualConvexOpening = false; _closeOpening.Content = "Konkav schließen"; };
    }

    void ResetOpeningStart() { _openingStart = null; _openingStartMarker.Data = null; }

    Point FindOpeningSnap(Point pointer, out int target)
    {
        // 0.75 mm expressed in pixels as a radius, i.e. the 1.5 mm capture diameter named in the
        // status text; at 0.1 mm/px this is 7.5 px.
        var range = 0.75 / (_corrected?.MmPerPixel ?? 1);
        var snap = new ContourSnap(pointer, range);
        // After the first click, snapping is restricted to the object that holds the start point;
        // that object is looked up by id because indices can shift.
        var onlyObject = _openingStart is var (objectId, _) ? Array.IndexOf(_objectIds, objectId) : -1;
        // If the start object has disappeared, the pending start is discarded instead of snapping
        // to another object.
        if (onlyObject < 0 && _openingStart is not null) { ResetOpeningStart(); target = -1; return pointer; }
        for (var index = 0; index < _recognizedObjects.Count; index++)
        {
            if (onlyObject >= 0 && index != onlyObject) continue;
            if (!PhotoObjectVisibleInReview(index) || _recognizedObjects[index].IsStamp) continue;
            // The inflated frame is a quick reject, so only outlines near the pointer get the
            // costlier nearest-point search.
            var frame = ObjectFrame(index); frame.Inflate(range, range);
            if (frame.Contains(pointer)) snap.Consider(BoardRecessProfile.Transform(ObjectOutline(index),
                ObjectTransform(index).Value), default, index);
        }
        target = snap.Owner is int owner ? owner : -1;
        return snap.Position;
    }

    async void CloseOpeningAt(Point pointer)
    {
        if (_busy || _localRecognition is not null || _corrected is not { } photo) return;
        try
        {
            var pointerMillimeters = Clamp(pointer);
            var start = FindOpeningSnap(pointerMillimeters, out var index);
            if (index < 0) { _status.Text = "Keine Kontur im 1,5-mm-Fangpunkt. Eine Seite der Öffnung anklicken."; return; }
            if (_openingStart is not var (objectId, first))
            {
                SelectedObject = index;
                _openingStart = (_objectIds[index], start);
                _openingStartMarker.Data = new EllipseGeometry(start, 0.7 / photo.MmPerPixel, 0.7 / photo.MmPerPixel);
                _openingStartMarker.StrokeThickness = 0.1 / photo.MmPerPixel;
                _canvas.Focus();
                _status.Text = "Zweite Seite derselben Öffnung links anklicken. Der Bogen wird sofort mit dem Objekt verschmolzen.";
                return;
            }
            var chord = start - first;
            // The opening must span at least 2 mm; the small epsilon keeps exactly 2 mm from
            // failing through rounding.
            if (chord.Length * photo.MmPerPixel + 1e-9 < 2) { _status.Text = "Konkav schließen ist ab 2 mm Öffnungsbreite möglich. Eine weiter entfernte gegenüberliegende Konturseite wählen."; return; }
            var previous = _recognizedObjects[index];
            var pose = ObjectTransform(index).Value;
            var outline = BoardRecessProfile.Transform(ObjectOutline(index), pose); outline.Freeze();
            _busy = true; UpdateButtons();
            using (OperationActivity.Current.Begin("Öffnung mit Kreisbogen schließen …"))
            {
                _status.Text = "Öffnung berechnen … nach spätestens 15 Sekunden wird abgebrochen.";
                // The tolerance 0.025 mm is passed in pixels, like every length given to the
                // calculation.
                var result = await StampProcess.CalculateOpening(outline, first, start, 0.025 / photo.MmPerPixel, photo.MmPerPixel, _manualConvexOpening);
                var targetIndex = Array.IndexOf(_objectIds, objectId);
                // The result only applies if the same object, in the same pose, is still present
                // after the await; otherwise it would overwrite a newer edit.
                if (_closed || !ReferenceEquals(photo, _corrected) || targetIndex < 0 ||
                    !ReferenceEquals(previous, _recognizedObjects[targetIndex]) || ObjectTransform(targetIndex).Value != pose)
                { return; }
                pose.Invert();
                var board = BoardRecessProfile.Transform(result.Outline, pose); board.Freeze();
                RememberShapeEdit(targetIndex, previous, _objectOffsets[targetIndex]);
                // The merged arc makes the shape freehand, so rectangle, wave, circle and
                // detected-diameter data no longer describe it and are cleared.
                SetRecognizedObject(targetIndex, previous with { Outline = board,
                    OriginalOutline = previous.OriginalOutline ?? previous.Outline,
                    Rectangle = null, RectangleMergePending = false, Wave = null, Label = previous.Label with { CircleRadius = 0 },
                    DetectedDiameterMm = null, DiameterAxis = null }, true);
                ResetOpeningStart();
                DrawRecognizedObjects();
                _status.Text = $"Öffnung {(_manualConvexOpening ? "konvex" : "konkav")} mit Kreisbogen R{result.Radius * photo.MmPerPixel:0.##} geschlossen · Rückgängig möglich · nächste Öffnung wählen.";
            }
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or COMException or IOException or
                                              UnauthorizedAccessException or Win32Exception or JsonException)
        {
            _status.Text = "Öffnung nicht geschlossen: " + exception.Message;
        }
        finally
        {
            _busy = false;
            // UpdateButtons can overwrite the status line, so the result message is saved and
            // written back.
            if (!_closed) { var message = _status.Text; UpdateButtons(); _status.Text = message; }
        }
    }

    /// <summary>
    /// Half the grip diameter converted from millimetres to photo pixels.
    /// </summary>
    double ThreePointGripRadius => ThreePointGripDiameterMm / (2 * (_corrected?.MmPerPixel ?? 1));

    /// <summary>
    /// The view/canvas width ratio keeps the snap radius the same on screen at any zoom level.
    /// </summary>
    Point FindThreePointCurveSnap(Point point, out int target, int onlyObject = -1) =>
        FindCorrectionSnap(point, out target, onlyObject, ThreePointGripRadius *
            Math.Max(1, _view.Width) / Math.Max(1, _canvas.Width));

    Point FindTraceContourSnap(Point point, out int target, int onlyObject = -1) =>
        FindCorrectionSnap(point, out target, onlyObject,
            0.75 / (_corrected?.MmPerPixel ?? 1) * Math.Max(1, _view.Width) / Math.Max(1, _canvas.Width));

    void InitializeConstructionAnchor()
    {
        _constructionAnchorTimer.Tick += (_, _) => { _constructionAnchorTimer.Stop(); UpdateConstructionAnchor(); };
        // Registered with handledEventsToo so the anchor follows the mouse even when other
        // handlers mark the move as handled.
        _canvas.AddHandler(Mouse.MouseMoveEvent, new MouseEventHandler((_, _) => QueueConstructionAnchor()), true);
        _canvas.MouseEnter += (_, _) => QueueConstructionAnchor();
        _canvas.MouseLeave += (_, _) => ClearConstructionAnchor();
        foreach (var tool in new ToggleButton[] { _repairContour, _traceContour, _threePointCurve, _closeOpening })
        { tool.Checked += (_, _) => QueueConstructionAnchor(); tool.Unchecked += (_, _) => UpdateConstructionAnchor(); }
        IsVisibleChanged += (_, _) => { if (!IsVisible) ClearConstructionAnchor(); };
        Closed += (_, _) => ClearConstructionAnchor();
    }

    void ClearConstructionAnchor() { _constructionAnchorTimer.Stop(); _constructionAnchor.Data = null; }

    void QueueConstructionAnchor()
    {
        if (!IsVisible || !_showCorrected || _busy || _localRecognition is not null ||
            _wasteReview.IsChecked.GetValueOrDefault() ||
            !(_repairContour.IsChecked.GetValueOrDefault() || _traceContour.IsChecked.GetValueOrDefault() ||
              _threePointCurve.IsChecked.GetValueOrDefault() || _closeOpening.IsChecked.GetValueOrDefault()))
        { ClearConstructionAnchor(); return; }
        // Restarting the timer on every move is avoided; it fires at most once per interval and
        // then stops itself.
        if (!_constructionAnchorTimer.IsEnabled) _constructionAnchorTimer.Start();
    }

    void UpdateConstructionAnchor()
    {
        if (!IsVisible || !_showCorrected || _corrected is not { } photo || _busy || !_canvas.IsMouseOver ||
            _localRecognition is not null || _wasteReview.IsChecked.GetValueOrDefault() ||
            !(_repairContour.IsChecked.GetValueOrDefault() || _traceContour.IsChecked.GetValueOrDefault() ||
              _threePointCurve.IsChecked.GetValueOrDefault() || _closeOpening.IsChecked.GetValueOrDefault()))
        { ClearConstructionAnchor(); return; }
        var pointer = Clamp(Mouse.GetPosition(_canvas));
        var visible = false;
        try
        {
            if (_closeOpening.IsChecked.GetValueOrDefault())
            {
                pointer = FindOpeningSnap(pointer, out var openingTarget);
                visible = openingTarget >= 0;
            }
            else if (_repairContour.IsChecked.GetValueOrDefault())
            {
                var anchors = _repairPoints;
                // While a repair is in progress the marker stays on the last placed point instead
                // of snapping.
                if (anchors is not null && anchors.Count > 0) pointer = anchors[^1];
                else
                {
                    var start = FindRepairStart(pointer, out var repairTarget);
                    visible = start.HasValue && repairTarget >= 0;
                    if (start.HasValue) pointer = start.Value;
                }
            }
            else
            {
                // Die Vorschau muss derselben Laufkontur folgen, die beim nächsten Punkt übernommen wird.
                int curveTarget;
                pointer = _threePointCurve.IsChecked.GetValueOrDefault()
                    ? FindThreePointCurveSnap(pointer, out curveTarget,
                        _tracePoints.Count == 0 ? -1 : SelectedObject)
                    : FindTraceContourSnap(pointer, out curveTarget,
                        _tracePoints.Count == 0 ? -1 : SelectedObject);
                visible = curveTarget >= 0;
            }
            // Blue marks a pointer that snapped to a contour, gold one that did not.
            _constructionAnchor.Fill = visible ? Brushes.DeepSkyBlue : Brushes.Gold;
            var gripDiameter = _repairContour.IsChecked.GetValueOrDefault() ? 2 : ThreePointGripDiameterMm;
            _constructionAnchor.StrokeThickness = 0.1 / photo.MmPerPixel;
            // The stroke thickness is subtracted so the outer edge of the ring matches the grip
            // diameter.
            var radius = (gripDiameter - 0.1) / (2 * photo.MmPerPixel);
            _constructionAnchor.Data = new EllipseGeometry(pointer, radius, radius);
        }
        catch (COMException)
        {
            _constructionAnchor.Data = null;
        }
    }

    Point? FindRepairStart(Point point, out int target)
    {
        target = HitRecognizedObject(point);
        // If the pointer misses every object, the search falls back to the selected object so a
        // repair can start just outside its fill.
        if (target < 0 && SelectedObject >= 0 && SelectedObject < _recognizedObjects.Count) target = SelectedObject;
        if (target < 0 || _corrected is null) return null;
        var outline = BoardRecessProfile.Transform(ObjectOutline(target), ObjectTransform(target).Value);
        return LocalCenterlineSnap.Find(outline, point, _corrected.MmPerPixel, 1.35);
    }

    bool ContourNodeToolActive => _insertContourNode.IsChecked.GetValueOrDefault() || _deleteContourNode.IsChecked.GetValueOrDefault();

    void InitializeContourNodeTools(ToggleButton[] editTools)
    {
        foreach (var tool in editTools.Append(_roundCorner))
        tool.Checked += (_, _) =>
        {
            if (!ReferenceEquals(tool, _insertContourNode)) _insertContourNode.IsChecked = false;
            if (!ReferenceEquals(tool, _deleteContourNode)) _deleteContourNode.IsChecked = false;
            if (!ReferenceEquals(tool, _insertContourNode) && !ReferenceEquals(tool, _deleteContourNode)) return;
            foreach (var other in editTools.Where(other => !ReferenceEquals(other, tool))) other.IsChecked = false;
            _cut = null;
            _status.Text = ReferenceEquals(tool, _insertContourNode)
                ? "Konturlinie anklicken, um einen Knoten einzufügen · Esc beendet das Werkzeug."
                : "Vorhandenen Knoten mit links anklicken, um ihn zu löschen · Esc beendet das Werkzeug.";
            _canvas.Focus(); UpdateButtons(); DrawRecognizedObjects();
        };
    }

    void EditContourNode(Point point)
    {
        if (_corrected is null) return;
        var delete = _deleteContourNode.IsChecked.GetValueOrDefault();
        var node = ContourNodeHitRadius;
        var target = -1;
        // Deleting snaps to an existing knot; inserting snaps to any point on the line within 8
        // units.
        if (delete) point = FindEditableContourKnot(point, node, out target);
        else FindCorrectionSnap(point, out target, -1, 8);
        if (target < 0)
        {
            SelectedObject = HitRecognizedObject(point); DrawRecognizedObjects();
            _status.Text = delete ? "Einen markierten Stützpunkt anklicken." : "Eine Konturlinie anklicken.";
            return;
        }
        SelectedObject = target;
        var previous = _recognizedObjects[target];
        // Full circles are parametric; editing their nodes is refused and the diameter is edited
        // elsewhere.
        if (previous.Label.CircleRadius > 0) { DrawRecognizedObjects(); _status.Text = "Bei einem Vollkreis lässt sich der Durchmesser im Eigenschaftsfenster ändern."; return; }
        var edited = PhotoContourNodes.Edit(ObjectOutline(target), ObjectTransform(target).Value, point, node,
            0.025 / _corrected.MmPerPixel, delete, out var message);
        if (edited is not null) { RememberShapeEdit(target, previous, _objectOffsets[target]);
            SetRecognizedObject(target, previous with { Outline = edited, Rectangle = null, RectangleMergePending = false,
                Wave = null, OriginalOutline = previous.OriginalOutline ?? previous.Outline }, true); }
        DrawRecognizedObjects(); UpdateButtons(); _status.Text = message;
    }

    double ContourNodeHitRadius
    {
        get {
            var scale = _canvas.Width / Math.Max(1, _view.Width);
            // At least 8 screen pixels, or half a millimetre plus 2 screen pixels when that is
            // larger, so knots stay hittable at any zoom and resolution.
            return Math.Max(8 * scale, 1 / (2 * (_corrected?.MmPerPixel ?? 1)) + 2 * scale);
        }
    }

    Point FindEditableContourKnot(Point point, double reach, out int objectIndex)
    {
        objectIndex = -1;
        var result = point;
        var limit = reach * reach;
        var selected = SelectedObject;
        // The selected object is searched first so its knots win over overlapping neighbours.
        foreach (var index in Enumerable.Range(0, _recognizedObjects.Count).OrderBy(value => value == selected ? 0 : 1))
        {
            // Objects with hidden fills are skipped; their knots are not offered for deletion.
            if (_hiddenObjectFills[index]) continue;
            var region = ObjectFrame(index); region.Inflate(reach, reach);
            if (!region.Contains(point)) continue;
            var transform = ObjectTransform(index);
            foreach (var localKnot in PhotoContourNodes.BoundaryKnots(ObjectOutline(index),
                0.025 / (_corrected.MmPerPixel * _objectScales[index] * Math.Max(1, _heightRatios[index]))))
            {
                var knot = transform.Transform(localKnot);
                var distance = (knot - point).LengthSquared;
                if (distance > limit) continue;
                // The limit shrinks to the best distance found, so later knots must be strictly
                // closer.
                limit = distance; result = knot; objectIndex = index;
            }
            // A hit on the selected object ends the search; other objects are only tried if it had
            // none in reach.
            if (index == selected && objectIndex == selected) break;
        }
        return result;
    }

    void InitializeConvexClosure()
    {
        _convexClose.Click += async (_, _) => await CloseSelectedConvexMouths();
        PreviewKeyDown += async (_, args) =>
        {
            // Key repeats and typing in text boxes must not trigger the convex closure.
            if (args.Key != Key.F9 || args.IsRepeat || args.OriginalSource is TextBoxBase ||
                !_convexClose.IsEnabled) return;
            args.Handled = true;
            await CloseSelectedConvexMouths();
        };
    }
}
