using System.IO;

namespace ShadowBoardDesigner.Services;

/// <summary>Central board working directory; existing output remains the fallback.</summary>
internal static class BoardProjectData
{
    internal const string DirectoryName = "Projektdaten";

    internal static string BoardFilePath(string boardDirectory, string boardName)
    {
        // The German fallback stem keeps project file names the same in every interface language.
        var stem = DxfExportService.SafeFileStem(boardName, "Einlage", 80);
        // A board named "Projekt" gets an "_Einlage" suffix, giving "Projekt_Einlage.boardit".
        var fileName = stem.Equals("Projekt", StringComparison.OrdinalIgnoreCase)
            ? $"{stem}_Einlage.boardit"
            : $"{stem}.boardit";
        // The path is absolute, so relative board directories resolve against the current
        // directory.
        return Path.GetFullPath(Path.Combine(DirectoryPath(boardDirectory), fileName));
    }

    internal static string DirectoryPath(string boardDirectory)
    {
        // A directory that already ends in the project data folder name is used as it is.
        var trimmed = Path.TrimEndingDirectorySeparator(boardDirectory);
        // Trailing separators are trimmed only for the name test; the returned path keeps the
        // input as given.
        return Path.GetFileName(trimmed).Equals(DirectoryName, StringComparison.OrdinalIgnoreCase)
            ? boardDirectory
            : Path.Combine(boardDirectory, DirectoryName);
    }

    internal static string Ensure(string boardDirectory)
    {
        var directory = DirectoryPath(boardDirectory);
        Directory.CreateDirectory(directory);
        return directory;
    }

    internal static string ResolveFile(string boardDirectory, string fileName)
    {
        var projectFile = Path.Combine(DirectoryPath(boardDirectory), fileName);
        // Files in the project data folder win; otherwise the board directory path is returned
        // even if missing.
        return File.Exists(projectFile) ? projectFile : Path.Combine(boardDirectory, fileName);
    }
}
