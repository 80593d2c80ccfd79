using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Ziehen und Umsortieren von Befehlen in der persönlichen Symbolleiste. Die Reihenfolge wird
/// über die übergebenen Funktionen gelesen und gespeichert.
/// </summary>
sealed class PersonalToolbarReordering : IDisposable
{
    private static readonly DependencyProperty ActionIdProperty =
        DependencyProperty.RegisterAttached("ActionId", typeof(string), typeof(PersonalToolbarReordering));

    internal static void Identify(ButtonBase button, string id) => button.SetValue(ActionIdProperty, id);

    internal static string? ActionId(ButtonBase button) => button.GetValue(ActionIdProperty) as string;

    private readonly Panel _panel;
    private readonly Func<string[]> _read;
    private readonly Func<string[], Task> _save;
    private readonly HashSet<ButtonBase> _sources = [];
    private ButtonBase? _pressed;
    private bool _fromSource;
    private Point _start;

    internal PersonalToolbarReordering(Panel panel, Func<string[]> read, Func<string[], Task> save)
    {
        _panel = panel;
        _read = read;
        _save = save;
        // Ohne Hintergrund wäre die leere Fläche der Leiste kein Ablageziel.
        panel.SetCurrentValue(Panel.BackgroundProperty, Brushes.Transparent);
        // The minimum size keeps an empty bar large enough to hit as a drop target.
        panel.MinHeight = Math.Max(panel.MinHeight, 32);
        panel.MinWidth = Math.Max(panel.MinWidth, 160);
        panel.ToolTip = "Befehle mit gedrückter linker Maustaste hierher ziehen oder innerhalb der Leiste umsortieren.";
        panel.AllowDrop = true;
        panel.PreviewMouseLeftButtonDown += (_, args) =>
        {
            _pressed = ButtonAt(args.OriginalSource as DependencyObject);
            _fromSource = false;
            if (_pressed is not null) _start = _pressed.PointToScreen(args.GetPosition(_pressed));
        };
        // handledEventsToo is true because buttons capture the mouse and mark move events handled,
        // so the drag threshold would otherwise never be checked.
        panel.AddHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler(MouseMove), true);
        panel.PreviewMouseLeftButtonUp += (_, _) => _pressed = null;
        panel.PreviewDragOver += DragOver;
        panel.PreviewDrop += Drop;
    }

    /// <summary>Registriert eine Schaltfläche außerhalb der Leiste, aus der ein Befehl in die Leiste gezogen werden kann.</summary>
    internal void AddSource(ButtonBase button, string id)
    {
        // A button added twice is ignored, so its handlers are attached only once.
        if (!_sources.Add(button)) return;
        Identify(button, id);
        button.PreviewMouseLeftButtonDown += SourceMouseDown;
        button.AddHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler(MouseMove), true);
        button.PreviewMouseLeftButtonUp += SourceMouseUp;
    }

    private void SourceMouseDown(object sender, MouseButtonEventArgs args)
    {
        _pressed = (ButtonBase)sender;
        _fromSource = true;
        _start = _pressed.PointToScreen(args.GetPosition(_pressed));
    }

    private void SourceMouseUp(object sender, MouseButtonEventArgs args) => _pressed = null;

    /// <summary>Löst die Ereignisbindungen der Quellschaltflächen.</summary>
    public void Dispose()
    {
        foreach (var button in _sources)
        {
            button.PreviewMouseLeftButtonDown -= SourceMouseDown;
            // A fresh delegate removes the handler because delegates compare equal by target and
            // method.
            button.RemoveHandler(Mouse.PreviewMouseMoveEvent, new MouseEventHandler(MouseMove));
            button.PreviewMouseLeftButtonUp -= SourceMouseUp;
        }
        _sources.Clear();
        _pressed = null;
    }

    private void MouseMove(object sender, MouseEventArgs args)
    {
        // If the button was released outside the handlers that clear _pressed, the pending drag is
        // dropped here.
        if (args.LeftButton != MouseButtonState.Pressed) { _pressed = null; return; }
        var button = _pressed;
        if (button?.GetValue(ActionIdProperty) is not string id) return;
        // The start point is also kept in screen coordinates, so the threshold still holds if the
        // button moves or the source lies outside the bar.
        var at = button.PointToScreen(args.GetPosition(button));
        var home = at - _start;
        if (Math.Abs(home.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(home.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Cleared before DoDragDrop, which blocks until the drop ends; otherwise the next move
        // would start a second drag.
        _pressed = null;
        // The button holds mouse capture from the press, and that capture has to be released
        // before the drag can take over the mouse.
        button.ReleaseMouseCapture();
        args.Handled = true;
        DragDrop.DoDragDrop(button, new DataObject(typeof(Move), new Move(this, id, _fromSource)),
            _fromSource ? DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.Move);
    }

    private void DragOver(object sender, DragEventArgs args)
    {
        args.Effects = ReadMove(args) is { } move
            ? move.FromSource ? DragDropEffects.Copy : DragDropEffects.Move : DragDropEffects.None;
        args.Handled = true;
    }

    private async void Drop(object sender, DragEventArgs args)
    {
        // Handled and Effects are set before the await, because the drag operation reads them as
        // soon as this handler yields.
        args.Handled = true;
        args.Effects = DragDropEffects.None;
        if (ReadMove(args) is not { } move) return;
        var order = _read().ToList();
        // A move from inside the bar only counts if its command is still in the stored order,
        // while a source drag may add a new one.
        if (!move.FromSource && !order.Contains(move.Id)) return;
        var point = args.GetPosition(_panel);
        // Nächstgelegener Befehl; seine Mitte entscheidet, ob davor oder dahinter eingefügt wird.
        var target = _panel.Children.OfType<ButtonBase>()
            .Where(button => button.IsVisible && button.ActualWidth > 0
                && button.GetValue(ActionIdProperty) is string)
            .Select(button => (Button: button,
                Bounds: new Rect(button.TranslatePoint(new Point(), _panel), button.RenderSize)))
            .OrderBy(item => Distance(point, item.Bounds))
            .FirstOrDefault();
        var targetId = target.Button?.GetValue(ActionIdProperty) as string;
        // Dropping a command onto itself leaves the order unchanged.
        if (targetId == move.Id) return;
        // "before" being true means the item goes after the target. For example, [A,B,C] with A
        // dropped on the right half of C: A is removed to give [B,C], C is at index 1, so A is
        // inserted at 2, giving [B,C,A].
        var before = _panel is WrapPanel { Orientation: Orientation.Vertical } ||
            _panel is StackPanel { Orientation: Orientation.Vertical }
            ? point.Y >= target.Bounds.Top + target.Bounds.Height / 2
            : point.Y > target.Bounds.Bottom || (point.Y >= target.Bounds.Top
                && point.X >= target.Bounds.Left + target.Bounds.Width / 2);
        order.Remove(move.Id);
        var index = targetId is null ? -1 : order.IndexOf(targetId);
        // With no target, or a target missing from the stored order, the command is appended at
        // the end.
        order.Insert(index < 0 ? order.Count : index + (before ? 1 : 0), move.Id);
        // Nothing is saved when the drop leaves the order as it was.
        if (order.SequenceEqual(_read())) return;
        args.Effects = move.FromSource ? DragDropEffects.Copy : DragDropEffects.Move;
        await _save(order.ToArray());
    }

    /// <summary>Liest die Befehlskennung aus einer Ziehoperation dieser Leiste.</summary>
    internal bool TryReadAction(IDataObject data, out string id)
    {
        // On failure id is empty and the method returns false.
        id = "";
        if (!data.GetDataPresent(typeof(Move)) || data.GetData(typeof(Move)) is not Move move
            || move.Owner != this) return false;
        id = move.Id;
        return true;
    }

    private Move? ReadMove(DragEventArgs args) =>
        args.Data.GetDataPresent(typeof(Move)) && args.Data.GetData(typeof(Move)) is Move move
        && move.Owner == this ? move : null;

    private ButtonBase? ButtonAt(DependencyObject? source)
    {
        while (source is not null && !ReferenceEquals(source, _panel))
        {
            if (source is ButtonBase { } button && button.GetValue(ActionIdProperty) is string)
                return button;
            source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }
        return null;
    }

    /// <summary>
    /// Macht einen Ordner zum Ablageziel; ein hineingezogener Befehl wird nach seiner
    /// senkrechten Position unter den Ordnerelementen eingeordnet.
    /// </summary>
    internal void AddFolder(Expander folder)
    {
        if (folder.Content is not Panel target) return;
        folder.AllowDrop = true;
        folder.PreviewDragOver += (_, args) =>
        {
            if (ReadMove(args) is null) return;
            args.Effects = DragDropEffects.Move;
            args.Handled = true;
        };
        folder.PreviewDrop += (_, args) =>
        {
            if (ReadMove(args) is not { } move) return;
            var button = _sources.FirstOrDefault(button => ActionId(button) == move.Id);
            // Only registered sources that sit inside a folder unit are moved, and a unit that is
            // a Popup is left in place.
            if (button is null || FolderUnit(button) is not { } unit
                || unit.Parent is not Panel source || unit is Popup) return;
            var point = args.GetPosition(target);
            // The insert index is the number of folder items whose vertical midpoint lies above
            // the drop point. The dragged unit itself is skipped so its old slot does not shift
            // the count.
            var before = target.Children.OfType<FrameworkElement>().Where(child => child != unit)
                .TakeWhile(child => point.Y >= child.TranslatePoint(
                    new Point(0, child.ActualHeight / 2), target).Y).Count();
            source.Children.Remove(unit);
            // Clamped so the insert never goes past the end once the unit has left the panel.
            target.Children.Insert(Math.Min(before, target.Children.Count), unit);
            if (Application.Current is App { UserPreferences: { } } app)
                app.UserPreferences.ToolLayoutChanged(Window.GetWindow(target));
            args.Effects = DragDropEffects.Move;
            args.Handled = true;
        };
    }

    /// <summary>
    /// Der Vorfahre der Schaltfläche, der direkt im Inhaltspanel eines Ordners liegt,
    /// oder null, wenn die Schaltfläche in keinem Ordner steckt.
    /// </summary>
    internal static FrameworkElement? FolderUnit(ButtonBase button)
    {
        FrameworkElement element = button;
        while (LogicalTreeHelper.GetParent(element) is FrameworkElement parent)
        {
            // The unit is the child of an Expander's content panel, so nested panels inside a
            // folder item move as one whole.
            if (parent is Panel && LogicalTreeHelper.GetParent(parent) is Expander) return element;
            element = parent;
        }
        return null;
    }

    /// <summary>Abstand zum nächsten Rand, nicht, ob der Punkt hineinfällt.</summary>
    private static double Distance(Point point, Rect bounds)
    {
        var horizontal = Math.Max(0, Math.Max(bounds.Left - point.X, point.X - bounds.Right));
        var vertical = Math.Max(0, Math.Max(bounds.Top - point.Y, point.Y - bounds.Bottom));
        // Squared distance is enough for ordering. It is 0 for any point inside the bounds, so
        // among overlapping candidates the first in child order wins.
        return horizontal * horizontal + vertical * vertical;
    }

    /// <summary>
    /// Owner ties the data to one instance, so drags from another toolbar are rejected by ReadMove
    /// and TryReadAction.
    /// </summary>
    private sealed record Move(PersonalToolbarReordering Owner, string Id, bool FromSource);
}
