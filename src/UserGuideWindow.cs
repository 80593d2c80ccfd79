using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

/// <summary>
/// A compact user guide that must be usable between loading, board saving, and printing:
/// topics are selected on the left and searched without leaving the open board.
/// </summary>
sealed class UserGuideWindow : Window
{
    private readonly ListBox _topics = new() { MinWidth = 205, BorderThickness = new(0), DisplayMemberPath = "Title" };
    private readonly TextBox _search = new() { MinWidth = 180, Margin = new(12, 0, 12, 0),
            VerticalContentAlignment = VerticalAlignment.Center };
    private readonly FlowDocumentScrollViewer _viewer = new() {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsToolBarVisible = false };
    private readonly TextBlock _heading = new() { FontSize = 23, FontWeight = FontWeights.Bold,
        Foreground = Brushes.DarkSlateBlue };
    private Chapter[] _chapters = [];

    /// <summary>
    /// Reuses an already-open guide owned by this window instead of opening a second one.
    /// </summary>
    internal static void Open(Window owner)
    {
        var existing = owner.OwnedWindows.OfType<UserGuideWindow>().FirstOrDefault();
        if (existing != null) { existing.Activate(); return; } // one authoritative guide at a time
        var window = new UserGuideWindow { Owner = owner };
        window.Show(); // non-modal: the user can compare the guide with the open board
    }

    /// <summary>The interface language the guide was last offered or shown in.</summary>
    private static string? _offeredLanguage;

    /// <summary>
    /// Opens the guide once after the interface language has changed, so the user meets it in the
    /// newly chosen language; the first call only records the current language.
    /// </summary>
    internal static void ShowAfterLanguageChangeOnce(Window owner)
    {
        // A window that is not shown yet cannot own the guide; the change then waits for a later
        // call.
        if (!owner.IsVisible) return;
        var previous = _offeredLanguage;
        _offeredLanguage = InterfaceLanguage.Current.Code;
        if (previous is null || previous == _offeredLanguage) return;
        Open(owner);
    }

    private UserGuideWindow()
    {
        Title = "Board IT – Anleitung";
        Width = 1000; Height = 730; MinWidth = 700; MinHeight = 470;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.WhiteSmoke;
        var grid = new DockPanel { Margin = new(18) };
        var header = new DockPanel { Margin = new(0, 0, 0, 16), Height = 42 };
        var language = new LanguageSelector();
        DockPanel.SetDock(language, Dock.Right); header.Children.Add(language);
        DockPanel.SetDock(_search, Dock.Right); header.Children.Add(_search);
        header.Children.Add(_heading); DockPanel.SetDock(header, Dock.Top);
        grid.Children.Add(header);
        DockPanel.SetDock(_topics, Dock.Left);
        grid.Children.Add(_topics); grid.Children.Add(_viewer);
        Content = grid;
        _search.TextChanged += (_, _) => Filter();
        _topics.SelectionChanged += (_, _) => ShowChapter();
        // The language subscription starts on Loaded and ends on Closed, so the static language
        // object does not keep a closed guide alive or reload it.
        Loaded += (_, _) => {
            InterfaceLanguage.Current.PropertyChanged += LanguageChanged;
            LoadGuide();
        };
        Closed += (_, _) => InterfaceLanguage.Current.PropertyChanged -= LanguageChanged;
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };
    }

    private void LanguageChanged(object? sender, PropertyChangedEventArgs e) => LoadGuide();

    private void LoadGuide()
    {
        // The guide itself can be reopened in another language without moving the window.
        _heading.Text = InterfaceLanguage.Current.Text("Board IT – Anleitung");
        Title = _heading.Text;
        _search.ToolTip = InterfaceLanguage.Current.Text("Anleitung durchsuchen");
        AutomationProperties.SetName(_search, _search.ToolTip.ToString());
        // The resource name is built from the current language code; a language without a guide
        // file throws here.
        using var stream = typeof(UserGuideWindow).Assembly.GetManifestResourceStream(
                $"BoardIt.Guide.{InterfaceLanguage.Current.Code}.txt")
            ?? throw new InvalidOperationException("Anleitung fehlt im Programmpaket.");
        using var reader = new StreamReader(stream);
        // Carriage returns are removed first so splitting on newlines works for CRLF files. Each
        // "## " starts a chapter whose first line is the title and the rest its body; text before
        // the first marker also becomes a chapter.
        _chapters = reader.ReadToEnd().Replace("\r", "").Split("## ", StringSplitOptions.RemoveEmptyEntries).Select(part =>
        {
            var lines = part.Trim().Split('\n');
            return new Chapter(lines[0].Trim(), string.Join('\n', lines.Skip(1)).Trim());
        }).ToArray();
        // The guide now stands in this language, so a later photo editor need not offer it again.
        _offeredLanguage = InterfaceLanguage.Current.Code;
        // Rebuilds the list so a language switch replaces the topics and reapplies the current
        // search.
        Filter();
    }

    private void Filter()
    {
        // Search spans titles and topic text; an empty query intentionally shows every topic.
        _topics.ItemsSource = _chapters.Where(c => (c.Title + " " + c.Body)
            .Contains(_search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase)).ToArray();
        // Selects the first match, which raises SelectionChanged and shows it; with no match the
        // index stays -1.
        _topics.SelectedIndex = 0;
        if (_topics.Items.Count == 0) _viewer.Document = new(); // no stale topic after a filter
    }

    private void ShowChapter()
    {
        // Skips the case where the selection is cleared, such as an empty filter result.
        if (_topics.SelectedItem is not Chapter chapter) return;
        // Large document text remains readable;
        // paragraphs are scrollable and never force the window wider than the screen.
        var document = new FlowDocument { FontFamily = new("Segoe UI"), FontSize = 16,
            PagePadding = new(25, 5, 20, 25), Background = Brushes.White };
        document.Blocks.Add(new Paragraph(new Run(chapter.Title)) { FontSize = 25, FontWeight = FontWeights.Bold,
            Foreground = Brushes.DarkSlateBlue });
        // Blank lines separate paragraphs; single line breaks stay inside one paragraph.
        foreach (var paragraph in chapter.Body.Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            document.Blocks.Add(new Paragraph(new Run(paragraph))
            {
                Margin = new(0, 0, 0, 14), LineHeight = 24,
            });
        }
        _viewer.Document = document;
    }

    private sealed record Chapter(string Title, string Body);
}
