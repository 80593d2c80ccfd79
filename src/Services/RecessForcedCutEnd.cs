using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

internal static class RecessForcedCutEnd
{
	internal static PathGeometry? TryCreate(Geometry shape,
		IReadOnlyList<Point> corners, double radius)
	{
		// Exactly two corners define the cut line; anything else, or a radius that is not positive
		// and finite, yields null.
		if (corners.Count != 2 || !double.IsFinite(radius) || radius <= 0) return null;
		var across = corners[1] - corners[0];
		var width = across.Length;
		if (width < .001) return null;
		// The cap spans at least two radii, so both rounded corners fit even on a narrow cut.
		var reach = Math.Max(width, 2 * radius);
		across.Normalize();
		var center = corners[0] + (corners[1] - corners[0]) / 2;
		var outward = new Vector(-across.Y, across.X);
		// Large enough that the half planes below cover the whole shape on either side of the cut.
		var extent = shape.Bounds.Width + shape.Bounds.Height + reach + 4 * radius;
		Geometry LocalRectangle(Vector direction) =>
			new RectangleGeometry(new Rect(0, -extent, extent, 2 * extent),
				0, 0, new MatrixTransform(new Matrix(
					direction.X, direction.Y, across.X, across.Y, center.X, center.Y)));
		var forwardArea = Geometry.Combine(shape, LocalRectangle(outward),
			GeometryCombineMode.Intersect, null, .005, ToleranceType.Absolute).GetArea();
		var reverseArea = Geometry.Combine(shape, LocalRectangle(-outward),
			GeometryCombineMode.Intersect, null, .005, ToleranceType.Absolute).GetArea();
		// The side holding more of the shape is kept, so outward is turned to point at the smaller
		// side, which gets removed.
		if (forwardArea > reverseArea) outward = -outward;
		// The arc direction follows the handedness of outward and across, so the corners curve the
		// same way whichever side is kept.
		var sweep = Vector.CrossProduct(outward, across) > 0
			? SweepDirection.Clockwise : SweepDirection.Counterclockwise;
		Point World(double x, double y) => center + outward * x + across * y;
		var transform = new MatrixTransform(new Matrix(
			outward.X, outward.Y, across.X, across.Y, center.X, center.Y));
		// Everything beyond the cut line is removed; a cap with rounded corners
		// then closes the end.
		var terminator = new RectangleGeometry(
			new Rect(-radius, -reach / 2 - .01, extent + radius, reach + 2 * .01),
			0, 0, transform);
		var split = Geometry.Combine(shape, terminator, GeometryCombineMode.Exclude,
			null, .002, ToleranceType.Absolute);
		var cap = new PathFigure {
			StartPoint = World(-radius, -reach / 2), IsClosed = true, IsFilled = true
		};
		cap.Segments.Add(new ArcSegment(World(0, -reach / 2 + radius), new Size(radius, radius),
			0, false, sweep, true));
		cap.Segments.Add(new LineSegment(World(0, reach / 2 - radius), true));
		cap.Segments.Add(new ArcSegment(World(-radius, reach / 2), new Size(radius, radius),
			0, false, sweep, true));
		// Returns null unless the union is one closed figure that also passes the contour
		// validation; an ArgumentException while reading it counts as failure.
		var result = Geometry.Combine(split, new PathGeometry { Figures = { cap } },
			GeometryCombineMode.Union, null, .002, ToleranceType.Absolute);
		if (result.Figures.Count != 1 || !result.Figures[0].IsClosed) return null;
		try
		{
			if (!RecessCutCornerRadius.ReadContour(result).Validate(out _)) return null;
		}
		catch (ArgumentException)
		{
			return null;
		}
		result.Freeze();
		return result;
	}
}
