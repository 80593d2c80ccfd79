using System;
using System.Windows;
using System.Windows.Controls;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

/// <summary>Optional local widening interval, entered in distance from the wave's start.</summary>
internal sealed class WaveWideningEditor : StackPanel
{
    private readonly TextBox _start, _end, _width;
    private readonly CheckBox _enabled = new()
    {
        Content = "Abschnitt verbreitern",
        Margin = new Thickness(0, 8, 0, 0),
    };
    private readonly StackPanel _fields = new();

    internal WaveWideningEditor(WaveWidening widening)
    {
        Children.Add(_enabled);
        Children.Add(_fields);
        _start = Field("Von (mm ab Wellenanfang)", widening?.StartMm);
        _end = Field("Bis (mm ab Wellenanfang)", widening?.EndMm);
        _width = Field("Schlitzmaß im Abschnitt (mm)", widening?.WidthMm);
        _enabled.Checked += (_, _) => _fields.Visibility = Visibility.Visible;
        _enabled.Unchecked += (_, _) => _fields.Visibility = Visibility.Collapsed;
        _enabled.IsChecked = widening is not null;
        // Set explicitly because setting IsChecked to false raises no Unchecked event, leaving the
        // fields visible otherwise.
        _fields.Visibility = widening is null ? Visibility.Collapsed : Visibility.Visible;
    }

    internal WaveWidening? Read()
    {
        // Unchecked means no widening, even when the fields still hold values.
        if (_enabled.IsChecked != true)
            return null;
        // Only parsing is checked here; range rules are left to WaveWidening, whose exceptions
        // propagate to the caller.
        if (!double.TryParse(_start.Text, out var start) || !double.TryParse(_end.Text, out var end)
            || !double.TryParse(_width.Text, out var width))
            throw new ArgumentException("Gib Anfang, Ende und Schlitzmaß für den Abschnitt in Millimetern ein.");
        return new WaveWidening(start, end, width);
    }

    private TextBox Field(string title, double? value)
    {
        // A null widening leaves the fields empty.
        var input = new TextBox { Text = value?.ToString("G") ?? "" };
        NumericInputCalculations.SetEnabled(input, true);
        _fields.Children.Add(new Label { Content = title, Target = input });
        _fields.Children.Add(input);
        return input;
    }
}
