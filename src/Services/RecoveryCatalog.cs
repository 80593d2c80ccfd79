using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace ShadowBoardDesigner.Services;

/// <summary>Bekannte Hintergrundsicherungen an stabilen Handlungsorten.</summary>
internal static class RecoveryCatalog
{
    private static readonly object Gate = new();

    private static string IndexPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppDistribution.ProfileDirectoryName,
        "recovery-candidates.json");

    internal static void Remember(string path) => Update(paths => paths.Prepend(path));

    internal static void ForgetDirectory(string directory) =>
        Update(paths => paths.Where(path => !SameDirectory(Path.GetDirectoryName(path), directory)));

    internal static bool SameDirectory(string? first, string? second)
    {
        // Null never matches. Both paths are made absolute and have trailing separators removed,
        // so "C:\A\" and "c:\a" compare as equal.
        return first is not null && second is not null &&
               string.Equals(
                   Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)),
                   Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)),
                   StringComparison.OrdinalIgnoreCase);
    }

    private static string[] ReadIndex()
    {
        try
        {
            // A missing file, or a file containing the JSON literal null, yields an empty list.
            return File.Exists(IndexPath)
                ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(IndexPath)) ?? []
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            System.Diagnostics.Trace.TraceWarning("Sicherungsverzeichnis: {0}", exception.Message);
            return [];
        }
    }

    private static void Update(
        Func<IEnumerable<string>, IEnumerable<string>> change)
    {
        // The lock serialises read-modify-write within this process, so two concurrent Remember
        // calls cannot both read the old index and lose one update.
        lock (Gate)
        {
            var temporaryPath = IndexPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The change runs on the paths already stored, so Prepend puts the newest path
                // first; after filtering out blank or relative entries and case-insensitive
                // duplicates, Take keeps the first 100, which drops the oldest entries.
                var paths = change(ReadIndex())
                    .Where(path => !string.IsNullOrWhiteSpace(path) &&
                                   Path.IsPathFullyQualified(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(100)
                    .ToArray();
                Directory.CreateDirectory(Path.GetDirectoryName(IndexPath)!);
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(paths));
                // Write to a uniquely named temp file and then move it over the index, so a crash
                // mid-write never leaves a truncated index; the finally block removes the temp
                // file if the move did not happen.
                File.Move(temporaryPath, IndexPath, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                System.Diagnostics.Trace.TraceWarning("Sicherungsverzeichnis aktualisieren: {0}", exception.Message);
            }
            finally
            {
                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    System.Diagnostics.Trace.TraceWarning("Temporäres Sicherungsverzeichnis entfernen: {0}", exception.Message);
                }
            }
        }
    }

    internal static Candidate[] Find(SessionRecoveryStore.Entry? pending)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Add(BoardBackupStorage.ProjectPath);
        Add(BoardBackupStorage.LegacyPath);
        foreach (var path in ReadIndex())
        {
            Add(path);
        }

        Add(pending?.PhotoPath);

        var roots = files
            .Select(Path.GetDirectoryName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var scanned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var scannedParents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Iterate over a snapshot of the roots, because AddDirectory adds files while the loop
        // runs.
        foreach (var directory in roots.ToArray())
        {
            AddDirectory(directory!);
            var parent = Directory.GetParent(directory!)?.FullName;
            // Each parent is searched only once, and never the parent of the legacy backup folder,
            // so the folder around the legacy location is not swept for siblings.
            if (parent is not null &&
                scannedParents.Add(parent) &&
                !SameDirectory(directory, Path.GetDirectoryName(BoardBackupStorage.LegacyPath)))
            {
                try
                {
                    AddDirectory(parent);
                    // Only the first 256 sibling folders are checked, and reparse points are
                    // skipped, so a link cannot pull the search into an unrelated tree or loop
                    // back on itself.
                    foreach (var sibling in Directory.EnumerateDirectories(parent).Take(256))
                    {
                        if (!File.GetAttributes(sibling).HasFlag(FileAttributes.ReparsePoint))
                        {
                            AddDirectory(sibling);
                        }
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    System.Diagnostics.Trace.TraceWarning("Sicherungsordner prüfen: {0}", exception.Message);
                }
            }
        }

        void Add(string? path)
        {
            if (!string.IsNullOrWhiteSpace(path) &&
                Path.IsPathFullyQualified(path) &&
                File.Exists(path))
            {
                files.Add(Path.GetFullPath(path));
            }
        }

        void AddDirectory(string directory)
        {
            // The 1024-folder cap and the visited set together bound the total work and stop
            // recursion through the project subfolder from revisiting a folder.
            if (scanned.Count >= 1024 || !scanned.Add(directory))
            {
                return;
            }

            try
            {
                Add(Path.Combine(directory, "Sicherung.boardit"));
                if (Directory.Exists(directory))
                {
                    foreach (var file in Directory
                        .EnumerateFiles(directory, "*.boarditfoto")
                        .Take(256))
                    {
                        if (BoardBackupStorage.IsPhotoBackup(file))
                        {
                            Add(file);
                        }
                    }
                    var projectDirectory = BoardProjectData.DirectoryPath(directory);
                    // Recurse only when the project folder differs from the current one; otherwise
                    // AddDirectory would be called on itself.
                    if (!SameDirectory(projectDirectory, directory) &&
                        Directory.Exists(projectDirectory) &&
                        !File.GetAttributes(projectDirectory).HasFlag(FileAttributes.ReparsePoint))
                    {
                        AddDirectory(projectDirectory);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                System.Diagnostics.Trace.TraceWarning("Sicherungsdateien prüfen: {0}", exception.Message);
            }
        }

        // Newest first; a backup whose timestamp could not be read keeps DateTime.MinValue and
        // therefore sorts last.
        return files.Select(Describe).OrderByDescending(candidate => candidate.SavedAt).ToArray();
    }

    internal static Candidate Describe(string path)
    {
        var photo = Path.GetExtension(path)
            .Equals(".boarditfoto", StringComparison.OrdinalIgnoreCase);
        // Fallback label is the name of the containing folder, used when the archive cannot be
        // read or has no name field.
        var board = Path.GetFileName(Path.GetDirectoryName(path)) ?? Path.GetFileName(path);
        var saved = DateTime.MinValue;
        try
        {
            // The timestamp is taken before opening the archive, so an unreadable backup still
            // shows when it was written.
            saved = File.GetLastWriteTime(path);
            using var archive = ProtectedBoardPackage.OpenArchive(path);
            using var stream = (archive.GetEntry(photo ? "bearbeitung.json" : "project.json") ??
                throw new InvalidDataException("Bearbeitungsdaten fehlen.")).Open();
            using var document = JsonDocument.Parse(stream);
            if (photo &&
                document.RootElement.TryGetProperty("InsertName", out var insert) &&
                insert.ValueKind == JsonValueKind.String)
            {
                board = insert.GetString() ?? board;
            }
            else if (!photo &&
                     document.RootElement.TryGetProperty("Boards", out var boards) &&
                     boards.ValueKind == JsonValueKind.Array)
            {
                // At most five board names are joined; an entry without Name throws
                // KeyNotFoundException, and a non-string Name throws InvalidOperationException,
                // both reported as unreadable.
                board = string.Join(", ", boards
                    .EnumerateArray()
                    .Select(row => row.GetProperty("Name").GetString())
                    .Take(5));
            }

            return new Candidate(path, board, photo ? "Objektbearbeitung" : "Board / Projekt", saved);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or
                                              InvalidOperationException or KeyNotFoundException or InvalidDataException)
        {
            return new Candidate(path, board, photo ? "Objektbearbeitung" : "Board / Projekt", saved,
                $"Nicht lesbar: {exception.Message}");
        }
    }

    /// <summary>Wiederherstellbare Sicherung oder strukturierter Lesefehler.</summary>
    internal sealed record Candidate(string Path, string Board, string Kind, DateTime SavedAt, string? Error = null)
    {
        public string Saved => SavedAt.ToString("dd.MM.yyyy HH:mm:ss");
        /// <summary>
        /// Only backups that were read without error can be restored; Details then shows the path
        /// instead of the error.
        /// </summary>
        public bool CanRestore => Error is null;
        public string Details => Error ?? Path;
    }
}
