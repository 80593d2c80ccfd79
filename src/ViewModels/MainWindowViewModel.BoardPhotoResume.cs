using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using Microsoft.Win32;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private async Task RecoverStoredBoardPhoto(BoardViewModel board, bool showWindow = true)
    {
        // The flag blocks a second restore or resume from starting while this one awaits, and the
        // main window is needed as owner for the dialog and message boxes.
        if (_openingPhotoEdit || Application.Current.MainWindow is not { } owner)
            return;
        _openingPhotoEdit = true;
        PhotoRectificationWindow dialog = null;
        try
        {
            using var activity = OperationActivity.Current.Begin("Gespeicherte Fotoobjekte wiederherstellen …");
            // Uses the session id shared by the most objects on the board. If no object has a
            // photo origin, First throws InvalidOperationException, which the catch below reports
            // as a failed restore.
            var objectSession = board.Objekte
                .Select(item => item.PhotoOrigin?.SessionId).OfType<Guid>()
                .GroupBy(id => id).OrderByDescending(group => group.Count())
                .First().Key;
            var sources = _photoObjectSources.Values.Where(source => source.SessionId == objectSession).ToArray();
            var saved = new StoredBoard(board.Name, board.Laenge, board.Breite,
                board.MattenHoehe, board.Farbe, [], 1, null, null, null, null,
                null, false, null, board.OrderSequence, false,
                board.WorkspaceId, true, board.Corners);
            var edit = await Task.Run(() => StoredPhotoEditRecovery.Create(saved, sources, 33));
            // The board, selection or window may have changed during the await, so the result is
            // dropped unless the same board is still selected and present and no export is
            // running.
            if (_exporting || !owner.IsLoaded || SelectedBoard != board || !Boards.Contains(board)) return;
            // Each restore writes to its own new folder under the local profile cache, so two
            // restores never share a file.
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppDistribution.ProfileDirectoryName, "project-cache", Guid.NewGuid().ToString("N"));
            var path = Path.Combine(directory, "Objektbearbeitung.boarditfoto");
            await Task.Run(() =>
            {
                Directory.CreateDirectory(directory);
                PhotoEditStorage.Save(path, edit.State, edit.Original,
                    edit.Corrected?.Image);
            });
            // Checked again because the save ran off the UI thread.
            if (_exporting || !owner.IsLoaded || SelectedBoard != board || !Boards.Contains(board)) return;
            // The path is set only after the file has been written, so the board never points at a
            // missing edit file.
            board.PhotoEditPath = path;
            dialog = new PhotoRectificationWindow(
                board.MaximumDepth, board.Farbbuerste, false) { Owner = owner };
            dialog.RestorePhotoEdit(edit, path);
            ConfigurePhotoExport(dialog, board, true);
            MarkDirty();
            OnPropertyChanged(nameof(CanResumePhoto));
            Status = $"{edit.State.Items.Length} gespeicherte Fotoobjekte wiederhergestellt. " +
                     "Frühere Bitmapänderungen fehlen; Fotoausrichtung prüfen.";
            dialog.ShowRecoveredPhotoNotice(Status);
            // Ends the progress activity before the session window opens rather than when the
            // method returns.
            activity.Dispose();
            if (showWindow) ShowPhotoSession(dialog, board);
            else KeepRestoredPhotoSession(dialog, board);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or System.Text.Json.JsonException or ArgumentException or FormatException
            or NotSupportedException or System.Runtime.InteropServices.COMException)
        {
            // A dialog built before the failure is discarded so no half-restored session stays
            // attached.
            dialog?.DiscardPhotoSession();
            Status = "Die gespeicherten Fotoobjekte konnten nicht wiederhergestellt werden: " +
                     ex.Message;
            MessageBox.Show(owner, Status, "Objektbearbeitung wiederherstellen",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _openingPhotoEdit = false; }
    }

    private async Task ResumeSavedBoardPhoto(BoardViewModel board, string path, bool showWindow = true)
    {
        if (_openingPhotoEdit || Application.Current.MainWindow is not { } owner) return;
        _openingPhotoEdit = true;
        PhotoRectificationWindow dialog = null;
        try
        {
            using var activity = OperationActivity.Current.Begin("Zugehörige Objektbearbeitung laden …");
            var edit = await Task.Run(() => PhotoEditStorage.Load(path));
            if (_exporting || !owner.IsLoaded || SelectedBoard != board || !Boards.Contains(board)) return;
            var boardSessions = board.Objekte
                .Select(item => item.PhotoOrigin?.SessionId).OfType<Guid>().ToHashSet();
            // A board whose objects carry no photo session accepts any saved edit. Otherwise the
            // edit's session must match one of the board's objects.
            if (boardSessions.Count > 0 && !boardSessions.Contains(edit.State.SessionId))
                throw new InvalidDataException(
                    "Der gespeicherte Fotostand gehört nicht zu diesem Board.");
            dialog = new PhotoRectificationWindow(board.MaximumDepth, board.Farbbuerste, false)
            {
                Owner = owner
            };
            dialog.RestorePhotoEdit(edit, path);
            ConfigurePhotoExport(dialog, board, false);
            Status = "Zugehörige Objektbearbeitung mit Foto und bearbeiteten Konturen geladen.";
            activity.Dispose();
            if (showWindow) ShowPhotoSession(dialog, board);
            else KeepRestoredPhotoSession(dialog, board);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or System.Text.Json.JsonException or ArgumentException or FormatException
            or NotSupportedException or System.Runtime.InteropServices.COMException)
        {
            dialog?.DiscardPhotoSession();
            Status = "Die zugehörige Objektbearbeitung konnte nicht geladen werden: " + ex.Message;
            MessageBox.Show(owner, Status, "Objektbearbeitung laden", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally { _openingPhotoEdit = false; }
    }

    private static ProjectState IncludeLegacyBoardPhotoEdits(ProjectState state, string projectPath)
    {
        var projectDirectory = Path.GetDirectoryName(Path.GetFullPath(projectPath));
        var boardNames = DesktopBoardArchive.BoardDirectoryNames(state.Boards.Select(board =>
            DesktopBoardArchive.BoardFolderTitle(board, state.CustomerDetails?.OrderNumber)));
        var boards = state.Boards.Select((board, index) =>
        {
            // An existing, valid edit path is kept. Only boards without one are searched.
            if (!string.IsNullOrWhiteSpace(board.PhotoEditPath) && File.Exists(board.PhotoEditPath))
                return board;
            var sessionIds = board.Objects.Select(item => item.PhotoOrigin?.SessionId).OfType<Guid>()
                .ToHashSet();
            if (sessionIds.Count == 0) return board;
            // With a single board the project folder itself is also searched, as well as its board
            // subfolder. Each folder is tried through its project-data directory first and then
            // directly. Duplicates are removed case-insensitively.
            foreach (var folder in (state.Boards.Count == 1
                    ? new[] { projectDirectory, Path.Combine(projectDirectory, boardNames[index]) }
                    : new[] { Path.Combine(projectDirectory, boardNames[index]) })
                .SelectMany(folder => new[]
                {
                    BoardProjectData.DirectoryPath(folder), folder
                }).Distinct(StringComparer.OrdinalIgnoreCase))
                foreach (var name in new[] { "Objektbearbeitung.boarditfoto", "Bearbeitung.boarditfoto" })
                {
                    var candidate = Path.Combine(folder, name);
                    if (!File.Exists(candidate)) continue;
                    try
                    {
                        // The first candidate whose session id matches one of the board's objects
                        // wins. An unreadable candidate is logged and skipped so the search goes
                        // on.
                        if (sessionIds.Contains(PhotoEditStorage.ReadSessionId(candidate)))
                            return board with { PhotoEditPath = candidate };
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                        or System.Text.Json.JsonException or InvalidOperationException or FormatException
                        or KeyNotFoundException)
                    {
                        System.Diagnostics.Trace.TraceWarning(
                            "Vorhandener Fotostand konnte nicht zugeordnet werden: {0}", ex.Message);
                    }
                }
            return board;
        }).ToList();
        return state with { Boards = boards };
    }

    /// <summary>
    /// Moves the identified bottom row down to the lower board edge when the required
    /// object clearances allow it and returns a status suffix.
    /// </summary>
    internal string AlignExportedBottomRow(BoardViewModel board, ObjectViewModel[][] groups,
        Dictionary<ObjectViewModel, Rect> proposed, double gapX = 0, double gapY = 0,
        bool ignoreObjectConflicts = false, Action<IReadOnlySet<ObjectViewModel>> rowIdentified = null)
    {
        var scale = board.VorschauSkalierung;
        var originalColourObjects = _photoObjectSources.Values
            .Where(source => !source.ThroughCut)
            .GroupBy(source => (source.SessionId, source.ObjectId))
            .ToDictionary(group => group.Key, group => group.First());
        var references = new Dictionary<ObjectViewModel, double>();
        var horizontalSpans = new Dictionary<ObjectViewModel, (double Left, double Right)>();
        foreach (var item in board.Objekte)
        {
            if (item.IsFingerRecess || item.IsThroughCut ||
                item.PhotoOrigin is not { } origin ||
                !originalColourObjects.TryGetValue((origin.SessionId, origin.ObjectId), out var source))
                continue;
            // The photo contour is restored only when one of the three export measurements is
            // missing. Otherwise the bounds stay empty and are not used.
            var bounds = source.ExportBottomMm.HasValue && source.ExportLeftMm.HasValue &&
                source.ExportRightMm.HasValue ? Rect.Empty :
                ProjectStorage.RestoreObject(source.Source).FotoKontur.Bounds;
            // Without a pixel scale, contour pixels are taken as millimetres.
            var pixelScale = source.Source.MmPerPixel ?? 1;
            var bottomMm = source.ExportBottomMm ?? bounds.Bottom * pixelScale;
            // A non-finite bottom, for example one from empty bounds, leaves the object out of the
            // row detection.
            if (double.IsFinite(bottomMm))
            {
                references[item] = bottomMm;
                horizontalSpans[item] = (
                    source.ExportLeftMm ?? bounds.Left * pixelScale,
                    source.ExportRightMm ?? bounds.Right * pixelScale);
            }
        }
        // In this mode every object that is neither a finger recess nor a through cut is measured
        // from its current display rectangle, overriding the photo-based values.
        if (ignoreObjectConflicts)
        {
            foreach (var item in board.Objekte.Where(candidate =>
                !candidate.IsFingerRecess && !candidate.IsThroughCut))
            {
                references[item] = (item.DisplayY + item.DisplayHeight) / scale;
                horizontalSpans[item] = (
                    item.DisplayX / scale,
                    (item.DisplayX + item.DisplayWidth) / scale);
            }
        }
        // Nothing is moved when no object could be measured.
        if (references.Count == 0) return "";
        var lowest = references.Values.Max();
        double ObjectFrame(ObjectViewModel item) =>
            ShadowBoardDesigner.Services.BoardClearanceCheck.ObjectFrameMm(item) * scale;
        var seamGroups = TouchTileRowDetection.IdentifyAtBottomSeam(
            board, groups, references, lowest, horizontalSpans);
        if (seamGroups.Length == 0) return "";
        var identified = seamGroups.SelectMany(group => group).ToHashSet();
        rowIdentified?.Invoke(identified);

        // Floor is 10 mm above the lower board edge in preview units. For example, height 600 with
        // scale 2 gives 580.
        var floor = board.VorschauHoehe - 10 * scale;
        var draft = new Dictionary<ObjectViewModel, Rect>(proposed);
        foreach (var seamGroup in seamGroups)
        {
            // The whole group moves by one offset so its lowest object lands on the floor and the
            // group keeps its internal layout.
            var y = floor - seamGroup.Max(item => proposed[item].Bottom);
            foreach (var item in seamGroup)
            {
                var moved = proposed[item];
                moved.Offset(0, y);
                draft[item] = moved;
            }
        }
        // Here the row is moved without the board or clearance checks below.
        if (ignoreObjectConflicts)
        {
            foreach (var item in identified) proposed[item] = draft[item];
            return $" {identified.Count} Objekt(e) der untersten Reihe vor der Platzprüfung unten bündig gerichtet.";
        }
        foreach (var item in identified)
        {
            var bounds = draft[item];
            var perimeterBounds = bounds;
            // The board containment test uses the object widened by its own frame. The shape test
            // uses a rounded rectangle with that frame as corner radius and a tolerance of 0.005
            // mm.
            perimeterBounds.Inflate(ObjectFrame(item), ObjectFrame(item));
            if (!new Rect(0, 0, board.VorschauBreite, board.VorschauHoehe).Contains(perimeterBounds) ||
                (board.BoardPreviewClip is { } exportShape &&
                 !exportShape.FillContains(
                    new RectangleGeometry(perimeterBounds, ObjectFrame(item), ObjectFrame(item)),
                    0.005 * scale, ToleranceType.Absolute)))
                return $" Untere Reihe kann mit dem vorgeschriebenen Boardabstand nicht bündig platziert werden.";
            // Objects in the same touch or cut group, finger recesses, and objects marked to
            // ignore conflicts are not checked against each other.
            foreach (var other in board.Objekte)
            {
                if (ReferenceEquals(other, item) || other.IsFingerRecess || item.IgnoreObjectConflicts || other.IgnoreObjectConflicts)
                    continue;
                if (item.TouchGroup is { } itemGroup && other.TouchGroup is { } otherGroup && itemGroup == otherGroup)
                    continue;
                if (item.CutGroup is { } itemCutGroup && other.CutGroup is { } otherCutGroup &&
                    itemCutGroup == otherCutGroup)
                    continue;
                // Moved objects are compared at their draft position and all others at their
                // current display rectangle.
                var otherBounds = draft.GetValueOrDefault(other,
                    new Rect(other.DisplayX, other.DisplayY, other.DisplayWidth, other.DisplayHeight));
                var frame = bounds;
                // The clearance is the larger of the requested gap and both frames minus 0.3 mm.
                // With frames of 3 mm each and a gap of 4 mm this is 5.7 mm, multiplied by the
                // scale.
                frame.Inflate(
                    Math.Max(gapX, ShadowBoardDesigner.Services.BoardClearanceCheck.ObjectFrameMm(item) +
                        ShadowBoardDesigner.Services.BoardClearanceCheck.ObjectFrameMm(other) - 0.3) * scale,
                    Math.Max(gapY, ShadowBoardDesigner.Services.BoardClearanceCheck.ObjectFrameMm(item) +
                        ShadowBoardDesigner.Services.BoardClearanceCheck.ObjectFrameMm(other) - 0.3) * scale);
                var overlap = Rect.Intersect(frame, otherBounds);
                // Overlaps of a millionth or less in width or height count as touching, not as a
                // conflict.
                if (!overlap.IsEmpty && overlap.Width > 0.000001 && overlap.Height > 0.000001)
                    return $" Untere Reihe bleibt wegen eines Abstandskonflikts an der bisherigen Anordnungsposition.";
            }
            foreach (var label in board.Labels)
            {
                // Labels are tested against the object's unwidened bounds.
                if (bounds.IntersectsWith(new Rect(label.Left, label.Top, label.Width, label.Height)))
                    return $" Untere Reihe kann wegen einer Beschriftung nicht zur Boardkante verschoben werden.";
            }
        }
        // Proposed positions change only after every row object has passed, so the row moves
        // completely or not at all.
        foreach (var item in identified) proposed[item] = draft[item];
        return $" {identified.Count} Objekt(e) der unteren Exportreihe unten bündig mit Boardabstand ausgerichtet (Höhenbereich höchstens 30 mm).";
    }

    internal Task<DxfExportFile> PrepareCadDrawing(BoardViewModel board)
    {
        var state = ProjectStorage.Capture(this);
        // The captured board is looked up by the position of this board in Boards.
        return Task.FromResult(DxfExportService.PrepareForCad(state.Boards[Boards.IndexOf(board)]));
    }
}
