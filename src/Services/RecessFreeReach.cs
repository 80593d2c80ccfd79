using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

internal static class RecessFreeReach
{
	/// <summary>
	/// Returns the widest recess between minimum and requested that avoids unconnected neighbours
	/// and stays within the board outline grown by 2.5; throws if even the minimum does not fit.
	/// </summary>
	internal static Geometry LargestAvailable(BoardViewModel board, Geometry original,
		Func<double, Geometry> build, double minimum, double requested,
		ObjectViewModel owner, Point[] drawnPoints)
	{
		var candidate = build(requested);
		var allowedBoard = BoardClearanceCheck.Expand(BoardEdgeRecessProfile.OuterBoard(board),
			2.5, 1);
		var nested = board.Objekte.Where(item => item is not
		{
			IsFingerRecess: true
		} and not
		{
			IsThroughCut: true
		}).Select(item => (Item: item,
			Shape: BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung, true))).ToArray();
		var connected = RecessExternalAccess.CoveredConnections(original,
			nested.Select(tool => tool.Shape).ToArray());
		var obstacles = new List<Geometry>();
		for (var index = 0; index < nested.Length; index++)
		{
			// The owner and the contours the original already connects are never obstacles.
			if (nested[index].Item == owner || connected.Contains(index)) continue;
			var shape = nested[index].Shape;
			if (candidate.Bounds.IntersectsWith(shape.Bounds) &&
				!RecessExternalAccess.WasDrawnThrough(shape, drawnPoints))
				obstacles.Add(shape);
		}

		bool Fits(Geometry candidate)
		{
			// No overlap with neighbouring contours, and any growth beyond the
			// original must stay within the board edge allowance.
			if (obstacles.Any(obstacle => candidate.Bounds.IntersectsWith(obstacle.Bounds)
				&& Overlaps(candidate, obstacle))) return false;
			// Only growth beyond the original is held to the board allowance, so an original
			// already past the edge is not rejected.
			var withoutOriginal = Geometry.Combine(candidate, original,
				GeometryCombineMode.Exclude, null, .005, ToleranceType.Absolute);
			return withoutOriginal.IsEmpty() || Geometry.Combine(withoutOriginal,
				allowedBoard, GeometryCombineMode.Exclude, null, .005,
				ToleranceType.Absolute).GetArea(.005, ToleranceType.Absolute) <= .00001;
		}
		static bool Overlaps(Geometry first, Geometry second) =>
			first.Bounds.IntersectsWith(second.Bounds) &&
			Geometry.Combine(first, second, GeometryCombineMode.Intersect, null, .005,
				ToleranceType.Absolute).GetArea(.005, ToleranceType.Absolute) > .00001;
		if (Fits(candidate)) return candidate;
		var fallback = build(minimum);
		if (!Fits(fallback))
		{
			// A connected recess that still fits is kept unchanged.
			if (connected.Count > 1 && Fits(original)) return original;
			throw new ArgumentException(
				"Griffmulde nicht ausgeführt: Außen sind mindestens 12 mm erforderlich. " +
				"Der Platz zur benachbarten Kontur oder Boardkante reicht nicht aus. " +
				"Eine Verbindung ins Nachbarobjekt muss bewusst gezeichnet werden.");
		}

		var low = minimum;
		var high = requested;
		var result = fallback;
		// Bisection keeps low fitting and high failing; at most 12 halvings or a 0.05 gap, e.g. 12
		// to 30 narrows to about 0.035 after 9 steps.
		for (var step = 0; step < 12 && high - low > .05; step++)
		{
			var next = (low + high) / 2;
			var trial = build(next);
			if (Fits(trial)) { low = next; result = trial; }
			else high = next;
		}
		return result;
	}
}
