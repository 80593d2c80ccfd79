using System.Linq;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

/// <summary>Geometric edit operations on board objects: punching, splitting, merging, subtracting and islands.</summary>
internal static class BoardGeometryEdit
{
    private const double CutToleranceMm = .025;

    internal static ClosedPolyline DefaultBoardOutline(
        Rect bounds,
        BoardCornerSettings? corners = null)
    {
        corners ??= new BoardCornerSettings(false, 4);
        if (!corners.IsValid)
            throw new System.ArgumentException("Ungültiges Eckenmaß des Boards.");

        // The corner is capped just under half the shorter side so the two corner cuts on one edge
        // never meet. On a 100 x 6 mm board a 4 mm corner becomes 2.999 mm.
        var corner = System.Math.Min(corners.SizeMm,
            System.Math.Max(0, System.Math.Min(bounds.Width, bounds.Height) / 2 - .001));
        // A zero corner falls back to a plain rectangle with four vertices.
        if (corner == 0)
            return new ClosedPolyline(new ContourVertex[] {
                new(bounds.TopLeft), new(bounds.TopRight),
                new(bounds.BottomRight), new(bounds.BottomLeft)});

        // A non-zero bulge on the vertex before each corner turns that corner segment into an
        // arc; tan(pi/8) is the bulge of a quarter circle. A chamfer uses 0, a straight cut.
        var cornerBulge = corners.Chamfer
            ? 0
            : System.Math.Tan(System.Math.PI / 8);
        var left = bounds.Left;
        var top = bounds.Top;
        var right = bounds.Right;
        var bottom = bounds.Bottom;
        return new ClosedPolyline(new ContourVertex[] {
            new(new Point(left + corner, top)),
            new(new Point(right - corner, top), cornerBulge),
            new(new Point(right, top + corner)),
            new(new Point(right, bottom - corner), cornerBulge),
            new(new Point(right - corner, bottom)),
            new(new Point(left + corner, bottom), cornerBulge),
            new(new Point(left, bottom - corner)),
            new(new Point(left, top + corner), cornerBulge)});
    }

    internal static Geometry Material(Rect bounds,
        System.Collections.Generic.IReadOnlyList<ClosedPolyline> contours,
        BoardCornerSettings? corners = null)
    {
        if (contours.Count == 0) return DefaultBoardOutline(bounds, corners).Geometry();
        var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
        foreach (var contour in contours) group.Children.Add(contour.Geometry());
        return group;
    }

    internal static ObjectViewModel PunchBoard(BoardViewModel board, ObjectViewModel cutter)
    {
        var outer = Exterior(cutter);
        // Only a single-polygon, non-finger-recess object can punch through; an object that is
        // already a through cut is returned unchanged.
        if (cutter.IsFingerRecess || cutter.Polygone.Count != 1)
            throw new System.ArgumentException("Ein beweglicher Durchbruch braucht eine einzelne geschlossene Außenkontur.");
        if (cutter.IsThroughCut) return cutter;
        var material = Material(new Rect(0, 0, board.Laenge, board.Breite), board.BoardContours);
        var recess = BoardRecessProfile.InBoardMm(
            cutter, board.VorschauSkalierung, false);
        // The punched area is the part of the recess that covers board material; no covered area
        // means the cutter lies off the material.
        var removed = BoardRecessProfile.CoveredArea(material, recess)
            ?? throw new System.ArgumentException("Die Stanzform muss die Einlage überdecken.");
        // Objects are measured with the variant passing true and the cutter with false, so other
        // objects are tested against the area actually removed.
        if (board.Objekte.Any(item => item != cutter &&
                BoardRecessProfile.CoveredArea(removed,
                    BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung, true))
                    is not null))
            throw new System.ArgumentException("Die Stanzform überdeckt ein anderes Objekt. Verschiebe das Objekt zuerst.");
        if (board.Labels.Any(label =>
            BoardRecessProfile.CoveredArea(removed, BoardRecessProfile.Transform(label.Outline,
                new(1, 0, 0, 1, label.Label.X, label.Label.Y))) is not null))
            throw new System.ArgumentException("Die Stanzform überdeckt eine Beschriftung. Verschiebe den Text zuerst.");
        // The through cut takes the full mat height as its depth.
        var through = outer with
        {
            DepthMm = board.MattenHoehe,
            IsThroughCut = true
        };
        return new ObjectViewModel(cutter.Name, cutter.Kontur, cutter.X,
            cutter.Y, cutter.VorschauBreite, cutter.VorschauHoehe,
            cutter.BreiteMm, cutter.HoeheMm, [through],
            cutter.Quelldatei, cutter.Referenz, cutter.MmPerPixel, cutter.Figure)
        {
            Rotation = cutter.Rotation,
            PhotoOrigin = cutter.PhotoOrigin,
            TouchGroup = cutter.TouchGroup,
            ArrangementGroup = cutter.ArrangementGroup
        };
    }

    internal static System.Collections.Generic.IReadOnlyList<ClosedPolyline>
        ValidateBoardContours(Rect bounds,
            System.Collections.Generic.IReadOnlyList<ClosedPolyline> contours)
    {
        // Empty input or any invalid contour is rejected before the largest contour is picked.
        if (contours.Count == 0 || contours.Any(contour => !contour.Validate(out _)))
            throw new System.ArgumentException(
                "Der Umriss der Einlage ist ungültig oder leer.");
        // The largest contour is taken as the outer outline.
        var ordered = contours.OrderByDescending(contour =>
            contour.Geometry().GetArea()).ToArray();
        var outer = ordered[0].Geometry();
        var dimensions = outer.Bounds;
        // The outer outline must keep the board's outer size within 0.025 mm on every side, so a
        // cut may never trim the board's outside edge.
        if (System.Math.Abs(dimensions.Left - bounds.Left) > CutToleranceMm
            || System.Math.Abs(dimensions.Top - bounds.Top) > CutToleranceMm
            || System.Math.Abs(dimensions.Right - bounds.Right) > CutToleranceMm
            || System.Math.Abs(dimensions.Bottom - bounds.Bottom) > CutToleranceMm)
            throw new System.ArgumentException("Die Einlage muss zusammenhängend bleiben und ihre Außenmaße behalten.");

        // Every hole must lie fully inside the outer outline and must not
        // overlap another hole.
        var holes = ordered.Skip(1).Select(contour => contour.Geometry()).ToArray();
        for (var i = 0; i < holes.Length; i++)
        {
            // Holes are only compared with earlier holes, so each pair is tested once.
            if (outer.FillContainsWithDetail(holes[i], CutToleranceMm, ToleranceType.Absolute)
                    is not IntersectionDetail.FullyContains
                || holes.Take(i).Any(other =>
                    BoardRecessProfile.CoveredArea(other, holes[i]) is not null))
                throw new System.ArgumentException(
                    "Die Einlage muss nach dem Stanzen eine zusammenhängende Außenkontur behalten.");
        }
        return ordered;
    }

    internal static ClosedPolyline Draw(ParametricFigureDefinition definition,
        Point origin, double angle)
    {
        var polygon = ParametricFigureService.Create(definition);
        var rotate = Matrix.Identity;
        // Rotation is about the centre of a square of the figure's length, not about the polygon's
        // own bounds.
        if (angle != 0)
            rotate.RotateAt(angle, definition.LengthMm / 2,
                definition.LengthMm / 2);
        // Translation comes after rotation, so the origin is not rotated.
        rotate.Translate(origin.X, origin.Y);
        return new ClosedPolyline(polygon.Vertices.Select(vertex => vertex with
        {
            Position = rotate.Transform(vertex.Position)
        }));
    }

    internal static ObjectViewModel[] Split(BoardViewModel board,
        ObjectViewModel item, Point first, Point second, double overlapMm = 0)
        => Split(board, item, [first, second], overlapMm);

    internal static ObjectViewModel[] Split(BoardViewModel board,
        ObjectViewModel item, System.Collections.Generic.IReadOnlyList<Point> points,
        double overlapMm = 0)
    {
        var shape = BoardRecessProfile.InBoardMm(
            item, board.VorschauSkalierung, true);
        var parts = PlanarLineCut.Split(shape, points, overlapMm, CutToleranceMm)
            ?? throw new System.ArgumentException("Die Schnittlinie muss zwei zusammenhängende Teile ergeben.");
        // Parts keep the existing cut group, so repeated splits stay in one group; a new id is
        // made only for the first split.
        var group = item.CutGroup ?? System.Guid.NewGuid();
        var outer = Exterior(item);
        // Only finger recesses get rounded corners at the cut; other objects are cut sharp.
        var roundedCornerMm = item.IsFingerRecess ? outer.RecessCutRadiusMm : 0;
        var interiors = Interiors(item, board.VorschauSkalierung);
        var convertedOutlines = parts.Select(part =>
            RoundCut(part.Outline, part.CutEdge, roundedCornerMm)).ToArray();
        // Grouped members are only gathered when the item already has a group and a depth offset;
        // otherwise depths are not shared with neighbours.
        var groupedMembers = item.CutGroup is { } existingGroup && outer.CutDepthOffsetMm is not null
            ? board.Objekte.Where(member => member != item
                && member.CutGroup == existingGroup
                && !member.IsThroughCut && !member.IsFingerRecess).ToArray()
            : null;
        var memberShapes = groupedMembers?.Select(member =>
            BoardRecessProfile.InBoardMm(member, board.VorschauSkalierung, false)).ToArray();
        // Per-part depths are only computed when the group members are known or there is no group,
        // so a grouped item without an offset keeps its outer depth.
        var segmentDepths = outer.DepthMm > 0 && !item.IsFingerRecess &&
            !outer.IsThroughCut && (item.CutGroup is null || memberShapes is not null)
            ? CutSegmentDepths.Calculate(convertedOutlines, -1, outer.DepthMm,
                board.MaximumDepth, null, outer.CutDepthOffsetMm,
                memberShapes is null ? null : new[] { shape }.Concat(memberShapes).ToArray(),
                memberShapes,
                groupedMembers?.Select(member => Exterior(member).MeasuredCutWidthMm).ToArray())
            : null;
        var cut = convertedOutlines.Select((shape, index) =>
        {
            var contours = Read(shape);
            // Each part must read back as exactly one contour; a rounded cut that separates or
            // vanishes is rejected.
            if (contours.Count != 1)
                throw new System.ArgumentException("Der Schnitt ergibt keine geschlossene Kontur. Setze die Linie neu oder wähle einen kleineren Radius.");
            var polygon = outer with {
                Contour = contours[0],
                IsCutPart = true,
                CutGroupId = group,
                DepthMm = segmentDepths?[index].Depth ?? outer.DepthMm,
                CutDepthOffsetMm = segmentDepths?[index].DepthOffsetMm,
                MeasuredCutWidthMm = null,
                IsCutDepthReference = false
            };
            return Placement(board, $"{item.Name} · Teil {index + 1}", [
                polygon, .. ClipInteriors(interiors, shape)], item);
        }).ToArray();
        return cut;
    }

    /// <summary>Splits a finger recess where it covers another object and returns at most two outer parts.</summary>
    internal static (ObjectViewModel[] Parts, double JunctionRadiusMm, string? Warning)
        SplitRecessAtObject(BoardViewModel board, ObjectViewModel recess,
            ObjectViewModel target, bool includeNeighborCuts = true)
        => SplitRecessAtObjectCore(board, recess, target, includeNeighborCuts, 5);

    private static (ObjectViewModel[] Parts, double JunctionRadiusMm, string? Warning)
        SplitRecessAtObjectCore(BoardViewModel board, ObjectViewModel recess,
            ObjectViewModel target, bool includeNeighborCuts, double junctionRadius)
    {
        if (!recess.IsFingerRecess || target.IsFingerRecess || recess == target)
            throw new System.ArgumentException("Eine Griffmulde und ein überdecktes Objekt wählen.");
        var scale = board.VorschauSkalierung;
        var recessShape = BoardRecessProfile.InBoardMm(recess, scale, false);
        var toolShape = BoardRecessProfile.InBoardMm(target, scale, false);
        // More than 32 separate areas are rejected before the costly geometry steps.
        if (recessShape.GetFlattenedPathGeometry(CutToleranceMm,
            ToleranceType.Absolute).Figures.Count > 32)
            throw new System.ArgumentException(
                "Die Griffmulde enthält zu viele getrennte Flächen für diesen Schnitt.");
        var intersection = BoardRecessProfile.Combine(recessShape,
            toolShape, GeometryCombineMode.Intersect);
        // The overlap must exceed a quarter of a 0.05 mm square, 0.000625 mm², the same limit used
        // later for remaining parts.
        if (intersection.GetArea() <= .25 * .05 * .05)
            throw new System.ArgumentException("Die Griffmulde überdeckt das gewählte Objekt nicht.");
        // A measurable overlap is not enough: the object must also be wide
        // enough in the covered area.
        if (RecessOverlapWidth.Measure(toolShape, intersection) < 35)
            throw new System.ArgumentException(
                "Das Objekt ist im überdeckten Bereich schmaler als 35 mm. Die Griffmulde bleibt dort durchgehend.");
        var boundary = toolShape.GetOutlinedPathGeometry(CutToleranceMm,
            ToleranceType.Absolute);
        // The band reaches at least 10 mm into the object on each side of its boundary, more when
        // the junction radius is larger, so the core kept from the object is shrunk by that
        // amount.
        var band = boundary.GetWidenedPathGeometry(new Pen(Brushes.Black,
            2 * System.Math.Max(10, junctionRadius)) { LineJoin = PenLineJoin.Round },
            CutToleranceMm, ToleranceType.Absolute);
        var core = BoardRecessProfile.Combine(toolShape, band,
            GeometryCombineMode.Exclude);
        if (core.IsEmpty())
            throw new System.ArgumentException(
                "Die Griffmulde kann nicht mit äußeren Eingriffen und 10 mm Innenzugabe getrennt werden. Der bisherige Zustand bleibt erhalten.");
        var outside = BoardRecessProfile.Combine(recessShape, core,
            GeometryCombineMode.Exclude);
        // Every contour of the outside area must enclose filled area;
        // otherwise the cut leaves a ring-shaped part.
        if (Read(outside).Any(contour => !ContourAreaContainment.Contains(
            outside, contour.Geometry(), CutToleranceMm)))
            throw new System.ArgumentException(
                "Dieser Schnitt erzeugt eine ringförmige Teilfläche. Die Griffmulde so versetzen, dass der Objektrand sie vollständig kreuzt.");
        // Pieces are kept only when they touch the recess area outside the object itself; pieces
        // lying only in the band around the boundary are dropped.
        var originalOutside = BoardRecessProfile.Combine(recessShape, toolShape,
            GeometryCombineMode.Exclude);
        var clippedOutside = System.Windows.Media.PathGeometry.CreateFromGeometry(outside);
        var outsideCandidates = clippedOutside.Figures
            .Where(figure => figure.IsClosed && figure.IsFilled)
            .Select(figure => new PathGeometry([figure.CloneCurrentValue()],
                clippedOutside.FillRule, clippedOutside.Transform))
            .Where(piece => BoardRecessProfile.CoveredArea(piece,
                originalOutside) is not null)
            .Select(piece => (Piece: piece, Core: (Geometry)core)).ToArray();
        if (outsideCandidates.Length > 32)
            throw new System.ArgumentException(
                "Die Trennung darf höchstens 32 zusammenhängende äußere Teile ergeben.");
        var warnings = new System.Collections.Generic.List<string>();
        // Largest piece first, measured by the area outside the object, so truncation to two keeps
        // the largest outer grips.
        outsideCandidates = [.. outsideCandidates.OrderByDescending(piece =>
            BoardRecessProfile.Combine(piece.Piece, toolShape,
                GeometryCombineMode.Exclude).GetArea())];
        // This check comes after sorting but applies to the filtered list, so a recess lying fully
        // inside the object fails here.
        if (outsideCandidates.Length == 0)
            throw new System.ArgumentException(
                "Kein äußerer Eingriff möglich. Ein nur innenliegender 10-mm-Griffmuldenteil wird nicht erzeugt. Der bisherige Zustand bleibt erhalten.");
        if (outsideCandidates.Length > 2)
        {
            outsideCandidates = [.. outsideCandidates.Take(2)];
            warnings.Add("Zusätzliche Splitterflächen wurden verworfen; die zwei größten äußeren Eingriffe werden verwendet.");
        }

        var source = Exterior(recess);
        var targetDepth = target.Polygone.Where(
            polygon => !polygon.IsInterior && !polygon.IsIsland)
            .Select(polygon => target.WithEffectiveDepth(polygon).DepthMm).DefaultIfEmpty().Max();
        var neighborDepth = targetDepth > 0
            ? BoardRecessProfile.DepthFromObject(targetDepth, board.MaximumDepth)
            : recess.WithEffectiveDepth(source).DepthMm;
        var neighbors = includeNeighborCuts
            ? RecessNeighborCut.Neighbors(board, [recess, target])
            : [];
        var effectiveJunctionRadius = junctionRadius;
        var recessInteriors = Interiors(recess, board.VorschauSkalierung).ToArray();
        var created = new System.Collections.Generic.List<ObjectViewModel>();
        foreach (var candidate in outsideCandidates)
        {
            var candidateGeometry = new System.Collections.Generic.List<ObjectViewModel>();
            // One failing candidate only becomes a warning when others exist; with a single
            // candidate the exception passes to the caller.
            try
            {
                var straight = RecessStraightCut.Apply(candidate.Piece, candidate.Core);
                var rounded = RecessCutCornerRadius.Apply(straight.Item1, straight.Item2, junctionRadius, out var appliedRadius,
                    null, "Gerader Griffmuldenschnitt");
                if (Read(rounded).Count != 1)
                    throw new System.ArgumentException("Die gerundete Schnittfläche muss zusammenhängend bleiben.");
                // The reported radius is the smallest one actually applied across all candidates
                // and neighbour cuts.
                effectiveJunctionRadius = System.Math.Min(effectiveJunctionRadius, appliedRadius);
                var neighbor = RecessNeighborCut.Apply(rounded, neighbors,
                    neighborDepth, board.MaximumDepth);
                effectiveJunctionRadius = System.Math.Min(effectiveJunctionRadius, neighbor.Item3);
                var withdrawn = PathGeometry.CreateFromGeometry(neighbor.Item1);
                foreach (var figure in withdrawn.Figures.Where(figure =>
                    figure.IsClosed && figure.IsFilled))
                {
                    var withdrawnPiece = new PathGeometry(
                        [figure], withdrawn.FillRule, withdrawn.Transform);
                    var contour = RecessCutCornerRadius.ReadContour(withdrawnPiece);
                    var polygon = source with {
                        Contour = contour,
                        DepthMm = neighbor.Item2,
                        DepthStepMm = 5,
                        IsCutPart = true,
                        HasRecessContourCut = true,
                        CutGroupId = null,
                        CutDepthOffsetMm = null,
                        RecessCutRadiusMm = junctionRadius};
                    var label = $"{recess.Name} · Teil {created.Count + candidateGeometry.Count + 1}";
                    candidateGeometry.Add(Placement(board, label, [polygon,
                        .. ClipInteriors(recessInteriors, withdrawnPiece)], recess,
                        allowEdgeRecess: true));
                    // The 32-part limit counts parts already accepted and those of the current
                    // candidate.
                    if (created.Count + candidateGeometry.Count > 32)
                        throw new System.ArgumentException(
                            "Die Nachbarschnitte dürfen höchstens 32 äußere Griffmuldenteile ergeben.");
                }
                created.AddRange(candidateGeometry);
            }
            catch (System.ArgumentException ex) when (outsideCandidates.Length > 1)
            {
                warnings.Add("Ein Schnittanschluss konnte nicht ausgeführt werden: " + ex.Message);
            }
        }
        var remaining = created.Select(part => (Part: part,
            Shape: BoardRecessProfile.InBoardMm(part, scale, false)))
            .Select(part => (part.Part, part.Shape,
                Area: BoardRecessProfile.Combine(part.Shape,
                    toolShape, GeometryCombineMode.Exclude).GetArea()))
            .Where(part => part.Area > .000625)
            .OrderByDescending(part => part.Area).ToArray();
        if (remaining.Length != created.Count)
            warnings.Add("Nur innenliegende Griffmuldenteile ohne äußeren Zugang wurden verworfen.");
        if (remaining.Length == 0)
            throw new System.ArgumentException(
                "Kein gültiger äußerer Griffmuldeneingriff möglich. Nur innenliegende 10-mm-Teile werden nicht erzeugt. Der bisherige Zustand bleibt erhalten. "
                + string.Join(" ", warnings));
        if (remaining.Length > 2)
        {
            remaining = remaining.Take(2).ToArray();
            warnings.Add("Zusätzliche Schnittteile wurden zugunsten zweier äußerer Eingriffe verworfen.");
        }
        // When the two parts are too close, only the larger is kept.
        var spacingTooSmall = RecessSplitSpacing.IsTooSmall(remaining.Select(part => part.Shape).ToArray());
        if (spacingTooSmall)
        {
            remaining = remaining.Take(1).ToArray();
            warnings.Add("Zwei Eingriffe mit mindestens 15 mm Freiraum sind nicht möglich.");
        }
        if (remaining.Length == 1)
            warnings.Insert(0, "Die Griffmulde wird nur einseitig ausgeführt, weil zwei gültige äußere Eingriffe nicht möglich sind.");
        return (remaining.Select(part => part.Part).ToArray(),
            effectiveJunctionRadius, warnings.Count > 0
                ? string.Join(" ", warnings.Distinct())
                : null);
    }

    internal static ObjectViewModel? FillNarrowContour(BoardViewModel board,
        ObjectViewModel item)
    {
        var scale = board.VorschauSkalierung;
        var filled = NarrowContourFill.Create(
            BoardRecessProfile.InBoardMm(item, scale, false));
        // A null fill result means nothing to fill, and null is returned so the caller keeps the
        // object.
        if (filled is null) return null;
        var contours = Read(filled);
        if (contours.Count != 1)
            throw new System.ArgumentException("Die aufgefüllte Kontur ist ungültig.");

        var polygon = Exterior(item) with
        {
            Contour = contours[0],
            CutDepthOffsetMm = null
        };
        var transform = PolygonTransform(item, scale);
        var interiors = item.Polygone.Where(polygon => polygon.IsInterior)
            .Select(polygon => polygon with
            {
                Contour = TransformPolygon(polygon.Contour, transform)
            });
        return Placement(board, item.Name, [polygon, .. interiors], item);
    }

    internal static ObjectViewModel ReplaceWithWave(BoardViewModel board,
        ObjectViewModel item, ObjectViewModel wave)
    {
        var scale = board.VorschauSkalierung;
        var replacement = PlanarLineCut.ReplaceWithWave(
            BoardRecessProfile.InBoardMm(item, scale, false),
            BoardRecessProfile.InBoardMm(wave, scale, false), wave.Figure,
            wave.Rotation, CutToleranceMm);
        var contours = Read(replacement.Outline);
        if (contours.Count != 1)
            throw new System.ArgumentException(
                "Der Wellenschnitt ergibt keine gültige geschlossene Kontur.");
        var polygon = Exterior(item) with
        {
            Contour = contours[0],
            CutDepthOffsetMm = null
        };
        var interiors = ClipInteriors(
            Interiors(item, scale), replacement.RetainedSource);
        return Placement(board, item.Name, [polygon, .. interiors], item);
    }

    /// <summary>
    /// Objects in a touch group can only merge through the other method's checks, not this one.
    /// </summary>
    internal static bool IsMergeable(ObjectViewModel item)
        => CanMergeObjects(item) && item.TouchGroup is null;

    internal static bool CanMergeObjects(ObjectViewModel item)
        => !item.IsFingerRecess && !item.IsThroughCut && !item.IsWave
           && item.CutGroup is null && item.Polygone.Count(
               polygon => !polygon.IsInterior) == 1;

    internal static Geometry MergeOutline(BoardViewModel board, ObjectViewModel item)
    {
        var edgeRecess = BoardEdgeRecessProfile.Create(board, item);
        return edgeRecess is null ? BoardRecessProfile.InBoardMm(
            item, board.VorschauSkalierung, false) : edgeRecess.Geometry();
    }

    internal static ObjectViewModel MergeShapes(BoardViewModel board,
        System.Collections.Generic.IReadOnlyList<ObjectViewModel> items,
        Geometry? preparedOutline = null, int roundedJunctions = 0)
    {
        if (items.Count < 2 || items.Any(item => !CanMergeObjects(item)))
            throw new System.ArgumentException("Wähle überlappende Formen oder einzelne Objekte zum Verschmelzen.");
        var scale = board.VorschauSkalierung;
        var primary = Exterior(items[0]);
        // Zero depths are ignored, so objects without a depth can merge with any single depth.
        var depths = items.Select(item => Exterior(item).DepthMm)
            .Where(depth => depth > 0).Distinct().ToArray();
        if (depths.Length > 1)
            throw new System.ArgumentException("Gib den ausgewählten Formen dieselbe Frästiefe, bevor du sie verschmilzt.");
        var merged = preparedOutline ?? MergeConnected(items.Select(item =>
            BoardRecessProfile.InBoardMm(item, scale, false)).ToArray());
        // When the plain outlines do not connect, the edge-recess outlines are tried, and the
        // result is marked as an edge recess.
        var touchesEdgeRecess = merged is null || items.Any(item => Exterior(item).IsMergedEdgeRecess);
        if (merged is null)
            merged = MergeConnected(items.Select(item => MergeOutline(board, item)).ToArray())
                ?? throw new System.ArgumentException("Die ausgewählten Formen müssen sich überlappen.");
        // A merged outline reaching outside the board beyond 0.001 mm also counts as an edge
        // recess.
        touchesEdgeRecess |= !new Rect(-.001, -.001, board.Laenge + .002,
            board.Breite + .002).Contains(merged.Bounds);
        // Each rounded junction may add two vertices; beyond that budget the merge is refused.
        var newVertexBudget = items.Sum(item => Exterior(item).Contour.Vertices.Count) +
            2 * roundedJunctions;
        var outer = MergedContourBudget.ToContour(merged,
            newVertexBudget, 1) ?? throw new System.ArgumentException(
                "Die Verschmelzung würde zusätzliche Stützpunkte erfordern. Die Ausgangsobjekte bleiben erhalten.");
        var inner = items.SelectMany(item =>
        {
            var transform = PolygonTransform(item, scale);
            return item.Polygone.Where(polygon => polygon.IsInterior).Select(polygon =>
                polygon with { Contour = TransformPolygon(polygon.Contour, transform) });
        }).ToArray();
        // The total vertex count, including interiors, may not grow beyond the inputs plus the
        // junction allowance.
        if (outer.Vertices.Count + inner.Sum(polygon => polygon.Contour.Vertices.Count)
            > items.Sum(item => item.Polygone.Sum(polygon => polygon.Contour.Vertices.Count))
              + 2 * roundedJunctions)
            throw new System.ArgumentException(
                "Die Verschmelzung würde zusätzliche Stützpunkte erfordern. Die Ausgangsobjekte bleiben erhalten.");
        for (var i = 0; i < inner.Length; i++)
        {
            if (inner.Take(i).Any(other => BoardRecessProfile.CoveredArea(
                other.Contour.Geometry(), inner[i].Contour.Geometry()) is not null))
                throw new System.ArgumentException(
                    "Die Innenkonturen der Formen dürfen sich beim Verschmelzen nicht überlappen.");
        }
        return Placement(board, items[0].Name,
            [primary with
            {
                Contour = outer,
                DepthMm = depths.FirstOrDefault(),
                IsMergedEdgeRecess = touchesEdgeRecess
            }, .. inner], items[0], null, 0, touchesEdgeRecess);
    }

    /// <summary>
    /// Shapes are joined one at a time, always with one that overlaps the growing union; null means
    /// the set is not connected. At least one shape is required.
    /// </summary>
    private static Geometry? MergeConnected(Geometry[] shapes)
    {
        Geometry merged = shapes[0];
        var remaining = shapes.Skip(1).ToList();
        while (remaining.Count > 0)
        {
            var index = remaining.FindIndex(shape => BoardRecessProfile.CoveredArea(merged, shape) is not null);
            if (index < 0) return null;
            merged = BoardRecessProfile.Combine(merged, remaining[index], GeometryCombineMode.Union);
            remaining.RemoveAt(index);
        }
        return merged;
    }

    internal static ObjectViewModel Subtract(BoardViewModel board, ObjectViewModel item,
        ObjectViewModel cutter)
    {
        var scale = board.VorschauSkalierung;
        var polygon = Exterior(item);
        var cutRadius = item.IsFingerRecess ? polygon.RecessCutRadiusMm : 0;
        var shape = BoardRecessProfile.InBoardMm(item, scale, false);
        var cutterShape = BoardRecessProfile.InBoardMm(cutter, scale, false);
        if (BoardRecessProfile.CoveredArea(shape, cutterShape) is null)
            throw new System.ArgumentException("Die gezeichnete Form muss das Zielobjekt überlappen.");
        // A cutter fully inside would make a hole; islands are the tool for that.
        if (shape.FillContainsWithDetail(cutterShape, CutToleranceMm, ToleranceType.Absolute) is IntersectionDetail.FullyContains)
            throw new System.ArgumentException("Die Form liegt vollständig innen. Für eine stehenbleibende Fläche verwende „Insel bilden“.");
        var result = BoardRecessProfile.Combine(shape, cutterShape, GeometryCombineMode.Exclude);
        var rounded = RoundCut(result, cutterShape.GetOutlinedPathGeometry(CutToleranceMm, ToleranceType.Absolute), cutRadius);
        var contours = Read(rounded);
        if (contours.Count == 0)
            throw new System.ArgumentException("Nach dem Ausschneiden muss ein Objekt übrig bleiben.");
        // The largest contour is the outer outline; any other contour is a hole and is rejected
        // below.
        var outerContour = contours.MaxBy(contour => contour.Geometry().GetArea())!;
        var outerShape = outerContour.Geometry();
        var holes = contours.Where(contour => contour != outerContour)
            .ToArray();
        if (holes.Any(contour => !outerShape.FillContains(contour.Geometry(), CutToleranceMm, ToleranceType.Absolute)))
            throw new System.ArgumentException("Der Ausschnitt muss einen zusammenhängenden Außenumriss ergeben.");
        var outer = polygon with { Contour = outerContour };
        if (holes.Length != 0)
            throw new System.ArgumentException("Die Form liegt vollständig innen. Für eine stehenbleibende Fläche verwende „Insel bilden“.");
        var inner = ClipInteriors(Interiors(item, scale), rounded).ToArray();
        return Placement(board, item.Name, [outer, .. inner], item);
    }

    internal static ObjectViewModel CreateIsland(BoardViewModel board, ObjectViewModel item,
        ObjectViewModel cutter)
    {
        if (item.IsThroughCut || cutter.Polygone.Count != 1)
            throw new System.ArgumentException("Wähle eine geschlossene Form innerhalb eines Objekts mit Fräsboden.");
        var polygon = Exterior(item);
        var scale = board.VorschauSkalierung;
        var contour = TransformPolygon(
            Exterior(cutter).Contour, PolygonTransform(cutter, scale));
        var shape = contour.Geometry();
        // The island must keep a clearance to the target's outline and to
        // its interior contours.
        var clearance = BoardClearanceCheck.Expand(
            shape, CutToleranceMm, 1);
        var holes = Interiors(item, scale).ToArray();
        if (BoardRecessProfile.InBoardMm(item, scale, false).FillContainsWithDetail(
                clearance, CutToleranceMm, ToleranceType.Absolute) is not IntersectionDetail.FullyContains
            || holes.Any(entry => BoardRecessProfile.CoveredArea(
                clearance, entry.Geometry) is not null))
            throw new System.ArgumentException("Die Inselform muss vollständig im Zielobjekt liegen und Abstand zu seinen Innenkonturen halten.");
        var transform = PolygonTransform(item, scale);
        var rotated = item.Polygone.Select(old => old with
        { Contour = TransformPolygon(old.Contour, transform) });
        return Placement(board, item.Name, [.. rotated,
            new ObjectPolygon(contour, polygon.DepthMm)
            { IsInterior = true, IsIsland = true }], item);
    }

    private static ObjectPolygon Exterior(ObjectViewModel item)
    {
        // Taking two is enough to tell zero, one or more exteriors apart.
        var exterior = item.Polygone.Where(polygon => !polygon.IsInterior).Take(2).ToArray();
        if (exterior.Length != 1)
            throw new System.ArgumentException("Wähle ein Objekt mit genau einem Außenumriss.");
        return exterior[0];
    }

    internal static ObjectViewModel Placement(BoardViewModel board, string name,
        System.Collections.Generic.IReadOnlyList<ObjectPolygon> polygons,
        ObjectViewModel? previous = null,
        ParametricFigureDefinition? figure = null, double angle = 0,
        bool allowEdgeRecess = false, bool inheritPhotoOrigin = true,
        Vector offsetMm = default)
    {
        var detected = new DetectedObjectViewModel(name, polygons,
            previous?.Quelldatei ?? "", previous?.Referenz, 1, figure);
        var bounds = detected.FotoKontur.Bounds;
        var scale = board.VorschauSkalierung;
        var center = new Vector(bounds.Width * scale / 2, bounds.Height * scale / 2);
        // Shifts the position by how far the rotated centre moves, so rotating by the angle keeps
        // the shape's centre where the unrotated bounds placed it. With a 0 angle the offset is
        // zero.
        var offset = new RotateTransform(angle).Value.Transform(center) - center;
        var item = new ObjectViewModel(name, detected.ObjektKontur,
            (bounds.X + offsetMm.X) * scale + offset.X,
            (bounds.Y + offsetMm.Y) * scale + offset.Y,
            bounds.Width * scale, bounds.Height * scale, bounds.Width, bounds.Height,
            polygons, detected.Quelldatei, detected.Referenz, 1, figure)
        {
            PhotoOrigin = inheritPhotoOrigin ? previous?.PhotoOrigin : null,
            TouchGroup = previous?.TouchGroup,
            ArrangementGroup = previous?.ArrangementGroup,
            Rotation = angle
        };
        var boardBounds = new Rect(0, 0, board.Laenge, board.Breite);
        // The board rectangle grows 0.001 mm on each side to absorb rounding.
        boardBounds.Inflate(.001, .001);
        // Shapes outside the board are allowed only when edge recesses are permitted and the shape
        // forms an edge recess or an imported overhang.
        if (!boardBounds.Contains(BoardRecessProfile.InBoardMm(item, scale, false).Bounds)
            && (!allowEdgeRecess || (BoardEdgeRecessProfile.Create(board, item) is null
                && !BoardEdgeRecessProfile.IsImportedOverhang(board, item))))
            throw new System.ArgumentException("Die Form muss vollständig auf die Einlage passen.");
        return item;
    }

    private static System.Collections.Generic.IReadOnlyList<ClosedPolyline> Read(Geometry shape)
    {
        var geometry = shape.GetFlattenedPathGeometry(CutToleranceMm, ToleranceType.Absolute);
        var contours = PhotoLayoutContours.Read(geometry, CutToleranceMm, false);
        // When a flattened figure cannot be read as a contour, the count differs and the cut is
        // rejected rather than losing a contour silently.
        if (geometry.Figures.Count != contours.Count)
            throw new System.ArgumentException("Der Schnitt ergibt ungültige Konturen. Wähle einen kleineren Radius oder ändere den Schnitt.");
        return contours;
    }

    private static System.Collections.Generic.IEnumerable<(ObjectPolygon Polygon,
        Geometry Geometry)> Interiors(ObjectViewModel item, double scale)
    {
        // Returns early so objects without interiors never compute the transform.
        if (item.Polygone.All(polygon => !polygon.IsInterior))
            yield break;
        var transform = PolygonTransform(item, scale);
        foreach (var polygon in item.Polygone.Where(otherPolygon => otherPolygon.IsInterior))
            yield return (polygon, BoardRecessProfile.Transform(polygon.Contour.Geometry(), transform));
    }

    internal static Matrix PolygonTransform(ObjectViewModel item, double scale)
    {
        var old = item.Polygone.Select(polygon => polygon.Contour.Geometry().Bounds)
            .Aggregate(Rect.Empty, Rect.Union);
        var transform = Matrix.Identity;
        transform.Translate(-old.X, -old.Y);
        // A contour set with zero width or height gives an infinite scale factor here.
        transform.Scale(item.BreiteMm / old.Width, item.HoeheMm / old.Height);
        transform.RotateAt(item.Rotation, item.BreiteMm / 2, item.HoeheMm / 2);
        // The item position is stored in preview units, so dividing by the board preview scale
        // brings it to millimetres; the earlier steps normalise the contour bounds to origin,
        // stretch them to the object's millimetre size and rotate about that size's centre.
        transform.Translate(item.X / scale, item.Y / scale);
        return transform;
    }

    internal static ClosedPolyline TransformPolygon(ClosedPolyline contour, Matrix transform)
    {
        var old = contour.Geometry();
        // Gerundete Griffmuldenecken enthalten Kreissegmente. Reine
        // Linien-/Bogenpfade bleiben daher vollständig erhalten; nur der
        // allgemeine Fallback flacht eine Kontur ab.
        var arc = PhotoLayoutContours.ReadLineArc(old, transform);
        // Line and arc contours are transformed exactly; only other contours are flattened.
        if (arc is not null) return arc;
        var contours = Read(BoardRecessProfile.Transform(old, transform));
        if (contours.Count != 1)
            throw new System.ArgumentException("Die Form braucht einen geschlossenen Außenumriss.");
        return contours[0];
    }

    private static System.Collections.Generic.IEnumerable<ObjectPolygon> ClipInteriors(
        System.Collections.Generic.IEnumerable<(ObjectPolygon Polygon, Geometry Geometry)> interiors,
        Geometry shape)
    {
        foreach (var (polygon, interior) in interiors)
        {
            // Clip each interior contour to the new outline.
            foreach (var clipped in Read(
                BoardRecessProfile.Combine(interior, shape, GeometryCombineMode.Intersect)))
                yield return polygon with { Contour = clipped };
        }
    }

    private static Geometry RoundCut(Geometry shape, Geometry cutEdge, double radius)
    {
        Geometry Stroke(Geometry contour, double width) => contour.GetWidenedPathGeometry(
            new Pen(Brushes.Black, width) { LineJoin = PenLineJoin.Round },
            CutToleranceMm, ToleranceType.Absolute);
        // A zero radius leaves the cut sharp.
        if (radius == 0 || shape.IsEmpty()) return shape;
        // The radius may not exceed half the shape's smaller side, or the shrunk shape vanishes.
        if (radius > System.Math.Min(shape.Bounds.Width, shape.Bounds.Height) / 2)
            throw new System.ArgumentException("Der Eckenradius ist zu groß für die abgeschnittene Griffmulde.");
        var band = Stroke(shape.GetOutlinedPathGeometry(CutToleranceMm, ToleranceType.Absolute), 2 * radius);
        // Shrink the shape by the radius and grow it back to round its
        // corners; only the area near the cut edge takes the rounded form.
        var shrunk = BoardRecessProfile.Combine(shape, band, GeometryCombineMode.Exclude);
        if (shrunk.IsEmpty())
            throw new System.ArgumentException("Der Eckenradius ist zu groß für die abgeschnittene Griffmulde.");
        var regrown = BoardClearanceCheck.Expand(shrunk, radius, 1);
        // Only an area of twice the radius around the cut edge is replaced by the rounded form, so
        // corners away from the cut stay as they were.
        var cutBand = Stroke(cutEdge, 4 * radius);
        var body = BoardRecessProfile.Combine(shape, cutBand, GeometryCombineMode.Exclude);
        var arc = BoardRecessProfile.Combine(BoardRecessProfile.Combine(shape, regrown, GeometryCombineMode.Intersect), cutBand, GeometryCombineMode.Intersect);
        return BoardRecessProfile.Combine(body, arc, GeometryCombineMode.Union);
    }
}
