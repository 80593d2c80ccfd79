using System.Diagnostics;
using System.Runtime.InteropServices;
using ShadowBoardDesigner.ViewModels;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>Prüft, ob alle platzierten Objekte auf denselben Abstand geweitet noch Platz finden.</summary>
internal sealed class BoardClearanceCheck
{
    private const double ClearanceMm = 5;
    private const double OverlapToleranceMm = 0.3;
    internal const double RequiredBoardEdgeMm = 9.7;
    internal const double BoardFrameMm = 5, ArrangementEdgeMm = 10, HalfOverlapToleranceMm = OverlapToleranceMm / 2;
    private readonly Dictionary<(ObjectViewModel Item, bool Nominal), (Geometry Source, double Radius, Geometry? Frame)> _cache = [];
    private BoardViewModel? _board;
    private double _scale;
    private Geometry? _frameSource;
    private Geometry? _boardFrame;
    private Geometry? _edgeSafeMaterial;
    private Rect _frameBounds;

    internal void Clear()
    {
        _board = null;
        _cache.Clear();
        _frameSource = _boardFrame = _edgeSafeMaterial = null;
    }

    internal Dictionary<ObjectViewModel, Geometry> DisplayFrames(BoardViewModel board)
    {
        Prepare(board);
        return board.Objekte.ToDictionary(item => item,
            item => LocateFrame(item, true, item.EffectiveDisplayGeometry, ObjectFrameMm(item) * _scale)!);
    }

    internal Geometry DisplayBoardFrame(BoardViewModel board)
    {
        Prepare(board);
        return BoardFrames(board).Frame;
    }

    private void Prepare(BoardViewModel board)
    {
        // Cached frames are in preview units, so a different board or preview scale makes all of
        // them invalid.
        if (!ReferenceEquals(_board, board) || _scale != board.VorschauSkalierung)
            Clear();
        _board = board;
        _scale = board.VorschauSkalierung;
        var placed = board.Objekte.ToHashSet();
        // Entries for pieces no longer on the board are dropped so the cache does not hold removed
        // objects.
        foreach (var key in _cache.Keys.Where(key => !placed.Contains(key.Item)).ToArray())
            _cache.Remove(key);
    }

    private (Geometry Frame, Geometry? EdgeSafeMaterial) BoardFrames(BoardViewModel board)
    {
        var contour = board.BoardPreviewClip;
        var bounds = new Rect(0, 0, board.VorschauBreite, board.VorschauHoehe);
        // The frames are reused only while the preview clip instance and the board size are
        // unchanged. A different clip object forces a rebuild even if its shape is the same.
        if (_boardFrame != null && ReferenceEquals(contour, _frameSource) && bounds == _frameBounds)
            return (_boardFrame, _edgeSafeMaterial!);
        // A plain rectangle inset is enough unless the board has contours or its corners differ
        // from the default settings (false, 4). Only custom outlines get the edge-safe material
        // used in Check.
        var customContour = board.BoardContours.Count > 0 || board.Corners != new BoardCornerSettings(false, 4) ? contour : null;
        _frameSource = contour;
        _frameBounds = bounds;
        bounds.Inflate(-BoardFrameMm * _scale, -BoardFrameMm * _scale);
        _boardFrame = customContour is null ? new RectangleGeometry(bounds) : Inset(customContour, BoardFrameMm * _scale, _scale);
        _edgeSafeMaterial = customContour is null ? null : Inset(customContour, RequiredBoardEdgeMm * _scale, _scale);
        _boardFrame.Freeze();
        return (_boardFrame, _edgeSafeMaterial!);
    }

    private Geometry? LocateFrame(ObjectViewModel item, bool nominal, Geometry source, double radius)
    {
        var key = (item, nominal);
        // A cached offset is rebuilt when the source geometry instance or the radius changes. A
        // failed offset is cached as null, and so is not retried until one of these changes.
        if (!_cache.TryGetValue(key, out var cached) || !ReferenceEquals(source, cached.Source) || cached.Radius != radius)
            _cache[key] = cached = (source, radius, CreateOffset(source, radius, _scale));
        if (cached.Frame is null)
            return null;
        // The offset is cached at the origin and placed per call, so moving a piece does not
        // rebuild its frame.
        return new GeometryGroup
        {
            Transform = new TranslateTransform(item.DisplayX, item.DisplayY),
            Children = { cached.Frame }
        };
    }

    internal static double ObjectFrameMm(ObjectViewModel item)
    {
        var deepestMm = item.Polygone.Where(polygon => !polygon.IsIsland)
            .DefaultIfEmpty().Max(polygon => polygon is null ? 0 : item.WithEffectiveDepth(polygon).DepthMm);
        // Pieces whose deepest outer pocket is over 0 and at most 10 mm get a 3 mm margin. Deeper
        // pieces, or pieces with no outer polygon (max 0), get the full ClearanceMm.
        return deepestMm is > 0 and <= 10
            ? 3 : ClearanceMm;
    }

    internal Result Check(BoardViewModel board, IReadOnlySet<ObjectViewModel>? moving = null, bool baseContours = false,
        bool captureLocations = false, bool includeAcceptedObjectConflicts = false)
    {
        Prepare(board);
        var placedItems = board.Objekte.ToHashSet();
        var boundaryFrame = BoardFrames(board).Frame;
        var inset = new Rect(0, 0, board.VorschauBreite, board.VorschauHoehe);
        inset.Inflate(-RequiredBoardEdgeMm * _scale, -RequiredBoardEdgeMm * _scale);
        var collision = false;
        var offsets = board.Objekte.ToDictionary(item => item,
            item => ObjectFrameMm(item) * _scale);
        var placements = board.Objekte.Select(item => new Placement(item, ExpandedBounds(item),
            item.Polygone.FirstOrDefault(polygon => polygon.CutGroupId.HasValue)?.CutGroupId))
            .OrderBy(layout => layout.Bounds.Left).ToArray();
        var frames = new Dictionary<ObjectViewModel, Geometry>();
        var edgeRecesses = new Dictionary<ObjectViewModel, bool>();
        var coverageOutlines = new Dictionary<ObjectViewModel, Geometry>();
        var conflicts = new HashSet<ObjectViewModel>();
        var overlappingPairs = new HashSet<(ObjectViewModel First, ObjectViewModel Second)>();
        var boardConflicts = new HashSet<ObjectViewModel>();
        var locations = new List<Geometry>();
        var fingerRecesses = board.Objekte.Where(item => item.IsFingerRecess).ToArray();
        RecessConflictExemption? recessAllowances = null;
        for (var index = 0; index < placements.Length; index++)
        {
            var (item, itemBounds, itemCut) = placements[index];
            if (itemBounds.IsEmpty || moving is not null && !moving.Contains(item))
                continue;
            var displayed = BoundsOf(item).Bounds;
            displayed.Offset(item.DisplayX, item.DisplayY);
            // The bounds shrink by a tiny amount so a piece lying exactly on the inset edge still
            // counts as contained despite rounding.
            displayed.Inflate(-0.000001, -0.000001);
            Geometry? itemMaterial = null;
            if (_edgeSafeMaterial is not null || captureLocations)
                itemMaterial = new GeometryGroup
                {
                    Transform = new TranslateTransform(item.DisplayX, item.DisplayY),
                    Children = { BoundsOf(item) }
                };
            // A piece fails the edge test if it leaves the rectangular inset or, for a custom
            // board outline, is not fully inside the inset material. Pieces that have an edge
            // recess or overhang are exempt.
            if ((!inset.Contains(displayed) || _edgeSafeMaterial is not null &&
                 !_edgeSafeMaterial.FillContains(itemMaterial, 0.005 * _scale, ToleranceType.Absolute)) && !HasEdgeRecess(item))
            {
                boardConflicts.Add(item);
                conflicts.Add(item);
                collision = true;
                if (captureLocations)
                    AddLocation(Geometry.Combine(itemMaterial, _edgeSafeMaterial ?? new RectangleGeometry(inset),
                        GeometryCombineMode.Exclude, null, 0.005 * _scale, ToleranceType.Absolute));
            }
            // A full check compares each pair once by starting after the current index. With a
            // moving set, only moving pieces act as the outer piece, and the scan restarts at zero
            // so they are also compared against stationary pieces sorted before them.
            for (var compareIndex = moving is null ? index + 1 : 0; compareIndex < placements.Length; compareIndex++)
            {
                var (other, otherBounds, otherCut) = placements[compareIndex];
                // Placements are sorted by the left edge of their grown bounds, so once a later
                // piece starts at or right of this piece's right edge, no further piece can
                // overlap it and the scan can stop (sweep and prune).
                if (otherBounds.Left >= itemBounds.Right - 0.000001)
                    break;
                if (!includeAcceptedObjectConflicts && (item.IgnoreObjectConflicts || other.IgnoreObjectConflicts))
                    continue;
                // Earlier pieces are skipped only if they are themselves moving (or there is no
                // moving set), since that pair was already checked when the earlier piece was the
                // outer one.
                if (index == compareIndex || compareIndex < index && moving?.Contains(other) != false)
                    continue;
                if (itemCut is not null && itemCut == otherCut)
                    continue;
                if (!baseContours && item.TouchGroup is { } group && group == other.TouchGroup)
                    continue;
                var overlap = Rect.Intersect(itemBounds, otherBounds);
                if (overlap.IsEmpty || overlap.Width <= 0.000001 || overlap.Height <= 0.000001 ||
                    HasEdgeRecess(item) || HasEdgeRecess(other))
                    continue;
                // A through-cut with another piece fully inside its board outline counts as an
                // insert in its hole, not as a conflict.
                if (item.IsThroughCut != other.IsThroughCut && PlacedIn(item, other))
                    continue;
                if ((item.IsFingerRecess || other.IsFingerRecess) && RecessesOverlap(item, other))
                    continue;
                var area = FrameOf(item);
                var otherArea = FrameOf(other);
                if (area is null || otherArea is null || !Intersects(area, otherArea, _scale, out var common))
                    continue;
                if (common is not null && fingerRecesses.Length != 0)
                {
                    recessAllowances ??= new(_scale, fingerRecesses.Select(recess =>
                    {
                        var shape = BoardRecessProfile.Transform(BoundsOf(recess),
                            new Matrix(1, 0, 0, 1, recess.DisplayX, recess.DisplayY));
                        return (shape, false);
                    }));
                    // Parts of the overlap lying inside finger recesses are removed. If what
                    // remains has no more than the area threshold, the pair is not reported. The
                    // recess shapes are built only once per check.
                    common = recessAllowances.Outside(common, new Vector());
                    if (common.GetArea(Math.Max(0.000001, 0.001 * _scale), ToleranceType.Absolute) <= 0.001 * _scale * _scale)
                        continue;
                }
                conflicts.Add(item);
                conflicts.Add(other);
                overlappingPairs.Add((item, other));
                if (captureLocations && common != null)
                    AddLocation(common);
            }
        }
        // With a moving set, nominal frames are returned for the moving pieces still on the board
        // plus every piece found in conflict. Otherwise the dictionary returned is empty.
        if (moving is not null && !baseContours)
            frames = (moving.Intersect(placedItems).Union(conflicts))
                .ToDictionary(item => item, item => FrameFor(item, true));
        return new(boundaryFrame, collision, conflicts, frames)
        {
            Locations = [.. locations], ObjectPairs = overlappingPairs, BoardObjects = boardConflicts
        };
        void AddLocation(Geometry location)
        {
            if (location.IsEmpty())
                return;
            location.Freeze();
            locations.Add(location);
        }

        Rect ExpandedBounds(ObjectViewModel item)
        {
            var bounds = BoundsOf(item).Bounds;
            if (bounds.IsEmpty)
                return bounds;
            bounds.Offset(item.DisplayX, item.DisplayY);
            // Each piece is grown by its margin minus half the overlap tolerance, so two touching
            // frames may overlap by up to the full tolerance without a report. Example: a 5 mm
            // margin with 0.3 mm tolerance grows each side by 4.85 mm.
            var radius = offsets[item] - HalfOverlapToleranceMm * _scale;
            bounds.Inflate(radius, radius);
            return bounds;
        }

        Geometry FrameOf(ObjectViewModel item)
        {
            if (frames.TryGetValue(item, out var cached))
                return cached;
            return frames[item] = FrameFor(item, false);
        }

        Geometry FrameFor(ObjectViewModel item, bool nominal)
        {
            var source = BoundsOf(item);
            // Nominal frames for display use the full margin. Frames used for collision use the
            // margin reduced by half the tolerance, matching the bounds in ExpandedBounds.
            var radius = offsets[item] - (nominal ? 0 : HalfOverlapToleranceMm * _scale);
            return LocateFrame(item, nominal, source, radius)!;
        }

        Geometry BoundsOf(ObjectViewModel item) =>
            baseContours ? item.DisplayGeometry : item.EffectiveDisplayGeometry;

        bool HasEdgeRecess(ObjectViewModel item)
        {
            if (edgeRecesses!.TryGetValue(item, out var hasRecess))
                return hasRecess;
            return edgeRecesses[item] = BoardEdgeRecessProfile.Create(board, item) is not null
                                        || BoardEdgeRecessProfile.IsImportedOverhang(board, item);
        }

        bool PlacedIn(ObjectViewModel first, ObjectViewModel second)
        {
            var hole = first.IsThroughCut ? first : second;
            var inserted = first.IsThroughCut ? second : first;
            // Finger recesses, pieces with islands, and pieces with no outer polygon of positive
            // depth never count as inserts.
            if (inserted.IsFingerRecess || inserted.Polygone.Any(polygon => polygon.IsIsland) ||
                !inserted.Polygone.Any(polygon => !polygon.IsInterior && polygon.DepthMm > 0))
                return false;
            try
            {
                var insertedArea = LocationOf(inserted);
                var receivingArea = LocationOf(hole);
                var receivingBounds = receivingArea.Bounds;
                // The cheap bounds test runs first. The fill test then allows 0.015 in board
                // millimetres.
                return receivingBounds.Contains(insertedArea.Bounds) &&
                       receivingArea.FillContainsWithDetail(insertedArea, 0.015, ToleranceType.Absolute) == IntersectionDetail.FullyContains;
            }
            catch (COMException exception) when (exception.HResult == unchecked((int)0x88980004))
            {
                return false;
            }
        }

        bool RecessesOverlap(ObjectViewModel first, ObjectViewModel second)
        {
            try
            {
                return BoardRecessProfile.CoveredArea(LocationOf(first), LocationOf(second)) is not null;
            }
            catch (COMException exception) when (exception.HResult == unchecked((int)0x88980004))
            {
                return false;
            }
        }
        Geometry LocationOf(ObjectViewModel item) =>
            coverageOutlines.TryGetValue(item, out var location)
                ? location
                : coverageOutlines[item] = BoardRecessProfile.InBoardMm(item, _scale);
    }
    private static Geometry? CreateOffset(Geometry contour, double clearance, double scale)
    {
        try { return Expand(contour, clearance, scale); }
        catch (COMException exception) when (exception.HResult == unchecked((int)0x88980004))
        {
            Trace.TraceWarning("Abstandsrahmen: {0}", exception.Message);
            return null;
        }
    }
    private static bool Intersects(Geometry first, Geometry second, double scale, out Geometry? intersection)
    {
        intersection = null;
        try
        {
            var tolerance = Math.Max(0.000001, 0.001 * scale);
            var common = Geometry.Combine(first, second, GeometryCombineMode.Intersect, null, tolerance, ToleranceType.Absolute);
            // An overlap counts only if its area exceeds 0.001 square millimetres at the preview
            // scale. Smaller slivers are treated as touching.
            if (common.GetArea(tolerance, ToleranceType.Absolute) <= 0.001 * scale * scale)
                return false;
            intersection = common;
            return true;
        }
        catch (COMException exception) when (exception.HResult == unchecked((int)0x88980004))
        {
            return false;
        }
    }

    internal static Geometry Expand(Geometry contour, double clearance, double scale = 1)
    {
        // The pen is twice the clearance wide so the widened band reaches the clearance distance
        // on each side of the outline. Round joins keep the corners at that same distance.
        var pen = new Pen(Brushes.Black, 2 * clearance)
        {
            LineJoin = PenLineJoin.Round
        };
        var tolerance = 0.005 * scale;
        var band = contour.GetWidenedPathGeometry(pen, tolerance, ToleranceType.Absolute);
        var expanded = Geometry.Combine(contour, band, GeometryCombineMode.Union, null, tolerance, ToleranceType.Absolute);
        expanded.Freeze();
        return expanded;
    }

    internal static Geometry Inset(Geometry material, double clearance, double scale)
    {
        var tolerance = 0.005 * scale;
        var pen = new Pen(Brushes.Black, 2 * clearance)
        {
            LineJoin = PenLineJoin.Round
        };
        var band = material.GetWidenedPathGeometry(pen, tolerance, ToleranceType.Absolute);
        // Removing the band from the material moves the outline inward by the clearance.
        return Geometry.Combine(material, band, GeometryCombineMode.Exclude, null, tolerance, ToleranceType.Absolute);
    }

    private sealed record Placement(ObjectViewModel Item, Rect Bounds, Guid? CutGroup);

    internal sealed record Result(Geometry BoardFrame, bool BoardCollision, HashSet<ObjectViewModel> Conflicts,
        Dictionary<ObjectViewModel, Geometry> Frames)
    {
        internal Geometry[] Locations { get; init; } = [];
        internal HashSet<(ObjectViewModel First, ObjectViewModel Second)> ObjectPairs { get; init; } = [];
        internal HashSet<ObjectViewModel> BoardObjects { get; init; } = [];
    }
    /// <summary>Erkennt, ob sich zwei Flächen überlappen oder enthalten.</summary>
    internal static bool AreasOverlap(Geometry first, Geometry second, double scale = 1)
    {
        var relation = first.FillContainsWithDetail(second, 0.005 * scale, ToleranceType.Absolute);
        // Touching or disjoint shapes are not counted. Containment in either direction is.
        return relation is IntersectionDetail.Intersects or IntersectionDetail.FullyContains or IntersectionDetail.FullyInside;
    }
}
