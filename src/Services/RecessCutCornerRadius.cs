using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>Rounds the corners where a recess contour leaves its cut edge.
/// </summary>
static class RecessCutCornerRadius
{
	const double CoverageDistanceTolerance = .035, CommonBoundaryMinimum = .001;

	/// <summary>Adds the part of the rounded shape that lies outside the cut
	/// shape to the allowed area.
	/// </summary>
	internal static Geometry AllowRoundingOutside(Geometry allowed, Geometry cutShape, Geometry roundedShape)
	{
		var gap = Geometry.Combine(roundedShape, cutShape, GeometryCombineMode.Exclude, null,
			.002, ToleranceType.Absolute);
		return Geometry.Combine(allowed, gap, GeometryCombineMode.Union, null, .002, ToleranceType.Absolute);
	}

	internal static Geometry Apply(Geometry shape, Geometry cutEdge, double radius,
		Func<Point, bool> include = null, string context = "Griffmuldenschnitt")
		=> Apply(shape, cutEdge, radius, out _, include, context);

	internal static Geometry Apply(Geometry shape, Geometry cutEdge, double radius, out double minimumRadius,
		Func<Point, bool> include = null, string context = "Griffmuldenschnitt")
	{
		// minimumRadius always equals the requested radius on every path that returns, so callers
		// only learn success or an exception.
		minimumRadius = radius;
		// A non-positive radius or an empty shape is returned unchanged, without looking for cut
		// connections.
		if(radius <= 0 || shape.IsEmpty()) return shape;
		var boundaryPath = cutEdge.GetFlattenedPathGeometry(.005, ToleranceType.Absolute);
		var boundaryPose = boundaryPath.Transform?.Value ?? Matrix.Identity;
		// Boundary walls shorter than .14 are dropped, so flattening fragments of curved cut edges
		// cannot mark outline edges as covered.
		var walls = boundaryPath.Figures.SelectMany(PhotoContourNodes.ReadEdges)
			.Select(edge => (boundaryPose.Transform(edge.Start), boundaryPose.Transform(edge.End)))
			.Where(wall => (wall.Item2 - wall.Item1).Length > .14).ToArray();
		// Rounding works on a line-reduced copy; the unreduced shape is kept for the forced cut
		// end and diagnostics.
		var current = ContourNodeReduction.ReduceLines(shape, 1.0, .005);
		var outlineNodes = new List<Point>();
		var currentPath = PathGeometry.CreateFromGeometry(current);
		var outlinePose = currentPath.Transform?.Value ?? Matrix.Identity;
		foreach(var figure in currentPath.Figures)
		{
			var edges = PhotoContourNodes.ReadEdges(figure);
			// An edge counts as covered when its midpoint is near a wall, or, for straight edges,
			// when it is collinear with a wall within tolerance and overlaps it by more than
			// CommonBoundaryMinimum.
			bool[] covers = [.. edges.Select(edge => CoverageAt(outlinePose.Transform(PhotoContourNodes.At(edge, .5))) || edge.Segment is LineSegment && walls.Any(wall =>
			{
				var start = outlinePose.Transform(edge.Start);
				var direction = outlinePose.Transform(edge.End) - start;
				double length = direction.Length;
				// The geometric midpoint of a long covered edge is not
				// required to lie on a particular wall of the boundary. Use
				// the overlap of the edge with each boundary wall instead of
				// a point-distance heuristic.
				if(length <= 1e-8) return false;
				direction /= length;
				// Both wall endpoints must lie within CoverageDistanceTolerance of the edge's
				// line; the overlap is the projected wall interval clamped to 0..length.
				return Math.Abs(Vector.CrossProduct(direction, wall.Item1 - start)) <= CoverageDistanceTolerance
					&& Math.Abs(Vector.CrossProduct(direction, wall.Item2 - start)) <= CoverageDistanceTolerance
					&& Math.Min(length, Math.Max((wall.Item1 - start) * direction, (wall.Item2 - start) * direction))
						- Math.Max(0, Math.Min((wall.Item1 - start) * direction, (wall.Item2 - start) * direction))
						> CommonBoundaryMinimum;
			}))];
			bool CoverageAt(Point point) => walls.Any(tuple => Distance(point, tuple.Item1, tuple.Item2) <= CoverageDistanceTolerance);
			// The cut connections are the nodes where coverage by the cut
			// edge changes between the incoming and the outgoing edge.
			for(int edgeIndex = 0; edgeIndex < edges.Count; edgeIndex++)
			{
				var edge = edges[edgeIndex];
				var point = outlinePose.Transform(edge.Start);
				if(include != null && !include(point)) continue;
				// Compares the incoming edge (wrapping to the last edge at index 0) with the
				// outgoing one; only nodes where coverage flips are cut connections.
				if(covers[(edgeIndex + edges.Count - 1) % edges.Count] == covers[edgeIndex])
					continue;
				outlineNodes.Add(point);
			}
		}
		// A recess needs a connection on each cut side, so fewer than two nodes means the cut
		// could not be located.
		if(outlineNodes.Count < 2)
		{
			var failure = new ArgumentException("Die Schnittanschlüsse der Griffmulde konnten nicht eindeutig bestimmt werden.");
			RecessRadiusDiagnostic.Capture(shape, current, cutEdge, radius, null, outlineNodes, context, failure);
			throw failure;
		}
		// Duplicates are skipped so the same node is not rounded twice; each success replaces
		// current, and later corners search the already rounded contour.
		foreach(var corner in outlineNodes.Distinct())
		{
			try
			{
				// Strategies run from the most restrictive (straight neighbours) to the most
				// general; the first non-null result wins.
				var fillet = RecessCutFillet.TryCreate(current, corner, radius)
					?? RecessCutSupportFillet.TryCreate(current, corner, radius)
					?? RecessCurvedCutFillet.TryCreate(current, corner, radius) ?? RecessCurvedCutFillet.TryCreate(current, corner, radius, true);
				if(fillet != null)
				{
					current = fillet;
					continue;
				}
				double actualRadius;
				PathGeometry result;
				const double localRadiusClearance = .04, localNodeTolerance = .08;
				try
				{
					// Try the original node mapping first, giving it a
					// small fixed time budget; very coarse free-form
					// outlines can require reduced nodes.
					result = ContourCornerRadius.Apply(current, Matrix.Identity, corner, radius, localRadiusClearance, out actualRadius,
						true, null, 150, true, true);
				}
				catch(ArgumentException)
				{
					// The fallback reduces nodes more coarsely, allows a larger node tolerance and
					// a longer time budget of 500 instead of 150.
					result = ContourCornerRadius.Apply(ContourNodeReduction.ReduceLines(current, 1.0, .025), Matrix.Identity, corner, radius, localNodeTolerance, out actualRadius,
						true, null, 500, true, true);
				}
				// A radius reduced by more than .001 is rejected, because a smaller radius is not
				// accepted for the cut sides.
				if(Math.Abs(actualRadius - radius) > .001) throw new ArgumentException("Abweichender Schnittkantenradius.");
				current = result;
			}
			catch(ArgumentException corneringRadiusFailure)
			{
				// Any corner failure first tries a forced cut end built from the original shape
				// and all distinct nodes; if that succeeds, corners already rounded are discarded.
				var forced = RecessForcedCutEnd.TryCreate(shape, [.. outlineNodes.Distinct()], radius);
				if(forced != null) return forced;
				RecessRadiusDiagnostic.Capture(shape, current, cutEdge, radius, corner, outlineNodes, context,
					corneringRadiusFailure);
				throw new ArgumentException($"An beiden Schnittseiten ist R{radius:0.###} erforderlich. "
					+ "Bitte Griffmuldenbreite oder Verlauf anpassen; ein kleinerer Radius wird nicht übernommen.",
					corneringRadiusFailure);
			}
		}
		return current;
	}

	internal static ClosedPolyline ReadContour(PathGeometry path)
	{
		// A contour readable directly as lines and arcs skips flattening.
		var arc = PhotoLayoutContours.ReadLineArc(path, path.Transform?.Value ?? Matrix.Identity);
		if(arc != null) return RemoveNumericalLineRemainders(arc);
		if(path.Figures.Count != 1 || !path.Figures[0].IsClosed)
			throw new ArgumentException("Der gerundete Griffmuldenabschluss muss eine geschlossene Kontur bilden.");
		var figure = path.Figures[0];
		var source = new PathFigure { StartPoint = figure.StartPoint, IsClosed = true, IsFilled = figure.IsFilled };
		foreach(var edge in PhotoContourNodes.ReadEdges(figure))
		{
			// Lines and circular arcs (equal width and height) are kept; any other segment is
			// flattened at .005 so the result can be read as line-arc polyline.
			if(edge.Segment is LineSegment || edge.Segment is ArcSegment arc2 && Math.Abs(arc2.Size.Width - arc2.Size.Height) < 1e-8)
			{
				source.Segments.Add(edge.Segment.CloneCurrentValue());
				continue;
			}
			var geometry = new PathGeometry([new PathFigure(edge.Start, [edge.Segment.CloneCurrentValue()], false)]).GetFlattenedPathGeometry(.005, ToleranceType.Absolute);
			foreach(var segment in geometry.Figures.SelectMany(figure => figure.Segments))
				source.Segments.Add(segment.CloneCurrentValue());
		}
		var flattened = new PathGeometry([source], path.FillRule, path.Transform);
		return RemoveNumericalLineRemainders(PhotoLayoutContours.ReadLineArc(flattened, flattened.Transform?.Value ?? Matrix.Identity)
			?? throw new ArgumentException("Die R5-Schnittbögen konnten nicht als Kreisbögen übernommen werden. Der Entwurf bleibt erhalten."));
	}

	static ClosedPolyline RemoveNumericalLineRemainders(ClosedPolyline contour)
	{
		// A tiny chord at the exact rounded node is generated as a line, not
		// as a bulge.  Join only these short straight remainders.
		var vertices = contour.Vertices.ToList();
		int i = 0;
		// Stops at three vertices so the contour never collapses below a triangle.
		while(vertices.Count > 3 && i < vertices.Count)
		{
			var previous = vertices[(i + vertices.Count - 1) % vertices.Count];
			var current = vertices[i];
			var next = vertices[(i + 1) % vertices.Count];
			// Removes a vertex only when both adjoining segments are straight and the next vertex
			// is closer than .01; the index steps back because the previous vertex gets a new
			// neighbour.
			if(previous.Bulge == 0 && current.Bulge == 0 && (next.Position - current.Position).Length < .01)
			{ vertices.RemoveAt(i); i = Math.Max(0, i - 1); continue; }
			i++;
		}
		return vertices.Count == contour.Vertices.Count ? contour : new ClosedPolyline(vertices);
	}

	static double Distance(Point point, Point start, Point end)
	{
		var direction = end - start;
		// Projection parameter clamped to 0..1 gives the distance to the segment, not the infinite
		// line; a degenerate segment measures distance to its start.
		double length = direction.LengthSquared <= 1e-16 ? 0 : Math.Clamp(Vector.Multiply(point - start, direction) / direction.LengthSquared, 0, 1);
		return (point - (start + direction * length)).Length;
	}
}

/// <summary>Rounds the node of a closed recess contour between two straight
/// edges, or curves whose control points lie on their chord, with a tangent
/// arc of the cutting radius.</summary>
static class RecessCutFillet
{
	internal static PathGeometry TryCreate(Geometry shape, Point corner, double radius)
	{
		var closed = PathGeometry.CreateFromGeometry(shape);
		// Only a single closed, filled figure is handled; anything else leaves the choice to the
		// next strategy.
		if(closed.Figures.Count != 1 || !closed.Figures[0].IsClosed
			|| !closed.Figures[0].IsFilled) return null;
		var pose = closed.Transform?.Value ?? Matrix.Identity;
		if(!pose.HasInverse) return null;
		var inverse = pose;
		inverse.Invert();
		var geometry = closed;
		var edges = PhotoContourNodes.ReadEdges(geometry.Figures[0]);
		if(edges.Count < 3) return null;
		// A curved edge only counts as straight when all of its control
		// points lie on its own chord.
		bool Straight(PhotoContourNodes.Edge edge)
		{
			if(edge.Segment is LineSegment) return true;
			var origin = pose.Transform(edge.Start);
			var chord = pose.Transform(edge.End) - origin;
			double length = chord.Length;
			if(length < 1e-8) return false;
			bool TrailsNode(Point local)
			{
				var toPoint = pose.Transform(local) - origin;
				var parameter = toPoint * chord / chord.LengthSquared;
				return parameter >= -1e-8 && parameter <= 1+1e-8
					&& Math.Abs(Vector.CrossProduct(chord, toPoint)) / length <= 1e-6;
			}
			return edge.Segment switch
			{
				BezierSegment cubic => TrailsNode(cubic.Point1) && TrailsNode(cubic.Point2),
				QuadraticBezierSegment quadratic => TrailsNode(quadratic.Point1),
				_ => false
			};
		}
		// The node nearest to the corner is used, but only if within .04 of it.
		int index = Enumerable.Range(0, edges.Count).MinBy(i => (pose.Transform(edges[i].Start) - corner).LengthSquared);
		var before = edges[(index + edges.Count - 1) % edges.Count];
		var after = edges[index];
		var cut = pose.Transform(after.Start);
		var offset = cut - corner;
		// Only a node between two effectively straight edges qualifies.
		if(offset.Length > .04 || !Straight(before) || !Straight(after)) return null;
		var intoShape = cut - pose.Transform(before.Start);
		var outFromShape = pose.Transform(after.End) - cut;
		double chordLength = intoShape.Length;
		double exitLength = outFromShape.Length;
		if(chordLength <= 1e-8 || exitLength <= 1e-8) return null;
		intoShape /= chordLength; outFromShape /= exitLength;
		double delta = Math.Atan2(Vector.CrossProduct(intoShape, outFromShape), intoShape * outFromShape);
		// Near-zero turns have nothing to round and near-reversals would need an unbounded tangent
		// run.
		if(Math.Abs(delta) < .001 || Math.Abs(delta) >= Math.PI - .001) return null;
		// Tangent distance from the node is r·tan(|delta|/2); e.g. r = 5 at a 90° turn gives 5.
		double run = radius * Math.Tan(Math.Abs(delta) / 2);
		// The arc must fit within both neighbouring edges.
		if(run <= 1e-8 || run > chordLength + 1e-7 || run > exitLength + 1e-7) return null;
		var start = inverse.Transform(cut - intoShape * run);
		var end = inverse.Transform(cut + outFromShape * run);
		var segments = new List<PathSegment>();
		// A line is added only when part of the incoming edge remains; otherwise the arc starts at
		// the edge's start.
		if(run < chordLength - 1e-7) segments.Add(new LineSegment(start, true));
		segments.Add(ContourCornerRadius.LocalArc(end, radius, delta, inverse));
		if(run < exitLength - 1e-7) segments.Add(new LineSegment(after.End, true));
		// Copies all edges except the two being replaced, wrapping around the figure.
		for(int j = (index + 1) % edges.Count; j != (index + edges.Count - 1) % edges.Count; j = (j + 1) % edges.Count)
			segments.Add(edges[j].Segment.CloneCurrentValue());
		var clipped = new PathGeometry([new PathFigure(before.Start, segments, true) { IsFilled = true }],
			closed.FillRule, closed.Transform);
		var contours = PhotoLayoutContours.Read(clipped, .005, false);
		// The result must read back as exactly one valid contour, otherwise null.
		if(contours.Count != 1 || !contours[0].Validate(out _)) return null;
		clipped.Freeze();
		return clipped;
	}
}
