using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace ShadowBoardDesigner.Services;

/// <summary>Runtime UI language; translations come from an embedded table and the chosen language is persisted.</summary>
public sealed class InterfaceLanguage : INotifyPropertyChanged
{
    internal static readonly (string Code, string Name)[] Choices =
    [
        ("de", "Deutsch"),
        ("en", "English"),
        ("fr", "Français"),
        ("es", "Español"),
    ];

    public static InterfaceLanguage Current { get; } = new();
    private InterfaceLanguage()
    {
        using var stream = typeof(InterfaceLanguage).Assembly.GetManifestResourceStream("BoardIt.Translations.tsv");
        if (stream is not null)
        {
            using var reader = new StreamReader(stream);
            while (reader.ReadLine() is { } line)
            {
                var values = line.Split('\t');
                // Rows with any other column count are skipped; a later row with the same key
                // (case-insensitive) replaces an earlier one.
                if (values.Length == 4) _texts[values[0]] = values;
            }
        }
        try
        {
            if (File.Exists(_settings))
            {
                var code = File.ReadAllText(_settings).Trim();
                // An unreadable or unknown saved code leaves the default "de".
                if (Choices.Any(c => c.Code == code)) _code = code;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceWarning("Sprache laden: {0}", ex.Message);
        }
    }

    private static readonly DependencyProperty LocalizedProperty = DependencyProperty.RegisterAttached("Localized", typeof(bool), typeof(InterfaceLanguage));
    private static readonly DependencyProperty OriginalTitleProperty = DependencyProperty.RegisterAttached("OriginalTitle", typeof(string), typeof(InterfaceLanguage));
    private static readonly DependencyProperty PreserveTextProperty = DependencyProperty.RegisterAttached("PreserveText", typeof(bool), typeof(InterfaceLanguage), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    internal static void PreserveDrawingText(DependencyObject surface) => surface.SetValue(PreserveTextProperty, true);
    private readonly Dictionary<string, string[]> _texts = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _settings = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BoardIt", "language.txt");
    private string _code = "de";
    private bool _initialized;

    public event PropertyChangedEventHandler? PropertyChanged;
    public string Code
    {
        get => _code;
        set
        {
            // Unknown codes are ignored silently, so Code only ever holds a value from Choices.
            if (_code == value || !Choices.Any(c => c.Code == value)) return;
            _code = value;
            try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_settings)!); File.WriteAllText(_settings, value); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { System.Diagnostics.Trace.TraceWarning("Sprache speichern: {0}", ex.Message); }
            // Notifying before the walk lets existing MultiBindings on Code update; the walk then
            // picks up labels that were never bound.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Code)));
            foreach (Window window in Application.Current.Windows) RefreshWindow(window);
        }
    }

    internal string Text(string source)
    {
        var index = Array.FindIndex(Choices, c => c.Code == _code);
        // Choices index doubles as the column in each table row: column 0 is the German source
        // text, so "de" (index 0) returns the source as is, and an unknown code (-1) does the
        // same.
        if (index <= 0) return source;
        var key = source.Trim();
        if (_texts.TryGetValue(key, out var known)) return known[index];
        // A label such as "Width (mm)" is looked up as "Width" and the suffix re-appended, so the
        // table needs one entry per term rather than one per unit or marker. "*" follows " *" so
        // the spaced form is stripped first.
        foreach (var suffix in new[] { " (mm)", " (°)", " (%)", " *", "*", ":" })
            if (key.EndsWith(suffix, StringComparison.Ordinal) && _texts.TryGetValue(key[..^suffix.Length].TrimEnd(), out known)) return known[index] + suffix;
        return source;
    }

    private bool HasTranslation(string source)
    {
        var key = source.Trim();
        // Must accept exactly the keys Text can translate; otherwise a label would be bound to a
        // converter that only echoes its source.
        return _texts.ContainsKey(key) || new[] { " (mm)", " (°)", " (%)", " *", "*", ":" }
            .Any(suffix => key.EndsWith(suffix, StringComparison.Ordinal) && _texts.ContainsKey(key[..^suffix.Length].TrimEnd()));
    }

    internal void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) => Localize((TextBlock)s)));
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
        {
            var window = (Window)s;
            // Deferred to Loaded priority so templates and content created during load are in the
            // tree when it is walked.
            window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => RefreshWindow(window)));
        }));
    }

    private void RefreshWindow(Window window)
    {
        TranslateTitle(window);
        var visited = new HashSet<DependencyObject>();
        void Visit(DependencyObject node)
        {
            if (!visited.Add(node)) return;
            if (node is TextBlock label) Localize(label);
            // Visual and logical children can describe the same content tree; the visited set keeps
            // the text safety net linear even when a page mixes XAML controls and drawn headers.
            if (node is Visual or Visual3D)
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) Visit(VisualTreeHelper.GetChild(node, i));
            foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) Visit(child);
            // Popups are separate visual roots. Some controls expose them through neither tree,
            // yet their labels would otherwise remain in the startup language until reopened.
            if (node is Popup { Child: { } content }) Visit(content);
        }
        Visit(window);
    }

    private void TranslateTitle(Window window)
    {
        // The first-seen title is stored and reused as the lookup key, because after translation
        // window.Title holds the translated text, which is not a key.
        var original = window.GetValue(OriginalTitleProperty) as string ?? window.Title;
        if (!_texts.ContainsKey(original.Trim())) return;
        window.SetValue(OriginalTitleProperty, original);
        window.Title = Text(original);
    }

    private void Localize(TextBlock label)
    {
        if ((bool)label.GetValue(PreserveTextProperty)) return;
        // Already-bound labels only need their MultiBindings re-evaluated; the flag is cleared
        // when the binding was replaced, so the label is bound afresh below.
        if ((bool)label.GetValue(LocalizedProperty))
        {
            if (BindingOperations.GetMultiBindingExpression(label, TextBlock.TextProperty) is { } multi) multi.UpdateTarget();
            foreach (var run in label.Inlines.OfType<Run>())
                BindingOperations.GetMultiBindingExpression(run, Run.TextProperty)?.UpdateTarget();
            // A label with a single plain binding falls through, since its Text may have been
            // replaced and needs rebinding.
            if (BindingOperations.GetMultiBindingExpression(label, TextBlock.TextProperty) is not null || label.Inlines.Count > 1) return;
            label.ClearValue(LocalizedProperty);
        }

        var isButtonText = false;
        for (DependencyObject? ancestor = label; ancestor is not null; ancestor = VisualTreeHelper.GetParent(ancestor))
        {
            // Text inside editors or the guide window is user or document content and is never
            // translated.
            if (ancestor is TextBoxBase or UserGuideWindow) return;
            if (ancestor is ButtonBase or Label) isButtonText = true;
        }

        var binding = BindingOperations.GetBindingBase(label, TextBlock.TextProperty);
        // Multi-run text is translated run by run so formatting and unlisted runs stay as they
        // are.
        if (binding is null && label.Inlines.Count > 1)
        {
            foreach (var run in label.Inlines.OfType<Run>())
            {
                if (!HasTranslation(run.Text)) continue;
                run.SetBinding(Run.TextProperty, new MultiBinding
                {
                    Converter = new DisplayConverter(),
                    Mode = BindingMode.OneWay,
                    Bindings = { new Binding { Source = run.Text }, new Binding(nameof(Code)) { Source = this } },
                });
            }
            label.SetValue(LocalizedProperty, true);
            return;
        }
        // MultiBindings and PriorityBindings are left alone because they cannot be wrapped as a
        // single inner binding.
        if (binding is not null and not Binding) return;
        // A plain data binding is wrapped only on button or label text or action-presentation
        // text; elsewhere bound values are data, not interface strings.
        if (binding is not null && !isButtonText && binding is not Binding { Converter: ActionPresentationConverter })
            return;
        if (binding is null && !HasTranslation(label.Text)) return;

        label.SetValue(LocalizedProperty, true);
        // The original binding, or the current text as a constant, becomes the first input;
        // binding to Code re-runs the converter whenever the language changes.
        label.SetBinding(TextBlock.TextProperty, new MultiBinding
        {
            Converter = new DisplayConverter(),
            Mode = BindingMode.OneWay,
            Bindings = { binding ?? new Binding { Source = label.Text }, new Binding(nameof(Code)) { Source = this } },
        });
    }

    private sealed class DisplayConverter : IMultiValueConverter
    {
        /// <summary>
        /// Non-string or missing values become an empty string rather than a type name.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
            values.FirstOrDefault() is string text ? InterfaceLanguage.Current.Text(text) : "";

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            targetTypes.Select(_ => Binding.DoNothing).ToArray();
    }
}

/// <summary>Converter instances are referenced directly from XAML; these guard against null values.</summary>
public sealed class LocalizedActionTextConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) =>
        values.FirstOrDefault() is string text ? InterfaceLanguage.Current.Text(text) : "";

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        targetTypes.Select(_ => Binding.DoNothing).ToArray();
}

/// <summary>Attached flag that mirrors the last checked state of plain toggle buttons.</summary>
public static class LastUsedButton
{
    public static readonly DependencyProperty IsLastUsedProperty =
        DependencyProperty.RegisterAttached("IsLastUsed", typeof(bool), typeof(LastUsedButton), new PropertyMetadata(false));

    public static bool GetIsLastUsed(DependencyObject target) => (bool)target.GetValue(IsLastUsedProperty);
    public static void SetIsLastUsed(DependencyObject target, bool value) => target.SetValue(IsLastUsedProperty, value);

    internal static void Enable(Window window)
    {
        void Update(object sender, RoutedEventArgs e)
        {
            // Check boxes, radio buttons and expander headers are skipped; only plain toggle
            // buttons get the flag.
            if (e.OriginalSource is not ToggleButton button || button is CheckBox or RadioButton || button.TemplatedParent is Expander)
                return;
            // A bound flag is left to its binding source.
            if (BindingOperations.IsDataBound(button, IsLastUsedProperty)) return;
            SetIsLastUsed(button, button.IsChecked == true);
        }
        // handledEventsToo is true, so toggles whose Checked event was already handled still
        // update the flag.
        window.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(Update), true);
        window.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(Update), true);
    }
}
