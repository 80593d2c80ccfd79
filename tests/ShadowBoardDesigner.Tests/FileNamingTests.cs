using System.IO;
using ShadowBoardDesigner.Services;
using Xunit;

namespace ShadowBoardDesigner.Tests;

public class FileNamingTests
{
    /// <summary>
    /// Reserved device names get a leading '_' even with an extension or a superscript digit, while
    /// COM10 does not. A matching extension is dropped case-insensitively. Invalid characters
    /// become '_'. Trailing dots and spaces are trimmed again after cutting to the maximum, so "abc
    /// def" at 4 becomes "abc". When nothing is left, the fallback "F" is used.
    /// </summary>
    [Theory]
    [InlineData("con.backup", 80, null, "_con.backup")]
    [InlineData("COM1", 80, null, "_COM1")]
    [InlineData("Lpt²", 80, null, "_Lpt²")]
    [InlineData("COM10", 80, null, "COM10")]
    [InlineData("Tray.DXF", 120, ".dxf", "Tray")]
    [InlineData("a/b\tc. ", 80, null, "a_b_c")]
    [InlineData("abc def", 4, null, "abc")]
    [InlineData("  ... ", 80, null, "F")]
    public void FileStemsAreSafeOnWindows(string name, int maximum, string? extension, string expected) =>
        Assert.Equal(expected, DxfExportService.SafeFileStem(name, "F", maximum, extension));

    /// <summary>
    /// A repeated name is numbered, and so is "Tür_S" next to "Tür". "Bildvorlagen" is also
    /// numbered. An empty name becomes "Einlage".
    /// </summary>
    [Fact]
    public void BoardFoldersAvoidProjectNamesAndEachOthersShadowVariant() =>
        Assert.Equal(["Tür", "Tür (2)", "Tür_S (2)", "Bildvorlagen (2)", "Einlage"],
            DesktopBoardArchive.BoardDirectoryNames(["Tür", "Tür", "Tür_S", "Bildvorlagen", ""]));

    [Fact]
    public void BoardFilesLiveInTheProjectDataFolder()
    {
        var board = Directory.CreateTempSubdirectory().FullName;
        var data = Path.Combine(board, "Projektdaten");
        // Board files go into "Projektdaten". For "Projekt" the name gains "_Einlage". A path that
        // already ends in the data folder, even with a trailing slash, is not nested again.
        Assert.Equal(Path.Combine(data, "Projekt_Einlage.boardit"), BoardProjectData.BoardFilePath(board, "Projekt"));
        Assert.Equal(Path.Combine(data, "Tür.boardit"), BoardProjectData.BoardFilePath(data + "/", "Tür"));
        // ResolveFile falls back to the board folder until the file exists in the data folder.
        Assert.Equal(Path.Combine(board, "a.png"), BoardProjectData.ResolveFile(board, "a.png"));
        File.WriteAllText(Path.Combine(BoardProjectData.Ensure(board), "a.png"), "");
        Assert.Equal(Path.Combine(data, "a.png"), BoardProjectData.ResolveFile(board, "a.png"));
    }

    [Fact]
    public void ProjectFolderIsNamedAfterOrderOrProjectAndFirstName()
    {
        var desktop = Directory.CreateTempSubdirectory().FullName;
        var archive = new DesktopBoardArchive("Regal", " A100 ", "Anna Berg", null, desktop);
        // The folder is the trimmed order plus the first word of the customer name, and
        // "Bildvorlagen" is created inside it. Without an order or a customer, the project name is
        // used.
        Assert.Equal(Path.Combine(desktop, "A100 Anna"), archive.GetDirectory("Regal", " A100 ", "Anna Berg"));
        Assert.True(Directory.Exists(Path.Combine(desktop, "A100 Anna", "Bildvorlagen")));
        Assert.Equal(Path.Combine(desktop, "Regal"), archive.GetDirectory("Regal", "", null));
    }

    /// <summary>
    /// A "(3)" folder is kept and a "Projektdaten" folder resolves to its parent. "(1)", a
    /// non-numeric suffix or a folder under another name fall back to the title folder.
    /// </summary>
    [Theory]
    [InlineData("A100 Anna (3)/Projekt.boardit", "A100 Anna (3)")]
    [InlineData("Board IT/A100 Anna/Projektdaten/Projekt.boardit", "Board IT/A100 Anna")]
    [InlineData("A100 Anna (1)/Projekt.boardit", "A100 Anna")]
    [InlineData("A100 Anna (x)/Projekt.boardit", "A100 Anna")]
    [InlineData("Andere/A100 Anna/Projekt.boardit", "A100 Anna")]
    public void AnOpenedProjectKeepsItsFolderOnlyWhenItMatchesTheTitle(string opened, string expected)
    {
        var desktop = Directory.CreateTempSubdirectory().FullName;
        var archive = new DesktopBoardArchive("Regal", "A100", "Anna", Path.Combine(desktop, opened), desktop);
        Assert.Equal(Path.Combine(desktop, expected), archive.GetDirectory("Regal", "A100", "Anna"));
    }
}
