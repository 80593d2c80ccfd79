using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
    static (ObjectViewModel Item, Point Left, double Rotation, Rect Bounds)[] SpaceAlignedObjects(
        BoardViewModel board,
        ObjectViewModel[][] groups,
        (ObjectViewModel Item, Point Left, double Rotation, Rect Bounds)[] changes,
        double minimumGapMm = 0)
    {
        // A whole group is skipped if any one member is a recess, a through cut, or ignores
        // conflicts, so that such groups are never split.
        var eligible = groups.Where(group => group.All(item => !item.IsFingerRecess && !item.IsThroughCut
            && !item.IsEdgeRecess && !item.IgnoreObjectConflicts))
            .ToArray();
        // If no group qualifies, the input comes back unchanged.
        if (eligible.Length == 0) return changes;
        var byItem = changes.ToDictionary(change => change.Item);
        var members = eligible.SelectMany(group => group).ToHashSet();
        double scale = board.VorschauSkalierung;
        var area = new Rect(0, 0, board.VorschauBreite, board.VorschauHoehe);
        // The 4.85 mm board margin is turned into preview units. For example, at scale 2 it
        // becomes 9.7.
        double boardPadding = 4.85 * scale;
        // Each group is measured as one rectangle at its current position (zero offset), so the
        // shift is the target minus this top-left corner.
        var aligned = eligible.Select(group => BoundsFor(group, new Vector(), byItem)).ToArray();
        // Everything on the board outside the moving groups counts as a fixed obstacle, including
        // labels. Recesses and items that ignore conflicts are not obstacles.
        var obstacles = board.Objekte.Where(item => !members.Contains(item)
                && !item.IsFingerRecess && !item.IsEdgeRecess
                && !item.IgnoreObjectConflicts)
            .Select(item => new BoardAutomaticArrangement.Obstacle(
                new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight),
                BoardClearanceCheck.ObjectFrameMm(item) * scale))
            .Concat(board.Labels.Select(label => new BoardAutomaticArrangement.Obstacle(
                new Rect(label.Left, label.Top, label.Width, label.Height), 0)))
            .ToArray();
        // Placement is limited to the material clip only when the board has contours. Otherwise
        // only the preview area applies.
        Geometry? material = board.BoardContours.Count > 0 ? board.BoardPreviewClip : null;
        // Each group keeps its size; its half of the clearance is half the minimum gap or its
        // widest object frame, whichever is larger, in preview units.
        var entries = eligible.Select((group, index) => new BoardAutomaticArrangement.Entry(
                aligned[index], aligned[index].Size, group.All(item => item.CircleDiameterMm() > 0),
                Math.Max(minimumGapMm * scale / 2, group.Max(BoardClearanceCheck.ObjectFrameMm) * scale), area,
                point => material is null || material.FillContains(new RectangleGeometry(new Rect(point, aligned[index].Size)),
                    0.005 * scale, ToleranceType.Absolute))).ToArray();
        var positions = BoardAutomaticArrangement.Arrange(area, entries, obstacles, boardPadding, scale, false, false, true);
        var shifts = new Dictionary<ObjectViewModel, Vector>();
        for (int index = 0; index < eligible.Length; index++)
            if (positions[index] is Point target)
                foreach (var element in eligible[index]) shifts[element] = target - aligned[index].TopLeft;
        // When TryGetValue fails, shift is the zero vector, so the bounds stay where they were;
        // matched items move their Left and Bounds by the same offset.
        return changes.Select(change => (change.Item, shifts.TryGetValue(change.Item, out var shift)
            ? change.Left + shift : change.Left, change.Rotation,
            new Rect(change.Bounds.TopLeft + shift, change.Bounds.Size))).ToArray();
    }

    /// <summary>
    /// The union of the group's rectangles, each taken from its pending change where it has one
    /// and from its current display rectangle otherwise, then moved by offset.
    /// </summary>
    static Rect BoundsFor(ObjectViewModel[] group, Vector offset,
        IReadOnlyDictionary<ObjectViewModel, (ObjectViewModel Item, Point Left, double Rotation, Rect Bounds)> byItem)
    {
        var bounds = group.Select(item => byItem.TryGetValue(item, out var change) ? change.Bounds
            : new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight)).Aggregate(Rect.Union);
        bounds.Offset(offset);
        return bounds;
    }

    void ArrangeCopies(object sender, RoutedEventArgs e)
    {
        ShowCopyArrangement();
    }

    void FillBoardWithExistingObjects(object sender, RoutedEventArgs e)
    {
        // Filling is ignored while a resize, drag or rubber-band selection is in progress.
        if (IsObjectResizing || _layoutBeforeDrag is not null || _boardSelection is not null) return;
        ArrangePhotoObjectsAutomatically(sender, e);
    }

    void ShowCopyArrangement()
    {
        if (DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board || IsObjectResizing)
            return;
        // The selection is widened to whole placement groups, so the copies include every linked
        // member.
        var selection = PlacementGroups(board, model.SelectedBoardObjects, true).SelectMany(group => group).ToArray();
        if (selection.Length == 0) { model.Status = "Wähle mindestens ein Objekt für die Mehrfachanordnung aus."; return; }

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = "Die Vorlage bleibt als erste Position erhalten. X verläuft nach rechts, Y nach unten.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
        });
        // Adds a label bound to its text box, so the access key focuses the box.
        TextBox NumberBox(string label, string value) => PropertyField(panel, label, value);
        var columns = NumberBox("Spalten (X)", "2"); var rows = NumberBox("Zeilen (Y)", "1");
        var gapX = NumberBox("Freier Abstand in X (mm)", "10"); var gapY = NumberBox("Freier Abstand in Y (mm)", "10");
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkRed };
        panel.Children.Add(error);
        var accept = new Button { Content = "Übernehmen", IsDefault = true, Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(accept);
        var dialog = new Window { Owner = this, Title = "Objekte vermehren", Width = 350, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false, Content = panel };
        if (Application.Current as App is { } app)
            app.UserPreferences?.Track(dialog, "CopyArrangementOptions");
        bool packing = false;
        dialog.Closing += delegate(object? _, System.ComponentModel.CancelEventArgs closing)
        {
            // Closing is blocked while the copies are being created, so the dialog cannot go away
            // in the middle of the edit.
            closing.Cancel = packing;
        };
        accept.Click += delegate(object _, RoutedEventArgs _)
        {
            if (!DimensionValidation.IsWholeNumber(columns.Text, 1) || !DimensionValidation.IsWholeNumber(rows.Text, 1))
            { error.Text = "Spalten und Zeilen müssen ganze Zahlen ab 1 sein."; return; }
            if (!DimensionValidation.IsMillimeters(gapX.Text, 0, 500) || !DimensionValidation.IsMillimeters(gapY.Text, 0, 500))
            { error.Text = "Die Abstände müssen zwischen 0 und 500 mm liegen."; return; }
            // DuplicateLayoutGrid captures the layout before any change and records the copies
            // as one undoable step; a grid that does not fit leaves the board unchanged.
            packing = true;
            try
            {
                // A comma is accepted as the decimal separator by turning it into a point before
                // parsing with the invariant culture.
                var created = model.DuplicateLayoutGrid(selection, int.Parse(columns.Text), int.Parse(rows.Text),
                                    double.Parse(gapX.Text.Replace(",", "."), CultureInfo.InvariantCulture),
                                    double.Parse(gapY.Text.Replace(",", "."), CultureInfo.InvariantCulture));
                ClearanceOverlay.ShowPlacement(board, created, true);
            }
            catch (ArgumentException exception) { error.Text = exception.Message; return; }
            finally { packing = false; }
            dialog.DialogResult = true;
        };
        dialog.Loaded += delegate(object? _, RoutedEventArgs _) { rows.Focus(); rows.SelectAll(); };
        dialog.ShowDialog();
    }

    ObjectViewModel[] BindingCandidates(MainWindowViewModel model, BoardViewModel board) =>
        PlacementGroups(board, model.SelectedBoardObjects, true).SelectMany(group => group).Distinct().ToArray();

    void BindArrangementSelection(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board || IsObjectResizing
            || _layoutBeforeDrag is not null || _boardSelection is not null)
            return;
        // At least two distinct objects are needed, counted after the selection is widened to
        // whole placement groups.
        var selection = PlacementGroups(board, model.SelectedBoardObjects, true).SelectMany(group => group).Distinct().ToArray();
        if (selection.Length < 2) { model.Status = "Mindestens zwei Objekte zum Binden markieren."; return; }
        var layout = model.CaptureLayout();
        // A new Guid starts a fresh binding. Objects that were bound elsewhere before are moved
        // into this one.
        var bindingGroup = Guid.NewGuid();
        foreach (var item in selection) item.ArrangementGroup = bindingGroup;
        // The current selection is deliberately the unchanged source layout;
        // binding it does not shift, rotate, duplicate or renumber anything.
        model.SelectLayoutItems(selection, selection[0]);
        model.CommitLayoutEdit(layout);
        model.Status = $"{selection.Length} Objekte gebunden · Positionen unverändert · Bindung lösen gibt die Anordnung wieder frei.";
        RefreshFolderContext(true);
        BoardSurface.Focusable = true; BoardSurface.Focus();
    }

    void ReleaseArrangementBinding(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board || IsObjectResizing)
            return;
        // Selecting any single member releases its whole binding, because every board object
        // sharing that Guid is cleared.
        var bindings = model.SelectedBoardObjects.Select(item => item.ArrangementGroup)
            .OfType<Guid>().ToHashSet();
        var items = board.Objekte.Where(item => item.ArrangementGroup is { } group && bindings.Contains(group)).ToArray();
        // Nothing is recorded for undo when no bound object is selected.
        if (items.Length == 0) { model.Status = "Wähle eine gebundene Anordnung aus."; return; }
        var layout = model.CaptureLayout();
        foreach (var item in items) item.ArrangementGroup = null;
        model.CommitLayoutEdit(layout);
        model.Status = $"Anordnungsbindung von {items.Length} Objekten gelöst · Positionen unverändert · Rückgängig möglich.";
        RefreshFolderContext(true);
        BoardSurface.Focusable = true; BoardSurface.Focus();
    }

    void ArrangeExistingSelection(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board || IsObjectResizing)
            return;
        var selection = PlacementGroups(board, model.SelectedBoardObjects, true).SelectMany(group => group).ToHashSet();
        // Groups are recounted without widening, so independent objects and existing groups become
        // separate units to arrange.
        var groups = PlacementGroups(board, selection, false).ToArray();
        bool hasBindings = selection.Any(item => item.ArrangementGroup != null);
        // Arranging needs at least two such units. A single group has nothing to line up with.
        if (groups.Length < 2) { model.Status = "Wähle mindestens zwei unabhängige Objekte oder Objektgruppen zum Anordnen aus."; return; }

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = "Die Auswahl wird an ihrer bisherigen Lage angeordnet und als Gruppe gebunden. Erneut starten, um Spalten und Abstände zu ändern. Drehwinkel und Reihenfolge bleiben erhalten; es entstehen keine Kopien.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
        });
        int suggestedColumns = hasBindings
            ? ExistingSelectionGrid.Detect(groups.Select(ObjectBounds).ToArray(), board.VorschauSkalierung).Rows.Max(row => row.Length)
            : (int)Math.Ceiling(Math.Sqrt(groups.Length * board.Laenge / board.Breite));
        // Clamped so the suggestion lies between 1 and the number of groups.
        TextBox NumberBox(string label, string value) => PropertyField(panel, label, value);
        var columns = NumberBox("Spalten pro Reihe", Math.Clamp(suggestedColumns, 1, groups.Length).ToString());
        var gapX = NumberBox("Mindestabstand X (mm)", "10"); var gapY = NumberBox("Mindestabstand Y (mm)", "10");
        var summary = new TextBlock { Margin = new Thickness(0, 5, 0, 5), TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(summary);
        columns.TextChanged += delegate { UpdateArrangementSummary(); };
        void UpdateArrangementSummary()
        {
            if (DimensionValidation.IsWholeNumber(columns.Text, 1))
            {
                int count = int.Parse(columns.Text);
                // Ceiling division, so a partial last row still counts. For example, 7 groups in 3
                // columns give 3 rows.
                int rows = (groups.Length + count - 1) / count;
                string grouped = hasBindings ? " Bestehende Bindungsstrukturen bleiben dabei erhalten." : " Es wird eine gemeinsame Anordnungsbindung angelegt.";
                summary.Text = $"Ziel: {(count == 1 && rows == groups.Length ? $"{groups.Length} Zeilen in der gewählten Spalte darunter" : $"{count} × {rows} Raster")}.{grouped}";
            }
        }
        UpdateArrangementSummary();
        var error = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap }; panel.Children.Add(error);
        var accept = new Button { Content = "Auswahl anordnen", IsDefault = true, Margin = new Thickness(0, 8, 0, 0) }; panel.Children.Add(accept);
        var dialog = new Window { Owner = this, Title = hasBindings ? "Mehrfachanordnung ändern" : "Vorhandene Auswahl anordnen", Content = panel,
            Width = 370, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        if (Application.Current as App is { } app)
            app.UserPreferences?.Track(dialog, "ArrangeExistingLocalReflowOptions");
        bool busy = false;
        dialog.Closing += delegate(object? _, System.ComponentModel.CancelEventArgs closing) { closing.Cancel = busy; };
        accept.Click += async delegate
        {
            error.Text = "";
            if (!DimensionValidation.IsWholeNumber(columns.Text, 1) || !DimensionValidation.IsWholeNumber(columns.Text, 1, groups.Length)) { error.Text = "Spalten müssen zwischen 1 und der Objektzahl liegen."; return; }

            if (!DimensionValidation.IsMillimeters(gapX.Text, 0, 500) || !DimensionValidation.IsMillimeters(gapY.Text, 0, 500)) {
                error.Text = "Die Abstände müssen zwischen 0 und 500 mm liegen."; return; }
            // The arrangement takes a single gap, so the larger of the X and Y values is used in
            // both directions.
            double gap = Math.Max(double.Parse(gapX.Text.Replace(",", "."), CultureInfo.InvariantCulture),
                double.Parse(gapY.Text.Replace(",", "."), CultureInfo.InvariantCulture));
            int count = int.Parse(columns.Text);
            ExistingSelectionGrid? grid = hasBindings
                ? ExistingSelectionGrid.Detect(groups.Select(ObjectBounds).ToArray(), board.VorschauSkalierung)
                : null;
            // A bound selection keeps its detected row structure, so only its existing widest row
            // count is accepted.
            if (grid is not null && grid.Rows.Max(row => row.Length) != count)
            {
                error.Text = $"Die bestehende Gruppe verwendet maximal {grid.Rows.Max(row => row.Length)} Spalten. Die Gruppenstruktur muss dabei erhalten bleiben.";
                return;
            }
            // Same as above: while the groups are being rearranged, the dialog cannot be closed;
            // the arrangement records itself as one undoable step.
            busy = true;
            accept.IsEnabled = false;
            try
            {
                await ArrangeExistingGroups(model, board, groups, count, gap);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or COMException)
            { error.Text = exception.Message; return; }
            finally { busy = false; accept.IsEnabled = true; }
            dialog.DialogResult = true;
        };
        dialog.Loaded += delegate { columns.Focus(); columns.SelectAll(); };
        // The folder context and board focus are refreshed only when the arrangement was accepted.
        if (dialog.ShowDialog() == true)
        {
            RefreshFolderContext(true);
            BoardSurface.Focusable = true; BoardSurface.Focus();
        }
    }

    async void AddIntelligentRecesses(object sender, RoutedEventArgs e)
    {
        // The running flag and the disabled button keep a second click from starting a parallel
        // plan while the first one is awaited.
        if (_intelligentArrangementRunning || sender is not Button button
            || DataContext is not MainWindowViewModel model || model.SelectedBoard is not { } board)
            return;
        _intelligentArrangementRunning = true;
        button.IsEnabled = false;
        // Only argument, invalid-operation and COM errors are shown in the status line. Any other
        // exception passes on to the caller.
        try { await PlanAutomaticRecesses(model, board); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or COMException)
        { model.Status = "Automatische Griffmulden nicht übernommen: " + exception.Message; }
        finally { _intelligentArrangementRunning = false; button.IsEnabled = true; }
    }
}
