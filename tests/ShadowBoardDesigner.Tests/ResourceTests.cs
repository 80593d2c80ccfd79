using ShadowBoardDesigner.Services;
using Xunit;

namespace ShadowBoardDesigner.Tests;

public class ResourceTests
{
    // UserGuideWindow and InterfaceLanguage are WPF types; the same assembly is reached through a plain service.
    private static readonly System.Reflection.Assembly Program = typeof(CustomerProgramUpdates).Assembly;

    [Theory]
    [InlineData("de")]
    [InlineData("en")]
    [InlineData("fr")]
    [InlineData("es")]
    public void EachLanguageGuideIsInTheMainAssemblyWithChapters(string code)
    {
        // Each language ships as BoardIt.Guide.<code>.txt, and "## " marks a chapter heading.
        using var stream = Program.GetManifestResourceStream($"BoardIt.Guide.{code}.txt");
        Assert.NotNull(stream);
        Assert.Contains("## ", new StreamReader(stream).ReadToEnd());
    }

    [Fact]
    public void LogoTranslationTableAndBuildIdShipWithTheProgram()
    {
        using (var logo = ApprovalDrawingBrand.OpenLogo())
            Assert.Equal([0xFF, 0xD8], new[] { (byte)logo.ReadByte(), (byte)logo.ReadByte() });
        using var stream = Program.GetManifestResourceStream("BoardIt.Translations.tsv");
        Assert.NotNull(stream);
        // RemoveEmptyEntries drops a trailing newline; every remaining row needs exactly four
        // tab-separated columns.
        var rows = new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.NotEmpty(rows);
        Assert.All(rows, row => Assert.Equal(4, row.Split('\t').Length));
        Assert.True(CustomerProgramUpdates.Build > 0);
    }
}
