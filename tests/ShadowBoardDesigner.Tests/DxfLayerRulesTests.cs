using ShadowBoardDesigner.Services;
using Xunit;

namespace ShadowBoardDesigner.Tests;

public class DxfLayerRulesTests
{
    /// <summary>
    /// Matching ignores case and surrounding spaces. "Outline" ends in "line" but is not a line
    /// layer. Null gives false.
    /// </summary>
    [Theory]
    [InlineData("Line7", true)]
    [InlineData(" X_MM_LINE ", true)]
    [InlineData("x_mm_e_line", true)]
    [InlineData("Outline", false)]
    [InlineData(null, false)]
    public void LineLayersAreRecognisedByName(string? layer, bool expected) =>
        Assert.Equal(expected, DxfLayerRules.IsLineLayer(layer!));
}
