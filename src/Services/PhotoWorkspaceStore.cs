using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace ShadowBoardDesigner.Services;

internal static class PhotoWorkspaceStore
{
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), AppDistribution.ProfileDirectoryName, "Matten");
    private static readonly object Gate = new();
    private static string LastFile => Path.Combine(Root, "zuletzt.json");

    /// <summary>
    /// Path may be null when no photo file is known yet.
    /// </summary>
    internal sealed record Recent(string Name, string Path);

    internal static Recent? ReadRecent()
    {
        lock (Gate)
        {
            try
            {
                // A missing, unreadable or malformed file reads as "no recent session" rather than
                // throwing.
                return File.Exists(LastFile)
                    ? JsonSerializer.Deserialize<Recent>(File.ReadAllText(LastFile))
                    : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                Trace.TraceWarning("Letzte Fotobearbeitung: {0}", ex.Message);
                return null;
            }
        }
    }

    internal static void Remember(string name, string? path)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(Root);
            // Keeps the earlier photo path when none is given, so renaming alone does not lose it.
            var previous = ReadRecent();
            string temp = LastFile + ".tmp";
            try
            {
                // Writing to a temporary file and then moving it keeps a half-written file from
                // replacing the last good one.
                File.WriteAllText(temp, JsonSerializer.Serialize(new Recent(name, path ?? previous?.Path)));
                File.Move(temp, LastFile, overwrite: true);
            }
            finally
            {
                // Removes the temporary file if the move never happened; after a successful move
                // it is already gone.
                File.Delete(temp);
            }
        }
    }
}
