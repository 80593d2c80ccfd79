using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Prüft erkannte Außenkonturen sicher gekapselt. Fehlschlagende Aufbereitungsschritte werden
/// protokolliert und übersprungen; liegt das Ergebnis außerhalb des erlaubten Bereichs,
/// bleibt die zuvor gültige Kontur erhalten.
/// </summary>
internal static class RecognizedContourRefinement
{
    /// <summary>
    /// Runs the steps in order; a step returning null, leaving limits, or throwing one of the
    /// listed errors is skipped. Returns the last accepted contour.
    /// </summary>
    internal static Geometry? Apply(Geometry outline, double mmPerPixel, Rect? limits = null,
        bool includePartialRectangles = true, bool keepHandleGapOpen = false, bool compactPhotoScan = false)
    {
        Geometry current = outline;
        foreach (Func<Geometry, double, Geometry?> step in new Func<Geometry, double, Geometry?>[] {
            ContourLintRemoval.Create, NarrowContourFill.CreateInPhoto,
            keepHandleGapOpen ? ToolJawClosure.CloseToolMouths : ToolJawClosure.Create,
            includePartialRectangles ? PartialRectangleRecognition.Create : KeepOutline })
        {
            try
            {
                Geometry? refined = step(current, mmPerPixel);
                if (refined is not null && (limits is not { } region || region.Contains(refined.Bounds))) current = refined;
            }
            catch (Exception error) when (error is ArgumentException or System.Runtime.InteropServices.COMException { HResult: -2003304444 })
            {
                Trace.TraceWarning("Konturaufbereitung {0}: {1}", step.Method.Name, error.Message);
            }
        }
        // Restoring runs after all steps, comparing against the unrefined outline.
        if (keepHandleGapOpen)
            current = ToolJawClosure.RestoreOpenHandleRegion(current, outline, mmPerPixel)
                ?? current;
        current = RecognitionBoundaryCleanup.Apply(current, mmPerPixel);
        var reduced = LocalContourNodeReduction.Apply(current, mmPerPixel);
        var curveSmoothed = ScanContourCurveSmoothing.Apply(reduced, mmPerPixel);
        // Prefers reduction plus smoothing, then reduction alone, then direct smoothing, all
        // within 0.25 of the cleaned contour; otherwise the cleaned contour.
        if (DenseContourNodeReduction.WithinTolerance(current, curveSmoothed, mmPerPixel, 0.25))
            reduced = curveSmoothed;
        else if (!DenseContourNodeReduction.WithinTolerance(current, reduced, mmPerPixel, 0.25))
        {
            var directSmoothing = ScanContourCurveSmoothing.Apply(current, mmPerPixel);
            reduced = DenseContourNodeReduction.WithinTolerance(current, directSmoothing, mmPerPixel, 0.25)
                ? directSmoothing : current;
        }
        // A result leaving the limits falls back to the cleaned contour.
        if (limits is { } cleanupRegion && !cleanupRegion.Contains(reduced.Bounds)) return current;
        return reduced;
    }

    internal static Geometry? ApplyPartialRectangles(Geometry outline, double mmPerPixel)
    {
        try
        {
            return PartialRectangleRecognition.Create(outline, mmPerPixel) ?? outline;
        }
        catch (Exception error) when (error is ArgumentException or System.Runtime.InteropServices.COMException { HResult: -2003304444 })
        {
            Trace.TraceWarning("Geraden und Kurven bei Bereichserkennung: {0}", error.Message);
            return outline;
        }
    }

    /// <summary>
    /// Returning null leaves the contour unchanged in the step loop.
    /// </summary>
    private static Geometry? KeepOutline(Geometry outline, double mmPerPixel) => null;
}
