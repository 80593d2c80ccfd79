namespace ShadowBoardDesigner.Services;

internal static class DxfLayerRules
{
    /// <summary>
    /// A null layer is never a line layer; names are trimmed and compared without regard to case.
    /// </summary>
    internal static bool IsLineLayer(string layer) => layer is not null &&
        (layer.Trim().StartsWith("Line", StringComparison.OrdinalIgnoreCase) ||
         layer.Trim().EndsWith("_MM_LINE", StringComparison.OrdinalIgnoreCase) ||
         layer.Trim().EndsWith("_MM_E_LINE", StringComparison.OrdinalIgnoreCase));
}
