using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow
{
    /// <summary>
    /// Deletes the outer contour of an object; each interior contour stays where it is as an object
    /// of its own, with its own depth where it has one. One undo step. False when the object has no
    /// interior contour; an interior that is no closed area throws ArgumentException.
    /// </summary>
    private bool RemovePhotoExterior(int index)
    {
        var item = _recognizedObjects[index];
        var interiors = InteriorContours(item).ToArray();
        if (interiors.Length == 0 || _corrected is null) return false;
        // 0.025 mm in pixels, as for every other combine of photo outlines.
        double tolerance = 0.025 / _corrected.MmPerPixel;
        var parts = new List<CopiedObject>();
        for (int number = 0; number < interiors.Length; number++)
        {
            // OffsetInterior gives the contour in photo coordinates with the object's pose applied.
            var outline = OffsetInterior(index, interiors[number], item.InteriorOffsets.GetValueOrDefault(number))
                .GetFlattenedPathGeometry(tolerance, ToleranceType.Absolute);
            if (outline.Figures.Count == 0 || outline.Figures.Any(figure => !figure.IsClosed) || outline.GetArea() <= 0)
                throw new ArgumentException("Eine Innenkontur ist keine geschlossene Fläche; die Außenkontur bleibt erhalten.");
            outline.Freeze();
            var bounds = outline.Bounds;
            var shape = new BinaryPolygonRecognition.RecognizedObject(
                new BinaryPolygonRecognition.ObjectLabel(bounds.TopLeft + new Vector(bounds.Width / 2, bounds.Height / 2), 0), outline);
            bool ownDepth = item.InteriorDepths.TryGetValue(number, out int depth);
            parts.Add(new CopiedObject(shape, default, 1, 1, false, _useMatColor[index],
                ownDepth ? depth : _objectDepths[index], ownDepth || _depthWasEdited[index], 0));
        }
        var restore = CaptureDeletionState();
        RecordObjectEdit(-1, () =>
        {
            var current = CaptureDeletionState();
            restore();
            return current;
        });
        RemoveObjectSlots([index], -1);
        foreach (var part in parts)
            AppendTracedOutline(part.Shape, _nextPhotoObjectId++, part);
        DrawRecognizedObjects();
        UpdateButtons();
        _status.Text = "Außenkontur entfernt · Innenkonturen bleiben als eigene Objekte an ihrer Position.";
        return true;
    }

    /// <summary>
    /// "Bereich erneut erkennen" on an object: starts the region recognition on the object's own
    /// area, with the object's fill hidden until the region is confirmed or cancelled.
    /// </summary>
    private void BeginObjectRegionCorrection(int index) => StartLocalRecognition(index, null);
}
