using System.Windows;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow
{
    /// <summary>
    /// Loads a saved photo edit (the inverse of CapturePhotoEdit): photo, reference, corners,
    /// applied calibration, mask strokes, the objects with their per-object values, open arcs,
    /// article template and board values, then builds the editor and shows the saved view. The
    /// file at path holds the images, so later saves can reuse them there.
    /// </summary>
    internal void RestorePhotoEdit(PhotoEditStorage.Loaded loaded, string path)
    {
        var state = loaded.State;
        PhotoSessionId = state.SessionId;
        _photoEditPath = path;
        _file = loaded.SourcePath;
        _sourceName = state.SourceName;
        _photoReference = state.Reference;
        _original = loaded.Original;
        _corrected = loaded.Corrected;
        _monochrome = loaded.Monochrome;
        _savedPhotoOriginal = loaded.Original;
        _savedPhotoCorrected = loaded.Corrected?.Image;
        _savedPhotoImagePath = path;
        _corners.Clear();
        _corners.AddRange(state.Corners.Select(ReadPoint));
        _width = state.Width;
        _height = state.Height;
        _appliedReference = state.Applied is { } applied
            ? ([.. applied.Corners.Select(ReadPoint)], applied.Width, applied.Height)
            : null;
        _zoom = state.Zoom is > 0 and < double.PositiveInfinity ? state.Zoom : 1;
        _measuredPhotoSlot = state.MeasuredSlot;
        _eraserSize.Value = state.EraserSize;
        _threshold.Value = state.Threshold;
        _thresholdValue.Text = $"{state.Threshold}";

        // The strokes were stored oldest first; pushing them in that order rebuilds the stack.
        _erasures.Clear();
        foreach (var stroke in state.Erasures)
            _erasures.Push([.. stroke.Select(mark => (ReadPoint(mark.Center), mark.Radius, mark.Black))]);
        _openArcs.Clear();
        _openArcs.AddRange(state.Arcs.Select(arc => (ReadPoint(arc.Start), ReadPoint(arc.Middle), ReadPoint(arc.End))));
        _mergedArcs.Clear();
        _mergedArcs.UnionWith(state.MergedArcs);
        _deletedArcs.Clear();
        _deletedArcs.UnionWith(state.DeletedArcs);
        _selectedArc = -1;
        _nextPhotoObjectId = state.NextId;
        _recognitionIds.Clear();
        foreach (var (key, id) in state.RecognitionIds)
            _recognitionIds[key] = id;

        var items = state.Items;
        _recognizedObjects = [.. items.Select(item => RestoreShape(item.Shape))];
        _objectIds = [.. items.Select(item => item.Id)];
        _objectOffsets = [.. items.Select(item => (Vector)ReadPoint(item.Offset))];
        _objectScales = [.. items.Select(item => item.Scale)];
        _heightRatios = [.. items.Select(item => item.HeightRatio)];
        _hiddenObjectFills = [.. items.Select(item => item.Hidden)];
        _useMatColor = [.. items.Select(item => item.MatColor)];
        _objectDepths = [.. items.Select(item => item.Depth)];
        _depthWasEdited = [.. items.Select(item => item.DepthEdited)];
        _cornerRadii = [.. items.Select(item => item.Radius)];
        _photoBadgeFonts.Clear();
        _photoBadgeAnchors.Clear();
        foreach (var item in items)
        {
            if (item.BadgeFonts is { } fonts) _photoBadgeFonts[item.Id] = new(fonts);
            if (item.BadgeAnchors is { } anchors) _photoBadgeAnchors[item.Id] = new(anchors);
        }
        _objectHistory.Clear();
        _objectRedo.Clear();
        _draftRedo.Clear();
        _frameSelection.Clear();
        _framedObject = -1;
        _selectedObject = -1;
        // Punched interiors were stored with the through depth of the board they were saved for.
        if (state.BoardThickness is { } savedThroughDepth)
            RebasePhotoPunchDepths(savedThroughDepth);

        if (state.Template is { } template)
        {
            _templateLoaded = true;
            _articleIsInsert = template.InsertShape;
            _articleSize = template.Length is { } length ? new SavedTemplateSize(length, template.Width) : null;
        }
        _restoredInsertName = state.InsertName;
        _restoredOrderSequence = state.OrderSequence;
        _restoredOrderStem = state.OrderStem;
        _restoredBoardLength = state.BoardLength;
        _restoredBoardWidth = state.BoardWidth;
        _restoredBoardCorners = state.BoardCorners;
        // A cleanup made by an older cleanup version runs again when the session is shown.
        _initialContourCleanupDone = state.ContoursCleaned && state.CleanupVersion == CurrentContourCleanupVersion;
        _pendingAreaReviewIds.Clear();
        _pendingAreaReviewIds.UnionWith(state.PendingAreaReviewIds ?? []);
        _keptWasteIds.Clear();
        _keptWasteIds.UnionWith(state.AcceptedWasteIds ?? []);
        _rejectedFigureContours.Clear();
        _rejectedFigureContours.AddRange(state.RejectedFigureContours?.Select(outline => outline.Restore()) ?? []);
        _lastImageDirectory = state.LastImageDirectory;
        _photoAreaScanAvailable = state.PhotoAreaScanAvailable;
        _additionalPhotoRegionScan = state.AdditionalPhotoRegionScan;
        _additionalPhotoRegionScanCompleted = state.AdditionalPhotoRegionScanCompleted;
        _showCorrected = state.ShowCorrected && _corrected is not null && _monochrome is not null;

        BuildPhotoEditor();
        Redraw();
        DrawOpenArcs();
        _photoSaveDirty = false;
    }
}
