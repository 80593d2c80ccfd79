using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Misst die grösste Breite der Griffmulde ausserhalb des Bereichs, den ein
/// überlappendes Objekt entlang ihrer Längsachse belegt.
/// </summary>
internal static class RecessOverlapWidth
{
    /// <summary>Die grösste Breite der Mulde neben dem überlappten Abschnitt.</summary>
    internal static double Measure(Geometry target, Geometry overlap)
    {
        var pose = new RotateTransform(-OrientedBounds.FindAngle(target, 0.025, true)).Value;
        var turned = BoardRecessProfile.Transform(target, pose);
        // The recess is turned so its longer side lies along x and the overlap splits it
        // lengthwise.
        if (turned.Bounds.Height > turned.Bounds.Width)
        {
            pose.Rotate(90);
            turned = BoardRecessProfile.Transform(target, pose);
        }
        var contact = BoardRecessProfile.Transform(overlap, pose).Bounds;
        var bounds = turned.Bounds;
        if (contact.IsEmpty || bounds.IsEmpty) return 0;
        // The intervals cover the parts of the recess on either side of the overlap, widened by
        // one so its ends are included.
        var intervals = new[]
        {
            (Low: bounds.Left - 1, High: contact.Left),
            (Low: contact.Right, High: bounds.Right + 1)
        };
        // Für gekrümmte Konturen gilt die gemessene Kurvenbreite, sonst der grösste Querschnitt.
        var curved = CurvedCrossSection.MaximumWidth(turned, intervals);
        return curved ?? CutSegmentDepths.MaximumCrossSection(turned, intervals);
    }
}
