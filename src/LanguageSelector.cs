using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace ShadowBoardDesigner;

/// <summary>Compact language picker.</summary>
public sealed class LanguageSelector : ComboBox
{
    public LanguageSelector()
    {
        // The choice records are built once here, so the list reflects the languages known at
        // construction.
        ItemsSource = ShadowBoardDesigner.Services.InterfaceLanguage.Choices.Select(c => new Choice(c.Code, c.Name)).ToArray();
        DisplayMemberPath = nameof(Choice.Name);
        SelectedValuePath = nameof(Choice.Code);
        SelectedValue = ShadowBoardDesigner.Services.InterfaceLanguage.Current.Code;
        MinWidth = 104; Height = 38; Margin = new(6,0,0,0);
        VerticalAlignment = VerticalAlignment.Center;
        ToolTip = "Deutsch / English / Français / Español";
        // The accessible name lists every language so it can be found whatever language is active.
        AutomationProperties.SetName(this, "Sprache / Language / Langue / Idioma");
        // Writing the code back raises the language change event, which sets the same value again
        // and does not cause a further change.
        SelectionChanged += (_, _) => { if (SelectedValue is string code) ShadowBoardDesigner.Services.InterfaceLanguage.Current.Code = code; };
        Loaded += (_, _) =>
        {
            // Resyncs on load because the language may have changed while this control was not
            // subscribed.
            SelectedValue = ShadowBoardDesigner.Services.InterfaceLanguage.Current.Code;
            ShadowBoardDesigner.Services.InterfaceLanguage.Current.PropertyChanged += LanguageChanged;
        };
        // Unsubscribes on unload so the shared language object does not keep this control alive.
        Unloaded += (_, _) => ShadowBoardDesigner.Services.InterfaceLanguage.Current.PropertyChanged -= LanguageChanged;
    }
    void LanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => SelectedValue = ShadowBoardDesigner.Services.InterfaceLanguage.Current.Code;

    private sealed record Choice(string Code, string Name);
}
