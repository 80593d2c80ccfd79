using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Plans automatic finger recesses on a private copy of the board's objects.
/// It mutates only its own planning board, never the user's current design.
/// </summary>
internal static class AutomaticRecessPlanner
{
    internal sealed record Source(
        string Name,
        Geometry Outline,
        double Xmm,
        double Ymm,
        double WidthMm,
        double HeightMm,
        double Rotation,
        ObjectPolygon[] Polygons,
        ParametricFigureDefinition? Figure,
        bool Recess);

    internal sealed record Input(
        double Width,
        double Height,
        int Thickness,
        BoardCornerSettings Corners,
        ClosedPolyline[] BoardContours,
        Source[] Objects,
        Geometry[] Labels,
        double RecessWidth);

    internal sealed record Part(ObjectPolygon[] Polygons, ParametricFigureDefinition Figure);

    internal sealed record Result(
        Part[] Parts,
        string[] Notices,
        int Existing,
        bool TimedOut,
        int[] ReplacedRecesses);

    private sealed record Section(double Along, double Width, int Intervals);

    private sealed record Candidate(Point[] Points, double Width);

    internal static Result Plan(Input input)
    {
        var started = System.Diagnostics.Stopwatch.StartNew();
        var board = new BoardViewModel("Griffmuldenplanung")
        {
            AllowCadSize = true,
            Laenge = input.Width,
            Breite = input.Height,
            MattenHoehe = input.Thickness,
            Corners = input.Corners,
            BoardContours = input.BoardContours
        };
        board.SetDepthLabelUpdatesEnabled(false);
        var scale = board.VorschauSkalierung;
        foreach (var source in input.Objects)
        {
            board.Objekte.Add(new ObjectViewModel(source.Name, source.Outline, source.Xmm * scale, source.Ymm * scale,
                source.WidthMm * scale, source.HeightMm * scale, source.WidthMm, source.HeightMm, source.Polygons, "",
                null, 1, source.Figure) { Rotation = source.Rotation });
        }
        var tools = board.Objekte.Where(item => !item.IsFingerRecess && !item.IsThroughCut).ToArray();
        var existingObjects = board.Objekte.ToArray();
        var shapes = board.Objekte.ToDictionary(item => item, item => BoardRecessProfile.InBoardMm(item, scale));
        var clearances = shapes.ToDictionary(pair => pair.Key,
            pair => BoardClearanceCheck.Expand(pair.Value, BoardClearanceCheck.ObjectFrameMm(pair.Key) + 5));
        var labelClearances = input.Labels.Select(label => BoardClearanceCheck.Expand(label, 5)).ToArray();
        var boardRegion = BoardGeometryEdit.Material(new Rect(0, 0, input.Width, input.Height), input.BoardContours, input.Corners);
        var parts = new List<Part>();
        var notices = new List<string>();
        var existing = 0;
        var replaced = new HashSet<ObjectViewModel>();
        var sharedRequired = new HashSet<ObjectViewModel>();
        foreach (var group in SharedRecesses(board, tools, shapes, clearances, labelClearances, input.RecessWidth, started, notices, replaced, sharedRequired))
            parts.Add(new(group.Polygone.Select(polygon => polygon.Copy()).ToArray(), group.Figure!));
        foreach (var tool in tools)
        {
            // The whole run shares a 4000 ms budget; shared recesses stop earlier, at 3000 ms, so
            // single recesses still get time.
            if (started.ElapsedMilliseconds >= 4000) break;
            var shape = shapes[tool];
            // A tool already touched by any finger recess, including one just added for a shared
            // row, is only counted and not given another.
            if (board.Objekte.Any(item => item.IsFingerRecess && BoardRecessProfile.Touches(shape, shapes[item]))) { existing++; continue; }
            // Vertical wrench rows are marked shared-only; a single recess must not stand in for
            // the missing shared one, which is reported instead.
            if (sharedRequired.Contains(tool)) continue;
            // Only outer, non-island polygons count for depth; with none, DefaultIfEmpty yields 0
            // and the tool is reported as needing a depth first.
            var depthMax = tool.Polygone.Where(polygon => !polygon.IsInterior && !polygon.IsIsland).Select(polygon => polygon.DepthMm).DefaultIfEmpty().Max();
            if (depthMax <= 0) { notices.Add($"{tool.Name}: zuerst Frästiefe festlegen."); continue; }
            var toolStarted = started.ElapsedMilliseconds;
            string? lastError = null;
            var added = false;
            var profile = Analyze(shape, tool.Name);
            var neighbors = clearances.Where(pair => pair.Key != tool).Select(pair => pair.Value).ToArray();
            // The cheap bounds test runs before the costly intersection; overlap below .001 mm² is
            // treated as touching, not blocking.
            bool Blocked(Geometry recess) => neighbors.Concat(labelClearances).Any(neighbor => recess.Bounds.IntersectsWith(neighbor.Bounds) &&
                Geometry.Combine(recess, neighbor, GeometryCombineMode.Intersect, null, .025, ToleranceType.Absolute).GetArea() > .001);
            foreach (var candidate in Candidates(profile, input.RecessWidth))
            {
                // Each tool gets at most 600 ms of candidates, so one hard outline cannot use up
                // the run's budget.
                if (started.ElapsedMilliseconds >= 4000 || started.ElapsedMilliseconds - toolStarted > 600) break;
                try
                {
                    var halfWidth = candidate.Width / 2;
                    var definition = new ParametricFigureDefinition(ParametricFigureKind.FingerRecess,
                        ParametricFigureService.SpineLength(candidate.Points) + 2 * halfWidth, candidate.Width,
                        BoardRecessProfile.DepthFromObject(depthMax, board.MaximumDepth), candidate.Points, halfWidth);
                    var pocket = ParametricFigureService.Create(definition);
                    // The raw pocket is checked before endpoint shaping, so blocked candidates
                    // skip the costlier contour work.
                    if (Blocked(pocket.Geometry())) continue;
                    var limits = new List<Geometry>();
                    var final = RecessEndpointContour.Apply(board, pocket, candidate.Points, candidate.Width,
                        out var includesInnerCorner, out var endpointDepth, halfWidth, false, true, true, false, null, limits.Add);
                    if (!final.Validate(out var finalReason))
                    {
                        lastError = finalReason;
                        continue;
                    }
                    var finalShape = final.Geometry();
                    if (!BoardRecessProfile.Touches(finalShape, shape) || Blocked(finalShape))
                        continue;
                    var recessDepth = BoardRecessProfile.AutomaticDepthForContour(board, finalShape, tools);
                    // The depth is the larger of the depth derived from the covered tools and the
                    // depth the endpoint shaping asks for; with neither, the object-derived depth
                    // stays.
                    definition = definition with { DepthMm = Math.Max(recessDepth ?? definition.DepthMm, endpointDepth ?? 0) };
                    var recessPolygon = new ObjectPolygon(final, definition.DepthMm)
                    {
                        DepthStepMm = 5,
                        HasRecessContourCut = includesInnerCorner
                    };
                    var part = BoardGeometryEdit.Placement(board, "KI-Griffmulde", [recessPolygon], null, definition);
                    // A recess leaving the board material is only kept as a proper edge notch.
                    if (!boardRegion.FillContains(finalShape, .005, ToleranceType.Absolute) &&
                        BoardEdgeRecessProfile.Create(board, part) == null) continue;
                    // Every limit contour collected by the endpoint shaping must still contain the
                    // final shape within .015, otherwise the candidate is dropped.
                    if (limits.Any(limit => !ContourAreaContainment.Contains(limit, finalShape, .015))) continue;
                    var pieces = new List<ObjectViewModel> { part };
                    var covered = BoardRecessProfile.CoveredArea(finalShape, shape);
                    // A recess crossing at least 35 mm of the tool is split at the tool so the
                    // tool outline is not cut away; smaller overlaps stay one piece.
                    if (covered != null && RecessOverlapWidth.Measure(shape, covered) >= 35)
                        pieces = BoardGeometryEdit.SplitRecessAtObject(board, part, tool).Parts.ToList();
                    if (pieces.Count == 0) continue;
                    RecessExternalAccess.Validate(board, pieces, candidate.Points, finalShape);
                    // After splitting, at least one piece must still reach into the tool, or the
                    // recess gives no grip.
                    if (!pieces.Any(piece => BoardRecessProfile.CoveredArea(BoardRecessProfile.InBoardMm(piece, scale), shape) != null)) continue;
                    if (pieces.Any(piece => Blocked(BoardRecessProfile.InBoardMm(piece, scale)))) continue;
                    foreach (var piece in pieces)
                    {
                        parts.Add(new Part(piece.Polygone.Select(polygon => polygon.Copy()).ToArray(), piece.Figure ?? definition));
                        // Accepted pieces join the planning board and the clearance maps, so later
                        // tools keep clear of them.
                        board.Objekte.Add(piece);
                        shapes[piece] = BoardRecessProfile.InBoardMm(piece, scale);
                        clearances[piece] = BoardClearanceCheck.Expand(shapes[piece], BoardClearanceCheck.ObjectFrameMm(piece) + 5);
                    }
                    added = true;
                    break;
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
                {
                    lastError = exception.Message;
                }
            }
            if (!added) notices.Add(tool.Name + ": keine passende Griffmulde mit ausreichendem Freiraum gefunden." + (lastError == null ? "" : " " + lastError));
        }
        var timedOut = started.ElapsedMilliseconds >= 4000;
        if (timedOut)
            notices.Add("Zeitlimit erreicht; übrige Objekte unverändert. Erneut starten ergänzt fehlende Griffmulden.");
        // Recounted at the end over the planning board, so tools covered by shared recesses or
        // skipped for time are also listed.
        var withoutAccess = tools.Where(tool => !board.Objekte.Any(item => item.IsFingerRecess && BoardRecessProfile.CoveredArea(BoardRecessProfile.InBoardMm(item, scale), shapes[tool]) != null)).ToArray();
        if (withoutAccess.Length > 0)
            notices.Insert(0, $"Nicht vollständig: {withoutAccess.Length} Werkzeug(e) ohne Griffzugang: {string.Join(", ", withoutAccess.Select(t => t.Name))}. Abstände/Platz anpassen und erneut starten.");
        // Replaced recesses are returned as indices into the object list as it stood before
        // planning, since they were removed from the board.
        return new(parts.ToArray(), notices.ToArray(), existing, timedOut,
            existingObjects.Select((item, index) => (item, index)).Where(entry => replaced.Contains(entry.item)).Select(entry => entry.index).ToArray());
    }

    private sealed record Profile(
        (Point Start, Point End)[] Edges, FillRule Fill, Vector Axis, Vector Cross, double Start, double Length,
        double CrossStart, double CrossLength, double Preferred, double ShaftMiddle, bool Wrench, bool Pliers, bool HeadAtStart);

    /// <summary>
    /// Finds the main axis of an outline from the second moments of its edges, weighted by edge
    /// length, and samples 23 cross sections to tell shaft, head and jaws apart.
    /// </summary>
    private static Profile Analyze(Geometry shape, string name)
    {
        var flattened = shape.GetFlattenedPathGeometry(.1, ToleranceType.Absolute);
        var edges = PlanarLineCut.Edges(flattened, .1).Select(edge => (edge.Start, edge.End)).ToArray();
        var lengthTotal = edges.Sum(edge => (edge.End - edge.Start).Length);
        // Centroid of the outline's edges weighted by length; the Max guard avoids dividing by
        // zero for an empty outline.
        var centroid = new Point(edges.Sum(edge => (edge.Start.X + edge.End.X) / 2 * (edge.End - edge.Start).Length) / Math.Max(lengthTotal, .001),
            edges.Sum(edge => (edge.Start.Y + edge.End.Y) / 2 * (edge.End - edge.Start).Length) / Math.Max(lengthTotal, .001));
        double xx = 0, yy = 0, xy = 0;
        foreach (var edge in edges)
        {
            var center = edge.Start + (edge.End - edge.Start) / 2 - centroid;
            var edgeLength = (edge.End - edge.Start).Length;
            xx += center.X * center.X * edgeLength; yy += center.Y * center.Y * edgeLength; xy += center.X * center.Y * edgeLength;
        }
        // Principal axis angle, half of atan2(2xy, xx-yy); a square or circle gives xy=0 and
        // xx=yy, so angle 0 and the x axis.
        var angle = .5 * Math.Atan2(2 * xy, xx - yy);
        var axis = new Vector(Math.Cos(angle), Math.Sin(angle));
        var cross = new Vector(-axis.Y, axis.X);
        var points = edges.SelectMany(edge => new[] { edge.Start, edge.End }).ToArray();
        var start = points.Min(p => (Vector)p * axis);
        var length = points.Max(p => (Vector)p * axis) - start;
        var crossStart = points.Min(p => (Vector)p * cross);
        var crossLength = points.Max(p => (Vector)p * cross) - crossStart;
        var sections = new List<Section>();
        for (var index = 1; index < 24; index++)
        {
            var along = start + length * index / 24;
            // Rays start 1 mm before the outline on the cross axis so the first interval begins
            // inside the ray.
            var origin = (Point)(axis * along + cross * (crossStart - 1));
            var intervals = RecessContourRay.Intervals(edges, flattened.FillRule, origin, cross)
                .Where(interval => interval.End - interval.Start > 1).ToArray();
            // Width spans from the first to the last filled interval, so gaps between jaws count
            // as width; Intervals counts the separate pieces.
            if (intervals.Length > 0) sections.Add(new(along, intervals[^1].End - intervals[0].Start, intervals.Length));
        }
        // The shaft is the narrowest section between 30% and 70% of the length; with no sections
        // there, the full cross width stands in.
        var shaftSections = sections.Where(section => section.Along > start + length * .3 && section.Along < start + length * .7).ToArray();
        var shaft = shaftSections.Length > 0 ? shaftSections.Min(section => section.Width) : crossLength;
        var headWidth = sections.Where(section => section.Along < start + length * .25).Select(section => section.Width).DefaultIfEmpty(shaft).Max();
        var tailWidth = sections.Where(section => section.Along > start + length * .75).Select(section => section.Width).DefaultIfEmpty(shaft).Max();
        var preferred = start + length / 2;
        var lower = name.ToLowerInvariant();
        var spikes = sections.Where(section => section.Intervals >= 2).ToArray();
        var pliers = lower.Contains("zange") || lower.Contains("pliers") ||
            spikes.Count(section => section.Along > start + length * .2 && section.Along < start + length * .85) >= 6;
        var wrench = !pliers && (lower.Contains("schlüssel") || lower.Contains("schluessel") || lower.Contains("wrench") ||
            lower.Contains("spanner") || (headWidth > shaft * 1.25 && tailWidth > shaft * 1.25));
        var shaftMiddle = start + length / 2;
        // The shaft midpoint is the center of the longest run of single-piece sections within 1.4
        // times the shaft width around the middle.
        var narrow = sections.Select((section, index) => (section, index))
            .Where(entry => entry.section.Intervals == 1 && entry.section.Width <= shaft * 1.4).ToArray();
        if (narrow.Length > 0)
        {
            var nearest = narrow.MinBy(entry => Math.Abs(entry.section.Along - start - length / 2)).index;
            int first = nearest, last = nearest;
            while (first > 0 && sections[first - 1].Intervals == 1 && sections[first - 1].Width <= shaft * 1.4) first--;
            while (last + 1 < sections.Count && sections[last + 1].Intervals == 1 && sections[last + 1].Width <= shaft * 1.4) last++;
            shaftMiddle = (sections[first].Along + sections[last].Along) / 2;
        }
        var hammer = lower.Contains("hammer") ||
            (Math.Max(headWidth, tailWidth) > shaft * 2.2 && Math.Min(headWidth, tailWidth) < Math.Max(headWidth, tailWidth) * .65);
        if (wrench) preferred = shaftMiddle;
        else if (hammer)
        {
            // Hammer-like tools have one large head; the recess goes just beyond it.
            var headAtStart = headWidth >= tailWidth;
            var head = sections.Where(section => section.Width > shaft * 1.6 && (headAtStart ? section.Along < start + length * .35 : section.Along > start + length * .65)).ToArray();
            preferred = (head.Length == 0 ? headAtStart ? start : start + length :
                (headAtStart ? head.Max(section => section.Along) : head.Min(section => section.Along))) + (headAtStart ? 30 : -30);
        }
        else if (pliers) preferred = spikes.Length > 0 ? spikes.Average(section => section.Along) : start + length * (headWidth > tailWidth ? .7 : .3);
        // Clamping to 15–85% keeps the recess off the very ends, for example 15–85 mm on a 100 mm
        // tool starting at 0.
        preferred = Math.Clamp(preferred, start + length * .15, start + length * .85);
        return new(edges, flattened.FillRule, axis, cross, start, length, crossStart, crossLength, preferred, shaftMiddle, wrench, pliers, headWidth >= tailWidth);
    }

    internal static Point? ShaftMidpoint(Geometry outline) =>
        !outline.Bounds.IsEmpty ? ShaftMidpoint(Analyze(outline, "")) : null;

    private static Point? ShaftMidpoint(Profile profile)
    {
        // The sample stays between 20% and 80% of the length; the widest filled interval there
        // gives the midpoint across the shaft.
        var along = Math.Clamp(profile.ShaftMiddle, profile.Start + profile.Length * .2, profile.Start + profile.Length * .8);
        var origin = (Point)(profile.Axis * along + profile.Cross * (profile.CrossStart - 1));
        var intervals = RecessContourRay.Intervals(profile.Edges, profile.Fill, origin, profile.Cross)
            .Where(interval => interval.End - interval.Start > 1).OrderByDescending(interval => interval.End - interval.Start).ToArray();
        return intervals.Length > 0 ? origin + profile.Cross * ((intervals[0].Start + intervals[0].End) / 2) : null;
    }

    private static IEnumerable<Candidate> Candidates(Profile profile, double requestedWidth)
    {
        // Narrower fallbacks of 20 and 16 mm are tried only when the requested width is larger;
        // Distinct drops repeats.
        var widths = new[] { requestedWidth, Math.Min(requestedWidth, 20), Math.Min(requestedWidth, 16) }.Distinct();
        foreach (var curved in new[] { false, true })
            foreach (var width in widths)
                foreach (var relative in new[] { 0d, -10, 10, -20, 20 })
                {
                    var along = profile.Preferred + relative;
                    // Skipped when the recess would reach past either end of the tool.
                    if (along < profile.Start + width / 2 || along > profile.Start + profile.Length - width / 2) continue;
                    foreach (var side in new[] { -1, 1 })
                    {
                        // Rays come from 1 mm outside each side, so the first interval starts at
                        // the tool's outer edge.
                        var origin = (Point)(profile.Axis * along + profile.Cross * (side < 0 ? profile.CrossStart - 1 : profile.CrossStart + profile.CrossLength + 1));
                        var direction = profile.Cross * -side;
                        var interval = RecessContourRay.Intervals(profile.Edges, profile.Fill, origin, direction).FirstOrDefault(part => part.End - part.Start > 1);
                        if (interval.End <= interval.Start) continue;
                        var boundary = origin + direction * interval.Start;
                        // The recess reaches up to 5 mm into the tool, or 40% of a thinner
                        // section, and starts 6 mm outside it.
                        var inner = boundary + direction * Math.Min(5, (interval.End - interval.Start) * .4);
                        var outer = boundary - direction * 6;
                        if (!curved) { yield return new(new[] { outer, inner }, width); continue; }
                        var middle = outer + (boundary - outer) * .5;
                        foreach (var bend in new[] { -1, 1 })
                            yield return new([outer, middle + profile.Axis * (bend * width * .6), inner], width);
                    }
                }
    }

    private static Point[]? ShaftAccessPath(IReadOnlyList<ObjectViewModel> members,
        Dictionary<ObjectViewModel, Profile> profiles, double middleOffset, double width, bool forceMiddle = false)
    {
        if (members.Count < 2) return null;
        var centers = new List<Point>();
        foreach (var item in members)
        {
            if (ShaftMidpoint(profiles[item]) is not { } center) return null;
            centers.Add(center);
        }
        if (centers.Count < 2) return null;
        Point[]? PathThrough(int[] selected)
        {
            // Only middle points are shifted along their tool's axis; the two end points stay on
            // the outer tools' shaft midpoints.
            var points = selected.Select(index => centers[index] + ((index != 0 && index != centers.Count - 1) ? profiles[members[index]].Axis * middleOffset : new Vector())).ToArray();
            // Extend both ends just past the outline of the outer tools.
            var first = UnboundedShapeRay(points[0], points[0] - points[1], profiles[members[0]]);
            var last = UnboundedShapeRay(points[^1], points[^1] - points[^2], profiles[members[members.Count - 1]]);
            if (first == null || last == null) return null;
            Point[] path = [first.Value, .. points, last.Value];
            var centerline = ParametricFigureService.CreateRecessCenterline(path);
            var band = centerline.GetWidenedPathGeometry(new Pen(Brushes.Black, width)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            }, .025, ToleranceType.Absolute);
            // The widened band must cover every member's shaft midpoint, otherwise this path
            // misses a tool.
            if (centers.Any(center => !band.FillContains(center, .025, ToleranceType.Absolute))) return null;
            // The path always starts at the longer of the two end tools.
            if (profiles[members[0]].Length < profiles[members[members.Count - 1]].Length) Array.Reverse(path);
            return path;
        }
        if (!forceMiddle && PathThrough([0, centers.Count - 1]) is { } direct) return direct;
        if (centers.Count < 3) return null;
        // An odd count uses the single middle tool; an even count uses both middle tools, for
        // example indices 1 and 2 of 4.
        int[] middle = centers.Count % 2 == 1 ? [centers.Count / 2] : [centers.Count / 2 - 1, centers.Count / 2];
        return PathThrough([0, .. middle, centers.Count - 1]);
    }

    private static Point? UnboundedShapeRay(Point center, Vector outward, Profile profile)
    {
        if (outward.LengthSquared < .0000000001) return null;
        outward.Normalize();
        // Looks for the interval that holds the start point, then goes 6 mm beyond where it leaves
        // the outline.
        var interval = RecessContourRay.Intervals(profile.Edges, profile.Fill, center, outward).FirstOrDefault(part => part.Start < .01 && part.End > .01);
        return interval.End > .01 ? center + outward * (interval.End + 6) : null;
    }

    private static ObjectViewModel[] SharedRecesses(BoardViewModel board, ObjectViewModel[] tools,
        Dictionary<ObjectViewModel, Geometry> shapes, Dictionary<ObjectViewModel, Geometry> clearances, Geometry[] labels,
        double width, System.Diagnostics.Stopwatch clock, List<string> notices, HashSet<ObjectViewModel> replaced,
        HashSet<ObjectViewModel> sharedRequired)
    {
        var result = new List<ObjectViewModel>();
        var remaining = tools.Where(tool => tool.Polygone.Any(polygon => !polygon.IsInterior && polygon.DepthMm > 0)).ToHashSet();
        var profileCache = remaining.ToDictionary(tool => tool, tool => Analyze(shapes[tool], tool.Name));
        // Shared rows stop at 3000 ms so the single-recess pass keeps part of the 4000 ms budget.
        while (remaining.Count > 0 && clock.ElapsedMilliseconds < 3000)
        {
            // Wrenches anchor first, then the lowest tool, then the leftmost; pliers never anchor.
            var anchor = tools.Where(tool => remaining.Contains(tool) && !profileCache[tool].Pliers)
                .OrderByDescending(tool => profileCache[tool].Wrench).ThenByDescending(tool => shapes[tool].Bounds.Bottom).ThenBy(tool => shapes[tool].Bounds.Left).FirstOrDefault();
            if (anchor == null) break;
            // The anchor is taken out even when it is skipped, so each tool anchors at most once.
            remaining.Remove(anchor);
            var extent = shapes[anchor].Bounds;
            var vertical = extent.Height >= extent.Width;
            // Only elongated tools can anchor a shared shaft recess.
            var anchorProportions = shapes[anchor].Bounds;
            if (Math.Max(anchorProportions.Width, anchorProportions.Height) < 2 * Math.Min(anchorProportions.Width, anchorProportions.Height))
                continue;
            var members = new List<ObjectViewModel> { anchor };
            // Members added during the loop are themselves compared, so a chain of neighbours
            // joins one row.
            for (var index = 0; index < members.Count; index++)
                foreach (var candidate in remaining.ToArray())
                {
                    // Pliers never join a shared shaft.
                    if (profileCache[candidate].Pliers) continue;
                    var a = shapes[members[index]].Bounds;
                    var b = shapes[candidate].Bounds;
                    // Tools of a different kind only join when their bottom ends line up.
                    var sameBottom = Math.Abs(a.Bottom - b.Bottom) <= Math.Max(5, Math.Min(a.Height, b.Height) * .2);
                    if (profileCache[anchor].Wrench != profileCache[candidate].Wrench && !sameBottom) continue;
                    // A candidate must lie in the same direction as the anchor and be at least
                    // twice as long as wide.
                    if (b.Height >= b.Width != vertical || Math.Max(b.Width, b.Height) < 2 * Math.Min(b.Width, b.Height)) continue;
                    var overlap = vertical ? Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) : Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
                    var endGap = vertical ? Math.Max(a.Left, b.Left) - Math.Min(a.Right, b.Right) : Math.Max(a.Top, b.Top) - Math.Min(a.Bottom, b.Bottom);
                    // Members must overlap along the row by at least 40% of the shorter length and
                    // lie no more than 30 mm apart.
                    if (overlap < (vertical ? Math.Min(a.Height, b.Height) : Math.Min(a.Width, b.Width)) * .4 || endGap > 30) continue;
                    remaining.Remove(candidate); members.Add(candidate);
                }
            // A group whose members all share one user-made recess, not one named KI-Griffmulde,
            // is left as it is.
            if (members.Count < 2 || shapes.Any(pair => pair.Key.IsFingerRecess && pair.Key.Name != "KI-Griffmulde" &&
                    members.All(tool => BoardRecessProfile.CoveredArea(pair.Value, shapes[tool]) != null))) continue;
            members = members.OrderBy(tool => vertical ? shapes[tool].Bounds.Left : shapes[tool].Bounds.Top).ToList();
            var profiles = members.ToDictionary(tool => tool, tool => profileCache[tool]);
            // The row counts as wrenches when at least half its members are wrenches, so a tie
            // counts.
            var wrench = profiles.Values.Count(profile => profile.Wrench) * 2 >= members.Count;
            var sharedOnly = wrench && vertical;
            if (sharedOnly) sharedRequired.UnionWith(members);
            // Recesses touching any member are excluded from the clearance check because they may
            // be replaced.
            var affectedRecesses = shapes.Where(pair => pair.Key.IsFingerRecess && members.Any(tool => BoardRecessProfile.CoveredArea(pair.Value, shapes[tool]) != null)).Select(pair => pair.Key).ToHashSet();
            var built = false;
            foreach (var access in SharedAccessPaths(members, profiles, shapes, vertical, wrench, width))
            {
                if (clock.ElapsedMilliseconds >= 3000) break;
                try
                {
                    var depth = members.Max(tool => tool.Polygone.Where(polygon => !polygon.IsInterior).Max(polygon => polygon.DepthMm));
                    var definition = new ParametricFigureDefinition(ParametricFigureKind.FingerRecess,
                        ParametricFigureService.SpineLength(access) + width, width,
                        BoardRecessProfile.DepthFromObject(depth, board.MaximumDepth), access, width / 2);
                    var pocket = RecessEndpointContour.Apply(board, ParametricFigureService.Create(definition), access, width,
                        out var fullWidth, out _, width / 2, false, true, false, false, null, null);
                    var shape = pocket.Geometry();
                    if (!members.All(tool => BoardRecessProfile.CoveredArea(shape, shapes[tool]) != null)) continue;
                    if (clearances.Any(pair => !members.Contains(pair.Key) && !affectedRecesses.Contains(pair.Key) && shape.Bounds.IntersectsWith(pair.Value.Bounds) &&
                            Geometry.Combine(shape, pair.Value, GeometryCombineMode.Intersect, null, .025, ToleranceType.Absolute).GetArea() > .001) ||
                        labels.Any(obstacle => shape.Bounds.IntersectsWith(obstacle.Bounds) &&
                            Geometry.Combine(shape, obstacle, GeometryCombineMode.Intersect, null, .025, ToleranceType.Absolute).GetArea() > .001)) continue;
                    var part = BoardGeometryEdit.Placement(board, "KI-Griffmulde", [new ObjectPolygon(pocket,
                        definition.DepthMm)
                    {
                        DepthStepMm = 5,
                        HasRecessContourCut = fullWidth
                    }], null, definition);
                    var parts = new List<ObjectViewModel> { part };
                    // Shared-only rows are never split, so the recess stays continuous across
                    // every shaft.
                    foreach (var member in sharedOnly ? Enumerable.Empty<ObjectViewModel>() : members)
                    {
                        var next = new List<ObjectViewModel>();
                        foreach (var piece in parts)
                        {
                            var covered = BoardRecessProfile.CoveredArea(BoardRecessProfile.InBoardMm(piece, board.VorschauSkalierung), shapes[member]);
                            if (covered != null && RecessOverlapWidth.Measure(shapes[member], covered) >= 35)
                                next.AddRange(BoardGeometryEdit.SplitRecessAtObject(board, piece, member).Parts);
                            else next.Add(piece);
                        }
                        parts = next;
                    }
                    // Each member must still be reached by some piece after splitting.
                    if (parts.Count == 0 || !members.All(tool => parts.Any(part => BoardRecessProfile.CoveredArea(
                        BoardRecessProfile.InBoardMm(part, board.VorschauSkalierung), shapes[tool]) != null))) continue;
                    RecessExternalAccess.Validate(board, parts, access, shape);
                    // A KI-Griffmulde in the group's way is replaced by the shared recess.
                    foreach (var old in affectedRecesses.Where(item => item.Name == "KI-Griffmulde" && !result.Contains(item)))
                    {
                        replaced.Add(old);
                        board.Objekte.Remove(old);
                        shapes.Remove(old);
                        clearances.Remove(old);
                    }
                    foreach (var piece in parts)
                    {
                        var region = BoardRecessProfile.InBoardMm(piece, board.VorschauSkalierung);
                        board.Objekte.Add(piece);
                        shapes[piece] = region;
                        // Shared pieces get a fixed 10 mm clearance, unlike the frame-based
                        // clearance used elsewhere.
                        clearances[piece] = BoardClearanceCheck.Expand(region, 10);
                    }
                    result.AddRange(parts);
                    built = true;
                    break;
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
                {
                    System.Diagnostics.Trace.TraceWarning("Gemeinsame KI-Griffmulde: {0}", exception.Message);
                }
            }
            if (wrench && !built) notices.Add($"Nicht vollständig: Für eine Reihe aus {members.Count} Werkzeugen konnte keine gemeinsame Schaft-Griffmulde gebildet werden. Einzelne Griffmulden ersetzen diesen gemeinsamen Verlauf nicht.");
        }
        return result.ToArray();
    }

    private static IEnumerable<Point[]> SharedAccessPaths(IReadOnlyList<ObjectViewModel> members,
        Dictionary<ObjectViewModel, Profile> profiles, Dictionary<ObjectViewModel, Geometry> shapes, bool vertical, bool shaftGroup, double width)
    {
        var extent = members.Select(tool => shapes[tool].Bounds).Aggregate(Rect.Union);
        Point[]? PathAtStation(double station)
        {
            var origin = vertical ? new Point(extent.Left - 1, station) : new Point(station, extent.Top - 1);
            var direction = vertical ? new Vector(1, 0) : new Vector(0, 1);
            var sections = members.Select(tool => RecessContourRay.Intervals(profiles[tool].Edges, profiles[tool].Fill, origin, direction)
                .Where(interval => interval.End - interval.Start > 1).ToArray()).ToArray();
            if (sections.Any(section => section.Length == 0)) return null;
            var all = sections.SelectMany(section => section).ToArray();
            var first = all.Min(interval => interval.Start) - 6;
            var last = all.Max(interval => interval.End) + 6;
            // A straight cut across every member, starting and ending 6 mm outside the outermost contours.
            return [origin + direction * first, origin + direction * last];
        }
        if (shaftGroup && !vertical)
        {
            // Lying tool rows: cross all members a fixed distance behind the head of the longest one.
            var longest = members.MaxBy(item => profiles[item].Length)!;
            var longestProfile = profiles[longest];
            foreach (var offset in new[] { 0d, -3, 3, -6, 6 })
            {
                // 35 mm from the head, shifted by up to 6 mm, and kept within the tool length so
                // the recess fits.
                var along = Math.Clamp(35 + offset, width / 2, Math.Max(width / 2, longestProfile.Length - width / 2));
                var position = longestProfile.HeadAtStart ? longestProfile.Start + along : longestProfile.Start + longestProfile.Length - along;
                var anchor = (Point)(longestProfile.Axis * position + longestProfile.Cross * (longestProfile.CrossStart + longestProfile.CrossLength / 2));
                // Lying rows are cut at the x of the point found on the longest tool.
                if (PathAtStation(anchor.X) is { } path) yield return path;
            }
        }
        if (shaftGroup)
        {
            // Paths through the shaft midpoints; the direct path first, offset middle points as fallbacks.
            foreach (var offset in new[] { 0d, -3, 3, -6, 6 })
                if (ShaftAccessPath(members, profiles, offset, width, offset != 0) is { } offsetPath) yield return offsetPath;
            yield break;
        }
        // Stations within the range that all members share, middle first.
        var low = members.Max(tool => vertical ? shapes[tool].Bounds.Top : shapes[tool].Bounds.Left);
        var high = members.Min(tool => vertical ? shapes[tool].Bounds.Bottom : shapes[tool].Bounds.Right);
        foreach (var mix in new[] { 0.5, .35, .65, .2, .8 })
        {
            var station = low + (high - low) * mix;
            if (PathAtStation(station) is { } stationPath) yield return stationPath;
        }
    }
}
