using System.Globalization;
using System.Net.Mail;

namespace ShadowBoardDesigner.Services;

internal static class EmailAddressValidation
{
    internal static bool IsPlausible(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var address = value.Trim();
        if (address.Length > 254 || address.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)) ||
            address.Count(character => character == '@') != 1 ||
            !MailAddress.TryCreate(address, out var parsed) || parsed.DisplayName.Length > 0 ||
            !string.Equals(parsed.Address, address, StringComparison.OrdinalIgnoreCase))
            return false;

        var at = address.IndexOf('@');
        var local = address[..at];
        // The local part may hold up to 64 characters, with no leading, trailing or doubled dots.
        if (local.Length is 0 or > 64 || local.StartsWith('.') || local.EndsWith('.') || local.Contains(".."))
            return false;
        string domain;
        // International domain names are converted to their ASCII form before the label checks;
        // invalid ones throw and are rejected.
        try { domain = new IdnMapping().GetAscii(address[(at + 1)..]); }
        catch (ArgumentException) { return false; }
        var labels = domain.Split('.');
        // Each label holds 1 to 63 letters, digits or hyphens with no hyphen at either end; the
        // top-level label needs at least two characters and one letter.
        return domain.Length <= 253 && labels.Length >= 2 && labels.All(label => label.Length is > 0 and <= 63 &&
            char.IsAsciiLetterOrDigit(label[0]) && char.IsAsciiLetterOrDigit(label[^1]) &&
            label.All(character => char.IsAsciiLetterOrDigit(character) || character == '-')) &&
            labels[^1].Length >= 2 && labels[^1].Any(char.IsAsciiLetter);
    }
}
