using System.Windows;
using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner.ViewModels;

public sealed class BoardLabelViewModel : ObservableObject
{
    private double _scale;

    internal BoardLabelViewModel(StoredBoardLabel label, double scale)
    {
        Label = label;
        Outline = BoardLabelGeometry.Create(label);
        _scale = scale;
    }

    internal StoredBoardLabel Label { get; }
    internal Geometry Outline { get; }
    public string Text => Label.Text;
    /// <summary>
    /// Deep millings (over 4 mm) are filled with the board colour; shallower ones use dim grey.
    /// Unfilled labels have no fill.
    /// </summary>
    public Brush? Fill => Label.Filled
        ? Label.Kind switch
        {
            BoardLabelKind.Milling => Label.DepthMm > 4
                ? _boardColor
                : Brushes.DimGray,
            BoardLabelKind.Recess => Brushes.DarkGray,
            _ => Brushes.LightGray
        }
        : null;
    private Brush _boardColor = Brushes.DimGray;
    private static readonly DoubleCollection MillingDashes = CreateDashes();
    /// <summary>
    /// The stroke switches to the board colour above 2 mm, a lower threshold than the fill.
    /// </summary>
    public Brush? Stroke => Label.Kind switch
    {
        BoardLabelKind.Milling => Label.DepthMm > 2
            ? _boardColor
            : Brushes.DimGray,
        BoardLabelKind.Recess => Brushes.DarkGray,
        _ => Brushes.LightGray
    };
    /// <summary>
    /// Only millings exactly 3 or 4 mm deep are dashed; the shared dash collection is frozen so
    /// every label can reuse it.
    /// </summary>
    public DoubleCollection? StrokeDashes => Label.Kind == BoardLabelKind.Milling && Label.DepthMm is 3 or 4
        ? MillingDashes
        : null;

    private static DoubleCollection CreateDashes()
    {
        var dashes = new DoubleCollection([4, 3]);
        dashes.Freeze();
        return dashes;
    }

    /// <summary>
    /// Fill and Stroke read the board colour, so both must be re-notified.
    /// </summary>
    internal void UpdateBoardColor(Brush color)
    {
        _boardColor = color;
        OnPropertyChanged(nameof(Fill));
        OnPropertyChanged(nameof(Stroke));
    }
    public double Left => Label.X * _scale;
    public double Top => Label.Y * _scale;
    public double Width => Outline.Bounds.Width * _scale;
    public double Height => Outline.Bounds.Height * _scale;

    public Geometry DisplayOutline
    {
        get
        {
            // Built fresh and frozen on each read; UpdateScale raises DisplayOutline so bindings
            // fetch the new scale.
            var geometry = new GeometryGroup { Children = { Outline }, Transform = new ScaleTransform(_scale, _scale) };
            geometry.Freeze();
            return geometry;
        }
    }

    internal void UpdateScale(double scale)
    {
        // Skips notifications when the scale has not changed.
        if (_scale == scale)
            return;
        _scale = scale;
        OnPropertyChanged(nameof(Left));
        OnPropertyChanged(nameof(Top));
        OnPropertyChanged(nameof(Width));
        OnPropertyChanged(nameof(Height));
        OnPropertyChanged(nameof(DisplayOutline));
    }
}
