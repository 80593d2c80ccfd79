using System.Globalization;

namespace ShadowBoardDesigner.Services;

internal static class BoardOrderNumber
{
    /// <summary>
    /// Returns an empty string for a blank stem or a sequence below 1, e.g. " A12 " and 3 give
    /// "A12.3".
    /// </summary>
    internal static string Format(string stem, int sequence)
        => string.IsNullOrWhiteSpace(stem) || sequence < 1
            ? ""
            : stem.Trim() + "."
              + sequence.ToString(CultureInfo.InvariantCulture);
}
