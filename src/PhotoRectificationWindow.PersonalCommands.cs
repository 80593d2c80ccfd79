using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow
{
    /// <summary>
    /// The photo window's commands that can be put on the personal toolbar and placed as free
    /// command fields: button field name, label, and the area the button must sit in. Undo, redo,
    /// copy and paste stay off the personal toolbar, as in the main window.
    /// </summary>
    private static class PhotoPersonal
    {
        /// <summary>
        /// Field is a button member name taken through nameof, so renaming or removing a button
        /// breaks the build instead of leaving a stale entry. Area names where the button must sit.
        /// </summary>
        internal sealed record Command(string Field, string Label, string Area);

        /// <summary>
        /// Every command here sits in "Toolbar". Undo, redo, copy and paste are deliberately not
        /// listed.
        /// </summary>
        internal static readonly Command[] Commands =
        [
            new(nameof(_rectify), "Bild entzerren", "Toolbar"),
            new(nameof(_save), "Speichern", "Toolbar"),
            new(nameof(_frame), "Bildrand als Referenz", "Toolbar"),
            new(nameof(_clear), "Ecken löschen", "Toolbar"),
            new(nameof(_swap), "Breite und Höhe tauschen", "Toolbar"),
            new(nameof(_referenceSize), "Referenzmaß …", "Toolbar"),
            new(nameof(_backToLayout), "Zurück zum Layout", "Toolbar"),
            new(nameof(_layoutExport), "Objekt Export", "Toolbar"),
            new(nameof(_recognize), "Vorlage scannen", "Toolbar"),
            new(nameof(_undoRecognition), "Scan rückgängig", "Toolbar"),
            new(nameof(_addPhotoObjects), "Weiteres Foto", "Toolbar"),
            new(nameof(_confirmSelectedDepths), "Frästiefe bestätigen", "Toolbar"),
            new(nameof(_cutObject), "Objekt schneiden", "Toolbar"),
            new(nameof(_fillNarrowContour), "Schmale Kontur füllen", "Toolbar"),
            new(nameof(_subtractShape), "Form ausstanzen", "Toolbar"),
            new(nameof(_mergeShape), "Form verschmelzen", "Toolbar"),
            new(nameof(_undoErase), "Radieren rückgängig", "Toolbar"),
            new(nameof(_undoInk), "Zeichnen rückgängig", "Toolbar"),
            new(nameof(_resetErasure), "Radierung zurücksetzen", "Toolbar"),
            new(nameof(_confirmLocalRecognition), "Bereich übernehmen", "Toolbar"),
            new(nameof(_waveButton), "Welle", "Toolbar"),
            new(nameof(_waveStretchButton), "Welle dehnen", "Toolbar"),
            new(nameof(_convexClose), "Konvex schließen", "Toolbar"),
            new(nameof(_replaceWithSpline), "Ersatzkurve zeichnen", "Toolbar"),
            new(nameof(_measureSplineWidth), "Breite messen", "Toolbar"),
            new(nameof(_eraser), "Radierer", "Toolbar"),
            new(nameof(_drawOnPhoto), "Auf Foto zeichnen", "Toolbar"),
            new(nameof(_measure), "Messen", "Toolbar"),
            new(nameof(_selectedCrossSection), "Querschnitt", "Toolbar"),
            new(nameof(_traceContour), "Kontur nachzeichnen", "Toolbar"),
            new(nameof(_threePointCurve), "Dreipunktbogen", "Toolbar"),
            new(nameof(_trimSegment), "Abschnitt kürzen", "Toolbar"),
            new(nameof(_buildShape), "Form bauen", "Toolbar"),
            new(nameof(_roundCorner), "Ecke runden", "Toolbar"),
            new(nameof(_buildCircle), "Kreis", "Toolbar"),
            new(nameof(_buildRectangle), "Rechteck", "Toolbar"),
            new(nameof(_buildTriangle), "Dreieck", "Toolbar"),
            new(nameof(_buildPolygon), "Vieleck", "Toolbar"),
            new(nameof(_insertContourNode), "Knoten einfügen", "Toolbar"),
            new(nameof(_deleteContourNode), "Knoten löschen", "Toolbar"),
            new(nameof(_closeOpening), "Konkav schließen", "Toolbar"),
            new(nameof(_keepHandleGapOpen), "Griffspalt offen", "Toolbar"),
            new(nameof(_photoProtection), "Schutzrahmen", "Toolbar"),
            new(nameof(_repairContour), "Kontur reparieren", "Toolbar"),
            new(nameof(_smoothContour), "Kontur glätten", "Toolbar"),
            new(nameof(_stampTool), "Konturstempel", "Toolbar"),
            new(nameof(_valleyFill), "Brücke", "Toolbar"),
            new(nameof(_regionRecognition), "Fotobereich scannen", "Toolbar"),
            new(nameof(_objectRegionRecognition), "Teilbereich scannen", "Toolbar"),
            new(nameof(_wasteReview), "Pixelreste prüfen", "Toolbar")
        ];
    }

    /// <summary>
    /// Walks both trees because a child that is only in the logical tree has no visual parent to be
    /// found through.
    /// </summary>
    private static class ShortcutCommandResolver
    {
        /// <summary>
        /// The visual children and then the logical children that are not also visual children,
        /// so content that is not (yet) in the visual tree is found as well.
        /// </summary>
        internal static IEnumerable<DependencyObject> VisualAndLogicalChildren(DependencyObject parent)
        {
            // A child that is in both trees is yielded once. The visual pass claims it first.
            var seen = new HashSet<DependencyObject>();
            // VisualTreeHelper throws for anything that is not a Visual or Visual3D, such as
            // content elements. Those only get their logical children.
            if (parent is Visual or Visual3D)
                for (int child = 0; child < VisualTreeHelper.GetChildrenCount(parent); child++)
                    if (seen.Add(VisualTreeHelper.GetChild(parent, child)))
                        yield return VisualTreeHelper.GetChild(parent, child);
            // Logical children may be plain objects such as strings used as content. OfType skips
            // them.
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
                if (seen.Add(child))
                    yield return child;
        }
    }
}
