using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

internal sealed class UserPreferencePersistence
{
    private static readonly DependencyProperty DocumentSliderValueProperty = DependencyProperty.RegisterAttached(
        "DocumentSliderValue", typeof(bool), typeof(UserPreferencePersistence), new PropertyMetadata(false));

    private sealed record SurfaceLayout(int Version, Dictionary<string, double> Positions,
        string[] BoardFields, string[] PhotoFields);

    private readonly WelcomeCustomerCache _cache;
    private readonly MainWindowViewModel _model;
    private readonly Dictionary<string, string> _settings;
    private readonly Dictionary<Window, string> _windows = [];
    private readonly HashSet<Window> _restoredWindows = [];
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private readonly Dictionary<Window, (Panel Panel, UIElement[] Children)[]> _defaultToolLayouts = [];
    private readonly Dictionary<string, double> _sliderValues = new(StringComparer.Ordinal);
    private readonly Dictionary<Window, string> _sliderProfiles = [];
    private readonly Dictionary<Window, (Slider Slider, double Value)[]> _defaultSliders = [];
    private BoardViewModel? _board;
    private bool _restoring;
    private Task<bool>? _write;
    private bool _sliderDirty;
    private Task<bool>? _sliderWrite;

    internal UserPreferencePersistence(WelcomeCustomerCache cache, MainWindowViewModel model)
    {
        _cache = cache;
        _model = model;
        _settings = new Dictionary<string, string>(cache.Current?.Settings ?? [], StringComparer.Ordinal);
        string personalizedSuffix = "/" + Uri.EscapeDataString("@PersonalToolbarToggle");
        // A toggle named "PersonalToolbarToggle" is keyed at the first path segment only (see
        // Walk). Older keys under deeper paths are copied to that shorter key. TryAdd keeps a
        // value that is already there, and when several old keys exist the first one enumerated
        // wins.
        foreach ((string key, string value) in _settings.ToArray())
        {
            if (key.EndsWith(personalizedSuffix, StringComparison.Ordinal))
            {
                _settings.TryAdd(key.Split('/')[0] + personalizedSuffix, value);
            }
        }
        MigrateFormFolder();
        _timer.Tick += async (_, _) => await Flush();
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainWindowViewModel.SelectedBoard))
            {
                WatchBoard();
            }
            if (e.PropertyName == nameof(MainWindowViewModel.CustomerDetails))
            {
                SwitchToolLayoutProfiles();
            }
            if (e.PropertyName is nameof(MainWindowViewModel.CustomerDetails)
                or nameof(MainWindowViewModel.ProjectName))
            {
                Queue();
            }
        };
        WatchBoard();
    }

    private void MigrateFormFolder()
    {
        // Keys are only ever added under the new folder names; the old keys stay. "/order" values
        // are rewritten in place, so a saved folder order still matches the renamed folders.
        foreach ((string key, string value) in _settings.ToArray())
        {
            string migratedKey = key;
            foreach (string retiredFolder in new[] { "Geometrische Formen", "Objektbildung", "Formerzeugung" })
            {
                migratedKey = migratedKey.Replace(Uri.EscapeDataString(retiredFolder),
                    Uri.EscapeDataString("Form erzeugen"), StringComparison.Ordinal);
            }
            migratedKey = migratedKey.Replace(Uri.EscapeDataString("KI-Richten"),
                Uri.EscapeDataString("KI-Anordnung"), StringComparison.Ordinal);
            if (migratedKey != key)
            {
                _settings.TryAdd(migratedKey, value);
            }
            // Values that are not a JSON string array are left unchanged.
            if (!key.EndsWith("/order", StringComparison.Ordinal)) continue;
            try
            {
                string[]? names = JsonSerializer.Deserialize<string[]>(value);
                if (names is not null)
                {
                    _settings[key] = JsonSerializer.Serialize(names.Select(name =>
                        name is "Geometrische Formen" or "Objektbildung" or "Formerzeugung" ? "Form erzeugen"
                            : name == "KI-Richten" ? "KI-Anordnung" : name));
                }
            }
            catch (JsonException)
            {
            }
        }
    }

    private void WatchBoard()
    {
        if (_board is not null) _board.PropertyChanged -= BoardChanged;
        _board = _model.SelectedBoard;
        if (_board is not null) _board.PropertyChanged += BoardChanged;
    }

    private void BoardChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(BoardViewModel.Laenge) or nameof(BoardViewModel.Breite)
            or nameof(BoardViewModel.MattenHoehe) or nameof(BoardViewModel.Materialauswahl)
            or nameof(BoardViewModel.Corners)) Queue();
    }

    internal static void ApplyBoardDefaults(BoardViewModel? board, UserBoardDefaults? defaults)
    {
        if (board is null || defaults is null
            || !double.IsFinite(defaults.Length) || !double.IsFinite(defaults.Width)
            || defaults.Length is < 50 or > 1000 || defaults.Width is < 50 or > 680
            || defaults.Thickness is not (30 or 40 or 50 or 60)
            || !new[] { "#2385B6", "#EBC746", "#D85248", "#4D9A65", "#929B9A", "#30363B", "Schwarz-ESD" }
                .Contains(defaults.Material)) return;
        board.Laenge = defaults.Length;
        board.Breite = defaults.Width;
        board.MattenHoehe = defaults.Thickness;
        board.Materialauswahl = defaults.Material;
        BoardCornerSettings? corners = defaults.Corners;
        if (corners is not null && corners.IsValid) board.Corners = corners;
    }

    internal void Track(Window window, string scope)
    {
        // A window is only wired up once. A second Track call with a different scope is ignored.
        if (!_windows.TryAdd(window, scope)) return;
        window.Loaded += (_, _) =>
        {
            Restore(window);
            _restoredWindows.Add(window);
        };
        window.AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler((_, _) => Queue()), true);
        window.AddHandler(System.Windows.Controls.Primitives.RangeBase.ValueChangedEvent,
            new RoutedPropertyChangedEventHandler<double>((_, _) => Queue()), true);
        // Only slider moves made by the user mark the slider file dirty. Values set during a
        // restore run while _restoring is true and are ignored here.
        window.AddHandler(System.Windows.Controls.Primitives.RangeBase.ValueChangedEvent,
            new RoutedPropertyChangedEventHandler<double>((_, args) =>
            {
                if (!_restoring && args.OriginalSource is Slider)
                {
                    _sliderDirty = true;
                    Queue();
                }
            }), true);
        window.AddHandler(Selector.SelectionChangedEvent,
            new SelectionChangedEventHandler((_, _) => Queue()), true);
        foreach (RoutedEvent routedEvent in new[] {
            System.Windows.Controls.Primitives.ToggleButton.CheckedEvent,
            System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent,
            Expander.ExpandedEvent, Expander.CollapsedEvent, DragDrop.DropEvent })
        {
            window.AddHandler(routedEvent, new RoutedEventHandler((_, _) => Queue()), true);
        }
        // A drop can reorder toolbar folders or commands. The layout is captured at once, so a
        // later rebuild cannot lose it before the timer fires.
        window.AddHandler(DragDrop.DropEvent, new RoutedEventHandler((_, _) =>
        {
            if (_restoring) return;
            CaptureSliders(window);
            _sliderDirty = true;
            Queue();
        }), true);
        // The values are captured before the window leaves _windows. Capture and the slider
        // profile both depend on that entry.
        window.Closed += (_, _) =>
        {
            Capture(window);
            _sliderProfiles.Remove(window);
            _windows.Remove(window);
            _restoredWindows.Remove(window);
            _defaultToolLayouts.Remove(window);
            _defaultSliders.Remove(window);
            Queue();
        };
        window.IsVisibleChanged += (_, _) =>
        {
            if (!window.IsVisible) ToolLayoutChanged(window);
        };
    }

    internal void Restore(Window window)
    {
        // A window that already has a slider profile has been restored. Restoring it again would
        // overwrite what the user changed since.
        if (_sliderProfiles.ContainsKey(window))
        {
            return;
        }
        // Editor windows always start with every folder collapsed. Their folder expansion state is
        // never restored or captured.
        if (IsEditorWindow(window))
        {
            foreach (Expander folder in Elements(window).Select(entry => entry.Element).OfType<Expander>().ToArray())
            {
                folder.SetCurrentValue(Expander.IsExpandedProperty, false);
            }
        }
        if (!_windows.ContainsKey(window)) return;
        CaptureDefaultToolLayout(window);
        // Without "remember until revoked", only the per-person slider and toolbar file is
        // applied. Form values stay as they are.
        if (_cache.Current?.RememberUntilRevoked != true)
        {
            RestoreSliders(window);
            return;
        }
        _restoring = true;
        try
        {
            foreach ((FrameworkElement element, string key) in Elements(window).ToArray())
            {
                if (IsEditorWindow(window)) continue;
                if (element is Panel panel)
                {
                    if (!_settings.TryGetValue(key + "/order", out string? value)) continue;
                    string[]? names;
                    try { names = JsonSerializer.Deserialize<string[]>(value); }
                    catch (JsonException) { continue; }
                    Expander[] folders = panel.Children.OfType<Expander>().ToArray();
                    // Titles missing from the saved order sort last (int.MaxValue). OrderBy is
                    // stable, so among them the current order is kept.
                    Expander[] ordered = folders.OrderBy(folder =>
                    {
                        int index = Array.IndexOf(names ?? [], Title(folder));
                        return index < 0 ? int.MaxValue : index;
                    }).ToArray();
                    int[] fixedIndices = folders
                        .Select(folder => panel.Children.IndexOf(folder))
                        .Order().ToArray();
                    foreach (Expander folder in folders) panel.Children.Remove(folder);
                    for (int fixedIndex = 0; fixedIndex < fixedIndices.Length; fixedIndex++)
                    {
                        panel.Children.Insert(fixedIndices[fixedIndex], ordered[fixedIndex]);
                    }
                }
            }
            foreach ((FrameworkElement element, string key) in Elements(window).ToArray())
            {
                if (element is Expander folder)
                {
                    if (IsEditorWindow(window)) continue;
                    string folderKey = FolderStateKey(window, folder);
                    // Lookup order is the stable FolderStates key, then the tree-path key, then
                    // any key in this scope ending in the folder title. The last step finds the
                    // folder again after it has moved in the tree. The value found is written back
                    // under the FolderStates key, so later restores hit the first lookup.
                    if (!_settings.TryGetValue(folderKey, out string? expandedValue)
                        && !_settings.TryGetValue(key, out expandedValue))
                    {
                        string suffix = "/" + Uri.EscapeDataString("Folder:" + Title(folder));
                        expandedValue = _settings.FirstOrDefault(pair =>
                            pair.Key.StartsWith(_windows[window] + "/", StringComparison.Ordinal)
                            && pair.Key.EndsWith(suffix, StringComparison.Ordinal)
                            && bool.TryParse(pair.Value, out _)).Value;
                    }
                    if (bool.TryParse(expandedValue, out bool expanded))
                    {
                        folder.SetCurrentValue(Expander.IsExpandedProperty, expanded);
                        _settings[folderKey] = expanded.ToString();
                    }
                    continue;
                }
                // A slider's form value is skipped once the window has a slider profile, and also
                // when it is flagged to keep the document's value. The profile's slider file takes
                // precedence there.
                if (_settings.TryGetValue(key, out string? value)
                    && (element is not Slider || (!_sliderProfiles.ContainsKey(window) && !KeepDocumentSliderValue(element))))
                {
                    RestoreValue(element, value);
                    continue;
                }
                // When the exact path has no value, the switch's value is taken from any path in
                // this scope. Its path can change when its container is moved.
                if (element is CheckBox && element.Name == "AlignFloatingButtons")
                {
                    string suffix = "/" + Uri.EscapeDataString("@AlignFloatingButtons");
                    string? alignValue = _settings.FirstOrDefault(pair =>
                        pair.Key.StartsWith(_windows[window] + "/", StringComparison.Ordinal)
                        && pair.Key.EndsWith(suffix, StringComparison.Ordinal)).Value;
                    if (alignValue is not null) RestoreValue(element, alignValue);
                }
            }
        }
        finally
        {
            // Sliders are restored even when a form value fails, and before _restoring is cleared.
            // That way their value-changed events do not mark the file dirty.
            RestoreSliders(window);
            _restoring = false;
        }
    }

    internal void SurfaceOptionsChanged()
    {
        Queue();
    }

    private void Queue()
    {
        // Saving is debounced. Each change restarts the 700 ms timer, so a burst of edits leads to
        // one Flush. Without remembered settings, only a dirty slider file can start the timer.
        if (_restoring || (_cache.Current?.RememberUntilRevoked != true && !_sliderDirty)) return;
        _timer.Stop();
        _timer.Start();
    }

    internal Dictionary<string, string> CaptureSettings()
    {
        foreach (Window window in _windows.Keys) Capture(window);
        return new Dictionary<string, string>(_settings, StringComparer.Ordinal);
    }

    internal void ForgetSettings()
    {
        _timer.Stop();
        _settings.Clear();
    }

    internal async Task<bool> Flush()
    {
        _timer.Stop();
        // Writes are serialized. A running save is awaited before a new entry is built, so an
        // older save cannot finish after a newer one.
        if (_write is not null && !_write.IsCompleted) await _write;
        if (!await FlushSliders()) return false;
        WelcomeCustomerCache.Entry? cached = _cache.Current;
        CustomerProjectDetails? details = _model.CustomerDetails;
        // A true result without writing means nothing is stored for this user. Writing needs both
        // consent and customer details.
        if (cached?.RememberUntilRevoked != true || details is null) return true;
        BoardViewModel? board = _model.SelectedBoard;
        var entry = cached with
        {
            Details = details,
            ProjectName = _model.ProjectName,
            Settings = CaptureSettings(),
            BoardDefaults = board is null ? cached.BoardDefaults
                : new UserBoardDefaults(board.Laenge, board.Breite, board.MattenHoehe, board.Materialauswahl,
                    board.Corners)
        };
        // The cache is not rewritten when details, project name, board defaults and every setting
        // pair are unchanged.
        if (entry.Details == cached.Details && entry.ProjectName == cached.ProjectName
            && entry.BoardDefaults == cached.BoardDefaults && cached.Settings is not null
            && cached.Settings.Count == entry.Settings.Count
            && cached.Settings.All(pair => entry.Settings.TryGetValue(pair.Key, out string? value)
                && value == pair.Value)) return true;
        _write = _cache.Save(entry);
        bool saved = await _write;
        if (!saved) _model.Status = _cache.LastError ?? "Benutzereinstellungen konnten nicht gespeichert werden.";
        return saved;
    }

    private void Capture(Window window)
    {
        CaptureSliders(window);
        // Form values are only captured from windows that have finished Restore. An earlier
        // capture would overwrite stored values with control defaults.
        if (_cache.Current?.RememberUntilRevoked != true || !_restoredWindows.Contains(window)) return;
        foreach ((FrameworkElement element, string key) in Elements(window))
        {
            if (element is Expander && IsEditorWindow(window)) continue;
            string? value = ReadValue(element);
            if (value is not null) _settings[key] = value;
            // Expansion is stored under both the tree path and the title-based FolderStates key.
            // Restore can then find it again after the folder has moved.
            if (element is Expander folder) _settings[FolderStateKey(window, folder)] = folder.IsExpanded.ToString();
            if (element is Panel panel && panel.Children.OfType<Expander>().Any())
            {
                _settings[key + "/order"] = JsonSerializer.Serialize(panel.Children.OfType<Expander>().Select(Title));
            }
        }
    }

    private string FolderStateKey(Window window, Expander folder)
    {
        return _windows[window] + "/FolderStates/" + Uri.EscapeDataString(Title(folder));
    }

    private bool IsEditorWindow(Window window)
    {
        return _windows.TryGetValue(window, out string? scope) && scope is "BoardEditor" or "ObjectEditor";
    }

    private IEnumerable<(FrameworkElement Element, string Key)> Elements(Window window)
    {
        return Walk(window, _windows[window]);
    }

    private static IEnumerable<(FrameworkElement Element, string Key)> Walk(DependencyObject parent, string path)
    {
        // Restored floating surfaces can be detached from the logical tree while their
        // original window still owns the identity. Persist both representations without
        // visiting a surface twice if it has not been reparented.
        IEnumerable<FrameworkElement> logical = LogicalTreeHelper.GetChildren(parent)
            .OfType<FrameworkElement>()
            .Where(child => !FolderCommandStrip.IsHostedContent(child));
        FrameworkElement? detached = FolderCommandStrip.DetachedContent(parent);
        IEnumerable<FrameworkElement> hosted = detached is null
            ? [] : [detached];
        IEnumerable<FrameworkElement> optionsMenu = parent is FrameworkElement owner
            && owner.ContextMenu is { Name: "PersonalSurfaceOptionsMenu" } menu ? [menu] : [];
        // Distinct removes a detached surface that is also still a logical child. It is then
        // visited and keyed only once.
        FrameworkElement[] children = logical.Concat(hosted)
            .Concat(optionsMenu).Distinct().ToArray();
        for (int i = 0; i < children.Length; i++)
        {
            FrameworkElement child = children[i];
            // Canvas and BoardViewport subtrees are never walked or persisted.
            if (child is not Canvas and not BoardViewport)
            {
                // Keys prefer the folder title, then the element name, and only then type plus
                // sibling index. The index form changes when siblings are added, removed or
                // reordered.
                string? key = child is Expander folder ? "Folder:" + Title(folder)
                    : !string.IsNullOrEmpty(child.Name) ? "@" + child.Name : $"{child.GetType().Name}:{i}";
                // The toggle is keyed under the window scope alone, so it gives one value per
                // scope wherever it sits in the tree.
                string itemPath = child.Name == "PersonalToolbarToggle"
                    ? path.Split('/')[0] : path;
                string segment = Uri.EscapeDataString(key);
                string itemKey = itemPath + "/" + segment;
                yield return (child, itemKey);
                foreach ((FrameworkElement nested, string nestedKey) in Walk(child, itemKey))
                {
                    yield return (nested, nestedKey);
                }
            }
        }
    }

    private static string Title(Expander folder)
    {
        // A header that wraps its text in a ContentControl gives the inner content. When the
        // header is null, the folder name is used.
        object? header = folder.Header is ContentControl control ? control.Content : folder.Header;
        return header?.ToString() ?? folder.Name;
    }

    private static string? ReadValue(FrameworkElement element)
    {
        return element switch
        {
            TextBox text when !BindingOperations.IsDataBound(text, TextBox.TextProperty) => text.Text,
            Slider slider => slider.Value.ToString("R", CultureInfo.InvariantCulture),
            CheckBox check when !BindingOperations.IsDataBound(check,
                System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty) => check.IsChecked?.ToString(),
            RadioButton radio when !BindingOperations.IsDataBound(radio,
                System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty) => radio.IsChecked?.ToString(),
            System.Windows.Controls.Primitives.ToggleButton { Name: "PersonalToolbarToggle"
                or "AlignmentReferenceSwitch" } toggle => toggle.IsChecked?.ToString(),
            ComboBox combo when !BoundSelection(combo) => combo.SelectedIndex.ToString(CultureInfo.InvariantCulture),
            Expander folder => folder.IsExpanded.ToString(),
            _ => null
        };
    }

    private static bool BoundSelection(ComboBox combo)
    {
        return BindingOperations.IsDataBound(combo, Selector.SelectedItemProperty)
            || BindingOperations.IsDataBound(combo, Selector.SelectedValueProperty)
            || BindingOperations.IsDataBound(combo, Selector.SelectedIndexProperty)
            || BindingOperations.IsDataBound(combo, ItemsControl.ItemsSourceProperty);
    }

    private static void RestoreValue(FrameworkElement element, string value)
    {
        switch (element)
        {
            case TextBox text when !BindingOperations.IsDataBound(text, TextBox.TextProperty):
                text.SetCurrentValue(TextBox.TextProperty, value);
                break;
            // Stored slider values are clamped to the slider's current range, so a range that has
            // since become narrower cannot reject or overflow them.
            case Slider slider
                when double.TryParse(value, CultureInfo.InvariantCulture, out double restored)
                    && double.IsFinite(restored):
                slider.SetCurrentValue(RangeBase.ValueProperty,
                    Math.Clamp(restored, slider.Minimum, slider.Maximum));
                break;
            case CheckBox check when !BindingOperations.IsDataBound(check,
                    System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty)
                && bool.TryParse(value, out bool restored):
                check.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, restored);
                break;
            case RadioButton radio when !BindingOperations.IsDataBound(radio,
                    System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty)
                && bool.TryParse(value, out bool restored):
                radio.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, restored);
                break;
            case System.Windows.Controls.Primitives.ToggleButton { Name: "PersonalToolbarToggle" } toggle
                when bool.TryParse(value, out bool restored):
                toggle.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, restored);
                break;
            // Out-of-range indexes are ignored, for example after the item list has become
            // shorter.
            case ComboBox combo when !BoundSelection(combo) && int.TryParse(value, out int index)
                && index >= 0 && index < combo.Items.Count:
                combo.SetCurrentValue(Selector.SelectedIndexProperty, index);
                break;
            case Expander folder when bool.TryParse(value, out bool expanded):
                folder.SetCurrentValue(Expander.IsExpandedProperty, expanded);
                break;
        }
    }

    /// <summary>
    /// This is the person part of every slider file key. Without customer details, the layout is
    /// shared under "Default".
    /// </summary>
    private string CurrentLayoutPerson => _model.CustomerDetails is { } customer ? PersonalToolbarStore.Key(customer) : "Default";

    /// <summary>
    /// Only layout keys may cross import and export. The 1024-character cap matches the key limit
    /// applied when the slider file is loaded.
    /// </summary>
    private static bool LayoutKey(string key) => key.Length <= 1024 && new[] { "BoardEditor/", "ObjectEditor/" }
        .Any(editor => key.StartsWith(editor + "Folders/", StringComparison.Ordinal)
            || key.StartsWith(editor + "Commands/", StringComparison.Ordinal)
            || key.StartsWith(editor + "Migrations/", StringComparison.Ordinal));

    internal async Task ExportSurfaceLayout(string path)
    {
        if (Application.Current is not App app) return;
        // Floating buttons are saved before Flush, so their field lists are current when they are
        // read back below.
        foreach (Window window in _windows.Keys.Where(IsEditorWindow).ToArray())
        {
            if (window is MainWindow boardWindow)
            {
                if (!await boardWindow.CaptureFloatingLayout()) throw new IOException("Freie Schaltflächen konnten nicht gesichert werden.");
            }
            else if (window is PhotoRectificationWindow photoWindow)
            {
                if (!await photoWindow.CaptureFloatingLayout()) throw new IOException("Freie Schaltflächen konnten nicht gesichert werden.");
            }
        }
        if (!await Flush()) throw new IOException("Die persönliche Anordnung konnte nicht gesichert werden.");
        string prefix = CurrentLayoutPerson + "/";
        Dictionary<string, double> positions = _sliderValues
            .Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal)
                && LayoutKey(pair.Key[prefix.Length..]))
            .ToDictionary(pair => pair.Key[prefix.Length..], pair => pair.Value);
        string[] board = await app.PersonalToolbars.Read(prefix + "floating-board") ?? [];
        string[] photo = await app.PersonalToolbars.Read(prefix + "floating-photo") ?? [];
        var layout = new SurfaceLayout(1, positions, board, photo);
        // The data is written to a unique temporary file and then moved over the target, so a
        // failed write never leaves a half-written export. The finally block removes the temporary
        // file if the move did not happen.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(layout, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, path, true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    internal async Task ImportSurfaceLayout(string path)
    {
        // The file is validated completely before anything is changed: size at most 2 MB, version
        // 1, at most 10,000 positions with valid keys and values in 0..10000, and at most 100
        // fields per surface, each no more than 4096 characters.
        if (new FileInfo(path).Length > 2_000_000L) throw new InvalidDataException("Die Anordnungsdatei ist zu groß.");
        string json = await File.ReadAllTextAsync(path);
        var layout = JsonSerializer.Deserialize<SurfaceLayout>(json);
        if (layout?.Version != 1 || layout.Positions is null || layout.Positions.Count > 10_000
            || layout.Positions.Any(pair => !LayoutKey(pair.Key) || !double.IsFinite(pair.Value)
                || pair.Value is < 0 or > 10_000)
            || !FieldsValid(layout.BoardFields) || !FieldsValid(layout.PhotoFields))
        {
            throw new InvalidDataException("Die Datei enthält keine gültige Board IT-Oberflächenanordnung.");
        }
        if (Application.Current is not App app) return;
        string prefix = CurrentLayoutPerson + "/";
        // The current state is flushed and captured first, so the catch block can roll back to it.
        if (!await Flush()) throw new IOException("Die bisherige Anordnung konnte nicht gesichert werden.");
        var previous = _sliderValues.Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal)
            && LayoutKey(pair.Key[prefix.Length..])).ToDictionary(pair => pair.Key, pair => pair.Value);
        string[] boardFields = await app.PersonalToolbars.Read(prefix + "floating-board") ?? [];
        string[] photoFields = await app.PersonalToolbars.Read(prefix + "floating-photo") ?? [];

        void ReplacePositions(Dictionary<string, double> positions)
        {
            foreach (string key in _sliderValues.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)
                && LayoutKey(key[prefix.Length..])).ToArray()) _sliderValues.Remove(key);
            foreach ((string fullKey, double value) in positions) _sliderValues[fullKey] = value;
            _sliderDirty = true;
        }

        async Task ReloadSurfaces()
        {
            foreach (Window window in _windows.Keys.Where(window => IsEditorWindow(window)
                && _sliderProfiles.TryGetValue(window, out string? profile)
                && profile.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
            {
                RestoreDefaultToolLayout(window);
                RestoreToolLayout(window, _sliderProfiles[window]);
                if (window is MainWindow board) await board.ReloadFloatingLayout();
                if (window is PhotoRectificationWindow photo) await photo.ReloadFloatingLayout();
            }
        }

        try
        {
            await app.PersonalToolbars.Save(prefix + "floating-board", layout.BoardFields);
            await app.PersonalToolbars.Save(prefix + "floating-photo", layout.PhotoFields);
            ReplacePositions(layout.Positions.ToDictionary(pair => prefix + pair.Key, pair => pair.Value));
            await ReloadSurfaces();
            if (!await Flush()) throw new IOException("Die übernommene Anordnung konnte nicht dauerhaft gespeichert werden.");
        }
        catch
        {
            ReplacePositions(previous);
            await app.PersonalToolbars.Save(prefix + "floating-board", boardFields);
            await app.PersonalToolbars.Save(prefix + "floating-photo", photoFields);
            await ReloadSurfaces();
            await Flush();
            throw;
        }
    }

    private static bool FieldsValid(string[]? fields) => fields is not null && fields.Length <= 100
        && fields.All(field => field is not null && field.Length <= 4096);

    /// <summary>
    /// This runs before the window rebuilds its toolbars. The current layout is captured, and the
    /// profile and the default snapshot are dropped. The next Restore then takes a new snapshot and
    /// applies the layout again.
    /// </summary>
    internal void PrepareToolLayoutRebuild(Window window)
    {
        if (!_sliderProfiles.ContainsKey(window)) return;
        CaptureSliders(window);
        Queue();
        _sliderProfiles.Remove(window);
        _defaultToolLayouts.Remove(window);
    }

    internal void ToolLayoutChanged(Window? window)
    {
        if (_restoring || window is null || !_windows.ContainsKey(window)) return;
        CaptureSliders(window);
        _sliderDirty = true;
        Queue();
    }

    /// <summary>
    /// The snapshot is taken once per window, before any stored layout is applied. It is the
    /// reference that RestoreDefaultToolLayout returns to.
    /// </summary>
    private void CaptureDefaultToolLayout(Window window)
    {
        if (_defaultToolLayouts.ContainsKey(window)) return;
        _defaultToolLayouts[window] = Elements(window).Select(item => item.Element).OfType<Panel>()
            .Where(panel => panel.Children.OfType<Expander>().Any()
                || LogicalTreeHelper.GetParent(panel) is Expander)
            .Select(panel => (panel, panel.Children.Cast<UIElement>().ToArray())).ToArray();
    }

    private void RestoreDefaultToolLayout(Window window)
    {
        if (!_defaultToolLayouts.TryGetValue(window, out var panels)) return;
        bool wasRestoring = _restoring;
        _restoring = true;
        try
        {
            // Every child is detached from whatever panel holds it now, before re-inserting. A
            // child moved to another folder would otherwise have two parents.
            foreach (UIElement child in panels.SelectMany(entry => entry.Children))
            {
                if (LogicalTreeHelper.GetParent(child) is Panel parent) parent.Children.Remove(child);
            }
            foreach ((Panel panel, UIElement[] children) in panels)
            {
                for (int index = 0; index < children.Length; index++)
                {
                    // The index is clamped because a panel can hold fewer children while it is
                    // being rebuilt.
                    panel.Children.Insert(Math.Min(index, panel.Children.Count), children[index]);
                }
            }
            foreach (Expander folder in Elements(window).Select(entry => entry.Element).OfType<Expander>())
            {
                folder.IsExpanded = false;
            }
        }
        finally
        {
            _restoring = wasRestoring;
        }
    }

    private void SwitchToolLayoutProfiles()
    {
        string person = _model.CustomerDetails is { } customer ? PersonalToolbarStore.Key(customer) : "Default";
        foreach (Window window in _windows.Keys.Where(IsEditorWindow).ToArray())
        {
            // Only windows whose profile belongs to a different person are switched. The old
            // person's layout is captured before the defaults and the new profile are applied.
            if (!_sliderProfiles.TryGetValue(window, out string? profile) || profile.StartsWith(person + "/", StringComparison.Ordinal)) continue;
            CaptureSliders(window);
            RestoreDefaultToolLayout(window);
            _sliderProfiles.Remove(window);
            RestoreSliders(window);
            _sliderDirty = true;
        }
    }

    internal async Task<bool> ResetToolLayout(bool allSettings = false)
    {
        // A plain reset clears only folder and command positions. With allSettings, every value of
        // this person is cleared, including the slider values and the migration markers.
        string prefix = (_model.CustomerDetails is { } customer ? PersonalToolbarStore.Key(customer) : "Default") + "/";
        foreach (string key in _sliderValues.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)
            && (allSettings || key.Contains("/Folders/", StringComparison.Ordinal)
                || key.Contains("/Commands/", StringComparison.Ordinal))).ToArray())
        {
            _sliderValues.Remove(key);
        }
        _sliderDirty = true;
        foreach (Window window in _windows.Keys.Where(IsEditorWindow).ToArray())
        {
            if (!_sliderProfiles.TryGetValue(window, out string? profile) || !profile.StartsWith(prefix, StringComparison.Ordinal)) continue;
            RestoreDefaultToolLayout(window);
            if (allSettings) RestoreDefaultSliders(window);
            RestoreToolLayout(window, profile);
            if (window is MainWindow board) await board.ReloadFloatingLayout();
            if (window is PhotoRectificationWindow photo) await photo.ReloadFloatingLayout();
        }
        return await Flush();
    }

    private static string SliderPath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), AppDistribution.ProfileDirectoryName, "slider-values.json");

    internal static void PreserveDocumentSliderValue(Slider slider)
    {
        slider.SetValue(DocumentSliderValueProperty, true);
    }

    private static bool KeepDocumentSliderValue(FrameworkElement element)
    {
        return (bool)element.GetValue(DocumentSliderValueProperty);
    }

    internal async Task LoadSliders()
    {
        try
        {
            if (!File.Exists(SliderPath)) return;
            // Load failures only set the status message. Entries with blank or over-long keys or
            // non-finite values are skipped one by one, so a single bad entry does not discard the
            // file.
            if (new FileInfo(SliderPath).Length > 1_000_000L) throw new InvalidDataException("Die Reglerdatei ist zu groß.");
            Dictionary<string, double> values = JsonSerializer.Deserialize<Dictionary<string, double>>(
                await File.ReadAllTextAsync(SliderPath)) ?? [];
            foreach ((string key, double value) in values)
            {
                if (string.IsNullOrWhiteSpace(key) || key.Length > 1024 || !double.IsFinite(value)) continue;
                _sliderValues[key] = value;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _model.Status = "Reglereinstellungen konnten nicht geladen werden: " + ex.Message;
        }
    }

    private IEnumerable<(Slider Slider, string Key)> Sliders(Window window)
    {
        HashSet<Slider> seen = new(ReferenceEqualityComparer.Instance);
        // Slider fields on the window class are keyed by field name. The tree walk then only adds
        // sliders that no field holds. A reference set keeps each slider to one key.
        foreach (var field in window.GetType().GetFields(System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            if (typeof(Slider).IsAssignableFrom(field.FieldType)
                && field.GetValue(window) is Slider slider && seen.Add(slider)) yield return (slider, field.Name);
        }
        foreach ((FrameworkElement element, string key) in Elements(window))
        {
            if (element is Slider slider && seen.Add(slider)) yield return (slider, key);
        }
    }

    private void RestoreSliders(Window window)
    {
        // The profile is "<person>/<scope>/". It is set before the layout is applied, so
        // CaptureSliders can use it from then on.
        if (_sliderProfiles.ContainsKey(window)) return;
        string person = _model.CustomerDetails is { } customer ? PersonalToolbarStore.Key(customer) : "Default";
        string profile = person + "/" + _windows[window] + "/";
        _sliderProfiles[window] = profile;
        // TryAdd keeps the first snapshot of slider values. A later profile switch therefore does
        // not replace the window's original values, and applies them before the new profile.
        RestoreDefaultSliders(window);
        _defaultSliders.TryAdd(window, Sliders(window).Select(entry => (entry.Slider, entry.Slider.Value)).ToArray());
        bool wasRestoring = _restoring;
        _restoring = true;
        try
        {
            RestoreToolLayout(window, profile);
            if (window is MainWindow)
            {
                BoardViewModel? board = _model.SelectedBoard;
                // Stored corner values only apply when the board has no corner choice of its own.
                // The chamfer flag is stored as 1 or 0.
                if (board is not null && !board.HasStoredCornerChoice
                    && _sliderValues.TryGetValue(profile + "BoardCornerSize", out double cornerSize)
                    && _sliderValues.TryGetValue(profile + "BoardCornerChamfer", out double cornerChamfer))
                {
                    var settings = new BoardCornerSettings(cornerChamfer == 1, cornerSize);
                    if (settings.IsValid) board.Corners = settings;
                }
            }
            foreach ((Slider slider, string name) in Sliders(window))
            {
                if (KeepDocumentSliderValue(slider)) continue;
                if (_sliderValues.TryGetValue(profile + name, out double value))
                {
                    slider.SetCurrentValue(RangeBase.ValueProperty,
                        Math.Clamp(value, slider.Minimum, slider.Maximum));
                }
            }
        }
        finally
        {
            _restoring = wasRestoring;
        }
    }

    private void RestoreDefaultSliders(Window window)
    {
        if (!_defaultSliders.TryGetValue(window, out var sliders)) return;
        bool wasRestoring = _restoring;
        _restoring = true;
        try
        {
            foreach ((Slider slider, double value) in sliders)
            {
                if (KeepDocumentSliderValue(slider)) continue;
                slider.SetCurrentValue(RangeBase.ValueProperty, Math.Clamp(value, slider.Minimum, slider.Maximum));
            }
        }
        finally
        {
            _restoring = wasRestoring;
        }
    }

    private void CaptureSliders(Window window)
    {
        if (!_sliderProfiles.TryGetValue(window, out string? profile)) return;
        CaptureToolLayout(window, profile);
        if (window is MainWindow)
        {
            BoardViewModel? board = _model.SelectedBoard;
            if (board is not null)
            {
                void StoreCorner(string name, double value)
                {
                    string key = profile + name;
                    // Unchanged values do not mark the file dirty, so idle flushes skip the write.
                    if (_sliderValues.TryGetValue(key, out double current) && current == value) return;
                    _sliderValues[key] = value;
                    _sliderDirty = true;
                }

                StoreCorner("BoardCornerSize", board.Corners.SizeMm);
                StoreCorner("BoardCornerChamfer",
                    board.Corners.Chamfer ? 1 : 0);
            }
        }
        foreach ((Slider slider, string name) in Sliders(window))
        {
            string key = profile + name;
            double value = slider.Value;
            if (!double.IsFinite(value)) continue;
            if (!_sliderValues.TryGetValue(key, out double previous) || previous != value)
            {
                _sliderValues[key] = value;
                _sliderDirty = true;
            }
        }
    }

    private async Task<bool> FlushSliders()
    {
        foreach (Window window in _windows.Keys) CaptureSliders(window);
        // Writes are serialized. The dictionary is copied and the dirty flag cleared before
        // writing, so changes made during the write mark it dirty again and are kept for the next
        // flush.
        if (_sliderWrite is not null && !_sliderWrite.IsCompleted) await _sliderWrite;
        if (!_sliderDirty) return true;
        Dictionary<string, double> values = new(_sliderValues);
        _sliderDirty = false;
        _sliderWrite = WriteSliders(values);
        return await _sliderWrite;
    }

    private async Task<bool> WriteSliders(Dictionary<string, double> values)
    {
        string temporary = SliderPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SliderPath)!);
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(values));
            // The data is forced to disk before the move replaces the live file, so a crash leaves
            // either the old file or the new one.
            using (FileStream stream = new(temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                stream.Flush(true);
            }
            File.Move(temporary, SliderPath, true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A failed write sets the dirty flag again, so the next flush retries.
            _sliderDirty = true;
            _model.Status = "Reglereinstellungen konnten nicht gespeichert werden: " + ex.Message;
            return false;
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                System.Diagnostics.Trace.TraceWarning("Temporäre Reglerdatei nicht entfernt: {0}", ex.GetType().Name);
            }
        }
    }

    private void CaptureToolLayout(Window window, string profile)
    {
        Dictionary<string, double> expected = [];
        foreach (Panel panel in Elements(window).Select(item => item.Element).OfType<Panel>())
        {
            Expander[] folders = panel.Children.OfType<Expander>().ToArray();
            if (folders.Length == 0) continue;
            for (int index = 0; index < folders.Length; index++)
            {
                expected[profile + "Folders/@Order/" + Uri.EscapeDataString(Title(folders[index]))] = index;
            }
        }
        foreach (Expander folder in Elements(window).Select(item => item.Element).OfType<Expander>())
        {
            if (folder.Content is not Panel panel) continue;
            for (int index = 0; index < panel.Children.Count; index++)
            {
                if (panel.Children[index] is not FrameworkElement item) continue;
                string? id = UnitId(item);
                if (id is null) continue;
                expected[profile + "Commands/" + Uri.EscapeDataString(Title(folder)) + "/" + Uri.EscapeDataString(id)] = index;
            }
        }
        // Folder and command keys of this profile that no longer match an element are dropped. A
        // removed or renamed command therefore stops steering the layout on the next restore.
        foreach (string obsolete in _sliderValues.Keys.Where(key =>
            key.StartsWith(profile + "Folders/", StringComparison.Ordinal)
            || key.StartsWith(profile + "Commands/", StringComparison.Ordinal)).Except(expected.Keys).ToArray())
        {
            _sliderValues.Remove(obsolete);
            _sliderDirty = true;
        }
        foreach ((string key, double value) in expected)
        {
            if (!_sliderValues.TryGetValue(key, out double current) || current != value)
            {
                _sliderValues[key] = value;
                _sliderDirty = true;
            }
        }
    }

    /// <summary>
    /// The key-only migrations must run before the stored layout is applied, because they only
    /// rewrite _sliderValues. The migrations that take a window run after it, because they move
    /// live elements and then recapture. Each migration runs at most once per profile, guarded by
    /// its "Migrations/..." marker key.
    /// </summary>
    private void RestoreToolLayout(Window window, string profile)
    {
        MigrateGuideFolder(profile);
        MigrateBindingFolder(profile);
        MigrateViewOrder(profile);
        MigrateOpeningCommands(profile);
        MigrateInnerCornerBelowStamp(profile);
        MigrateMergeToContourCorrection(profile);
        MigrateCutBeforeSegmentRemoval(profile);
        MigrateBoardDrawingOrder(profile);
        MigrateObjectAlignmentFolder(profile);
        MigrateGuideToShapeFolder(profile);
        MigrateBindingToShapeFolder(profile);
        MigrateUnbindToArrangementFolder(profile);
        MigrateGuideToArrangementFolder(profile);
        MigrateViewFolderLast(window, profile);
        MigrateSpecialFolderLast(window, profile);
        Panel[] panels = Elements(window).Select(item => item.Element).OfType<Panel>().ToArray();
        for (int p = 0; p < panels.Length; p++)
        {
            Panel panel = panels[p];
            Expander[] folders = panel.Children.OfType<Expander>().ToArray();
            if (folders.Length == 0) continue;
            string group = Uri.EscapeDataString(string.Join("|",
                folders.Select(Title).Order(StringComparer.Ordinal)));
            // The lookup runs from the per-title "@Order" key, to the key for this exact set of
            // sibling titles, and then to the smallest value stored for this title under any set.
            // Folders with no stored value get double.MaxValue and sort last in their current
            // order.
            Expander[] ordered = folders.OrderBy(folder =>
            {
                string title = Uri.EscapeDataString(Title(folder));
                if (_sliderValues.TryGetValue(profile + "Folders/@Order/" + title, out double found)) return found;
                if (_sliderValues.TryGetValue(profile + "Folders/" + group + "/" + title, out found)) return found;
                string prefix = profile + "Folders/";
                return _sliderValues.Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal)
                    && pair.Key.EndsWith("/" + title, StringComparison.Ordinal))
                    .Select(pair => pair.Value).DefaultIfEmpty(double.MaxValue).Min();
            }).ToArray();
            // This reuses the occupied-slot scheme from Restore. Removing every folder first and
            // then inserting at ascending indices lands each folder exactly on an original slot.
            int[] indices = folders.Select(folder => panel.Children.IndexOf(folder)).Order().ToArray();
            foreach (Expander folder in folders) panel.Children.Remove(folder);
            for (int i = 0; i < indices.Length; i++) panel.Children.Insert(indices[i], ordered[i]);
        }

        Expander[] allFolders = Elements(window).Select(item => item.Element).OfType<Expander>().ToArray();
        Dictionary<string, FrameworkElement> children = allFolders.Where(folder => folder.Content is Panel)
            .SelectMany(folder => ((Panel)folder.Content).Children.OfType<FrameworkElement>())
            .Select(child => (Child: child, Id: UnitId(child))).Where(item => item.Id is not null)
            .GroupBy(item => item.Id!).ToDictionary(group => group.Key, group => group.First().Child);
        string commandPrefix = profile + "Commands/";
        // Commands are moved in ascending stored index, so earlier inserts are in place before
        // later ones. An index past the end of the target is clamped to the end. That is why the
        // migrations use 9997 to 9999 to mean "bottom of the folder" in that order.
        foreach ((string key, double value) in _sliderValues.Where(pair => pair.Key.StartsWith(commandPrefix, StringComparison.Ordinal)).OrderBy(pair => pair.Value))
        {
            string[] parts = key[commandPrefix.Length..].Split('/');
            // A key must be exactly "<folder>/<id>" with a value in 0..10000. Anything else is
            // skipped rather than moved.
            if (parts.Length != 2 || !double.IsFinite(value) || value < 0 || value > 10_000) continue;
            Panel? target = allFolders.FirstOrDefault(folder => Title(folder) == Uri.UnescapeDataString(parts[0]))?.Content as Panel;
            if (target is not null && children.TryGetValue(Uri.UnescapeDataString(parts[1]), out FrameworkElement? child) && child.Parent is Panel source)
            {
                source.Children.Remove(child);
                target.Children.Insert(Math.Min((int)value, target.Children.Count), child);
            }
        }
        MigrateMeasureViewOrder(window, profile);
        MigrateChipbreakerBelowAllowance(window, profile);
        MigrateAlignmentReferenceFirst(window, profile);
        MigrateUnbindFirst(window, profile);
        MigrateDistanceMonitoringToAlignment(window, profile);
        MigrateBoardFitToView(window, profile);
    }

    private void MigrateBoardFitToView(Window window, string profile)
    {
        if (!profile.EndsWith("/BoardEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/BoardFitInViewNovember29";
        if (_sliderValues.ContainsKey(migration)) return;
        // The migration only runs when all named elements exist. Otherwise no marker is written
        // and it is tried again on the next restore.
        if (((FrameworkElement)window).FindName("BoardViewFolder") is not Expander { Content: Panel viewPanel } viewFolder
            || ((FrameworkElement)window).FindName("BoardFitButton") is not FrameworkElement fit
            || fit.Parent is not Panel fitPanel) return;
        fitPanel.Children.Remove(fit);
        viewPanel.Children.Insert(0, fit);
        CaptureToolLayout(window, profile);
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateSpecialFolderLast(Window window, string profile)
    {
        if (!profile.EndsWith("/ObjectEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/SpecialFolderLastNovember29";
        if (_sliderValues.ContainsKey(migration)) return;
        foreach (Panel panel in Elements(window).Select(item => item.Element).OfType<Panel>())
        {
            var folders = panel.Children.OfType<Expander>().ToArray();
            if (!folders.Any(folder => Title(folder) == "Spezialfunktion")) continue;
            // Folders without an "@Order" value keep their current position as their rank.
            // "Spezialfunktion" is always given the last rank.
            Expander[] ordered = folders.Where(folder => Title(folder) != "Spezialfunktion")
                .OrderBy(folder => _sliderValues.GetValueOrDefault(
                    profile + "Folders/@Order/" + Uri.EscapeDataString(Title(folder)), Array.IndexOf(folders, folder)))
                .Concat(folders.Where(folder => Title(folder) == "Spezialfunktion")).ToArray();
            for (int i = 0; i < ordered.Length; i++)
                _sliderValues[profile + "Folders/@Order/" + Uri.EscapeDataString(Title(ordered[i]))] = i;
        }
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateDistanceMonitoringToAlignment(Window window, string profile)
    {
        if (!profile.EndsWith("/BoardEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/DistanceMonitoringBackToAlignmentNovember29";
        if (_sliderValues.ContainsKey(migration)) return;
        if (((FrameworkElement)window).FindName("ObjectArrangementFolder") is not Expander { Content: Panel arrangement }
            || ((FrameworkElement)window).FindName("DistanceMonitoringSwitch") is not CheckBox distance
            || ((FrameworkElement)window).FindName("StopAtConflictFrame") is not CheckBox stopAtFrame
            || distance.Parent is not Panel distanceParent || stopAtFrame.Parent is not Panel stopAtParent) return;
        distanceParent.Children.Remove(distance);
        stopAtParent.Children.Remove(stopAtFrame);
        FrameworkElement? alignmentReference = ((FrameworkElement)window).FindName("AlignmentReferenceSwitch") as FrameworkElement;
        int index = alignmentReference is not null && arrangement.Children.Contains(alignmentReference)
            ? arrangement.Children.IndexOf(alignmentReference) + 1 : 0;
        arrangement.Children.Insert(index, distance);
        arrangement.Children.Insert(index + 1, stopAtFrame);
        distance.Margin = stopAtFrame.Margin = new Thickness(4, 6, 0, 3);
        CaptureToolLayout(window, profile);
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateUnbindFirst(Window window, string profile)
    {
        if (!profile.EndsWith("/BoardEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/UnbindFirstNovember22";
        if (_sliderValues.ContainsKey(migration)) return;
        if (((FrameworkElement)window).FindName("ObjectArrangementFolder") is not Expander { Content: Panel arrangement }
            || ((FrameworkElement)window).FindName("ReleaseArrangementBindingButton") is not FrameworkElement unbind
            || unbind.Parent is not Panel parent) return;
        parent.Children.Remove(unbind);
        arrangement.Children.Insert(0, unbind);
        CaptureToolLayout(window, profile);
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateAlignmentReferenceFirst(Window window, string profile)
    {
        if (!profile.EndsWith("/BoardEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/AlignmentReferenceFirstNovember22";
        if (_sliderValues.ContainsKey(migration)) return;
        if (((FrameworkElement)window).FindName("ObjectArrangementFolder") is not Expander { Content: Panel arrangement }
            || ((FrameworkElement)window).FindName("AlignmentReferenceSwitch") is not FrameworkElement reference
            || reference.Parent is not Panel referenceParent) return;
        referenceParent.Children.Remove(reference);
        arrangement.Children.Insert(0, reference);
        CaptureToolLayout(window, profile);
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateChipbreakerBelowAllowance(Window window, string profile)
    {
        if (!profile.EndsWith("/BoardEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/ChipbreakerBelowAllowanceNovember22";
        if (_sliderValues.ContainsKey(migration)) return;
        ButtonBase[] buttons = Elements(window).Select(item => item.Element).OfType<ButtonBase>().ToArray();
        ButtonBase? chipbreaker = buttons.FirstOrDefault(button => Equals(button.Tag, "ObjectLine"));
        ButtonBase? allowance = buttons.FirstOrDefault(button => Equals(button.Content, "Konturzugabe + / −"));
        if (chipbreaker?.Parent is not Panel source || allowance?.Parent is not Panel target) return;
        source.Children.Remove(chipbreaker);
        target.Children.Insert(target.Children.IndexOf(allowance) + 1, chipbreaker);
        CaptureToolLayout(window, profile);
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateMeasureViewOrder(Window window, string profile)
    {
        string migration = profile + "Migrations/MeasureDirectlyBeforeDepthNovember22";
        if (_sliderValues.ContainsKey(migration)) return;
        foreach (Expander folder in Elements(window).Select(item => item.Element).OfType<Expander>()
            .Where(folder => Title(folder) == "Ansicht"))
        {
            if (folder.Content is not Panel panel) continue;
            System.Windows.Controls.Primitives.ButtonBase[] buttons = panel.Children.OfType<System.Windows.Controls.Primitives.ButtonBase>().ToArray();
            if (buttons.FirstOrDefault(button => button.Content as string == "Frästiefe ein oder ausblenden") is not { } depth) continue;
            foreach (string title in new[] { "Schutzrahmen anzeigen", "Maßbuttons bearbeiten" })
            {
                if (buttons.FirstOrDefault(button => button.Content as string == title) is not { } button) continue;
                panel.Children.Remove(button);
                panel.Children.Insert(panel.Children.IndexOf(depth), button);
            }
        }
        // The marker is written even when no "Ansicht" folder or depth button exists, so this
        // migration never runs again for this profile.
        CaptureToolLayout(window, profile);
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateViewFolderLast(Window window, string profile)
    {
        if (!profile.EndsWith("/BoardEditor/", StringComparison.Ordinal)
            && !profile.EndsWith("/ObjectEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/ViewFolderLastNovember21";
        if (_sliderValues.ContainsKey(migration)) return;
        foreach (Panel panel in Elements(window).Select(item => item.Element).OfType<Panel>())
        {
            var folders = panel.Children.OfType<Expander>().ToArray();
            if (!folders.Any(folder => Title(folder) == "Ansicht")) continue;
            // The rank comes from "@Order", then from the smallest grouped value, then from the
            // current position. "Ansicht" is always given the last rank.
            Expander[] ordered = folders.Where(folder => Title(folder) != "Ansicht")
                .OrderBy(folder =>
                {
                    string title = Uri.EscapeDataString(Title(folder));
                    return _sliderValues.TryGetValue(profile + "Folders/@Order/" + title, out double found)
                        ? found : _sliderValues.Where(pair => pair.Key.StartsWith(profile + "Folders/", StringComparison.Ordinal)
                        && pair.Key.EndsWith("/" + title, StringComparison.Ordinal)).Select(pair => pair.Value)
                        .DefaultIfEmpty(Array.IndexOf(folders, folder)).Min();
                })
                .Concat(folders.Where(folder => Title(folder) == "Ansicht")).ToArray();
            for (int i = 0; i < ordered.Length; i++)
                _sliderValues[profile + "Folders/@Order/" + Uri.EscapeDataString(Title(ordered[i]))] = i;
        }
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateGuideToArrangementFolder(string profile)
    {
        if (!profile.EndsWith("/BoardEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/GuideInArrangementNovember22";
        if (_sliderValues.ContainsKey(migration)) return;
        string prefix = profile + "Commands/";
        string suffix = "/" + Uri.EscapeDataString("board/tag:Guide");
        foreach (string key in _sliderValues.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)
            && key.EndsWith(suffix, StringComparison.Ordinal)).ToArray())
            _sliderValues.Remove(key);
        // 9998 and 9999 push the command to the end of the folder when the layout is applied; see
        // the clamping in RestoreToolLayout.
        _sliderValues[prefix + Uri.EscapeDataString("Objekte anordnen") + suffix] = 9998;
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateUnbindToArrangementFolder(string profile)
    {
        if (!profile.EndsWith("/BoardEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/UnbindInArrangementNovember22";
        if (_sliderValues.ContainsKey(migration)) return;
        string prefix = profile + "Commands/";
        string suffix = "/" + Uri.EscapeDataString("board/text:Bindung lösen");
        foreach (string key in _sliderValues.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)
            && key.EndsWith(suffix, StringComparison.Ordinal)).ToArray())
            _sliderValues.Remove(key);
        _sliderValues[prefix + Uri.EscapeDataString("Objekte anordnen") + suffix] = 9999;
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateBindingToShapeFolder(string profile)
    {
        if (!profile.EndsWith("/BoardEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/BindingInShapesNovember21";
        if (_sliderValues.ContainsKey(migration)) return;
        string prefix = profile + "Commands/";
        string[] commands = ["board/text:Objekte binden", "board/text:Bindung lösen"];
        for (int i = 0; i < commands.Length; i++)
        {
            string suffix = "/" + Uri.EscapeDataString(commands[i]);
            foreach (string key in _sliderValues.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)
                && key.EndsWith(suffix, StringComparison.Ordinal)).ToArray()) _sliderValues.Remove(key);
            _sliderValues[prefix + Uri.EscapeDataString("Form erzeugen") + suffix] = 9997 + i;
        }
        _sliderValues[prefix + Uri.EscapeDataString("Form erzeugen") + "/" + Uri.EscapeDataString("board/tag:Guide")] = 9999;
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateGuideToShapeFolder(string profile)
    {
        if (!profile.EndsWith("/BoardEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/GuideLastInShapesNovember21";
        if (_sliderValues.ContainsKey(migration)) return;
        string prefix = profile + "Commands/";
        string suffix = "/" + Uri.EscapeDataString("board/tag:Guide");
        foreach (string key in _sliderValues.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal) && key.EndsWith(suffix, StringComparison.Ordinal)).ToArray()) _sliderValues.Remove(key);
        _sliderValues[prefix + Uri.EscapeDataString("Form erzeugen") + suffix] = 9999;
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateObjectAlignmentFolder(string profile)
    {
        if (!profile.EndsWith("/BoardEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/ObjectAlignmentInArrangementNovember21";
        if (_sliderValues.ContainsKey(migration)) return;
        string prefix = profile + "Commands/";
        string[] ids = ["board/text:An Boardkante richten",
            "board/text:Objekt richten"];
        foreach (string key in _sliderValues.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal) && ids.Any(id =>
            key.EndsWith("/" + Uri.EscapeDataString(id), StringComparison.Ordinal))).ToArray()) _sliderValues.Remove(key);
        _sliderValues[prefix + Uri.EscapeDataString("Objekte anordnen") + "/" + Uri.EscapeDataString(ids[0])] = 2;
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateBoardDrawingOrder(string profile)
    {
        if (!profile.EndsWith("/BoardEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/DrawingOrderNovember21";
        if (_sliderValues.ContainsKey(migration)) return;
        string prefix = profile + "Commands/" + Uri.EscapeDataString("Form erzeugen") + "/";
        var keys = _sliderValues.Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal))
            .OrderBy(pair => pair.Value).Select(pair => pair.Key).ToList();
        void After(string command, string reference)
        {
            string commandKey = prefix + Uri.EscapeDataString(command);
            string referenceKey = prefix + Uri.EscapeDataString(reference);
            if (!keys.Contains(commandKey) || !keys.Contains(referenceKey)) return;
            keys.Remove(commandKey);
            keys.Insert(keys.IndexOf(referenceKey) + 1, commandKey);
        }
        void Before(string command, string reference)
        {
            string commandKey = prefix + Uri.EscapeDataString(command);
            string referenceKey = prefix + Uri.EscapeDataString(reference);
            if (!keys.Contains(commandKey) || !keys.Contains(referenceKey)) return;
            keys.Remove(commandKey);
            keys.Insert(keys.IndexOf(referenceKey), commandKey);
        }
        Before("board/tag:Spline", "board/tag:Line");
        After("board/text:Konturzugabe + / −", "board/tag:Wave");
        // Positions are renumbered 0..n-1 in the new order. Commands missing from the folder are
        // left unchanged.
        for (int i = 0; i < keys.Count; i++) _sliderValues[keys[i]] = i;
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateCutBeforeSegmentRemoval(string profile)
    {
        if (!profile.EndsWith("/ObjectEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/CutBeforeSegmentRemovalNovember21";
        if (_sliderValues.ContainsKey(migration)) return;
        string prefix = profile + "Commands/" + Uri.EscapeDataString("Schneiden") + "/";
        _sliderValues[prefix + Uri.EscapeDataString("_cutObject")] = 0;
        _sliderValues[prefix + Uri.EscapeDataString("_trimSegment")] = 1;
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateMergeToContourCorrection(string profile)
    {
        if (!profile.EndsWith("/ObjectEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/MergeInContourCorrectionNovember21";
        if (_sliderValues.ContainsKey(migration)) return;
        string prefix = profile + "Commands/";
        string merge = "/" + Uri.EscapeDataString("_mergeShape");
        foreach (string key in _sliderValues.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)
            && key.EndsWith(merge, StringComparison.Ordinal)).ToArray()) _sliderValues.Remove(key);
        string folder = prefix + Uri.EscapeDataString("Konturkorrektur") + "/";
        _sliderValues[folder + Uri.EscapeDataString("_mergeShape")] = 9997;
        _sliderValues[folder + Uri.EscapeDataString("_closeOpening")] = 9998;
        _sliderValues[folder + Uri.EscapeDataString("_keepHandleGapOpen")] = 9999;
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateInnerCornerBelowStamp(string profile)
    {
        if (!profile.EndsWith("/ObjectEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/InnerCornerBelowStampNovember21";
        if (_sliderValues.ContainsKey(migration)) return;
        string prefix = profile + "Commands/" + Uri.EscapeDataString("Konturkorrektur") + "/";
        var keys = _sliderValues.Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal))
            .OrderBy(pair => pair.Value).Select(pair => pair.Key).ToList();
        string inner = prefix + Uri.EscapeDataString("_roundCorner");
        string stamp = prefix + Uri.EscapeDataString("_stampTool");
        // Keys are only renumbered when both commands are stored. The marker is written in either
        // case.
        if (keys.Contains(inner) && keys.Contains(stamp))
        {
            keys.Remove(inner);
            keys.Insert(keys.IndexOf(stamp) + 1, inner);
            for (int i = 0; i < keys.Count; i++) _sliderValues[keys[i]] = i;
        }
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateOpeningCommands(string profile)
    {
        if (!profile.EndsWith("/ObjectEditor/", StringComparison.Ordinal)) return;
        string migration = profile + "Migrations/OpeningCommandsAtBottomNovember21";
        if (_sliderValues.ContainsKey(migration)) return;
        string prefix = profile + "Commands/";
        string[] commands = ["_closeOpening", "_keepHandleGapOpen"];
        for (int i = 0; i < commands.Length; i++)
        {
            string suffix = "/" + Uri.EscapeDataString(commands[i]);
            foreach (string key in _sliderValues.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)
                && key.EndsWith(suffix, StringComparison.Ordinal)).ToArray()) _sliderValues.Remove(key);
            _sliderValues[prefix + Uri.EscapeDataString("Konturkorrektur") + suffix] = 9998 + i;
        }
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateViewOrder(string profile)
    {
        string migration = profile + "Migrations/ViewOrderNovember21";
        if (_sliderValues.ContainsKey(migration)) return;
        string prefix = profile + "Commands/" + Uri.EscapeDataString("Ansicht") + "/";
        var keys = _sliderValues.Where(pair => pair.Key.StartsWith(prefix, StringComparison.Ordinal))
            .OrderBy(pair => pair.Value).Select(pair => pair.Key).ToList();
        string grid = prefix + Uri.EscapeDataString("board/name:ShowBoardGrid");
        string topLayer = prefix + Uri.EscapeDataString("board/name:ShowBoardTopLayer");
        string measureBadges = prefix + Uri.EscapeDataString("board/name:MeasureBadgeVisibilityButton");
        if (keys.Contains(topLayer) && keys.Contains(grid))
        {
            keys.Remove(topLayer);
            keys.Insert(keys.IndexOf(grid) + 1, topLayer);
        }
        if (keys.Remove(measureBadges)) keys.Add(measureBadges);
        for (int i = 0; i < keys.Count; i++) _sliderValues[keys[i]] = i;
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateGuideFolder(string profile)
    {
        string migration = profile + "Migrations/GuideInArrangement";
        if (_sliderValues.ContainsKey(migration)) return;
        string folder = profile + "Commands/" + Uri.EscapeDataString("Spiegeln und Drehen") + "/";
        foreach (string child in new[] { "board/tag:Guide", "board/text:An Hilfslinie richten",
            "board/text:Hilfslinie löschen" })
        {
            _sliderValues.Remove(folder + Uri.EscapeDataString(child));
        }
        _sliderValues[migration] = 1;
        _sliderDirty = true;
    }

    private void MigrateBindingFolder(string profile)
    {
        string migration = profile + "Migrations/BindingInArrangement";
        if (_sliderValues.ContainsKey(migration)) return;
        string folder = profile + "Commands/" + Uri.EscapeDataString("Mehrfachanordnen") + "/";
        _sliderValues.Remove(folder + Uri.EscapeDataString("board/text:Bindung lösen"));
        _sliderValues[profile + "Migrations/BindingInArrangement"] = 1;
        _sliderDirty = true;
    }

    private static string? UnitId(FrameworkElement unit)
    {
        // Popups get no id, so they are never moved between folders.
        if (unit is Popup) return null;
        // A container with several commands takes the ordinally smallest id, which stays stable
        // whatever their visual order.
        return CommandIds(unit).Order(StringComparer.Ordinal).FirstOrDefault();
    }

    private static IEnumerable<string> CommandIds(DependencyObject element)
    {
        if (element is System.Windows.Controls.Primitives.ButtonBase button && PersonalToolbarReordering.ActionId(button) is { } id) yield return id;
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
            foreach (string childId in CommandIds(child)) yield return childId;
    }
}
