using System.IO;
using System.Text.Json;

namespace ShadowBoardDesigner.Services;

internal static class ImageImportDirectoryStore
{
    private static readonly object Gate = new();

    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppDistribution.ProfileDirectoryName,
        "image-import-directories.json");

    /// <summary>
    /// Prefers the remembered folder, then the board's saved one, then the fallback; each must be a
    /// fully qualified existing directory, otherwise null.
    /// </summary>
    internal static string? Resolve(Guid board, string? savedDirectory, string? fallback)
    {
        lock (Gate)
        {
            string? rememberedDirectory = Read().GetValueOrDefault(board)?.Directory;
            return Existing(rememberedDirectory) ? rememberedDirectory
                : Existing(savedDirectory) ? savedDirectory
                : Existing(fallback) ? fallback
                : null;
        }
    }

    /// <summary>
    /// The write runs off the calling thread; Gate serialises it with Resolve so a read never sees
    /// half an update.
    /// </summary>
    internal static Task Remember(Guid board, string directory) => Task.Run(() =>
    {
        lock (Gate)
        {
            string? temporaryPath = null;
            try
            {
                var values = Read();
                values[board] = new Entry(Path.GetFullPath(directory), DateTime.UtcNow);
                string path = StorePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Writes to a uniquely named temp file and moves it over the store, so a crash
                // leaves either the old or the new file whole.
                temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // Only the 1,024 most recently updated boards are kept.
                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(values.OrderByDescending(pair => pair.Value.UpdatedUtc).Take(1_024).ToDictionary(pair => pair.Key, pair => pair.Value)));
                File.Move(temporaryPath, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
            {
                System.Diagnostics.Trace.TraceWarning("Bildordner konnte nicht gemerkt werden: {0}", ex.Message);
            }
            finally
            {
                // After a successful move the temp file no longer exists; the delete only matters
                // when writing or moving failed.
                if (temporaryPath is not null)
                {
                    try { File.Delete(temporaryPath); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { System.Diagnostics.Trace.TraceWarning("Temporäre Bildordner-Einstellung nicht entfernt: {0}", ex.Message); }
                }
            }
        }
    });

    private static Dictionary<Guid, Entry> Read()
    {
        try
        {
            string path = StorePath;
            // A missing, unreadable or malformed store counts as empty, so callers fall through to
            // the saved or fallback folder.
            if (!File.Exists(path)) { return []; }
            return (JsonSerializer.Deserialize<Dictionary<Guid, Entry>>(File.ReadAllText(path)) ?? [])
                .Where(pair => pair.Key != Guid.Empty && pair.Value is
                { Directory.Length: > 0 and <= 32_768 })
                .ToDictionary();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            System.Diagnostics.Trace.TraceWarning("Gemerkte Bildordner nicht lesbar: {0}", ex.Message);
            return [];
        }
    }

    private static bool Existing(string? directory) => !string.IsNullOrWhiteSpace(directory) && Path.IsPathFullyQualified(directory) && System.IO.Directory.Exists(directory);

    private sealed record Entry(string Directory, DateTime UpdatedUtc);
}
