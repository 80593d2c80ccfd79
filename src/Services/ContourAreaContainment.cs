using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>Decides whether a candidate area contains a required area within a production tolerance.</summary>
internal static class ContourAreaContainment
{
    internal static bool Contains(Geometry candidate,Geometry required,double tolerance)
    {
        // A tolerance that is not finite or not positive always rejects the candidate.
        if(!double.IsFinite(tolerance)||tolerance<=0)return false;
        var flatTolerance=tolerance/4;
        var raster=Geometry.Combine(required,candidate,GeometryCombineMode.Exclude,null,flatTolerance,ToleranceType.Absolute);
        // Leftover area up to four squared flattening steps counts as flattening noise. Example:
        // tolerance 0.4 allows an area of 0.04.
        if(raster.GetArea(flatTolerance, ToleranceType.Absolute) <= 4 * flatTolerance * flatTolerance) return true;
        // The pen is 4*tolerance wide, so the widened outline reaches 2*tolerance on each side of
        // the candidate boundary.
        var pen=new Pen(Brushes.Black,4*tolerance){LineJoin=PenLineJoin.Round,StartLineCap=PenLineCap.Round,EndLineCap=PenLineCap.Round};
        var boundary=candidate.GetOutlinedPathGeometry(flatTolerance, ToleranceType.Absolute).GetWidenedPathGeometry(pen, flatTolerance, ToleranceType.Absolute);
        // Only required area that lies further than that band from the candidate boundary counts
        // as a violation.
        var violation=Geometry.Combine(raster,boundary,GeometryCombineMode.Exclude,null,flatTolerance, ToleranceType.Absolute);
        return violation.GetArea(flatTolerance, ToleranceType.Absolute) <= 4 * flatTolerance * flatTolerance;
    }
}
