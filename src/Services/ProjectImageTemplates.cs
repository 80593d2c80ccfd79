using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Kopiert Originalbilder in das Projektverzeichnis.
/// Vorhandene Dateien mit identischem Inhalt werden anhand ihres SHA-256-Hashes wiederverwendet.
/// </summary>
internal static class ProjectImageTemplates
{
    private static readonly ConcurrentDictionary<(string Source, string Directory), Saved> Copies =
        new();
    private sealed record Saved(long Length, DateTime Modified, string Target);

    internal static string Store(string source, string projectDirectory, string? preferredName = null,
        bool useTemplateDirectory = true)
    {
        source = Path.GetFullPath(source);
        var directory = Path.GetFullPath(useTemplateDirectory
            ? Path.Combine(projectDirectory, "Bildvorlagen")
            : projectDirectory);
        Directory.CreateDirectory(directory);
        // Files already inside the target folder are returned as they are; the separator appended
        // to the trimmed folder keeps a sibling folder with a longer name from counting as inside.
        if (source.StartsWith(Path.TrimEndingDirectorySeparator(directory) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            return source;
        }

        var original = new FileInfo(source);
        if (!original.Exists)
            throw new FileNotFoundException("Das Originalbild ist nicht mehr verfügbar.", source);

        var cacheKey = (source, directory);
        // The cached copy is reused only while the source's length and UTC write time are
        // unchanged and the copy still exists.
        if (Copies.TryGetValue(cacheKey, out var copied) && copied.Length == original.Length
            && copied.Modified == original.LastWriteTimeUtc && File.Exists(copied.Target))
        {
            return copied.Target;
        }

        var extension = Path.GetExtension(source);
        var stem = DxfExportService.SafeFileStem(
            Path.GetFileNameWithoutExtension(preferredName ?? source), "Originalbild");
        // Copying first to a unique temporary name means a partly copied file never appears under
        // a final name.
        var temporary = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.Copy(source, temporary);
            using (var stream = new FileStream(temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                stream.Flush(true);
            var contentHash = Hash(temporary);
            for (var attempt = 0; attempt < 10000; attempt++)
            {
                // Names tried in order: the plain stem, then the stem with the first 12 hash
                // characters, then that plus the attempt number.
                var suffix = attempt == 0 ? "" : attempt == 1 ? "_" + contentHash[..12]
                    : "_" + contentHash[..12] + "_" + attempt;
                var target = Path.Combine(directory, stem + suffix + extension);
                if (File.Exists(target))
                {
                    // An existing file with the same name is reused only when length and SHA-256
                    // match; otherwise the next name is tried.
                    if (new FileInfo(target).Length != new FileInfo(temporary).Length
                        || Hash(target) != contentHash)
                    {
                        continue;
                    }
                    Copies[cacheKey] = new Saved(original.Length, original.LastWriteTimeUtc, target);
                    return target;
                }
                try
                {
                    // Moving without overwrite keeps a file created meanwhile under the same name;
                    // the loop then tries the next name.
                    File.Move(temporary, target, overwrite: false);
                }
                catch (IOException) when (File.Exists(target))
                {
                    continue;
                }
                Copies[cacheKey] = new Saved(original.Length, original.LastWriteTimeUtc, target);
                return target;
            }
            throw new IOException("Für das Originalbild konnte kein eindeutiger Dateiname vergeben werden.");
        }
        finally
        {
            // After a successful move the temporary path no longer exists, and deleting a missing
            // file does nothing.
            File.Delete(temporary);
        }
    }

    internal static void StoreProjectSources(ProjectState state, string directory)
    {
        // Both the original perspective photo and the source of every library, board and photo
        // object are gathered, limited to image and PDF extensions and deduplicated ignoring case.
        foreach (var source in state.Library.Concat(state.Boards.SelectMany(board => board.Objects.Select(item => item.Object)))
                     .Concat((state.PhotoObjects ?? new List<StoredPhotoObject>()).Select(item => item.Source))
                     .SelectMany(item => new[] { item.Reference?.Perspective?.OriginalPhoto, item.Source })
                     .Where(path => !string.IsNullOrWhiteSpace(path)
                         && (Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".tif" or ".tiff" or ".pdf" or ".webp"))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            Store(source!, directory, useTemplateDirectory: false);
        }
    }

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
