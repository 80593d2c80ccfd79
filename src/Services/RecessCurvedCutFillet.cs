using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Rounds a cut node with a tangent arc, removing successively more of the
/// edges around the node until the rounded contour is valid.  With
/// <c>extendStraightSides</c> only straight neighbours are used and the
/// adjoining walls are kept as straight lines up to the arc.
/// </summary>
static class RecessCurvedCutFillet
{
	const double DistanceTolerance = .04;

	internal static PathGeometry TryCreate(Geometry shape, Point corner, double radius,
		bool extendStraightSides = false)
	{
		var closed = PathGeometry.CreateFromGeometry(shape);
		if(closed.Figures.Count != 1 || !closed.Figures[0].IsClosed) return null;
		var transform = closed.Transform;
		var pose = transform?.Value ?? Matrix.Identity;
		if(!pose.HasInverse) return null;
		var inverse = pose;
		inverse.Invert();
		var edges = PhotoContourNodes.ReadEdges(closed.Figures[0]);
		if(edges.Count < 3) return null;
		// Index of the node nearest to corner; the search rejects it if farther than
		// DistanceTolerance.
		int b = Enumerable.Range(0, edges.Count)
			.MinBy(i => (pose.Transform(edges[i].Start) - corner).LengthSquared);
		if((pose.Transform(edges[b].Start) - corner).Length > DistanceTolerance) return null;
		var budget = Stopwatch.StartNew();
		// All trimmed geometry must stay within 6 radii of the node, e.g. 30 for R5.
		double searchDistance = 6 * radius;
		// removed counts edges fully dropped between first and last, capped at 64 and leaving at
		// least three edges; start shifts the window back across the node.
		for(int removed = 0; removed <= Math.Min(64, edges.Count - 3); removed++)
			for(int start = 0; start <= removed; start++)
			{
				// The straight-side variant gets 150 ms, the general one 400 ms; exceeding it
				// returns null.
				if(budget.ElapsedMilliseconds > (extendStraightSides ? 150 : 400)) return null;
				int firstIndex = (b - 1 - start + edges.Count) % edges.Count;
				int lastIndex = (b + removed - start) % edges.Count;
				var first = edges[firstIndex];
				var last = edges[lastIndex];
				if(extendStraightSides && (first.Segment is not LineSegment || last.Segment is not LineSegment))
					continue;
				if((pose.Transform(first.End) - corner).Length > searchDistance
					|| (pose.Transform(last.Start) - corner).Length > searchDistance)
					continue;
				// Defaults are only starting guesses for the curve tangency search.
				double firstStart = .9, lastEnd = .1;
				Point localFirst, localLast;
				Vector ta, tb;
				if(first.Segment is LineSegment && last.Segment is LineSegment)
				{
					var a = pose.Transform(first.Start);
					var c = pose.Transform(last.Start);
					ta = pose.Transform(first.End) - a;
					tb = pose.Transform(last.End) - c;
					double la = ta.Length, lb = tb.Length;
					if(la < 1e-8 || lb < 1e-8) continue;
					ta /= la; tb /= lb;
					double cross = Vector.CrossProduct(ta, tb);
					if(Math.Abs(cross) < 1e-8) continue;
					double turn = Math.Atan2(cross, ta * tb);
					// Intersection of the two infinite edge lines; cross is nonzero here, so the
					// lines are not parallel.
					var intersection = a + ta * (Vector.CrossProduct(c - a, tb) / cross);
					double offset = radius * Math.Tan(Math.Abs(turn) / 2);
					localFirst = intersection - ta * offset;
					localLast = intersection + tb * offset;
					// Tangent points expressed as parameters along first and last edges, 0 at
					// start and 1 at end.
					firstStart = (localFirst - a) * ta / la;
					lastEnd = (localLast - c) * tb / lb;
					if(extendStraightSides)
					{
						// Extended sides may reach beyond the edges' ends, but each edge must keep
						// a positive remaining length.
						if(firstStart <= 0 || lastEnd >= 1) continue;
						if((intersection - corner).Length > searchDistance) continue;
						if((localFirst - pose.Transform(first.End)).Length > searchDistance) continue;
						if((localLast - c).Length > searchDistance) continue;
					}
					else
					{
						if(firstStart < 0 || firstStart > 1 || lastEnd < 0 || lastEnd > 1) continue;
					}
				}
				else if(!ContourCornerRadius.CurveTangency(
					first, last, pose, radius, 1, .005,
					ref firstStart, ref lastEnd,
					out localFirst, out localLast, out ta, out tb, true))
					continue;
				double delta = Math.Atan2(Vector.CrossProduct(ta, tb), ta * tb);
				// Rejects near-straight or reversing turns and arcs whose endpoints are closer
				// than .01.
				if(Math.Abs(delta) < .001 || Math.Abs(delta) >= Math.PI - .001
					|| (localFirst - localLast).Length < .01
					|| (localFirst - corner).Length > searchDistance
					|| (localLast - corner).Length > searchDistance)
					continue;
				// Every removed or shortened edge must stay near the node;
				// inner arcs must not be removed.
				bool fits = true;
				for(int j = 0; j <= removed + 1 && fits; j++)
				{
					var edge = edges[(firstIndex + j) % edges.Count];
					double a = j == 0 ? firstStart : 0;
					double z = j == removed + 1 ? lastEnd : 1;
					// Only the interior edges are checked for arcs; the first and last edges are
					// trimmed, not removed.
					if(j > 0 && j < removed + 1 && edge.Segment is ArcSegment) { fits = false; break; }
					// Nine sample points per edge keep the check bounded while catching edges that
					// bulge away from the node.
					for(int step = 0; step <= 8; step++)
						if((pose.Transform(PhotoContourNodes.At(edge, a + (z - a) * step / 8)) - corner).Length > searchDistance)
						{ fits = false; break; }
				}
				if(!fits) continue;
				var end = inverse.Transform(localFirst);
				var arcStart = inverse.Transform(localLast);
				var after = new List<PathSegment>();
				// The trimmed first edge is kept only when a piece of it remains.
				if(firstStart > 1e-8) after.Add(extendStraightSides
					? new LineSegment(end, first.Segment.IsStroked)
					: PhotoContourNodes.Split(first, firstStart, end).Item1);
				after.Add(ContourCornerRadius.LocalArc(arcStart, radius, delta, inverse));
				// The same applies to the remainder of the last edge near its end.
				if(lastEnd < .99999999) after.Add(extendStraightSides
					? new LineSegment(last.End, last.Segment.IsStroked)
					: PhotoContourNodes.Split(last, lastEnd, arcStart).Item2);
				// Remaining edges from after last up to before first are copied unchanged.
				int p = (lastIndex + 1) % edges.Count;
				while(p != firstIndex)
				{
					after.Add(edges[p].Segment.CloneCurrentValue());
					p = (p + 1) % edges.Count;
				}
				var clipped = new PathGeometry([
					new PathFigure(first.Start, after, true) { IsFilled = true },
				], closed.FillRule, transform);
				var contours = PhotoLayoutContours.Read(clipped, .005, false);
				if(contours.Count == 1 && contours[0].Validate(out _)) { var result = clipped; result.Freeze(); return result; }
			}
		return null;
	}
}
