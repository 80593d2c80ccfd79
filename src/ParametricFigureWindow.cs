using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

/// <summary>
/// Dialog that creates a standard figure or finger recess from dimensions in mm and a milling depth.
/// </summary>
public sealed class ParametricFigureWindow : Window
{
    private readonly ComboBox _kind = new();
    private readonly TextBox _name = new() { Text = "Rechteck" };
    private readonly TextBox _length = new() { Text = "80" };
    private readonly TextBox _width = new() { Text = "30" };
    private readonly TextBox _depth = new() { Text = "10" };
    private readonly TextBlock _lengthLabel = new(), _widthLabel = new(), _message = new() { TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _widthPanel = new();
    private readonly System.Windows.Shapes.Path _preview = new() { Stretch = Stretch.Uniform, Fill = new SolidColorBrush(Color.FromRgb(35, 133, 182)), Margin = new Thickness(14) };
    private readonly int _maxDepth;
    private string _suggestedName = "Rechteck";
    public DetectedObjectViewModel? Result { get; private set; }

    public ParametricFigureWindow(int maxDepth)
    {
        foreach (var input in new[] { _length, _width, _depth }) NumericInputCalculations.SetEnabled(input, true);
        _maxDepth = maxDepth;
        // The default depth of 10 is capped so it never starts above the allowed maximum. With a
        // maximum below 1 the start value lies outside 1..maxDepth and ReadDefinition rejects it.
        _depth.Text = Math.Min(10, maxDepth).ToString();
        Title = "Standardfigur oder Griffmulde"; Width = 640; Height = 550; MinWidth = 580; MinHeight = 510;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; FontFamily = new FontFamily("Segoe UI"); Background = Brushes.WhiteSmoke;
        var root = new DockPanel { Margin = new Thickness(20) }; Content = root;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 15, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
        var cancel = new Button { Content = "Abbrechen", IsCancel = true, Margin = new Thickness(4) }; buttons.Children.Add(cancel);
        var create = new Button { Content = "Figur erstellen", IsDefault = true, Margin = new Thickness(4) }; buttons.Children.Add(create);
        var body = new Grid(); body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) }); body.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(body);
        var fields = new StackPanel { Margin = new Thickness(0, 0, 16, 0) }; body.Children.Add(fields);
        fields.Children.Add(new TextBlock { Text = "FIGUR UND ABMESSUNGEN", FontWeight = FontWeights.SemiBold, Margin = new Thickness(3, 0, 3, 8) });
        foreach (var item in new[] { ("Kreis", ParametricFigureKind.Circle), ("Rechteck", ParametricFigureKind.Rectangle), ("Dreieck", ParametricFigureKind.Triangle), ("Sechseck (regelmäßig)", ParametricFigureKind.Hexagon), ("Griffmulde", ParametricFigureKind.FingerRecess) })
            _kind.Items.Add(new ComboBoxItem { Content = item.Item1, Tag = item.Item2 });
        _kind.SelectedIndex = 1; _kind.Padding = new Thickness(7); fields.Children.Add(_kind);
        Labeled("Objektname", _name, fields); _lengthLabel.Margin = new Thickness(3, 9, 3, 4); fields.Children.Add(_lengthLabel); _length.Padding = new Thickness(7); fields.Children.Add(_length);
        _widthLabel.Margin = new Thickness(3, 9, 3, 4); _widthPanel.Children.Add(_widthLabel); _width.Padding = new Thickness(7); _widthPanel.Children.Add(_width); fields.Children.Add(_widthPanel);
        Labeled($"Frästiefe (mm, ganze Zahl, 1–{maxDepth})", _depth, fields);
        var right = new DockPanel(); Grid.SetColumn(right, 1); body.Children.Add(right);
        _message.Margin = new Thickness(5, 12, 5, 0); DockPanel.SetDock(_message, Dock.Bottom); right.Children.Add(_message);
        right.Children.Add(new Border { Background = Brushes.Black, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 8, 0, 0), Child = _preview });
        _kind.SelectionChanged += (_, _) => { UpdateLabels(); UpdatePreview(); };
        foreach (var input in new[] { _name, _length, _width, _depth }) input.TextChanged += (_, _) => UpdatePreview();
        // The figure is built before the empty-name check, so dimension errors are reported first.
        // Only ArgumentException is caught; the dialog stays open and shows the message.
        // DialogResult is set only after Result is assigned.
        create.Click += (_, _) => { try { var definition = ReadDefinition(); var geometry = ParametricFigureService.Create(definition); if (string.IsNullOrWhiteSpace(_name.Text)) throw new ArgumentException("Bitte einen Objektnamen eingeben."); Result = new DetectedObjectViewModel(_name.Text.Trim(), [new ObjectPolygon(geometry, definition.DepthMm)], "", null, 1, definition); DialogResult = true; } catch (ArgumentException ex) { _message.Text = ex.Message; } };
        Loaded += (_, _) => DialogPlacement.CenterOnOwner(this, 640, 550, 580, 510);
        // Runs once at the end, after all controls and handlers exist, so labels, name and preview
        // match the initial rectangle selection.
        UpdateLabels(); UpdatePreview();
    }
    /// <summary>
    /// Casts SelectedItem without a null check, so a ComboBoxItem must always be selected;
    /// SelectedIndex is set in the constructor before the first UpdateLabels call.
    /// </summary>
    private ParametricFigureKind Kind => (ParametricFigureKind)((ComboBoxItem)_kind.SelectedItem).Tag;
    private void UpdateLabels()
    {
        // Circle and hexagon are defined by one size, diameter or width across flats, so the width
        // field is hidden for them.
        bool circle = Kind is ParametricFigureKind.Circle or ParametricFigureKind.Hexagon; _widthPanel.Visibility = circle ? Visibility.Collapsed : Visibility.Visible;
        _lengthLabel.Text = Kind == ParametricFigureKind.Circle ? "Durchmesser (mm)" : Kind == ParametricFigureKind.Hexagon ? "Schlüsselweite (mm)" : Kind == ParametricFigureKind.Triangle ? "Grundbreite (mm)" : "Länge (mm)";
        _widthLabel.Text = Kind == ParametricFigureKind.Triangle ? "Höhe (mm)" : "Breite (mm)";
        var suggested = Kind switch { ParametricFigureKind.Circle => "Kreis", ParametricFigureKind.Rectangle => "Rechteck", ParametricFigureKind.Triangle => "Dreieck", ParametricFigureKind.Hexagon => "Sechseck", _ => "Griffmulde" };
        // Replaces the name only while it still equals the last suggestion, so a name the user
        // typed survives a change of figure. _suggestedName is updated either way, so switching
        // back and forth keeps tracking the newest suggestion.
        if (_name.Text == _suggestedName) _name.Text = suggested; _suggestedName = suggested;
    }
    private ParametricFigureDefinition ReadDefinition()
    {
        double width = 1;
        // Width is parsed only for figures that use it; circle and hexagon keep the default of 1
        // here. NumberStyles.None for the depth rejects signs, decimals and spaces, so "-3" or
        // "2.5" fail instead of being rounded. Range checks on length and width are left to
        // ParametricFigureService.Create.
        if (!double.TryParse(_length.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var length) || Kind is not (ParametricFigureKind.Circle or ParametricFigureKind.Hexagon) && !double.TryParse(_width.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out width) || !int.TryParse(_depth.Text, NumberStyles.None, CultureInfo.CurrentCulture, out var depth) || depth < 1 || depth > _maxDepth)
            throw new ArgumentException($"Bitte gültige mm-Maße und eine ganzzahlige Tiefe von 1 bis {_maxDepth} mm eingeben.");
        // Circle and hexagon pass the length again as width, so one value drives both axes.
        // Rectangle, triangle and hexagon get the default corner radius of 2 mm; circle and finger
        // recess pass null.
        return new(Kind, length, Kind is ParametricFigureKind.Circle or ParametricFigureKind.Hexagon ? length : width, depth, CornerRadiusMm: Kind is ParametricFigureKind.Rectangle or ParametricFigureKind.Triangle or ParametricFigureKind.Hexagon ? ParametricFigureService.DefaultShapeCornerRadiusMm : null);
    }
    private void UpdatePreview()
    {
        // Every keystroke rebuilds the figure. Any ArgumentException from parsing or from Create
        // clears the preview and shows its message, so invalid input never leaves a stale shape on
        // screen. For a finger recess the end radius shown is half the width, e.g. width 30 gives
        // 15.00 mm.
        try { var definition = ReadDefinition(); var geometry = ParametricFigureService.Create(definition).Geometry(); _preview.Data = geometry; var bounds = geometry.Bounds; _message.Text = $"{bounds.Width:0.00} × {bounds.Height:0.00} mm\nTiefe: {definition.DepthMm} mm" + (Kind == ParametricFigureKind.FingerRecess ? $"\nEndradius: {definition.WidthMm / 2:0.00} mm" : ""); }
        catch (ArgumentException ex) { _preview.Data = null; _message.Text = ex.Message; }
    }
    private static void Labeled(string label, TextBox input, StackPanel surface)
    { surface.Children.Add(new TextBlock { Text = label, Margin = new Thickness(3, 9, 3, 4) }); input.Padding = new Thickness(7); surface.Children.Add(input); }
}
