using System.Windows;
using System.Windows.Controls.Primitives;

namespace ShadowBoardDesigner.Services;

internal sealed class ExclusiveToggleTools
{
    private static readonly DependencyProperty GroupProperty = DependencyProperty.RegisterAttached("Group", typeof(ExclusiveToggleTools), typeof(ExclusiveToggleTools));

    private readonly ToggleButton[] _tools;
    private readonly Action _endOtherModes;
    private bool _changing;

    static ExclusiveToggleTools()
    {
        // The handler is registered once for every ToggleButton with handledEventsToo set, so
        // Checked is seen even after another handler has marked it handled.
        EventManager.RegisterClassHandler(typeof(ToggleButton), ToggleButton.CheckedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is ToggleButton tool && tool.GetValue(GroupProperty) is ExclusiveToggleTools group) group.Select(tool);
        }), true);
    }

    internal ExclusiveToggleTools(IEnumerable<ToggleButton> tools, Action endOtherModes)
    {
        _tools = tools.Distinct().ToArray();
        _endOtherModes = endOtherModes;
        foreach (var tool in _tools) tool.SetValue(GroupProperty, this);
    }

    internal static void DeactivateGroup(ToggleButton member)
    {
        if (member.GetValue(GroupProperty) is not ExclusiveToggleTools group) return;
        var changing = group._changing;
        // The previous flag is restored rather than cleared, so a call made during Select leaves
        // Select's guard in place.
        group._changing = true;
        try { foreach (var tool in group._tools) tool.IsChecked = false; group._endOtherModes(); }
        finally { group._changing = changing; }
    }

    private void Select(ToggleButton selected)
    {
        // Unchecking the other tools must not re-enter selection, and Checked events raised while
        // the group is being changed are ignored.
        if (_changing) return;
        _changing = true;
        try
        {
            foreach (var tool in _tools)
                if (!ReferenceEquals(tool, selected) && tool.IsChecked == true)
                    tool.SetCurrentValue(ToggleButton.IsCheckedProperty, false);
            _endOtherModes();
        }
        finally { _changing = false; }
    }
}
