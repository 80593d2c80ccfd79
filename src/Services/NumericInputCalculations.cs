using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ShadowBoardDesigner.Services;

// Arithmetic expressions in every writable numeric text field of any window.
//
// Typing and pasting are screened so that only characters an expression can be written with get in;
// anything else restores the field to the value it last held as a number. An entry is resolved
// when Enter is pressed or the field loses focus. The result is written back and pushed to the
// binding. An entry that doesn't resolve falls back to the last valid value, or to the bound value.
public static class NumericInputCalculations
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(NumericInputCalculations),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Holds the field's last resolved number as text in the current culture's format. RestoreValid
    /// writes it back.
    /// </summary>
    private static readonly DependencyProperty LastValidProperty =
        DependencyProperty.RegisterAttached("LastValid", typeof(string), typeof(NumericInputCalculations));

    /// <summary>
    /// Set while Confirm writes text and pushes it to the binding, so a nested Confirm on the same
    /// field returns at once instead of recursing.
    /// </summary>
    private static readonly DependencyProperty ConfirmingProperty =
        DependencyProperty.RegisterAttached("Confirming", typeof(bool), typeof(NumericInputCalculations),
            new PropertyMetadata(false));

    public static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject target, bool value) => target.SetValue(EnabledProperty, value);

    // Calling this runs the static constructor, which registers the handlers.
    internal static void Initialize() { }

    /// <summary>
    /// Class handlers on Window apply to every TextBox in every window, so no field needs its own
    /// setup.
    /// </summary>
    static NumericInputCalculations()
    {
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewGotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler((_, e) =>
            {
                // Records the value on entry so that a rejected keystroke or paste has a number to
                // return to.
                if (e.NewFocus is TextBox { IsReadOnly: false } field && IsNumericField(field))
                    RememberValid(field);
            }));

        EventManager.RegisterClassHandler(typeof(Window), TextCompositionManager.PreviewTextInputEvent,
            new TextCompositionEventHandler((_, e) =>
            {
                // Screens the text as it would be after the typed text replaces the current
                // selection, not just the typed characters.
                if (Keyboard.FocusedElement is TextBox { IsReadOnly: false } field
                    && IsNumericField(field)
                    && !Allowed(field.Text.Remove(field.SelectionStart, field.SelectionLength)
                                           .Insert(field.SelectionStart, e.Text)))
                {
                    RestoreValid(field);
                    field.SelectAll();
                    e.Handled = true;
                }
            }));

        EventManager.RegisterClassHandler(typeof(Window), DataObject.PastingEvent,
            new DataObjectPastingEventHandler((_, e) =>
            {
                // A paste with no Unicode text is cancelled as well.
                if (Keyboard.FocusedElement is TextBox { IsReadOnly: false } field && IsNumericField(field)
                    && !(e.DataObject.GetData(DataFormats.UnicodeText) is string pasted
                         && Allowed(field.Text.Remove(field.SelectionStart, field.SelectionLength)
                                              .Insert(field.SelectionStart, pasted))))
                {
                    e.CancelCommand();
                    RestoreValid(field);
                    field.SelectAll();
                }
            }));

        // Enter confirms the entry; one that doesn't resolve is selected and the key is swallowed.
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent,
            new KeyEventHandler((_, e) =>
            {
                // Confirm returns true for read-only and non-numeric fields, so Enter passes
                // through to them.
                if (e.Key == Key.Enter && Keyboard.FocusedElement is TextBox field && !Confirm(field))
                {
                    field.SelectAll();
                    e.Handled = true;
                }
            }));

        // Every entry is committed as it loses focus.
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewLostKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler((_, e) =>
            {
                // Confirm's result is ignored here: focus still moves, and an entry that does not
                // resolve has already been restored.
                if (e.OldFocus is TextBox field)
                    Confirm(field);
            }));
    }

    internal static bool Confirm(TextBox field)
    {
        // Returns true for fields it does not handle, so callers never block them.
        if (field.IsReadOnly || !IsNumericField(field) || (bool)field.GetValue(ConfirmingProperty))
            return true;

        field.SetValue(ConfirmingProperty, true);
        try
        {
            if (!TryCalculate(field.Text, out var value))
            {
                RestoreValid(field);
                return false;
            }

            // Written in the current culture, so "1,5+2" shows as "3.5" or "3,5". G29 also drops
            // trailing zeros, so 2.50 shows as "2.5".
            var text = value.ToString("G29", CultureInfo.CurrentCulture);
            if (field.Text != text)
            {
                field.SetCurrentValue(TextBox.TextProperty, text);
                field.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
            // If the binding rejects the pushed value, the previous last-valid text is kept.
            if (!Validation.GetHasError(field))
                field.SetValue(LastValidProperty, text);
            return true;
        }
        finally { field.SetValue(ConfirmingProperty, false); }
    }

    // Characters arithmetic is written with in these fields: digits, separators
    // ("," and "." either way), spaces, brackets, and the operators + - * / × ÷.
    private static bool Allowed(string input) =>
        input.Length <= 256 && input.All(character => char.IsAsciiDigit(character) || char.IsWhiteSpace(character) ||
            (character is '.' or ',' or '(' or ')' or '+' or '-' or '*' or '/' or '×' or '÷'));

    private static void RememberValid(TextBox field)
    {
        if (TryCalculate(field.Text, out var value))
            field.SetValue(LastValidProperty, value.ToString("G29", CultureInfo.CurrentCulture));
    }

    private static void RestoreValid(TextBox field)
    {
        if (field.GetValue(LastValidProperty) is string last)
            field.SetCurrentValue(TextBox.TextProperty, last);
        else
        {
            // With nothing remembered, the field falls back to the bound value. If that is not an
            // expression either, the field is cleared.
            field.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            if (!TryCalculate(field.Text, out _))
                field.SetCurrentValue(TextBox.TextProperty, "");
        }
    }

    private static bool IsNumericField(TextBox field)
    {
        if (GetEnabled(field))
            return true;
        // Without the Enabled flag, only a binding to a property typed SByte through Decimal
        // counts. Char and enums do not, and Nullable<T> is unwrapped first.
        if (field.GetBindingExpression(TextBox.TextProperty) is not { ResolvedSource: { } source, ResolvedSourcePropertyName: { Length: > 0 } property })
            return false;
        if (source.GetType().GetProperty(property)?.PropertyType is not { } type)
            return false;
        type = Nullable.GetUnderlyingType(type) ?? type;
        // Enums are excluded; only the number types pass.
        return !type.IsEnum && Type.GetTypeCode(type) is >= TypeCode.SByte and <= TypeCode.Decimal;
    }

    internal static bool TryCalculate(string expression, out decimal value)
    {
        value = 0;
        // Empty text and text over 256 characters fail, the same length limit Allowed applies.
        if (expression is not { Length: > 0 and <= 256 } text)
            return false;
        try
        {
            var parser = new Parser(text);
            value = parser.Sum();
            // Text left unparsed makes the whole entry fail, so "2 3" fails after reading 2.
            return parser.AtEnd;
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or DivideByZeroException)
        {
            return false;
        }
    }

    /// <summary>
    /// Recursive descent. Sum handles + and -, Product handles * and / above it, and Operand
    /// handles signs, brackets and numbers. So "2+3*4" gives 14.
    /// </summary>
    private sealed class Parser(string input)
    {
        private int _at;
        private int _nesting;

        private void Space()
        {
            while (_at < input.Length && char.IsWhiteSpace(input[_at]))
                _at++;
        }

        internal bool AtEnd { get { Space(); return _at == input.Length; } }

        private bool Take(char character)
        {
            Space();
            if (_at >= input.Length || input[_at] != character)
                return false;
            _at++;
            return true;
        }

        internal decimal Sum()
        {
            var value = Product();
            while (true)
            {
                if (Take('+')) value += Product();
                else if (Take('-')) value -= Product();
                else return value;
            }
        }

        private decimal Product()
        {
            var value = Operand();
            while (true)
            {
                // Division by zero throws DivideByZeroException, and a decimal overflow throws
                // OverflowException. TryCalculate turns both into failure.
                if (Take('*') || Take('×')) value *= Operand();
                else if (Take('/') || Take('÷')) value /= Operand();
                else return value;
            }
        }

        private decimal Operand()
        {
            // Caps the depth of brackets and unary signs at 24, so a string of 25 "-" signs or 25
            // "(" fails rather than recursing deeper.
            if (++_nesting > 24)
                throw new FormatException();
            try
            {
                if (Take('+')) return Operand();
                if (Take('-')) return -Operand();
                if (Take('(')) { var value = Sum(); if (!Take(')')) throw new FormatException(); return value; }
                // Leading spaces are part of neither the sign test nor the number.
                Space();
                var start = _at;
                // Either separator means a decimal point: "1,5" is 1.5, "1,000" is 1, and "1.2.3"
                // fails. An empty run of digits also fails to parse.
                while (_at < input.Length && (char.IsAsciiDigit(input[_at]) || input[_at] is ',' or '.'))
                    _at++;
                // Only a decimal point is allowed here. Signs are handled above, and exponents and
                // thousands separators are rejected.
                if (!decimal.TryParse(input[start.._at].Replace(',', '.'),
                    NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
                    throw new FormatException();
                return number;
            }
            finally { _nesting--; }
        }
    }
}
