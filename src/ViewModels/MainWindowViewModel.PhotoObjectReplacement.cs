using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private string? ReplaceEditedPhotoObject(
        BoardViewModel board, DetectedObjectViewModel source)
    {
        if (!Boards.Contains(board) || source.PhotoOrigin is not { } origin)
        {
            return "Das zugehörige Board ist nicht mehr geöffnet. Der bisherige Stand bleibt erhalten.";
        }

        var matches = board.Objekte.Where(item =>
            item.PhotoOrigin is { } value
            && (value.SessionId, value.ObjectId) == (origin.SessionId, origin.ObjectId))
            .ToArray();
        var matching = matches.Where(item => item.Name == source.Name).ToArray();
        var throughLayers = matches.Where(item => !item.IsThroughCut).ToArray();
        // Target choice narrows in steps: same origin and same name first, then same origin
        // without through-cut layers, then any item of that origin. Only one target is accepted,
        // so duplicates never get replaced by guesswork.
        var targets = matching.Length > 0 ? matching
            : throughLayers.Length > 0 ? throughLayers
            : matches;
        if (targets.Length == 0)
        {
            return "Das zugehörige Objekt befindet sich nicht mehr auf dem Board. Bitte Objekt Export verwenden.";
        }
        if (targets.Length != 1)
        {
            return "Das Fotoobjekt ist mehrfach auf dem Board vorhanden. Eine eindeutige Ersetzung ist nicht möglich; die Objekte bleiben erhalten.";
        }

        var item = targets[0];
        if (source.MmPerPixel is not { } scale || !double.IsFinite(scale) || scale <= 0)
        {
            return "Der Maßstab des überarbeiteten Objekts ist ungültig. Der bisherige Boardstand bleibt erhalten.";
        }
        foreach (var polygon in source.Polygone)
        {
            if (!polygon.Contour.Validate(out var contourError))
            {
                return $"Die überarbeitete Kontur ist ungültig: {contourError} Der bisherige Boardstand bleibt erhalten.";
            }
        }

        var sourceBounds = source.FotoKontur.Bounds;
        var widthMm = sourceBounds.Width * scale;
        var heightMm = sourceBounds.Height * scale;
        // Through-cut polygons always take the full mat height; a pocket deeper than the board's
        // maximum depth is reset to 0 instead of being clamped.
        var polygons = source.Polygone.Select(polygon => polygon with
        {
            IsImportedContour = true,
            DepthMm = polygon.IsThroughCut
                ? board.MattenHoehe
                : polygon.DepthMm <= board.MaximumDepth ? polygon.DepthMm : 0
        }).ToArray();
        var geometry = source.ObjektKontur;
        // A single-polygon wave figure is rebuilt from its parameters, which produces millimetre
        // coordinates, so the scale becomes 1 and the size comes from the rebuilt outline instead
        // of the photo bounds.
        if (source.Figure?.Kind == ParametricFigureKind.Wave && polygons.Length == 1)
        {
            polygons[0] = polygons[0] with
            {
                Contour = ParametricFigureService.Create(source.Figure)
            };
            geometry = new DetectedObjectViewModel(source.Name, polygons, "",
                mmPerPixel: 1, figure: null).ObjektKontur;
            widthMm = geometry.Bounds.Width;
            heightMm = geometry.Bounds.Height;
            scale = 1;
        }
        if (!double.IsFinite(widthMm) || !double.IsFinite(heightMm)
            || widthMm <= 0 || heightMm <= 0 || polygons.Length == 0)
        {
            return "Das überarbeitete Objekt enthält keine gültigen Abmessungen. Der bisherige Boardstand bleibt erhalten.";
        }

        var previewScale = board.VorschauSkalierung;
        // The new item is centred on the old item's preview rectangle. For example, a preview
        // width of 100 with a new width of 40 mm at preview scale 2 gives an X shift of (100 - 80)
        // / 2 = 10.
        var replacement = new ObjectViewModel(item.Name, geometry,
            item.X + (item.VorschauBreite - widthMm * previewScale) / 2d,
            item.Y + (item.VorschauHoehe - heightMm * previewScale) / 2d,
            widthMm * previewScale, heightMm * previewScale,
            widthMm, heightMm,
            polygons, source.Quelldatei, source.Referenz, scale, source.Figure)
        {
            Rotation = item.Rotation,
            PhotoOrigin = origin,
            TouchGroup = item.TouchGroup,
            ArrangementGroup = item.ArrangementGroup
        };
        // Selects the board before committing so the replacement and its undo step apply to the
        // board that is shown.
        SelectedBoard = board;
        if (!CommitBoardObjectReplacement(board, item, replacement, false))
        {
            return "Das Objekt konnte nicht ersetzt werden. Der bisherige Boardstand bleibt erhalten.";
        }
        // The photo source is recorded only after a successful commit, so a later restore cannot
        // pick up a state that never reached the board.
        RememberPhotoSources(new[] { source });
        MarkDirty();
        QueueDesktopArchive();
        Status = "Überarbeitetes Fotoobjekt ersetzt · Boardposition und Drehung beibehalten · Rückgängig möglich.";
        return null;
    }

    internal void RestorePhotoObject(BoardViewModel board, ObjectViewModel item)
    {
        if (!board.Objekte.Contains(item) || item.PhotoOrigin is not { } origin)
        {
            return;
        }
        try
        {
            var key = (origin.SessionId, origin.ObjectId, item.Name);
            DetectedObjectViewModel? source = null;
            double figureRotation = 0;
            // Prefers the open photo session of the same origin, then the saved copy keyed by
            // session, object and name, and finally any saved copy of that origin with the same
            // through-cut flag, so a renamed item can still be restored.
            if (_lastPhotoSession is { CanResumePhoto: true } session
                && session.PhotoSessionId == origin.SessionId)
            {
                // Live editor state may still contain unsaved changes.
                source = session.ReadPhotoObjectSource(origin.ObjectId,
                    item.IsThroughCut, item.Name);
                if (source is not null) figureRotation = source.WaveRotation;
            }
            if (source is null)
            {
                var original = _photoObjectSources.GetValueOrDefault(key)
                    ?? _photoObjectSources.Values.FirstOrDefault(original =>
                        original.SessionId == origin.SessionId
                        && original.ObjectId == origin.ObjectId
                        && original.ThroughCut == item.IsThroughCut);
                if (original is not null)
                {
                    source = ProjectStorage.RestoreObject(original.Source);
                    figureRotation = original.Rotation;
                }
            }
            if (source?.MmPerPixel is not { } scale
                || !double.IsFinite(scale) || scale <= 0)
            {
                Status = "Der Quellstand ist nicht verfügbar. Bitte die zugehörige Objektbearbeitung wieder öffnen.";
                return;
            }
            var sourceBounds = source.FotoKontur.Bounds;
            var widthMm = sourceBounds.Width * scale;
            var heightMm = sourceBounds.Height * scale;
            if (!double.IsFinite(widthMm) || !double.IsFinite(heightMm)
                || widthMm <= 0 || heightMm <= 0)
            {
                throw new ArgumentException("Der Quellstand enthält keine gültigen Abmessungen.");
            }
            var polygons = source.Polygone.Select(polygon => polygon with
            {
                IsImportedContour = true,
                DepthMm = polygon.IsThroughCut
                    ? board.MattenHoehe
                    : polygon.DepthMm <= board.MaximumDepth ? polygon.DepthMm : 0
            }).ToArray();
            var geometry = source.ObjektKontur;
            if (source.Figure?.Kind == ParametricFigureKind.Wave && polygons.Length == 1)
            {
                polygons[0] = polygons[0] with
                {
                    Contour = ParametricFigureService.Create(source.Figure)
                };
                geometry = new DetectedObjectViewModel(source.Name, polygons, "",
                    mmPerPixel: 1, figure: null).ObjektKontur;
                var parametricBounds = geometry.Bounds;
                widthMm = parametricBounds.Width;
                heightMm = parametricBounds.Height;
                scale = 1;
            }
            var previewScale = board.VorschauSkalierung;
            // Unlike replacement, restore keeps the old top-left position rather than re-centring,
            // and it takes the rotation from the source instead of the board item.
            var replacement = new ObjectViewModel(
                source.Name,
                geometry,
                item.X,
                item.Y,
                widthMm * previewScale,
                heightMm * previewScale,
                widthMm,
                heightMm,
                polygons,
                source.Quelldatei,
                source.Referenz,
                scale,
                source.Figure)
            {
                Rotation = figureRotation,
                PhotoOrigin = origin,
                TouchGroup = item.TouchGroup,
                ArrangementGroup = item.ArrangementGroup
            };
            var before = CaptureLayout();
            // Swapping in place keeps the item's index, and with it the drawing order, while the
            // layout snapshot taken beforehand makes the change undoable.
            board.Objekte[board.Objekte.IndexOf(item)] = replacement;
            SelectLayoutItems(new[] { replacement }, replacement);
            CommitLayoutEdit(before);
            Status = "Objekt mit dem Stand aus der Objektbearbeitung überschrieben · Boardposition beibehalten · Rückgängig möglich.";
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or InvalidDataException or COMException)
        {
            Status = $"Objekt nicht zurückgesetzt: {exception.Message}";
        }
    }

    internal Task<Board3DGeometry.Preview> Prepare3DPreview(
        CancellationToken cancellation)
    {
        if (!IsEditorAvailable || SelectedBoard is not { } board)
        {
            throw new InvalidOperationException(
                "Bitte zuerst ein Board öffnen und den laufenden Vorgang abschließen.");
        }

        // Objektbindung und Profilbeitrag immer aus dem aktuellen Zustand erzeugen.
        // So kann keine veraltete Annahme die gemessene Frästiefe überschreiben.
        var state = ProjectStorage.Capture(this, false);
        // The board index matches the captured state because Capture is taken from the same Boards
        // list on this thread.
        var saved = state.Boards[Boards.IndexOf(board)];
        var completion = new TaskCompletionSource<Board3DGeometry.Preview>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The worker only touches the restored copy, so the live board is never modified off the
        // UI thread. It uses STA because WPF geometry objects are created there.
        var worker = new Thread(() =>
        {
            try
            {
                cancellation.ThrowIfCancellationRequested();
                var boardCopy = RestoreBoard(saved, saved.Name, false);
                CalculateBoardProfiles(boardCopy, forExport: false);
                completion.TrySetResult(
                    Board3DGeometry.Create(boardCopy, cancellation));
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends as a cancelled task rather than a faulted one; every other
                // error is passed to the awaiting caller.
                completion.TrySetCanceled(cancellation);
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
            }
        })
        {
            IsBackground = true,
            Name = "Board IT 3D-Vorschau"
        };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        return completion.Task;
    }

    public string CurrentBoardPrice
    {
        get
        {
            var board = SelectedBoard;
            if (board is null) return "–";
            var price = ApprovalPricing.Calculate(board);
            return price.Total(board.Quantity)
                .ToString("C2", CultureInfo.GetCultureInfo("de-DE"));
        }
    }

    public string CurrentBoardPriceDetails
    {
        get
        {
            var board = SelectedBoard;
            if (board is null) return "Kein Board gewählt.";
            var price = ApprovalPricing.Calculate(board);
            // This text mentions the one-time 30,00 € design fee; how much of it is in the total
            // is decided by ApprovalPricing.
            return $"Gesamt für {board.Quantity} Stück inkl. einmalig 30,00 € Design / Programm: {price.Total(board.Quantity).ToString("C2", CultureInfo.GetCultureInfo("de-DE"))}";
        }
    }

    private void RefreshBoardPrice()
    {
        // Both price texts are computed on read, so the view only updates when this is raised
        // after a board change.
        OnPropertyChanged(nameof(CurrentBoardPrice));
        OnPropertyChanged(nameof(CurrentBoardPriceDetails));
    }

    internal ObjectViewModel? AttachRecessToObject(
        BoardViewModel board, ObjectViewModel recess, ObjectViewModel? preferred = null)
    {
        if (!recess.IsFingerRecess) return null;
        var scale = board.VorschauSkalierung;
        var recessGeometry = BoardRecessProfile.InBoardMm(recess, scale, false);
        var recessBounds = recessGeometry.Bounds;
        if (recessBounds.IsEmpty) return null;
        // Widens the recess bounds by 0.03 mm on each side (0.9 / 30), so a recess that only
        // touches a tool edge still passes the cheap bounding-box test before the exact area
        // check.
        recessBounds.Inflate(0.9 / 30, 0.9 / 30);
        ObjectViewModel? best = null;
        double bestOverlap = double.NegativeInfinity;
        foreach (var candidate in board.Objekte.Where(item =>
                     item != recess && !item.IsFingerRecess && !item.IsThroughCut))
        {
            var candidateBounds = new Rect(candidate.DisplayX / scale, candidate.DisplayY / scale,
                candidate.DisplayWidth / scale, candidate.DisplayHeight / scale);
            if (!recessBounds.IntersectsWith(candidateBounds)) continue;
            var candidateGeometry = BoardRecessProfile.InBoardMm(candidate, scale, false);
            var overlap = Geometry.Combine(recessGeometry, candidateGeometry,
                GeometryCombineMode.Intersect, null, 0.015, ToleranceType.Absolute)
                .GetArea(0.015, ToleranceType.Absolute);
            // Nachbarlinien besitzen Massentoleranz durch Zeichenbreite,
            // Bildglättung und pixelbasiertes Konturfüllen. 0.000225 mm² liegt
            // deutlich unter einer echten gemeinsamen Berührungspolygonfläche.
            const double tangentialAreaToleranceMm2 = 0.000225;
            // A near-zero shared area counts only if the outlines actually touch; otherwise the
            // candidate is skipped so neighbours that merely brush the recess are not bound to it.
            if (overlap <= tangentialAreaToleranceMm2
                && !BoardRecessProfile.Touches(recessGeometry, candidateGeometry)) continue;
            if (ReferenceEquals(candidate, preferred)) { best = candidate; break; }
            // The preferred candidate wins outright as soon as it overlaps; otherwise a later
            // candidate replaces the current best unless its overlap is strictly smaller, so ties
            // go to the later item and a NaN overlap also takes over.
            if (!(overlap < bestOverlap)) { best = candidate; bestOverlap = overlap; }
        }
        if (best is null) return null;
        return best;
    }

    private bool TryApplyReferencedBoardWidth(
        BoardViewModel board, ObjectViewModel measuredItem, double width)
    {
        var cutGroup = measuredItem.CutGroup;
        var items = board.Objekte.Where(item =>
            item.CutGroup == cutGroup && !item.IsThroughCut && !item.IsFingerRecess).ToArray();
        var referenceItems = Array.FindAll(items, item => item.Polygone.Any(polygon =>
            !polygon.IsInterior && polygon.IsCutDepthReference));
        // A new depth is only worked out for at least two items in a cut group with exactly one
        // outer reference polygon; otherwise false is returned so the caller can handle the width
        // another way.
        if (referenceItems.Length != 1 || items.Length < 2) return false;

        var referenceIndex = Array.IndexOf(items, referenceItems[0]);
        var referenceDepth = referenceItems[0].Polygone
            .First(polygon => !polygon.IsInterior).DepthMm;
        if (referenceDepth <= 0) return false;
        try
        {
            // Only the measured item takes the new width; the others keep their stored
            // measurement, which may be null.
            var widths = items.Select(item => item != measuredItem
                ? item.Polygone.First(polygon => !polygon.IsInterior).MeasuredCutWidthMm
                : (double?)width).ToArray();
            var assignments = CutSegmentDepths.Calculate(
                items.Select(item => BoardRecessProfile.InBoardMm(
                    item, board.VorschauSkalierung, false)).ToArray(),
                referenceIndex, referenceDepth, board.MaximumDepth, widths);
            if (assignments is null) return false;
            // If the result would move the fixed reference depth, the whole change is rejected and
            // nothing is replaced.
            if (assignments[referenceIndex].Depth != referenceDepth)
            {
                throw new ArgumentException(
                    "Die gemessene Querbreite passt nicht zur festgelegten Referenztiefe und Boarddicke. Die Vorgabetiefe bleibt unverändert.");
            }

            var replacements = items.Select((item, i) => (
                Original: item,
                Replacement: WithBoardOuterDepth(
                    item, assignments[i].Depth, assignments[i].DepthOffsetMm,
                    item == measuredItem ? width : null)))
                .Where(pair => pair.Replacement is not null)
                .ToDictionary(pair => pair.Original, pair => pair.Replacement!);
            if (replacements.Count > 0)
            {
                var before = CaptureLayout();
                // The selection is mapped to the replacement objects so the selection still points
                // at items that are on the board after the swap.
                var selection = SelectedBoardObjects
                    .Select(item => replacements.GetValueOrDefault(item, item)).ToArray();
                var primary = SelectedBoardObject is { } item
                    ? replacements.GetValueOrDefault(item, item) : null;
                // Depth labels are paused during the swaps so they are refreshed once for the
                // finished group, not for each half-updated step.
                using (board.PauseDepthLabelUpdates())
                {
                    foreach (var (original, replacement) in replacements)
                    {
                        board.Objekte[board.Objekte.IndexOf(original)] = replacement;
                    }
                }
                SelectLayoutItems(selection, primary);
                CommitLayoutEdit(before);
            }
            Status = $"Querbreite {width:0.##} mm · Frästiefe {assignments[Array.IndexOf(items, measuredItem)].Depth} mm · Referenztiefe {referenceDepth} mm bleibt fest.";
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                                                or COMException)
        {
            Status = exception.Message;
            // Returns true even after an error because the measurement was handled here and the
            // message is already in the status line.
            return true;
        }
    }
}
