using System;
using System.Linq;
using System.Windows;

namespace ShadowBoardDesigner.Services;

internal static class RecessLongitudinalResize
{
	/// <summary>
	/// Moves the vertices at the far end of the contour along the axis, together
	/// with every bulged segment attached to them.
	/// </summary>
	internal static ClosedPolyline Apply(ClosedPolyline contour, Vector axis,
		double delta, double radius)
	{
		// A zero axis cannot be normalised and a non finite delta would corrupt every moved
		// vertex.
		if (axis.LengthSquared < 1e-12 || !double.IsFinite(delta))
			throw new ArgumentException("Ungültige Längsänderung.");
		axis.Normalize();
		var vertices = contour.Vertices.ToArray();
		var distances = vertices.Select(vertex => (Vector)vertex.Position * axis).ToArray();
		// Vertices within the end radius plus 0.025 of the farthest point along the axis form the
		// moving end; the radius counts as at least 0.1.
		var threshold = distances.Max() - Math.Max(radius, .1) -
			.025;
		var moving = distances.Select(value => value >= threshold).ToArray();
		// Keep extending until the whole bulge chain is included; movement is
		// translation only and therefore preserves the curved shape.
		for (var pass = 0; pass < vertices.Length; pass++)
		{
			var grew = false;
			for (var index = 0; index < vertices.Length; index++)
			{
				var next = (index + 1) % vertices.Length;
				// A bulged segment with one moving end would bend its arc, so both ends are made
				// to move; the pass limit bounds the spread.
				if (vertices[index].Bulge is 0 || moving[index] == moving[next]) continue;
				moving[index] = moving[next] = true;
				grew = true;
			}
			if (!grew) break;
		}
		// If every vertex moves, the contour only translates and its length does not change.
		if (moving.All(value => value))
			throw new ArgumentException(
				"Der zusammenhängend gekrümmte Abschluss lässt sich hier nicht ohne Formänderung " +
				"verlängern. Einen geraden Endabschnitt wählen.");

		var resized = new ClosedPolyline(vertices.Select((vertex, index) =>
			moving[index] ? vertex with { Position = vertex.Position + axis * delta } : vertex));
		// A shortening that folds the end back over the contour fails validation and is rejected.
		if (!resized.Validate(out var error))
			throw new ArgumentException(
				"Diese Verkürzung würde den Abschluss über den bestehenden Verlauf schieben. " +
				error);
		return resized;
	}
}
