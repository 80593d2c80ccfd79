using System.Numerics;
using System.Windows;
using Vector = System.Windows.Vector;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>Extracts the centreline of a contour outline from its raster skeleton.</summary>
internal static class ContourCenterline
{
    internal static Point[] Extract(Geometry outline,double mmPerPixel)
    {
        var bounds=outline.Bounds;if(bounds.IsEmpty||bounds.Width<=0||bounds.Height<=0)return[];
        // The cell is at least 0.2 mm, and the grid is at most about 600 cells on its longer side.
        var cell=Math.Max(.2/mmPerPixel,Math.Max(bounds.Width,bounds.Height)/600);
        // A margin of two cells on every side keeps the outline away from the grid border, and the
        // neighbour lookups never leave the array.
        var width=(int)Math.Ceiling(bounds.Width/cell)+4;var height=(int)Math.Ceiling(bounds.Height/cell)+4;
        var origin=bounds.TopLeft-new Vector(2*cell,2*cell);var edges=PlanarLineCut.Edges(outline,0.025/mmPerPixel).ToArray();
        var mask=new bool[width*height];
        for(var y=1;y<height-1;y++)
        {
            // Scanline fill uses the even-odd rule: sorted crossings are paired into inside spans.
            var ordinate=origin.Y+(y+.5)*cell;var x=edges.Where(edge=>(edge.Start.Y<=ordinate)!=(edge.End.Y<=ordinate))
                .Select(edge=>edge.Start.X+(edge.End.X-edge.Start.X)*((ordinate-edge.Start.Y)/(edge.End.Y-edge.Start.Y))).Order().ToArray();
            for(var span=1;span<x.Length;span+=2)
            {
                var from=Math.Max(1,(int)Math.Ceiling((x[span-1]-origin.X)/cell-.5));
                var to=Math.Min(width-1,(int)Math.Ceiling((x[span]-origin.X)/cell-.5));
                if(to>from)Array.Fill(mask,true,y*width+from,to-from);
            }
        }
        // Two-pass thinning reduces the mask to a one-pixel skeleton.
        var neighbors=new[]{-width,-width+1,1,width+1,width,width-1,-1,-width-1};var changed=false;
        var remove=new List<int>();
        do
        {
            changed=false;
            for(var pass=0;pass<2;pass++)
            {
                for(var y=1;y<height-1;y++)for(var x=1;x<width-1;x++)
                {
                    var index=y*width+x;if(!mask[index])continue;uint code=0;
                    for(var i=0;i<neighbors.Length;i++)if(mask[index+neighbors[i]])code|=1u<<i;
                    // Neighbour bits run clockwise from north, with even bits on the axes and odd
                    // bits on the diagonals.
                    var count=BitOperations.PopCount(code);if(count is<2 or>6)continue;
                    uint rotated=(code<<1)|(code>>7);
                    // A pixel is removable only if its ring of neighbours has exactly one run of
                    // set pixels, which keeps the skeleton connected.
                    if(BitOperations.PopCount(code&~rotated&0xFFu)!=1)continue;
                    // The first pass keeps pixels whose north, east and south neighbours are all
                    // set, or east, south and west. The second pass uses north-east-west and
                    // north-south-west.
                    if(pass==0){if((code&0x15u)==0x15u||(code&0x54u)==0x54u)continue;}else if((code&0x45u)==0x45u||(code&0x51u)==0x51u)continue;
                    remove.Add(index);
                }
                foreach(var index in remove)mask[index]=false;changed|=remove.Count>0;remove.Clear();
            }
        }while(changed);
        var start=Array.IndexOf(mask,true);if(start<0)return[];
        var distance=new double[mask.Length];var previous=new int[mask.Length];
        int Sweep(int from,out int visited)
        {
            Array.Fill(distance,double.PositiveInfinity);Array.Fill(previous,-1);
            var queue=new PriorityQueue<int,double>();distance[from]=0;queue.Enqueue(from,0);var best=from;visited=0;
            while(queue.TryDequeue(out var index,out var current))
            {
                // Stale queue entries whose distance has since improved are skipped.
                if(current!=distance[index])continue;best=index;visited++;
                for(var i=0;i<neighbors.Length;i++)
                {
                    var next=index+neighbors[i];var candidate=current+(i%2==0?1:Math.Sqrt(2));
                    if(!mask[next]||candidate>=distance[next])continue;previous[next]=index;distance[next]=candidate;queue.Enqueue(next,candidate);
                }
            }
            return best;
        }
        var endpoint=Sweep(start,out var pixels);
        // A skeleton that is split into several pieces yields no centreline, because the sweep did
        // not reach every pixel.
        if(pixels<3||pixels!=mask.Count(pixel=>pixel))return[];
        // The farthest pixel from an arbitrary start is one end. Sweeping again from it finds the
        // longest path through the skeleton.
        var target=Sweep(endpoint,out _);var chain=new List<Point>();
        for(var current=target;current>=0;current=previous[current])
            chain.Add(origin+new Vector((current%width+.5)*cell,(current/width+.5)*cell));
        chain.Reverse();if(chain.Count<4)return[];
        // A short moving average smooths the one-pixel steps of the raster chain.
        var points=new List<Point>{chain[0]};
        // Every third pixel is replaced by the mean of five pixels around it, and the raw end
        // points are kept.
        for(var i=3;i<chain.Count-2;i+=3)
        {
            var sum=new Vector();for(var j=i-2;j<=i+2;j++)sum+=(Vector)chain[j];points.Add((Point)(sum/5));
        }
        points.Add(chain[^1]);

        // Each end is extended along its direction up to the outline.
        var sampleOffset = Math.Min(2, points.Count - 1);
        // The direction is taken from the end toward a point up to two samples inside, which is
        // less noisy than the adjacent step.
        points[0]=Extend(points[0],points[sampleOffset],edges,bounds,chain.Count,cell);
        points[^1]=Extend(points[^1],points[^(sampleOffset+1)],edges,bounds,chain.Count,cell);
        return points.ToArray();

        static Point Extend(Point endpoint,Point inside,PlanarLineCut.Edge[] edges,Rect bounds,int pixels,double cell)
        {
            var direction=endpoint-inside;if(direction.LengthSquared<1e-8)return endpoint;direction.Normalize();
            var exit=double.PositiveInfinity;
            foreach(var edge in edges)
            {
                var segment=edge.End-edge.Start;var denominator=Vector.CrossProduct(direction,segment);if(Math.Abs(denominator)<1e-10)continue;
                var delta=edge.Start-endpoint;var travel=Vector.CrossProduct(delta,segment)/denominator;var fraction=Vector.CrossProduct(delta,direction)/denominator;
                if(travel>=0&&fraction>=0&&fraction<=1)exit=Math.Min(exit,travel);
            }
            // The extension is rejected if it is longer than a third of the chain length or the
            // bounds perimeter half, so a stray hit far away leaves the end unchanged.
            return exit<=Math.Min(bounds.Width+bounds.Height,pixels*cell/3)?endpoint+direction*exit:endpoint;
        }
    }
}
