using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Confirm-and-advance for measurement fields. Tab moves focus and is left to
/// its own clean path — a caret hovering over another field must not
/// reinterpret a pending tab. The advance is always deliberate: shift-tab
/// walks back over fields, and a bare change of focus would reevaluate every
/// intermediate spelling on the way.
/// </summary>
static class InputFieldNavigation
{
    internal static void ConfirmAndAdvance(TextBox field, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Enter is consumed even when the commit is refused, so it never reaches other handlers.
        e.Handled = true;
        // Auto-repeat would confirm and advance through several fields while the key is held.
        if (e.IsRepeat)
            return;
        // The rejected spelling stays in the field — its trailing state still
        // explains why the commit was refused. Selecting it leaves the next
        // key entry to replace it outright; anything else would edit the
        // refusal out of existence as it arrives.
        if (!NumericInputCalculations.Confirm(field))
        {
            field.SelectAll();
            return;
        }
        // The binding is pushed only after the field's own confirmation succeeds, so binding
        // validation sees the confirmed text.
        field.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (Validation.GetHasError(field))
        {
            field.SelectAll();
            return;
        }
        field.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        // The newly focused field is selected so typing replaces its value.
        if (Keyboard.FocusedElement is TextBox next)
            next.SelectAll();
    }
}
