using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using ShadowBoardDesigner.Services;
using WMedia = System.Windows.Media;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    internal static ObjectViewModel? CloseRebuiltRecessEnds(
        BoardViewModel board,
        ObjectViewModel item,
        ParametricFigureDefinition definition)
    {
        // Recesses with a cut contour are returned unchanged, as are recesses without a usable
        // spine (fewer than two points) and elliptical ones.
        if (item.HasCutRecessContour) return item;
        var spine = definition.Spine;
        if (spine is null || spine.Length < 2 || definition.EllipticalRecess) return item;
        // Without an explicit radius the ends are fully rounded: half the width, e.g. 20 mm width
        // gives a 10 mm radius.
        var cornerRadius = definition.CornerRadiusMm ?? definition.WidthMm / 2d;
        var pose = BoardGeometryEdit.PolygonTransform(item, board.VorschauSkalierung);
        var centerline = RecessCenterline.InBoardMm(item, board.VorschauSkalierung);
        var contour = BoardGeometryEdit.TransformPolygon(item.Polygone[0].Contour, pose);
        var nonEllipticalClosed = RecessEndpointContour.Apply(
            board, contour, centerline, definition.WidthMm, out var contourCut, out var automaticDepth,
            cornerRadius, false, true, false, true, null, null);
        // A reference-equal result means the end closing changed nothing, so the original item is
        // kept and no replacement is built.
        if (ReferenceEquals(contour, nonEllipticalClosed)) return item;
        // The closed contour is computed in board mm and must be mapped back into the item's local
        // frame before it is stored in the polygon.
        var inversePose = pose;
        inversePose.Invert();
        var repairedContour = BoardGeometryEdit.TransformPolygon(nonEllipticalClosed, inversePose);
        var automaticDepthMm = BoardRecessProfile.AutomaticDepthForContour(board, nonEllipticalClosed.Geometry(),
            board.Objekte.Where(candidate => candidate.IsFingerRecess).ToArray(), true);
        // The deeper of the contour-derived depth and the depth reported by the end closing wins,
        // so the rebuilt recess never gets shallower than either.
        if (automaticDepth is { } controllingDepth)
            automaticDepthMm = Math.Max(automaticDepthMm ?? 0, controllingDepth);
        if (automaticDepthMm is { } controllingDepthMm)
            definition = definition with { DepthMm = controllingDepthMm };
        var replacementPolygons = item.Polygone.Select((polygon, index) => index == 0
            ? polygon with
            {
                Contour = repairedContour,
                DepthMm = contourCut && !polygon.IsInterior && !polygon.IsCutPart
                    ? board.MaximumDepth
                    : polygon.DepthMm,
                IsMergedEdgeRecess = false
            }
            : polygon).ToArray();
        var repairedDetection = new DetectedObjectViewModel(
            item.Name, replacementPolygons, item.Quelldatei, item.Referenz, 1d, definition);
        var repairedBounds = repairedDetection.FotoKontur.Bounds;
        // The new bounds centre is mapped through the old pose, so the rebuilt shape stays where
        // the old one sat on the board.
        var repairedCenterline = pose.Transform(new Point(
            repairedBounds.X + repairedBounds.Width / 2,
            repairedBounds.Y + repairedBounds.Height / 2));
        var scale = board.VorschauSkalierung;
        var replacement = new ObjectViewModel(
            item.Name, repairedDetection.ObjektKontur,
            (repairedCenterline.X - repairedBounds.Width / 2) * scale,
            (repairedCenterline.Y - repairedBounds.Height / 2) * scale,
            repairedBounds.Width * scale, repairedBounds.Height * scale,
            repairedBounds.Width, repairedBounds.Height, replacementPolygons, item.Quelldatei,
            item.Referenz, 1d, definition)
        {
            Rotation = item.Rotation,
            PhotoOrigin = item.PhotoOrigin,
            TouchGroup = item.TouchGroup,
            ArrangementGroup = item.ArrangementGroup
        };
        return replacement;
    }

    internal bool DetachBoardCutPart(BoardViewModel board, ObjectViewModel item)
    {
        if (!item.CanDetachCutPart) return false;
        // Clearing the group id and depth offset is what lets the part move and be edited on its
        // own.
        var independentPolygons = item.Polygone
            .Select(polygon => polygon with { CutGroupId = null, CutDepthOffsetMm = null })
            .ToArray();
        var detached = new ObjectViewModel(
            item.Name, item.Kontur, item.X, item.Y, item.VorschauBreite, item.VorschauHoehe,
            item.BreiteMm, item.HoeheMm, independentPolygons, item.Quelldatei, item.Referenz,
            item.MmPerPixel, item.Figure)
        {
            Rotation = item.Rotation,
            PhotoOrigin = item.PhotoOrigin
        };
        if (!CommitBoardObjectReplacement(board, item, detached)) return false;
        Status = "Schnittteil gelöst. Es lässt sich jetzt einzeln verschieben und bearbeiten.";
        return true;
    }

    internal bool ConvertRecessToObject(ObjectViewModel item, ParametricFigureDefinition definition,
        bool rebuildContour, bool monitorConflicts, double labelFontSize)
    {
        if (SelectedBoard is not { } board || !board.Objekte.Contains(item) || !item.IsFingerRecess)
            return false;
        // Depth must lie between 1 mm and the board maximum. This is checked before any geometry
        // is rebuilt.
        if (definition.DepthMm < 1 || definition.DepthMm > board.MaximumDepth)
            throw new ArgumentException("Eine gültige Frästiefe für das Objekt wählen.");
        var source = rebuildContour ? CreateRecessReplacement(board, item, definition, null, true) : item;
        // Only shapes fully inside the board, without touching the outer edge, may become normal
        // objects.
        if (!BoardSplineRecess.IsStrictlyInside(board, source))
            throw new ArgumentException("Nur vollständig innenliegende Formen ohne Berührung der Boardaußenkante können als normales Objekt festgelegt werden.");
        var transform = BoardGeometryEdit.PolygonTransform(source, board.VorschauSkalierung);
        // Contours are baked into board coordinates here, so the placement starts from an
        // unrotated shape. Interior polygons keep their own depth.
        var polygons = source.Polygone.Select(polygon => polygon with
        {
            Contour = BoardGeometryEdit.TransformPolygon(polygon.Contour, transform),
            DepthStepMm = 1,
            DepthMm = polygon.IsInterior ? polygon.DepthMm : definition.DepthMm,
            IsMergedEdgeRecess = false,
            IsCutPart = false,
            CutGroupId = null,
            CutDepthOffsetMm = null,
            LabelFontMaximumPt = labelFontSize,
            IgnoreObjectConflicts = !monitorConflicts
        }).ToArray();
        var replacement = BoardGeometryEdit.Placement(
            board, "Spline-Objekt", polygons, item, null, 0,
            false, true, default);
        if (!CommitBoardObjectReplacement(board, item, replacement)) return false;
        Status = "Innenliegende Form als normales Objekt in Boardfarbe übernommen · Rückgängig möglich.";
        return true;
    }

    internal bool RemoveBoardInterior(BoardViewModel board, ObjectViewModel item, int index)
    {
        // Only an interior polygon can be removed. The outer contour and out-of-range indices are
        // refused.
        if (index < 0 || index >= item.Polygone.Count || !item.Polygone[index].IsInterior) return false;
        var remaining = item.Polygone.Where((_, i) => i != index).ToArray();
        var detection = new DetectedObjectViewModel(item.Name, remaining, "", null);
        var replacement = new ObjectViewModel(
            item.Name, detection.ObjektKontur, item.X, item.Y,
            item.VorschauBreite, item.VorschauHoehe, item.BreiteMm, item.HoeheMm,
            remaining, item.Quelldatei, item.Referenz, item.MmPerPixel, item.Figure)
        {
            Rotation = item.Rotation,
            PhotoOrigin = item.PhotoOrigin,
            TouchGroup = item.TouchGroup,
            ArrangementGroup = item.ArrangementGroup
        };
        if (!CommitBoardObjectReplacement(board, item, replacement)) return false;
        Status = "Innenkontur entfernt.";
        return true;
    }

    internal bool RemoveBoardExterior(BoardViewModel board, ObjectViewModel item)
    {
        var index = board.Objekte.IndexOf(item);
        if (!ReferenceEquals(SelectedBoard, board) || index < 0) return false;
        var interiors = item.Polygone.Where(polygon => polygon.IsInterior && !polygon.IsIsland).ToArray();
        // This needs exactly one outer contour and at least one non-island interior. Each interior
        // becomes a separate object.
        if (interiors.Length == 0 || item.Polygone.Count(polygon => !polygon.IsInterior) != 1) return false;
        var pose = BoardGeometryEdit.PolygonTransform(item, board.VorschauSkalierung);
        var replacements = interiors.Select((polygon, interiorIndex) =>
        {
            var contour = BoardGeometryEdit.TransformPolygon(polygon.Contour, pose);
            var placed = BoardGeometryEdit.Placement(
                board, $"{item.Name} · Innenkontur {interiorIndex + 1}",
                [
                    polygon with
                    {
                        Contour = contour,
                        IsInterior = false,
                        IsCutPart = false,
                        CutGroupId = null,
                        CutDepthOffsetMm = null,
                        MeasuredCutWidthMm = null,
                        IsImportedContour = polygon.IsImportedContour || item.IsPhotoImported
                    }
                ], item, null, 0, false,
                interiorIndex == 0, default);
            placed.TouchGroup = null;
            return placed;
        }).ToArray();
        var before = CaptureLayout();
        board.Objekte.RemoveAt(index);
        // The replacements are inserted at the original index in order, so they keep the removed
        // object's place in the list.
        foreach (var replacement in replacements) board.Objekte.Insert(index++, replacement);
        SelectedBoardObject = replacements[0];
        CommitLayoutEdit(before);
        Status = $"Außenkontur entfernt. {replacements.Length} Innenkontur(en) bleiben als Objekte erhalten.";
        return true;
    }

    internal bool EditBoardObject(ObjectViewModel item, double width, double height, int[] depths,
        WaveWidening widening, IReadOnlyDictionary<int, double[]>? cornerRadii = null,
        IReadOnlySet<int>? removedInteriors = null, bool? monitorConflicts = null,
        double? labelFontSizePt = null)
    {
        if (SelectedBoard is not { } board) return false;
        // A depth above the board maximum is allowed only when it equals the mat height, for a
        // single non-recess outer contour, i.e. a through cut.
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0
            || depths.Length != item.Polygone.Count
            || depths.Any(depth => depth < 0 || depth > board.MaximumDepth
                // A single outer contour may be cut through at the full mat height.
                && (depth != board.MattenHoehe || item.IsFingerRecess || item.Polygone.Count != 1 || item.Polygone[0].IsInterior)))
            throw new ArgumentException($"Gib positive Maße und eine Frästiefe bis {board.MaximumDepth} mm ein. Für einen Durchbruch mit einer einzelnen Außenkontur sind {board.MattenHoehe} mm zulässig.");
        var isWave = item.IsWave;
        // For a wave, the width field edits the figure length and the height field edits the
        // figure width, not the bounding box.
        var originalWidth = isWave ? item.Figure!.LengthMm : item.BreiteMm;
        var originalHeight = isWave ? item.Figure!.WidthMm : item.HoeheMm;
        ObjectViewModel replacement;
        // Touch-grouped photo objects share a fixed placement, so only depth and label changes are
        // allowed for them, not size.
        if (item.TouchGroup is not null)
        {
            if (width != originalWidth || height != originalHeight)
                throw new ArgumentException("Die Maße verbundener Fotoobjekte sind für die gemeinsame Platzierung fest.");
        }
        if (isWave && item.Figure is { } definition)
        {
            var resized = definition with
            {
                LengthMm = width,
                WidthMm = height,
                Widening = widening,
                DepthMm = depths[0] > 0 ? depths[0] : definition.DepthMm
            };
            var replacementWave = CreateWaveReplacement(board, item, resized, depths[0]);
            if (monitorConflicts is not null) replacementWave.ConfigureObjectConflicts(monitorConflicts.Value);
            if (labelFontSizePt is not null) replacementWave.ConfigureLabelFont(labelFontSizePt.Value);
            return CommitBoardObjectReplacement(board, item, replacementWave);
        }
        replacement = CreateScaledBoardObject(board, item, width, height, depths, null, cornerRadii, removedInteriors);
        if (monitorConflicts is not null) replacement.ConfigureObjectConflicts(monitorConflicts.Value);
        if (labelFontSizePt is not null) replacement.ConfigureLabelFont(labelFontSizePt.Value);
        return CommitBoardObjectReplacement(board, item, replacement, deriveCutDepths: true);
    }

    internal static ObjectViewModel CreateScaledBoardObject(BoardViewModel board, ObjectViewModel item,
        double width, double height, int[] depths, Vector? draggedCorner = null,
        IReadOnlyDictionary<int, double[]>? cornerRadii = null,
        IReadOnlySet<int>? removedInteriors = null,
        Vector? draggedRecessAxis = null)
    {
        var geometry = new GeometryGroup();
        foreach (var polygon in item.Polygone) geometry.Children.Add(polygon.Contour.Geometry());
        var baseBounds = geometry.Bounds;
        // Each scale factor maps the bounds of all polygons to the requested size, e.g. 50 mm
        // bounds and a width of 75 gives sx = 1.5. Empty bounds would make these infinite.
        var sx = width / baseBounds.Width;
        var sy = height / baseBounds.Height;
        var radiusScale = item.BreiteMm / baseBounds.Width;
        var scaledPolygons = item.Polygone
            .Select((polygon, index) =>
            {
                if (removedInteriors?.Contains(index) == true) return (ObjectPolygon?)null;
                var corners = BoardCornerRadii.Read(polygon.Contour);
                // Arcs other than corner roundings keep their shape only under a uniform scale;
                // otherwise every vertex is scaled and keeps its bulge, as for the rounded ends of
                // a recess stretched along its length.
                if (!corners.CanResize(sx, sy))
                    return polygon with
                    {
                        Contour = new ClosedPolyline(polygon.Contour.Vertices.Select(vertex => vertex with
                            { Position = new Point(vertex.Position.X * sx, vertex.Position.Y * sy) })),
                        DepthMm = depths[index]
                    };
                // A rounded corner keeps its radius in millimetres instead of growing with the
                // object; edited radii of this polygon replace the ones read from the contour.
                double[] cornerRadius = [.. corners.Corners.Select(corner => corner.Radius * radiusScale)];
                if (cornerRadii?.TryGetValue(index, out var userRadii) == true && userRadii.Length == cornerRadius.Length)
                    cornerRadius = userRadii;
                return polygon with
                {
                    Contour = corners.Apply(sx, sy, cornerRadius),
                    DepthMm = depths[index]
                };
            })
            .OfType<ObjectPolygon>()
            .ToArray();
        var sourceFigure = item.Figure;
        var scaledFigure = sourceFigure is null ? null : sourceFigure with
        {
            LengthMm = width,
            WidthMm = height,
            DepthMm = depths[0],
            CornerRadiusMm = item.IsFingerRecess && Math.Abs(height - item.HoeheMm) > 0.000001
                ? height / 2
                : sourceFigure.CornerRadiusMm
        };
        var source = new DetectedObjectViewModel(
            item.Name, scaledPolygons, item.Quelldatei, item.Referenz, 1, scaledFigure);
        return CreateBoardReplacement(
            board, item, source, source.FotoKontur.Bounds.Size, draggedCorner: draggedCorner,
            draggedRecessAxis: draggedRecessAxis);
    }

    internal static ObjectViewModel CreateWaveReplacement(BoardViewModel board, ObjectViewModel item,
        ParametricFigureDefinition definition, int depth, bool keepEnd = false)
    {
        var polygon = item.Polygone[0] with
        {
            Contour = ParametricFigureService.Create(definition),
            DepthMm = depth,
            IsThroughCut = depth == board.MattenHoehe
        };
        var source = new DetectedObjectViewModel(
            item.Name, new[] { polygon }, item.Quelldatei, item.Referenz, 1, definition);
        var bounds = source.FotoKontur.Bounds;
        var verticalOffsetMm = 0d;
        if (item.Figure is { } oldWave
            && (WaveProfile.HasLocalWidthChanges(oldWave) || WaveProfile.HasLocalWidthChanges(definition)))
        {
            // When either wave has local width changes, the top edge can shift; this offset keeps
            // the profile from jumping vertically.
            verticalOffsetMm = bounds.Top - WaveProfile.Create(oldWave).Geometry().Bounds.Top;
        }
        return CreateBoardReplacement(board, item, source, bounds.Size, keepStart: true,
            keepEnd: keepEnd, verticalOffsetMm: verticalOffsetMm);
    }

    private static ObjectViewModel CreateBoardReplacement(
        BoardViewModel board, ObjectViewModel item, DetectedObjectViewModel source, Size size,
        bool keepStart = false, bool keepEnd = false, double verticalOffsetMm = 0,
        Vector? draggedCorner = null, Vector? draggedRecessAxis = null)
    {
        var scale = board.VorschauSkalierung;
        // Half the change in preview size, e.g. 40 → 60 px wide gives 10. Subtracting it keeps the
        // centre in place; with keepStart the rotated offset is added back so the start edge stays
        // fixed under rotation.
        var oldCenter = new Vector((size.Width * scale - item.VorschauBreite) / 2,
            (size.Height * scale - item.VorschauHoehe) / 2);
        var rotation = new RotateTransform(item.Rotation).Value;
        var correction = keepStart ? rotation.Transform(oldCenter) - oldCenter : -oldCenter;
        // keepEnd moves by a further -2×half-growth along the rotated X axis, so the far end stays
        // fixed instead of the start. The vertical offset is converted from mm to preview pixels.
        correction += rotation.Transform(new Vector(keepEnd ? -2 * oldCenter.X : 0, verticalOffsetMm * scale));
        // Dragging one visible end keeps the opposite end fixed; the generic
        // centering correction would move every corner toward its center.
        if (draggedCorner is { } uncenteredCorner)
            correction += rotation.Transform(new Vector(
                uncenteredCorner.X * oldCenter.X, uncenteredCorner.Y * oldCenter.Y));
        var position = new Vector(item.X + correction.X, item.Y + correction.Y);
        var replacement = new ObjectViewModel(item.Name, source.ObjektKontur,
            position.X, position.Y, size.Width * scale, size.Height * scale,
            size.Width, size.Height, source.Polygone, item.Quelldatei, item.Referenz, 1, source.Figure)
        {
            Rotation = item.Rotation,
            PhotoOrigin = item.PhotoOrigin,
            TouchGroup = item.TouchGroup,
            ArrangementGroup = item.ArrangementGroup
        };
        if (draggedRecessAxis is { } grabbedAxis)
        {
            var anchorShift = item.RecessAnchor(-grabbedAxis) - replacement.RecessAnchor(-grabbedAxis);
            replacement.X += anchorShift.X;
            replacement.Y += anchorShift.Y;
        }
        else if (item.Figure is { Kind: ParametricFigureKind.FingerRecess, Spine: { Length: >= 2 } } &&
                 source.Figure is { Kind: ParametricFigureKind.FingerRecess, Spine: { Length: >= 2 } })
        {
            var oldMiddle = RecessCenterline.Middle(
                RecessCenterline.InBoardMm(item, scale)).Item1;
            var replacementMiddle = RecessCenterline.Middle(
                RecessCenterline.InBoardMm(replacement, scale)).Item1;
            replacement.X += (oldMiddle.X - replacementMiddle.X) * scale;
            replacement.Y += (oldMiddle.Y - replacementMiddle.Y) * scale;
        }
        // The 1e-8 tolerance keeps rounding from rejecting an object that sits exactly on the
        // board edge. Overhang is allowed only for shapes that form an edge recess or an imported
        // overhang; everything else is rejected.
        if (replacement.DisplayX < -0.00000001 || replacement.DisplayY < -0.00000001
            || replacement.DisplayX + replacement.DisplayWidth > board.VorschauBreite + 0.00000001
            || replacement.DisplayY + replacement.DisplayHeight > board.VorschauHoehe + 0.00000001)
        {
            if (BoardEdgeRecessProfile.Create(board, replacement) is null
                && !BoardEdgeRecessProfile.IsImportedOverhang(board, replacement))
            {
                throw new ArgumentException("Das geänderte Objekt muss vollständig auf die Einlage passen.");
            }
        }
        return replacement;
    }

    internal void MoveBoardMeasureLabel(BoardViewModel board, ObjectViewModel item, int index, Point center,
        double? fontPoints = null)
    {
        if (!board.Objekte.Contains(item) || index < 0 || index >= item.Polygone.Count) return;
        var transform = BoardGeometryEdit.PolygonTransform(item, board.VorschauSkalierung);
        // A singular pose cannot map the click back to object mm, so the move is dropped.
        if (!transform.HasInverse) return;
        transform.Invert();
        var mm = transform.Transform((Point)((Vector)center / board.VorschauSkalierung));
        var anchor = ManualLabelPlacement.Normalize(mm, item.Polygone[index].Contour.Geometry().Bounds);
        if (!ManualLabelPlacement.IsValid(anchor)) return;
        var polygons = item.Polygone.Select((polygon, itemIndex) => itemIndex != index ? polygon : polygon with
        {
            LabelAnchor = anchor,
            LabelFontSizePt = fontPoints is { } size ? Math.Clamp(size, 10, 36) : polygon.LabelFontSizePt,
            LabelFontMaximumPt = fontPoints is null ? polygon.LabelFontMaximumPt : 36,
            LabelFontIsFixed = true
        }).ToArray();
        var replacement = new ObjectViewModel(item.Name, item.Kontur, item.X, item.Y,
            item.VorschauBreite, item.VorschauHoehe, item.BreiteMm, item.HoeheMm, polygons,
            item.Quelldatei, item.Referenz, item.MmPerPixel, item.Figure)
        {
            Rotation = item.Rotation,
            PhotoOrigin = item.PhotoOrigin,
            TouchGroup = item.TouchGroup,
            ArrangementGroup = item.ArrangementGroup
        };
        if (CommitBoardObjectReplacement(board, item, replacement))
        {
            board.GenerateMeasureBadges();
            Status = fontPoints is null
                ? "Maßbutton verschoben · Rückgängig möglich."
                : "Maßbutton skaliert · Objektmaße unverändert · Rückgängig möglich.";
        }
    }

    internal bool CommitBoardObjectReplacement(BoardViewModel board, ObjectViewModel item,
        ObjectViewModel replacement, bool deriveCutDepths = false)
    {
        if (!ReferenceEquals(SelectedBoard, board)) return false;
        var index = board.Objekte.IndexOf(item);
        if (index < 0) return false;

        var cutAssignments = deriveCutDepths
            ? BoardCutDepths(board, item, replacement)
            : new Dictionary<ObjectViewModel, CutSegmentDepths.Assignment>();
        // The depth the user asked for, read before any group alignment, so the status can report
        // when the shared cut depth overrode it.
        var requestedGroupDepth = replacement.Polygone
            .FirstOrDefault(polygon => !polygon.IsInterior)?.DepthMm;
        // The edited object's own cut assignment is applied to the replacement, not to the old
        // item, and is removed from the dictionary so the loop below only realigns the other cut
        // parts.
        if (cutAssignments.Remove(item, out var changedCut))
            replacement = WithBoardOuterDepth(replacement, changedCut.Depth,
                changedCut.DepthOffsetMm, preserveAbsentInterior: true) ?? replacement;
        // The layout is captured before any list mutation so that one undo step restores the item
        // and every realigned cut part together.
        var before = CaptureLayout();
        board.Objekte[index] = replacement;
        foreach (var (cut, assignment) in cutAssignments)
        {
            var cutIndex = board.Objekte.IndexOf(cut);
            var aligned = WithBoardOuterDepth(cut, assignment.Depth, assignment.DepthOffsetMm,
                preserveAbsentInterior: false);
            if (aligned is not null) board.Objekte[cutIndex] = aligned;
        }
        SelectedBoardObject = replacement;
        CommitLayoutEdit(before);
        Status = item.Name + " aktualisiert.";
        if (cutAssignments.Count > 0)
            Status += " Schnittsegmente auf gemeinsame Mittellinie berechnet.";
        // changedCut is only assigned when the Remove above succeeded. The count check alone does
        // not guarantee that, so this message can compare against a default value when only other
        // parts were realigned.
        if (cutAssignments.Count > 0 && requestedGroupDepth != changedCut.Depth)
            Status += $" Vorgabe auf {changedCut.Depth} mm angepasst, damit alle Teile aufliegen.";
        return true;
    }
}
