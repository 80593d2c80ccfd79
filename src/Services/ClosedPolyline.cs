using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>Closed profile supporting straight segments (zero bulge) and arc segments (nonzero bulge).</summary>
public sealed class ClosedPolyline
{
    /// <summary>
    /// Consecutive vertices are kept in order; each vertex's Bulge describes the segment from it to
    /// the next one, with the last wrapping to the first.
    /// </summary>
    public List<ContourVertex> Vertices { get; }

    public ClosedPolyline(IEnumerable<ContourVertex> vertices)
    {
        Vertices=vertices.ToList();
        // A closing vertex that repeats the first within 0.001 is dropped, so the implicit
        // wrap-around segment is not doubled into a zero-length edge.
        if(Vertices.Count>1&&(Vertices[0].Position-Vertices[^1].Position).Length<.001)Vertices.RemoveAt(Vertices.Count-1);
    }
    public ClosedPolyline Clone() => new(Vertices);
    /// <summary>
    /// Returns +1 or -1 from the signed shoelace sum of the vertex positions only (arcs are
    /// ignored), and 0 for a degenerate outline.
    /// </summary>
    internal static int Winding(IReadOnlyList<ContourVertex> vertices)=>Math.Sign(vertices.Select((vertex,index)=>Vector.CrossProduct((Vector)vertex.Position,(Vector)vertices[(index+1)%vertices.Count].Position)).Sum());
    /// <summary>
    /// Reversing the order moves each bulge to the previous vertex and negates it, so every arc
    /// keeps its shape while it is traversed the other way.
    /// </summary>
    internal static List<ContourVertex> ReverseWinding(IReadOnlyList<ContourVertex> vertices)=>Enumerable.Range(0,vertices.Count).Reverse().Select(index=>vertices[index] with{Bulge=-vertices[(index+vertices.Count-1)%vertices.Count].Bulge}).ToList();
    internal static ClosedPolyline CreateCircle(Point center,double radius)
    {
        // A bulge is the tangent of a quarter of the arc angle, so four quarter arcs of this bulge
        // close a full circle.
        const double quarterOfArcAngle=.39269908169872414;
        var bulge=Math.Tan(quarterOfArcAngle);return new([new(center+new Vector(radius,0),bulge),new(center+new Vector(0,radius),bulge),
            new(center+new Vector(-radius,0),bulge),new(center+new Vector(0,-radius),bulge)]);
    }

    public PathGeometry Geometry()
    {
        // With fewer than two vertices there is no segment, so an empty geometry is returned.
        if(Vertices.Count<2)return new();
        var figure=new PathFigure{StartPoint=Vertices[0].Position,IsClosed=true,IsFilled=true};
        for(var index=0;index<Vertices.Count;index++)
        {
            var vertex=Vertices[index];var end=Vertices[(index+1)%Vertices.Count].Position;var chord=(end-vertex.Position).Length;
            // Bulges below 1e-8 are treated as straight, so nearly flat arcs do not get huge
            // radii.
            if(Math.Abs(vertex.Bulge)<1e-8)figure.Segments.Add(new LineSegment(end,true));
            else
            {
                // Example: chord 2 with bulge 1 gives 2*(1+1)/4 = 1, a semicircle of radius 1.
                var radius=chord*(1+vertex.Bulge*vertex.Bulge)/(4*Math.Abs(vertex.Bulge));
                // A bulge magnitude above 1 means more than half a circle, so the large-arc flag
                // is set; the bulge sign picks the sweep direction.
                figure.Segments.Add(new ArcSegment(end,new(radius,radius),0,Math.Abs(vertex.Bulge)>1,vertex.Bulge>0?SweepDirection.Clockwise:SweepDirection.Counterclockwise,true));
            }
        }
        return new([figure]);
    }
    public bool Validate(out string error)
    {
        error = string.Empty;
        if (Vertices.Count < 3)
        {
            error = "Mindestens drei Stützpunkte erforderlich.";
            return false;
        }

        for (var i = 0; i < Vertices.Count; i++)
        {
            var vertex = Vertices[i];
            if (!double.IsFinite(vertex.Position.X) || !double.IsFinite(vertex.Position.Y)
                || !double.IsFinite(vertex.Bulge) || Math.Abs(vertex.Bulge) > 100)
            {
                error = "Ungültige Punkt- oder Bogenwerte.";
                return false;
            }

            // This also checks the wrap-around segment from the last vertex to the first.
            if ((vertex.Position - Vertices[(i + 1) % Vertices.Count].Position).Length < .01)
            {
                error = $"Segment {i + 1} hat keine Länge.";
                return false;
            }
        }

        // Arcs are flattened to within 0.25 so that the crossing and area tests below only have to
        // handle straight edges.
        var geometry = Geometry().GetFlattenedPathGeometry(.25, ToleranceType.Absolute); var points = new List<Point>{geometry.Figures[0].StartPoint};
        foreach(PathSegment segment in geometry.Figures[0].Segments)
        {
            if(segment is PolyLineSegment polyline)points.AddRange(polyline.Points);
            else if(segment is LineSegment line)points.Add(line.Point);
        }
        // The flattened figure may end on its start point; the duplicate is removed so that it
        // does not create a zero-length edge.
        if((points[0]-points[^1]).Length<.001)points.RemoveAt(points.Count-1);
        var area=0.0;
        for(var i=0;i<points.Count;i++)
        {
            var p=points[i];var next=points[(i+1)%points.Count];area+=p.X*next.Y-next.X*p.Y;
        }

        // Edges are swept along the wider axis of the bounding box, so fewer edges overlap in the
        // active list.
        var sweepX=points.Max(p=>p.X)-points.Min(p=>p.X)>=points.Max(p=>p.Y)-points.Min(p=>p.Y);var edges=points.Select((a,i)=>
        {var b=points[(i+1)%points.Count];var box=new Rect(a,b);return(Index:i,A:a,B:b,Lower:sweepX?box.Left:box.Top,Upper:sweepX?box.Right:box.Bottom,
            CrossLower:sweepX?box.Top:box.Left,CrossUpper:sweepX?box.Bottom:box.Right);}).OrderBy(edge=>edge.Lower).ToArray();
        var active=new List<int>();
        for(var sweep=0;sweep<edges.Length;sweep++)
        {
            // An edge stays active until the sweep passes its upper end; the 1e-7 slack keeps
            // edges that only touch.
            var edge=edges[sweep];active.RemoveAll(index=>edges[index].Upper<edge.Lower-1e-7);
            foreach(var other in active)
            {
                var candidate=edges[other];var circular=Math.Abs(edge.Index-candidate.Index);
                // Neighbouring edges share an endpoint and always touch, so they are skipped,
                // including the pair formed by the last and first edge.
                if(circular==1||circular==points.Count-1||candidate.CrossUpper<edge.CrossLower-1e-7||edge.CrossUpper<candidate.CrossLower-1e-7)continue;
                if(Crosses(edge.A,edge.B,candidate.A,candidate.B)){error="Die Kontur überschneidet oder berührt sich selbst. Bitte die Kontur korrigieren.";return false;}
            }
            active.Add(sweep);
        }

        // Half the shoelace sum is the area, so this test rejects an enclosed area below 0.005.
        if (Math.Abs(area) < .01)
        {
            error = "Die Kontur umschließt keine Fläche.";
            return false;
        }

        return true;
    }
    /// <summary>
    /// Returns true for a proper crossing and also when an endpoint lies on the other segment
    /// within 1e-7, so touching counts as crossing.
    /// </summary>
    private static bool Crosses(Point a,Point b,Point c,Point d)
    {
        static double Cross(Vector u,Vector v)=>u.X*v.Y-u.Y*v.X;
        static bool On(Point p,Point q,Point r)=>r.X>=Math.Min(p.X,q.X)-1e-7&&r.X<=Math.Max(p.X,q.X)+1e-7&&r.Y>=Math.Min(p.Y,q.Y)-1e-7&&r.Y<=Math.Max(p.Y,q.Y)+1e-7;
        var o1=Cross(b-a,c-a);var o2=Cross(b-a,d-a);var o3=Cross(d-c,a-c);var o4=Cross(d-c,b-c);
        return o1*o2<0&&o3*o4<0||Math.Abs(o1)<1e-7&&On(a,b,c)||Math.Abs(o2)<1e-7&&On(a,b,d)||Math.Abs(o3)<1e-7&&On(c,d,a)||Math.Abs(o4)<1e-7&&On(c,d,b);
    }
}
