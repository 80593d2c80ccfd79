using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow
{
    /// <summary>The viewport shows the move cursor while a space-key pan holds the pointer.</summary>
    private void UpdatePhotoPanCursor() => _viewport.Cursor = _panStart is null ? null : Cursors.ScrollAll;

    /// <summary>
    /// Adds the pointer to the repair stroke. The first point snaps onto the centre line of the
    /// contour under it and makes that object the repair target. Later points are added while the
    /// button is held; a point within one photo pixel of the last one adds nothing. With the
    /// orthogonal modifier held, the stroke runs horizontally or vertically from the point where
    /// the axis was fixed.
    /// </summary>
    private void ContinueRepairStroke(Point pointer)
    {
        if (_repairPoints is not { } points || _corrected is null) return;
        if (points.Count == 0)
        {
            if (FindRepairStart(pointer, out int target) is { } start) pointer = start;
            _repairTargetId = target >= 0 ? _objectIds[target] : null;
            points.Add(pointer);
            _repairAxisOrigin = pointer;
            DrawRepairPreview();
            return;
        }
        if (!_repairDrawing) return;
        if (!OrthogonalInput.IsHeld)
        {
            // Releasing the modifier frees the axis; the next hold fixes it from the last point.
            _repairHorizontal = null;
            _repairAxisOrigin = points[^1];
        }
        else
        {
            var delta = pointer - _repairAxisOrigin;
            // The axis waits for 0.05 mm of travel, so jitter does not choose it.
            if (_repairHorizontal is null && delta.Length >= 0.05 / _corrected.MmPerPixel)
                _repairHorizontal = OrthogonalInput.IsHorizontal(delta);
            if (_repairHorizontal is not { } horizontal) return;
            pointer = OrthogonalInput.Constrain(pointer, _repairAxisOrigin, horizontal);
        }
        if ((pointer - _repairPointerStart).Length >= 1) _repairPointerMoved = true;
        if ((pointer - points[^1]).Length < 1) return;
        points.Add(pointer);
        DrawRepairPreview();
    }

    private static void ShowSliderValue(TextBlock label, double value, string unit = "") =>
        label.Text = unit.Length == 0 ? value.ToString("0.##", CultureInfo.CurrentCulture) : $"{value:0.#} {unit}";

    /// <summary>Stamp sizes are positive millimetres up to 2000 mm, read in the current culture.</summary>
    private static class StampInputParser
    {
        internal static bool TryParse(TextBox field, out double value) =>
            double.TryParse(field.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
            && double.IsFinite(value) && value > 0 && value <= 2000;
    }

    /// <summary>
    /// Marks the diameter of a round protection frame: a dashed line through the centre of the
    /// frame's bounds and the diameter in millimetres above it.
    /// </summary>
    private static class ProtectionDiameterDrawing
    {
        internal static void Draw(DrawingContext drawing, Rect bounds, double diameterMm, double units)
        {
            var centre = new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
            var pen = new Pen(Brushes.Lime, 0.3 * units) { DashStyle = new DashStyle(new[] { 6.0, 4.0 }, 0) };
            drawing.DrawLine(pen, new Point(bounds.Left, centre.Y), new Point(bounds.Right, centre.Y));
            // The text is 3.5 mm high at any drawing scale.
            var text = new FormattedText($"⌀ {diameterMm:0.#} mm", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 3.5 * units, Brushes.DarkGreen, 1);
            drawing.DrawText(text, new Point(centre.X - text.Width / 2, centre.Y - text.Height - 0.5 * units));
        }
    }
}
