using System.Windows;

namespace ShadowBoardDesigner.Services;

/// <summary>Finds sharp corners of a point contour whose position should stay anchored.</summary>
internal static class ContourCornerAnchors
{
    internal static HashSet<int> Find(Point[] points,double tolerance)
    {
        var anchors=new HashSet<int>();if(points.Length<3||!double.IsFinite(tolerance)||tolerance<=0)return anchors;
        // A contour whose last point repeats the first is closed; the duplicate is excluded from
        // the count.
        var closed=(points[0]-points[^1]).Length<1e-8;var count=closed?points.Length-1:points.Length;
        // Each side of a corner is sampled up to this reach and must run straight within the tolerance.
        var reach=4*tolerance;
        Vector? Sample(int index,int sign)
        {
            var samples=new List<Vector>();var vertex=points[index];var direction=new Vector();
            // At most 96 steps are sampled, so a long run of tiny steps cannot grow the cost
            // without limit.
            for(var step=1;step<=Math.Min(count-1,96);step++)
            {
                var next=index+sign*step;if(!closed&&(next<0||next>=count))return null;next=(next%count+count)%count;
                direction=points[next]-vertex;samples.Add(direction);if(direction.Length>=reach)break;
            }
            var length=direction.Length;if(length<reach)return null;var unit=direction/length;
            // Every sample must stay within 0.75*tolerance of the side's direction line and must
            // not run backwards, or the side is not straight.
            return samples.All(sample=>Vector.Multiply(sample,unit)>=-tolerance*.75&&
                Math.Abs(Vector.CrossProduct(unit,sample))<=tolerance*.75)?direction:null;
        }
        for(var index=closed?0:1;index<(closed?count:count-1);index++)
        {
            var incoming=points[index]-points[(index-1+count)%count];var outgoing=points[(index+1)%count]-points[index];
            const double joinTolerance=.866025403784;
            var lengthProduct=incoming.Length*outgoing.Length;
            // Joins whose turn has a cosine above the threshold are too gentle to be corners.
            // Zero-length neighbours are skipped.
            if(lengthProduct<=1e-16||Vector.Multiply(incoming,outgoing)/lengthProduct>joinTolerance)continue;
            var before=Sample(index,-1);var after=Sample(index,1);
            if(before is not Vector left||after is not Vector right)continue;
            var interior=-Vector.Multiply(left,right)/(left.Length*right.Length);
            // Only corners whose straight sides meet at a clear angle become anchors.
            if(interior<=.866025403784&&interior>=-.95){anchors.Add(index);if(closed&&index==0)anchors.Add(points.Length-1);}
        }
        return anchors;
    }
}
