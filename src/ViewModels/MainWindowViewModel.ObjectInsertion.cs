using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.IO.Compression;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private bool ObjektEinfuegen(out bool stagedOutsideBoard, IReadOnlyList<DetectedObjectViewModel> sources, bool photoExport = false, bool stageOutsideBoard = false)
    {
        const double photoSafetyMarginMm = 10;
        const double outsideFallbackGapMm = 20;
        stagedOutsideBoard = false;
        var board = SelectedBoard;
        if (board is null || sources.Count == 0)
        {
            Status = "Wähle ein Board und mindestens ein Objekt aus dem Vorrat.";
            return false;
        }

        // A photo import onto an empty board places the first layout on the board. On a board that
        // already holds objects, new photo objects are staged beside it by default, and a caller's
        // stageOutsideBoard value is ignored.
        var createsBoard = photoExport && board.Objekte.Count == 0;
        if (photoExport)
        {
            stageOutsideBoard = !createsBoard;
        }

        var sizedSources = new List<System.Windows.Size>(sources.Count);
        var originalPhotoPositions = new List<System.Windows.Point>(sources.Count);
        var acceptedSources = new List<DetectedObjectViewModel>(sources.Count);
        var skippedNames = new List<string>();
        foreach (var source in sources)
        {
            var contourProblem = source.Polygone.Count == 0 ? "Keine exportierbare Kontur." : null;
            foreach (var polygon in source.Polygone)
            {
                if (!polygon.Contour.Validate(out var contourError))
                {
                    contourProblem = contourError;
                    break;
                }

                if (polygon.DepthMm < 0)
                {
                    contourProblem = "Ungültige Frästiefe.";
                    break;
                }
            }

            // For a manual insert, the first bad object aborts the whole insert with no change to
            // the board. For a photo import, that object is skipped and collected for the status
            // message.
            if (contourProblem is not null)
            {
                if (!photoExport)
                {
                    Status = $"{source.Name} · {contourProblem}";
                    return false;
                }

                skippedNames.Add($"{source.Name} · {contourProblem}");
                continue;
            }

            // Without a calibrated scale, a scale is chosen that gives the photo at most 45 % of
            // the board on each axis. For example, on a 1000 × 600 mm board with a 2000 × 1000 px
            // photo, the scale is min(0.225, 0.27) = 0.225 mm/px.
            var modelMmPerPixel = source.MmPerPixel ??
                Math.Min(board.Laenge * 0.45 / source.BreitePixel, board.Breite * 0.45 / source.HoehePixel);
            var bounds = source.FotoKontur.Bounds;
            var widthMm = bounds.Width * modelMmPerPixel;
            var heightMm = bounds.Height * modelMmPerPixel;
            // The tolerance of 1e-8 mm lets objects that exactly fill the board pass despite
            // rounding. Photo imports skip the size check because oversized layouts are handled
            // later by staging outside the board.
            if (!double.IsFinite(widthMm) || !double.IsFinite(heightMm) ||
                widthMm <= 0 || heightMm <= 0 ||
                (!photoExport && (widthMm > board.Laenge + 0.000_000_01 || heightMm > board.Breite + 0.000_000_01)))
            {
                var message = $"{source.Name} passt mit seinen Abmessungen nicht auf die Einlage.";
                if (!photoExport)
                {
                    Status = message;
                    return false;
                }
                skippedNames.Add(message);
                continue;
            }

            acceptedSources.Add(source);
            sizedSources.Add(new System.Windows.Size(widthMm, heightMm));
            if (photoExport)
            {
                originalPhotoPositions.Add(new System.Windows.Point(bounds.Left * modelMmPerPixel, bounds.Top * modelMmPerPixel));
            }
        }

        if (acceptedSources.Count == 0)
        {
            Status = string.Join(" ", skippedNames);
            return false;
        }
        sources = acceptedSources;

        var scale = board.VorschauSkalierung;
        // A single non-photo object is always centred, and photo objects keep their photo
        // coordinates. Only multi-object inserts need the existing footprints, which are converted
        // from preview units to millimetres.
        var occupied = photoExport || sources.Count == 1
            ? []
            : board.Objekte.Select(item => new System.Windows.Rect(
                item.DisplayX / scale, item.DisplayY / scale,
                item.DisplayWidth / scale, item.DisplayHeight / scale)).ToList();
        var created = new List<ObjectViewModel>(sources.Count);
        var replacements = new Dictionary<ObjectViewModel, ObjectViewModel>();
        var preparedMatches = new Dictionary<DetectedObjectViewModel, ObjectViewModel>();
        var retainedPositions = new HashSet<ObjectViewModel>();
        var addedPhotoAreas = new HashSet<ObjectViewModel>();
        var existingPhotoSessions = photoExport ? BoardPhotoSessions(board) : [];
        var sessionBoardOffsets = new Dictionary<Guid, System.Windows.Vector>();
        if (photoExport)
        {
            foreach (var source in sources)
            {
                if (source.PhotoOrigin is not var (sessionId, objectIndex))
                {
                    continue;
                }

                // A match requires the same photo session, the same object index and the same
                // through-cut state. When a candidate also has the same name, the name narrows an
                // ambiguous match.
                var candidates = board.Objekte
                    .Where(item => item.PhotoOrigin is var (candidateSessionId, candidateIndex) &&
                                   candidateSessionId == sessionId && candidateIndex == objectIndex &&
                                   item.IsThroughCut == source.Polygone.All(polygon => polygon.IsThroughCut))
                    .ToArray();
                var namedCandidates = candidates.Where(item => item.Name == source.Name).ToArray();
                if (namedCandidates.Length > 0)
                {
                    candidates = namedCandidates;
                }

                if (candidates.Length > 1)
                {
                    // Keep the replacement unambiguous: never replace an arbitrary object.
                    Status = $"{source.Name} ist mehrfach auf dem Board vorhanden; keine eindeutige Ersetzung möglich. Board unverändert.";
                    return false;
                }
                if (candidates.Length == 1)
                {
                    preparedMatches[source] = candidates[0];
                }
            }
        }
        var columns = (int)Math.Ceiling(Math.Sqrt(sources.Count));
        var skipped = 0;
        for (var itemIndex = 0; itemIndex < sources.Count; itemIndex++)
        {
            var source = sources[itemIndex];
            var size = sizedSources[itemIndex];
            // Through cuts take the mat height. Depths beyond the board maximum are reset to 0,
            // which is reported at the end as an open milling depth. Cut groups are kept only for
            // photo imports.
            var importedPolygons = source.Polygone.Select(polygon => polygon with
            {
                DepthMm = polygon.IsThroughCut ? board.MattenHoehe : (polygon.DepthMm <= board.MaximumDepth ? polygon.DepthMm : 0),
                IsImportedContour = polygon.IsImportedContour || photoExport,
                CutGroupId = photoExport ? polygon.CutGroupId : null
            }).ToArray();
            var contour = source.ObjektKontur;
            if (source.Figure is { Kind: ParametricFigureKind.Wave } waveFigure && importedPolygons.Length == 1)
            {
                // Keep the wave contour exact.
                importedPolygons[0] = importedPolygons[0] with
                {
                    Contour = ParametricFigureService.Create(waveFigure)
                };
                // The bounds are rebuilt from the exact wave contour, so the size follows the
                // generated figure and not the measured photo size.
                contour = new DetectedObjectViewModel(
                    source.Name, importedPolygons, "", null, 1,
                    null).ObjektKontur;
                size = contour.Bounds.Size;
            }
            var viewModel = new ObjectViewModel(source.Name, contour, 0, 0,
                size.Width * scale, size.Height * scale,
                size.Width, size.Height, importedPolygons, source.Quelldatei, source.Referenz, source.MmPerPixel, source.Figure)
            {
                PhotoOrigin = photoExport ? source.PhotoOrigin : null, Rotation = source.WaveRotation
            };

            var displayWidth = viewModel.DisplayWidth / scale;
            var displayHeight = viewModel.DisplayHeight / scale;
            var remainingX = Math.Max(0, board.Laenge - displayWidth);
            var remainingY = Math.Max(0, board.Breite - displayHeight);
            var position = new System.Windows.Point(remainingX / 2, remainingY / 2);
            if (photoExport)
            {
                position = originalPhotoPositions[itemIndex];
            }
            else if (sources.Count > 1)
            {
                // Prefer a visible safety gap; when nothing fits, deliberately pack completely edge to edge.
                var freePosition = FindFreePosition(remainingX, remainingY, new System.Windows.Size(displayWidth, displayHeight),
                    occupied, 5) ?? FindFreePosition(remainingX, remainingY, new System.Windows.Size(displayWidth, displayHeight),
                        occupied, 0);
                if (freePosition is { } foundPosition)
                    position = foundPosition;
                else
                {
                    // When no free spot exists even without a gap, the object is placed on a
                    // square grid cell and counted as overlapping. For example, 5 objects give 3
                    // columns, and index 4 lands at x = remainingX·1.5/3 and y = remainingY·1.5/3.
                    position = new System.Windows.Point(
                        remainingX * ((itemIndex % columns + 0.5) / columns),
                        remainingY * ((itemIndex / columns + 0.5) / columns));
                    skipped++;
                }
                occupied.Add(new System.Windows.Rect(position, new System.Windows.Size(displayWidth, displayHeight)));
            }

            // The position refers to the rotated footprint, so the bounding box offset is
            // subtracted. This makes the visible top-left corner land on the target point.
            viewModel.X = position.X * scale - viewModel.RotatedBounds.Left;
            viewModel.Y = position.Y * scale - viewModel.RotatedBounds.Top;
            if (preparedMatches.TryGetValue(source, out var matchedObject))
            {
                // Carry the user's position and orientation over to the re-rasterized template.
                viewModel.X = matchedObject.X + (matchedObject.VorschauBreite - viewModel.VorschauBreite) / 2;
                viewModel.Y = matchedObject.Y + (matchedObject.VorschauHoehe - viewModel.VorschauHoehe) / 2;
                viewModel.Rotation = matchedObject.Rotation;
                viewModel.TouchGroup = null;
                viewModel.ArrangementGroup = matchedObject.ArrangementGroup;
                replacements[viewModel] = matchedObject;
                retainedPositions.Add(viewModel);
            }
            else if (photoExport && LastDeletedPhotoPlacement(board, source) is { } lastDeletedPhotoPlacement)
            {
                // A deleted template still has its exact footprint on the board. Put the matching
                // extraction back exactly.
                viewModel.X = (lastDeletedPhotoPlacement.PositionMm.X + (lastDeletedPhotoPlacement.Item.BreiteMm - viewModel.BreiteMm) / 2) * scale;
                viewModel.Y = (lastDeletedPhotoPlacement.PositionMm.Y + (lastDeletedPhotoPlacement.Item.HoeheMm - viewModel.HoeheMm) / 2) * scale;
                viewModel.Rotation = lastDeletedPhotoPlacement.Rotation;
                viewModel.TouchGroup = null;
                viewModel.ArrangementGroup = lastDeletedPhotoPlacement.ArrangementGroup;
                retainedPositions.Add(viewModel);
            }
            else if (photoExport && source.PhotoOrigin is var (photoSessionId, _) &&
                existingPhotoSessions.Contains(photoSessionId))
            {
                // The board offset is looked up once for each photo session and reused, so that
                // all additions from one rectified image move together.
                if (!sessionBoardOffsets.TryGetValue(photoSessionId, out var boardOffset))
                {
                    sessionBoardOffsets[photoSessionId] = boardOffset = OriginalPhotoBoardOffset(photoSessionId);
                }

                viewModel.X += boardOffset.X * scale;
                viewModel.Y += boardOffset.Y * scale;
                retainedPositions.Add(viewModel);
                addedPhotoAreas.Add(viewModel);
            }
            created.Add(viewModel);
        }

        // Replacements take the slot of the object they replace, so only the remaining objects are
        // appended. Only objects without a retained position are moved as a block.
        var addedObjects = created.Where(item => !replacements.ContainsKey(item)).ToArray();
        var movableAdded = addedObjects.Where(item => !retainedPositions.Contains(item)).ToArray();
        // Undo the complete import as one step.
        var boardLayoutUndo = CaptureLayout();
        var rigidInsetDelta = new System.Windows.Vector();
        var arrangementExceedsBoard = false;
        // Imported object placements are photo coordinates. Move the whole new layout as one rigid
        // unit inside the board with a 10 mm safety margin.
        if (photoExport && movableAdded.Length > 0 && !stageOutsideBoard)
        {
            // The rectangles are in board millimetres, and the delta is clamped so that the union
            // lands inside a 10 mm margin. It is only a minimal shift, and zero when the union
            // already sits inside the margin. When the union is wider than the board minus 20 mm,
            // the upper clamp bound falls below the lower one. Max then keeps the left or top
            // margin, and the layout overhangs on the right or at the bottom instead.
            var newLayout = movableAdded.Select(item => new System.Windows.Rect(
                item.DisplayX / scale, item.DisplayY / scale, item.DisplayWidth / scale, item.DisplayHeight / scale)).Aggregate(System.Windows.Rect.Empty, System.Windows.Rect.Union);
            if (!stageOutsideBoard)
            {
                const double preferredMargin = photoSafetyMarginMm;
                rigidInsetDelta = new System.Windows.Vector(
                    Math.Clamp(0.0, preferredMargin - newLayout.Left, Math.Max(preferredMargin - newLayout.Left, board.Laenge - preferredMargin - newLayout.Right)),
                    Math.Clamp(0.0, preferredMargin - newLayout.Top, Math.Max(preferredMargin - newLayout.Top, board.Breite - preferredMargin - newLayout.Bottom)));
                foreach (var item in movableAdded)
                {
                    item.X += rigidInsetDelta.X * scale;
                    item.Y += rigidInsetDelta.Y * scale;
                }
                if (board.Objekte.Count > 0)
                {
                    // Keep the safety margin to existing objects; if no free place is left, stage outside the board.
                    var freshBounds = movableAdded.Select(item => new System.Windows.Rect(
                        item.DisplayX / scale, item.DisplayY / scale, item.DisplayWidth / scale, item.DisplayHeight / scale)).Aggregate(System.Windows.Rect.Union);
                    // This range can become negative when the layout plus margins is larger than
                    // the board. FindFreePosition then finds no row and returns null, and the
                    // layout is staged outside the board.
                    var maximumX = board.Laenge - 2 * photoSafetyMarginMm - freshBounds.Width;
                    var maximumY = board.Breite - 2 * photoSafetyMarginMm - freshBounds.Height;
                    // Each existing rectangle is shifted by the margin but keeps its own size, so
                    // it can be compared against the margin-expanded new union. FindFreePosition
                    // adds the margin again as its gap.
                    var occupiedBounds = board.Objekte.Select(item => new System.Windows.Rect(
                        item.DisplayX / scale - photoSafetyMarginMm, item.DisplayY / scale - photoSafetyMarginMm, item.DisplayWidth / scale, item.DisplayHeight / scale)).ToList();
                    var destinationExceedsBoard = occupiedBounds.Any(bounds => bounds.IntersectsWith(
                        new System.Windows.Rect(freshBounds.X - photoSafetyMarginMm - photoSafetyMarginMm,
                            freshBounds.Y - photoSafetyMarginMm - photoSafetyMarginMm,
                            freshBounds.Width + 2 * photoSafetyMarginMm, freshBounds.Height + 2 * photoSafetyMarginMm)));
                    if (destinationExceedsBoard)
                    {
                        if (FindFreePosition(maximumX, maximumY,
                            freshBounds.Size, occupiedBounds, photoSafetyMarginMm) is { } preferredBoardPosition)
                        {
                            // The free position is searched in a space shrunk by the margin on
                            // each side, so the margin of 10 mm is added back here to get board
                            // coordinates.
                            var preferredDelta = new System.Windows.Vector(
                                preferredBoardPosition.X + photoSafetyMarginMm - freshBounds.Left,
                                preferredBoardPosition.Y + photoSafetyMarginMm - freshBounds.Top);
                            foreach (var item in movableAdded)
                            {
                                item.X += preferredDelta.X * scale;
                                item.Y += preferredDelta.Y * scale;
                            }
                        }
                        else
                        {
                            arrangementExceedsBoard = true;
                            stageOutsideBoard = true;
                        }
                    }
                }
            }
        }

        if (photoExport && !stageOutsideBoard)
        {
            var replaced = replacements.Values.ToHashSet();
            // The plan covers the whole resulting board, with replaced objects swapped for their
            // new versions. Only created objects are in the movable set.
            var layoutObjects = board.Objekte.Where(item => !replaced.Contains(item)).Concat(created).ToArray();
            if (BoardInsetPlacement.TryPlan(board, layoutObjects, created.ToHashSet(), board.Laenge, board.Breite,
                    board.BoardContours, new System.Windows.Vector(), out var placementOffsets))
            {
                foreach (var (item, offset) in placementOffsets)
                {
                    item.X += offset.X * scale;
                    item.Y += offset.Y * scale;
                }
            }
            else
            {
                // When replacements, restored positions or a new first layout cannot fit, the
                // import is refused rather than moved off the board. This leaves the board
                // unchanged.
                if (createsBoard || retainedPositions.Count > 0)
                {
                    Status = "Übernahme nicht ausgeführt: Die geänderten Objekte passen mit 10 mm Sicherheitsabstand nicht auf das Board. Bitte Boardgröße oder Anordnung ändern. Bestehende Objekte bleiben erhalten.";
                    return false;
                }

                stageOutsideBoard = true;
                arrangementExceedsBoard = true;
            }
        }

        if (photoExport && stageOutsideBoard && movableAdded.Length > 0)
        {
            stagedOutsideBoard = true;
            // New objects are laid down to the right, outside the board.
            var manualBounds = movableAdded
                .Select(item => new System.Windows.Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight))
                .Aggregate(System.Windows.Rect.Union);
            // Staged items use preview units here. The stack starts 20 mm right of the board and
            // below anything already staged at least 10 mm past the board edge. It starts at 0
            // when nothing is staged there yet.
            var rightStart = board.VorschauBreite + outsideFallbackGapMm * scale;
            // Stack below objects already staged outside the board.
            var stackBottom = board.Objekte
                .Where(item => item.DisplayX >= board.VorschauBreite + 10 * scale)
                .Select(item => item.DisplayY + item.DisplayHeight + 10 * scale)
                .DefaultIfEmpty(0).Max();
            var manualDelta = new System.Windows.Vector(
                rightStart - manualBounds.Left, stackBottom - manualBounds.Top);
            foreach (var item in movableAdded)
            {
                item.X += manualDelta.X;
                item.Y += manualDelta.Y;
            }
        }

        // Depth label updates pause until the method returns, so they are not recomputed for each
        // insert.
        using var _photoImportBatch = board.PauseDepthLabelUpdates();
        // Replace matched objects in place.
        foreach (var replacement in replacements)
        {
            // The matched object is replaced at its own index, so the list order and z-order stay
            // the same.
            board.Objekte[board.Objekte.IndexOf(replacement.Value)] = replacement.Key;
        }
        board.AddObjects(addedObjects);
        OnPropertyChanged(nameof(AnzahlObjekte));
        OnPropertyChanged(nameof(HatKeineObjekte));
        var first = created[0];
        if (photoExport)
        {
            SelectLayoutItems(created, first);
        }
        else
        {
            SelectedBoardObject = first;
        }
        CommitLayoutEdit(boardLayoutUndo);
        if (photoExport)
        {
            UpdateBoardProfiles(board, false);
            EnableDistanceMonitoringAfterImport();
            var clearance = CheckBoardClearance(board, false, false);
            Status = $"{created.Count} Fotoobjekt(e) übernommen und gemeinsam markiert.{(stagedOutsideBoard || retainedPositions.Count > 0 ? "" : " Automatisches Richten und Anordnen folgt beim Wechsel ins Layout.")}";
            if (replacements.Count > 0)
            {
                Status = $"{replacements.Count} Fotoobjekt(e) im Board ersetzt · Position und Drehung beibehalten · {addedObjects.Length} neu hinzugefügt · Rückgängig möglich.";
            }

            // The count of restored deletions is derived. Retained positions cover replacements,
            // restored deletions and session additions, and these three groups never overlap.
            var reusedRemovals = retainedPositions.Count - replacements.Count - addedPhotoAreas.Count;
            if (reusedRemovals > 0)
            {
                Status = $"{reusedRemovals} Fotoobjekt(e) an der letzten gelöschten Boardposition wieder eingesetzt · {replacements.Count} ersetzt · Rückgängig möglich.";
            }

            if (addedPhotoAreas.Count > 0)
            {
                Status += $" {addedPhotoAreas.Count} Ergänzung(en) aus demselben Entzerrbild an ihrer ursprünglichen Fotoposition übernommen; vorhandene Boardobjekte unverändert.";
            }

            if (!stagedOutsideBoard && rigidInsetDelta != new System.Windows.Vector())
            {
                Status += " Die Anordnung wurde als Ganzes in die Einlage verschoben.";
            }

            if (clearance.Conflicts.Count > 0)
            {
                Status += $" Bei {clearance.Conflicts.Count} Objekt(en) sind Abstände im Layout markiert.";
            }

            if (createsBoard && arrangementExceedsBoard)
            {
                Status += " Für die Erstbelegung reichen die Boardmaße mit 10 mm Sicherheitsabstand nicht aus.";
            }

            if (stageOutsideBoard && movableAdded.Length > 0)
            {
                Status += $" {movableAdded.Length} neue Objekt(e){(arrangementExceedsBoard ? " wegen Platzmangels" : "")} rechts außerhalb mit 20 mm Abstand zum Board abgelegt. Bestehende Positionen und Drehungen bleiben erhalten.";
            }
        }
        else if (created.Count == 1)
        {
            Status = first.Figure is { } ? $"{first.Name} maßhaltig eingefügt: {first.BreiteMm:0.00} × {first.HoeheMm:0.00} mm." :
                $"{first.Name} wurde eingefügt. Größe vor Fertigung am Maßstab prüfen.";
        }
        else
        {
            Status = skipped == 0
                ? $"{created.Count} Objekte eingefügt. Wähle ein Objekt zum Verschieben oder Ausrichten."
                : $"{created.Count} Objekte eingefügt. Einige Objektbereiche überschneiden sich.";
        }

        if (created.Any(item => item.Polygone.Any(polygon => polygon.DepthMm == 0)))
        {
            Status += $" Offene Frästiefen im Layout einstellen.";
        }

        if (photoExport)
        {
            // The accepted photo sources are added to the stock only after the board has changed,
            // so failed imports leave the stock untouched.
            foreach (var imported in acceptedSources)
            {
                ErkannteObjekte.Add(imported);
            }
        }
        if (skippedNames.Count > 0)
        {
            Status += $" {skippedNames.Count} übersprungen. {string.Join(" ", skippedNames)}";
        }

        return true;
    }

    private static System.Windows.Point? FindFreePosition(
        double remainingX, double remainingY, System.Windows.Size size, List<System.Windows.Rect> occupied, double gap)
    {
        // Candidate rows: the top edge and below every occupied rectangle.
        var scanlines = occupied.Select(item => item.Bottom + gap).Append(0).Where(y => y <= remainingY).Distinct().Order();
        foreach (var y in scanlines)
        {
            // Slide right past the blockers in this row.
            var x = 0.0;
            // Only blockers whose gap-expanded vertical span overlaps the candidate row are
            // relevant, and they are scanned from left to right.
            foreach (var blocker in occupied.Where(item => item.Top < y + size.Height + gap && item.Bottom + gap > y).OrderBy(item => item.Left))
            {
                // When the gap before this blocker is wide enough, x is final for this row,
                // because later blockers start further right.
                if (x + size.Width + gap <= blocker.Left)
                {
                    break;
                }

                x = Math.Max(x, blocker.Right + gap);
                if (x > remainingX)
                {
                    break;
                }
            }

            if (x <= remainingX)
            {
                return new System.Windows.Point(x, y);
            }
        }

        return null;
    }

    private void FigurErstellen()
    {
        // Without a selected board, the figure editor uses the default depth limit for a 30 mm
        // mat.
        var editor = new ParametricFigureWindow(SelectedBoard?.MaximumDepth ?? ObjectPolygon.MaximumDepth(30))
        {
            Owner = Application.Current.MainWindow
        };
        if (editor.ShowDialog() != true || editor.Result is not { } created)
        {
            return;
        }

        ErkannteObjekte.Add(created);
        AusgewaehltesObjekt = created;
        ObjektEinfuegen([created]);
    }

    private void FotoOeffnen(bool pdf = false, bool boardTemplate = false, bool addToCurrentBoard = false)
    {
        // A second photo session is refused while an export or another photo session is in
        // progress.
        if (_exporting || _showingPhotoSession || _openingPhotoEdit)
        {
            return;
        }

        // When no board is selected, the first board is used, so the photo session always has a
        // target board.
        var board = SelectedBoard ?? Boards.FirstOrDefault();
        if (board is null)
        {
            Status = "Lege zuerst eine Einlage an.";
            return;
        }
        var owner = Application.Current.MainWindow;
        var photoWindow = new PhotoRectificationWindow(board.MaximumDepth, board.Farbbuerste, pdf) { Owner = owner };
        if (boardTemplate)
        {
            photoWindow.EnableBoardTemplateMode();
        }

        ConfigurePhotoExport(photoWindow, board, true, addToCurrentBoard);
        if (addToCurrentBoard)
        {
            photoWindow.ConfigureAddingToBoard(board.Name);
        }
        ShowPhotoSession(photoWindow, board);
    }
}
