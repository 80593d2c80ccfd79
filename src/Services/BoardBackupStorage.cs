using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Stores project recovery copies next to their board, keeps a pointer to the
/// latest one in the local profile and cleans up a board's backups.
/// </summary>
static class BoardBackupStorage
{
    internal const string ProjectFileName = "Sicherung.boardit";
    static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppDistribution.ProfileDirectoryName);
    static string Pointer => Path.Combine(Root, "recovery-path.json");
    internal static string LegacyPath => Path.Combine(Root, "recovery.boardit");

    internal static string ProjectPath
    {
        get
        {
            try
            {
                // Only a fully qualified path is trusted; a relative or null value falls through
                // to the legacy copy.
                if (File.Exists(Pointer) &&
                    JsonSerializer.Deserialize<string>(File.ReadAllText(Pointer)) is { } path &&
                    Path.IsPathFullyQualified(path))
                    return path;
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // A corrupt pointer falls back to the old compatible location.
            }
            return LegacyPath;
        }
    }

    internal static void SaveProject(string boardDirectory, ProjectState state)
    {
        var path = Path.Combine(boardDirectory, ProjectFileName);
        ProjectStorage.Save(path, state);
        Directory.CreateDirectory(Root);
        // The pointer is written to a temporary file first and then moved into place.
        var temp = Pointer + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(path));
            // Overwriting in one move means readers see either the old pointer or the new one,
            // never a half-written file.
            File.Move(temp, Pointer, true);
        }
        finally
        { File.Delete(temp); }
        RecoveryCatalog.Remember(path);
        // Once the pointer exists, the profile copy is no longer read, so it is removed.
        File.Delete(LegacyPath);
    }

    internal static bool IsPhotoBackup(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // The extension and the name prefix must both match, so unrelated photos in the board
        // folder survive.
        return Path.GetExtension(path).Equals(".boarditfoto", StringComparison.OrdinalIgnoreCase) &&
               (name.Equals("Bearbeitung", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("Bearbeitung_", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("Zusatzfoto_", StringComparison.OrdinalIgnoreCase));
    }

    internal static void DeleteBoardBackups(string directory)
    {
        // Board files are removed only while the board folder exists, so the cleanup below also
        // runs when the board folder is gone.
        if (Directory.Exists(directory))
            File.Delete(Path.Combine(directory, ProjectFileName));
        if (Directory.Exists(directory))
            foreach (var photo in Directory.EnumerateFiles(directory).Where(IsPhotoBackup))
                File.Delete(photo);
        RecoveryCatalog.ForgetDirectory(directory);

        // Remove only known generation folders and artifact files under a
        // real sidecar directory; its parent is never deleted.
        var sidecar = directory + "_S";
        // A sidecar that is a reparse point is left alone, so deletion never follows a link into
        // another tree.
        if (!Directory.Exists(sidecar) ||
            File.GetAttributes(sidecar).HasFlag(FileAttributes.ReparsePoint))
            return;
        foreach (var generation in Directory.EnumerateDirectories(sidecar))
        {
            // Only folders named like a timestamped generation are touched; any other folder and a
            // linked generation folder are skipped.
            if (!System.Text.RegularExpressions.Regex.IsMatch(
                    Path.GetFileName(generation),
                    "^\\d{8}_\\d{6}_\\d{3}Z_[0-9a-f]{8}$") ||
                File.GetAttributes(generation)
                    .HasFlag(FileAttributes.ReparsePoint))
                continue;
            foreach (var file in Directory.EnumerateFiles(generation))
                if (new[]
                    {
                        ".boardit", ".boarditfoto", ".pdf", ".xlsx", ".dxf",
                        ".tmp"
                    }.Contains(Path.GetExtension(file).ToLowerInvariant()))
                    File.Delete(file);
            // A generation still holding unknown files or subfolders is kept rather than deleted
            // recursively.
            if (!Directory.EnumerateFileSystemEntries(generation).Any())
                Directory.Delete(generation);
        }
        if (!Directory.EnumerateFileSystemEntries(sidecar).Any())
            Directory.Delete(sidecar);
    }
}
