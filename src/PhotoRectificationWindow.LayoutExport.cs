using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Globalization;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private async Task Rectify()
    {
        if (_busy || _original is not { } photo || _corners.Count != 4)
        {
            return;
        }
        _busy = true;
        Redraw();
        _status.Text = "Foto wird entzerrt und für Schwarzweiß aufbereitet …";
        // The corners, size and threshold are copied before the background work so later edits in
        // the UI cannot change the inputs mid-run.
        var corners = _corners.ToArray();
        var width = _width;
        var height = _height;
        var threshold = (int)_threshold.Value;
        try
        {
            var (corrected, prepared) = await Task.Run(() =>
            {
                var rectified = PerspectiveCorrectionService.Rectify(
                    photo,
                    corners,
                    width,
                    height);
                return (rectified, MonochromePhotoService.Prepare(
                    rectified.Image,
                    rectified.MmPerPixel,
                    threshold));
            });
            // The window may have closed while the rectification ran in the background; writing
            // results to an unloaded window is skipped.
            if (!IsLoaded)
                return;
            _corrected = corrected;
            _rejectedFigureContours.Clear();
            // Everything derived from the previous rectified photo (arcs, history, polygons,
            // recognition ids) refers to pixel positions that no longer match, so it is all
            // discarded together.
            _appliedReference = (corners, width, height);
            _recognitionIds.Clear();
            _monochrome = prepared;
            // Begradigungsspuren gehören zum Foto, dessen Perspektive sie maßen.
            _erasures.Clear();
            _openArcs.Clear();
            _mergedArcs.Clear();
            _deletedArcs.Clear();
            _selectedArc = -1;
            _objectHistory.Clear();
            _objectRedo.Clear();
            _draftRedo.Clear();
            ClearPolygons();
            // The threshold slider takes the value chosen by the preparation, so a later preview
            // compares against the same value and does not recompute at once.
            _threshold.Value = prepared.Threshold;
            _thresholdValue.Text = $"{prepared.Threshold}";
            _showCorrected = true;
            _zoom = 1;
            Redraw();
        }
        catch (ArgumentException ex)
        {
            _status.Text = ex.Message;
        }
        finally
        {
            _busy = false;
            UpdateButtons();
        }
    }
    private void UpdatePhotoPreviewVisibility()
    {
        // Das Hauptfenster bleibt geöffnet und legt die Fotoseite nur aus dem
        // sichtbaren Layout. Dann darf die Seite weder Vorschauen neu rechnen
        // noch deren Grafiken unter der Editorarbeitsfläche halten.
        if (!IsVisible)
        {
            SuspendPhotoPreview();
            return;
        }
        if (_original is null)
            return;
        if (!_showCorrected)
        {
            _preview.Source = _original;
        }
        else
        {
            UpdateCorrectedPreview();
            // A preview is only rescheduled if a local recognition is open or the shown mask was
            // made with a different threshold than the slider.
            if (_localRecognition is not null || _monochrome?.Threshold != (int)_threshold.Value)
                _thresholdTimer.Start();
        }
        Fit();
    }

    private void SuspendPhotoPreview()
    {
        _thresholdTimer.Stop();
        _objectRedrawPending = false;
        _localPreviewPending = false;
        // Cancelling a running threshold preview makes its result be dropped; the source is then
        // disposed and recreated by the next preview request.
        _previewCancellation?.Cancel();
        _previewCancellation?.Dispose();
        _previewCancellation = null;
        _preview.Source = null;
        _localMaskPreview.Source = null;
    }

    private CancellationToken PhotoPreviewToken() =>
        (_previewCancellation ??= new()).Token;

    // Die vorberechneten Graustufen bleiben erhalten; jede Vorschau wendet nur
    // die neue Schwelle an.
    private async Task RefreshThresholdPreview()
    {
        // Once objects are recognized, changing the threshold does not recompute the global mask
        // unless the mask is being edited or a local recognition is active.
        if (_recognizedObjects.Count > 0 && _localRecognition is null
            && !GlobalMaskEditing)
            return;
        if (!IsVisible || _updatingPreview || !_showCorrected || _busy
            || _monochrome is not { } prepared || _corrected is not { } corrected)
            return;
        var threshold = (int)_threshold.Value;
        if (threshold == prepared.Threshold)
            return;
        var cancellation = PhotoPreviewToken();
        _updatingPreview = true;
        using var previewActivity =
            OperationActivity.Current.Begin("Schwarzweißvorschau berechnen …");
        try
        {
            var binary = await Task.Run(() => MonochromePhotoService.Binarize(
                corrected.Image,
                prepared.Gray,
                threshold,
                prepared.BorderPixels,
                cancellation), cancellation);
            // The cancellation check also covers a Binarize that ends without throwing after the
            // window was hidden.
            if (cancellation.IsCancellationRequested)
                return;
            // The corrected photo may have been replaced by a new rectification meanwhile; a mask
            // computed from the old one must not be shown.
            if (!IsVisible || !_showCorrected || _localRecognition is not null
                || !ReferenceEquals(_corrected, corrected))
                return;
            _monochrome = prepared with
            {
                Image = binary,
                Threshold = threshold,
            };
            UpdateCorrectedPreview();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        finally
        {
            _updatingPreview = false;
            // The slider may have moved again during the computation; the timer is restarted so
            // the final value still gets a preview.
            if (IsVisible && _showCorrected
                && (_recognizedObjects.Count == 0 || GlobalMaskEditing)
                && _localRecognition is null
                && _monochrome?.Threshold != (int)_threshold.Value)
                _thresholdTimer.Start();
            if (IsVisible)
                UpdateButtons();
        }
    }

    private void ClearPolygons()
    {
        _workflowChoiceMade = false;
        _nextWorkflowButton = null;
        _correctionColorConfirmed = false;
        _wasteReview.IsChecked = false;
        _pixelReviewCompleted = false;
        _keptWasteIds.Clear();
        _pendingAreaReviewIds.Clear();
        CancelLocalRecognition();
        CancelDepthInput();
        _cut = null;
        CancelSmoothingStroke();
        _tracePoints.Clear();
        _openArcs.Clear();
        _tracePreview.Data = null;
        DrawOpenArcs();
        // Neue Binärmaske beginnt eine neue Scanphase. Scan-, Kontur-, Steg- und
        // Grafik-Undo dürfen sich nach Neuscannen oder Schwellwertänderung nicht
        // auf die alte Ausgangslage beziehen.
        _objectRedo.Clear();
        if (_recognizedObjects.Count == 0)
        {
            return;
        }
        _selectedObject = -1;
        _selectedCrossSection.Visibility = Visibility.Collapsed;
        _selectedCrossSectionState = null;
        _frameSelection.Clear();
        _recognizedObjects = [];
        _hiddenObjectFills = [];
        _useMatColor = [];
        _objectOffsets = [];
        _cornerRadii = [];
        _objectIds = [];
        // Only object-related history is dropped; entries without an object id stay undoable.
        _objectHistory.RemoveAll(change => change.ObjectId is not null);
        _objectRedo.Clear();
        _draftRedo.Clear();
        _framedObject = -1;
        _objectScales = [];
        _heightRatios = [];
        _objectDepths = [];
        _depthWasEdited = [];
        _polygonLabels.Children.Clear();
        _objectDrawings.Clear();
        _photoBadgeFonts.Clear();
        _photoBadgeAnchors.Clear();
        _objectHandles.Children.Clear();
        UpdateCorrectedPreview();
        UpdateButtons();
        _status.Text = "Bild geändert. „Vorlage scannen“ aktualisiert die roten Flächen.";
    }

    private int SelectedRecognitionObject
    {
        get
        {
            var index = _frameSelection.Count == 1
                ? _frameSelection.Single() : SelectedObject;
            return index >= 0 && index < _recognizedObjects.Count
                && !_recognizedObjects[index].IsStamp ? index : -1;
        }
    }

    private async Task RecognizePolygons()
    {
        if (_busy)
            return;
        // With a single non-stamp object selected, scanning rescans just that object locally
        // instead of the whole photo. A template's rejected contour is forgotten first so it can
        // be detected again.
        if (_localRecognition is null && _corrected is not null &&
            SelectedRecognitionObject is var requestedIndex and >= 0)
        {
            var item = _recognizedObjects[requestedIndex];
            if (item.IsRecognitionTemplate)
                _rejectedFigureContours.RemoveAll(contour => ReferenceEquals(
                    contour, item.OriginalOutline ?? item.Outline));
            StartLocalRecognition(requestedIndex, null, false,
                item.KeepHandleGapOpen, false);
            // Starting the local recognition can fail and leave no session; then nothing else
            // happens.
            if (_localRecognition is null)
                return;
        }
        if (_localRecognition is not null)
        {
            await ConfirmLocalRecognition();
            return;
        }
        if (!_recognize.IsEnabled || _monochrome is null)
        {
            return;
        }
        // The scan state is captured before any field changes so the scan can be undone as one
        // edit.
        var scanRestore = CaptureRecognitionScanState();
        _busy = true;
        UpdateButtons();
        _status.Text = "Objekte werden erkannt …";
        try
        {
            var ink = CreateInkMask(_monochrome.Image);
            var image = ApplyErasures(_monochrome.Image, default, ink);
            image.Freeze();
            var mmPerPixel = _corrected.MmPerPixel;
            var boardTemplate = IsBoardTemplateMode;
            var rejectedFigures = _rejectedFigureContours.ToArray();
            // The run recognises the objects and applies the rejected figures to each of them.
            var scan = new RecognitionScan { window = this, monochrome = _monochrome, scanRestore = scanRestore };
            var run = new RecognitionRun
            {
                image = image, mmPerPixel = mmPerPixel, boardTemplate = boardTemplate, ink = ink,
                rejectedFigures = rejectedFigures, scan = scan
            };
            var (result, message) = await Task.Run(run.Recognize);
            if (!IsLoaded)
                return;
            SelectedObject = -1;
            _frameSelection.Clear();
            _recognizedObjects = result;
            _correctionColorConfirmed = false;
            _pixelReviewCompleted = false;
            // Only board templates still need the first contour cleanup.
            _initialContourCleanupDone = !boardTemplate;
            var objectCount = result.Count;
            _hiddenObjectFills = new bool[objectCount];
            _useMatColor = new bool[objectCount];
            _objectOffsets = new Vector[objectCount];
            _cornerRadii = [.. result.Select(InitialPhotoCornerRadius)];
            _objectIds = AssignRecognitionIds(result);
            _objectHistory.RemoveAll(change => change.ObjectId is not null);
            _objectRedo.Clear();
            _draftRedo.Clear();
            _objectDepths = [.. result.Select(InitialPhotoDepth)];
            _depthWasEdited = [.. _objectDepths.Select(depth => false)];
            // Objects placed on the board and not selected are left out, so re-exporting only
            // replaces objects the user marked again; stamps, recognition templates and objects
            // still pending area review are never exported.
            _framedObject = -1;
            _objectScales = [.. Enumerable.Repeat(1.0, objectCount)];
            _heightRatios = [.. Enumerable.Repeat(1.0, objectCount)];
            if (_templateLoaded && _articleSize is not null && objectCount > 0)
            {
                // The article size is applied to the object with the longest rectangle side or,
                // without a rectangle, the widest bounds.
                var mainLength = Enumerable.Range(0, objectCount)
                    .MaxBy(index => result[index].Rectangle is { } rectangle
                        ? Math.Max(rectangle.Width, rectangle.Height)
                        : result[index].Outline.Bounds.Width);
                ApplyArticleSize(mainLength);
            }
            SelectedObject = -1;
            _showDimensions.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
            _dimensionVisibility.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
            DrawRecognizedObjects();
            UpdateCorrectedPreview();
            _eraser.IsChecked = false;
            RecordScanEdit(scan.Undo);
            _status.Text = objectCount == 0
                ? "Keine schwarzen Flächen erkannt."
                : $"{objectCount} Objekt(e) markiert · Entzerrtes Originalfoto";
            if (_templateLoaded && _articleSize is { } articleSize && objectCount > 0)
                _status.Text += articleSize.Width is { } articleWidth
                    ? $" · Artikelmaß {articleSize.Length:0.##} × {articleWidth:0.##} mm angewandt."
                    : $" · Artikellänge {articleSize.Length:0.##} mm angewandt.";
            if (message is not null)
                _status.Text += " · " + message;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
            or IndexOutOfRangeException or COMException)
        {
            // Die Erkennung soll auf einzelnen fremden/beschädigten Vorlagen
            // nachvollziehbar scheitern, ohne die zuvor prüfbare Schwarzweiß-
            // vorschau zu verlieren.
            Trace.TraceError("Objekterkennung fehlgeschlagen: {0}", ex);
            if (!IsLoaded)
                return;
            ClearPolygons();
            _status.Text = "Objekterkennung fehlgeschlagen. Die Schwarzweißvorschau ist weiterhin verfügbar.";
        }
        finally
        {
            _busy = false;
            UpdateButtons();
        }
    }

    private double InitialPhotoCornerRadius(BinaryPolygonRecognition.RecognizedObject item)
    {
        return item.Rectangle is { } rectangle
            ? BinaryPolygonRecognition.RectangleCornerRadius(rectangle,
                _corrected!.MmPerPixel)
            : 0;
    }

    private int InitialPhotoDepth(BinaryPolygonRecognition.RecognizedObject item)
    {
        // A measured diameter wins; otherwise the label circle radius in pixels is doubled and
        // converted to millimetres.
        var diameter = item.DetectedDiameterMm
            ?? 2 * item.Label.CircleRadius * _corrected!.MmPerPixel;
        // Rectangles always start at 20 mm. Round objects get a depth from their diameter: up to
        // 13 mm gives 15, under 18 gives 18, up to 25 gives 20, anything larger gives 25. For
        // example, a 16 mm circle starts at 18 mm. No usable diameter gives 0, and the result is
        // capped at the maximum depth.
        var depth = item.Rectangle is not null
            ? 20
            : diameter is > 0
                ? diameter switch
                {
                    <= 13 => 15,
                    < 18 => 18,
                    <= 25 => 20,
                    _ => 25,
                }
                : 0;
        return Math.Min(depth, _maximumDepth);
    }

    private int[] AssignRecognitionIds(
        IReadOnlyList<BinaryPolygonRecognition.RecognizedObject> result)
    {
        var used = new HashSet<int>();
        var ids = new int[result.Count];
        for (var index = 0; index < result.Count; index++)
        {
            // The id key is the flattened original outline, printed with invariant culture, so the
            // same contour keeps its id across rescans and the depths, history and layout links
            // tied to that id stay attached.
            var key = (result[index].OriginalOutline ?? result[index].Outline)
                .GetFlattenedPathGeometry(0.05, ToleranceType.Absolute)
                .ToString(CultureInfo.InvariantCulture);
            if (!_recognitionIds.TryGetValue(key, out var id))
            {
                id = _nextPhotoObjectId++;
                _recognitionIds.Add(key, id);
            }
            // A recognition key may already be taken in this scan, e.g. two identical outlines.
            // The second one then gets a fresh id so every object in the result has a distinct id.
            ids[index] = used.Add(id) ? id : _nextPhotoObjectId++;
        }
        return ids;
    }

    private int[] ExportablePhotoObjects()
    {
        var placed = PlacedPhotoObjectIds?.Invoke();
        var selected = _frameSelection.Count > 0
            ? _frameSelection
            : [SelectedObject];
        return [.. Enumerable.Range(0, _recognizedObjects.Count)
            .Where(index => _useMatColor[index] && !_recognizedObjects[index].IsStamp
                && !_recognizedObjects[index].IsRecognitionTemplate
                && !_pendingAreaReviewIds.Contains(_objectIds[index])
                && (placed?.Contains(_objectIds[index]) != true
                    || selected.Contains(index)))];
    }

    private async void ExportToLayout()
    {
        if (_busy)
            return;
        // A depth still being typed is committed first so the export uses it.
        if (_depthInputObjectIds.Length > 0)
            CommitDepthInput();
        if (_transferPhotoSelection is { } transfer)
        {
            try
            {
                if (transfer(AdditionalPhotoSelection()) is { } message)
                    _status.Text = message;
                else
                    CompletePhotoExport();
            }
            catch (Exception ex) when (ex is ArgumentException or COMException
                { HResult: unchecked((int)0x88980004) })
            {
                _status.Text = "Objekte konnten nicht hinzugefügt werden: " + ex.Message;
            }
            return;
        }
        _busy = true;
        using var activity = OperationActivity.Current.Begin(
            "Objekte zum Board IT Editor übertragen …");
        UpdateButtons();
        try
        {
            // Yielding at render priority lets the busy state and activity text appear before the
            // export blocks the UI thread.
            await Dispatcher.Yield(DispatcherPriority.Render);
            if (ExportLayout is not { } export)
            {
                _status.Text = "Kein Zielboard für den Objekt Export verfügbar. Öffne die Objektbearbeitung vom gewünschten Board aus.";
                return;
            }
            var indices = ExportablePhotoObjects();
            if (indices.Length == 0)
            {
                _status.Text = "Gewünschte bereits übertragene Objekte markieren, um sie im Board zu ersetzen.";
                return;
            }

            var emptyContours = new List<string>();
            var sources = BuildPhotoObjectSources(indices, emptyContours);
            if (sources.Count == 0)
            {
                _status.Text = emptyContours.Count == 0
                    ? "Keine exportierbaren Konturen gefunden."
                    : "Keine gültigen geschlossenen Konturen für "
                        + string.Join(", ", emptyContours) + ".";
                return;
            }

            // A message back from the export target means it refused; the window stays open so the
            // user can react.
            if (export(sources) is { } message)
            {
                _status.Text = message;
                UpdateButtons();
                return;
            }

            // Partly empty exports keep the window open after the notice so the missing objects
            // can be reworked.
            if (emptyContours.Count > 0)
            {
                MessageBox.Show(this, "Keine exportierbare Kontur für "
                    + string.Join(", ", emptyContours) + ".", "Objekt Export",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            CompletePhotoExport();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or COMException)
        {
            _status.Text = "Objekte konnten nicht vollständig übertragen werden: "
                + ex.Message;
        }
        finally
        {
            _busy = false;
            UpdateButtons();
        }
    }

    private List<DetectedObjectViewModel> BuildPhotoObjectSources(
        IEnumerable<int> indices, List<string> emptyContours)
    {
        const double refineTolerance = 0.025;
        var mmPerPixel = _corrected!.MmPerPixel;
        var sourceObjects = new List<DetectedObjectViewModel>(
            _recognizedObjects.Count);
        var scope = new kv { fcz = this, mmPerPixel = mmPerPixel };
        foreach (var i in WithPhotoScanAlternatives(indices))
        {
            var item = _recognizedObjects[i];
            var transform = ObjectTransform(i);
            // Depths that were never edited are passed as 0.
            var depth = _depthWasEdited[i] ? _objectDepths[i] : 0;
            var polygons = new List<ObjectPolygon>();
            // The builder reads each contour in layout space and carries the object's cut data,
            // contour allowance and manual badge placement over to its polygons.
            var builder = new PolygonBuilder { transform = transform, item = item, polygons = polygons, depth = depth };
            var loop = new kw { i = i };
            void AddOutside(Geometry geometry, int? polygonDepth,
                string diagnosticsPrefix)
            {
                builder.Add(geometry, polygonDepth, diagnosticsPrefix, ref scope, ref loop);
            }
            if (item.Label.CircleRadius > 0)
            {
                var circle = ClosedPolyline.CreateCircle(transform.Transform(item.Label.Position),
                    item.Label.CircleRadius * _objectScales[i]);
                polygons.Add(builder.ApplyBadge(
                    new ObjectPolygon(circle, depth)
                    { DetectedDiameterMm = item.DetectedDiameterMm },
                    "main", ref scope, ref loop));
            }
            else if (RoundedRectangle(i) is { } outline)
            {
                polygons.Add(builder.ApplyBadge(new ObjectPolygon(new ClosedPolyline(outline.Vertices.Select(builder.TransformVertex)), depth), "main", ref scope, ref loop));
            }
            else
            {
                try
                {
                    AddOutside(item.Outline, null, "main");
                }
                catch (COMException ex) when (ex.HResult == unchecked((int)0x88980004))
                {
                    Trace.TraceWarning(
                        "Außenkontur beim Objekt Export übersprungen: {0}",
                        ex.Message);
                }
            }
            if (polygons.Count > 0)
            {
                foreach (var (cutout, cutoutIndex) in InteriorContours(item)
                    .Select((geometry, index) => (geometry, index)))
                {
                    var hasCut = item.InteriorDepths.GetValueOrDefault(cutoutIndex);
                    // Through-cuts become separate layout objects. Each must read back as exactly
                    // one valid closed loop, or the whole export fails with an ArgumentException.
                    if (hasCut == PhotoThroughDepth)
                    {
                        var geometry = OffsetInterior(i, cutout,
                            item.InteriorOffsets.GetValueOrDefault(cutoutIndex));
                        var throughLoops = PhotoLayoutContours.Read(geometry,
                            refineTolerance / mmPerPixel);
                        if (throughLoops.Count != 1
                            || !throughLoops[0].Validate(out var throughMessage))
                            throw new ArgumentException(
                                $"Innenkontur {cutoutIndex + 1} von Objekt {i + 1} ergibt keinen gültigen Durchbruch.");
                        sourceObjects.Add(new DetectedObjectViewModel(
                            $"Objekt {i + 1} · Durchbruch {cutoutIndex + 1}",
                            new[] { new ObjectPolygon(throughLoops[0],
                                PhotoThroughDepth) { IsThroughCut = true } },
                            _file, _photoReference, mmPerPixel)
                        { PhotoOrigin = (PhotoSessionId, _objectIds[i]) });
                        continue;
                    }
                    // A pocket is added only with a positive depth at least as deep as the main
                    // outline; shallower or missing depths are skipped.
                    if (!item.InteriorDepths.TryGetValue(cutoutIndex,
                        out var cutoutDepth) || cutoutDepth <= 0 || cutoutDepth < depth)
                    {
                        continue;
                    }
                    try
                    {
                        AddOutside(OffsetInterior(i, cutout,
                            item.InteriorOffsets.GetValueOrDefault(cutoutIndex)),
                            cutoutDepth, $"inner:{cutoutIndex}");
                    }
                    catch (COMException ex) when (ex.HResult == unchecked((int)0x88980004))
                    {
                        Trace.TraceWarning(
                            "Innenkontur beim Objekt Export übersprungen: {0}",
                            ex.Message);
                    }
                }
                sourceObjects.Add(new DetectedObjectViewModel($"Objekt {i + 1}", polygons,
                    _file, _photoReference, mmPerPixel,
                    polygons.Count == 1 ? item.Wave : null)
                {
                    PhotoOrigin = (PhotoSessionId, _objectIds[i]),
                    WaveRotation = item.Wave is null ? 0 : item.Rotation,
                });
            }
            else
                emptyContours.Add($"Objekt {i + 1}");
        }
        return sourceObjects;
    }

    private void CompletePhotoExport()
    {
        _exportedInVisit = true;
        _busy = false;
        // Das Fenster bleibt wiederverwendbar; seine Vorschaubilder werden
        // schon beim Ausblenden freigegeben.
        SuspendPhotoPreview();
        UpdateButtons();
        Hide();
    }

}
