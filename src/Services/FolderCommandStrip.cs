using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Keeps at most one folder expanded and collapses buttons that are disabled or rejected by the
/// canUse callback; Dispose undoes every change it made.
/// Folders that contain the expanded one stay expanded with it.
/// </summary>
internal sealed class FolderCommandStrip
{
    private static readonly DependencyProperty AvailableProperty = DependencyProperty.RegisterAttached(
        "Available", typeof(bool), typeof(FolderCommandStrip), new PropertyMetadata(true));
    private readonly Expander[] _folders;
    private readonly Func<System.Windows.Controls.Primitives.ButtonBase, bool> _canUse;
    private readonly List<Action> _restoreStyles = [];

    internal FolderCommandStrip(Expander[] folders, ContentControl host, Border bar, TextBlock title, Func<System.Windows.Controls.Primitives.ButtonBase, bool> canUse)
    {
        _folders = folders;
        _canUse = canUse;
        object? oldContent = host.Content;
        Visibility oldBar = bar.Visibility, oldTitle = title.Visibility;
        host.Content = null;
        bar.Visibility = Visibility.Collapsed;
        title.Visibility = Visibility.Collapsed;
        _restoreStyles.Add(() => { host.Content = oldContent; bar.Visibility = oldBar; title.Visibility = oldTitle; });
        // Restore actions are recorded per control so Dispose can put local values, bindings and
        // the folder-command flag back exactly.
        foreach (var control in FolderContents().OfType<Control>())
        {
            bool wasFolderCommand = ToolFolderColors.GetIsFolderCommand(control);
            if (control is System.Windows.Controls.Primitives.ButtonBase)
            {
                ToolFolderColors.SetIsFolderCommand(control, true);
            }

            // Only text-style buttons (unset width or wider than 40) get the full-row layout;
            // check boxes, radio buttons and narrow icon buttons keep theirs.
            if (control is System.Windows.Controls.Primitives.ButtonBase button and not CheckBox and not RadioButton && (!double.IsFinite(button.Width) || button.Width > 40))
            {
                SetLayout(button, FrameworkElement.HeightProperty, 32d);
                SetLayout(button, FrameworkElement.MarginProperty, new Thickness(1, 2, 1, 2));
                SetLayout(button, FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                SetLayout(button, Control.PaddingProperty, new Thickness(6, 4, 6, 4));
                SetLayout(button, Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left);
                SetLayout(button, Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            }

            // Both the local value and any binding are captured because assigning Style below
            // replaces either.
            object oldStyle = control.ReadLocalValue(FrameworkElement.StyleProperty);
            var oldBinding = BindingOperations.GetBindingBase(control, FrameworkElement.StyleProperty);
            // The new style is based on the current or implicit style, so the existing look stays
            // and only the two hiding triggers are added.
            Style customStyle = new(control.GetType(), control.Style ?? control.TryFindResource(control.GetType()) as Style);
            customStyle.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.VisibilityProperty, Visibility.Collapsed) } });
            customStyle.Triggers.Add(new Trigger { Property = AvailableProperty, Value = false, Setters = { new Setter(UIElement.VisibilityProperty, Visibility.Collapsed) } });
            control.Style = customStyle;
            _restoreStyles.Add(() =>
            {
                if (oldBinding is not null)
                {
                    BindingOperations.SetBinding(control, FrameworkElement.StyleProperty, oldBinding);
                }
                else if (oldStyle == DependencyProperty.UnsetValue)
                {
                    control.ClearValue(FrameworkElement.StyleProperty);
                }
                else
                {
                    control.SetValue(FrameworkElement.StyleProperty, oldStyle);
                }

                control.ClearValue(AvailableProperty);
                ToolFolderColors.SetIsFolderCommand(control, wasFolderCommand);
            });
        }

        foreach (var folder in folders)
        {
            folder.Expanded += Expanded;
        }

        // If several folders start expanded, the last one stays open.
        Expander? active = folders.LastOrDefault(folder => folder.IsExpanded);
        if (active is not null)
        {
            CloseOtherFolders(active);
        }

        RefreshAvailability();
    }

    private void SetLayout(Control control, DependencyProperty property, object value)
    {
        object original = control.ReadLocalValue(property);
        BindingBase? binding = BindingOperations.GetBindingBase(control, property);
        // SetCurrentValue leaves the local value and bindings in place, so the restore action
        // below can reapply them.
        control.SetCurrentValue(property, value);
        _restoreStyles.Add(() =>
        {
            if (binding is not null)
            {
                BindingOperations.SetBinding(control, property, binding);
            }
            else if (original == DependencyProperty.UnsetValue)
            {
                control.ClearValue(property);
            }
            else
            {
                control.SetValue(property, original);
            }
        });
    }

    internal static FrameworkElement? DetachedContent(DependencyObject parent) => null;
    internal static bool IsHostedContent(DependencyObject element) => false;

    internal void Dispose()
    {
        foreach (var folder in _folders)
        {
            folder.Expanded -= Expanded;
        }

        // Restored in reverse so layered changes unwind in the opposite order from how they were
        // applied.
        foreach (Action restore in _restoreStyles.AsEnumerable().Reverse())
        {
            restore();
        }

        _restoreStyles.Clear();
    }

    private void Expanded(object sender, RoutedEventArgs e)
    {
        // Expanded is a routed event; a nested expander inside a folder would also raise it here,
        // and is ignored by comparing the original source.
        if (!ReferenceEquals(sender, e.OriginalSource) || sender is not Expander opened)
        {
            return;
        }

        CloseOtherFolders(opened);
        RefreshAvailability();
    }

    private void CloseOtherFolders(Expander opened)
    {
        foreach (var folder in _folders)
        {
            // A folder that contains the opened one stays open with it.
            if (folder.IsAncestorOf(opened)) continue;
            if (!ReferenceEquals(folder, opened) && folder.IsExpanded)
            {
                // SetCurrentValue keeps any binding on IsExpanded alive instead of replacing it
                // with a local value.
                folder.SetCurrentValue(Expander.IsExpandedProperty, false);
            }
        }
    }

    /// <summary>
    /// Must be called again whenever the canUse answer may have changed; nothing here re-evaluates
    /// it automatically.
    /// </summary>
    internal void RefreshAvailability()
    {
        foreach (System.Windows.Controls.Primitives.ButtonBase button in FolderContents().OfType<System.Windows.Controls.Primitives.ButtonBase>())
        {
            button.SetValue(AvailableProperty, _canUse(button));
        }
    }

    /// <summary>
    /// Distinct prevents a control reachable from two folders from being styled twice and restored
    /// twice.
    /// </summary>
    private IEnumerable<FrameworkElement> FolderContents() => _folders.Select(folder => folder.Content).OfType<FrameworkElement>().SelectMany(Descendants).Distinct();

    private static IEnumerable<FrameworkElement> Descendants(FrameworkElement element)
    {
        yield return element;
        foreach (FrameworkElement child in LogicalTreeHelper.GetChildren(element).OfType<FrameworkElement>())
        {
            foreach (FrameworkElement descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }
}
